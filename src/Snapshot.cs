namespace Terrarium.Shared;

/// <summary>Server → client: where everyone is after applying input through <see cref="Ack"/>.</summary>
public sealed record Snapshot(
    uint Tick,
    double ClimateTime,       // server clock, so weather phase-locks across clients
    uint Ack,                 // last input Seq applied — for reconciliation
    float X, float Y,         // the receiving client's own position
    List<PlayerPos> Others);  // everyone else within interest range

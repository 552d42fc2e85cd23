namespace Terrarium.Shared;

/// <summary>
/// Records that cross the wire between client and server.
/// </summary>
public readonly record struct PlayerInfo(int Id, string Name, byte Color, float X, float Y);

/// <summary>
/// Seq orders the inputs and Dt is the frame length that the move was applied over.
/// </summary>
public readonly record struct InputStep(uint Seq, float MoveX, float MoveY, float Dt);

public readonly record struct PlayerPos(int Id, float X, float Y);

/// <summary>
/// Sent once, with the answer to "where do I stand?" — everyone present, the seed that
/// generates the world, and the shared clock so every client starts in the same part
/// of the day instead of each one in its own.
/// </summary>
public sealed record Welcome(int YourId, int Seed, int WorldWidth, int WorldHeight,
                              double ClimateTime, float X, float Y, List<PlayerInfo> Players);

/*
 * Turns each network message into bytes and back. Every Write method resets the writer, puts a
 * MsgType byte, and then puts fields in a fixed order. The matching Read method starts after that
 * type byte, so the caller reads the byte first to pick a method, and then reads the fields in
 * exactly the written order; any change to one side must be mirrored on the other. The private Put
 * and Get helpers give a shared layout to players inside Welcome and PlayerJoined, and to tiles
 * inside single changes and the full structure list.
 */
using LiteNetLib.Utils;

namespace Terrarium.Shared;

public static class Messages
{
    /// <summary>
    /// Passed as the string limit on both Put and GetString, and CleanName also cuts names to this
    /// many characters.
    /// </summary>
    public const int MaxNameLength = 16;
    public const int MaxStepsPerMessage = 120;
    public const float InterestRadius = 3000f;

    public static void WriteJoin(NetDataWriter w, string name, byte color)
    {
        // Reset comes first so the buffer holds only this message, not leftovers from the last
        // send.
        w.Reset(); w.Put((byte)MsgType.Join); w.Put(name, MaxNameLength); w.Put(color);
    }

    /// <summary>
    /// Tuple elements are evaluated left to right, so the name is read before the colour byte,
    /// matching WriteJoin.
    /// </summary>
    public static (string Name, byte Color) ReadJoin(NetDataReader r)
        => (CleanName(r.GetString(MaxNameLength)), r.GetByte());

    // ----- welcome / roster -----

    public static void WriteWelcome(NetDataWriter w, Welcome m)
    {
        w.Reset(); w.Put((byte)MsgType.Welcome);
        w.Put(m.YourId);
        w.Put(m.Seed); w.Put(m.WorldWidth); w.Put(m.WorldHeight);
        w.Put(m.ClimateTime);
        w.Put(m.X); w.Put(m.Y);
        // The count is written as a ushort and read back with GetUShort in ReadWelcome.
        w.Put((ushort)m.Players.Count);
        foreach (var p in m.Players) PutPlayer(w, p);
    }

    public static Welcome ReadWelcome(NetDataReader r)
    {
        // Same order as WriteWelcome: id, seed, width, height, then clock and position.
        int id = r.GetInt(), seed = r.GetInt(), width = r.GetInt(), height = r.GetInt();
        double t = r.GetDouble();
        float x = r.GetFloat(), y = r.GetFloat();
        int n = r.GetUShort();
        var list = new List<PlayerInfo>(n);
        for (int i = 0; i < n; i++) list.Add(GetPlayer(r));
        return new Welcome(id, seed, width, height, t, x, y, list);
    }

    public static void WritePlayerJoined(NetDataWriter w, PlayerInfo p)
    {
        w.Reset(); w.Put((byte)MsgType.PlayerJoined); PutPlayer(w, p);
    }

    public static PlayerInfo ReadPlayerJoined(NetDataReader r) => GetPlayer(r);

    public static void WritePlayerLeft(NetDataWriter w, int id)
    {
        w.Reset(); w.Put((byte)MsgType.PlayerLeft); w.Put(id);
    }

    public static int ReadPlayerLeft(NetDataReader r) => r.GetInt();

    // ----- inputs -----

    public static void WriteInputs(NetDataWriter w, IReadOnlyList<InputStep> steps)
    {
        w.Reset(); w.Put((byte)MsgType.Inputs);
        // The count takes one byte and is read back with GetByte in ReadInputs.
        w.Put((byte)steps.Count);
        foreach (var s in steps)
        {
            w.Put(s.Seq);
            // Clamping to -1..1 keeps the scaled value within -127..127, which fits an sbyte. For
            // example, 0.5 gives 63.5, which rounds to even as 64 and is read back as 64/127 ≈
            // 0.504.
            w.Put((sbyte)Math.Round(Math.Clamp(s.MoveX, -1f, 1f) * 127f));
            w.Put((sbyte)Math.Round(Math.Clamp(s.MoveY, -1f, 1f) * 127f));
            w.Put(s.Dt);
        }
    }

    public static void ReadInputs(NetDataReader r, List<InputStep> into)
    {
        into.Clear();
        int n = r.GetByte();
        for (int i = 0; i < n; i++)
            into.Add(new InputStep(r.GetUInt(), r.GetSByte() / 127f, r.GetSByte() / 127f, r.GetFloat()));
    }

    /// <summary>The move byte as sent: what a step carries after one 127-step round trip.</summary>
    public static InputStep Quantize(InputStep s) => s with
    {
        MoveX = (float)Math.Round(Math.Clamp(s.MoveX, -1f, 1f) * 127f) / 127f,
        MoveY = (float)Math.Round(Math.Clamp(s.MoveY, -1f, 1f) * 127f) / 127f,
    };

    // ----- snapshots -----

    public static void WriteSnapshot(NetDataWriter w, Snapshot m)
    {
        w.Reset(); w.Put((byte)MsgType.Snapshot);
        // Layout: tick, climate time, last acknowledged input, own position, then the other
        // players as id/x/y triples.
        w.Put(m.Tick);
        w.Put(m.ClimateTime);
        w.Put(m.Ack);
        w.Put(m.X); w.Put(m.Y);
        w.Put((ushort)m.Others.Count);
        foreach (var o in m.Others) { w.Put(o.Id); w.Put(o.X); w.Put(o.Y); }
    }

    public static Snapshot ReadSnapshot(NetDataReader r)
    {
        uint tick = r.GetUInt();
        double climate = r.GetDouble();
        uint ack = r.GetUInt();
        float x = r.GetFloat(), y = r.GetFloat();
        int n = r.GetUShort();
        var others = new List<PlayerPos>(n);
        for (int i = 0; i < n; i++) others.Add(new PlayerPos(r.GetInt(), r.GetFloat(), r.GetFloat()));
        return new Snapshot(tick, climate, ack, x, y, others);
    }

    // ----- structures -----

    public static void WriteTile(NetDataWriter w, MsgType type, TileChange t)
    {
        w.Reset(); w.Put((byte)type); PutTile(w, t);
    }
    public static TileChange ReadTile(NetDataReader r) => GetTile(r);

    public static void WriteStructures(NetDataWriter w, StructureMap map)
    {
        w.Reset(); w.Put((byte)MsgType.Structures);
        // The count goes as an int, read back with GetInt in ReadStructures.
        w.Put(map.Count);
        foreach (var (x, y, kind) in map.All()) PutTile(w, new TileChange(x, y, kind));
    }

    public static void ReadStructures(NetDataReader r, List<TileChange> into)
    {
        into.Clear();
        int n = r.GetInt();
        for (int i = 0; i < n; i++) into.Add(GetTile(r));
    }

    private static void PutTile(NetDataWriter w, TileChange t)
    {
        // Coordinates travel as ushort and the kind as a byte, five bytes per tile.
        w.Put((ushort)t.X); w.Put((ushort)t.Y); w.Put((byte)t.Kind);
    }
    private static TileChange GetTile(NetDataReader r)
        => new(r.GetUShort(), r.GetUShort(), (StructureKind)r.GetByte());

    public static string CleanName(string name)
    {
        // Drops control characters, then trims and truncates. For example, "  \tBob\n " becomes
        // "Bob", and a name that ends up empty becomes "Player".
        string clean = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length > MaxNameLength) clean = clean[..MaxNameLength];
        return clean.Length == 0 ? "Player" : clean;
    }

    private static void PutPlayer(NetDataWriter w, PlayerInfo p)
    {
        w.Put(p.Id); w.Put(p.Name, MaxNameLength); w.Put(p.Color); w.Put(p.X); w.Put(p.Y);
    }

    private static PlayerInfo GetPlayer(NetDataReader r)
        => new(r.GetInt(), r.GetString(MaxNameLength), r.GetByte(), r.GetFloat(), r.GetFloat());

    /// <summary>Built, or taken down — <see cref="StructureKind.None"/> means taken down.</summary>
    public readonly record struct TileChange(int X, int Y, StructureKind Kind);
}

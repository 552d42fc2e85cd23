/*
 * Each test drives one job of the library through a freshly seeded world: generating the world,
 * finding a spawn, walking one tick, building and removing a wall, reading the climate, and
 * round-tripping messages and the handshake over LiteNetLib's writer and reader. Two helpers are
 * shared with RuleTests: one finds a tile that allows a wall, and one opens written bytes and
 * checks the leading type byte. Tests that place structures build their own world, so no test sees
 * another's walls.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Terrarium.Shared.Tests;

/// <summary>
/// One test for each job of the library, through a world made from a seed as a caller makes it.
/// </summary>
public class JobTests
{
    /// <summary>Every tile centre of the world, row by row.</summary>
    internal static IEnumerable<Vector2> TileCentres(GridWorld world) =>
        from y in Enumerable.Range(0, world.Height)
        from x in Enumerable.Range(0, world.Width)
        select Building.TileCentre(x, y);

    /// <summary>The first tile near the given one that a wall may go on, for a builder on that tile.</summary>
    internal static (int X, int Y) BuildableTileNear(GridWorld world, Vector2 position)
    {
        // Each candidate tile is checked as if the builder stood on that tile's centre, with no
        // other players, so only ground, trees and existing structures can refuse it.
        var (x0, y0) = Building.TileAt(position);
        // Radii run from 2 to 11, and each radius scans its full square again, inner tiles
        // included. The result is therefore the first Ok tile in row order of the 5x5 square, not
        // the nearest tile. First throws if nothing up to radius 11 fits.
        return (from r in Enumerable.Range(2, 10)
                from dy in Enumerable.Range(-r, 2 * r + 1)
                from dx in Enumerable.Range(-r, 2 * r + 1)
                let t = (X: x0 + dx, Y: y0 + dy)
                where Building.Check(world, t.X, t.Y, StructureKind.Wall, Building.TileCentre(t.X, t.Y), []) == BuildCheck.Ok
                select t).First();
    }

    [Fact]
    public void SameSeedMakesTheSameWorld()
    {
        var world = new GridWorld(64, 64, 42);
        var again = new GridWorld(64, 64, 42);

        // 64 tiles of 64 px make 4096 px on each side.
        Assert.Equal(new Vector2(4096), world.PixelSize);
        Assert.Equal(world.Terrain.Height, again.Terrain.Height);
        Assert.Equal(world.Terrain.Water, again.Terrain.Water);
        Assert.Equal(world.Trees.Trees, again.Trees.Trees);
        Assert.Equal(world.Trees.Forests, again.Trees.Forests);
        Assert.NotEmpty(world.Trees.Forests);
        // A different seed gives different heights.
        Assert.NotEqual(world.Terrain.Height, new GridWorld(64, 64, 43).Terrain.Height);

        var centres = TileCentres(world).ToList();
        // Every Level value occurs at some tile centre. Order sorts the distinct levels into enum
        // order to match GetValues.
        Assert.Equal(Enum.GetValues<Level>(), centres.Select(world.Terrain.LevelAt).Distinct().Order());
        foreach (var p in centres)
        {
            var (height, water) = world.Terrain.Sample(p);
            // Heights are expected in 0 to 4 and water in 0 to 1 at every centre.
            Assert.InRange(height, 0f, 4f);
            Assert.InRange(water, 0f, 1f);
            // A point is blocked exactly when it reaches mountain height or deep water, one of the
            // two being enough.
            Assert.Equal(height >= Terrain.MountainHeight || water >= Terrain.DeepWater, world.Terrain.Blocked(p));
            // A blocked centre also blocks any 30 px circle around it.
            if (world.Terrain.Blocked(p)) Assert.True(world.Terrain.BlocksCircle(p, 30f));
        }
        // Trees stand out of the water.
        Assert.All(world.Trees.Trees, t => Assert.NotEqual(Level.Low, world.Terrain.LevelAt(new Vector2(t.X, t.Y))));
    }

    [Fact]
    public void SpawnIsOnOpenDryGroundOffTrunksAndWalls()
    {
        var world = new GridWorld(64, 64, 42);
        var near = world.PixelSize / 2;
        // Both calls use Random(1), so the wall placed below is the only thing that differs
        // between them.
        var first = world.FindSpawn(near, new Random(1));
        // A wall where the first spawn landed sends the next one elsewhere.
        var (x, y) = Building.TileAt(first);
        world.Structures.Set(x, y, StructureKind.Wall);

        var spawn = world.FindSpawn(near, new Random(1));

        // The second spawn must move off the walled tile.
        Assert.NotEqual(first, spawn);
        Assert.Equal(Level.Ground, world.Terrain.LevelAt(spawn));
        Assert.False(world.Terrain.BlocksCircle(spawn, 30f));
        // PushOutOfTrunks and PushOut leaving the point unchanged means the spawn is already clear
        // of trunks and walls.
        Assert.Equal(spawn, world.Trees.PushOutOfTrunks(spawn, PlayerMovement.Radius));
        Assert.Equal(spawn, world.Structures.PushOut(spawn, PlayerMovement.Radius));
    }

    [Fact]
    public void PlayerWalksOneTick()
    {
        var world = new GridWorld(64, 64, 42);
        var start = world.FindSpawn(world.PixelSize / 2, new Random(1));

        // One 0.05 s tick moving right.
        var end = PlayerMovement.Step(start, Vector2.UnitX, 0.05f, world);

        Assert.True(end.X > start.X);
        // Movement may be slowed or blocked, but never goes beyond Speed times the tick length.
        Assert.InRange(Vector2.Distance(start, end), 0f, PlayerMovement.Speed * 0.05f);
        Assert.False(world.Terrain.BlocksCircle(end, PlayerMovement.Radius));
    }

    [Fact]
    public void WallIsBuiltAndTakenDown()
    {
        var world = new GridWorld(64, 64, 42);
        var builder = world.FindSpawn(world.PixelSize / 2, new Random(1));
        var (x, y) = BuildableTileNear(world, builder);
        var changes = new List<(int, int)>();
        // Records every tile the map reports as changed, to count the events below.
        world.Structures.Changed += (cx, cy) => changes.Add((cx, cy));
        // TileAt on a tile's centre gives back that same tile.
        Assert.Equal((x, y), Building.TileAt(Building.TileCentre(x, y)));

        // Set returns true when the tile's kind actually changes.
        Assert.True(world.Structures.Set(x, y, StructureKind.Wall));
        Assert.Equal(StructureKind.Wall, world.Structures[x, y]);
        Assert.Equal(1, world.Structures.Count);
        Assert.Equal([(x, y, StructureKind.Wall)], world.Structures.All());
        Assert.Equal(BuildCheck.Occupied, Building.Check(world, x, y, StructureKind.Wall, Building.TileCentre(x, y), []));
        // Setting the same kind again returns false. The change list at the end shows that such a
        // no-op raises no event.
        Assert.False(world.Structures.Set(x, y, StructureKind.Wall));

        Assert.Equal(BuildCheck.Ok, Building.Check(world, x, y, StructureKind.None, Building.TileCentre(x, y), []));
        Assert.True(world.Structures.Set(x, y, StructureKind.None));
        Assert.Equal(0, world.Structures.Count);
        Assert.Empty(world.Structures.All());
        // Exactly two events: the build and the take-down.
        Assert.Equal([(x, y), (x, y)], changes);
        // Once the wall is gone, removing again is refused.
        Assert.Equal(BuildCheck.NothingToRemove, Building.Check(world, x, y, StructureKind.None, Building.TileCentre(x, y), []));
    }

    [Fact]
    public void ClimateTellsTimeSeasonAndWeather()
    {
        // The seed and start time are the same for both, so the weather must match too.
        var climate = new Climate(7, Climate.StartSec);
        var same = new Climate(7, Climate.StartSec);

        Assert.Equal(90f, climate.Clock);
        Assert.False(climate.IsNight);
        Assert.Equal(1f, climate.Daylight);
        // 90 s on the clock plus 1110 s until day turns to night.
        Assert.Equal(1110f, climate.SecondsToTurn);
        Assert.Equal("07:07", climate.ClockLabel);
        // At StartSec, spring has no blend yet, and the last value is the seconds left in the
        // season.
        Assert.Equal(new SeasonInfo(Season.Spring, Season.Summer, 0f, Climate.SeasonSec - 90f), climate.SeasonNow);
        Assert.Equal(Season.Spring, climate.SeasonNow.Main);
        Assert.Equal(1f, climate.SeasonNow.Weight(Season.Spring));
        foreach (var kind in Enum.GetValues<WeatherKind>())
            Assert.Equal(same.Intensity(kind), climate.Intensity(kind));
    }

    [Fact]
    public void EveryMessageReadsBack()
    {
        var w = new NetDataWriter();
        var players = new List<PlayerInfo> { new(1, "Ada", 3, 10f, 20f), new(2, "Bo", 4, 30f, 40f) };

        // The leading space and trailing newline are dropped from the name on the wire.
        Messages.WriteJoin(w, " Ada\n", 3);
        Assert.Equal(("Ada", (byte)3), Messages.ReadJoin(Read(w, MsgType.Join)));

        Messages.WriteWelcome(w, new Welcome(2, 42, 64, 48, 1234.5, 10f, 20f, players));
        var welcome = Messages.ReadWelcome(Read(w, MsgType.Welcome));
        // Players is swapped in from the result because record equality compares the list by
        // reference. Its contents are checked on the next line.
        Assert.Equal(new Welcome(2, 42, 64, 48, 1234.5, 10f, 20f, welcome.Players), welcome);
        Assert.Equal(players, welcome.Players);

        Messages.WritePlayerJoined(w, players[1]);
        Assert.Equal(players[1], Messages.ReadPlayerJoined(Read(w, MsgType.PlayerJoined)));
        Messages.WritePlayerLeft(w, 2);
        Assert.Equal(2, Messages.ReadPlayerLeft(Read(w, MsgType.PlayerLeft)));

        InputStep[] steps = [new(5, 0.5f, -1f, 0.05f), new(6, 2f, 0.1f, 0.04f)];
        Messages.WriteInputs(w, steps);
        // The buffer starts with a stale step, and the read is expected to replace it, not append
        // to it.
        var inputs = new List<InputStep> { new(1, 0f, 0f, 1f) };  // a reused buffer is cleared first
        Messages.ReadInputs(Read(w, MsgType.Inputs), inputs);
        // Values come back as Quantize makes them, not exactly as written.
        Assert.Equal(steps.Select(Messages.Quantize), inputs);
        // The second step's MoveX was written as 2 and reads back as 1.
        Assert.Equal(1f, inputs[1].MoveX);

        List<PlayerPos> others = [new(2, 30f, 40f)];
        Messages.WriteSnapshot(w, new Snapshot(9, 99.5, 6, 11f, 22f, others));
        var snapshot = Messages.ReadSnapshot(Read(w, MsgType.Snapshot));
        // Others is swapped in for the same reference-equality reason as the welcome above.
        Assert.Equal(new Snapshot(9, 99.5, 6, 11f, 22f, snapshot.Others), snapshot);
        Assert.Equal(others, snapshot.Others);

        var tile = new Messages.TileChange(3, 4, StructureKind.Wall);
        Messages.WriteTile(w, MsgType.Build, tile);
        Assert.Equal(tile, Messages.ReadTile(Read(w, MsgType.Build)));
        // The same tile with its kind cleared, sent as a TileChanged message.
        Messages.WriteTile(w, MsgType.TileChanged, tile with { Kind = StructureKind.None });
        Assert.Equal(tile with { Kind = StructureKind.None }, Messages.ReadTile(Read(w, MsgType.TileChanged)));

        var map = new StructureMap(8, 8);
        map.Set(3, 4, StructureKind.Wall);
        map.Set(7, 0, StructureKind.Wall);
        Messages.WriteStructures(w, map);
        var tiles = new List<Messages.TileChange> { tile };
        Messages.ReadStructures(Read(w, MsgType.Structures), tiles);
        // The stale entry is cleared, and walls come back in row order: (7, 0) in row 0 before (3,
        // 4) in row 4.
        Assert.Equal([new(7, 0, StructureKind.Wall), tile], tiles);
    }

    [Fact]
    public void HandshakeCarriesTheVersion()
    {
        var w = new NetDataWriter();
        Protocol.WriteConnectRequest(w);
        // A connect request reads back as the current version.
        Assert.Equal(Protocol.Version, Protocol.ReadConnectRequest(new NetDataReader(w.CopyData())));
        Protocol.WriteWrongVersion(w);
        Assert.Equal(Protocol.Version, Protocol.ReadWrongVersion(new NetDataReader(w.CopyData())));
    }

    /// <summary>A reader over what was written, past its first byte, which must be the message's type.</summary>
    internal static NetDataReader Read(NetDataWriter w, MsgType type)
    {
        // Reading starts at the first byte, which must be the type, so whatever was written last
        // has to start the data.
        var r = new NetDataReader(w.CopyData());
        Assert.Equal(type, (MsgType)r.GetByte());
        return r;
    }
}

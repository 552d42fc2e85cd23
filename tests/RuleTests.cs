/*
 * These tests pin down individual rules beneath the jobs: spawn's fallback, terrain speed and
 * sliding, trunk and wall collision, world bounds, the order of build refusals, the clock's dawn
 * and dusk, season blending, how weather fades and whether it repeats, name cleaning, and
 * handshake parsing. Read-only tests probe one shared seeded world and use a 16 px grid search to
 * find points with a wanted property. Tests that place walls make their own world, so the shared
 * one stays unchanged.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Terrarium.Shared.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Only read here, never changed; any test that places structures makes its own world.
    /// </summary>
    static readonly GridWorld World = new(64, 64, 42);

    /// <summary>The first point, on a 16 px grid over the world, that fits.</summary>
    static Vector2 Find(Func<Vector2, bool> fits) =>
        (from y in Enumerable.Range(0, 256) from x in Enumerable.Range(0, 256)
         select new Vector2(x * 16f, y * 16f)).First(fits);

    [Fact]
    public void SpawnGivesBackTheRequestedPointWhenNothingFits()
    {
        // Every tile is walled, so no candidate spawn point can fit.
        var world = new GridWorld(16, 16, 42);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                world.Structures.Set(x, y, StructureKind.Wall);

        // The requested point comes back unchanged, even though it lies outside the world.
        Assert.Equal(new Vector2(-5f, 7f), world.FindSpawn(new Vector2(-5f, 7f), new Random(1)));
    }

    [Fact]
    public void TerrainSlowsWadingAndUphillButNeverSpeedsDownhill()
    {
        var terrain = World.Terrain;
        // In shallow water, the wading factor applies even with no movement direction.
        var water = Find(p => terrain.Sample(p).water >= Terrain.ShallowWater);
        Assert.Equal(Terrain.WadingSpeed, terrain.SpeedFactor(water, Vector2.Zero));

        // Three quarters of a cell ahead rising by more than 0.06 hits the 30 percent cap.
        var ahead = new Vector2(Terrain.CellSize * 0.75f, 0f);
        var foot = Find(p => terrain.Sample(p).water < Terrain.ShallowWater && terrain.Sample(p + ahead).water < Terrain.ShallowWater
                             && terrain.Sample(p + ahead).height - terrain.Sample(p).height > 0.1f);
        // With no direction there is no uphill, so there is no slowdown.
        Assert.Equal(1f, terrain.SpeedFactor(foot, Vector2.Zero));
        // Walking up the rise is capped at 1 minus MaxUphillSlowdown.
        Assert.Equal(1f - Terrain.MaxUphillSlowdown, terrain.SpeedFactor(foot, Vector2.UnitX));
        // Walking back down the same rise gives exactly 1, never more.
        Assert.Equal(1f, terrain.SpeedFactor(foot + ahead, -Vector2.UnitX));
    }

    [Fact]
    public void BlockedDiagonalSlidesAlongTheOpenAxis()
    {
        var terrain = World.Terrain;
        const float r = PlayerMovement.Radius, d = 16f;
        bool Open(Vector2 p) => !terrain.BlocksCircle(p, r);
        var x = new Vector2(d, 0f);
        var y = new Vector2(0f, d);

        // The diagonal is blocked but the x move alone is open, so the slide keeps only the x
        // step.
        var alongX = Find(p => Open(p) && !Open(p + x + y) && Open(p + x));
        Assert.Equal(alongX + x, terrain.Slide(alongX, alongX + x + y, r));
        // Here the x move is blocked too, so this case reaches the y fallback.
        var alongY = Find(p => Open(p) && !Open(p + x + y) && !Open(p + x) && Open(p + y));
        Assert.Equal(alongY + y, terrain.Slide(alongY, alongY + x + y, r));
    }

    [Fact]
    public void PlayerIsPushedOutOfATrunkItWalksInto()
    {
        // Centre distance at which player and trunk just touch.
        const float reach = PlayerMovement.Radius + TreeMap.TrunkRadius;
        // Picks a trunk whose 100 px approach from the west is open at 20 px steps, so only the
        // trunk can stop the walk.
        var trunk = World.Trees.Trees.Select(t => new Vector2(t.X, t.Y)).First(t => Enumerable.Range(1, 5)
            .All(i => !World.Terrain.BlocksCircle(t - new Vector2(i * 20f, 0f), PlayerMovement.Radius)));
        var position = trunk - new Vector2(100f, 0f);
        var nearest = float.MaxValue;
        // Ten 0.05 s ticks, half a second of walking right.
        for (int tick = 0; tick < 10; tick++)
        {
            position = PlayerMovement.Step(position, Vector2.UnitX, 0.05f, World);
            nearest = Math.Min(nearest, Vector2.Distance(position, trunk));
        }

        // The closest approach equals the touching distance, so the player is pushed out to
        // contact and never overlaps the trunk.
        Assert.InRange(nearest, reach - 0.01f, reach + 0.01f);
    }

    [Fact]
    public void PlayerCannotWalkIntoAWallOrOutOfTheWorld()
    {
        var world = new GridWorld(64, 64, 42);
        var position = world.FindSpawn(world.PixelSize / 2, new Random(1));
        // A whole column of walls east of the player, so it cannot be walked round.
        int x = Building.TileAt(position).X + 1;
        // Walls down the full height leave no way around.
        for (int y = 0; y < world.Height; y++) world.Structures.Set(x, y, StructureKind.Wall);

        for (int tick = 0; tick < 20; tick++)
            position = PlayerMovement.Step(position, Vector2.UnitX, 0.05f, world);

        // Stopped flush against the wall's west face.
        Assert.Equal(x * GridWorld.TileSize - PlayerMovement.Radius, position.X, 0.01f);
        // Starting 50 px outside the west edge, one step left ends exactly one radius inside the
        // edge.
        Assert.Equal(PlayerMovement.Radius, PlayerMovement.Step(new Vector2(-50f, 2000f), -Vector2.UnitX, 0.05f, world).X);
        // Starting below the world's bottom, one step down clamps to one radius above the edge.
        Assert.Equal(world.PixelSize.Y - PlayerMovement.Radius,
                     PlayerMovement.Step(new Vector2(2000f, 9000f), Vector2.UnitY, 0.05f, world).Y);
    }

    [Fact]
    public void BuildCheckNamesTheFirstRuleBroken()
    {
        // Its own world, because a wall is placed in water below.
        var world = new GridWorld(64, 64, 42);
        var (x, y) = JobTests.BuildableTileNear(world, world.PixelSize / 2);
        var centre = Building.TileCentre(x, y);
        BuildCheck Wall(Vector2 builder, params Vector2[] players) => Building.Check(world, x, y, StructureKind.Wall, builder, players);

        // Tile column -1 is outside the world.
        Assert.Equal(BuildCheck.OutsideWorld, Building.Check(world, -1, 0, StructureKind.Wall, Vector2.Zero, []));
        // Row 64 is one past the last row of a 64-tile world.
        Assert.Equal(BuildCheck.OutsideWorld, Building.Check(world, 0, 64, StructureKind.Wall, new Vector2(32f, 4096f), []));
        // Exactly Reach from the tile centre is allowed, and one pixel more is too far.
        Assert.Equal(BuildCheck.Ok, Wall(centre + new Vector2(Building.Reach, 0f)));
        Assert.Equal(BuildCheck.TooFar, Wall(centre + new Vector2(Building.Reach + 1f, 0f)));

        // A player overlapping the tile blocks a wall; one only touching its edge does not, and
        // taking down ignores players.
        Assert.Equal(BuildCheck.PlayerInTheWay, Wall(centre, centre + new Vector2(50f, 0f)));
        // 32 px is half a 64 px tile, so at 32 plus Radius the player only touches the tile's
        // edge.
        Assert.Equal(BuildCheck.Ok, Wall(centre, centre + new Vector2(32f + PlayerMovement.Radius, 0f)));
        // Removing from an empty tile is refused as NothingToRemove, even with a player standing
        // on it.
        Assert.Equal(BuildCheck.NothingToRemove, Building.Check(world, x, y, StructureKind.None, centre, [centre]));

        // Every tile with a trunk on it is refused, for the trunk unless the ground refuses it first.
        var treeTiles = world.Trees.Trees.Select(t => Building.TileAt(new Vector2(t.X, t.Y)))
            .Select(t => Building.Check(world, t.X, t.Y, StructureKind.Wall, Building.TileCentre(t.X, t.Y), [])).ToList();
        Assert.Contains(BuildCheck.TreeInTheWay, treeTiles);
        // Every trunk tile fails, either on the tree or on the ground.
        Assert.All(treeTiles, c => Assert.Contains(c, new[] { BuildCheck.TreeInTheWay, BuildCheck.BadGround }));

        // Water refuses a wall, but what stands in it can still be taken down.
        var (wx, wy) = Building.TileAt(JobTests.TileCentres(world).First(p => world.Terrain.LevelAt(p) == Level.Low));
        var wet = Building.TileCentre(wx, wy);
        Assert.Equal(BuildCheck.BadGround, Building.Check(world, wx, wy, StructureKind.Wall, wet, []));
        world.Structures.Set(wx, wy, StructureKind.Wall);
        // Taking down is allowed on ground that refuses building.
        Assert.Equal(BuildCheck.Ok, Building.Check(world, wx, wy, StructureKind.None, wet, []));
    }

    [Fact]
    public void DayTurnsToNightThroughDawnAndDusk()
    {
        // Daylight is halfway at 30 s, during dawn, and at 1170 s, during dusk.
        Assert.Equal(0.5f, new Climate(1, 30).Daylight);
        Assert.Equal(0.5f, new Climate(1, 1170).Daylight);
        var dusk = new Climate(1, Climate.DaySec);
        Assert.True(dusk.IsNight);
        Assert.Equal(0f, dusk.Daylight);
        Assert.Equal("21:00", dusk.ClockLabel);
        // At the start of night, the time left to the turn is the whole night.
        Assert.Equal(Climate.NightSec, dusk.SecondsToTurn);
        Assert.Equal("00:00", new Climate(1, 1300).ClockLabel);
        // After a full cycle the label reads 06:00.
        Assert.Equal("06:00", new Climate(1, Climate.CycleSec).ClockLabel);
    }

    [Fact]
    public void SeasonBlendsIntoTheNextOverItsLastThreeMinutes()
    {
        // Blend is still 0 when the last SeasonBlendSec seconds begin.
        Assert.Equal(0f, new Climate(1, Climate.SeasonSec - Climate.SeasonBlendSec).SeasonNow.Blend);

        var half = new Climate(1, 2310).SeasonNow;
        Assert.Equal(0.5f, half.Blend);
        Assert.Equal(Season.Summer, half.Main);
        // Weights come in enum order; spring and summer share the blend equally.
        Assert.Equal([0.5f, 0.5f, 0f, 0f], Enum.GetValues<Season>().Select(half.Weight));

        var winter = new Climate(1, 3 * Climate.SeasonSec + 2310).SeasonNow;
        // Winter's next season wraps round to spring.
        Assert.Equal((Season.Winter, Season.Spring), (winter.Current, winter.Next));
        // After four seasons the current season is spring again.
        Assert.Equal(Season.Spring, new Climate(1, 4 * Climate.SeasonSec).SeasonNow.Current);
    }

    [Fact]
    public void WeatherFadesAndStaysTheSameForTheSameSeedAcrossWeeks()
    {
        foreach (var kind in Enum.GetValues<WeatherKind>())
        {
            // One climate moved through time, as a client's is, against a fresh one at each moment.
            var moving = new Climate(5, 0);
            var seen = new List<float>();
            // Samples every 20 s across four weeks.
            for (double t = 0; t < 4 * Climate.WeekSec; t += 20)
            {
                moving.Time = t;
                seen.Add(moving.Intensity(kind));
                Assert.Equal(new Climate(5, t).Intensity(kind), seen[^1]);
            }
            // Full intensity is reached at some sample.
            Assert.Contains(1f, seen);
            // Some sample lies strictly between 0 and 1, so weather fades rather than switching.
            Assert.Contains(seen, i => i is > 0f and < 1f);
            Assert.All(seen, i => Assert.InRange(i, 0f, 1f));
        }
    }

    [Fact]
    public void NamesAreCleanedAndCapped()
    {
        // A name with only control characters becomes "Player".
        Assert.Equal("Player", Messages.CleanName("\u0001\u0002\u001b"));
        Assert.Equal("Player", Messages.CleanName("   "));
        // Whitespace is removed inside the name too, not only at its ends.
        Assert.Equal("AB", Messages.CleanName(" A\tB "));
        // 20 characters are cut to MaxNameLength.
        Assert.Equal(new string('x', Messages.MaxNameLength), Messages.CleanName(new string('x', 20)));

        var w = new NetDataWriter();
        // WriteJoin caps the name as well, so the reader gets the shortened form.
        Messages.WriteJoin(w, new string('y', 20), 1);
        Assert.Equal(new string('y', Messages.MaxNameLength), Messages.ReadJoin(JobTests.Read(w, MsgType.Join)).Name);
    }

    [Fact]
    public void HandshakeReadsOlderKeysAndRefusesOthers()
    {
        // Builds a raw connect request from an optional key and an optional version, to feed the
        // readers malformed input.
        static NetDataReader Request(string? key, int? version)
        {
            var w = new NetDataWriter();
            if (key != null) w.Put(key);
            if (version != null) w.Put(version.Value);
            return new NetDataReader(w.CopyData());
        }

        // The key "terrarium-v3", with no separate version, reads as version 3.
        Assert.Equal(3, Protocol.ReadConnectRequest(Request("terrarium-v3", null)));
        // A key whose version part is not a number is refused.
        Assert.Null(Protocol.ReadConnectRequest(Request("terrarium-vx", null)));
        // An unknown key is refused even with the current version after it.
        Assert.Null(Protocol.ReadConnectRequest(Request("stranger", Protocol.Version)));
        // The current key without a version after it is refused.
        Assert.Null(Protocol.ReadConnectRequest(Request(Protocol.ConnectionKey, null)));
        // Empty data is refused.
        Assert.Null(Protocol.ReadConnectRequest(Request(null, null)));
        // The wrong-version reader refuses an unknown key or a missing version in the same way.
        Assert.Null(Protocol.ReadWrongVersion(Request("stranger", Protocol.Version)));
        Assert.Null(Protocol.ReadWrongVersion(Request(Protocol.ConnectionKey, null)));
    }
}

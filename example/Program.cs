/*
 * Runs the library's jobs once, in order, for a seed from the first argument or 42, and prints one
 * line per job. The world built first is used by spawn, walking and building, so those steps
 * depend on it. The climate's time goes into the welcome and snapshot messages. One writer and one
 * reader are reused for every message, and the reader is pointed at a fresh copy of the written
 * bytes before each read.
 */
using System.Numerics;
using LiteNetLib.Utils;
using Terrarium.Shared;

// Runs each job of the library once for the seed given as the first argument.
int seed = args.Length > 0 ? int.Parse(args[0]) : 42;

// 1. A world from the seed.
var world = new GridWorld(128, 128, seed);
// Counts the tiles at each level, sampling every tile at its centre.
var levels = new Dictionary<Level, int>();
for (int y = 0; y < world.Height; y++)
    for (int x = 0; x < world.Width; x++)
    {
        var level = world.Terrain.LevelAt(Building.TileCentre(x, y));
        levels[level] = levels.GetValueOrDefault(level) + 1;
    }
Console.WriteLine($"1. world {world.Width}x{world.Height} tiles, {world.PixelSize.X}x{world.PixelSize.Y} px, " +
                  $"{world.Trees.Trees.Count} trees in {world.Trees.Forests.Count} forests");
// Lists every level, including any with no tiles, which are shown with a count of 0.
Console.WriteLine("   tiles per level: " + string.Join(", ", Enum.GetValues<Level>().Select(l => $"{l} {levels.GetValueOrDefault(l)}")));

// 2. A place to appear near the centre.
var spawn = world.FindSpawn(world.PixelSize / 2, new Random(seed));
// The level is printed to show where the spawn landed.
Console.WriteLine($"2. spawn at ({spawn.X:0}, {spawn.Y:0}) on {world.Terrain.LevelAt(spawn)}");

// 3. A second of walking to the right, one tick at a time.
var position = spawn;
// Taking TicksPerSecond steps of 1/TicksPerSecond seconds each adds up to one second of movement.
for (int tick = 0; tick < Protocol.TicksPerSecond; tick++)
    position = PlayerMovement.Step(position, Vector2.UnitX, 1f / Protocol.TicksPerSecond, world);
Console.WriteLine($"3. after a second walking right: ({position.X:0}, {position.Y:0})");

// 4. A wall on the first tile two tiles from the player that allows one: checked, built, checked again
// and taken down.
var here = Building.TileAt(position);
// Picks the 16 tiles at Chebyshev distance exactly 2 from the player: the 5x5 square (25 tiles)
// minus its inner 3x3 (9 tiles).
var ring = (from dy in Enumerable.Range(-2, 5) from dx in Enumerable.Range(-2, 5)
            where Math.Max(Math.Abs(dx), Math.Abs(dy)) == 2
            select (X: here.X + dx, Y: here.Y + dy,
                    Check: Building.Check(world, here.X + dx, here.Y + dy, StructureKind.Wall, position, [position]))).ToList();
// If no tile in the ring passes, the first ring tile and its failed check are used, so the reason
// gets printed and the if below skips building.
var (tx, ty, check) = ring.FirstOrDefault(t => t.Check == BuildCheck.Ok, ring[0]);
Console.Write($"4. wall at tile ({tx}, {ty}): {check}");
if (check == BuildCheck.Ok)
{
    // Placing the wall directly, so the check that follows expects the now-occupied tile to fail.
    world.Structures.Set(tx, ty, StructureKind.Wall);
    Console.Write($", built ({world.Structures.Count} standing), again: "
                  + Building.Check(world, tx, ty, StructureKind.Wall, position, [position]));
    // Checking a take-down (StructureKind.None) while the wall still stands, before it is really
    // removed below.
    Console.Write($", taken down: {Building.Check(world, tx, ty, StructureKind.None, position, [position])}");
    world.Structures.Set(tx, ty, StructureKind.None);
}
// After a take-down this count is back to where it started.
Console.WriteLine($" ({world.Structures.Count} standing)");

// 5. The shared clock.
var climate = new Climate(seed);
var season = climate.SeasonNow;
Console.WriteLine($"5. {climate.ClockLabel}, daylight {climate.Daylight:0.00}, {(climate.IsNight ? "night" : "day")} turns in {climate.SecondsToTurn:0} s, " +
                  $"season {season.Current} (next {season.Next}, blend {season.Blend:0.00}), " +
                  $"rain {climate.Intensity(WeatherKind.Rain):0.00}, fog {climate.Intensity(WeatherKind.Fog):0.00}");

// 6. Messages on the wire and back.
var writer = new NetDataWriter();
Messages.WriteWelcome(writer, new Welcome(1, seed, world.Width, world.Height, climate.Time, spawn.X, spawn.Y,
                                         [new PlayerInfo(1, Messages.CleanName("Ada"), 3, spawn.X, spawn.Y)]));
// The first byte is the message type, so it is read before the body.
var reader = new NetDataReader(writer.CopyData());
var type = (MsgType)reader.GetByte();
var welcome = Messages.ReadWelcome(reader);
Console.WriteLine($"6. {type}: id {welcome.YourId}, seed {welcome.Seed}, {welcome.Players.Count} player(s), first {welcome.Players[0].Name}");
// Reuses the writer, so the tests' Read helper expects each Write call to start the data afresh
// rather than append to it.
Messages.WriteSnapshot(writer, new Snapshot(7, climate.Time, 3, position.X, position.Y, [new PlayerPos(2, 100f, 200f)]));
reader.SetSource(writer.CopyData());
type = (MsgType)reader.GetByte();
var snapshot = Messages.ReadSnapshot(reader);
Console.WriteLine($"   {type}: tick {snapshot.Tick}, ack {snapshot.Ack}, at ({snapshot.X:0}, {snapshot.Y:0}), {snapshot.Others.Count} other(s)");

// 7. The handshake.
Protocol.WriteConnectRequest(writer);
reader.SetSource(writer.CopyData());
// ReadConnectRequest gives back the version it found, or null if the request is refused.
Console.Write($"7. connect request reads as version {Protocol.ReadConnectRequest(reader)}");
Protocol.WriteWrongVersion(writer);
reader.SetSource(writer.CopyData());
Console.WriteLine($", wrong-version reply as version {Protocol.ReadWrongVersion(reader)}");

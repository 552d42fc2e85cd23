using System.Numerics;

namespace Terrarium.Shared;

/// <summary>
/// The rules for laying the world's bricks. Lives in shared for the same reason
/// <see cref="PlayerMovement"/> does: the server has to be able to refuse exactly what it tells
/// an honest client it refuses.
/// </summary>
public static class Building
{
    /// <summary>How long your arm is.</summary>
    public const float Reach = 416f;   // six and a half tiles

    public static (int X, int Y) TileAt(Vector2 position)
        => ((int)MathF.Floor(position.X / GridWorld.TileSize),
            (int)MathF.Floor(position.Y / GridWorld.TileSize));

    public static Vector2 TileCentre(int x, int y)
        => new((x + 0.5f) * GridWorld.TileSize, (y + 0.5f) * GridWorld.TileSize);
    public static BuildCheck Check(GridWorld world, int x, int y, StructureKind kind,
        Vector2 builder, IEnumerable<Vector2> players)
    {
        var s = world.Structures;
        if (!s.InBounds(x, y)) return BuildCheck.OutsideWorld;
        // Distance is measured to the tile's centre, so 416 reaches six and a half tiles.
        if (Vector2.Distance(builder, TileCentre(x, y)) > Reach) return BuildCheck.TooFar;

        // Taking something down needs nothing of the ground, only that there is something there.
        if (kind == StructureKind.None)
            return s[x, y] == StructureKind.None ? BuildCheck.NothingToRemove : BuildCheck.Ok;

        // Removal was handled above; placing needs an empty tile.
        if (s[x, y] != StructureKind.None) return BuildCheck.Occupied;
        if (!BuildableGround(world, x, y)) return BuildCheck.BadGround;
        if (TileTouchesTrunk(world, x, y)) return BuildCheck.TreeInTheWay;
        if (StructureMap.IsSolid(kind))
            foreach (var p in players)
                if (CircleTouchesTile(p, PlayerMovement.Radius, x, y)) 
                    return BuildCheck.PlayerInTheWay;
        return BuildCheck.Ok;
    }

    /// <summary>Reused by <see cref="TileTouchesTrunk"/>, and locked because checks may come from more than one thread.</summary>
    private static readonly List<int> Scratch = new();

    private static bool TileTouchesTrunk(GridWorld world, int x, int y)
    {
        var centre = TileCentre(x, y);
        // Far enough to catch any trunk whose disc could reach the tile's square.
        const float reach = 74f;
        // Clearing and filling the shared list must happen under one lock, or two checks would mix
        // their results.
        lock (Scratch)
        {
            Scratch.Clear();
            world.Trees.QueryNear(centre, reach, Scratch);
            foreach (int i in Scratch)
            {
                var t = world.Trees.Trees[i];
                // Disc against square, not two radii.
                if (CircleTouchesTile(new Vector2(t.X, t.Y), TreeMap.TrunkRadius, x, y)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every sample of the tile, in a 3x3 of half-tile steps, must be dry ground — no water and
    /// no shallows.
    /// </summary>
    private static bool BuildableGround(GridWorld world, int x, int y)
    {
        const float t = GridWorld.TileSize;
        // Samples at 0, 32 and 64 px on each axis, so corners and edges of the tile count too.
        for (int i = 0; i <= 2; i++)
            for (int j = 0; j <= 2; j++)
                switch (world.Terrain.LevelAt(new Vector2((x + j * 0.5f) * t, (y + i * 0.5f) * t)))
                {
                    case Level.Low:
                        return false;
                }
        return true;
    }

    private static bool CircleTouchesTile(Vector2 centre, float radius, int x, int y)
    {
        var origin = new Vector2(x * GridWorld.TileSize, y * GridWorld.TileSize);
        var closest = Vector2.Clamp(centre, origin, origin + new Vector2(GridWorld.TileSize));
        // Strict less-than: a circle just touching the edge does not count as overlapping.
        return Vector2.DistanceSquared(centre, closest) < radius * radius;
    }
}

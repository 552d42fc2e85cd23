using System.Numerics;

namespace Terrarium.Shared;

/// <summary>
/// The world: its size in tiles, the seed it is generated from, its terrain, its trees
/// and what has been built on it.
/// </summary>
public sealed class GridWorld
{
    public const float TileSize = 64f;

    public int Width { get; }
    public int Height { get; }
    public Vector2 PixelSize => new(Width * TileSize, Height * TileSize);
    public int Seed { get; }

    public Terrain Terrain { get; }
    public TreeMap Trees { get; }
    public StructureMap Structures { get; }

    public GridWorld(int width, int height, int seed)
    {
        Width = width;
        Height = height;
        Seed = seed;

        Terrain = Terrain.Generate(width, height, seed);
        Trees = TreeMap.Generate(this, seed, 60, 16, 700);
        Structures = new StructureMap(width, height);
    }

    /// <summary>
    /// A place to appear: open ground near <paramref name="near"/>, off every trunk, out
    /// of the water and off whatever anyone has built there, widening the ring if the
    /// world insists otherwise.
    /// </summary>
    public Vector2 FindSpawn(Vector2 near, Random rng)
    {
        for (int attempt = 0; attempt < 2000; attempt++)
        {
            // The search ring widens by 12 px each attempt, so late attempts reach about 24 000 px
            // from the start point.
            float radius = 200 + attempt * 12;
            float angle = rng.NextSingle() * MathF.PI * 2;
            // Taking the square root spreads points evenly over the disc's area instead of
            // bunching them at its centre.
            float dist = MathF.Sqrt(rng.NextSingle()) * radius;
            var p = Vector2.Clamp(near + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * dist,
                                  Vector2.Zero, PixelSize);
            // Pushing out of trunks happens before the checks, so the checks judge the position
            // that would actually be returned.
            p = Trees.PushOutOfTrunks(p, PlayerMovement.Radius);
            if (Terrain.LevelAt(p) is Level.Ground
                && !Terrain.BlocksCircle(p, 30f)
                && Structures.PushOut(p, PlayerMovement.Radius) == p)
                return p;
        }

        // If all 2000 attempts fail, the requested point comes back unchecked.
        return near;
    }
}

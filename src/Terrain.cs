/*
 * Holds height and water as byte grids at twice the tile resolution, filled once by Generate from
 * layered noise, and answers movement queries against them. Each query goes through Sample, which
 * blends the four nearest cell centres, so values change smoothly between cells. Slide builds on
 * BlocksCircle, which builds on Blocked.
 */
using System;
using System.Numerics;

namespace Terrarium.Shared;

public sealed class Terrain
{
    public const float CellSize = 32f;
    public const float HillHeight = 1.5f;
    public const float MountainHeight = 2.5f;
    public const float ShallowWater = 0.4f;
    public const float DeepWater = 0.75f;
    public const float WadingSpeed = 0.55f;
    public const float MaxUphillSlowdown = 0.3f;
    /// <summary>
    /// Maps heights 0 to 4 onto bytes 0 to 255, or 63.75 per unit; Generate multiplies by it and
    /// Sample divides.
    /// </summary>
    private const float HeightToByte = 255f / 4f;

    public int CellsX { get; }
    public int CellsY { get; }
    public byte[] Height { get; }
    public byte[] Water { get; }

    private Terrain(int cellsX, int cellsY)
    {
        CellsX = cellsX;
        CellsY = cellsY;
        Height = new byte[cellsX * cellsY];
        Water = new byte[cellsX * cellsY];
    }

    /// <summary>
    /// Cell centres lie at (i + 0.5) * CellSize, hence the half-cell shift. Clamping pins outside
    /// positions to border cells, and capping at Cells - 2 keeps x + 1 and y + 1 in range, with tx
    /// or ty reaching 1 on the last cell. Example: X = 96 gives fx = 2.5, so cells 2 and 3 weigh
    /// half each.
    /// </summary>
    public (float height, float water) Sample(Vector2 position)
    {
        var fx = Math.Clamp(position.X / CellSize - 0.5f, 0f, CellsX - 1f);
        var fy = Math.Clamp(position.Y / CellSize - 0.5f, 0f, CellsY - 1f);
        var x = Math.Min((int)fx, CellsX - 2);
        var y = Math.Min((int)fy, CellsY - 2);
        var tx = fx - x;
        var ty = fy - y;
        var i = y * CellsX + x;

        var height = Bilinear(Height, i, tx, ty) / HeightToByte;
        var water = Bilinear(Water, i, tx, ty) / 255f;
        return (height, water);
    }

    private float Bilinear(byte[] grid, int i, float tx, float ty) =>
        Noise.Lerp(Noise.Lerp(grid[i], grid[i + 1], tx),
                   Noise.Lerp(grid[i + CellsX], grid[i + CellsX + 1], tx), ty);

    public Level LevelAt(Vector2 position)
    {
        var (height, water) = Sample(position);
        // Water is checked first, so shallow water reads as Low whatever the ground beneath it.
        if (water >= ShallowWater) return Level.Low;
        if (height >= MountainHeight) return Level.Mountain;
        return height >= HillHeight ? Level.High : Level.Ground;
    }

    public bool Blocked(Vector2 position)
    {
        var (height, water) = Sample(position);
        return height >= MountainHeight || water >= DeepWater;
    }

    public bool BlocksCircle(Vector2 centre, float radius)
    {
        if (Blocked(centre)) return true;
        // Tests eight rim points 45 degrees apart besides the centre.
        for (var i = 0; i < 8; i++)
        {
            var a = i * MathF.PI * 2 / 8;
            if (Blocked(centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius)) return true;
        }
        return false;
    }

    public Vector2 Slide(Vector2 from, Vector2 to, float radius)
    {
        // Falls back to moving along X only, then Y only, so a diagonal push into a wall keeps its
        // free component; with all three blocked the body stays at from.
        if (!BlocksCircle(to, radius)) return to;
        var alongX = new Vector2(to.X, from.Y);
        if (!BlocksCircle(alongX, radius)) return alongX;
        var alongY = new Vector2(from.X, to.Y);
        if (!BlocksCircle(alongY, radius)) return alongY;
        return from;
    }

    public float SpeedFactor(Vector2 position, Vector2 direction)
    {
        var (height, water) = Sample(position);
        var speed = water >= ShallowWater ? WadingSpeed : 1f;
        // A zero direction skips the look-ahead, since it cannot be normalised.
        if (direction.LengthSquared() > 1e-6f)
        {
            var ahead = Sample(position + Vector2.Normalize(direction) * (CellSize * 0.75f)).height;
            // Looks 24 px ahead. Only rises slow, capped at 30 %: a rise of 0.04 gives uphill 0.2
            // and a factor of 0.8, while descents change nothing.
            var uphill = (ahead - height) * 5f;
            speed *= 1f - Math.Clamp(uphill, 0f, MaxUphillSlowdown);
        }
        return speed;
    }

    public static Terrain Generate(int tilesX, int tilesY, int seed)
    {
        var terrain = new Terrain(tilesX * 2, tilesY * 2);
        for (var y = 0; y < terrain.CellsY; y++)
        {
            for (var x = 0; x < terrain.CellsX; x++)
            {
                // Each cell is half a tile, and wx, wy are its centre in tile units; cell 3 sits
                // at 1.75 tiles.
                var wx = (x + 0.5f) / 2f;
                var wy = (y + 0.5f) / 2f;
                var (height, water) = Shape(seed, wx, wy, tilesX, tilesY);
                terrain.Height[y * terrain.CellsX + x] = (byte)Math.Clamp(MathF.Round(height * HeightToByte), 0, 255);
                terrain.Water[y * terrain.CellsX + x] = (byte)Math.Clamp(MathF.Round(water * 255), 0, 255);
            }
        }
        return terrain;
    }

    private static (float height, float water) Shape(int seed, float x, float y, int tilesX, int tilesY)
    {
        float Sample(int salt, float scale, int octaves) => Noise.Fractal(seed + salt, x / scale, y / scale, octaves);
        float Pond(int salt) => Noise.SmoothStep(0.56f, 0.68f, Sample(salt, 26f, 4));

        var level = Pond(11);
        var plateau = Noise.SmoothStep(0.62f, 0.72f, Sample(23, 48f, 4));
        var crag = 1f - MathF.Abs(Sample(37, 9f, 3) * 2f - 1f);
        var high = plateau * (1.6f + 0.7f * crag);
        // Tile distance to the nearest map border, jittered by noise, used to raise a hill rim
        // near the edges.
        var fromEdge = MathF.Min(MathF.Min(x, tilesX - x), MathF.Min(y, tilesY - y)) + (Sample(41, 7f, 3) - 0.5f) * 10f;
        high = MathF.Max(high, Noise.SmoothStep(9f, 3f, fromEdge) * (HillHeight + 0.6f * crag));

        var height = 1f + level + high;

        float Shore(float x, float y)
        {
            var wx = x + (Noise.Fractal(seed + 53, x / 22f, y / 22f, 2) - 0.5f) * 20f;
            var wy = y + (Noise.Fractal(seed + 59, x / 22f, y / 22f, 2) - 0.5f) * 20f;
            return Noise.Fractal(seed + 61, wx / 95f, wy / 95f, 2) - 0.5f;
        }
        var depth = Shore(x, y);
        var gradX = Shore(x + 0.5f, y) - Shore(x - 0.5f, y);
        var gradY = Shore(x, y + 0.5f) - Shore(x, y - 0.5f);
        // Central differences over one tile estimate the gradient, so depth over its length
        // approximates the distance in tiles to where Shore crosses zero; the floor avoids
        // dividing by zero.
        var width = MathF.Abs(depth) / MathF.Max(MathF.Sqrt(gradX * gradX + gradY * gradY), 1e-5f);
        var onLand = 1f - Noise.SmoothStep(2f, 2.45f, height);
        var pool = Noise.SmoothStep(1.25f, 0.7f, width) * onLand;
        // Nearest that contour lies pool water; a wider band is carved to at most 1.1 as a river
        // bed, both faded out on high ground.
        var river = Noise.SmoothStep(3.5f, 1.2f, width) * onLand;
        height = Noise.Lerp(height, MathF.Min(height, 1.1f), river);

        var wetness = Sample(71, 30f, 3);
        // Two thresholds give a shallow tier worth 0.56 and a full tier reaching 1.0, past
        // DeepWater; springs fade out between heights 1.25 and HillHeight.
        var springs = Noise.SmoothStep(0.6f, 0.625f, wetness) * 0.56f + Noise.SmoothStep(0.65f, 0.72f, wetness) * 0.44f;
        springs *= 1f - Noise.SmoothStep(1.25f, HillHeight, height);
        var water = MathF.Max(springs, pool * 0.62f);
        // Any wadeable or deeper water is flattened to height 1.
        if (water >= ShallowWater) height = MathF.Min(height, 1f);
        return (height, water);
    }
}

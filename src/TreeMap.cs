/*
 * Scatters trees over a generated world once, clustering some into forests, and indexes them in a
 * bucket grid of 256-pixel cells. Generate plants each tree through a spacing check against that
 * grid, then the constructor copies trees, forests and buckets. Afterwards QueryNear lists bucket
 * contents around a point, and PushOutOfTrunks uses it to move a circle clear of trunks.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Terrarium.Shared;

public readonly record struct Tree(float X, float Y, float Canopy, int Seed)
{
    /// <summary>
    /// Seeds come from rng.Next(1000000), so last digits 7, 8 and 9 mark a birch, three in ten.
    /// </summary>
    public bool IsBirch => Seed % 10 >= 7;
}

public readonly record struct Forest(float X, float Y, float Radius);

public sealed class TreeMap
{
    public const float TrunkRadius = 10f;
    private const float CellSize = 256f;
    private const float MinSpacing = 70f;

    private readonly Tree[] _trees;
    private readonly Forest[] _forests;
    private readonly List<int>[] _cells;
    private readonly int _cellsX;
    private readonly int _cellsY;
    /// <summary>
    /// Cleared and refilled by every PushOutOfTrunks call.
    /// </summary>
    private readonly List<int> _scratch = new();

    public IReadOnlyList<Tree> Trees => _trees;
    public IReadOnlyList<Forest> Forests => _forests;

    private TreeMap(List<Tree> trees, List<Forest> forests, Grid grid)
    {
        _trees = trees.ToArray();
        _forests = forests.ToArray();
        (_cells, _cellsX, _cellsY) = (grid.Cells, grid.CellsX, grid.CellsY);
    }

    /// <summary>
    /// Appends, without clearing, each index in buckets touching the square of side 2 * radius, so
    /// results are candidates still to be distance-checked. Example: (300, 100) with radius 50
    /// covers buckets x 0 to 1, y 0.
    /// </summary>
    public void QueryNear(Vector2 point, float radius, List<int> results)
    {
        var x0 = Math.Max(0, (int)((point.X - radius) / CellSize));
        var x1 = Math.Min(_cellsX - 1, (int)((point.X + radius) / CellSize));
        var y0 = Math.Max(0, (int)((point.Y - radius) / CellSize));
        var y1 = Math.Min(_cellsY - 1, (int)((point.Y + radius) / CellSize));
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                results.AddRange(_cells[y * _cellsX + x]);
    }

    public Vector2 PushOutOfTrunks(Vector2 position, float radius)
    {
        _scratch.Clear();
        QueryNear(position, radius + TrunkRadius, _scratch);
        var reach = radius + TrunkRadius;
        foreach (var i in _scratch)
        {
            var centre = new Vector2(_trees[i].X, _trees[i].Y);
            var offset = position - centre;
            var distance = offset.Length();
            if (distance >= reach) continue;
            // A position exactly on a trunk centre is pushed along +X. Example: radius 12, trunk
            // at (100, 100), position (110, 100): distance 10 < 22, so it moves to (122, 100).
            offset = distance < 1e-4f ? Vector2.UnitX : offset / distance;
            position = centre + offset * reach;
        }
        return position;
    }

    public static TreeMap Generate(GridWorld world, int seed, int forestCount = 60, int perForest = 16, int scattered = 700)
    {
        // All randomness comes from this Random, so the same world and seed give the same layout.
        var rng = new Random(seed ^ 0x5EED);
        var size = world.PixelSize;
        var grid = new Grid(size);
        var trees = new List<Tree>();

        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        bool Plant(float x, float y)
        {
            // Rejects a 60 px border, water above 0.30, ground above 2.35 and any tree within
            // MinSpacing; as 70 is under a bucket width, the 3 by 3 buckets from Around hold every
            // possible neighbour.
            if (x < 60 || y < 60 || x > size.X - 60 || y > size.Y - 60) return false;
            var (height, water) = world.Terrain.Sample(new Vector2(x, y));
            if (water > 0.30f || height > Terrain.HillHeight + 0.85f) return false;
            foreach (var i in grid.Around(x, y))
                if (Vector2.Distance(new Vector2(trees[i].X, trees[i].Y), new Vector2(x, y)) < MinSpacing)
                    return false;
            // The index is trees.Count before the Add, so it matches the tree's slot.
            grid.Add(x, y, trees.Count);
            trees.Add(new Tree(MathF.Round(x), MathF.Round(y), MathF.Round(Range(48f, 78f)), rng.Next(1000000)));
            return true;
        }

        var forests = new List<Forest>();
        for (var f = 0; f < forestCount; f++)
        {
            var cx = Range(300, size.X - 300);
            var cy = Range(300, size.Y - 300);
            var radius = Range(170f, 420f);
            var planted = 0;
            // Attempts scale with area: radius 340 gives 16 * 3 * 4 = 192.
            var attempts = (int)MathF.Round(perForest * 3 * MathF.Pow(radius / 170f, 2));
            for (var a = 0; a < attempts; a++)
            {
                var angle = (float)rng.NextDouble() * MathF.PI * 2;
                // The absolute sum of two uniform values in [-1, 1] favours small offsets, so
                // trees crowd the centre yet can reach twice the radius.
                var spread = MathF.Abs(Range(-1, 1) + Range(-1, 1)) * radius;
                if (Plant(cx + MathF.Cos(angle) * spread, cy + MathF.Sin(angle) * spread)) planted++;
            }
            // Clusters with fewer than six trees are not recorded; the stored radius is widened by
            // 1.3.
            if (planted >= 6) forests.Add(new Forest(MathF.Round(cx), MathF.Round(cy), MathF.Round(radius * 1.3f)));
        }

        // Three attempts per requested tree, with failures not retried, so the count is not exact.
        for (var i = 0; i < scattered * 3; i++)
            Plant(Range(0, size.X), Range(0, size.Y));

        return new TreeMap(trees, forests, grid);
    }

    private sealed class Grid
    {
        public readonly int CellsX, CellsY;
        public readonly List<int>[] Cells;

        public Grid(Vector2 worldSize)
        {
            CellsX = (int)MathF.Ceiling(worldSize.X / CellSize);
            CellsY = (int)MathF.Ceiling(worldSize.Y / CellSize);
            Cells = new List<int>[CellsX * CellsY];
            for (var i = 0; i < Cells.Length; i++) Cells[i] = new List<int>();
        }

        public void Add(float x, float y, int index) => Cells[Cell(x, y)].Add(index);

        /// <summary>
        /// Clamps coordinates, so points outside the world land in border buckets.
        /// </summary>
        public int Cell(float x, float y) =>
            Math.Clamp((int)(y / CellSize), 0, CellsY - 1) * CellsX
            + Math.Clamp((int)(x / CellSize), 0, CellsX - 1);

        /// <summary>
        /// Skips neighbour buckets off the grid rather than clamping them.
        /// </summary>
        public IEnumerable<int> Around(float x, float y)
        {
            var cx = (int)(x / CellSize);
            var cy = (int)(y / CellSize);
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var gx = cx + dx;
                    var gy = cy + dy;
                    if (gx < 0 || gy < 0 || gx >= CellsX || gy >= CellsY) continue;
                    foreach (var i in Cells[gy * CellsX + gx]) yield return i;
                }
        }
    }
}

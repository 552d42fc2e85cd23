using System.Numerics;

namespace Terrarium.Shared;

/// <summary>
/// What has been BUILT onto the grid. Unlike the terrain, which is a pure function of the seed,
/// this is state — and state means a late joiner has to be told it.
///
/// Solid structures are squares of one tile; the only one so far is the wall.
/// </summary>
public sealed class StructureMap
{
    private readonly StructureKind[] _tiles;

    /// <summary>Raised once per tile actually changed.</summary>
    public event Action<int, int>? Changed;
    public int Width { get; }
    public int Height { get; }
    public int Count { get; private set; }

    public StructureMap(int width, int height)
    {
        Width = width; Height = height;
        // Row-major: tile (x, y) sits at y * Width + x.
        _tiles = new StructureKind[width * height];
    }

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    /// <summary>
    /// Out-of-bounds reads are empty, so pushes and checks near the map edge need no bounds test.
    /// </summary>
    public StructureKind this[int x, int y] => InBounds(x, y) ? _tiles[y * Width + x] : StructureKind.None;

    public static bool IsSolid(StructureKind kind) => kind == StructureKind.Wall;

    public bool IsSolid(int x, int y) => IsSolid(this[x, y]);

    /// <returns>Whether anything changed.</returns>
    public bool Set(int x, int y, StructureKind kind)
    {
        // An unchanged tile returns before Changed fires, so listeners only hear real changes.
        if (!InBounds(x, y) || _tiles[y * Width + x] == kind) return false;
        ref var slot = ref _tiles[y * Width + x];
        // Adds one for a tile becoming filled and subtracts one for a tile becoming empty;
        // wall-to-wall changes leave Count alone.
        Count += (kind == StructureKind.None ? 0 : 1) - (slot == StructureKind.None ? 0 : 1);
        slot = kind;
        Changed?.Invoke(x, y);
        return true;
    }

    /// <summary>Every non-empty tile — for telling a client what is already there.</summary>
    public IEnumerable<(int X, int Y, StructureKind Kind)> All()
    {
        for (int i = 0; i < _tiles.Length; i++)
            if (_tiles[i] != StructureKind.None)
                yield return (i % Width, i / Width, _tiles[i]);
    }

    /// <summary>Circle against every solid tile it overlaps.</summary>
    /// <remarks>
    /// Two passes, because moving off one tile's edge can carry the position into a second one's.
    /// </remarks>
    public Vector2 PushOut(Vector2 position, float radius)
    {
        const float t = GridWorld.TileSize;
        for (int pass = 0; pass < 2; pass++)
        {
            // Only tiles under the circle's bounding box are examined.
            int x0 = (int)MathF.Floor((position.X - radius) / t), x1 = (int)MathF.Floor((position.X + radius) / t);
            int y0 = (int)MathF.Floor((position.Y - radius) / t), y1 = (int)MathF.Floor((position.Y + radius) / t);
            for (int ty = y0; ty <= y1; ty++)
                for (int tx = x0; tx <= x1; tx++)
                {
                    if (!IsSolid(tx, ty)) continue;
                    var origin = new Vector2(tx * t, ty * t);
                    var closest = Vector2.Clamp(position, origin, origin + new Vector2(t));
                    var delta = position - closest;
                    float dist = delta.Length();
                    if (dist >= radius) continue;

                    // Push out along the line from the nearest point on the square, to exactly the
                    // radius.
                    if (dist > 0.0001f) { position = closest + delta / dist * radius; continue; }

                    // Dead centre — walked straight in. Leave by the nearest face.
                    float dW = position.X - origin.X, dE = origin.X + t - position.X;
                    float dN = position.Y - origin.Y, dS = origin.Y + t - position.Y;
                    float best = float.MaxValue;
                    Vector2 exit = position;
                    // A face blocked by a neighbouring wall is skipped; if all four are blocked,
                    // the position stays where it was.
                    void Try(float d, bool open, Vector2 to) { if (open && d < best) { best = d; exit = to; } }
                    Try(dW, !IsSolid(tx - 1, ty), new Vector2(origin.X - radius, position.Y));
                    Try(dE, !IsSolid(tx + 1, ty), new Vector2(origin.X + t + radius, position.Y));
                    Try(dN, !IsSolid(tx, ty - 1), new Vector2(position.X, origin.Y - radius));
                    Try(dS, !IsSolid(tx, ty + 1), new Vector2(position.X, origin.Y + t + radius));
                    position = exit;
                }
        }
        return position;
    }
}

using System.Numerics;

namespace Terrarium.Shared;

/// <summary>
/// One tick of one player's legs over the terrain — the only copy in the solution, so the client's
/// prediction and the server's simulation can never disagree about a cliff.
/// </summary>
public static class PlayerMovement
{
    public const float Speed = 320f;        // px/s on open meadow
    public const float Radius = 22f;
    public const float MaxStepSeconds = 0.1f;

    public static Vector2 Step(Vector2 position, Vector2 input, float deltaSeconds, GridWorld world)
    {
        // Only inputs longer than 1 are normalised, so diagonals are no faster while analogue
        // half-tilts stay slow.
        if (input.LengthSquared() > 1f) input = Vector2.Normalize(input);

        float speed = Speed * world.Terrain.SpeedFactor(position, input);
        var from = position;
        // Terrain first, then trunks, then walls; each push works on the previous result.
        position = world.Terrain.Slide(position, position + input * speed * deltaSeconds, Radius);
        position = world.Trees.PushOutOfTrunks(position, Radius);
        position = world.Structures.PushOut(position, Radius);
        // A player must never be left inside a cliff: if that somehow happened, back up to the last
        // clear spot rather than stranding them.
        if (world.Terrain.BlocksCircle(position, Radius) && !world.Terrain.BlocksCircle(from, Radius))
            position = from;
        // Keeps the whole circle inside the world, a Radius margin from every edge.
        return Vector2.Clamp(position, new Vector2(Radius), world.PixelSize - new Vector2(Radius));
    }
}

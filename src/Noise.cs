namespace Terrarium.Shared;

/// <summary>
/// Seeded 2D gradient noise. A world is a pure function of its seed, so these exact numbers can
/// never change — server and clients all build the same world from the seed alone.
/// </summary>
public static class Noise
{
    /// <summary>Classic gradient noise: a random unit direction at each lattice corner, blended.</summary>
    public static float Gradient(int seed, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        float u = Fade(fx), v = Fade(fy);
        float n00 = Dot(seed, x0, y0, fx, fy);
        float n10 = Dot(seed, x0 + 1, y0, fx - 1, fy);
        float n01 = Dot(seed, x0, y0 + 1, fx, fy - 1);
        float n11 = Dot(seed, x0 + 1, y0 + 1, fx - 1, fy - 1);
        return Lerp(Lerp(n00, n10, u), Lerp(n01, n11, u), v);  // roughly in [-1, 1]
    }

    /// <summary>Stacked octaves, remapped to [0, 1]. Higher frequency → smaller features.</summary>
    public static float Fractal(int seed, float x, float y, int octaves)
    {
        float sum = 0f, amp = 1f, max = 0f;
        for (int i = 0; i < octaves; i++)
        {
            // Each octave gets its own seed offset so the layers don't repeat one another.
            sum += Gradient(seed + i * 1013, x, y) * amp;
            max += amp;
            amp *= 0.5f;
            // Lacunarity of 2.03 with an offset keeps octave lattices from lining up at the
            // origin.
            x = x * 2.03f + 17.1f; y = y * 2.03f - 9.7f;
        }
        // Dividing by the summed amplitudes (1.875 for four octaves) keeps the result near [0, 1],
        // centred on 0.5.
        return 0.5f + sum / max;
    }

    public static float SmoothStep(float edge0, float edge1, float x)
    {
        // With edge0 equal to edge1 this divides by zero; callers give distinct edges.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Quintic fade, 6t^5 - 15t^4 + 10t^3, with zero first and second derivatives at 0 and 1, so
    /// cells join smoothly.
    /// </summary>
    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    /// <summary>A random unit direction per lattice point, dotted with the offset to it.</summary>
    private static float Dot(int seed, int x, int y, float dx, float dy)
    {
        uint h = Hash(seed, x, y);
        // Eight directions without costing a trig call.
        return (h & 7) switch
        {
            0 => dx + dy,
            1 => dx - dy,
            2 => -dx + dy,
            3 => -dx - dy,
            4 => dx * 1.4142f,
            5 => -dx * 1.4142f,
            6 => dy * 1.4142f,
            _ => -dy * 1.4142f,
        };
    }

    /// <summary>A well-scrambled 32-bit hash of a seed and two integer coordinates.</summary>
    public static uint Hash(int seed, int x, int y)
    {
        unchecked
        {
            // Multiplying each input by an odd constant and XOR-ing mixes them; changing any
            // constant changes every world.
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
            h ^= h >> 15; h *= 0x2C1B3C6Du;
            h ^= h >> 12; h *= 0x297A2D39u;
            h ^= h >> 15;
            return h;
        }
    }
}

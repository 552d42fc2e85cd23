namespace Terrarium.Shared;

/// <summary>
/// A snapshot of where the seasons stand. Each season lasts <see cref="Climate.SeasonSec"/>.
/// Through the last three minutes of it the next season blends in, with Blend rising
/// from 0 to 1. Before that Blend is zero, and Next is simply the season that follows.
/// </summary>
public readonly record struct SeasonInfo(Season Current, Season Next, float Blend, float SecondsLeft)
{
    /// <summary>The larger of the two weights: which season you can actually see.</summary>
    public Season Main => Blend < 0.5f ? Current : Next;

    /// <summary>How much of this season is showing: 0 when it is neither the current nor the next one.</summary>
    public float Weight(Season season) =>
        (Current == season ? 1f - Blend : 0f) + (Next == season ? Blend : 0f);
}

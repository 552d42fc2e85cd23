namespace Terrarium.Shared;

/// <summary>
/// A pure function of time: anyone holding the seed and the current time knows how far
/// the day has gone, what season it is, and which weather events are happening, so
/// client and server reach the same answers.
///
/// A day lasts twenty minutes of play and a night five.
/// </summary>
public sealed class Climate
{
    public const float DaySec = 1200f, NightSec = 300f;
    public const float CycleSec = DaySec + NightSec; // a full turn of the clock: 1500
    public const float WeekSec = CycleSec * 7;       // the weather week: 10500
    public const float DawnDuskSec = 60f;            // how long light takes to leave or arrive

    public const float SeasonSec = 2400f;            // a season: 2400 — so 4 take 2 h 40 min
    public const float SeasonBlendSec = 180f;        // three minutes of leaning into the next one

    public const float WeatherFadeSec = 60f;
    public const int MaxEventsPerWeek = 2;

    // A fixed start: a fresh world begins early in the day, just after dawn.
    public const double StartSec = 90d;

    public double Time { get; set; }

    readonly int _seed;
    readonly long[] _plannedWeek = [-1, -1];
    readonly List<(double Start, double End)>[] _events = [[], []];

    public Climate(int seed, double time = StartSec)
    {
        _seed = seed;
        Time = time;
    }

    /// <summary>Seconds into the current clock: below <see cref="DaySec"/> is day.</summary>
    public float Clock => (float)(Time % CycleSec);
    public bool IsNight => Clock >= DaySec;

    /// <summary>
    /// 0..1 for how light it is: 0 at night, ramping up over the first minute of the day
    /// and down over its last minute. Because it is a pure function of the shared clock,
    /// every member of a party sees the same light.
    /// </summary>
    public float Daylight
    {
        get
        {
            var c = Clock;
            if (c >= DaySec) return 0f;
            // The nearer edge of the day sets the ramp: at clock 30 this gives 0.5, and from 60 up
            // to 1140 it stays at 1.
            return Math.Min(1f, Math.Min(c / DawnDuskSec, (DaySec - c) / DawnDuskSec));
        }
    }

    /// <summary>How long until today changes character — into night, or into day.</summary>
    public float SecondsToTurn => IsNight ? CycleSec - Clock : DaySec - Clock;

    /// <summary>A readable hour for the HUD: the day maps to 06:00–21:00, the night
    /// to 21:00–06:00.</summary>
    public string ClockLabel
    {
        get
        {
            var c = Clock;
            var hours = c < DaySec
                ? 6f + 15f * c / DaySec
                : 21f + 9f * (c - DaySec) / NightSec;
            // The modulo folds hours 24..30 of the night back to 00..06.
            int h = (int)hours % 24, m = (int)(hours % 1f * 60f);
            return $"{h:00}:{m:00}";
        }
    }

    public SeasonInfo SeasonNow
    {
        get
        {
            long idx = (long)(Time / SeasonSec);
            float elapsed = (float)(Time % SeasonSec);
            // The modulo assumes Season has exactly four members in cycle order.
            var current = (Season)(idx % 4);
            var next = (Season)((idx + 1) % 4);

            // Zero until the last 180 s of the season, then rising linearly to 1 at its end; at
            // elapsed 2310, blend is (2310 - 2220) / 180 = 0.5.
            float blend = Math.Max(0f, (elapsed - (SeasonSec - SeasonBlendSec)) / SeasonBlendSec);
            return new SeasonInfo(current, next, blend, SeasonSec - elapsed);
        }
    }

    // Per weather kind, the shortest and longest an event lasts, in seconds.
    static readonly (float Min, float Max)[] Durations = [(360f, 900f), (300f, 720f)];

    /// <summary>
    /// 0..1 for how visibly weather of this kind is happening right now: it fades in over
    /// the first minute and out over the last rather than switching on. Events depend on
    /// the seed and the week alone, so the whole party is standing in the same weather.
    /// </summary>
    public float Intensity(WeatherKind kind)
    {
        float best = 0f;
        foreach (var (start, end) in EventsThisWeek(kind))
        {
            if (Time < start || Time > end) continue;
            // Overlapping events take the strongest value rather than summing, so intensity never
            // exceeds 1.
            best = Math.Max(best, (float)Math.Min(1d, Math.Min((Time - start) / WeatherFadeSec,
                                                               (end - Time) / WeatherFadeSec)));
        }

        return best;
    }

    List<(double Start, double End)> EventsThisWeek(WeatherKind kind)
    {
        int k = (byte)kind;
        long week = (long)(Time / WeekSec);
        // The plan is cached per kind and rebuilt only when the week number changes, so repeated
        // calls within a week reuse the same list.
        if (_plannedWeek[k] == week) return _events[k];

        _plannedWeek[k] = week;
        var list = _events[k];
        list.Clear();

        // The seed, week and kind are all mixed in, so every client rebuilds the same events for a
        // week without exchanging them, and each kind draws its own independent sequence.
        var rnd = new Random(_seed * 73856093 ^ (int)week * 19349663 ^ (k + 1) * 83492791);
        // Between 0 and MaxEventsPerWeek events inclusive; an empty week leaves Intensity at 0.
        int count = rnd.Next(MaxEventsPerWeek + 1);
        var (minSec, maxSec) = Durations[k];
        for (int i = 0; i < count; i++)
        {
            double dur = minSec + rnd.NextDouble() * (maxSec - minSec);
            // The start is chosen so that start + dur still falls inside this week, so no event
            // ever spills into the next week's plan.
            double start = week * WeekSec + rnd.NextDouble() * (WeekSec - dur);
            list.Add((start, start + dur));
        }

        return list;
    }
}

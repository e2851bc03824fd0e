namespace FtpBuilder;

/// <summary>
/// One step of a workout: Duration in whole seconds, Start and End as fractions of FTP, ramped
/// linearly across the step. A free step has no power target.
/// </summary>
public sealed record Step(int Duration, double Start, double End, bool Free = false);

/// <summary>Hard is a key session: neither a ramp test nor an endurance, recovery or test ride.</summary>
public enum Kind { Easy, Hard }

/// <summary>A bike workout: its steps and what they add up to.</summary>
public sealed class Workout
{
    public Workout(string name, string description, IReadOnlyList<Step> steps)
    {
        Name = name;
        Description = description;
        Steps = steps;
        Total = steps.Sum(s => s.Duration);
        IntensityFactor = Normalized(steps);
        Tss = (int)Math.Round(Total * IntensityFactor * IntensityFactor / 36);
        Peak = steps.Where(s => !s.Free).Select(s => Math.Max(s.Start, s.End)).DefaultIfEmpty(0).Max();
    }

    public string Name { get; }
    public string Description { get; }
    public IReadOnlyList<Step> Steps { get; }
    public string Category { get; init; } = "";
    public string Family { get; init; } = "";
    public string Sport { get; init; } = "ride";
    public bool RampTest { get; init; }
    /// <summary>The full path of an imported .zwo; null for the built-in workouts.</summary>
    public string? File { get; init; }
    public int Total { get; }
    public double IntensityFactor { get; }
    public int Tss { get; }
    public double Peak { get; }

    public Kind Kind => !RampTest && Category is not (WorkoutLibrary.Endurance or WorkoutLibrary.Recovery
        or WorkoutLibrary.Tests) ? Kind.Hard : Kind.Easy;

    /// <summary>
    /// Normalised power of the per-second target trace over FTP, as the engine scores a ride. A
    /// free step counts with its stored target.
    /// </summary>
    static double Normalized(IReadOnlyList<Step> steps) => NormalizedPower(steps.SelectMany(s => Enumerable.Range(0, s.Duration)
        .Select(t => s.Start + (s.End - s.Start) * t / s.Duration)).ToList());

    /// <summary>
    /// Normalised power of a per-second trace: 30-second rolling averages raised to the fourth
    /// power, averaged, then the fourth root taken; the plain mean under 30 seconds, 0 for none.
    /// </summary>
    internal static double NormalizedPower(IReadOnlyList<double> trace)
    {
        if (trace.Count == 0) return 0;
        if (trace.Count < 30) return trace.Average();
        // The first window holds the sum of seconds 0 to 29. Each later pass slides it one
        // second forward, so a trace of n seconds gives n - 29 windows.
        double rolling = trace.Take(30).Sum(), fourth = 0;
        int windows = 0;
        for (int i = 30; ; i++)
        {
            fourth += Math.Pow(rolling / 30, 4);
            windows++;
            // The break comes after the window is counted, so the window ending on the last
            // sample is included.
            if (i >= trace.Count) break;
            rolling += trace[i] - trace[i - 30];
        }
        return Math.Pow(fourth / windows, 0.25);
    }
}

using System;

namespace FtpBuilder;

/// A recorded activity: when it happened, what it was called, how long it took
/// and the numbers used to score it against a plan.
/// <param name="Np">Normalised power in watts, when one was recorded.</param>
/// <param name="Sport">Sport: "ride" or "run". Decides which load
///   <see cref="Tss"/> returns.</param>
/// <param name="PaceSecondsPerKm">Run pace in seconds per kilometre, when known.</param>
/// <param name="RunTss">The run's training load, returned as is by
///   <see cref="Tss"/> for runs.</param>
/// <param name="RunLoadSource">Where the run's load came from.</param>
/// <param name="GradePercent">Average grade of the activity, when known.</param>
public sealed record Activity(
    DateOnly Date, long StartEpoch, string Name, int Seconds, int? Np, string Source,
    long? StravaId = null, string? LocalId = null, int? StoredTss = null,
    string Sport = "ride", double? PaceSecondsPerKm = null, int? RunTss = null,
    string? RunLoadSource = null, double? GradePercent = null)
{
    /// Rides shorter than five minutes do not count. Runs only need to last
    /// at least one second.
    public bool HasDuration => Seconds >= (Sport == "run" ? 1 : 5 * 60);

    /// Load of the activity. Bike: (Np/FTP)²·seconds/36 when power and FTP are
    /// known, else the stored load. Run: RunTss.

    public int? Tss(int ftp) => Sport == "run" ? RunTss : Np is { } np && ftp > 0
        ? (int?)Math.Round(Seconds * Math.Pow((double)np / ftp, 2) / 36)
        : StoredTss;
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace FtpBuilder;

/// How much of a planned workout a recorded activity covers: scored by load
/// when the ride has power and the plan a load target, otherwise by duration.
/// <param name="Percent">Completion against the plan, clamped to 0–200.</param>
/// <param name="DurationPercent">The activity's duration as a share of the plan's.</param>
/// <param name="IntensityPercent">Normalised power as a share of the plan's
///   target. Null when scored on time alone.</param>
public sealed record Completion(
    int Percent, int DurationPercent, int? IntensityPercent, Activity Ride)
{
    /// A plan counts as done at this completion.
    public const int DoneFrom = 80;

    /// Scored on time alone (the ramp test, which has no steady target) or for
    /// a ride that recorded no power.
    public bool TimeOnly => IntensityPercent is null;

    /// Scores a planned session against a recorded ride. FTP turns the ride's
    /// normalised power into a load and an intensity share.
    public static Completion Score(Workout planned, Activity ride, int ftp)
    {
        int duration = Percentage(ride.Seconds, planned.Total);
        // A ramp test counts as fully done once the ride lasts eight minutes, whatever the planned
        // length.
        if (planned.RampTest)
            return new(ride.Seconds >= 8 * 60 ? 100 : duration, duration, null, ride);
        // Load scoring needs the ride's power, a computed load and a positive plan load and
        // intensity. Missing any of these falls back to duration.
        if (ride.Np is null || ride.Tss(ftp) is not { } tss ||
            planned.Tss <= 0 || planned.IntensityFactor <= 0)
            return new(duration, duration, null, ride);
        // The target in watts is the plan's intensity factor times FTP. Example: 0.75 × 280 = 210
        // W, so an NP of 189 W scores 90.
        int intensity = Percentage((int)ride.Np, planned.IntensityFactor * ftp);
        return new(Percentage(tss, planned.Tss), duration, intensity, ride);
    }

    /// Scores a planned run against a recorded one. threshold is the threshold
    /// pace in seconds; without it the default of 300 sets the duration and the
    /// run is scored on duration alone. With it, the run's load is scored
    /// against the plan's load.
    public static Completion ScoreRun(RunWorkout planned, Activity run, int? threshold)
    {
        int thresholdSec = threshold is { } t && t > 0 ? t : 300;
        int duration = Percentage(run.Seconds, planned.Duration(thresholdSec));

        // The fallback pace of 300 only sizes the duration. Load is compared only when a real
        // threshold was given.
        if (threshold is { } th && th > 0 && run.RunTss is { } load && planned.Load(th) > 0)
            return new(Percentage(load, planned.Load(th)), duration, null, run);

        return new(duration, duration, null, run);
    }

    /// The greatest completion among the synced rides of the planned one's kind,
    /// or null when there are none.
    public static Completion? Best(Workout planned, IEnumerable<Activity> rides, int ftp) =>
        rides.Where(r => r.Sport == planned.Sport && r.Seconds >= 5 * 60)
             .Select(ride => Score(planned, ride, ftp))
             .OrderByDescending(c => c.Percent)
             .FirstOrDefault();

    /// <summary>
    /// Runs under five minutes are skipped here even though HasDuration accepts any run of a second
    /// or more.
    /// </summary>
    public static Completion? BestRun(
        RunWorkout planned, IEnumerable<Activity> runs, int? threshold) =>
        runs.Where(r => r.Sport == "run" && r.Seconds >= 5 * 60)
            .Select(run => ScoreRun(planned, run, threshold))
            .OrderByDescending(c => c.Percent)
            .FirstOrDefault();

    /// <summary>
    /// Every share is rounded and clamped to 0–200, and a zero or negative plan gives 0. Example:
    /// 5400 s ridden against a 3600 s plan gives 150.
    /// </summary>
    static int Percentage(double actual, double planned) =>
        planned > 0 ? (int)Math.Clamp(Math.Round(actual / planned * 100), 0, 200) : 0;

    /// <summary>
    /// Done compares the clamped score, so an over-long session still counts once it reaches 80.
    /// </summary>
    public bool Done => Percent >= DoneFrom;
}

namespace FtpBuilder;

/// <summary>
/// What the athlete has actually been riding lately, in a form the generator can rely on.
///
/// Every number here comes from the real ride history, so asking for a plan now means "from where
/// I actually am" and never "from where this app would like me to be".
/// </summary>
/// <param name="Rides">Rides in the window, very short ones left out.</param>
/// <param name="HoursPerWeek">Average riding hours per week.</param>
/// <param name="RidesPerWeek">How many sessions to schedule each week.</param>
/// <param name="LongestMinutes">The longest recent ride in minutes.</param>
/// <param name="Source">Where the numbers came from.</param>
public sealed record TrainingHistory(int Rides, double HoursPerWeek, double RidesPerWeek,
    int LongestMinutes, string Source)
{
    /// <summary>Six weeks is long enough to see the routine, short enough to be current.</summary>
    public const int Weeks = 6;

    /// <summary>
    /// Dividing by the fixed six weeks, not by the span the rides cover, keeps a sparse history
    /// from looking busier. For example, 12 rides totalling 1080 minutes give 3.0 hours and 2.0
    /// rides a week. An empty list gives zeros, not an error from Max.
    /// </summary>
    public static TrainingHistory From(IReadOnlyCollection<double> rideMinutes, string source) =>
        new(rideMinutes.Count, rideMinutes.Sum() / 60.0 / Weeks, rideMinutes.Count / (double)Weeks,
            rideMinutes.Count > 0 ? (int)rideMinutes.Max() : 0, source);

    public static TrainingHistory FromApp(HistoryRepo history)
    {
        // The window counts back 42 days from now in UTC, measured in Unix seconds, to match
        // StartEpoch.
        long after = DateTimeOffset.UtcNow.AddDays(-Weeks * 7.0).ToUnixTimeSeconds();
        // Rides under 300 seconds (five minutes) are left out, so they count toward neither the
        // ride count nor the hours.
        return From(history.Rides
            .Where(r => r.StartEpoch >= after && r.Summary.Seconds >= 300)
            .Select(r => r.Summary.Seconds / 60.0)
            .ToList(), "FTPBuilder");
    }

    /// <summary>A starting level worked out from the weekly riding hours.</summary>
    public Level SuggestedLevel => HoursPerWeek switch
    {
        < 3 => Level.Beginner,
        < 7.5 => Level.Intermediate,
        _ => Level.Advanced,
    };
}

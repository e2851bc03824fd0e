/*
 * Builds a fixed list of named preset plans, each wrapping a PlanRequest with a goal, level,
 * length in weeks, riding days and session minutes, and always asking for a ramp test. On turns
 * day indexes into a seven-slot flag array, T packs the arguments into a Template, and each
 * Template asks PlanGenerator for its TrainingPlan only when Plan is first read.
 */
namespace FtpBuilder;

/// <summary>Preset plans the athlete can start from without any setup wizard.</summary>
public static class PlanLibrary
{
    /// <summary>
    /// Each index marks one of seven slots, so only 0 to 6 are accepted; an index outside that
    /// throws, and a repeated index just sets the same flag again. For example, [1, 3, 5] gives
    /// true at slots 1, 3 and 5 and false elsewhere.
    /// </summary>
    private static bool[] On(params int[] days)
    {
        var a = new bool[7];
        foreach (int d in days) a[d] = true;
        return a;
    }

    /// <summary>
    /// longDay is a day index like those in days, and every preset below names a long day that is
    /// also one of its riding days, such as 6 with [1, 3, 6] for the low-volume winter base.
    /// </summary>
    private static Template T(string name, string summary, Goal goal, Level level, int weeks,
        int[] days, int longDay, int weekday, int longRide) => new(name, summary, new PlanRequest
        {
            Goal = goal, Level = level, Weeks = weeks, Days = On(days), LongDay = longDay,
            WeekdayMinutes = weekday, LongMinutes = longRide, RampTest = true,
        });

    /// <summary>
    /// The list is built once when the class is first used, but no plan is generated until a
    /// template's Plan is read.
    /// </summary>
    public static readonly IReadOnlyList<Template> All =
    [
        T("First Steps – 6 weeks", "For riders new to structured training: three rides a week, gentle progression.",
            Goal.Fitness, Level.Beginner, 6, [1, 3, 5], 5, 45, 60),
        T("Time-Crunched 30 – 6 weeks", "Four 30-minute sessions on weekdays and one hour at the weekend.",
            Goal.Ftp, Level.Intermediate, 6, [0, 1, 3, 4, 5], 5, 30, 60),
        T("FTP Builder – low volume", "8 weeks, three rides a week: sweet spot, then threshold and VO2max.",
            Goal.Ftp, Level.Intermediate, 8, [1, 3, 5], 5, 60, 90),
        T("FTP Builder – mid volume", "8 weeks, four rides a week with a two-hour weekend ride.",
            Goal.Ftp, Level.Intermediate, 8, [1, 2, 3, 5], 5, 60, 120),
        T("FTP Builder – high volume", "12 weeks, five rides a week for experienced riders.",
            Goal.Ftp, Level.Advanced, 12, [1, 2, 3, 5, 6], 5, 75, 180),
        T("Winter Base – low volume", "8 weeks of aerobic riding and tempo, three rides a week.",
            Goal.Base, Level.Intermediate, 8, [1, 3, 6], 6, 60, 120),
        T("Winter Base – high volume", "12 weeks of base training, five rides a week, long rides up to 3 hours.",
            Goal.Base, Level.Intermediate, 12, [1, 2, 3, 5, 6], 5, 75, 180),
        T("Gran Fondo – 12 weeks", "Four rides a week; the weekend ride grows to 4 hours.",
            Goal.GranFondo, Level.Intermediate, 12, [1, 3, 5, 6], 5, 60, 240),
        T("Century Ride – 16 weeks", "Five rides a week for a very long day out; long rides reach 5 hours.",
            Goal.GranFondo, Level.Advanced, 16, [1, 2, 3, 5, 6], 5, 75, 300),
        T("Climber – 8 weeks", "Four rides a week built around long threshold efforts.",
            Goal.Climbing, Level.Intermediate, 8, [1, 3, 5, 6], 5, 75, 150),
        T("Race Sharpening – 6 weeks", "Five rides a week: VO2max, anaerobic work and sprints.",
            Goal.Racing, Level.Advanced, 6, [1, 2, 3, 5, 6], 5, 60, 120),
        T("Stay Fit – 4 weeks", "Three varied rides a week to keep your fitness ticking over.",
            Goal.Fitness, Level.Intermediate, 4, [1, 3, 5], 5, 45, 90),
    ];

    /// <param name="Request">The request that creates the plan.</param>
    public sealed record Template(string Name, string Summary, PlanRequest Request)
    {
        /// <summary>
        /// Null until the first read of Plan.
        /// </summary>
        private TrainingPlan? _plan;

        /// <summary>
        /// Generate this plan when it is first needed. The cards use this information without
        /// making all templates if the athlete only wants to look at one of them.
        /// </summary>
        public TrainingPlan Plan
        {
            get
            {
                if (_plan != null) return _plan;
                _plan = PlanGenerator.Generate(Request);
                // The template's own name and summary replace whatever the generator set. The plan
                // is then cached, so every later read returns this same object, and changes a
                // caller makes to it are seen by later readers too.
                _plan.Name = Name;
                _plan.Description = Summary;
                return _plan;
            }
        }
    }
}

/*
 * Yields a fixed series of plan requests that all share one start date, with each race placed by a
 * day offset from that date.
 */
namespace FtpBuilder;

public static partial class SelfTest
{
    /// <summary>The plan requests whose built shape is checked: ride, run, combined and marathon
    /// seasons, with races early, late, before the start and beyond the planned weeks.</summary>
    static IEnumerable<PlanRequest> RaceRequests()
    {
        var start = new DateOnly(2026, 1, 5);

        // The id comes from the offset and the type string is passed twice, so day 12 gives id
        // "race-12" and date "2026-01-17". The invariant culture keeps the date text the same on
        // every machine locale.
        Race RaceOn(int day, string sport, string type, double distance, string priority) =>
            new($"race-{day}", type, start.AddDays(day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), sport, type, distance, priority);

        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "ride",
            Races = [
                RaceOn(12, "ride", "road", 60, "B"),
                RaceOn(33, "ride", "gran_fondo", 140, "A"),
                RaceOn(47, "ride", "road", 60, "C"),
            ],
        };
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "run",
            Races = [
                RaceOn(13, "run", "road", 10, "A"),
                RaceOn(41, "run", "road", 42.195, "A"),
            ],
        };
        // The "both" season mixes race sports, with a duathlon as the A race between a ride B race
        // and a run C race.
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "both",
            TwoSessionDays = true,
            Races = [
                RaceOn(19, "ride", "time_trial", 20, "B"),
                RaceOn(34, "duathlon", "duathlon", 31, "A"),
                RaceOn(48, "run", "trail", 10, "C"),
            ],
        };
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "run",
            RunGoal = RunGoal.Marathon,
            Races = [RaceOn(55, "run", "road", 42.195, "A")],
        };
        // Ten seven-day weeks span days 0 to 69, so one A race sits in the first week and the
        // marathon on the very last day.
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "run",
            Weeks = 10,
            RunGoal = RunGoal.Marathon,
            Races = [
                RaceOn(6, "run", "road", 10, "A"),
                RaceOn(69, "run", "road", 42.195, "A"),
            ],
        };
        // This request sets no sport. Its label date is the start plus 83 days, which is eleven
        // weeks and six days.
        yield return new PlanRequest
        {
            StartDate = start,
            Weeks = 12,
            EventDay = 6,
            EventLabel = "29 Mar 2026",
            Races = [RaceOn(12, "ride", "road", 60, "B")],
        };
        // Day -3 falls three days before the start, while day 70 lies past any ten-week span.
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "run",
            Races = [
                RaceOn(-3, "run", "road", 42.195, "A"),
                RaceOn(3, "run", "road", 10, "B"),
                RaceOn(70, "run", "road", 42.195, "A"),
            ],
        };
        // The two A races are only seven days apart, with a 10 km race before the marathon.
        yield return new PlanRequest
        {
            StartDate = start,
            Sport = "run",
            RunGoal = RunGoal.Marathon,
            Races = [
                RaceOn(33, "run", "road", 10, "A"),
                RaceOn(40, "run", "road", 42.195, "A"),
            ],
        };
    }
}

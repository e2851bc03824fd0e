/*
 * Checks how runs are scored and counted. RunLoadGolden scores a fixed set of runs and rides,
 * builds a fitness series from them and returns the results as an anonymous object. RunningLoad
 * asserts scoring, pace parsing and completion rules, then uses a temporary data directory with a
 * fake HTTP handler to test profile saving, event reporting, duplicate run copies and the coach
 * context. RunCompletionGolden scores every run workout against a grid of thresholds, durations
 * and distances. RunningLoad turns Core.NoSync on and restores it, and deletes its directory even
 * when an assertion throws.
 */
#pragma warning disable CS8622, CS8625 // nullability mismatches in test data are exercised below.

using System.Globalization;
using System.Text.Json;

namespace FtpBuilder;

public static partial class SelfTest
{
    /// <summary>
    /// Builds a snapshot of run scoring over three days ending at d, covering a manual-TSS ride,
    /// pace with and without grade, heart rate alone, a very short run and a run with no usable
    /// data, plus the fitness series those loads produce.
    /// </summary>
    static object RunLoadGolden()
    {
        // Anchor day; every row is dated zero to two days before it, so all of them fall inside
        // the series.
        var d = new DateOnly(2026, 1, 5);
        var runs = new (string sport, DateOnly date, int seconds, double? pace, double? grade, int? hr, int? manualTss)[]
        {
            ("bike", d.AddDays(-2), 3600, null, null, null, 200),
            ("flat", d.AddDays(-2), 3600, 300, null, 150, null),
            ("treadmill", d.AddDays(-1), 1800, 360, 5, null, null),
            ("downhill", d.AddDays(-1), 1800, 300, -5, null, null),
            ("hr-only", d, 3600, null, null, 170, null),
            ("short", d, 180, 250, 0, null, null),
            ("unscored", d, 1800, null, null, null, null)
        };
        // Threshold pace is 300 seconds per km and threshold heart rate is 170, matching the
        // "flat" and "hr-only" rows so their scores land near the threshold.
        var runProfile = new RunProfile(300, 170);

        // Only rows without a manual TSS are scored from pace or heart rate. The "bike" row keeps
        // its given 200 and gets null here, so scores stays index-aligned with runs.
        var scores = runs
            .Select(a => !a.manualTss.HasValue
                ? RunLoad.Score(a.seconds, a.pace, a.grade, a.hr, runProfile, 185, 55)
                : null)
            .ToList();
        // A manual TSS marks the row as a ride. Every other row is a run whose load comes from
        // scores, and the "unscored" row has no pace or heart rate, so it carries null load.
        var activities = runs.Select((a, i) => new Activity(
            a.date, i, a.sport, a.seconds, a.manualTss, "healthconnect", null, null, null,
            a.manualTss is null ? "run" : "ride", null, scores[i]?.Load, null, null)).ToList();
        // The series uses the same 250 that Tss is given below, so ride and run loads are counted
        // against one value.
        var series = Fitness.Series(activities, 250, d, 3);
        // Besides the per-row results, the snapshot records the heart-rate threshold worked out
        // with no manual value, the zone cuts for this profile, and a pace-and-HR score under an
        // empty profile to capture the fallback path.
        return new
        {
            d,
            cp = 250,
            ftp = 185,
            hr = 55,
            runProfile.ThresholdPace,
            runProfile.Lthr,
            threshold = RunLoad.ThresholdHr(null, 185, 55),
            paceZones = RunLoad.PaceZoneCuts(runProfile.ThresholdPace.Value),
            hrZones = RunLoad.HrZoneCuts(runProfile.Lthr.Value),
            score = RunLoad.Score(3600, 300, null, 150, new RunProfile(null, null), 185, 55)?.Load,
            runs = runs.Select((a, i) => new
            {
                a.sport,
                date = a.date,
                a.seconds,
                pace = a.pace,
                grade = a.grade,
                a.hr,
                manualTss = a.manualTss,
                resolved = activities[i].Sport,
                derivedTss = activities[i].Tss(250),
                paceZone = scores[i]?.Source
            }).ToList(),
            series = series.Select(d => new
            {
                d.Date,
                d.Tss,
                d.Fitness,
                d.Fatigue,
                d.Form,
                runTss = d.RunTss,
                runFitness = d.RunFitness,
                runFatigue = d.RunFatigue,
                runForm = d.RunForm
            }).ToList()
        };
    }

    /// <summary>
    /// Asserts run scoring rules first, then runs the profile, history and coach flow against a
    /// temporary data directory and a fake server.
    /// </summary>
    static void RunningLoad()
    {
        var profile = new RunProfile(300, 170);
        // One hour at exactly the threshold pace scores 100, and so does one hour at threshold
        // heart rate below, so load is scaled so that an hour at threshold equals 100.
        Equal(100, RunLoad.Score(3600, 300, null, 150, profile, 185, 55)!.Value.Load,
            "an hour at threshold pace");
        Equal(100, RunLoad.Score(3600, null, null, 170, profile, 185, 55)!.Value.Load,
            "an hour at threshold HR");
        // Same 1800 s at 360 s/km, so only the 5% grade differs and has to raise the load.
        Check(RunLoad.Score(1800, 360, 5, null, profile, 185, 55)!.Value.Load >
              RunLoad.Score(1800, 360, 0, null, profile, 185, 55)!.Value.Load,
            "uphill grade increases load");
        // "5:00" is minutes and seconds, giving 300; "5:60" must fail because the seconds part
        // can't reach 60.
        Equal(300, RunLoad.ParsePace("5:00"), "pace input");
        Equal(null, RunLoad.ParsePace("5:60"), "reject malformed pace");

        var run = new Activity(new DateOnly(2026, 1, 5), 0, "Run", 3600, null, "Strava",
            null, null, null, "run", null, null, null, null);
        // A run passed to the first bike workout in the library must give no completion match.
        Check(Completion.Best(WorkoutLibrary.All.First(), [run], 250) is null,
            "a run never completes a bike workout");

        var dir = Directory.CreateTempSubdirectory("ftpbuilder-running-load-").FullName;
        var server = new SignOutServer();
        try
        {
            // The fake server serves as this client's handler, so event uploads reach it and can
            // be read back from EventBatches.
            using var http = new HttpClient(server);
            var noSync = Core.NoSync;
            // The previous value is kept and restored in the finally block, so this test leaves
            // the setting as it found it.
            Core.NoSync = true;
            try
            {
                Core.Init(dir, http);
                Core.Account.UseToken("test-run", "runner@example.test");
                Check(Core.SaveRunProfile(new RunProfile(null, 170)),
                    "save uses manual threshold heart rate");
                // Saving an identical profile a second time must report no change, so only one
                // run_profile_set event is sent.
                Check(!Core.SaveRunProfile(new RunProfile(null, 170)),
                    "no event when saving the same profile");
                Core.Account.Events.FlushAsync().GetAwaiter().GetResult();
                // Single() requires exactly one flushed batch; the event fields must hold only the
                // source and no threshold values.
                using var batch = JsonDocument.Parse(server.EventBatches.Single().Body);
                var profileSave = batch.RootElement.GetProperty("events")
                    .EnumerateArray().Single(e => e.GetProperty("name").GetString() == "run_profile_set");
                Equal("{\"source\":\"manual\"}",
                    profileSave.GetProperty("fields").GetRawText(),
                    "profile save reports only its source");
                Equal(new RunProfile(null, 170), Settings.Load(dir).Profile.RunProfile,
                    "running profile is persisted");

                var date = PlanRepo.Today;
                var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Noon UTC on today's date makes the timestamp and the day string name the same
                // day.
                var when = new DateTimeOffset(date.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero)
                    .ToUnixTimeSeconds();
                var summary = new Summary(3600, 0, 0, 0, null, null, null, 0, 0, 12, null, null, null);
                // The Strava copy has a pace but the saved profile has no threshold pace, so it
                // can't be scored; the heart-rate copy saved below is the one expected to be kept.
                Core.History.Save(new RideRecord("strava-1", "Strava copy", when,
                    summary, false, null, true, "strava", null, day, "run", 300, null));
                // Both iterations save the same id "hc-1", so the second replaces the first and
                // the coach sees one run each time. expectedAtl and expectedTsb are the ATL and TSB
                // expected after rounding.
                foreach (var (duration, expectedAtl, expectedTsb) in new[]
                {
                    (21, 3, -2),
                    (7, 1, -1)
                })
                {
                    // Seconds are duration × 36, so 21 gives 756 s at threshold heart rate 170,
                    // which scores 756 / 3600 × 100 = 21; the asserted tss therefore equals
                    // duration.
                    var watch = new RideRecord("hc-1", "Watch", when, summary with { Seconds = duration * 36, AvgHr = 170 },
                        false, null, false, "healthconnect", null, day, "run", null, null);
                    Core.History.Save(watch);
                    Equal("Watch", Core.Activities.All.Single().Name,
                        "heart rate is the usable copy without threshold pace");

                    // Serializing to a JsonElement checks the property names and number formats as
                    // the coach receives them.
                    var context = JsonSerializer.SerializeToElement(Coach.Context());
                    var coachProfile = context.GetProperty("runProfile");
                    Equal(170, coachProfile.GetProperty("thresholdHr").GetInt32(), "run threshold HR in coach context");
                    // The expected cuts for a threshold of 170 are 136, 152, 162, 170 and 181.
                    Equal("[136,152,162,170,181]", coachProfile.GetProperty("hrZoneCuts").GetRawText(), "run HR zones in coach context");
                    var coachRun = context.GetProperty("recentRides").EnumerateArray().Single();
                    Equal("run", coachRun.GetProperty("sport").GetString(), "coach activity sport");
                    Equal("healthconnect", coachRun.GetProperty("source").GetString(),
                        "coach activity source");
                    Equal("heart_rate", coachRun.GetProperty("loadFrom").GetString(), "coach run HR load");
                    Equal(duration, coachRun.GetProperty("tss").GetInt32(), "coach run load");
                    Equal(JsonValueKind.Null, coachRun.GetProperty("paceSecondsPerKm").ValueKind, "unknown pace");

                    var fitness = context.GetProperty("fitness");
                    // With 21 the expected values fit a CTL of 0.5 and a TSB of -2.5 under the
                    // usual 42-day and 7-day constants; round-to-even gives 0 and -2, where
                    // rounding away from zero would give 1 and -3.
                    Equal(0, fitness.GetProperty("fitnessCtl").GetInt32(),
                        "coach CTL ties round to even");
                    Equal(expectedAtl, fitness.GetProperty("fatigueAtl").GetInt32(),
                        "coach ATL uses end of day");
                    Equal(expectedTsb, fitness.GetProperty("formTsb").GetInt32(),
                        "coach TSB ties round to even");
                    // Week index 7 must hold only one run's load, so the two copies of the run
                    // aren't both counted.
                    Equal(duration, context.GetProperty("weeks")[7].GetProperty("tss").GetInt32(),
                        "the weekly sum counts one run");
                }
            }
            finally
            {
                Core.NoSync = noSync;
                Directory.Delete(dir, true);
            }
        }
        finally { server.Dispose(); }
    }

    /// <summary>
    /// Scores each of four run workouts against no threshold, 300 and 240, and five duration and
    /// distance pairs, one with no distance, giving 60 result rows.
    /// </summary>
    static object RunCompletionGolden()
    {
        var rows = new List<object>();
        foreach (var id in new[] { "easy-40", "tempo-3x8", "run-walk-6x30", "test-5-km" })
            foreach (var threshold in new int?[] { null, 300, 240 })
                foreach (var (duration, distance) in new (int, int?)[]
                {
                    (1500, 20), (2400, 40), (3600, null), (600, 5), (7200, 150)
                })
                {
                    var activity = new Activity(new DateOnly(2026, 1, 5), 0, "Run", duration,
                        null, "Test", null, null, null, "run", null, distance, null, null);
                    // Each row records the overall and duration percentages and whether the
                    // workout counts as done for that input.
                    var result = Completion.ScoreRun(RunWorkoutLibrary.Find(id), activity, threshold);
                    rows.Add(new
                    {
                        id,
                        threshold,
                        duration,
                        distance,
                        result.Percent,
                        result.DurationPercent,
                        result.Done
                    });
                }
        return rows;
    }
}

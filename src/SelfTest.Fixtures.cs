using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FtpBuilder;

// The self-test's shared data and helpers, and the small rule checks Run lists.
public static partial class SelfTest
{
    static readonly List<string> Failures = [];

    /// <summary>Options of the golden JSON files: indented, names as declared, letters such as × kept as they are.</summary>
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>intervals.json uses the camelCase names a ride summary is synced with.</summary>
    static readonly JsonSerializerOptions IntervalJson = new(Indented) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The creation stamp written into exported files, so they are the same on every run.</summary>
    static readonly DateTimeOffset FixedTime = new(2026, 1, 5, 8, 0, 0, TimeSpan.Zero);

    /// <summary>The workouts exported to .zwo and .fit for the golden files: the ones --screenshots exports.</summary>
    static readonly string[] SampleWorkouts = ["Sweet Spot 4×12", "Ramp Test", "VO2max 30/30 + Endurance 2:00"];

    /// <summary>Workouts whose interval analysis is kept in intervals.json: short, medium and long blocks.</summary>
    static readonly string[] IntervalWorkouts = ["VO2max 5×3", "Sweet Spot 4×12", "Threshold 2×20"];

    /// <summary>The third block of IntervalWorkouts[0], left out of its ride.</summary>
    static readonly int[] SkippedIntervalRideSteps = [5];

    /// <summary>The interval report of a modelled ride of the named workout at FTP 250, with the given steps left out.</summary>
    static FtpBuilder.IntervalSummary? IntervalSummary(string name, IReadOnlyList<int> skippedSteps)
    {
        var w = WorkoutLibrary.All.First(x => x.Name == name);
        var (targets, hearts, seconds) = IntervalRide(w, 250, skippedSteps);
        return IntervalReport.Analyze(w, targets, 250, true, seconds)?.ToSummary(hearts);
    }

    static object? CompletionSummary(Completion? c) =>
        c is null ? null : new { c.Percent, c.DurationPercent, c.IntensityPercent, c.Done, c.TimeOnly };

    /// <summary>A week's planned running time in seconds, both slots, measured as the generator measures it.</summary>
    static long Planned(PlanWeek week) => Enumerable.Range(0, 7).SelectMany(week.SessionsOf)
        .Where(s => s.Sport == "run").Sum(s => (long)(RunWorkoutLibrary.Find(s.Name)?.TimedSeconds ?? 0));

    /// <summary>
    /// The /items reply for fixtures of the form {key:{start,item}}. The item's start counts from
    /// the fixture's; a Strava id gets the "strava-" prefix; an activity that carries a feel is
    /// that ride's rating, in the older form, so it becomes a feel item.
    /// </summary>
    static JsonElement DownloadItems(string fixtures)
    {
        var items = new List<object>();
        foreach (var fixture in JsonDocument.Parse(fixtures).RootElement.EnumerateObject())
        {
            var item = fixture.Value.GetProperty("item");
            JsonElement? Field(JsonElement e, string name) => e.TryGetProperty(name, out var value) ? value : null;
            var source = Field(item, "source")?.GetString();
            var kind = Field(item, "kind")?.GetString() ?? "activity";
            object data = kind != "activity" ? item : Field(item, "feel") ?? (object)new
            {
                title = Field(item, "title")?.GetString(),
                startEpoch = fixture.Value.GetProperty("start").GetInt64() + (Field(item, "start")?.GetInt64() ?? 0),
                source, uploaded = source == "strava",
                app = Field(item, "details") is { } details ? Field(details, "app")?.GetString() : null,
                paceSecondsPerKm = Field(item, "pace")?.GetDouble(), gradePercent = Field(item, "grade")?.GetDouble(),
                summary = new
                {
                    seconds = Field(item, "duration")?.GetInt32() ?? 0, normalizedPower = Field(item, "np")?.GetInt32() ?? 0,
                    avgHr = Field(item, "heart_rate")?.GetInt32(), distanceKm = (Field(item, "distance")?.GetDouble() ?? 0) / 1000,
                },
            };
            if (kind == "activity") kind = Field(item, "feel") is null ? Field(item, "sport")?.GetString() ?? "ride" : "feel";
            items.Add(new
            {
                kind, id = (source == "strava" ? "strava-" : "") + Field(item, "id")?.GetString(), deleted = false,
                updated = Field(item, "updated")?.GetInt64() ?? 0, data,
            });
        }
        return JsonSerializer.SerializeToElement(new { cursor = 1, items, more = false });
    }

    /// <summary>The account's copy of a ride, as an /items item, under another title.</summary>
    static object RemoteRide(RideRecord ride, string title) => new
    {
        kind = "ride", id = ride.Id, deleted = false, updated = 1,
        data = new
        {
            title, startEpoch = ride.StartEpoch, source = "windows",
            summary = JsonSerializer.SerializeToElement(ride.Summary, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
        },
    };

    private sealed partial class SignOutServer
    {
        public bool Offline;
        public bool Expired;
        public int LogoutCalls;
        public TaskCompletionSource<HttpResponseMessage>? PendingStravaStatus;
    }

    static void Completions()
    {
        var w = WorkoutLibrary.All.First(x => x.Name == "Sweet Spot 3×10");
        var full = Completion.Score(w, Ride(w, 1), 250);
        Check(full is { Percent: 100, DurationPercent: 100, IntensityPercent: 100, Done: true, TimeOnly: false },
            "the whole session at its targets is 100 %");
        Check(Completion.Score(w, Ride(w, 0.9), 250).Done && !Completion.Score(w, Ride(w, 0.7), 250).Done,
            "done from 80 % of the load");
        Equal(50, Completion.Score(w, Ride(w, 1, 0.5), 250).IntensityPercent, "half the power is half the intensity");
        Equal(200, Completion.Score(w, Ride(w, 3), 250).Percent, "capped at 200 %");
        var noPower = Completion.Score(w, Ride(w, 0.5) with { Np = null }, 250);
        Check(noPower is { TimeOnly: true, Percent: 50 }, "a ride without power is scored by its time");
        var ramp = WorkoutLibrary.All.First(x => x.RampTest);
        Equal(100, Completion.Score(ramp, Ride(ramp, 0) with { Seconds = 8 * 60 }, 250).Percent, "eight minutes complete a ramp test");
        Check(Completion.Score(ramp, Ride(ramp, 0.3), 250).TimeOnly, "a ramp test is scored by its time");
        Equal("best", Completion.Best(w, [Ride(w, 0.5), Ride(w, 1, name: "best"), Ride(w, 3, 4) with { Seconds = 299 },
            Ride(w, 3) with { Sport = "run" }], 250)?.Ride.Name, "the best ride counts; short rides and runs do not");
    }

    static void FitnessSeries()
    {
        var day = new DateOnly(2026, 1, 5);
        // At FTP 250 an hour at 250 W is 100 TSS and half an hour 50.
        Activity[] rides = [new(day, 0, "hour", 3600, 250, "FTPBuilder"), new(day, 0, "half", 1800, 250, "FTPBuilder"),
            new(day, 0, "short", 299, 900, "FTPBuilder")];
        var series = Fitness.Series(rides, 250, day.AddDays(1), 3);
        Equal(2, series.Count, "the series starts at the first ride");
        Equal(150, series[0].Tss, "a day's loads add up; rides under five minutes do not count");
        Check(Math.Abs(series[0].Fitness - 150 / 42.0) < 1e-9 && Math.Abs(series[0].Fatigue - 150 / 7.0) < 1e-9,
            "fitness and fatigue are 42- and 7-day averages");
        Equal(0.0, series[0].Form, "form is taken before the day's own load");
        Check(Math.Abs(series[1].Form - (150 / 42.0 - 150 / 7.0)) < 1e-9, "the next day's form is fitness minus fatigue");
        Equal(0, Fitness.Series([], 250, day, 7).Count, "no rides, no series");
    }

    static void Intervals()
    {
        var full = IntervalSummary(IntervalWorkouts[0], [])!;
        // Each 3-minute block at 115 % is held 3 points lower than the one before.
        Equal("100,97,94,91,88", string.Join(",", full.Items.Select(i => i.Percent)), "blocks are scored against their targets");
        Check(full.Items.All(i => i.Target == 288 && i.Seconds == 180) && full.Items[0].AvgHr == 169, "targets, lengths and heart rate");
        Check(full is { Hits: 3, Total: 5, Faded: true }, "a block of a minute or more is hit from 93 %; a fade is 5 points");
        var skipped = IntervalSummary(IntervalWorkouts[0], SkippedIntervalRideSteps)!;
        Check(skipped.Items[2].Actual == 0 && skipped.Hits == 2 && skipped.Items[3].Percent == 91,
            "a block left out scores 0 and the others stay in place");
        Equal(false, IntervalSummary("Threshold 2×20", [])!.Faded, "two blocks cannot fade");
        Check(new IntervalResult(1, 59, 100, 85, 0).Hit && !new IntervalResult(1, 60, 100, 92, 0).Hit,
            "a block under a minute is hit from 85 %");
        var ramp = WorkoutLibrary.All.First(x => x.RampTest);
        Check(IntervalReport.Analyze(ramp, new int[600], 250, true) == null
              && IntervalReport.Analyze(WorkoutLibrary.All.First(x => x.Name == IntervalWorkouts[0]), new int[59], 250, true) == null,
            "no report for a ramp test or under a minute of samples");
    }

    static void IntervalDisplay()
    {
        // A saved ride keeps its interval report: read back from its JSON it shows the same table.
        var ride = new RideRecord("r", "t", 0, new Summary(3600, 200, 210, 300,
            Intervals: IntervalSummary(IntervalWorkouts[0], SkippedIntervalRideSteps)), false);
        var saved = JsonSerializer.Deserialize<RideRecord>(JsonSerializer.Serialize(ride))!.Summary.Intervals;
        var table = Ui.FormatIntervals(saved);
        Equal("2/5 intervals hit · power faded", table?.Header, "header");
        Equal("3|3:00|288|0|0%|—", string.Join("|", table?.Rows[2] ?? []), "a block left out");
        Equal(null, Ui.FormatIntervals(null), "no report, no table");
        L.Language = "pl";
        Equal("2/5 trafionych interwałów · moc spadała", Ui.FormatIntervals(saved)?.Header, "in Polish");
    }

    static void ZonesTest()
    {
        // FTP 250: zone 1 ends at 55 % (137.5 W), zone 7 starts above 150 % (375 W).
        Check(Zones.PowerZone(137, 250) == 0 && Zones.PowerZone(138, 250) == 1 && Zones.PowerZone(376, 250) == 6, "power zones");
        Equal(("Z1  Active recovery", "up to 138 W"), Zones.PowerTable(250)[0], "first power zone");
        Equal(("Z2  Endurance", "139 – 188 W"), Zones.PowerTable(250)[1], "a power zone starts a watt above the one before");
        Equal("over 375 W", Zones.PowerTable(250)[6].Item2, "last power zone");
        // Max 190, resting 50: zone 1 ends at 60 % of the 140 beats between them, 134 bpm.
        Equal(134, Zones.HrAt(0.6, 190, 50), "heart rate at a share of the range");
        Check(Zones.HrZone(134, 190, 50) == 0 && Zones.HrZone(135, 190, 50) == 1 && Zones.HrZone(177, 190, 50) == 4, "heart-rate zones");
        Equal(("Z2  Endurance", "135 – 148 bpm"), Zones.HrTable(190, 50)[1], "a heart-rate zone matches its table row");
    }

    static void RecoveryTest()
    {
        WellnessDay Day(int day, double? hrv = null, int? resting = null, int? sleep = null) => new()
        {
            Id = new DateOnly(2026, 1, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Hrv = hrv, RestingHr = resting, SleepSecs = sleep,
        };
        var merged = IntervalsClient.Merge([Day(5, hrv: 60)], [Day(5, hrv: 40, resting: 50), new WellnessDay { Id = "2026-01-04", Mood = 3 }]);
        Check(merged.Count == 1 && merged[0] is { Hrv: 60, RestingHr: 50 }, "the server wins, the phone fills gaps, days without measurements go");
        List<WellnessDay> week = [.. Enumerable.Range(1, 4).Select(d => Day(d, 60, 50, 28800))];
        var low = IntervalsClient.RecoveryOf([.. week, Day(5, 53, 50, 28800)], new DateOnly(2026, 1, 6));
        Check(low is { HrvNormal: 60, RestingNormal: 50, LowSignal: true }, "HRV more than 10 % under its normal is low");
        Check(IntervalsClient.RecoveryOf([.. week, Day(5, 55, 54, 21600)], new DateOnly(2026, 1, 5)) is { LowSignal: false },
            "within the limits recovery is fine");
        Check(IntervalsClient.RecoveryOf([.. week, Day(5, 60, 55)], new DateOnly(2026, 1, 5)) is { LowSignal: true }, "resting heart rate over normal + 4 is low");
        Check(IntervalsClient.RecoveryOf([Day(4, 60), Day(5, 10)], new DateOnly(2026, 1, 5)) is { HrvNormal: null, LowSignal: false },
            "a normal needs three earlier values");
        Equal(null, IntervalsClient.RecoveryOf([.. week], new DateOnly(2026, 1, 7)), "a reading over two days old is not today's");
    }

    static void Texts()
    {
        L.Language = "pl";
        Equal("1 tydzień|3 tygodnie|5 tygodni|12 tygodni|22 tygodnie",
            string.Join("|", new[] { 1, 3, 5, 12, 22 }.Select(n => L.Count(n, "week", "weeks"))), "Polish counts have three forms");
        Equal("Budowanie 5", L.WeekLabel("Build 5"), "a week label translates word and number apart");
        Equal("Tydzień startowy", L.WeekLabel("Event week"), "a whole week label");
        Equal("Pon", L.Day(0), "day names");
        Check(WorkoutLibrary.All.All(w => L.Description(w) != w.Description), "every workout description has a Polish text");
        L.Language = "en";
        Equal("1 week|3 weeks", L.Count(1, "week", "weeks") + "|" + L.Count(3, "week", "weeks"), "English counts");
        Equal("Build 5", L.WeekLabel("Build 5"), "English labels stay");
    }
}

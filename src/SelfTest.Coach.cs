/*
 * Exercises the coach, synced race edits and plan analytics, and builds two fixed object graphs
 * (the dashboard and the coach plan edits) that are returned for comparison. The three tests each
 * create a temporary data directory and set Core.NoSync to true while they run. Each then
 * initialises Core against that directory, with an HttpClient over a stub handler. Their finally
 * blocks put back the previous NoSync value and delete the directory. SportPlanCoach runs its
 * steps against one shared active plan, so each later check depends on the state the earlier edits
 * left behind.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace FtpBuilder;

public static partial class SelfTest
{
    /// <summary>
    /// Drives one active plan through the coach: its exported context, proposal previews, applied
    /// edits, rejected edits, and two generated plans.
    /// </summary>
    private static void SportPlanCoach()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("ftpbuilder-plan-coach-").FullName;
        using var http = new HttpClient(new SignOutServer());
        // The caller's NoSync value is saved before it is forced on, so the finally block can
        // restore it exactly.
        var noSync = Core.NoSync;
        Core.NoSync = true;
        try
        {
            Core.Init(dataDirectory, http);
            // The plan starts one week after the Monday of the current week, so DayAt(7) below is
            // the Monday of the plan's second week.
            var start = PlanRepo.MondayOf(PlanRepo.Today).AddDays(7);
            var week = new PlanWeek { Label = "Base 1" };
            // Day 0 holds a run as its main session and, through Days2, a ride as its second
            // session; day 1 holds only a ride.
            week.SetRun(0, "vo2-6x90");
            week.Days2[0] = "Endurance 30";
            week.SetRide(1, "Endurance 60");
            var plan = new TrainingPlan { Name = "Mixed", Weeks = { week } };
            Core.Plans.Add(plan, Goal.Ftp, "both", RunGoal.Fitness);
            Core.Plans.Activate(plan, start);
            // Both sessions of day 0 are marked done. The replace step below removes only Key(0,
            // 0, false) and keeps the true key, which shows that the flag selects the second
            // session.
            plan.Done.Add(TrainingPlan.Key(0, 0, false));
            plan.Done.Add(TrainingPlan.Key(0, 0, true));

            // The context is checked in its serialized JSON form, with property names as they are
            // written out.
            var context = JsonSerializer.SerializeToElement(Coach.Context());
            var activePlan = context.GetProperty("activePlan");
            var days = activePlan.GetProperty("days");
            Equal(42, days[0].GetProperty("minutes").GetInt32(),
                "run duration in the coach context rounds to even");
            Equal("run", days[0].GetProperty("sport").GetString(), "the first session is a run");
            var second = days[0].GetProperty("second");
            Equal("ride", second.GetProperty("sport").GetString(), "the second session is a ride");
            Equal("Endurance 30", second.GetProperty("workout").GetString(), "the second session's name");
            var workout = Core.Workouts.Find("Endurance 30")!;
            Equal(workout.Category, second.GetProperty("category").GetString(), "the second session's category");
            Equal("done", second.GetProperty("status").GetString(), "the second session's status");
            Check(!days[1].TryGetProperty("sport", out _) && !days[1].TryGetProperty("second", out _),
                "a single ride omits sport and second");

            // A replace change picks a run by category and length for a date. It swaps only that
            // date's main session, and only that session loses its done mark.
            var replace = new CoachProposal
            {
                Kind = "changes",
                Changes =
                {
                    new CoachChange
                    {
                        Action = "replace", Sport = "run", Category = "Easy running", Minutes = 25,
                        Date = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    },
                },
            };
            Check(Coach.CanApply(replace), "a coach proposal can replace a run");
            Coach.Apply(new CoachMessage { Proposal = replace });
            // Easy running at 25 minutes resolves to the library workout easy-25.
            Equal("easy-25", week.Days[0], "the run was replaced");
            Equal("Endurance 30", week.Days2[0], "the second session is preserved");
            Check(plan.Done.SequenceEqual(new[] { TrainingPlan.Key(0, 0, true) }),
                "only the replaced run loses its checkmark");

            var rest = new CoachProposal
            {
                Kind = "changes",
                Changes = { new CoachChange { Action = "rest", Date = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) } },
            };
            var easy = RunWorkoutLibrary.Find("easy-25")!;
            // Describe runs before Apply, while day 0 still holds easy-25, so the preview names
            // the run that the rest change is about to clear.
            Check(Coach.Describe(rest).Single().Contains(easy.DisplayName), "coach proposals show the run's workout name");
            Coach.Apply(new CoachMessage { Proposal = rest });
            Check(week.Days[0] is null && week.Days2[0] is null && plan.Done.Count == 0,
                "rest clears both sessions and their checkmarks");

            // Week 0 now has, on day 1, an Endurance 30 ride with easy-25 as its second session,
            // and long-60 on Sunday. The added week 1 has only a Threshold ride on its day 1.
            week.SetRide(1, "Endurance 30");
            week.Days2[1] = "easy-25";
            week.SetRun(6, "long-60");
            var unsafeWeek = new PlanWeek();
            var firstHardWorkout = WorkoutLibrary.All.First(workout => workout.Category == "Threshold").Name;
            string DayAt(int offset) => start.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            unsafeWeek.SetRide(1, firstHardWorkout);
            plan.Weeks.Add(unsafeWeek);
            // Moving week 1's day 1 to its day 0 puts the hard ride on the Monday straight after
            // week 0's Sunday long run, which the rule below refuses while that run is still
            // there.
            var move = new CoachChange { Date = DayAt(8), Action = "move", ToDate = DayAt(7) };
            // Each single-change batch breaks the rule in a different way. The first makes hard
            // sessions consecutive. The second makes day 1's second session a threshold run. The
            // third makes it an easy run of 45 minutes, which is over the 30-minute limit.
            foreach (var change in new[]
            {
                move,
                new CoachChange { Date = DayAt(1), Action = "replace", Sport = "run", Category = "Threshold runs", Minutes = 35 },
                new CoachChange { Date = DayAt(1), Action = "replace", Sport = "run", Category = "Easy running", Minutes = 45 },
            })
            {
                var unsafeSecond = new CoachProposal { Kind = "changes", Changes = { change } };
                Check(!Coach.CanApply(unsafeSecond), "unsafe batch cannot be applied");
                Equal(L.T("Keep hard sessions on separate, non-consecutive days and make second sessions easy and at most 30 minutes."),
                    Coach.Describe(unsafeSecond).Single(), "unsafe preview explains the rule");
                // Apply is called even though CanApply returned false, so the checks show that
                // Apply itself leaves the plan unchanged for a refused batch.
                Coach.Apply(new CoachMessage { Proposal = unsafeSecond });
                Equal("easy-25", week.Days2[1], "rejected batches keep the short run");
                Equal(firstHardWorkout, unsafeWeek.Days[1], "rejected batches keep the hard ride in place");
            }
            // The move was refused on its own, but it passes when paired with clearing Sunday.
            // Validation therefore judges the plan after all changes in the batch, not each change
            // by itself.
            var allChanges = new CoachProposal
            {
                Kind = "changes",
                Changes =
                {
                    move,
                    new CoachChange { Date = DayAt(6), Action = "rest" },
                },
            };
            Check(Coach.CanApply(allChanges), "validate both edits together");
            Coach.Apply(new CoachMessage { Proposal = allChanges });
            Equal(firstHardWorkout, unsafeWeek.Days[0], "the hard ride moves after the rest edit clears Sunday");

            // Riding and running are both limited to Monday, so every generated week must put two
            // sessions on the same day.
            var mondayOnly = new[] { true, false, false, false, false, false, false };
            var mondayPlan = new CoachPlan { Sport = "both", Days = mondayOnly, RunDays = mondayOnly, RunLevel = "beginner", Weeks = 4 };
            var mondayProposal = new CoachProposal { Kind = "new_plan", Plan = mondayPlan };
            Check(!Coach.CanApply(mondayProposal), "overlapping availability needs consent");
            Equal(L.T("Choose different days for riding and running, or allow two sessions on the same day."),
                Coach.Describe(mondayProposal).Single(), "the preview asks for different days or consent");
            mondayPlan.TwoSessionDays = true;
            // The preview is captured before Apply and checked against the applied plan
            // afterwards, so Describe and Apply must produce the same workouts for the same
            // proposal.
            var twoSessionPreview = Coach.Describe(mondayProposal);
            Check(Coach.CanApply(mondayProposal), "two sessions are allowed on Monday");
            Coach.Apply(new CoachMessage { Proposal = mondayProposal });
            // SessionsOf(0) counts the main and second sessions of Monday. Only Days is checked
            // for the other six days.
            foreach (var agreedWeek in Core.Plans.Active!.Weeks)
                Check(agreedWeek.SessionsOf(0).Count() == 2
                    && agreedWeek.Days.Skip(1).All(day => day is null), "the two sports stay on the agreed day");
            foreach (var active in Core.Plans.Active.Weeks[0].SessionsOf(0))
                Check(twoSessionPreview[2].Contains(PlanText.Name(active)), "the preview shows the generated workouts");

            var runPlan = new CoachProposal
            {
                Kind = "new_plan",
                Plan = new CoachPlan { Sport = "run", RunGoal = "5k", RunLevel = "beginner", RunDays = new[] { false, true, false, true, false, false, true }, Weeks = 4 },
            };
            Check(Coach.CanApply(runPlan), "a coach plan can contain only runs");
            Coach.Apply(new CoachMessage { Proposal = runPlan });
            // Sessions are collected from every day of every week through SessionsOf, so second
            // sessions are included as well.
            var runSessions = Core.Plans.Active!.Weeks.SelectMany(week => Enumerable.Range(0, 7).SelectMany(week.SessionsOf)).ToList();
            Check(runSessions.Count > 0 && runSessions.All(session => session.Sport == "run"), "the plan contains run days");
            Check(runSessions.Any(session => RunWorkoutLibrary.Find(session.Name)?.Category == "Run-walk"),
                "beginners get run-walk sessions");
        }
        finally
        {
            Core.NoSync = noSync;
            Directory.Delete(dataDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Uses two AccountClient instances on one stub server and one account as two devices, to test
    /// versioned race edits. Each edit carries the races version its sender last saw. A stale
    /// version is refused, and the current record goes to the conflict callback.
    /// </summary>
    private static void RaceEditConflict()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("ftpbuilder-race-conflict-").FullName;
        using var server = new RaceEditServer();
        using var http = new HttpClient(server);
        var noSync = Core.NoSync;
        Core.NoSync = true;
        try
        {
            Core.Init(dataDirectory, http);
            var first = Core.Account;
            // The second device loads its settings from its own folder inside the temporary
            // directory, so its state is kept apart from Core.Account and is removed along with
            // it.
            var secondDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "second-device")).FullName;
            var secondSettings = Settings.Load(secondDirectory);
            secondSettings.SendUsageStatistics = false;
            var second = new AccountClient(secondSettings, http);
            first.UseToken("first-device", "rider@example.test");
            second.UseToken("second-device", "rider@example.test");

            Check(SaveRace(first, new { action = "add", race = new { name = "Original race" } }, 0L, null),
                "the first device saves the race");
            // The version after the add is kept, so both devices edit from the same starting point
            // and the second device's save makes the first device's version stale.
            var knownVersion = first.RacesVersion;
            var firstDraft = new { action = "edit", id = "sample", race = new { name = "First device draft" } };

            Check(SaveRace(second, new { action = "edit", id = "sample", race = new { name = "Second device edit" } }, knownVersion, null),
                "the second device saves a newer edit");
            AccountClient.RaceConflict? conflict = null;
            Check(!SaveRace(first, firstDraft, knownVersion, current => conflict = current), "a stale edit is rejected");
            Equal("Second device edit", conflict?.Current?.Name, "the current race is available for comparison");
            // A refused save still updates the first device's cached race list to the server's
            // newer record.
            Equal("Second device edit", first.Races.Single().Name,
                "the account cache reflects the newer record");
            // Retrying with the version reported in the conflict succeeds and overwrites the other
            // device's edit with the first device's draft.
            Check(conflict is not null && SaveRace(first, firstDraft, conflict.Version, null),
                "a reviewed edit can be saved");
            Equal("First device draft", first.Races.Single().Name, "the saved edit keeps the first device's input");
            // The return comes before the local function's declaration. SaveRace can still be
            // called above it, because a local function is in scope throughout its enclosing
            // block.
            return;

            // Waits synchronously on the async change and returns true only when the call returns
            // an empty message.
            static bool SaveRace(AccountClient account, object change, long expectedVersion,
                Action<AccountClient.RaceConflict?>? onConflict) =>
                account.ChangeRaceAsync(change, expectedVersion, "rider", onConflict)
                    .GetAwaiter().GetResult() == "";
        }
        finally
        {
            Core.NoSync = noSync;
            Directory.Delete(dataDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Creates three plans of different sports and one race, sends the queued usage events in a
    /// single flush, and reads the one uploaded batch. It then checks which fields the plan_created
    /// and event_added events carry.
    /// </summary>
    private static void SportPlanEvents()
    {
        var dataDirectory = Directory.CreateTempSubdirectory("ftpbuilder-plan-events-").FullName;
        using var server = new SignOutServer();
        using var http = new HttpClient(server);
        var noSync = Core.NoSync;
        Core.NoSync = true;
        try
        {
            Core.Init(dataDirectory, http);
            Core.Account.UseToken("test-plan", "planner@example.test");
            var request = RaceRequests().First();
            var plan = PlanGenerator.Generate(request);
            Core.Plans.Add(plan, Goal.Ftp, "ride", null);
            // This is the test's only race change, so the uploaded batch must hold exactly one
            // event_added.
            Core.Account.ChangeRaceAsync(new { action = "add" }, 0L, "rider").GetAwaiter().GetResult();
            Equal("Private fixture event", Core.Account.Races.Single().Name,
                  "the race is applied to the account list");
            Core.Plans.Add(PlanGenerator.Generate(new PlanRequest
            {
                Sport = "both", RunGoal = RunGoal.K10, Weeks = 4, RampTest = false,
            }), Goal.Fitness, "both", RunGoal.K10);
            Core.Plans.Add(PlanGenerator.Generate(new PlanRequest
            {
                Sport = "run", RunGoal = RunGoal.Marathon, Weeks = 4,
            }), null, "run", RunGoal.Marathon);
            // All queued events go out in this one flush, which is why the stub server must record
            // exactly one batch.
            Core.Account.Events.FlushAsync(false).GetAwaiter().GetResult();

            var upload = server.EventBatches.Single();
            using var document = JsonDocument.Parse(upload.Body);
            // The plan_created events keep the order in which the plans were added: index 0 is the
            // ride plan, 1 the mixed 10k plan and 2 the marathon plan.
            var events = document.RootElement.GetProperty("events")
                .EnumerateArray()
                .Where(item => item.GetProperty("name").GetString() == "plan_created")
                .Select(item => item.GetProperty("fields"))
                .ToList();
            Equal(3, events.Count, "a plan_created event for each plan");
            var fields = document.RootElement.GetProperty("events").EnumerateArray()
                .Single(item => item.GetProperty("name").GetString() == "event_added").GetProperty("fields");
            Check(fields.EnumerateObject().Select(field => field.Name).Order()
                      .SequenceEqual(new[] { "kind", "priority", "sport", "who" }),
                  "event_added contains only the shared fields");
            Equal(2, events[0].GetProperty("races").GetInt32(), "only A and B races are counted");
            Equal("ride", events[0].GetProperty("sport").GetString(), "cycling only");
            Equal("ftp", events[0].GetProperty("goal").GetString(), "the riding goal");
            Check(!events[0].TryGetProperty("runGoal", out _), "no running goal for riding only");
            Equal("ride_run", events[1].GetProperty("sport").GetString(), "cycling + running");
            Equal("10k", events[1].GetProperty("runGoal").GetString(), "the running goal");
            Equal("run", events[2].GetProperty("sport").GetString(), "running only");
            Equal("marathon", events[2].GetProperty("runGoal").GetString(), "the running goal of a marathon plan");
            Check(!events[2].TryGetProperty("goal", out _), "no riding goal for running only");
            // Every plan_created event may only use keys from this allowed set.
            Check(events.All(f => f.EnumerateObject().All(p =>
                p.Name is "goal" or "weeks" or "days" or "sport" or "runGoal" or "races")),
                "only the shared fields, nothing about the rider");
        }
        finally
        {
            Core.NoSync = noSync;
            Directory.Delete(dataDirectory, recursive: true);
        }
    }

    /// <summary>Deterministic golden of the dashboard.</summary>
    private static object DashboardGolden()
    {
        // The Advice cards are translated like every other string: English is pinned here, so the
        // golden does not depend on the host's locale.
        var directory = Path.Combine(Path.GetTempPath(), "ftpbuilder-dashboard-" + Guid.NewGuid().ToString("N"));
        var noSync = Core.NoSync;
        // The previous NoSync value is restored in the finally block.
        Core.NoSync = true;
        try
        {
            Core.Init(directory, null);
            L.Language = "en";

            var today = PlanRepo.Today;
            // The plan starts nine days back, so today falls on day 2 of the second week (9 = 7 +
            // 2). That is what the today = -9 value in the output records.
            var start = today.AddDays(-9);

            var weeks = new[]
            {
                new { label = "Base 1", days = new[] { null, null, "Endurance 60", null, null, "Endurance 60", null } },
                new { label = "Build 1", days = new[] { "VO2max 5×3", null, "Sweet Spot 4×12", null, "Ramp Test", "Endurance 60", null } },
            };
            var done = new[] { "0:2", "1:6" };

            // Three matching days are followed by today, which has lower HRV, a higher resting
            // heart rate and 19800 instead of 28800 seconds of sleep (5.5 h against 8 h). This
            // gives today readings that differ from the days before it.
            var days = new[]
            {
                new { ago = 3, hrv = 60, restingHr = 50, sleep = 28800 },
                new { ago = 2, hrv = 60, restingHr = 50, sleep = 28800 },
                new { ago = 1, hrv = 60, restingHr = 50, sleep = 28800 },
                new { ago = 0, hrv = 48, restingHr = 57, sleep = 19800 },
            };
            Core.Intervals.Demo(days.Select(day => new WellnessDay
            {
                Id = today.AddDays(-day.ago).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Hrv = day.hrv, RestingHr = day.restingHr, HrvSdnn = 11.0, SleepSecs = day.sleep,
            }).ToList(), "Test rider");

            var plan = new TrainingPlan
            {
                Id = "dashboard", Start = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Weeks = [.. weeks.Select(week => new PlanWeek { Label = week.label, Days = week.days })], Done = [.. done],
            };
            // Each advice is reduced to its key and a new card is built from that key alone. The
            // output therefore records only what a key-built card holds.
            var cards = PlanAdvisor.For(plan, today, 200)
                .Select(advice => advice.Key).ToList()
                .Select(key => new PlanAdvisor.Card(key))
                .ToList();

            var powerDirectory = Path.Combine(directory, "power");
            var history = new HistoryRepo(powerDirectory);
            var bests = new Dictionary<string, object>();
            // The sample ages sit on either side of the bounds used below. Ages 41 and 42 straddle
            // the season start of today minus 41, and 364 and 365 straddle the start of today
            // minus 364. Ages 59 and 60 sit next to the 60 passed to EstimatedFtp, and -1 dates a
            // sample after today.
            var curve = new[]
            {
                new { age = 0, durations = new[] { new[] { 3, 400 }, new[] { 1, 402 }, new[] { 1, 0 }, new[] { 1200, 250 } } },
                new { age = 41, durations = new[] { new[] { 300, 330 } } },
                new { age = 42, durations = new[] { new[] { 1200, 280 } } },
                new { age = 59, durations = new[] { new[] { 3600, 275 } } },
                new { age = 60, durations = new[] { new[] { 1200, 450 } } },
                new { age = 364, durations = new[] { new[] { 5, 900 } } },
                new { age = 365, durations = new[] { new[] { 5, 999 } } },
                new { age = -1, durations = new[] { new[] { 5, 999 } } },
            }.Select(sample => new PowerCurve.Sample(today.AddDays(-sample.age).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), sample.durations)).ToList();
            // bests is never filled, so power-curve.json holds an empty JSON object. The curve
            // samples are only placed in the output; PowerCurve is built from the history
            // repository and this folder.
            File.WriteAllText(Path.Combine(powerDirectory, "power-curve.json"), JsonSerializer.Serialize(bests));
            var powerCurve = new PowerCurve(history, powerDirectory);
            // current and next are one day apart with the same 60 argument, so the output shows
            // how the estimate shifts when every sample is one day older.
            return new
            {
                plan = new { today = -9, weeks, done, days, cards },
                power = new { durations = PowerCurve.Durations, curve, season = powerCurve.Curve(today.AddDays(-41), today), all = powerCurve.Curve(today.AddDays(-364), today), current = powerCurve.EstimatedFtp(today, 60), next = powerCurve.EstimatedFtp(today.AddDays(1), 60) },
            };
        }
        finally
        {
            Core.NoSync = noSync;
            // The directory is only built as a path here and not created, so it is deleted only if
            // it exists.
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Applies fixed coach edits (one-day breaks, event rebuilds and an illness span) and returns
    /// each input next to the weeks it produced, for comparison.
    /// </summary>
    private static object CoachPlanEditsGolden()
    {
        // Projects a plan to each week's label and, for each of the seven days, that day's
        // sessions with sport, name and second flag, so both sessions of a day appear.
        object Weeks(TrainingPlan plan) => plan.Weeks.Select(week => new
        {
            label = week.Label,
            days = Enumerable.Range(0, 7).Select(day => week.SessionsOf(day)
                .Select(session => new { sport = session.Sport, name = session.Name, second = session.Second })),
        });

        // A fixed start keeps every derived date in the output the same on each run.
        var start = new DateOnly(2026, 1, 5);
        var plan = PlanGenerator.Generate(SportRequests().ElementAt(5));
        plan.Id = "coach-golden";
        plan.Start = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        plan.Done = ["0:0", "2:1"];
        // The fixed threshold pace makes the editor's choices repeatable between runs.
        var editor = new CoachPlanEdits(313);
        // Illness covers offsets 8 to 12, which is days 1 to 5 of the second week (8 = 7 + 1, 12 =
        // 7 + 5).
        var illnessFrom = start.AddDays(8);
        var illnessTo = start.AddDays(12);
        // Used only as the template cloned into rideEvent below.
        var rideRequest = new PlanRequest
        {
            Sport = "ride", Goal = Goal.Base, Level = Level.Intermediate,
            Days = On(new[] { 1, 3, 5 }), LongDay = 5,
            WeekdayMinutes = 45, LongMinutes = 90, RampTest = false,
        };
        // A null result is turned into an exception, so a fixture that cannot be generated fails
        // instead of writing null into the output.
        var illness = editor.Unavailable(plan, illnessFrom, illnessTo, "illness", "run")
            ?? throw new InvalidOperationException("A coach plan fixture could not be generated.");

        var easyWeek = new PlanWeek { Label = "Base 1" };
        easyWeek.SetRun(0, "easy-30");
        easyWeek.SetRun(2, "easy-30");
        var breakPlan = new TrainingPlan { Id = "break", Start = plan.Start, Weeks = [easyWeek, easyWeek, easyWeek] };
        // The copy gets a shorter week put in front, so its former first week now starts at offset
        // 7, where its break case below lands.
        var insertedPlan = breakPlan.CopyForEdit();
        var shortWeek = new PlanWeek { Label = "Base 1" };
        shortWeek.SetRun(0, "easy-20");
        shortWeek.SetRun(2, "easy-20");
        insertedPlan.Weeks.Insert(0, shortWeek);
        var buildWeek = new PlanWeek { Label = "Build 1" };
        buildWeek.SetRide(0, "Sweet Spot 3×8");
        var movePlan = new TrainingPlan { Id = "move", Start = plan.Start, Weeks = [buildWeek] };

        // eventFrom is offset 9 (second week, day 2) and raceDate is offset 11 (second week, day
        // 4), which agrees with EventDay = 4 in both event requests.
        var eventFrom = start.AddDays(9);
        var raceDate = start.AddDays(11);
        var rideEvent = rideRequest.Clone();
        rideEvent.Days = On(new[] { 0, 3, 6 });
        rideEvent.LongDay = 6;
        rideEvent.EventDay = 4;
        // The event plan holds two empty weeks, so its rebuilt weeks come only from the request.
        var eventPlan = new TrainingPlan { Id = "event", Start = plan.Start, Weeks = [new PlanWeek(), new PlanWeek()] };

        // Marks one date as a vacation with sport none and returns the inputs, the edited weeks
        // and each week's CoachBreak value.
        object BreakCase(TrainingPlan old, DateOnly date)
        {
            var edited = editor.Unavailable(old, date, date, "vacation", "none")
                ?? throw new InvalidOperationException("The break fixture is invalid.");
            return new
            {
                plan = old, from = date, to = date, reason = "vacation", sport = "none",
                weeks = Weeks(edited), breaks = edited.Weeks.Select(week => week.CoachBreak),
            };
        }

        // The wire object is the request written with lower-case values plus the race date. It is
        // returned beside the rebuilt weeks, so both sides can be compared on the same data.
        object EventCase(PlanRequest request, object wire)
        {
            var rebuilt = editor.Rebuild(eventPlan, eventFrom, request)
                ?? throw new InvalidOperationException("The event fixture is invalid.");
            return new { plan = eventPlan, from = eventFrom, wire, weeks = Weeks(rebuilt) };
        }

        // Mirrors rideEvent for running: the same days, a long day on Sunday and the event on day
        // 4.
        var runEvent = new PlanRequest
        {
            Sport = "run", RunGoal = RunGoal.K10, RunLevel = Level.Intermediate,
            RunDays = On(new[] { 0, 3, 6 }), RunLongDay = 6,
            RunWeekdayMinutes = 30, RunLongMinutes = 45, EventDay = 4,
        };
        // The three break cases target a plan's first Monday, the Monday after an inserted week,
        // and a Monday holding a build ride.
        return new
        {
            breaks = new object[]
            {
                BreakCase(breakPlan, start),
                BreakCase(insertedPlan, start.AddDays(7)),
                BreakCase(movePlan, start),
            },
            events = new object[]
            {
                EventCase(rideEvent, new
                {
                    sport = "ride", goal = "base", level = "intermediate", days = rideEvent.Days,
                    longDay = 6, weekdayMinutes = 45, longMinutes = 90, raceDate,
                }),
                EventCase(runEvent, new
                {
                    sport = "run", runGoal = "10k", runLevel = "intermediate", runDays = runEvent.RunDays,
                    runLongDay = 6, runWeekdayMinutes = 30, runLongMinutes = 45, raceDate,
                }),
            },
            illness = new { from = illnessFrom, to = illnessTo, reason = "illness", sport = "run", weeks = Weeks(illness) },
        };
    }
}

/*
 * Self-tests that compare the Windows code with shared contracts: the running workout catalogue
 * and its FIT and ZWO export, the usage-event vocabulary in shared/events.json, interval beep
 * timing, and what sign-out keeps or clears. Catalogue and usage tests read repository files and
 * call the app's static helpers directly. The two sign-out tests share static Core state. Each one
 * saves Core.NoSync and sets it to true, then calls Log.Init and Core.Init on a new temp data
 * directory with an HttpClient over a local SignOutServer handler. Each restores NoSync and
 * deletes the directory in finally.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>Non-interactive tests for the Windows building and erg runtime.</summary>
public static partial class SelfTest
{
    /// <summary>Running workouts and the complete Windows export contract speak one language.</summary>
    private static void RunningWorkouts(string repository)
    {
        // Keep the bundled copies identical: they are bundled independently
        // in the Windows and website packages.
        var shared = Path.Combine(repository, "shared", "run-workouts.json");
        // The generated catalogue is compared after turning CRLF into LF, so a checkout with
        // Windows line endings still passes. The shared-to-web comparison below is byte for byte
        // and has no such allowance.
        var web = Path.Combine(repository, "web", "run-workouts.json");
        Equal(RunWorkoutLibrary.ToJson(),
            File.ReadAllText(shared).Replace("\r\n", "\n"), "generated running catalogue");
        Check(File.ReadAllBytes(shared).SequenceEqual(File.ReadAllBytes(web)),
            "web runs are copied from shared");
        var catalogue = RunWorkoutLibrary.All;
        int count = catalogue.Count;
        // Both bounds are inclusive, so 80 and 120 runs both pass.
        Check(count >= 80 && count <= 120, "catalogue size");
        Equal(9, RunWorkoutLibrary.Categories.Count, "all running categories");
        // A Distinct count equal to the full count means no ID repeats. The next check does the
        // same for names.
        Equal(count, catalogue.Select(w => w.Id).Distinct().Count(), "unique IDs");
        Equal(count, catalogue.Select(w => w.Name).Distinct().Count(), "unique names");
        foreach (var run in catalogue)
        {
            // The Polish text must differ from the English text, so a run whose Polish fields
            // still hold the English copy fails.
            Check(run.Sport == "run" && run.Name != run.NamePl && run.Description != run.DescriptionPl,
                run.Id + " is a translated run");
            // Each step is exactly one of time-based (seconds set, meters zero) or distance-based
            // (meters set, seconds zero). A step with both or neither fails.
            Check(run.Steps.All(s => (s.Seconds > 0 && s.Meters == 0 ||
                                      s.Seconds == 0 && s.Meters > 0) && s.PacePercent > 0),
                run.Id + " has valid durations and targets");
            // A walk counts as a valid opening or closing step. Run-walk sessions depend on this.
            Check(run.Steps[0].Kind is "Warm-up" or "Walk" &&
                  run.Steps[^1].Kind is "Cool-down" or "Walk",
                run.Id + " includes a warm-up and cool-down");
            // Distance must fall as the argument grows from 240 to 450, which shows it depends on
            // the pace value passed in.
            Check(run.Distance(240) > run.Distance(450) && run.Load(313) > 0,
                run.Id + " uses threshold pace");
        }

        var hill = catalogue.Single(w => w.Id == "hill-8x60");
        Check(hill.Steps.Any(s => s.Grade > 0), "hill repeats prescribe incline");
        // In milliseconds, 120_000 is a 120 s warm-up. The speed bounds 2089 and 2356 mm/s sit
        // about 6% either side of roughly 2222 mm/s.
        var warmup = Export.RunFitSteps(hill, 300).First();
        Equal(new Export.FitStep(0, 120_000, 0, 0, 2089, 2356, 2), warmup, "FIT warm-up speed in mm/s, +-6%");
        var steps = Export.RunFitSteps(hill, 300);
        // uint.MaxValue in both bounds, with target type 2, marks the 60 s uphill as having no
        // speed target, since the incline sets the effort.
        Equal(new Export.FitStep(0, 60_000, 2, 0, uint.MaxValue, uint.MaxValue, 0),
            steps.First(s => s.DurationValue == 60_000), "FIT uphill step has an open target");
        // FIT intensity values follow the FIT convention: 0 active, 1 rest, 2 warm-up, 3
        // cool-down.
        Equal(1, steps.First(s => s.DurationValue == 105_000).Intensity, "FIT recovery between hills");
        var interval = Export.RunFitSteps(catalogue.Single(w => w.Id == "threshold-4x8"), 300)
            .First(s => s.DurationValue == 480_000);
        // Here 3234 and 3366 are exactly 2% either side of 3300 mm/s for the 8-minute (480_000 ms)
        // interval at pace 300.
        Equal(new Export.FitStep(0, 480_000, 0, 0, 3_234, 3_366, 0),
            interval, "FIT threshold work is +-2%");
        var runWalk = Export.RunFitSteps(catalogue.Single(w => w.Id == "run-walk-6x30"), 313);
        Equal(2, runWalk[0].Intensity, "first walk is the warm-up");
        Equal(3, runWalk[^1].Intensity, "last walk is the cool-down");
        Check(runWalk.Where(s => s.Intensity == 1).All(s => s.TargetType == 2),
            "walk steps have open targets");
        var easy = catalogue.Single(w => w.Id == "recovery-30");
        // Called without a pace, time-based steps stay time-based (duration type 0) and every
        // target is open.
        Check(Export.RunFitSteps(easy).All(s => s.TargetType == 2 && s.DurationType == 0),
            "no threshold pace: time-based steps are open");
        Check(Export.Fit(easy, time: FixedTime).Length > 0,
            "FIT without threshold pace is written");
        bool missingPace = false;
        // Only ArgumentOutOfRangeException counts as the expected refusal. Any other exception
        // type escapes this test.
        try { Export.RunFitSteps(catalogue.Single(w => w.Id == "test-5-km")); }
        catch (ArgumentOutOfRangeException) { missingPace = true; }
        Check(missingPace, "a distance workout needs the threshold pace for FIT");
        foreach (var run in catalogue)
        {
            // Walk and Recovery steps are left out of both groups. The check treats a larger
            // PacePercent as slower, so the slowest main step must still be no slower than the
            // fastest warm-up or cool-down step. Runs lacking either group are skipped.
            int[] warm = run.Steps.Where(s =>
                s.Kind is "Warm-up" or "Cool-down").Select(s => s.PacePercent).ToArray();
            int[] main = run.Steps.Where(s =>
                s.Kind is not ("Warm-up" or "Cool-down" or "Walk" or "Recovery"))
                .Select(s => s.PacePercent).ToArray();
            if (warm.Length > 0 && main.Length > 0)
                Check(warm.Min() >= main.Max(), run.Id +
                    " warm-up and cool-down are not faster than the main part");
        }
        var timeTrial = catalogue.Single(w => w.Id == "test-5-km");
        // FIT distance is in centimetres, so 500_000 is the 5 km effort. ZWO below writes the same
        // distance as 5000 metres.
        Check(Export.RunFitSteps(timeTrial, 300).Any(s => s.DurationType == 1 &&
                s.DurationValue == 500_000 && s.TargetType == 2),
            "FIT 5 km effort is a distance step with an open target");
        Check(Export.Zwo(timeTrial, 300).Contains("Duration=\"5000\""), "ZWO keeps the full 5 km");
        Check(!WorkoutLibrary.All.Any(w => w.Sport == "run"), "cycling consumers cannot select running workouts");
    }

    /// <summary>The Windows app uses the same data-usage values as Android and iOS.</summary>
    private static void UsageContract(string repository)
    {
        using var definitions = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(repository, "shared", "events.json")));
        // Reads the "enum" array under an event's property. Because the checks use SequenceEqual,
        // the Windows mapping must also keep the shared order.
        string[] Options(string name, string key) =>
            definitions.RootElement.GetProperty(name).GetProperty(key).GetProperty("enum")
                .EnumerateArray().Select(value => value.GetString()).ToArray()!;
        // An enlarged Goal must make this test fail until each platform has a wire value.
        Check(Options("plan_created", "goal").SequenceEqual(
            Enum.GetValues<Goal>().Select(g => EventJournal.PlanGoal(g))
                .Append(EventJournal.PlanGoal(null))),
            "every Windows wizard goal maps to the shared values");
        Check(Options("plan_created", "sport").SequenceEqual(
            new[] { "ride", "both", "run" }.Select(EventJournal.PlanSport)),
            "every plan sport maps to the shared values");
        Check(Options("plan_created", "runGoal").SequenceEqual(
            Enum.GetValues<RunGoal>().Select(EventJournal.RunGoalWire)),
            "every running goal maps to the shared values");
        // 1799 s (29:59) and 1800 s are one second apart but must map to consecutive shared
        // buckets. 7201 s must map to the last bucket.
        Check(Options("ride_finished", "duration").SequenceEqual(
            new[] { 29 * 60 + 59, 1800, 3600, 7201 }.Select(EventJournal.RideDuration)),
            "Windows uses the shared duration buckets");
        // The last upper bound is inclusive: 7200 s stays in 60_120, while 7201 s goes to the next
        // bucket.
        Equal("60_120", EventJournal.RideDuration(7200), "exactly 120 minutes is in the 60–120 minute bucket");
        // Membership is enough here, since each exception only has to map to some shared code.
        foreach (var exception in new Exception[] {
            new IOException(), new UnauthorizedAccessException(), new TimeoutException() })
            Check(Options("error", "code").Contains(AccountClient.DiagnosticCode(exception)),
                "known local errors use the shared codes");
        // HTTP failures carry their status: 503 becomes "http_503".
        Equal("http_503", AccountClient.DiagnosticCode(
            new HttpRequestException(null, null, HttpStatusCode.ServiceUnavailable)),
            "HTTP status code");
    }

    /// <summary>A late Strava error cannot surface on the next account.</summary>
    private static void UsageAcrossSignOut()
    {
        // CreateTempSubdirectory gives each run its own empty data directory, so no earlier queue
        // or token leaks in.
        var dataDir = Directory.CreateTempSubdirectory("ftpbuilder-usage-signout-").FullName;
        using var server = new SignOutServer();
        using var client = new HttpClient(server);
        var previous = Core.NoSync;
        Core.NoSync = true;
        try
        {
            Log.Init(dataDir);
            Core.Init(dataDir, client);
            var account = Core.Account;
            account.UseToken("session-a", "a@example.test");
            // RunContinuationsAsynchronously keeps SetException from running the Strava
            // continuation inline on this thread while the account switch is still under way.
            var pending = new TaskCompletionSource<HttpResponseMessage>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            server.PendingStravaStatus = pending;
            var refreshing = Core.Strava.RefreshStatusAsync();
            // The server clears PendingStravaStatus when it picks up the request. So this proves
            // the request left under account A before the token changes.
            Check(server.PendingStravaStatus == null, "Strava started the old account's request");
            account.UseToken("session-b", "b@example.test");
            // The failure arrives only after session B is active, which is the late error that
            // must not be recorded for B.
            pending.SetException(new HttpRequestException("delayed network failure"));
            WaitForUi(refreshing);
            // 205 events are tracked, so that sign-out has to send batches of 100, 100 and 5.
            for (int i = 0; i < 205; i++) account.Events.Track("feel_saved");
            // A 503 makes this flush fail after one batch is sent, leaving the events queued for
            // the sign-out drain.
            server.EventsStatus = HttpStatusCode.ServiceUnavailable;
            account.Events.FlushAsync().GetAwaiter().GetResult();
            Equal(1, server.EventBatches.Count, "a first upload found the persisted queue");
            server.EventBatches.Clear();
            server.EventsStatus = HttpStatusCode.OK;
            Check(WaitForUi(account.SignOutAsync(_ => true)), "sign-out succeeds");
            // Every drained batch must use session-b and contain only feel_saved events. The sizes
            // 100+100+5 account for all 205, so no extra event slipped in.
            Check(server.EventBatches.Select(batch =>
            {
                Equal("session-b", batch.Token, "batch uses the session being signed out");
                using var body = JsonDocument.Parse(batch.Body);
                var events = body.RootElement.GetProperty("events");
                Check(events.EnumerateArray().All(e =>
                    e.GetProperty("name").GetString() == "feel_saved"),
                    "the delayed Strava error is not in the next account's queue");
                return events.GetArrayLength();
            }).SequenceEqual([100, 100, 5]), "sign-out drains multiple batches");
            // Exactly one logout call, made after the batches, revokes the session.
            Equal(1, server.LogoutCalls, "the session is revoked after the drain");
        }
        finally
        {
            Core.NoSync = previous;
            Directory.Delete(dataDir, true);
        }
    }

    /// <summary>Interval beeps use the number still displayed when the interval ends.</summary>
    private static void IntervalCountdown()
    {
        // The first arguments add up to boundaries at 30, 50, 55, 60 and 80. Expected beeps: short
        // at the three seconds before 30 and 50 with a long beep on the change, only a long beep
        // at 55 and 60, and none at 80. At 80 a ramp ending at 0.7 meets one starting at 0.7.
        var steps = new Step[] { new(30, 0.5, 0.5), new(20, 1.1, 1.1), new(5, 0.6, 0.6),
            new(5, 1.2, 1.2), new(20, 0.5, 0.7), new(20, 0.7, 0.9) };
        var expected = new Dictionary<int, IntervalBeep?>
        {
            [27] = IntervalBeep.Short, [28] = IntervalBeep.Short, [29] = IntervalBeep.Short,
            [30] = IntervalBeep.Long, [47] = IntervalBeep.Short, [48] = IntervalBeep.Short,
            [49] = IntervalBeep.Short, [50] = IntervalBeep.Long, [55] = IntervalBeep.Long,
            [60] = IntervalBeep.Long,
        };
        // Seconds missing from the dictionary expect null, meaning no beep.
        for (int second = 0; second < 100; second++)
            Equal(expected.GetValueOrDefault(second), IntervalBeeps.At(steps, second),
                $"interval beep at second {second}");
        // Both steps hold 0.5, yet the true flag on the first step still gives a long beep at 60.
        Equal(IntervalBeep.Long, IntervalBeeps.At([new(60, .5, .5, true), new(60, .5, .5)], 60),
            "change from free ride to ERG");
    }

    /// <summary>Sign-out cancellation and confirmation follow the shared contract.</summary>
    private static void SignOutClearsData()
    {
        // A GUID makes the directory name unique per run.
        var dataDir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
        using var server = new SignOutServer();
        using var client = new HttpClient(server);
        var previous = Core.NoSync;
        Core.NoSync = true;
        try
        {
            Log.Init(dataDir);
            Core.Init(dataDir, client);
            var account = Core.Account;
            account.UseToken("test-a", "a@example.test");

            Core.Settings.Language = "pl";
            Core.Settings.AutoRide = false;
            Check(Core.Settings.IntervalBeeps, "interval sounds are on by default");
            Core.Settings.IntervalBeeps = false;
            Core.Settings.Save();
            Check(!Settings.Load(dataDir).IntervalBeeps, "switching off interval sounds persists");
            // The device is set after the explicit Save, so the reload check later passes only if
            // a later save wrote it.
            Core.Settings.Devices["trainer"] = new SavedDevice { Address = 123 };

            Core.Settings.Profile.Name = "Rider A";
            Core.Settings.RecordFtp();
            Core.Settings.SetCoachNotes("Notes A");
            var summary = new Summary(600, 120, 130, 200, null, null, null, 72, 10, 5, null, null, null);
            // The first ride uses Id "synced". A copy marked Remote with source strava is saved
            // next, and an orphan TCX with no ride record follows.
            var unsent = new RideRecord("synced", "Rider A", 100L,
                summary, false, null, false, null, null, null, "ride", null, null);
            Core.History.Save(unsent);
            Log.Info("Ride started: Rider A");
            Core.History.Save(unsent with { Id = "strava-1", Remote = true, Source = "strava" });
            Core.Plans.Add(new TrainingPlan { Name = "Plan A" }, null, "ride", null);
            File.WriteAllText(Core.Workouts.ImportedFile("own-a.zwo").FullName, "<workout_file />");
            Core.History.SaveTcx("orphan", "Rider A samples");
            var orphanPath = Core.History.TcxFile("orphan");
            File.WriteAllText(Path.Combine(dataDir, "power-curve.json"), "{}");
            Core.Feels.Set(unsent.Id, 6, "Rider A");

            WaitForUi(account.SyncAsync());
            // Only "synced" is uploaded. The Remote strava-1 copy is not sent back.
            Equal("synced", string.Join(",", server.RideIds), "initial sync sent the locally recorded ride");

            // A ride started after the last successful sync is local only.
            Core.History.Save(unsent with { Id = "unsent", StartEpoch = 200L });
            // With the server offline, sign-out cannot upload and must ask the rider about unsent
            // rides.
            server.Offline = true;
            int warning = 0;
            // The callback receives the unsent-ride count, and returning false cancels sign-out.
            Equal(false, WaitForUi(account.SignOutAsync(count => { warning = count; return false; })),
                "Cancel leaves the session open");
            // The count is 1 because "synced" was already uploaded and strava-1 is remote. Only
            // "unsent" is local.
            Equal(1, warning, "only the unsent local ride is counted");
            Equal(3, Core.History.Rides.Count, "all rides remain when the rider cancels");
            Check(account.IsSignedIn, "A is still signed in after cancelling");

            // Confirming only when the count is 1 also checks that the count did not change
            // between attempts.
            Check(WaitForUi(account.SignOutAsync(count => count == 1)), "confirm signs out offline");
            Check(!account.IsSignedIn, "A is signed out");
            // The old TCX file stays on disk, but TcxFile no longer resolves to it, so B cannot
            // see A's recording.
            Check(File.Exists(orphanPath) && !File.Exists(Core.History.TcxFile("orphan")) &&
                  !File.Exists(Path.Combine(dataDir, "power-curve.json")),
                "recordings stay hidden and the live power-curve cache is removed");
            Check(!File.Exists(Path.Combine(dataDir, "sync-items.json")), "the sync cursor is cleared");
            Check(!File.Exists(Path.Combine(dataDir, "logs", "app.log")), "the log containing ride details is cleared");
            Check(Core.Settings.FtpHistory.Count == 0 && Core.Feels.Of(unsent.Id) == null && Core.Settings.CoachNotes == "",
                "FTP history, ratings and notes are cleared");
            var reloaded = Settings.Load(dataDir);
            // Both the live settings and a fresh load from disk keep beeps off. Language, AutoRide
            // and the trainer device must survive too.
            Check(!Core.Settings.IntervalBeeps && !reloaded.IntervalBeeps,
                "interval sound setting survives sign-out and reload");
            Check(reloaded.Language == "pl" && !reloaded.AutoRide &&
                  reloaded.Devices["trainer"].Address == 123, "device settings survive");

            server.Offline = false;
            server.RideIds.Clear();
            account.UseToken("test-b", "b@example.test");
            WaitForUi(account.SyncAsync());
            Check(Core.History.Rides.Count == 0 && Core.Plans.Plans.Count == 0 &&
                  Core.Settings.Profile.Name == "", "B sees an empty history, plan and profile");
            Check(!Core.Workouts.ImportedFiles().Any() && server.RideIds.Count == 0,
                "no workout or ride from A is merged into B");

            // The callback would refuse, so success shows no prompt was needed after the working
            // sync. The earlier offline sign-out is not counted as a logout call.
            bool signedOut = WaitForUi(account.SignOutAsync(_ => false));
            Check(signedOut && server.LogoutCalls == 1,
                "sign-out after a working sync revokes the session without asking");
        }
        finally
        {
            Core.NoSync = previous;
            // The existence check lets cleanup pass even if the directory was never created or was
            // already removed.
            if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
        }
    }
}

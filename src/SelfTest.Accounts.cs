using System.Text.Json;
using System.Windows.Threading;

namespace FtpBuilder;

public static partial class SelfTest
{
    private static void AccountOwnershipAndCleanup()
    {
        // A fresh folder per run keeps accounts, markers and archives from earlier runs out of
        // these checks.
        string dir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
        using var server = new SignOutServer();
        using var http = new HttpClient(server);
        // Restored in the finally block so the global switch does not leak into later checks.
        bool prior = Core.NoSync;
        Core.NoSync = true; // this exercises accounts, not the server
        try
        {
            Log.Init(dir);
            Core.Init(dir, http);
            // Device data left behind with no record of its owner becomes B's again
            // if the app is closed before A's next request. B must never receive it.
            var legacy = new RideRecord("local", "Old ride", 100, new Summary(600, 120, 130, 220), false, null, false);
            // The ride is saved before any account exists, so it has no owner record.
            Core.History.Save(legacy);
            Core.History.SaveTcx(legacy.Id, "unknown owner");
            string recording = Core.History.TcxFile(legacy.Id);
            // This ride previously came from another adopted account. Another
            // legacy ride may only claim local unknown rows, never rows owned by
            // another Strava/Health Connect identity.
            Core.History.Save(legacy with { Id = "old-remote", Source = "healthconnect", Remote = true });
            Core.Plans.Add(new TrainingPlan { Name = "Old plan" });
            File.WriteAllText(Core.Workouts.ImportedFile("old.zwo").FullName, "<workout_file />");
            Core.Account.UseToken("test-b", "b@example.test");
            // B's first sync must clear unknown-owner data before anything is uploaded.
            WaitForUi(Core.Account.SyncAsync());
            Check(Core.History.Rides.Count == 0 && Core.Plans.Plans.Count == 0
                      && !Core.Workouts.ImportedFiles().Any(),
                "the old signed-out device is cleared before B can see it");
            Equal(0, server.RideIds.Count, "old data never reaches B");
            Check(!File.Exists(recording), "an unknown owner's recording is removed");

            // Declining the prompt keeps the data signed out, ready for A to adopt below.
            WaitForUi(Core.Account.SignOutAsync(_ => false));
            Core.History.Save(legacy);
            Check(Core.Account.CompleteSignIn("test-a", "a@example.test", _ => false,
                    (_, _) => LegacyImportChoice.Add),
                "explicit consent adopts the legacy ride");
            WaitForUi(Core.Account.SyncAsync());
            Equal("local", string.Join(",", server.RideIds),
                "a ride without any prior account evidence is adopted");

            // An expired token hides the account locally right away.
            Core.History.Save(legacy with { Id = "unsent" });
            // The next sync answers 401, which signs out locally without deleting rides.
            server.Expired = true;
            WaitForUi(Core.Account.SyncAsync());
            Check(!Core.Account.IsSignedIn && Core.History.Rides.Count == 2,
                "401 hides the account and keeps its rides");

            // After a restart, B is warned about the unsent ride and can cancel.
            Core.Init(dir, http);
            int warned = 0;
            server.Expired = false;
            Check(!Core.Account.CompleteSignInAsync("test-b", "b@example.test", count =>
                {
                    warned = count;
                    return false; // the user prefers to wait for the earlier push
                }).GetAwaiter().GetResult(), "B can cancel while signed out");
            Equal(1, warned, "B is warned about the unsent ride only");
            Check(server.RevokedTokens.Contains("test-b"), "cancelling revokes the new candidate token");
            Check(!Core.Account.IsSignedIn && Core.History.Rides.Count == 2, "cancel keeps both rides without accepting B");

            // The same address in different case must be treated as the same owner.
            Core.Account.UseToken("renewed-a", "A@example.test");
            server.Expired = false;
            // Cleared so that only uploads after the restart are counted.
            server.RideIds.Clear();
            WaitForUi(Core.Account.SyncAsync());
            Equal("unsent", string.Join(",", server.RideIds),
                "same owner sends only the pending ride after a restart");

            // A locked file blocks the cleanup before B is admitted, and the
            // pending marker survives a restart.
            Core.History.Save(legacy with { Id = "locked" });
            server.Expired = true;
            WaitForUi(Core.Account.SyncAsync());
            string file = Path.Combine(dir, "activities", "locked.json");
            // FileShare.None makes the deletion of this ride's file fail with an IOException while
            // the block is open.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                try { Core.Account.CompleteSignIn("test-b", "b@example.test", _ => true, null); }
                catch (IOException) { }
                Check(AccountClient.CleanupPending && !Core.Account.IsSignedIn,
                    "locked file leaves a persistent cleanup marker");
                string pending = Path.Combine(dir, "account-cleanup.pending");
                using var json = JsonDocument.Parse(File.ReadAllText(pending));
                var discarded = json.RootElement.GetProperty("Discarded");
                // The marker must be written completely, with no temporary file left behind,
                // before any deletion starts. Otherwise a crash could lose the list of what was
                // removed.
                Check(discarded.GetArrayLength() > 0 && !File.Exists(pending + ".tmp"),
                    "the complete marker is published before deleting any data");
                Core.Init(dir, http);
                try { Core.Account.UseToken("test-b", "b@example.test"); }
                catch (IOException) { }
                Check(AccountClient.CleanupPending && !Core.Account.IsSignedIn,
                    "restart cannot admit B while cleanup is blocked");
            }
            // The lock has been released, so startup can finish the pending cleanup.
            Core.Init(dir, http);
            Check(!AccountClient.CleanupPending && !File.Exists(file),
                "startup retries deletion after the file is unlocked");
            Core.Account.UseToken("test-b", "b@example.test");
            server.Expired = false;
            server.RideIds.Clear();
            WaitForUi(Core.Account.SyncAsync());
            Check(Core.History.Rides.Count == 0 && server.RideIds.Count == 0, "B receives no residue after retry");

            // Each account archives its own recording at sign-out.
            Core.History.SaveTcx("archived-b", "B's recording");
            string bRecording = Core.History.TcxFile("archived-b");
            WaitForUi(Core.Account.SignOutAsync(_ => true));
            Core.Account.UseToken("test-a", "a@example.test");
            Core.History.SaveTcx("archived-a", "A's recording");
            string aRecording = Core.History.TcxFile("archived-a");
            WaitForUi(Core.Account.SignOutAsync(_ => true));

            // A partial marker may have lost the discarded-row list after data was
            // removed. Only rows proven unknown-owner are discarded. B's recording
            // may have been archived after that marker write and must remain.
            Core.History.Save(legacy);
            Core.History.SaveTcx(legacy.Id, "unowned recording");
            string unowned = Core.History.TcxFile(legacy.Id);
            // A truncated JSON marker that cannot be parsed. Recovery must fall back to removing
            // only provably unowned rows.
            File.WriteAllText(Path.Combine(dir, "account-cleanup.pending"), "{\"Owner\":");
            Core.Init(dir, http);
            Check(!AccountClient.CleanupPending && Core.History.Rides.Count == 0 && !File.Exists(unowned),
                "a truncated marker clears unowned data and lets startup complete");
            Check(File.Exists(aRecording) && File.Exists(bRecording),
                "a truncated marker never deletes an owner's archive");
            Core.Account.UseToken("test-b", "b@example.test");
            Check(Core.Account.IsSignedIn, "B can sign in after recovering the marker");
        }
        finally
        {
            Core.NoSync = prior;
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    private static void SignOutEdgeCases()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
        using var server = new SignOutServer();
        using var http = new HttpClient(server);
        bool prior = Core.NoSync;
        // No sync is requested, so a cancelled save cannot start a half-finished upload.
        Core.NoSync = true; // a cancelled save must request no incomplete sync
        try
        {
            Log.Init(dir);
            Core.Init(dir, http);

            // A legacy device already has data. Signing into account B must not
            // silently attach it, and closing the prompt must not abandon the
            // account check half-way. The visible choice changes only that data.
            Core.History.Save(new RideRecord("legacy", "Local only", 100, new Summary(600, 100, 100, 100, null, null, null, 0, 0, 1), false, null, false));
            Core.History.SaveTcx("legacy", "old local recording");
            Core.Plans.Add(new TrainingPlan { Name = "Old plan" });
            string importedWorkout = Core.Workouts.ImportedFile("old.zwo").FullName;
            File.WriteAllText(importedWorkout, "<workout_file />");
            // A stray file in the data folder, expected to be removed when local data is
            // explicitly deleted.
            File.WriteAllText(Path.Combine(dir, "tool.txt"), "account debug output");
            LocalAccountData asked = default;
            Check(!Core.Account.CompleteSignInAsync("test-b", "b@example.test", _ => false,
                (data, email) => { Equal("b@example.test", email, "the prompt identifies account B"); asked = data; return LegacyImportChoice.Cancel; })
                    .GetAwaiter().GetResult(), "closing the legacy prompt cancels sign-in");
            Check(asked.Rides == 1 && asked.Plans == 1 && asked.Workouts == 1 && asked.Labels().Count() == 3,
                "the legacy prompt lists rides, plans and own workouts");
            Check(server.RevokedTokens.Contains("test-b") && Core.History.Rides.Count == 1
                      && Core.Plans.Plans.Count == 1 && File.Exists(importedWorkout)
                      && File.Exists(Core.History.TcxFile("legacy")),
                "cancel revokes B and keeps the local data");
            Check(Core.Account.CompleteSignIn("test-b", "b@example.test", _ => false,
                      (_, _) => LegacyImportChoice.Delete),
                "B can sign in after explicitly deleting the local data");
            Check(Core.History.Rides.Count == 0 && Core.Plans.Plans.Count == 0
                      && !File.Exists(importedWorkout) && !File.Exists(Core.History.TcxFile("legacy")),
                "explicit deletion clears all listed data");
            Check(!File.Exists(Path.Combine(dir, "tool.txt")), "tool output was cleared");
            int version = Core.Account.SessionVersion;
            // The session version must match. A reply that arrives after the session changes is
            // rejected even when its state matches.
            Check(StravaClient.AcceptCallback(version, version, "state", "state")
                      && !StravaClient.AcceptCallback(version, version + 1, "state", "state"),
                "a Strava reply cannot cross sessions");

            // A file in place of the recordings folder makes the first save fail.
            string block = Path.Combine(dir, "ride-files");
            if (Directory.Exists(block)) Directory.Delete(block, recursive: true);
            File.WriteAllText(block, "prevent the first recording from being saved");
            Core.Engine.Start(null);
            Core.Engine.Samples.Add(new Sample(0, 120));
            Core.Engine.Finish();
            Core.Engine.Reset();
            Equal(1, Core.Engine.FailedSaves.Count, "a failed save still counts after leaving the summary");
            File.Delete(block);

            // The settings remember the ID. Reopening the app must not
            // make the partially saved file disappear from the sign-out message.
            string failed = Core.Engine.FailedSaves.Single();
            // The failed ID is persisted in the settings, so it survives a reload.
            Check(Settings.Load(dir).FailedRideIds.Contains(failed), "a failed save still counts after reopening the app");
            Core.History.SaveTcx(failed, "partially saved ride");
            string failedRecording = Core.History.TcxFile(failed);
            Core.History.SaveTcx("stored-already", "another recording");
            string completeRecording = Core.History.TcxFile("stored-already");
            int warned = 0;
            bool signedOut = WaitForUi(Core.Account.SignOutAsync(n =>
            {
                warned = n;
                return true;
            }));
            Check(signedOut, "the failed save can be discarded by confirming sign-out");
            Check(warned == 1 && !File.Exists(failedRecording) && File.Exists(completeRecording),
                "confirmed sign-out removes the failed recording and preserves other files");

            // Failed files are still recoverable on this device below the same
            // folder. Clearing the device removes them too.
            Check(Core.HasKeptAccountData, "the signed-out screen detects an archive");
            Core.Account.DeleteDeviceData();
            Check(!File.Exists(completeRecording) && !Core.HasKeptAccountData, "clearing the device removes all archives");

            // Relative and raw spellings of the same folder must use one lock and signal.
            var first = new DataFolderInstance(dir);
            try
            {
                using var activated = new ManualResetEventSlim();
                first.OnActivate(activated.Set);
                // Run on another thread so that the second instance contends for the lock as a
                // separate caller.
                bool second = Task.Run(() =>
                {
                    // Path.Combine(dir, ".") names the same folder as dir, so it must map to the
                    // same lock and not become primary.
                    using var duplicate = new DataFolderInstance(Path.Combine(dir, "."));
                    return duplicate.IsPrimary;
                }).GetAwaiter().GetResult();
                using var separate = new DataFolderInstance(Path.Combine(dir, "different"));
                Check(first.IsPrimary && !second && separate.IsPrimary
                          && activated.Wait(TimeSpan.FromSeconds(3)),
                    "the second instance signals the first one while separate folders remain independent");
            }
            finally { first.Dispose(); }
        }
        finally
        {
            Core.NoSync = prior;
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    private static void RecordingsFollowOwner()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
        using var server = new SignOutServer();
        using var http = new HttpClient(server);
        bool prior = Core.NoSync;
        Core.NoSync = true; // this test must not contact Strava or its test server
        try
        {
            Log.Init(dir);
            Core.Init(dir, http);
            // The summary and TCX must resolve to the same fictional person.
            // Use today's date so that today's power curve includes the ride.
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            // Ten in the morning local time today, so the ride falls inside today's power curve.
            long start = new DateTimeOffset(today.ToDateTime(new TimeOnly(10, 0))).ToUnixTimeSeconds();
            var ride = new RideRecord("same-id", "Rider A", start, new Summary(1200, 240, 240, 240), false, null, false);
            // 1200 one-second samples at 240 W, matching the summary's duration and power.
            string recording = "<TrainingCenterDatabase>" + string.Concat(Enumerable.Repeat("<Trackpoint><Extensions><Watts>240</Watts></Extensions></Trackpoint>", 1200)) + "</TrainingCenterDatabase>";
            Core.History.SaveTcx(ride.Id, recording);
            Core.History.Save(ride);
            Check(Core.Account.CompleteSignIn("test-a", "a@example.test", _ => false,
                      (_, _) => LegacyImportChoice.Add), "A adopts the legacy recording");
            WaitForUi(Core.Account.SyncAsync());
            Check(WaitForUi(Core.Account.SignOutAsync(_ => false)), "A signed out");
            Check(Core.History.Rides.Count == 0 && !File.Exists(Core.History.TcxFile(ride.Id)),
                "A's recording is hidden at sign-out");

            // B has a separate remote object with the same internal ID. It must
            // never see A's summary or the TCX stored under that shared ID.
            server.Items = [RemoteRide(ride, "Rider B")];
            Core.Account.UseToken("test-b", "b@example.test");
            WaitForUi(Core.Account.SyncAsync());
            Equal("Rider B", Core.History.Rides.Single().Title, "B owns a different summary with the same ID");
            Check(!File.Exists(Core.History.TcxFile(ride.Id)), "A's TCX is inaccessible using B's matching ID");
            Equal(0, Core.PowerCurve.Curve(today, today)[0], "B cannot see A's watts");

            Check(WaitForUi(Core.Account.SignOutAsync(_ => false)), "B signed out");
            // Reloading restores A's remote identity from disk, so A's archive can be matched
            // again.
            Core.Init(dir, http); // reloading A's remote identity
            server.Items = [RemoteRide(ride, "Rider A")];
            Core.Account.UseToken("renewed-a", "A@example.test");
            WaitForUi(Core.Account.SyncAsync());
            RideRecord restored = Core.History.Rides.Single();
            Check(restored.Remote && File.ReadAllText(Core.History.TcxFile(ride.Id)) == recording,
                "A's synced summary has its original TCX again");

            // A metrics sync is non-blocking, so pump the UI until the local
            // worker has reconstructed its ranking rather than reading too early.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            DateTime deadline = DateTime.UtcNow.AddSeconds(3);
            timer.Tick += (_, _) =>
            {
                if (Core.PowerCurve.Curve(today, today)[0] != 0 || DateTime.UtcNow > deadline) frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
            timer.Stop();
            Equal(240, Core.PowerCurve.Curve(today, today)[0], "the dashboard curve reads A's restored samples");

            string file = Core.History.TcxFile(ride.Id);
            Core.History.Delete(restored);
            Check(!File.Exists(file), "deleting a ride removes its archived TCX");
            Core.History.SaveTcx("only-a", recording);
            string accountFile = Core.History.TcxFile("only-a");
            Core.Account.DeleteAsync().GetAwaiter().GetResult();
            Check(!File.Exists(accountFile), "deleting the account removes its archived files");
        }
        finally
        {
            Core.NoSync = prior;
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>The app can no longer go on without an account: a saved choice to
    /// skip signing in is ignored and never written back.</summary>
    private static void AccountRequired()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The old switch came from an older copy: it must be ignored, and
            // the rest of the settings stay where they are.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"SkipSignIn\": true, \"Language\": \"pl\"}");
            var loaded = Settings.Load(dir);
            Check(!loaded.SkipSignIn, "a saved choice to work without an account is ignored");
            Equal("pl", loaded.Language, "the rest of the old settings stays");
            // Even when set in code, the flag must not appear in the saved file.
            loaded.SkipSignIn = true;
            loaded.Save(); // even if set in code, it is never written down
            Check(!File.ReadAllText(Path.Combine(dir, "settings.json")).Contains("SkipSignIn"),
                "the self-check switch is never saved");
        }
        finally { Directory.Delete(dir, recursive: true); }

        // And what the person reads about it.
        L.Language = "pl";
        Equal("Continue without an account", L.T("Continue without an account"),
            "no Polish text left for going on without an account");
        L.Language = "en";
    }

    /// <summary>Models an interval session second by second. Returns each recorded
    /// second's target, the matching heart rate and the ride second behind each one.
    /// Steps whose index is in <paramref name="skippedSteps"/> are not recorded.</summary>
    public static (List<int> Targets, List<int?> Hearts, List<int> RideSeconds) IntervalRide(
        Workout w, int ftp, IReadOnlyList<int> skippedSteps = null)
    {
        var targets = new List<int>();
        var hearts = new List<int?>();
        var rideSeconds = new List<int>();
        int earlierSurges = 0, second = 0;
        for (int i = 0; i < w.Steps.Count; i++)
        {
            Step s = w.Steps[i];
            // Midpoint of the step's start and end intensity, as fractions of FTP; a ramp from
            // 0.70 to 0.80 gives 0.75.
            double mid = (s.Start + s.End) / 2;
            // A surge is a timed, near-flat step at or above 0.76 of FTP lasting at least 15
            // seconds. Free steps and ramps with a spread of 0.06 or more never count, so they
            // neither fade nor raise the count.
            bool surge = !s.Free && s.Duration >= 15 && mid >= 0.76
                         && Math.Abs(s.End - s.Start) < 0.06;
            // Each earlier surge lowers this one by three points of FTP: the third surge is held
            // at 0.94, so a 1.00 target at 250 W becomes 235 W.
            double held = surge ? 1 - 0.03 * earlierSurges : 1; // 3 % per block already held
            // A skipped step records no seconds but still counts as a surge and still advances the
            // ride clock, so later targets and ride seconds match an unskipped ride.
            bool skipped = skippedSteps != null && skippedSteps.Contains(i);
            for (int t = 0; !skipped && t < s.Duration; t++)
            {
                // Ride seconds keep counting through skipped steps. With a skipped 60-second first
                // step, the next step's first sample is ride second 60, not 0.
                rideSeconds.Add(second + t);
                // Free steps are modelled at a flat 0.6 of FTP. Otherwise the target is
                // interpolated linearly from the start at t = 0 towards the end, reaching it only
                // at the step's last second plus one.
                double f = s.Free ? 0.6 : s.Start + (s.End - s.Start) * t / s.Duration;
                // Rounds half up. At FTP 250 and f = 0.75, 187.5 W is recorded as 188.
                targets.Add((int)Math.Floor(f * ftp * held + 0.5));
                // Heart rate grows with intensity alone, so a 0.5 step maps to 130 bpm and a 1.0
                // step to 160 bpm, whatever the FTP.
                hearts.Add(100 + (int)Math.Floor(60 * f));
            }
            // Counted after the step is modelled, so the first surge itself is always held at full
            // strength.
            if (surge) earlierSurges++;
            second += s.Duration;
        }
        return (targets, hearts, rideSeconds);
    }

    /// <summary>The interval summaries of every listed workout, plus the first one
    /// with its skipped steps, in one object.</summary>
    private static object IntervalGolden()
        => IntervalWorkouts
            .Select(name => IntervalSummary(name, Array.Empty<int>()))
            .Append(IntervalSummary(IntervalWorkouts[0], SkippedIntervalRideSteps))
            .ToList();

    /// <summary>Training load, fitness and session completion over a fixed history
    /// of rides from several sources.</summary>
    private static object TrainingLoadGolden()
    {
        // A Monday, so the period's Monday is known rather than whatever today is.
        var today = new DateOnly(2026, 1, 5);
        var rides = new[]
        {
            new { id = "old",            date = today.AddDays(-121), seconds = 14400, np = 250, stored = 22,  source = "ftpbuilder" },  // longer ago than any bucket runs
            new { id = "yesterday",      date = today.AddDays(-1),   seconds = 3600,  np = 200, stored = 99,  source = "ftpbuilder" },
            new { id = "short",          date = today,               seconds = 299,   np = 900, stored = 500, source = "ftpbuilder" }, // under five minutes
            new { id = "outdoors",       date = today,               seconds = 3600,  np = 0,   stored = 12,  source = "healthconnect" },
            new { id = "strava",         date = today,               seconds = 1800,  np = 0,   stored = 60,  source = "strava" },
            new { id = "local-no-power", date = today,               seconds = 600,   np = 0,   stored = 20,  source = "ftpbuilder" }, // sample count, but no power
            new { id = "powered",        date = today,               seconds = 2700,  np = 230, stored = 17,  source = "strava" },
        };
        // Only rides without power that did not come from this app keep their stored load. Local
        // rides without power get null, so their stored value is ignored.
        var history = rides.Select(r => new Activity(
            r.date, 0, r.id, r.seconds, r.np > 0 ? r.np : null, r.source,
            null, null, r.np <= 0 && r.source != "ftpbuilder" && r.stored > 0 ? r.stored : null)).ToList();

        // Several sessions, each with the rides counted towards it.
        var sessions = new[]
        {
            ("Sweet Spot 4×12", new[] { "short", "strava", "powered" }),
            ("Sweet Spot 4×12", new[] { "outdoors", "strava" }),
            ("Sweet Spot 4×12", new[] { "short" }),
            ("Connection test (10 min)", new[] { "powered" }),
            ("Ramp Test", new[] { "outdoors" }),
        }.Select(s =>
        {
            // First throws if a session names a workout that is missing from the library, which
            // fails the check early.
            var w = WorkoutLibrary.All.First(w => w.Name == s.Item1);
            // Each listed ride ID must exist in the history, otherwise First throws.
            var done = s.Item2.Select(id => history.First(r => r.Name == id));
            return new { name = s.Item1, rides = s.Item2,
                         best = CompletionSummary(Completion.Best(w, done, 250)) };
        });

        // Each ride's load at the same FTP of 250, shown next to the normalised power it is based
        // on.
        var shared = history.Select(r => new { r.Np, tss = r.Tss(250) });
        // Three days of fitness, fatigue and form ending on the fixed Monday, so the result does
        // not depend on the current date.
        var calc = Fitness.Series(history, 250, today, 3)
            .Select(d => new { d.Date, d.Tss, d.Fitness, d.Fatigue, d.Form });
        return new { today, ftp = 250, rides, shared, calc, sessions };
    }
}

/*
 * Starts the program in one of several modes chosen from the command-line arguments. Build and
 * self-test tools write their files and exit before any data folder is opened. Test tools run
 * against the data folder, write a report to tool.txt and shut down. The other two modes are a
 * screenshot run and the normal main window. OnStartup reads --data, --screenshots and --lang
 * first, then checks the build tools, then creates a DataFolderInstance and ends at once if
 * another copy owns the folder. Only the primary copy sets up the log, the crash handlers and
 * Core, in that order, before it picks a test tool or shows the window.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

/// <summary>Program entry: command-line build tools, test runs and the normal window.</summary>
public partial class App : Application
{
    /// <summary>
    /// Stays null when a build tool or self-test exits before the folder check, which is why OnExit
    /// uses the null-conditional call.
    /// </summary>
    private DataFolderInstance? _instance;

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposed on every exit path, including a second launch that found the folder already
        // taken.
        _instance?.Dispose();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Default folder under the user's roaming application data; --data below replaces it.
        var dataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FTPBuilder");
        string? screenshots = null;
        string? lang = null;
        // The loop stops one short of the end, so each flag read here always has a value after it.
        // A flag given as the last argument is ignored. When a flag repeats, the later value wins.
        for (var i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--data") dataDir = e.Args[i + 1];
            if (e.Args[i] == "--screenshots") screenshots = e.Args[i + 1];
            // "or" combines the two patterns, so the value must be "pl" or "en"; anything else is ignored.
            if (e.Args[i] == "--lang" && e.Args[i + 1] is "pl" or "en") lang = e.Args[i + 1];
        }
        // Build tools run before anything is opened (no locks, no folder).
        for (var i = 0; i < e.Args.Length - 1; i++)
        {
            // Each build tool gets its own pass over all arguments. That makes --make-icon win
            // over --make-library, and both win over the flags in the third loop, wherever they
            // appear on the line.
            if (e.Args[i] == "--make-icon")
            {
                IconTool.Write(e.Args[i + 1]);
                Shutdown();
                return;
            }
        }
        for (var i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--make-library")
            {
                // The run library goes into the same folder as the given file. For example,
                // "shared/workouts.json" also produces "shared/run-workouts.json". If the path has
                // no directory part, the second file is written relative to the working directory.
                var path = e.Args[i + 1];
                // UTF8Encoding(false) writes no byte-order mark, so the JSON file starts directly
                // with its content.
                File.WriteAllText(path, WorkoutLibrary.ToJson(), new System.Text.UTF8Encoding(false));
                File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? "", "run-workouts.json"),
                    RunWorkoutLibrary.ToJson(), new System.Text.UTF8Encoding(false));
                Shutdown();
                return;
            }
        }
        for (var i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--make-web-texts")
            {
                File.WriteAllText(e.Args[i + 1], JsonSerializer.Serialize(L.WebTexts(),
                    new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                    new System.Text.UTF8Encoding(false));
                Shutdown();
                return;
            }
            if (e.Args[i] == "--make-test-data") { SelfTest.MakeTestData(e.Args[i + 1]); Shutdown(); return; }
            // --self-test needs two values after it, checked by i + 2. The exit code comes from
            // SelfTest.Run.
            if (e.Args[i] == "--self-test" && i + 2 < e.Args.Length) { Shutdown(SelfTest.Run(e.Args[i + 1], e.Args[i + 2])); return; }
        }

        // Everything from here on uses the data folder, so the tools above never reach this check.
        _instance = new DataFolderInstance(dataDir);
        if (!_instance.IsPrimary)
        {
            // Second launch (e.g. while training): the first one shows itself; this one simply ends.
            Shutdown();
            return;
        }
        Log.Init(dataDir); // after the instance check, so only the running copy holds the log open
        // Registered only after Log.Init, so each crash handler can write to the log.
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the app running after an error on the UI thread
            // instead of ending it.
            args.Handled = true;
            Log.Crash(args.Exception);
            // In a screenshot run, an error ends the process with exit code 1 rather than showing
            // a message box.
            if (screenshots != null) { Shutdown(1); return; } // don't pop them up over the self-test
            Core.Message(L.T("Something went wrong: {0}", args.Exception.Message));
        };
        // Exceptions off the UI thread cannot be handled here. They are only logged, with
        // terminating set to true.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception ex) Log.Crash(ex, terminating: true); };
        // SetObserved stops a failed task that nobody awaited from being raised again as an
        // unhandled error.
        TaskScheduler.UnobservedTaskException += (_, args) => { Log.Error("Unobserved task error", args.Exception); args.SetObserved(); };

        // Core must be initialised before the language is set and before any tool or window below
        // uses it.
        Core.Init(dataDir);
        if (lang != null) L.Language = lang; // explicit preference, e.g. for screenshots or tests
        // These tools return without showing a window. Each async tool ends the app with its own
        // Shutdown call once its awaits finish.
        if (e.Args.Contains("--account-signin") || e.Args.Contains("--account-token"))
        {
            RunAccountTool(e.Args, dataDir);
            return;
        }
        if (e.Args.Contains("--report-test")) { RunReportTest(dataDir); return; }
        // The message to send is the argument after --coach-test. Without one, the flag is ignored
        // and the normal window opens.
        var coachArg = Array.IndexOf(e.Args, "--coach-test");
        if (coachArg >= 0 && coachArg + 1 < e.Args.Length)
        {
            // Set before the coach test runs.
            Core.NoSync = true;
            RunCoachTest(e.Args[coachArg + 1], e.Args.Contains("--coach-apply"), dataDir);
            return;
        }
        if (e.Args.Contains("--calendar-test")) { Core.NoSync = true; RunCalendarTest(dataDir); return; }
        var window = new MainWindow();
        MainWindow = window;
        // BeginInvoke runs the restore on the application's dispatcher, where the window may be
        // touched.
        _instance.OnActivate(() => Dispatcher.BeginInvoke(() =>
        {
            // Shown but already behind other apps: Show plus the usual nudge.
            if (!window.IsLoaded) return;
            if (window.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(window);
            window.Show();
            // If Activate fails, briefly toggling Topmost lifts the window above the others
            // without leaving it pinned on top.
            if (!window.Activate() && !window.Topmost) { window.Topmost = true; window.Topmost = false; }
        }));
        window.Show();
        // A screenshot run skips the sensor reconnect, the interval start, the power-curve update
        // and the report offer below.
        if (screenshots != null) { RunScreenshots(window, screenshots); return; }
        Core.Ble.ReconnectSaved(); // at start: sensor connects automatically
        Core.Intervals.Start();
        Core.PowerCurve.Update();
        // The returned task is discarded so startup does not wait for the report offer.
        if (!AccountClient.CleanupPending) _ = Log.OfferPendingReports(window); // not right after the cleanup restart
    }

    /// <summary>
    /// Reports the link returned by the account and the raw reply fetched from it. The catch means
    /// tool.txt is written and the app shuts down even when a step fails.
    /// </summary>
    private async void RunCalendarTest(string dataDir)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            // A missing url string becomes "", and the following GetAsync then fails into the
            // catch.
            var url = (await Core.Account.CalendarLinkAsync(false)).GetProperty("url").GetString() ?? "";
            report.AppendLine("url: " + url);
            using var http = new System.Net.Http.HttpClient();
            using var response = await http.GetAsync(url);
            report.AppendLine($"status: {(int)response.StatusCode}, type: {response.Content.Headers.ContentType}");
            report.Append(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex) { report.AppendLine("failed: " + ex.Message); }
        File.WriteAllText(System.IO.Path.Combine(dataDir, "tool.txt"), report.ToString());
        Shutdown();
    }

    /// <summary>Sends a chat message and reports the reply and any proposal.</summary>
    private async void RunCoachTest(string text, bool apply, string dataDir)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            // The context is serialized only to report its length in characters.
            var ctx = System.Text.Json.JsonSerializer.Serialize(Coach.Context());
            report.AppendLine($"signed in: {Core.Account.IsSignedIn}, context: {ctx.Length} chars");
            var started = DateTime.UtcNow;
            await Coach.SendAsync(text);
            report.AppendLine($"seconds: {(DateTime.UtcNow - started).TotalSeconds:0.0}, streamed pieces: {Coach.Pieces}, left: {Coach.Left}, error: {Coach.Error ?? "none"}");
            var answer = Coach.Messages.LastOrDefault();
            // The reply is printed only when the last message is the assistant's. If sending
            // failed and the user's message is last, only the timing line and error appear.
            if (answer is { Role: "assistant" })
            {
                report.AppendLine("reply:").AppendLine(answer.Text);
                if (answer.Proposal is { } p)
                {
                    report.AppendLine($"proposal: {p.Kind} \"{p.Title}\", can apply: {Coach.CanApply(p)}");
                    foreach (var line in Coach.Describe(p)) report.AppendLine("  - " + line);
                    // The proposal is applied only when --coach-apply was given; otherwise it is
                    // just described.
                    if (apply) report.AppendLine("apply: " + Coach.Apply(answer));
                }
            }
        }
        catch (Exception ex) { report.AppendLine("failed: " + ex.Message); }
        File.WriteAllText(System.IO.Path.Combine(dataDir, "tool.txt"), report.ToString());
        Shutdown();
    }

    /// <summary>Simulates a crash, sends the pending reports and then a log report.</summary>
    private async void RunReportTest(string dataDir)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            // Throwing and catching gives Log.Crash a real exception with a stack trace to record
            // as a pending report.
            try { throw new InvalidOperationException("selftest crash"); }
            catch (Exception ex) { Log.Crash(ex); }
            // Turned on before the offer below, which gets no window to show anything in.
            Core.Settings.AutoSendReports = true;
            await Log.OfferPendingReports();
            // Counts the files still left in the crash folder, or 0 when the folder does not
            // exist.
            report.AppendLine("pending after sending: " + (Directory.Exists(System.IO.Path.Combine(Log.Folder, "crash")) ? Directory.GetFiles(System.IO.Path.Combine(Log.Folder, "crash")).Length : 0));
            report.AppendLine("log report: " + await Log.SendLogAsync("selftest log"));
        }
        catch (Exception ex) { report.AppendLine("failed: " + ex.Message); }
        File.WriteAllText(System.IO.Path.Combine(dataDir, "tool.txt"), report.ToString());
        Shutdown();
    }

    /// <summary>Sign-in, token import, and the checks against the account server.</summary>
    private async void RunAccountTool(string[] args, string dataDir)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            // --account-token takes two values after the flag. Without that flag, an interactive
            // sign-in runs only if no account is signed in yet.
            var tokenAt = Array.IndexOf(args, "--account-token");
            if (tokenAt >= 0) Core.Account.UseToken(args[tokenAt + 1], args[tokenAt + 2]);
            else if (!Core.Account.IsSignedIn) await Core.Account.SignInAsync(null);
            if (args.Contains("--add-plan"))
            {
                // With --add-plan, a copy of the third plan template and an FTP of 263 are set
                // before the sync below.
                Core.Plans.Add(PlanLibrary.All[2].Plan.Copy(), null, "ride", null);
                Core.Settings.Profile.Ftp = 263;
                Core.ProfileChanged();
            }
            await Core.Account.SyncAsync();
            report.AppendLine($"signed in: {Core.Account.IsSignedIn}, error: {Core.Account.Error ?? "none"}");
            report.AppendLine($"ftp: {Core.Settings.Profile.Ftp}");
            report.AppendLine($"rides: {Core.History.Rides.Count}, from other devices: {Core.History.Rides.Count(r => r.Remote)}");
            // Only the first three rides are listed. The counts above cover all of them.
            foreach (var r in Core.History.Rides.Take(3))
                report.AppendLine($"ride: {r.Id} {r.Title} {r.Summary.Seconds}s NP {r.Summary.NormalizedPower} zones {(r.Summary.PowerZones is null ? "-" : string.Join('/', r.Summary.PowerZones))} remote {r.Remote}");
            report.AppendLine($"own workouts: {Core.Workouts.ImportedFiles().Count()}");
            foreach (var p in Core.Plans.Plans)
                report.AppendLine($"plan: {p.Name}, {p.Weeks.Count} weeks, first week: {string.Join(" | ", p.Weeks[0].Days.Select(d => d ?? "-"))}");
        }
        catch (Exception ex) { report.AppendLine("failed: " + ex.Message); }
        File.WriteAllText(System.IO.Path.Combine(dataDir, "tool.txt"), report.ToString());
        Shutdown();
    }

    /// <summary>Renders demo screens to PNG files and writes a check of the built-in workouts, plans and exports.</summary>
    private async void RunScreenshots(MainWindow window, string folder)
    {
        // Every PNG, the exports and plans.txt go into this folder. The exit code tells whether
        // the export check found problems.
        Directory.CreateDirectory(folder);
        var count = 0;
        // ++count runs before formatting, so files are numbered 01, 02, and so on in the order
        // taken, for example "01-welcome.png".
        async Task Save(string name)
        {
            await Task.Delay(450); // let layouts and the chart render
            window.SaveScreenshot(System.IO.Path.Combine(folder, $"{++count:00}-{name}.png"));
        }
        await Save("welcome");
        // Set after the first screenshot, so only that one shows the welcome state.
        Core.Settings.SkipSignIn = true;
        // Navigate takes the page's index in PageNames, and the lower-cased page name labels the
        // file.
        for (var i = 0; i < FtpBuilder.MainWindow.PageNames.Length; i++)
        {
            window.Navigate(i);
            await Save(FtpBuilder.MainWindow.PageNames[i].ToLowerInvariant());
        }
        window.ScrollToEnd(); // the FTP progress bar sits at the bottom of the profile page
        await Save("profile-lower");
        var engine = Core.Engine;
        // First throws if the named workout is not in the list, which ends the run through the
        // crash handler with code 1.
        var workout = Core.Workouts.All.First(w => w.Name == "Sweet Spot 3×10");
        engine.Selected = workout;
        window.Navigate(1);
        await Save("ride-selected");
        // The order matters: Start, a simulated stretch, Finish for the summary, then Reset before
        // the next ride.
        engine.Start(workout);
        engine.SimulateForScreenshot(1500);
        await Save("riding"); // mid-session: target line, capped bar, ERG button
        engine.Finish();
        await Save("summary");
        engine.Reset();

        // A ramp test: the ramp chart, and the summary with the FTP percentage it produced.
        engine.Start(Core.Workouts.All.First(w => w.RampTest));
        engine.SimulateForScreenshot(900);
        engine.Finish();
        await Save("ramp-summary");
        engine.Reset();
        window.Navigate(5);
        await Save("history");

        // The plan wizard one step at a time: a ride plan, then a plan for both sports.
        var planPage = window.Plan;
        // Each step index goes to DemoWizard, and the name only labels the file. The plan for both
        // sports has no "event" step because it is not an event plan.
        var rideSteps = new[] { "sport", "goal", "event", "races", "experience", "week", "time", "length", "review" };
        for (var i = 0; i < rideSteps.Length; i++)
        {
            planPage.DemoWizard(i, "ride", eventPlan: true);
            await Save("plan-wizard-" + rideSteps[i]);
        }
        planPage.DemoHome();
        var bothSteps = new[] { "sport", "goal", "races", "experience", "week", "time", "length", "review" };
        for (var i = 0; i < bothSteps.Length; i++)
        {
            planPage.DemoWizard(i, "both", eventPlan: false);
            await Save("plan-wizard-both-" + bothSteps[i]);
        }
        planPage.DemoCreate();
        await Save("plan-calendar");
        planPage.DemoHome();
        await Save("plan-home");

        // A training plan in action: progress on the dashboard, marked days, the plan-aware ride list.
        var active = Core.Plans.Active!;
        var monday = PlanRepo.MondayOf(PlanRepo.Today);
        // The plan starts on last week's Monday, so today falls in week index 1, the week edited
        // two lines below.
        Core.Plans.Activate(active, monday.AddDays(-7));
        // Turns DayOfWeek, where Sunday is 0, into a Monday-first index. Sunday gives (0 + 6) % 7
        // = 6 and Monday gives (1 + 6) % 7 = 0.
        var today = ((int)PlanRepo.Today.DayOfWeek + 6) % 7;
        active.Weeks[1].Days[today] = "Sweet Spot 3×10";
        Core.Plans.Save();
        // DemoActivity reads this field, so it must be set before the activity list is built.
        demoFtp = Core.Settings.Profile.Ftp;
        var typical = new List<Activity>
        {
            DemoActivity(monday.AddDays(-6), "Evening ride", 26, 0.80),
            DemoActivity(monday.AddDays(-4), "Tempo on the trainer", 31, 0.78),
            DemoActivity(monday.AddDays(-2), "Saturday loop", 62, 0.62),
            DemoActivity(monday.AddDays(-10), "Easy spin", 45, 0.55),
        };
        // Adds 30 older rides, one every second day from 12 to 70 days back. For d = 12: 40 + 5 ×
        // 12 = 100 minutes at 0.62 + 2 × 0.05 = 0.72 of FTP.
        for (var d = 12; d <= 70; d += 2) typical.Add(DemoActivity(monday.AddDays(-d), "Ride", 40 + d % 7 * 12, 0.62 + d % 5 * 0.05));
        Core.Activities.Demo(typical);
        // Three entries, 22 and 9 watts below the current FTP and then at it, so the progress chart has a
        // trend to draw.
        Core.Settings.FtpHistory = [new FtpEntry { Date = monday.AddDays(-80).ToString("yyyy-MM-dd"), Ftp = demoFtp - 22 },
            new FtpEntry { Date = monday.AddDays(-38).ToString("yyyy-MM-dd"), Ftp = demoFtp - 9 },
            new FtpEntry { Date = monday.AddDays(-6).ToString("yyyy-MM-dd"), Ftp = demoFtp }];
        window.Navigate(0);
        // The tall window fits the whole dashboard into one screenshot; the height goes back to
        // 820 afterwards.
        window.Height = 1750;
        await Save("dashboard");
        window.ScrollToEnd(); // the plan progress bar sits at the bottom now
        await Save("dashboard-lower");
        window.Height = 820;
        window.Navigate(3);
        planPage.DemoOpenActive();
        await Save("plan-calendar-scored"); // done days ticked, FTP number on the test, normalized power on rides
        window.Navigate(1);
        await Save("ride-with-plan");
        // Takes the first two days in the next 13 that have a planned session, then appends 1 and
        // 2. This makes sure run[0] and run[1] exist even when fewer such days are found.
        var run = Enumerable.Range(1, 13).Where(d => active.Locate(PlanRepo.Today.AddDays(d)) is { } spotFor && active.Weeks[spotFor.Week].Days[spotFor.Day] is not null).Take(2)
            .Concat([1, 2]).ToList();
        var messages = new List<CoachMessage> { new CoachMessage { Role = "user", Text = L.T("I'm tired this week – what should I change?") },
            new CoachMessage { Role = "assistant", Text = L.Polish
                ? "Twoja forma (TSB) to -18, a w zeszłym tygodniu pominąłeś jeden kluczowy trening. Proponuję lżejsze dwa najbliższe dni, a mocniejszą sesję przenieść na weekend, kiedy odpoczniesz."
                : "Your form (TSB) is -18 and you missed one key session last week. I suggest two lighter days now and moving the harder session to the weekend, when you are rested.",
                Proposal = new CoachProposal { Kind = "changes", Title = L.Polish ? "Lżejszy początek tygodnia" : "A lighter start to the week",
                    Changes = [new CoachChange { Date = DateAhead(run[0]), Action = "rest" }, new CoachChange { Date = DateAhead(run[1]), Action = "replace", Category = "Endurance", Minutes = 45 }] } } };
        Coach.Demo(messages, 27);
        window.Navigate(4);
        await Save("coach");
        // Applies the assistant message, the one with the proposal, so the next screenshot shows
        // the changed plan.
        Coach.Apply(messages[1]);
        await Save("coach-applied");
        Coach.Demo([], 30); // empty, with the starting examples
        await Save("coach-empty");
        // Fourteen days ending today (i = 13). Today stands apart from the steady days before it:
        // HRV 49 against 62–66, and readiness 41 against 70–75.
        var days = Enumerable.Range(0, 14).Select(i => new WellnessDay { Id = PlanRepo.Today.AddDays(i - 13).ToString("yyyy-MM-dd"), Hrv = i == 13 ? 49 : 62 + i * 7 % 5,
            RestingHr = i == 13 ? 54 : 48 + i % 3, SleepSecs = i == 13 ? 20400 : 25200 + i * 13 % 50 * 60, Readiness = i == 13 ? 41 : 70 + i % 6 }).ToList();
        Core.Intervals.Demo(days, "Demo Rider");
        Core.PowerCurve.Update();
        // Waits so power readings reach the curve before the dashboard screenshots.
        await Task.Delay(1500); // power readings into the curve
        window.Navigate(0);
        await Save("dashboard-recovery");
        window.ScrollToEnd(); // recovery and power-curve charts
        await Save("dashboard-power");
        window.Navigate(7); // profile page, which shows FTP and the interval sync
        window.ScrollToEnd(); // CTL load and intervals sections
        await Save("profile-intervals");
        // An eight-week plan for both sports: an FTP goal on the bike and a 10 km goal for running.
        var longPlan = PlanGenerator.Generate(new PlanRequest
        {
            Sport = "both", MainSport = "ride", Goal = Goal.Ftp, Level = Level.Intermediate, Weeks = 8,
            Days = [false, true, false, true, false, true, false], LongDay = 5, WeekdayMinutes = 60, LongMinutes = 120,
            RunGoal = RunGoal.K10, RunLevel = Level.Intermediate,
            RunDays = [true, false, true, false, false, true, true], RunLongDay = 6, RunWeekdayMinutes = 40, RunLongMinutes = 75,
            TwoSessionDays = true,
        });
        // Added and activated from last week's Monday, like the plan before, so it becomes the
        // plan shown.
        Core.Plans.Add(longPlan, Goal.Ftp, "both", RunGoal.K10);
        Core.Plans.Activate(longPlan, monday.AddDays(-7));
        // Morning runs beside the rides.
        var mixed = new List<Activity>(typical);
        // Seven runs, on days 1, 4, 7, … 19 back, each at 07:00 with 1800 + d × 60 seconds. For d
        // = 1 that is 1860.
        for (var d = 1; d <= 20; d += 3)
            mixed.Add(new Activity(monday.AddDays(-d), new DateTimeOffset((monday.AddDays(-d)).ToDateTime(new TimeOnly(7, 0))).ToUnixTimeSeconds(), "Morning run", 1800 + d * 60, null, "Strava", null, null, null, "run", 330, 35 + d, null, null));
        // The demo list is replaced, with the earlier rides kept and the runs added.
        Core.Activities.Demo(mixed);
        window.Navigate(3);
        planPage.DemoOpen(longPlan);
        await Save("plan-calendar-mixed");
        window.Navigate(0);
        window.Height = 1750;
        await Save("dashboard-mixed");
        window.Height = 820;
        // A run-only plan.
        var runPlan = PlanGenerator.Generate(new PlanRequest
        {
            Sport = "run", RunGoal = RunGoal.Half, RunLevel = Level.Beginner, Weeks = 10,
            RunDays = [false, true, false, true, false, true, false], RunLongDay = 5, RunWeekdayMinutes = 30, RunLongMinutes = 50, RampTest = false,
        });
        // Becomes the active plan for the run-only calendar and dashboard screenshots.
        Core.Plans.Add(runPlan, null, "run", RunGoal.Half);
        Core.Plans.Activate(runPlan, monday.AddDays(-7));
        window.Navigate(3);
        planPage.DemoOpen(runPlan);
        await Save("plan-calendar-run");
        window.Navigate(0);
        await Save("dashboard-run");

        // Verify all library workouts and plan templates can be generated.
        var log = new System.Text.StringBuilder();
        // Minutes come from Total / 60 with integer division, so a partial minute is dropped.
        log.AppendLine($"{WorkoutLibrary.All.Count} built-in workouts");
        foreach (var g in WorkoutLibrary.All.GroupBy(w => w.Category))
            log.AppendLine($"  {g.Key}: {g.Count()}  ({g.Min(w => w.Total) / 60}–{g.Max(w => w.Total) / 60} min)");
        foreach (var template in PlanLibrary.All)
        {
            log.AppendLine().AppendLine(template.Name);
            for (var w = 0; w < template.Plan.Weeks.Count; w++)
            {
                var week = template.Plan.Weeks[w];
                // WeekLoad gives each week's minutes and TSS. The fixed widths in the next line
                // keep the columns aligned across templates.
                var (minutes, tss) = PlanGenerator.WeekLoad(week);
                log.AppendLine($"  {w + 1,2} {week.Label,-13} {PlanGenerator.Hours(minutes),7} TSS {tss,4} | " + string.Join(" | ", week.Days.Select(d => d ?? "-")));
            }
        }
        // Event plans at a few lengths, event days and levels.
        foreach (var (weeks, day, level, current) in (ReadOnlySpan<(int, int, Level, double?)>)[(12, 5, Level.Intermediate, 3d), (4, 6, Level.Beginner, null), (2, 2, Level.Advanced, 10d)])
        {
            // Each tuple gives weeks, event day, level and current hours. The null case checks
            // generation without a current training volume, which prints as "-".
            var plan = PlanGenerator.Generate(new PlanRequest
            {
                Goal = Goal.GranFondo, Level = level, Days = [false, true, false, true, false, true, true],
                LongDay = 5, WeekdayMinutes = 60, LongMinutes = 240,
                Weeks = weeks, EventDay = day, EventLabel = "test", CurrentHours = current,
            });
            log.AppendLine().AppendLine($"=== EVENT {weeks} weeks, event day {day}, {level}, {current?.ToString() ?? "-"} h now");
            for (var i = 0; i < plan.Weeks.Count; i++)
            {
                var week = plan.Weeks[i];
                log.AppendLine($"  {i + 1,2} {week.Label,-12} {PlanGenerator.Hours(PlanGenerator.WeekLoad(week).TimeMin),7}  " + string.Join(" | ", week.Days.Select(d => d ?? "-")));
            }
        }
        // Library descriptions that are still in English in a Polish window.
        if (L.Polish)
        {
            // A description counts as untranslated when the localized text is identical to the
            // English one.
            var untranslated = WorkoutLibrary.All.Where(w => L.Description(w) == w.Description).ToList();
            log.AppendLine().AppendLine($"=== {untranslated.Count} descriptions not translated");
            foreach (var w in untranslated) log.AppendLine($"  {w.Name}: {w.Description}");
        }

        // A shared library copy that has fallen behind the one built into this program.
        var problems = ExportCheck.Run();
        var copy = WorkoutLibrary.Embedded();
        if (copy is null) problems.Add("shared/workouts.json is missing from the build");
        else if (copy.Replace("\r\n", "\n") != WorkoutLibrary.ToJson()) problems.Add("shared/workouts.json is out of date: run FTPBuilder.exe --make-library shared/workouts.json");
        log.AppendLine().AppendLine($"=== {problems.Count} export problems");
        // Only the first 40 problems are listed, but the header and the exit code use the full
        // count.
        foreach (var problem in problems.Take(40)) log.AppendLine("  " + problem);

        // Exports of a few workouts and the active plan, for checking against real devices.
        foreach (var name in new[] { "Sweet Spot 4×12", "Ramp Test", "VO2max 30/30 + Endurance 2:00" })
        {
            // A name that is not found is skipped instead of failing the run.
            if (Core.Workouts.Find(name) is not { } picked) continue;
            File.WriteAllText(System.IO.Path.Combine(folder, Export.FileName(name, ".zwo")), Export.Zwo(picked));
            File.WriteAllBytes(System.IO.Path.Combine(folder, Export.FileName(name, ".fit")), Export.Fit(picked, DateTimeOffset.UtcNow));
        }
        if (Core.Plans.Active is { } activePlan)
            File.WriteAllText(System.IO.Path.Combine(folder, "plan.ics"), Export.Ics(activePlan, Core.Workouts.Find, DateTimeOffset.UtcNow, PlanGenerator.RunInfo));
        File.WriteAllText(System.IO.Path.Combine(folder, "plans.txt"), log.ToString());
        // Any export problem makes the screenshot run end with exit code 1.
        Shutdown(problems.Count == 0 ? 0 : 1);
    }

    /// <summary>Today plus <paramref name="ahead"/> days, as yyyy-MM-dd.</summary>
    internal static string DateAhead(int ahead) => PlanRepo.Today.AddDays(ahead).ToString("yyyy-MM-dd");

    /// <summary>A demo ride for the activity list.</summary>
    private Activity DemoActivity(DateOnly date, string name, int minutes, double intensity)
        => new(date, new DateTimeOffset(date.ToDateTime(new TimeOnly(18, 0))).ToUnixTimeSeconds(), name, minutes * 60,
            (int)(demoFtp * intensity), "Strava", null, null, null, "ride", null, null, null, null);

    /// <summary>
    /// Watts for DemoActivity. It is 0 until RunScreenshots sets it from the profile FTP, so demo
    /// rides made before that would show 0 power.
    /// </summary>
    private int demoFtp;
}

/*
 * Builds the dashboard start page as a single column of cards, each built by its own method from
 * the shared Core state and the profile in settings. Build calls these card builders in a fixed
 * order. The cards tied to a plan are left out when there is no active plan, recovery appears only
 * when Core.Intervals reports recovery data, and the power curve card disappears when it returns
 * null. Plan positions are handled as a week index and a day index from 0 to 6, as Locate gives
 * them, or as one day number, week * 7 + day. Signature joins every value the cards read into one
 * string, so that a change to any of them changes the string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FtpBuilder;

/// <summary>
/// The start page: suggestions, today's session, the week, the last 7 days, fitness, FTP history, recent
/// activities and plan progress, then recovery and the power curve when there is data.
/// </summary>
public sealed class DashboardPage : AppPage
{
    /// <summary>
    /// Each store adds its Version counter, and the profile adds the fields shown on the page. FTP
    /// history adds only its count, and dismissed advice adds only its last entry. The engine state
    /// is included as well, so starting or ending a ride also changes the string.
    /// </summary>
    protected override string Signature()
    {
        var p = Core.Settings.Profile;
        return $"{Core.Plans.Version}|{Core.History.Version}|{Core.Activities.Version}|{Core.Workouts.Version}|{Core.Intervals.Version}|{Core.PowerCurve.Version}|{PlanRepo.Today}|{p.Ftp}|{p.WeightKg}|{p.Name}|{Core.Settings.RunProfileUpdated}|{Core.Settings.FtpHistory.Count}|{Core.Settings.DismissedAdvice.LastOrDefault()}|{Core.Engine.State}";
    }

    /// <summary>
    /// Cards are added top to bottom with a spacing of 16. Advice cards come first, one for each
    /// item PlanAdvisor returns for the active plan, today and the current FTP.
    /// </summary>
    protected override UIElement Build()
    {
        var today = PlanRepo.Today;
        var profile = Core.Settings.Profile;
        var ftp = profile.Ftp;
        var plan = Core.Plans.Active;
        // The title greets the rider by name only when the profile name is non-empty; an empty
        // name gives the plain dashboard title.
        var page = Ui.Col(16, Ui.Title(profile.Name.Length > 0 ? L.T("Hello, {0}", profile.Name) : L.T("Dashboard")));
        if (plan != null)
            foreach (var advice in PlanAdvisor.For(plan, today, ftp)) Ui.Add(page, Suggestion(advice), 16);
        Ui.Add(page, Today(plan, today, ftp), 16);
        if (plan != null) Ui.Add(page, ThisWeek(plan, today, ftp), 16);
        Ui.Add(page, LastDays(today, ftp, profile), 16);
        Ui.Add(page, FitnessCard(today, ftp), 16);
        Ui.Add(page, FtpCard(today, profile), 16);
        Ui.Add(page, Recent(ftp), 16);
        if (plan != null) Ui.Add(page, Progress(plan, today), 16);
        if (Core.Intervals.HasRecovery) Ui.Add(page, RecoveryCard(), 16);
        Ui.Add(page, PowerCurveCard(today, ftp), 16);
        // The column is capped at 820 wide and kept to the left instead of stretching across a
        // wide window.
        page.MaxWidth = 820;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        return page;
    }

    /// <summary>A card under a small capital heading.</summary>
    private static Border Section(string heading, params UIElement?[] items)
    {
        // The heading is drawn small (size 12), and each item follows it with a spacing of 8.
        // Callers pass null for the lines they leave out, which params UIElement?[] allows.
        var box = Ui.Col(8, Ui.Muted(heading, 12));
        foreach (var item in items) Ui.Add(box, item, 8);
        return Ui.Card(box, 18);
    }

    /// <summary>
    /// The default format gives a short weekday, the day and a short month name, such as "Mon 3
    /// Mar". Callers pass longer patterns for headings.
    /// </summary>
    private static string Date(DateOnly date, string format = "ddd d MMM") => date.ToString(format, L.Culture);

    /// <summary>
    /// The click handler navigates to the given page number. Some callers pass a Tab constant and
    /// others a plain number.
    /// </summary>
    private static Button Go(string text, int page, bool primary = false) => Ui.Btn(text, () => Core.Navigate(page), primary);

    /// <summary>Select a workout and go to the Ride page, as PlanPage does; a ride under way keeps its workout.</summary>
    private static void Ride(Workout workout)
    {
        // A ride that is not Idle keeps its selected workout: the user gets a message, and neither
        // the selection nor the page changes.
        if (Core.Engine.State != RideState.Idle) { Core.Message(L.T("Finish the current ride first")); return; }
        Core.Engine.Selected = workout;
        Core.Navigate(Tab.Trainer);
    }

    /// <summary>
    /// First throws when the workout library holds no workout with RampTest set.
    /// </summary>
    private static void TestFtp() => Ride(Core.Workouts.All.First(w => w.RampTest));

    /// <summary>
    /// The primary button applies the advice and then shows a confirmation message. "Not now" hands
    /// the advice to PlanAdvisor.Dismiss and does nothing else here.
    /// </summary>
    private static UIElement Suggestion(Advice advice) => Ui.Card(Ui.Col(6,
        Ui.Text(L.T("SUGGESTION"), 12, true, Theme.Accent),
        Ui.Text(advice.Title, 17, true),
        Ui.Text(advice.Text, 14),
        Ui.Row(10,
            Ui.Btn(advice.Button, () => { advice.Apply(); Core.Message(L.T("Plan updated")); }, true),
            Ui.Btn(L.T("Not now"), () => PlanAdvisor.Dismiss(advice)))), 18);

    // --- Today ---------------------------------------------------

    private UIElement Today(TrainingPlan? plan, DateOnly today, int ftp)
    {
        // With no plan, the card offers to build a plan or pick a workout in place of today's
        // session.
        if (plan is null)
            return Section(L.T("TODAY"), Ui.Heading(L.T("No training plan yet")),
                Ui.Muted(L.T("Answer a few questions and FTPBuilder builds a plan around your goal and your week."), 13),
                Ui.Row(10, Go(L.T("Build a plan for me"), Tab.Plan, true), Go(L.T("Pick a single workout"), 2)));
        // Locate gives no position when today falls outside the plan. The card then reads "starts
        // on" only when a start date exists and lies after today. A missing start date, or one
        // already past, is shown as a finished plan.
        if (plan.Locate(today) is not (int w, int d))
            return plan.StartDate() is { } start && today < start
                ? Section(L.T("TODAY"), Ui.Heading(L.T("Your plan starts on {0}", Date(start, "dddd, d MMMM"))), Go(L.T("Open the plan"), Tab.Plan))
                : Section(L.T("TODAY"), Ui.Heading(L.T("Your plan is finished")), Go(L.T("Build the next plan"), Tab.Plan, true));

        // The week index w and the day index d come from Locate. A day without sessions is shown
        // as a rest day, with the next planned session when one exists.
        var week = plan.Weeks[w];
        var sessions = week.SessionsOf(d).ToList();
        if (sessions.Count == 0)
            return Section(L.T("TODAY  •  REST DAY"), Ui.Heading(L.T("Rest day")),
                Ui.Muted(L.T("No session planned. Recovery is when the training turns into fitness."), 13),
                Next(plan, w * 7 + d) is { } next ? Ui.Muted(L.T("Next: {0}  –  {1}", Date(next.Date, "dddd"), next.Session), 13) : null,
                Go(L.T("Open the plan"), Tab.Plan));

        // The header turns the zero-based week index into "week w + 1 of the number of weeks".
        var box = Ui.Col(8, Ui.Muted(L.T("TODAY  •  WEEK {0} OF {1}", w + 1, plan.Weeks.Count), 12));
        // Ridden is fetched once and passed to IsDone for each of the day's sessions.
        var ridden = PlanRepo.Ridden();
        foreach (var session in sessions)
        {
            // A session with Second set is the day's second session, so it gets an "Also today"
            // label above it.
            if (session.Second) Ui.Add(box, Ui.Muted(L.T("Also today"), 12), 14);
            var done = PlanRepo.IsDone(plan, w, d, ridden, session.Second);
            // Run sessions are looked up in RunWorkoutLibrary and use the threshold pace from the
            // run profile. They get no chart and no completion check; only PlanRepo's done flag
            // decides the status line.
            if (session.Sport == "run")
            {
                var threshold = Core.Settings.Profile.RunProfile.ThresholdPace;
                // A name not found in the library is shown with an error line by Missing, and the
                // loop moves on to the next session.
                if (RunWorkoutLibrary.Find(session.Name) is not { } run) { Missing(box, PlanText.Labelled(session)); continue; }
                Ui.Add(box, Ui.Text(PlanText.RunIcon + " " + run.DisplayName, 20, true), 4);
                Ui.Add(box, Ui.Muted(RunWorkoutBrowser.Facts(run, threshold)), 2);
                Ui.Add(box, done ? Ui.Text(L.T("Done ✓"), 15, true, Theme.Good) : Ui.Muted(L.T("Your run is counted when it arrives from Strava or Health Connect.")), 6);
                // The run browser is given the window that holds this page, which is why Today is
                // the only card builder that is an instance method.
                Ui.Add(box, Ui.Btn(L.T("Open workout"), () => RunWorkoutBrowser.Show(run, threshold, Window.GetWindow(this))), 8);
                continue;
            }
            // Ride sessions are looked up by name in Core.Workouts, and the facts are computed
            // against the current FTP.
            if (Core.Workouts.Find(session.Name) is not { } workout) { Missing(box, PlanText.Labelled(session)); continue; }
            Ui.Add(box, Ui.Text(PlanText.RideIcon + " " + workout.Name, 20, true), 4);
            Ui.Add(box, Ui.Muted(WorkoutBrowser.Facts(workout, ftp)), 2);
            Ui.Add(box, new WorkoutChart { Workout = workout, Height = 90 }, 8);
            // When a matching ride exists, its colour follows its result: Done gives green, 50% or
            // more gives Warn, and less gives Off. For example, 72% not done shows Warn and 40%
            // shows Off. Without a matching ride, a session marked done still gets a "Marked as
            // done" line.
            if (Core.Activities.Completion(plan, w, d, ftp, session.Second) is { } result)
            {
                Ui.Add(box, Ui.Text(L.T("Ridden today: {0}", $"{result.Ride.Name}, {result.Percent}%"), 14, true,
                    result.Done ? Theme.Good : result.Percent >= 50 ? Theme.Warn : Theme.Off), 6);
                Ui.Add(box, IntervalsLine(workout, result.Ride, ftp), 6);
            }
            else if (done) Ui.Add(box, Ui.Text(L.T("Marked as done"), 14, true, Theme.Good), 6);
            // The button is primary only while the session is not done, and its text changes to
            // "Ride it again" once it is.
            Ui.Add(box, Ui.Btn(done ? L.T("Ride it again") : L.T("Ride now"), () => Ride(workout), !done), 10);
        }
        // A single "Open the plan" button follows all of the day's sessions.
        Ui.Add(box, Go(L.T("Open the plan"), Tab.Plan), 14);
        return Ui.Card(box, 18);
    }

    /// <summary>
    /// Used for a session whose workout name is found in neither library. The label from
    /// PlanText.Labelled is shown in place of a workout name.
    /// </summary>
    private static void Missing(StackPanel box, string name)
    {
        Ui.Add(box, Ui.Text(name, 20, true), 4);
        Ui.Add(box, Ui.Text(L.T("This workout is not in the library on this computer."), 14, false, Theme.Error), 4);
    }

    /// <summary>The first dated session after the given day (week * 7 + day).</summary>
    private static (DateOnly Date, string Session)? Next(TrainingPlan plan, int after)
    {
        // The scan walks day numbers from after + 1 to the last day of the plan, with i / 7 as the
        // week and i % 7 as the day. For example, after = 10 in a two-week plan checks 11, 12 and
        // 13. Cast makes an empty day give null, and a day whose DateOf is null is skipped. The
        // result is null when nothing is left.
        for (var i = after + 1; i < plan.Weeks.Count * 7; i++)
            if (plan.Weeks[i / 7].SessionsOf(i % 7).Cast<PlanSession?>().FirstOrDefault() is { } session && plan.DateOf(i / 7, i % 7) is { } date)
                return (date, PlanText.Labelled(session));
        return null;
    }

    /// <summary>How the highest intervals of a ride went against what the workout asked for.</summary>
    public static UIElement? IntervalsLine(Workout planned, Activity ride, int ftp)
    {
        // Without an interval report, the method shows a loading note while Strava power data is
        // being read, and otherwise returns null, so the caller adds nothing.
        if (Core.Activities.Intervals(planned, ride, ftp) is not { } report)
            return Core.Activities.PowerLoading(ride) ? Ui.Muted(L.T("Reading the power data of this ride from Strava…"), 12.5) : null;
        // Each bar's height is 36 * clamp(percent, 10, 120) / 120. So 100% gives 30, 150% is
        // capped at the full 36, and 5% still shows a stub of 3. A bar is green when the interval
        // was hit.
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = 36 };
        foreach (var interval in report.Intervals)
            bars.Children.Add(new Border
            {
                Width = 14, Height = 36 * Math.Clamp(interval.Percent, 10, 120) / 120.0, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 3, 0), CornerRadius = new CornerRadius(2), Background = interval.Hit ? Theme.Good : Theme.Off,
                ToolTip = L.T("Interval {0}: {1}, target {2} W, ridden {3} W", interval.Number, Ui.Time(interval.Seconds), interval.TargetWatts, interval.ActualWatts),
            });
        // The summary is green only when every interval was hit and Warn otherwise. The note
        // quotes the target of the first interval.
        return Ui.Col(4,
            Ui.Text(L.T("Intervals on target: {0} of {1}", report.Hits, report.Intervals.Count), 13.5, true, report.Hits == report.Intervals.Count ? Theme.Good : Theme.Warn),
            bars,
            Ui.Muted(L.T("Average power of each interval against its target ({0} W for the first). On target from 93%.", report.Intervals[0].TargetWatts), 12));
    }

    // --- This week ----------------------------------------------

    private static UIElement ThisWeek(TrainingPlan plan, DateOnly today, int ftp)
    {
        // Build calls this card for any active plan, so a plan that has not started yet or has
        // already finished gets a one-line note here.
        if (plan.Locate(today) is not (int w, _))
            return Section(L.T("THIS WEEK"), Ui.Muted(L.T("The plan is not running this week."), 13));
        var week = plan.Weeks[w];
        var ridden = PlanRepo.Ridden();
        var days = new UniformGrid { Rows = 1, Columns = 7 };
        for (var d = 0; d < 7; d++)
        {
            // DateOf is taken as non-null for every day of a week that Locate found.
            var date = plan.DateOf(w, d)!.Value;
            // Activities that have a duration on this date are used only on days without sessions,
            // to tell an extra ride from rest.
            var activities = Core.Activities.On(date).Where(a => a.HasDuration).ToList();
            var sessions = week.SessionsOf(d).ToList();
            var cell = Ui.Col(2, Ui.Text(L.Day(d), 12.5, true));
            foreach (var session in sessions)
            {
                var done = PlanRepo.IsDone(plan, w, d, ridden, session.Second);
                // A ride session is tagged as a test when its workout is a ramp test or sits in
                // the Tests category.
                var test = session.Sport == "ride" && Core.Workouts.Find(session.Name) is { } found && (found.RampTest || found.Category == WorkoutLibrary.Tests);
                Ui.Add(cell, Ui.Text(PlanText.Labelled(session), 12), 2);
                // The status follows a fixed order: done, then missed for past dates, then the
                // test tag. A session today or later that is not done and not a test gets no
                // status line.
                Ui.Add(cell, done ? Ui.Text(L.T("done ✓"), 12, true, Theme.Good)
                    : date < today ? Ui.Text(L.T("missed"), 12, true, Theme.Off)
                    : test ? Ui.Text(L.T("test"), 12, true, Theme.Category(WorkoutLibrary.Tests)) : null, 2);
            }
            if (sessions.Count == 0)
                Ui.Add(cell, activities.Count > 0 ? Ui.Text(L.T("extra ride"), 12, true, Theme.Accent) : Ui.Muted(L.T("rest"), 12), 2);
            // Today's tile gets the Line background so it stands out from the other days.
            var tile = new Border { Child = cell, Padding = new Thickness(8), Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(8),
                Background = date == today ? Theme.Line : Theme.Panel };
            days.Children.Add(tile);
        }

        // Planned totals come from PlanGenerator, split into ride and run.
        var planned = PlanGenerator.Totals(week);
        // This is day 0 of the plan week, and the actual totals below count activities from it
        // through six days later, inclusive.
        var monday = plan.DateOf(w, 0)!.Value;
        var doneThisWeek = Core.Activities.All.Where(a => a.HasDuration && a.Date >= monday && a.Date <= monday.AddDays(6)).ToList();
        // Any sport other than "run" counts as a ride.
        var rides = doneThisWeek.Where(a => a.Sport != "run").ToList();
        var runs = doneThisWeek.Where(a => a.Sport == "run").ToList();
        // Minutes are the summed seconds divided by 60 and rounded down, and an activity with no
        // TSS adds 0. The running line appears only when runs are planned or were done.
        return Section(week.Label.Length > 0 ? L.T("THIS WEEK  •  {0}", L.WeekLabel(week.Label).ToUpper(L.Culture)) : L.T("THIS WEEK"),
            days,
            Ui.Text(L.T("Planned {0}, TSS {1}   •   ridden {2}, TSS {3}", PlanGenerator.Hours(planned.Ride.Minutes), planned.Ride.Load,
                PlanGenerator.Hours(rides.Sum(a => a.Seconds) / 60), rides.Sum(a => a.Tss(ftp) ?? 0)), 13.5),
            planned.Run.Minutes > 0 || runs.Count > 0
                ? Ui.Text(L.T("Running: planned {0}, rTSS {1}   •   run {2}, rTSS {3}", PlanGenerator.Hours(planned.Run.Minutes), planned.Run.Load,
                    PlanGenerator.Hours(runs.Sum(a => a.Seconds) / 60), runs.Sum(a => a.Tss(ftp) ?? 0)), 13.5)
                : null);
    }

    // --- Last 7 days ---------------------------------------------

    private static UIElement LastDays(DateOnly today, int ftp, Profile profile)
    {
        // Span(from, to) counts days back from today, both ends included. Span(0, 6) is the last
        // seven days including today, and Span(7, 13) is the seven days before them. For example,
        // with today on the 14th, these are the 8th to the 14th and the 1st to the 7th.
        List<Activity> Span(int from, int to) =>
            Core.Activities.All.Where(a => a.HasDuration && a.Date >= today.AddDays(-to) && a.Date <= today.AddDays(-from)).ToList();
        var now = Span(0, 6);
        var before = Span(7, 13);
        // Zero and positive changes get a "+", so 0 shows as "+0" and -3 as "-3".
        static string Change(int value) => value >= 0 ? "+" + value : value.ToString(CultureInfo.InvariantCulture);
        int Tss(List<Activity> list) => list.Sum(a => a.Tss(ftp) ?? 0);
        int Minutes(List<Activity> list) => list.Sum(a => a.Seconds) / 60;
        // A run in either window switches the first row's label from rides to activities and adds
        // the run and bike split.
        var runs = now.Concat(before).Any(a => a.Sport == "run");
        var rows = new List<(string, string)>
        {
            (L.T(runs ? "Activities" : "Rides"), $"{now.Count} ({Change(now.Count - before.Count)})"),
            (L.T("Time"), $"{PlanGenerator.Hours(Minutes(now))} ({Change(Minutes(now) - Minutes(before))} min)"),
            (L.T("Training stress"), $"{Tss(now)} ({Change(Tss(now) - Tss(before))})"),
        };
        // Power to weight uses profile.Ftp and is shown only when a weight is set, which also
        // keeps the division away from zero.
        if (profile.WeightKg > 0) rows.Add((L.T("Power to weight"), (profile.Ftp / profile.WeightKg).ToString("0.00", L.Culture) + " W/kg"));
        // The bike figure is the total minus the run TSS, so every sport that is not a run counts
        // as bike.
        var runTss = Tss(now.Where(a => a.Sport == "run").ToList());
        return Section(L.T("LAST 7 DAYS"), Ui.Table([.. rows]),
            runs ? Ui.Muted(L.T("Run: {0} TSS · Bike: {1} TSS", runTss, Tss(now) - runTss), 12.5) : null,
            Ui.Muted(L.T("In brackets: change against the 7 days before."), 12));
    }

    // --- Fitness, fatigue and form ----------------------------------

    private static UIElement FitnessCard(DateOnly today, int ftp)
    {
        // The series covers 90 days up to today. An empty series, or one where fitness never
        // reaches 1, shows the placeholder in place of the chart.
        var series = Fitness.Series(Core.Activities.All, ftp, today, 90);
        if (series.Count == 0 || series.All(day => day.Fitness < 1))
            return Section(L.T("FITNESS"), Ui.Muted(L.T("After a week or two of rides with power data, this shows how your fitness and fatigue develop."), 13));
        var last = series[^1];
        // The figures are rounded to whole numbers. FORM gets a word from Fitness.FormWord under
        // it, while the other two show the span of their load.
        static UIElement Figure(string label, double value, string note) =>
            Ui.Col(0, Ui.Muted(label, 12), Ui.Text(Math.Round(value).ToString("0", CultureInfo.InvariantCulture), 30, true), Ui.Muted(note, 12));
        var figures = new UniformGrid { Rows = 1, Columns = 3, Children =
        {
            Figure(L.T("FITNESS"), last.Fitness, L.T("42-day load")),
            Figure(L.T("FATIGUE"), last.Fatigue, L.T("7-day load")),
            Figure(L.T("FORM"), last.Form, Fitness.FormWord(last.Form)),
        } };
        var chart = new LineChart
        {
            Height = 170, ZeroLine = true, LeftLabel = Date(series[0].Date, "d MMM"), RightLabel = L.T("today"),
            Lines =
            [
                new(series.Select(day => day.Form).ToList(), Theme.Muted, 1.5),
                new(series.Select(day => day.Fatigue).ToList(), Theme.Off),
                new(series.Select(day => day.Fitness).ToList(), Theme.Good, 2.5),
            ],
        };
        // The run and bike lines appear only when some day in the series has run TSS. The bike
        // values are the totals minus the run parts: for example, fitness 60 with run fitness 20
        // shows bike CTL 40.
        var runs = series.Any(day => day.RunTss > 0);
        return Ui.Card(Ui.Col(10, figures, chart,
            Ui.Muted(L.T("Green: fitness. Orange: fatigue. Grey: form (fitness minus fatigue). Counted from rides with power data, using your current FTP."), 12),
            runs ? Ui.Muted(L.T("Daily training load from running and cycling drives these three values."), 12) : null!,
            runs ? Ui.Muted(L.T("{0} · CTL {1} · ATL {2} · TSB {3}", L.T("Run"), Math.Round(last.RunFitness), Math.Round(last.RunFatigue), Math.Round(last.RunForm)), 12) : null!,
            runs ? Ui.Muted(L.T("{0} · CTL {1} · ATL {2} · TSB {3}", L.T("Bike"), Math.Round(last.Fitness - last.RunFitness), Math.Round(last.Fatigue - last.RunFatigue), Math.Round(last.Form - last.RunForm)), 12) : null!), 18);
    }

    // --- Rider and FTP history ------------------------------------

    private static UIElement FtpCard(DateOnly today, Profile profile)
    {
        // ParseExact accepts only the yyyy-MM-dd form and throws FormatException on any other
        // stored date.
        var history = Core.Settings.FtpHistory
            .Select(e => (Date: DateOnly.ParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), e.Ftp)).ToList();
        UIElement? chart = null;
        if (history.Count >= 2)
        {
            // One value a day from the first entry to today, so the steps sit at their dates.
            var first = history[0].Date;
            chart = new LineChart
            {
                Height = 120, LeftLabel = Date(first, "d MMM yyyy"), RightLabel = L.T("today"),
                Lines = [new(Enumerable.Range(0, Math.Max(1, today.DayNumber - first.DayNumber + 1))
                    .Select(i => (double)history.Last(h => h.Date <= first.AddDays(i)).Ftp).ToList(), Theme.Accent, 2.5, true)],
            };
        }
        return Section(L.T("RIDER  •  FTP HISTORY"),
            Ui.Text($"{profile.Ftp} W", 30, true),
            profile.WeightKg > 0 ? Ui.Muted(L.T("Power to weight {0} W/kg", (profile.Ftp / profile.WeightKg).ToString("0.00", L.Culture)), 13) : null,
            history.Count > 0 ? Ui.Muted(L.T("{0} W since {1}", history[^1].Ftp, Date(history[^1].Date, "d MMMM yyyy")), 13) : null,
            chart ?? Ui.Muted(L.T("Your FTP history starts here. Each change, from a test or typed in, is added to a chart."), 13),
            Ui.Btn(L.T("Test my FTP"), TestFtp));
    }

    // --- Recent activities -----------------------------------------

    private static UIElement Recent(int ftp)
    {
        var all = Core.Activities.All;
        // The heading switches to "activities" when any activity is a run. With no activities at
        // all, a hint shows in place of the list.
        var box = Ui.Col(8, Ui.Muted(all.Any(a => a.Sport == "run") ? L.T("RECENT ACTIVITIES") : L.T("RECENT RIDES"), 12));
        if (all.Count == 0) Ui.Add(box, Ui.Muted(L.T("Your rides show up here once you have ridden."), 13), 8);
        // The first five entries of Core.Activities.All are shown in list order, and a missing TSS
        // shows a dash.
        foreach (var a in all.Take(5))
            Ui.Add(box, Ui.Split(
                Ui.Col(0, Ui.Text(PlanText.Icon(a.Sport) + " " + a.Name, 14, true), Ui.Muted($"{Date(a.Date)}  •  {a.Source}", 12)),
                Ui.Text($"{Ui.Time(a.Seconds)}  •  TSS {a.Tss(ftp)?.ToString() ?? "—"}", 13)), 8);
        Ui.Add(box, Go(L.T("All rides"), 5), 12);
        return Ui.Card(box, 18);
    }

    // --- Training plan progress --------------------------------------

    private static UIElement Progress(TrainingPlan plan, DateOnly today)
    {
        // Every session counts toward the total, including second sessions.
        var ridden = PlanRepo.Ridden();
        int total = 0, done = 0, due = 0, dueDone = 0;
        for (var w = 0; w < plan.Weeks.Count; w++)
            for (var d = 0; d < 7; d++)
                foreach (var session in plan.Weeks[w].SessionsOf(d))
                {
                    var isDone = PlanRepo.IsDone(plan, w, d, ridden, session.Second);
                    total++;
                    if (isDone) done++;
                    // Sessions up to yesterday are due; today's counts once it is done.
                    if (plan.DateOf(w, d) is { } date && (date < today || date == today && isDone)) { due++; if (isDone) dueDone++; }
                }
        var start = plan.StartDate();
        // The week row reads "not started" only when a start date exists and lies after today. Any
        // other case outside the plan reads "finished".
        var week = plan.Locate(today) is (int at, _) ? L.T("{0} of {1}", at + 1, plan.Weeks.Count)
            : start is { } s && today < s ? L.T("not started") : L.T("finished");
        var rows = new List<(string, string)>
        {
            (L.T("Week"), week),
            (L.T("Sessions done"), L.T("{0} of {1}", done, total)),
            (L.T("Plan followed"), due > 0 ? $"{dueDone * 100 / due}%" : "—"),
        };
        // The last day is the start plus weeks * 7 - 1 days, so a four-week plan starting on 1
        // March ends on 28 March.
        if (start is { } first) rows.Add((L.T("Ends"), Date(first.AddDays(plan.Weeks.Count * 7 - 1), "d MMMM yyyy")));
        return Section(L.T("TRAINING PLAN"), Ui.Text(plan.Name, 16, true), Ui.Table([.. rows]),
            new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Value = done, Height = 10 },
            Ui.Muted(L.T("A session counts as done from {0}% of its planned load.", Completion.DoneFrom), 12));
    }

    // --- Recovery ------------------------------------------------

    private static UIElement RecoveryCard()
    {
        // The footer names intervals.icu when it is connected and Health Connect otherwise. The
        // card without data leaves the footer out.
        var icu = Core.Intervals.IsConnected;
        var footer = Ui.Muted(icu ? L.T("From intervals.icu. Normal = average of the 7 days before.") : L.T("From Health Connect on your phone. Normal = average of the 7 days before."), 12);
        if (Core.Intervals.Today() is not { } r)
            return Section(L.T("RECOVERY"), Ui.Muted(icu ? L.T("No recovery data from the last days in intervals.icu.") : L.T("No recovery data from the last days in Health Connect."), 13));
        // Seconds are shown as hours and minutes, so 27000 becomes "7:30 h".
        static string Sleep(double seconds) => $"{(int)seconds / 3600}:{(int)seconds % 3600 / 60:00} h";
        // A missing value shows a dash, and a missing normal leaves out the "normal" line.
        // Readiness never has one.
        static UIElement Figure(string label, string? value, string? normal) => Ui.Col(0, Ui.Muted(label, 12),
            Ui.Text(value ?? "—", 26, true), normal is null ? null! : Ui.Muted(L.T("normal {0}", normal), 12));
        var figures = new UniformGrid { Rows = 1, Columns = 4, Children =
        {
            Figure("HRV", r.Day.Hrv is { } hrv ? Math.Round(hrv).ToString(CultureInfo.InvariantCulture) : null, r.HrvNormal is { } hn ? Math.Round(hn).ToString(CultureInfo.InvariantCulture) : null),
            Figure(L.T("RESTING HR"), r.Day.RestingHr?.ToString(CultureInfo.InvariantCulture), r.RestingNormal is { } rn ? Math.Round(rn).ToString(CultureInfo.InvariantCulture) : null),
            Figure(L.T("SLEEP"), r.Day.SleepSecs is { } sleep ? Sleep(sleep) : null, r.SleepNormal is { } sn ? Sleep(sn) : null),
            Figure(L.T("READINESS"), r.Day.Readiness is { } ready ? Math.Round(ready).ToString(CultureInfo.InvariantCulture) : null, null),
        } };
        // LowSignal chooses between the warning to take an easier day and the message that the
        // values are within the normal range.
        return Section(L.T("RECOVERY") + "  •  " + Date(r.Date).ToUpper(L.Culture), figures,
            r.LowSignal ? Ui.Text(L.T("Below your normal – consider an easier day."), 14, true, Theme.Warn) : Ui.Text(L.T("Within your normal range."), 14, true, Theme.Good),
            footer);
    }

    // --- Power curve ---------------------------------------------

    private static UIElement? PowerCurveCard(DateOnly today, int ftp)
    {
        // The year window is 365 days with today included, and a curve that is all zero returns
        // null, so the card is left out. The recent window covers 42 days.
        var year = Core.PowerCurve.Curve(today.AddDays(-364), today);
        if (year.All(watts => watts == 0)) return null;
        var recent = Core.PowerCurve.Curve(today.AddDays(-41), today);
        var chart = new LineChart
        {
            Height = 170, LeftLabel = PowerCurve.Label(PowerCurve.Durations[0]), RightLabel = PowerCurve.Label(PowerCurve.Durations[^1]),
            Lines = [new(year.Select(w => (double)w).ToList(), Theme.Muted), new(recent.Select(w => (double)w).ToList(), Theme.Good, 2.5)],
        };
        // The marks read recent[i] for each entry of PowerCurve.Durations, so the curves are
        // indexed in the same order as Durations. A zero value shows a dash.
        var marks = new UniformGrid { Rows = 1, Columns = PowerCurve.Durations.Length };
        for (var i = 0; i < PowerCurve.Durations.Length; i++)
            marks.Children.Add(Ui.Col(0, Ui.Muted(PowerCurve.Label(PowerCurve.Durations[i]), 11), Ui.Text(recent[i] > 0 ? $"{recent[i]} W" : "—", 12, true)));
        // The estimate covers the last 60 days. The hint and the test button appear only when the
        // estimate is above the current FTP.
        var estimate = Core.PowerCurve.EstimatedFtp(today, 60);
        var higher = estimate is { } e && e > ftp;
        return Section(L.T("POWER CURVE"), chart, marks,
            Ui.Muted(L.T("Green: best power of the last 6 weeks. Grey: of the last year. From rides recorded with FTPBuilder on this computer."), 12),
            higher ? Ui.Text(L.T("Your FTP looks higher: about {0} W (now {1} W)", estimate!.Value, ftp), 15, true, Theme.Good) : null,
            higher ? Ui.Muted(L.T("From your best 20 minutes of the last 60 days (95% of it), or your best hour if higher. A ramp test confirms it."), 12) : null,
            higher ? Ui.Btn(L.T("Test my FTP"), TestFtp) : null);
    }
}

/*
 * Builds the training-plan tab as three screens, and _view picks which one. The home screen shows
 * the active plan, the saved plans and the library templates. The wizard is a step-by-step
 * questionnaire that turns answers into a PlanRequest and a generated plan. The editor is a
 * calendar for one saved plan. Clicks change this page's fields and then call Touch or Go, and
 * Signature folds the resulting _ui counter in with the versions of stored plans, activities,
 * workouts and races, so both local and stored changes alter it. Wizard answers live in _req plus
 * separate day and count fields, are merged in Request(), and the generated plan is cached in
 * _preview. Editor changes are written to the plan found by _planId and saved through
 * Core.Plans.SaveChange.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FtpBuilder;

/// <summary>Training-plan generator: a home with existing plans, a short questionnaire and a plan editor.</summary>
public sealed class PlanPage : AppPage
{
    /// <summary>Longest event plan the app builds: enough to peak, not much more.</summary>
    private const int MaxEventWeeks = 24;

    /// <summary>
    /// Build switches on this value. Code changes it through Go, so the counter bump and the tab
    /// navigation come with every switch.
    /// </summary>
    private enum View { Home, Wizard, Plan }
    /// <summary>
    /// Every question the wizard can ask. Steps() returns the subset in use, so _step is an index
    /// into that list, not a value of this enum.
    /// </summary>
    private enum Step { Sport, Goal, Event, Races, Experience, Week, Time, Length, Review }

    /// <summary>
    /// Holds only what the user picked. StartWizard replaces it with a fresh request, and Request()
    /// works on a clone before adding dates, days and races.
    /// </summary>
    private PlanRequest _req = new();
    private View _view;

    /// <summary>
    /// An id, not the plan object. BuildPlan looks the plan up on every build and falls back to the
    /// home screen once the plan has been deleted.
    /// </summary>
    private string _planId;        // shown in the plan editor
    /// <summary>
    /// Week index and day index (0 to 6) of the calendar cell shown in the day card. BuildPlan
    /// clamps both, because weeks can be removed after these were set.
    /// </summary>
    private int _selWeek;
    private int _selDay;

    // wizard state
    private int _step;
    /// <summary>
    /// Event length in minutes, from the event step's chips. It feeds LongMinutes and the review
    /// text, and is not copied into the request itself.
    /// </summary>
    private int _eventMinutes = 180;
    /// <summary>
    /// True starts the plan on the Monday after this week's Monday. StartWizard turns it on for
    /// every day except Monday.
    /// </summary>
    private bool _startNextWeek;
    /// <summary>
    /// The generated plan shown on the review step and reused when the plan is created. Preview
    /// regenerates it when it is null or when the races version has moved on.
    /// </summary>
    private TrainingPlan _preview;
    /// <summary>
    /// The rider's own day answers, where false marks a day that is never free. These are not yet
    /// filtered against the other sport's days; AvailableForWeek does that filtering.
    /// </summary>
    private bool[] _available = [true, true, true, true, true, true, true];
    /// <summary>
    /// Rides per week. The chips offer 2 to 6, and the Week step checks this count against the free
    /// days before moving on.
    /// </summary>
    private int _rides = 3;
    /// <summary>
    /// Running counterparts of _available and _rides, kept apart so each sport can exclude its own
    /// days.
    /// </summary>
    private bool[] _runAvailable = [true, true, true, true, true, true, true];
    private int _runs = 3;
    /// <summary>
    /// Counter folded into Signature. Touch increments it, so changes held only in this page's
    /// fields still give a new signature.
    /// </summary>
    private int _ui;
    /// <summary>
    /// When true, Request copies the account's races into the plan request. The checkbox in
    /// RacesStep sets it.
    /// </summary>
    private bool _useRaces = true;
    /// <summary>
    /// Races version at the last Generate. It starts at -1, before any preview exists. Preview
    /// compares it with the current version, so adding or changing a race regenerates the cached
    /// plan.
    /// </summary>
    private long _previewRacesVersion = -1;

    /// <summary>The user picked the event route: build towards a date instead of a fixed length.</summary>
    private bool _isEvent;
    /// <summary>
    /// StartWizard sets this 84 days ahead. The event step's shift buttons keep it no earlier than
    /// tomorrow.
    /// </summary>
    private DateOnly _eventDate;

    /// <summary>Recent training read from Strava or the app, used to suggest the answers.</summary>
    private TrainingHistory _history;
    /// <summary>
    /// True while a history read is running. It disables the read button and makes a second click
    /// return at once.
    /// </summary>
    private bool _historyBusy;

    // Choices for the longest ride of the week, up to five hours.
    private static readonly int[] LongRideOptions = [60, 90, 120, 150, 180, 240, 300];

    // A longest run: a comfortable 45 minutes up to the 2.5-hour runs of a marathon plan.
    private static readonly int[] LongRunOptions = [45, 60, 75, 90, 105, 120, 150];

    /// <summary>
    /// Any change in one of these parts gives a different string. _ui covers changes held only in
    /// this page's fields, such as the current step or the selected calendar cell.
    /// </summary>
    protected override string Signature() =>
        $"{_ui}|{_view}|{Core.Plans.Version}|{Core.History.Version}|{Core.Activities.Version}|{Core.Workouts.Version}|{PlanRepo.Today}|{Core.Settings.Profile.Ftp}|{Core.Account.RacesVersion}";

    /// <summary>
    /// Any value other than Wizard or Plan falls through to the home screen.
    /// </summary>
    protected override UIElement Build() => _view switch
    {
        View.Wizard => BuildWizard(),
        View.Plan => BuildPlan(),
        _ => BuildHome()
    };

    private void Touch() => _ui++;

    /// <summary>
    /// The view is set before the counter moves. This gives a new signature even when the view
    /// stays the same, for example when Back moves from one wizard step to another.
    /// </summary>
    private void Go(View view)
    {
        _view = view;
        Touch();
        Core.Navigate(Tab.Plan);
    }

    /// <summary>
    /// Formats with the app's culture rather than the thread's. The default pattern gives the short
    /// weekday, the day and the month.
    /// </summary>
    private static string Date(DateOnly date, string format = "ddd d MMM") => date.ToString(format, L.Culture);

    // Home: the plans the rider has, and a button to build a new one.

    private UIElement BuildHome()
    {
        var panel = Ui.Col(16, Ui.Title(L.T("Training plan")));

        // Compared by reference further down, to mark the active plan in the saved list.
        var plan = Core.Plans.Active;
        var race = RacePageUi.Next();
        if (race is not null) Ui.Add(panel, race, 12);
        Ui.Add(panel, RacePageUi.List(Touch), 12);
        // With no active plan, a placeholder card stands where ActiveCard would go; the buttons
        // follow in both cases.
        Ui.Add(panel, plan is null ? Ui.Card(Ui.Col(8,
            Ui.Heading(L.T("No active plan")),
            Ui.Text(L.T("Answer a few questions and FTPBuilder will put a plan together for you, pick a ready-made plan below, or build your own from the workout library."), 14, false)), 18) : ActiveCard(plan), 16);

        Ui.Add(panel, Ui.Row(12,
            Ui.Btn(L.T("Build a plan for me"), StartWizard, true),
            Ui.Btn(L.T("Build my own plan"), NewEmptyPlan)), 16);

        // The saved-plans heading and cards appear only when at least one plan is stored.
        if (Core.Plans.Plans.Count > 0)
        {
            Ui.Add(panel, Ui.Heading(L.T("My plans")), 22);
            foreach (var existing in Core.Plans.Plans)
            {
                var isActive = ReferenceEquals(existing, plan);
                // Weeks, sessions and, for the active plan only, an extra "active" marker.
                var text = $"{L.Count(existing.Weeks.Count, "week", "weeks")}  •  {L.Count(existing.Sessions(), "session", "sessions")}{(isActive ? L.T("  •  active") : "")}";
                var card = Ui.Card(Ui.Split(Ui.Col(3, Ui.Text(existing.Name, 16, true), Ui.Muted(text)),
                    Ui.Row(8, Ui.Btn(L.T("Open"), () => OpenPlan(existing)), Ui.Btn(L.T("Delete"), () => DeletePlan(existing)))), 14);
                card.MaxWidth = 760;
                card.HorizontalAlignment = HorizontalAlignment.Left;
                card.MinWidth = 560;
                Ui.Add(panel, card, 10);
            }
        }

        Ui.Add(panel, Ui.Heading(L.T("Plan library")), 22);
        Ui.Add(panel, Ui.Muted(L.T("Ready-made plans. Every day can be changed after you add a plan.")), 4);
        var library = new WrapPanel();
        foreach (var template in PlanLibrary.All)
        {
            var templatePlan = template.Plan;
            // Minutes of each template week; the smallest and largest give the weekly time range
            // on the card. Each library template needs at least one week, because both Weeks[0]
            // and Min() require it.
            var totals = templatePlan.Weeks.Select(w => PlanGenerator.Totals(w).Minutes).ToList();
            // Counts the first week's days whose Days entry is not null, so second sessions held
            // elsewhere are not counted as rides.
            var rides = templatePlan.Weeks[0].Days.Count(d => d is not null);
            var card = Ui.Card(Ui.Col(6,
                Ui.Text(L.T(template.Name), 16, true),
                Ui.Muted(L.T(template.Summary), 12.5),
                Ui.Text($"{L.Count(templatePlan.Weeks.Count, "week", "weeks")}  •  {L.T("{0} a week", L.Count(rides, "ride", "rides"))}  •  {L.T("{0} a week", $"{PlanGenerator.Hours(totals.Min())} – {PlanGenerator.Hours(totals.Max())}")}", 13),
                LoadBars(templatePlan, 34),
                Ui.Btn(L.T("Use this plan"), () =>
                {
                    // Works on a copy, so the library template stays as it was. The copy gets the
                    // translated name and summary, is stored with the template's ride goal, and
                    // opens in the editor.
                    var copy = template.Plan.Copy();
                    copy.Name = L.T(template.Name);
                    copy.Description = L.T(template.Summary);
                    Core.Plans.Add(copy, template.Request.Goal);
                    OpenPlan(copy);
                }, false)), 14);
            card.Width = 330;
            card.Margin = new Thickness(0, 0, 12, 12);
            library.Children.Add(card);
        }
        Ui.Add(panel, library, 10);

        return panel;
    }

    /// <summary>One bar for each week of a plan: its training time, so every plan looks like what it is.</summary>
    private static UIElement LoadBars(TrainingPlan plan, double height = 34)
    {
        // Example: weeks of 120 and 240 minutes at height 34 give bars 17 and 34 high.
        // DefaultIfEmpty turns a plan with no weeks into peak 1 instead of throwing. Math.Max(1,
        // …) keeps the division away from zero when every week is empty, and each bar stays at
        // least 3 high so empty weeks still show.
        var minutes = plan.Weeks.Select(w => PlanGenerator.Totals(w).Minutes).ToList();
        var peak = Math.Max(1, minutes.DefaultIfEmpty().Max());
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = height };
        foreach (var m in minutes)
            bars.Children.Add(new Border
            {
                Width = 12, Height = Math.Max(3d, height * m / peak), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 3, 0), CornerRadius = new CornerRadius(2), Background = Theme.Accent,
            });
        return bars;
    }

    private UIElement ActiveCard(TrainingPlan plan)
    {
        // Completed activities, passed to IsDone with each session. A session therefore counts as
        // done either by its manual mark or by a matching activity.
        var ridden = PlanRepo.Ridden();
        var total = plan.Sessions();
        var done = 0;
        for (var w = 0; w < plan.Weeks.Count; w++)
            for (var d = 0; d < 7; d++)
                foreach (var planned in plan.Weeks[w].SessionsOf(d))
                    if (PlanRepo.IsDone(plan, w, d, ridden, planned.Second)) done++;
        var today = PlanRepo.Today;
        var located = plan.Locate(today);
        var start = plan.StartDate();
        // Inside the plan, the text is "Week n of total" plus the week label. TrimEnd strips the
        // separator when the label adds nothing. Before the start date it shows the start day; in
        // every other case it shows the completed text.
        var where = located is { } l ? (L.T("Week {0} of {1}", l.Week + 1, plan.Weeks.Count) + "  •  " + L.WeekLabel(plan.Weeks[l.Week].Label)).TrimEnd(' ', '•')
            : start is { } s && today < s ? L.T("Starts on {0}", Date(s, "dddd, d MMMM")) : L.T("Plan completed");

        var panel = Ui.Col(8,
            Ui.Muted(L.T("ACTIVE PLAN"), 12),
            Ui.Text(plan.Name, 22, true),
            AiChangeMark(plan),
            Ui.Text(where, 14, false),
            new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Value = done },
            Ui.Muted(L.T("{0} of {1} sessions done", done, total)));

        // The today section appears only when today falls inside the plan's weeks.
        if (located is { } here)
        {
            var week = plan.Weeks[here.Week];
            var todays = week.SessionsOf(here.Day).ToList();
            Ui.Add(panel, new Border { Height = 1, Background = Theme.Line }, 12);
            Ui.Add(panel, Ui.Muted(L.T("TODAY  •  {0}", Date(today, "dddd, d MMMM").ToUpperInvariant()), 12), 12);

            foreach (var session in todays)
            {
                var sessionDone = PlanRepo.IsDone(plan, here.Week, here.Day, ridden, session.Second);
                // Run sessions are looked up in the run library by name. They get no ride button;
                // the text says they count once a matching activity arrives.
                if (session.Sport == "run")
                {
                    var threshold = Core.Settings.Profile.RunProfile.ThresholdPace;
                    var run = RunWorkoutLibrary.Find(session.Name);
                    if (run is null)
                    {
                        Ui.Add(panel, Ui.Text("🏃 " + session.Name, 18, true), 4);
                        Ui.Add(panel, Ui.Text(L.T("This workout is no longer in your library."), 14, false, Theme.Error), 4);
                        continue;
                    }
                    Ui.Add(panel, Ui.Text("🏃 " + run.DisplayName, 18, true), 4);
                    Ui.Add(panel, Ui.Muted(RunWorkoutBrowser.Facts(run, threshold)), 4);
                    Ui.Add(panel, sessionDone ? Ui.Text(L.T("Done ✓"), 15, true, Theme.Good)
                        : Ui.Muted(L.T("Your run is counted when it arrives from Strava or Health Connect.")), 6);
                    Ui.Add(panel, Ui.Btn(L.T("Open workout"), () => RunWorkoutBrowser.Show(run, threshold, Window.GetWindow(this))), 8);
                    continue;
                }
                // A ride whose workout no longer exists shows only its name, with no chart and no
                // ride button.
                var workout = Core.Workouts.Find(session.Name);
                if (workout is null)
                    Ui.Add(panel, Ui.Text(session.Name, 18, true), 4);
                else
                {
                    Ui.Add(panel, Ui.Text("🚴 " + workout.Name, 18, true), 4);
                    Ui.Add(panel, Ui.Muted(WorkoutBrowser.Facts(workout, Core.Settings.Profile.Ftp)), 4);
                    Ui.Add(panel, new WorkoutChart { Workout = workout, Height = 90 }, 8);
                    Ui.Add(panel, (sessionDone ? Ui.Text(L.T("Done ✓"), 15, true, Theme.Good) : Ui.Btn(L.T("Ride this workout"), () => Ride(workout), true)), 10);
                }
            }
            // On a day without sessions, the card names the next planned session, if any remains.
            if (todays.Count == 0)
            {
                Ui.Add(panel, Ui.Text(L.T("Rest day"), 18, true), 4);
                if (NextSession(plan, here.Week, here.Day) is var (day, session))
                    Ui.Add(panel, Ui.Muted(L.T("Next: {0} – {1}", Date(day, "dddd"), session)), 4);
            }
        }

        Ui.Add(panel, Ui.Btn(L.T("Open plan"), () => OpenPlan(plan)), 12);
        var card = Ui.Card(panel, 18);
        card.MaxWidth = 760;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.MinWidth = 560;
        return card;
    }

    private static (DateOnly Day, string Session)? NextSession(TrainingPlan plan, int week, int day)
    {
        // Walks a flat day index that starts the day after the given one. Example: week 1, day 6
        // gives 14, which is week 2, day 0. The cast to a nullable type makes FirstOrDefault
        // return null on an empty day, so the pattern skips that day. Days without a date are
        // skipped too. The result is null when no later session exists.
        for (var after = week * 7 + day + 1; after < plan.Weeks.Count * 7; after++)
            if (plan.Weeks[after / 7].SessionsOf(after % 7).Cast<PlanSession?>().FirstOrDefault() is { } session
                && plan.DateOf(after / 7, after % 7) is { } date)
                return (date, PlanText.Labelled(session));
        return null;
    }

    /// <summary>Start a ride from a plan: the engine takes over, the dashboard shows the workout itself.</summary>
    private static void Ride(Workout workout)
    {
        // Nothing starts here: the method only sets the engine's selected workout and switches
        // tabs. While a ride is not idle it leaves the selection alone and shows a message.
        if (Core.Engine.State != RideState.Idle) { Core.Message(L.T("Finish the current ride first")); return; }
        Core.Engine.Selected = workout;
        Core.Navigate(Tab.Trainer);
    }

    private void OpenPlan(TrainingPlan plan)
    {
        _planId = plan.Id;
        // Selects the first day of week 1 that has a Days entry. FindIndex returns -1 when none
        // does, and a seven-null array stands in when the plan has no weeks; Math.Max turns both
        // cases into day 0.
        var firstDay = Math.Max(0, Array.FindIndex(plan.Weeks.FirstOrDefault()?.Days ?? new string[7], d => d is not null));
        _selWeek = 0;
        _selDay = firstDay;
        // For the active plan, today's cell wins over the first session day, but only when today
        // lies inside the plan.
        if (ReferenceEquals(plan, Core.Plans.Active) && plan.Locate(PlanRepo.Today) is var (week, day))
        {
            _selWeek = week;
            _selDay = day;
        }
        Go(View.Plan);
    }

    private void DeletePlan(TrainingPlan plan)
    {
        // Any result other than OK, including closing the box, cancels the deletion.
        if (MessageBox.Show(L.T("“{0}” will be removed. Your ride history stays.", plan.Name), L.T("Delete this plan?"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Core.Plans.Delete(plan);
        // In the editor, _planId now points at nothing, so the page returns home.
        if (_view == View.Plan) Go(View.Home);
    }

    /// <summary>Build an empty plan and edit it from the calendar: four empty weeks to start from.</summary>
    private void NewEmptyPlan()
    {
        // Four default weeks and no goal give the rider a blank calendar to fill day by day.
        var plan = new TrainingPlan
        {
            Name = L.T("My plan"), Description = L.T("Built by hand. Select a day and choose a workout for it."),
            Weeks = Enumerable.Range(0, 4).Select(_ => new PlanWeek()).ToList(),
        };
        Core.Plans.Add(plan);
        OpenPlan(plan);
    }

    // Wizard: a few questions, one screen each.

    /// <summary>The plan has rides: the riding questions are asked.</summary>
    private bool Rides => _req.Sport != "run";

    /// <summary>The plan has runs: the running questions are asked.</summary>
    private bool Runs => _req.Sport != "ride";

    /// <summary>The questions this plan asks: the event step only on the event route.</summary>
    private List<Step> Steps() => _isEvent
        ? [Step.Sport, Step.Goal, Step.Event, Step.Races, Step.Experience, Step.Week, Step.Time, Step.Length, Step.Review]
        : [Step.Sport, Step.Goal, Step.Races, Step.Experience, Step.Week, Step.Time, Step.Length, Step.Review];

    private void StartWizard()
    {
        // Resets every answer, so an earlier wizard run leaves nothing behind. The default event
        // date is 84 days ahead, which is twelve weeks.
        _req = new PlanRequest();
        _step = 0;
        _preview = null;
        _isEvent = false;
        _useRaces = true;
        _eventDate = PlanRepo.Today.AddDays(84);
        _eventMinutes = 180;
        _available = [true, true, true, true, true, true, true];
        _rides = 3;
        _runAvailable = [true, true, true, true, true, true, true];
        _runs = 3;
        _history = null;
        // On a Monday, the current week still has all seven days, so this week is the default
        // start; on any other day the default moves to next week.
        _startNextWeek = PlanRepo.Today.DayOfWeek != DayOfWeek.Monday; // a plan can start this week
        Go(View.Wizard);
    }

    /// <summary>A big selectable choice for the plan wizard.</summary>
    private UIElement Choice(string title, string hint, bool selected, Action click, double width = 320)
    {
        // A null hint leaves out the muted second line.
        var card = Ui.Card(Ui.Col(4, Ui.Text(title, 15, true), hint is null ? null : Ui.Muted(hint, 12.5)), 14);
        card.Width = width;
        card.Margin = new Thickness(0, 0, 12, 12);
        card.BorderThickness = new Thickness(2);
        card.BorderBrush = selected ? Theme.Accent : System.Windows.Media.Brushes.Transparent;
        card.Cursor = Cursors.Hand;
        // The click action runs first, then Touch, so the rebuilt card shows the new selection.
        card.MouseLeftButtonUp += (_, _) => { click(); Touch(); };
        return card;
    }

    /// <summary>A selectable chip for the wizard's answers (times a week, days, plan length).</summary>
    private Button Option(string text, bool selected, Action click)
        => Ui.Chip(text, selected, () => { click(); Touch(); });

    private static WrapPanel Wrap(IEnumerable<UIElement> items)
    {
        // Adds the items in order to a new wrap panel.
        var panel = new WrapPanel();
        foreach (var item in items) panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Review falls to the default branch.
    /// </summary>
    private static string Question(Step step) => step switch
    {
        Step.Sport => L.T("What do you want to train?"),
        Step.Goal => L.T("What do you want to achieve?"),
        Step.Event => L.T("Tell us about the event"),
        Step.Races => L.T("Do you have any races planned?"),
        Step.Experience => L.T("What is your training experience?"),
        Step.Week => L.T("What does your week look like?"),
        Step.Time => L.T("How much time do you have?"),
        Step.Length => L.T("Plan length and start"),
        _ => L.T("Your plan"),
    };

    private UIElement RacesStep()
    {
        // The checkbox writes _useRaces directly without calling Touch. Request reads the flag
        // later, when the review or the plan is built.
        var includes = new CheckBox { Content = L.T("Use my scheduled races"), IsChecked = _useRaces, Foreground = Theme.Text };
        includes.Checked += (_, _) => _useRaces = true;
        includes.Unchecked += (_, _) => _useRaces = false;
        return Ui.Col(10, includes,
            Ui.Muted(L.T("The plan adjusts for A and B races in the selected sports and dates."), 12.5),
            RacePageUi.List(Touch));
    }

    private UIElement BuildWizard()
    {
        var steps = Steps();
        // Keeps _step inside the current list. That list is one step shorter off the event route,
        // and DemoWizard can set any step number.
        _step = Math.Clamp(_step, 0, steps.Count - 1);
        var step = steps[_step];
        // On the last step, the Next button becomes the create button, and Next() builds the plan.
        var last = _step == steps.Count - 1;

        UIElement content = step switch
        {
            Step.Sport => SportStep(),
            Step.Goal => GoalStep(),
            Step.Event => EventStep(),
            Step.Races => RacesStep(),
            Step.Experience => ExperienceStep(),
            Step.Week => WeekStep(),
            Step.Time => TimeStep(),
            Step.Length => LengthStep(),
            _ => ReviewStep(),
        };

        // From the first question, Back returns home. Otherwise it steps back through Go, so the
        // counter changes and the earlier question is shown.
        var back = Ui.Btn(L.T("Back"), () =>
        {
            if (_step == 0) Go(View.Home);
            else { _step--; Go(View.Wizard); }
        }, false);
        var next = Ui.Btn(last ? L.T("Create plan") : L.T("Next"), Next, true);
        next.MinWidth = 130;

        // The bar runs from 0 to the index of the last step, so the review fills it.
        var progress = new ProgressBar { Minimum = 0, Maximum = steps.Count - 1, Value = _step, Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
        return Ui.Col(14,
            Ui.Split(Ui.Title(L.T("Build a plan for me")), Ui.Btn(L.T("Cancel"), () => Go(View.Home), false)),
            Ui.Muted(L.T("Step {0} of {1}", _step + 1, steps.Count)), progress,
            Ui.Text(Question(step), 21, true),
            content,
            Ui.Row(12, back, next));
    }

    private void Next()
    {
        // Checks the current step's answers before moving on. Each failure shows a message and
        // returns, leaving _step as it was.
        var steps = Steps();
        var step = steps[_step];
        // Example for EventWeeks: when the event's Monday is 70 days after the first Monday, there
        // are 70 / 7 + 1 = 11 weeks. An event in the first week gives 1 week and is refused here.
        if (step == Step.Event && EventWeeks() < 2)
        {
            Core.Message(L.T("The event is too close for a plan – pick a date at least a week after next Monday"));
            return;
        }
        if (step == Step.Week)
        {
            // Uses the same split as Request, so a sport is checked against the days it would
            // really get after the other sport's days are removed.
            var (riding, running) = AvailableForWeek();
            // One tuple per sport: whether the sport is asked, its free days, its sessions per
            // week, and whether it is the riding one (which picks the message wording). A sport
            // the plan does not train is skipped.
            foreach (var (used, available, times, rides) in new[]
                     { (Rides, riding, _rides, true), (Runs, running, _runs, false) })
            {
                if (!used) continue;
                var free = available.Count(d => d);
                // The checks run in order: a shared week without second sessions first, then fewer
                // than two free days, then more sessions than free days. Example: seven free days
                // and four rides leave three running days, so asking for four runs hits the first
                // message.
                if (times > free && _req.Sport == "both" && !_req.TwoSessionDays)
                {
                    Core.Message(L.T("There are not enough free days for both sports. Choose fewer sessions or free up a day."));
                    return;
                }
                if (free < 2) { Core.Message(L.T("Leave at least two days you can train on")); return; }
                if (times > free)
                {
                    Core.Message(rides
                        ? L.T("You want {0} rides a week but only {1} days are free – change one of them", times, free)
                        : L.T("You want {0} runs a week but only {1} days are free – change one of them", times, free));
                    return;
                }
            }
        }
        if (step == Step.Review) { CreateFromWizard(); return; }
        _step++;
        // Entering the review drops the cached plan, so Preview generates it again from the
        // current answers.
        if (steps[_step] == Step.Review) _preview = null;
        Go(View.Wizard);
    }

    /// <summary>The long day a day-of-week answer would have, when it is not available any more.</summary>
    private static int PreferredLongDay(bool[] available, int preferred, bool run)
    {
        // A preferred day that is in range and free wins. Otherwise rides try index 5, then 6, and
        // runs try 6, then 5; failing both, the last free index is used, which is -1 when no day
        // is free. Example: a ride with preferred day 2 not free and index 5 not free, but 6 free,
        // gives 6.
        if (preferred >= 0 && preferred < 7 && available[preferred]) return preferred;
        return !available[run ? 6 : 5] ? (available[run ? 5 : 6] ? (run ? 5 : 6) : Array.LastIndexOf(available, true)) : (run ? 6 : 5);
    }

    /// <summary>The days one sport gets in a week with both sports.</summary>
    internal static (bool[] Riding, bool[] Running) WeekAvailability(PlanRequest req, bool[] rideAvailable, int rideCount, bool[] runAvailable, int runCount)
    {
        // Outside a both-sport plan, or when a day may hold two sessions, each sport keeps its own
        // answers untouched.
        if (req.Sport != "both" || req.TwoSessionDays) return (rideAvailable, runAvailable);
        // When running comes first, runs choose their days before rides. Rides then keep only the
        // days they marked free that runs did not take.
        if (req.MainSport == "run")
        {
            var main = PlanGenerator.ChooseDays(runAvailable, runCount, PreferredLongDay(runAvailable, req.RunLongDay, run: true));
            return (rideAvailable.Select((free, d) => free && !main[d]).ToArray(), runAvailable);
        }
        // Otherwise, for a ride-first or equal plan, rides choose first. Example: seven free days
        // and three rides leave the other four days to running.
        var riding = PlanGenerator.ChooseDays(rideAvailable, rideCount, PreferredLongDay(rideAvailable, req.LongDay, run: false));
        return (rideAvailable, runAvailable.Select((free, d) => free && !riding[d]).ToArray());
    }

    /// <summary>The days each sport gets this week: rides keep away from runs whenever there is a choice.</summary>
    private (bool[] Riding, bool[] Running) AvailableForWeek()
        => WeekAvailability(_req, _available, _rides, _runAvailable, _runs);

    private PlanRequest Request()
    {
        // A clone, so the day, date and race values added below never change the stored answers.
        var request = _req.Clone();
        request.StartDate = StartMonday();
        if (_useRaces) request.Races = Core.Account.Races;
        // The days are split again here, so the created plan uses the same days the week step
        // showed.
        var (riding, running) = AvailableForWeek();
        if (Rides)
        {
            // The long day is confirmed against the days this sport actually gets, and ChooseDays
            // picks the session days around it. Runs below do the same.
            request.LongDay = PreferredLongDay(riding, request.LongDay, run: false);
            request.Days = PlanGenerator.ChooseDays(riding, _rides, request.LongDay);
        }
        if (Runs)
        {
            request.RunLongDay = PreferredLongDay(running, request.RunLongDay, run: true);
            request.RunDays = PlanGenerator.ChooseDays(running, _runs, request.RunLongDay);
        }
        // A both-sport plan never starts with a test, whatever was chosen before. This matches
        // SetSport.
        if (request.Sport == "both") request.RampTest = false;
        if (_isEvent)
        {
            request.Weeks = EventWeeks();
            // Converts the .NET weekday to a Monday-first index. Sunday (0) becomes 6, Monday (1)
            // becomes 0, and Saturday (6) becomes 5.
            request.EventDay = ((int)_eventDate.DayOfWeek + 6) % 7;
            // A readable date label that is stored with the request.
            request.EventLabel = Date(_eventDate, "ddd d MMM yyyy");
        }
        return request;
    }

    private void CreateFromWizard()
    {
        // Takes the previewed plan, so the created plan is the one the review showed. The cache is
        // then cleared so a later wizard cannot reuse it.
        var plan = Preview(Request());
        _preview = null;
        Core.Plans.Add(plan, _req.Goal, _req.Sport, _req.RunGoal);
        // Stored with the goals of both sports, activated from the same Monday the review showed,
        // and then opened in the editor.
        Core.Plans.Activate(plan, StartMonday());
        Core.Message(L.T("Plan created and set as your active plan"));
        OpenPlan(plan);
    }

    /// <summary>The Monday of this week or the next one, as the rider chose.</summary>
    private DateOnly FirstMonday() => PlanRepo.MondayOf(PlanRepo.Today).AddDays(_startNextWeek ? 7 : 0);

    /// <summary>How many training weeks fit between the first one and the event's week.</summary>
    private int EventWeeks() => Math.Min(MaxEventWeeks, (PlanRepo.MondayOf(_eventDate).DayNumber - FirstMonday().DayNumber) / 7 + 1);

    /// <summary>The Monday of the first training week. For an event it is counted back from the event's week,
    /// so an event further away than the longest plan gets a later start.</summary>
    private DateOnly StartMonday()
        => _isEvent ? PlanRepo.MondayOf(_eventDate).AddDays(-7 * (EventWeeks() - 1)) : FirstMonday();

    /// <summary>A small heading between the rides and the runs questions.</summary>
    private static UIElement Section(string text) => Ui.Muted(text, 12);

    /// <summary>
    /// Any sport other than "run" or "both" gets the cycling text.
    /// </summary>
    private static string SportHint(string sport) => sport switch
    {
        "run" => L.T("A running plan: easy runs, a weekly long run and a little speed work."),
        "both" => L.T("One plan for both sports. Hard sessions are kept apart, so a hard run never follows hard intervals on the bike."),
        _ => L.T("The plan you know: rides on the days you choose."),
    };

    private void SetSport(string sport)
    {
        _req.Sport = sport;
        // A sport change leaves the event route and resets both goals, because the goal lists
        // differ by sport. The cached preview is dropped as well.
        _isEvent = false;
        _req.Goal = Goal.Ftp;
        _req.RunGoal = RunGoal.Fitness;
        _preview = null;
        // A 30-minute test belongs to one sport: with both, the plan starts running AND riding on its own.
        _req.RampTest = sport != "both";
    }

    private UIElement SportStep()
    {
        var options = Wrap(new[] { "ride", "both", "run" }.Select(sport =>
            Choice(SportPlanner.SportName(sport), SportHint(sport), _req.Sport == sport, () => SetSport(sport))));
        // Only the both-sport plan asks which sport comes first and whether a day may hold a
        // second session.
        if (_req.Sport != "both") return options;

        // A plan for both sports is two plans woven together: which sport comes first, and whether a
        // day may hold a ride and a run. Without the second session every day has only one of them.
        return Ui.Col(6, options,
            Ui.Text(L.T("Which sport comes first?"), 15, true),
            Wrap(new[]
            {
                Option(L.T("Cycling"), _req.MainSport == "ride", () => _req.MainSport = "ride"),
                Option(L.T("Running"), _req.MainSport == "run", () => _req.MainSport = "run"),
                Option(L.T("Both equally"), _req.MainSport == "equal", () => _req.MainSport = "equal"),
            }),
            Ui.Muted(L.T("The main sport gets the best days for hard sessions.")),
            Ui.Text(L.T("Two sessions on one day?"), 15, true),
            Wrap(new[]
            {
                Option(L.T("No"), !_req.TwoSessionDays, () => _req.TwoSessionDays = false),
                Option(L.T("Yes, a short easy second session"), _req.TwoSessionDays, () => _req.TwoSessionDays = true),
            }),
            Ui.Muted(L.T("A day then holds a ride and a run. Without it every day has one sport.")));
    }

    /// <summary>With both sports a riding goal clears the running goal.</summary>
    private void ChooseRideGoal(Goal goal)
    {
        _req.Goal = goal;
        // In a both-sport plan, picking a riding goal resets the running goal to Fitness. That way
        // only one goal shows as chosen across the two lists.
        if (_req.Sport == "both") _req.RunGoal = RunGoal.Fitness;
    }

    private void ChooseRunGoal(RunGoal goal)
    {
        _req.RunGoal = goal;
        // In a both-sport plan, a duathlon or triathlon run goal sets the riding goal to Ftp, and
        // any other run goal sets it to Fitness. The next statement always overwrites both run
        // durations from RunDefaults. A run goal missing from that table throws
        // KeyNotFoundException, so every RunGoal value needs an entry.
        if (_req.Sport == "both") _req.Goal = goal is (RunGoal.Duathlon or RunGoal.Triathlon) ? Goal.Ftp : Goal.Fitness;
        (_req.RunWeekdayMinutes, _req.RunLongMinutes) = RunDefaults[goal];
    }

    /// <summary>Everyday run and longest run for each run goal.</summary>
    private static readonly Dictionary<RunGoal, (int Weekday, int Long)> RunDefaults = new()
    {
        [RunGoal.Fitness] = (40, 75),
        [RunGoal.K5] = (40, 75),
        [RunGoal.K10] = (45, 90),
        [RunGoal.Half] = (50, 120),
        [RunGoal.Marathon] = (60, 150),
        [RunGoal.Duathlon] = (45, 90),
        [RunGoal.Triathlon] = (45, 90),
    };

    private UIElement GoalStep()
    {
        // The event card's click picks a fitting goal. A run plan still on Fitness moves to K10
        // through ChooseRunGoal, which also sets the run durations. For other sports, a ride goal
        // that is not an event kind becomes GranFondo, but only while the run goal is Fitness.
        var sport = _req.Sport;

        // The event route comes first, then the goals of each sport the plan trains.
        var rides = new List<UIElement>
        {
            Choice(L.T("Prepare for an event"), L.T("A gran fondo, a race, a trip to the mountains. The plan builds towards the day and eases off before it."),
                _isEvent, () => { _isEvent = true; if (sport == "run") { if (_req.RunGoal == RunGoal.Fitness) ChooseRunGoal(RunGoal.K10); } else if (_req.Goal is not (Goal.GranFondo or Goal.Climbing or Goal.Racing) && _req.RunGoal == RunGoal.Fitness) _req.Goal = Goal.GranFondo; }, 320),
        };
        // A ride goal shows as chosen only off the event route and, outside ride-only plans, only
        // while the run goal is Fitness, so a picked run goal hides it.
        var goals = Enum.GetValues<Goal>().Select(g => Choice(PlanGenerator.GoalName(g), PlanGenerator.GoalHint(g),
            !_isEvent && _req.Goal == g && (sport == "ride" || _req.RunGoal == RunGoal.Fitness), () => { _isEvent = false; ChooseRideGoal(g); }, 320)).ToList();
        // Duathlon and triathlon are offered only in both-sport plans. The Fitness run goal shows
        // as chosen in a both-sport plan only when the ride goal is Fitness too.
        var runGoals = Enum.GetValues<RunGoal>().Where(g => sport == "both" || g is not (RunGoal.Duathlon or RunGoal.Triathlon))
            .Select(g => Choice(SportPlanner.RunGoalName(g), SportPlanner.RunGoalHint(g),
            !_isEvent && _req.RunGoal == g && (sport == "run" || g is not RunGoal.Fitness || _req.Goal == Goal.Fitness), () => { _isEvent = false; ChooseRunGoal(g); }, 320)).ToList();
        // Ride and run plans show the event card and their own goals together; both-sport plans
        // list the two goal sets under separate headings.
        return sport switch
        {
            "ride" => Wrap([.. rides, .. goals]),
            "run" => Wrap([.. rides, .. runGoals]),
            _ => Ui.Col(6, Wrap([.. rides]),
                Section(L.T("CYCLING GOALS")), Wrap(goals),
                Section(L.T("RUNNING GOALS")), Wrap(runGoals)),
        };
    }

    private UIElement EventStep()
    {
        var sport = _req.Sport;
        // What the event demands decides the plan: a long ride, climbing rides, or hard race efforts.
        var rideDemands = new List<UIElement>
        {
            Choice(L.T("Long ride or gran fondo"), L.T("Hours in the saddle at a steady effort."),
                _req.Goal == Goal.GranFondo && _req.RunGoal == RunGoal.Fitness, () => { _req.Goal = Goal.GranFondo; _req.RunGoal = RunGoal.Fitness; }, 250),
            Choice(L.T("Mountains"), L.T("Long climbs ridden near your threshold."),
                _req.Goal == Goal.Climbing && _req.RunGoal == RunGoal.Fitness, () => { _req.Goal = Goal.Climbing; _req.RunGoal = RunGoal.Fitness; }, 250),
            Choice(L.T("Race or fast group ride"), L.T("Attacks, accelerations and sprints."),
                _req.Goal == Goal.Racing && _req.RunGoal == RunGoal.Fitness, () => { _req.Goal = Goal.Racing; _req.RunGoal = RunGoal.Fitness; }, 250),
        };
        // Fitness is not an event. The multi-sport events are offered only in both-sport plans,
        // and picking one also sets the ride goal and run durations through ChooseRunGoal.
        var runDemands = Enum.GetValues<RunGoal>().Where(g => g != RunGoal.Fitness && (sport == "both" || g is not (RunGoal.Duathlon or RunGoal.Triathlon)))
            .Select(g => Choice(SportPlanner.RunGoalName(g), SportPlanner.RunGoalHint(g), _req.RunGoal == g, () => ChooseRunGoal(g), 250)).ToList();
        // A both-sport plan lists the ride demands first, then the run events.
        var demands = Wrap(sport == "ride" ? rideDemands : sport == "run" ? runDemands : rideDemands.Concat(runDemands));

        // The buttons move the date; it never goes before tomorrow.
        DateOnly Clamp(DateOnly day) => day < PlanRepo.Today.AddDays(1) ? PlanRepo.Today.AddDays(1) : day;
        // Each shift is clamped. Example: a date ten days ahead minus a month lands on tomorrow.
        // Touch then redraws the date and the week count.
        Button Shift(string text, Func<DateOnly, DateOnly> change) => Ui.Btn(text, () => { _eventDate = Clamp(change(_eventDate)); Touch(); }, false);

        var when = Ui.Row(8, Shift(L.T("− month"), d => d.AddMonths(-1)), Shift(L.T("− week"), d => d.AddDays(-7)),
            Shift(L.T("− day"), d => d.AddDays(-1)), Ui.Text(Date(_eventDate, "dddd d MMMM yyyy"), 17, true),
            Shift(L.T("+ day"), d => d.AddDays(1)), Shift(L.T("+ week"), d => d.AddDays(7)), Shift(L.T("+ month"), d => d.AddMonths(1)));

        // The riding length is what a plan's long day grows towards; runs have their own.
        var lengths = Wrap(new[] { 60, 120, 180, 240, 300, 360, 480 }.Select(m => Option(
            m == 480 ? L.T("8 h or more") : $"{m / 60} h", _eventMinutes == m,
            () => { _eventMinutes = m; _req.LongMinutes = LongRideOptions.Last(x => x <= Math.Max(60, Math.Min(m, 300))); if (_req.WeekdayMinutes > _req.LongMinutes) _req.WeekdayMinutes = 60; })));

        // The length chips above set LongMinutes to the largest long-ride option at or below the
        // event length, limited to 60–300. Example: 8 h gives 300, 1 h gives 60. A weekday length
        // above the new long ride drops to 60.
        var weeks = EventWeeks();
        // Fewer than 2 weeks is refused, and fewer than 6 is only a sharpening block. The cap
        // branch compares the raw gap: an event Monday 24 or more weeks after the first Monday
        // means the plan covers only the last 24 weeks.
        var status = weeks < 2 ? L.T("That is too close to build a plan for.")
            : weeks < 6 ? L.T("{0} to go: enough to sharpen up, not to build much new fitness.", L.Count(weeks, "week", "weeks"))
            : PlanRepo.MondayOf(_eventDate).DayNumber - FirstMonday().DayNumber >= MaxEventWeeks * 7
                ? L.T("The plan covers the last {0} weeks before the event and starts on {1}.", MaxEventWeeks, Date(StartMonday(), "d MMMM yyyy"))
                : L.T("{0} to go. The last week is kept easy so you arrive fresh.", L.Count(weeks, "week", "weeks"));

        // Under 14 days the gap reads in days, otherwise in whole weeks. Example: 20 days reads as
        // 2 weeks.
        var daysToGo = _eventDate.DayNumber - PlanRepo.Today.DayNumber;
        return Ui.Col(6,
            Ui.Text(L.T("What kind of event is it?"), 15, true),
            demands,
            Ui.Text(L.T("When is it?"), 15, true),
            when,
            Ui.Muted(L.Cap(L.T("{0} from now", daysToGo < 14
                ? L.Count(daysToGo, "day", "days")
                : L.Count(daysToGo / 7, "week", "weeks"))) + ". " + status),
            Rides ? Ui.Text(L.T("How long will you be riding?"), 15, true) : null,
            Rides ? lengths : null,
            Rides ? Ui.Muted(L.T("Your longest training rides grow towards this, up to 5 hours.")) : null);
    }

    /// <summary>
    /// Midpoint hours for each answer; null stands for "Not sure". UseHistory picks the entry
    /// closest to the measured weekly hours.
    /// </summary>
    private static readonly (string Label, double? Hours)[] VolumeOptions =
    [
        ("Not sure", null),
        ("Under 2 h", 1.5),
        ("2 – 4 h", 3),
        ("4 – 6 h", 5),
        ("6 – 9 h", 7.5),
        ("More than 9 h", 10),
    ];

    /// <summary>The same question for running.</summary>
    private static readonly (string Label, double? Hours)[] RunVolumeOptions =
    [
        ("Not sure", null),
        ("Under 1 h", 0.75),
        ("1 – 2 h", 1.5),
        ("2 – 4 h", 3),
        ("4 – 6 h", 5),
        ("More than 6 h", 7),
    ];

    /// <summary>Use what has been ridden recently: it suggests the experience and a typical week.</summary>
    private void UseHistory(TrainingHistory history)
    {
        // Stored even when no rides were found, so the experience step can show the no-rides
        // message; the answers are kept as they were.
        _history = history;
        if (history.Rides == 0) return;
        _req.Level = history.SuggestedLevel;
        // Chooses the closest answer. Example: 3.4 h a week is 0.4 away from 3 and 1.6 from 5, so
        // "2 – 4 h" is chosen. On a tie, the earlier option wins.
        _req.CurrentHours = VolumeOptions.Where(o => o.Hours is not null)
            .OrderBy(o => Math.Abs(o.Hours!.Value - history.HoursPerWeek)).First().Hours;
    }

    private async void ReadStrava()
    {
        // A second click during a read returns at once.
        if (_historyBusy) return;
        _historyBusy = true;
        // Redraws before the await, so the button shows the reading text and is disabled.
        Touch();
        // The method is async void, so every failure is caught here: connection failures and
        // timeouts get a fixed message, anything else shows its own text. The finally block clears
        // the busy flag and redraws in every case.
        try { UseHistory(await Core.Strava.HistoryAsync()); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Core.Message(L.T("No connection to Strava"));
        }
        catch (Exception e) { Core.Message(L.Dynamic(e.Message)); }
        finally { _historyBusy = false; Touch(); }
    }

    private UIElement ExperienceStep()
    {
        UIElement ride = null, run = null;

        if (Rides)
        {
            // Level and weekly-hours answers for riding; UseHistory can prefill both.
            var levels = Wrap(Enum.GetValues<Level>().Select(l =>
                Choice(PlanGenerator.LevelName(l), PlanGenerator.LevelHint(l), _req.Level == l, () => _req.Level = l, 320)));

            var volume = Wrap(VolumeOptions.Select(o => Option(L.T(o.Label), _req.CurrentHours == o.Hours, () => _req.CurrentHours = o.Hours)));
            var reading = Ui.Btn(_historyBusy ? L.T("Reading…") : L.T("Read my rides from Strava"), ReadStrava);
            // Enabled only while the account is connected and no read is running.
            reading.IsEnabled = Core.Strava.IsConnected && !_historyBusy;
            var ours = Ui.Btn(L.T("Use rides recorded in FTPBuilder"),
                () => { UseHistory(TrainingHistory.FromApp(Core.History)); Touch(); }, false);
            var suggestion = Ui.Col(8,
                Ui.Text(L.T("Let FTPBuilder fill this in"), 15, true),
                Ui.Muted(L.T("It looks at your rides of the last 6 weeks and suggests the answers below. You can still change them."), 12.5),
                Ui.Row(10, reading, ours),
                Core.Strava.IsConnected ? null : Ui.Muted(L.T("Connect Strava in the Profile tab to read your rides from there.")));
            // After a read, a summary line shows either the counts found or, with no rides, a
            // prompt to answer by hand.
            if (_history is { } history)
                Ui.Add(suggestion, Ui.Text(history.Rides == 0 ? L.T("No rides found on {0} in the last {1} weeks – choose the answers yourself.", history.Source, TrainingHistory.Weeks)
                    : L.T("{0}, last {1} weeks: {2}, {3:0.#} a week, {4:0.#} h a week, longest ride {5} h.", history.Source, TrainingHistory.Weeks,
                        L.Count(history.Rides, "ride", "rides"), history.RidesPerWeek, history.HoursPerWeek, WorkoutLibrary.Clock(history.LongestMinutes)), 14, true, Theme.Accent), 8);
            var suggestionCard = Ui.Card(suggestion, 16);
            suggestionCard.MaxWidth = 700;
            suggestionCard.HorizontalAlignment = HorizontalAlignment.Left;
            ride = Ui.Col(6, suggestionCard, Ui.Text(L.T("Structured training so far"), 15, true), levels,
                Ui.Text(L.T("How much do you ride a week now?"), 15, true), volume,
                Ui.Muted(L.T("If the plan asks for more than you ride now, its first weeks start lower and build up.")));
        }

        if (Runs)
        {
            var runLevels = Wrap(Enum.GetValues<Level>().Select(l =>
                Choice(SportPlanner.RunLevelName(l), SportPlanner.RunLevelHint(l), _req.RunLevel == l, () => _req.RunLevel = l, 320)));
            var runVolume = Wrap(RunVolumeOptions.Select(o => Option(L.T(o.Label), _req.RunCurrentHours == o.Hours, () => _req.RunCurrentHours = o.Hours)));
            run = Ui.Col(6, Ui.Text(L.T("Running so far"), 15, true), runLevels,
                Ui.Text(L.T("How much do you run a week now?"), 15, true), runVolume,
                Ui.Muted(L.T("If the plan asks for more than you run now, its first weeks start lower and build up.")));
        }

        // The section headings appear only when both sports are asked; a sport that is not asked
        // contributes null.
        return Ui.Col(6, Rides && Runs ? Section(L.T("RIDING")) : null, ride,
            Rides && Runs ? Section(L.T("RUNNING")) : null, run);
    }

    /// <summary>Rides or runs a week, and the days that belong to that sport: never the other one's days.</summary>
    private UIElement WeekBlock(bool run)
    {
        // This sport's free days come from the split, so in a shared week they leave out the days
        // the other sport takes.
        var (riding, running) = AvailableForWeek();
        var available = run ? running : riding;
        var answers = run ? _runAvailable : _available;
        var free = Enumerable.Range(0, 7).Where(d => available[d]).ToList();
        var longDayOf = PreferredLongDay(available, run ? _req.RunLongDay : _req.LongDay, run);
        var times = run ? _runs : _rides;

        var timesOptions = Wrap(new[] { 2, 3, 4, 5, 6 }.Select(n => Option(L.Count(n, "time", "times"), times == n,
            () => { if (run) _runs = n; else _rides = n; })));

        // The chips toggle the rider's raw answers. The free list and long day are worked out
        // again from them on the next build.
        var noItems = Wrap(Enumerable.Range(0, 7).Select(d => Option(L.Cap(L.LongDay(d)), !answers[d],
            () => answers[d] = !answers[d])));
        // The long day can be picked only among this sport's free days. PreferredLongDay shows a
        // fallback when the stored day is no longer free.
        var longItems = Wrap(free.Select(d => Option(L.Cap(L.LongDay(d)), longDayOf == d,
            () => { if (run) _req.RunLongDay = d; else _req.LongDay = d; })));

        // The messages follow the same order as the checks in Next. The day list is built by an
        // immediately invoked function, so ChooseDays runs only once the count fits the free days.
        var days = times > free.Count && _req.Sport == "both" && !_req.TwoSessionDays ? L.T("There are not enough free days for both sports. Choose fewer sessions or free up a day.")
            : free.Count < 2 ? L.T("Leave at least two days you can train on.")
            : times > free.Count ? L.T("Only {0} days are free – choose fewer rides or free up a day.", free.Count)
            : ((Func<string>)(() =>
            {
                var chosen = PlanGenerator.ChooseDays(available, times, longDayOf);
                var selected = string.Join(", ", Enumerable.Range(0, 7).Where(d => chosen[d]).Select(L.LongDay));
                return run ? L.T("Your running days: {0}. Hard sessions are kept apart from each other and from the long run.", selected)
                    : L.T("Your training days: {0}. Hard sessions are kept apart from each other and from the long ride.", selected);
            }))();

        return Ui.Col(6,
            Ui.Text(run ? L.T("How many times a week can you run?") : L.T("How many times a week can you train?"), 15, true), timesOptions,
            Ui.Text(run ? L.T("Days you cannot run") : L.T("Days you cannot train"), 15, true),
            noItems, Ui.Muted(L.T("Tap the days that are never free. Leave the rest: FTPBuilder picks the best ones.")),
            Ui.Text(run ? L.T("Day of your longest run") : L.T("Day of your longest ride"), 15, true),
            longItems, Ui.Text(days, 14, true, Theme.Accent));
    }

    /// <summary>
    /// In a both-sport plan, riding comes first under its own heading, then running.
    /// </summary>
    private UIElement WeekStep()
        => Ui.Col(6, Rides && Runs ? Section(L.T("RIDING")) : null, Rides ? WeekBlock(false) : null,
            Rides && Runs ? Section(L.T("RUNNING")) : null, Runs ? WeekBlock(true) : null);

    private UIElement TimeStep()
    {
        UIElement ride = null, run = null;

        if (Rides)
        {
            // A longer weekday ride pulls the long ride up. Example: weekday 120 with long 90 sets
            // long to 120, the first option at or above it.
            var weekday = Wrap(new[] { 30, 45, 60, 75, 90, 120 }.Select(m => Option(m < 60 ? $"{m} min" : WorkoutLibrary.Clock(m) + " h",
                _req.WeekdayMinutes == m, () => { _req.WeekdayMinutes = m; if (_req.LongMinutes < m) _req.LongMinutes = LongRideOptions.First(x => x >= m); })));
            // Long-ride options shorter than the weekday ride are hidden.
            var longRide = Wrap(LongRideOptions.Where(m => m >= _req.WeekdayMinutes).Select(m =>
                Option(WorkoutLibrary.Clock(m) + " h", _req.LongMinutes == m, () => _req.LongMinutes = m)));
            ride = Ui.Col(6,
                Ui.Text(L.T("A normal training day"), 15, true), weekday,
                Ui.Text(L.T("Your longest ride of the week ({0})", L.LongDay(_req.LongDay)), 15, true), longRide,
                Ui.Muted(_isEvent && _req.Sport == "ride" ? L.T("Suggested from the length of your event ({0} h). Long rides start shorter and grow towards this.", _eventMinutes / 60)
                    : L.T("Long rides start shorter and grow towards this length.")));
        }

        if (Runs)
        {
            // The same rule for runs. Example: a 75-minute weekday run with a 60-minute long run
            // sets the long run to 75.
            var everyDay = Wrap(new[] { 20, 30, 40, 50, 60, 75 }.Select(m => Option(m < 60 ? $"{m} min" : WorkoutLibrary.Clock(m) + " h",
                _req.RunWeekdayMinutes == m, () => { _req.RunWeekdayMinutes = m; if (_req.RunLongMinutes < m) _req.RunLongMinutes = LongRunOptions.First(x => x >= m); })));
            var runLong = Wrap(LongRunOptions.Where(m => m >= _req.RunWeekdayMinutes).Select(m => Option(m < 60 ? $"{m} min" : WorkoutLibrary.Clock(m) + " h",
                _req.RunLongMinutes == m, () => _req.RunLongMinutes = m)));
            run = Ui.Col(6,
                Ui.Text(L.T("A normal running day"), 15, true), everyDay,
                Ui.Text(L.T("Your longest run of the week ({0})", L.LongDay(_req.RunLongDay)), 15, true), runLong,
                Ui.Muted(L.T("Long runs start shorter and grow towards this length.")));
        }

        return Ui.Col(6,
            Rides && Runs ? Section(L.T("RIDING")) : null, ride,
            Rides && Runs ? Section(L.T("RUNNING")) : null, run);
    }

    private UIElement LengthStep()
    {
        var monday = PlanRepo.MondayOf(PlanRepo.Today);
        var running = _req.Sport == "run";
        // Both-sport plans get no test choice; SetSport has already turned the test off.
        UIElement test = _req.Sport == "both" ? null : Wrap(
        [
            Choice(running ? L.T("Start with a running test") : L.T("Start with a ramp test"),
                running ? L.T("A 30-minute test in week 1 sets your threshold pace, so every run is at the right pace.")
                : _isEvent ? L.T("A test in week 1 sets your FTP, so every session is at the right power.")
                : L.T("A test in week 1 sets your FTP, and one at the end shows what you gained."),
                _req.RampTest, () => _req.RampTest = true, 320),
            Choice(L.T("No test"),
                running ? L.T("Use the threshold pace that is already in your profile.")
                : L.T("Use the FTP that is already in your profile."),
                !_req.RampTest, () => _req.RampTest = false, 320),
        ]);
        // The heading of the test choice names the sport's test.
        var testName = running ? L.T("Pace test") : L.T("FTP test");

        var startWeek = Wrap([
            Option(L.T("This week (from {0})", Date(monday, "ddd d MMM")), !_startNextWeek, () => _startNextWeek = false),
            Option(L.T("Next week (from {0})", Date(monday.AddDays(7), "ddd d MMM")), _startNextWeek, () => _startNextWeek = true),
        ]);

        // On the event route, EventWeeks fixes the length. When the start is pushed later than the
        // first possible Monday, the start question is hidden because the event fixes the start.
        if (_isEvent)
            return Ui.Col(6,
                Ui.Text(L.T("{0}, ending with your event on {1}", L.Count(EventWeeks(), "week", "weeks"), Date(_eventDate, "dddd d MMMM yyyy")), 15, true),
                Ui.Muted(StartMonday() > FirstMonday() ? L.T("The event is far away, so the plan starts on {0}. Until then, ride as you like.", Date(StartMonday(), "d MMMM yyyy"))
                    : EventWeeks() >= 6 ? L.T("The last two weeks are a taper and the event week.")
                    : L.T("The last week is the event week.")),
                StartMonday() > FirstMonday() ? null : Ui.Text(L.T("When do you want to start?"), 15, true),
                StartMonday() > FirstMonday() ? null : startWeek,
                test is null ? null : Ui.Text(testName, 15, true), test);

        // Fixed-length choices; the last is the event ceiling of 24 weeks.
        var lengths = Wrap(new[] { 4, 6, 8, 12, 16, 20, MaxEventWeeks }.Select(n => Option(L.Count(n, "week", "weeks"), _req.Weeks == n, () => _req.Weeks = n)));

        return Ui.Col(6,
            Ui.Text(L.T("How long should the plan be?"), 15, true), lengths,
            Ui.Muted(L.T("Plans of 6 weeks or more end with an easier taper week.")),
            test is null ? null : Ui.Text(testName, 15, true), test,
            Ui.Text(L.T("When do you want to start?"), 15, true),
            startWeek);
    }

    private TrainingPlan Preview(PlanRequest request)
    {
        // The request argument is used only when the plan is regenerated; a cached plan is
        // returned as it is. Callers therefore clear _preview whenever answers may have changed.
        if (_preview is null || _previewRacesVersion != Core.Account.RacesVersion)
        {
            _preview = PlanGenerator.Generate(request);
            _previewRacesVersion = Core.Account.RacesVersion;
        }
        return _preview;
    }

    private UIElement ReviewStep()
    {
        // Built again on every redraw, so the summary rows show the current answers, even when the
        // plan comes from the cache.
        var request = Request();
        var plan = Preview(request);
        // Races come from the request, which holds them only when the rider kept the races
        // checkbox on.
        var scheduled = RaceSchedule.ForPlan(request);
        var totals = plan.Weeks.Select(PlanGenerator.Totals).ToList();
        // The goal shown is the run goal for run plans, and for both-sport plans with a real run
        // goal; otherwise it is the ride goal.
        var goal = _req.Sport == "run" || (_req.Sport == "both" && _req.RunGoal != RunGoal.Fitness) ? SportPlanner.RunGoalName(_req.RunGoal) : PlanGenerator.GoalName(_req.Goal);

        // Joins the level and current hours of each sport that is asked, leaving out a sport that
        // is not.
        var experience = string.Join(" / ", new[]
        {
            Rides ? PlanGenerator.LevelName(_req.Level) + (_req.CurrentHours is { } now ? L.T(", about {0:0.#} h a week now", now) : "") : null,
            Runs ? SportPlanner.RunLevelName(_req.RunLevel) + (_req.RunCurrentHours is { } runNow ? L.T(", about {0:0.#} h a week now", runNow) : "") : null,
        }.Where(text => text is not null));
        string DayNames(bool[] flags) => string.Join(", ", Enumerable.Range(0, 7).Where(d => flags[d]).Select(L.Day));
        // Both-sport plans list the riding days and the running days side by side.
        var days = _req.Sport == "ride" ? DayNames(request.Days) : _req.Sport == "run" ? DayNames(request.RunDays)
            : $"🚴 {DayNames(request.Days)}  /  🏃 {DayNames(request.RunDays)}";
        var rows = new List<(string, string)>
        {
            (L.T("Sport"), SportPlanner.SportName(_req.Sport)),
            (L.T("Goal"), _isEvent ? L.T("Event on {0} ({1} h, {2})", Date(_eventDate, "d MMMM yyyy"), _eventMinutes / 60, goal.ToLowerInvariant()) : goal),
            (L.T("Experience"), experience),
            (L.T("Length"), L.T("{0}, starting {1}", L.Count(plan.Weeks.Count, "week", "weeks"), Date(StartMonday(), "d MMMM yyyy"))),
            (L.T("Training days"), days),
            (L.T("Time a week"), PlanGenerator.Hours(totals.Min(l => l.Minutes)) + " – " + PlanGenerator.Hours(totals.Max(l => l.Minutes))),
        };
        var summary = Ui.Card(Ui.Col(10, Ui.Text(plan.Name, 18, true), Ui.Table(rows.ToArray()), LoadBars(plan)), 18);
        summary.MaxWidth = 700;
        summary.HorizontalAlignment = HorizontalAlignment.Left;
        summary.MinWidth = 560;

        var calendar = Ui.Col(0);
        for (var w = 0; w < plan.Weeks.Count; w++)
        {
            // All sessions of the week in day order, each with its label.
            var workouts = string.Join("  •  ", Enumerable.Range(0, 7).SelectMany(d => plan.Weeks[w].SessionsOf(d)).Select(PlanText.Labelled));
            Ui.Add(calendar, Ui.Col(2,
                Ui.Text(L.T("Week {0}", w + 1) + "  –  " + L.WeekLabel(plan.Weeks[w].Label) + "  –  " + string.Join("   ", PlanText.TotalLines(totals[w])), 14, true),
                Ui.Muted(workouts)), 10);
        }
        var calendarCard = Ui.Card(calendar, 18);
        calendarCard.MaxWidth = 900;
        calendarCard.HorizontalAlignment = HorizontalAlignment.Left;

        return Ui.Col(12, summary,
            scheduled.Length == 0 ? null : Ui.Card(Ui.Col(6,
                new[] { Ui.Heading(L.T("Races included in this plan")) }
                    .Concat(scheduled.Select(r => Ui.Text(r.Name + " · " + RacePageUi.Details(r), 14, false))).ToArray()), 18),
            calendarCard,
            Ui.Muted(L.T("After creating the plan you can change any day in the calendar.")));
    }

    // Plan editor: a calendar, and the workout chosen for the selected day.

    private UIElement BuildPlan()
    {
        var plan = Core.Plans.Find(_planId);
        // With no plan to show, the view resets directly to home and the home screen is built in
        // its place.
        if (plan is null) { _view = View.Home; return BuildHome(); }

        var active = ReferenceEquals(plan, Core.Plans.Active);
        // Only the active plan has a today position, so today markers, dates and completion
        // results appear only for it.
        var today = active ? plan.Locate(PlanRepo.Today) : null;
        var ridden = PlanRepo.Ridden();
        // Math.Max(0, …) keeps the clamp valid for a plan with no weeks; DayCard then shows its
        // empty message.
        _selWeek = Math.Clamp(_selWeek, 0, Math.Max(0, plan.Weeks.Count - 1));
        _selDay = Math.Clamp(_selDay, 0, 6);

        var nameBox = new TextBox { Text = plan.Name, Width = 380, FontSize = 18, FontWeight = System.Windows.FontWeights.Bold };
        var rename = Ui.Btn(L.T("Rename"), () =>
        {
            // Blank names are ignored and the old name stays.
            var name = nameBox.Text.Trim();
            if (name.Length == 0) return;
            plan.Name = name;
            Core.Plans.SaveChange();
            Core.Message(L.T("Plan renamed"));
        });

        UIElement activation;
        if (active)
        {
            // The start text appears only when the plan has a start date.
            var starts = plan.StartDate() is { } s ? L.T("week 1 starts {0}", Date(s, "d MMMM yyyy")) : "";
            var status = Ui.Text(L.T("Active plan") + "  •  " + starts, 14, true, Theme.Good);
            status.VerticalAlignment = VerticalAlignment.Center;
            activation = Ui.Row(12, status,
                Ui.Btn(L.T("Stop plan"), Core.Plans.Deactivate, false));
        }
        else
        {
            // Both buttons start the plan on a Monday: the one of this week or the one after.
            var monday = PlanRepo.MondayOf(PlanRepo.Today);
            activation = Ui.Col(6,
                Ui.Row(12,
                    Ui.Btn(L.T("Start this week ({0})", Date(monday, "ddd d MMM")), () => Start(plan, monday), true),
                    Ui.Btn(L.T("Start next week ({0})", Date(monday.AddDays(7), "ddd d MMM")), () => Start(plan, monday.AddDays(7)), false)),
                Core.Plans.Active is null ? null : Ui.Muted(L.T("Starting this plan replaces your current active plan.")));
        }

        // Weekly totals are worked out once and shared by every calendar row.
        var totals = plan.Weeks.Select(PlanGenerator.Totals).ToList();
        return Ui.Col(14,
            Ui.Split(Ui.Btn(L.T("←  All plans"), () => Go(View.Home), false), Ui.Btn(L.T("Delete plan"), () => DeletePlan(plan), false)),
            Ui.Row(10, nameBox, rename),
            plan.Description.Length > 0 ? Ui.Muted(plan.Description) : null,
            AiChangeMark(plan),
            activation,
            RacePageUi.Next(),
            CalendarExport(plan, active),
            DayCard(plan, active, ridden),
            Calendar(plan, today, active, ridden, totals),
            Ui.Row(10,
                Ui.Btn(L.T("Add empty week"), () => { plan.Weeks.Add(new PlanWeek()); Core.Plans.SaveChange(); }, false),
                plan.Weeks.Count > 0 ? Ui.Btn(L.T("Add copy of last week"), () =>
                {
                    // The arrays are cloned, so editing the new week leaves the last week alone.
                    // DaySports is copied only when present.
                    var last = plan.Weeks[^1];
                    plan.Weeks.Add(new PlanWeek { Label = last.Label, Days = (string[])last.Days.Clone(), Days2 = (string[])last.Days2.Clone(), DaySports = last.DaySports?.ToArray() });
                    Core.Plans.SaveChange();
                }, false) : null,
                plan.Weeks.Count > 1 ? Ui.Btn(L.T("Remove last week"), () => { plan.Weeks.RemoveAt(plan.Weeks.Count - 1); Core.Plans.SaveChange(); }, false) : null));
    }

    /// <summary>Says when the AI coach last changed the plan; the user's manual edits remain unbadged.</summary>
    private static UIElement AiChangeMark(TrainingPlan plan)
    {
        // A missing, zero or negative stamp gives no badge, and so does one above the upper limit
        // checked here. The time shows in local time in the short "g" pattern.
        if (plan.CoachChangedAt is not { } stamp || stamp <= 0 || stamp > 253402300799999L) return null;
        return Ui.Muted(L.T("Changed by AI · {0}", DateTimeOffset.FromUnixTimeMilliseconds(stamp).LocalDateTime.ToString("g")));
    }

    /// <summary>Save the plan as an .ics file, and, for the active plan and a signed-in rider, offer the link that Google and Apple keep up to date by themselves.</summary>
    private static UIElement CalendarExport(TrainingPlan plan, bool isActive)
    {
        // Returns nothing for a plan without a start date. The subscription buttons appear only
        // for the active plan with a signed-in account.
        if (plan.StartDate() is null) return null;
        var signedIn = Core.Account.IsSignedIn;
        return Ui.Col(6, Ui.Row(10,
            Ui.Btn(L.T("Save to calendar (.ics)"), () => ExportUi.SaveCalendar(plan), false),
            isActive && signedIn ? Ui.Btn(L.T("Copy calendar subscription link"), ExportUi.CopyCalendarLink, false) : null,
            isActive && signedIn ? Ui.Btn(L.T("New link"), ExportUi.NewCalendarLink, false) : null),
            Ui.Muted(isActive && signedIn
                ? L.T("A subscribed calendar follows your active plan by itself: changes show up after the calendar refreshes (Google: within a day).")
                : L.T("The file adds the plan's sessions once; save it again after you change the plan."), 12.5));
    }

    private void Start(TrainingPlan plan, DateOnly monday)
    {
        Core.Plans.Activate(plan, monday);
        // Selects today's cell when today falls inside the plan; otherwise the current selection
        // stays.
        if (plan.Locate(PlanRepo.Today) is var (week, day))
        {
            _selWeek = week;
            _selDay = day;
        }
        Core.Message(L.T("Plan started – week 1 begins {0}", Date(monday, "dddd, d MMMM")));
    }

    private UIElement DayCard(TrainingPlan plan, bool isActive, HashSet<(DateOnly, string)> ridden)
    {
        // A plan with no weeks gets only a note, and no week index is read.
        if (plan.Weeks.Count == 0) return Ui.Card(Ui.Text(L.T("This plan has no weeks yet."), 14, false), 18);
        var w = _selWeek;
        var d = _selDay;
        var week = plan.Weeks[w];
        var sessions = week.SessionsOf(d).ToList();
        // The date is shown only for the active plan, because only it has dated days.
        var date = isActive && plan.DateOf(w, d) is { } day ? "  •  " + Date(day, "d MMMM") : "";
        var panel = Ui.Col(6, Ui.Muted(L.T("WEEK {0}", w + 1) + "  •  " + L.LongDay(d).ToUpperInvariant() + date.ToUpperInvariant(), 12));
        var title = L.T("Workout for week {0}, {1}", w + 1, L.LongDay(d));

        // Clears the day and both of its done keys, so a mark from the old workout does not carry
        // over.
        var rest = Ui.Btn(L.T("Make it a rest day"), () =>
        {
            // A rest day clears the day and its done marks.
            week.Clear(d);
            plan.Done.Remove(TrainingPlan.Key(w, d));
            plan.Done.Remove(TrainingPlan.Key(w, d, second: true));
            Core.Plans.SaveChange();
        }, false);

        // Races on the selected day, only for the active plan; each is listed above the sessions.
        var todays = isActive ? Core.Account.Races.Where(r => plan.DateOf(w, d) is { } raceDay && r.Day == raceDay).ToArray() : [];
        foreach (var race in todays)
            Ui.Add(panel, Ui.Col(2, Ui.Text(race.Name, 16, true), Ui.Muted(RacePageUi.Details(race), 12.5)), 6);

        if (sessions.Count == 0)
        {
            // The rest-day text is left out when a race fills the day.
            if (todays.Length == 0)
                Ui.Add(panel, Ui.Text(L.T("Rest day"), 18, true), 6);

            // An empty day can get a ride or a run from the library.
            Ui.Add(panel, Ui.Row(10,
                Ui.Btn(L.T("Add a workout"), () =>
                {
                    // A cancelled picker changes nothing. A chosen workout replaces the day, and
                    // the day's done keys are dropped because the new session has not been done.
                    var pick = WorkoutPicker.Show(Window.GetWindow(this), title);
                    if (pick is null) return;
                    week.SetRide(d, pick.Name);
                    plan.Done.Remove(TrainingPlan.Key(w, d));
                    plan.Done.Remove(TrainingPlan.Key(w, d, second: true));
                    Core.Plans.SaveChange();
                }, true),
                Ui.Btn(L.T("Add a run"), () =>
                {
                    // Runs are stored by library id, rides by workout name.
                    var run = RunWorkoutPicker.Show(Window.GetWindow(this), title);
                    if (run is null) return;
                    week.SetRun(d, run.Id);
                    plan.Done.Remove(TrainingPlan.Key(w, d));
                    plan.Done.Remove(TrainingPlan.Key(w, d, second: true));
                    Core.Plans.SaveChange();
                }, false)), 10);
            return Ui.Card(panel, 18);
        }

        foreach (var session in sessions)
        {
            // A line separates the second session from the first.
            if (session.Second) Ui.Add(panel, new Border { Height = 1, Background = Theme.Line }, 12);
            Ui.Add(panel, SessionDetails(plan, isActive, ridden, w, d, session, rest), session.Second ? 8 : 0);
        }
        // A second session of the other sport may be added to a one-session day.
        if (sessions.Count == 1)
        {
            // A run day offers a ride, and any other day offers a run.
            var other = sessions[0].Sport == "run" ? "ride" : "run";
            Ui.Add(panel, Ui.Btn(other == "run" ? L.T("Add a run to this day") : L.T("Add a ride to this day"), () =>
            {
                var name = other == "run"
                    ? RunWorkoutPicker.Show(Window.GetWindow(this), title)?.Id
                    : WorkoutPicker.Show(Window.GetWindow(this), title)?.Name;
                if (name is null) return;
                // Written straight into Days2 as the second session. Both done keys are cleared,
                // so neither session keeps an old mark.
                week.Days2[d] = name;
                plan.Done.Remove(TrainingPlan.Key(w, d));
                plan.Done.Remove(TrainingPlan.Key(w, d, second: true));
                Core.Plans.SaveChange();
            }, false), 10);
        }
        return Ui.Card(panel, 18);
    }

    /// <summary>One session on a day: its workout, how it went, and where it can be changed or ridden. Second sessions
    /// may be removed: the day is left with a single one.</summary>
    private UIElement SessionDetails(TrainingPlan plan, bool isActive, HashSet<(DateOnly, string)> ridden, int w, int d, PlanSession session, Button rest)
    {
        var week = plan.Weeks[w];
        var panel = Ui.Col(4);
        // The key depends on the second-session flag, so the two sessions of one day keep separate
        // done marks.
        var key = TrainingPlan.Key(w, d, session.Second);
        // Only the manual mark; completed below also counts matching activities.
        var done = plan.Done.Contains(key);
        // Done by the manual mark or by a matching activity.
        var completed = PlanRepo.IsDone(plan, w, d, ridden, session.Second);
        // Every session has a chooser: changing one day never changes others. The second session may be removed.
        var remove = Ui.Btn(L.T("Remove the second session"), () =>
        {
            // Removes only the second session and its own mark, leaving the first session as it
            // was.
            week.Days2[d] = null;
            plan.Done.Remove(key);
            Core.Plans.SaveChange();
        }, false);
        Action<string> choose = name =>
        {
            // A second session is written into Days2 directly; a first session goes through SetRun
            // or SetRide by sport. Only this session's done key is cleared.
            if (session.Second) week.Days2[d] = name; else if (session.Sport == "run") week.SetRun(d, name); else week.SetRide(d, name);
            plan.Done.Remove(key);
            Core.Plans.SaveChange();
        };
        // The picker follows the session's sport, and a cancelled picker changes nothing.
        Button Change(bool primary) => Ui.Btn(L.T("Change workout"), () =>
        {
            var title = L.T("Workout for week {0}, {1}", w + 1, L.LongDay(d));
            if (session.Sport == "run") { if (RunWorkoutPicker.Show(Window.GetWindow(this), title) is { } run) choose(run.Id); }
            else if (WorkoutPicker.Show(Window.GetWindow(this), title) is { } workout) choose(workout.Name);
        }, primary);
        // Shown for the active plan when the session is marked by hand or not yet done. A session
        // done only by an activity gets no button.
        var mark = isActive && (done || !completed) ? Ui.Btn(done ? L.T("Undo done") : L.T("Mark as done"), () =>
        {
            // Works as a toggle: Remove returns false when the key is absent, and the key is then
            // added.
            if (!plan.Done.Remove(key)) plan.Done.Add(key);
            Core.Plans.SaveChange();
        }, false) : null;

        if (session.Sport == "run")
        {
            var threshold = Core.Settings.Profile.RunProfile.ThresholdPace;
            var run = RunWorkoutLibrary.Find(session.Name);
            // A run that is missing from the library can still be changed, removed or marked.
            if (run is null)
            {
                Ui.Add(panel, Ui.Text("🏃 " + session.Name, 18, true), 6);
                Ui.Add(panel, Ui.Text(L.T("This workout is no longer in your library."), 14, false, Theme.Error), 6);
                Ui.Add(panel, Ui.Row(10, Change(true), session.Second ? remove : rest, mark), 10);
                return panel;
            }
            Ui.Add(panel, Ui.Text("🏃 " + L.T(run.Category).ToUpperInvariant(), 11, true, PlanText.RunBrush), 6);
            Ui.Add(panel, Ui.Text(run.DisplayName + (completed ? L.T("   ✓ done") : ""), 18, true), 2);
            // When load and time percentages match, only time is shown. The colour is Good once
            // done, Warn from 50%, and Off below that.
            if (isActive && Core.Activities.Completion(plan, w, d, Core.Settings.Profile.Ftp, session.Second) is { } runResult)
                Ui.Add(panel, Ui.Text(runResult.Percent == runResult.DurationPercent
                        ? L.T("Run: {0}% of the planned time ({1}, {2})", runResult.Percent, runResult.Ride.Name, runResult.Ride.Source)
                        : L.T("Run: {0}% of the planned load  •  time {1}%  ({2}, {3})", runResult.Percent, runResult.DurationPercent, runResult.Ride.Name, runResult.Ride.Source),
                        13.5, true, runResult.Done ? Theme.Good : runResult.Percent >= 50 ? Theme.Warn : Theme.Off), 4);
            Ui.Add(panel, Ui.Muted(RunWorkoutBrowser.Facts(run, threshold)), 4);
            Ui.Add(panel, Ui.Muted(run.DisplayDescription, 12.5), 4);
            Ui.Add(panel, Ui.Row(10, Ui.Btn(L.T("Open workout"), () => RunWorkoutBrowser.Show(run, threshold, Window.GetWindow(this)), true), Change(false), session.Second ? remove : rest, mark), 10);
            return panel;
        }

        var workout = Core.Workouts.Find(session.Name);
        // A missing ride workout offers no ride button and no done mark, only change and remove.
        if (workout is null)
        {
            Ui.Add(panel, Ui.Text(session.Name, 18, true), 6);
            Ui.Add(panel, Ui.Text(L.T("This workout is no longer in your library."), 14, false, Theme.Error), 6);
            Ui.Add(panel, Ui.Row(10, Change(true), session.Second ? remove : rest), 10);
            return panel;
        }

        Ui.Add(panel, Ui.Text("🚴 " + L.Category(workout.Category).ToUpperInvariant(), 11, true, Theme.Category(workout.Category)), 6);
        Ui.Add(panel, Ui.Text(workout.Name + (completed ? L.T("   ✓ done") : ""), 18, true), 2);
        // The ridden result is shown only for the active plan, with load, time and intensity
        // unless the match was by time only.
        if (isActive && Core.Activities.Completion(plan, w, d, Core.Settings.Profile.Ftp, session.Second) is { } result)
        {
            Ui.Add(panel, Ui.Text(result.TimeOnly
                    ? L.T("Ridden: {0}% of the planned time ({1}, {2})", result.Percent, result.Ride.Name, result.Ride.Source)
                    : L.T("Ridden: {0}% of the planned load  •  time {1}%  •  intensity {2}%  ({3}, {4})", result.Percent, result.DurationPercent, result.IntensityPercent, result.Ride.Name, result.Ride.Source),
                    13.5, true, result.Done ? Theme.Good : result.Percent >= 50 ? Theme.Warn : Theme.Off), 4);

            // How the ride ran beside the plan: its highest intervals against what was asked for.
            Ui.Add(panel, DashboardPage.IntervalsLine(workout, result.Ride, Core.Settings.Profile.Ftp), 6);
        }
        Ui.Add(panel, Ui.Muted(WorkoutBrowser.Facts(workout, Core.Settings.Profile.Ftp)), 4);
        if (workout.Description.Length > 0) Ui.Add(panel, Ui.Muted(L.Description(workout), 12.5), 4);
        Ui.Add(panel, new WorkoutChart { Workout = workout, Height = 100 }, 8);
        Ui.Add(panel, Ui.Row(10, Ui.Btn(L.T("Ride now"), () => Ride(workout), true), Change(false), session.Second ? remove : rest, mark), 10);
        return panel;
    }

    private UIElement Calendar(TrainingPlan plan, (int Week, int Day)? today, bool isActive, HashSet<(DateOnly, string)> ridden, List<WeekTotals> totals)
    {
        var grid = new Grid();
        // Column 0 is a fixed 118 wide for the week labels; the seven day columns share the
        // remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        for (var d = 0; d < 7; d++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Row 0 holds the day headers, one in each day column from 1 to 7.
        for (var d = 0; d < 7; d++)
        {
            var label = Ui.Muted(L.Day(d).ToUpperInvariant(), 12);
            label.Margin = new Thickness(8, 0, 0, 4);
            Grid.SetColumn(label, d + 1);
            grid.Children.Add(label);
        }

        var todayDate = PlanRepo.Today;

        for (var w = 0; w < plan.Weeks.Count; w++)
        {
            // Each week gets its own row, offset by one for the header row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var week = plan.Weeks[w];
            var weekBox = Ui.Col(1, Ui.Text(L.T("Week {0}", w + 1), 14, true), week.Label.Length > 0 ? Ui.Muted(L.WeekLabel(week.Label), 12) : null);
            foreach (var line in PlanText.TotalLines(totals[w]))
                Ui.Add(weekBox, Ui.Muted(line, 11.5), 0);
            weekBox.Margin = new Thickness(0, 8, 6, 0);
            Grid.SetRow(weekBox, w + 1);
            grid.Children.Add(weekBox);

            for (var d = 0; d < 7; d++)
            {
                // Copies of the loop variables. A lambda that captured w and d directly would see
                // their final values, so every cell would select the same day.
                var week0 = w;
                var day0 = d;
                var sessions = week.SessionsOf(d).ToList();
                var selected = w == _selWeek && d == _selDay;
                // Comes only from the active plan's today position.
                var isToday = today is { } t && t.Week == w && t.Day == d;

                UIElement label;
                if (sessions.Count == 0)
                {
                    label = Ui.Muted(isToday ? L.T("Rest  •  today") : L.T("Rest"), 12);
                }
                else
                {
                    // Every session keeps its own line no matter how long its name is, where it stands and what it counted as.
                    var items = Ui.Col(3);
                    foreach (var session in sessions)
                    {
                        var run = session.Sport == "run" ? RunWorkoutLibrary.Find(session.Name) : null;
                        var workout = session.Sport == "run" ? null : Core.Workouts.Find(session.Name);
                        var text = Ui.Text(PlanText.Labelled(session), 12.5, true);
                        text.MaxHeight = 36;
                        text.TextTrimming = TextTrimming.CharacterEllipsis;
                        // Run length is the duration at RunThreshold, turned from seconds into
                        // rounded minutes; example: 3600 seconds gives 60. A ride whose workout is
                        // missing shows the missing text, and a ramp test shows the test text
                        // instead of a length.
                        var hours = run is not null ? WorkoutLibrary.Clock((int)Math.Round(run.Duration(PlanText.RunThreshold) / 60d)) + " h"
                            : workout is null ? L.T("missing") : workout.RampTest ? L.T("test")
                            : WorkoutLibrary.Clock((int)Math.Round(workout.Total / 60d)) + " h";
                        // Completion results are looked up only for the active plan.
                        var ran = isActive ? Core.Activities.Completion(plan, w, d, Core.Settings.Profile.Ftp, session.Second) : null;
                        TextBlock sub;
                        // Order of precedence: a completion percentage, then a done mark, then a
                        // missed warning for dated days before today, and otherwise the plain
                        // length with a today note.
                        if (ran is not null)
                            sub = Ui.Text($"{hours}  •  {ran.Percent}%", 11.5, true, ran.Done ? Theme.Good : ran.Percent >= 50 ? Theme.Warn : Theme.Off);
                        else if (PlanRepo.IsDone(plan, w, d, ridden, session.Second))
                            sub = Ui.Text(hours + "  ✓", 11.5, true, Theme.Good);
                        else
                        {
                            var date = isActive ? plan.DateOf(w, d) : null;
                            var missed = isActive && date is { } onDate && onDate < todayDate;
                            sub = missed ? Ui.Text(hours + L.T("  •  missed"), 11.5, false, Theme.Warn)
                                : Ui.Muted(hours + (isToday ? L.T("  •  today") : ""), 11.5);
                        }
                        // A colour strip: the run colour, the workout category's colour, or the
                        // error colour for a missing workout.
                        Ui.Add(items, new Border { Height = 4, CornerRadius = new CornerRadius(2),
                            Background = run is not null ? PlanText.RunBrush : workout is { } found ? Theme.Category(found.Category) : Theme.Error }, session.Second ? 6 : 0);
                        Ui.Add(items, text, 3);
                        Ui.Add(items, sub, 3);
                    }
                    label = items;
                }

                // Race days show in the calendar as well, even without a matching workout.
                var racesHere = isActive ? Core.Account.Races.Where(r => plan.DateOf(w, d) is { } day && r.Day == day).ToArray() : [];
                // Races go above the sessions. On a day with no sessions, the race list replaces
                // the rest label.
                if (racesHere.Length > 0)
                {
                    var raceList = Ui.Col(3, racesHere.Select(r =>
                        Ui.Text(r.Priority + " · " + r.Name, 12.5, true)).ToArray());
                    if (sessions.Count > 0) Ui.Add(raceList, label, 4);
                    label = raceList;
                }

                // The selected cell gets the accent border, today gets a muted one, and other
                // cells get none.
                var cell = new Border
                {
                    Margin = new Thickness(3), Padding = new Thickness(8, 7, 8, 7), MinHeight = 80, CornerRadius = new CornerRadius(8),
                    Background = sessions.Count == 0 ? Theme.Panel : Theme.Card,
                    BorderThickness = new Thickness(2),
                    BorderBrush = selected ? Theme.Accent : isToday ? Theme.Muted : System.Windows.Media.Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Child = label,
                };
                // A click changes only the selection. Touch redraws, and DayCard shows the new
                // cell.
                cell.MouseLeftButtonUp += (_, _) => { _selWeek = week0; _selDay = day0; Touch(); };
                Grid.SetRow(cell, w + 1);
                Grid.SetColumn(cell, d + 1);
                grid.Children.Add(cell);
            }
        }

        return grid;
    }

    public void DemoWizard(int step, string sport = "ride", bool eventPlan = true)
    {
        // The preset answers are applied only when entering the wizard. Later calls only move the
        // step and clear the preview.
        if (_view != View.Wizard)
        {
            StartWizard();
            _req.Sport = sport;
            // Run and both-sport presets share days equally, aim at a 10 km run and allow two
            // sessions a day.
            if (sport != "ride")
            {
                _req.MainSport = "equal";
                _req.RunGoal = RunGoal.K10;
                _req.TwoSessionDays = true;
                _runs = 3;
            }
            _isEvent = eventPlan;
            _req.Goal = Goal.Climbing;
            _eventDate = PlanRepo.Today.AddDays(108);
            _eventMinutes = 300;
            _req.LongMinutes = 300;
            _req.CurrentHours = 3;
            // Two days are marked not free, at indices 0 and 4, leaving five riding days for four
            // rides.
            _available = [false, true, true, true, false, true, true];
            _rides = 4;
            // A ready-made history, so the experience step shows its summary line without reading
            // any account.
            _history = new TrainingHistory(13, 3.4, 2.2, 135, "Strava");
        }
        // Not clamped here; BuildWizard clamps it to the current step list.
        _step = step;
        _preview = null;
        Go(View.Wizard);
    }

    /// <summary>Build the plan the wizard shows, starting now.</summary>
    public void DemoCreate() => CreateFromWizard();

    /// <summary>
    /// Opens the given plan with the editor's usual selection rules.
    /// </summary>
    public void DemoOpen(TrainingPlan plan) => OpenPlan(plan);

    /// <summary>
    /// Returns to the home screen through Go.
    /// </summary>
    public void DemoHome() => Go(View.Home);

    /// <summary>Show the active plan in the editor.</summary>
    public void DemoOpenActive()
    {
        // Passes the active plan to OpenPlan, which selects today when today falls inside the
        // plan.
        OpenPlan(Core.Plans.Active);
    }
}

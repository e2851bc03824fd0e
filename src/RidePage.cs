/*
 * Shows one of three views chosen by the ride engine's state: setup while idle, live data while
 * riding or paused, and a summary once finished. `Build` picks the view. `Signature` encodes only
 * the values that view reads at build time. Changing values such as power, heart rate and step
 * timing go through the `Update` closure each view installs, which rewrites text blocks created
 * once. The summary can also offer to apply a ramp-test FTP estimate to the profile.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FtpBuilder;

/// <summary>Start, run and finish a workout – trainer control and live data.</summary>
public sealed class RidePage : AppPage
{
    /// <summary>
    /// While riding or paused the key is just the workout name, so pausing does not change it; the
    /// paused label and button text are handled by `Update` instead.
    /// </summary>
    protected override string Signature()
    {
        var engine = Core.Engine;
        var profile = Core.Settings.Profile;
        return engine.State switch
        {
            RideState.Idle => $"idle|{engine.Selected?.Name}|{engine.Selected?.File}|{profile.Ftp}|{Core.Settings.AutoRide}|{Core.Plans.TodayWorkout()?.Name}",
            RideState.Finished => $"finished|{engine.FtpEstimate}|{profile.Ftp}",
            _ => "ride|" + engine.Workout?.Name,
        };
    }

    protected override UIElement Build() => Core.Engine.State switch
    {
        RideState.Idle => BuildIdle(),
        RideState.Finished => BuildSummary(),
        _ => BuildRide(),
    };

    private UIElement BuildIdle()
    {
        var engine = Core.Engine;
        var ble = Core.Ble;
        var workout = engine.Selected;
        var ftp = Core.Settings.Profile.Ftp;

        UIElement selected;
        if (workout == null)
            selected = Ui.Col(8, Ui.Heading(L.T("No workout selected")),
                Ui.Text(L.T("Pick a workout from the list or import a .zwo file."), 14),
                Ui.Btn(L.T("Choose workout"), () => Core.Navigate(2)));
        else
        {
            // A ramp test has no fixed length, so a text range replaces the workout's total time.
            var duration = workout.RampTest ? L.T("about 20–25 min, ride to exhaustion") : Ui.Time(workout.Total);
            selected = Ui.Col(8, Ui.Text(workout.Name, 22, bold: true),
                Ui.Text(L.T("Duration: {0}  •  FTP: {1} W", duration, ftp), 14),
                workout.Description.Length > 0 ? Ui.Muted(L.Description(workout), 12.5) : null,
                new WorkoutChart { Workout = workout, Height = 150 },
                Ui.Row(10, Ui.Btn(L.T("Change workout"), () => Core.Navigate(2)),
                    Ui.Btn(L.T("Export file (.zwo / .fit)"), () => ExportUi.SaveWorkout(workout))));
        }

        UIElement? todayCard = null;
        var today = Core.Plans.TodayWorkout();
        // The plan card is hidden only when today's workout is the very object already selected;
        // an equal but separate instance still shows it.
        if (today != null && !ReferenceEquals(today, workout))
            todayCard = Ui.Card(Ui.Split(Ui.Col(2, Ui.Muted(L.T("TODAY IN YOUR PLAN"), 12), Ui.Text(today.Name, 16, bold: true)),
                Ui.Btn(L.T("Select"), () => engine.Selected = today, primary: true)), 14);
        TextBlock trainerLine = Ui.Text("", 14), liveLine = Ui.Muted("", 13.5), hint = Ui.Muted("", 13);
        // `Start` reads `engine.Selected` at click time rather than the `workout` captured here.
        // Free ride starts the engine with null.
        var start = Ui.Btn(L.T("Start workout"), () => engine.Start(engine.Selected), primary: true);
        // Disabled with no selection; selecting a workout changes the idle signature.
        start.IsEnabled = workout != null;
        start.FontSize = 17;
        start.Padding = new Thickness(28, 13, 28, 13);
        var free = Ui.Btn(L.T("Free ride (no resistance control)"), () => engine.Start(null));
        free.VerticalAlignment = VerticalAlignment.Center;

        Update = () =>
        {
            var link = ble.Trainer;
            // Four trainer states: none, known but not connected (shows its status), connected
            // with control, connected without control.
            trainerLine.Text = link == null ? L.T("Trainer: not connected – resistance will not be controlled")
                : !link.Connected ? L.T("Trainer: {0} – {1}", link.Name, L.Dynamic(link.Status))
                : link.CanControl ? L.T("Trainer: {0} ✓", link.Name) : L.T("Trainer: {0} (no resistance control)", link.Name);
            liveLine.Text = L.T("Power: {0}     Heart rate: {1}     Cadence: {2}",
                ble.Power is int power ? $"{power} W" : "—", ble.HeartRate?.ToString() ?? "—", ble.Cadence?.ToString() ?? "—");
            // The hint is empty without a workout or with auto-ride off. `Pedaling` is tri-state:
            // true means stop and start again, false means start pedalling, null means no power
            // source to detect it.
            hint.Text = workout == null || !Core.Settings.AutoRide ? ""
                : ble.Pedaling == true ? L.T("Stop pedalling for a moment, then start again to begin automatically – or press Start.")
                : ble.Pedaling == false ? L.T("Start pedalling and the workout begins automatically.")
                : L.T("Connect a trainer or power meter to start automatically when you pedal.");
        };

        return Ui.Col(16,
            Ui.Title(L.T("Ride")),
            todayCard!,
            Ui.Card(selected, 18),
            Ui.Card(Ui.Col(6, Ui.Heading(L.T("Devices")), trainerLine, liveLine,
                Ui.Btn(L.T("Connect devices"), () => Core.Navigate(6))), 18),
            Ui.Row(12, start, free),
            hint);
    }

    /// <summary>A metric card; its value and unit text blocks are returned for live updates.</summary>
    private static (Border Card, TextBlock Value, TextBlock Unit) Metric(string label, string unit)
    {
        // Values start as "—" until the first `Update`.
        var value = Ui.Text("—", 52, bold: true);
        var unitText = Ui.Muted(unit, 12.5);
        // Chained assignment centres both the value and the unit.
        value.HorizontalAlignment = unitText.HorizontalAlignment = HorizontalAlignment.Center;
        var labelText = Ui.Muted(label, 12);
        labelText.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = Ui.Col(0);
        stack.Children.Add(labelText);
        stack.Children.Add(value);
        stack.Children.Add(unitText);
        return (Ui.Card(stack, 14), value, unitText);
    }

    private UIElement BuildRide()
    {
        var engine = Core.Engine;
        var ble = Core.Ble;
        var workout = engine.Workout;
        var pausedLabel = Ui.Text("", 15, bold: true, color: Theme.Warn);
        var pausedNote = Ui.Text("", 14, color: Theme.Warn);

        // The four live metrics sit in one row; each card gets a 12 px right margin as spacing.
        var metricRow = new UniformGrid { Rows = 1, Columns = 4 };
        var power = Metric(L.T("POWER"), "W");
        var target = Metric(L.T("TARGET"), "W");
        var heartRate = Metric(L.T("HEART RATE"), "bpm");
        var cadence = Metric(L.T("CADENCE"), "rpm");
        foreach (var card in new[] { power.Card, target.Card, heartRate.Card, cadence.Card })
        {
            card.Margin = new Thickness(0, 0, 12, 0);
            metricRow.Children.Add(card);
        }

        var stepLeft = Metric(L.T("STEP ENDS IN"), "");
        var elapsed = Metric(L.T("ELAPSED"), "");
        var remaining = Metric(L.T("REMAINING"), "");
        // With no workout (free ride) only the elapsed card is shown, in a left-aligned grid
        // capped at 320 px.
        var middleRow = new UniformGrid { Rows = 1, Columns = workout != null ? 3 : 1 };
        foreach (var card in workout != null ? new[] { stepLeft.Card, elapsed.Card, remaining.Card } : new[] { elapsed.Card })
        {
            card.Margin = new Thickness(0, 0, 12, 0);
            middleRow.Children.Add(card);
        }
        if (workout == null) middleRow.MaxWidth = 320;
        middleRow.HorizontalAlignment = workout == null ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;

        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10 };
        var nextText = Ui.Text("", 16);
        var chart = new WorkoutChart { Workout = workout, Height = 240 };
        var intensityText = Ui.Text("", 16, bold: true);
        intensityText.VerticalAlignment = VerticalAlignment.Center;
        // The action is chosen from the engine state when clicked, so the same button pauses or
        // resumes.
        var pause = Ui.Btn(L.T("Pause"), () => { if (engine.State == RideState.Paused) engine.Resume(); else engine.Pause(); }, primary: true);
        pause.MinWidth = 130;
        var finish = Ui.Btn(L.T("Finish"), () =>
        {
            // The ride ends only if the user confirms with OK.
            if (MessageBox.Show(L.T("The activity will be saved to History."), L.T("Finish the ride?"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                engine.Finish();
        });

        Update = () =>
        {
            var paused = engine.State == RideState.Paused;
            var ftp = Core.Settings.Profile.Ftp;
            pausedLabel.Text = paused ? L.T("PAUSED") : "";
            pausedNote.Text = paused && engine.AutoPaused ? L.T("Paused because you stopped pedalling. Pedal to continue.") : "";
            pausedNote.Visibility = pausedNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            pause.Content = paused ? L.T("Resume") : L.T("Pause");

            var livePower = ble.Power;
            var targetPower = engine.Target;
            power.Value.Text = livePower?.ToString() ?? "—";
            // Green when within max(10, 5% of target) watts, using integer division. Target 300
            // gives a tolerance of 15: 286 is green, 284 is off. Target 150 gives 7, raised to 10.
            // A missing value keeps the default colour.
            power.Value.Foreground = livePower is not int lp || targetPower is not int tp ? Theme.Text
                : Math.Abs(lp - tp) <= Math.Max(10, tp / 20) ? Theme.Good : Theme.Off;
            target.Value.Text = targetPower?.ToString() ?? "—";
            // Integer percentage: 250 W at FTP 200 gives 125%. The `ftp > 0` check avoids dividing
            // by zero.
            target.Unit.Text = targetPower is int t && ftp > 0 ? $"W  •  {t * 100 / ftp}% FTP" : "W";
            heartRate.Value.Text = ble.HeartRate?.ToString() ?? "—";
            cadence.Value.Text = ble.Cadence?.ToString() ?? "—";

            var info = engine.StepInfo;
            if (workout != null && info != null)
            {
                stepLeft.Value.Text = Ui.Time(info.Remaining);
                // `Index` is zero-based, so one is added for display.
                stepLeft.Unit.Text = L.T("Step {0}/{1}", info.Index + 1, info.Count);
                // Fraction of the step already done: a 300 s step with 120 s left gives 0.6.
                progress.Value = 1 - (double)info.Remaining / info.Step.Duration;

                var nextStep = info.Index + 1 < workout.Steps.Count ? workout.Steps[info.Index + 1] : null;
                nextText.Text = nextStep == null ? L.T("This is the last step")
                    : nextStep.Free ? L.T("Next: free ride for {0}", Ui.Time(nextStep.Duration))
                    : L.T("Next: {0} W for {1}", (int)(ftp * nextStep.Start * engine.Intensity / 100d), Ui.Time(nextStep.Duration));

                // The chart's inputs are set, then `InvalidateVisual` forces a redraw with them.
                chart.Position = engine.Position;
                chart.Samples = engine.Samples;
                chart.Ftp = ftp;
                chart.Intensity = engine.Intensity;
                chart.InvalidateVisual();
                // Remaining time is the workout total minus the engine position.
                remaining.Value.Text = Ui.Time(workout.Total - engine.Position);
                remaining.Unit.Text = L.T("of {0}", Ui.Time(workout.Total));
                intensityText.Text = L.T("Intensity {0}%", engine.Intensity);
            }
            // Elapsed time updates in free rides too, outside the workout-only block.
            elapsed.Value.Text = Ui.Time(engine.Elapsed);
        };

        // The intensity buttons shift the engine's intensity by 5 points in either direction.
        UIElement? workoutPanel = workout == null ? null : Ui.Col(14, Ui.Card(Ui.Col(10, progress, nextText, chart), 18),
            Ui.Row(14, Ui.Btn("− 5%", () => engine.ChangeIntensity(-5)), intensityText, Ui.Btn("+ 5%", () => engine.ChangeIntensity(5))));

        return Ui.Col(14,
            Ui.Split(Ui.Text(engine.Title, 22, bold: true), pausedLabel),
            pausedNote,
            metricRow,
            middleRow,
            workoutPanel!,
            Ui.Row(12, pause, workout != null ? Ui.Btn(L.T("Skip step"), engine.SkipStep) : null, finish));
    }

    private UIElement BuildSummary()
    {
        var engine = Core.Engine;
        UIElement? intervals = Ui.IntervalDetails(engine.Summary?.Intervals);
        // `LastRide` may be null when saving failed; the upload control is then built with a null
        // id, and an error line appears below.
        var (uploadCard, uploadRefresh) = AppPage.StravaUpload(engine.LastRide?.Id);
        Update = uploadRefresh;
        return Ui.Col(14,
            Ui.Title(L.T("Ride complete")),
            Ui.Text(engine.Title, 18, bold: true),
            intervals != null ? Ui.Card(intervals, 18) : null,
            engine.Summary != null ? Ui.Card(Ui.SummaryTable(engine.Summary), 18) : null,
            engine.Summary is { } summary && Zones.RideBars(summary) is { } bars
                ? Ui.Card(bars, 18) : null,
            engine.LastRide == null ? Ui.Text(L.T("The ride could not be saved to History."), 14, color: Theme.Error) : null,
            engine.Workout is { RampTest: true } ? RampTestResult() : null,
            engine.LastRide is { } lastRide ? Ui.Card(FeelRepo.Editor(lastRide.Id, true), 18) : null,
            uploadCard,
            Core.Strava.IsConnected ? null : Ui.Muted(L.T("Strava is not connected – set it up in the Profile tab."), 12.5),
            Ui.Btn(L.T("Close"), engine.Reset));
    }

    /// <summary>Shows the FTP estimated from a ramp test and offers to apply it to the profile.</summary>
    private static UIElement RampTestResult()
    {
        var engine = Core.Engine;
        var estimate = engine.FtpEstimate;
        var ftp = Core.Settings.Profile.Ftp;
        var box = Ui.Col(8, Ui.Heading(L.T("Ramp test result")));

        if (estimate is not int best)
        {
            Ui.Add(box, Ui.Text(L.T("The test was too short to estimate FTP – it needs at least one minute of riding."), 14), 8);
            return Ui.Card(box, 18);
        }
        if (best is < 50 or > 600)
        {
            Ui.Add(box, Ui.Text(L.T("Estimated FTP: {0} W. That is outside the 50–600 W range, so it was not offered for your profile.", best), 14), 8);
            return Ui.Card(box, 18);
        }

        Ui.Add(box, Ui.Text(L.T("Estimated FTP: {0} W", best), 28, bold: true), 8);
        Ui.Add(box, Ui.Muted(L.T("75% of your best one-minute power. Your profile is set to {0} W.", ftp), 12.5), 8);
        // When the estimate already equals the profile FTP, a confirmation replaces the button.
        Ui.Add(box, best == ftp ? Ui.Text(L.T("Your profile already uses this FTP ✓"), 14)
            : Ui.Btn(L.T("Set FTP to {0} W", best), () =>
            {
                // Compared again at click time, since the profile may have changed after the card
                // was built. The "test" reason is passed only when the value really changes,
                // otherwise null.
                var changed = Core.Settings.Profile.Ftp != best;
                Core.Settings.Profile.Ftp = best;
                Core.ProfileChanged(changed ? "test" : null);
                Core.Message(L.T("FTP set to {0} W", best));
            }, primary: true), 8);
        return Ui.Card(box, 18);
    }
}

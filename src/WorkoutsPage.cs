/*
 * Builds the workouts tab: a cycling browser whose pick sets the engine's selected workout and
 * jumps to the trainer tab, and a running browser that the Bike and Run chips swap in. The local
 * Switch function replaces the shown content and rebuilds the chips. Update refreshes the count
 * text and both browsers. Import hands a chosen .zwo file to Core.Workouts.Import and selects the
 * result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace FtpBuilder;

/// <summary>Browse workouts. Choosing one arms it and opens the Ride page.</summary>
public sealed class WorkoutsPage : AppPage
{
    protected override string Signature() => "workouts";

    protected override UIElement Build()
    {
        var browser = new WorkoutBrowser(workout =>
        {
            Core.Engine.Selected = workout;
            Core.Navigate(Tab.Trainer); // straight to Ride
        }, () => Core.Engine.Selected, true);
        var count = Ui.Muted("", 13);

        RunWorkoutBrowser runs = null;
        var content = new ContentControl { Content = Ui.Col(14, count, browser) };
        // Keeps a reference to the cycling column so switching back to Bike can restore it after
        // the content has been replaced.
        var cycling = (StackPanel)content.Content;
        var sports = new ContentControl();

        var import = Ui.Btn(L.T("Import .zwo file"), Import);

        void Switch(bool running)
        {
            // The running browser is created only on the first switch to Run, so runs can still be
            // null when Update runs.
            if (running && runs == null) runs = new RunWorkoutBrowser(null);
            content.Content = running ? runs : (UIElement)cycling;
            import.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
            // The chips are rebuilt on every switch so their active flags match the current mode.
            sports.Content = Ui.Row(8,
                Ui.Chip(L.T("Bike"), !running, () => Switch(false)),
                Ui.Chip(L.T("Run"), running, () => Switch(true)));
        }

        Switch(false);
        Update = () =>
        {
            // The FTP is formatted with the invariant culture, so a value of 250 always shows as
            // "250".
            count.Text = L.T("{0} workouts from 30 minutes to 5 hours. All targets scale with your FTP ({1} W) – change it in the Profile tab.", Core.Workouts.All.Count, Core.Settings.Profile.Ftp.ToString(System.Globalization.CultureInfo.InvariantCulture));
            browser.Refresh();
            runs?.Refresh();
        };

        return Ui.Col(14,
            Ui.Split(Ui.Title(L.T("Workouts")), import),
            sports,
            content);
    }

    /// <summary>Import a .zwo file — cycling workouts only.</summary>
    private static void Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("Import a workout"),
            Filter = L.T("Zwift workouts") + " (*.zwo)|*.zwo|" + L.T("All files") + " (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var workout = Core.Workouts.Import(dialog.FileName);
            Core.Engine.Selected = workout;
            Core.Message(L.T("Workout imported: {0}", workout.Name));
        }
        catch (Exception ex)
        {
            // If Import throws, the selection stays unchanged and the error is shown as a message.
            Core.Message(L.T("Could not read the file: {0}", ex.Message));
        }
    }
}

using System.Windows;
using Microsoft.Win32;

namespace FtpBuilder;

/// <summary>Saving workouts and plans to files, and the calendar subscription link.</summary>
public static class ExportUi
{
    /// <summary>A workout as .zwo or .fit, chosen by the file type in the dialog.</summary>
    public static void SaveWorkout(Workout w)
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("Export workout"),
            FileName = Export.FileName(w.Name, ".zwo"),
            Filter = L.T("Zwift workout – also TrainerRoad, MyWhoosh, Rouvy") + " (*.zwo)|*.zwo|" + L.T("FIT workout – Garmin, Wahoo") + " (*.fit)|*.fit",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            if (Path.GetExtension(dialog.FileName).Equals(".fit", StringComparison.OrdinalIgnoreCase))
                File.WriteAllBytes(dialog.FileName, Export.Fit(w, DateTimeOffset.UtcNow));
            else File.WriteAllText(dialog.FileName, Export.Zwo(w));
            Core.Message(L.T("Saved: {0}", Path.GetFileName(dialog.FileName)));
        }
        catch (Exception ex) { Core.Message(L.T("Could not save the file: {0}", ex.Message)); }
    }

    /// <summary>The plan's dated sessions as an .ics file, a one-off copy.</summary>
    public static void SaveCalendar(TrainingPlan p)
    {
        var dialog = new SaveFileDialog
        {
            Title = L.T("Save the plan as a calendar"),
            FileName = Export.FileName(p.Name, ".ics"),
            Filter = L.T("Calendar") + " (*.ics)|*.ics",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, Export.Ics(p, Core.Workouts.Find, DateTimeOffset.UtcNow, PlanGenerator.RunInfo));
            Core.Message(L.T("Saved: {0} – open it to add the sessions to your calendar", Path.GetFileName(dialog.FileName)));
        }
        catch (Exception ex) { Core.Message(L.T("Could not save the file: {0}", ex.Message)); }
    }

    /// <summary>Copies the account's calendar link, which follows the active plan.</summary>
    public static async void CopyCalendarLink() =>
        await CopyLink(false, L.T("Calendar link copied. In Google Calendar: Other calendars → + → From URL, and paste it."));

    /// <summary>Replaces the calendar link after a warning: the old one stops working.</summary>
    public static async void NewCalendarLink()
    {
        if (MessageBox.Show(L.T("Make a new calendar link? The old link stops working at once, so calendars subscribed to it stop updating – subscribe them again with the new link."),
                L.T("New link"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await CopyLink(true, L.T("New calendar link copied – the old one no longer works. Paste the new one in your calendar."));
    }

    private static async Task CopyLink(bool renew, string copied)
    {
        try
        {
            Clipboard.SetText((await Core.Account.CalendarLinkAsync(renew)).GetProperty("url").GetString() ?? "");
            Core.Message(copied);
        }
        catch (Exception ex) { Core.Message(L.T("Could not get the calendar link: {0}", ex is HttpRequestException ? L.T("No connection to the server") : L.Dynamic(ex.Message))); }
    }
}

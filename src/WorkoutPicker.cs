/*
 * Shows a modal window with a WorkoutBrowser that has no selection and no delete buttons. Picking
 * a card stores the workout and sets DialogResult, which closes the window and ends ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

/// <summary>Modal dialog that lets the user pick one workout from the whole catalogue; returns null when closed.</summary>
public static class WorkoutPicker
{
    public static Workout? Show(Window? owner, string title)
    {
        Workout? result = null;
        var window = new Window
        {
            Title = title,
            Owner = owner,
            Width = 1120,
            Height = 760,
            Background = Theme.Bg,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var browser = new WorkoutBrowser(workout => { result = workout; window.DialogResult = true; }, () => null, allowDelete: false);
        // The constructor builds no list, so this first Refresh fills it before the window
        // appears.
        browser.Refresh();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { Padding = new Thickness(26), Child = Ui.Col(14, Ui.Title(title), browser) };
        window.Content = scroll;
        window.ShowDialog();
        return result;
    }
}

using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

/// <summary>
/// Modal window wrapping a RunWorkoutBrowser: a pick closes the window and
/// passes the chosen workout back to the caller.
/// </summary>
public static class RunWorkoutPicker
{
    public static RunWorkout? Show(Window owner, string title)
    {
        // Stays null unless the browser reports a pick, so closing the window any other way makes
        // Show return null.
        RunWorkout? picked = null;
        var window = new Window
        {
            Title = title, Owner = owner,
            Width = 760, Height = 700,
            Background = Theme.Bg,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        var browser = new RunWorkoutBrowser(workout =>
        {
            picked = workout;
            // Closing here ends ShowDialog, so the assignment above is already visible when picked
            // is returned.
            window.Close();
        });

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border
        {
            Padding = new Thickness(22),
            Child = Ui.Col(10, Ui.Title(title), browser),
        };
        window.Content = scroll;
        // Blocks until the window closes; picked is read only afterwards.
        window.ShowDialog();
        return picked;
    }
}

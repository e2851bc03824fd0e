/*
 * Builds WPF elements in code for the rest of the program: styled text, stacked panels with
 * spacing, cards, buttons and selectable chips, two-column grids, ride-summary and interval
 * tables, and the Strava images and activity link. Col and Row route every child through Add,
 * which turns the gap into extra leading margin. SummaryTable and IntervalDetails first reduce
 * their data to string rows and then lay them out in a grid. Btn and Chip read the "Primary" style
 * from application resources, so they need a running Application that defines it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FtpBuilder;

public static class Ui
{
    /// <summary>
    /// Negative input shows as zero, and minutes are unpadded below an hour: 125 gives "2:05", 3599
    /// gives "59:59" and 3725 gives "1:02:05".
    /// </summary>
    public static string Time(int seconds)
    {
        var value = Math.Max(0, seconds);
        return value < 3600 ? $"{value / 60}:{value % 60:00}" : $"{value / 3600}:{value % 3600 / 60:00}:{value % 60:00}";
    }

    public static TextBlock Text(string text, double size = 14, bool bold = false, Brush? color = null) =>
        new() { Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = color ?? Theme.Text, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Muted(string text, double size = 12.5) => Text(text, size, color: Theme.Muted);
    public static TextBlock Title(string text) => Text(text, 28, true);
    public static TextBlock Heading(string text) => Text(text, 17, true);

    public static StackPanel Col(double gap, params UIElement[] items) => Stack(Orientation.Vertical, gap, items);
    public static StackPanel Row(double gap, params UIElement[] items) => Stack(Orientation.Horizontal, gap, items);

    static StackPanel Stack(Orientation orientation, double gap, UIElement[] items)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var item in items) Add(panel, item, gap);
        return panel;
    }

    /// <summary>
    /// Null items are skipped, which lets callers pass optional elements. Each child after the
    /// first gets the gap added to its existing top margin (vertical) or left margin (horizontal).
    /// Because the margin is added rather than set, adding the same element again adds the gap
    /// again. Elements that are not FrameworkElements get no gap.
    /// </summary>
    public static void Add(StackPanel panel, UIElement? item, double gap)
    {
        if (item is null) return;
        if (panel.Children.Count > 0 && item is FrameworkElement element)
        {
            var margin = element.Margin;
            element.Margin = panel.Orientation == Orientation.Vertical
                ? new Thickness(margin.Left, margin.Top + gap, margin.Right, margin.Bottom)
                : new Thickness(margin.Left + gap, margin.Top, margin.Right, margin.Bottom);
        }
        panel.Children.Add(item);
    }

    public static Border Card(UIElement child, double padding = 18) =>
        new() { Background = Theme.Card, CornerRadius = new CornerRadius(12), Padding = new Thickness(padding), Child = child };

    /// <summary>
    /// The click handler ignores the event arguments and just invokes the callback.
    /// </summary>
    public static Button Btn(string text, Action click, bool primary = false)
    {
        var button = new Button { Content = text, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        if (primary) button.Style = (Style)Application.Current.FindResource("Primary");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The right and bottom margins space chips apart inside a WrapPanel. A selected chip swaps to
    /// accent background with panel-coloured bold text.
    /// </summary>
    public static Button Chip(string text, bool selected, Action click)
    {
        var button = Btn(text, click);
        button.Padding = new Thickness(13, 6, 13, 6);
        button.FontSize = 13;
        button.Margin = new Thickness(0, 0, 8, 8);
        if (selected)
        {
            button.Background = Theme.Accent;
            button.Foreground = Theme.Panel;
            button.FontWeight = FontWeights.Bold;
        }
        return button;
    }

    /// <summary>
    /// The left element fills the star column, and the right one sizes to its content in the second
    /// column and is centred vertically.
    /// </summary>
    public static Grid Split(UIElement left, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(right, 1);
        if (right is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Each pair becomes an auto-height row with the label in the stretching column and the bold
    /// value right after it.
    /// </summary>
    public static Grid Table(params (string Label, string Value)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Text(rows[i].Label);
            var value = Text(rows[i].Value, bold: true);
            label.Margin = value.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(label, i);
            Grid.SetRow(value, i);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        return grid;
    }

    public static Grid SummaryTable(Summary s)
    {
        List<(string Label, string Value)> rows =
        [
            (L.T("Ride time"), Time(s.Seconds)),
            (L.T("Average power"), $"{s.AvgPower} W"),
            (L.T("Normalized power (NP)"), $"{s.NormalizedPower} W"),
            (L.T("Max power"), $"{s.MaxPower} W"),
            (L.T("Work"), $"{s.Kj} kJ"),
            ("TSS", s.Tss.ToString()),
            (L.T("Average heart rate"), s.AvgHr is { } avgHr ? $"{avgHr} bpm" : "—"),
            (L.T("Max heart rate"), s.MaxHr is { } maxHr ? $"{maxHr} bpm" : "—"),
            (L.T("Average cadence"), s.AvgCadence is { } cad ? $"{cad} rpm" : "—"),
        ];
        // Distance is listed only above 0.05 km. The invariant culture keeps the decimal point a
        // dot whatever the system locale, so 12.34 shows as "12.3 km".
        if (s.DistanceKm > 0.05)
            rows.Add((L.T("Distance"), s.DistanceKm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " km"));
        return Table(rows.ToArray());
    }

    /// <summary>Header and string rows for the interval report, or null when there is no split.</summary>
    internal static (string Header, string[][] Rows)? FormatIntervals(IntervalSummary? intervals)
    {
        // Returns null both for null intervals and for a null or empty item list. Each row holds
        // six strings, with "—" when heart rate is missing.
        if (intervals?.Items is not { Count: > 0 } items) return null;
        var hits = L.T("{0}/{1} intervals hit", intervals.Hits, intervals.Total);
        return (intervals.Faded ? hits + " · " + L.T("power faded") : hits,
            intervals.Items.Select(item => new[] { item.Number.ToString(), Time(item.Seconds), item.Target.ToString(), item.Actual.ToString(), $"{item.Percent}%", item.AvgHr?.ToString() ?? "—" }).ToArray());
    }

    public static UIElement? IntervalDetails(IntervalSummary? intervals)
    {
        if (FormatIntervals(intervals) is not (var header, var data)) return null;
        // These six headers match the six cells of each formatted row, and the column count is
        // taken from this array.
        string[] headers = ["#", L.T("Time"), L.T("Target W"), L.T("Avg W"), L.T("% of target"), L.T("")];

        var grid = new Grid { MaxWidth = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        // Row 0 is drawn bold as the header. Each call appends one row definition, so calls must
        // come in row order starting at 0.
        void AddRow(int row, string[] values)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < values.Length; i++)
            {
                var cell = Text(values[i], 13, row == 0);
                cell.Margin = new Thickness(6, 3, 6, 3);
                cell.TextAlignment = TextAlignment.Right;
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
        }
        foreach (var _ in headers) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddRow(0, headers);
        for (var i = 0; i < data.Length; i++) AddRow(i + 1, data[i]);

        return new Expander { Header = Text(header, 14, true), Content = grid, Foreground = Theme.Text };
    }

    public static string PrivacyUrl => "https://privacy-site.example/privacy?lang=" + (L.Polish ? "pl" : "en");

    public static void OpenUrl(string url)
    {
        // Shell execution hands the URL to the system's default handler. Any exception is caught
        // and reported as a message instead of propagating.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { Core.Message(L.T("Cannot open the browser")); }
    }

    /// <summary>
    /// The pack URI resolves images compiled into the application assembly under Assets.
    /// </summary>
    static BitmapImage Asset(string name) => new(new Uri("pack://application:,,,/Assets/" + name));

    public static Image ConnectWithStrava(Action click)
    {
        var image = new Image { Source = Asset("btn_strava_connect_with_orange.png"), Height = 48, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Cursor = Cursors.Hand };
        // Image has no Click event, so a left mouse-up stands in for it.
        image.MouseLeftButtonUp += (_, _) => click();
        return image;
    }

    public static Image CompatibleWithStrava() =>
        new() { Source = Asset("api_logo_compatible_with_strava_white.png"), Height = 18, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

    public static TextBlock ViewOnStrava(long activityId)
    {
        var link = Text("View on Strava", 14, true, Theme.Strava);
        link.TextDecorations = TextDecorations.Underline;
        link.Cursor = Cursors.Hand;
        link.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Marking the event handled stops it from bubbling to a parent, such as a clickable
        // workout card, which would otherwise react too.
        link.MouseLeftButtonUp += (_, args) => { args.Handled = true; OpenUrl($"https://www.strava.com/activities/{activityId}"); };
        return link;
    }
}

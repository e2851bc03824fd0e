using System;
using System.Linq;

namespace FtpBuilder;

/// <summary>
/// Power and heart-rate zones: which zone a value falls in, the zone tables and the time-in-zone bars.
/// </summary>
public static class Zones
{
    /// <summary>The seven power zones, bounded by the shares of FTP in <see cref="PowerLimits"/>.</summary>
    public static readonly string[] PowerNames =
    {
        "Active recovery", "Endurance", "Tempo", "Threshold", "VO2max", "Anaerobic", "Neuromuscular",
    };
    /// <summary>
    /// Upper bounds as shares of FTP for zones 1 to 6; anything above 1.50 is zone 7.
    /// </summary>
    public static readonly double[] PowerLimits = { 0.55, 0.75, 0.90, 1.05, 1.20, 1.50 };

    // Heart rate zones are counted as a share of the range from resting to maximum.

    /// <summary>The five heart rate zones.</summary>
    public static readonly string[] HrNames = { "Recovery", "Endurance", "Tempo", "Threshold", "Maximum" };
    /// <summary>
    /// Upper bounds for zones 1 to 4; above 0.90 of the range is zone 5.
    /// </summary>
    public static readonly double[] HrLimits = { 0.60, 0.70, 0.80, 0.90 };

    /// <summary>The colours give each bar its place: cool at the bottom, warm at the top.</summary>
    public static readonly System.Windows.Media.Brush[] Colors =
    {
        Theme.B("#8A8F98"), Theme.B("#3B8FF0"), Theme.B("#3FB950"),
        Theme.B("#E3B341"), Theme.B("#F0883E"), Theme.B("#F85149"), Theme.B("#B15DFF"),
    };

    /// <summary>Which power zone a reading falls in, against the athlete's FTP.</summary>
    public static int PowerZone(int watts, int ftp)
    {
        // Math.Max guards against a zero FTP, treating it as 1 W.
        double share = (double)watts / Math.Max(1, ftp);
        for (var z = 0; z < PowerLimits.Length; z++)
            if (share <= PowerLimits[z]) return z;
        return PowerLimits.Length;
    }

    /// <summary>The heart rate at a share of the range from resting to maximum.</summary>
    public static int HrAt(double share, int max, int resting) =>
        (int)Math.Round(resting + share * (max - resting));

    /// <summary>
    /// Zone of a heart rate using the rounded bpm limits, so it matches the table.
    /// </summary>
    public static int HrZone(int hr, int max, int resting)
    {
        for (var z = 0; z < HrLimits.Length; z++)
            if (hr <= HrAt(HrLimits[z], max, resting)) return z;
        return HrLimits.Length;
    }

    /// <summary>A Z1 to Z7 table with the watt range of each zone.</summary>
    public static (string, string)[] PowerTable(int ftp)
    {
        var table = new (string, string)[PowerNames.Length];
        for (var z = 0; z < table.Length; z++)
        {
            // Each zone starts one watt above the previous top, e.g. FTP 250: Z1 up to 138 W, Z2
            // 139 – 188 W.
            int low = z == 0 ? 0 : (int)Math.Round(PowerLimits[z - 1] * ftp) + 1;
            // The last zone has no upper bound and shows the top of the one before it.
            string range = z == table.Length - 1 ? L.T("over {0} W", low - 1) :
                z == 0 ? L.T("up to {0} W", (int)Math.Round(PowerLimits[0] * ftp)) :
                $"{low} – {(int)Math.Round(PowerLimits[z] * ftp)} W";
            table[z] = ($"Z{z + 1}  {L.T(PowerNames[z])}", range);
        }
        return table;
    }

    /// <summary>
    /// Same layout as the power table, using resting-to-maximum limits in bpm.
    /// </summary>
    public static (string, string)[] HrTable(int max, int resting)
    {
        var table = new (string, string)[HrNames.Length];
        for (var z = 0; z < table.Length; z++)
        {
            // E.g. max 190, resting 50: Z1 up to 134 bpm, Z2 135 – 148 bpm.
            int low = z == 0 ? 0 : HrAt(HrLimits[z - 1], max, resting) + 1;
            string range = z == table.Length - 1 ? L.T("over {0} bpm", low - 1) :
                z == 0 ? L.T("up to {0} bpm", HrAt(HrLimits[0], max, resting)) :
                $"{low} – {HrAt(HrLimits[z], max, resting)} bpm";
            table[z] = ($"Z{z + 1}  {L.T(HrNames[z])}", range);
        }
        return table;
    }

    /// <summary>
    /// A bar per zone, scaled to the largest zone. Time and share sit on the right in their own column.
    /// </summary>
    public static System.Windows.UIElement? Bars(string title, int[] seconds, string[] names)
    {
        // A null or all-zero array yields no element; this also keeps the divisions below away
        // from zero.
        if (seconds is null || seconds.Sum() == 0) return null;
        int total = seconds.Sum(), highest = seconds.Max();
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(150) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(110) });
        // Extra seconds or names beyond the shorter array are ignored; Colors has seven entries,
        // enough for both zone sets.
        for (var z = 0; z < Math.Min(seconds.Length, names.Length); z++)
        {
            grid.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
            var label = Ui.Text($"Z{z + 1}  {L.T(names[z])}", 12.5);
            var bar = new System.Windows.Controls.Border
            {
                Height = 12, CornerRadius = new(3), Background = Colors[z],
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Width = Math.Max(seconds[z] > 0 ? 3 : 0, 260d * seconds[z] / highest),
            };
            // Integer division truncates, so the percentages can sum to less than 100.
            var time = Ui.Text($"{Ui.Time(seconds[z])}   {seconds[z] * 100 / total}%", 12.5,
                seconds[z] > 0);
            time.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var cells = new System.Windows.UIElement[] { label, bar, time };
            for (var l = 0; l < cells.Length; l++)
            {
                var cell = cells[l];
                ((System.Windows.FrameworkElement)cell).Margin = new(0, 3, 8, 3);
                ((System.Windows.FrameworkElement)cell).VerticalAlignment = System.Windows.VerticalAlignment.Center;
                System.Windows.Controls.Grid.SetRow(cell, z);
                System.Windows.Controls.Grid.SetColumn(cell, l);
                grid.Children.Add(cell);
            }
        }
        grid.MaxWidth = 560;
        grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        return Ui.Col(6, Ui.Text(title, 14, true), grid);
    }

    /// <summary>
    /// Power and heart rate next to each other.
    /// </summary>
    public static System.Windows.UIElement? RideBars(Summary s)
    {
        var power = Bars(L.T("Time in power zones"), s.PowerZones, PowerNames);
        var heart = Bars(L.T("Time in heart-rate zones"), s.HrZones, HrNames);
        // Null only when both zone sets are empty; otherwise Ui.Col gets whichever is present.
        return power is null && heart is null ? null : Ui.Col(14, power, heart);
    }
}

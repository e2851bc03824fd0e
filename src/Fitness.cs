/*
 * Turns activities into a daily training-load series and draws such series as a WPF line chart.
 * Series sums activity TSS per date, then walks every day from the first activity to today,
 * updating exponentially weighted fitness and fatigue for all sports and for runs alone, keeping
 * only a trailing window. FormWord maps a form value to a localized phrase. LineChart scales all
 * its series into one shared vertical range and renders each as a line or filled area.
 */
namespace FtpBuilder;

public sealed record FitnessDay(DateOnly Date, int Tss, double Fitness, double Fatigue, double Form,
                                int RunTss = 0, double RunFitness = 0, double RunFatigue = 0, double RunForm = 0);

public static class Fitness
{
    /// <summary>Performance Management Chart (Coggan): exponentially weighted averages over 42 days (Fitness) and 7 days (Fatigue).
    /// Time constants: Fitness 42 days, Fatigue 7 days; Form = yesterday's Fitness − yesterday's Fatigue (Coggan's convention).
    /// The TSS of several activities on one day is summed; a day without activity counts as 0, so Form approaches 0 over quiet days.</summary>
    public static List<FitnessDay> Series(IReadOnlyList<Activity> rides, int ftp, DateOnly today, int days)
    {
        // Only activities with a duration count; a null TSS adds 0, and the run sum takes only
        // activities whose Sport is exactly "run".
        var daily = rides.Where(r => r.HasDuration)
                         .GroupBy(r => r.Date)
                         .ToDictionary(g => g.Key, g => (
                             Tss: g.Sum(r => r.Tss(ftp) ?? 0),
                             RunTss: g.Where(r => r.Sport == "run").Sum(r => r.Tss(ftp) ?? 0)));
        // With no qualifying activity there is no start date, so an empty list is returned.
        if (daily.Count == 0) return new();

        var start = daily.Keys.Min();
        var series = new List<FitnessDay>();
        double fitness = 0, fatigue = 0, runFitness = 0, runFatigue = 0;
        // The recurrence starts at the earliest activity rather than the window start, so earlier
        // days still build up fitness and fatigue; a start after today yields no days.
        for (var day = start; day <= today; day = day.AddDays(1))
        {
            // Captured before today's update, so form reflects the previous day's values.
            var formBefore = fitness - fatigue;
            var runFormBefore = runFitness - runFatigue;
            // A date without activities yields the default tuple, so both loads are 0.
            var (tss, runTss) = daily.GetValueOrDefault(day);
            // Each day moves the average 1/42 of the way toward that day's TSS; e.g. fitness 50
            // with TSS 92 becomes 50 + 42/42 = 51.
            fitness += (tss - fitness) / 42.0;
            fatigue += (tss - fatigue) / 7.0;
            runFitness += (runTss - runFitness) / 42.0;
            runFatigue += (runTss - runFatigue) / 7.0;
            // Keeps the last `days` days ending today; e.g. days = 7 keeps today and the six days
            // before it.
            if (day > today.AddDays(-days))
                series.Add(new FitnessDay(day, tss, fitness, fatigue, formBefore,
                                           runTss, runFitness, runFatigue, runFormBefore));
        }
        return series;
    }

    /// <summary>A description of the Form (TSB) state.</summary>
    public static string FormWord(double form)
    {
        // Bands are tested from the top down, so each value lands in the first band it exceeds;
        // exactly 5 reads as balanced.
        if (form > 15) return L.T("very fresh – you may be losing fitness");
        if (form > 5) return L.T("fresh – good for a test or an event");
        if (form > -10) return L.T("balanced");
        if (form > -30) return L.T("building – normal during hard training");
        return L.T("very tired – take an easy day");
    }
}

/// <summary>A line chart of several series.</summary>
public sealed class LineChart : System.Windows.FrameworkElement
{
    public IReadOnlyList<Series> Lines { get; set; } = [];
    public bool ZeroLine { get; set; }
    public string LeftLabel { get; set; } = "";
    public string RightLabel { get; set; } = "";

    public sealed record Series(IReadOnlyList<double> Values, System.Windows.Media.Brush Color,
                                double Thickness = 2, bool Steps = false, bool Fill = false);

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        // The bottom 16 pixels are reserved for the labels.
        double w = ActualWidth, h = ActualHeight - 16;
        var values = Lines.SelectMany(l => l.Values).ToList();
        if (w <= 0 || h <= 0 || values.Count == 0) return;
        double dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        System.Windows.Media.FormattedText Label(string text) =>
            new(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"),
                11, Theme.Muted, dpi);
        double min = values.Min(), max = values.Max();
        if (ZeroLine) min = Math.Min(min, 0);
        // A flat series would make max − min zero and divide by zero in Y.
        if (max - min < 1) max = min + 1;
        // Adds 8% headroom on both sides; e.g. values 0 to 50 give pad 4 and a range of −4 to 54.
        double pad = (max - min) * 0.08;
        min -= pad; max += pad;
        double Y(double v) => h * (1 - (v - min) / (max - min));

        if (ZeroLine && min < 0)
        {
            var pen = new System.Windows.Media.Pen(Theme.Line, 1);
            pen.Freeze();
            dc.DrawLine(pen, new System.Windows.Point(0, Y(0)), new System.Windows.Point(w, Y(0)));
        }
        foreach (var line in Lines)
        {
            int n = line.Values.Count;
            // Each series spans the full width regardless of the others' lengths.
            double X(int i) => n == 1 ? w : i * w / (n - 1);
            if (n == 0) continue;

            var geo = new System.Windows.Media.StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new System.Windows.Point(0, Y(line.Values[0])), line.Fill, line.Fill);
                for (int i = 1; i < n; i++)
                {
                    // In step mode a horizontal segment at the previous value precedes the jump to
                    // the new one.
                    if (line.Steps) ctx.LineTo(new System.Windows.Point(X(i), Y(line.Values[i - 1])), true, true);
                    ctx.LineTo(new System.Windows.Point(X(i), Y(line.Values[i])), true, true);
                }
                // A single value becomes a flat line across the whole width.
                if (n == 1) ctx.LineTo(new System.Windows.Point(w, Y(line.Values[0])), true, true);
                if (line.Fill)
                {
                    // Unstroked segments down to the baseline and back close the shape into an
                    // area.
                    ctx.LineTo(new System.Windows.Point(w, h), false, false);
                    ctx.LineTo(new System.Windows.Point(0, h), false, false);
                }
            }
            geo.Freeze();
            var stroke = new System.Windows.Media.Pen(line.Color, line.Thickness) { LineJoin = System.Windows.Media.PenLineJoin.Round };
            stroke.Freeze();
            System.Windows.Media.Brush? fill = null;
            if (line.Fill) { fill = line.Color.Clone(); fill.Opacity = 0.18; fill.Freeze(); }
            // Filled series get an 18%-opacity copy of their color and no outline; others get only
            // the stroke.
            dc.DrawGeometry(fill, line.Fill ? null : stroke, geo);
        }
        dc.DrawText(Label(LeftLabel), new System.Windows.Point(0, h + 2));
        var right = Label(RightLabel);
        dc.DrawText(right, new System.Windows.Point(w - right.Width, h + 2));
    }
}

/*
 * Draws a workout's power profile: each step as a filled shape from its start to end fraction of
 * FTP scaled by Intensity, free steps as grey blocks, a dashed FTP line, an optional recorded
 * power trace and an optional position marker. All properties are plain CLR properties, so setting
 * them does not redraw the chart until InvalidateVisual is called.
 */
using System.Windows;
using System.Windows.Media;

namespace FtpBuilder;

public sealed class WorkoutChart : FrameworkElement
{
    public Workout? Workout { get; set; }
    public int Intensity { get; set; } = 100;
    public int? Position { get; set; }
    public IReadOnlyList<Sample>? Samples { get; set; }
    public int Ftp { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (Workout is not { } workout || width <= 0 || height <= 0) return;
        // Clamped to at least 1 so X never divides by zero.
        var total = Math.Max(1, workout.Total);
        var scale = Intensity / 100.0;
        // The vertical range reaches at least 130% of FTP, with 15% headroom above the peak. A 1.5
        // peak at 100% intensity gives a top of 1.725.
        var top = Math.Max(1.3, workout.Peak * scale * 1.15);

        double X(double seconds) => seconds / total * width;
        double Y(double fraction) => height * (1 - Math.Clamp(fraction / top, 0, 1));

        var t = 0;
        foreach (var step in workout.Steps)
        {
            var x1 = X(t);
            var x2 = X(t + step.Duration);
            if (step.Free)
            {
                // Free steps always reach 50% of FTP, regardless of Intensity.
                dc.DrawRectangle(Theme.B("#558A8F98"), null, new Rect(x1, Y(.5), x2 - x1, height - Y(.5)));
            }
            else
            {
                var area = new StreamGeometry();
                using (var context = area.Open())
                {
                    context.BeginFigure(new Point(x1, height), true, true);
                    context.LineTo(new Point(x1, Y(step.Start * scale)), false, false);
                    context.LineTo(new Point(x2, Y(step.End * scale)), false, false);
                    context.LineTo(new Point(x2, height), false, false);
                }
                area.Freeze();
                // The zone colour uses the unscaled average of start and end.
                dc.DrawGeometry(Theme.Zone((step.Start + step.End) / 2), null, area);
            }
            t += step.Duration;
        }

        var ftpPen = new Pen(Theme.B("#99FFFFFF"), 1) { DashStyle = new DashStyle([5, 5], 0) };
        ftpPen.Freeze();
        dc.DrawLine(ftpPen, new Point(0, Y(1)), new Point(width, Y(1)));

        if (Samples is { Count: > 1 } samples && Ftp > 0)
        {
            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                // Sample positions use the same seconds axis as the steps, and a missing power
                // value is drawn at zero.
                ctx.BeginFigure(new Point(X(samples[0].Pos), Y((samples[0].Power ?? 0) / (double)Ftp)), false, false);
                for (var i = 1; i < samples.Count; i++)
                    ctx.LineTo(new Point(X(samples[i].Pos), Y((samples[i].Power ?? 0) / (double)Ftp)), true, true);
            }
            line.Freeze();
            var pen = new Pen(Brushes.White, 1.6);
            pen.Freeze();
            dc.DrawGeometry(null, pen, line);
        }

        if (Position is { } position)
        {
            var pen = new Pen(Brushes.White, 2);
            pen.Freeze();
            dc.DrawLine(pen, new Point(X(position), 0), new Point(X(position), height));
        }
    }
}

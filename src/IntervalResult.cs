/*
 * Holds one work interval's target and actual watts, derives a rounded percentage, and judges
 * whether it was hit.
 */
namespace FtpBuilder;

/// <summary>Summary of a single work interval.</summary>
public sealed record IntervalResult(int Number, int Seconds, int TargetWatts, int ActualWatts, int Start)
{
    public int Percent => TargetWatts > 0 ? (int)Math.Round(ActualWatts * 100.0 / TargetWatts) : 0;
    public bool Hit => Percent >= (Seconds < 60 ? 85 : 93);
}

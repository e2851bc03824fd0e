using System.Windows.Media;

namespace FtpBuilder;

/// <summary>
/// Display text for a planned day's sessions: icons, names and weekly totals.
/// </summary>
public static class PlanText
{
    /// <summary>
    /// The day icons: bicycle and runner.
    /// </summary>
    public const string RideIcon = "\U0001F6B4";
    public const string RunIcon = "\U0001F3C3";
    /// <summary>
    /// The ride icon is used for anything that is not "run".
    /// </summary>
    public static string Icon(string sport) => sport == "run" ? RunIcon : RideIcon;

    public static string Name(PlanSession s) =>
        s.Sport == "run" && RunWorkoutLibrary.Find(s.Name) is { } run ? run.DisplayName : s.Name;

    public static string Labelled(PlanSession s) => Icon(s.Sport) + " " + Name(s);

    /// <summary>
    /// Lines for a week's cycling and running totals, cycling first; running only
    /// appears once there is any to show. A week with neither still gets the cycling line.
    /// </summary>
    public static IEnumerable<string> TotalLines(WeekTotals totals)
    {
        // The cycling line shows when there is cycling, or when there is no running at all, so an
        // empty week still gets one line.
        if (totals.Ride.Minutes > 0 || totals.Run.Minutes == 0)
            yield return $"{RideIcon} {PlanGenerator.Hours(totals.Ride.Minutes)}  •  TSS {totals.Ride.Load}";
        if (totals.Run.Minutes > 0)
            yield return $"{RunIcon} {PlanGenerator.Hours(totals.Run.Minutes)}  •  rTSS {totals.Run.Load}";
    }

    /// <summary>The running threshold, with a 5:00 fallback — one place for every surface that prints a run target.</summary>
    public static int RunThreshold =>
        Core.Settings.Profile.RunProfile.ThresholdPace is > 0 and var t ? t : 300;

    /// <summary>Running badges: the same blue on the workout badge, the weekly headline and the day popup.</summary>
    public static readonly Brush RunBrush = new SolidColorBrush(Color.FromRgb(0x4D, 0xA3, 0xFF));
}

/// <summary>
/// A week's amounts — cycling and running, ride first.
/// </summary>
public sealed record WeekTotals((int Minutes, int Load) Ride, (int Minutes, int Load) Run)
{
    /// <summary>Total minutes, cycling and running together.</summary>
    public int Minutes => Ride.Minutes + Run.Minutes;
}

/// <summary>
/// One concrete run session, sized for the running day's facts line.
/// </summary>
public sealed record RunSessionInfo(string Name, int Minutes, int Rtss, string Description);

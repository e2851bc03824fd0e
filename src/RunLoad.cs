/*
 * Scores a run as a training load, derives zone boundaries and converts paces to and from text.
 * Score uses pace against threshold pace when both are known. Otherwise it uses heart rate against
 * a threshold heart rate, and it returns null when neither can be used.
 */
namespace FtpBuilder;

public sealed record RunProfile(int? ThresholdPace = null, int? Lthr = null)
{
}
// Score: running load — pace vs threshold pace first, heart rate fallback.
public static class RunLoad
{
	/// <summary>
	/// Paces are seconds per km, so the cuts descend: threshold 300 gives 352, 333, 315, 300, 283.
	/// </summary>
	public static int[] PaceZoneCuts(int threshold) => new[] { 0.85, 0.9, 0.95, 1.0, 1.06 }.Select(ratio => (int)Math.Floor(threshold / ratio)).ToArray();
	public static int[] HrZoneCuts(int threshold) => new[] { 0.80, 0.89, 0.95, 1.0, 1.06 }.Select(ratio => (int)Math.Ceiling(threshold * ratio)).ToArray();
	public static int? ThresholdHr(int? lthr, int maxHr, int restingHr)
		=> lthr is > 0 ? lthr : maxHr > restingHr ? Round(restingHr + 0.85 * (maxHr - restingHr)) : null;
	public static (int Load, string Source)? Score(int seconds, double? pace, double? grade, int? avgHr, RunProfile runProfile, int maxHr, int restingHr)
	{
		// Load is hours times intensity squared times 100: 3600 s at intensity 1 gives 100.
		int Tss(double intensity) => Round(seconds * intensity * intensity / 36.0);
		if (seconds <= 0) return null;
		if (pace is > 0 and var value && double.IsFinite(value)
			&& runProfile.ThresholdPace is > 0 and var paceThreshold)
			return (Tss(PaceIntensity(paceThreshold, value, grade)), "pace");
		if (ThresholdHr(runProfile.Lthr, maxHr, restingHr) is not { } hrThreshold || hrThreshold <= restingHr || avgHr is not { } heart || heart <= restingHr)
			return null;
		return (Tss(Math.Min(1.2, (double)(heart - restingHr) / (hrThreshold - restingHr))), "heart_rate");
	}
	internal static double PaceIntensity(int threshold, double pace, double? grade)
	{
		var gradeFactor = grade is { } value && double.IsFinite(value)
			? 1 + 0.045 * Math.Clamp(value, -10, 20)
			: 1;
		return Math.Min(1.5, threshold / pace * gradeFactor);
	}
	public static int? ParsePace(string text)
	{
		var match = System.Text.RegularExpressions.Regex.Match(text.Trim(), "^([0-9]{1,2}):([0-5][0-9])$");
		if (!match.Success) return null;
		var seconds = int.Parse(match.Groups[1].Value) * 60 + int.Parse(match.Groups[2].Value);
		// Accepts only 2:00 to 20:00 per km.
		return seconds is >= 120 and <= 1200 ? seconds : null;
	}
	private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
	public static string PaceText(double? pace)
	{
		if (pace is not (> 0) || !double.IsFinite(pace.Value)) return "—";
		var value = (int)Math.Round(pace.Value, MidpointRounding.AwayFromZero);
		return $"{value / 60}:{value % 60:00}";
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace FtpBuilder;

/// <summary>One run step — the building block of a bundled run workout.</summary>
/// <param name="Seconds">Timed length; 0 when the step is distance-fixed.</param>
/// <param name="Meters">Distance target; 0 when the step is time-based.</param>
/// <param name="PacePercent">Pace as a share of threshold pace (seconds per kilometre); higher is slower.</param>
/// <param name="Grade">Incline grade, or 0 for flat.</param>
/// <param name="Kind">The step's kind.</param>
public sealed record RunStep(int Seconds, int Meters, int PacePercent, int Grade, string Kind)
{
    /// <summary>Seconds per kilometre at the given threshold pace.</summary>
    public double Pace(int threshold) => threshold * PacePercent / 100.0;

    /// <summary>km/h at the given threshold pace.</summary>
    public double Speed(int threshold) => 3600.0 / Pace(threshold);

    /// <summary>How long the step lasts: its timed length, else its distance at this pace.</summary>
    public double Duration(int threshold) => Meters != 0 ? Meters * Pace(threshold) / 1000 : Seconds;

    /// <summary>How far the step covers: its distance, else its timed length at this pace.</summary>
    public double Distance(int threshold) => Meters != 0 ? Meters / 1000.0 : Seconds / Pace(threshold);
}

/// <summary>
/// A bundled run workout made of steps pitched against running threshold pace.
/// Carries both English and Polish names and descriptions.
/// </summary>
public sealed record RunWorkout(string Id, string Sport, string Category,
                                string Name, string NamePl,
                                string Description, string DescriptionPl,
                                IReadOnlyList<RunStep> Steps)
{
    /// <summary>
    /// Chosen on every read, so switching L.Polish changes the shown text without rebuilding the
    /// workout.
    /// </summary>
    public string DisplayName => L.Polish ? NamePl : Name;
    public string DisplayDescription => L.Polish ? DescriptionPl : Description;

    /// <summary>Summed timed length of the steps, in seconds.</summary>
    public int TimedSeconds => Steps.Sum(s => s.Seconds);

    /// <summary>Summed fixed distance of the steps, in metres.</summary>
    public int FixedMeters => Steps.Sum(s => s.Meters);

    /// <summary>Total length of the workout at the given threshold pace, in seconds.</summary>
    public int Duration(int threshold) =>
        (int)Math.Round(Steps.Sum(s => s.Duration(threshold)), MidpointRounding.AwayFromZero);

    /// <summary>Total distance of the workout at the given threshold pace, in kilometres.</summary>
    public double Distance(int threshold) => Steps.Sum(s => s.Distance(threshold));

    /// <summary>TSS estimate: hours × Pace-derived IF² × 100 — the running stimulus scale.</summary>
    public int Load(int threshold) => (int)Math.Round(Steps.Sum(s =>
    {
        // Intensity is worked out per step, so steps with different pace or grade each add their
        // own load.
        var intensity = RunLoad.PaceIntensity(threshold, s.Pace(threshold), s.Grade);
        // Seconds / 3600 × IF² × 100 reduces to seconds × IF² / 36. For example, 3600 s at IF 1.0
        // gives 100, and 1800 s at IF 0.9 gives 40.5. Rounding happens once on the summed total,
        // so per-step fractions are not lost.
        return s.Duration(threshold) * intensity * intensity / 36.0;
    }), MidpointRounding.AwayFromZero);
}

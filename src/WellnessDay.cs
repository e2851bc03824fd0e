namespace FtpBuilder;

/// <summary>
/// How the day felt: heart-rate variability, resting heart rate, sleep, readiness and the subjective scores
/// (soreness, fatigue, stress, mood).
/// </summary>
public sealed class WellnessDay
{
    /// <summary>
    /// An explicit parameterless constructor, which serialisers that build objects this way can
    /// use.
    /// </summary>
    public WellnessDay() { }

    public string Id { get; set; } = "";
    public double? Hrv { get; set; }
    public double? HrvSdnn { get; set; }
    public int? RestingHr { get; set; }
    public int? SleepSecs { get; set; }
    public double? SleepScore { get; set; }
    public double? Readiness { get; set; }
    public int? Soreness { get; set; }
    public int? Fatigue { get; set; }
    public int? Stress { get; set; }
    public int? Mood { get; set; }
    /// <summary>
    /// Only measured values count; the subjective scores alone do not make a day with data.
    /// </summary>
    public bool HasData =>
        Hrv.HasValue || RestingHr.HasValue || SleepSecs.HasValue ||
        Readiness.HasValue || SleepScore.HasValue;
    /// <summary>Where the values came from.</summary>
    public string? Source { get; set; }

    /// <summary>Fills the empty measurements from another record; the subjective scores and the source stay as they are.</summary>
    public WellnessDay FillFrom(WellnessDay other) => new()
    {
        Id = Id,
        Hrv = Hrv ?? other.Hrv, HrvSdnn = HrvSdnn ?? other.HrvSdnn,
        RestingHr = RestingHr ?? other.RestingHr, SleepSecs = SleepSecs ?? other.SleepSecs,
        SleepScore = SleepScore ?? other.SleepScore,
        Readiness = Readiness ?? other.Readiness, Soreness = Soreness, Fatigue = Fatigue,
        Stress = Stress, Mood = Mood, Source = Source,
    };
}

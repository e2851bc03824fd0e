namespace FtpBuilder;

public sealed record Sample(int Pos, int? Power, int? Hr, int? Cadence, double Distance);

public sealed record Summary(int Seconds, int AvgPower, int NormalizedPower, int MaxPower,
    int? AvgHr, int? MaxHr, int? AvgCadence, int Kj, int Tss, double DistanceKm,
    int[]? PowerZones = null, int[]? HrZones = null, IntervalSummary? Intervals = null);

/// <summary>
/// Remaining is a count of seconds, so a step's progress shows as Index of Count with the seconds
/// still to go.
/// </summary>
public sealed record StepInfo(int Index, int Count, Step Step, int Remaining);

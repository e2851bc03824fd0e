/*
 * Immutable records that carry recorded samples, the totals and zone arrays of a finished session,
 * and a step's place in a workout. Optional fields default to null or zero.
 */
namespace FtpBuilder;

public sealed record Sample(int Pos, int? Power, int? Hr = null, int? Cadence = null, double Distance = 0);

public sealed record Summary(int Seconds, int AvgPower, int NormalizedPower, int MaxPower,
    int? AvgHr = null, int? MaxHr = null, int? AvgCadence = null, int Kj = 0, int Tss = 0, double DistanceKm = 0,
    int[]? PowerZones = null, int[]? HrZones = null, IntervalSummary? Intervals = null);

public sealed record StepInfo(int Index, int Count, Step Step, int Remaining);

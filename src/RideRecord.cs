namespace FtpBuilder;

/// <summary>One recorded ride, saved next to its .tcx.</summary>
public sealed record RideRecord(
    string Id,
    string Title,
    long StartEpoch,
    Summary Summary,
    bool Uploaded,
    long? StravaActivityId = null,
    bool Remote = false,
    string? Source = null,
    string? App = null,
    string? Date = null,
    string Sport = "ride",
    double? PaceSecondsPerKm = null,
    double? GradePercent = null);

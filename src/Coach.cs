using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>One change inside a proposal.</summary>
public sealed class CoachChange
{
    /// <summary>
    /// Dates are kept as strings, and only the shown defaults apply when a field is absent from the
    /// JSON.
    /// </summary>
    public string Date { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Category { get; set; }
    public int? Minutes { get; set; }
    public string? ToDate { get; set; }
    public string? Sport { get; set; }
}

public sealed class CoachPlan
{
    public string Goal { get; set; } = "ftp";
    public string? EventDate { get; set; }
    public string Level { get; set; } = "intermediate";
    public double? CurrentHours { get; set; }
    public double? RunCurrentHours { get; set; }
    /// <summary>
    /// Empty by default; anything reading it by weekday index has to handle a shorter array.
    /// </summary>
    public bool[] Days { get; set; } = Array.Empty<bool>();
    /// <summary>
    /// LongDay and RunLongDay are day indexes whose meaning is fixed by the code that reads Days
    /// and RunDays.
    /// </summary>
    public int LongDay { get; set; } = 5;
    public int WeekdayMinutes { get; set; } = 60;
    public int LongMinutes { get; set; } = 90;
    public int Weeks { get; set; } = 8;
    public bool TwoSessionDays { get; set; }
    public bool RampTest { get; set; } = true;
    public string StartDate { get; set; } = "";
    public string Sport { get; set; } = "ride";
    public string MainSport { get; set; } = "equal";
    public string RunGoal { get; set; } = "fitness";
    public string RunLevel { get; set; } = "intermediate";
    public bool[] RunDays { get; set; } = Array.Empty<bool>();
    public int RunLongDay { get; set; } = 6;
    public int RunWeekdayMinutes { get; set; } = 40;
    public int RunLongMinutes { get; set; } = 75;
}

public sealed class CoachProposal
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Notes { get; set; }
    public string? Section { get; set; }
    public long? Base { get; set; }
    /// <summary>
    /// Profile and Edit stay raw JsonElement values, so their shape is checked only where they are
    /// read, not when deserialized.
    /// </summary>
    public Dictionary<string, JsonElement>? Profile { get; set; }
    public CoachPlan? Plan { get; set; }
    /// <summary>
    /// Starts as an empty list, so a proposal without changes still deserializes to an empty list
    /// when the field is missing.
    /// </summary>
    public List<CoachChange> Changes { get; set; } = new();
    public JsonElement? Edit { get; set; }
    public string? Revision { get; set; }
    public List<string>? Preview { get; set; }
    public Race? RacePreview { get; set; }
}

public sealed class CoachMessage
{
    /// <summary>
    /// Defaults to "user", so a message with no Role in its JSON is treated as the user's.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Text { get; set; } = "";
    public long Time { get; set; }
    public CoachProposal? Proposal { get; set; }
    public string? Scope { get; set; }
    public string Status { get; set; } = "";
    public List<string>? Lines { get; set; }
}

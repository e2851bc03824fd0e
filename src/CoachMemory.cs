/*
 * Holds fixed lookup tables and label mappings for the coach's memory sections, profile fields and
 * change kinds, and turns proposed profile updates into display lines. Describe keeps only entries
 * whose key appears in ProfileFields, silently dropping unknown keys, and emits each as "label ·
 * value" in the dictionary's enumeration order. Format renders each value, and a null dictionary
 * yields an empty list. NoteLimit and Sections are only declared here, and ChangeLabel maps every
 * unrecognised kind to a generic label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>Boundaries around the coach's approved long-term memory.</summary>
internal static class CoachMemory
{
    /// <summary>Upper bound for each approved memory section.</summary>
    public const int NoteLimit = 8000;

    /// <summary>Maps each stored section key to its display label.</summary>
    public static readonly IReadOnlyDictionary<string, string> Sections =
        new Dictionary<string, string>
        {
            ["seasonGoal"] = "Season goal",
            ["events"] = "Events",
            ["health"] = "Health and injuries",
            ["timeEquipment"] = "Time and equipment",
            ["preferences"] = "Preferences",
            ["discussion"] = "Conversation agreements",
        };

    /// <summary>Supplies the user-facing names used when reviewing profile updates.</summary>
    public static readonly IReadOnlyDictionary<string, string> ProfileFields =
        new Dictionary<string, string>
        {
            ["weightKg"] = "Weight (kg)",
            ["maxHr"] = "Max heart rate",
            ["restingHr"] = "Resting heart rate",
            ["lthr"] = "Cycling threshold heart rate",
            ["trainingDays"] = "Training days",
            ["trainingMinutes"] = "Training time (min/week)",
            ["trainer"] = "Trainer",
            ["powerMeter"] = "Power meter",
            ["hrMonitor"] = "Heart rate monitor",
            ["treadmill"] = "Treadmill",
            ["thresholdPace"] = "Threshold pace (s/km)",
            ["maxTreadmillSpeed"] = "Treadmill speed limit (0.1 km/h)",
            ["maxTreadmillIncline"] = "Treadmill incline limit (%)",
        };

    /// <summary>Maps a change kind to the label shown to the user.</summary>
    internal static string ChangeLabel(string kind) => kind switch
    {
        "ftp" => "FTP updated",
        "profile" => "Profile updated",
        "notes" => "Coach notes updated",
        "race_add" => "Race added",
        "race_edit" => "Race updated",
        "race_remove" => "Race removed",
        "plan_days" => "Plan updated",
        "plan_created" => "Plan created",
        "plan_unavailable" => "Time away added",
        "plan_rebuild" => "Plan rebuilt",
        _ => "AI change",
    };

    /// <summary>Presents proposed profile values without speaking internal property names to the user.</summary>
    public static List<string> Describe(IReadOnlyDictionary<string, JsonElement>? fields)
        => fields is null ? [] :
           fields.Where(entry => ProfileFields.ContainsKey(entry.Key))
                 .Select(entry => $"{L.T(ProfileFields[entry.Key])} · {Format(entry.Value)}")
                 .ToList();

    /// <summary>
    /// Renders a value according to its JSON kind. An array is treated as a per-day flag list: each
    /// element that is JSON true with index below 7 has its index passed to L.Day, and the results
    /// are joined with ", ". For example, [true, false, true] keeps indices 0 and 2, while false,
    /// non-boolean and index-7-or-later entries are skipped, so an all-false array gives an empty
    /// string. Null, true and false map to fixed words, and any other kind falls back to
    /// JsonElement.ToString, which gives the raw text of numbers and the unquoted text of strings.
    /// </summary>
    private static string Format(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => string.Join(", ", value.EnumerateArray()
            .Select((day, index) => new { day, index })
            .Where(entry => entry.day.ValueKind == JsonValueKind.True && entry.index < 7)
            .Select(entry => L.Day(entry.index))),
        JsonValueKind.Null => L.T("Cleared"),
        JsonValueKind.True => L.T("Yes"),
        JsonValueKind.False => L.T("No"),
        _ => value.ToString(),
    };
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace FtpBuilder;

/// <summary>
/// A configured plan week. Days use the same indexes throughout: 0 = Monday…6 =
/// Sunday.
/// </summary>
public sealed class PlanWeek
{
    public string Label { get; set; } = "";
    /// <summary>
    /// An off week the coach inserted between training blocks.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CoachBreak { get; set; }
    /// <summary>
    /// Always seven entries, indexed 0 = Monday…6 = Sunday; PlanRepo pads shorter or longer arrays
    /// to seven on load.
    /// </summary>
    public string?[] Days { get; set; } = new string?[7];
    /// <summary>
    /// Which sport each day of the week is, parallel to <see cref="Days"/>. Null
    /// while every day is a ride, so such plans are written without it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string?[]? DaySports { get; set; }
    /// <summary>The second session of each day, parallel to <see cref="Days"/>.</summary>
    public string?[] Days2 { get; set; } = new string?[7];

    /// <summary>The sport of one day's first session: "run" or "ride".</summary>
    public string Sport(int day) => DaySports?.ElementAtOrDefault(day) == "run" ? "run" : "ride";

    /// <summary>
    /// The sport of the day's second session — always the other of the two.
    /// </summary>
    public string SecondSport(int day) => Sport(day) == "run" ? "ride" : "run";

    /// <summary>
    /// How many sessions the week holds — a day with two sessions counts twice.
    /// </summary>
    public int Sessions() => Days.Count(d => d != null) + Days2.Count(d => d != null);
    /// <summary>
    /// The week's sessions in display order: day d for a first session, 7 + d for a second one
    /// right after it.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<int> DisplayOrder => Enumerable.Range(0, 7).SelectMany(d => SessionsOf(d).Select(s => s.Second ? 7 + d : d));
    /// <summary>
    /// Every scheduled session in one day, first slot first.
    /// </summary>
    public IEnumerable<PlanSession> SessionsOf(int day)
    {
        // No first session means a rest day, so any second session is never yielded; a stray Days2
        // entry under an empty first slot stays hidden.
        string? first = Days[day];
        if (first == null) yield break;
        yield return new PlanSession(first, Sport(day), false);
        if (Days2[day] is string second) yield return new PlanSession(second, SecondSport(day), true);
    }

    /// <summary>Empty the day entirely — rest, or a travel day.</summary>
    public void Clear(int day) { Days[day] = null; Days2[day] = null; SetSport(day, null); }
    /// <summary>
    /// A ride leaves the second slot alone only if the day was already a ride day: then that slot
    /// is a run, and stays one. Turning a run day into a ride drops its second session, which would
    /// otherwise switch sport.
    /// </summary>
    public void SetRide(int day, string name) { if (Sport(day) == "run") Days2[day] = null; Days[day] = name; SetSport(day, null); }
    /// <summary>
    /// The same rule the other way round: a run keeps the second slot only when the day was already
    /// a run, whose second slot is a ride.
    /// </summary>
    public void SetRun(int day, string id) { if (Sport(day) != "run") Days2[day] = null; Days[day] = id; SetSport(day, "run"); }

    private void SetSport(int day, string? sport)
    {
        // The sport column is created only when the first non-ride day appears, so plans of rides
        // alone keep DaySports null and are written without it.
        if (sport != null) { (DaySports ??= new string?[7])[day] = sport; return; }
        if (DaySports == null) return;
        DaySports[day] = null;
        // Back to a plan of rides: drop the now-redundant column.
        if (DaySports.All(s => s == null)) DaySports = null;
    }

    /// <summary>
    /// Exchange two days — including their sports, so a ride moved onto a running
    /// day is still a ride.
    /// </summary>
    public static void Swap(PlanWeek a, int dayA, PlanWeek b, int dayB)
    {
        (a.Days[dayA], b.Days[dayB]) = (b.Days[dayB], a.Days[dayA]);
        (a.Days2[dayA], b.Days2[dayB]) = (b.Days2[dayB], a.Days2[dayA]);
        // Both sports are read before either is written; when a and b are the same week, setting
        // dayA first would otherwise change what dayB reads.
        string? sportA = a.DaySports?[dayA], sportB = b.DaySports?[dayB];
        a.SetSport(dayA, sportB);
        b.SetSport(dayB, sportA);
    }
}

/// <summary>
/// One thing a day asks of you — a ride by workout id, or a run by library id, and
/// which of the day's two slots it is in.
/// </summary>
public readonly record struct PlanSession(string Name, string Sport, bool Second);

/// <summary>
/// A personal plan: one or more weeks of ride and run days, dated from its start Monday.
/// </summary>
public sealed class TrainingPlan
{
    /// <summary>
    /// Thirty-two hex digits without dashes; Copy gets a fresh one, and CopyForEdit puts the
    /// original back.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Start { get; set; } = ""; // yyyy-MM-dd — the Monday the labels run from
    public List<PlanWeek> Weeks { get; set; } = new();
    /// <summary>Sessions marked complete, as <see cref="Key"/> strings.</summary>
    public List<string> Done { get; set; } = new();
    /// <summary>
    /// When a coach last changed the plan's weeks; null on plans no coach has changed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CoachChangedAt { get; set; }
    /// <summary>
    /// Number of races in the plan; not persisted.
    /// </summary>
    [JsonIgnore]
    public int RaceCount { get; set; }

    /// <summary>
    /// Week 2, day 3 gives "2:3"; its second session gives "2:3:2". Done stores these strings, so
    /// the format must not change.
    /// </summary>
    public static string Key(int week, int day, bool second = false) =>
        second ? $"{week}:{day}:2" : $"{week}:{day}";

    public DateOnly? StartDate() => DateOnly.TryParseExact(Start, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Week 1, day 2 from a start of 2024-01-01 gives 2024-01-10. Null when Start does not parse.
    /// </summary>
    public DateOnly? DateOf(int week, int day) => StartDate()?.AddDays(week * 7 + day);

    /// <summary>Week/day indexes for a date, or null when it falls outside the plan.</summary>
    public (int Week, int Day)? Locate(DateOnly date)
    {
        if (StartDate() is not DateOnly start) return null;
        int i = date.DayNumber - start.DayNumber;
        // With 3 weeks, days 0–20 belong to the plan. Day 9 is week 1, day 2. Dates before the
        // start or past the last week give null.
        return i < 0 || i >= Weeks.Count * 7 ? null : (i / 7, i % 7);
    }

    /// <summary>
    /// Scheduled sessions, two-a-days counting double.
    /// </summary>
    public int Sessions() => Weeks.Sum(w => w.Sessions());

    /// <summary>Deep copy of name, description and weeks, under a new id.</summary>
    public TrainingPlan Copy() => new()
    {
        Name = Name, Description = Description,
        Weeks = Weeks.Select(w => new PlanWeek
        {
            Label = w.Label, CoachBreak = w.CoachBreak,
            Days = (string?[])w.Days.Clone(),
            DaySports = w.DaySports == null ? null : (string?[])w.DaySports.Clone(),
            Days2 = (string?[])w.Days2.Clone()
        }).ToList()
    };

    /// <summary>
    /// A copy for editing: keeps the id, the start date, the progress and the coach
    /// stamp, so the edited plan stays the same plan.
    /// </summary>
    internal TrainingPlan CopyForEdit()
    {
        // Copy leaves Start, Done and CoachChangedAt at their defaults and sets a new Id, so each
        // one is restored here.
        var copy = Copy();
        copy.Id = Id;
        copy.Start = Start;
        // Done gets a new list, so marking sessions in the edit does not change the original until
        // the edit is saved.
        copy.Done = Done.ToList();
        copy.CoachChangedAt = CoachChangedAt;
        return copy;
    }
}

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FtpBuilder;

/// <summary>
/// Persisted plans (user data, outside the program folder) plus which one is active.
/// </summary>
public sealed class PlanRepo
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Synced JSON uses camelCase names; the local file uses Json, with the default PascalCase
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions SyncJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true,
    };

    private sealed class Store
    {
        public string? ActiveId { get; set; }
        public List<TrainingPlan> Plans { get; set; } = new();
        /// <summary>
        /// Newest change among the plan list and the active id, in Unix milliseconds.
        /// </summary>
        public long Updated { get; set; }
        /// <summary>
        /// The synced version this state was last taken from, and its data.
        /// </summary>
        public long BaseVersion { get; set; }
        /// <summary>
        /// The remote data exactly as received, cloned in ImportSync so it stays valid after the
        /// source JsonDocument is gone.
        /// </summary>
        public JsonElement? BaseData { get; set; }
    }

    private readonly string _path;
    private Store _store = new();

    public PlanRepo(string dataDir)
    {
        _path = Path.Combine(dataDir, "plans.json");
        try
        {
            // A missing or unreadable file leaves an empty store rather than failing at startup.
            if (File.Exists(_path))
                _store = JsonSerializer.Deserialize<Store>(File.ReadAllText(_path)) ?? new Store();
        }
        catch (Exception e)
        {
            // An unreadable file is kept beside it, so the next save does not overwrite its plans.
            Log.Error("Plans file could not be read", e);
            try { File.Copy(_path, _path + ".unreadable", true); } catch { /* start empty */ }
        }
        // Runs on every loaded week, so later code can index Days and Days2 from 0 to 6 without
        // checks.
        foreach (var w in _store.Plans.SelectMany(p => p.Weeks)) Normalize(w);
    }

    /// <summary>Fires after a save or a clear.</summary>
    public event Action? Changed;

    /// <summary>
    /// Last-applied state, for the sync engine.
    /// </summary>
    public long Updated => _store.Updated;
    public long BaseVersion => _store.BaseVersion;
    public JsonElement? BaseData => _store.BaseData;
    /// <summary>
    /// The active id and the plans as JSON, for the sync engine.
    /// </summary>
    public JsonElement ExportSync() => JsonSerializer.SerializeToElement(new
        { activeId = _store.ActiveId ?? "", plans = _store.Plans }, SyncJson);
    /// <summary>Save again with a fresh Updated stamp.</summary>
    public void Touch() => Save();

    /// <summary>
    /// Adopt a synced whole-set state. merge=false: the remote replaces ours exactly.
    /// merge=true: local plans the remote lacks, and our active plan when the remote
    /// has none, are kept.
    /// </summary>
    public void ImportSync(JsonElement data, long updated, bool merge)
    {
        var incoming = JsonSerializer.Deserialize<Store>(data, SyncJson)
            ?? new Store();
        foreach (var w in incoming.Plans.SelectMany(p => p.Weeks)) Normalize(w);
        // Sync writes "" for no active plan (see ExportSync); here that becomes null, so Active
        // finds nothing.
        if (string.IsNullOrEmpty(incoming.ActiveId)) incoming.ActiveId = null; // empty means no active plan
        incoming.BaseVersion = updated;
        // The data is cloned before it is stored as the base, so the base does not depend on the
        // caller's element.
        incoming.BaseData = data.Clone();
        var old = _store;
        bool kept = false;
        if (merge)
        {
            // Remote plans win whenever the ids match; only local plans with ids the remote lacks
            // are added.
            foreach (var p in old.Plans.Where(p => incoming.Plans.All(i => i.Id != p.Id)))
                { incoming.Plans.Add(p); kept = true; }
            // Remote without an active plan: keep ours.
            if (incoming.ActiveId == null && old.ActiveId != null)
                { incoming.ActiveId = old.ActiveId; kept = true; }
        }
        // Updated takes the remote stamp. If local plans or the active id were kept, Save below
        // gives a newer stamp, so sync sees a change still to push.
        incoming.Updated = updated;
        _store = incoming;
        if (kept) Save(); else
        {
            // An exact adoption is written without a new stamp and without raising Changed.
            File.WriteAllText(_path, JsonSerializer.Serialize(_store, Json));
            Version++;
        }
    }
    public int Version { get; private set; }

    public IReadOnlyList<TrainingPlan> Plans => _store.Plans;

    public TrainingPlan? Active => _store.Plans.FirstOrDefault(p => p.Id == _store.ActiveId);

    /// <summary>
    /// Pads both day arrays to seven entries and clears second sessions on rest days.
    /// </summary>
    private static void Normalize(PlanWeek week)
    {
        week.Days ??= new string?[7];
        week.Days2 ??= new string?[7];
        if (week.Days.Length != 7) week.Days = week.Days.Concat(new string?[7]).Take(7).ToArray();
        if (week.Days2.Length != 7) week.Days2 = week.Days2.Concat(new string?[7]).Take(7).ToArray();
        // Clearing a day takes both slots — a stray Days2 entry would resurrect
        // a rest day as a two-a-day.
        for (int d = 0; d < 7; d++) if (week.Days[d] == null) week.Days2[d] = null;
    }

    public void Save()
    {
        // Always at least one more than the previous stamp, so the value still rises when the
        // clock goes back or two saves fall in the same millisecond.
        _store.Updated = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _store.Updated + 1);
        File.WriteAllText(_path, JsonSerializer.Serialize(_store, Json));
        Version++;
        Changed?.Invoke();
    }

    /// <summary>
    /// Delete the file and every loaded plan.
    /// </summary>
    public void Clear()
    {
        File.Delete(_path);
        _store = new Store();
        Version++;
        Changed?.Invoke();
    }
    public TrainingPlan? Find(string id) => _store.Plans.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Save a user edit to the plans and record it as an account event.
    /// </summary>
    public void SaveChange()
    {
        Save();
        Core.Account.Events.Track("plan_changed", null);
    }

    public void Add(TrainingPlan plan, Goal? goal = null, string sport = "ride",
        RunGoal? runGoal = null)
    {
        // New plans go first in the list.
        _store.Plans.Insert(0, plan);
        Save();
        // `days` counts the first week's days with a session.
        if (plan.Weeks.Count > 0)
        {
            var props = new Dictionary<string, object?>
            {
                ["weeks"] = Math.Min(104, plan.Weeks.Count),
                ["days"] = plan.Weeks[0].Days.Count(day => day != null),
                ["sport"] = EventJournal.PlanSport(sport),
                ["races"] = plan.RaceCount,
            };
            // The goal is sent for rides and mixed plans, and runGoal for runs and mixed plans.
            if (sport != "run") props["goal"] = EventJournal.PlanGoal(goal);
            if (sport != "ride") props["runGoal"] = EventJournal.RunGoalWire(runGoal ?? default);
            Core.Account.Events.Track("plan_created", props);
        }
    }

    /// <summary>Delete a plan, cleanly deactivating if it was the active one.</summary>
    public void Delete(TrainingPlan plan)
    {
        _store.Plans.Remove(plan);
        if (_store.ActiveId == plan.Id) _store.ActiveId = null;
        SaveChange();
    }

    /// <summary>Date the plan from a Monday, reset its progress and make it active.</summary>
    public void Activate(TrainingPlan plan, DateOnly monday)
    {
        // Invariant culture keeps the "yyyy-MM-dd" form that StartDate parses, whatever the user's
        // locale.
        plan.Start = monday.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Old completion keys would point at the old dates, so progress starts again.
        plan.Done.Clear();
        _store.ActiveId = plan.Id;
        SaveChange();
    }

    public void Deactivate()
    {
        _store.ActiveId = null;
        SaveChange();
    }

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    public static DateOnly MondayOf(DateOnly date) =>
        date.AddDays(-(((int)date.DayOfWeek + 6) % 7));

    /// <summary>The active plan's ride for today, if today falls inside it.</summary>
    public Workout? TodayWorkout()
    {
        var plan = Active;
        if (plan?.Locate(Today) is not (int week, int day)) return null;
        var w = plan.Weeks[week];
        // The ride is in the first slot, or in the second on a running day.
        if (w.Sport(day) == "ride") return Core.Workouts.Find(w.Days[day]);
        // SecondSport is always the other sport, so on a run day this looks up the second slot;
        // with no second session the name is null.
        return w.SecondSport(day) == "ride" ? Core.Workouts.Find(w.Days2[day]) : null;
    }

    public static bool IsDone(TrainingPlan plan, int week, int day, HashSet<(DateOnly Date, string Title)> ridden, bool second = false)
    {
        // A manual mark counts for any plan, before any other check.
        if (plan.Done.Contains(TrainingPlan.Key(week, day, second))) return true;
        var w = plan.Weeks[week];
        string? name = second ? w.Days2[day] : w.Days[day];
        // The active plan's completions come from the activity log; other plans match
        // a ride by its date and name.
        if (plan == Core.Plans.Active)
            return Core.Activities.Completion(plan, week, day, Core.Settings.Profile.Ftp, second)?.Done ?? false;
        // A run in another plan counts as done only by its manual mark.
        if ((second ? w.SecondSport(day) : w.Sport(day)) == "ride" && name != null
            && plan.DateOf(week, day) is { } date)
            return ridden.Contains((date, name));
        return false;
    }

    /// <summary>Dates and names of accepted rides at least 5 minutes long.</summary>
    public static HashSet<(DateOnly Date, string Title)> Ridden() =>
        Core.History.Rides.Where(r => r.Sport == "ride" && r.Summary.Seconds >= 300)
            .Select(r => (DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(r.StartEpoch).LocalDateTime), r.Title))
            .ToHashSet();
}

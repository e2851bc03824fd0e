/*
 * Builds one newest-first list of activities from the history repo plus any demo entries, and
 * caches it until the history version or the run profile and heart-rate settings change. Runs that
 * describe the same effort are collapsed to one, keeping the entry with the richest load data. A
 * second cached list leaves out Strava-sourced activities, and ForAi switches to it while a
 * callback runs. Ride power comes from a local TCX file, a cached JSON file, or a background
 * Strava fetch; Version is bumped by Demo, Clear and each finished fetch.
 */
namespace FtpBuilder;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>What happened — unified from the FTPBuilder history and Strava.</summary>
public sealed class ActivityLog
{
    private readonly string _dataDir;
    private readonly HistoryRepo _history;
    private readonly StravaClient _strava;
    private readonly Func<Profile>? _profile;
    /// <summary>
    /// Profile values last used to score runs; a change in any of them forces All to rebuild.
    /// </summary>
    private (RunProfile, int, int)? _lastRunProfile;
    public int Version { get; private set; }
    private List<Activity> _demo = [];
    private List<Activity>? _all;
    /// <summary>
    /// Starts at -1 so it never matches a real history version before the first build.
    /// </summary>
    private int _historyVersion = -1;
    private List<Activity>? _withoutStrava;
    private bool _aiOnly;
    /// <summary>
    /// Power streams keyed by local id or "strava-" plus the Strava id; _powerLoading holds keys
    /// whose fetch is still running.
    /// </summary>
    private readonly Dictionary<string, int[]> _power = [];
    private readonly HashSet<string> _powerLoading = [];
    /// <summary>
    /// Clear increments this so fetches started earlier discard their results.
    /// </summary>
    private int _powerGeneration;

    public ActivityLog(string dataDir, HistoryRepo history, StravaClient strava, Func<Profile>? profile = null)
    {
        _dataDir = dataDir;
        _history = history;
        _strava = strava;
        _profile = profile;
        // Any exception from the startup delete is ignored.
        try { File.Delete(Path.Combine(dataDir, "strava-rides.json")); }
        catch { }
    }

    public static string SourceName(RideRecord r) => r.Source switch
    {
        "strava" => "Strava",
        "healthconnect" => r.App ?? "Health Connect",
        _ => "FTPBuilder",
    };

    public IReadOnlyList<Activity> All
    {
        get
        {
            var p = _profile?.Invoke() ?? new Profile();
            var profileKey = (p.RunProfile, p.MaxHr, p.RestingHr);
            // Rebuilds when nothing is cached, the history changed, or any of the three profile
            // values differs from the last build.
            if (_all == null || _historyVersion != _history.Version || _lastRunProfile == null || _lastRunProfile.Value.Item1 != profileKey.Item1 || _lastRunProfile.Value.Item2 != profileKey.Item2 || _lastRunProfile.Value.Item3 != profileKey.Item3)
            {
                var fromHistory = _history.Rides.Select(r =>
                {
                    var load = r.Sport == "run" ? RunLoad.Score(r.Summary.Seconds, r.PaceSecondsPerKm, r.GradePercent, r.Summary.AvgHr, p.RunProfile, p.MaxHr, p.RestingHr) : null;
                    // Uses the stored yyyy-MM-dd date when it parses; otherwise the local date of
                    // the start time.
                    var date = r.Date != null && DateOnly.TryParseExact(r.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
                        ? parsed : DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(r.StartEpoch).LocalDateTime);
                    // Normalized power is set only for rides with positive NP; stored TSS is
                    // passed only for imported records that have a positive TSS and no NP.
                    return new Activity(date, r.StartEpoch, r.Title, r.Summary.Seconds,
                        r.Sport == "ride" && r.Summary.NormalizedPower > 0 ? r.Summary.NormalizedPower : null,
                        SourceName(r), r.StravaActivityId, r.Id,
                        r.Summary.NormalizedPower <= 0 && r.Source is not null and not "ftpbuilder" && r.Summary.Tss > 0 ? r.Summary.Tss : null,
                        r.Sport, r.PaceSecondsPerKm, load?.Load, load?.Source, r.GradePercent);
                });
                _lastRunProfile = profileKey;
                _historyVersion = _history.Version;
                List<Activity> merged = [.. fromHistory.Concat(_demo).OrderByDescending(a => a.StartEpoch)];
                _all = DistinctRuns(merged);
                // Strava entries are removed before de-duplication, so a Strava run cannot shadow
                // the remaining runs in this list.
                _withoutStrava = DistinctRuns([.. merged.Where(a => !string.Equals(a.Source, "Strava", StringComparison.OrdinalIgnoreCase))]);
            }
            // Both lists are built together, so _withoutStrava is set whenever _all is.
            return _aiOnly ? _withoutStrava! : _all;
        }
    }

    static internal List<Activity> DistinctRuns(List<Activity> activities)
    {
        // Example: pace-scored load with pace and grade gives 8+2+1 = 11; heart-rate load with no
        // pace gives 4, so the pace entry is kept.
        int Priority(Activity a) => (a.RunLoadSource switch { "pace" => 8, "heart_rate" => 4, _ => 0 })
            + (a.PaceSecondsPerKm is > 0 ? 2 : 0) + (a.GradePercent is null ? 0 : 1);
        var kept = new List<Activity>();
        foreach (var run in activities.Where(a => a.Sport == "run").OrderByDescending(Priority)
            .ThenByDescending(a => a.StartEpoch).ThenBy(a => a.LocalId, StringComparer.Ordinal))
        {
            // Runs are visited best-first; a run is dropped if it matches any run already kept.
            if (!kept.Any(other => SameEffort(run, other))) kept.Add(run);
        }
        var keep = kept.ToHashSet();
        // Non-runs pass through unchanged, and the input's newest-first order is preserved.
        return [.. activities.Where(a => a.Sport != "run" || keep.Contains(a))];
    }

    public T ForAi<T>(bool allowStrava, Func<T> fn)
    {
        var prev = _aiOnly;
        // The previous flag is restored in finally, so nested calls get back the outer setting.
        _aiOnly = !allowStrava;
        try { return fn(); }
        finally { _aiOnly = prev; }
    }

    public IEnumerable<Activity> On(DateOnly date) => All.Where(a => a.Date == date);

    public void Demo(IEnumerable<Activity> rides)
    {
        _demo = [.. rides];
        // Setting _all to null makes the next read of All rebuild with the new demo list.
        _all = null;
        Version++;
    }

    public void Clear()
    {
        _powerGeneration++;
        File.Delete(Path.Combine(_dataDir, "strava-rides.json"));
        _power.Clear();
        _powerLoading.Clear();
        _all = null;
        Version++;
    }

    internal static bool SameEffort(Activity a, Activity b)
    {
        var overlap = Math.Min(a.StartEpoch + a.Seconds, b.StartEpoch + b.Seconds) - Math.Max(a.StartEpoch, b.StartEpoch);
        // Same effort if starts differ by under 120 s, or the overlap covers half the shorter one:
        // 0–3600 and 1800–5400 overlap 1800 ≥ 1800.
        return Math.Abs(a.StartEpoch - b.StartEpoch) < 120 || overlap > 0 && overlap >= 0.5 * Math.Min(a.Seconds, b.Seconds);
    }

    /// <summary>Power stream in watts from the local TCX file or Strava, cached.</summary>
    public int[]? Power(Activity ride)
    {
        // Non-rides get an empty stream; null means no source is available yet.
        if (ride.Sport != "ride") return [];
        var local = ride.LocalId != null && File.Exists(_history.TcxFile(ride.LocalId));
        // A local TCX file takes precedence over Strava.
        var key = local ? ride.LocalId : ride.StravaId is { } id ? "strava-" + id : null;
        if (key == null) return null;
        if (_power.TryGetValue(key, out var cached)) return cached;
        if (local)
        {
            var watts = new List<int>();
            try
            {
                // One sample per Trackpoint, 0 where no Watts tag matches; if reading fails,
                // whatever was collected is still cached.
                foreach (var part in File.ReadAllText(_history.TcxFile(ride.LocalId!)).Split("<Trackpoint>").Skip(1))
                {
                    var m = Regex.Match(part, @"Watts>(\d+)<");
                    watts.Add(m.Success ? int.Parse(m.Groups[1].Value) : 0);
                }
            }
            catch { }
            return _power[key] = [.. watts];
        }
        var file = _history.StravaPowerFile(key);
        try
        {
            // A null deserialization result is cached as an empty stream.
            if (File.Exists(file))
                return _power[key] = JsonSerializer.Deserialize<int[]>(File.ReadAllText(file)) ?? [];
        }
        catch { }
        // Add fails for a key already in flight, so each key is fetched at most once at a time.
        if (_strava.IsConnected && _powerLoading.Add(key))
            _ = LoadPowerAsync(key, ride.StravaId!.Value, file);
        return null;
    }

    public bool PowerLoading(Activity ride) =>
        ride.StravaId is { } id && _powerLoading.Contains("strava-" + id);

    private async Task LoadPowerAsync(string key, long activityId, string file)
    {
        var generation = _powerGeneration;
        try
        {
            var watts = await _strava.PowerAsync(activityId);
            // Results from before a Clear are dropped, not written or cached.
            if (generation != _powerGeneration) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(watts));
            _power[key] = watts;
        }
        catch { if (generation == _powerGeneration) _power[key] = []; }
        finally { if (generation == _powerGeneration)
        {
            // Version is bumped even for discarded fetches so callers re-query.
            _powerLoading.Remove(key);
        } Version++; }
    }

    public IntervalReport? Intervals(Workout planned, Activity ride, int ftp)
    {
        var watts = Power(ride);
        // Returns null while the stream is missing, empty or still loading.
        return watts is { Length: > 0 }
            ? IntervalReport.Analyze(planned, watts, ftp, ride.LocalId != null && ride.Name == planned.Name)
            : null;
    }

    /// <summary>Did the athlete do the day's workout, and how well?</summary>
    public Completion? Completion(TrainingPlan plan, int week, int day, int ftp, bool second = false)
    {
        // No date for the slot means nothing can be matched.
        if (plan.DateOf(week, day) is not { } date) return null;
        var name = second ? plan.Weeks[week].Days2[day] : plan.Weeks[week].Days[day];
        var sport = second ? plan.Weeks[week].SecondSport(day) : plan.Weeks[week].Sport(day);
        if (name == null) return null;
        if (sport == "run")
        {
            var run = RunWorkoutLibrary.Find(name);
            // Run scoring uses the threshold pace from the global settings profile.
            return run == null ? null : FtpBuilder.Completion.BestRun(run, On(date), Core.Settings.Profile.RunProfile.ThresholdPace);
        }
        var workout = Core.Workouts.Find(name);
        // Only workouts whose sport is "ride" are scored against the day's activities.
        return workout is not { Sport: "ride" } ? null : FtpBuilder.Completion.Best(workout, On(date), ftp);
    }
}

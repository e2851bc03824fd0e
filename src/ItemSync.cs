using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FtpBuilder;

/// <summary>
/// Two-way sync of individual items (rides, runs, workouts, wellness, feel)
/// with the account. A manifest of sent fingerprints keeps unchanged items
/// from being sent again, and a cursor limits incoming changes to those
/// made since the last completed sweep.
/// </summary>
public sealed class ItemSync
{
    sealed class State
    {
        public long Cursor { get; set; }
        public bool RunsSynced { get; set; }
        public Dictionary<string, string> Known { get; set; } = new();
    }

    /// <summary>
    /// This is the number of outgoing items per exchange. Later pages of the same exchange carry no
    /// items.
    /// </summary>
    const int Batch = 200;
    readonly string _path;
    readonly HistoryRepo _history;
    readonly WorkoutRepo _workouts;
    readonly IntervalsClient _wellness;
    readonly FeelRepo? _feels;
    State _state = new();

    public ItemSync(string dataDir, HistoryRepo history, WorkoutRepo workouts,
                    IntervalsClient wellness, FeelRepo? feels = null)
    {
        _wellness = wellness;
        _feels = feels;
        _path = Path.Combine(dataDir, "sync-items.json");
        _history = history;
        _workouts = workouts;
        try
        {
            // An unreadable or invalid file leaves a fresh state, which means every item is resent
            // and the account is pulled in full.
            if (File.Exists(_path))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new();
        }
        catch { }
    }

    /// <summary>Clear the manifest and the wellness sync marks.</summary>
    public void Reset()
    {
        _state = new State();
        File.Delete(_path);
        _wellness.ClearSynced();
    }

    /// <summary>True once a manifest file exists or the manifest holds any state.</summary>
    internal bool HasAccountHistory =>
        File.Exists(_path) || _state.Known.Count > 0 || _state.Cursor != 0;

    /// <summary>Ride ids in local history the server has never acknowledged.</summary>
    internal IEnumerable<string> UnsentRideIds =>
        _history.Rides.Where(r => !r.Remote && !_state.Known.ContainsKey(RideKey(r.Id, r.Sport)))
                      .Select(r => r.Id);

    static string RideKey(string id, string sport) => sport + ":" + id;
    static string FeelKey(string id) => "feel:" + id;

    // Unlike other synced kinds, feel sweeps also update the local row's own
    // timestamp, or the next sweep would consider an unchanged remote value
    // stale and fight the account.
    static string FeelFingerprint(Feel f) =>
        f.Updated == 0 ? $"{f.Rpe}|{f.Note}" : $"{f.Updated}|{f.Rpe}|{f.Note}";

    /// <summary>Adopt the account's row when newer, defaults when deleted:
    /// a reset is a write, for the same reason as the other settings kinds.</summary>
    void ApplyFeel(string id, bool deleted, JsonElement data, long updated)
    {
        if (_feels is null) return;
        int? rpe = null;
        string? note = null;
        if (!deleted && data.ValueKind == JsonValueKind.Object)
        {
            if (data.TryGetProperty("rpe", out var r) && r.ValueKind == JsonValueKind.Number
                && r.TryGetInt32(out var v))
                rpe = v;
            if (data.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String)
                note = n.GetString();
        }
        // A deleted item or missing fields yield null rpe and note, which produces the default
        // row.
        var f = FeelRepo.Normalize(rpe, note, updated);
        // The fingerprint is recorded only when the local store accepted the row. A rejected row
        // stays unrecorded and is compared again next sweep.
        if (_feels.Apply(id, f))
            _state.Known[FeelKey(id)] = FeelFingerprint(f);
    }

    static string WorkoutKey(string file) => "workout:" + file;

    /// <summary>
    /// The suffix changes the fingerprint of every ride recorded in the old form, so each is sent
    /// once more with its bests. For example, "True|123" becomes "True|123|efforts".
    /// </summary>
    static string Fingerprint(RideRecord r)
        => LegacyFingerprint(r) + "|efforts";

    static string LegacyFingerprint(RideRecord r)
        => $"{r.Uploaded}|{r.StravaActivityId}";

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    static object RideData(RideRecord r, int[]? powerBests) => new
    {
        title = r.Title, startEpoch = r.StartEpoch, uploaded = r.Uploaded,
        stravaId = r.StravaActivityId,
        source = "windows", powerBests,
        sport = r.Sport,
        paceSecondsPerKm = r.PaceSecondsPerKm, gradePercent = r.GradePercent,
        summary = JsonSerializer.SerializeToElement(r.Summary, Web),
    };

    /// <summary>Best power per standard duration for a local TCX file.</summary>
    static int[]? AccountBests(string file)
    {
        if (!File.Exists(file)) return null;
        try { return PowerCurve.AccountBests(PowerCurve.ReadPower(file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException) { return null; }
    }

    /// <summary>Exchange with the remote; applies incoming changes locally.</summary>
    public async Task RunAsync(Func<object, Task<JsonElement>> post)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var local = new Dictionary<string, (string fingerprint, Func<object?> toItem)>();
        var localRides = _history.Rides.Where(r => !r.Remote)
                                       .ToDictionary(r => RideKey(r.Id, r.Sport));
        foreach (var r in localRides.Values)
            local[RideKey(r.Id, r.Sport)] = (Fingerprint(r), () => null);
        // Imported rides are owned by the account and are never sent back.
        foreach (var r in _history.Rides.Where(r => r.Remote))
            local[RideKey(r.Id, r.Sport)] = ("remote", () => null);
        if (_feels is not null)
            foreach (var (id, f) in _feels.All.ToArray())
            {
                var key = FeelKey(id);
                var feel = f;
                // A feel row with no timestamp whose content differs from what was last sent is
                // stamped with the sweep time and written back locally. This keeps the fingerprint
                // sent here equal to what the local row will produce on the next sweep.
                if (feel.Updated == 0 && _state.Known.GetValueOrDefault(key) != FeelFingerprint(feel))
                {
                    feel = feel with { Updated = now };
                    _feels.Apply(id, feel);
                }
                local[key] = (FeelFingerprint(feel),
                    () => new { kind = "feel", id, updated = feel.Updated, deleted = feel.IsEmpty,
                                data = feel.IsEmpty ? null : new { rpe = feel.Rpe, note = feel.Note } });
            }
        foreach (var (file, fi) in _workouts.ImportedFiles())
        {
            local[WorkoutKey(file)] =
                ($"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}",
                 () => new
                 {
                     kind = "workout",
                     id = file,
                     data = new { zwo = File.ReadAllText(fi.FullName) },
                     updated = now,
                     deleted = false,
                 });
        }

        // Fingerprints are stored optimistically: whatever was sent is
        // recorded once the exchange completes.
        var outgoing = new List<object>();
        var sent = new Dictionary<string, string?>();
        foreach (var (key, (fingerprint, make)) in local)
        {
            // Imported rides are still listed in the local set so they never count as missing and
            // are never sent as deletions.
            if (fingerprint == "remote") continue;
            // An item is sent only when its fingerprint differs from the one recorded for it, or
            // when none has been recorded yet.
            if (_state.Known.TryGetValue(key, out var known) && known == fingerprint) continue;

            if (localRides.TryGetValue(key, out var ride))
            {
                var tcxFile = _history.TcxFile(ride.Id);
                int[]? bests = File.Exists(tcxFile)
                    ? await Task.Run(() => AccountBests(tcxFile)) : null;
                outgoing.Add(new
                {
                    kind = ride.Sport, id = ride.Id,
                    data = RideData(ride, bests),
                    updated = now, deleted = false,
                    legacyFingerprint = known is not null && known == LegacyFingerprint(ride),
                });
            }
            else
                outgoing.Add(make()!);
            sent[key] = fingerprint;
        }

        // An empty local history while the manifest remembers several rides or runs
        // looks like a wiped or fresh install, not a batch of deletions;
        // those are left alone on the account.
        var missing = _state.Known.Keys.Where(k => !local.ContainsKey(k)).ToList();
        // A wiped or fresh install is assumed only when local history holds no rides or runs at all
        // and more than three remembered "ride:" or "run:" keys are missing. Only those keys are
        // then kept off the account; every other missing key is still sent as a deletion.
        static bool ActivityKey(string k) => k.StartsWith("ride:") || k.StartsWith("run:");
        bool seeded = _history.Rides.Count == 0
                      && missing.Count(ActivityKey) > 3;
        foreach (var k in missing)
        {
            if (seeded && ActivityKey(k)) continue;
            // The key is split at the first colon. "ride:abc" gives kind "ride" and id "abc", and
            // any later colons stay in the id.
            var sep = k.IndexOf(':');
            outgoing.Add(new { kind = k[..sep], id = k[(sep + 1)..],
                               updated = now, deleted = true });
            sent[k] = null;
        }
        long? cursor = null;
        var incoming = new List<JsonElement>();
        // Until one sweep has finished, the pull starts from zero so the whole account is fetched,
        // even if a stored cursor exists.
        long since = _state.RunsSynced ? _state.Cursor : 0;
        // Each batch of outgoing items goes with the first page of its
        // exchange; further pages carry no items.
        for (int i = 0; i == 0 || i < outgoing.Count; i += Batch)
        {
            int offset = 0;
            while (true)
            {
                var items = offset == 0
                    ? outgoing.Skip(i).Take(Batch).ToList()
                    : new List<object>();
                var resp = await post(new { since, offset, items, wellness = true });
                // Only the first response's cursor is kept. Changes that land on the account while
                // later pages are being read are fetched again on the next sweep rather than
                // skipped.
                if (cursor is null) cursor = resp.GetProperty("cursor").GetInt64();
                var pageItems = resp.GetProperty("items").EnumerateArray().ToList();
                incoming.AddRange(pageItems);
                if (!resp.GetProperty("more").GetBoolean()) break;
                // The next page starts after the items received so far. For example, two pages of
                // 500 and 120 items are requested at offsets 0 and 500.
                offset += pageItems.Count;
            }
        }
        // Record sent items once every page has been exchanged.
        foreach (var (key, fp) in sent)
            if (fp is null) _state.Known.Remove(key); else _state.Known[key] = fp;
        bool workoutChanged = false;
        foreach (var item in incoming)
        {
            var kind = item.GetProperty("kind").GetString()!;
            // A null id becomes an empty string, and ride and workout ids then fail validation and
            // are ignored.
            var id = item.GetProperty("id").GetString() ?? "";
            var deleted = item.GetProperty("deleted").GetBoolean();
            if (kind is "ride" or "run")
                ApplyRide(id, kind, deleted, item.GetProperty("data"));
            else if (kind == "workout")
                workoutChanged |= ApplyWorkout(id, deleted, item.GetProperty("data"));
            else if (kind == "wellness")
                _wellness.ApplySynced(id, deleted ? null : item.GetProperty("data"));
            else if (kind == "feel")
                ApplyFeel(id, deleted, item.GetProperty("data"),
                          item.GetProperty("updated").GetInt64());
        }
        // one re-read for the whole sweep instead of one per file
        if (workoutChanged) _workouts.Refresh();
        // Advance only after every page was handled.
        if (cursor is long next)
        {
            _state.Cursor = next;
            _state.RunsSynced = true;
        }
        // The state is saved only after every exchange succeeded and every incoming item was
        // applied.
        File.WriteAllText(_path, JsonSerializer.Serialize(_state));
    }

    void ApplyRide(string id, string sport, bool deleted, JsonElement data)
    {
        // The id is checked before it can reach any file operation.
        if (!HistoryRepo.ValidRideId(id)) return;
        var key = RideKey(id, sport);
        var local = _history.Rides.FirstOrDefault(r => r.Id == id && r.Sport == sport);
        if (deleted)
        {
            if (local is not null) _history.Delete(local);
            else if (!_history.Rides.Any(r => r.Id == id)) _history.DeleteRideFiles(id);
            _state.Known.Remove(key);
            return;
        }
        if (data.ValueKind != JsonValueKind.Object) return;
        try
        {
            string? String(string name) => data.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;

            long? strava = data.TryGetProperty("stravaId", out var s) && s.ValueKind == JsonValueKind.Number
                ? s.GetInt64() : null;
            bool uploaded = data.TryGetProperty("uploaded", out var u) && u.ValueKind == JsonValueKind.True;
            string? source = String("source");

            double? Double(string name) => data.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
                ? e.GetDouble() : null;

            RideRecord MakeRemote()
            {
                var sum = JsonSerializer.Deserialize<Summary>(data.GetProperty("summary"), Web)
                          ?? throw new FormatException("no summary");
                return new RideRecord(id, String("title") ?? "Ride",
                    data.GetProperty("startEpoch").GetInt64(), sum,
                    uploaded, strava, true, source, String("app"), String("date"),
                    Sport: sport,
                    PaceSecondsPerKm: Double("paceSecondsPerKm"),
                    GradePercent: Double("gradePercent"));
            }

            if (local is null)
            {
                local = MakeRemote();
                _history.Save(local);
            }
            else if (local.Remote && source is not null && source != "ftpbuilder")
            {
                // Remote rows that came from another source follow the account.
                var remote = MakeRemote();
                // Comparing the serialized forms avoids rewriting a row that the account has not
                // changed.
                if (JsonSerializer.Serialize(remote, Web) != JsonSerializer.Serialize(local, Web))
                {
                    local = remote;
                    _history.Save(local);
                }
            }
            else if ((uploaded && !local.Uploaded)
                     || (strava is not null && local.StravaActivityId is null))
            {
                // pure union for upload facts
                local = local with { Uploaded = local.Uploaded || uploaded,
                                     StravaActivityId = local.StravaActivityId ?? strava };
                _history.Save(local);
            }
            // Imported rows are marked "remote", so the outgoing pass skips them instead of
            // sending them back.
            _state.Known[key] = local.Remote ? "remote" : Fingerprint(local);
        }
        catch { /* malformed item: ignore, stays out of known so it retries */ }
    }

    bool ApplyWorkout(string id, bool deleted, JsonElement data)
    {
        // Names are limited to 1–80 letters, digits, spaces, underscores or hyphens plus ".zwo",
        // so no path separators can get through.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^[\p{L}\p{N} _-]{1,80}\.zwo$"))
            return false;
        var key = WorkoutKey(id);
        var local = _workouts.ImportedFile(id);
        if (deleted)
        {
            _state.Known.Remove(key);
            if (!local.Exists) return false;
            local.Delete();
            return true;
        }
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("zwo", out var z) ||
            z.GetString() is not string xml) return false;
        // The file is written only when its content differs, so its timestamp and therefore its
        // fingerprint stay stable.
        bool changed = !local.Exists || File.ReadAllText(local.FullName) != xml;
        if (changed) File.WriteAllText(local.FullName, xml);
        // The file info is refreshed so the stored size and timestamp match what the outgoing pass
        // will compute, and the file is not sent straight back.
        local.Refresh();
        // The format is length|ticks, the same as the local workout fingerprint built in RunAsync.
        _state.Known[key] = $"{local.Length}|{local.LastWriteTimeUtc.Ticks}";
        return changed;
    }
}

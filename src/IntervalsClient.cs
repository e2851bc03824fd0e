using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

namespace FtpBuilder;

/// <summary>
/// intervals.icu: pulls wellness (HRV, RHR, sleep) with a personal API key and pushes the
/// assembled plan into the athlete's calendar. The key is entered only inside this app; it is
/// stored protected with <see cref="Settings.Protect"/> and sent nowhere but intervals.icu.
/// </summary>
public sealed class IntervalsClient
{
    private const string Api = "https://intervals.icu/api/v1/athlete/0";

    /// <summary>Marks events that belong to this app, so pushing never touches other calendar
    /// entries.</summary>
    private const string UidPrefix = "ftpbuilder-";

    private const int WellnessDays = 42;

    /// <summary>How many weeks ahead the plan is sent to the calendar.</summary>
    private const int PushWeeks = 16;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Settings _settings;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _wellnessFile;

    /// <summary>The last data the server sent, as fetched by <see cref="RefreshWellnessAsync"/>.
    /// <see cref="AllDays"/> merges it with what the phone collected.</summary>
    public List<WellnessDay> Wellness { get; private set; } = [];

    /// <summary>What Health Connect reported, keyed by date.</summary>
    private readonly SortedDictionary<string, WellnessDay> _synced = new(StringComparer.Ordinal);
    private readonly string _syncedFile;

    /// <summary>Set in demo mode – no connection, nothing written.</summary>
    private string? _demo;

    public IntervalsClient(Settings settings, string dataDir)
    {
        _settings = settings;
        _wellnessFile = Path.Combine(dataDir, "wellness.json");
        _syncedFile = Path.Combine(dataDir, "wellness-synced.json");
        try
        {
            if (File.Exists(_syncedFile))
                foreach (var d in JsonSerializer.Deserialize<List<WellnessDay>>(File.ReadAllText(_syncedFile), Json) ?? [])
                    _synced[d.Id] = d;
        }
        catch (Exception e)
        {
            Log.Error("Synced wellness file could not be read", e);
        }

        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"FTPBuilder/{typeof(IntervalsClient).Assembly.GetName().Version?.ToString(3) ?? "1"}");
        try
        {
            if (File.Exists(_wellnessFile))
                Wellness = JsonSerializer.Deserialize<List<WellnessDay>>(File.ReadAllText(_wellnessFile), Json) ?? [];
        }
        catch (Exception e)
        {
            Log.Error("intervals.icu: wellness file could not be read", e);
        }

        // Stopped first so the one-shot delay fires once per request; RequestPush restarts it, so
        // rapid edits keep postponing the push by five seconds.
        _pushSoon.Tick += async (_, _) => { _pushSoon.Stop(); await PushPlanAsync(); };

        // Wellness is re-read now and then, and the plan sent again.
        _wellnessEvery.Tick += async (_, _) => { await RefreshWellnessAsync(); await PushPlanAsync(); };
    }

    /// <summary>Whether a key is stored, or demo data is shown.</summary>
    public bool IsConnected => _settings.IcuApiKey.Length > 0 || _demo is not null;

    public string Athlete => _demo ?? _settings.IcuAthlete;

    public void Demo(List<WellnessDay> days, string athlete)
    {
        _demo = athlete;
        Wellness = days;
        Changed();
    }

    /// <summary>Bumped on every visible change, so the Today page can tell "already shown" apart.</summary>
    public int Version { get; private set; }

    public bool Busy { get; private set; }

    /// <summary>Why the last call failed, for display; empty once something worked.</summary>
    public string? Error { get; private set; }

    public DateTimeOffset? PlanSentAt { get; private set; }

    public int PlanSentCount { get; private set; }

    private void Changed() => Version++;

    public void Start()
    {
        // The timer starts even without a connection so that connecting later gets periodic
        // refreshes.
        _wellnessEvery.Start();
        if (!IsConnected) return;
        // Started without waiting; failures end up in Error and the log.
        _ = RefreshWellnessAsync();
        RequestPush();
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? key = null, object? body = null)
    {
        var request = new HttpRequestMessage(method, Api + path);
        // Basic auth with the fixed user name API_KEY; the key passed in at connect time is used
        // before it is stored, otherwise the stored one is unprotected.
        var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes("API_KEY:" + (key ?? Settings.Unprotect(_settings.IcuApiKey))));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<string> SendAsync(HttpRequestMessage request)
    {
        // The request is disposed here, so every Request() result must go through this method
        // exactly once.
        using var _ = request;
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Unauthorized and forbidden are reported as a key problem before the general status check
        // so the user sees the more useful message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException(L.T("intervals.icu did not accept the API key – check it in intervals.icu settings"));
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException(L.T("intervals.icu is busy – try again later"));
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(L.T("intervals.icu answered {0}", (int)response.StatusCode));
        return text;
    }

    /// <summary>Checks the key by reading the athlete record; saves it on success.</summary>
    public async Task<bool> ConnectAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0 || Busy) return false;
        Busy = true;
        Error = null;
        Changed();
        try
        {
            // Reading the athlete record proves the key works; the key is saved only after this
            // succeeds.
            using var doc = JsonDocument.Parse(await SendAsync(Request(HttpMethod.Get, "", key)));
            var root = doc.RootElement;
            var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
            _settings.IcuApiKey = Settings.Protect(key);
            // Falls back to the id when the record has no name, and to empty when it has neither.
            _settings.IcuAthlete = name.Length > 0 ? name : root.TryGetProperty("id", out var id) ? id.ToString() : "";
            _settings.Save();
            Log.Info("intervals.icu connected");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Error = L.T("No connection to intervals.icu");
            return false;
        }
        catch (Exception e)
        {
            Error = e.Message;
            return false;
        }
        finally
        {
            Busy = false;
            Changed();
        }

        // Runs outside the try and after Busy is cleared, since PushPlanAsync returns at once
        // while Busy is set.
        await RefreshWellnessAsync();
        await PushPlanAsync();
        return true;
    }

    public void Disconnect() => Disconnect(strict: false);

    internal void Disconnect(bool strict)
    {
        _settings.IcuApiKey = "";
        _settings.IcuAthlete = "";
        _settings.Save();
        Wellness = [];
        try
        {
            File.Delete(_wellnessFile);
        }
        catch
        {
            if (strict) throw;
        }
        Error = null;
        PlanSentAt = null;
        // The events already sent are left in the calendar; older flags must not skip a
        // needed push when the athlete connects again.
        _sentSignature = null;
        Changed();
    }

    public void SetSendPlan(bool on)
    {
        _settings.IcuSendPlan = on;
        _settings.Save();
        Changed();
        // Cleared so turning sending back on pushes again even with an unchanged plan.
        _sentSignature = null;
        if (on) RequestPush();
    }

    /// <summary>Pull wellness again and push the plan now.</summary>
    public async Task RefreshAllAsync()
    {
        // Forces the push to go out even when the plan has not changed.
        _sentSignature = null;
        await RefreshWellnessAsync();
        await PushPlanAsync();
    }

    public async Task RefreshWellnessAsync()
    {
        if (!IsConnected || Core.NoSync || _demo is not null) return;
        var key = _settings.IcuApiKey;
        try
        {
            var today = PlanRepo.Today;
            const string Fields = "id,hrv,hrvSDNN,restingHR,sleepSecs,sleepScore,readiness,soreness,fatigue,stress,mood";
            var text = await SendAsync(Request(HttpMethod.Get,
                $"/wellness.json?oldest={today.AddDays(1 - WellnessDays):yyyy-MM-dd}&newest={today:yyyy-MM-dd}&fields={Fields}"));
            // The stored key is compared, not the decrypted one: a disconnect or a new key while
            // the request was out discards the answer instead of saving another account's data.
            if (key != _settings.IcuApiKey) return; // logged out or changed while the request flew
            var all = JsonSerializer.Deserialize<List<WellnessDay>>(text, Json) ?? [];
            Wellness = all.Where(d => d.HasData).OrderBy(d => d.Id, StringComparer.Ordinal).ToList();
            // Kept, so the card can show old data when the server cannot be reached now.
            File.WriteAllText(_wellnessFile, JsonSerializer.Serialize(Wellness, Json));
            // Only cleared when no connect or push is running, so their error is not wiped by this
            // background refresh.
            if (Error is not null && !Busy) Error = null;
        }
        catch (Exception e)
        {
            Error = e is HttpRequestException or TaskCanceledException ? L.T("No connection to intervals.icu") : e.Message;
            Log.Error("intervals.icu: wellness failed", e);
        }
        Changed();
    }

    /// <summary>Whether any recovery data is available, from the server or the phone.</summary>
    public bool HasRecovery => IsConnected || _synced.Count > 0;

    /// <summary>Whether Health Connect had anything to say, regardless of a server connection.</summary>
    public bool HasSynced => _synced.Count > 0;

    /// <summary>
    /// Stores one day Health Connect read, or drops it when there is nothing left in it.
    /// Days older than 60 days are forgotten.
    /// </summary>
    public void ApplySynced(string id, JsonElement? data)
    {
        // Ids must be exact yyyy-MM-dd, since the ordinal string order used for sorting and the
        // 60-day cutoff equals date order only in that form.
        if (!DateOnly.TryParseExact(id, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) return;
        var day = WellnessFromSync(id, data);
        if (day is not null) _synced[id] = day;
        else _synced.Remove(id);

        // Trimming runs on every call, so days older than 60 days vanish even when the incoming
        // day was rejected.
        var oldest = PlanRepo.Today.AddDays(-60).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var key in _synced.Keys.Where(k => string.CompareOrdinal(k, oldest) < 0).ToList())
            _synced.Remove(key);

        // In demo mode the day is still kept in memory but not written or announced.
        if (_demo is not null) return; // data sent from the phone must not cross the demo's path
        try
        {
            File.WriteAllText(_syncedFile, JsonSerializer.Serialize(_synced.Values.ToList(), Json));
        }
        catch (Exception e)
        {
            Log.Error("Synced wellness file could not be written", e);
        }
        Changed();
    }

    /// <summary>
    /// One day as Health Connect reports it; null when it holds no usable number.
    /// </summary>
    public static WellnessDay? WellnessFromSync(string id, JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } d) return null;
        double? Num(JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        var day = new WellnessDay
        {
            Id = id,
            Hrv = Num(d, "hrv") is > 0 and var h ? h : null,
            RestingHr = Num(d, "restingHr") is >= 25 and <= 150 and var r ? (int)r : null,
            SleepSecs = Num(d, "sleepSecs") is > 0 and <= 86400 and var s ? (int)s : null,
            Source = d.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String ? source.GetString() : "Health Connect",
        };
        return day.HasData ? day : null;
    }

    public void ClearSynced()
    {
        _synced.Clear();
        // Unlike the wellness file, a failed delete here is not caught.
        File.Delete(_syncedFile);
        Changed();
    }

    private readonly DispatcherTimer _pushSoon = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _wellnessEvery = new() { Interval = TimeSpan.FromMinutes(30) };

    /// <summary>Server data with Health Connect filling what it lacks or has none of.</summary>
    public List<WellnessDay> AllDays => Merge(IsConnected ? Wellness : [], _synced.Values);

    /// <summary>What the server sent wins on every number it has; Health Connect only
    /// fills the ones it is missing.</summary>
    public static List<WellnessDay> Merge(IEnumerable<WellnessDay> icu, IEnumerable<WellnessDay> phone)
    {
        var all = new SortedDictionary<string, WellnessDay>(StringComparer.Ordinal);
        foreach (var d in phone) all[d.Id] = d;
        // Phone days are added first so server days replace them; FillFrom takes only the fields
        // the server day lacks.
        foreach (var d in icu) all[d.Id] = all.TryGetValue(d.Id, out var other) ? d.FillFrom(other) : d;
        // Days with nothing left after merging are dropped, so callers see only days with data.
        return all.Values.Where(d => d.HasData).ToList();
    }

    /// <summary>The most recent day and how it compares with the preceding seven; null when the
    /// latest reading is more than two days old. Each normal needs at least three earlier values.</summary>
    public Recovery? Today() => RecoveryOf(AllDays, PlanRepo.Today);

    public static Recovery? RecoveryOf(IReadOnlyList<WellnessDay> days, DateOnly today)
    {
        var all = days.Where(d => d.HasData).OrderBy(d => d.Id, StringComparer.Ordinal).ToList();
        if (all.LastOrDefault() is not { } latest) return null;
        if (!DateOnly.TryParseExact(latest.Id, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) return null;
        // With today 2025-06-10, a latest reading from 06-08 still counts; one from 06-07 returns
        // null.
        if (date < today.AddDays(-2)) return null; // a month-old reading is not what "now" means
        // Takes the seven most recent earlier days present, not seven calendar days, so gaps
        // stretch the window back in time.
        var before = all.Where(d => string.CompareOrdinal(d.Id, latest.Id) < 0).TakeLast(7).ToList();
        return new Recovery(
            date,
            latest,
            Norm(before, d => d.Hrv),
            Norm(before, d => d.RestingHr),
            Norm(before, d => d.SleepSecs));
    }

    private static double? Norm(List<WellnessDay> before, Func<WellnessDay, double?> pick)
    {
        var values = before.Select(pick).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // Fewer than three values yields no normal, and LowSignal then skips that comparison;
        // sleep under six hours still counts without one.
        return values.Count < 3 ? null : values.Average();
    }

    /// <summary>
    /// The latest day with the averages of up to seven earlier days as its normals.
    /// </summary>
    public sealed record Recovery(DateOnly Date, WellnessDay Day, double? HrvNormal, double? RestingNormal, double? SleepNormal)
    {
        /// <summary>HRV more than 10 % under its normal, resting heart rate more than 4 above it,
        /// or under six hours of sleep.</summary>
        public bool LowSignal =>
            Day.Hrv is double h && HrvNormal is double hn && h < hn * 0.9 ||
            Day.RestingHr is int r && RestingNormal is double rn && r > rn + 4 ||
            Day.SleepSecs is int s && s < 21600;
    }

    /// <summary>Queues a push, so several quick plan edits are sent once.</summary>
    public void RequestPush()
    {
        if (!IsConnected || !_settings.IcuSendPlan || Core.NoSync || _demo is not null) return;
        _pushSoon.Stop();
        // Stop then Start restarts the five-second wait from now.
        _pushSoon.Start();
    }

    private string? _sentSignature;

    /// <summary>
    /// Pushes the plan for the coming weeks to the calendar. Sent events carry the date in the uid,
    /// and copies of this app's events no longer in the plan are removed.
    /// </summary>
    public async Task PushPlanAsync()
    {
        // A push already running, or a connect in progress, makes this call return without
        // queueing another.
        if (!IsConnected || !_settings.IcuSendPlan || Busy || Core.NoSync || _demo is not null) return;
        var session = Core.Account.SessionVersion;
        Busy = true;
        Changed();
        try
        {
            var today = PlanRepo.Today;
            // 16 weeks give 112 days, today included and the end date excluded.
            var until = today.AddDays(PushWeeks * 7);
            var wanted = new List<object>();
            if (Core.Plans.Active is { } plan && plan.StartDate() is not null)
                for (var date = today; date < until; date = date.AddDays(1))
                {
                    // Days outside the plan, rest days and workouts that cannot be found are
                    // skipped and send nothing.
                    if (plan.Locate(date) is not { } hit || plan.Weeks[hit.Week].Days[hit.Day] is not { } key) continue;
                    if (Core.Workouts.Find(key) is not { } workout) continue;
                    wanted.Add(new Dictionary<string, object?>
                    {
                        ["uid"] = $"{UidPrefix}{date:yyyyMMdd}",
                        ["category"] = "WORKOUT",
                        ["type"] = "VirtualRide",
                        ["indoor"] = true,
                        ["start_date_local"] = $"{date:yyyy-MM-dd}T00:00:00",
                        ["name"] = workout.Name,
                        ["description"] = L.Description(workout),
                        ["filename"] = Export.FileName(workout.Name, ".zwo"),
                        ["file_contents"] = Export.Zwo(workout),
                    });
                }

            // The signature covers only today's date and each event's uid and name, so a change to
            // a workout's steps or description under the same name is not re-sent until the date
            // rolls over or the signature is cleared.
            var signature = $"{today}|{string.Join("|", wanted.Cast<Dictionary<string, object?>>().Select(e => $"{e["uid"]}={e["name"]}"))}";
            if (signature == _sentSignature) return;

            var text = await SendAsync(Request(HttpMethod.Get, $"/events.json?oldest={today:yyyy-MM-dd}&newest={until:yyyy-MM-dd}&category=WORKOUT"));
            // A logout or account switch during the request bumps the session version; stopping
            // here keeps this account's plan out of another account's calendar.
            if (session != Core.Account.SessionVersion) return;
            var existing = JsonSerializer.Deserialize<List<IcuEvent>>(text, Json) ?? [];

            // Only events this app made, and only those not in the current plan any more.
            var keep = wanted.Cast<Dictionary<string, object?>>().Select(e => (string)e["uid"]!).ToHashSet();
            // Only events carrying this app's uid prefix are candidates, so entries the athlete
            // made by hand are never deleted, even if they fall on a planned date.
            var stale = existing
                .Where(e => e.Uid is not null && e.Uid.StartsWith(UidPrefix, StringComparison.Ordinal) && !keep.Contains(e.Uid))
                .Select(e => new { e.Id })
                .ToList();

            // Upsert on uid lets a re-push overwrite the same day's event instead of adding a
            // duplicate; the uid holds only the date, so one event per day at most.
            if (wanted.Count > 0)
                await SendAsync(Request(HttpMethod.Post, "/events/bulk?upsertOnUid=true&updatePlanApplied=false", body: wanted));
            // Re-checked between the calls because each await can outlast a logout; the delete
            // then targets ids read under the old session.
            if (session != Core.Account.SessionVersion) return;
            if (stale.Count > 0)
                await SendAsync(Request(HttpMethod.Put, "/events/bulk-delete", body: stale));
            if (session != Core.Account.SessionVersion) return;
            if (wanted.Count > 0) Core.Account.Events.Track("workout_exported", new { target = "intervals_icu" });

            // Recorded only after every call succeeded, so a failure anywhere leaves the signature
            // unchanged and the next push tries again.
            _sentSignature = signature;
            PlanSentAt = DateTimeOffset.Now;
            PlanSentCount = wanted.Count;
            Error = null;
            Log.Info($"intervals.icu: plan sent, {wanted.Count} sessions, {stale.Count} removed");
        }
        catch (Exception e)
        {
            Error = e is HttpRequestException or TaskCanceledException ? L.T("No connection to intervals.icu") : e.Message;
            Core.Account.TrackError("export", e, session);
            Log.Error("intervals.icu: sending the plan failed", e);
        }
        finally
        {
            Busy = false;
            Changed();
        }
    }

    private sealed class IcuEvent
    {
        public long Id { get; set; }
        public string? Uid { get; set; }

        [JsonPropertyName("start_date_local")]
        public string? StartDateLocal { get; set; }
    }
}

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>
/// Usage events: Track queues them in usage-events.json, FlushAsync sends them to the account
/// server in batches. Each event remembers the session it was tracked in (a hash, never the
/// token), and only the current session's events are ever sent.
/// </summary>
public sealed class EventJournal
{
    private const int Batch = 100;

    private sealed record Entry(string Id, long Time, string Name, JsonElement? Fields, string Session);

    private readonly string _path;
    private readonly Func<string> _token;
    private readonly HttpClient _http;
    private readonly string _server;
    private readonly List<Entry> _queue = [];
    private bool _enabled = true;

    /// <param name="server">The account server; the setting's default when not given.</param>
    public EventJournal(string folder, Func<string> token, HttpClient http, string? server = null)
    {
        _path = Path.Combine(folder, "usage-events.json");
        _token = token;
        _http = http;
        _server = (server ?? new Settings().AccountServer).TrimEnd('/');
        try
        {
            if (File.Exists(_path)) _queue = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException) { /* start with an empty queue */ }
    }

    /// <summary>Queues an event; nothing is sent here. Without a session it is dropped, and while
    /// usage statistics are off only errors are kept.</summary>
    public void Track(string name, object? fields = null)
    {
        string token = _token();
        if (token.Length == 0 || !_enabled && name != "error") return;
        var entry = new Entry(Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), name,
            fields is null ? null : JsonSerializer.SerializeToElement(fields), Session(token));
        lock (_queue) { _queue.Add(entry); Save(); }
    }

    /// <summary>
    /// Sends the oldest batch of this session's events, or with force every batch. A failure keeps
    /// the batch for the next flush, which sends the same body again; events of other sessions are
    /// dropped unsent. Never throws for a missing connection.
    /// </summary>
    public async Task FlushAsync(bool force = false)
    {
        do
        {
            string token = _token();
            if (token.Length == 0) return;
            Entry[] batch;
            lock (_queue)
            {
                string session = Session(token);
                if (_queue.RemoveAll(e => e.Session != session) > 0) Save();
                batch = _queue.Take(Batch).ToArray();
            }
            if (batch.Length == 0) return;
            // POST /events {app:"windows", events:[{id, time, name, fields}]} -> 2xx, no body needed
            using var request = new HttpRequestMessage(HttpMethod.Post, _server + "/events")
            {
                Content = new StringContent(JsonSerializer.Serialize(new
                {
                    app = "windows",
                    events = batch.Select(e => new { id = e.Id, time = e.Time, name = e.Name, fields = e.Fields }),
                }), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                using var response = await _http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return; }
            lock (_queue) { _queue.RemoveAll(batch.Contains); Save(); }
        } while (force);
    }

    /// <summary>Off drops the queued usage events and any new ones; errors are still kept.</summary>
    public void SetEnabled(bool on)
    {
        _enabled = on;
        if (!on) lock (_queue) { if (_queue.RemoveAll(e => e.Name != "error") > 0) Save(); }
    }

    public void Clear()
    {
        lock (_queue) { _queue.Clear(); Save(); }
    }

    public void RunWorkoutOpened() => Track("workout_opened", new { sport = "run" });

    public void RunWorkoutExported(string format) => Track("workout_exported", new { sport = "run", format });

    public void RunWorkoutExportFailed(string format, Exception e) =>
        Track("error", new { where = "export", code = AccountClient.DiagnosticCode(e), sport = "run", format });

    // ---- wire values shared with the phone apps (shared/events.json) ----

    public static string PlanSport(string s) => s == "both" ? "ride_run" : s;

    /// <summary>A plan without a riding goal (from the library) sends "none".</summary>
    public static string? PlanGoal(Goal? g) => g switch
    {
        Goal.Ftp => "ftp",
        Goal.Base => "base",
        Goal.GranFondo => "gran_fondo",
        Goal.Climbing => "climbing",
        Goal.Racing => "racing",
        Goal.Fitness => "fitness",
        _ => "none",
    };

    public static string RunGoalWire(RunGoal g) => g switch
    {
        RunGoal.K5 => "5k",
        RunGoal.K10 => "10k",
        RunGoal.Half => "half_marathon",
        RunGoal.Marathon => "marathon",
        RunGoal.Duathlon => "duathlon",
        RunGoal.Triathlon => "triathlon",
        _ => "fitness",
    };

    /// <summary>Buckets of ride length; only the last upper bound is inclusive (7200 s is still 60_120).</summary>
    public static string RideDuration(int seconds) => seconds switch
    {
        < 1800 => "0_30",
        < 3600 => "30_60",
        <= 7200 => "60_120",
        _ => "120_plus",
    };

    private static string Session(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16];

    /// <summary>An empty queue leaves no file.</summary>
    private void Save()
    {
        try
        {
            if (_queue.Count == 0) File.Delete(_path);
            else File.WriteAllText(_path, JsonSerializer.Serialize(_queue));
        }
        catch (IOException) { /* the events stay in memory */ }
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FtpBuilder;

/// <summary>What to do with data found on this device when signing in to an account that has no owner recorded.</summary>
public enum LegacyImportChoice { Cancel, Add, Delete }

/// <summary>
/// The FTPBuilder account: sign-in, sync of the documents and items, sign-out with the local
/// cleanup, and the server's coach, race and connector endpoints. Every request goes to an absolute
/// address under Settings.AccountServer with the session's bearer token.
/// </summary>
public sealed class AccountClient
{
    /// <summary>A race edit made against an older version: the server's race (null when deleted)
    /// and the version to base a reviewed edit on.</summary>
    public sealed class RaceConflict
    {
        public Race? Current { get; init; }
        public long Version { get; init; }
    }

    private sealed record Marker(string Owner, bool DeleteRideFiles, bool All, string[] Discarded);

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly Settings _settings;
    private readonly HttpClient _http;
    private string _token;
    private Task? _sync;
    private CancellationTokenSource? _signIn;
    private List<Race> _races = [];
    private long _coachProfileVersion;
    private int _stravaSession = -1;

    public AccountClient(Settings settings, HttpClient? http)
    {
        _settings = settings;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        _token = Settings.Unprotect(settings.AccountToken);
        Email = settings.AccountEmail;
        Events = new EventJournal(Core.DataDir, () => _token, _http, settings.AccountServer);
        Events.SetEnabled(settings.SendUsageStatistics);
    }

    public EventJournal Events { get; }
    /// <summary>A token is held and no cleanup is blocked.</summary>
    public bool IsSignedIn => _token.Length > 0 && !CleanupPending;
    /// <summary>Bumped on every change of session, so late results of an earlier one are dropped.</summary>
    public int SessionVersion { get; private set; }
    /// <summary>True while the browser sign-in waits.</summary>
    public bool Busy { get; private set; }
    public bool SigningOut { get; private set; }
    /// <summary>The last sync's problem as English display text (shown through L.Dynamic); null when fine.</summary>
    public string? Error { get; private set; }
    public string Email { get; private set; }
    public DateTime? LastSync { get; private set; }
    /// <summary>The account's races, by date; kept in memory from the server's answers.</summary>
    public IReadOnlyList<Race> Races => _races;
    public long RacesVersion { get; private set; }

    private static string MarkerFile => Path.Combine(Core.DataDir, "account-cleanup.pending");
    /// <summary>A cleanup was started and not finished; nobody may sign in until it is.</summary>
    public static bool CleanupPending => File.Exists(MarkerFile);
    /// <summary>The address an AI app adds as its connector.</summary>
    public static string ConnectorUrl => Core.Settings.AccountServer.TrimEnd('/') + "/mcp";

    // ---- ownership and cleanup ----

    /// <summary>Finishes a cleanup left by an earlier run; an unreadable marker clears only unowned data.
    /// An IOException leaves the marker for the next try.</summary>
    public void ResumeCleanup()
    {
        if (!CleanupPending) return;
        Marker marker;
        try { marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerFile)) ?? throw new JsonException(); }
        catch (JsonException) { marker = new Marker("", false, false, []); }
        Clear(marker);
    }

    /// <summary>Signs in with a token at once: data of another or unknown owner is cleared first.</summary>
    public void UseToken(string token, string email)
    {
        ResumeCleanup();
        if (Core.LocalData.Any && !SameOwner(email))
            Cleanup(HistoryRepo.OwnerKey(_settings.AccountOwner), false, false, UnsentIds());
        SignIn(token, email);
    }

    internal bool CompleteSignIn(string token, string email, Func<int, bool> confirmDiscard,
        Func<LocalAccountData, string, LegacyImportChoice>? legacy)
    {
        if (Admit(token, email, confirmDiscard, legacy)) return true;
        _ = RevokeAsync(token);
        return false;
    }

    /// <summary>As CompleteSignIn; a declined token is revoked before the task ends.</summary>
    internal async Task<bool> CompleteSignInAsync(string token, string email, Func<int, bool> confirmDiscard,
        Func<LocalAccountData, string, LegacyImportChoice>? legacy = null)
    {
        if (Admit(token, email, confirmDiscard, legacy)) return true;
        await RevokeAsync(token).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Another recorded owner: unsent rides are discarded only after confirmDiscard agrees. No owner
    /// but data on the device: legacy chooses to add it to the account, delete it or cancel (the
    /// default). False when declined, with nothing changed.
    /// </summary>
    private bool Admit(string token, string email, Func<int, bool> confirmDiscard,
        Func<LocalAccountData, string, LegacyImportChoice>? legacy)
    {
        ResumeCleanup();
        if (_settings.AccountOwner.Length > 0 && !SameOwner(email))
        {
            var unsent = UnsentIds();
            if (unsent.Length > 0 && !confirmDiscard(unsent.Length)) return false;
            Cleanup(HistoryRepo.OwnerKey(_settings.AccountOwner), false, false, unsent);
        }
        else if (_settings.AccountOwner.Length == 0 && Core.LocalData.Any)
        {
            var choice = legacy?.Invoke(Core.LocalData, email) ?? LegacyImportChoice.Cancel;
            if (choice == LegacyImportChoice.Cancel) return false;
            if (choice == LegacyImportChoice.Delete) Cleanup("", true, false, []);
        }
        SignIn(token, email);
        return true;
    }

    private bool SameOwner(string email) => HistoryRepo.OwnerKey(_settings.AccountOwner) == HistoryRepo.OwnerKey(email);

    private void SignIn(string token, string email)
    {
        _token = token;
        Email = email;
        Error = null;
        _settings.AccountToken = Settings.Protect(token);
        _settings.AccountEmail = email;
        _settings.AccountOwner = email;
        Core.History.UseOwner(email);
        _settings.Save();
        SessionVersion++;
    }

    /// <summary>Rides the account does not have yet: never acknowledged, or their recording failed to save.</summary>
    private static string[] UnsentIds() => Core.Items.UnsentRideIds.Union(Core.Engine.FailedSaves).ToArray();

    /// <summary>
    /// Publishes the marker (written whole, then moved in place) before anything is deleted, so an
    /// interrupted cleanup is finished at the next start.
    /// </summary>
    private void Cleanup(string owner, bool deleteRideFiles, bool all, string[] discarded)
    {
        var marker = new Marker(owner, deleteRideFiles, all, discarded);
        File.WriteAllText(MarkerFile + ".tmp", JsonSerializer.Serialize(marker));
        File.Move(MarkerFile + ".tmp", MarkerFile, true);
        Clear(marker);
    }

    private void Clear(Marker marker)
    {
        Core.ClearAccountData(marker.Owner ?? "", marker.DeleteRideFiles, marker.All, marker.Discarded ?? []);
        File.Delete(MarkerFile);
        _token = "";
        Email = "";
        _races = [];
        RacesVersion = 0;
        _coachProfileVersion = 0;
        Error = null;
        LastSync = null;
        Events.Clear();
        SessionVersion++;
    }

    // ---- sign-in through the browser ----

    /// <summary>
    /// Opens the server's sign-in page in the browser and waits on a loopback listener for its
    /// redirect with token, email and the state sent. False when cancelled or declined.
    /// </summary>
    internal async Task<bool> SignInAsync(Func<int, bool>? confirmDiscard,
        Func<LocalAccountData, string, LegacyImportChoice>? legacy = null)
    {
        if (Busy) return false;
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string redirect = $"http://127.0.0.1:{port}/", state = Guid.NewGuid().ToString("N");
        string token, email;
        using (var listener = new HttpListener())
        using (var cancel = new CancellationTokenSource())
        {
            listener.Prefixes.Add(redirect);
            listener.Start();
            _signIn = cancel;
            Busy = true;
            try
            {
                // GET /auth/start?redirect=&state= (browser) -> redirect to {redirect}?token=&email=&state=
                Ui.OpenUrl($"{Server}/auth/start?redirect={Uri.EscapeDataString(redirect)}&state={state}");
                while (true)
                {
                    var context = await listener.GetContextAsync().WaitAsync(cancel.Token);
                    var query = context.Request.QueryString;
                    // Requests without a state (the browser's icon) are answered and ignored.
                    if (query["state"] is not { } received) { Answer(context, L.T("You can close this tab.")); continue; }
                    bool accepted = received == state && query["token"] is { Length: > 0 } && query["email"] is { Length: > 0 };
                    Answer(context, L.T(accepted ? "You can close this tab and return to FTPBuilder." : "You can close this tab and try again in FTPBuilder."));
                    if (!accepted) throw new InvalidOperationException("Sign-in failed – try again");
                    (token, email) = (query["token"]!, query["email"]!);
                    break;
                }
            }
            catch (OperationCanceledException) { return false; }
            finally { Busy = false; _signIn = null; }
        }
        return await CompleteSignInAsync(token, email, confirmDiscard ?? (_ => false), legacy);
    }

    public void CancelSignIn() => _signIn?.Cancel();

    /// <summary>Answers the browser at the loopback listener with a one-line page of (translated) text.</summary>
    internal static void Answer(HttpListenerContext context, string text)
    {
        var page = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>FTPBuilder</title><p>{WebUtility.HtmlEncode(text)}</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        context.Response.OutputStream.Write(page);
        context.Response.Close();
    }

    // ---- sync ----

    /// <summary>
    /// Exchanges the documents and the items, then sends a batch of events. Never throws: a failure
    /// sets Error, a 401 signs out locally. One sync runs at a time; Core.NoSync is the caller's.
    /// </summary>
    public Task SyncAsync()
    {
        if (!IsSignedIn) return Task.CompletedTask;
        if (_sync is { IsCompleted: false }) return _sync;
        return _sync = RunSync();
    }

    private async Task RunSync()
    {
        int session = SessionVersion;
        try
        {
            // POST /sync {docs:{profile, runProfile, notes, plans: {data, updated, base}; coachProfile, races: {updated}}}
            //   -> {docs:{name:{data, updated}}} with every document newer than the client's updated
            var reply = await RequestAsync(HttpMethod.Post, "/sync", new { docs = LocalDocs() });
            if (session != SessionVersion) return;
            ApplyDocs(reply);
            // POST /items {since, offset, items:[{kind, id, data, updated, deleted}], wellness} -> {items, cursor, more}
            await Core.Items.RunAsync(body => RequestAsync(HttpMethod.Post, "/items", body));
            await Events.FlushAsync();
            if (session != SessionVersion) return;
            Error = null;
            LastSync = DateTime.Now;
            _settings.AccountSynced = true;
            _settings.Save();
            // The Strava link is kept by the server: its state is read once per session, after the
            // first sync, and not while signing out.
            if (!SigningOut && _stravaSession != session)
            {
                _stravaSession = session;
                _ = Core.Strava.RefreshStatusAsync();
            }
        }
        catch (Exception e) when (session == SessionVersion)
        {
            Error = e is HttpRequestException { StatusCode: null } ? "No connection to the server" : e.Message;
        }
        catch (Exception) { /* a 401 or another session: nothing to show */ }
    }

    private object LocalDocs()
    {
        var s = _settings;
        var p = s.Profile;
        return new
        {
            profile = new
            {
                data = new { name = p.Name, ftp = p.Ftp, weightKg = p.WeightKg, maxHr = p.MaxHr, restingHr = p.RestingHr },
                updated = s.ProfileUpdated, @base = s.ProfileBaseVersion,
            },
            runProfile = new { data = new { thresholdPace = p.RunProfile.ThresholdPace, lthr = p.RunProfile.Lthr }, updated = s.RunProfileUpdated },
            notes = new { data = new { text = s.CoachNotes, sections = s.CoachNoteSections, marks = s.CoachNoteMarks }, updated = s.CoachNotesUpdated },
            plans = new { data = Core.Plans.ExportSync(), updated = Core.Plans.Updated, @base = Core.Plans.BaseVersion },
            // Changed only through /coach/change: the client sends which version it holds.
            coachProfile = new { updated = _coachProfileVersion },
            races = new { updated = RacesVersion },
        };
    }

    /// <summary>Applies the reply's docs {name:{data, updated}}; a profile's data may hold only some fields.</summary>
    private void ApplyDocs(JsonElement reply)
    {
        if (!reply.TryGetProperty("docs", out var docs) || docs.ValueKind != JsonValueKind.Object) return;
        var s = _settings;
        foreach (var doc in docs.EnumerateObject())
        {
            var data = doc.Value.GetProperty("data");
            long updated = doc.Value.GetProperty("updated").GetInt64();
            switch (doc.Name)
            {
                case "profile":
                    s.Profile = Merge(s.Profile, data);
                    s.ProfileUpdated = s.ProfileBaseVersion = updated;
                    break;
                case "runProfile":
                    s.Profile.RunProfile = Merge(s.Profile.RunProfile, data);
                    s.RunProfileUpdated = updated;
                    break;
                case "notes":
                    // {text, sections:{section:text}, marks:{section: ms of the AI's last change}}
                    s.CoachNotes = data.GetProperty("text").GetString() ?? "";
                    s.CoachNoteSections = Field<Dictionary<string, string>>(data, "sections") ?? [];
                    s.CoachNoteMarks = Field<Dictionary<string, long>>(data, "marks") ?? [];
                    s.CoachNotesUpdated = updated;
                    break;
                case "coachProfile":
                    // {fields:{name: value}, changedAt: ms of the AI's last change}
                    s.CoachProfile = Field<Dictionary<string, JsonElement>>(data, "fields") ?? [];
                    s.CoachProfileChangedAt = Field<long>(data, "changedAt");
                    _coachProfileVersion = updated;
                    break;
                case "plans":
                    // Local edits since the last synced version are kept beside the account's plans; the
                    // document the server has just taken from this device (its stamp) is adopted exactly.
                    Core.Plans.ImportSync(data, updated, Core.Plans.Updated != Core.Plans.BaseVersion && Core.Plans.Updated != updated);
                    break;
                case "races":
                    // {id: race}; a deleted race is null
                    _races = RaceSchedule.Ordered(data.EnumerateObject().Where(r => r.Value.ValueKind == JsonValueKind.Object)
                        .Select(r => r.Value.Deserialize<Race>(Web)!)).ToList();
                    RacesVersion = updated;
                    break;
            }
        }
        s.Save();
    }

    private static T? Field<T>(JsonElement data, string name) =>
        data.TryGetProperty(name, out var value) ? value.Deserialize<T>(Web) : default;

    /// <summary>The current value with the given camelCase fields replaced; a null field takes the value a new T has.</summary>
    private static T Merge<T>(T current, JsonElement data)
    {
        var merged = JsonSerializer.SerializeToNode(current, Web)!.AsObject();
        foreach (var field in data.EnumerateObject())
            if (field.Value.ValueKind == JsonValueKind.Null) merged.Remove(field.Name);
            else merged[field.Name] = JsonNode.Parse(field.Value.GetRawText());
        return merged.Deserialize<T>(Web)!;
    }

    // ---- sign-out and deletion ----

    /// <summary>
    /// A last sync; when it failed or rides are unsent, confirm(n) decides (false: nothing changes).
    /// Then the session's events are sent, the token revoked and the account's data cleared.
    /// </summary>
    public async Task<bool> SignOutAsync(Func<int, bool> confirm)
    {
        if (SigningOut) return false;
        SigningOut = true;
        try
        {
            await SyncAsync();
            var unsent = UnsentIds();
            if ((Error != null || unsent.Length > 0) && !confirm(unsent.Length)) return false;
            await Events.FlushAsync(force: true);
            await RevokeAsync(_token);
            Cleanup(HistoryRepo.OwnerKey(_settings.AccountOwner), false, false, unsent);
            return true;
        }
        finally { SigningOut = false; }
    }

    /// <summary>Deletes the account on the server, then everything of it on this device. A failed request throws.</summary>
    public async Task DeleteAsync()
    {
        var caller = SynchronizationContext.Current;
        // DELETE /account -> {}
        await RequestAsync(HttpMethod.Delete, "/account").ConfigureAwait(false);
        OnCaller(caller, () => Cleanup(HistoryRepo.OwnerKey(_settings.AccountOwner), true, false, []));
    }

    /// <summary>Removes every account's data and ride files from this device.</summary>
    public void DeleteDeviceData() => Cleanup(HistoryRepo.OwnerKey(_settings.AccountOwner), true, true, []);

    private async Task RevokeAsync(string token)
    {
        try
        {
            // POST /auth/logout, Bearer = the token to revoke -> {}
            using var _ = await Send(HttpMethod.Post, "/auth/logout", null, token, HttpCompletionOption.ResponseContentRead, default).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { /* the server drops it when it expires */ }
    }

    // ---- errors ----

    /// <summary>Tracks an error by a fixed code, never its message; one from an ended session is dropped.</summary>
    public void TrackError(string where, Exception error, int? session = null)
    {
        if (session is int started && started != SessionVersion) return;
        Events.Track("error", new { where, code = DiagnosticCode(error) });
    }

    public static string DiagnosticCode(Exception error) => error switch
    {
        HttpRequestException { StatusCode: { } status } => "http_" + (int)status,
        HttpRequestException => "offline",
        TimeoutException or TaskCanceledException { InnerException: TimeoutException } => "timeout",
        UnauthorizedAccessException => "permission_denied",
        _ => "failed",
    };

    // ---- coach, races, connectors, calendar ----

    /// <summary>
    /// POST /coach/change {kind, confirmed:true, who, ...} -> {changed, docs?, event?, fields?, race?}; 409 (a
    /// stale base or guard) carries the same body. Applies the docs and tracks the server's event
    /// as it is, on the caller's thread; other failures throw as RequestAsync does.
    /// </summary>
    internal async Task<(bool Conflict, JsonElement Reply)> ChangeAsync(object body)
    {
        var caller = SynchronizationContext.Current;
        var (status, reply) = await ExchangeAsync(HttpMethod.Post, "/coach/change", body, default).ConfigureAwait(false);
        bool conflict = status == HttpStatusCode.Conflict;
        if (!conflict && !Ok(status)) throw Failure(status, reply);
        OnCaller(caller, () =>
        {
            ApplyDocs(reply);
            if (reply.TryGetProperty("event", out var ev) && ev.ValueKind == JsonValueKind.Object)
                Events.Track(ev.GetProperty("name").GetString()!, ev.TryGetProperty("fields", out var fields) ? fields : null);
        });
        return (conflict, reply);
    }

    /// <summary>What a coach change that conflicts with a later edit shows.</summary>
    internal const string ConflictText = "Your account data changed. The coach change conflicts with a later edit.";

    private static bool Changed(JsonElement reply) => reply.TryGetProperty("changed", out var c) && c.ValueKind == JsonValueKind.True;

    /// <summary>"" when saved, else the reason. A conflict refreshes the races and hands the server's race to onConflict.</summary>
    public async Task<string> ChangeRaceAsync(object change, long expectedVersion, string who, Action<RaceConflict>? onConflict = null)
    {
        var caller = SynchronizationContext.Current;
        // {kind:"race", confirmed:true, edit:{action, id?, race?}, base, who} -> {changed, race, docs:{races}, event?}
        var (conflict, reply) = await ChangeAsync(new { kind = "race", confirmed = true, edit = change, @base = expectedVersion, who }).ConfigureAwait(false);
        if (conflict)
        {
            var current = reply.TryGetProperty("race", out var race) && race.ValueKind == JsonValueKind.Object ? race.Deserialize<Race>(Web) : null;
            OnCaller(caller, () => onConflict?.Invoke(new RaceConflict { Current = current, Version = RacesVersion }));
            return "Your account data changed. Try again.";
        }
        return Changed(reply) ? "" : "Invalid change.";
    }

    /// <summary>
    /// A change to the coach's memory, the rider's or an approved AI proposal: notes (a section's text
    /// against the version it was loaded from), profile (field -> value or null), undo, or the AI's
    /// plan_edit (base, revision, edit). False when nothing changed; a conflict with a later edit is
    /// shown (or handed to onConflict) and gives false.
    /// </summary>
    public async Task<bool> ChangeCoachMemoryAsync(string kind, string? section = null, string? text = null, long? guard = null,
        bool confirmHealth = false, Dictionary<string, JsonElement>? profile = null, long? undoId = null,
        string who = "rider", long? planBase = null, string? revision = null, JsonElement? edit = null, Action? onConflict = null)
    {
        // {kind, confirmed:true, who, section, text, guard, confirmHealth, profile, undoId, base, revision, edit} -> {changed, docs}
        var (conflict, reply) = await ChangeAsync(new { kind, confirmed = true, who, section, text, guard, confirmHealth, profile, undoId, @base = planBase, revision, edit });
        if (conflict)
        {
            if (onConflict is null) Core.Message(L.T(ConflictText));
            else onConflict();
            return false;
        }
        if (confirmHealth && Changed(reply) && !_settings.CoachHealthSharingConfirmed)
        {
            _settings.CoachHealthSharingConfirmed = true;
            _settings.Save();
        }
        return Changed(reply);
    }

    /// <summary>GET /coach/changes?before= -> {changes:[{id, kind, created, source, detail, canUndo, undone}], nextBefore}</summary>
    public Task<JsonElement> GetCoachChangesAsync(long? before) =>
        RequestAsync(HttpMethod.Get, "/coach/changes" + (before is long b ? "?before=" + b : ""));

    /// <summary>GET /connections -> {connections:[{id, name, created, lastUsed}]}</summary>
    public async Task<List<AiConnection>> ConnectionsAsync() =>
        (await RequestAsync(HttpMethod.Get, "/connections")).GetProperty("connections").Deserialize<List<AiConnection>>(Web) ?? [];

    /// <summary>DELETE /connections/{id} -> {}</summary>
    public Task DisconnectAiAsync(string id) => RequestAsync(HttpMethod.Delete, "/connections/" + Uri.EscapeDataString(id));

    /// <summary>POST /calendar {renew} -> {url}: an .ics feed of the active plan, read without a token.</summary>
    public Task<JsonElement> CalendarLinkAsync(bool renew) => RequestAsync(HttpMethod.Post, "/calendar", new { renew });

    // ---- requests ----

    private string Server => _settings.AccountServer.TrimEnd('/');

    /// <summary>Sends a request to the account server with the session's token; no status check.</summary>
    internal Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, CancellationToken ct = default) =>
        Send(method, path, body, _token, completion, ct);

    /// <summary>Builds and starts the request at once (no await before HttpClient.SendAsync).</summary>
    private Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, string token,
        HttpCompletionOption completion, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, Server + path);
        if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return _http.SendAsync(request, completion, ct);
    }

    /// <summary>SendAsync, then: 401 signs out; another non-2xx throws HttpRequestException with the server's text
    /// and Data["status"] = (int)status; else the parsed JSON reply (an empty object for no body).</summary>
    internal async Task<JsonElement> RequestAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        var (status, reply) = await ExchangeAsync(method, path, body, ct).ConfigureAwait(false);
        if (!Ok(status)) throw Failure(status, reply);
        return reply;
    }

    /// <summary>
    /// The status and the parsed reply (undefined when an error's body is not JSON). A 401 of the
    /// current session signs out locally: rides and the recorded owner stay, the token goes.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Reply)> ExchangeAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        int session = SessionVersion;
        using var response = await SendAsync(method, path, body, ct: ct).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            Expired(session);
            throw Failure(response.StatusCode, default);
        }
        try
        {
            using var json = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
            return (response.StatusCode, json.RootElement.Clone());
        }
        catch (JsonException) when (!Ok(response.StatusCode)) { return (response.StatusCode, default); }
    }

    /// <summary>A 401 of that session, when it is still the current one, signs out locally: rides and the
    /// recorded owner stay, the token goes.</summary>
    internal void Expired(int session)
    {
        if (session != SessionVersion || _token.Length == 0) return;
        _token = "";
        _settings.AccountToken = "";
        _settings.Save();
        Error = "Your session has expired.";
        SessionVersion++;
    }

    private static bool Ok(HttpStatusCode status) => (int)status is >= 200 and <= 299;

    private static HttpRequestException Failure(HttpStatusCode status, JsonElement reply)
    {
        string message = status == HttpStatusCode.Unauthorized ? "Your session has expired."
            : reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()! : L.T("The server answered {0}", (int)status);
        var failure = new HttpRequestException(message, null, status);
        failure.Data["status"] = (int)status;
        return failure;
    }

    /// <summary>
    /// Runs work on the caller's context (the UI thread) after an await that may have left it.
    /// Already there, it runs inline: the tests block the UI thread on these tasks.
    /// </summary>
    private static void OnCaller(SynchronizationContext? caller, Action work)
    {
        if (caller is null) work();
        else caller.Send(_ => work(), null);
    }
}

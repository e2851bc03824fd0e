using System.Net;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>
/// Strava, reached through the account server, which holds the Strava connection. Only the consent
/// step happens in the browser; its answer comes back to a listener on this computer.
/// </summary>
public sealed class StravaClient
{
    public sealed record UploadResult(long? ActivityId, string Message);

    /// <summary>The loopback port the consent page redirects to.</summary>
    private const int Port = 5090;
    private readonly Settings _s;
    private CancellationTokenSource? _signIn;

    public StravaClient(Settings s) => _s = s;

    public bool IsConnected => _s.StravaConnected;
    public bool SigningIn => _signIn != null;
    public static bool IsConfigured => Core.Settings.AccountServer.Length > 0;

    /// <summary>
    /// POST /strava/connect {redirect, state} answers {url}, the consent page, which sends the browser
    /// back to the redirect with code and state (or error); the code then goes to POST /strava/token
    /// {code}. Throws a text for the rider when it does not connect.
    /// </summary>
    public async Task SignInAsync()
    {
        int session = Core.Account.SessionVersion;
        string state = Guid.NewGuid().ToString("N"), redirect = $"http://127.0.0.1:{Port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        try { listener.Start(); }
        catch (HttpListenerException) { throw new InvalidOperationException(L.T("Port {0} is in use by another program, so Strava sign-in cannot complete.", Port)); }
        using var signIn = _signIn = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            var reply = await Core.Account.RequestAsync(HttpMethod.Post, "/strava/connect", new { redirect, state }, signIn.Token);
            Ui.OpenUrl(reply.GetProperty("url").GetString()!);
            while (true)
            {
                var context = await listener.GetContextAsync().WaitAsync(signIn.Token);
                var query = context.Request.QueryString;
                // Anything else reaching the port (the browser asking for an icon, an answer meant for
                // an earlier attempt or another account) is answered and the wait goes on.
                if (!AcceptCallback(session, Core.Account.SessionVersion, state, query["state"] ?? ""))
                {
                    AccountClient.Answer(context, L.T("You can close this tab."));
                    continue;
                }
                try
                {
                    if (query["error"] is { } error)
                        throw new InvalidOperationException(error == "access_denied" ? L.T("Strava authorization cancelled") : L.T("Strava sign-in failed ({0})", error));
                    if (query["scope"] is { } scope && !scope.Contains("activity:write"))
                        throw new InvalidOperationException(L.T("Upload permission was not granted – connect again and keep it ticked"));
                    await Core.Account.RequestAsync(HttpMethod.Post, "/strava/token", new { code = query["code"] }, signIn.Token);
                }
                catch (Exception e)
                {
                    AccountClient.Answer(context, L.Dynamic(e.Message) + " " + L.T("You can close this tab and try again in FTPBuilder."));
                    throw;
                }
                AccountClient.Answer(context, L.T("Connected to Strava") + ". " + L.T("You can close this tab and return to FTPBuilder."));
                break;
            }
        }
        // Cancelled by the five-minute limit, or by ClearAccountData when the account changed.
        catch (OperationCanceledException) when (signIn.IsCancellationRequested)
        {
            throw new TimeoutException(session == Core.Account.SessionVersion ? L.T("Strava sign-in timed out.") : L.T("Strava authorization cancelled"));
        }
        finally { _signIn = null; }
        _s.StravaConnected = true;
        _s.Save();
    }

    /// <summary>DELETE /strava; on failure the connection stays and the reason is shown.</summary>
    public async void Disconnect()
    {
        try { await Core.Account.RequestAsync(HttpMethod.Delete, "/strava"); }
        catch (Exception e)
        {
            Core.Message(L.Dynamic(e.Message));
            return;
        }
        _s.StravaConnected = false;
        _s.Save();
    }

    /// <summary>Forgets this account's Strava state and stops a sign-in; the caller saves the settings.</summary>
    public void ClearAccountData()
    {
        _signIn?.Cancel();
        _s.StravaConnected = false;
        _s.StravaTokens = "";
        _s.StravaSynced = 0;
        _s.StravaForAi = false;
    }

    /// <summary>POST /strava/upload {title, tcx (the file's text)} answers {activityId}, null while Strava is still processing it.</summary>
    public async Task<UploadResult> UploadAsync(string tcxFile, string title)
    {
        if (!IsConnected) throw new InvalidOperationException(L.T("Connect your Strava account in the Profile tab first"));
        var reply = await Core.Account.RequestAsync(HttpMethod.Post, "/strava/upload", new { title, tcx = File.ReadAllText(tcxFile) });
        long? id = reply.TryGetProperty("activityId", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt64() : null;
        return new(id, id is null ? L.T("File uploaded – Strava is still processing it") : L.T("Activity is now on Strava"));
    }

    /// <summary>
    /// GET /strava/history answers {"rides":[{"start":1767225600,"seconds":3600}]}: the account's Strava
    /// rides (not runs), start in Unix seconds and the ride's time in seconds, in any order. The last
    /// six weeks are picked here, leaving out rides under five minutes as TrainingHistory.FromApp does.
    /// </summary>
    public async Task<TrainingHistory> HistoryAsync()
    {
        var reply = await Core.Account.RequestAsync(HttpMethod.Get, "/strava/history");
        long after = DateTimeOffset.UtcNow.AddDays(-TrainingHistory.Weeks * 7.0).ToUnixTimeSeconds();
        return TrainingHistory.From(reply.GetProperty("rides").EnumerateArray()
            .Where(r => r.GetProperty("start").GetInt64() >= after && r.GetProperty("seconds").GetInt32() >= 300)
            .Select(r => r.GetProperty("seconds").GetInt32() / 60.0)
            .ToList(), "Strava");
    }

    /// <summary>GET /strava/power/{id} answers {"watts":[...]}: watts per sample, one per trackpoint of the ride.</summary>
    public async Task<int[]> PowerAsync(long activityId) =>
        (await Core.Account.RequestAsync(HttpMethod.Get, "/strava/power/" + activityId)).GetProperty("watts").Deserialize<int[]>()!;

    /// <summary>
    /// GET /strava answers {connected} ({} means not connected). A token left by the old direct
    /// connection is offered instead, POST /strava {tokens} with the same answer, and dropped once
    /// taken or refused. Never throws; an answer or error that arrives after an account switch is
    /// dropped.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        int session = Core.Account.SessionVersion;
        bool legacy = _s.StravaTokens.Length > 0;
        try
        {
            // The request goes out before the first await, under the session captured above.
            var reply = await (legacy
                ? Core.Account.RequestAsync(HttpMethod.Post, "/strava", new { tokens = Settings.Unprotect(_s.StravaTokens) })
                : Core.Account.RequestAsync(HttpMethod.Get, "/strava"));
            if (session != Core.Account.SessionVersion) return;
            if (legacy) _s.StravaTokens = "";
            _s.StravaConnected = reply.TryGetProperty("connected", out var connected) && connected.GetBoolean();
            _s.Save();
        }
        catch (Exception e)
        {
            if (session != Core.Account.SessionVersion) return;
            if (legacy && OldTokenRefused(e)) { _s.StravaTokens = ""; _s.Save(); }
            Core.Account.TrackError("strava", e, session);
        }
    }

    /// <summary>Only 409 and 400 mean the server will never take the old token; anything else may pass later.</summary>
    public static bool OldTokenRefused(Exception e) => e.Data["status"] is 409 or 400;

    /// <summary>A browser answer counts only for the sign-in it was asked for, under the same account session.</summary>
    public static bool AcceptCallback(int startedSession, int currentSession, string expectedState, string receivedState) =>
        startedSession == currentSession && expectedState == receivedState;
}

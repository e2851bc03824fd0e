/*
 * These tests check the account-side plumbing, each in its own temporary folder that it deletes at
 * the end. EventJournal batches usage events and posts them to /events through a recording fake
 * handler. They also cover ItemSync after the saved history is wiped, the codes AccountClient
 * reports in place of exception messages, and Log's files when their folder disappears.
 */
using System.Net;
using System.Text.Json;

namespace FtpBuilder.Tests;

public class AccountTests
{
    /// <summary>Records each request's path, bearer token and body; answers with Status.</summary>
    sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Mutable so that a test can fail the first sends and then let the retries through.
        /// </summary>
        public HttpStatusCode Status = HttpStatusCode.OK;
        public readonly List<(string Path, string Token, string Body)> Requests = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the path is kept, so the base URL given to the journal does not matter; a
            // request without an Authorization header is recorded with an empty token.
            Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter ?? "",
                await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(Status);
        }
    }

    /// <summary>
    /// Send bodies have the shape {"events":[...]}, one element per tracked event.
    /// </summary>
    static JsonElement[] Events(string body) =>
        JsonDocument.Parse(body).RootElement.GetProperty("events").EnumerateArray().ToArray();

    [Fact]
    public async Task TrackedEventsAreSentWithTheSessionToken()
    {
        var dir = Repo.TempDir();
        using var server = new FakeServer();
        var journal = new EventJournal(dir, () => "token-a", new HttpClient(server), "http://account.test/");
        journal.Track("feel_saved", new { source = "ride" });
        // Track only queues the event; nothing goes out before a flush.
        Assert.Empty(server.Requests);

        await journal.FlushAsync();

        var (path, token, body) = Assert.Single(server.Requests);
        Assert.Equal(("/events", "token-a"), (path, token));
        // Besides the events, every send body names the sending app.
        Assert.Equal("windows", JsonDocument.Parse(body).RootElement.GetProperty("app").GetString());
        var sent = Assert.Single(Events(body));
        Assert.Equal("feel_saved", sent.GetProperty("name").GetString());
        Assert.Equal("{\"source\":\"ride\"}", sent.GetProperty("fields").GetRawText());
        // After a successful send, no journal file of pending events is left on disk.
        Assert.False(File.Exists(Path.Combine(dir, "usage-events.json")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AFailedBatchIsKeptAndResentUnchangedInBatchesOf100()
    {
        var dir = Repo.TempDir();
        using var server = new FakeServer { Status = HttpStatusCode.ServiceUnavailable };
        var http = new HttpClient(server);
        var journal = new EventJournal(dir, () => "token-a", http);
        // While the server answers 503, the first flush sends a batch that fails, and the batch is
        // kept on disk.
        for (int i = 0; i < 105; i++) journal.Track("screen_opened", new { screen = "dashboard" });
        await journal.FlushAsync();

        server.Status = HttpStatusCode.OK;
        // A new journal on the same folder picks up the unsent events from disk.
        var restarted = new EventJournal(dir, () => "token-a", http);
        await restarted.FlushAsync();
        await restarted.FlushAsync();
        await restarted.FlushAsync();

        // There are three requests: the failed 100, the same 100 again, then the last 5. The third
        // flush finds nothing left and sends nothing.
        Assert.Equal(3, server.Requests.Count);
        // The whole tuple is equal, so the retry body is byte for byte the failed one, with its
        // ids unchanged.
        Assert.Equal(server.Requests[0], server.Requests[1]);
        Assert.Equal([100, 5], server.Requests.Skip(1).Select(r => Events(r.Body).Length));
        // There are 105 distinct ids across the two successful sends, so no event was lost or sent
        // twice.
        Assert.Equal(105, server.Requests.Skip(1).SelectMany(r => Events(r.Body)).Select(e => e.GetProperty("id").GetString()).Distinct().Count());
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task UsageOffKeepsOnlyErrorsAndOtherSessionsAreNeverSent()
    {
        var dir = Repo.TempDir();
        using var server = new FakeServer();
        string token = "token-a";
        var journal = new EventJournal(dir, () => token, new HttpClient(server));
        journal.Track("plan_changed");
        journal.Track("error", new { where = "export", code = "failed" });
        // Switching usage off also drops plan_changed, which was queued before the switch, so only
        // the two errors are sent.
        journal.SetEnabled(false);
        journal.Track("feel_saved");
        journal.Track("error", new { where = "strava", code = "http_503" });
        await journal.FlushAsync();
        Assert.Equal(["error", "error"], Events(Assert.Single(server.Requests).Body).Select(e => e.GetProperty("name").GetString()));

        journal.Track("error", new { where = "coach", code = "failed" });
        // The error queued under token-a is not sent under token-b, and it is not sent either once
        // token-a returns, so the request count stays at one.
        token = "token-b";
        await journal.FlushAsync(force: true);
        token = "token-a";
        await journal.FlushAsync(force: true);
        Assert.Single(server.Requests);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AWipedHistorySendsNoRememberedRunAsADeletion()
    {
        var dir = Repo.TempDir();
        var history = new HistoryRepo(dir);
        for (int i = 0; i < 4; i++)
            history.Save(new RideRecord($"run-{i}", "Run", 1000 + i, new Summary(1800, 0, 0, 0), false, Sport: "run"));
        var sent = new List<string>();
        Task<JsonElement> Post(object request)
        {
            sent.Add(JsonSerializer.Serialize(request));
            // Every reply has no items and more = false, so each sync posts one request: sent[0]
            // for the first run and sent[1] for the second.
            return Task.FromResult(JsonSerializer.SerializeToElement(new { cursor = 1, items = Array.Empty<object>(), more = false }));
        }
        // No wellness comes back, so the sync never reaches the intervals.icu client.
        await new ItemSync(dir, history, new WorkoutRepo(dir), null!).RunAsync(Post);
        Assert.Contains("\"kind\":\"run\"", sent[0]);

        // Saved rides live under "activities". Removing that folder leaves the next sync with an
        // empty history but the same remembered state in dir.
        Directory.Delete(Path.Combine(dir, "activities"), true);
        await new ItemSync(dir, new HistoryRepo(dir), new WorkoutRepo(dir), null!).RunAsync(Post);
        Assert.DoesNotContain("\"deleted\":true", sent[1]);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DiagnosticCodesNeverCarryTheMessage()
    {
        // Only the kind of failure is kept: the HTTP status becomes http_<code>, an IO error
        // becomes "failed", and an access error becomes permission_denied. The message text is
        // dropped.
        Assert.Equal("http_503", AccountClient.DiagnosticCode(new HttpRequestException("private", null, HttpStatusCode.ServiceUnavailable)));
        Assert.Equal("failed", AccountClient.DiagnosticCode(new IOException("C:\\Users\\private")));
        Assert.Equal("permission_denied", AccountClient.DiagnosticCode(new UnauthorizedAccessException("C:\\Users\\private")));
    }

    [Fact]
    public void LogWritesTheLogAndACrashReportAndNeverThrows()
    {
        var dir = Repo.TempDir();
        Log.Init(dir);
        Log.Info("Ride started: Sweet Spot");
        Log.Crash(new InvalidOperationException("boom"));

        Assert.Contains("Ride started: Sweet Spot", File.ReadAllText(Path.Combine(dir, "logs", "app.log")));
        // The crash report goes to its own file under logs/crash and also carries the log lines
        // written before the crash.
        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "logs", "crash"))));
        Assert.Contains("boom", report);
        Assert.Contains("Ride started: Sweet Spot", report);

        Directory.Delete(dir, true);
        // Once the folder is gone, logging calls must neither throw nor recreate the logs folder,
        // as the last assert checks.
        Log.Info("after the folder is gone");
        Log.Error("still quiet", new IOException());
        Log.ClearAccountData();
        Assert.False(Directory.Exists(Path.Combine(dir, "logs")));
    }
}

// TEMPORARY SCAFFOLD: placeholder declarations so the whole app compiles while the real classes are
// written. Each helper replaces its part with the real class in its own file and deletes it here.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FtpBuilder;

// ---- account (issue 3) ----
public enum LegacyImportChoice { Cancel, Add, Delete }
public static class Log
{
    public static string Folder => "";
    public static string Version => "";
    public static void Init(string dataDir) => throw new NotImplementedException();
    public static void Info(string text) => throw new NotImplementedException();
    public static void Error(string text, Exception e) => throw new NotImplementedException();
    public static void Crash(Exception e, bool terminating = false) => throw new NotImplementedException();
    public static Task OfferPendingReports(Window? owner = null) => throw new NotImplementedException();
    public static Task<string> SendLogAsync(string note) => throw new NotImplementedException();
    public static void ClearAccountData() => throw new NotImplementedException();
}
public sealed class EventJournal
{
    public EventJournal(string folder, Func<string> token, HttpClient http) => throw new NotImplementedException();
    public void Track(string name, object? fields = null) => throw new NotImplementedException();
    public Task FlushAsync(bool force = false) => throw new NotImplementedException();
    public void SetEnabled(bool on) => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
    public void RunWorkoutOpened() => throw new NotImplementedException();
    public void RunWorkoutExported(string format) => throw new NotImplementedException();
    public void RunWorkoutExportFailed(string format, Exception e) => throw new NotImplementedException();
    public static string PlanSport(string s) => throw new NotImplementedException();
    public static string? PlanGoal(Goal? g) => throw new NotImplementedException();
    public static string RunGoalWire(RunGoal g) => throw new NotImplementedException();
    public static string RideDuration(int seconds) => throw new NotImplementedException();
}
public sealed class AccountClient
{
    public sealed class RaceConflict { public Race? Current { get; init; } public long Version { get; init; } }
    public AccountClient(Settings settings, HttpClient? http) => throw new NotImplementedException();
    public EventJournal Events => throw new NotImplementedException();
    public bool IsSignedIn => throw new NotImplementedException();
    public int SessionVersion => throw new NotImplementedException();
    public bool Busy => throw new NotImplementedException();
    public bool SigningOut => throw new NotImplementedException();
    public string? Error => throw new NotImplementedException();
    public string Email => throw new NotImplementedException();
    public DateTime? LastSync => throw new NotImplementedException();
    public IReadOnlyList<Race> Races => throw new NotImplementedException();
    public long RacesVersion => throw new NotImplementedException();
    public static bool CleanupPending => throw new NotImplementedException();
    public static string ConnectorUrl => throw new NotImplementedException();
    public void ResumeCleanup() => throw new NotImplementedException();
    public void UseToken(string token, string email) => throw new NotImplementedException();
    internal Task<bool> SignInAsync(Func<int, bool>? confirmDiscard, Func<LocalAccountData, string, LegacyImportChoice>? legacy = null) => throw new NotImplementedException();
    public void CancelSignIn() => throw new NotImplementedException();
    internal bool CompleteSignIn(string token, string email, Func<int, bool> confirmDiscard, Func<LocalAccountData, string, LegacyImportChoice>? legacy) => throw new NotImplementedException();
    internal Task<bool> CompleteSignInAsync(string token, string email, Func<int, bool> confirmDiscard, Func<LocalAccountData, string, LegacyImportChoice>? legacy = null) => throw new NotImplementedException();
    public Task SyncAsync() => throw new NotImplementedException();
    public Task<bool> SignOutAsync(Func<int, bool> confirm) => throw new NotImplementedException();
    public Task DeleteAsync() => throw new NotImplementedException();
    public void DeleteDeviceData() => throw new NotImplementedException();
    public void TrackError(string where, Exception error, int? session = null) => throw new NotImplementedException();
    public static string DiagnosticCode(Exception error) => throw new NotImplementedException();
    public Task<string> ChangeRaceAsync(object change, long expectedVersion, string who, Action<RaceConflict>? onConflict = null) => throw new NotImplementedException();
    public Task<bool> ChangeCoachMemoryAsync(string kind, string? section = null, string? text = null, long? guard = null, bool confirmHealth = false, Dictionary<string, JsonElement>? deletions = null, long? undoId = null) => throw new NotImplementedException();
    public Task<JsonElement> GetCoachChangesAsync(long? before) => throw new NotImplementedException();
    public Task<List<AiConnection>> ConnectionsAsync() => throw new NotImplementedException();
    public Task DisconnectAiAsync(string id) => throw new NotImplementedException();
    public Task<JsonElement> CalendarLinkAsync(bool renew) => throw new NotImplementedException();
    /// <summary>Sends a request to the account server with the session's token; no status check.</summary>
    internal Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, CancellationToken ct = default) => throw new NotImplementedException();
    /// <summary>SendAsync, then: 401 signs out; another non-2xx throws HttpRequestException with the server's text
    /// and Data["status"] = (int)status; else the parsed JSON reply (an empty object for no body).</summary>
    internal Task<JsonElement> RequestAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default) => throw new NotImplementedException();
}

// ---- feel and Strava (issue 5) ----
public sealed record Feel(int? Rpe, string Note, long Updated) { public bool IsEmpty => Rpe is null && Note.Length == 0; }
public sealed class FeelRepo
{
    public FeelRepo(string dataDir) => throw new NotImplementedException();
    public int Version => throw new NotImplementedException();
    public IReadOnlyDictionary<string, Feel> All => throw new NotImplementedException();
    public Feel? Of(string id) => throw new NotImplementedException();
    public void Set(string id, int? rpe, string? note) => throw new NotImplementedException();
    public void Remove(string id) => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
    public bool Apply(string id, Feel f) => throw new NotImplementedException();
    public static Feel Normalize(int? rpe, string? note, long updated) => throw new NotImplementedException();
    public static string Describe(int rpe) => throw new NotImplementedException();
    public static UIElement Editor(string rideId, bool afterRide) => throw new NotImplementedException();
}
public sealed class StravaClient
{
    public sealed record UploadResult(long? ActivityId, string Message);
    public StravaClient(Settings s) => throw new NotImplementedException();
    public bool IsConnected => throw new NotImplementedException();
    public bool SigningIn => throw new NotImplementedException();
    public static bool IsConfigured => throw new NotImplementedException();
    public Task SignInAsync() => throw new NotImplementedException();
    public void Disconnect() => throw new NotImplementedException();
    public void ClearAccountData() => throw new NotImplementedException();
    public Task<UploadResult> UploadAsync(string tcxFile, string title) => throw new NotImplementedException();
    public Task<TrainingHistory> HistoryAsync() => throw new NotImplementedException();
    public Task<int[]> PowerAsync(long activityId) => throw new NotImplementedException();
    public Task RefreshStatusAsync() => throw new NotImplementedException();
    public static bool OldTokenRefused(Exception e) => throw new NotImplementedException();
    public static bool AcceptCallback(int startedSession, int currentSession, string expectedState, string receivedState) => throw new NotImplementedException();
}

// ---- window (issue 7) ----
public abstract class AppPage : UserControl
{
    protected abstract string Signature();
    protected abstract UIElement Build();
    protected Action? Update { get; set; }
    public static (UIElement Card, Action Refresh) StravaUpload(string? rideId) => throw new NotImplementedException();
}
public sealed class MainWindow : Window
{
    public static readonly string[] PageNames = [];
    public void Navigate(int page) => throw new NotImplementedException();
    public void ScrollToEnd() => throw new NotImplementedException();
    public void SaveScreenshot(string path) => throw new NotImplementedException();
    public PlanPage Plan => throw new NotImplementedException();
}
public static class Tab { public const int Plan = 3; public const int Trainer = 1; }
public static class Theme
{
    public static Brush Text => throw new NotImplementedException();
    public static Brush Muted => throw new NotImplementedException();
    public static Brush Panel => throw new NotImplementedException();
    public static Brush Card => throw new NotImplementedException();
    public static Brush Bg => throw new NotImplementedException();
    public static Brush Line => throw new NotImplementedException();
    public static Brush Accent => throw new NotImplementedException();
    public static Brush Good => throw new NotImplementedException();
    public static Brush Warn => throw new NotImplementedException();
    public static Brush Off => throw new NotImplementedException();
    public static Brush Error => throw new NotImplementedException();
    public static Brush Strava => throw new NotImplementedException();
    public static Brush B(string hex) => throw new NotImplementedException();
    public static Brush Zone(double share) => throw new NotImplementedException();
    public static Brush Category(string category) => throw new NotImplementedException();
}
public sealed class DashboardPage : AppPage
{
    protected override string Signature() => throw new NotImplementedException();
    protected override UIElement Build() => throw new NotImplementedException();
    public static UIElement? IntervalsLine(Workout planned, Activity ride, int ftp) => throw new NotImplementedException();
}
public static class ExportUi
{
    public static void SaveWorkout(Workout w) => throw new NotImplementedException();
    public static void SaveCalendar(TrainingPlan p) => throw new NotImplementedException();
    public static void CopyCalendarLink() => throw new NotImplementedException();
    public static void NewCalendarLink() => throw new NotImplementedException();
}
public static class IconTool { public static void Write(string path) => throw new NotImplementedException(); }

// ---- coach (issue 6) ----
public static class Coach
{
    public static bool DemoMode => throw new NotImplementedException();
    public static int Version => throw new NotImplementedException();
    public static bool Busy => throw new NotImplementedException();
    public static string? Error => throw new NotImplementedException();
    public static string? Partial => throw new NotImplementedException();
    public static int? Left => throw new NotImplementedException();
    public static int Pieces => throw new NotImplementedException();
    public static string? Unsent { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public static IReadOnlyList<CoachMessage> Messages => throw new NotImplementedException();
    public static Task SendAsync(string text, string? prompt = null) => throw new NotImplementedException();
    public static object Context() => throw new NotImplementedException();
    public static List<string> Describe(CoachProposal p) => throw new NotImplementedException();
    public static bool CanApply(CoachProposal p) => throw new NotImplementedException();
    public static string Apply(CoachMessage m) => throw new NotImplementedException();
    public static Task<string> ApplyMemoryAsync(CoachMessage m, bool confirmHealth = false) => throw new NotImplementedException();
    public static void Reject(CoachMessage m) => throw new NotImplementedException();
    public static void Demo(List<CoachMessage> messages, int left) => throw new NotImplementedException();
    public static void Clear() => throw new NotImplementedException();
    public static void Forget() => throw new NotImplementedException();
}

// ---- model (issue 2) ----
public static class Zwo
{
    public static Workout Parse(string xml, string fallbackName, string? file = null, bool import = false) => throw new NotImplementedException();
}
public static class ExportCheck { public static List<string> Run() => throw new NotImplementedException(); }
public sealed partial class WorkoutEngine { public void Finish() => throw new NotImplementedException(); }

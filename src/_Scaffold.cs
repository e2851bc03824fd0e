// TEMPORARY SCAFFOLD: placeholder declarations so the whole app compiles while the real classes are
// written. Each helper replaces its part with the real class in its own file and deletes it here.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FtpBuilder;

// ---- account (issue 3) ----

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

// ---- self-test (issue 8): SelfTest*.cs are left out of the build until they compile ----
public static class SelfTest
{
    public static void MakeTestData(string folder) => throw new NotImplementedException();
    public static int Run(string repository, string report) => throw new NotImplementedException();
}

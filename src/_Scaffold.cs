// TEMPORARY SCAFFOLD: placeholder declarations so the whole app compiles while the real classes are
// written. Each helper replaces its part with the real class in its own file and deletes it here.
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FtpBuilder;

// ---- account (issue 3) ----

// ---- window (issue 7) ----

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

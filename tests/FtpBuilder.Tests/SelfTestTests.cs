namespace FtpBuilder.Tests;

public class SelfTestTests
{
    /// <summary>The built-in self-test, run on the repository: every check that needs neither Core nor WPF passes.
    /// The others (and the copies this repository does not hold: web/, tests/golden) are left to the Windows run.</summary>
    [Fact]
    public void ChecksWithoutCoreOrWpfPass()
    {
        var dir = Repo.TempDir();
        var report = Path.Combine(dir, "self-test.txt");
        SelfTest.Run(Repo.Root, report);
        var text = File.ReadAllText(report);
        Directory.Delete(dir, true);
        var lines = text.Split('\n').Select(line => line.TrimEnd()).ToHashSet();
        string[] portable =
        [
            "race plan taper and recovery", "workout library", ".zwo reading", "export round trip", "export details",
            "plan generator", "plan helpers", "lighter sessions", "completion of planned sessions",
            "fitness, fatigue and form", "interval analysis", "interval countdown sounds", "Polish texts",
            "usage event fields use the shared contract",
        ];
        var failing = portable.Where(name => !lines.Contains("OK    " + name)).ToList();
        Assert.True(failing.Count == 0, "Not OK: " + string.Join(", ", failing) + "\n\n" + text);
    }
}

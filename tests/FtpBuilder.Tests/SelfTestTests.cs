namespace FtpBuilder.Tests;

public class SelfTestTests
{
    /// <summary>The built-in self-test, run on the repository: every check that needs neither Core nor WPF passes.
    /// The others (tests/golden among them, whose files are made through Core) are left to the Windows run.</summary>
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
            "race plan taper and recovery", "web copy of the library", "workout library", "running workout library and export",
            ".zwo reading", "export round trip", "export details",
            "plan generator", "plan helpers", "lighter sessions", "completion of planned sessions",
            "fitness, fatigue and form", "interval analysis", "interval countdown sounds", "Polish texts",
            "usage event fields use the shared contract",
        ];
        var failing = portable.Where(name => !lines.Contains("OK    " + name)).ToList();
        Assert.True(failing.Count == 0, "Not OK: " + string.Join(", ", failing) + "\n\n" + text);
    }
}

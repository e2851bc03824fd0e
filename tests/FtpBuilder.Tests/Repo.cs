// The self-test switches the app-wide language (L.Language) to Polish and back; tests that read
// English texts must not run beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FtpBuilder.Tests;

/// <summary>Paths of the repository the tests run in, and temporary data folders.</summary>
static class Repo
{
    public static string Root { get; } = Find();

    static string Find()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "src", "FtpBuilder.csproj")))
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("repository root");
        return dir;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ftpb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

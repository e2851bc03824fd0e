using System.IO;
using System.Security.Cryptography;

namespace FtpBuilder;

/// <summary>
/// One LightCycle instance per data folder. The name is a hash of the canonical folder path, so an instance
/// working on another folder can still run alongside.
///
/// The creator owns the mutex. A second instance only signals the first, and an abandoned mutex is taken
/// over, so a process that died without shutting down does not block the next one.
/// </summary>
internal sealed class DataFolderInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _wait;

    public bool IsPrimary { get; }

    public DataFolderInstance(string folder)
    {
        var name = Name(folder);
        // The event is made before the mutex, so the primary's handle already exists when a second
        // instance signals it.
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-activate");
        _mutex = new(true, name, out var created);
        // A mutex that exists but can be taken at once, or was abandoned, still makes this
        // instance primary.
        IsPrimary = created || TryAcquire();
        if (!IsPrimary)
            _activation.Set();
    }

    private bool TryAcquire()
    {
        try { return _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { return true; }
    }

    internal static string Name(string folder)
    {
        // Full path, no trailing separator and upper case, so different spellings of one folder
        // map to one name.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).ToUpperInvariant();
        return @"Global\FTPBuilder-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path)));
    }

    public void OnActivate(Action activate) =>
        _wait = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, Timeout.Infinite, false);

    public void Dispose()
    {
        _wait?.Unregister(null);
        _activation.Dispose();
        // Only the owner may release; releasing from a non-owning thread throws.
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}

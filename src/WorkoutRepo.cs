/*
 * Builds one list of workouts: the user's parsable .zwo files from the workouts folder, most
 * recently modified first, followed by the built-in library. Import, Delete and ClearImported
 * change the files, then call Reload and raise Changed. Reload rebuilds the list and the name
 * index and bumps Version.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace FtpBuilder;

/// <summary>Your workouts: the .zwo files in workouts/, plus the tested ones that come with the program,
/// which can be used but never taken away.</summary>
public sealed class WorkoutRepo
{
    private readonly string _dir;
    public int Version { get; private set; }
    public List<Workout> All { get; private set; } = [];
    public event Action? Changed;
    private Dictionary<string, Workout> _byName = new();

    public WorkoutRepo(string dataDir)
    {
        _dir = Path.Combine(dataDir, "workouts");
        Directory.CreateDirectory(_dir);
        Reload();
    }

    private void Reload()
    {
        var yours = new List<Workout>();
        foreach (var fi in new DirectoryInfo(_dir).GetFiles("*.zwo").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try { yours.Add(Zwo.Parse(File.ReadAllText(fi.FullName), Path.GetFileNameWithoutExtension(fi.Name), fi.FullName, false)); }
            catch { /* a .zwo this program cannot read */ }
        }
        All = [.. yours, .. WorkoutLibrary.All];
        _byName = new Dictionary<string, Workout>();
        // TryAdd keeps the first workout with a given name. So a user file shadows a built-in one
        // with the same name, and the newest of several user files wins.
        foreach (Workout w in All) _byName.TryAdd(w.Name, w);
        Version++;
    }

    public Workout? Find(string? name) => name != null && _byName.TryGetValue(name, out Workout? w) ? w : null;

    public Workout Import(string sourcePath)
    {
        string zwo = File.ReadAllText(sourcePath);
        // Only letters, digits, spaces, underscores and hyphens stay. The name is cut to 40
        // characters, an empty result becomes "workout", and a millisecond timestamp is appended.
        // The file's text is written unchanged.
        string name = Regex.Replace(Zwo.Parse(zwo, "Workout", null, true).Name, @"[^\p{L}\p{N} _-]", "").Trim();
        if (name.Length > 40) name = name[..40];
        if (name.Length == 0) name = "workout";
        string target = Path.Combine(_dir, $"{name}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.zwo");
        File.WriteAllText(target, zwo);
        Reload(); Changed?.Invoke();
        return All.First(w => w.File == target);
    }

    public void ClearImported()
    {
        foreach ((_, FileInfo file) in ImportedFiles()) file.Delete();
        Reload(); Changed?.Invoke();
    }

    /// <summary>Only one of your own workouts: the built-in ones are not yours to take.</summary>
    public void Delete(Workout workout)
    {
        // A workout without a file cannot be deleted, so it is ignored.
        if (workout.File == null) return;
        File.Delete(workout.File);
        Reload(); Changed?.Invoke();
    }

    public IEnumerable<(string Name, FileInfo File)> ImportedFiles() =>
        new DirectoryInfo(_dir).GetFiles("*.zwo").Select(f => (f.Name, f));
    public FileInfo ImportedFile(string name) => new(Path.Combine(_dir, name));

    public void Refresh() => Reload();
}

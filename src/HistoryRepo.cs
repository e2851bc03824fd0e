/*
 * Keeps the recorded activities in memory and on disk. The constructor loads every readable
 * summary from the activities folder. Save, MarkUploaded and Delete keep each file and the list in
 * step, bump Version and raise Changed. Ride files (.tcx and Strava power data) are found through
 * RideFile and StravaPowerFile, which prefer the owner folder chosen by UseOwner and fall back to
 * the older flat folders. Clear empties the list and either moves kept ride files into an owner
 * folder or deletes them.
 */
namespace FtpBuilder;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Recorded rides, newest first, stored in the user's data directory: a small .json per ride, with its
/// .tcx kept beside it or in the current owner's archive folder.</summary>
public sealed class HistoryRepo
{
    private readonly string _dir;
    private readonly string _archive;
    private readonly string _legacyPower;
    public int Version { get; private set; }

    public HistoryRepo(string dataDir)
    {
        _dir = Path.Combine(dataDir, "activities");
        _archive = Path.Combine(dataDir, "ride-files");
        _legacyPower = Path.Combine(dataDir, "strava-power");
        Directory.CreateDirectory(_dir);

        // Runs are stored as .run and everything else as .json (see JsonFile), so both patterns
        // are read. A file that fails to parse, or whose id is not a plain file name, is left out.
        foreach (string file in Directory.EnumerateFiles(_dir, "*.json").Concat(Directory.EnumerateFiles(_dir, "*.run")))
        {
            try
            {
                var record = JsonSerializer.Deserialize<RideRecord>(File.ReadAllText(file));
                if (record != null && ValidRideId(record.Id)) Rides.Add(record);
            }
            catch { /* unreadable file: skip it */ }
        }
        Rides.Sort((a, b) => b.StartEpoch.CompareTo(a.StartEpoch));
    }

    internal static string OwnerKey(string email) => string.IsNullOrWhiteSpace(email) ? "" :
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            email.Trim().ToLowerInvariant())));
    internal void UseOwner(string email) => _ownerKey = OwnerKey(email);

    private string OwnerFolder(string key) => Path.Combine(_archive, key);
    /// <summary>
    /// Any character from Path.GetInvalidFileNameChars, directory separators included, rules an id
    /// out, as do "." and "..".
    /// </summary>
    internal static bool ValidRideId(string id) => !string.IsNullOrEmpty(id) && id is not ("." or "..") &&
        id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>Rejects an id that is not a plain file name, so the path stays inside its folder.</summary>
    private static string RidePath(string dir, string id, string extension)
    {
        if (!ValidRideId(id)) throw new ArgumentException("Invalid ride ID", nameof(id));
        return Path.Combine(dir, id + extension);
    }

    /// <summary>
    /// With no owner, the legacy path is used. With an owner, the archive path wins unless only the
    /// legacy file exists. So an old ride still in the flat folder is found there, while a ride not
    /// yet written gets the archive path.
    /// </summary>
    private string RideFile(string legacyFolder, string id, string extension)
    {
        string legacy = RidePath(legacyFolder, id, extension);
        if (_ownerKey.Length == 0) return legacy;
        string archived = RidePath(OwnerFolder(_ownerKey), id, extension);
        return !File.Exists(archived) && File.Exists(legacy) ? legacy : archived;
    }

    private string _ownerKey = "";
    public string TcxFile(string id) => RideFile(_dir, id, ".tcx");
    /// <summary>
    /// This makes the same choice as RideFile, but the legacy name is &lt;key&gt;.json in
    /// strava-power and the archived one is &lt;key&gt;.power.json.
    /// </summary>
    internal string StravaPowerFile(string key)
    {
        string legacy = LegacyStravaPowerFile(key);
        if (_ownerKey.Length == 0) return legacy;
        string archived = RidePath(OwnerFolder(_ownerKey), key, ".power.json");
        return !File.Exists(archived) && File.Exists(legacy) ? legacy : archived;
    }
    private string LegacyStravaPowerFile(string key) => RidePath(_legacyPower, key, ".json");

    internal void SaveTcx(string id, string tcx)
    {
        string file = TcxFile(id);
        // The owner folder may not exist yet when the first file for an owner is written.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, tcx);
    }

    /// <summary>The recorded rides, newest first.</summary>
    public List<RideRecord> Rides { get; } = [];

    public event Action? Changed;

    /// <summary>
    /// A ride and a run may share an id because they go to different files, so lookups match on
    /// both Id and Sport.
    /// </summary>
    private string JsonFile(string id, string sport) => RidePath(_dir, id, sport == "run" ? ".run" : ".json");

    public void Save(RideRecord record)
    {
        File.WriteAllText(JsonFile(record.Id, record.Sport), JsonSerializer.Serialize(record));
        int i = Rides.FindIndex(r => r.Id == record.Id && r.Sport == record.Sport);
        if (i >= 0) Rides[i] = record; else { Rides.Add(record); Rides.Sort((a, b) => b.StartEpoch.CompareTo(a.StartEpoch)); }
        Version++;
        Changed?.Invoke();
    }

    public void MarkUploaded(RideRecord record, long? activityId) => Save(record with { Uploaded = true, StravaActivityId = activityId });

    /// <summary>The summary folder can be empty while the rider's saved rides are not.</summary>
    internal bool HasKeptFiles =>
        (Directory.Exists(_archive) && Directory.EnumerateFiles(_archive, "*", SearchOption.AllDirectories).Any()) ||
        Directory.EnumerateFiles(_dir, "*.tcx").Any() ||
        (Directory.Exists(_legacyPower) && Directory.EnumerateFiles(_legacyPower).Any());

    /// <summary>
    /// With all, the whole archive goes; with deleteRideFiles, only this owner's folder. Otherwise
    /// the discarded ids lose their files first. Then .tcx files and legacy power files (renamed
    /// &lt;key&gt;.power.json) move into the owner folder when there is one, and every other file
    /// is deleted.
    /// </summary>
    internal void Clear(string ownerKey, bool deleteRideFiles, bool all, string[] discarded)
    {
        string? folder = ownerKey.Length > 0 ? OwnerFolder(ownerKey) : null;
        void KeepOrDelete(string file, string target, bool keep)
        {
            if (folder != null && !deleteRideFiles && !all && keep) { Directory.CreateDirectory(folder); File.Move(file, Path.Combine(folder, target), true); }
            else File.Delete(file);
        }
        if (all && Directory.Exists(_archive)) Directory.Delete(_archive, true);
        else if (folder != null && deleteRideFiles && Directory.Exists(folder)) Directory.Delete(folder, true);
        if (!all && !deleteRideFiles) foreach (string id in discarded.Where(ValidRideId)) DeleteRideFiles(id, null, ownerKey);
        foreach (string file in Directory.EnumerateFiles(_dir))
            KeepOrDelete(file, Path.GetFileName(file), Path.GetExtension(file).Equals(".tcx", StringComparison.OrdinalIgnoreCase));
        if (Directory.Exists(_legacyPower))
            foreach (string file in Directory.EnumerateFiles(_legacyPower))
                KeepOrDelete(file, Path.GetFileNameWithoutExtension(file) + ".power.json", Path.GetExtension(file) == ".json");
        // The owner is forgotten, so UseOwner must be called again before owner folders are used.
        _ownerKey = ""; Rides.Clear(); Version++; Changed?.Invoke();
    }
    internal void DeleteRideFiles(string id, long? stravaId = null) => DeleteRideFiles(id, stravaId, _ownerKey);
    /// <summary>
    /// File.Delete ignores a missing file but throws when its folder is missing, hence the
    /// Directory.Exists checks. The activities folder exists because the constructor creates it.
    /// </summary>
    private void DeleteRideFiles(string id, long? stravaId, string ownerKey)
    {
        File.Delete(RidePath(_dir, id, ".tcx"));
        if (ownerKey.Length > 0 && Directory.Exists(OwnerFolder(ownerKey)))
            File.Delete(RidePath(OwnerFolder(ownerKey), id, ".tcx"));
        // Power data is keyed as strava-<id>. A stravaId of 42 gives "strava-42"; without one, an
        // id already starting with "strava-" is used, and any other id has no power file.
        string? key = stravaId is { } sid ? $"strava-{sid}" : id.StartsWith("strava-", StringComparison.Ordinal) ? id : null;
        if (key != null)
        {
            if (Directory.Exists(_legacyPower)) File.Delete(LegacyStravaPowerFile(key));
            if (ownerKey.Length > 0 && Directory.Exists(OwnerFolder(ownerKey)))
                File.Delete(RidePath(OwnerFolder(ownerKey), key, ".power.json"));
        }
    }

    public void Delete(RideRecord record)
    {
        DeleteRideFiles(record.Id, record.StravaActivityId);
        File.Delete(JsonFile(record.Id, record.Sport));
        Rides.RemoveAll(r => r.Id == record.Id && r.Sport == record.Sport);
        Version++;
        Changed?.Invoke();
    }
}

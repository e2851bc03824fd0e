/*
 * Holds the app's persisted settings in one object: the rider profile, devices, account, Strava,
 * coach and other integration values. Load reads the object from settings.json in the data
 * directory, and Save writes it back as indented JSON. Load remembers the path, so Save works only
 * on an instance that Load returned. RecordFtp keeps a dated FTP history, and SetCoachNotes stores
 * bounded notes and saves at once. Protect and Unprotect turn secrets into per-user
 * DPAPI-encrypted Base64 text.
 */
using System.IO;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>A rider profile: threshold power, weight, heart-rate limits and the running profile.</summary>
public sealed class Profile
{
    public string Name { get; set; } = "";
    public int Ftp { get; set; } = 200;
    public double WeightKg { get; set; } = 75;
    public int MaxHr { get; set; } = 185;
    public int RestingHr { get; set; } = 55;
    public RunProfile RunProfile { get; set; } = new();
}

/// <summary>One recorded FTP value, remembered so progress can be shown over time.</summary>
public sealed class FtpEntry
{
    public string Date { get; set; } = "";
    public int Ftp { get; set; }
}

/// <summary>A remembered trainer: its name and address.</summary>
public sealed class SavedDevice
{
    public string Name { get; set; } = "";
    public ulong Address { get; set; }
}

/// <summary>The app's own settings, in its data directory.</summary>
public sealed class Settings
{
    public Profile Profile { get; set; } = new();
    public bool AutoRide { get; set; } = true;
    public bool IntervalBeeps { get; set; } = true;
    public bool SendUsageStatistics { get; set; } = true;
    public bool StravaAutoUpload { get; set; } = true;
    public Dictionary<string, SavedDevice> Devices { get; set; } = new();

    public HashSet<string> FailedRideIds { get; set; } = [];

    private string _path = "";
    public string StravaTokens { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string AccountOwner { get; set; } = "";
    public string AccountToken { get; set; } = "";
    /// <summary>The account server's address, an origin without a path.</summary>
    public string AccountServer { get; set; } = "http://localhost:5080";
    public Dictionary<string, JsonElement> CoachProfile { get; set; } = [];
    public Dictionary<string, long> CoachNoteMarks { get; set; } = [];
    public Dictionary<string, string> CoachNoteSections { get; set; } = [];
    public string CoachNotes { get; set; } = "";
    /// <summary>
    /// This is the upper bound used by SetCoachNotes; longer notes are cut, not rejected.
    /// </summary>
    public const int MaxCoachNotes = 2000;
    public List<FtpEntry> FtpHistory { get; set; } = [];
    public string Language { get; set; } = "auto";
    public bool StravaConnected { get; set; }
    public bool StravaForAi { get; set; }
    public long StravaSynced { get; set; }
    public bool AccountSynced { get; set; }
    /// <summary>
    /// This value is not written to settings.json, so it starts false after every Load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SkipSignIn { get; set; }
    public long CoachProfileChangedAt { get; set; }
    public List<string> DismissedAdvice { get; set; } = [];
    public string IcuApiKey { get; set; } = "";
    public string IcuAthlete { get; set; } = "";
    public bool IcuSendPlan { get; set; } = true;
    public long ProfileUpdated { get; set; }
    public long ProfileBaseVersion { get; set; }
    public Dictionary<string, JsonElement> ProfileBase { get; set; }
    public bool CoachHealthSharingConfirmed { get; set; }
    public long RunProfileUpdated { get; set; }
    public bool AutoSendReports { get; set; }

    /// <summary>Stores the trimmed notes, cut to <see cref="MaxCoachNotes"/> characters, and saves the settings.</summary>
    public void SetCoachNotes(string text)
    {
        // A null text is treated as empty. Trimming happens before the cut, so a 2,500-character
        // entry keeps its first 2,000 characters, and the change time is stored in Unix
        // milliseconds.
        string trimmed = (text ?? "").Trim();
        CoachNotes = trimmed.Length > MaxCoachNotes ? trimmed[..MaxCoachNotes] : trimmed;
        CoachNotesUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Save();
    }

    /// <summary>The text of one notes section; the discussion falls back to the whole notes.</summary>
    public string NoteSection(string section) =>
        CoachNoteSections.GetValueOrDefault(section) ??
            (section == "discussion" ? CoachNotes : "");

    public long CoachNotesUpdated { get; set; }

    /// <summary>Call whenever the profile's FTP changes.</summary>
    public void RecordFtp()
    {
        // Dates use invariant yyyy-MM-dd, so same-day checks compare plain strings regardless of
        // culture.
        string today = DateOnly.FromDateTime(DateTime.Today)
            .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var last = FtpHistory.Count > 0 ? FtpHistory[^1] : null;
        // The same value again records nothing.
        if (last?.Ftp == Profile.Ftp) return;
        // Several changes on one day keep only that day's last value. For example, take [Mon 200,
        // Tue 210] and set FTP back to 200 on Tuesday. The Tuesday entry becomes 200, and the
        // repeat check below then drops it, leaving [Mon 200].
        if (last?.Date == today) last.Ftp = Profile.Ftp;
        else FtpHistory.Add(new FtpEntry { Date = today, Ftp = Profile.Ftp });
        // A value changed and then changed back leaves no repeated entry.
        if (FtpHistory.Count >= 2 && FtpHistory[^1].Ftp == FtpHistory[^2].Ftp)
            FtpHistory.RemoveAt(FtpHistory.Count - 1);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static Settings Load(string dataDir)
    {
        string path = Path.Combine(dataDir, "settings.json");
        Settings? settings = null;
        // A missing file, unreadable JSON or a file holding JSON null all end in default settings.
        try { if (File.Exists(path)) settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)); }
        catch { /* corrupt settings: start from defaults */ }
        settings ??= new Settings();
        // _path is not serialized, so it must be set here for Save to know where to write.
        settings._path = path;
        return settings;
    }

    public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));

    // ---- secret storage ----

    public static string Protect(string plain) => plain.Length == 0 ? "" : Convert.ToBase64String(
        System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// This reverses Protect. Any failure, such as text that is not Base64 or data protected for
    /// another user, returns "" just like empty input, so callers cannot tell a lost secret from
    /// none.
    /// </summary>
    public static string Unprotect(string stored)
    {
        if (stored.Length == 0) return "";
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(stored), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}

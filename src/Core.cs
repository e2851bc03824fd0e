/*
 * Holds the app's single set of services as static properties, built by Init from a data
 * directory, and routes shared actions through them. Init loads the settings first because most
 * services take them, then wires repository Changed events to RequestSync. RequestSync restarts a
 * two-second timer so a burst of changes yields one account sync, while a sixty-second timer syncs
 * on its own. ClearAccountData resets the settings, asks each service to drop its data and saves
 * last. Strava uploads go through UploadRide, guarded by UploadingId and the account's session
 * version.
 */
using System.IO;
using System.Net.Http;
using FtpBuilder;

namespace FtpBuilder;

public static class Core
{
    /// <summary>
    /// These stay empty or null until Init assigns them, so any member that reads them must run
    /// after Init.
    /// </summary>
    public static string DataDir { get; private set; } = "";
    public static Settings Settings { get; private set; } = null!;
    public static BleManager Ble { get; private set; } = null!;
    public static HistoryRepo History { get; private set; } = null!;
    public static FeelRepo Feels { get; private set; } = null!;
    public static WorkoutRepo Workouts { get; private set; } = null!;
    public static PlanRepo Plans { get; private set; } = null!;
    public static ItemSync Items { get; private set; } = null!;
    public static StravaClient Strava { get; private set; } = null!;
    public static IntervalsClient Intervals { get; private set; } = null!;
    public static PowerCurve PowerCurve { get; private set; } = null!;
    public static ActivityLog Activities { get; private set; } = null!;
    public static WorkoutEngine Engine { get; private set; } = null!;
    public static AccountClient Account { get; private set; } = null!;

    /// <summary>Raised when a message is posted for the user.</summary>
    public static event Action<string>? MessagePosted;

    /// <summary>Moves the UI to one of the top-level pages.</summary>
    public static event Action<int>? NavigateRequested;

    /// <summary>
    /// Debounce timer: RequestSync restarts it, and its tick handler stops it before syncing so it
    /// fires once per burst.
    /// </summary>
    private static readonly System.Windows.Threading.DispatcherTimer _syncSoon = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    /// <summary>
    /// Periodic sync, started in Init; Sync still does nothing while NoSync is set.
    /// </summary>
    private static readonly System.Windows.Threading.DispatcherTimer _syncEvery = new()
    {
        Interval = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// Meant to run once at startup, since each call subscribes the tick and Changed handlers
    /// again.
    /// </summary>
    public static void Init(string dataDir, HttpClient? accountHttp = null)
    {
        DataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        // Loaded before the language and every service, because the following constructors take
        // these settings.
        Settings = Settings.Load(dataDir);
        L.Language = Settings.Language;
        Settings.RecordFtp();
        Ble = new BleManager(Settings);
        History = new HistoryRepo(dataDir);
        Workouts = new WorkoutRepo(dataDir);
        Plans = new PlanRepo(dataDir);
        Account = new AccountClient(Settings, accountHttp);
        // The history is bound to the saved owner only when no account cleanup is left pending.
        if (!AccountClient.CleanupPending)
        {
            History.UseOwner(Settings.AccountOwner);
        }
        // Edits to plans, history or workouts each schedule a debounced sync.
        Plans.Changed += RequestSync;
        History.Changed += RequestSync;
        Workouts.Changed += RequestSync;
        Intervals = new IntervalsClient(Settings, dataDir);
        Feels = new FeelRepo(dataDir);
        Items = new ItemSync(dataDir, History, Workouts, Intervals, Feels);
        _syncSoon.Tick += (_, _) =>
        {
            _syncSoon.Stop();
            Sync();
        };
        _syncEvery.Tick += (_, _) => Sync();
        _syncEvery.Start();
        Strava = new StravaClient(Settings);
        PowerCurve = new PowerCurve(History, dataDir);
        // Plan edits also ask the Intervals client to push.
        Plans.Changed += Intervals.RequestPush;
        Activities = new ActivityLog(dataDir, History, Strava, () => Settings.Profile);
        Engine = new WorkoutEngine(Ble, History, Settings, ride => AutoUpload(ride));
        // Only an IOException is caught and logged so startup carries on; other exceptions leave
        // Init.
        try { Account.ResumeCleanup(); }
        catch (IOException ex) { Log.Error("Could not resume account cleanup", ex); }
        // Has no effect when nobody is signed in, as RequestSync checks first.
        RequestSync();
    }

    /// <summary>
    /// Built fresh on each read. The profile counts as kept data when it was ever updated or
    /// differs from the defaults checked here (name, 200 W FTP, 75 kg, max HR 185, resting HR 55).
    /// Because &amp;&amp; binds tighter than ||, a profile with FTP 250 counts even while
    /// ProfileUpdated is 0.
    /// </summary>
    internal static LocalAccountData LocalData => new(
        History.Rides.Count,
        Plans.Plans.Count,
        Workouts.ImportedFiles().Count(),
        Settings.ProfileUpdated != 0
            || Settings.Profile is { } p && (p.Name is { Length: > 0 }
                || p.Ftp != 200
                || p.WeightKg != 75d
                || p.MaxHr != 185
                || p.RestingHr != 55),
        Intervals.AllDays.Count > 0 || Intervals.Wellness.Count > 0,
        !string.IsNullOrEmpty(Settings.IcuApiKey));

    /// <summary>
    /// Short-circuits left to right, so LocalData is only built when cleanup is not pending and no
    /// owner is set.
    /// </summary>
    internal static bool HasKeptAccountData =>
        AccountClient.CleanupPending
        || Settings.AccountOwner.Length > 0
        || LocalData.Any
        || History.HasKeptFiles
        || File.Exists(Path.Combine(DataDir, "tool.txt"));

    /// <summary>
    /// Resets sign-in, profile and coach fields, returns StravaAutoUpload and IcuSendPlan to true,
    /// then clears each service. Settings.Save comes last, so if a clear call throws, the reset
    /// settings are not written.
    /// </summary>
    internal static void ClearAccountData(
        string ownerKey, bool deleteRideFiles, bool all, string[] discarded)
    {
        Settings.AccountToken = "";
        Settings.AccountEmail = "";
        Settings.AccountSynced = false;
        Settings.AccountOwner = "";
        Settings.SkipSignIn = false;
        Settings.Profile = new Profile();
        Settings.ProfileUpdated = 0;
        Settings.ProfileBaseVersion = 0;
        Settings.ProfileBase = null;
        Settings.RunProfileUpdated = 0;
        Settings.FtpHistory.Clear();
        Settings.DismissedAdvice.Clear();
        Settings.CoachProfile.Clear();
        Settings.CoachProfileChangedAt = 0;
        Settings.CoachNoteMarks.Clear();
        Settings.CoachNoteSections.Clear();
        Settings.CoachNotes = "";
        Settings.CoachNotesUpdated = 0;
        Settings.CoachHealthSharingConfirmed = false;
        Settings.StravaAutoUpload = true;
        Settings.IcuSendPlan = true;
        Engine.ClearAccountData();
        Strava.ClearAccountData();
        Intervals.Disconnect(true);
        Items.Reset();
        History.Clear(ownerKey, deleteRideFiles, all, discarded);
        Workouts.ClearImported();
        Plans.Clear();
        Activities.Clear();
        PowerCurve.Clear();
        Feels.Clear();
        Coach.Forget();
        Log.ClearAccountData();
        // File.Delete does not throw when the file is already gone.
        File.Delete(Path.Combine(DataDir, "tool.txt"));
        Settings.Save();
    }

    // --- Sync ---

    public static void RequestSync()
    {
        // Stop then Start restarts the interval, so the sync runs two seconds after the last
        // request: changes at 0 s, 1 s and 1.5 s give one sync at 3.5 s.
        if (!Account.IsSignedIn) { return; }
        _syncSoon.Stop();
        _syncSoon.Start();
    }

    /// <summary>While set, syncing is skipped.</summary>
    public static bool NoSync { get; set; }
    /// <summary>
    /// Runs without being awaited; NoSync is checked at each call.
    /// </summary>
    public static async void Sync()
    {
        if (!NoSync) { await Account.SyncAsync(); }
    }

    /// <summary>Called when the rider's profile is saved; records FTP and schedules a sync.</summary>
    /// <param name="ftpSource">Where a new FTP value came from; tracked when given.</param>
    public static void ProfileChanged(string? ftpSource = null)
    {
        if (ftpSource is not null) { Account.Events.Track("ftp_changed", new { source = ftpSource }); }
        Settings.RecordFtp();
        // Unix time in milliseconds, set before the save and the sync so both see the new
        // timestamp.
        Settings.ProfileUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Settings.Save();
        RequestSync();
    }

    /// <summary>Saves new running thresholds; false when nothing changed.</summary>
    public static bool SaveRunProfile(RunProfile next)
    {
        var previous = Settings.Profile.RunProfile;
        // Returns false with no save, tracking or sync when next equals the current profile.
        if (next == previous) { return false; }
        Settings.Profile.RunProfile = next;
        Settings.RunProfileUpdated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Settings.Save();
        // "estimate" when the pace is unchanged and no Lthr is given; a new pace or any Lthr
        // reports "manual".
        Account.Events.Track("run_profile_set",
            new { source = next.ThresholdPace == previous.ThresholdPace && next.Lthr is null ? "estimate" : "manual" });
        // The profile_set event is sent only when the threshold pace itself changed.
        if (next.ThresholdPace != previous.ThresholdPace)
        { Account.Events.Track("profile_set", new { fields = new[] { "thresholdPace" }, source = "rider" }); }
        RequestSync();
        return true;
    }

    public static void Message(string text)
    {
        Log.Info("Message shown: " + text);
        MessagePosted?.Invoke(text);
    }

    public static void Navigate(int page) => NavigateRequested?.Invoke(page);

    private static void AutoUpload(RideRecord ride)
    {
        // Auto-upload needs the setting on, Strava connected and a ride of at least
        // MinAutoUploadSeconds.
        if (!Settings.StravaAutoUpload || !Strava.IsConnected) { return; }
        if (ride.Summary.Seconds < MinAutoUploadSeconds) { return; }
        UploadRide(ride);
    }

    public static async void UploadRide(RideRecord ride)
    {
        // Only one upload runs at a time; a second call while UploadingId is set returns silently.
        if (UploadingId is not null) { return; }
        var file = History.TcxFile(ride.Id);
        if (!File.Exists(file)) { Message(L.T("The activity file is missing")); return; }
        UploadingId = ride.Id;
        // Captured before the await so a sign-out or account switch during the upload can be
        // detected afterwards.
        int session = Account.SessionVersion;
        try
        {
            var result = await Strava.UploadAsync(file, ride.Title);
            // Signed out or switched account while the upload ran - the mark would
            // land on whoever's ride list is on screen now.
            if (session != Account.SessionVersion) { return; }
            History.MarkUploaded(ride, result.ActivityId);
            Message(result.Message);
        }
        catch (Exception ex)
        {
            // Failures from a session that has since ended are dropped without tracking or a
            // message.
            if (session == Account.SessionVersion)
            {
                Account.TrackError("strava", ex);
                // Uses the exception text when there is any, otherwise a generic localized
                // message.
                Message(ex.Message.Length > 0 ? L.Dynamic(ex.Message) : L.T("Upload to Strava failed"));
            }
        }
        finally { UploadingId = null; }
    }

    /// <summary>The ride currently uploading, so its button can say so and not be pressed again.</summary>
    public static string? UploadingId { get; private set; }

    /// <summary>
    /// Below this an auto-upload is skipped: spin-ups and abandoned starts are noise
    /// on someone's Strava profile.
    /// </summary>
    public const int MinAutoUploadSeconds = 60;
}

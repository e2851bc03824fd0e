using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace FtpBuilder;

public sealed partial class WorkoutEngine
{
    /// <summary>
    /// How long the rider must pedal before a ride starts on its own, after we've
    /// seen the wheel come to a stop at least once.
    /// </summary>
    const int AutoStartAfter = 3;

    /// <summary>Seconds of no cadence before the ride pauses by itself.</summary>
    const int AutoPauseAfter = 3;

    /// <summary>
    /// Seconds of cadence before a self-paused ride resumes. Short enough not to be
    /// annoying, but not instant, so a brief spin doesn't restart it.
    /// </summary>
    const int AutoResumeAfter = 2;

    const uint ES_CONTINUOUS = 0x80000000;
    const uint ES_SYSTEM_REQUIRED = 0x00000001;
    const uint ES_DISPLAY_REQUIRED = 0x00000002;

    readonly BleManager _ble;
    readonly HistoryRepo _history;
    readonly Settings _settings;
    readonly Action<RideRecord> _onRideSaved;
    Workout? _selected;

    DateTime _startTime;
    double _distance;
    bool _ergActive;
    bool _ergUsed;    // we actually changed the trainer's target at some point
    bool _sawStop;    // didn't just get on and pedal
    int _idleSeconds; // seconds without cadence while riding
    int _activeSeconds; // seconds of cadence, for the auto-start and auto-resume grace periods

    // Ride state lives in the model, not the page, so it keeps going while the user
    // browses workouts or history.
    public RideState State { get; private set; } = RideState.Idle;
    public Workout? Workout { get; private set; }
    public int Position { get; private set; }
    public int? Target { get; private set; }
    public int Intensity { get; private set; } = 100;
    public string Title { get; private set; } = "";
    public List<Sample> Samples { get; } = [];
    public Summary? Summary { get; private set; }
    public bool AutoPaused { get; private set; }
    public int? FtpEstimate { get; private set; }
    public RideRecord? LastRide { get; private set; }

    // Changing the selection re-arms auto-start: the wheel has to be seen to stop again.
    public Workout? Selected
    {
        get => _selected;
        // Clearing _sawStop means a wheel that is still spinning won't start the newly selected
        // workout.
        set { _selected = value; _sawStop = false; _activeSeconds = 0; }
    }

    public int Elapsed => Samples.Count;

    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _secondsDone; // whole ride-seconds already processed

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);

    public WorkoutEngine(BleManager ble, HistoryRepo history, Settings settings, Action<RideRecord> onRideSaved)
    {
        _ble = ble;
        _history = history;
        _settings = settings;
        _onRideSaved = onRideSaved;
        _timer.Tick += (_, _) => OnTimer();
        _timer.Start();
    }

    int Ftp => _settings.Profile.Ftp;

    /// <summary>
    /// Work is done against a monotonic clock, not a counter bumped once per tick, so
    /// it can't drift under load: if the UI thread stalled (JIT warmup, a GC) and a
    /// tick was late, the rider still gets every second that actually passed.
    /// </summary>
    void OnTimer()
    {
        var due = _clock.ElapsedMilliseconds / 1000;
        // The computer was asleep (or the app was suspended) for a while. Nothing
        // was ridden, so don't pretend it happened - don't record phantom seconds
        // and don't fast-forward the workout. Treat it as a normal pause.
        if (due - _secondsDone > 2) _secondsDone = due - 1;

        // Each pass handles one ride-second in whatever state is current, so a pause or start made
        // during catch-up governs the seconds after it.
        while (_secondsDone < due)
        {
            _secondsDone++;
            switch (State)
            {
                case RideState.Running:
                    // Only the newest second is live. Catch-up seconds still record samples and
                    // advance the workout but play no interval beeps, so a stalled tick doesn't
                    // fire a burst of sounds.
                    Tick(live: (_secondsDone == due));
                    break;
                case RideState.Paused:
                    WatchForResume();
                    break;
                case RideState.Idle:
                    WatchForAutoStart();
                    break;
            }
        }
    }

    /// <summary>The step the rider is currently in, plus how long til it changes.</summary>
    public StepInfo? StepInfo
    {
        get
        {
            if (Workout is null) return null;
            int t = 0;
            for (int i = 0; i < Workout.Steps.Count; i++)
            {
                var step = Workout.Steps[i];
                // Steps are laid end to end. Position belongs to the first step whose end lies
                // beyond it, and Remaining is the seconds to that end.
                if (Position < t + step.Duration)
                    return new StepInfo(i, Workout.Steps.Count, step, (t + step.Duration) - Position);
                t += step.Duration;
            }
            return null;
        }
    }

    public void Start(Workout? w)
    {
        Log.Info("Ride started: " + (w?.Name ?? "free ride"));
        Workout = w;
        _ergUsed = false;
        Title = w?.Name ?? L.T("Free ride");
        Position = 0;
        Intensity = 100;
        _distance = 0;
        Samples.Clear();
        Summary = null;
        LastRide = null;
        FtpEstimate = null;
        AutoPaused = false;
        _idleSeconds = 0;
        _activeSeconds = 0;
        // Wall-clock start (UTC, for the TCX file), truncated to whole seconds so the
        // ride-time arithmetic below is exact. The timing is anchored on _clock, so
        // wall-clock jumps (DST, NTP) can't shift or shorten a ride.
        _startTime = DateTime.UtcNow;
        // The start time is truncated to a whole second. For example, 10:00:05.730 becomes
        // 10:00:05.
        _startTime = _startTime.AddTicks(-(_startTime.Ticks % TimeSpan.TicksPerSecond));
        State = RideState.Running;
        KeepAwake(true);
        ApplyTarget();
    }

    public void Pause()
    {
        if (State != RideState.Running) return;
        State = RideState.Paused;
        AutoPaused = false;
    }

    public void Resume()
    {
        if (State != RideState.Paused) return;
        AutoPaused = false;
        _idleSeconds = 0;
        _activeSeconds = 0;
        State = RideState.Running;
        ApplyTarget();
    }

    public void SkipStep()
    {
        var s = StepInfo;
        if (s is null) return;
        // Jumping by Remaining puts Position exactly at the start of the next step.
        Position += s.Remaining;
        if (Position >= Workout!.Total) Finish();
        else ApplyTarget();
    }

    public void ChangeIntensity(int delta)
    {
        // Intensity always stays within 50 to 150 percent.
        Intensity = Math.Clamp(Intensity + delta, 50, 150);
        ApplyTarget();
    }

    // --- Save-failure ledger (see Settings.FailedRideIds) ------------------------------

    /// <summary>Ride ids whose TCX file was not written.</summary>
    internal IReadOnlySet<string> FailedSaves => _settings.FailedRideIds;

    /// <summary>True while there's a running or paused ride with recorded samples.</summary>
    public bool HasUnfinishedRide => State is RideState.Running or RideState.Paused
                                     && Samples.Count > 0;

    /// <summary>Forgets everything the outgoing rider did and goes back to idle.</summary>
    public void ClearAccountData()
    {
        // The trainer is released before the state is cleared, while _ergActive still shows
        // whether a target was set.
        ReleaseErg();
        // A ride that is cleared away does not end in Finish, so its keep-awake request is withdrawn here.
        if (State is RideState.Running or RideState.Paused) KeepAwake(false);
        Selected = null;
        Workout = null;
        LastRide = null;
        _settings.FailedRideIds.Clear();
        Reset();
    }

    /// <summary>Back to idle, ready for the next ride. Doesn't touch the bike.</summary>
    public void Reset()
    {
        State = RideState.Idle;
        Samples.Clear();
        Summary = null;
        FtpEstimate = null;
        AutoPaused = false;
        Target = null;
        Position = 0;
        _sawStop = false;
        _activeSeconds = 0;
    }

    /// <summary>
    /// Starts a ride once the rider's been pedaling for a few seconds, rather than
    /// the instant the trainer connects. Needs to have seen the wheel come to a
    /// stop at least once after we started watching, so a wheel that was already
    /// spinning doesn't start a ride.
    /// </summary>
    void WatchForAutoStart()
    {
        // No workout selected: wait for the Start button.
        if (_selected is null) return;
        if (!_settings.AutoRide) return;
        if (_ble.Pedaling is null) { _activeSeconds = 0; return; }
        // A reading of "not pedalling" arms auto-start. An unknown (null) reading only resets the
        // count and arms nothing.
        if (!_ble.Pedaling.Value) { _sawStop = true; _activeSeconds = 0; return; }
        // The wheel was spinning from the moment we began watching, so cadence doesn't count yet.
        if (!_sawStop) return;
        if (++_activeSeconds >= AutoStartAfter) Start(_selected);
    }

    void Tick(bool live)
    {
        _distance += (_ble.SpeedKmh ?? 0) / 3.6;
        Samples.Add(new Sample(Position, _ble.Power, _ble.HeartRate, _ble.Cadence, _distance));

        if (_settings.AutoRide)
        {
            var pedaling = _ble.Pedaling;
            if (pedaling == false)
            {
                // AutoPauseAfter consecutive seconds of no cadence pause the ride. A null reading
                // counts as pedalling and resets the idle count.
                if (++_idleSeconds >= AutoPauseAfter)
                {
                    _idleSeconds = 0;
                    _activeSeconds = 0;
                    // Non-manual pause: WatchForResume brings the ride back.
                    AutoPaused = true;
                    State = RideState.Paused;
                    // The return skips advancing Position, so the workout doesn't move on in the
                    // second the pause happened. That second's sample is still kept.
                    return;
                }
            }
            else
            {
                _idleSeconds = 0;
            }
        }
        else
        {
            _idleSeconds = 0;
        }

        // A free ride never advances Position and never finishes on its own.
        if (Workout is null) return;  // free ride: nothing to run out

        Position++;
        if (Position >= Workout.Total) { Finish(); return; }

        ApplyTarget();

        if (live && _settings.IntervalBeeps)
            if (IntervalBeeps.At(Workout.Steps, Position) is { } b) IntervalSound.Play(b);
    }

    /// <summary>
    /// Comes back to work on its own once the rider's pedalling again. Needs a
    /// couple of seconds of cadence first, so a brief spin doesn't count.
    /// Only an auto-pause resumes on its own; a manual pause waits for the button.
    /// </summary>
    void WatchForResume()
    {
        // A manual pause leaves AutoPaused false, so this returns and the ride waits for Resume.
        if (!AutoPaused) return;
        if (_ble.Pedaling == true)
        {
            // AutoResumeAfter consecutive seconds of cadence are needed. Any gap resets the count.
            if (++_activeSeconds >= AutoResumeAfter) Resume();
        }
        else
        {
            _activeSeconds = 0;
        }
    }

    void ApplyTarget()
    {
        var s = StepInfo;
        if (s is null || s.Step.Free)
        {
            Target = null;
            ReleaseErg();
            return;
        }
        var st = s.Step;
        int elapsed = st.Duration - s.Remaining;
        // The step's target fraction is ramped linearly from Start to End across the step. For
        // example, Start 0.5, End 0.9, Duration 60 and 30 seconds in gives 0.7.
        double frac = st.Start + ((st.End - st.Start) * elapsed / st.Duration);
        // Watts are FTP times the step fraction times the rider's intensity percentage. For
        // example, an FTP of 250, a fraction of 0.7 and an intensity of 110 give 192.5, which
        // rounds to 192 (Math.Round rounds halves to even).
        int watts = (int)Math.Round(Ftp * frac * Intensity / 100);
        Target = watts;
        _ble.Trainer?.SetTargetPower(watts);
        _ergActive = true;
        // _ergActive is set even with no trainer, so a later ReleaseErg still sends a release.
        // _ergUsed is set only when a connected, controllable trainer took the target.
        if (_ble.Trainer is { Connected: true, CanControl: true }) _ergUsed = true;
    }

    void ReleaseErg()
    {
        if (!_ergActive) return;
        _ble.Trainer?.Release();
        _ergActive = false;
    }

    Summary Summarize()
    {
        // A missing power reading counts as 0 W, so a dropout lowers average power and NP.
        var powers = Samples.Select(s => s.Power ?? 0).ToList();
        // Normalised power: 30-second rolling averages raised to the fourth power,
        // averaged, then the fourth root taken.
        double avg = powers.Average();
        double np = Workout.NormalizedPower(powers.ConvertAll(p => (double)p));

        // Zero and missing heart rate or cadence readings are left out, so dropouts don't pull
        // down the averages.
        var hrs = Samples.Where(s => s.Hr is > 0).Select(s => s.Hr!.Value).ToList();
        var cadences = Samples.Where(s => s.Cadence is > 0).Select(s => s.Cadence!.Value).ToList();

        int[] pz = new int[Zones.PowerNames.Length];
        foreach (var p in powers) pz[Zones.PowerZone(p, Ftp)]++;

        var profile = _settings.Profile;
        int[]? hz = null;
        // Heart-rate zones need a positive heart-rate reserve. Without one they are left null
        // rather than filled with zeros.
        if (hrs.Count > 0 && profile.MaxHr > profile.RestingHr)
        {
            hz = new int[Zones.HrNames.Length];
            foreach (var h in hrs) hz[Zones.HrZone(h, profile.MaxHr, profile.RestingHr)]++;
        }

        // Clamped to 1 so an FTP of zero can't divide by zero.
        double intensity = np / Math.Max(1, Ftp);

        int seconds = Samples.Count;
        int avgPower = (int)Math.Round(avg);
        int npRound = (int)Math.Round(np);
        int maxPower = powers.Max();
        int? avgHr = hrs.Count > 0 ? (int)Math.Round(hrs.Average()) : null;
        int? maxHr = hrs.Count > 0 ? hrs.Max() : null;
        int? avgCadence = cadences.Count > 0 ? (int)Math.Round(cadences.Average()) : null;
        // One Sample per second, so the sum of watts is joules, and /1000 gives kilojoules.
        int kj = (int)Math.Round(powers.Sum() / 1000.0);
        // Training load is hours times the square of intensity times 100, which reduces to seconds
        // times IF squared over 36. For example, an hour at IF 1.0 gives 3600 / 36 = 100.
        int tss = (int)Math.Round(Samples.Count * intensity * intensity / 36);
        double km = _distance / 1000;
        var report = Workout is null ? null : IntervalReport.Analyze(Workout, powers, Ftp, exact: true, Samples.Select(s => s.Pos).ToList());
        return new Summary(seconds, avgPower, npRound, maxPower, avgHr, maxHr, avgCadence,
                           kj, tss, km, pz, hz, report?.ToSummary(Samples.Select(s => s.Hr).ToList()));
    }

    int? EstimateFtpFromRamp()
    {
        // Best one-minute power * 0.75. Needs a full minute to be meaningful.
        var powers = Samples.Select(s => s.Power ?? 0).ToList();
        // Fewer than 60 samples gives null, the same as a result of zero or less.
        if (powers.Count < 60) return null;
        double window = powers.Take(60).Sum();
        double best = window;
        for (int i = 60; i < powers.Count; i++)
        {
            window += powers[i] - powers[i - 60];
            best = Math.Max(best, window);
        }
        // Only the best full 60-second window counts. For example, a best minute of 400 W gives
        // 300.
        int estimate = (int)Math.Round((best / 60) * 0.75);
        return estimate > 0 ? estimate : null;
    }

    string BuildTcx(Summary s)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append("<TrainingCenterDatabase xmlns=\"http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2\" ");
        sb.Append("xmlns:ns3=\"http://www.garmin.com/xmlschemas/ActivityExtension/v2\">\n");
        sb.Append("<Activities><Activity Sport=\"Biking\">\n");
        sb.Append("<Id>").Append(T(_startTime)).Append("</Id>\n");
        sb.Append("<Lap StartTime=\"").Append(T(_startTime)).Append("\">\n");
        sb.Append("<TotalTimeSeconds>").Append(Samples.Count).Append("</TotalTimeSeconds>\n");
        sb.Append("<DistanceMeters>").Append(F(_distance)).Append("</DistanceMeters>\n");
        // The kilojoule total is written as the calorie figure.
        sb.Append("<Calories>").Append(s.Kj).Append("</Calories>\n");
        sb.Append("<Intensity>Active</Intensity><TriggerMethod>Manual</TriggerMethod>\n");
        sb.Append("<Track>\n");

        for (int i = 0; i < Samples.Count; i++)
        {
            var p = Samples[i];
            // Sample i was recorded at the end of ride-second i + 1, so the first trackpoint is
            // stamped one second after the start.
            sb.Append("<Trackpoint><Time>").Append(T(_startTime.AddSeconds(i + 1))).Append("</Time>");
            sb.Append("<DistanceMeters>").Append(F(p.Distance)).Append("</DistanceMeters>");
            if (p.Hr is > 0) sb.Append("<HeartRateBpm><Value>").Append(p.Hr).Append("</Value></HeartRateBpm>");
            // Cadence is clamped to 0 to 254 before it is written.
            if (p.Cadence is { } c) sb.Append("<Cadence>").Append(Math.Clamp(c, 0, 254)).Append("</Cadence>");
            if (p.Power is { } w) sb.Append("<Extensions><ns3:TPX><ns3:Watts>").Append(w).Append("</ns3:Watts></ns3:TPX></Extensions>");
            sb.Append("</Trackpoint>\n");
        }

        sb.Append("</Track>\n</Lap>\n</Activity></Activities>\n</TrainingCenterDatabase>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Fills a running ride with generated data, advancing the workout and its ERG
    /// targets, so screenshots show the same screens a real ride would.
    /// </summary>
    internal void SimulateForScreenshot(int seconds)
    {
        // A fixed seed gives the same generated ride every time.
        var rng = new Random(7);
        for (int i = 0; i < seconds && State == RideState.Running; i++)
        {
            var target = Target ?? 120;
            // 8.5 m per simulated second, the same units Tick adds to _distance.
            _distance += 8.5;               // about 30 km/h
            Samples.Add(new Sample(
                Position,
                target + rng.Next(-8, 9),
                120 + Math.Min(45, i / 20) + rng.Next(-2, 3),
                88 + rng.Next(-3, 4),
                _distance));
            if (Workout is null) continue;
            Position++;
            if (Position >= Workout.Total) Finish();
            else ApplyTarget();
        }
    }

    static void KeepAwake(bool on) =>
        SetThreadExecutionState(on ? (ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED) : ES_CONTINUOUS);

    /// <summary>
    /// The invariant culture and literal separators keep the timestamp format fixed whatever the
    /// user's locale. The Z assumes t is UTC.
    /// </summary>
    internal static string T(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
        System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The invariant culture always writes a point as the decimal separator, so the XML number
    /// parses anywhere.
    /// </summary>
    internal static string F(double v) => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}

using System.IO;
using System.Text.Json;
using System.Xml;

namespace FtpBuilder;

/// <summary>
/// The best average power held for 5 seconds … 1 hour, per ride and overall.
///
/// The curve is the athlete's power profile, from which threshold power can be estimated.
/// </summary>
/// <remarks>
/// Read from each ride's TCX file.
/// </remarks>
public sealed class PowerCurve
{
    /// <summary>
    /// Each index is matched by Twenty, Hour and the index picks in AccountBests. Inserting or
    /// reordering durations shifts every saved Best array.
    /// </summary>
    public static readonly int[] Durations = [5, 15, 30, 60, 120, 300, 600, 1200, 1800, 3600];

    /// <summary>
    /// Indexes into Durations: 7 is 1200 s and 9 is 3600 s.
    /// </summary>
    private const int Twenty = 7, Hour = 9;

    private sealed class Entry
    {
        public long StartEpoch { get; set; }
        public int[] Best { get; set; } = [];
    }

    private readonly HistoryRepo _history;
    private readonly string _file;
    private Dictionary<string, Entry> _bests = new();
    private bool _working;
    private bool _refreshRequested;
    private int _generation;

    /// <summary>Goes up whenever the bests change, so screens can know something changed.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// A missing or unreadable file leaves the bests empty. The next Update then reads every ride
    /// again.
    /// </summary>
    public PowerCurve(HistoryRepo history, string dataDir)
    {
        _history = history;
        _file = Path.Combine(dataDir, "power-curve.json");
        try
        {
            if (File.Exists(_file))
                _bests = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_file)) ?? new();
        }
        catch (Exception ex) { Log.Error("Power curve file could not be read", ex); }
        // Subscribed last, so an Update raised by the repo always sees the loaded bests.
        history.Changed += Update;
    }

    /// <summary>Forget everything so it is worked out over again.</summary>
    public void Clear()
    {
        // Bumping the generation makes an Update already in flight discard its results instead of
        // writing them back after the clear.
        _generation++;
        _bests.Clear();
        File.Delete(_file);
        Version++;
    }

    /// <summary>Read only rides that are not already in the file, all off the UI thread.</summary>
    public async void Update()
    {
        // There is never more than one pass at a time. A call that comes in during a pass is
        // folded into one rerun when it ends.
        if (_working)
        {
            _refreshRequested = true;
            return;
        }
        _working = true;
        var generation = _generation;
        try
        {
            var todo = _history.Rides
                .Where(r => !_bests.ContainsKey(r.Id) && File.Exists(_history.TcxFile(r.Id)))
                .Select(r => (r.Id, r.StartEpoch, File: _history.TcxFile(r.Id))).ToList();
            // Returning here still runs the finally block, so a pending refresh is not lost.
            if (todo.Count == 0) return;

            var fresh = await Task.Run(() => todo.Select(r =>
            {
                // A ride whose file cannot be read is left for a later pass, so the other rides'
                // bests are still saved.
                try { return (r.Id, Entry: new Entry { StartEpoch = r.StartEpoch, Best = Bests(ReadPower(r.File)) }); }
                catch (Exception ex) { Log.Error("Power curve could not read ride " + r.Id, ex); return (r.Id, Entry: null!); }
            }).Where(r => r.Entry is not null).ToList());

            // A Clear during the read makes these results stale, and they are dropped.
            if (generation != _generation) return;
            foreach (var (id, entry) in fresh) _bests[id] = entry;

            // Rides that have been deleted no longer count.
            var known = _history.Rides.Select(r => r.Id).ToHashSet();
            // Pruning happens only after new rides are read, so when nothing new is found, deleted
            // rides stay in the file until the next pass with work.
            foreach (var id in _bests.Keys.Where(k => !known.Contains(k)).ToList()) _bests.Remove(id);

            File.WriteAllText(_file, JsonSerializer.Serialize(_bests));
            Version++;
        }
        catch (Exception ex) { Log.Error("Power curve could not be worked out", ex); }
        finally
        {
            _working = false;
            if (_refreshRequested)
            {
                _refreshRequested = false;
                Update();
            }
        }
    }

    /// <summary>Power in watts read from the trackpoints, zero where a trackpoint has no power.</summary>
    public static List<int> ReadPower(string tcxFile)
    {
        var power = new List<int>();
        // FileShare.Delete lets the ride be deleted while it is being read.
        using var stream = File.Open(tcxFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true });
        var inPoint = false;
        var watts = 0;
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Trackpoint")
            {
                inPoint = true;
                watts = 0;
            }
            else if (inPoint && reader.NodeType == XmlNodeType.Element && reader.LocalName == "Watts")
            {
                // Watts that fail to parse become 0. The later Max also turns negative values into
                // 0.
                int.TryParse(reader.ReadElementContentAsString(),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out watts);
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "Trackpoint")
            {
                // One sample per trackpoint. Durations are counted in samples, which matches
                // seconds only for one-second recording.
                power.Add(Math.Max(0, watts));
                inPoint = false;
            }
        }
        return power;
    }

    /// <summary>
    /// The five account columns: the 5 second peak and 1, 5, 20 and 60 minute power.
    /// Watts whole, 0 where the ride was too short for the value.
    /// </summary>
    public static int[] AccountBests(IReadOnlyList<int> power)
    {
        var all = Bests(power);
        // The profile spans 5 s … 1 hr; the account wants 5 s, 1 m, 5 m, 20 m, 1 hr.
        return [all[0], all[3], all[5], all[7], all[9]];
    }

    /// <summary>Best sustained average for each duration, over a rolling window.</summary>
    public static int[] Bests(IReadOnlyList<int> power)
    {
        // Prefix sums give any window total in one subtraction. sums[i] is the total of the first
        // i samples.
        var sums = new long[power.Count + 1];
        for (var i = 0; i < power.Count; i++) sums[i + 1] = sums[i] + power[i];
        return Durations.Select(d =>
        {
            if (power.Count < d) return 0; // Ride too short for this duration.
            long best = 0;
            for (var end = d; end <= power.Count; end++)
                best = Math.Max(best, sums[end] - sums[end - d]);
            // Rounds the best window average to whole watts. For example, a 5 s window totalling
            // 1503 gives 301.
            return (int)Math.Round((double)best / d);
        }).ToArray();
    }

    /// <summary>Best of each duration for every ride between the two dates, inclusive.</summary>
    public int[] Curve(DateOnly from, DateOnly to)
    {
        // The local time zone is used here, so "from" and "to" are local calendar days.
        var start = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue)).ToUnixTimeSeconds();
        var end = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue)).ToUnixTimeSeconds();
        var curve = new int[Durations.Length];
        var local = _history.Rides.Where(r => File.Exists(_history.TcxFile(r.Id))).Select(r => r.Id).ToHashSet();
        // Only rides whose TCX file still exists count, even if their bests are saved.
        foreach (var e in _bests.Where(pair => local.Contains(pair.Key)).Select(pair => pair.Value)
                                .Where(e => e.StartEpoch >= start && e.StartEpoch < end))
            for (var i = 0; i < curve.Length && i < e.Best.Length; i++)
                curve[i] = Math.Max(curve[i], e.Best[i]);
        return curve;
    }

    /// <summary>
    /// FTP from the last two months by the two established estimators: 95% of a 20 minute best,
    /// or if the hour is higher, the hour itself.
    /// </summary>
    public int? EstimatedFtp(DateOnly today, int days = 60)
    {
        // With the default of 60 days, the window is today and the 59 days before it.
        var curve = Curve(today.AddDays(-days + 1), today);
        // For example, a 20 minute best of 280 W gives 266, which beats an hour of 260. With no
        // power at all the result is null, not 0.
        var ftp = Math.Max(curve[Twenty] * 0.95, curve[Hour]);
        return ftp > 0 ? (int)Math.Round(ftp) : null;
    }

    /// <summary>
    /// One day's bests, each [seconds, watts]. The date is not written out, so a saved copy reads
    /// the same on any day.
    /// </summary>
    public sealed record Sample([property: System.Text.Json.Serialization.JsonIgnore] string Date, int[][] Durations);

    public static string Label(int seconds) =>
        seconds >= 60 ? $"{seconds / 60} min" : $"{seconds} s";
}

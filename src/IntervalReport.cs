using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;

namespace FtpBuilder;

// ── Interval FTP tests ───────────────────────
// Detect the threshold-level blocks inside a workout and score the athlete's actual ride
// against their targets. "Score" below means the best average power over the block's length.

// One detected interval, scored against the target output and (optionally) the HR response.
public sealed record IntervalItem(int Number, int Seconds, int Target, int Actual, int Percent, int? AvgHr);

// The whole graded test: every interval plus the verdict (fade detector).
public sealed record IntervalSummary(int Hits, int Total, bool Faded, List<IntervalItem> Items);

// Locating and scoring the intervals in the recorded ride.
public sealed record IntervalReport(IReadOnlyList<IntervalResult> Intervals)
{
    public int Hits => Intervals.Count(i => i.Hit);

    // Join the detected positions with the heart rate seen during them.
    public IntervalSummary ToSummary(IReadOnlyList<int?> hr)
    {
        // Average HR ignores missing or zero samples and samples past the end of hr; an interval
        // never located (Start -1) or with no usable samples gets null.
        var items = Intervals.Select(i => new IntervalItem(i.Number, i.Seconds, i.TargetWatts, i.ActualWatts, i.Percent,
            i.Start >= 0
                ? Enumerable.Range(i.Start, i.Seconds).Where(t => t < hr.Count && hr[t] is > 0).Select(t => hr[t].Value).ToList()
                is { Count: > 0 } list ? (int?)Math.Round(list.Average()) : null
            : null)).ToList();
        // Fade rule: the last interval was 5% below the first or more.
        var faded = items.Count >= 3 && !(items[^1].Percent > items[0].Percent - 5);
        return new IntervalSummary(Hits, items.Count, faded, items);
    }

    // Locate the FTP intervals by their targets and score the measured power.
    public static IntervalReport? Analyze(Workout workout, IReadOnlyList<int> power, int ftp, bool exact,
        IReadOnlyList<int>? positions = null)
    {
        // Fewer than 60 samples, a ramp test or no FTP gives no report at all.
        if (workout.RampTest || ftp <= 0 || power.Count < 60) return null;
        // Where the intervals sit (sample positions in the recorded ride) and their targets.
        var blocks = new List<(int Start, int Duration, double Fraction)>();
        int offset = 0;
        foreach (var s in workout.Steps)
        {
            // Start and End are read as fractions of FTP, so 0.76 keeps blocks from roughly
            // threshold level up and the 0.06 limit keeps only flat steps.
            double mid = (s.Start + s.End) / 2.0;
            // A free ride phase can coincidentally duplicate an FTP block; real test work is long and flat.
            if (!s.Free && s.Duration >= 15 && mid >= 0.76 && Math.Abs(s.End - s.Start) < 0.06)
                blocks.Add((offset, s.Duration, mid));
            // The offset advances for every step, including skipped ones, so each block's start is
            // its position in the whole workout.
            offset += s.Duration;
        }
        if (blocks.Count == 0) return null;
        // Power prefix sums: the average of any span in O(1).
        var sum = new long[power.Count + 1];
        // Kept as long so a long ride's running total of watts does not overflow.
        for (int i = 0; i < power.Count; i++) sum[i + 1] = sum[i] + power[i];
        var results = new List<IntervalResult>();
        int prevDelta = 0, cursor = 0, window = exact ? 20 : 420;
        // FIT form only: the cursor walks down the sorted onsets in step with the blocks.
        int scan = 0;
        foreach (var (recStart, len, frac) in blocks)
        {
            // Where the athlete actually rode it: the window best matching the target average,
            // centered on the previous interval's delta so a late start carries over to the rest.
            int lo = Math.Max(cursor, recStart + prevDelta - window);
            // Capped at power.Count - len so sum[s + len] stays in range; if len exceeds the ride,
            // hi is below lo and the block scores 0.
            int hi = Math.Min(power.Count - len, recStart + prevDelta + window);
            if (positions is not null)
            {
                // FIT form: every interval onset came from the device itself, so the span is an
                // exact index window.
                int recEnd = recStart + len;
                while (scan < positions.Count && positions[scan] < recStart) scan++;
                // lo and hi here are indexes into positions, not sample times, so the prefix sums
                // are read at those indexes.
                lo = scan;
                while (scan < positions.Count && positions[scan] < recEnd) scan++;
                hi = scan - len;
                // A span counts only if its first onset is exactly recStart and its last is recEnd
                // - 1; otherwise hi drops below lo, the scoring loop never runs and Actual is 0.
                if (lo == scan || positions[lo] != recStart || positions[scan - 1] != recEnd - 1)
                    hi = lo - 1; // incomplete span
            }
            int best = -1;
            double bestSum = -1;
            for (int s = lo; s <= hi; s++)
            {
                double span = sum[s + len] - sum[s];
                if (span > bestSum) { bestSum = span; best = s; }
            }
            // Example: 300 s summing to 75,450 gives 251 W.
            double actual = best < 0 ? 0 : Math.Round(bestSum / len);
            results.Add(new IntervalResult(results.Count + 1, len, (int)Math.Round(frac * ftp), (int)actual, best));
            // Anchor the next search on where this interval was found.
            if (positions is null && best >= 0) { prevDelta = best - recStart; cursor = best + len; }
            window = exact ? 20 : 150; // after the first interval the search window narrows
        }
        return new IntervalReport(results);
    }
}

// A suggestion shown to the user, with the action that applies it.
public sealed record Advice(string Key, string Title, string Text, string Button, Action Apply);

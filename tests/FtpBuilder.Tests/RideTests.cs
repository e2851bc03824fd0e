namespace FtpBuilder.Tests;

/// <summary>Scoring made-up rides: completion, fitness and form, interval analysis and the countdown beeps.</summary>
public class RideTests
{
    static readonly DateOnly Day = new(2026, 3, 2);
    static Activity Ride(int seconds, int? np, string sport = "ride", int? runTss = null) =>
        new(Day, 0, "x", seconds, np, "FTPBuilder", Sport: sport, RunTss: runTss);

    [Fact]
    public void CompletionScoring()
    {
        // Sweet Spot 3×10 at FTP 250: 3300 s, target NP 0.79605 × 250 = 199 W, TSS 58.
        var planned = WorkoutLibrary.All.Single(w => w.Name == "Sweet Spot 3×10");
        var full = Completion.Score(planned, Ride(3300, 199), 250);
        Assert.Equal((100, 100, 100, true, false), (full.Percent, full.DurationPercent, full.IntensityPercent, full.Done, full.TimeOnly));
        // Half the ride: TSS 29 of 58.
        var half = Completion.Score(planned, Ride(1650, 199), 250);
        Assert.Equal((50, false), (half.Percent, half.Done));
        // Three times as long is capped at 200.
        Assert.Equal(200, Completion.Score(planned, Ride(9900, 199), 250).Percent);
        // Without power only the time counts: 80 % is done.
        var timeOnly = Completion.Score(planned, Ride(2640, null), 250);
        Assert.Equal((80, true, true), (timeOnly.Percent, timeOnly.TimeOnly, timeOnly.Done));
        // A ramp test is done after eight minutes, otherwise scored on its 1800 s.
        var ramp = WorkoutLibrary.All.Single(w => w.RampTest);
        Assert.Equal((100, 27), (Completion.Score(ramp, Ride(480, 300), 250).Percent, Completion.Score(ramp, Ride(479, 300), 250).Percent));
        // Best skips runs and rides under five minutes.
        Assert.Equal(50, Completion.Best(planned, [Ride(1650, 199), Ride(3300, 199, "run"), Ride(299, 400)], 250)!.Percent);
        Assert.Null(Completion.Best(planned, [Ride(299, 199)], 250));
    }

    [Fact]
    public void FitnessSeries()
    {
        // One day: an hour at FTP (TSS 100) and a run of load 40; a ride under five minutes does not count.
        var series = Fitness.Series([Ride(3600, 250), Ride(1800, null, "run", 40), Ride(200, 400)], 250, Day.AddDays(1), 2);
        Assert.Equal(2, series.Count);
        var (first, next) = (series[0], series[1]);
        Assert.Equal((Day, 140, 40), (first.Date, first.Tss, first.RunTss));
        Assert.Equal(140 / 42.0, first.Fitness, 9);
        Assert.Equal(20, first.Fatigue, 9);
        Assert.Equal(0, first.Form);
        Assert.Equal(40 / 7.0, first.RunFatigue, 9);
        // The next day Form is yesterday's fitness minus fatigue, and both decay.
        Assert.Equal(140 / 42.0 - 20, next.Form, 9);
        Assert.Equal(140 / 42.0 * 41 / 42, next.Fitness, 9);
        Assert.Equal(20 * 6 / 7.0, next.Fatigue, 9);
        Assert.Empty(Fitness.Series([Ride(200, 400)], 250, Day, 7));
    }

    [Fact]
    public void AnUnreadableRideLeavesThePowerCurveOfTheOthers()
    {
        var dir = Repo.TempDir();
        var history = new HistoryRepo(dir);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        history.SaveTcx("good", "<TrainingCenterDatabase>" + string.Concat(Enumerable.Repeat("<Trackpoint><Extensions><TPX><Watts>300</Watts></TPX></Extensions></Trackpoint>", 5)) + "</TrainingCenterDatabase>");
        history.SaveTcx("cut", "<TrainingCenterDatabase><Trackpoint><Watts>3");
        history.Save(new RideRecord("good", "Good", now, new Summary(5, 300, 300, 300), false));
        history.Save(new RideRecord("cut", "Cut", now, new Summary(5, 300, 300, 300), false));

        var curve = new PowerCurve(history, dir);
        curve.Update();
        Assert.True(SpinWait.SpinUntil(() => curve.Version > 0, 5000));
        Assert.Equal(300, curve.Curve(DateOnly.FromDateTime(DateTime.Now), DateOnly.FromDateTime(DateTime.Now))[0]);
        Directory.Delete(dir, true);
    }

    // Three 5-min efforts at FTP; a ramp, a 10 s burst and a "free" step with a stored target are not intervals.
    static readonly Workout Efforts = new("t", "", [new(300, 0.5, 0.5), new(300, 1, 1), new(120, 0.5, 0.5), new(300, 1, 1),
        new(120, 0.5, 0.5), new(300, 1, 1), new(300, 0.7, 0.9), new(10, 1.5, 1.5), new(300, 1, 1, true), new(300, 0.5, 0.5)]);

    /// <summary>The ride: the targets at FTP 250, but the third effort at 220 W and the free step at 125 W.</summary>
    static List<int> Ridden() =>
    [
        .. Enumerable.Repeat(125, 300), .. Enumerable.Repeat(250, 300), .. Enumerable.Repeat(125, 120), .. Enumerable.Repeat(250, 300),
        .. Enumerable.Repeat(125, 120), .. Enumerable.Repeat(220, 300), .. Enumerable.Repeat(200, 300), .. Enumerable.Repeat(375, 10),
        .. Enumerable.Repeat(125, 600),
    ];

    [Fact]
    public void Intervals()
    {
        var power = Ridden();
        // Heart rate 140, 160 in the third effort; zero readings in the first are left out.
        var hr = power.Select((_, t) => (int?)(t is >= 450 and < 600 ? 0 : t is >= 1140 and < 1440 ? 160 : 140)).ToList();
        var report = IntervalReport.Analyze(Efforts, power, 250, false)!;
        Assert.Equal([(300, 250, 250, 100, true), (720, 250, 250, 100, true), (1140, 250, 220, 88, false)],
            report.Intervals.Select(i => (i.Start, i.TargetWatts, i.ActualWatts, i.Percent, i.Hit)));
        var summary = report.ToSummary(hr);
        // 88 % after 100 % is a fade.
        Assert.Equal((2, 3, true), (summary.Hits, summary.Total, summary.Faded));
        Assert.Equal([140, 140, 160], summary.Items.Select(i => i.AvgHr));

        // With the recorded positions: the second effort was skipped, so it scores 0 and the others still line up.
        var positions = Enumerable.Range(0, power.Count).Where(t => t is < 720 or >= 1020).ToList();
        var skipped = IntervalReport.Analyze(Efforts, positions.Select(t => power[t]).ToList(), 250, true, positions)!;
        Assert.Equal([(300, 250), (-1, 0), (840, 220)], skipped.Intervals.Select(i => (i.Start, i.ActualWatts)));
        Assert.Null(skipped.ToSummary([]).Items[1].AvgHr);

        Assert.Null(IntervalReport.Analyze(WorkoutLibrary.All.Single(w => w.RampTest), power, 250, false));
        Assert.Null(IntervalReport.Analyze(Efforts, power.Take(59).ToList(), 250, false));
        // Under a minute 85 % is a hit.
        Assert.True(new IntervalResult(1, 59, 200, 170, 0).Hit);
    }

    static IntervalBeep? Beep(IReadOnlyList<Step> steps, int position) => IntervalBeeps.At(steps, position);

    [Fact]
    public void CountdownBeeps()
    {
        // Steady into a ramp that starts where it ends, the ramp into a steady at its end target, a drop to an
        // 8 s step, then a free ride.
        Step[] steps = [new(60, 0.5, 0.5), new(60, 0.5, 1), new(60, 1, 1), new(8, 0.5, 0.5), new(60, 0, 0, true)];
        int[] at = [0, 57, 60, 117, 120, 176, 177, 180, 185, 188, 245, 248];
        IntervalBeep?[] expected = [null, null, null, null, null, null, IntervalBeep.Short, IntervalBeep.Long, null, IntervalBeep.Long, null, null];
        Assert.Equal(expected, at.Select(p => Beep(steps, p)));
    }
}

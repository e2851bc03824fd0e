using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>
/// The built-in workout library – every workout FTPBuilder ships with as its list.
/// Durations are whole seconds.
/// </summary>
public static class WorkoutLibrary
{
    public const string Tests = "Tests";
    public const string Recovery = "Recovery";
    public const string Endurance = "Endurance";
    public const string Tempo = "Tempo";
    public const string SweetSpot = "Sweet Spot";
    public const string Threshold = "Threshold";
    public const string Vo2Max = "VO2max";
    public const string Anaerobic = "Anaerobic";
    public const string Sprint = "Sprint";

    /// <summary>Tells a ride name from a run id: ride names have capitals or spaces, run ids never do.</summary>
    public static readonly System.Text.RegularExpressions.Regex RideExercise = new(@"[A-Z\s]");

    /// <summary>The categories in display order.</summary>
    public static readonly string[] Categories =
        { Tests, Recovery, Endurance, Tempo, SweetSpot, Threshold, Vo2Max, Anaerobic, Sprint };

    private const int Min = 60;

    /// <summary>Where the shared, repository-backed version of this library lives.</summary>
    public const string SharedFile = "shared/workouts.json";

    private static Step Steady(int seconds, double power) => new(seconds, power, power);
    private static Step Ramp(int seconds, double from, double to) => new(seconds, from, to);

    private static Step WarmUp() => Ramp(10 * Min, 0.45, 0.75);
    private static Step CoolDown() => Ramp(5 * Min, 0.60, 0.40);

    public static string Clock(int minutes) => $"{minutes / Min}:{minutes % Min:00}";

    /// <summary>
    /// <paramref name="count"/> × "on" with "off" recovery between.
    /// </summary>
    private static Step[] Intervals(int count, int on, double onPower, int off,
        double offPower = 0.50)
    {
        var steps = new List<Step>();
        for (int i = 0; i < count; i++)
        {
            steps.Add(Steady(on, onPower));
            if (i < count - 1) steps.Add(Steady(off, offPower));
        }
        return steps.ToArray();
    }

    /// <summary>Blocks of repetitions, with a longer recovery between blocks.</summary>
    private static Step[] Sets(int sets, int reps, int on, double onPower, int off,
        double offPower, int between)
    {
        var steps = new List<Step>();
        for (int s = 0; s < sets; s++)
        {
            for (int r = 0; r < reps; r++)
            {
                steps.Add(Steady(on, onPower));
                steps.Add(Steady(off, offPower));
            }
            if (s < sets - 1) steps.Add(Steady(between, 0.5));
        }
        return steps.ToArray();
    }

    /// <summary>
    /// Repeat efforts that each climb briefly to an even higher target – the
    /// surges the rider rises to within an effort.
    /// </summary>
    private static Step[] Surges(int blocks, int units, double power, double surge, int recovery)
    {
        var steps = new List<Step>();
        for (int b = 0; b < blocks; b++)
        {
            for (int u = 0; u < units; u++)
            {
                steps.Add(Steady(160, power));
                steps.Add(Steady(20, surge));
            }
            if (b < blocks - 1) steps.Add(Steady(recovery, 0.5));
        }
        return steps.ToArray();
    }

    /// <summary>
    /// Repeat efforts that ramp steadily between two targets.
    /// </summary>
    private static Step[] RampIntervals(int count, int seconds, double from, double to,
        int recovery)
    {
        var steps = new List<Step>();
        for (int i = 0; i < count; i++)
        {
            steps.Add(Ramp(seconds, from, to));
            if (i < count - 1) steps.Add(Steady(recovery, 0.5));
        }
        return steps.ToArray();
    }

    private static Workout Plain(string category, string name, string description,
        params Step[] steps) =>
        new(name, description, steps) { Category = category };

    /// <summary>
    /// The endurance lengths worth offering on top of a category's own sets.
    /// </summary>
    private static int[] LongVersions(string category) => category switch
    {
        Tempo or SweetSpot => new[] { 90, 120, 150, 180, 240 },
        Threshold => new[] { 90, 120, 150, 180 },
        Vo2Max or Anaerobic => new[] { 90, 120 },
        _ => new[] { 90 },
    };

    /// <summary>
    /// Adds a set workout and long versions of it: the same warm-up and
    /// cool-down around the same effort, with endurance in between.
    /// </summary>
    private static void AddSet(List<Workout> list, string category, string name,
        string description, Step[] main)
    {
        var compact = new[] { WarmUp() }.Concat(main).Append(CoolDown()).ToList();
        int compactSeconds = compact.Sum(s => s.Duration);
        list.Add(new Workout(name, description, compact) { Category = category });

        foreach (int minutes in LongVersions(category))
        {
            int endurance = minutes * Min - compactSeconds;
            if (endurance < 15 * Min) continue;
            var long_ = new[] { WarmUp() }.Concat(main).Append(Steady(endurance, 0.65))
                .Append(CoolDown()).ToList();
            list.Add(new Workout($"{name} + Endurance {Clock(minutes)}",
                description + $" Then endurance riding at 65% FTP to make it a {Clock(minutes)} ride.",
                long_)
            { Category = category });
        }
    }

    /// <summary>
    /// An express version: a shorter ramp-up, the main set and a shorter
    /// ramp-down.
    /// </summary>
    private static void AddExpress(List<Workout> list, string category, string name,
        string description, Step[] main) =>
        list.Add(new Workout(name, description,
            new[] { Ramp(6 * Min, 0.45, 0.75) }
                .Concat(main)
                .Append(Ramp(4 * Min, 0.60, 0.40))
                .ToList())
        { Category = category });

    /// <summary>
    /// Serialises <see cref="All"/> to the shared library's JSON format – what
    /// <c>FTPBuilder.exe --make-library</c> writes to shared/workouts.json.
    /// </summary>
    public static string ToJson()
    {
        var items = All.Select(w =>
        {
            var b = new StringBuilder();
            b.Append("{\"name\":").Append(JsonSerializer.Serialize(w.Name));
            b.Append(",\"description\":").Append(JsonSerializer.Serialize(w.Description));
            b.Append(",\"category\":").Append(JsonSerializer.Serialize(w.Category));
            if (w.Family.Length > 0)
                b.Append(",\"family\":").Append(JsonSerializer.Serialize(w.Family));
            if (w.Sport != "ride")
                b.Append(",\"sport\":").Append(JsonSerializer.Serialize(w.Sport));
            if (w.RampTest) b.Append(",\"rampTest\":true");
            b.Append(",\"steps\":[");
            b.Append(string.Join(",", w.Steps.Select(s =>
                s.Free ? $"[{s.Duration},0,0,1]" : $"[{s.Duration},{RoundTrip(s.Start)},{RoundTrip(s.End)}]")));
            b.Append("]}");
            return b.ToString();
        });

        return "{\"about\":\"Built-in workouts of FTPBuilder. Generated from windows/WorkoutLibrary.cs with " +
               "FTPBuilder.exe --make-library shared/workouts.json - do not edit by hand.\",\n" +
               "\"workouts\":[\n" + string.Join(",\n", items) + "\n]}\n";
    }

    /// <summary>
    /// The library embedded in the executable, or null when it is missing.
    /// </summary>
    public static string? Embedded()
    {
        using var stream = typeof(WorkoutLibrary).Assembly
            .GetManifestResourceStream("workouts.json");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Formats a number round-trippably with the invariant culture.</summary>
    internal static string RoundTrip(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    public static readonly IReadOnlyList<Workout> All = Build();

    private static List<Workout> Build()
    {
        var list = new List<Workout>();

        var rampTest = new List<Step> { Steady(5 * Min, 0.46) };
        for (int i = 1; i <= 25; i++) rampTest.Add(Steady(Min, 0.46 + 0.06 * i));
        list.Add(new Workout("Ramp Test",
            "5 min easy, then the target rises by 6% of FTP every minute. Ride until you cannot hold " +
            "the target, then press Finish. Your new FTP is estimated as 75% of your best one-minute power.",
            rampTest)
        { Category = Tests, RampTest = true });
        list.Add(Plain(Tests, "Connection test (10 min)",
            "A short workout to check that the trainer responds to power changes.",
            Steady(2 * Min, 0.50), Steady(Min, 0.80), Steady(Min, 0.50), Steady(Min, 1.00), Steady(Min, 0.50),
            Ramp(2 * Min, 0.50, 1.00), Steady(2 * Min, 0.45)));

        // ---- Recovery: easy riding, day after a hard ride -----------------------
        foreach (int m in new[] { 20, 30, 45, 60, 75 })
            list.Add(new Workout($"Recovery Spin {m}",
                $"{m} min very easy at 50% FTP. For the day after a hard session.",
                new[] { Ramp(5 * Min, 0.40, 0.50), Steady((m - 10) * Min, 0.50),
                        Ramp(5 * Min, 0.50, 0.40) })
            { Category = Recovery, Family = "recovery" });

        var spinups = new List<Step> { Ramp(5 * Min, 0.40, 0.50), Steady(6 * Min, 0.50) };
        for (int i = 0; i < 6; i++) spinups.AddRange(new[] { Steady(30, 0.70), Steady(210, 0.50) });
        spinups.Add(Ramp(5 * Min, 0.50, 0.40));
        list.Add(new Workout("Recovery Spin-Ups 40",
            "40 min easy at 50% FTP with 6 × 30 s at 70% FTP to loosen the legs.",
            spinups)
        { Category = Recovery, Family = "recovery" });

        // ---- Endurance: long steady riding, easier with longer rides ------------
        foreach (int m in new[] { 30, 45, 60, 75, 90, 105, 120, 150, 180, 210, 240, 270, 300 })
        {
            double power = m <= 60 ? 0.67 : (m <= 120 ? 0.65 : 0.62);
            int into = m >= 90 ? 10 : 5;
            // The second half is 4% harder; rest - rest / 2 keeps the block at
            // exactly (m - into - 5) minutes.
            int rest = (m - into - 5) * Min;
            list.Add(new Workout($"Endurance {m}",
                $"{Clock(m)} steady aerobic riding at {power * 100:0}–{(power + 0.04) * 100:0}% FTP.",
                new[] { Ramp(into * Min, 0.45, power), Steady(rest / 2, power),
                        Steady(rest - rest / 2, power + 0.04), CoolDown() })
            { Category = Endurance, Family = "steady" });
        }

        // Alternating block rides: the rider alternates between two relative
        // outputs every 10 minutes.
        foreach (int m in new[] { 60, 90, 120, 150, 180, 240 })
        {
            var alt = new List<Step> { Ramp(5 * Min, 0.45, 0.62) };
            for (int i = 0; i < (m - 10) / 10; i++)
                alt.Add(Steady(10 * Min, i % 2 == 0 ? 0.62 : 0.72));
            alt.Add(CoolDown());
            list.Add(new Workout($"Endurance Waves {m}",
                $"{Clock(m)} alternating 10 min blocks at 62% and 72% FTP.",
                alt)
            { Category = Endurance, Family = "waves" });
        }

        // Progressive – three equal parts riding progressively harder. The last
        // part takes any remainder so the parts add back up to exactly m.
        foreach (int m in new[] { 60, 90, 120, 150, 180, 240, 300 })
        {
            int part = (m - 10) * Min / 3;
            list.Add(new Workout($"Progressive Endurance {m}",
                $"{Clock(m)} in three equal parts at 60%, 67% and 74% FTP – finish stronger than you start.",
                new[] { Ramp(5 * Min, 0.45, 0.60), Steady(part, 0.60), Steady(part, 0.67),
                        Steady((m - 10) * Min - 2 * part, 0.74), CoolDown() })
            { Category = Endurance, Family = "progressive" });
        }

        // Endurance with a finish – riding easy most of the way and finishing
        // at tempo.
        foreach (int m in new[] { 90, 120, 150, 180, 240, 300 })
        {
            int finish = m >= 180 ? 30 : 20;
            list.Add(new Workout($"Endurance + Tempo Finish {m}",
                $"{Clock(m)} at 65% FTP with the last {finish} min at 80% FTP, like the end of a long ride.",
                new[] { Ramp(10 * Min, 0.45, 0.65), Steady((m - 15 - finish) * Min, 0.65),
                        Steady(finish * Min, 0.80), CoolDown() })
            { Category = Endurance, Family = "tempofinish" });
        }

        // Endurance with short efforts mixed in through the ride.
        foreach (int m in new[] { 60, 90, 120, 150, 180 })
        {
            var sprints = new List<Step> { Ramp(10 * Min, 0.45, 0.65) };
            for (int i = 0; i < (m - 15) / 10; i++) { sprints.Add(Steady(590, 0.65)); sprints.Add(Steady(10, 2.0)); }
            sprints.Add(Steady((m - 15) % 10 * Min, 0.65));
            sprints.Add(CoolDown());
            list.Add(new Workout($"Endurance + Sprints {m}",
                $"{Clock(m)} at 65% FTP with a 10 s sprint at 200% FTP every 10 minutes.",
                sprints.Where(s => s.Duration > 0).ToList())
            { Category = Endurance, Family = "sprints" });
        }

        foreach (int m in new[] { 90, 120, 150, 180, 240 })
        {
            var hills = new List<Step> { Ramp(10 * Min, 0.45, 0.65) };
            for (int i = 0; i < (m - 15) / 20; i++) { hills.Add(Steady(15 * Min, 0.65)); hills.Add(Steady(5 * Min, 0.85)); }
            // Integer division drops any remainder, so pad back up to the full
            // length – otherwise a 110-minute ride would come out at 105.
            hills.Add(Steady((m - 15) % 20 * Min, 0.65));
            hills.Add(CoolDown());
            list.Add(new Workout($"Endurance Hills {m}",
                $"{Clock(m)} at 65% FTP with a 5 min climb at 85% FTP every 20 minutes.",
                hills.Where(s => s.Duration > 0).ToList())
            { Category = Endurance, Family = "hills" });
        }

        // ---- Tempo: 76-83% FTP ---------------------------------------------------
        AddExpress(list, Tempo, "Express Tempo 20", "30 min session: 20 min at 80% FTP.",
            new[] { Steady(20 * Min, 0.80) });
        AddSet(list, Tempo, "Tempo 2×12", "2 × 12 min at 82% FTP, 4 min recovery.",
            Intervals(2, 12 * Min, 0.82, 4 * Min));
        AddSet(list, Tempo, "Tempo 2×15", "2 × 15 min at 80% FTP, 5 min recovery.",
            Intervals(2, 15 * Min, 0.80, 5 * Min));
        AddSet(list, Tempo, "Tempo 3×12", "3 × 12 min at 83% FTP, 4 min recoveries.",
            Intervals(3, 12 * Min, 0.83, 4 * Min));
        AddSet(list, Tempo, "Tempo 2×20", "2 × 20 min at 80% FTP, 5 min recovery.",
            Intervals(2, 20 * Min, 0.80, 5 * Min));
        AddSet(list, Tempo, "Tempo 40", "One continuous 40 min block at 78% FTP.",
            new[] { Steady(40 * Min, 0.78) });
        AddSet(list, Tempo, "Tempo Pyramid", "35 min stepping 76-80-84-88-84-80-76% FTP, 5 min each.",
            new[] { 0.76, 0.80, 0.84, 0.88, 0.84, 0.80, 0.76 }
                .Select(p => Steady(5 * Min, p)).ToArray());
        AddSet(list, Tempo, "Tempo 3×15", "3 × 15 min at 82% FTP, 5 min recoveries.",
            Intervals(3, 15 * Min, 0.82, 5 * Min));
        AddSet(list, Tempo, "Tempo Bursts 4×10", "4 × 10 min at 80% FTP, each ending with 1 min at 110%; 4 min recoveries.",
            Enumerable.Range(0, 4)
                .SelectMany(i => (new[] { Steady(9 * Min, 0.80), Steady(Min, 1.10) })
                    .Concat(i < 3 ? new[] { Steady(4 * Min, 0.50) } : Array.Empty<Step>()))
                .ToArray());
        AddSet(list, Tempo, "Tempo 3×20", "3 × 20 min at 80% FTP, 5 min recoveries.",
            Intervals(3, 20 * Min, 0.80, 5 * Min));
        AddSet(list, Tempo, "Tempo 2×30", "2 × 30 min at 78% FTP, 6 min recovery.",
            Intervals(2, 30 * Min, 0.78, 6 * Min));
        AddSet(list, Tempo, "Tempo 4×15", "4 × 15 min at 80% FTP, 5 min recoveries.",
            Intervals(4, 15 * Min, 0.80, 5 * Min));
        AddSet(list, Tempo, "Tempo 60", "One continuous 60 min block at 76% FTP.",
            new[] { Steady(60 * Min, 0.76) });
        AddSet(list, Tempo, "Tempo 90", "One continuous 90 min block at 75% FTP.",
            new[] { Steady(90 * Min, 0.75) });
        AddSet(list, Tempo, "Tempo 5×10", "5 × 10 min at 82% FTP, 3 min recoveries.",
            Intervals(5, 10 * Min, 0.82, 3 * Min));
        AddSet(list, Tempo, "Tempo 2×45", "2 × 45 min at 76% FTP, 8 min recovery.",
            Intervals(2, 45 * Min, 0.76, 8 * Min));
        AddSet(list, Tempo, "Tempo Surges 3×15", "3 × 15 min at 80% FTP with a 20 s surge at 120% FTP every 3 minutes; 5 min recoveries.",
            Surges(3, 5, 0.80, 1.20, 5 * Min));

        // ---- Sweet Spot: sustainable high efforts, 88-94% -------------------------
        AddExpress(list, SweetSpot, "Express Sweet Spot 2×8", "30 min session: 2 × 8 min at 90% FTP, 4 min recovery.",
            Intervals(2, 8 * Min, 0.90, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 2×12", "2 × 12 min at 90% FTP, 4 min recovery.",
            Intervals(2, 12 * Min, 0.90, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 3×8", "3 × 8 min at 92% FTP, 4 min recoveries.",
            Intervals(3, 8 * Min, 0.92, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 3×10", "3 × 10 min at 90% FTP, 5 min recoveries.",
            Intervals(3, 10 * Min, 0.90, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 4×10", "4 × 10 min at 92% FTP, 4 min recoveries.",
            Intervals(4, 10 * Min, 0.92, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 6×8", "6 × 8 min at 94% FTP, 3 min recoveries.",
            Intervals(6, 8 * Min, 0.94, 3 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 2×20", "2 × 20 min at 88% FTP, 5 min recovery.",
            Intervals(2, 20 * Min, 0.88, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 3×15", "3 × 15 min at 92% FTP, 5 min recoveries.",
            Intervals(3, 15 * Min, 0.92, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 4×12", "4 × 12 min at 90% FTP, 4 min recoveries.",
            Intervals(4, 12 * Min, 0.90, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 5×10", "5 × 10 min at 90% FTP, 4 min recoveries.",
            Intervals(5, 10 * Min, 0.90, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 45", "One continuous 45 min block at 88% FTP.",
            new[] { Steady(45 * Min, 0.88) });
        AddSet(list, SweetSpot, "Sweet Spot 2×30", "2 × 30 min at 88% FTP, 6 min recovery.",
            Intervals(2, 30 * Min, 0.88, 6 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 3×20", "3 × 20 min at 90% FTP, 5 min recoveries.",
            Intervals(3, 20 * Min, 0.90, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 4×15", "4 × 15 min at 90% FTP, 5 min recoveries.",
            Intervals(4, 15 * Min, 0.90, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 4×20", "4 × 20 min at 88% FTP, 5 min recoveries.",
            Intervals(4, 20 * Min, 0.88, 5 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 3×30", "3 × 30 min at 88% FTP, 6 min recoveries.",
            Intervals(3, 30 * Min, 0.88, 6 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 2×40", "2 × 40 min at 88% FTP, 8 min recovery.",
            Intervals(2, 40 * Min, 0.88, 8 * Min));
        AddSet(list, SweetSpot, "Sweet Spot 60", "One continuous 60 min block at 88% FTP.",
            new[] { Steady(60 * Min, 0.88) });
        AddSet(list, SweetSpot, "Sweet Spot Surges 3×12", "3 × 12 min at 90% FTP with a 20 s surge at 120% FTP every 3 minutes; 4 min recoveries.",
            Surges(3, 4, 0.90, 1.20, 4 * Min));
        AddSet(list, SweetSpot, "Sweet Spot Ramps 3×15", "3 × 15 min rising from 85% to 95% FTP, 5 min recoveries.",
            RampIntervals(3, 900, 0.85, 0.95, 5 * Min));

        // ---- Threshold: around FTP itself ---------------------------------------
        AddExpress(list, Threshold, "Express Threshold 3×5", "30 min session: 3 × 5 min at 100% FTP, 2:30 recoveries.",
            Intervals(3, 5 * Min, 1.00, 150));
        AddSet(list, Threshold, "Threshold 4×5", "4 × 5 min at 102% FTP, 3 min recoveries.",
            Intervals(4, 5 * Min, 1.02, 3 * Min));
        AddSet(list, Threshold, "Threshold 3×8", "3 × 8 min at 100% FTP, 4 min recoveries.",
            Intervals(3, 8 * Min, 1.00, 4 * Min));
        AddSet(list, Threshold, "Threshold 3×10", "3 × 10 min at 100% FTP, 5 min recoveries.",
            Intervals(3, 10 * Min, 1.00, 5 * Min));
        AddSet(list, Threshold, "Threshold 4×8", "4 × 8 min at 100% FTP, 4 min recoveries.",
            Intervals(4, 8 * Min, 1.00, 4 * Min));
        AddSet(list, Threshold, "Threshold 5×6", "5 × 6 min at 102% FTP, 3 min recoveries.",
            Intervals(5, 6 * Min, 1.02, 3 * Min));
        AddSet(list, Threshold, "Threshold 6×5", "6 × 5 min at 105% FTP, 3 min recoveries.",
            Intervals(6, 5 * Min, 1.05, 3 * Min));
        AddSet(list, Threshold, "Threshold 3×12", "3 × 12 min at 98% FTP, 6 min recoveries.",
            Intervals(3, 12 * Min, 0.98, 6 * Min));
        AddSet(list, Threshold, "Threshold 2×20", "The classic: 2 × 20 min at 96% FTP, 8 min recovery.",
            Intervals(2, 20 * Min, 0.96, 8 * Min));
        AddSet(list, Threshold, "Over-Unders 3×12", "3 × 12 min alternating 2 min at 95% and 1 min at 105% FTP, 6 min recoveries.",
            Sets(3, 4, 2 * Min, 0.95, Min, 1.05, 6 * Min));
        AddSet(list, Threshold, "Over-Unders 4×9", "4 × 9 min alternating 2 min at 95% and 1 min at 110% FTP, 5 min recoveries.",
            Sets(4, 3, 2 * Min, 0.95, Min, 1.10, 5 * Min));
        AddSet(list, Threshold, "Threshold 4×10", "4 × 10 min at 98% FTP, 5 min recoveries.",
            Intervals(4, 10 * Min, 0.98, 5 * Min));
        AddSet(list, Threshold, "Threshold 3×15", "3 × 15 min at 97% FTP, 6 min recoveries.",
            Intervals(3, 15 * Min, 0.97, 6 * Min));
        AddSet(list, Threshold, "Threshold 40", "One continuous 40 min block at 95% FTP.",
            new[] { Steady(40 * Min, 0.95) });
        AddSet(list, Threshold, "Threshold 2×25", "2 × 25 min at 95% FTP, 8 min recovery.",
            Intervals(2, 25 * Min, 0.95, 8 * Min));
        AddSet(list, Threshold, "Threshold 3×20", "3 × 20 min at 95% FTP, 7 min recoveries.",
            Intervals(3, 20 * Min, 0.95, 7 * Min));
        AddSet(list, Threshold, "Threshold 2×30", "2 × 30 min at 95% FTP, 8 min recovery.",
            Intervals(2, 30 * Min, 0.95, 8 * Min));
        AddSet(list, Threshold, "Threshold 5×8", "5 × 8 min at 100% FTP, 4 min recoveries.",
            Intervals(5, 8 * Min, 1.00, 4 * Min));
        AddSet(list, Threshold, "Threshold 50", "One continuous 50 min block at 93% FTP.",
            new[] { Steady(50 * Min, 0.93) });
        AddSet(list, Threshold, "Over-Unders 3×15", "3 × 15 min alternating 2 min at 95% and 1 min at 105% FTP, 6 min recoveries.",
            Sets(3, 5, 2 * Min, 0.95, Min, 1.05, 6 * Min));
        AddSet(list, Threshold, "Threshold Ramps 3×10", "3 × 10 min rising from 95% to 105% FTP, 5 min recoveries.",
            RampIntervals(3, 600, 0.95, 1.05, 5 * Min));

        // ---- VO2max: aerobic capacity -------------------------------------------
        AddExpress(list, Vo2Max, "Express VO2max 4×3", "30 min session: 4 × 3 min at 112% FTP, 2:40 recoveries.",
            Intervals(4, 3 * Min, 1.12, 160));
        AddSet(list, Vo2Max, "VO2max 4×3", "4 × 3 min at 115% FTP, 3 min recoveries.",
            Intervals(4, 3 * Min, 1.15, 3 * Min));
        AddSet(list, Vo2Max, "VO2max 5×3", "5 × 3 min at 115% FTP, 3 min recoveries.",
            Intervals(5, 3 * Min, 1.15, 3 * Min));
        AddSet(list, Vo2Max, "VO2max 8×2", "8 × 2 min at 120% FTP, 2 min recoveries.",
            Intervals(8, 2 * Min, 1.20, 2 * Min));
        AddSet(list, Vo2Max, "VO2max 6×3", "6 × 3 min at 118% FTP, 3 min recoveries.",
            Intervals(6, 3 * Min, 1.18, 3 * Min));
        AddSet(list, Vo2Max, "VO2max 4×4", "4 × 4 min at 112% FTP, 4 min recoveries.",
            Intervals(4, 4 * Min, 1.12, 4 * Min));
        AddSet(list, Vo2Max, "VO2max 5×4", "5 × 4 min at 112% FTP, 4 min recoveries.",
            Intervals(5, 4 * Min, 1.12, 4 * Min));
        AddSet(list, Vo2Max, "VO2max 6×4", "6 × 4 min at 110% FTP, 4 min recoveries.",
            Intervals(6, 4 * Min, 1.10, 4 * Min));
        AddSet(list, Vo2Max, "VO2max 7×3", "7 × 3 min at 115% FTP, 3 min recoveries.",
            Intervals(7, 3 * Min, 1.15, 3 * Min));
        AddSet(list, Vo2Max, "VO2max 4×5", "4 × 5 min at 108% FTP, 5 min recoveries.",
            Intervals(4, 5 * Min, 1.08, 5 * Min));
        AddSet(list, Vo2Max, "VO2max 5×5", "5 × 5 min at 108% FTP, 5 min recoveries.",
            Intervals(5, 5 * Min, 1.08, 5 * Min));
        AddSet(list, Vo2Max, "VO2max 6×5", "6 × 5 min at 106% FTP, 4 min recoveries.",
            Intervals(6, 5 * Min, 1.06, 4 * Min));
        AddSet(list, Vo2Max, "VO2max 30/30", "3 sets of 8 × 30 s at 125% FTP with 30 s easy, 5 min between sets.",
            Sets(3, 8, 30, 1.25, 30, 0.50, 5 * Min));
        AddSet(list, Vo2Max, "VO2max 40/20", "3 sets of 10 × 40 s at 120% FTP with 20 s easy, 5 min between sets.",
            Sets(3, 10, 40, 1.20, 20, 0.50, 5 * Min));
        AddSet(list, Vo2Max, "VO2max 30/15", "3 sets of 13 × 30 s at 120% FTP with 15 s easy, 3 min between sets.",
            Sets(3, 13, 30, 1.20, 15, 0.50, 3 * Min));
        AddSet(list, Vo2Max, "VO2max 3×6", "3 × 6 min at 106% FTP, 5 min recoveries.",
            Intervals(3, 6 * Min, 1.06, 5 * Min));
        AddSet(list, Vo2Max, "VO2max 10×2", "10 × 2 min at 118% FTP, 2 min recoveries.",
            Intervals(10, 2 * Min, 1.18, 2 * Min));
        AddSet(list, Vo2Max, "VO2max Hard Starts 5×4", "5 × 4 min at 110% FTP, each starting with 30 s at 150%; 4 min recoveries.",
            Enumerable.Range(0, 5)
                .SelectMany(i => (new[] { Steady(30, 1.50), Steady(210, 1.10) })
                    .Concat(i < 4 ? new[] { Steady(4 * Min, 0.50) } : Array.Empty<Step>()))
                .ToArray());

        // ---- Anaerobic capacity: 120-140%, around a minute -----------------------
        AddExpress(list, Anaerobic, "Express Anaerobic 6×1", "30 min session: 6 × 1 min at 130% FTP, 2:48 recoveries.",
            Intervals(6, 1 * Min, 1.30, 168));
        AddSet(list, Anaerobic, "Anaerobic 6×1", "6 × 1 min at 130% FTP, 3 min recoveries.",
            Intervals(6, 1 * Min, 1.30, 3 * Min));
        AddSet(list, Anaerobic, "Anaerobic 8×1", "8 × 1 min at 130% FTP, 3 min recoveries.",
            Intervals(8, 1 * Min, 1.30, 3 * Min));
        AddSet(list, Anaerobic, "Anaerobic 10×1", "10 × 1 min at 125% FTP, 2 min recoveries.",
            Intervals(10, 1 * Min, 1.25, 2 * Min));
        AddSet(list, Anaerobic, "Anaerobic 8×45s", "8 × 45 s at 140% FTP, 3 min recoveries.",
            Intervals(8, 45, 1.40, 3 * Min));
        AddSet(list, Anaerobic, "Anaerobic 6×90s", "6 × 90 s at 125% FTP, 4 min recoveries.",
            Intervals(6, 90, 1.25, 4 * Min));
        AddSet(list, Anaerobic, "Anaerobic 5×2", "5 × 2 min at 125% FTP, 4 min recoveries.",
            Intervals(5, 2 * Min, 1.25, 4 * Min));
        AddSet(list, Anaerobic, "Anaerobic 6×2", "6 × 2 min at 120% FTP, 4 min recoveries.",
            Intervals(6, 2 * Min, 1.20, 4 * Min));
        AddSet(list, Anaerobic, "Anaerobic 2×6×1", "2 sets of 6 × 1 min at 130% FTP with 1 min easy, 8 min between sets.",
            Sets(2, 6, 1 * Min, 1.30, 1 * Min, 0.45, 8 * Min));
        AddSet(list, Anaerobic, "Sprints 10×30s", "10 × 30 s at 150% FTP, 2:30 recoveries.",
            Intervals(10, 30, 1.50, 150));
        AddSet(list, Anaerobic, "Tabata 2×8", "2 sets of 8 × 20 s at 170% FTP with 10 s easy, 8 min between sets.",
            Sets(2, 8, 20, 1.70, 10, 0.40, 8 * Min));
        AddSet(list, Anaerobic, "Anaerobic 4×3", "4 × 3 min at 120% FTP, 5 min recoveries.",
            Intervals(4, 3 * Min, 1.20, 5 * Min));
        AddSet(list, Anaerobic, "Anaerobic 3×4×30s", "3 sets of 4 × 30 s at 160% FTP with 90 s easy, 6 min between sets.",
            Sets(3, 4, 30, 1.60, 90, 0.50, 6 * Min));
        AddSet(list, Anaerobic, "Attack & Hold 6×3:30", "6 × 30 s at 150% FTP straight into 3 min at 95% FTP, 4 min recoveries.",
            Enumerable.Range(0, 6)
                .SelectMany(i => (new[] { Steady(30, 1.50), Steady(180, 0.95) })
                    .Concat(i < 5 ? new[] { Steady(4 * Min, 0.50) } : Array.Empty<Step>()))
                .ToArray());

        // ---- Sprint: short maximal efforts ----------------------------------------
        AddExpress(list, Sprint, "Express Sprints 8×15s", "30 min session: 8 × 15 s at 200% FTP, about 2:30 recoveries.",
            Intervals(8, 15, 2.00, 154));
        AddSet(list, Sprint, "Sprints 6×15s", "6 × 15 s at 200% FTP, 4:45 recoveries.",
            Intervals(6, 15, 2.00, 285));
        AddSet(list, Sprint, "Sprints 8×10s", "8 × 10 s at 250% FTP, 3:50 recoveries.",
            Intervals(8, 10, 2.50, 230));
        AddSet(list, Sprint, "Sprints 12×20s", "12 × 20 s at 170% FTP, 2:40 recoveries.",
            Intervals(12, 20, 1.70, 160));
        AddSet(list, Sprint, "Sprint Sets 3×5×10s", "3 sets of 5 × 10 s at 220% FTP with 50 s easy, 5 min between sets.",
            Sets(3, 5, 10, 2.20, 50, 0.50, 5 * Min));
        AddSet(list, Sprint, "Sprints 10×8s", "10 × 8 s at 250% FTP, 3 min recoveries.",
            Intervals(10, 8, 2.50, 3 * Min));
        AddSet(list, Sprint, "Sprints 6×20s", "6 × 20 s at 180% FTP, 5 min recoveries.",
            Intervals(6, 20, 1.80, 5 * Min));
        AddSet(list, Sprint, "Sprint Sets 2×6×12s", "2 sets of 6 × 12 s at 210% FTP with 48 s easy, 6 min between sets.",
            Sets(2, 6, 12, 2.10, 48, 0.50, 6 * Min));

        var duplicate = list.GroupBy(w => w.Name).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException("Duplicate workout name: " + duplicate.Key);
        return list;
    }

}

/*
 * Builds a fixed catalogue of running workouts once, when the class is first used, and exposes it
 * as a list, a set of category names, a lookup by id and a JSON export. Build creates each family
 * of workouts from a table of parameters through its local Add helper. Add formats the name and
 * description, and their L.PolishText variants, with the same arguments. Repeat and
 * WithWarmUpAndCoolDown put together the step sequences. Static initializers run in the order they
 * are written, so All must be declared before Categories and ById, which both read it.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FtpBuilder;

public static class RunWorkoutLibrary
{
    public static IReadOnlyList<RunWorkout> All { get; } = Build();
    /// <summary>
    /// Each family adds many workouts under one category, so Distinct collapses those into one
    /// entry per category.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } = All.Select(w => w.Category).Distinct().ToArray();

    /// <summary>
    /// ToDictionary throws on a duplicate key. A repeated id would therefore make the class fail to
    /// initialize. The parameter tuples in each family are currently all distinct.
    /// </summary>
    private static readonly Dictionary<string, RunWorkout> ById = All.ToDictionary(w => w.Id);

    /// <summary>
    /// The null check is needed because Dictionary.TryGetValue throws on a null key. An unknown id
    /// returns null.
    /// </summary>
    public static RunWorkout? Find(string id)
        => id is not null && ById.TryGetValue(id, out var workout) ? workout : null;

    /// <summary>
    /// Every step built here is timed, with Meters set to 0. Higher pace percentages go with easier
    /// steps, for example 100 for the threshold test effort and 185 for walking.
    /// </summary>
    private static RunStep Step(int seconds, int pace, string kind = "Run", int grade = 0)
        => new(Seconds: seconds, Meters: 0, PacePercent: pace, Grade: grade, Kind: kind);

    private static IReadOnlyList<RunWorkout> Build()
    {
        var workouts = new List<RunWorkout>();

        // The four texts share one args array. Placeholders that a text doesn't use are ignored,
        // so one description can skip some of the arguments.
        void Add(string id, string category, string name, string description,
            IEnumerable<RunStep> steps, params object[] args)
            => workouts.Add(new RunWorkout(
                id,
                "run",
                category,
                Text(name, args),
                Text(L.PolishText(name), args),
                Text(description, args),
                Text(L.PolishText(description), args),
                steps.ToArray()));

        foreach (var minutes in new[] { 20, 25, 30, 35, 40, 45, 50, 55, 60, 65 })
        {
            // The main block is minutes − 13 because WithWarmUpAndCoolDown adds 7 warm-up and 6 cool-down minutes.
            // For example, easy-20 gets a 7-minute middle and 20 minutes in total.
            Add(
                $"easy-{minutes}",
                "Easy running",
                "Easy run · {0} min",
                "Run at conversational effort. Keep the middle section even and finish feeling you could keep going.",
                WithWarmUpAndCoolDown([Step((minutes - 13) * 60, 122)], warm: 7, cool: 6),
                minutes);
        }

        foreach (var minutes in new[] { 15, 20, 25, 30, 35, 40, 45, 50 })
        {
            // The middle is minutes − 10 because warm-up and cool-down are 5 minutes each. For
            // example, recovery-15 runs a 5-minute jog. Only the inner warm-up and cool-down steps
            // use pace 145; the fixed 2-minute edge steps keep 150 and 155.
            Add(
                $"recovery-{minutes}",
                "Easy running",
                "Recovery jog · {0} min",
                "Keep this jog relaxed after a hard day. Walk the opening and closing minutes if your legs feel heavy.",
                WithWarmUpAndCoolDown([Step((minutes - 10) * 60, 139, "Run", 0)], warm: 5, cool: 5, warmPace: 145, coolPace: 145), minutes);
        }

        foreach (var minutes in new[] { 55, 60, 65, 70, 75, 80, 90, 100, 110, 120, 135, 150 })
        {
            // Runs of 90 minutes or more end the main block with 15 minutes at pace 115. For
            // long-90 the main block is 55 minutes at 124 plus 15 at 115, and the default 12 + 8
            // minutes bring the total to 90. For long-55 it is 35 minutes at 124 with no final
            // block.
            var finalEasyMinutes = minutes >= 90 ? 15 : 0;
            var main = new[] { Step((minutes - 20 - finalEasyMinutes) * 60, 124) }
                .Concat(finalEasyMinutes == 0
                    ? Array.Empty<RunStep>()
                    : new[] { Step(finalEasyMinutes * 60, 115) });
            Add(
                $"long-{minutes}",
                "Long runs",
                "Long run · {0} min",
                finalEasyMinutes == 0
                    ? "Keep a conversational pace throughout. Start gently and keep the effort steady on rolling terrain."
                    : "Keep the bulk of the run easy. Lift to a steady aerobic pace for the last 15 minutes before cooling down. Practise your race fuelling.",
                WithWarmUpAndCoolDown(main, warm: 12, cool: 8),
                minutes);
        }

        // Each tuple is (rounds, work minutes, recovery minutes), and the default 12/8 warm-up and
        // cool-down are used. For tempo-3x5 that is 20 + 3×5 + 2×2 = 39 minutes, since Repeat
        // leaves out the recovery after the last effort.
        foreach (var (rounds, minutes, recoveryMinutes) in new[]
        {
            (2, 6, 2), (3, 5, 2), (2, 8, 3), (3, 6, 2), (2, 10, 3),
            (3, 8, 3), (2, 12, 3), (3, 10, 3), (2, 16, 4), (3, 12, 3)
        })
        {
            Add(
                $"tempo-{rounds}x{minutes}",
                "Tempo runs",
                "Tempo · {0} × {1} min",
                "Run {0} × {1} min at a controlled tempo with {2} min of easy jogging between efforts. You should be able to speak in short phrases.",
                WithWarmUpAndCoolDown(Repeat(rounds, Step(minutes * 60, 108), Step(recoveryMinutes * 60, 135, "Recovery"))),
                rounds, minutes, recoveryMinutes);
        }

        foreach (var (rounds, minutes, recoveryMinutes) in new[]
        {
            (4, 3, 1), (5, 3, 1), (4, 4, 1), (3, 6, 2), (4, 5, 2),
            (5, 5, 2), (3, 8, 2), (4, 7, 2), (3, 10, 3), (2, 16, 3),
            (4, 8, 2), (3, 12, 3)
        })
        {
            Add(
                $"threshold-{rounds}x{minutes}",
                "Threshold runs",
                "Threshold · {0} × {1} min",
                "Run {0} × {1} min near threshold with {2} min of easy jogging between efforts. Match the first and last repetitions.",
                WithWarmUpAndCoolDown(Repeat(rounds, Step(minutes * 60, 101), Step(recoveryMinutes * 60, 138, "Recovery")), 15, 10),
                rounds, minutes, recoveryMinutes);
        }

        foreach (var (rounds, seconds, recoverySeconds) in new[]
        {
            (6, 60, 75), (8, 60, 75), (6, 90, 90), (8, 90, 90),
            (5, 120, 120), (6, 120, 120), (7, 120, 120), (5, 150, 120),
            (6, 150, 150), (5, 180, 150), (6, 180, 150), (5, 240, 180)
        })
        {
            // Efforts of 90 seconds or less run at 89 and longer ones at 92.
            Add(
                $"vo2-{rounds}x{seconds}",
                "VO2max runs",
                "VO2max · {0} × {1} s",
                "Run {0} × {1} s hard with {2} s of easy jogging between efforts. Start under control and aim for even repetitions.",
                WithWarmUpAndCoolDown(Repeat(rounds, Step(seconds, seconds <= 90 ? 89 : 92), Step(recoverySeconds, 142, "Recovery")), 16, 10),
                rounds, seconds, recoverySeconds);
        }

        foreach (var (rounds, seconds, grade) in new[]
        {
            (5, 30, 3), (6, 30, 4), (8, 30, 4), (6, 45, 4), (8, 45, 4),
            (6, 60, 5), (8, 60, 5), (10, 60, 5), (6, 90, 5), (8, 90, 5)
        })
        {
            // The grade goes only on the Uphill step. Each recovery lasts the effort time plus 45
            // seconds, for example 75 seconds after a 30-second hill.
            Add(
                $"hill-{rounds}x{seconds}",
                "Hill repeats",
                "Hill repeats · {0} × {1} s",
                "Run {0} × {1} s uphill at {2}% grade. Keep steps short and jog easily on the flat or downhill between efforts.",
                WithWarmUpAndCoolDown(Repeat(rounds, Step(seconds, 116, "Uphill", grade), Step(seconds + 45, 145, "Recovery")), 15, 10),
                rounds, seconds, grade);
        }

        foreach (var (count, seconds) in new[]
        {
            (4, 15), (5, 15), (6, 15), (8, 15), (4, 20), (5, 20),
            (6, 20), (8, 20), (10, 20), (8, 25)
        })
        {
            // Ten minutes at pace 125 come before the strides. The last stride goes straight into
            // the cool-down.
            Add(
                $"strides-{count}x{seconds}",
                "Strides",
                "Easy run with {0} × {1} s strides",
                "After an easy run, do {0} × {1} s of relaxed strides. Accelerate smoothly, stay tall and jog easily for 75 seconds between strides.",
                WithWarmUpAndCoolDown(new[] { Step(600, 125) }
                    .Concat(Repeat(count, Step(seconds, 86, "Stride"), Step(75, 145, "Recovery"))), 10, 7),
                count, seconds);
        }

        foreach (var (rounds, work, recovery) in new[]
        {
            (6, 30, 90), (8, 30, 90), (6, 45, 90), (8, 45, 90), (6, 60, 90),
            (8, 60, 90), (8, 75, 75), (7, 90, 75), (8, 90, 60), (7, 120, 60),
            (6, 180, 60), (5, 240, 60)
        })
        {
            // This family skips WithWarmUpAndCoolDown and uses 5-minute walks at each end instead.
            // Passing true makes every run end with a walk. For run-walk-6x30 that is 300 + 6×(30
            // + 90) + 300 = 1320 seconds.
            Add(
                $"run-walk-{rounds}x{work}",
                "Run-walk",
                "Run-walk · {0} × {1} s run",
                "Walk to warm up, then alternate {1} s of gentle jogging with {2} s of walking for {0} rounds. Finish with an easy walk.",
                new[] { Step(300, 185, "Walk", 0) }
                    .Concat(Repeat(rounds, Step(work, 138), Step(recovery, 185, "Walk"), true))
                    .Append(Step(300, 190, "Walk", 0)),
                rounds, work, recovery);
        }

        // Two 30-second strides with recoveries come before the 30-minute effort at pace 100. No
        // args are passed, so the texts are formatted with an empty array.
        Add(
            "test-30-min",
            "Running tests",
            "30-minute threshold test",
            "After warming up, run 30 minutes at your best even effort. Use the average pace of the full 30-minute effort as your threshold pace.",
            WithWarmUpAndCoolDown([
                Step(30, 94, "Stride", 0), Step(90, 137, "Recovery", 0),
                Step(30, 94, "Stride", 0), Step(120, 135, "Recovery", 0),
                Step(1800, 100, "Test effort", 0)
            ], 15, 10));
        // The test effort is set by distance, with Seconds 0 and Meters 5000. The positional
        // arguments follow the order that Step names.
        Add(
            "test-5-km",
            "Running tests",
            "5 km threshold test",
            "After warming up, run 5 km at your best even effort. Your threshold pace is about 6% slower than your average 5 km pace.",
            WithWarmUpAndCoolDown([
                Step(30, 94, "Stride", 0), Step(90, 137, "Recovery", 0),
                Step(30, 94, "Stride", 0), Step(120, 135, "Recovery", 0),
                new RunStep(0, 5000, 94, 0, "Test effort")
            ], 15, 10));

        return workouts.AsReadOnly();
    }

    /// <summary>
    /// This is a lazy iterator and yields nothing when count is 0. With count 3 it yields work,
    /// recovery, work, recovery, work. With finishWithRecovery set it also yields a final recovery.
    /// </summary>
    private static IEnumerable<RunStep> Repeat(int count, RunStep work, RunStep recovery,
        bool finishWithRecovery = false)
    {
        for (var i = 0; i < count; i++)
        {
            yield return work;
            if (i < count - 1 || finishWithRecovery) yield return recovery;
        }
    }

    /// <summary>
    /// The invariant culture keeps number formatting the same whatever the machine's culture is.
    /// </summary>
    private static string Text(string text, object[] args)
        => string.Format(CultureInfo.InvariantCulture, text, args);

    /// <summary>
    /// warm and cool are total minutes, including a fixed 2-minute first step and a fixed 2-minute
    /// last step, so both need to be at least 2. With the defaults this gives 2 minutes at 150, 10
    /// at 129, the main steps, 6 at 135 and 2 at 155.
    /// </summary>
    internal static IEnumerable<RunStep> WithWarmUpAndCoolDown(
        IEnumerable<RunStep> main,
        int warm = 12,
        int cool = 8,
        int warmPace = 129,
        int coolPace = 135,
        int startPace = 150)
        => new[] { Step(120, startPace, "Warm-up", 0), Step((warm - 2) * 60, warmPace, "Warm-up", 0) }
            .Concat(main)
            .Concat([Step((cool - 2) * 60, coolPace, "Cool-down", 0), Step(120, 155, "Cool-down", 0)]);

    public static string ToJson()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        return "[\n" + string.Join(",\n",
            All.Select(w => JsonSerializer.Serialize(
                new { w.Id, w.Sport, w.Category, w.Name, w.NamePl, w.Description, w.DescriptionPl, w.Steps },
                options))) + "\n]\n";
    }

    public const string FileName = "run-workouts.json";
}

/*
 * Builds the app's reference outputs and runs its self-test. Golden maps file names to exact
 * bytes: library summaries, plans, sample .zwo/.fit/.ics exports and other JSON summaries.
 * MakeTestData writes that map to a folder, and GoldenUpToDate compares it byte for byte with
 * tests/golden. Run executes the named checks in list order, each in English. It collects their
 * messages from the shared Failures list, writes a report and returns an exit code. The remaining
 * methods check the library, .zwo parsing, export details, the plan generator and plan helpers.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace FtpBuilder;

public static partial class SelfTest
{
    /// <summary>Everything that must not change by accident: the workout library, every plan and a sample of exports.</summary>
    static Dictionary<string, byte[]> Golden()
    {
        // Golden sets English and leaves it set; Run puts the caller's language back after all
        // checks.
        L.Language = "en";
        var files = new Dictionary<string, byte[]>();
        // Without a byte order mark, so a file starts with its JSON or XML and the byte comparison
        // against tests/golden is not thrown off by three extra bytes.
        var enc = new UTF8Encoding(false);

        // One number per workout is enough to catch a change to a duration, a target or the load.
        files["workouts.json"] = enc.GetBytes(JsonSerializer.Serialize(
            WorkoutLibrary.All.Select(w => new { w.Name, w.Tss, IF = Math.Round(w.IntensityFactor, 6), w.Total }),
            Indented) + "\n");

        // Only week labels and the names on the days: every interval is already in workouts.json.
        files["plans.json"] = enc.GetBytes(JsonSerializer.Serialize(
            PlanLibrary.All.Select(t => t.Plan).Concat(ExtraRequests().Select(PlanGenerator.Generate))
                           .Select(p => new { p.Name, Weeks = p.Weeks.Select(w => new { w.Label, w.Days }) }), Indented) + "\n");

        // A few workouts exported, so that a change to either the binary writer or the step maths shows.
        foreach (var name in SampleWorkouts)
        {
            // First throws if a sample name is no longer in the library; under Run that shows as
            // the golden check crashing.
            var w = WorkoutLibrary.All.First(x => x.Name == name);
            // The .zwo text goes through the same encoder, while the .fit export is already bytes
            // and is stored as it is.
            files[Export.FileName(name, ".zwo")] = enc.GetBytes(Export.Zwo(w));
            files[Export.FileName(name, ".fit")] = Export.Fit(w, FixedTime);
        }

        // Race plans. Every date is a parameter, and the generator is pure, so the output does not contain today's date.
        files["race-plans.json"] = enc.GetBytes(JsonSerializer.Serialize(
            RacePlansGolden(), Indented) + "\n");

        // Other plans. It contains no status, completion time or device, so it does not depend on today's date or progress.
        files["sport-plans.json"] = enc.GetBytes(JsonSerializer.Serialize(
            SportPlansGolden(), Indented) + "\n");
        // Unlike the other files this one uses camelCase property names, so removing the option
        // changes every key and the golden file with it.
        files["coach-plan-edits.json"] = enc.GetBytes(JsonSerializer.Serialize(
            CoachPlanEditsGolden(), new JsonSerializerOptions(Indented) { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) + "\n");

        // Everything the timed sessions do is decided from these numbers.
        files["intervals.json"] = enc.GetBytes(JsonSerializer.Serialize(
            IntervalGolden(), IntervalJson) + "\n");

        // Like the files before it, this ends with a newline, which is part of the bytes that are
        // compared.
        files["training-load.json"] = enc.GetBytes(JsonSerializer.Serialize(TrainingLoadGolden(), Indented) + "\n");

        // Pace, distance and training load every pace-based running session works out.
        files["run-load.json"] = enc.GetBytes(JsonSerializer.Serialize(RunLoadGolden(), Indented) + "\n");
        // Built by its own golden helper, so what it contains is decided there, not here.
        files["run-plan-completion.json"] = enc.GetBytes(JsonSerializer.Serialize(RunCompletionGolden(), Indented) + "\n");

        // Every running session at three thresholds, so a change to pace, distance or training load shows.
        files["run-workouts.json"] = enc.GetBytes(JsonSerializer.Serialize(
            RunWorkoutLibrary.All.Select(w => new
            {
                w.Id,
                Values = new[] { 240, 313, 450 }.Select(threshold => new
                {
                    Threshold = threshold, Duration = w.Duration(threshold), Distance = Math.Round(w.Distance(threshold), 6), Load = w.Load(threshold)
                })
            }), Indented) + "\n");

        // A few running sessions exported, so that a change to the binary writer, the pace arithmetic or the file shows.
        foreach (var id in new[] { "hill-8x60", "run-walk-6x30", "test-30-min", "test-5-km" })
        {
            // Single throws when an id is missing or appears twice, so a duplicate id also stops
            // the golden build.
            var w = RunWorkoutLibrary.All.Single(r => r.Id == id);
            // Both files of a session use the same threshold, so the .fit and .zwo exports
            // describe the same paces.
            files[id + ".fit"] = Export.Fit(w, threshold: 313, time: FixedTime);
            files[id + ".zwo"] = enc.GetBytes(Export.Zwo(w, threshold: 313));
        }
        // Without a threshold.
        files["recovery-30-open.fit"] = Export.Fit(RunWorkoutLibrary.All.Single(w => w.Id == "recovery-30"), time: FixedTime);

        // The summary of the next sessions. It takes the date as a parameter, so it does not contain today's date.
        files["dashboard.json"] = enc.GetBytes(JsonSerializer.Serialize(DashboardGolden(), Indented) + "\n");
        // The lookup turns a day's workout name into the library workout, giving null for a name
        // not in the library.
        files["plan.ics"] = enc.GetBytes(Export.Ics(IcsPlan(), n => WorkoutLibrary.All.FirstOrDefault(w => w.Name == n), FixedTime));
        // Keys are file names; assigning an existing key replaces the earlier bytes, so each name
        // appears once in the result.
        return files;
    }

    /// <summary>Turns the builder's reference data into files, which are copied into tests/golden.</summary>
    public static void MakeTestData(string folder)
    {
        // Does nothing if the folder exists; files with the same names are overwritten and other
        // files in it are left as they are.
        Directory.CreateDirectory(folder);
        foreach (var (name, content) in Golden())
            File.WriteAllBytes(Path.Combine(folder, name), content);
    }

    /// <summary>
    /// Returns 0 when no check added a failure and 1 otherwise; repository is the root the file
    /// checks resolve against, report the path of the text summary.
    /// </summary>
    public static int Run(string repository, string report)
    {
        // Kept so that the language the app was using is back once the checks are done.
        var before = L.Language;
        // Each entry pairs the label printed in the report with the action that runs; the list
        // order is the run order.
        var checks = new List<(string Name, Action Run)>
        {
            ("race plan taper and recovery", RacePlans),
            ("two devices editing a race", RaceEditConflict),
            ("reference data in tests/golden", () => GoldenUpToDate(Path.Combine(repository, "tests", "golden"))),
            ("shared/workouts.json", () => Check(File.Exists(Path.Combine(repository, "shared/workouts.json"))
                                             && File.ReadAllText(Path.Combine(repository, "shared/workouts.json")).Replace("\r\n", "\n") == WorkoutLibrary.ToJson(),
                                       "shared/workouts.json is out of date: run FTPBuilder.exe --make-library shared/workouts.json")),
            ("web copy of the library", () => Check(File.Exists(Path.Combine(repository, "web", "workouts.json"))
                                             && File.ReadAllText(Path.Combine(repository, "web", "workouts.json")) == File.ReadAllText(Path.Combine(repository, "shared/workouts.json")),
                                       "web/workouts.json differs from shared/workouts.json: copy it")),
            ("workout library", Library),
            ("running workout library and export", () => RunningWorkouts(repository)),
            ("running workout event batches", RunningWorkoutEvents),
            (".zwo reading", ZwoReading),
            ("export round trip", () => { foreach (var f in ExportCheck.Run()) Failures.Add(f); _checks++; }),
            ("export details", ExportDetails),
            ("plan generator", Generator),
            ("plan helpers", PlanHelpers),
            ("lighter sessions", Lighter),
            ("completion of planned sessions", Completions),
            ("fitness, fatigue and form", FitnessSeries),
            ("running load and sport-specific completion", RunningLoad),
            ("plans with running: rules", SportPlanRules),
            ("plans with running: format, calendar and completion", SportPlanFormat),
            ("plans with running: coach context and rest", SportPlanCoach),
            ("plans with running: usage events", SportPlanEvents),
            ("interval analysis", Intervals),
            ("interval countdown sounds", IntervalCountdown),
            ("saved interval report display", IntervalDisplay),
            ("training zones", ZonesTest),
            ("recovery data", RecoveryTest),
            ("Polish texts", Texts),
            ("account required", AccountRequired),
            ("usage events batch and respect the device switch", UsageEvents),
            ("coach memory usage events", CoachMemoryUsage),
            ("usage event fields use the shared contract", () => UsageContract(repository)),
            ("usage drains at sign-out and drops errors from an old session", UsageAcrossSignOut),
            ("sign-out clears account data", SignOutClearsData),
            ("account ownership and cleanup retry", AccountOwnershipAndCleanup),
            ("recordings follow their account", RecordingsFollowOwner),
            ("sign-out edge cases", SignOutEdgeCases),
            ("rides from Strava through the account", StravaRides),
        };

        // The header needs the final totals, so the lines are gathered first and the header is put
        // in front at the end.
        var text = new StringBuilder();
        foreach (var (name, run) in checks)
        {
            // Failures is shared by all checks, so the entries added after this index are the ones
            // this check produced.
            var start = Failures.Count;
            // Reset before each check so a check that switches language cannot change the texts
            // the next one compares.
            L.Language = "en";
            // A thrown exception becomes one failure line, and the remaining checks still run.
            try { run(); }
            catch (Exception ex) { Failures.Add($"{name}: crashed – {ex.GetType().Name}: {ex.Message}"); }
            // "OK" is padded to four characters so both results line up with the check names.
            text.AppendLine($"{(Failures.Count == start ? "OK  " : "FAIL")}  {name}");
            // The report shows at most 15 messages per check, while the totals in the header count
            // all of them.
            foreach (var f in Failures.Skip(start).Take(15)) text.AppendLine("        " + f);
        }
        L.Language = before;
        // _checks is counted by the checks themselves, as the export round trip does by hand, so
        // it can differ from the number of entries in the list.
        text.Insert(0, $"FTPBuilder self-test: {_checks} checks, {Failures.Count} failed\n\n");
        File.WriteAllText(report, text.ToString());
        // Exit code 1 for any failure lets a script treat the run as failed.
        return Failures.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Only files Golden makes are compared: a missing or changed file fails, while extra files in
    /// the folder are ignored.
    /// </summary>
    static void GoldenUpToDate(string folder)
    {
        foreach (var (name, content) in Golden())
        {
            var file = Path.Combine(folder, name);
            // Compares raw bytes, so line endings, a byte order mark or a trailing newline count
            // as differences.
            Check(File.Exists(file) && File.ReadAllBytes(file).AsSpan().SequenceEqual(content),
                  "tests/golden/" + name + " differs from what this app makes – if the change is intended run FTPBuilder.exe --make-test-data tests/golden");
        }
    }

    /// <summary>
    /// Checks invariants that the whole library has to keep, then two hand-worked training load
    /// values.
    /// </summary>
    static void Library()
    {
        var all = WorkoutLibrary.All;
        Check(all.Count >= 400, $"only {all.Count} workouts");
        // If two workouts share a name, the distinct count is smaller than the total and the check
        // fails.
        Equal(all.Count, all.Select(w => w.Name).Distinct().Count(), "workout names are unique");

        foreach (var w in all)
        {
            Check(WorkoutLibrary.Categories.Contains(w.Category), w.Name + ": unknown category " + w.Category);
            Check(w.Steps.Count > 0 && w.Steps.All(s => s.Duration > 0), w.Name + ": empty step");
            // && binds tighter than ||, so a free step passes as it is and every other step needs
            // both targets in (0, 2.5].
            Check(w.Steps.All(s => s.Free || s.Start > 0 && s.Start <= 2.5 && s.End > 0 && s.End <= 2.5), w.Name + ": target outside 0–250% FTP");
            // Only the ramp test may have no training load.
            Check(w.RampTest || w.Tss > 0, w.Name + ": no training load");
            Check(w.Description.Length > 0, w.Name + ": no description");
            Check(L.Description(w).Length > 0, w.Name + ": no displayed description");
        }
        // Exactly one workout may be the ramp test, and it must carry that name, since plans place
        // it by name.
        Check(all.Count(w => w.RampTest) == 1 && all.First(w => w.RampTest).Name == "Ramp Test",
              "exactly one ramp test, called Ramp Test");
        foreach (var family in new[] { "steady", "waves", "progressive", "tempofinish", "sprints", "recovery" })
            Check(all.Any(w => w.Family == family), "no endurance ride of shape " + family);
        Check(all.Any(w => w.Family == "steady" && w.Total >= 5 * 3600), "no 5-hour steady ride");

        // The expected numbers fit hours × IF² × 100: one hour at 1.0 gives 1 × 1 × 100 = 100.
        var hour = new Workout("x", "", [new Step(3600, 1, 1)]);
        Equal(100, hour.Tss, "1 h at FTP: TSS");
        Check(Math.Abs(hour.IntensityFactor - 1) < 1e-9, "1 h at FTP: IF 1");
        // 0.5 h × 0.5² × 100 = 12.5, which rounds to the even 12.
        var half = new Workout("x", "", [new Step(1800, 0.5, 0.5)]);
        Equal(12, half.Tss, "30 min at 50%: TSS 12.5, rounded to even as Math.Round does");
    }

    /// <summary>
    /// The sample file mixes every segment kind with awkward input: padded name, reversed warm-up
    /// and cool-down powers, a decimal comma and a zero-length step.
    /// </summary>
    static void ZwoReading()
    {
        var xml = """
            <workout_file><name> My test </name><description>d</description><workout>
              <Warmup Duration="300" PowerLow="0.75" PowerHigh="0.25"/>
              <SteadyState Duration="60" Power="0,9"/>
              <IntervalsT Repeat="3" OnDuration="30" OffDuration="15" OnPower="1.2" OffPower="0.5"/>
              <FreeRide Duration="120"/>
              <Cooldown Duration="200" PowerLow="0.3" PowerHigh="0.6"/>
              <SteadyState Duration="0" Power="1"/>
            </workout></workout_file>
            """;
        var w = Zwo.Parse(xml, "fallback");
        Equal("My test", w.Name, "name is trimmed");
        // Warm-up 1, steady 1, three repeats of on and off 6, free ride 1, cool-down 1: ten steps,
        // with the steps at index 8 and 9 being free ride and cool-down.
        Equal(10, w.Steps.Count, "steps (3 repeats = 6, zero-length step dropped)");
        // The warm-up is written from 0.75 down to 0.25, so passing means the parser puts the
        // powers in rising order.
        Check(w.Steps[0].Start < w.Steps[0].End, "a warm-up always rises");
        // Power="0,9" has to come out as 0.9, not as 9 or a parse error.
        Check(Math.Abs(w.Steps[1].Start - 0.9) < 1e-9, "decimal comma is read");
        Check(w.Steps[8].Free, "free ride");
        // The cool-down is written from 0.3 up to 0.6, so passing means the parser reverses it.
        Check(w.Steps[9].Start > w.Steps[9].End, "a cool-down always falls");
        // A file with no name element takes the name passed as the second argument.
        Equal("fallback", Zwo.Parse("<workout_file><workout><SteadyState Duration=\"60\" Power=\"1\"/></workout></workout_file>", "fallback").Name, "missing name");
        var broken = false;
        try { Zwo.Parse("<workout_file><workout/></workout_file>", "x"); } catch (InvalidDataException) { broken = true; }
        // Only InvalidDataException counts; any other exception escapes and Run records the check
        // as crashed.
        Check(broken, "a file without segments is refused");

        // Importing a running file is refused, while a saved running file still loads.
        var running = "<workout_file><sportType>run</sportType><workout><SteadyState Duration=\"60\" Power=\"1\"/></workout></workout_file>";
        broken = false;
        // The call with true as the fourth argument is the import, which must refuse the run sport
        // type; the two-argument call below must still load the same text.
        try { Zwo.Parse(running, "x", null, true); } catch (InvalidDataException) { broken = true; }
        Check(broken, "importing a running file is refused");
        Equal(1, Zwo.Parse(running, "x").Steps.Count, "a saved running file still loads");
    }

    /// <summary>
    /// Checks file names, grouping of repeats and details of the .zwo, .fit and .ics writers.
    /// </summary>
    static void ExportDetails()
    {
        Equal("Sweet Spot 4×12.zwo", Export.FileName("Sweet Spot 4×12", ".zwo"), "file name keeps ×");
        Equal("a b c.fit", Export.FileName("a/b:c", ".fit"), "file name drops path characters");
        // A name left with no usable characters falls back to "workout".
        Equal("workout.fit", Export.FileName("...", ".fit"), "empty file name");

        // An 8 × (2 min hard, 2 min easy) is one block of eight, not eight blocks of one.
        var steps = new List<Step> { new(300, 0.5, 0.7) };
        // Eighteen steps in all: a warm-up, eight on/off pairs and a cool-down, which should group
        // into three blocks.
        for (var i = 0; i < 8; i++) { steps.Add(new Step(120, 1.1, 1.1)); steps.Add(new Step(120, 0.5, 0.5)); }
        steps.Add(new Step(300, 0.6, 0.4));

        var blocks = Export.Blocks(steps);
        Equal(3, blocks.Count, "8 × on/off is one block");
        // The middle block holds the eight repeats.
        Equal(8, blocks[1].Count, "repeat count");

        var zwo = Export.Zwo(new Workout("t", "", steps));
        Check(zwo.Contains("<IntervalsT Repeat=\"8\" OnDuration=\"120\" OffDuration=\"120\" OnPower=\"1.1\" OffPower=\"0.5\"/>"),
              ".zwo writes repeats as IntervalsT");
        Check(zwo.Contains("<Warmup") && zwo.Contains("<Cooldown"), ".zwo warm-up and cool-down");
        Check(Export.Zwo(new Workout("A & <B>", "", steps)).Contains("A &amp; &lt;B&gt;"), ".zwo escapes the name");

        // FitSteps lists the warm-up, one on and one off step, a repeat step and the cool-down,
        // instead of sixteen separate steps.
        var fit = Export.FitSteps(new Workout("t", "", steps));
        Equal(5, fit.Count, "FIT steps: warm-up, on, off, repeat, cool-down");
        Equal((byte)6, fit[3].DurationType, "FIT repeat step");
        // For the repeat step, TargetValue holds the number of repeats, 8.
        Equal(8u, fit[3].TargetValue, "FIT repeat count");
        // 1.1 FTP is 110%, and ±2 gives the range 108 to 112.
        Equal((108u, 112u), (fit[1].Low, fit[1].High), "FIT steady target ±2%");

        var ics = Export.Ics(IcsPlan(), n => WorkoutLibrary.All.FirstOrDefault(w => w.Name == n), FixedTime);
        // Lengths are counted in UTF-8 bytes, not characters, so a line with multi-byte letters
        // must be folded sooner.
        Check(ics.Split("\r\n").All(l => Encoding.UTF8.GetByteCount(l) <= 75), ".ics lines are folded at 75 bytes");
        // Splitting on the marker gives one piece more than the number of events.
        Equal(IcsPlan().Sessions(), ics.Split("BEGIN:VEVENT").Length - 1, ".ics has one event per session");
    }

    /// <summary>
    /// The same plans that plans.json records: the template plans and the generated extra requests.
    /// </summary>
    static List<TrainingPlan> AllPlans() =>
        PlanLibrary.All.Select(t => t.Plan).Concat(ExtraRequests().Select(PlanGenerator.Generate)).ToList();

    static void Generator()
    {
        // Every plan: every week has the days the interface draws, every session is a workout in the library.
        foreach (var plan in AllPlans())
        {
            foreach (var week in plan.Weeks)
            {
                // The interface draws seven days a week; a null day is a rest day.
                Equal(7, week.Days.Length, plan.Name + ": days in a week");
                foreach (var day in week.Days.Where(d => d != null))
                    Check(WorkoutLibrary.All.Any(w => w.Name == day), plan.Name + ": unknown workout " + day);
                Check(week.Label.Length > 0, plan.Name + ": week without a label");
            }
            Check(plan.Name.Length > 0 && plan.Description.Length > 0, "plan name and description");
        }

        foreach (var t in PlanLibrary.All)
        {
            var plan = t.Plan;
            var request = t.Request;
            Equal(request.Weeks, plan.Weeks.Count, t.Name + ": weeks");

            // Indices of the days the rider trains; the first one must hold the ramp test, and the
            // index fails if no day is set.
            var trainingDays = Enumerable.Range(0, 7).Where(d => request.Days[d]).ToList();
            foreach (var week in plan.Weeks)
                for (var d = 0; d < 7; d++)
                    if (week.Days[d] != null)
                        Check(request.Days[d], t.Name + ": session on a day the rider does not train");

            // The plan starts with the test.
            Equal("Ramp Test", plan.Weeks[0].Days[trainingDays[0]], t.Name + ": ramp test on the first day");
            // Plans of six weeks or more must end with a week whose label starts with "Taper".
            if (request.Weeks >= 6)
                Check(plan.Weeks[^1].Label.StartsWith("Taper"), t.Name + ": last week is a taper");

            // No intervals two days running: that is not a plan but a punishment.
            foreach (var week in plan.Weeks)
            {
                // Checks pairs of neighbouring days inside one week only; a Sunday and the next
                // Monday are not compared.
                for (var i = 0; i < 6; i++)
                    Check(!(hard(i)) || !(hard(i + 1)), $"{t.Name} {week.Label}: hard sessions on {i} and {i + 1}");
                // A rest day is never hard; a named day is hard when its library workout has
                // Kind.Hard.
                bool hard(int i) => week.Days[i] is { } day && WorkoutLibrary.All.First(w => w.Name == day).Kind == Kind.Hard;
            }
        }

        // The second extra request is the event plan whose last week is checked here.
        var late = PlanGenerator.Generate(ExtraRequests().ElementAt(1));
        Equal("Event week", late.Weeks[^1].Label, "event plan ends with the event week");
        // Index 5 is the event day and must stay empty; index 6, after it, must be empty as well.
        Equal(null, late.Weeks[^1].Days[5], "nothing on the event day");
        Check(late.Weeks[^1].Days.Skip(6).All(d => d == null), "nothing after the event");

        // With all seven days free, asking for three with 5 as the second argument must keep day 5
        // among the three.
        var days = PlanGenerator.ChooseDays(new[] { true, true, true, true, true, true, true }, 3, 5);
        Equal(3, days.Count(d => d), "three days chosen");
        Check(days[5], "the long day is kept");
        // With no free day nothing is chosen, even though three were asked for.
        Equal(0, PlanGenerator.ChooseDays(new bool[7], 3, 5).Count(d => d), "no free days");
    }

    static void PlanHelpers()
    {
        // Two weeks from a Monday cover fourteen days, index 0 to 13 from the start.
        var plan = new TrainingPlan { Start = "2026-11-16", Weeks = { new PlanWeek(), new PlanWeek() } };
        Equal(new DateOnly(2026, 11, 16), plan.StartDate(), "start date");
        Equal((0, 0), plan.Locate(new DateOnly(2026, 11, 16)), "first day");
        // The fourteenth day is the last day of the second week, so it maps to (1, 6); the day
        // after and the day before give null.
        Equal((1, 6), plan.Locate(new DateOnly(2026, 11, 29)), "last day");
        Equal(null, plan.Locate(new DateOnly(2026, 11, 30)), "after the plan");
        Equal(null, plan.Locate(new DateOnly(2026, 11, 15)), "before the plan");
        // A Sunday maps back six days to the Monday that starts its week.
        Equal(new DateOnly(2026, 11, 16), PlanRepo.MondayOf(new DateOnly(2026, 11, 22)), "Monday of a Sunday");
        Equal(new DateOnly(2026, 11, 16), PlanRepo.MondayOf(new DateOnly(2026, 11, 16)), "Monday of a Monday");
        // 65 minutes is written as hours and zero-padded minutes, "1:05 h".
        Equal("1:05 h", PlanGenerator.Hours(65), "hours");
        // An empty start gives null rather than an exception.
        Equal(null, new TrainingPlan { Start = "" }.Locate(new DateOnly(2026, 1, 1)), "not started");
    }

    static void Lighter()
    {
        // Every session outside the tests has to have an easier one, otherwise "change to a lighter plan" is a lie.
        foreach (var w in WorkoutLibrary.All.Where(w => w.Category != "Tests"))
        {
            // The easier version may have no more load and may last at most 150 seconds longer
            // than the original.
            var e = PlanGenerator.Easier(w);
            Check(e.Tss <= w.Tss && e.Total <= w.Total + 150, w.Name + ": lighter version " + e.Name + " is not lighter");
        }
    }

    /// <summary>One day's ride: a share of the session, a fraction of its load. Only what these rules read is filled in.</summary>
    static Activity Ride(Workout w, double share, double load = 1, string name = "x") =>
        new(new DateOnly(2026, 1, 1), 0, name, (int)(w.Total * share), (int)Math.Round(w.IntensityFactor * 250 * load),
            "FTPBuilder");
}

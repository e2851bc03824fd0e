/*
 * Provides the self-test helpers, request fixtures and race-plan checks used around
 * PlanGenerator.Generate. Check and Equal record each assertion in a shared counter and add
 * failing descriptions to Failures without throwing, so every later check still runs. WaitForUi
 * blocks on a task while pumping a nested WPF dispatcher frame. ExtraRequests, SportRequests and
 * RaceRequests supply requests: the golden builders project them and their generated plans into
 * anonymous objects, and RacePlans asserts race handling. IcsPlan returns a library plan with a
 * fixed id, name and start.
 */
namespace FtpBuilder;

using System.Text.Json;

public static partial class SelfTest
{
    /// <summary>
    /// Counts every call to Check, passing or failing; being static, it accumulates across all
    /// checks run in the process.
    /// </summary>
    static int _checks;

    /// <summary>
    /// The counter goes up before the condition is tested, so it counts attempted assertions, and a
    /// failure is only recorded as text.
    /// </summary>
    static void Check(bool condition, string what)
    {
        _checks++;
        if (!condition) Failures.Add(what);
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so ints and strings compare by value. The message is
    /// built even when the check passes, e.g. Equal(2, 3, "two A races") records "two A races:
    /// expected 2, got 3".
    /// </summary>
    static void Equal<T>(T expected, T actual, string what) =>
        Check(EqualityComparer<T>.Default.Equals(expected, actual), $"{what}: expected {expected}, got {actual}");

    /// <summary>
    /// The cast picks the non-generic overload to do the waiting; the task has completed by then,
    /// so GetResult returns at once and rethrows the task's own exception rather than an
    /// AggregateException.
    /// </summary>
    static T WaitForUi<T>(Task<T> operation)
    {
        WaitForUi((Task)operation);
        return operation.GetAwaiter().GetResult();
    }

    static void WaitForUi(Task operation)
    {
        // A completed task needs no pumping and falls straight through to GetResult.
        if (!operation.IsCompleted)
        {
            // CurrentDispatcher is the calling thread's dispatcher, the one whose queue the nested
            // frame below pumps.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var frame = new System.Windows.Threading.DispatcherFrame();
            // The continuation runs on the thread pool because this thread is blocked inside
            // PushFrame; it posts frame.Continue = false back to the dispatcher, which ends the
            // nested loop once the task finishes.
            _ = operation.ContinueWith(
                _ => dispatcher.BeginInvoke(() => frame.Continue = false),
                TaskScheduler.Default);
            // Runs a nested message loop, so work the task queues to this dispatcher can still
            // run; calling GetResult directly here could wait forever on that work.
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        // Surfaces the task's exception or cancellation to the caller.
        operation.GetAwaiter().GetResult();
    }

    /// <summary>Additional cycling plan requests.</summary>
    public static IEnumerable<PlanRequest> ExtraRequests()
    {
        // Three riding requests. Days holds one flag per weekday index 0–6, and each LongDay is a
        // day set in Days. The last request rides only on day 5, with its EventDay on day 6, which
        // is off in Days.
        return
        [
            new()
            {
                Goal = Goal.Racing,
                Level = Level.Beginner,
                Weeks = 10,
                Days = [true, false, true, false, true, true, true],
                LongDay = 6,
                WeekdayMinutes = 45,
                LongMinutes = 150,
                CurrentHours = 3,
                RampTest = false,
            },
            new()
            {
                Goal = Goal.Climbing,
                Level = Level.Advanced,
                Weeks = 14,
                Days = [true, true, true, true, true, true, false],
                LongDay = 5,
                WeekdayMinutes = 90,
                LongMinutes = 240,
                EventDay = 5,
                EventLabel = "X",
            },
            new()
            {
                Goal = Goal.GranFondo,
                Level = Level.Intermediate,
                Weeks = 5,
                Days = [false, false, false, false, false, true, false],
                LongDay = 5,
                WeekdayMinutes = 60,
                LongMinutes = 120,
                EventDay = 6,
                EventLabel = "Y",
                CurrentHours = 1.5,
            },
        ];
    }

    /// <summary>
    /// Builds a seven-element weekday mask, true at each listed index; On(1, 3, 5) gives [false,
    /// true, false, true, false, true, false]. Indices outside 0–6 are ignored and duplicates are
    /// harmless.
    /// </summary>
    static bool[] On(params int[] days) => Enumerable.Range(0, 7).Select(d => days.Contains(d)).ToArray();

    /// <summary>Run-only and combined ride-and-run plan requests.</summary>
    public static IEnumerable<PlanRequest> SportRequests()
    {
        // An iterator, so each enumeration builds fresh request objects.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.Fitness, RunLevel = Level.Beginner, Weeks = 8,
            RunDays = On(1, 3, 5), RunLongDay = 5, RunWeekdayMinutes = 30,
            RunLongMinutes = 45, RampTest = false,
        };
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.K10, RunLevel = Level.Intermediate, Weeks = 10,
            RunDays = On(1, 2, 4, 6), RunLongDay = 6, RunWeekdayMinutes = 45,
            RunLongMinutes = 90, RunCurrentHours = 2,
        };
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.Marathon, RunLevel = Level.Advanced, Weeks = 16,
            RunDays = On(0, 1, 3, 4, 6), RunLongDay = 6, RunWeekdayMinutes = 60,
            RunLongMinutes = 150, RampTest = false,
        };
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.Half, RunLevel = Level.Intermediate, Weeks = 12,
            RunDays = On(1, 3, 5, 6), RunLongDay = 6, RunWeekdayMinutes = 50,
            RunLongMinutes = 105, EventDay = 6, EventLabel = "Z", RunCurrentHours = 3, RampTest = false,
        };
        // A single run day that is also the long-run day.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.K5, RunLevel = Level.Intermediate, Weeks = 6,
            RunDays = On(5), RunLongDay = 5, RunWeekdayMinutes = 40, RunLongMinutes = 60,
        };
        // Ride and run days here are disjoint, so no day carries both sports.
        yield return new()
        {
            Sport = "both", MainSport = "ride", Goal = Goal.Ftp, Level = Level.Intermediate, Weeks = 8,
            Days = On(1, 3, 5), LongDay = 5, WeekdayMinutes = 60, LongMinutes = 120,
            RunGoal = RunGoal.Fitness, RunLevel = Level.Beginner,
            RunDays = On(0, 2, 6), RunLongDay = 6, RunWeekdayMinutes = 30, RunLongMinutes = 45,
            RampTest = false,
        };
        yield return new()
        {
            Sport = "both", MainSport = "run", Goal = Goal.Fitness, Level = Level.Intermediate, Weeks = 12,
            Days = On(2, 5), LongDay = 5, WeekdayMinutes = 45, LongMinutes = 90,
            RunGoal = RunGoal.Half, RunLevel = Level.Intermediate,
            RunDays = On(0, 1, 3, 6), RunLongDay = 6, RunWeekdayMinutes = 45, RunLongMinutes = 100,
            RampTest = false,
        };
        // TwoSessionDays with ride and run days both set on day 5, the ride long day.
        yield return new()
        {
            Sport = "both", MainSport = "equal", Goal = Goal.Ftp, Level = Level.Advanced, Weeks = 10,
            Days = On(0, 2, 4, 5), LongDay = 5, WeekdayMinutes = 75, LongMinutes = 180,
            RunGoal = RunGoal.K10, RunLevel = Level.Advanced,
            RunDays = On(1, 3, 5, 6), RunLongDay = 6, RunWeekdayMinutes = 45, RunLongMinutes = 90,
            TwoSessionDays = true, RampTest = false,
        };
        yield return new()
        {
            Sport = "both", MainSport = "equal", Goal = Goal.Ftp, Level = Level.Intermediate, Weeks = 14,
            Days = On(1, 2, 5), LongDay = 5, WeekdayMinutes = 60, LongMinutes = 150,
            RunGoal = RunGoal.Duathlon, RunLevel = Level.Intermediate,
            RunDays = On(0, 3, 6), RunLongDay = 6, RunWeekdayMinutes = 40, RunLongMinutes = 75,
            EventDay = 5, EventLabel = "D", RampTest = false,
        };
        yield return new()
        {
            Sport = "both", MainSport = "ride", Goal = Goal.GranFondo, Level = Level.Intermediate, Weeks = 9,
            Days = On(1, 3, 5, 6), LongDay = 6, WeekdayMinutes = 60, LongMinutes = 180,
            RunGoal = RunGoal.Triathlon, RunLevel = Level.Beginner,
            RunDays = On(0, 2, 4), RunLongDay = 4, RunWeekdayMinutes = 30, RunLongMinutes = 40,
            RunCurrentHours = 1, CurrentHours = 4, RampTest = false,
        };
        // Only sports, days and weeks are set; every other field keeps its PlanRequest default.
        yield return new()
        {
            Sport = "both", MainSport = "equal",
            Days = On(0, 2, 4, 6), RunDays = On(0, 2, 6), RunLongDay = 6, Weeks = 6, RampTest = false,
        };
        // Six run days with the long run on day 4 rather than at the end of the week.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.Duathlon, RunLevel = Level.Intermediate,
            RunDays = On(0, 1, 3, 4, 5, 6), RunLongDay = 4, RunWeekdayMinutes = 30,
            RunLongMinutes = 90, Weeks = 12, RampTest = false,
        };
        // A two-week plan that also sets an event day.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.Duathlon, RunLevel = Level.Intermediate,
            RunDays = On(0, 3, 6), RunLongDay = 6, RunWeekdayMinutes = 45,
            RunLongMinutes = 90, Weeks = 2, EventDay = 2, RampTest = false,
        };
        // Weekday runs of 20 minutes against a 75-minute long run.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.K10, RunLevel = Level.Intermediate,
            RunDays = On(0, 2, 4, 6), RunLongDay = 6, RunWeekdayMinutes = 20,
            RunLongMinutes = 75, Weeks = 10, RampTest = false,
        };
        // RunCurrentHours of 0.5 is far below the hour implied by four 60-minute runs a week.
        yield return new()
        {
            Sport = "run", RunGoal = RunGoal.K10, RunLevel = Level.Intermediate,
            RunDays = On(0, 2, 4, 6), RunLongDay = 6, RunWeekdayMinutes = 60,
            RunLongMinutes = 90, RunCurrentHours = 0.5, Weeks = 12, RampTest = false,
        };
        // Ride and run days share days 1 and 3 with TwoSessionDays set, and EventDay 5 is a ride
        // day but not a run day.
        yield return new()
        {
            Sport = "both", MainSport = "run",
            Days = On(1, 3, 5), RunDays = On(1, 3, 6),
            RunLongDay = 6, TwoSessionDays = true, RunGoal = RunGoal.Half, RunLevel = Level.Intermediate,
            RunWeekdayMinutes = 50, RunLongMinutes = 90, Weeks = 8,
            EventDay = 5, RampTest = false,
        };
    }

    /// <summary>
    /// Writes an enum member's name in camel case, e.g. GranFondo becomes "granFondo" and K10
    /// becomes "k10", so the output holds plain strings.
    /// </summary>
    static string Wire<T>(T value) where T : struct, Enum =>
        JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>Each sport request together with the plan generated from it.</summary>
    static object SportPlansGolden() =>
        SportRequests()
            .Select(r =>
            {
                // Generate is called once per request; ToList below runs the whole projection as
                // soon as this method is called.
                var plan = PlanGenerator.Generate(r);
                // Each plan is reduced to its name, description and, per week, Label, Days,
                // DaySports and Days2.
                return new
                {
                    Request = new
                    {
                        r.Sport, r.MainSport, Goal = Wire(r.Goal), Level = Wire(r.Level),
                        r.Days, r.LongDay, r.WeekdayMinutes, r.LongMinutes, r.Weeks, r.RampTest,
                        r.EventDay, r.EventLabel, r.CurrentHours,
                        RunGoal = Wire(r.RunGoal), RunLevel = Wire(r.RunLevel),
                        r.RunDays, r.RunLongDay, r.RunWeekdayMinutes, r.RunLongMinutes,
                        r.RunCurrentHours, r.TwoSessionDays,
                    },
                    Plan = new
                    {
                        plan.Name,
                        plan.Description,
                        Weeks = plan.Weeks.Select(w => new { w.Label, w.Days, w.DaySports, w.Days2 }),
                    },
                };
            })
            .ToList();

    static object RacePlansGolden() =>
        RaceRequests()
            .Select(r =>
            {
                // Same shape as the sport snapshot but with a reduced request: the run goal
                // becomes only "marathon" or, for anything else, "fitness".
                var plan = PlanGenerator.Generate(r);
                // Days holds seven lists, one per weekday from SessionsOf, each session reduced to
                // Sport, Name and Second.
                return new
                {
                    Request = new
                    {
                        r.Sport, r.TwoSessionDays, r.StartDate, r.Weeks, r.EventDay, r.EventLabel,
                        Run = r.RunGoal == RunGoal.Marathon ? "marathon" : "fitness",
                        Races = r.Races.Select(race => new { race.Id, race.Name, race.Date, race.Sport, race.Kind, race.DistanceKm, race.Priority }),
                    },
                    plan.Name,
                    plan.RaceCount,
                    Weeks = plan.Weeks.Select(week => new
                    {
                        week.Label,
                        Days = Enumerable.Range(0, 7).Select(day => week.SessionsOf(day)
                            .Select(s => new { s.Sport, s.Name, s.Second })),
                    }),
                };
            })
            .ToList();

    /// <summary>
    /// Every case reads RaceRequests by position 0–7, so reordering that sequence changes which
    /// request each assertion tests.
    /// </summary>
    static void RacePlans()
    {
        // Materialised once so the indexed requests below are stable objects.
        var races = RaceRequests().ToArray();

        // Expects taper at week index 3, the event at 5 and an empty week at 6.
        var marathon = PlanGenerator.Generate(races[1]);
        Equal(2, marathon.RaceCount, "two A races");
        Equal("Taper", marathon.Weeks[3].Label, "the marathon tapers earlier than a 10 km race");
        Equal("Event week", marathon.Weeks[5].Label, "marathon week");
        Equal(0, marathon.Weeks[6].Sessions(), "first week after the marathon is rest");

        var grandFondo = PlanGenerator.Generate(races[0]);
        // Days[5] being null is what the code treats as no workout on that day.
        Equal("Recovery Spin 20", grandFondo.Weeks[1].Days[3], "easy ride before a B race");
        Check(grandFondo.Weeks[1].Days[5] == null, "race day has no competing workout");

        // C races leave the plan alone; the request is changed on a copy.
        var withC = races[0].Clone();
        // Keeps only the C-priority races, changing the clone and not races[0].
        withC.Races = withC.Races.Where(r => r.Priority == "C").ToArray();
        // The baseline is a default PlanRequest, not races[0] without its races. Zip stops at the
        // shorter plan, so extra weeks on either side go unchecked.
        Check(PlanGenerator.Generate(withC).Weeks.Zip(PlanGenerator.Generate(new()).Weeks)
            .All(week => week.First.Label == week.Second.Label && week.First.Days.SequenceEqual(week.Second.Days)),
            "a C race leaves the plan alone");

        // Two A races.
        var multi = PlanGenerator.Generate(races[3]);
        // Sessions() > 0 rules out weeks that carry a Build or Peak label but no sessions.
        Check(multi.Weeks.Take(4).Any(w => w.Label.StartsWith("Build") && w.Sessions() > 0),
            "there are build sessions before the marathon taper");
        Check(multi.Weeks.Take(5).Any(w => w.Label.StartsWith("Peak") && w.Sessions() > 0),
            "there are peak sessions before the marathon taper");
        var staggered = PlanGenerator.Generate(races[4]);
        Equal("Recovery", staggered.Weeks[1].Label, "the previous A race still has its recovery");
        // Skip(2).Take(5) looks at week indices 2–6, after the week-1 recovery.
        Check(staggered.Weeks.Skip(2).Take(5).Any(w => w.Label.StartsWith("Peak") && w.Sessions() > 0),
            "the second cycle fits peak training between recovery and taper");

        // B race: keeps the target event's name and phases.
        // Identical outside the event window.
        var noRaces = races[5].Clone();
        noRaces.Races = [];
        var target = PlanGenerator.Generate(races[5]);
        var baseline = PlanGenerator.Generate(noRaces);
        Equal(baseline.Name, target.Name, "a B race keeps the target event name");
        Check(target.Weeks.Zip(baseline.Weeks).All(week => week.First.Label == week.Second.Label),
            "a B race keeps the target event phases");
        // Walks every day of the plan: i / 7 is the week index and i % 7 the weekday. This assumes
        // both plans have at least noRaces.Weeks weeks, or the indexing throws.
        for (var i = 0; i < noRaces.Weeks * 7; i++)
        {
            var weekday = i % 7;
            // Days 9 to 14 are skipped; i = 9 is week 1, weekday 2, and i = 14 is week 2, weekday
            // 0.
            if (i < 9 || i > 14) // outside the B window
                Check(target.Weeks[i / 7].SessionsOf(weekday).SequenceEqual(
                    baseline.Weeks[i / 7].SessionsOf(weekday)), $"the target event plan is unchanged outside the B window on day {i}");
        }

        // Overlapping races.
        var overlap = PlanGenerator.Generate(races[6]);
        // Expects three races counted even though some of their dates fall outside the plan.
        Equal(3, overlap.RaceCount, "both window overlaps count even with dates outside the plan");
        Equal("Recovery", overlap.Weeks[0].Label, "the B race does not interrupt A recovery");
        // Weekdays 0–4 of the first week must have no sessions at all.
        Check(Enumerable.Range(0, 5).All(d => !overlap.Weeks[0].SessionsOf(d).Any()),
            "the first five days remain full rest");
        // ^1 is the plan's last week.
        Equal("Taper", overlap.Weeks[^1].Label,
            "taper starts before the end of the plan for the upcoming A race");

        var staggeredEvent = PlanGenerator.Generate(races[7]);
        // Week index 2 must already be the first Peak week.
        Equal("Peak 1", staggeredEvent.Weeks[2].Label,
            "the longer taper can start before the earlier A race's taper");
    }

    public static TrainingPlan IcsPlan()
    {
        // Looks the entry up by exact name; First throws if no library plan has it. Changes below
        // go to the result of Copy(), not to the library's Plan.
        var plan = PlanLibrary.All.First(t => t.Name == "FTP Builder – low volume").Plan.Copy();
        // Id, name and start are fixed so the returned plan is the same on every run.
        plan.Id = "golden";
        plan.Name = "FTP Builder – low volume";
        plan.Start = "2026-01-05";
        return plan;
    }
}

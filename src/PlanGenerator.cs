using System.Collections.Generic;
using System.Linq;

namespace FtpBuilder;

public static class PlanGenerator
{
    // ==================== PUBLIC HELPERS ====================

    public static string GoalName(Goal goal) => goal switch
    {
        Goal.Ftp => L.T("Raise my FTP"),
        Goal.Base => L.T("Build an endurance base"),
        Goal.GranFondo => L.T("Long rides and gran fondos"),
        Goal.Climbing => L.T("Climb better"),
        Goal.Racing => L.T("Racing and fast group rides"),
        _ => L.T("General fitness"),
    };

    public static string GoalHint(Goal goal) => goal switch
    {
        Goal.Ftp => L.T("Sweet spot and threshold work to lift the power you can hold for an hour."),
        Goal.Base => L.T("Mostly steady aerobic riding with some tempo – the foundation for everything else."),
        Goal.GranFondo => L.T("Long rides that grow week by week, plus tempo and sweet spot for hours in the saddle."),
        Goal.Climbing => L.T("Long sustained efforts near threshold, the kind a climb demands."),
        Goal.Racing => L.T("VO2max, anaerobic efforts and sprints for attacks and accelerations."),
        _ => L.T("A balanced mix that keeps you fit without taking over your week."),
    };

    public static string LevelName(Level level) => level switch
    {
        Level.Beginner => L.T("New to structured training"),
        Level.Intermediate => L.T("Training regularly"),
        _ => L.T("Experienced"),
    };

    public static string LevelHint(Level level) => level switch
    {
        Level.Beginner => L.T("Less than a year of regular riding, or coming back after a long break."),
        Level.Intermediate => L.T("You ride most weeks and have done interval sessions before."),
        _ => L.T("Several seasons of structured training; you handle three hard sessions a week."),
    };

    // The three categories of key sessions for a goal and phase, hardest one first.
    internal enum Phase { Base, Build, Peak }

    internal static string[] KeyCategories(Goal goal, Phase phase) => (goal, phase) switch
    {
        (Goal.Ftp, Phase.Base) => ["Sweet Spot", "Tempo", "Sweet Spot"],
        (Goal.Ftp, Phase.Build) => ["Threshold", "Sweet Spot", "VO2max"],
        (Goal.Ftp, Phase.Peak) => ["Threshold", "VO2max", "Sweet Spot"],
        (Goal.Base, Phase.Base) => ["Tempo", "Tempo", "Tempo"],
        (Goal.Base, Phase.Build) => ["Sweet Spot", "Tempo", "Sweet Spot"],
        (Goal.Base, Phase.Peak) => ["Sweet Spot", "Threshold", "Tempo"],
        (Goal.GranFondo, Phase.Base) => ["Tempo", "Sweet Spot", "Tempo"],
        (Goal.GranFondo, Phase.Build) => ["Sweet Spot", "Threshold", "Tempo"],
        (Goal.GranFondo, Phase.Peak) => ["Threshold", "Sweet Spot", "Tempo"],
        (Goal.Climbing, Phase.Base) => ["Sweet Spot", "Tempo", "Sweet Spot"],
        (Goal.Climbing, Phase.Build) => ["Threshold", "Sweet Spot", "Threshold"],
        (Goal.Climbing, Phase.Peak) => ["Threshold", "VO2max", "Sweet Spot"],
        (Goal.Racing, Phase.Base) => ["Sweet Spot", "Tempo", "Sprint"],
        (Goal.Racing, Phase.Build) => ["VO2max", "Threshold", "Sprint"],
        (Goal.Racing, Phase.Peak) => ["Anaerobic", "VO2max", "Sprint"],
        (_, Phase.Base) => ["Tempo", "Sweet Spot", "Tempo"],
        (_, Phase.Build) => ["Sweet Spot", "VO2max", "Tempo"],
        _ => ["Sweet Spot", "VO2max", "Threshold"],
    };

    // ==================== SESSION PICKING ====================

    // Picks a workout of the right type and length, rotating through workouts of similar difficulty.
    // difficulty 0..1 across what fits; avoid: workouts to skip if another option exists.
    public static Workout Pick(string category, int minutes, double difficulty, ICollection<string> avoid)
    {
        var all = WorkoutLibrary.All;
        var inCategory = all.Where(w => w.Category == category && !w.RampTest).ToList();
        // The target is in seconds. A workout counts as fitting from 70% to 110% of it. Example:
        // 60 minutes accepts 2520 to 3960 s.
        double limit = minutes * 60 * 1.10;
        var fits = inCategory.Where(w => w.Total <= limit && w.Total >= minutes * 60 * 0.70).ToList();
        if (fits.Count == 0)
        {
            var underLimit = inCategory.Where(w => w.Total <= limit).ToList();
            if (underLimit.Count > 0)
            {
                int longest = underLimit.Max(w => w.Total);
                // When nothing lands in the window, keeps everything within 70% of the longest
                // workout under the limit.
                fits = underLimit.Where(w => w.Total >= longest * 0.7).ToList(); // as near the target as possible
            }
        }
        if (fits.Count == 0)
            return inCategory.OrderBy(w => w.Total).First(); // shortest option as a last resort

        fits = fits.OrderBy(w => w.Tss).ThenBy(w => w.Name).ToList();
        // Maps difficulty onto the TSS-sorted list. Example: 0.5 with five fits gives index 2, the
        // middle workout.
        int idx = (int)System.Math.Round(System.Math.Clamp(difficulty, 0, 1) * (fits.Count - 1));
        // Go outward from the chosen difficulty until a workout not in the avoid list is found – so the
        // library rotates through over a season, not just a handful of favourites.
        for (int offset = 0; offset < fits.Count; offset++)
        {
            // At offset 0 both entries are idx, so the chosen slot is checked first. After that,
            // the harder neighbour is tried before the easier one.
            foreach (int i in new[] { idx + offset, idx - offset })
                if (i >= 0 && i < fits.Count && !avoid.Contains(fits[i].Name))
                    return fits[i];
        }
        // Reached only when every fit is on the avoid list.
        return fits[idx]; // every option already used - take the first choice
    }

    // Easier alternative for a session: cut the duration (in steps) if needed and drop the intensity.
    public static Workout Easier(Workout workout)
    {
        int minutes = (int)System.Math.Round(workout.Total / 60.0);
        if (workout.Category is "Endurance" or "Recovery")
        {
            if (minutes <= 30) return workout;
            // Endurance rides stay in their family, only shorter.
            Workout shorter = PickEndurance(System.Math.Max(30, minutes * 7 / 10), workout.Family.Length > 0 ? workout.Family : "steady");
            // If the library has nothing shorter, the original ride is returned unchanged.
            return shorter.Total >= workout.Total ? workout : shorter;
        }
        var options = WorkoutLibrary.All
            .Where(w => w.Category == workout.Category && !w.RampTest && w.Tss <= workout.Tss * 0.8 && w.Total <= workout.Total)
            .OrderByDescending(w => w.Tss).ThenBy(w => w.Name);
        // With no easier option in the category, an endurance ride of at most 45 minutes is used
        // instead.
        return options.FirstOrDefault() ?? PickEndurance(System.Math.Min(45, minutes), "steady");
    }

    // The longest endurance ride of the given family that fits the time limit, falling back to the
    // longest steady ride when the family has nothing nearly as long, and to Endurance 30 last.
    internal static Workout PickEndurance(int minutes, string family)
    {
        // Gives 150 s of slack over the requested minutes.
        double limit = minutes * 60 + 150;
        Workout? pick = WorkoutLibrary.All.Where(w => w.Family == family && w.Total <= limit)
            .OrderByDescending(w => w.Total).FirstOrDefault();
        Workout? fallback = WorkoutLibrary.All.Where(w => w.Family == "steady" && w.Total <= limit)
            .OrderByDescending(w => w.Total).FirstOrDefault();
        // Keeps the family ride only if it is at least 85% as long as the best steady ride.
        // Otherwise a short family option would replace a much longer steady ride.
        if (pick != null && (fallback == null || pick.Total >= fallback.Total * 0.85)) return pick;
        return fallback ?? WorkoutLibrary.All.First(w => w.Name == "Endurance 30");
    }

    // The "hard" days that keep as much recovery between them as the week allows. The long ride
    // counts as a hard day and the week wraps around (so Sunday is followed by Monday); the
    // arrangement whose closest pair of hard days is furthest apart wins, ties going to the one with
    // the fewest back-to-back hard days.
    private static List<int> SpreadHardDays(List<int> others, int longDay, int count)
    {
        var best = new List<int>();
        // Starts below any real score, so the first subset of the right size always wins. If no
        // subset has exactly count days, best stays empty.
        var bestScore = (Closest: int.MinValue, Pairs: int.MinValue);
        // Tries every subset of the other days. With at most six other days that is 64 masks.
        for (int mask = 0; mask < (1 << others.Count); mask++)
        {
            var chosen = others.Where((_, i) => (mask >> i & 1) == 1).ToList();
            if (chosen.Count != count)
                continue;
            var load = chosen.Append(longDay).OrderBy(d => d).ToList();
            // Distances run forward with wraparound, so 6 to 1 gives 2. A lone long day pairs with
            // itself for a gap of 0, which is filtered out. DefaultIfEmpty(7) then scores that
            // case as a full week. Example: load days 1, 3, 5 give gaps 2, 2, 3, so the closest
            // pair is 2.
            var gaps = load.Select((d, i) => (load[(i + 1) % load.Count] - d + 7) % 7).Where(g => g > 0).ToList();
            // Tuples compare item by item: the largest minimum gap wins first, then the fewest
            // gaps of one day. The pair count is negated so that fewer pairs score higher.
            var score = (gaps.DefaultIfEmpty(7).Min(), -gaps.Count(g => g == 1));
            if (score.CompareTo(bestScore) > 0)
            {
                bestScore = score;
                best = chosen;
            }
        }
        return best;
    }

    // ==================== RIDING WEEK & CALENDAR ADVICE ====================

    // Which days the plan trains on, from the available days: the long day (moved to Saturday,
    // Sunday or the last free day if it isn't available) plus the others, spread as far apart as
    // the week allows.
    public static bool[] ChooseDays(bool[] available, int count, int longDay)
    {
        var days = Enumerable.Range(0, 7).Where(d => available[d]).ToList();
        var chosen = new bool[7];
        if (days.Count == 0)
            return chosen;
        if (!days.Contains(longDay))
            longDay = days.Contains(5) ? 5 : days.Contains(6) ? 6 : days[days.Count - 1];
        chosen[longDay] = true;
        var others = days.Where(d => d != longDay).ToList();
        // One slot goes to the long day, and the count is clamped to what the other days can hold.
        foreach (int day in SpreadHardDays(others, longDay, System.Math.Clamp(count - 1, 0, others.Count)))
            chosen[day] = true;
        return chosen;
    }

    // ==================== GENERATE PLAN ====================

    public static TrainingPlan Generate(PlanRequest r) => Generate(r, allowSingleEventWeek: false);

    internal static TrainingPlan Generate(PlanRequest r, bool allowSingleEventWeek,
        RaceTraining? raceTraining = null)
    {
        if (RaceSchedule.ForPlan(r) is { Length: > 0 } races)
            return RaceSchedule.Generate(r, races, allowSingleEventWeek);
        if (r.Sport != "ride")
            return SportPlanner.Generate(r, allowSingleEventWeek, raceTraining);

        // ---- week structure ----
        var plannedDays = Enumerable.Range(0, 7).Where(d => r.Days[d]).ToList();
        // With no days ticked, the plan rides on Saturday only.
        if (plannedDays.Count == 0) plannedDays.Add(5);
        int longDay = plannedDays.Contains(r.LongDay) ? r.LongDay : plannedDays[plannedDays.Count - 1];
        var others = plannedDays.Where(d => d != longDay).ToList();
        if (plannedDays.Count == 1) others = [];
        int n = others.Count;
        // The number of key sessions depends on the other days and the level. Example: four other
        // days give two key sessions, or three for Advanced.
        int keySessions = n switch { 0 => 0, 1 => 1, 2 => r.Level == Level.Beginner ? 1 : 2, 3 => 2, 4 => r.Level == Level.Advanced ? 3 : 2, _ => r.Level == Level.Beginner ? 2 : 3 };

        bool hasEvent = r.EventDay is not null;
        // An event plan needs at least two weeks, so there is a week before the event week, unless
        // a single event week is allowed.
        int weeks = System.Math.Max(hasEvent && !allowSingleEventWeek ? 2 : 1, r.Weeks);
        // Taper and test weeks appear only in plans of six weeks or more. With an event, this is
        // the week before the event week; otherwise it is the last week. Race training never gets
        // one.
        int rampWeek = raceTraining is not null
            ? -1
            : hasEvent ? (weeks >= 6 ? weeks - 2 : -1) : (weeks >= 6 ? weeks - 1 : -1);
        int eventWeek = hasEvent ? weeks - 1 : -1;
        // Work weeks exclude the event and taper weeks; phases and load are measured over them.
        int work = weeks - (eventWeek >= 0 ? 1 : 0) - (rampWeek >= 0 ? 1 : 0);
        int stepCycle = r.Level == Level.Beginner ? 3 : 4; // beginners: fewer riding weeks in a row before the step back

        // ---- building towards goal intensity ----
        // Where base and build end, as fractions of the work weeks; an endurance-base plan stays in
        // base longer and doesn't peak.
        double baseEnd, buildEnd;
        if (r.Goal == Goal.Base)
            (baseEnd, buildEnd) = (0.6, 1.01);
        else
            (baseEnd, buildEnd) = (0.4, 0.8);
        // How far up the range of fitting workouts the hard sessions go over a phase: beginners stay
        // at the easy end, experienced riders reach the hardest options.
        var (startFrac, endFrac) = r.Level switch
        {
            Level.Beginner => (0.0, 0.5),
            Level.Intermediate => (0.2, 0.8),
            _ => (0.45, 1.0),
        };
        // Share of the full weekly volume the plan starts at, from the hours the rider rides now.
        int fullWeekMinutes = n * r.WeekdayMinutes + r.LongMinutes;
        // Starts at 120% of current hours, with hours floored at 1.5 and the share clamped to
        // 50–100% of the full week. Example: 3 h against 600 minutes gives 216/600 = 0.36, raised
        // to 0.5.
        double perWeek = r.CurrentHours is double hours
            ? System.Math.Clamp(System.Math.Max(hours, 1.5) * 60 * 1.2 / fullWeekMinutes, 0.5, 1.0)
            : 1.0;

        var plan = new TrainingPlan
        {
            Name = hasEvent && r.EventLabel.Length > 0
                ? L.T("Event on {0} – {1}", r.EventLabel, L.Count(weeks, "week", "weeks"))
                : GoalName(r.Goal) + " – " + L.Count(weeks, "week", "weeks"),
            Description = L.T("{0}-week plan, {1} a week. ", weeks, L.Count(plannedDays.Count, "ride", "rides")) + GoalHint(r.Goal),
        };

        // Hard days spaced as far apart as the week allows; the rest alternate between steady and
        // varied endurance rides and create the possibility of a recovery day.
        var hard = SpreadHardDays(others, longDay, keySessions);
        var easyStyles = r.Goal == Goal.Racing
            ? new[] { "steady", "sprints", "waves" }
            : new[] { "steady", "waves", "progressive" };
        // Last week's workouts (avoided by Pick), and how many weeks of each phase so far, for labels.
        var lastWeek = new List<string>();
        var phaseCounts = new Dictionary<Phase, int>();

        for (int w = 0; w < weeks; w++)
        {
            bool event_ = w == eventWeek, ramp = w == rampWeek;
            // Step-back weeks fall every stepCycle weeks, but never on the last work week.
            // Example: with cycle 4, weeks 3, 7, … (zero-based).
            bool cut = w < work - 1 && (w + 1) % stepCycle == 0;
            bool back = event_ || ramp || cut;
            Phase PhaseOf(int week)
            {
                double progress = raceTraining is not null
                    ? raceTraining.Value.Progress(week)
                    : (double)week / work;
                return progress < baseEnd ? Phase.Base : progress < buildEnd ? Phase.Build : Phase.Peak;
            }
            // A recovery week takes the phase of the week before it, so it doesn't open a new
            // phase early. Event and taper weeks are clamped to the last work week.
            var phase = PhaseOf(System.Math.Clamp(cut ? w - 1 : w, 0, System.Math.Max(0, work - 1)));

            // Intensity climbs through the weeks of the phase; easier weeks stay at the start.
            var phaseWeeks = Enumerable.Range(0, work).Where(wk => PhaseOf(wk) == phase).ToList();
            // A phase with only one week sits at mid-range intensity.
            double phaseProgress = phaseWeeks.Count > 1
                ? (double)phaseWeeks.IndexOf(System.Math.Min(w, work - 1)) / (phaseWeeks.Count - 1)
                : 0.5;
            double setIntensity = back ? startFrac : startFrac + (endFrac - startFrac) * phaseProgress;
            // Runs from 0 to 1 across the work weeks. Later weeks stay at 1.
            double load = work > 1 ? System.Math.Min(w, work - 1) / (double)(work - 1) : 1.0;

            // Volume grows from the starting share to the full week over the first half of the plan.
            double frac = perWeek + (1.0 - perWeek) * System.Math.Min(1.0, load / 0.5);
            // Keep the week's ride lengths on five-minute steps.
            int normal = System.Math.Max(30, (int)System.Math.Round(r.WeekdayMinutes * frac / 5) * 5);
            int longCap = System.Math.Max(normal, (int)System.Math.Round(r.LongMinutes * frac / 5) * 5);

            var week = new PlanWeek();
            if (event_) week.Label = "Event week";
            else if (ramp) week.Label = r.RampTest && !hasEvent ? "Taper + test" : "Taper";
            else if (cut) week.Label = "Recovery";
            else { phaseCounts[phase] = phaseCounts.GetValueOrDefault(phase) + 1; week.Label = $"{phase} {phaseCounts[phase]}"; }
            var keys = KeyCategories(r.Goal, phase);

            var usedThisWeek = new List<string>();
            if (event_)
            {
                int eventDay = r.EventDay!.Value;
                var beforeEvent = plannedDays.Where(d => d < eventDay).ToList();
                for (int i = 0; i < beforeEvent.Count; i++)
                {
                    int day = beforeEvent[i];
                    // The day before the event is always a 30-minute recovery ride. The first ride
                    // of the week is a short key session at the easiest intensity, and any others
                    // are steady rides.
                    Workout pick = day == eventDay - 1 ? PickEndurance(30, "recovery")
                        : i == 0 ? Pick(keys[0], System.Math.Min(normal, 45), startFrac, lastWeek)
                        : PickEndurance(System.Math.Min(normal, 45), "steady");
                    week.Days[day] = pick.Name;
                }
                plan.Weeks.Add(week);
                continue;
            }

            // Easier weeks keep one key session and shorten the easy rides.
            int weekKeySessions = back ? System.Math.Min(1, keySessions) : keySessions;
            // Easier weeks cut easy rides to three quarters, with a 30-minute floor.
            int cap = back ? System.Math.Max(30, normal * 3 / 4) : normal;
            // In a week of five or more rides with room for it, the first easy day is a recovery ride;
            // the other easy days rotate through the endurance styles.
            var recovery = PickEndurance(System.Math.Min(normal, 45), "recovery");
            int taken = 0;
            foreach (int day in others)
            {
                int i = hard.IndexOf(day);
                Workout pick;
                if (i >= 0 && i < weekKeySessions)
                    pick = Pick(keys[i], ramp ? System.Math.Min(normal, 60) : normal, setIntensity, lastWeek.Concat(usedThisWeek).ToList());
                else
                {
                    taken++;
                    // A recovery ride needs at least two easy days, five rides in the week, and
                    // applies only to the first easy day.
                    var easy = others.Count - weekKeySessions >= 2 && taken == 1 && plannedDays.Count >= 5;
                    // Adding w shifts the style rotation each week, so the same weekday doesn't
                    // repeat its style.
                    pick = easy ? recovery : PickEndurance(cap, easyStyles[(w + taken) % easyStyles.Length]);
                }
                week.Days[day] = pick.Name;
                usedThisWeek.Add(pick.Name);
            }
            if (plannedDays.Count == 1)
            {
                // A one-ride week makes the long day the key session.
                week.Days[longDay] = Pick(keys[0], longCap, setIntensity, lastWeek).Name;
            }
            else
            {
                // Easier weeks drop the long ride to 60% of its cap, but keep at least an hour
                // where the cap allows. Otherwise it grows from 65% to 100% of the cap. Example: a
                // 180-minute cap gives 117 at load 0.
                int longLen = back
                    ? System.Math.Max(System.Math.Min(60, longCap), longCap * 6 / 10)
                    : (int)System.Math.Round(longCap * (0.65 + 0.35 * load));
                longLen = System.Math.Max(System.Math.Min(longCap, 60), longLen);
                // The long ride grows through the plan and comes down in easier weeks; its style
                // alternates between weeks.
                string style = back || phase == Phase.Base
                    ? (w % 2 == 0 ? "steady" : "progressive")
                    : r.Goal == Goal.Racing
                        ? (w % 2 == 0 ? "sprints" : "waves")
                        : r.Goal is Goal.Base or Goal.GranFondo or Goal.Climbing
                            ? (w % 2 == 0 ? "tempofinish" : "progressive")
                            : (w % 2 == 0 ? "waves" : "progressive");
                week.Days[longDay] = PickEndurance(longLen, style).Name;
            }
            if (r.RampTest)
            {
                // The opening test replaces whatever the first riding day held in week 0.
                if (w == 0) week.Days[plannedDays[0]] = "Ramp Test";                     // opening test
                if (ramp && !hasEvent) week.Days[longDay] = "Ramp Test";                 // the plan's own test
            }
            // Only the other days' picks are carried forward; long-ride names are not avoided next
            // week.
            lastWeek = usedThisWeek;
            plan.Weeks.Add(week);
        }
        return plan;
    }

    // Estimated riding time and training stress for a week, using the library's own numbers. A ramp
    // test counts as 25 minutes and 35 TSS.
    public static (int TimeMin, int Tss) WeekLoad(PlanWeek week)
    {
        int min = 0, tss = 0;
        foreach (var name in week.Days.Concat(week.Days2))
        {
            var w = Core.Workouts.Find(name);
            if (w == null) continue;
            // Each workout is truncated to whole minutes before adding, so seconds are lost per
            // ride.
            min += (w.RampTest ? 1500 : w.Total) / 60;
            tss += w.RampTest ? 35 : w.Tss;
        }
        return (min, tss);
    }

    public static WeekTotals Totals(PlanWeek week) =>
        new(WeekLoad(week), RunWeekLoad(week, PlanText.RunThreshold));

    public static RunSessionInfo? RunInfo(string id)
    {
        if (RunWorkoutLibrary.Find(id) is not { } workout)
            return null;
        // Uses 300 when no positive threshold pace is set.
        int threshold = Core.Settings.Profile.RunProfile.ThresholdPace is > 0 and { } pace ? pace : 300;
        return new(workout.DisplayName, (int)System.Math.Round(workout.Duration(threshold) / 60.0),
            workout.Load(threshold), workout.DisplayDescription);
    }

    public static (int TimeMin, int Load) RunWeekLoad(PlanWeek week, int threshold)
    {
        int min = 0, load = 0;
        foreach (var name in week.Days.Concat(week.Days2))
            if (RunWorkoutLibrary.Find(name) is { } workout)
            {
                min += workout.Duration(threshold) / 60;
                load += workout.Load(threshold);
            }
        return (min, load);
    }

    /// <summary>
    /// Example: 125 gives "2:05 h".
    /// </summary>
    public static string Hours(int minutes) => $"{minutes / 60}:{minutes % 60:00} h";

    /// <summary>
    /// A hard session of either sport, by ride name or run id: a hard ride, or a run of a
    /// demanding category, long runs included. A name in neither library is not hard.
    /// </summary>
    public static bool IsHard(string name) =>
        WorkoutLibrary.All.FirstOrDefault(w => w.Name == name)?.Kind == Kind.Hard ||
        RunWorkoutLibrary.Find(name)?.Category is "Tempo runs" or "Threshold runs" or "VO2max runs"
            or "Hill repeats" or "Strides" or "Running tests" or "Long runs";

    public static readonly string[] DayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
    public static readonly string[] LongDayNames = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];
}

/*
 * Applies coach edits to a copy of a training plan: changing one day, clearing an unavailable date
 * range, or regenerating from a date. Each edit is accepted only if Valid approves it against the
 * original. Ride and run workouts are reduced to one Session shape, so lookup, hardness and
 * easier-substitute searches work the same for both sports. Each of the three edit methods copies
 * the plan and rewrites days through Write. Unavailable and Rebuild also ease running volume with
 * EaseRunningProgression, and every edit ends with Valid. Days marked done are never rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FtpBuilder;

internal sealed class CoachPlanEdits
{
    /// <summary>
    /// Workout catalogs are built once per threshold; a plan session refers to an entry by its Id.
    /// </summary>
    private readonly Session[] _rides;
    private readonly Session[] _runs;

    private sealed record Session(
        string Id,
        string Name,
        string Category,
        int Seconds,
        double Load,
        bool Easy,
        bool Ramp = false,
        string? PolishName = null);

    public CoachPlanEdits(int threshold)
    {
        // A ramp test gets a fixed 1500 s and load 35 and is never easy. Other rides are easy only
        // in the Endurance or Recovery categories. A ride's Id is its name.
        _rides = WorkoutLibrary.All.Select(w => new Session(
            w.Name,
            w.Name,
            w.Category,
            w.RampTest ? 1500 : w.Total,
            w.RampTest ? 35 : w.Tss,
            !w.RampTest && w.Category is "Endurance" or "Recovery",
            w.RampTest)).ToArray();
        // Run duration and load depend on the threshold, so the same run workout can differ
        // between instances.
        _runs = RunWorkoutLibrary.All.Select(w => new Session(
            w.Id,
            w.Name,
            w.Category,
            w.Duration(threshold),
            w.Load(threshold),
            w.Category is "Easy running" or "Run-walk",
            false,
            w.NamePl)).ToArray();
    }

    private Session[] Choices(string sport) => sport == "run" ? _runs : _rides;
    private Session? Find(PlanSession session) => Choices(session.Sport).FirstOrDefault(w => w.Id == session.Name);
    /// <summary>
    /// A session that matches no catalog entry counts as not hard.
    /// </summary>
    private bool Hard(PlanSession session) => Find(session) is { } w && !w.Easy;

    /// <summary>
    /// Lays out a day from scratch: the first session goes into the primary slot by its sport, the
    /// second into Days2, and any further sessions are dropped.
    /// </summary>
    private static void Write(PlanWeek week, int day, IEnumerable<PlanSession> sessions)
    {
        // The input is materialised before Clear because callers often pass a query over this same
        // day's sessions.
        var values = sessions.ToArray();
        week.Clear(day);
        if (values.Length == 0) return;
        if (values[0].Sport == "run") week.SetRun(day, values[0].Name);
        else week.SetRide(day, values[0].Name);
        if (values.Length > 1) week.Days2[day] = values[1].Name;
    }

    /// <summary>
    /// Returns null whenever the edit is not possible, changes nothing, or would make the plan
    /// invalid.
    /// </summary>
    internal TrainingPlan? EditDay(TrainingPlan before, DateOnly date, string action,
        string? sport = null, string? workout = null, string? category = null, int? minutes = null)
    {
        // A day counts as done if either of its slots is marked done.
        if (before.Locate(date) is not { } located || IsMarkedDone(before, located.Week * 7 + located.Day)) return null;
        var (week, day) = located;
        var plan = before.CopyForEdit();
        var planned = plan.Weeks[week];
        var current = planned.SessionsOf(day).ToArray();
        var first = current.FirstOrDefault();
        // With no sport given, an empty day leaves sport unset, so the next check rejects it.
        sport ??= first.Sport;
        if (sport is not ("run" or "ride")) return null;
        var changed = current.FirstOrDefault(s => s.Sport == sport);
        // swap_sport compares against the day's existing workout; the other actions use the
        // session in the requested sport.
        var currentWorkout = Find(action == "swap_sport" ? first : changed);
        var candidates = Choices(sport);
        // Every search ends in an ordinal Id tie-break so results are deterministic. For
        // swap_sport, the load tolerance is the larger of 8 and 25 %: a load of 40 accepts 30–50.
        // An easy workout may only be swapped for an easy one.
        var replacement =
            action == "set" && !string.IsNullOrWhiteSpace(workout) && (changed.Name is not null || current.Length == 1)
                ? Named(candidates, workout)
            : action == "add" && current.Length == 0 && !string.IsNullOrWhiteSpace(workout) ? Named(candidates, workout)
            : action == "add" && current.Length == 0 && minutes is >= 10 and <= 360
                ? candidates.Where(c => !c.Ramp && c.Category == category)
                    .OrderBy(c => Math.Abs(c.Seconds - minutes.Value * 60)).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault()
            : action == "harder" && currentWorkout is not null
                ? candidates.Where(c => c.Category == currentWorkout.Category && c.Load > currentWorkout.Load)
                    .OrderBy(c => c.Load).ThenBy(c => Math.Abs(c.Seconds - currentWorkout.Seconds))
                    .ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault()
            : action == "swap_sport" && currentWorkout is not null && current.Length == 1 && sport != first.Sport
                ? candidates.Where(c => !c.Ramp && c.Category != "Running tests" &&
                    Math.Abs(c.Load - currentWorkout.Load) <= Math.Max(8, currentWorkout.Load * 0.25) &&
                    (!currentWorkout.Easy || c.Easy))
                    .OrderBy(c => Math.Abs(c.Load - currentWorkout.Load)).ThenBy(c => c.Seconds).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault()
            : null;
        // Picking the workout already scheduled is treated as no edit.
        if (replacement is null || replacement.Id == changed.Name) return null;
        // A second-slot session is replaced in place, so the primary slot is left alone.
        if (changed.Second) planned.Days2[day] = replacement.Id;
        else if (sport == "run") planned.SetRun(day, replacement.Id);
        else planned.SetRide(day, replacement.Id);
        return Valid(before, plan) ? plan : null;
    }

    /// <summary>
    /// The name is matched case-insensitively against Id, Name or PolishName, and the first match
    /// in catalog order wins.
    /// </summary>
    private static Session? Named(Session[] candidates, string name)
    {
        var query = name.Trim();
        return candidates.FirstOrDefault(c => string.Equals(c.Id, query, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.Name, query, StringComparison.OrdinalIgnoreCase) || string.Equals(c.PolishName, query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lists rule breaks as value tuples, so Valid can match them exactly against the original
    /// plan's set. Days are indexed continuously, so adjacency also spans week boundaries.
    /// </summary>
    internal IEnumerable<(string Type, int Index, string? Name)> Violations(TrainingPlan plan)
    {
        var previousHard = false;
        for (var i = 0; i < plan.Weeks.Count * 7; i++)
        {
            var hard = false;
            foreach (var session in plan.Weeks[i / 7].SessionsOf(i % 7))
            {
                var facts = Find(session);
                // A second-slot session must be a known easy workout of at most 30 minutes.
                if (session.Second && (facts is null || !facts.Easy || facts.Seconds > 1800)) yield return ("second", i, session.Name);
                if (facts is not null && !facts.Easy)
                {
                    // The first hard session on a day is allowed; each further one yields a "same"
                    // entry.
                    if (hard) yield return ("same", i, null);
                    hard = true;
                }
            }
            if (hard && previousHard) yield return ("adjacent", i, null);
            previousHard = hard;
        }
    }

    /// <summary>
    /// Unknown runs add no seconds but still count toward Count, which selects the limit formula.
    /// </summary>
    private (int Seconds, int Count) RunVolume(PlanWeek week)
    {
        var values = Enumerable.Range(0, 7).SelectMany(week.SessionsOf).Where(s => s.Sport == "run").ToArray();
        return (values.Sum(s => Find(s)?.Seconds ?? 0), values.Length);
    }

    /// <summary>
    /// With a single run, the limit is baseline +10 % rounded up to whole 5-minute steps: 2700 s
    /// gives ceil(9.9)·300 = 3000. Otherwise it is +10 % with integer division: 3605 gives 3965.
    /// </summary>
    private static int RunLimit(int baseline, int count) =>
        count == 1 ? (int)Math.Ceiling(baseline * 11.0 / 3000) * 300 : baseline * 11 / 10;

    private static bool Recovery(PlanWeek week) => week.CoachBreak || week.Label is "Recovery" or "Taper" or "Event week";

    /// <summary>
    /// The baseline is the last non-recovery week that had running. The first such week cannot
    /// exceed anything, and recovery weeks are checked but never become the baseline. Example:
    /// baseline 3000 with two runs and volume 3600 gives an excess of 300.
    /// </summary>
    private int[] ExcessiveGrowth(TrainingPlan plan)
    {
        var baseline = 0;
        return plan.Weeks.Select(week =>
        {
            var (volume, count) = RunVolume(week);
            var excess = baseline == 0 ? 0 : Math.Max(0, volume - RunLimit(baseline, count));
            if (!Recovery(week) && volume > 0) baseline = volume;
            return excess;
        }).ToArray();
    }

    /// <summary>
    /// Breaks already present in the original are tolerated. Per week, the running excess may not
    /// grow.
    /// </summary>
    internal bool Valid(TrainingPlan before, TrainingPlan after)
    {
        var allowed = Violations(before).ToHashSet();
        return Violations(after).All(allowed.Contains) &&
            ExcessiveGrowth(after).Zip(ExcessiveGrowth(before)).All(pair => pair.First <= pair.Second);
    }

    /// <summary>
    /// Picks the longest, then heaviest, easy workout under the cap with a lower load. Run-walk
    /// sessions may only be replaced by run-walk ones.
    /// </summary>
    private Session? Easier(string sport, Session current, double cap) =>
        Choices(sport).Where(c => c.Easy && c.Seconds <= cap && c.Load < current.Load &&
            (current.Category != "Run-walk" || c.Category == "Run-walk"))
            .OrderByDescending(c => c.Seconds).ThenByDescending(c => c.Load).ThenBy(c => c.Id, StringComparer.Ordinal).FirstOrDefault();

    private static bool IsMarkedDone(TrainingPlan plan, int i) =>
        plan.Done.Contains(TrainingPlan.Key(i / 7, i % 7, false)) ||
        plan.Done.Contains(TrainingPlan.Key(i / 7, i % 7, true));

    /// <summary>
    /// Excess that already existed in the original is allowed. Only days from the index first
    /// onward are altered, but earlier weeks still set the baseline.
    /// </summary>
    private void EaseRunningProgression(TrainingPlan before, TrainingPlan plan, int first)
    {
        var excess = ExcessiveGrowth(before);
        var baseline = 0;
        for (var weekIndex = 0; weekIndex < plan.Weeks.Count; weekIndex++)
        {
            var week = plan.Weeks[weekIndex];
            var (volume, count) = RunVolume(week);
            // The baseline comes from the already-eased plan, so easing one week lowers the next
            // week's limit.
            if (baseline > 0 && weekIndex >= first / 7 && volume > RunLimit(baseline, count) + excess[weekIndex])
            {
                var candidates = new List<int>();
                // Days are collected latest first, so later runs are shortened before earlier
                // ones.
                for (var day = 6; day >= 0; day--)
                    if (weekIndex * 7 + day >= first && !IsMarkedDone(plan, weekIndex * 7 + day) &&
                        Find(week.SessionsOf(day).FirstOrDefault(s => s.Sport == "run")) is not null)
                        candidates.Add(day);
                // Each pass either shortens a run to a strictly shorter and lighter workout or
                // removes one, so the loop ends.
                while (candidates.Count > 0 && volume > RunLimit(baseline, count) + excess[weekIndex])
                {
                    var choice = candidates.Select(day =>
                    {
                        var session = week.SessionsOf(day).First(s => s.Sport == "run");
                        var current = Find(session)!;
                        return (day, Easier("run", current, current.Seconds - 1));
                    }).FirstOrDefault(choice => choice.Item2 is not null);
                    // When no run can be shortened, the run on the latest candidate day is dropped
                    // and its other sessions are kept.
                    var selected = choice.Item2 is null ? candidates.Max() : choice.day;
                    candidates.Remove(selected);
                    var previous = week.SessionsOf(selected).ToArray();
                    if (choice.Item2 is { } easier)
                    {
                        Write(week, selected, previous.Select(s =>
                        {
                            if (s.Sport != "run") return s;
                            return s with { Name = easier.Id };
                        }));
                        // Re-adding at the end of the list lets other days be shortened before
                        // this one again.
                        candidates.Add(selected);
                    }
                    else Write(week, selected, previous.Where(s => s.Sport != "run"));
                    (volume, count) = RunVolume(week);
                }
            }
            if (!Recovery(week) && volume > 0) baseline = volume;
        }
    }

    /// <summary>
    /// Clears or limits the range to the sport still available. A few days afterwards, seven after
    /// illness or injury and three otherwise, get lighter work. Hard sessions that were removed are
    /// then re-placed later.
    /// </summary>
    internal TrainingPlan? Unavailable(TrainingPlan before, DateOnly from, DateOnly to, string reason, string available)
    {
        if (to < from || before.Locate(from) is not { } first || before.Locate(to) is not { } last ||
            reason is not ("vacation" or "travel" or "illness" or "injury" or "other") ||
            available is not ("none" or "ride" or "run")) return null;

        var plan = before.CopyForEdit();
        var startIndex = first.Week * 7 + first.Day;
        var endIndex = last.Week * 7 + last.Day;
        var length = plan.Weeks.Count * 7;
        var longBreak = reason is "illness" or "injury";
        var moved = new List<PlanSession>();
        for (var i = startIndex; i <= endIndex; i++)
        {
            if (IsMarkedDone(plan, i)) continue;
            var week = plan.Weeks[i / 7];
            var day = i % 7;
            var previous = week.SessionsOf(day).ToArray();
            // Only hard sessions are kept for re-placement; easy ones in the range are simply
            // lost.
            moved.AddRange(previous.Where(s => s.Sport != available && Hard(s)));
            Write(week, day, previous.Where(s => s.Sport == available));
        }

        for (var i = endIndex + 1; i < Math.Min(length, endIndex + 1 + (longBreak ? 7 : 3)); i++)
        {
            if (IsMarkedDone(plan, i)) continue;
            var week = plan.Weeks[i / 7];
            var day = i % 7;
            var kept = new List<PlanSession>();
            foreach (var session in week.SessionsOf(day))
            {
                var current = Find(session);
                if (current is null) continue;
                // The cap is 65 % for runs and 80 % for rides, and at most 30 minutes in the
                // second slot: a 3600 s run gets 2340 s. Sessions with no easier match are
                // dropped.
                var cap = Math.Min(current.Seconds * (session.Sport == "run" ? 0.65 : 0.8),
                    session.Second ? 1800 : double.PositiveInfinity);
                if (Easier(session.Sport, current, cap) is { } easier)
                    kept.Add(session with { Name = easier.Id });
            }
            Write(week, day, kept);
        }

        var lastAffected = Math.Min(length - 1, endIndex + (longBreak ? 7 : 3));
        // Weeks whose running dropped are flagged as a coach break, so they count as recovery and
        // do not become a growth baseline.
        for (var week = first.Week; week <= lastAffected / 7; week++)
            if (RunVolume(plan.Weeks[week]).Seconds < RunVolume(before.Weeks[week]).Seconds)
                plan.Weeks[week].CoachBreak = true;

        EaseRunningProgression(before, plan, endIndex + 1);

        foreach (var hard in moved)
        {
            // The window starts one day after the lighter days and ends 14 days after the range,
            // e.g. range end 10 gives days 14–24. Only empty, not-done days are used.
            for (var n = endIndex + (longBreak ? 8 : 4); n <= endIndex + 14 && n < length; n++)
            {
                var week = plan.Weeks[n / 7];
                var day = n % 7;
                if (IsMarkedDone(plan, n) || week.Days[day] is not null) continue;
                Write(week, day, [hard]);
                // The first placement that keeps the plan valid is kept; a session that fits
                // nowhere is dropped.
                if (Valid(before, plan)) break;
                Write(week, day, []);
            }
        }
        return Valid(before, plan) ? plan : null;
    }

    /// <summary>
    /// Regenerates every remaining week from the restart week onward, but only days from the
    /// restart date that are not done are overwritten.
    /// </summary>
    internal TrainingPlan? Rebuild(TrainingPlan before, DateOnly from, PlanRequest request)
    {
        if (before.Locate(from) is not { } restart || request.Sport is not ("ride" or "run" or "both")) return null;
        var plan = before.CopyForEdit();
        var wanted = request.Clone();
        var weeks = plan.Weeks.Count - restart.Week;
        if (weeks > 24) return null;
        // With no event day, at least two weeks are requested even when only one remains.
        wanted.Weeks = request.EventDay is not null ? weeks : Math.Max(2, weeks);
        // When only one week is left, the event cannot fall before the restart day.
        if (request.EventDay is { } eventDay &&
            (eventDay is < 0 or > 6 || weeks == 1 && eventDay < restart.Day)) return null;
        wanted.RampTest = false;
        var generated = PlanGenerator.Generate(wanted, true, null);
        if (generated.Weeks.Count < plan.Weeks.Count - restart.Week) return null;

        var start = restart.Week * 7 + restart.Day;
        var length = plan.Weeks.Count * 7;
        for (var n = start; n < length; n++)
        {
            if (IsMarkedDone(plan, n)) continue;
            var week = plan.Weeks[n / 7];
            // Generated week 0 lines up with the restart week.
            var offset = n / 7 - restart.Week;
            var source = generated.Weeks[offset];
            Write(week, n % 7, source.SessionsOf(n % 7));
            // Labels are copied at each week start. A mid-week restart takes the label only when
            // the generated week is an event week.
            if (n % 7 == 0 || n == start && source.Label == "Event week")
            {
                week.Label = source.Label;
                if (n % 7 == 0) week.CoachBreak = false;
            }
        }
        bool HardDay(int n) => n >= 0 && n < length && plan.Weeks[n / 7].SessionsOf(n % 7).Any(Hard);
        for (var n = start; n < length; n++)
        {
            // A day is eased when it is hard and so is the day before, or when the next day is
            // done and hard and therefore cannot be eased itself.
            if (IsMarkedDone(plan, n) || !HardDay(n) || !HardDay(n - 1) && (!IsMarkedDone(plan, n + 1) || !HardDay(n + 1))) continue;
            var week = plan.Weeks[n / 7];
            var day = n % 7;
            var replacements = new List<PlanSession>();
            foreach (var session in week.SessionsOf(day))
            {
                var current = Find(session);
                if (current is null || current.Easy) { replacements.Add(session); continue; }
                // Hard sessions are swapped for an easy one no longer than the current one, or
                // dropped. Easy and unknown sessions stay.
                if (Easier(session.Sport, current, current.Seconds) is { } easier)
                    replacements.Add(session with { Name = easier.Id });
            }
            Write(week, day, replacements);
        }
        EaseRunningProgression(before, plan, start);
        return Valid(before, plan) ? plan : null;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace FtpBuilder;

/// <summary>
/// Works out, from the plan and today's recovery, what to adjust: an easier session on a poorly recovered day,
/// catching up a missed key session, easing back in after missed sessions, or pushing the plan back a week.
/// </summary>
public static class PlanAdvisor
{
    private static readonly string[] Easy = { "Endurance", "Recovery" };

    /// <summary>
    /// Key means a ride that is neither a ramp test, an easy category nor a test; a null workout is
    /// never key.
    /// </summary>
    private static bool IsKey(Workout? workout) => workout is { RampTest: false } &&
        !Easy.Contains(workout.Category) && workout.Category != "Tests";

    /// <summary>
    /// Returns nothing when today falls outside the plan; advice already dismissed by the athlete
    /// is filtered out at the end.
    /// </summary>
    public static List<Advice> For(TrainingPlan plan, DateOnly today, int ftp)
    {
        var advice = new List<Advice>();
        if (plan.Locate(today) is not { } at)
            return advice;
        var week = plan.Weeks[at.Week];
        var ridden = PlanRepo.Ridden();

        // A low recovery day is not a reason to skip training: swap today's key session for an easier one.
        var wellness = Core.Intervals.Today();
        // Wellness from yesterday still counts, so a reading taken late the day before can trigger
        // the swap.
        if (wellness is { LowSignal: true } && wellness.Date >= today.AddDays(-1) &&
            week.Sport(at.Day) == "ride" && Core.Workouts.Find(week.Days[at.Day]) is { } todayWorkout && IsKey(todayWorkout))
        {
            // A ride of five minutes or more today means the session is already under way or done,
            // so no swap is offered.
            var hasRide = Core.Activities.On(today).Any(r => r.Sport == "ride" && r.Seconds >= 5 * 60);
            if (!hasRide)
            {
                var lighter = PlanGenerator.Easier(todayWorkout);
                // When the easier version has the same name there is nothing to change, so no
                // advice is added.
                if (lighter.Name != todayWorkout.Name)
                {
                    var why = new List<string>();
                    // HRV counts as low below 90% of normal, e.g. 54 against a normal of 62 (limit
                    // 55.8).
                    if (wellness.Day.Hrv is { } h && wellness.HrvNormal is { } hn && h < hn * 0.9)
                        why.Add(L.T("HRV {0} (normal {1})", Math.Round(h), Math.Round(hn)));
                    // Resting HR counts as high only above normal plus 4, e.g. 55 against a normal
                    // of 50.
                    if (wellness.Day.RestingHr is { } r && wellness.RestingNormal is { } rn && r > rn + 4)
                        why.Add(L.T("resting HR {0} (normal {1})", r, Math.Round(rn)));
                    if (wellness.Day.SleepSecs is { } sl && sl < 6 * 3600)
                        why.Add(L.T("sleep {0}", $"{sl / 3600}:{sl % 3600 / 60:00} h"));
                    advice.Add(new Advice(
                        $"recovery:{plan.Id}:{today:yyyy-MM-dd}",
                        L.T("Recovery is low today"),
                        L.T("Your body is not fully recovered ({0}). A hard session on a day like this brings less and tires you more. Ride {1} instead of {2} today.", string.Join(", ", why), lighter.Name, todayWorkout.Name),
                        L.T("Ride {0} today", lighter.Name),
                        () =>
                        {
                            // The closure captures at, so it writes to the day the advice was
                            // built for even if applied later.
                            plan.Weeks[at.Week].Days[at.Day] = lighter.Name; Core.Plans.SaveChange();
                        }));
                }
            }
        }

        // CATCH UP. A key session earlier this week that was missed moves to a later day
        // that is free or holds an easier session.
        for (var d = at.Day - 1; d >= 0; d--)
        {
            // Only sessions with no second session on their day are moved; the loop walks back
            // from yesterday and stops after the first one handled.
            if (IsMissed(at.Week, d) && IsKey(Workout(d)) && week.Days2[d] == null)
            {
                var missedWorkout = Workout(d);
                var ridToday = Core.Activities.On(today).Any(r => r.Sport == "ride" && r.Seconds >= 5 * 60);
                // Neither the longest ride of the week nor the ramp test is displaced.
                var longest = Enumerable.Range(0, 7)
                    .Where(i => Workout(i) != null).OrderByDescending(i => Workout(i)!.Total)
                    .FirstOrDefault(-1);
                // Candidates run from today to the end of the week; today is excluded once a ride
                // is logged.
                var into = Enumerable.Range(at.Day, 7 - at.Day)
                    .Where(i => i != at.Day || !ridToday)
                    .Where(i => !Occupied(i))
                    .Where(i => week.Days[i] == null || !(IsKey(Workout(i)) || i == longest || Workout(i)?.RampTest == true))
                    .OrderBy(i => week.Days[i] != null ? 1 : 0)
                    .ThenBy(i => (i > 0 && IsKey(Workout(i - 1)) ? 1 : 0) + (i < 6 && IsKey(Workout(i + 1)) ? 1 : 0))
                    .ThenBy(i => i)
                    .Cast<int?>().FirstOrDefault();
                // With no free or easier day left this week, the missed session is not offered at
                // all.
                if (into is not { } to) break;
                var occupant = week.Days[to];
                // Copied into locals so the closure moves the day chosen now, not a later loop
                // value.
                var weekIndex = at.Week;
                var source = d;
                advice.Add(new Advice(
                    $"move:{plan.Id}:{at.Week}:{d}",
                    L.T("Catch up on {0}", missedWorkout!.Name),
                    L.T("You missed it on {0}. Move it to {1}", L.DayTo(d), L.DayTo(to)) +
                    (occupant == null ? L.T(", which is a rest day.") : L.T(" in place of {0}, which is an easier session.", occupant)),
                    L.T("Move to {0}", L.DayTo(to)),
                    () =>
                    {
                        // The session takes the new day; its old day becomes a rest day.
                        var pw = plan.Weeks[weekIndex];
                        pw.Days[to] = pw.Days[source];
                        pw.Days[source] = null;
                        // The done mark on the target day belongs to its old occupant, so it is
                        // cleared.
                        plan.Done.Remove(TrainingPlan.Key(weekIndex, to)); Core.Plans.SaveChange();
                    }));
                break;
            }
        }

        // EASE IN. After two or more missed sessions in the last seven days, at least half of those scheduled,
        // the rest of the week is too much at once.
        int missed = 0, done = 0;
        // Counts only scheduled days in the seven days before today that the plan covers.
        for (int i = 1; i <= 7; i++)
            if (plan.Locate(today.AddDays(-i)) is { } p && plan.Weeks[p.Week].Days[p.Day] is not null)
            {
                missed += IsMissed(p.Week, p.Day) ? 1 : 0;
                if (!IsMissed(p.Week, p.Day)) done++;
            }
        // Two missed and two done qualifies (4 >= 4); two missed and three done does not.
        if (missed >= 2 && missed * 2 >= missed + done)
        {
            var changes = new List<(int day, string from, string to)>();
            // Ramp tests are never lightened, and today is left alone once a ride is logged.
            for (int i = 0; i < 7; i++)
                if (Workout(i) is { RampTest: false } wo && i >= at.Day && (i != at.Day ||
                        !Core.Activities.On(today).Any(r => r.Sport == "ride" && r.Seconds >= 5 * 60)))
                {
                    var e = PlanGenerator.Easier(wo);
                    if (e.Name != wo.Name) changes.Add((i, wo.Name, e.Name));
                }
            if (changes.Count > 0)
            {
                var wi = at.Week;
                advice.Add(new Advice(
                    $"ease:{plan.Id}:{at.Week}",
                    L.T("Ease back in"),
                    L.T("You missed {0} of the last {1} sessions. Jumping straight back to the full load is how people get tired or hurt. Make the rest of this week lighter: {2}.",
                        missed, missed + done, string.Join(", ", changes.Select(c => L.T("{0}: {1} instead of {2}", L.LongDay(c.day), c.to, c.from)))),
                    L.T("Make this week lighter"),
                    () =>
                    {
                        foreach (var c in changes) plan.Weeks[wi].Days[c.day] = c.to;
                        Core.Plans.SaveChange();
                    }));
            }

            // Or, instead of changing the sessions: put the whole plan back a week.
            // Not when the plan ends in an event week.
            if ((plan.Weeks.Count == 0 || plan.Weeks[^1].Label != "Event week") && at.Week > 0 && plan.StartDate() is { } start)
                advice.Add(new Advice(
                    $"repeat:{plan.Id}:{at.Week}",
                    L.T("Repeat week {0}", at.Week),
                    L.T("Push the plan back by one week: this week you ride week {0} again ({1}) and the plan ends a week later.", at.Week, L.WeekLabel(plan.Weeks[at.Week - 1].Label)),
                    L.T("Push the plan back a week"),
                    () =>
                    {
                        // Moving the start by seven days puts today in the previous week again, so
                        // that week's done marks are cleared below.
                        plan.Start = start.AddDays(7).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        plan.Done.RemoveAll(key => key.StartsWith($"{at.Week - 1}:"));
                        Core.Plans.SaveChange();
                    }));
        }

        // Matching is on the key, which holds the plan id and day or week, so the same advice can
        // reappear for another date.
        var dismissed = Core.Settings.DismissedAdvice;
        return advice.Where(a => !dismissed.Contains(a.Key)).ToList();

        bool IsMissed(int w, int d)
        {
            // Empty days and days from today on are never missed.
            if (plan.Weeks[w].Days[d] is null || plan.DateOf(w, d) is not { } dt || dt >= today) return false;
            return !PlanRepo.IsDone(plan, w, d, ridden);
        }
        Workout? Workout(int d) => week.Sport(d) == "ride" ? Core.Workouts.Find(week.Days[d]) : null;
        // A run or a second session makes a day unavailable as a catch-up target.
        bool Occupied(int d) => week.Days[d] != null && (week.Sport(d) == "run" || week.Days2[d] != null);
    }

    /// <summary>
    /// What an advice key says without its plan id and date: the kind ("move", "ease", …) and its
    /// week and day numbers, so it reads the same on any day.
    /// </summary>
    public sealed class Card(string key)
    {
        public string Kind { get; } = key.Split(':')[0];
        public int[] At { get; } = [.. key.Split(':').Skip(2).Where(p => int.TryParse(p, out _)).Select(int.Parse)];
    }

    /// <summary>Remember that the athlete dismissed this advice; only the last 40 are kept.</summary>
    public static void Dismiss(Advice advice)
    {
        var list = Core.Settings.DismissedAdvice;
        list.Add(advice.Key);
        // Trims the oldest keys so at most 40 remain.
        if (list.Count > 40) list.RemoveRange(0, list.Count - 40);
        Core.Settings.Save();
    }
}

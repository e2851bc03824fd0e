/*
 * Self-checks for generated training plans for riding, running and both sports, and for the week
 * data model that stores them. SportPlanRules builds many plan requests, generates each plan and
 * asserts per-day, day-to-day and week-to-week rules through Check and Equal. It then probes the
 * questionnaire's split of free days, event weeks and run lengths. SportPlanFormat edits PlanWeek
 * objects directly, round-trips a plan through PlanRepo in a temporary folder, exports a calendar
 * and scores activities. The two methods share no state; each builds its own inputs.
 */
using System.IO;
using System.Text.Json;

namespace FtpBuilder;

// Run plans, export, activities and how the app and the server talk about them.
public static partial class SelfTest
{
    private static void SportPlanRules()
    {
        // Every generated plan: what an athlete thinks a plan has to hold.
        List<PlanRequest> many = [.. SportRequests()];
        // Day patterns with one to five ride days; each On call marks the listed day indexes, with
        // 0 as Monday and 6 as Sunday as the event checks below assume.
        bool[][] rideWeeks =
        [
            On(5), On(2, 5), On(1, 3, 5), On(0, 2, 4, 5), On(0, 1, 2, 4, 5, 6),
        ];
        // Six run patterns, with one to six run days; combined requests pair ride pattern i with
        // run pattern (i + level's enum value) mod 6, so each level meets different pairings.
        bool[][] runWeeks =
        [
            On(6), On(1, 5), On(1, 3, 6), On(0, 2, 4, 6), On(0, 1, 3, 4, 6), On(0, 1, 2, 3, 4, 5),
        ];
        // Each level adds 6 run-only and 4 × 5 combined requests, so 3 × 26 = 78 plans join those
        // from SportRequests, which must supply at least three more for the count check at the end
        // to pass.
        foreach (Level level in new[] { Level.Beginner, Level.Intermediate, Level.Advanced })
        {
            foreach (bool[] days in runWeeks)
            {
                // The long day is the latest chosen day: Select maps chosen days to their index
                // and the rest to -1, and Max picks the highest, so On(1, 3, 6) gives 6.
                many.Add(new PlanRequest
                {
                    Sport = "run",
                    RunLevel = level,
                    RunGoal = RunGoal.Half,
                    RunDays = days,
                    RunLongDay = days.Select((on, i) => on ? i : -1).Max(),
                    Weeks = 12,
                    RunWeekdayMinutes = 45,
                    RunLongMinutes = 120,
                    RampTest = level == Level.Advanced,
                });
            }
            // Main sport ride, run, or equal, with equal also tried with second sessions allowed
            // on shared days.
            foreach ((string main, bool two) in new[] { ("ride", false), ("run", false), ("equal", false), ("equal", true) })
            {
                for (int i = 0; i < rideWeeks.Length; i++)
                {
                    many.Add(new PlanRequest
                    {
                        Sport = "both",
                        MainSport = main,
                        TwoSessionDays = two,
                        Level = level,
                        RunLevel = level,
                        Weeks = 12,
                        Goal = Goal.Ftp,
                        RunGoal = RunGoal.K10,
                        Days = rideWeeks[i],
                        LongDay = rideWeeks[i].Select((on, d) => on ? d : -1).Max(),
                        WeekdayMinutes = 60,
                        LongMinutes = 150,
                        RunDays = runWeeks[(i + (int)level) % runWeeks.Length],
                        RunLongDay = 6,
                        RunWeekdayMinutes = 40,
                        RunLongMinutes = 80,
                        RampTest = false,
                    });
                }
            }
        }

        int checkedPlans = 0;
        foreach (PlanRequest request in many)
        {
            TrainingPlan plan = PlanGenerator.Generate(request);
            // Local helper that captures the current plan; a day is hard if any of its sessions,
            // in either slot, has a hard name.
            bool HardDay(int weekIndex, int dayIndex) => plan.Weeks[weekIndex].SessionsOf(dayIndex).Any(s => PlanGenerator.IsHard(s.Name));
            // Label for failure messages: sport, main sport, run level and both day patterns as
            // 0/1 strings, such as "ride 0000010 run 0000001".
            string label = $"{request.Sport}/{request.MainSport}/{request.RunLevel}/ride {string.Join("", request.Days.Select(d => d ? 1 : 0))} run {string.Join("", request.RunDays.Select(d => d ? 1 : 0))}";
            ++checkedPlans;
            for (int w = 0; w < plan.Weeks.Count; w++)
            {
                PlanWeek week = plan.Weeks[w];
                for (int day = 0; day < 7; day++)
                {
                    IEnumerable<PlanSession> sessions = week.SessionsOf(day);
                    // At most one hard session per day, counting the first and second slots
                    // together.
                    Check(sessions.Count(s => PlanGenerator.IsHard(s.Name)) <= 1, $"{label}: more than one hard session on day {day}");
                    foreach (PlanSession session in sessions)
                    {
                        if (session.Sport == "run")
                        {
                            // Any session whose sport is not "run" is treated as a ride and must
                            // be named in WorkoutLibrary.
                            Check(RunWorkoutLibrary.Find(session.Name) != null, $"{label}: unknown run {session.Name}");
                        }
                        else
                        {
                            Check(WorkoutLibrary.All.Any(x => x.Name == session.Name), $"{label}: unknown ride {session.Name}");
                        }
                    }
                    if (!request.TwoSessionDays)
                    {
                        // The second slot is only filled when the request allows two sessions a
                        // day, and only on a day whose first slot is filled.
                        Check(week.Days2[day] == null, $"{label}: a second session although none was asked for");
                    }
                    if (week.Days2[day] != null)
                    {
                        Check(week.Days[day] != null, $"{label}: a second session without a first");
                    }
                }
            }
            // No two hard days in a row, within a week or across the turn into the next.
            for (int w = 0; w < plan.Weeks.Count; w++)
            {
                for (int day = 0; day < 7; day++)
                {
                    // The successor of Sunday is Monday of the next week, so week 2 day 6 is
                    // paired with week 3 day 0.
                    int nextWeek = day < 6 ? w : w + 1, nextDay = day < 6 ? day + 1 : 0;
                    // Ride-only plans skip the consecutive-hard rule entirely, as does the last
                    // Sunday of the plan, which has no successor.
                    if (nextWeek >= plan.Weeks.Count || request.Sport == "ride")
                    {
                        continue;
                    }
                    bool hardRun = plan.Weeks[w].SessionsOf(day).Any(s => s.Sport == "run" && PlanGenerator.IsHard(s.Name));
                    bool nextDayHard = plan.Weeks[nextWeek].SessionsOf(nextDay).Any(s => PlanGenerator.IsHard(s.Name));
                    Check(!HardDay(w, day) || !HardDay(nextWeek, nextDay), $"{label}: week {w + 1}, hard days {day} and {nextDay} in a row");
                    // A separate message for the case of a hard run followed by any hard session.
                    Check(!(hardRun && nextDayHard), $"{label}: week {w + 1}, a hard run the day after hard intervals");
                }
            }
            if (request.Sport != "ride")
            {
                // The volume goes up by at most ten percent a week, and full weeks are followed by an easier one.
                long? previous = null;
                int fullWeeksInRow = 0;
                // True when, across the whole plan, runs fall on exactly one weekday index.
                bool oneDay = Enumerable.Range(0, 7).Count(d => plan.Weeks.Any(w => w.SessionsOf(d).Any(s => s.Sport == "run"))) == 1;
                for (int w = 0; w < plan.Weeks.Count; w++)
                {
                    PlanWeek week = plan.Weeks[w];
                    // Only Base, Build and Peak weeks count as full; any other label resets the
                    // streak and is left out of the volume comparison, so previous always holds
                    // the last full week's total.
                    bool ordinary = week.Label.StartsWith("Base") || week.Label.StartsWith("Build") || week.Label.StartsWith("Peak");
                    fullWeeksInRow = ordinary ? fullWeeksInRow + 1 : 0;
                    // Beginners may have at most three full weeks in a row, all other levels four.
                    Check(fullWeeksInRow <= (request.RunLevel == Level.Beginner ? 3 : 4), $"{label}: week {w + 1}, more than {(request.RunLevel == Level.Beginner ? 3 : 4)} full weeks in a row");
                    if (!ordinary)
                    {
                        continue;
                    }
                    long total = Planned(week);
                    if (previous is { } p)
                    {
                        // Planned returns seconds; the limit is 110 percent of the last full week,
                        // truncated by integer division. With one run day it is rounded up to a
                        // multiple of 300: p = 3100 gives 3410, then (3410 + 299) / 300 * 300 =
                        // 3600.
                        Check(total <= (oneDay ? (p * 110 / 100 + 299) / 300 * 300 : p * 110 / 100), $"{label}: week {w + 1}, {total / 60} min after {p / 60} min");
                    }
                    previous = total;
                }
                if (request.Sport == "run" && request.RunLevel == Level.Beginner)
                {
                    // SessionsOf is used as a method group, flattening both slots of days 0 to 6
                    // of the first week.
                    foreach (PlanSession session in Enumerable.Range(0, 7).SelectMany(plan.Weeks[0].SessionsOf))
                    {
                        Equal("Run-walk", RunWorkoutLibrary.Find(session.Name).Category, $"{label}: a beginner's first week");
                    }
                }
            }
        }
        Check(checkedPlans > 80, "enough plans were checked");

        // The questionnaire and the calendar.
        PlanRequest combined = SportRequests().First(r => r.Sport == "both");
        // Every day offered to both sports, so the questionnaire has to split them.
        bool[] twoSelected = On(0, 1, 2, 3, 4, 5, 6);
        (bool[] ridesFirst, bool[] runAvailable) = PlanPage.WeekAvailability(combined, twoSelected, 4, twoSelected, 3);
        // Four rides taken from seven offered days leave exactly three for running.
        Equal(3, runAvailable.Count(f => f), "the questionnaire leaves three days for running after four rides");
        // ChooseDays picks the four ride days the same way as the generator, and none of them may
        // also be offered for running.
        Check(!PlanGenerator.ChooseDays(ridesFirst, 4, combined.LongDay).Where((c, d) => c && runAvailable[d]).Any(), "the questionnaire excludes main-sport days from the secondary sport");
        // Five rides leave only two run days, fewer than the three requested, which the caller can
        // detect from the count.
        Equal(2, PlanPage.WeekAvailability(combined, twoSelected, 5, twoSelected, 3).Running.Count(f => f), "the questionnaire can detect too few free days");
        foreach (PlanWeek week in PlanGenerator.Generate(combined).Weeks)
        {
            // Uses the request's own ride days, not twoSelected, which is assigned to it only
            // below.
            Equal(3, Enumerable.Range(0, 7).SelectMany(week.SessionsOf).Count(s => s.Sport == "run"), "overlapping choices still give three runs");
        }

        // There is always room for the second sport when the questionnaire offers one.
        combined.Days = twoSelected;
        // Mutates combined to ride on all seven days; reducing each DisplayOrder entry with % 7
        // must still cover all seven day indexes in every week.
        Check(PlanGenerator.Generate(combined).Weeks.All(week => week.DisplayOrder.Select(i => i % 7).Distinct().Count() == 7), "even a direct request with seven main-sport days leaves space for the secondary sport");

        // The last Sunday before the event week is a long run, the Monday after it easy.
        TrainingPlan eventPlan = PlanGenerator.Generate(SportRequests().Single(r => r.Weeks == 2));
        // A missing Sunday session yields null, which ?? turns into a failed check instead of an
        // exception.
        Check(eventPlan.Weeks[0].Days[6]?.StartsWith("long-") ?? false, "the last Sunday before the event week is a long run");
        // An unknown or empty Monday gives a null category, which fails the comparison.
        Equal("Easy running", RunWorkoutLibrary.Find(eventPlan.Weeks[1].Days[0])?.Category, "Monday is easy after a long Sunday before the event");

        // On shared days of the event week the main sport goes first and the other sport gets a short session.
        List<PlanWeek> eventWeeks = PlanGenerator.Generate(SportRequests().Single(r => r.Sport == "both" && r.MainSport == "run" && r.EventDay != null)).Weeks;
        PlanWeek lastWeek = eventWeeks[^1];
        foreach (int day in new[] { 1, 3 })
        {
            PlanSession[] sessions = [.. lastWeek.SessionsOf(day)];
            // SessionsOf must yield the run first and the ride second on these days.
            Check(sessions.Select(s => s.Sport).SequenceEqual(["run", "ride"]), $"the main sport goes first on shared event-week day {day}");
            // Only checks that the second session exists and is a known ride.
            Check(sessions.Length == 2 && WorkoutLibrary.All.Any(w => w.Name == sessions[1].Name), $"the second sport gets a short session on event-week day {day}");
        }

        // Every run fits the long run and the day's time.
        foreach (PlanRequest runRequest in SportRequests().Where(r => r.Sport == "run"))
        {
            foreach (PlanWeek week in PlanGenerator.Generate(runRequest).Weeks)
            {
                // The long-run day's session is the upper bound for every other run in the same
                // week; an event week, with the event on that day, has none.
                int ceiling = RunWorkoutLibrary.Find(week.Days[runRequest.RunLongDay] ?? "")?.TimedSeconds ?? int.MaxValue;
                // Pairs each first-slot name with its day index and skips rest days.
                foreach ((string? name, int day) in week.Days.Select((name, i) => (name, i)).Where(s => s.name != null))
                {
                    int seconds = RunWorkoutLibrary.Find(name).TimedSeconds;
                    Check(seconds <= ceiling, $"{name} fits the length of the long run");
                    // Limits are in minutes: a 45-minute weekday allows 2700 seconds, the long day
                    // RunLongMinutes × 60.
                    Check(seconds <= (day == runRequest.RunLongDay ? runRequest.RunLongMinutes : runRequest.RunWeekdayMinutes) * 60, $"{name} fits the day's time limit");
                }
                if (runRequest.RunWeekdayMinutes == 20)
                {
                    // With 20 weekday minutes, every run off the long day must be one of the two
                    // 20-minute easy runs.
                    Check(week.Days.Where((n, d) => n != null && d != runRequest.RunLongDay).All(n => n is "easy-20" or "recovery-20"), "a 20-minute weekday replaces the proposed key run with an easy run");
                }
            }
        }

        // Riding only ignores the running questions; a shared day holds a second session only when asked.
        PlanRequest ridesOnly = new() { Goal = Goal.Climbing, Level = Level.Advanced, Weeks = 14, Days = On(1, 2, 3, 4, 5), LongDay = 5, WeekdayMinutes = 90, LongMinutes = 240, EventDay = 5, EventLabel = "X" };
        // Cloned so the ride-only request stays unchanged while the run answers are added to the
        // copy.
        PlanRequest withRunAnswers = ridesOnly.Clone();
        withRunAnswers.RunDays = On(0, 2, 4, 6);
        withRunAnswers.RunGoal = RunGoal.Marathon;
        withRunAnswers.TwoSessionDays = true;
        // The weeks are compared as serialized JSON, so any difference in any field fails.
        Equal(JsonSerializer.Serialize(PlanGenerator.Generate(ridesOnly).Weeks), JsonSerializer.Serialize(PlanGenerator.Generate(withRunAnswers).Weeks), "riding only ignores the running answers");
        Check(PlanGenerator.Generate(ridesOnly).Weeks.All(w => w.Days.All(d => d == null || WorkoutLibrary.RideExercise.IsMatch(d))), "riding only has no run days");

        // Ride days 1, 3, 5 and run days 1, 2, 4, 6 share only day 1.
        PlanRequest running = new() { Sport = "both", MainSport = "ride", Days = On(1, 3, 5), LongDay = 5, RunDays = On(1, 2, 4, 6), RunLongDay = 6, Weeks = 8, RampTest = false };
        Check(PlanGenerator.Generate(running).Weeks.All(w => w.Days2.All(d => d == null)), "a shared day without two sessions keeps the main sport");
        // The same request is reused with second sessions now allowed.
        running.TwoSessionDays = true;
        TrainingPlan twice = PlanGenerator.Generate(running);
        Check(twice.Weeks.Any(w => w.Days2.Any(d => d != null)), "a shared day holds two sessions when asked");
        // If the first session is a run, the second must be a WorkoutLibrary ride; otherwise it
        // must be a known run.
        Check(twice.Weeks.All(w => Enumerable.Range(0, 7).All(d => w.Days2[d] == null || (w.Sport(d) == "run" ? WorkoutLibrary.All.Any(x => x.Name == w.Days2[d]) : RunWorkoutLibrary.Find(w.Days2[d]) != null))), "the second session is of the other sport");
    }

    // A week with two sessions on one day; imports, exports and activities take both.
    private static void SportPlanFormat()
    {
        TrainingPlan plan = new() { Id = "p", Name = "x", Start = "2026-11-02", Weeks = { new() { Label = "Base 1" } } };
        PlanWeek week = plan.Weeks[0];
        week.SetRide(0, "Endurance 60");
        week.SetRun(2, "easy-40");
        // Days2 is written directly, so these assignments bypass the Set methods.
        week.Days2[2] = "Endurance 45";
        week.Days2[0] = "recovery-20";
        Equal("run", week.Sport(2), "a run day");
        Equal("ride", week.SecondSport(2), "the second session of a run day is a ride");
        // Sessions counts filled slots: two on day 0 and two on day 2.
        Equal(4, week.Sessions(), "two days with two sessions each");
        // Switching day 2 from run to ride clears its second slot.
        week.SetRide(2, "Endurance 30");
        Equal(null, week.Days2[2], "a day that changes sport loses its second session");
        week.Clear(0);
        Check(week.Days[0] == null && week.Days2[0] == null, "a rest day has no second session");

        PlanWeek other = new();
        other.SetRun(3, "long-60");
        other.Days2[3] = "Endurance 30";
        // Swap exchanges day 2 of week with day 3 of other, moving sport and second session along
        // with the first session.
        PlanWeek.Swap(week, 2, other, 3);
        Equal("long-60", week.Days[2], "swapped day");
        Equal("run", week.Sport(2), "the sport goes with the day");
        Equal("Endurance 30", week.Days2[2], "the second session goes with the day");
        Equal("ride", other.Sport(3), "the other week now has the ride");

        // An uploaded plan: a second session and the sport of every run day; a plan without them gets none.
        string folder = Directory.CreateTempSubdirectory("ftpbuilder-plans-").FullName;
        try
        {
            // The repository works in a fresh temporary folder, which the finally block deletes
            // recursively.
            PlanRepo repo = new(folder);
            using JsonDocument document = JsonDocument.Parse("""
                {"activeId":"p","plans":[{"id":"p","name":"x","description":"","start":"2026-11-02","done":["0:2:2"],
                  "weeks":[{"label":"Base 1","days":[null,"easy-40",null,"Endurance 45",null,null,null],"daySports":[null,"run",null,null,null,null,null],
                            "days2":[null,"Endurance 30",null,null,"Sweet Spot 3×8",null,null]},
                           {"label":"Base 2","days":["Endurance 60",null,null,null,null,null,null]}]}]}
                """);
            // Week 1 carries a run on day 1, a ride with no sport entry on day 3, and a second
            // session on day 4 with no first; week 2 has neither daySports nor days2.
            repo.ImportSync(document.RootElement, 5, false);
            TrainingPlan imported = repo.Plans.Single();
            Equal("run", imported.Weeks[0].Sport(1), "daySports are read");
            Equal("Endurance 30", imported.Weeks[0].Days2[1], "days2 are read");
            Equal(null, imported.Weeks[0].Days2[4], "a second session without a first is dropped");
            Check(imported.Weeks[1].Days2.All(d => d == null) && imported.Weeks[1].DaySports == null, "an older plan has no second sessions or run days");

            // Exports the imported plan back to the server's JSON shape.
            JsonElement server = repo.ExportSync();
            JsonElement weeks = server.GetProperty("plans")[0].GetProperty("weeks");
            Equal("run", weeks[0].GetProperty("daySports")[1].GetString(), "daySports are written");
            Equal("Endurance 30", weeks[0].GetProperty("days2")[1].GetString(), "days2 are written");
            Check(!weeks[1].TryGetProperty("daySports", out _), "a week without runs has no daySports");
            // Even a week with no second sessions is written with a seven-entry days2 array.
            Equal(7, weeks[1].GetProperty("days2").GetArrayLength(), "days2 is always written, so a server can tell this app from an older one");
        }
        finally
        {
            Directory.Delete(folder, true);
        }

        // Uploads and exports of a run plan and a plan that mixes both sports.
        TrainingPlan runPlan = new() { Id = "r", Name = "Run", Start = "2026-11-02" };
        runPlan.Weeks.Add(new PlanWeek { Label = "Base 1" });
        // A run with a second ride on day 0 and a ride on day 2 give three sessions in total.
        runPlan.Weeks[0].SetRun(0, "easy-40");
        runPlan.Weeks[0].Days2[0] = "Endurance 30";
        runPlan.Weeks[0].SetRide(2, "Endurance 60");
        // The run resolver returns fixed figures, 40 minutes and 35, which the summary and
        // description checks below expect.
        string ics = Export.Ics(runPlan, name => WorkoutLibrary.All.FirstOrDefault(w => w.Name == name), FixedTime, id =>
        {
            RunWorkout? w = RunWorkoutLibrary.Find(id);
            return w is null ? null : new RunSessionInfo(w.Name, 40, 35, "");
        });
        // Splitting on the marker gives one more piece than there are events, so three events
        // leave four pieces.
        Equal(3, ics.Split("BEGIN:VEVENT").Length - 1, "one event per session");
        // The UID is built from the plan id and the session date; a second session on the same
        // date adds a "-2" suffix.
        Check(ics.Contains("UID:r-20261102@ftpbuilder") && ics.Contains("UID:r-20261102-2@ftpbuilder"), "a second session has its own UID");
        Check(ics.Contains("SUMMARY:Easy run · 40 min") && ics.Contains("rTSS 35"), "a run is named and described");

        // Activities and completion: a run counts against the plan's running, a ride against its riding.
        RunWorkout easy = RunWorkoutLibrary.Find("easy-40")!;
        // 2400 seconds is exactly the 40 planned minutes of easy-40.
        Activity run = new(new(2026, 11, 2), 0, "Morning run", 2400, null, "Strava", null, null, null, "run", null, 40, null, null);
        Activity ride = new(new(2026, 11, 2), 0, "Ride", 2400, 150, "Strava", null, null, null, "ride", null, null, null, null);
        Check(Completion.BestRun(easy, [ride], 300) == null, "a ride never completes a run");
        Completion? done = Completion.BestRun(easy, [run], 300);
        Check(done is { Done: true }, "a run of the planned length completes the run");
        Check(Completion.Best(WorkoutLibrary.All.First(w => w.Name == "Endurance 45"), [run], 250) == null, "a run never completes a ride");
        // The with expression copies the run with only 200 seconds, below the 300 passed in.
        Check(Completion.BestRun(easy, [run with { Seconds = 200 }], 300) == null, "a run under five minutes is not a session");
        // With no threshold pace, only duration is scored: 2400 seconds against 40 planned minutes
        // gives 100 percent, and 100 × 24 = 2400.
        Equal(2400, Completion.ScoreRun(easy, run, null).DurationPercent * 24, "time against planned time without a threshold pace");
    }
}

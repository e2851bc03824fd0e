namespace FtpBuilder;

/// <summary>Training plans with running, alone or together with cycling.</summary>
public static class SportPlanner
{
	/// <summary>
	/// Sorted by timed length, shortest first, so index 0 is the shortest easy run; FillRuns falls
	/// back to it when nothing else fits.
	/// </summary>
	static readonly List<RunWorkout> EasyRuns = Ascending(RunWorkoutLibrary.All.Where(w => w.Id.StartsWith("easy-", StringComparison.Ordinal)));
	static readonly List<RunWorkout> RecoveryRuns = Ascending(RunWorkoutLibrary.All.Where(w => w.Id.StartsWith("recovery-", StringComparison.Ordinal)));
	static readonly List<RunWorkout> RunWalks = Ascending(RunWorkoutLibrary.All.Where(w => w.Category == RunWalkCategory));
	/// <summary>
	/// Long-run choices are the easy runs under 55 minutes plus the long-run category, in one list
	/// sorted by length, so a long run can also be a shorter easy run.
	/// </summary>
	static readonly List<RunWorkout> LongOptionsList = Ascending(EasyRuns.Where(w => w.TimedSeconds < 55 * 60)
		.Concat(RunWorkoutLibrary.All.Where(w => w.Category == LongCategory)));

	const string EasyCategory = "Easy running";
	const string LongCategory = "Long runs";
	const string TempoCategory = "Tempo runs";
	const string ThresholdCategory = "Threshold runs";
	const string Vo2Category = "VO2max runs";
	const string HillCategory = "Hill repeats";
	const string StrideCategory = "Strides";
	const string RunWalkCategory = "Run-walk";

	/// <summary>Fitness at the start and at the end of the plan, as fractions of the athlete's full fitness.</summary>
	internal static (double Start, double End) Fitness(Level level) => level switch
	{
		Level.Beginner => (0.0, 0.5),
		Level.Intermediate => (0.2, 0.8),
		_ => (0.45, 1.0),
	};

	#region Goals and levels in words

	/// <summary>Short name of a running goal.</summary>
	public static string RunGoalName(RunGoal goal) => goal switch
	{
		RunGoal.K5 => L.T("Run a 5 km"),
		RunGoal.K10 => L.T("Run a 10 km"),
		RunGoal.Half => L.T("Run a half marathon"),
		RunGoal.Marathon => L.T("Run a marathon"),
		RunGoal.Duathlon => L.T("Duathlon (run – ride – run)"),
		RunGoal.Triathlon => L.T("Triathlon without the swim"),
		_ => L.T("General running fitness"),
	};

	/// <summary>What a running goal means in training, in plain words.</summary>
	public static string RunGoalHint(RunGoal goal) => goal switch
	{
		RunGoal.K5 => L.T("Hill repeats, threshold and VO2max work for a faster 5 km."),
		RunGoal.K10 => L.T("Threshold and VO2max sessions with a steady long run for 10 km."),
		RunGoal.Half => L.T("A long run that grows week by week, with tempo and threshold work for 21 km."),
		RunGoal.Marathon => L.T("Long runs that grow carefully, with tempo and threshold work for 42 km."),
		RunGoal.Duathlon => L.T("Running and riding in one week: threshold work on both, steady long sessions."),
		RunGoal.Triathlon => L.T("Bike and run training for a triathlon. Swimming is not part of the plan."),
		_ => L.T("Easy running, a weekly long run and a little speed work to run more and feel better."),
	};

	/// <summary>Level of running ability, in plain words.</summary>
	public static string RunLevelName(Level level) => level switch
	{
		Level.Beginner => L.T("New to running"),
		Level.Intermediate => L.T("Running regularly"),
		_ => L.T("Experienced runner"),
	};

	/// <summary>What a running level means when choosing sessions.</summary>
	public static string RunLevelHint(Level level) => level switch
	{
		Level.Beginner => L.T("You are starting or coming back after a long break. Walk-run sessions come first."),
		Level.Intermediate => L.T("You run most weeks and can run 30 minutes without stopping."),
		_ => L.T("Several seasons of running; you handle tempo, threshold and interval sessions."),
	};

	/// <summary>Which sport is allowed on main (long) sessions, in plain words.</summary>
	public static string SportName(string sport) => sport switch
	{
		"run" => L.T("Running only"),
		"both" => L.T("Cycling + running"),
		_ => L.T("Cycling only"),
	};

	#endregion

	#region Selecting workouts

	/// <summary>Load of a workout: the time of each step divided by the square of its pace percentage.</summary>
	static long Score(RunWorkout w) => w.Steps.Sum(s => s.Seconds * 100_000_000L / s.PacePercent / s.PacePercent);

	/// <summary>
	/// The sort is stable, so workouts of equal length keep their library order.
	/// </summary>
	static List<RunWorkout> Ascending(IEnumerable<RunWorkout> list) =>
		list.OrderBy(w => w.TimedSeconds).ToList();

	/// <summary>Easy runs for a day. Beginners get run-walk sessions, late in the plan also short easy runs.</summary>
	static List<RunWorkout> EasyOptions(bool beginner, bool late) =>
		beginner
			? Ascending(RunWalks.Concat(late ? EasyRuns.Where(w => w.TimedSeconds <= 35 * 60) : Enumerable.Empty<RunWorkout>()))
			: EasyRuns;

	/// <summary>
	/// Beginners get no separate long-run list; their long day draws from the same run-walk options
	/// as their easy days.
	/// </summary>
	static List<RunWorkout> LongOptions(bool beginner, bool late) =>
		beginner ? EasyOptions(beginner: true, late) : LongOptionsList;

	// Which two quality categories each phase of each distance emphasises, most important first.
	internal static string[] RunKeyCategories(RunGoal goal, PlanGenerator.Phase phase) => (goal, phase) switch
	{
		(RunGoal.K5, PlanGenerator.Phase.Base) => new[] { HillCategory, TempoCategory },
		(RunGoal.K5, PlanGenerator.Phase.Build) => new[] { ThresholdCategory, Vo2Category },
		(RunGoal.K5, _) => new[] { Vo2Category, ThresholdCategory },
		(RunGoal.K10, PlanGenerator.Phase.Base) or (RunGoal.Duathlon, PlanGenerator.Phase.Base) or (RunGoal.Triathlon, PlanGenerator.Phase.Base) => new[] { HillCategory, TempoCategory },
		(RunGoal.K10, _) or (RunGoal.Duathlon, _) or (RunGoal.Triathlon, _) => new[] { ThresholdCategory, Vo2Category },
		(RunGoal.Half, PlanGenerator.Phase.Base) => new[] { StrideCategory, TempoCategory },
		(RunGoal.Half, PlanGenerator.Phase.Build) => new[] { TempoCategory, ThresholdCategory },
		(RunGoal.Half, _) => new[] { ThresholdCategory, TempoCategory },
		(RunGoal.Marathon, PlanGenerator.Phase.Base) => new[] { StrideCategory, TempoCategory },
		(RunGoal.Marathon, _) => new[] { TempoCategory, ThresholdCategory },
		(_, PlanGenerator.Phase.Base) => new[] { StrideCategory, TempoCategory },
		(_, PlanGenerator.Phase.Build) => new[] { TempoCategory, HillCategory },
		_ => new[] { ThresholdCategory, TempoCategory },
	};

	/// <summary>
	/// Picks a workout of the category by difficulty: 0 gives the lowest-scoring one that fits, 1
	/// the highest. Workouts in avoid are skipped when possible. Returns null only when none fits
	/// the time and the fits filter.
	/// </summary>
	static RunWorkout? RunPick(string category, int minutes, double difficulty, ICollection<string> avoid, Func<RunWorkout, bool> fits)
	{
		var inCategory = RunWorkoutLibrary.All.Where(w => w.Category == category && fits(w)).ToList();
		// Take workouts of about the right length: between 70 % and all of the available time.
		var limit = minutes * 60;
		// For example, 40 minutes allows 1680 to 2400 s.
		var pool = inCategory.Where(w => w.TimedSeconds <= limit && w.TimedSeconds >= minutes * 60 * 0.7).ToList();
		if (pool.Count == 0)
		{
			// Nothing that close by duration; take the longest workouts that still fit the time.
			var fitting = inCategory.Where(w => w.TimedSeconds <= limit).ToList();
			if (fitting.Count > 0)
			{
				var longest = fitting.Max(w => w.TimedSeconds);
				// The fallback keeps the same 70 % band, measured from the longest workout that
				// fits instead of from the time available.
				pool = fitting.Where(w => w.TimedSeconds >= longest * 0.7).ToList();
			}
		}

		if (pool.Count == 0)
			return null;

		// Sorting by Id after score gives equal scores a fixed order, so the same request always
		// yields the same plan.
		pool = pool.OrderBy(Score).ThenBy(w => w.Id, StringComparer.Ordinal).ToList();
		// For example, 5 workouts at difficulty 0.6 give round(0.6 × 4) = 2, the middle one.
		var start = (int)Math.Round(Math.Clamp(difficulty, 0, 1) * (pool.Count - 1));

		// First look at the workouts around the chosen one, then over the whole range.
		for (var offset = 0; offset < pool.Count; offset++)
			foreach (var index in new[] { start + offset, start - offset })
				if (index >= 0 && index < pool.Count && !avoid.Contains(pool[index].Id))
					return pool[index];

		// Reached when every candidate is in avoid; a repeat is then accepted rather than leaving
		// the day empty.
		return pool[start];
	}
	#endregion

	#region Placing sessions within the week

	/// <summary>
	/// One session on one day. A day can hold two slots when it has both a ride and a run.
	/// </summary>
	sealed class Slot
	{
		public int Day;
		public string Sport;
		public bool Long;        // The sport's long session.
		public int Key = -1;     // Index in the week's key categories, or -1.
		public bool Recovery;    // Easier than usual.
		public bool Second;      // Second session of a two-session day.
		public int RunCap;       // Run sessions only: the longest the day has time for.
		public string? Name;

		public Slot(int day, string sport)
		{
			Day = day;
			Sport = sport;
		}

		/// <summary>
		/// Long and key sessions count as hard for spacing, recovery days and the Sunday-to-Monday
		/// rule.
		/// </summary>
		public bool Hard => Long || Key >= 0;
	}

	sealed record Demand(string Sport, bool Long, int Key);

	sealed class Flex
	{
		public Slot Slot;
		public List<RunWorkout> Options;
		public int Index;

		public Flex(Slot slot, List<RunWorkout> options)
		{
			Slot = slot;
			Options = options;
		}

		public int Seconds => Options[Index].TimedSeconds;
	}

	/// <summary>Whether two weekdays are the same or next to each other, Sunday and Monday included.</summary>
	static bool Neighbours(int a, int b)
	{
		var d = Math.Abs(a - b);
		// Days wrap around the week, so 0 and 6 are neighbours: d = 6 gives min(6, 1) = 1.
		return Math.Min(d, 7 - d) <= 1;
	}

	/// <summary>
	/// Chooses a slot for each long and key session, in the order of the demands. Each
	/// session needs a slot of its sport, no two of them fall on the same or neighbouring
	/// days, and after a hard Sunday the Monday stays free. Long sessions on the requested
	/// long day score highest, then the widest spacing between the sessions. When not all
	/// demands fit, the last ones are dropped. Returns the slot index of each kept demand.
	/// </summary>
	static int[] Place(List<Slot> slots, List<Demand> demands, int longRide, int longRun, bool previousSundayHard)
	{
		// Tries to place every demand, then one fewer each round, dropping from the end. Demands
		// are listed long sessions first, so key sessions are dropped before them.
		for (var k = demands.Count; k >= 0; k--)
		{
			int[]? best = null;
			var bestScore = (-1, -1);
			var chosen = new int[k];

			void Search(int i)
			{
				if (i == k)
				{
					var score = 0;
					for (var g = 0; g < k; g++)
						if (demands[g].Long && slots[chosen[g]].Day == (demands[g].Sport == "ride" ? longRide : longRun))
							score += 1 << (8 - g);
					var days = chosen.Select(c => slots[c].Day).OrderBy(d => d).ToList();
					// The gap is the smallest circular spacing between the chosen days. For
					// example, days 1, 3 and 6 give 2, 3 and 2 (6 to 1 across the week end), so
					// the gap is 2. With fewer than two days it counts as a full week.
					var gap = days.Count < 2 ? 7 : days.Select((d, n) => (days[(n + 1) % days.Count] - d + 7) % 7).Min();
					var result = (score, gap);
					// Tuples compare their first item first: the long-day score always wins, and
					// the gap only breaks ties. The strict comparison keeps the first of equal
					// results found.
					if (result.CompareTo(bestScore) > 0)
					{
						bestScore = result;
						best = (int[])chosen.Clone();
					}
					return;
				}

				for (var s = 0; s < slots.Count; s++)
				{
					if (slots[s].Sport != demands[i].Sport)
						continue;
					// Day 0 is the Monday after the previous week's day 6.
					if (previousSundayHard && slots[s].Day == 0)
						continue;
					var clash = false;
					// Only demands already chosen need checking; a slot on a neighbouring day is
					// also refused, so a ride and a run demand can never share a day.
					for (var m = 0; m < i && !clash; m++)
						clash = Neighbours(slots[chosen[m]].Day, slots[s].Day);
					if (!clash)
					{
						chosen[i] = s;
						Search(i + 1);
					}
				}
			}

			Search(0);
			if (best is not null)
				return best;
		}

		return Array.Empty<int>();
	}

	/// <summary>Growth of the weekly run time: at most 10 %, with a single run day rounded up to whole five minutes.</summary>
	static long GrowthLimit(long seconds, bool oneDay) =>
		oneDay ? (seconds * 110 / 100 + 299) / 300 * 300 : seconds * 110 / 100;

	/// <summary>
	/// flags must have at least 7 entries.
	/// </summary>
	static List<int> DaysOf(bool[] flags) => Enumerable.Range(0, 7).Where(d => flags[d]).ToList();

	/// <summary>Keeps ride and run days apart unless two-session days are allowed; the main sport keeps its days.</summary>
	static void AssignSportDays(PlanRequest r, List<int> rideDays, List<int> runDays)
	{
		// A sport with no chosen days still gets its long day, clamped into 0–6.
		if (rideDays.Count == 0)
			rideDays.Add(Math.Clamp(r.LongDay, 0, 6));
		if (runDays.Count == 0)
			runDays.Add(Math.Clamp(r.RunLongDay, 0, 6));
		if (r.TwoSessionDays)
			return;

		var runFirst = r.MainSport == "run";
		var main = runFirst ? runDays : rideDays;
		var secondary = runFirst ? rideDays : runDays;
		var mainLong = runFirst ? r.RunLongDay : r.LongDay;
		var secondaryLong = runFirst ? r.LongDay : r.RunLongDay;
		var wanted = secondary.Count;

		// The other sport needs at least one day of its own.
		if (main.Count == 7)
			main.Remove(main.Last(d => d != mainLong));
		secondary.RemoveAll(main.Contains);
		if (secondary.Count >= wanted)
			return;

		var free = Enumerable.Range(0, 7).Where(d => !main.Contains(d) && !secondary.Contains(d));
		// Sorting on d != secondaryLong puts the secondary sport's long day first when it is free;
		// further days follow in weekday order.
		secondary.AddRange(free.OrderBy(d => d != secondaryLong).Take(wanted - secondary.Count).ToArray());
		secondary.Sort();
	}

	static int RunKeyCount(PlanRequest r, int runDays)
	{
		// One run day is kept for the long run; the rest can carry quality work.
		var quality = runDays > 1 ? runDays - 1 : 0;
		return r.RunLevel switch
		{
			Level.Beginner => 0,
			Level.Intermediate => quality == 0 ? 0 : quality <= 2 ? 1 : 2,
			_ => quality switch { 0 => 0, 1 => 1, _ => 2 },
		};
	}

	static int RideKeyCount(PlanRequest r, int rideDays)
	{
		// The long ride takes one day, the same as for runs.
		var quality = rideDays > 1 ? rideDays - 1 : 0;
		return quality switch
		{
			0 => 0,
			1 => 1,
			2 => r.Level == Level.Beginner ? 1 : 2,
			3 => 2,
			4 => r.Level == Level.Advanced ? 3 : 2,
			_ => r.Level == Level.Beginner ? 2 : 3,
		};
	}

	/// <summary>Builds a training plan for the request.</summary>
	public static TrainingPlan Generate(PlanRequest r, bool allowSingleEventWeek = false)
		=> Generate(r, allowSingleEventWeek, null);

	/// <summary>
	/// raceTraining, when given, replaces the linear progress through the plan and turns off the
	/// separate pre-event taper week.
	/// </summary>
	internal static TrainingPlan Generate(PlanRequest r, bool allowSingleEventWeek, RaceTraining? raceTraining)
	{
		// Race plan: a built plan ending on race day, not a generic plan with the race label added.
		var raceSchedule = RaceSchedule.ForPlan(r);
		if (raceSchedule.Length > 0)
			return RaceSchedule.Generate(r, raceSchedule, allowSingleEventWeek);

		var rideDays = r.Sport == "both" ? DaysOf(r.Days) : new List<int>();
		var runDays = DaysOf(r.RunDays);
		// A running plan with no days chosen runs on day 6.
		if (r.Sport == "run" && runDays.Count == 0)
			runDays.Add(6);
		if (r.Sport == "both")
			AssignSportDays(r, rideDays, runDays);
		var hasRide = rideDays.Count > 0;
		var hasRun = runDays.Count > 0;
		// If the requested long day is not a training day, the last day of that sport takes the
		// long session.
		var longRideDay = hasRide ? rideDays.Contains(r.LongDay) ? r.LongDay : rideDays[^1] : -1;
		var longRunDay = hasRun ? runDays.Contains(r.RunLongDay) ? r.RunLongDay : runDays[^1] : -1;
		var equalSports = hasRide && hasRun && r.MainSport == "equal";
		var mainSport = !hasRide ? "run" : !hasRun ? "ride" : r.MainSport == "run" ? "run" : "ride";
		var runFirst = mainSport == "run";

		var rideKeyCount = hasRide ? RideKeyCount(r, rideDays.Count) : 0;
		var runKeyCount = hasRun ? RunKeyCount(r, runDays.Count) : 0;
		if (hasRide && hasRun)
		{
			// With two sports, only the main one gets a second key session.
			rideKeyCount = Math.Min(rideKeyCount, mainSport == "ride" && !equalSports ? 2 : 1);
			runKeyCount = Math.Min(runKeyCount, mainSport == "run" && !equalSports ? 2 : 1);
		}

		// An event plan needs at least one week before the event week unless a single event week
		// is allowed.
		var weeks = Math.Max(r.EventDay.HasValue && !allowSingleEventWeek ? 2 : 1, r.Weeks);
		// With an event, the lighter week is the one before the event week; without one, it is the
		// last week. Plans under 6 weeks get no such week.
		var taperWeek = raceTraining.HasValue ? -1 : r.EventDay.HasValue ? weeks >= 6 ? weeks - 2 : -1 : weeks >= 6 ? weeks - 1 : -1;

		// The last week holds the event.
		var eventWeek = r.EventDay.HasValue ? weeks - 1 : -1;
		// Only these weeks count toward phase progress; the lighter week and the event week come
		// after them.
		var work = weeks - (eventWeek >= 0 ? 1 : 0) - (taperWeek >= 0 ? 1 : 0);
		var beginnerRide = hasRide && r.Level == Level.Beginner;
		var beginnerRun = hasRun && r.RunLevel == Level.Beginner;
		// Beginners recover every third week, others every fourth.
		var cycle = beginnerRide || beginnerRun ? 3 : 4;

		double baseEnd, buildEnd;
		if (!runFirst && r.Goal == Goal.Base)
		{
			baseEnd = 0.6;
			// A build end above 1 means Base goals never reach the Peak phase.
			buildEnd = 1.01;
		}
		else if (runFirst && r.RunGoal is RunGoal.Half or RunGoal.Marathon)
		{
			baseEnd = 0.5;
			buildEnd = 0.85;
		}
		else
		{
			baseEnd = 0.4;
			buildEnd = 0.8;
		}

		// Week 0 starts in Base. For example, with work = 10 and baseEnd 0.4, weeks 0–3 are Base.
		PlanGenerator.Phase PhaseOf(int week)
		{
			var share = raceTraining?.Progress(week) ?? (double)week / work;
			return share < baseEnd ? PlanGenerator.Phase.Base
				: share < buildEnd ? PlanGenerator.Phase.Build : PlanGenerator.Phase.Peak;
		}
		var (rideStart, rideEnd) = Fitness(r.Level);
		var (runStart, runEnd) = Fitness(r.RunLevel);

		var rideWeekly = (rideDays.Count > 1 ? rideDays.Count - 1 : 0) * r.WeekdayMinutes + r.LongMinutes;
		// The ride scale starts from the current hours plus 20 %, relative to the full planned
		// week, and is kept between 0.5 and 1. Without current hours it is 1, so rides start at
		// full length.
		var rideScale = r.CurrentHours is double hours ? Math.Clamp(Math.Max(hours, 1.5) * 60 * 1.2 / rideWeekly, 0.5, 1) : 1;
		var runWeekly = (runDays.Count > 1 ? (runDays.Count - 1) * r.RunWeekdayMinutes + r.RunLongMinutes : r.RunLongMinutes) * 60L;
		// Current hours plus 10 % gives the starting run week, kept between half and all of the
		// planned week. For example, 2 hours gives 7920 s.
		var runBase = r.RunCurrentHours is double h
			? Math.Clamp((long)(Math.Max(h, 1) * 3600 * 1.1), runWeekly / 2, runWeekly)
			: runWeekly * (beginnerRun ? 60L : 75) / 100;

		var title = r.EventDay is { } && r.EventLabel.Length > 0 ? L.T("Event on {0} – {1}", r.EventLabel, L.Count(weeks, "week", "weeks"))
			: Title(r, hasRide, hasRun) + " – " + L.Count(weeks, "week", "weeks");
		var plan = new TrainingPlan
		{
			Name = title,
			Description = L.T("{0}-week plan, {1} a week. ", weeks, L.Count(rideDays.Count + runDays.Count, "session", "sessions")) + Hint(r, hasRide, hasRun),
		};

		var lastWeek = new List<string>();
		var phaseCounts = new Dictionary<PlanGenerator.Phase, int>();
		var easyOrder = r.Goal == Goal.Racing
			? new[] { "steady", "sprints", "waves" }
			: new[] { "steady", "waves", "progressive" };
		long previousWeekSeconds = 0, previousLongSeconds = 0;
		var previousSundayHard = false;
		var firstSport = equalSports ? "ride" : mainSport;
		for (var w = 0; w < weeks; w++)
		{
			var taper = w == taperWeek;
			var isEventWeek = w == eventWeek;
			// Every cycle-th week is a recovery week, but never the last work week. With cycle 4
			// these are weeks 3, 7 and so on.
			var recovery = w < work - 1 && (w + 1) % cycle == 0;
			var easy = recovery || taper || isEventWeek;
			// A recovery week takes its phase from the week before it, so it does not count as the
			// first week of a new phase.
			var phase = PhaseOf(Math.Clamp(recovery ? w - 1 : w, 0, Math.Max(0, work - 1)));
			var workWeeks = Enumerable.Range(0, work).Where(i => PhaseOf(i) == phase).ToList();
			// p is the week's position within its phase, from 0 to 1. A phase of only one week
			// sits at 0.5.
			double p = workWeeks.Count > 1 ? (double)workWeeks.IndexOf(Math.Min(w, work - 1)) / (workWeeks.Count - 1) : 0.5;

			// Difficulty rises through each phase; easy weeks stay at the starting level.
			var rideDifficulty = easy ? rideStart : rideStart + (rideEnd - rideStart) * p;
			var runDifficulty = easy ? runStart : runStart + (runEnd - runStart) * p;
			var progress = work > 1 ? (double)Math.Min(w, work - 1) / (work - 1) : 1.0;
			// Rides reach full length halfway through the plan. For example, a scale of 0.6 at
			// progress 0.25 gives 0.6 + 0.4 × 0.5 = 0.8.
			var ramp = rideScale + (1 - rideScale) * Math.Min(1, progress / 0.5);
			var weekday = Math.Max(30, (int)Math.Round(r.WeekdayMinutes * ramp / 5.0) * 5);
			var longDay = Math.Max(weekday, (int)Math.Round(r.LongMinutes * ramp / 5.0) * 5);
			var weekTarget = 0L;
			if (hasRun)
			{
				// Lighter and recovery weeks cut last week's run time to 60 % and 75 %. Other
				// weeks grow by the growth limit, capped at the planned weekly time.
				weekTarget = previousWeekSeconds == 0 ? runBase
					: taper ? previousWeekSeconds * 60 / 100
					: recovery ? previousWeekSeconds * 75 / 100
					: Math.Min(runWeekly, GrowthLimit(previousWeekSeconds, runDays.Count == 1));
			}

			var runWeekday = Math.Max(20, r.RunWeekdayMinutes);
			var runLongDay = Math.Max(runWeekday, r.RunLongMinutes);
			var runMin = easy ? Math.Max(20, runWeekday * 3 / 4) : runWeekday;
			// True for the last third of the work weeks; beginners then also get short easy runs.
			var late = w * 3 >= work * 2;
			var week = new PlanWeek
			{
				Label = isEventWeek ? "Event week" : taper ? "Taper" : recovery ? "Recovery" : phase + " " + (phaseCounts[phase] = phaseCounts.GetValueOrDefault(phase) + 1),
			};
			var keyCategories = PlanGenerator.KeyCategories(r.Goal, phase);
			var runKeyCategories = RunKeyCategories(r.RunGoal, phase);
			var usedKeys = new List<string>();

			var slots = new List<Slot>();
			for (var day = 0; day < 7; day++)
			{
				if (rideDays.Contains(day))
					slots.Add(new Slot(day, "ride"));
				if (runDays.Contains(day))
					slots.Add(new Slot(day, "run"));
			}

			// An event at the end: everything before it stays easy and short.
			if (isEventWeek)
			{
				var eventDay = r.EventDay!.Value;
				// Only the days before the event get sessions.
				var before = slots.Where(s => s.Day < eventDay).ToList();
				OrderSecondSessions(before, mainSport);
				var keySet = false;
				foreach (var slot in before)
				{
					// One key session still goes in, but not on the day before the event.
					var dayBefore = slot.Day == eventDay - 1;
					var chosen = !keySet
						&& !slot.Second && slot.Sport == firstSport && !dayBefore
						&& !(previousSundayHard && slot.Day == 0)
						&& (slot.Sport == "ride" || !beginnerRun);
					if (chosen)
						keySet = true;
					if (slot.Sport == "ride")
						slot.Name = dayBefore || slot.Second ? PlanGenerator.PickEndurance(30, "recovery").Name
							: chosen ? PlanGenerator.Pick(keyCategories[0], Math.Min(weekday, 45), rideStart, lastWeek).Name
							: PlanGenerator.PickEndurance(Math.Min(weekday, 45), "steady").Name;
					else
					{
						slot.RunCap = dayBefore ? 20 : slot.Second ? 30 : 45;
						slot.Recovery = dayBefore;
						if (chosen)
							slot.Key = 0;
					}
				}
				// The event week has no long run (long cap 0), and its runs total no more than the
				// last full week.
				FillRuns(before, runWeekday, 0, Math.Min(runWeekday, 45), beginnerRun, late: false, Math.Min(weekTarget, previousWeekSeconds), runKeyCategories, runStart, lastWeek, usedKeys, null);
				Publish(week, before);
				plan.Weeks.Add(week);
				continue;
			}

			// With equal sports, odd weeks offer the first key session to running.
			var orderedSports = equalSports && w % 2 == 1 ? new[] { "run", "ride" } : new[] { firstSport, firstSport == "ride" ? "run" : "ride" };
			var demands = new List<Demand>();
			foreach (var sport in equalSports ? new[] { "ride", "run" } : new[] { mainSport, mainSport == "ride" ? "run" : "ride" })
			{
				var present = sport == "ride" ? hasRide : hasRun;
				if (present)
					demands.Add(new Demand(sport, Long: true, Key: -1));
			}
			var keys = new List<Demand>();
			for (var k = 0; k < 3; k++)
				foreach (var sport in orderedSports)
				{
					if (k < (sport == "ride" ? rideKeyCount : runKeyCount))
						keys.Add(new Demand(sport, Long: false, Key: k));
				}
			// Easy weeks keep only the first key session.
			if (easy && keys.Count > 1)
				keys = keys.GetRange(0, 1);
			demands.AddRange(keys);

			// Demands not placed stay as ordinary easy sessions.
			var placed = Place(slots, demands, longRideDay, longRunDay, previousSundayHard);
			for (var i = 0; i < placed.Length; i++)
			{
				if (demands[i].Long)
					slots[placed[i]].Long = true;
				else
					slots[placed[i]].Key = demands[i].Key;
			}

			OrderSecondSessions(slots, mainSport);
			foreach (var slot in slots.Where(s => !s.Hard && !s.Second))
				slot.Recovery = (slot.Sport == "ride" ? (rideDays.Count >= 3) : runDays.Count >= 4)
					&& (slot.Day == 0 ? previousSundayHard : slots.Any(o => o.Hard && o.Day == slot.Day - 1));

			var rides = slots.Where(s => s.Sport == "ride").ToList();
			var weekMin = easy ? Math.Max(30, weekday * 3 / 4) : weekday;
			var easyRide = PlanGenerator.PickEndurance(Math.Min(weekday, 45), "recovery");
			var extra = 0;
			foreach (var slot in rides)
			{
				Workout workout;
				if (slot.Second)
					workout = PlanGenerator.PickEndurance(30, "recovery");
				else if (slot.Key >= 0)
				{
					var cap = taper ? Math.Min(weekday, 60) : weekday;
					// Excluding this week's earlier picks and last week's keeps key rides from
					// repeating back to back.
					workout = PlanGenerator.Pick(keyCategories[slot.Key], cap, rideDifficulty, lastWeek.Concat(usedKeys).ToList());
				}
				else if (slot.Long)
				{
					// Long rides grow through the plan; easy weeks keep at least 60 % of the long-ride time.
					var minimum = easy ? Math.Max(Math.Min(longDay, 60), longDay * 6 / 10) : (int)Math.Round(longDay * (0.65 + 0.35 * progress));
					minimum = Math.Max(Math.Min(longDay, 60), minimum);
					var styles = easy || phase == PlanGenerator.Phase.Base
						? new[] { "steady", "progressive" }
						: r.Goal == Goal.Racing
							? new[] { "sprints", "waves" }
							: r.Goal is Goal.Base or Goal.Climbing or Goal.Ftp
								? new[] { "tempofinish", "progressive" }
								: new[] { "waves", "progressive" };
					// The two styles alternate from week to week.
					var style = styles[w % 2];
					workout = PlanGenerator.PickEndurance(minimum, style);
				}
				else
				{
					extra++;
					workout = slot.Recovery ? easyRide : PlanGenerator.PickEndurance(weekMin, easyOrder[(w + extra) % easyOrder.Length]);
				}

				slot.Name = workout.Name;
				if (!slot.Second)
					usedKeys.Add(workout.Name);
			}

			if (hasRun)
			{
				// The long run grows from last week's longest run, within the long-run time.
				var longTarget = previousLongSeconds == 0 ? runLongDay * 60L
					: Math.Min(runLongDay * 60L, previousLongSeconds * (taper ? 60 : recovery ? 75 : 115) / 100);
				Slot? test = null;
				// The 30-minute test goes on a key day, the only run day, or an easy day with no hard day beside it.
				if (r.Sport == "run" && r.RampTest && w == 0 && !beginnerRun)
					test = slots.FirstOrDefault(s => s.Key >= 0) ?? (runDays.Count == 1 ? slots[0] : null) ?? slots.FirstOrDefault(d => !d.Hard && !slots.Any(o => o.Hard && Neighbours(o.Day, d.Day)));
				var (runTotal, longestRun) = FillRuns(slots, runWeekday, longTarget, taper ? Math.Min(runMin, 60) : runMin, beginnerRun, late, weekTarget, runKeyCategories, runDifficulty, lastWeek, usedKeys, test);
				// Easy weeks leave the reference values alone, so the next week grows from the
				// last full week.
				if (!easy)
				{
					previousWeekSeconds = runTotal;
					if (longestRun > 0)
						previousLongSeconds = longestRun;
				}
			}

			// A hard Sunday keeps the next Monday free of hard sessions.
			previousSundayHard = slots.Any(s => s.Day == 6 && s.Hard);

			Publish(week, slots);

			// The key sessions used this week, rides by name and runs by id, are avoided next
			// week.
			lastWeek = usedKeys;
			plan.Weeks.Add(week);
		}

		return plan;
	}

	// When two sessions fall on the same day, the hard one (or else the main sport's) comes first;
	// the other is marked as the day's second session.
	static void OrderSecondSessions(List<Slot> slots, string mainSport)
	{
		foreach (var day in slots.GroupBy(s => s.Day).Where(g => g.Count() == 2))
		{
			// FirstOrDefault returns the first hard slot, so if both are hard the earlier slot
			// stays first.
			var first = day.FirstOrDefault(s => s.Hard) ?? day.First(s => s.Sport == mainSport);
			day.First(s => !ReferenceEquals(s, first)).Second = true;
		}
	}

	/// <summary>
	/// Chooses the week's runs: key runs first, then easy and long runs are lengthened
	/// while the week stays within <paramref name="target"/>.
	/// Returns the week's total and the length of the long run.
	/// </summary>
	static (long Total, int Longest) FillRuns(List<Slot> slots, int weekday, long longCap, int keyMinutes,
		bool beginner, bool late, long target, string[] categories, double difficulty, List<string> lastWeek, List<string> used, Slot? test)
	{
		var flexes = new List<Flex>();
		foreach (var slot in slots.Where(s => s.Sport == "run"))
		{
			List<RunWorkout> options;
			long cap;
			if (!slot.Long)
			{
				// Recovery runs are easier than easy runs; beginners keep their run-walk sessions on recovery days too.
				if (slot.RunCap > 0)
				{
					options = slot.Recovery && !beginner ? RecoveryRuns : EasyOptions(beginner, late);
					cap = Math.Min(weekday, slot.RunCap) * 60L;
				}
				else if (slot.Second)
				{
					options = EasyOptions(beginner, late);
					cap = Math.Min(weekday, 30) * 60L;
				}
				else if (slot.Recovery && !beginner)
				{
					options = RecoveryRuns;
					cap = Math.Min(50, weekday) * 60L;
				}
				else
				{
					options = EasyOptions(beginner, late);
					cap = weekday * 60L;
				}
			}
			else
			{
				options = LongOptions(beginner, late);
				cap = longCap;
			}

			// A run day may not fall far below its minimum, with an easy fallback when options are sparse.
			var minimum = Math.Min(slot.Long ? Math.Max(longCap, weekday * 60L) : cap, beginner ? RunWalks[0].TimedSeconds : 20 * 60);
			// A fixed-length workout (a key or test) is swapped in later; the list built here is
			// sorted, and the run can later move up but never down.
			var fitting = options.Where(o => o.TimedSeconds >= minimum && o.TimedSeconds <= Math.Max(cap, minimum)).ToList();
			if (fitting.Count == 0)
				fitting.Add(EasyRuns[0]);
			flexes.Add(new Flex(slot, fitting));
		}

		var longest = flexes.FirstOrDefault(f => f.Slot.Long);
		long total = flexes.Sum(f => (long)f.Seconds);

		// Key runs (and the 30-minute test, where there is one). Each is capped at what the day has time for.
		foreach (var f in flexes.Where(f => f.Slot.Key >= 0 || f.Slot == test))
		{
			var testWorkout = test is not null && f.Slot == test ? RunWorkoutLibrary.Find("test-30-min") : null;
			var limit = f.Slot.Long ? longCap : weekday * 60L;

			// Returns the long run's first option, from its current index, that is at least as
			// long as w, or -1 if none is. This keeps no run longer than the long run.
			int Fits(RunWorkout w)
			{
				if (longest is not null && f != longest)
					return longest.Options.FindIndex(longest.Index, o => o.TimedSeconds >= w.TimedSeconds);
				return 0;
			}

			bool OK(RunWorkout w)
			{
				var index = Fits(w);
				// A key run is accepted only if the week, including any lengthening of the long
				// run, stays within the target.
				return index >= 0 && total + w.TimedSeconds - f.Seconds + (longest is null || f == longest ? 0 : longest.Options[index].TimedSeconds - longest.Seconds) <= target;
			}

			var workout = testWorkout is not null && testWorkout.TimedSeconds <= limit && OK(testWorkout) ? testWorkout
				: f.Slot.Key >= 0 ? RunPick(categories[f.Slot.Key], keyMinutes, difficulty, lastWeek.Concat(used).ToList(), OK) : null;
			if (workout is null)
			{
				// Nothing fits the day: the slot stays easy.
				f.Slot.Key = -1;
				continue;
			}

			if (longest is not null && f != longest)
			{
				var longIndex = Fits(workout);
				total += longest.Options[longIndex].TimedSeconds - longest.Seconds;
				longest.Index = longIndex;
			}
			total += workout.TimedSeconds - f.Seconds;
			f.Options = new List<RunWorkout> { workout };
			f.Index = 0;
			// A test on an easy day is marked as key 0, so it counts as hard in later checks.
			f.Slot.Key = Math.Max(0, f.Slot.Key);
			used.Add(workout.Id);
		}

		// Close the gap to the target by moving runs to longer options; no run may grow longer than the long run.
		while (true)
		{
			Flex? best = null;
			foreach (var f in flexes)
			{
				if (f.Index + 1 >= f.Options.Count)
					continue;
				var more = f.Options[f.Index + 1].TimedSeconds;
				if (total + more - f.Seconds > target)
					continue;
				if (longest is not null && f != longest && more > longest.Seconds)
					continue;
				// The run that is furthest below its longest option goes up first.
				if (best is not null && !(f.Seconds * 1.0 / f.Options[^1].TimedSeconds < best.Seconds * 1.0 / best.Options[^1].TimedSeconds))
					continue;
				best = f;
			}
			if (best is null)
				break;

			// Each step moves one run to its next longer option, until no move fits the target.
			total += best.Options[best.Index + 1].TimedSeconds - best.Seconds;
			best.Index++;
		}

		foreach (var f in flexes)
		{
			f.Slot.Name = f.Options[f.Index].Id;
			if (!f.Slot.Second && f.Slot.Key < 0)
				used.Add(f.Slot.Name);
		}

		return (total, longest?.Seconds ?? 0);
	}

	/// <summary>Writes the sessions into the week: the first session of a day, the second one, and which days are runs.</summary>
	static void Publish(PlanWeek week, List<Slot> slots)
	{
		var sports = new string?[7];
		foreach (var day in slots.Where(s => s.Name != null).GroupBy(s => s.Day))
		{
			var sessions = day.ToList();
			var first = sessions.FirstOrDefault(s => !s.Second) ?? sessions[0];
			week.Days[day.Key] = first.Name;
			if (first.Sport == "run")
				sports[day.Key] = "run";
			if (sessions.Count > 1)
				week.Days2[day.Key] = sessions.First(s => !ReferenceEquals(s, first)).Name;
		}

		// DaySports stays unset for weeks where no day starts with a run.
		if (sports.Any(s => s != null))
			week.DaySports = sports;
	}
	#endregion

	static string Title(PlanRequest r, bool hasRide, bool hasRun)
	{
		if (hasRun && !hasRide)
			return RunGoalName(r.RunGoal);
		if (hasRide && !hasRun)
			return PlanGenerator.GoalName(r.Goal);
		var goal = r.RunGoal != RunGoal.Fitness ? RunGoalName(r.RunGoal) : PlanGenerator.GoalName(r.Goal);
		return L.T("{0} (ride + run)", goal);
	}

	static string Hint(PlanRequest r, bool hasRide, bool hasRun)
	{
		if (!hasRun || (hasRide && r.RunGoal == RunGoal.Fitness))
			return PlanGenerator.GoalHint(r.Goal);
		return RunGoalHint(r.RunGoal);
	}
}

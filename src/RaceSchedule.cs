/*
 * Builds a training plan around races: ForPlan selects the A and B races whose window overlaps the
 * plan, and Generate takes that list. When an A race lies ahead, Generate regenerates the training
 * between A-race windows. It then clears race days and turns nearby workouts into recovery
 * sessions before labelling weeks, with Window giving the day counts both steps use.
 */
namespace FtpBuilder;

public static class RaceSchedule
{
	internal static IEnumerable<Race> Ordered(IEnumerable<Race> races) =>
		races.OrderBy(r => r.Date, StringComparer.Ordinal)
		     .ThenBy(r => r.Priority, StringComparer.Ordinal)
		     .ThenBy(r => r.Id, StringComparer.Ordinal);

	internal static Race[] ForPlan(PlanRequest r) =>
		r.StartDate is { } start
			? Ordered(r.Races).Where(race => (race.Priority == "A" || race.Priority == "B") && (r.Sport == "both" || race.Sport == r.Sport))
			  .Where(race => { var d = race.Day.DayNumber - start.DayNumber; var (b, _, a) = Window(race); return d + a >= 0 && d - b < r.Weeks * 7; }).ToArray()
			: [];

	/// <summary>
	/// Arms are tried in order, so a B race gets the short window at any distance.
	/// </summary>
	private static (int Before, int During, int After) Window(Race race) => race switch
	{
		{ Priority: "B" } => (3, 1, 2),
		{ Sport: not "ride", DistanceKm: >= 42 } => (21, 7, 14),
		{ Sport: not "ride", DistanceKm: >= 20 } => (14, 4, 8),
		_ => (7, 2, 5)
	};

	internal static TrainingPlan Generate(PlanRequest request, Race[] races, bool allowSingleEventWeek)
	{
		var start = request.StartDate!.Value.DayNumber;
		var r = request.Clone();
		r.Races = [];
		var plan = PlanGenerator.Generate(r, allowSingleEventWeek, null);
		plan.RaceCount = races.Length;
		var hasMain = races.Any(race => race.Priority == "A");
		var windows = races.Select(race => (Race: race, Day: race.Day.DayNumber - start, Window: Window(race))).ToList();
		if (hasMain && request.EventDay is { } offset)
		{
			// The offset counts from the start of the last plan week, so with 12 weeks and offset
			// 5 the event lands on day 82.
			var day = (plan.Weeks.Count - 1) * 7 + offset;
			if (!windows.Any(window => window.Day == day && window.Race.Priority == "A"))
			{
				// If no A race falls on that day, a synthetic A race sized from the run goal is
				// added there so the event day still gets a window.
				var fallback = new Race("", "", "", r.Sport == "ride" ? "ride" : "run", "other",
					r.RunGoal == RunGoal.Marathon ? 42.195 : r.RunGoal == RunGoal.Half ? 21.1 : 10, "A");
				windows.Add((fallback, day, Window(fallback)));
			}
		}
		var weeks = plan.Weeks;
		if (windows.Any(x => x.Race.Priority == "A" && x.Day >= 0))
		{
			r.EventDay = null;
			r.EventLabel = "";
			var trainingStart = 0;
			r.RampTest = false;
			void Segment(int end, bool beforeRace)
			{
				if (end <= trainingStart) return;
				var startWeek = trainingStart / 7;
				r.Weeks = (end + 6) / 7 - startWeek;
				var extra = PlanGenerator.Generate(r, false,
					beforeRace ? new RaceTraining(trainingStart % 7, end - trainingStart) : null);
				for (var i = 0; i < extra.Weeks.Count; i++) weeks[startWeek + i] = extra.Weeks[i];
			}
			var horizon = weeks.Count * 7;
			// Races are taken in order of taper start, and Math.Max stops an overlapping window
			// from moving the next start back. Segment rounds up to whole weeks: start 0 and end
			// 19 regenerate weeks 0 to 2.
			foreach (var (_, day, window) in windows.Where(x => x.Race.Priority == "A").OrderBy(x => x.Day - x.Window.Before))
			{
				Segment(Math.Min(horizon, day - window.Before), true);
				trainingStart = Math.Max(trainingStart, day + window.After + 1);
			}
			Segment(horizon, false);
		}
		for (var w = 0; w < weeks.Count; w++)
		{
			var week = weeks[w];
			var hasA = false; var hasB = false; var aNext = false; var hasTraining = false; var aGap = false;
			for (var i = 0; i < 7; i++)
			{
				var day = w * 7 + i;
				var inCoverage = false; var inRecovery = false;
				foreach (var (race, target, window) in windows)
				{
					var distance = day - target;
					hasA |= race.Priority == "A" && distance == 0;
					hasB |= race.Priority == "B" && distance == 0;
					aNext |= race.Priority == "A" && distance < 0 && distance >= -window.Before;
					aGap |= race.Priority == "A" && distance > 0 && distance <= window.After;
					// Coverage is the race day through During days after it, plus the day before
					// an A race; covered days are emptied, while recovery days that hold a workout
					// get a short session of the same sport.
					inCoverage |= (distance >= 0 && distance <= window.During) || (race.Priority == "A" && distance == -1);
					inRecovery |= (distance < 0 && distance >= -window.Before) || (distance > 0 && distance <= window.After);
				}
				hasTraining |= !inCoverage && !inRecovery && week.Days[i] != null;
				if (inCoverage) week.Clear(i);
				else if (inRecovery && week.Days[i] != null)
				{
					var sport = week.Sport(i); week.Clear(i);
					if (sport == "ride") week.SetRide(i, "Recovery Spin 20");
					else week.SetRun(i, r.RunLevel == Level.Beginner ? "run-walk-6x30" : "recovery-15");
				}
			}
			// Labels are tried in this order, and a B race names an event week only when no
			// EventDay was requested.
			if (hasA) week.Label = "Event week";
			else if (aNext && !hasTraining) week.Label = "Taper";
			else if (aGap) week.Label = "Recovery";
			else if (hasB && request.EventDay is null) week.Label = "Event week";
		}
		return plan;
	}
}

using System;
using System.Collections.Generic;

namespace FtpBuilder;

/// A goal to be turned into an FtpBuilder plan.
public sealed class PlanRequest
{
    public Goal Goal { get; set; }
    public Level Level { get; set; } = Level.Intermediate;
    /// <summary>
    /// Seven flags, one per day of the week, indexed from 0. Clone copies this array, so edits to a
    /// clone's days never reach the saved request.
    /// </summary>
    public bool[] Days { get; set; } = { false, true, false, true, false, true, false };
    /// <summary>
    /// Index into Days. The default of 5 points at a day that Days marks true.
    /// </summary>
    public int LongDay { get; set; } = 5;
    public int WeekdayMinutes { get; set; } = 60;
    public int LongMinutes { get; set; } = 90;
    public int Weeks { get; set; } = 8;
    public bool RampTest { get; set; } = true;
    /// Race or event day.
    public int? EventDay { get; set; }          // null = no event
    /// <summary>
    /// Starts empty rather than null, so it can be read without a null check even when EventDay is
    /// null.
    /// </summary>
    public string EventLabel { get; set; } = "";
    /// Current hours per week.
    public double? CurrentHours { get; set; }

    /// The added sport, and how it relates to the main sport of the chosen goal.
    public string Sport { get; set; } = "ride";
    /// <summary>
    /// A free string, not an enum, so any value can be stored and nothing here checks it.
    /// </summary>
    public string MainSport { get; set; } = "equal";

    // Running goal and settings
    public RunGoal RunGoal { get; set; }
    public Level RunLevel { get; set; } = Level.Intermediate;
    /// <summary>
    /// Same seven-slot layout as Days, and Clone copies it the same way. The default RunLongDay of
    /// 6 points at a day marked true here.
    /// </summary>
    public bool[] RunDays { get; set; } = { false, true, false, true, false, false, true };
    public int RunLongDay { get; set; } = 6;
    public int RunWeekdayMinutes { get; set; } = 40;
    public int RunLongMinutes { get; set; } = 75;
    public double? RunCurrentHours { get; set; }
    public bool TwoSessionDays { get; set; } = false;

    /// Start date of the preparation (null = no date planned).
    public DateOnly? StartDate { get; set; }

    /// Events and races in the period.
    public IReadOnlyList<Race> Races { get; set; } = Array.Empty<Race>();
    /// A defensive copy, so requests already saved or in use are not changed.
    public PlanRequest Clone() => new()
    {
        Goal = Goal, Level = Level, Days = (bool[])Days.Clone(), LongDay = LongDay,
        WeekdayMinutes = WeekdayMinutes, LongMinutes = LongMinutes, Weeks = Weeks,
        RampTest = RampTest, EventDay = EventDay, EventLabel = EventLabel,
        CurrentHours = CurrentHours, Sport = Sport, MainSport = MainSport,
        RunGoal = RunGoal, RunLevel = RunLevel, RunDays = (bool[])RunDays.Clone(),
        RunLongDay = RunLongDay, RunWeekdayMinutes = RunWeekdayMinutes,
        RunLongMinutes = RunLongMinutes, RunCurrentHours = RunCurrentHours,
        TwoSessionDays = TwoSessionDays, StartDate = StartDate, Races = Races
    };
}

/*
 * These tests run proposal objects through Coach.Describe and Coach.CanApply, which return the
 * lines shown to the user and whether the proposal may be applied. They also check that Forget
 * empties Coach's static conversation state. The CoachPlanEdits checks use small plans that the
 * Week and Plan helpers build from a fixed Monday. An EditDay result of null means the edit was
 * refused; otherwise it is the edited plan.
 */
using System.Text.Json;

namespace FtpBuilder.Tests;

/// <summary>Coach's rules that run without Core (notes, profile and new-plan proposals, forgetting), and the
/// CoachPlanEdits rules Coach checks plan changes with.</summary>
public class CoachTests
{
    [Fact]
    public void NotesNeedAKnownSectionWithinTheLimit()
    {
        var notes = new CoachProposal { Kind = "notes", Notes = "Goal: gran fondo in June.\n\nLeft knee: no standing sprints." };
        // With no section, the notes still describe under "Conversation agreements", one line per
        // blank-line-separated paragraph, but they cannot be applied until a section is set.
        Assert.Equal(["Conversation agreements", "Goal: gran fondo in June.", "Left knee: no standing sprints."], Coach.Describe(notes));
        Assert.False(Coach.CanApply(notes));
        notes.Section = "health";
        Assert.Equal("Health and injuries", Coach.Describe(notes)[0]);
        Assert.True(Coach.CanApply(notes));
        notes.Notes = new string('x', CoachMemory.NoteLimit + 1);
        Assert.False(Coach.CanApply(notes));
        // An unknown section is refused even when the note is short.
        notes.Section = "diary";
        notes.Notes = "x";
        Assert.False(Coach.CanApply(notes));
    }

    [Fact]
    public void ProfileProposalShowsValuesAndNeedsNoPlan()
    {
        var profile = new CoachProposal { Kind = "profile", Profile = new() { ["thresholdPace"] = JsonSerializer.SerializeToElement(285) } };
        // Each profile key is described by its label and unit, followed by the value.
        Assert.Equal("Threshold pace (s/km) · 285", Coach.Describe(profile).Single());
        Assert.True(Coach.CanApply(profile));
        // A profile proposal with no values cannot be applied.
        Assert.False(Coach.CanApply(new CoachProposal { Kind = "profile" }));
    }

    [Fact]
    public void NewPlanIsRefusedWithItsReason()
    {
        // When the proposal is refused, Describe returns the reason as its single line.
        string? Refusal(CoachPlan? plan)
        {
            var proposal = new CoachProposal { Kind = "new_plan", Plan = plan };
            return Coach.CanApply(proposal) ? null : Coach.Describe(proposal).Single();
        }
        bool[] monday = [true, false, false, false, false, false, false];
        Assert.Equal("The proposal has no plan settings", Refusal(null));
        Assert.Equal("The proposal has no training days", Refusal(new CoachPlan()));
        // With Sport "both", riding days alone are not enough; running days are needed too.
        Assert.Equal("The proposal has no training days", Refusal(new CoachPlan { Sport = "both", Days = monday }));
        var both = new CoachPlan { Sport = "both", Days = monday, RunDays = monday };
        Assert.Equal("Choose different days for riding and running, or allow two sessions on the same day.", Refusal(both));
        both.TwoSessionDays = true;
        Assert.Null(Refusal(both));
        // The start is two weeks after this week's Monday, so it lies ahead whatever the day the
        // test runs.
        var start = PlanRepo.MondayOf(PlanRepo.Today).AddDays(14);
        var race = new CoachPlan { Days = monday, StartDate = $"{start:yyyy-MM-dd}", EventDate = $"{start.AddDays(-1):yyyy-MM-dd}" };
        Assert.Equal("The event date is before the start of the plan", Refusal(race));
        race.EventDate = $"{start:yyyy-MM-dd}";
        // An event on the plan's first day is accepted.
        Assert.Null(Refusal(race));
        Assert.Null(Refusal(new CoachPlan { Sport = "run", RunGoal = "5k", RunDays = [false, true] }));
    }

    [Fact]
    public void ForgetLeavesNothingOfTheConversation()
    {
        // The static Coach state is set here so that Forget has something to clear.
        Coach.Demo([new CoachMessage { Text = "Hello" }], 27);
        Coach.Unsent = "unsent";
        Coach.Forget();
        Assert.Empty(Coach.Messages);
        Assert.Null(Coach.Left);
        Assert.Null(Coach.Unsent);
        Assert.False(Coach.DemoMode);
    }

    /// <summary>
    /// 5 January 2026 is a Monday, so day index d of week w falls on Start.AddDays(7 * w + d).
    /// </summary>
    static readonly DateOnly Start = new(2026, 1, 5);

    /// <summary>
    /// The first session on a day goes to the ride or run slot according to its sport. A second
    /// session on the same day goes to Days2.
    /// </summary>
    static PlanWeek Week(params (int Day, string Sport, string Name)[] sessions)
    {
        var week = new PlanWeek { Label = "Base 1" };
        foreach (var (day, sport, name) in sessions)
            if (week.Days[day] is not null) week.Days2[day] = name;
            else if (sport == "run") week.SetRun(day, name);
            else week.SetRide(day, name);
        return week;
    }

    static TrainingPlan Plan(params PlanWeek[] weeks) => new() { Start = $"{Start:yyyy-MM-dd}", Weeks = [.. weeks] };

    [Fact]
    public void PlanEditsKeepHardDaysApartAndSecondSessionsShortAndEasy()
    {
        var edits = new CoachPlanEdits(300);
        var plan = Plan(Week((0, "run", "threshold-4x3"), (2, "run", "easy-30"), (4, "ride", "Endurance 60"), (4, "run", "easy-20")));
        // Tuesday sits between Monday's threshold run and Wednesday's run, so adding a tempo there
        // is refused.
        Assert.Null(edits.EditDay(plan, Start.AddDays(1), "add", "run", "tempo-2x6"));
        // Replacing Wednesday's easy run with a tempo still leaves a day between it and Monday.
        Assert.NotNull(edits.EditDay(plan, Start.AddDays(2), "set", "run", "tempo-2x6"));
        // Friday's run is the second session, so "set run" replaces Days2[4]. The easy-30 is
        // accepted, while easy-35 and tempo are refused in the next two lines.
        Assert.Equal("easy-30", edits.EditDay(plan, Start.AddDays(4), "set", "run", "easy-30")!.Weeks[0].Days2[4]);
        Assert.Null(edits.EditDay(plan, Start.AddDays(4), "set", "run", "easy-35"));
        Assert.Null(edits.EditDay(plan, Start.AddDays(4), "set", "run", "tempo-2x6"));
        // A break the plan already had is not held against an edit elsewhere.
        var crowded = Plan(Week((0, "run", "threshold-4x3"), (1, "run", "tempo-2x6"), (4, "run", "easy-30")));
        // Monday and Tuesday are already back to back, yet the Friday edit is judged on its own
        // and accepted.
        Assert.NotNull(edits.EditDay(crowded, Start.AddDays(4), "set", "run", "easy-35"));
    }

    [Fact]
    public void PlanEditsGrowRunningByAtMostATenth()
    {
        var edits = new CoachPlanEdits(300);
        var plan = Plan(Week((0, "run", "easy-45")), Week((0, "run", "easy-45")));
        // One run of 2700 s: the limit is 110 % rounded up to 5 minutes, 3000 s.
        Assert.NotNull(edits.EditDay(plan, Start.AddDays(7), "set", "run", "easy-50"));
        Assert.Null(edits.EditDay(plan, Start.AddDays(7), "set", "run", "easy-55"));
        // A recovery week does not set the bar for the week after it.
        plan.Weeks.Insert(1, new PlanWeek { Label = "Recovery" });
        plan.Weeks[1].SetRun(0, "easy-20");
        Assert.NotNull(edits.EditDay(plan, Start.AddDays(14), "set", "run", "easy-50"));
    }
}

namespace FtpBuilder.Tests;

/// <summary>Plan generation: rides, runs, both, races, and the ready-made plans.</summary>
public class PlanTests
{
    static IEnumerable<int> DaysWith(PlanWeek w) => Enumerable.Range(0, 7).Where(d => w.Days[d] != null);

    [Fact]
    public void RidePlan()
    {
        // The default request: 8 weeks, rides on Tuesday, Thursday and Saturday, the long ride on Saturday.
        var plan = PlanGenerator.Generate(new PlanRequest());
        Assert.Equal("Raise my FTP – 8 weeks", plan.Name);
        Assert.Equal(["Base 1", "Base 2", "Base 3", "Recovery", "Build 1", "Build 2", "Peak 1", "Taper + test"],
            plan.Weeks.Select(w => w.Label));
        Assert.All(plan.Weeks, w => Assert.Equal([1, 3, 5], DaysWith(w)));
        Assert.All(plan.Weeks, w => Assert.True(w.DaySports == null && w.Days2.All(d => d == null)));
        // The opening test, a steady hour as the first long ride (65 % of 90 min, at least an hour), the closing test.
        Assert.Equal(("Ramp Test", "Endurance 60"), (plan.Weeks[0].Days[1], plan.Weeks[0].Days[5]));
        Assert.Equal("Ramp Test", plan.Weeks[7].Days[5]);
    }

    [Fact]
    public void RunPlan()
    {
        var plan = PlanGenerator.Generate(new PlanRequest { Sport = "run", RunGoal = RunGoal.K10, Weeks = 6 });
        Assert.Equal("Run a 10 km – 6 weeks", plan.Name);
        Assert.Equal(["Base 1", "Base 2", "Build 1", "Recovery", "Peak 1", "Taper"], plan.Weeks.Select(w => w.Label));
        Assert.All(plan.Weeks, w => Assert.Equal([1, 3, 6], DaysWith(w)));
        Assert.All(plan.Weeks.SelectMany(w => DaysWith(w).Select(d => (w, d))), x =>
        {
            Assert.Equal("run", x.w.Sport(x.d));
            Assert.NotNull(RunWorkoutLibrary.Find(x.w.Days[x.d]!));
        });
    }

    [Fact]
    public void PlanForBoth()
    {
        // Rides keep Tuesday, Thursday and Saturday; the runs move off them to Monday, Wednesday and Sunday.
        var plan = PlanGenerator.Generate(new PlanRequest { Sport = "both", Weeks = 4 });
        Assert.Equal(["Base 1", "Base 2", "Build 1", "Build 2"], plan.Weeks.Select(w => w.Label));
        foreach (var w in plan.Weeks)
        {
            Assert.Equal([0, 1, 2, 3, 5, 6], DaysWith(w));
            Assert.Equal(["run", "ride", "run", "ride", "ride", "run"], DaysWith(w).Select(w.Sport));
            Assert.All([1, 3, 5], d => Assert.Contains(WorkoutLibrary.All, x => x.Name == w.Days[d]));
            Assert.All(w.Days2, d => Assert.Null(d));
        }
    }

    [Fact]
    public void PlanWithRace()
    {
        // An A race on Saturday of week 6 (day 40): a 7-day taper, race coverage to day 42, 5 days' recovery.
        var race = new Race("r1", "Spring race", "2026-04-11", "ride", "road", 100, "A");
        var plan = PlanGenerator.Generate(new PlanRequest { StartDate = new DateOnly(2026, 3, 2), Races = [race] });
        Assert.Equal(1, plan.RaceCount);
        Assert.Equal(["Base 1", "Base 2", "Build 1", "Recovery", "Peak 1", "Event week", "Recovery", "Build 1"],
            plan.Weeks.Select(w => w.Label));
        // Training around races has no ramp test.
        Assert.DoesNotContain(plan.Weeks, w => w.Days.Contains("Ramp Test"));
        // Race week: Tuesday and Thursday are taper rides, the day before, the race day and Sunday are clear.
        Assert.Equal("-,Recovery Spin 20,-,Recovery Spin 20,-,-,-", string.Join(",", plan.Weeks[5].Days.Select(d => d ?? "-")));
        // The week after: recovery rides on Tuesday (day 43) and Thursday (day 45), then training again.
        Assert.Equal(("Recovery Spin 20", "Recovery Spin 20"), (plan.Weeks[6].Days[1], plan.Weeks[6].Days[3]));
        Assert.NotEqual("Recovery Spin 20", plan.Weeks[6].Days[5]);
    }

    [Fact]
    public void ReadyMadePlans()
    {
        Assert.Equal(12, PlanLibrary.All.Count);
        foreach (var t in PlanLibrary.All)
        {
            var plan = t.Plan;
            Assert.Equal((t.Name, t.Summary, t.Request.Weeks), (plan.Name, plan.Description, plan.Weeks.Count));
            var days = Enumerable.Range(0, 7).Where(d => t.Request.Days[d]).ToList();
            Assert.All(plan.Weeks, w => Assert.Equal(days, DaysWith(w)));
            Assert.Equal("Ramp Test", plan.Weeks[0].Days[days[0]]);
            Assert.All(plan.Weeks.SelectMany(w => DaysWith(w).Select(d => w.Days[d])),
                name => Assert.Contains(WorkoutLibrary.All, w => w.Name == name));
            // No hard sessions on two days running.
            Assert.All(plan.Weeks, w => Assert.DoesNotContain(Enumerable.Range(0, 6), d => Hard(w.Days[d]) && Hard(w.Days[d + 1])));
        }
        Assert.Equal(["Base 1", "Base 2", "Recovery", "Build 1", "Peak 1", "Taper + test"],
            PlanLibrary.All[0].Plan.Weeks.Select(w => w.Label));
    }

    [Fact]
    public void AnUnreadablePlansFileIsNotOverwritten()
    {
        var dir = Repo.TempDir();
        var text = "{\"ActiveId\":\"a\",\"Plans\":[{\"Id\":\"a\",\"Name\":\"Mine\"}],\"Updated\":\"soon\"}";
        File.WriteAllText(Path.Combine(dir, "plans.json"), text);
        var repo = new PlanRepo(dir);
        Assert.Empty(repo.Plans);
        repo.Save();
        Assert.Contains(Directory.GetFiles(dir), file => File.ReadAllText(file) == text);
        Directory.Delete(dir, true);
    }

    static bool Hard(string? name) => name != null && WorkoutLibrary.All.Single(w => w.Name == name).Kind == Kind.Hard;
}

/*
 * These tests compare the built-in libraries with the JSON files shared under the repo's shared
 * folder, check the load arithmetic, import a crafted .zwo file, and check the ZWO, FIT and
 * iCalendar exports field by field.
 */
using System.Text;

namespace FtpBuilder.Tests;

/// <summary>The built-in libraries, the workout model, .zwo import and the exports.</summary>
public class ModelTests
{
    /// <summary>
    /// Line endings are normalised so that a CRLF checkout still matches the generated JSON.
    /// </summary>
    static string Shared(string file) => File.ReadAllText(Path.Combine(Repo.Root, "shared", file)).Replace("\r\n", "\n");

    [Fact]
    public void BikeLibrary()
    {
        var all = WorkoutLibrary.All;
        // Workout names must be unique, since workouts are looked up by name.
        Assert.Equal(all.Count, all.Select(w => w.Name).Distinct().Count());
        Assert.All(all, w => Assert.Contains(w.Category, WorkoutLibrary.Categories));
        var w = all.Single(w => w.Name == "Sweet Spot 3×10");
        // 10 min warm-up, 3 × 10 min at 90 % with two 5 min recoveries, 5 min cool-down.
        Assert.Equal(3300, w.Total);
        Assert.Equal(0.796050, w.IntensityFactor, 6);
        // TSS = hours × IF² × 100, here 0.9167 × 0.79605² × 100 = 58.09, which gives 58.
        Assert.Equal(58, w.Tss);
        Assert.Equal(Kind.Hard, w.Kind);
        Assert.Equal(Shared("workouts.json"), WorkoutLibrary.ToJson());
    }

    [Fact]
    public void WorkoutRules()
    {
        var hour = new Workout("h", "", [new Step(3600, 1, 1)]);
        // One hour at exactly threshold gives IF 1 and TSS 100, the reference point of the scale.
        Assert.Equal((1.0, 100), (Math.Round(hour.IntensityFactor, 9), hour.Tss));
        // 12.5 rounds half to even.
        Assert.Equal(12, new Workout("x", "", [new Step(1800, 0.5, 0.5)]).Tss);
        // Under 30 s the targets are averaged: 0.4 rising by 0.01 a second for 20 s.
        Assert.Equal(0.495, new Workout("x", "", [new Step(20, 0.4, 0.6)]).IntensityFactor, 9);
        // A free step sets no peak.
        Assert.Equal(0.8, new Workout("x", "", [new Step(60, 0.5, 0.8), new Step(60, 2, 2, true)]).Peak);
        // The Endurance category makes a workout Easy even when it is ridden at 100 %.
        Assert.Equal(Kind.Easy, new Workout("x", "", [new Step(60, 1, 1)]) { Category = WorkoutLibrary.Endurance }.Kind);
        Assert.Equal(Kind.Easy, WorkoutLibrary.All.Single(w => w.RampTest).Kind);
    }

    [Fact]
    public void RunLibrary()
    {
        Assert.Equal(Shared("run-workouts.json"), RunWorkoutLibrary.ToJson());
        // easy-20: 2 min at 150 %, 5 at 129 %, 7 at 122 %, 4 at 135 %, 2 at 155 % of a 5:00/km threshold.
        var easy = RunWorkoutLibrary.Find("easy-20")!;
        Assert.Equal(1200, easy.Duration(300));
        // Each step counts its seconds divided by its pace in seconds per km; at 150 % of 300 s/km
        // that pace is 450 s/km, giving 120 / 450 km.
        Assert.Equal(120 / 450.0 + 300 / 387.0 + 420 / 366.0 + 240 / 405.0 + 120 / 465.0, easy.Distance(300), 9);
        // Σ seconds × (100 / pace %)² / 36 = 19.36.
        Assert.Equal(19, easy.Load(300));
    }

    /// <summary>
    /// The file is crafted with a padded name, a warm-up whose low is above its high, a decimal
    /// comma, a zero-length step and a cool-down that rises in the file.
    /// </summary>
    const string ImportFile = """
        <workout_file>
          <name> Hill repeats </name>
          <description>Test file</description>
          <sportType>bike</sportType>
          <workout>
            <Warmup Duration="300" PowerLow="0.75" PowerHigh="0.25"/>
            <SteadyState Duration="600" Power="0,85"/>
            <IntervalsT Repeat="2" OnDuration="60" OffDuration="30" OnPower="1.2" OffPower="0.5"/>
            <FreeRide Duration="120"/>
            <SteadyState Duration="0" Power="1"/>
            <Cooldown Duration="240" PowerLow="0.3" PowerHigh="0.6"/>
          </workout>
        </workout_file>
        """;

    [Fact]
    public void ZwoImport()
    {
        var data = Repo.TempDir();
        // The source sits in another temporary folder, so Import has to copy it into
        // data/workouts.
        var source = Path.Combine(Repo.TempDir(), "in.zwo");
        File.WriteAllText(source, ImportFile);
        var repo = new WorkoutRepo(data);
        var w = repo.Import(source);

        // The warm-up rises, the decimal comma is read, the intervals repeat, the zero-length step is dropped
        // and the cool-down falls.
        Assert.Equal<Step>([new(300, 0.25, 0.75), new(600, 0.85, 0.85), new(60, 1.2, 1.2), new(30, 0.5, 0.5),
            new(60, 1.2, 1.2), new(30, 0.5, 0.5), new(120, 0, 0, true), new(240, 0.6, 0.3)], w.Steps);
        // The total is 300 + 600 + 2 × 90 + 120 + 240 = 1440 s. The padded name is trimmed, and an
        // imported workout is filed under "My workouts".
        Assert.Equal(("Hill repeats", "Test file", "My workouts", "ride", 1440), (w.Name, w.Description, w.Category, w.Sport, w.Total));
        Assert.StartsWith(Path.Combine(data, "workouts", "Hill repeats-"), w.File);
        // A newly imported workout comes first in All.
        Assert.Same(w, repo.All[0]);
        Assert.Same(w, repo.Find("Hill repeats"));

        File.WriteAllText(source, "");
        Assert.Equal("Empty file", Assert.Throws<InvalidDataException>(() => repo.Import(source)).Message);
        File.WriteAllText(source, "<workout_file><workout/></workout_file>");
        Assert.Equal("The file contains no workout segments", Assert.Throws<InvalidDataException>(() => repo.Import(source)).Message);
        var run = "<workout_file><name>Run</name><sportType>run</sportType><workout><SteadyState Duration=\"60\" Power=\"1\"/></workout></workout_file>";
        File.WriteAllText(source, run);
        Assert.Throws<InvalidDataException>(() => repo.Import(source));
        // The refused running file leaves no copy behind, so the folder still holds only the first
        // import.
        Assert.Single(repo.ImportedFiles());
        // A running file already in the folder still loads.
        File.WriteAllText(Path.Combine(data, "workouts", "run.zwo"), run);
        repo.Refresh();
        Assert.Equal("run", repo.Find("Run")!.Sport);
    }

    [Fact]
    public void Exports()
    {
        var w = WorkoutLibrary.All.Single(w => w.Name == "Sweet Spot 3×10");
        // Exporting to ZWO and parsing the result gives back the same steps.
        Assert.Equal(w.Steps, Zwo.Parse(Export.Zwo(w), "").Steps);

        // Warm-up, the first two on/off pairs as a repeat of 2, the last effort, cool-down; steady targets ±2 %.
        const uint none = 0xFFFFFFFF;
        Export.FitStep[] expected = [new(0, 600_000, 4, 0, 45, 75, 2), new(0, 600_000, 4, 0, 88, 92, 0),
            new(0, 300_000, 4, 0, 48, 52, 1), new(6, 1, 255, 2, none, none, 255), new(0, 600_000, 4, 0, 88, 92, 0),
            new(0, 300_000, 4, 0, 40, 60, 3)];
        Assert.Equal(expected, Export.FitSteps(w));
        // The file: 14-byte header, file_id (18 + 10), workout (15 + 52), step definition (30), then 22 bytes a step.
        var fit = Export.Fit(w, DateTimeOffset.UnixEpoch);
        // The length adds up as 14 + 28 + 67 + 30 = 139 bytes before the steps, then 22 bytes for
        // each of the 6 steps, then a 2-byte CRC.
        Assert.Equal(139 + 22 * 6 + 2, fit.Length);
        // Run over the whole file, trailing CRC included, the CRC comes out as zero.
        Assert.Equal(0, Export.Crc(fit));
        // The name is stored in a zero-padded 48-byte field, so the trailing NULs are trimmed.
        Assert.Equal("Sweet Spot 3×10", Encoding.UTF8.GetString(fit, 61, 48).TrimEnd('\0'));
        // Each step record is read back from offset 139 + 22 × i, with its fields at fixed
        // offsets, and must equal the expected steps.
        Assert.Equal(expected, Enumerable.Range(0, 6).Select(i => 139 + 22 * i).Select(o => new Export.FitStep(fit[o + 3],
            BitConverter.ToUInt32(fit, o + 4), fit[o + 8], BitConverter.ToUInt32(fit, o + 9),
            BitConverter.ToUInt32(fit, o + 13), BitConverter.ToUInt32(fit, o + 17), fit[o + 21])));

        Assert.Empty(ExportCheck.Run());
    }

    [Fact]
    public void Calendar()
    {
        // The plan starts on Monday 2 March 2026, so day 1 is 3 March and day 6 is 8 March.
        var week = new PlanWeek { Label = "Base 1" };
        week.SetRide(1, "Sweet Spot 3×10");
        week.Days2[1] = "easy-20";
        week.SetRun(6, "easy-20");
        var plan = new TrainingPlan { Id = "p1", Name = "Test", Start = "2026-03-02", Weeks = { week } };
        var ics = Export.Ics(plan, n => WorkoutLibrary.All.FirstOrDefault(w => w.Name == n),
            new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero),
            id => RunWorkoutLibrary.Find(id) is { } r ? new RunSessionInfo(r.Name, r.Duration(300) / 60, r.Load(300), r.Description) : null);

        // No physical line of the iCalendar text may exceed 75 UTF-8 bytes; longer content is
        // folded onto continuation lines.
        Assert.All(ics.Split("\r\n"), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75));
        // Removing each CRLF followed by a space unfolds the text so that the Contains checks can
        // match whole lines.
        var text = ics.Replace("\r\n ", "");
        // There are three events: Tuesday's ride, Tuesday's second session and Sunday's run.
        Assert.Equal(3, text.Split("BEGIN:VEVENT").Length - 1);
        // Each event is all-day, so DTEND is the next date. The comma in the description is
        // escaped, and 3300 s is shown as 0:55 h.
        Assert.Contains("UID:p1-20260303@ftpbuilder\r\nDTSTAMP:20260101T120000Z\r\nDTSTART;VALUE=DATE:20260303\r\n"
            + "DTEND;VALUE=DATE:20260304\r\nSUMMARY:Sweet Spot 3×10\r\n"
            + "DESCRIPTION:Week 1 – Base 1\\n0:55 h  •  TSS 58\\n3 × 10 min at 90% FTP\\, 5 min recoveries.\r\n", text);
        // A second session on the same date gets a -2 suffix so that its UID stays unique.
        Assert.Contains("UID:p1-20260303-2@ftpbuilder", text);
        Assert.Contains("DTSTART;VALUE=DATE:20260308\r\nDTEND;VALUE=DATE:20260309\r\nSUMMARY:Easy run · 20 min\r\n"
            + "DESCRIPTION:Week 1 – Base 1\\n0:20 h  •  rTSS 19\\nRun at conversational effort.", text);
    }
}

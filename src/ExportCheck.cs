using System.Text;

namespace FtpBuilder;

/// <summary>The export round trip over the whole library: what the .zwo and FIT files hold must give the workout back.</summary>
public static class ExportCheck
{
    /// <summary>Problem texts; empty when every library workout exports cleanly.</summary>
    public static List<string> Run()
    {
        var problems = new List<string>();
        foreach (var w in WorkoutLibrary.All)
        {
            var back = Zwo.Parse(Export.Zwo(w), "");
            // Export.Zwo keeps three decimals, as many as the library's targets have.
            if (back.Name != w.Name || back.Steps.Count != w.Steps.Count || back.Steps.Zip(w.Steps).Any(p =>
                    p.First.Duration != p.Second.Duration || p.First.Free != p.Second.Free
                    || Math.Abs(p.First.Start - p.Second.Start) > 1e-9 || Math.Abs(p.First.End - p.Second.End) > 1e-9))
                problems.Add(w.Name + ": the .zwo file does not give back the same steps");

            // A repeat record (type 6) plays the records from the index it points to once more for each
            // further repeat.
            var fit = Export.FitSteps(w);
            long ms = 0;
            for (int i = 0; i < fit.Count; i++)
                ms += fit[i].DurationType == 6
                    ? (fit[i].TargetValue - 1) * fit.Skip((int)fit[i].DurationValue).Take(i - (int)fit[i].DurationValue).Sum(s => (long)s.DurationValue)
                    : fit[i].DurationValue;
            if (ms != w.Total * 1000L)
                problems.Add($"{w.Name}: the FIT steps last {ms / 1000.0} s, not {w.Total} s");

            // The FIT name field holds 48 bytes with a closing zero.
            if (Encoding.UTF8.GetByteCount(w.Name) > 47)
                problems.Add(w.Name + ": the name is cut short in a FIT file");
        }
        return problems;
    }
}

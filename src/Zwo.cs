using System.Globalization;
using System.Xml.Linq;

namespace FtpBuilder;

/// <summary>Reads a .zwo workout file, the format Export.Zwo writes, into a Workout.</summary>
public static class Zwo
{
    /// <summary>
    /// A Warmup always rises and a Cooldown always falls, whichever way round the file gives the powers;
    /// a Ramp goes from PowerLow to PowerHigh. Zero-length steps are dropped. A file with no segments,
    /// or a running file being imported, throws InvalidDataException with a message for the user.
    /// </summary>
    public static Workout Parse(string xml, string fallbackName, string? file = null, bool import = false)
    {
        if (string.IsNullOrWhiteSpace(xml)) throw new InvalidDataException(L.T("Empty file"));
        var root = XDocument.Parse(xml).Root!;
        string sport = root.Element("sportType")?.Value.Trim().ToLowerInvariant() == "run" ? "run" : "ride";
        if (import && sport == "run") throw new InvalidDataException(L.T("Running .zwo files cannot be imported here."));

        var steps = new List<Step>();
        foreach (var e in root.Element("workout")?.Elements() ?? [])
        {
            double low = Num(e, "PowerLow"), high = Num(e, "PowerHigh");
            int duration = (int)Math.Round(Num(e, "Duration"));
            switch (e.Name.LocalName.ToLowerInvariant())
            {
                case "warmup": steps.Add(new Step(duration, Math.Min(low, high), Math.Max(low, high))); break;
                case "cooldown": steps.Add(new Step(duration, Math.Max(low, high), Math.Min(low, high))); break;
                case "ramp": steps.Add(new Step(duration, low, high)); break;
                case "steadystate": steps.Add(new Step(duration, Num(e, "Power"), Num(e, "Power"))); break;
                case "freeride": steps.Add(new Step(duration, 0, 0, true)); break;
                case "intervalst":
                    for (int r = 0; r < (int)Num(e, "Repeat"); r++)
                    {
                        steps.Add(new Step((int)Math.Round(Num(e, "OnDuration")), Num(e, "OnPower"), Num(e, "OnPower")));
                        steps.Add(new Step((int)Math.Round(Num(e, "OffDuration")), Num(e, "OffPower"), Num(e, "OffPower")));
                    }
                    break;
            }
        }
        steps.RemoveAll(s => s.Duration <= 0);
        if (steps.Count == 0) throw new InvalidDataException(L.T("The file contains no workout segments"));

        string name = root.Element("name")?.Value.Trim() ?? "";
        return new Workout(name.Length > 0 ? name : fallbackName, root.Element("description")?.Value.Trim() ?? "", steps)
        {
            Category = "My workouts",
            Sport = sport,
            File = file,
        };
    }

    /// <summary>An attribute as a number, 0 when missing; a decimal comma is read as a point.</summary>
    static double Num(XElement e, string name) =>
        double.TryParse(e.Attribute(name)?.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
}

/*
 * Converts workouts and training plans into export formats: a sanitized file name, ZWO XML for
 * bike and run workouts, a binary FIT workout file, and an iCalendar feed of a whole plan. Bike
 * exports first pass their steps through Blocks, which collapses back-to-back repeats into (steps,
 * count) pairs. Zwo renders repeats of two steady steps as IntervalsT and unrolls all other
 * blocks. FitSteps writes each block's steps once and follows them with a repeat record that
 * points back to the block's first record. FitFile serializes the file_id, workout and
 * workout_step messages, then prepends a 14-byte header and adds two CRCs. Ics routes every output
 * line through IcsLine for folding.
 */
using System.Globalization;
using System.Security;
using System.Text;

namespace FtpBuilder;

/// Sequence compression and file writers: ZWO (Zwift/CompuTrainer/Rouvy), FIT (most
/// bike computers / Strava) and an .ics calendar of the whole plan.
public static class Export
{
    /// <summary>
    /// A run of Steps repeated Count times back to back; a Count of 1 means the steps occur once.
    /// </summary>
    public sealed record Block(IReadOnlyList<Step> Steps, int Count);

    /// <summary>
    /// Replaces control characters and each listed reserved character, the dot included, with a
    /// space, then collapses the spaces. For example, "VO2: 5x3" becomes "VO2  5x3" and then "VO2
    /// 5x3".
    /// </summary>
    public static string FileName(string name, string extension)
    {
        var safe = string.Concat(name.Select(c => char.IsControl(c) || "\\/:*?\"<>|+&.".Contains(c) ? ' ' : c));
        // RemoveEmptyEntries drops leading and trailing spaces and turns every inner run of spaces
        // into a single space.
        safe = string.Join(" ", safe.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (safe.Length == 0) safe = "workout";
        // After the 60-character cut, TrimEnd removes a trailing space the cut may leave behind.
        if (safe.Length > 60) safe = safe[..60].TrimEnd();
        return safe + extension;
    }

    // MARK: Sequence compression

    public static List<Block> Blocks(IReadOnlyList<Step> steps)
    {
        // Compresses greedily from left to right: at each position it tries pattern lengths 1 to 4
        // and keeps the candidate that covers the most steps. Ties keep the shorter pattern,
        // because only a strictly larger cover replaces best. For A B A B A B C: length 1 fails
        // (A≠B), length 2 repeats 3 times and covers 6 steps, length 3 fails (ABA≠BAB), so the
        // result is (A,B)×3 and then C.
        var blocks = new List<Block>();
        int i = 0;
        while (i < steps.Count)
        {
            Block? best = null;
            // The bound admits only pattern lengths that leave room for at least two copies.
            for (int length = 1; length <= 4 && i + 2 * length <= steps.Count; length++)
            {
                int count = 1;
                while (i + (count + 1) * length <= steps.Count
                    && Enumerable.Range(0, length).All(k => steps[i + k] == steps[i + count * length + k]))
                    count++;
                // A pattern that occurs only once is never kept as a repeat.
                if (count >= 2 && (best == null || count * length > best.Count * best.Steps.Count))
                    best = new Block(steps.Skip(i).Take(length).ToList(), count);
            }
            // With no repeat found, the single step becomes a block of count 1, so i always
            // advances by at least one.
            best ??= new Block(new[] { steps[i] }, 1);
            blocks.Add(best);
            i += best.Steps.Count * best.Count;
        }
        return blocks;
    }

    /// <summary>
    /// Writes at most three decimals in invariant culture, so 0.75 gives "0.75", 1.0 gives "1" and
    /// 0.12345 gives "0.123".
    /// </summary>
    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    // MARK: ZWO (Zwift / MyWhoosh / TrainingPeaks / Rouvy / CompuTrainer)

    public static string Zwo(Workout workout)
    {
        var s = new StringBuilder();
        s.Append("<workout_file>\n");
        s.Append("    <author>FTPBuilder</author>\n");
        // SecurityElement.Escape turns XML special characters in the name and description into
        // entities.
        s.Append($"    <name>{SecurityElement.Escape(workout.Name)}</name>\n");
        s.Append($"    <description>{SecurityElement.Escape(workout.Description)}</description>\n");
        s.Append("    <sportType>bike</sportType>\n");
        s.Append("    <tags/>\n");
        s.Append("    <workout>\n");

        var blocks = Blocks(workout.Steps);
        for (int b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            // IntervalsT is used only for a repeat of exactly two steady steps (not free, Start
            // equal to End). For example, (4 min at 1.05, 2 min at 0.5)×5 becomes a single element
            // with Repeat 5; every other block is unrolled.
            if (block.Count >= 2 && block.Steps.Count == 2
                && block.Steps.All(x => !x.Free && x.Start == x.End))
            {
                var on = block.Steps[0];
                var off = block.Steps[1];
                s.Append("        <IntervalsT Repeat=\"").Append(block.Count)
                    .Append("\" OnDuration=\"").Append(on.Duration)
                    .Append("\" OffDuration=\"").Append(off.Duration)
                    .Append("\" OnPower=\"").Append(Num(on.Start))
                    .Append("\" OffPower=\"").Append(Num(off.Start))
                    .Append("\"/>\n");
                continue;
            }
            for (int r = 0; r < block.Count; r++)
            foreach (var step in block.Steps)
            {
                // The first and last flags mark the first and last elements written for the whole
                // workout, and ZwoStep uses them to choose Warmup or Cooldown.
                bool first = b == 0 && r == 0 && step == block.Steps[0];
                bool last = b == blocks.Count - 1 && r == block.Count - 1 && step == block.Steps[^1];
                s.Append("        ").Append(ZwoStep(step, first, last)).Append('\n');
            }
        }
        s.Append("    </workout>\n");
        s.Append("</workout_file>\n");
        return s.ToString();
    }

    /// <summary>
    /// A free step becomes FreeRide and a flat step becomes SteadyState. A rising ramp as the very
    /// first element is Warmup, a falling ramp as the very last element is Cooldown, and any other
    /// ramp is Ramp. PowerLow always receives Start and PowerHigh always receives End, even when
    /// the ramp falls.
    /// </summary>
    private static string ZwoStep(Step step, bool first, bool last)
    {
        if (step.Free)
            return $"<FreeRide Duration=\"{step.Duration}\"/>";
        if (step.Start == step.End)
            return $"<SteadyState Duration=\"{step.Duration}\" Power=\"{Num(step.Start)}\"/>";
        string tag = first && step.End > step.Start ? "Warmup"
            : last && step.End < step.Start ? "Cooldown" : "Ramp";
        return $"<{tag} Duration=\"{step.Duration}\" PowerLow=\"{Num(step.Start)}\" PowerHigh=\"{Num(step.End)}\"/>";
    }

    // MARK: FIT (binary, most bike computers / Strava / Garmin Connect)

    private static readonly ushort[] CrcTable =
        { 0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
          0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400 };

    /// <summary>
    /// Starts from zero and processes each byte as two 4-bit halves, low half first. Each half
    /// shifts the running value right by four bits and XORs in two table entries. FitFile calls
    /// this once over the header and once over the whole file.
    /// </summary>
    public static ushort Crc(IEnumerable<byte> bytes)
    {
        ushort crc = 0;
        foreach (byte b in bytes)
        {
            ushort tmp = CrcTable[crc & 0xF];
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ CrcTable[b & 0xF]);
            tmp = CrcTable[crc & 0xF];
            crc = (ushort)((crc >> 4) & 0x0FFF);
            crc = (ushort)(crc ^ tmp ^ CrcTable[(b >> 4) & 0xF]);
        }
        return crc;
    }

    /// <summary>
    /// The fixed byte width of the FIT workout name field, terminator included.
    /// </summary>
    private const int NameSize = 48;
    /// <summary>
    /// The all-ones value marks 32-bit fields that carry no value.
    /// </summary>
    private const uint Invalid32 = 0xFFFFFFFF;

    /// <summary>
    /// Writes at most 47 UTF-8 bytes into a 48-byte buffer, so at least one zero byte always
    /// remains. For example, a 50-character ASCII name keeps 47 characters.
    /// </summary>
    private static byte[] FitString(string text)
    {
        var bytes = new byte[NameSize];
        int used = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            int length = rune.Utf8SequenceLength;
            if (used + length > NameSize - 1)
                break;                      // UTF-8: never cut a character in half
            rune.EncodeToUtf8(bytes.AsSpan(used));
            used += length;
        }
        return bytes;                       // remainder stays 0 = terminator
    }

    /// <summary>
    /// Sport 2 is the FIT value for cycling.
    /// </summary>
    public static byte[] Fit(Workout workout, DateTimeOffset created)
        => FitFile(workout.Name, sport: 2, FitSteps(workout), created);

    /// <summary>
    /// Sport 1 is the FIT value for running.
    /// </summary>
    public static byte[] Fit(RunWorkout workout, int? threshold = null, DateTimeOffset time = default)
        => FitFile(workout.Name, sport: 1, RunFitSteps(workout, threshold), time);

    internal static FitStep[] RunFitSteps(RunWorkout workout, int? threshold = null)
    {
        // A distance-fixed workout (FixedMeters > 0) requires a positive threshold; otherwise this
        // throws before any step is built.
        if ((threshold is not > 0) && workout.FixedMeters > 0)
            throw new ArgumentOutOfRangeException(nameof(threshold));
        var steps = workout.Steps.ToList();
        int firstWalk = steps.FindIndex(s => s.Kind == "Walk");
        int lastWalk = steps.FindLastIndex(s => s.Kind == "Walk");
        return steps.Select((step, index) =>
        {
            bool meters = step.Meters > 0;
            // Distance steps use duration type 1, measured in centimetres, so 400 m gives 40000.
            // Time steps use type 0, measured in milliseconds.
            uint duration = (uint)(meters ? step.Meters * 100 : step.Seconds * 1000);
            // FIT intensity codes: 0 active, 1 rest, 2 warmup, 3 cooldown. The first Walk step
            // counts as warmup and the last as cooldown, and any other Walk step counts as rest. A
            // lone Walk step is both first and last, and the warmup check wins.
            int intensity = step.Kind == "Recovery" ? 1
                : step.Kind == "Walk" ? (index == firstWalk ? 2 : index == lastWalk ? 3 : 1)
                : step.Kind == "Warm-up" ? 2
                : step.Kind == "Cool-down" ? 3 : 0;
            // Without a threshold, and for Walk, Uphill and Test effort steps, the target type is
            // 2 (open) and both bounds are left invalid.
            if (threshold is not > 0 || step.Kind is "Walk" or "Uphill" or "Test effort")
                return new FitStep((byte)(meters ? 1 : 0), duration, 2, 0,
                    Invalid32, Invalid32, (byte)intensity);
            double speed = 1_000_000 / step.Pace(threshold.Value);
            // Easy steps, and steps paced slower than 101 %, get a ±6 % window; all others get ±2
            // %. For example, a speed of 3000 with a 2 % band gives a range of 2940 to 3060.
            double band = step.Kind is "Warm-up" or "Cool-down" or "Recovery" || step.PacePercent > 101 ? 0.06 : 0.02;
            // Target type 0 is speed. AwayFromZero rounding sends a .5 value up, to the larger
            // integer.
            return new FitStep((byte)(meters ? 1 : 0), duration, 0, 0,
                (uint)Math.Round(speed * (1 - band), MidpointRounding.AwayFromZero),
                (uint)Math.Round(speed * (1 + band), MidpointRounding.AwayFromZero), (byte)intensity);
        }).ToArray();
    }

    public static string Zwo(RunWorkout workout, int? threshold)
    {
        // Applies the same threshold rule as RunFitSteps for distance-fixed workouts.
        if (workout.FixedMeters > 0 && threshold is not > 0)
            throw new ArgumentOutOfRangeException(nameof(threshold));
        var s = new StringBuilder();
        s.Append("<workout_file>\n    <author>FTPBuilder</author>\n");
        s.Append($"    <name>{SecurityElement.Escape(workout.Name)}</name>\n");
        s.Append($"    <description>{SecurityElement.Escape(workout.Description)}</description>\n");
        s.Append($"    <durationType>{(workout.FixedMeters > 0 ? "distance" : "time")}</durationType>\n");
        s.Append("    <sportType>run</sportType>\n    <workout>\n");
        foreach (var step in workout.Steps)
        {
            // Time-based workouts use seconds. Distance-based workouts use the step's own meters
            // when it has them; otherwise they use the threshold distance rounded to a multiple of
            // 200 with a floor of 200. For example, 0.93 gives 4.65, which rounds to 5, giving
            // 1000; 0.01 rounds to 0 and is lifted to 200.
            int duration = workout.FixedMeters <= 0 ? step.Seconds
                : step.Meters > 0 ? step.Meters
                : Math.Max(200, (int)Math.Round(step.Distance(threshold!.Value) * 5, MidpointRounding.AwayFromZero) * 200);
            // Power is the inverse of the pace percent, so a PacePercent of 125 gives 0.8.
            string attrs = $"        <SteadyState Duration=\"{duration}\" Power=\"{Num(100.0 / step.PacePercent)}\" pace=\"2\"";
            // A step with a grade or a test effort gets a nested textevent carrying its
            // instruction. The offset attribute is distoffset for distance workouts and timeoffset
            // for time workouts.
            if (step.Grade != 0 || step.Kind == "Test effort")
            {
                string message = step.Grade != 0 ? $"Set incline to {step.Grade}%" : "Run your best even effort";
                string offset = workout.FixedMeters > 0 ? "distoffset=\"1\"" : "timeoffset=\"0\"";
                s.Append($"{attrs}><textevent {offset} message=\"{message}\"/></SteadyState>\n");
            }
            else
                s.Append(attrs).Append("/>\n");
        }
        return s.Append("    </workout>\n</workout_file>\n").ToString();
    }

    private static byte[] FitFile(string name, int sport, IReadOnlyList<FitStep> steps,
        DateTimeOffset created)
    {
        var data = new List<byte>();
        // These local writers append values to data in little-endian order, least significant byte
        // first.
        void U8(int v) => data.Add((byte)v);
        void U16(int v) { data.Add((byte)v); data.Add((byte)(v >> 8)); }
        void U32(long v) { for (int i = 0; i < 4; i++) data.Add((byte)(v >> (8 * i))); }

        // file_id: type workout(5), manufacturer 255/product 0, time_created
        // (timestamp since 1989-12-31 00:00 UTC)
        U8(0x40); U8(0); U8(0); U16(0); U8(4);          // definition, little-endian, global 0
        U8(0); U8(1); U8(0);                            //   field type(0) 1b
        U8(1); U8(2); U8(0x84);                         //   field manufacturer(1) 2b
        U8(2); U8(2); U8(0x84);                         //   field product(2) 2b
        U8(4); U8(4); U8(0x86);                         //   field time_created(4) 4b
        var fitEpoch = new DateTimeOffset(1989, 12, 31, 0, 0, 0, TimeSpan.Zero);
        U8(0); U8(5); U16(255); U16(0);
        // The seconds since the FIT epoch are truncated toward zero, and the low four bytes are
        // written.
        U32((long)(created - fitEpoch).TotalSeconds);

        // workout: sport, step count, name
        U8(0x41); U8(0); U8(0); U16(26);                // definition, local 1, global 26
        U8(3);                                          //   3 fields
        U8(4); U8(1); U8(0);                            //   field sport(4) 1b
        U8(6); U8(2); U8(0x84);                         //   field num_valid_steps(6) 2b
        U8(8); U8(NameSize); U8(7);                     //   field wkt_name(8) 48b string
        U8(1);                                          // data, local 1
        U8(sport);
        // The step count includes the repeat records produced by FitSteps.
        U16(steps.Count);
        // FitString always returns exactly NameSize bytes, which matches the 48-byte width
        // declared above.
        data.AddRange(FitString(name));

        // workout_step records
        U8(0x42); U8(0); U8(0); U16(27);                // definition, local 2, global 27
        U8(8);                                          //   8 fields
        U8(254); U8(2); U8(0x84);                       //   field message_index(254) 2b
        U8(1); U8(1); U8(0);                            //   field duration_type(1) 1b
        U8(2); U8(4); U8(0x86);                         //   field duration_value(2) 4b
        U8(3); U8(1); U8(0);                            //   field target_type(3) 1b
        U8(4); U8(4); U8(0x86);                         //   field target_value(4) 4b
        U8(5); U8(4); U8(0x86);                         //   field custom_target_value_low(5) 4b
        U8(6); U8(4); U8(0x86);                         //   field custom_target_value_high(6) 4b
        U8(7); U8(1); U8(0);                            //   field intensity(7) 1b
        for (int index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            U8(0x02);                                   // data, local 2
            // The message_index equals the list position, which is the value that repeat records
            // store in DurationValue.
            U16(index);
            U8(step.DurationType);
            U32(step.DurationValue);
            U8(step.TargetType);
            U32(step.TargetValue);
            U32(step.Low);
            U32(step.High);
            U8(step.Intensity);
        }

        // The header totals 14 bytes: size, protocol version, a two-byte value, a four-byte data
        // size, ".FIT", and a two-byte CRC.
        var file = new List<byte> { 14, 0x20 };        // header size, protocol version 2.0
        file.AddRange(BitConverter.GetBytes((ushort)2132));
        // The data size excludes both the header and the trailing file CRC.
        file.AddRange(BitConverter.GetBytes((uint)data.Count));
        file.AddRange(".FIT"u8.ToArray());
        // The header CRC covers the 12 header bytes written so far.
        file.AddRange(BitConverter.GetBytes(Crc(file)));
        var result = file.Concat(data).ToList();
        // The file CRC covers the full header, including its CRC, plus all data records.
        result.AddRange(BitConverter.GetBytes(Crc(result)));
        return result.ToArray();
    }

    /// One record of a FIT workout file.
    public sealed record FitStep(byte DurationType, uint DurationValue,
        byte TargetType, uint TargetValue, uint Low, uint High, byte Intensity);

    /// <summary>
    /// Writes each block's steps once. When Count exceeds 1, a duration-type-6 record follows,
    /// storing the index of the block's first record and the count. For warmup, (A,B)×5, cooldown,
    /// the records are 0 warmup, 1 A, 2 B, 3 repeat (from 1, count 5), 4 cooldown.
    /// </summary>
    public static List<FitStep> FitSteps(Workout workout)
    {
        var records = new List<FitStep>();
        var blocks = Blocks(workout.Steps);
        for (int b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            int repeatStart = records.Count;
            for (int r = 0; r < block.Steps.Count; r++)
            {
                var step = block.Steps[r];
                // First and last mean the first step of the first block and the last step of the
                // last block, regardless of repeats.
                bool first = b == 0 && r == 0;
                bool last = b == blocks.Count - 1 && r == block.Steps.Count - 1;
                uint duration = (uint)(step.Duration * 1000);
                if (step.Free)
                {
                    records.Add(new FitStep(0, duration, 2, 0, Invalid32, Invalid32, 0));
                    continue;
                }
                // Fractions become whole percent with the lower bound first, so a falling ramp
                // from 0.9 to 0.6 gives 60 to 90. Target type 4 is power.
                uint low = (uint)Math.Round(Math.Min(step.Start, step.End) * 100);
                uint high = (uint)Math.Round(Math.Max(step.Start, step.End) * 100);
                // A flat step is widened by 2 on each side with the low bound floored at 1. For
                // example, 0.75 gives 73 to 77, and 0.01 gives 1 to 3.
                if (low == high) { low = (uint)Math.Max(1, (int)low - 2); high += 2; }
                // Warmup applies to a first step that does not fall and starts below 0.8. Cooldown
                // applies to a last step that does not rise and ends below 0.8. Rest applies when
                // the higher end is below 0.6; anything else is active.
                int intensity = first && step.End >= step.Start && step.Start < 0.8 ? 2
                    : last && step.End <= step.Start && step.End < 0.8 ? 3
                    : Math.Max(step.Start, step.End) < 0.6 ? 1 : 0;
                records.Add(new FitStep(0, duration, 4, 0, low, high, (byte)intensity));
            }
            if (block.Count > 1)
                records.Add(new FitStep(6, (uint)repeatStart, 255, (uint)block.Count,
                    Invalid32, Invalid32, 255));
        }
        return records;
    }

    // MARK: iCalendar (whole plan, one event per day)

    private static string IcsText(string text)
        => text.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
            .Replace("\r", "").Replace("\n", "\\n");

    private static void IcsLine(StringBuilder ics, string line)
    {
        // Counts UTF-8 octets rather than characters and never splits a rune. The first line may
        // hold 75 octets; continuation lines hold 74 because the leading space counts. For
        // example, 100 ASCII characters give 75 on the first line, then a space and 25.
        int size = 0, limit = 75;
        foreach (var rune in line.EnumerateRunes())
        {
            int length = rune.Utf8SequenceLength;
            if (size + length > limit)          // RFC 5545: 75 octets per line, fold with space
            {
                ics.Append("\r\n ");
                size = 0;
                limit = 74;
            }
            ics.Append(rune.ToString());
            size += length;
        }
        ics.Append("\r\n");
    }

    public static string Ics(TrainingPlan plan, Func<string, Workout?> find, DateTimeOffset now,
        Func<string, RunSessionInfo?>? runInfo = null)
    {
        var ics = new StringBuilder();
        void Line(string line) => IcsLine(ics, line);

        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//FTPBuilder//Training plan//EN");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:PUBLISH");
        Line("X-WR-CALNAME:" + IcsText("FTPBuilder – " + plan.Name));
        // DTSTAMP is taken once, in UTC, and shared by every event.
        string stamp = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var start = plan.StartDate();
        // When the plan has no start date, the calendar carries its header and footer but no
        // events.
        if (start is { } firstDay)
            for (int week = 0; week < plan.Weeks.Count; week++)
                for (int day = 0; day < 7; day++)
                {
                    var item = plan.Weeks[week];
                    // Each day yields up to two sessions. The second session is considered only
                    // when the first day slot is non-null.
                    foreach (var (name, isRun, second) in new[]
                    {
                        (item.Days[day], item.Sport(day) == "run", false),
                        (item.Days[day] is null ? null : item.Days2[day], item.SecondSport(day) == "run", true),
                    })
                    {
                    if (name is null) continue;
                    // The event date is the start date plus week × 7 + day.
                    var date = firstDay.AddDays(week * 7 + day);
                    var notes = new List<string>
                    {
                        L.T("Week {0}", week + 1) + (item.Label.Length > 0 ? " – " + L.WeekLabel(item.Label) : ""),
                    };
                    string summary = name;
                    // A run that has session info gets its name replaced and its duration and rTSS
                    // added. A bike workout found by name gets duration and TSS added. Otherwise
                    // the raw name stays, with only the week note.
                    if (isRun && runInfo?.Invoke(name) is { } run)
                    {
                        summary = run.Name;
                        notes.Add($"{WorkoutLibrary.Clock(run.Minutes)} h  •  rTSS {run.Rtss}");
                        if (run.Description.Length > 0)
                            notes.Add(run.Description);
                    }
                    else if (!isRun && find(name) is { } workout)
                    {
                        // Total is divided by 60 and rounded to whole minutes before formatting.
                        notes.Add($"{WorkoutLibrary.Clock((int)Math.Round(workout.Total / 60.0))} h  •  TSS {workout.Tss}");
                        if (workout.Description.Length > 0)
                            notes.Add(L.Description(workout));
                    }
                    Line("BEGIN:VEVENT");
                    // The "-2" suffix keeps the second session's UID distinct from the first
                    // session's on the same day.
                    Line($"UID:{plan.Id}-{date:yyyyMMdd}{(second ? "-2" : "")}@ftpbuilder");
                    Line("DTSTAMP:" + stamp);
                    Line($"DTSTART;VALUE=DATE:{date:yyyyMMdd}");
                    // These are all-day events; DTEND is the following day because the end date is
                    // exclusive.
                    Line($"DTEND;VALUE=DATE:{date.AddDays(1):yyyyMMdd}");
                    Line("SUMMARY:" + IcsText(summary));
                    Line("DESCRIPTION:" + IcsText(string.Join("\n", notes)));
                    // TRANSPARENT marks the event as not taking up busy time.
                    Line("TRANSP:TRANSPARENT");
                    Line("END:VEVENT");
                }
                }
        // The calendar is closed even when no events were written.
        Line("END:VCALENDAR");
        return ics.ToString();
    }
}

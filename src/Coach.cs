using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FtpBuilder;

/// <summary>One change inside a proposal.</summary>
public sealed class CoachChange
{
    /// <summary>
    /// Dates are kept as strings, and only the shown defaults apply when a field is absent from the
    /// JSON.
    /// </summary>
    public string Date { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Category { get; set; }
    public int? Minutes { get; set; }
    public string? ToDate { get; set; }
    public string? Sport { get; set; }
}

public sealed class CoachPlan
{
    public string Goal { get; set; } = "ftp";
    public string? EventDate { get; set; }
    public string Level { get; set; } = "intermediate";
    public double? CurrentHours { get; set; }
    public double? RunCurrentHours { get; set; }
    /// <summary>
    /// Empty by default; anything reading it by weekday index has to handle a shorter array.
    /// </summary>
    public bool[] Days { get; set; } = Array.Empty<bool>();
    /// <summary>
    /// LongDay and RunLongDay are day indexes whose meaning is fixed by the code that reads Days
    /// and RunDays.
    /// </summary>
    public int LongDay { get; set; } = 5;
    public int WeekdayMinutes { get; set; } = 60;
    public int LongMinutes { get; set; } = 90;
    public int Weeks { get; set; } = 8;
    public bool TwoSessionDays { get; set; }
    public bool RampTest { get; set; } = true;
    public string StartDate { get; set; } = "";
    public string Sport { get; set; } = "ride";
    public string MainSport { get; set; } = "equal";
    public string RunGoal { get; set; } = "fitness";
    public string RunLevel { get; set; } = "intermediate";
    public bool[] RunDays { get; set; } = Array.Empty<bool>();
    public int RunLongDay { get; set; } = 6;
    public int RunWeekdayMinutes { get; set; } = 40;
    public int RunLongMinutes { get; set; } = 75;
}

public sealed class CoachProposal
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Notes { get; set; }
    public string? Section { get; set; }
    public long? Base { get; set; }
    /// <summary>
    /// Profile and Edit stay raw JsonElement values, so their shape is checked only where they are
    /// read, not when deserialized.
    /// </summary>
    public Dictionary<string, JsonElement>? Profile { get; set; }
    public CoachPlan? Plan { get; set; }
    /// <summary>
    /// Starts as an empty list, so a proposal without changes still deserializes to an empty list
    /// when the field is missing.
    /// </summary>
    public List<CoachChange> Changes { get; set; } = new();
    public JsonElement? Edit { get; set; }
    public string? Revision { get; set; }
    public List<string>? Preview { get; set; }
    public Race? RacePreview { get; set; }
}

public sealed class CoachMessage
{
    /// <summary>
    /// Defaults to "user", so a message with no Role in its JSON is treated as the user's.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Text { get; set; } = "";
    public long Time { get; set; }
    public CoachProposal? Proposal { get; set; }
    public string? Scope { get; set; }
    public string Status { get; set; } = "";
    public List<string>? Lines { get; set; }
}

/// <summary>
/// The AI coach: the conversation, streamed through the account server, and the rider's decisions
/// on what the coach proposes.
/// </summary>
public static class Coach
{
    static readonly List<CoachMessage> _messages = [];

    public static bool DemoMode { get; private set; }
    /// <summary>Bumped on every visible change, each streamed piece included.</summary>
    public static int Version { get; private set; }
    public static bool Busy { get; private set; }
    /// <summary>An English text, shown through L.Dynamic.</summary>
    public static string? Error { get; private set; }
    public static string? Partial { get; private set; }
    public static int? Left { get; private set; }
    /// <summary>Pieces streamed in the last send.</summary>
    public static int Pieces { get; private set; }
    /// <summary>Text that could not be sent; the page puts it back in the box and clears this.</summary>
    public static string? Unsent { get; set; }
    public static IReadOnlyList<CoachMessage> Messages => _messages;

    const string HardRule = "Keep hard sessions on separate, non-consecutive days and make second sessions easy and at most 30 minutes.";
    const string GrowthRule = "Increase weekly running time gradually.";

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    static DateOnly? ParseDate(string? text) => DateOnly.TryParseExact(text, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Sends the rider's message and streams the reply. Never throws: a failure sets Error and hands the
    /// text back in Unsent.</summary>
    public static async Task SendAsync(string text, string? prompt = null)
    {
        if (Busy) return;
        Error = null;
        if (text.Trim().Length == 0) { Error = "Write a message first"; Version++; return; }
        var sent = new CoachMessage { Role = "user", Text = text, Time = Now };
        _messages.Add(sent);
        (Busy, Partial, Pieces) = (true, "", 0);
        Version++;
        var session = Core.Account.SessionVersion;
        try
        {
            // The wire (the stand-in in stubs/AccountServer answers exactly this):
            //   POST {AccountServer}/coach/chat, Authorization: Bearer <account token>
            //   {"messages":[{"role":"user"|"assistant","text":"..."}],"context":{...Context()},"prompt":"plan"|"week"|"pain"|null}
            //   (the whole conversation, oldest first, ending with the new user message; context as Context() builds it)
            // 200: newline-delimited JSON, one object a line: {"text":"..."} pieces of the reply, then
            //   {"done":true,"left":N,"proposal":{...CoachProposal in camelCase}|null}.
            // Errors are statuses: 404/501 not set up, 413 too much data, 422 refused, 429 today's messages used
            //   up, 503 busy; any other status or a broken stream means not available.
            var body = new { messages = _messages.Select(m => new { role = m.Role, text = m.Text }).ToList(), context = Context(), prompt };
            using var response = await Core.Account.SendAsync(HttpMethod.Post, "/coach/chat", body, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(ErrorText(response.StatusCode), null, response.StatusCode);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            while (await reader.ReadLineAsync() is { } line)
            {
                if (session != Core.Account.SessionVersion) return;
                if (line.Trim().Length == 0) continue;
                using var piece = JsonDocument.Parse(line);
                var root = piece.RootElement;
                if (root.TryGetProperty("text", out var part))
                {
                    Partial += part.GetString();
                    Pieces++;
                    Version++;
                }
                else if (root.TryGetProperty("done", out _))
                {
                    Left = root.TryGetProperty("left", out var left) && left.ValueKind == JsonValueKind.Number ? left.GetInt32() : Left;
                    var proposal = root.TryGetProperty("proposal", out var p) ? p.Deserialize<CoachProposal>(JsonSerializerOptions.Web) : null;
                    _messages.Add(new CoachMessage { Role = "assistant", Text = Partial ?? "", Time = Now, Proposal = proposal });
                    Core.Account.Events.Track("coach_message");
                    return;
                }
            }
            throw new IOException("The coach reply ended early");
        }
        catch (Exception e)
        {
            if (session != Core.Account.SessionVersion) return;
            Error = e is HttpRequestException { StatusCode: { } status } ? ErrorText(status) : ErrorText(null);
            _messages.Remove(sent);
            Unsent = text;
            // A 401 signs out locally, as every request through the account client does; its error is dropped.
            if (e is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized }) Core.Account.Expired(session);
            Core.Account.TrackError("coach", e, session);
        }
        finally
        {
            (Busy, Partial) = (false, null);
            Version++;
        }
    }

    static string ErrorText(System.Net.HttpStatusCode? status) => (int?)status switch
    {
        401 => "Your session has expired.",
        404 or 501 => "The coach is not set up yet",
        413 => "Too much data for the coach",
        422 => "I can't help with that one. Try asking about your training in a different way.",
        429 => "You have used today's coach messages – try again tomorrow",
        503 => "The coach is busy – try again in a minute",
        _ => "The coach is not available right now – try again later",
    };

    /// <summary>
    /// What the coach sees, built from what the AI may read (Strava rides only with StravaForAi). It is
    /// serialized with default options, so names are camelCase here and optional fields are left out, not null.
    /// </summary>
    public static object Context() => Core.Activities.ForAi(Core.Settings.StravaForAi, () =>
    {
        var settings = Core.Settings;
        var profile = settings.Profile;
        var ftp = profile.Ftp;
        var today = PlanRepo.Today;
        var all = Core.Activities.All;
        var context = new Dictionary<string, object?>
        {
            ["today"] = Iso(today),
            ["language"] = L.Polish ? "pl" : "en",
            ["profile"] = new { ftp, weightKg = profile.WeightKg, maxHr = profile.MaxHr, restingHr = profile.RestingHr },
        };
        var run = new Dictionary<string, object?>();
        if (profile.RunProfile.ThresholdPace is > 0 and var pace)
            (run["thresholdPace"], run["paceZoneCuts"]) = (pace, RunLoad.PaceZoneCuts(pace));
        if (RunLoad.ThresholdHr(profile.RunProfile.Lthr, profile.MaxHr, profile.RestingHr) is { } hr)
            (run["thresholdHr"], run["hrZoneCuts"]) = (hr, RunLoad.HrZoneCuts(hr));
        context["runProfile"] = run;
        if (settings.CoachProfile.Count > 0) context["coachProfile"] = settings.CoachProfile;
        var notes = CoachMemory.Sections.Keys.Where(key => settings.NoteSection(key).Length > 0).ToDictionary(key => key, settings.NoteSection);
        if (notes.Count > 0) context["notes"] = notes;
        // The raw source ("healthconnect"), not the name the rider sees ("Health Connect").
        context["recentRides"] = all.Where(a => a.Date > today.AddDays(-42)).Select(a => new
        {
            date = Iso(a.Date), name = a.Name, sport = a.Sport, minutes = a.Seconds / 60, tss = a.Tss(ftp), np = a.Np,
            source = Core.History.Rides.FirstOrDefault(r => r.Id == a.LocalId) is { } record ? record.Source ?? "ftpbuilder" : a.Source,
            loadFrom = a.RunLoadSource, paceSecondsPerKm = a.PaceSecondsPerKm,
        }).ToList();
        // At the end of today; Form is rounded from the unrounded values, ties to even.
        if (Fitness.Series(all, ftp, today, 1).LastOrDefault() is { } day)
            context["fitness"] = new { fitnessCtl = (int)Math.Round(day.Fitness), fatigueAtl = (int)Math.Round(day.Fatigue), formTsb = (int)Math.Round(day.Fitness - day.Fatigue) };
        // Eight weeks, oldest first; the last is the current one.
        var monday = PlanRepo.MondayOf(today);
        context["weeks"] = Enumerable.Range(-7, 8).Select(i => monday.AddDays(7 * i)).Select(start =>
        {
            var week = all.Where(a => a.Date >= start && a.Date < start.AddDays(7)).ToList();
            return new { week = Iso(start), minutes = week.Sum(a => a.Seconds) / 60, tss = week.Sum(a => a.Tss(ftp) ?? 0) };
        }).ToList();
        if (Core.Plans.Active is { } plan)
            context["activePlan"] = new { name = plan.Name, start = plan.Start, days = PlanDays(plan) };
        if (Core.Account.Races.Count > 0)
            context["races"] = Core.Account.Races.Select(r => new { name = r.Name, date = r.Date, sport = r.Sport, kind = r.Kind, distanceKm = r.DistanceKm, priority = r.Priority }).ToList();
        var recovery = Core.Intervals.AllDays.Where(d => string.CompareOrdinal(d.Id, Iso(today.AddDays(-13))) >= 0)
            .Select(d => new { date = d.Id, hrv = d.Hrv, restingHr = d.RestingHr, sleepSecs = d.SleepSecs, readiness = d.Readiness }).ToList();
        if (recovery.Count > 0) context["recovery"] = recovery;
        return context;
    });

    /// <summary>The plan's days with a session, in date order. A plain single ride leaves out its sport.</summary>
    static List<Dictionary<string, object?>> PlanDays(TrainingPlan plan)
    {
        Dictionary<string, object?> Session(int week, int day, PlanSession s)
        {
            var run = s.Sport == "run" ? RunWorkoutLibrary.Find(s.Name) : null;
            var ride = run is null ? Core.Workouts.Find(s.Name) : null;
            double? seconds = run?.Duration(PlanText.RunThreshold) ?? ride?.Total;
            return new()
            {
                ["sport"] = s.Sport, ["workout"] = s.Name, ["category"] = run?.Category ?? ride?.Category,
                ["minutes"] = seconds is { } value ? (int)Math.Round(value / 60) : null,
                ["status"] = PlanRepo.IsDone(plan, week, day, [], s.Second) ? "done" : plan.DateOf(week, day) < PlanRepo.Today ? "missed" : "planned",
            };
        }
        var days = new List<Dictionary<string, object?>>();
        for (var i = 0; i < plan.Weeks.Count * 7; i++)
        {
            var sessions = plan.Weeks[i / 7].SessionsOf(i % 7).Select(s => Session(i / 7, i % 7, s)).ToList();
            if (sessions.Count == 0) continue;
            var entry = new Dictionary<string, object?> { ["date"] = plan.DateOf(i / 7, i % 7) is { } date ? Iso(date) : null };
            foreach (var (key, value) in sessions[0])
                if (key != "sport" || value is "run" || sessions.Count > 1) entry[key] = value;
            if (sessions.Count > 1) entry["second"] = sessions[1];
            days.Add(entry);
        }
        return days;
    }

    /// <summary>The proposal as lines for the rider; a proposal that breaks a rule is that one line.</summary>
    public static List<string> Describe(CoachProposal p) => p.Kind switch
    {
        "notes" => [L.T(CoachMemory.Sections.GetValueOrDefault(p.Section ?? "discussion", "Conversation agreements")),
            .. (p.Notes ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)],
        "profile" => CoachMemory.Describe(p.Profile),
        "changes" => DescribeChanges(p),
        "new_plan" => DescribePlan(p),
        _ => p.Preview ?? [],
    };

    public static bool CanApply(CoachProposal p) => p.Kind switch
    {
        "notes" => p.Section is { } section && CoachMemory.Sections.ContainsKey(section) && (p.Notes ?? "").Length <= CoachMemory.NoteLimit,
        "profile" => p.Profile is { Count: > 0 },
        "changes" => Core.Plans.Active is { } plan && Preview(plan, p) is { Broken: null, Applied: > 0 },
        "new_plan" => Request(p.Plan).Request is not null,
        "plan_edit" => p.Edit is not null,
        _ => false,
    };

    /// <summary>Applies a plan proposal here ("changes" or "new_plan"); nothing else is applied locally.</summary>
    public static string Apply(CoachMessage m)
    {
        var p = m.Proposal!;
        string result;
        if (p.Kind == "new_plan")
        {
            var (request, error) = Request(p.Plan);
            if (request is null) return L.T(error!);
            m.Lines = DescribePlan(p);
            var plan = PlanGenerator.Generate(request);
            Core.Plans.Add(plan, request.Goal, request.Sport, request.RunGoal);
            Core.Plans.Activate(plan, request.StartDate!.Value);
            result = L.T("Plan created and set as your active plan");
        }
        else if (p.Kind == "changes")
        {
            if (Core.Plans.Active is not { } plan) return L.T("There is no active plan to change");
            if (p.Changes.Count == 0) return L.T("The proposal changes nothing");
            var (lines, applied, broken) = Preview(plan, p);
            if (broken is not null) return L.T(broken);
            if (applied == 0) return L.T("Nothing in the proposal can be applied any more");
            // Validated on a copy above; now the same edits go to the plan itself, which the pages hold.
            foreach (var change in p.Changes) Edit(plan, change);
            plan.CoachChangedAt = Now;
            Core.Plans.SaveChange();
            m.Lines = lines;
            result = L.T("Plan updated: {0} of {1} changes applied", applied, p.Changes.Count);
        }
        else return "";
        m.Status = "applied";
        Version++;
        return result;
    }

    /// <summary>Approves a proposal: notes, profile and plan edits are changed on the server as the AI's change;
    /// plan proposals are applied here. Returns the message for the rider; never throws.</summary>
    public static async Task<string> ApplyMemoryAsync(CoachMessage m, bool confirmHealth = false)
    {
        var p = m.Proposal!;
        if (p.Kind is "changes" or "new_plan") return Apply(m);
        if (p.Kind == "plan_edit" && p.Base != Core.Plans.Updated)
            return L.T("Your account data changed. Review the plan change again.");
        var lines = Describe(p);
        m.Status = "applying";
        Version++;
        var session = Core.Account.SessionVersion;
        var conflict = false;
        try
        {
            var changed = p.Kind switch
            {
                "notes" => await Core.Account.ChangeCoachMemoryAsync("notes", p.Section, p.Notes, Core.Settings.CoachNotesUpdated, confirmHealth, who: "ai", onConflict: () => conflict = true),
                "profile" => await Core.Account.ChangeCoachMemoryAsync("profile", profile: p.Profile, who: "ai", onConflict: () => conflict = true),
                _ => await Core.Account.ChangeCoachMemoryAsync("plan_edit", who: "ai", planBase: p.Base, revision: p.Revision, edit: p.Edit, onConflict: () => conflict = true),
            };
            m.Status = changed ? "applied" : "";
            // A conflict shows its own text alone.
            if (!changed) return L.T(conflict ? AccountClient.ConflictText : "The proposal changes nothing");
            m.Lines = lines;
            // The AI's approved changes are tracked here by name only (a plan edit's event is the server's own,
            // which the account client tracks); the health section is reported as "private".
            if (p.Kind == "notes") Core.Account.Events.Track("coach_notes_set", new { section = p.Section == "health" ? "private" : p.Section, who = "ai" });
            if (p.Kind == "profile") Core.Account.Events.Track("profile_set", new { fields = p.Profile!.Keys, who = "ai" });
            return L.T(p.Kind switch { "notes" => "Coach notes updated", "profile" => "Profile updated", _ => "Plan updated" });
        }
        catch (Exception e)
        {
            m.Status = "";
            Core.Account.TrackError("coach", e, session);
            return e.Message.Length > 0 ? L.Dynamic(e.Message) : L.T("Could not save the change");
        }
        finally { Version++; }
    }

    /// <summary>The rider turns the proposal down; the event carries only its kind.</summary>
    public static void Reject(CoachMessage m)
    {
        m.Lines = Describe(m.Proposal!);
        m.Status = "rejected";
        Version++;
        Core.Account.Events.Track("change_rejected", new { kind = m.Proposal!.Kind });
    }

    /// <summary>Shows a made-up conversation, also while signed out (screenshots).</summary>
    public static void Demo(List<CoachMessage> messages, int left)
    {
        _messages.Clear();
        _messages.AddRange(messages);
        (Left, DemoMode, Error) = (left, true, null);
        Version++;
    }

    /// <summary>A new conversation.</summary>
    public static void Clear()
    {
        _messages.Clear();
        (Partial, Error) = (null, null);
        Version++;
    }

    /// <summary>The account is wiped from this machine: nothing of the conversation stays.</summary>
    public static void Forget()
    {
        Clear();
        (Left, Unsent, DemoMode) = (null, null, false);
    }

    // ---- plan changes ("changes" proposals) ----

    static List<string> DescribeChanges(CoachProposal p)
    {
        if (Core.Plans.Active is not { } plan) return [L.T("There is no active plan to change")];
        var (lines, _, broken) = Preview(plan, p);
        return broken is null ? lines : [L.T(broken)];
    }

    /// <summary>The whole batch on a copy of the plan: a line per change, how many take effect, and the rule
    /// the result breaks that the plan did not (as CoachPlanEdits checks it), if any.</summary>
    static (List<string> Lines, int Applied, string? Broken) Preview(TrainingPlan plan, CoachProposal p)
    {
        var copy = plan.CopyForEdit();
        var results = p.Changes.Select(change => Edit(copy, change)).ToList();
        var rules = new CoachPlanEdits(PlanText.RunThreshold);
        var allowed = rules.Violations(plan).ToHashSet();
        var broken = !rules.Violations(copy).All(allowed.Contains) ? HardRule : !rules.Valid(plan, copy) ? GrowthRule : null;
        return (results.Select(r => r.Line).ToList(), results.Count(r => r.Applied), broken);
    }

    static string Names(PlanWeek week, int day) =>
        week.Days[day] is null ? L.T("rest day") : string.Join(" + ", week.SessionsOf(day).Select(PlanText.Name));

    /// <summary>One change on the plan given: rest clears the day, replace puts the library workout of the
    /// category nearest the minutes into the slot of that sport, move takes the day to an empty one.</summary>
    static (string Line, bool Applied) Edit(TrainingPlan plan, CoachChange change)
    {
        var date = ParseDate(change.Date);
        var label = date?.ToString("ddd d MMM", L.Culture) ?? change.Date;
        if (date is not { } day || plan.Locate(day) is not (int w, int d))
            return (L.T("{0}: not a day of the active plan – skipped", label), false);
        if (day < PlanRepo.Today) return (L.T("{0}: already past – skipped", label), false);
        var week = plan.Weeks[w];
        var before = Names(week, d);
        switch (change.Action)
        {
            case "rest":
                if (week.Days[d] is null) return (L.T("{0}: already a rest day", label), false);
                week.Clear(d);
                plan.Done.Remove(TrainingPlan.Key(w, d));
                plan.Done.Remove(TrainingPlan.Key(w, d, true));
                return (L.T("{0}: {1} → {2}", label, before, L.T("rest day")), true);
            case "replace":
                var sport = change.Sport ?? week.Sport(d);
                if (Pick(sport, change.Category, change.Minutes) is not { } pick)
                    return (L.T("{0}: the proposed session is not clear – skipped", label), false);
                // Only that sport's slot changes: the second one when it holds that sport, else the first.
                var second = week.Days[d] is not null && week.Days2[d] is not null && week.SecondSport(d) == sport;
                var current = second ? new PlanSession(week.Days2[d]!, sport, true) : week.SessionsOf(d).FirstOrDefault();
                var next = new PlanSession(pick, sport, second);
                if (current == next) return (L.T("{0}: {1} stays", label, PlanText.Name(next)), false);
                if (second) week.Days2[d] = pick;
                else if (sport == "run") week.SetRun(d, pick);
                else week.SetRide(d, pick);
                plan.Done.Remove(TrainingPlan.Key(w, d, second));
                return (L.T("{0}: {1} → {2}", label, current.Name is null ? L.T("rest day") : PlanText.Name(current), PlanText.Name(next)), true);
            case "move":
                if (week.Days[d] is null) return (L.T("{0}: nothing to move", label), false);
                if (ParseDate(change.ToDate) is not { } to || to < PlanRepo.Today || plan.Locate(to) is not (int tw, int td) || plan.Weeks[tw].Days[td] is not null)
                    return (L.T("{0}: no valid day to move to – skipped", label), false);
                PlanWeek.Swap(week, d, plan.Weeks[tw], td);
                foreach (var slot in new[] { false, true })
                    if (plan.Done.Remove(TrainingPlan.Key(w, d, slot))) plan.Done.Add(TrainingPlan.Key(tw, td, slot));
                return (L.T("{0}: {1} → {2}", label, before, to.ToString("ddd d MMM", L.Culture)), true);
            default:
                return (L.T("{0}: unknown change – skipped", label), false);
        }
    }

    /// <summary>The library workout of the category nearest the minutes; ties go to the ordinal id.</summary>
    static string? Pick(string sport, string? category, int? minutes) => minutes is not { } m ? null : sport == "run"
        ? RunWorkoutLibrary.All.Where(r => r.Category == category).OrderBy(r => Math.Abs(r.Duration(PlanText.RunThreshold) - m * 60))
            .ThenBy(r => r.Id, StringComparer.Ordinal).FirstOrDefault()?.Id
        : WorkoutLibrary.All.Where(w => w.Category == category && !w.RampTest).OrderBy(w => Math.Abs(w.Total - m * 60))
            .ThenBy(w => w.Name, StringComparer.Ordinal).FirstOrDefault()?.Name;

    // ---- new plans ("new_plan" proposals) ----

    static List<string> DescribePlan(CoachProposal p)
    {
        var (request, error) = Request(p.Plan);
        if (request is null) return [L.T(error!)];
        var plan = PlanGenerator.Generate(request);
        var first = plan.Weeks[0];
        List<string> lines = [L.T("{0}, starting {1}", plan.Name, request.StartDate!.Value.ToString("d MMMM yyyy", L.Culture))];
        if (request.Sport != "run")
            lines.Add(L.T("Training days: {0}; long ride on {1} ({2} min), other sessions {3} min",
                string.Join(", ", Enumerable.Range(0, 7).Where(d => request.Days[d]).Select(L.Day)), L.LongDay(request.LongDay), request.LongMinutes, request.WeekdayMinutes));
        lines.Add(string.Join(" · ", Enumerable.Range(0, 7).Where(d => first.Days[d] is not null)
            .Select(d => L.Day(d) + ": " + string.Join(" + ", first.SessionsOf(d).Select(PlanText.Labelled)))));
        if (Core.Plans.Active is not null) lines.Add(L.T("It becomes your active plan; the current one stays in your plans."));
        return lines;
    }

    static T Wire<T>(string text, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(text.Replace("_", ""), true, out var value) ? value : fallback;

    /// <summary>The wizard request for a proposed plan, or the English reason it can't be made. It starts on the
    /// Monday of StartDate (next Monday when absent); with an event, counted back from the event's week as the
    /// wizard does.</summary>
    static (PlanRequest? Request, string? Error) Request(CoachPlan? c)
    {
        if (c is null) return (null, "The proposal has no plan settings");
        bool[] Seven(bool[] days) => Enumerable.Range(0, 7).Select(i => days.ElementAtOrDefault(i)).ToArray();
        // A long day that is not a training day becomes the last one, as the generator reads it.
        int Long(bool[] days, int day) => days.ElementAtOrDefault(day) || !days.Contains(true) ? day : Array.LastIndexOf(days, true);
        var (days, runDays) = (Seven(c.Days), Seven(c.RunDays));
        if (c.Sport != "run" && !days.Contains(true) || c.Sport != "ride" && !runDays.Contains(true))
            return (null, "The proposal has no training days");
        if (c.Sport == "both" && !c.TwoSessionDays && days.Where((on, d) => on && runDays[d]).Any())
            return (null, "Choose different days for riding and running, or allow two sessions on the same day.");
        var thisWeek = PlanRepo.MondayOf(PlanRepo.Today);
        var start = ParseDate(c.StartDate) is { } s && PlanRepo.MondayOf(s) >= thisWeek ? PlanRepo.MondayOf(s) : thisWeek.AddDays(7);
        var request = new PlanRequest
        {
            Goal = Wire(c.Goal, Goal.Ftp), Level = Wire(c.Level, Level.Intermediate),
            Days = days, LongDay = Long(days, c.LongDay),
            WeekdayMinutes = c.WeekdayMinutes, LongMinutes = c.LongMinutes, Weeks = c.Weeks,
            RampTest = c.RampTest && c.Sport != "both", CurrentHours = c.CurrentHours, RunCurrentHours = c.RunCurrentHours,
            Sport = c.Sport, MainSport = c.MainSport, TwoSessionDays = c.TwoSessionDays,
            RunGoal = c.RunGoal switch { "5k" => RunGoal.K5, "10k" => RunGoal.K10, var goal => Wire(goal, RunGoal.Fitness) },
            RunLevel = Wire(c.RunLevel, Level.Intermediate), RunDays = runDays,
            RunLongDay = Long(runDays, c.RunLongDay),
            RunWeekdayMinutes = c.RunWeekdayMinutes, RunLongMinutes = c.RunLongMinutes, StartDate = start,
        };
        if (ParseDate(c.EventDate) is { } race)
        {
            if (PlanRepo.MondayOf(race) < start) return (null, "The event date is before the start of the plan");
            request.Weeks = Math.Min(24, (PlanRepo.MondayOf(race).DayNumber - start.DayNumber) / 7 + 1);
            request.StartDate = PlanRepo.MondayOf(race).AddDays(-7 * (request.Weeks - 1));
            request.EventDay = ((int)race.DayOfWeek + 6) % 7;
            request.EventLabel = race.ToString("ddd d MMM yyyy", L.Culture);
        }
        return (request, null);
    }
}

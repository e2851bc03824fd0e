// Stand-in for the product's account server: the AI coach's memory edits (/coach/change), its change
// list with undo (/coach/changes) and the coach chat (/coach/chat). The chat answers from the message
// and the training context it is sent (no AI model here); it proposes a notes change only when the
// message begins with "Remember" (or "Zapamiętaj").
using System.Text.Json;
using System.Text.Json.Nodes;
using static State;

static class CoachPaths
{
    const int DailyMessages = 30;
    const int NoteLimit = 8000; // CoachMemory.NoteLimit
    static readonly string[] Sections = ["seasonGoal", "events", "health", "timeEquipment", "preferences", "discussion"];
    static readonly string[] ProfileDoc = ["name", "ftp", "weightKg", "maxHr", "restingHr"];
    static readonly string[] RunProfileDoc = ["thresholdPace"];

    public static void Map(WebApplication app)
    {
        app.MapPost("/coach/change", (HttpContext c, JsonElement body) =>
        {
            var a = Me(c);
            if (!(body.TryGetProperty("confirmed", out var ok) && ok.ValueKind == JsonValueKind.True))
                return Fail(400, "Invalid change.");
            var who = Str(body, "who") ?? "rider";
            lock (Gate)
                return (Str(body, "kind") ?? "profile") switch
                {
                    "notes" => Notes(a, body, who),
                    "race" => Race(a, body, who),
                    "plan_edit" => PlanEdit(a, body, who),
                    "undo" => Undo(a, Long(body, "undoId")),
                    _ => Profile(a, body, who),
                };
        });

        // Newest first, 20 a page, the last 30 days; `before` is the id to continue below.
        app.MapGet("/coach/changes", (HttpContext c, long? before) =>
        {
            var a = Me(c);
            lock (Gate)
            {
                long since = DateTimeOffset.UtcNow.AddDays(-30).ToUnixTimeSeconds();
                var list = a.Changes.Where(x => x.Created >= since && (before is null || x.Id < before))
                                    .OrderByDescending(x => x.Id).ToList();
                var page = list.Take(20).ToList();
                return Results.Json(new
                {
                    changes = page.Select(x => new { x.Id, x.Kind, x.Created, x.Source, x.Detail, canUndo = CanUndo(a, x), x.Undone }),
                    nextBefore = list.Count > page.Count ? page[^1].Id : (long?)null,
                });
            }
        });

        app.MapPost("/coach/chat", async (HttpContext c) =>
        {
            var a = Me(c);
            var body = await c.Request.ReadFromJsonAsync<JsonElement>();
            var last = body.TryGetProperty("messages", out var m) && m.ValueKind == JsonValueKind.Array
                ? m.EnumerateArray().LastOrDefault() : default;
            var text = Str(last, "text") ?? "";
            if (text.Trim().Length == 0) { await Write(c, Fail(400, "Write a message first")); return; }
            int left = -1;
            lock (Gate)
            {
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                if (a.ChatDay != today) (a.ChatDay, a.ChatCount) = (today, 0);
                if (a.ChatCount < DailyMessages) left = DailyMessages - ++a.ChatCount;
            }
            if (left < 0) { await Write(c, Fail(429, "You have used today's coach messages – try again tomorrow")); return; }
            (string Line, object Proposal)? remember;
            lock (Gate) remember = Remember(a, text);
            c.Response.ContentType = "application/x-ndjson";
            var words = Answer(text, Str(body, "prompt"), body.TryGetProperty("context", out var ctx) ? ctx : default, remember?.Line).Split(' ');
            // Streamed a few words at a time, as a model's reply would arrive.
            for (int i = 0; i < words.Length; i += 4)
            {
                await c.Response.WriteAsync(JsonSerializer.Serialize(new { text = string.Join(' ', words.Skip(i).Take(4)) + (i + 4 < words.Length ? " " : "") }) + "\n");
                await c.Response.Body.FlushAsync();
                await Task.Delay(40);
            }
            await c.Response.WriteAsync(JsonSerializer.Serialize(new { done = true, left, proposal = remember?.Proposal }) + "\n");
        });
    }

    /// <summary>"Remember …": the rest of the message added on a new line to the account's discussion notes.</summary>
    static (string Line, object Proposal)? Remember(Account a, string text)
    {
        var said = text.Trim();
        var word = new[] { "Remember", "Zapamiętaj" }.FirstOrDefault(w => said.StartsWith(w, StringComparison.OrdinalIgnoreCase)
            && (said.Length == w.Length || !char.IsLetter(said[w.Length])));
        var rest = word is null ? "" : said[word.Length..].TrimStart(' ', ':', ',', '-', '–').Trim();
        if (rest.Length == 0) return null;
        var notes = Data(a, "notes");
        var current = (string?)notes["sections"]?["discussion"] ?? (string?)notes["text"] ?? "";
        var added = current.Length > 0 ? current + "\n" + rest : rest;
        var title = rest.ReplaceLineEndings(" ");
        return (rest, new
        {
            kind = "notes", title = title.Length > 80 ? title[..80] + "…" : title, section = "discussion",
            notes = added.Length > NoteLimit ? added[..NoteLimit] : added,
        });
    }

    static Task Write(HttpContext c, IResult result) => result.ExecuteAsync(c);

    /// <summary>The reply: what was asked, then the numbers found in the context, and what it proposes to remember.</summary>
    static string Answer(string text, string? prompt, JsonElement context, string? remember)
    {
        var asked = text.Trim().ReplaceLineEndings(" ");
        var lines = new List<string> { $"You asked: \"{(asked.Length > 160 ? asked[..160] + "…" : asked)}\"." };
        if (prompt is { Length: > 0 }) lines[0] += $" (topic: {prompt})";
        if (Find(context, "ftp") is { ValueKind: JsonValueKind.Number } ftp) lines.Add($"Your FTP is {ftp} W.");
        if (Find(context, "fitness") is { ValueKind: JsonValueKind.Object } f)
            lines.Add($"Fitness (CTL) {Find(f, "fitnessCtl")}, fatigue (ATL) {Find(f, "fatigueAtl")}, form (TSB) {Find(f, "formTsb")}.");
        if (Find(context, "weeks") is { ValueKind: JsonValueKind.Array } weeks && weeks.GetArrayLength() > 0)
            lines.Add($"This week's load so far: {Find(weeks[weeks.GetArrayLength() - 1], "tss")} TSS over {weeks.GetArrayLength()} weeks shown.");
        if (Find(context, "recentRides") is { ValueKind: JsonValueKind.Array } rides)
            lines.Add($"Recent activities I can see: {rides.GetArrayLength()}.");
        if (Find(context, "activePlan") is { ValueKind: JsonValueKind.Object } plan && Find(plan, "days") is { ValueKind: JsonValueKind.Array } days)
        {
            var next = days.EnumerateArray().Where(d => Str(d, "status") is not ("done" or "missed") && Str(d, "workout") is not null).Take(3)
                .Select(d => $"{Str(d, "workout")} ({Find(d, "minutes")} min{(Str(d, "date") is { } date ? ", " + date : "")})").ToList();
            lines.Add(next.Count > 0 ? "Next in your plan: " + string.Join("; ", next) + "." : "Your active plan has nothing left to do.");
        }
        if (lines.Count == 1) lines.Add("I have no training data from you yet.");
        if (remember is not null) lines.Add($"I propose adding \"{remember.ReplaceLineEndings(" ")}\" to your conversation agreements.");
        lines.Add("(Stand-in coach: no AI model answers here; it proposes only what a message beginning with \"Remember\" asks.)");
        return string.Join(" ", lines);
    }

    /// <summary>The first property of that name at any depth.</summary>
    static JsonElement? Find(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (p.Name == name) return p.Value;
        var children = e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().Select(p => p.Value),
            JsonValueKind.Array => e.EnumerateArray(),
            _ => [],
        };
        foreach (var child in children)
            if (Find(child, name) is { } found) return found;
        return null;
    }

    /// <summary>Applies new document data and, for the AI's own edits, records the change.</summary>
    static JsonObject Commit(Account a, string kind, string who, string[] detail, Dictionary<string, JsonNode?> data)
    {
        var change = new Change
        {
            Id = (a.Changes.Count == 0 ? 0 : a.Changes[^1].Id) + 1, Kind = kind, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Source = who == "connector" ? "connector" : "coach", Detail = detail,
        };
        var docs = new JsonObject();
        foreach (var (name, value) in data)
        {
            change.Before[name] = a.Docs.GetValueOrDefault(name);
            var doc = SetDoc(a, name, value);
            change.After[name] = doc.Updated;
            docs[name] = doc.Json();
        }
        if (who is "ai" or "connector") a.Changes.Add(change);
        return docs;
    }

    static JsonObject Data(Account a, string name) => a.Docs.GetValueOrDefault(name)?.Data?.DeepClone() as JsonObject ?? new JsonObject();

    static IResult Reply(JsonObject docs, object? extra = null)
    {
        var reply = new JsonObject { ["changed"] = true, ["docs"] = docs };
        if (extra is not null)
            foreach (var (k, v) in JsonSerializer.SerializeToNode(extra, JsonSerializerOptions.Web)!.AsObject())
                reply[k] = v?.DeepClone();
        return Results.Json(reply);
    }

    // {section, text, guard, confirmHealth}: one section of the notes {text, sections}.
    static IResult Notes(Account a, JsonElement body, string who)
    {
        var section = Str(body, "section");
        var text = (Str(body, "text") ?? "").Trim();
        if (section is null || !Sections.Contains(section)) return Fail(400, "Invalid change.");
        if (Long(body, "guard") is long guard && guard != (a.Docs.GetValueOrDefault("notes")?.Updated ?? 0))
            return Fail(409, "Your account data changed. Try again.");
        a.HealthConfirmed |= body.TryGetProperty("confirmHealth", out var h) && h.ValueKind == JsonValueKind.True;
        if (section == "health" && text.Length > 0 && !a.HealthConfirmed) return Fail(400, "Confirm sharing your health notes first.");
        var notes = Data(a, "notes");
        notes["text"] ??= "";
        var sections = notes["sections"] as JsonObject ?? new JsonObject();
        sections[section] = text;
        notes["sections"] = sections.DeepClone();
        // marks: when the AI last changed each section (ms).
        if (who != "rider")
        {
            var marks = notes["marks"] as JsonObject ?? new JsonObject();
            marks[section] = NowMs;
            notes["marks"] = marks.DeepClone();
        }
        return Reply(Commit(a, "notes", who, [section], new() { ["notes"] = notes }));
    }

    // One key → new value (or null to clear) per entry; each key goes to the document that holds it.
    static IResult Profile(Account a, JsonElement body, string who)
    {
        if (!body.TryGetProperty("profile", out var values) || values.ValueKind != JsonValueKind.Object)
            return Fail(400, "Invalid change.");
        var data = new Dictionary<string, JsonNode?>();
        var fields = new List<string>();
        foreach (var p in values.EnumerateObject())
        {
            var doc = ProfileDoc.Contains(p.Name) ? "profile" : RunProfileDoc.Contains(p.Name) ? "runProfile" : "coachProfile";
            var target = (JsonObject)(data.TryGetValue(doc, out var d) ? d! : data[doc] = Data(a, doc));
            // coachProfile is {fields:{name: value}, changedAt: ms of the AI's last change}.
            if (doc == "coachProfile")
            {
                if (who != "rider") target["changedAt"] = NowMs;
                target = (JsonObject)(target["fields"] ??= new JsonObject());
            }
            // A cleared coachProfile field is removed; a cleared profile or runProfile field is answered as null,
            // as an undo does, since the client applies these two field by field.
            if (p.Value.ValueKind == JsonValueKind.Null && doc == "coachProfile") target.Remove(p.Name); else target[p.Name] = Node(p.Value);
            fields.Add(p.Name);
        }
        return Reply(Commit(a, "profile", who, [.. fields], data), new { fields });
    }

    // {edit:{action:"add"|"edit"|"remove", id?, race?}, base}: the races document {id: race}, kept
    // only when `base` is its current version; otherwise 409 with the current race and version.
    static IResult Race(Account a, JsonElement body, string who)
    {
        var edit = body.GetProperty("edit");
        var action = Str(edit, "action") ?? "add";
        var races = Data(a, "races");
        var id = Str(edit, "id");
        var version = a.Docs.GetValueOrDefault("races")?.Updated ?? 0;
        if ((Long(body, "base") ?? 0) != version || action != "add" && (id is null || races[id] is null))
            return Results.Json(new JsonObject
            {
                ["changed"] = false,
                ["race"] = action == "add" || id is null ? null : races[id]?.DeepClone(),
                ["docs"] = new JsonObject { ["races"] = new JsonObject { ["updated"] = version, ["data"] = races } },
            }, statusCode: 409);
        JsonObject? race = null;
        if (action == "remove") races.Remove(id!);
        else
        {
            id ??= Secret()[..12];
            race = races[id]?.DeepClone() as JsonObject ?? new JsonObject
            {
                ["id"] = id, ["name"] = "Race", ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["sport"] = "ride",
                ["kind"] = "road", ["distanceKm"] = 0, ["priority"] = "C",
            };
            if (edit.TryGetProperty("race", out var given) && given.ValueKind == JsonValueKind.Object)
                foreach (var p in given.EnumerateObject())
                    race[p.Name == "distance_km" ? "distanceKm" : p.Name] = Node(p.Value);
            race["id"] = id;
            if (who != "rider") race["coachChangedAt"] = NowMs;
            races[id] = race.DeepClone();
        }
        var shown = race ?? (JsonObject)a.Docs["races"].Data![id!]!.DeepClone();
        var docs = Commit(a, "race_" + action, who, [], new() { ["races"] = races });
        return Reply(docs, new
        {
            race,
            @event = new
            {
                name = action switch { "add" => "event_added", "edit" => "event_edited", _ => "event_removed" },
                fields = new { sport = (string?)shown["sport"], priority = (string?)shown["priority"], kind = (string?)shown["kind"], who },
            },
        });
    }

    // {base, revision, edit:{action:"unavailable", reason, from?, to?}}: clears the active plan's
    // sessions on those days (default today), when `base` is the plans document's version.
    static IResult PlanEdit(Account a, JsonElement body, string who)
    {
        var doc = a.Docs.GetValueOrDefault("plans");
        if ((Long(body, "base") ?? 0) != (doc?.Updated ?? 0)) return Fail(409, "Your account data changed. Review the plan change again.");
        var edit = body.GetProperty("edit");
        if (Str(edit, "action") != "unavailable") return Fail(400, "Invalid change.");
        var today = DateOnly.FromDateTime(DateTime.Today);
        var from = DateOnly.TryParse(Str(edit, "from"), out var f) ? f : today;
        var to = DateOnly.TryParse(Str(edit, "to"), out var t) ? t : from;
        var plans = Data(a, "plans");
        var active = plans["plans"]?.AsArray().FirstOrDefault(p => (string?)p?["id"] == (string?)plans["activeId"]);
        if (active is null || !DateOnly.TryParse((string?)active["start"], out var start))
            return Fail(400, "There is no active plan to change");
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            int n = day.DayNumber - start.DayNumber;
            if (n >= 0 && active["weeks"]?.AsArray().ElementAtOrDefault(n / 7) is JsonObject week)
                foreach (var list in new[] { "days", "days2" })
                    if (week[list] is JsonArray slots && n % 7 < slots.Count) slots[n % 7] = null;
        }
        var reason = Str(edit, "reason") is "illness" or "injury" or null ? "private" : Str(edit, "reason");
        var docs = Commit(a, "plan_unavailable", who, [], new() { ["plans"] = plans });
        return Reply(docs, new { @event = new { name = "plan_unavailable", fields = new { days = to.DayNumber - from.DayNumber + 1, reason, available = "none" } } });
    }

    // An undo puts back what the change replaced, unless a later edit touched the same documents.
    static bool CanUndo(Account a, Change x) =>
        x.Undone is null && x.After.All(d => a.Docs.GetValueOrDefault(d.Key)?.Updated == d.Value);

    static IResult Undo(Account a, long? id)
    {
        var change = a.Changes.FirstOrDefault(x => x.Id == id);
        if (change is null || change.Undone is not null) return Fail(404, "There is no recent coach change to undo.");
        if (!CanUndo(a, change)) return Fail(409, "Your account data changed. The coach change conflicts with a later edit.");
        var docs = new JsonObject();
        foreach (var (name, before) in change.Before)
        {
            var data = before?.Data?.DeepClone() as JsonObject ?? new JsonObject();
            if (name == "notes") data["text"] ??= "";
            // The client applies these two field by field, so a field the change added is cleared.
            if (name is "profile" or "runProfile")
                foreach (var key in change.Detail.Where(k => !data.ContainsKey(k) && Data(a, name).ContainsKey(k)))
                    data[key] = null;
            docs[name] = SetDoc(a, name, data).Json();
        }
        change.Undone = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Reply(docs);
    }
}

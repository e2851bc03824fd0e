// Stand-in for the product's account server (sign-in, document sync, items, usage events, calendar
// link, reports, AI connections), with its Strava link (StravaPaths.cs) and AI coach
// (CoachPaths.cs). In-memory state; listens on http://localhost:5080 unless --urls says otherwise.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static State;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:5080");
var app = builder.Build();

// Every path needs a live token, except the two browser pages, reports and the calendar feed;
// without one the answer is 401 with no body.
app.Use(async (c, next) =>
{
    var path = c.Request.Path.Value ?? "";
    if (path is "/auth/start" or "/strava/consent" or "/reports" || path.StartsWith("/calendar/")) { await next(); return; }
    var header = c.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header[7..] : "";
    lock (Gate)
        if (Tokens.TryGetValue(token, out var email))
        {
            c.Items["account"] = Of(email);
            c.Items["token"] = token;
        }
    if (c.Items.ContainsKey("account")) await next();
    else c.Response.StatusCode = 401;
});

// Sign-in: a plain page that asks for an e-mail, then sends the app's loopback listener a new token.
app.MapGet("/auth/start", (string? redirect, string? state) => !Loopback(redirect)
    ? Results.BadRequest()
    : Page("Sign in to FTPBuilder (stand-in)",
        "<form method=\"post\">" + Hidden("redirect", redirect) + Hidden("state", state) +
        "<p><label>E-mail <input name=\"email\" type=\"email\" required autofocus></label></p>" +
        "<button>Sign in</button></form>"));

app.MapPost("/auth/start", async (HttpContext c) =>
{
    var form = await c.Request.ReadFormAsync();
    string redirect = form["redirect"].ToString(), email = form["email"].ToString().Trim();
    if (!Loopback(redirect) || email.Length == 0) return Results.BadRequest();
    var token = Secret();
    lock (Gate) Tokens[token] = email.ToLowerInvariant();
    return Results.Redirect(WithQuery(redirect, ("token", token), ("email", email), ("state", form["state"].ToString())));
});

app.MapPost("/auth/logout", (HttpContext c) =>
{
    lock (Gate) Tokens.Remove((string)c.Items["token"]!);
    return Results.Json(new { });
});

app.MapDelete("/account", (HttpContext c) =>
{
    lock (Gate)
    {
        var email = Tokens[(string)c.Items["token"]!];
        Accounts.Remove(email);
        foreach (var t in Tokens.Where(t => t.Value == email).Select(t => t.Key).ToList()) Tokens.Remove(t);
    }
    return Results.Json(new { });
});

// Documents: newer ones from the client are kept; the answer holds every document newer than the
// client's copy (or one it does not have), and those just taken from it, which become its base.
app.MapPost("/sync", (HttpContext c, JsonElement body) =>
{
    var a = Me(c);
    lock (Gate)
    {
        var held = new Dictionary<string, long>();
        var taken = new HashSet<string>();
        if (body.TryGetProperty("docs", out var docs) && docs.ValueKind == JsonValueKind.Object)
            foreach (var d in docs.EnumerateObject())
            {
                var updated = held[d.Name] = Long(d.Value, "updated") ?? 0;
                if (d.Value.TryGetProperty("data", out var data) && updated > (a.Docs.GetValueOrDefault(d.Name)?.Updated ?? 0))
                {
                    a.Docs[d.Name] = new Doc(Node(data), updated);
                    taken.Add(d.Name);
                }
            }
        var answer = new JsonObject();
        foreach (var (name, doc) in a.Docs)
            if (doc.Updated > held.GetValueOrDefault(name, -1) || taken.Contains(name)) answer[name] = doc.Json();
        return Results.Json(new { docs = answer });
    }
});

// Items: each kept with the cursor value it was stored at; the answer pages through everything
// stored after the client's cursor (`since`), from `offset`.
const int ItemPage = 500;
app.MapPost("/items", (HttpContext c, JsonElement body) =>
{
    var a = Me(c);
    lock (Gate)
    {
        if (body.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var i in items.EnumerateArray())
            {
                string kind = Str(i, "kind") ?? "", id = Str(i, "id") ?? "", key = kind + ":" + id;
                long updated = Long(i, "updated") ?? 0;
                // The later edit wins; an older or equal copy changes nothing.
                if (a.Items.TryGetValue(key, out var old) && old.Updated >= updated) continue;
                bool deleted = i.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.True;
                a.Items[key] = new Item(kind, id, deleted, updated,
                    !deleted && i.TryGetProperty("data", out var data) ? Node(data) : null, ++a.Seq);
            }
        long since = Long(body, "since") ?? 0;
        int offset = (int)(Long(body, "offset") ?? 0);
        var newer = a.Items.Values.Where(i => i.Seq > since).OrderBy(i => i.Seq).ToList();
        var page = newer.Skip(offset).Take(ItemPage).ToList();
        return Results.Json(new
        {
            cursor = a.Seq,
            items = page.Select(i => new { i.Kind, i.Id, i.Deleted, i.Updated, i.Data }),
            more = offset + page.Count < newer.Count,
        });
    }
});

// Usage events are recorded by id, so a resent batch is stored once.
app.MapPost("/events", (HttpContext c, JsonElement body) =>
{
    var a = Me(c);
    lock (Gate)
        if (body.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
            foreach (var e in events.EnumerateArray())
                a.Events[Str(e, "id") ?? Secret()] = Node(e);
    return Results.Ok();
});

// Calendar: a secret url (a new one on renew) that serves the synced active plan as iCalendar.
app.MapPost("/calendar", (HttpContext c, JsonElement body) =>
{
    var a = Me(c);
    lock (Gate)
    {
        if (a.CalendarSecret is null || body.TryGetProperty("renew", out var r) && r.ValueKind == JsonValueKind.True)
            a.CalendarSecret = Secret();
        return Results.Json(new { url = $"{c.Request.Scheme}://{c.Request.Host}/calendar/{a.CalendarSecret}.ics" });
    }
});

app.MapGet("/calendar/{file}", (string file) =>
{
    JsonNode? plans;
    lock (Gate)
    {
        var a = Accounts.Values.FirstOrDefault(a => a.CalendarSecret + ".ics" == file);
        if (a is null) return Results.NotFound();
        plans = a.Docs.GetValueOrDefault("plans")?.Data?.DeepClone();
    }
    return Results.Text(Calendar(plans), "text/calendar; charset=utf-8");
});

// Reports (crash reports and sent logs) are kept with a number the user can quote.
app.MapPost("/reports", (JsonElement body) =>
{
    lock (Gate)
    {
        var id = (1000 + Reports.Count + 1).ToString();
        Reports.Add(new JsonObject { ["id"] = id, ["report"] = Node(body), ["received"] = NowMs });
        return Results.Json(new { id });
    }
});

// AI connections (apps that reach the account through the connector).
app.MapGet("/connections", (HttpContext c) =>
{
    lock (Gate) return Results.Json(new { connections = Me(c).Connections.Select(x => x.DeepClone()).ToList() });
});

app.MapDelete("/connections/{id}", (HttpContext c, string id) =>
{
    lock (Gate)
        return Me(c).Connections.RemoveAll(x => (string?)x["id"] == id) > 0 ? Results.Json(new { }) : Results.NotFound();
});

CoachPaths.Map(app);
StravaPaths.Map(app);
app.Run();

// One all-day VEVENT per planned session of the active plan in the plans document
// ({activeId, plans:[{id, name, start, weeks:[{label, days, days2}]}]}, as PlanRepo.ExportSync writes it).
static string Calendar(JsonNode? plans)
{
    var ics = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//FTPBuilder stand-in//Training plan//EN\r\nCALSCALE:GREGORIAN\r\nMETHOD:PUBLISH\r\n");
    string Text(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
    var active = plans?["plans"]?.AsArray().FirstOrDefault(p => (string?)p?["id"] == (string?)plans["activeId"]);
    if (active is not null && DateOnly.TryParseExact((string?)active["start"], "yyyy-MM-dd", out var start))
    {
        ics.Append("X-WR-CALNAME:").Append(Text("FTPBuilder – " + (string?)active["name"])).Append("\r\n");
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var weeks = active["weeks"]?.AsArray() ?? [];
        for (int w = 0; w < weeks.Count; w++)
            for (int d = 0; d < 7; d++)
                foreach (var (list, suffix) in new[] { ("days", ""), ("days2", "-2") })
                {
                    if (weeks[w]?[list]?.AsArray().ElementAtOrDefault(d) is not JsonValue v || v.GetValue<string>() is not { Length: > 0 } name) continue;
                    var date = start.AddDays(w * 7 + d);
                    ics.Append($"BEGIN:VEVENT\r\nUID:{(string?)active["id"]}-{date:yyyyMMdd}{suffix}@ftpbuilder\r\nDTSTAMP:{stamp}\r\n")
                       .Append($"DTSTART;VALUE=DATE:{date:yyyyMMdd}\r\nDTEND;VALUE=DATE:{date.AddDays(1):yyyyMMdd}\r\n")
                       .Append($"SUMMARY:{Text(name)}\r\nDESCRIPTION:{Text($"Week {w + 1} {(string?)weeks[w]?["label"]}".Trim())}\r\n")
                       .Append("TRANSP:TRANSPARENT\r\nEND:VEVENT\r\n");
                }
    }
    return ics.Append("END:VCALENDAR\r\n").ToString();
}

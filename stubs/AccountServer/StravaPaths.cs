// Stand-in for the product's account server's Strava link AND for Strava itself: the consent page
// (which sends the app's loopback listener a code), the code exchange, and an upload store that
// answers the activity history and power streams from the uploaded TCX files.
using System.Text.Json;
using System.Text.RegularExpressions;
using static State;

/// <summary>
/// Pending consent requests and one-time codes sit in static dictionaries that every endpoint
/// shares, and each endpoint touches them only under Gate. Connect files a request under a random
/// id. The consent POST removes that request, and on Authorize it issues a code bound to the asking
/// account's email. The token exchange then consumes the code and marks the account connected.
/// Upload, history and power answer 403 while the account is not connected.
/// </summary>
static class StravaPaths
{
    sealed record Pending(string Email, string Redirect, string State);

    static readonly Dictionary<string, Pending> Requests = new();
    static readonly Dictionary<string, string> Codes = new();
    static long _nextActivity = 9_000_000;

    public static void Map(WebApplication app)
    {
        app.MapGet("/strava", (HttpContext c) => { lock (Gate) return Results.Json(new { connected = Me(c).StravaConnected }); });

        // A token from the app's old direct Strava connection: this Strava never issued it.
        app.MapPost("/strava", () => Fail(400, "Strava did not accept the connection – connect Strava again in Profile"));

        app.MapPost("/strava/connect", (HttpContext c, JsonElement body) =>
        {
            var redirect = Str(body, "redirect");
            if (!Loopback(redirect)) return Fail(400, "Strava rejected the request");
            var id = Secret();
            lock (Gate) Requests[id] = new(Tokens[(string)c.Items["token"]!], redirect!, Str(body, "state") ?? "");
            return Results.Json(new { url = $"{c.Request.Scheme}://{c.Request.Host}/strava/consent?request={id}" });
        });

        app.MapGet("/strava/consent", (string? request) =>
        {
            lock (Gate)
                if (request is null || !Requests.ContainsKey(request)) return Results.NotFound();
            return Page("Strava (stand-in): allow FTPBuilder?",
                "<p>FTPBuilder asks to upload your activities and read your rides.</p><form method=\"post\">" +
                Hidden("request", request) + "<button name=\"allow\" value=\"yes\">Authorize</button> " +
                "<button name=\"allow\" value=\"no\">Cancel</button></form>");
        });

        app.MapPost("/strava/consent", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            Pending? p;
            var code = Secret();
            lock (Gate)
            {
                if (!Requests.Remove(form["request"].ToString(), out p)) return Results.NotFound();
                if (form["allow"] == "yes") Codes[code] = p.Email;
            }
            return Results.Redirect(form["allow"] == "yes"
                ? WithQuery(p.Redirect, ("state", p.State), ("code", code), ("scope", "read,activity:write,activity:read_all"))
                : WithQuery(p.Redirect, ("state", p.State), ("error", "access_denied")));
        });

        // A code is good once, and only for the account that asked for it.
        app.MapPost("/strava/token", (HttpContext c, JsonElement body) =>
        {
            lock (Gate)
            {
                if (!Codes.Remove(Str(body, "code") ?? "", out var email) || email != Tokens[(string)c.Items["token"]!])
                    return Fail(400, "Strava rejected the request");
                Me(c).StravaConnected = true;
                return Results.Json(new { connected = true });
            }
        });

        app.MapDelete("/strava", (HttpContext c) =>
        {
            lock (Gate) Me(c).StravaConnected = false;
            return Results.Json(new { connected = false });
        });

        // {tcx, title}: the activity's start, length and power stream are read from the TCX.
        app.MapPost("/strava/upload", (HttpContext c, JsonElement body) =>
        {
            var tcx = Str(body, "tcx");
            if (tcx is null || !tcx.Contains("<TrainingCenterDatabase")) return Fail(400, "Strava rejected the request");
            var start = Regex.Match(tcx, @"<Id>([^<]+)</Id>");
            var watts = tcx.Split("<Trackpoint>").Skip(1)
                .Select(t => Regex.Match(t, @"Watts>(\d+)<") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 0).ToArray();
            lock (Gate)
            {
                var a = Me(c);
                if (!a.StravaConnected) return Fail(403, "Connect your Strava account in the Profile tab first");
                var upload = new Upload(++_nextActivity, Str(body, "title") ?? "Ride",
                    start.Success && DateTimeOffset.TryParse(start.Groups[1].Value, out var s) ? s.ToUnixTimeSeconds() : DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    Regex.Matches(tcx, @"<TotalTimeSeconds>([\d.]+)<").Sum(m => (int)double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)),
                    watts);
                a.Uploads.Add(upload);
                return Results.Json(new { activityId = upload.Id });
            }
        });

        app.MapGet("/strava/history", (HttpContext c) =>
        {
            lock (Gate)
            {
                var a = Me(c);
                if (!a.StravaConnected) return Fail(403, "Connect your Strava account in the Profile tab first");
                return Results.Json(new { rides = a.Uploads.Select(u => new { u.Id, name = u.Title, start = u.StartEpoch, u.Seconds }) });
            }
        });

        app.MapGet("/strava/power/{id:long}", (HttpContext c, long id) =>
        {
            lock (Gate)
            {
                var a = Me(c);
                if (!a.StravaConnected) return Fail(403, "Connect your Strava account in the Profile tab first");
                return a.Uploads.FirstOrDefault(u => u.Id == id) is { } u ? Results.Json(new { watts = u.Watts }) : Results.NotFound();
            }
        });
    }
}

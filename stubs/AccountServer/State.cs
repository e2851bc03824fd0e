// Stand-in for the product's account server: the in-memory state of every account and the small
// helpers the paths share. Nothing is kept on disk; a restart starts empty.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>A synced document (profile, runProfile, notes, coachProfile, plans, races).</summary>
sealed record Doc(JsonNode? Data, long Updated)
{
    public JsonObject Json() => new() { ["data"] = Data?.DeepClone(), ["updated"] = Updated };
}

/// <summary>One /items entry; Seq is the account's cursor value when it was stored.</summary>
sealed record Item(string Kind, string Id, bool Deleted, long Updated, JsonNode? Data, long Seq);

/// <summary>An AI change in the coach change list, with what the documents held before it.</summary>
sealed class Change
{
    public long Id;
    public string Kind = "";
    public long Created;
    public string Source = "coach";
    public string[] Detail = [];
    public Dictionary<string, Doc?> Before = new();
    public Dictionary<string, long> After = new();
    public long? Undone;
}

sealed record Upload(long Id, string Title, long StartEpoch, int Seconds, int[] Watts);

sealed class Account
{
    public Dictionary<string, Doc> Docs = new();
    public Dictionary<string, Item> Items = new();
    public long Seq;
    public Dictionary<string, JsonNode?> Events = new();
    public List<Change> Changes = new();
    public bool HealthConfirmed;
    public string? CalendarSecret;
    public List<JsonObject> Connections = new();
    public bool StravaConnected;
    public List<Upload> Uploads = new();
    public string ChatDay = "";
    public int ChatCount;
}

static class State
{
    /// <summary>One lock for everything: the stand-in serves one developer's app.</summary>
    public static readonly object Gate = new();
    public static readonly Dictionary<string, string> Tokens = new();
    public static readonly Dictionary<string, Account> Accounts = new();
    public static readonly List<JsonObject> Reports = new();

    public static Account Me(HttpContext c) => (Account)c.Items["account"]!;

    public static Account Of(string email) =>
        Accounts.TryGetValue(email, out var a) ? a : Accounts[email] = new Account();

    public static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Stores a document under a version newer than the one it replaces.</summary>
    public static Doc SetDoc(Account a, string name, JsonNode? data) =>
        a.Docs[name] = new Doc(data, Math.Max(NowMs, (a.Docs.GetValueOrDefault(name)?.Updated ?? 0) + 1));

    public static IResult Fail(int status, string text) => Results.Json(new { error = text }, statusCode: status);

    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static long? Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    public static JsonNode? Node(JsonElement e) => JsonNode.Parse(e.GetRawText());

    /// <summary>The app's loopback listener is the only place a token or code is sent to.</summary>
    public static bool Loopback(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "http" && u.IsLoopback;

    public static string WithQuery(string url, params (string Name, string Value)[] pairs) =>
        url + (url.Contains('?') ? "&" : "?") +
        string.Join("&", pairs.Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value)));

    public static IResult Page(string title, string body) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
        $"<body style=\"font-family:sans-serif;max-width:28em;margin:3em auto\"><h2>{title}</h2>{body}</body></html>",
        "text/html; charset=utf-8");

    public static string Hidden(string name, string? value) =>
        $"<input type=\"hidden\" name=\"{name}\" value=\"{System.Net.WebUtility.HtmlEncode(value ?? "")}\">";
}

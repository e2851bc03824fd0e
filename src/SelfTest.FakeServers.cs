/*
 * Fakes two HTTP backends for self-tests by overriding HttpMessageHandler.SendAsync, so clients
 * get canned replies without network access. SignOutServer routes by request path, records what
 * clients send in public lists that tests inspect afterwards, and obeys flags and statuses a test
 * sets beforehand. RaceEditServer keeps one race and a version counter, applying a rename only
 * when the request's base version matches.
 */
using System.Net;
using System.Text.Json;

namespace FtpBuilder;

public static partial class SelfTest
{
    private sealed partial class SignOutServer : HttpMessageHandler
    {
        public HttpStatusCode EventsStatus = HttpStatusCode.OK;
        /// <summary>
        /// Each entry pairs the bearer token parameter (empty when there is no Authorization
        /// header) with the raw body of one /events request.
        /// </summary>
        public readonly List<(string Token, string Body)> EventBatches = new();
        public readonly List<string> RevokedTokens = new();
        public readonly List<string> RideIds = new();
        /// <summary>
        /// Returned as the items array of every /items reply; a test sets it before the call.
        /// </summary>
        public object[] Items = Array.Empty<object>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Offline is checked before Expired, so when both are set the call throws instead of
            // returning 401.
            if (Offline)
                throw new HttpRequestException("Offline");
            if (Expired)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));

            var body = "{}";
            switch (path)
            {
                case "/account":
                    break;
                case "/sync":
                    body = "{\"docs\":{}}";
                    break;
                case "/items":
                    // Only entries whose kind is ride add their ids; a posted body without an
                    // items array makes GetProperty throw.
                    using (var sent = JsonDocument.Parse(
                        request.Content!.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult()))
                        RideIds.AddRange(sent.RootElement.GetProperty("items").EnumerateArray()
                            .Where(i => i.GetProperty("kind").GetString() == "ride")
                            .Select(i => i.GetProperty("id").GetString()!));
                    body = JsonSerializer.Serialize(new { items = Items, cursor = 1, more = false });
                    break;
                case "/coach/change":
                    using (var change = JsonDocument.Parse(
                        request.Content!.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult()))
                    {
                        // A change without confirmed set to true fails the Check. The reply is
                        // chosen by kind, and any kind other than notes, race or plan_edit gets
                        // the profile reply.
                        Check(change.RootElement.GetProperty("confirmed").GetBoolean(),
                            "the account sends consent");
                        body = change.RootElement.GetProperty("kind").GetString() switch
                        {
                            "notes" => "{\"changed\":true,\"docs\":{\"notes\":{\"data\":{\"text\":\"Legacy\",\"sections\":{\"health\":\"Private health note\"}},\"updated\":1}}}",
                            "race" => "{\"changed\":true,\"docs\":{\"races\":{\"updated\":1,\"data\":{\"sample\":{\"id\":\"sample\",\"name\":\"Private fixture event\",\"date\":\"2026-01-17\",\"sport\":\"ride\",\"kind\":\"road\",\"distanceKm\":80,\"priority\":\"B\"}}}},\"event\":{\"name\":\"event_added\",\"fields\":{\"sport\":\"ride\",\"priority\":\"B\",\"kind\":\"road\",\"who\":\"rider\"}}}",
                            "plan_edit" => "{\"changed\":true,\"event\":{\"name\":\"plan_unavailable\",\"fields\":{\"days\":1,\"reason\":\"private\",\"available\":\"none\"}}}",
                            _ => "{\"changed\":true,\"fields\":[\"weightKg\",\"thresholdPace\"],\"docs\":{\"profile\":{\"data\":{\"weightKg\":73.5},\"updated\":1},\"runProfile\":{\"data\":{\"thresholdPace\":299},\"updated\":1}}}",
                        };
                    }
                    break;
                case "/events":
                    EventBatches.Add((request.Headers.Authorization?.Parameter ?? "",
                        request.Content!.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult()));
                    // Returns the configured status with no body, skipping the shared OK reply
                    // below.
                    return Task.FromResult(new HttpResponseMessage(EventsStatus));
                case "/auth/logout":
                    LogoutCalls++;
                    RevokedTokens.Add(request.Headers.Authorization?.Parameter ?? "");
                    break;
                case "/strava":
                    // A pending status is handed out once and cleared, so the next /strava call
                    // gets the plain OK reply.
                    if (PendingStravaStatus is { } pending)
                    {
                        PendingStravaStatus = null;
                        return pending.Task;
                    }
                    break;
                default:
                    // Unknown paths throw so a test notices a request it did not expect.
                    throw new InvalidOperationException("Unexpected test request: " + path);
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body),
            });
        }
    }

    private sealed class RaceEditServer : HttpMessageHandler
    {
        private long _version;
        private Race _race = new("sample", "Original race", "2026-01-17", "ride", "road", 80, "B", null);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            var root = body.RootElement;
            var edit = root.GetProperty("edit");
            // For example, the first edit with base 0 renames the race and moves _version to 1,
            // while a second edit still sending base 0 conflicts and leaves the race unchanged.
            bool conflict = root.GetProperty("base").GetInt64() != _version;
            if (!conflict)
            {
                _race = _race with { Name = edit.GetProperty("race").GetProperty("name").GetString() };
                _version++;
            }
            // Both outcomes carry the current race and version, so a client that gets 409 can
            // rebase on the returned docs; Web defaults write camelCase property names.
            return new HttpResponseMessage(conflict ? HttpStatusCode.Conflict : HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new
                {
                    changed = !conflict,
                    race = _race,
                    docs = new { races = new { updated = _version, data = new { sample = _race } } },
                }, new JsonSerializerOptions(JsonSerializerDefaults.Web))),
            };
        }
    }
}

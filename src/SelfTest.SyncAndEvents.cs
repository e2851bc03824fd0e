/*
 * Self-test checks for item sync, ratings, coach memory and usage events, each run against a
 * throwaway folder that is deleted in its finally block. StravaRides feeds canned download replies
 * to ItemSync through a delegate in place of the network. It then reads the results back through
 * the same HistoryRepo or FeelRepo instance, and through fresh instances to prove they reached
 * disk. CoachMemoryUsage drives the static Core with sync switched off, and the other two tests
 * drive EventJournal directly. In all three, the HttpClient is backed by SignOutServer, whose
 * EventBatches record every upload attempt and whose EventsStatus sets the reply code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FtpBuilder;

public static partial class SelfTest
{
   private static void StravaRides()
   {
      // Builds an exception carrying an HTTP status under Data["status"], so OldTokenRefused can
      // be tried per status without a real request.
      Exception StatusError(int status) => new InvalidOperationException("x") { Data = { ["status"] = status } };
      // Statuses 409 and 400 both count as the server refusing the old token.
      Check(StravaClient.OldTokenRefused(StatusError(409)) && StravaClient.OldTokenRefused(StatusError(400)), "a refused old Strava token is dropped");
      // 404, 503 and an exception with no status at all must not count as refused, so the token is
      // kept.
      Check(!StravaClient.OldTokenRefused(StatusError(404)) && !StravaClient.OldTokenRefused(StatusError(503)) && !StravaClient.OldTokenRefused(new InvalidOperationException()), "kept when the server cannot take it yet");

      // A GUID in the name keeps parallel or leftover runs from sharing a folder.
      var dir = Path.Combine(Path.GetTempPath(), "ftpbuilder-selftest-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      try
      {
         var s = Settings.Load(dir);
         var history = new HistoryRepo(dir);
         // This sync has no FeelRepo, so only activities are handled here; ratings are tested with
         // the second ItemSync below.
         var sync = new ItemSync(dir, history, new WorkoutRepo(dir), new IntervalsClient(s, dir));
         // Noon local time on a fixed day, so the ride's local date is known.
         var start = new DateTimeOffset(new DateTime(2026, 11, 20, 12, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds();

         // A ride from Strava is taken into the history.
         sync.RunAsync(_ => Task.FromResult(DownloadItems("{\"strava\":{\"start\":" + start + ",\"item\":" +
             "{\"source\":\"strava\",\"id\":\"77\",\"start\":0,\"title\":\"Afternoon Ride\",\"distance\":60000,\"duration\":3600,\"heart_rate\":120,\"np\":210,\"details\":{\"app\":\"Garmin Edge 540\",\"movingTime\":3550}}}," +
             "\"run\":{\"start\":" + start + ",\"item\":{\"source\":\"strava\",\"sport\":\"run\",\"id\":\"78\",\"start\":7200,\"title\":\"Evening Run\",\"duration\":1800,\"pace\":300,\"grade\":2}}}"))).GetAwaiter().GetResult();
         // The local id joins the source and the remote id, so remote "77" becomes "strava-77".
         var item = history.Rides.FirstOrDefault(r => r.Id == "strava-77");
         Check(item != null, "the Strava ride is in the history");
         Equal("strava", item?.Source, "its source");
         Equal("Garmin Edge 540", item?.App, "the device that recorded it");
         // Uploaded is true for a ride that came from Strava, which keeps it from being offered
         // back to Strava.
         Equal(true, item?.Uploaded, "not offered for upload to Strava");
         Equal(210, item?.Summary.NormalizedPower, "its power");
         // A fresh HistoryRepo reads only what was written to the folder, so this proves
         // persistence rather than in-memory state.
         Check(new HistoryRepo(dir).Rides.Any(r => r.Id == "strava-77" && r.Source == "strava"), "the source is kept on disk");

         // A run from Strava has to reach the file History reads, with its own measurements.
         var run = new HistoryRepo(dir).Rides.Single(r => r.Id == "strava-78");
         Equal("run", run.Sport, "a synced run keeps its sport on disk");
         Equal(300, run.PaceSecondsPerKm, "a synced run keeps its pace");
         Equal(2, run.GradePercent, "a synced run keeps its grade");
         // Runs are stored only in the history file, never as a per-activity JSON file under
         // "activities".
         Check(!File.Exists(Path.Combine(dir, "activities", "strava-78.json")), "old history readers do not see runs");

         // The same Strava ride again: the new copy is taken, so changes there come here.
         sync.RunAsync(_ => Task.FromResult(DownloadItems("{\"strava\":{\"start\":" + start + ",\"item\":" +
             "{\"kind\":\"activity\",\"source\":\"strava\",\"id\":\"77\",\"start\":0,\"title\":\"Outside, renamed\",\"duration\":3600,\"details\":{}}}}"))).GetAwaiter().GetResult();
         // The same history instance sees the second sync's copy, so a re-download replaces the
         // stored item instead of being skipped as a duplicate.
         Equal("Outside, renamed", history.Rides.First(r => r.Id == "strava-77").Title, "changed on Strava: the new copy is taken");

         // A rating made here is sent with the sync, and ratings from the account are read.
         var feel = new FeelRepo(dir);
         // Passing the FeelRepo makes this sync upload local ratings and read ratings from the
         // account.
         var full = new ItemSync(dir, history, new WorkoutRepo(dir), new IntervalsClient(s, dir), feel);
         feel.Set("20261121-070000", 7, "  Knee hurt a bit  ");
         Equal("Knee hurt a bit", feel.Of("20261121-070000")?.Note, "the note is trimmed");
         // Captures the request object the sync hands to the delegate, so the uploaded ratings can
         // be inspected.
         object? sentItems = null;
         full.RunAsync(req =>
         {
            sentItems = req;
            // Entries a to d carry rating-like fields on activities, or a string RPE, that must
            // not replace the local rating of 7. Entry e is a proper rating for the Strava ride,
            // and f has a fractional RPE.
            return Task.FromResult(DownloadItems(
                "{\"a\":{\"start\":0,\"item\":{\"kind\":\"activity\",\"source\":\"ftpbuilder\",\"id\":\"20261121-070000\",\"start\":5,\"updated\":9}}," +
                "\"b\":{\"start\":0,\"item\":{\"kind\":\"activity\",\"source\":\"strava\",\"id\":\"77\",\"start\":0,\"updated\":4,\"feel\":\"wrong\"}}," +
                "\"c\":{\"start\":0,\"item\":{\"kind\":\"feel\",\"source\":\"ftpbuilder\",\"id\":\"20261121-070000\",\"start\":5,\"updated\":9,\"rpe\":\"3\",\"note\":\"Wrong\"}}," +
                "\"d\":{\"start\":0,\"item\":{\"kind\":\"activity\",\"source\":\"ftpbuilder\",\"id\":\"20261121-999999\",\"start\":5,\"updated\":9,\"feel\":\"y\"}}," +
                "\"e\":{\"start\":0,\"item\":{\"kind\":\"feel\",\"source\":\"strava\",\"id\":\"77\",\"start\":0,\"updated\":9,\"rpe\":4,\"note\":\"Easy whole ride\"}}," +
                "\"f\":{\"start\":0,\"item\":{\"kind\":\"feel\",\"source\":\"ftpbuilder\",\"id\":\"odd-1\",\"start\":0,\"updated\":9,\"rpe\":3.5,\"note\":\"Odd\"}}}"));
         }).GetAwaiter().GetResult();
         // Serializing the captured request lets the check search for the feel item and its
         // trimmed note as plain text.
         var sent = JsonSerializer.Serialize(sentItems);
         Check(sent.Contains("\"kind\":\"feel\"") && sent.Contains("Knee hurt a bit"), "the rating made here is sent");
         // A rating for a Strava ride is keyed by the same "strava-77" id the history uses.
         Equal(4, feel.Of("strava-77")?.Rpe, "a rating from another device, for a Strava ride");
         Equal("Odd", feel.Of("odd-1")?.Note, "a rating that is not a whole number does not stop the sync");
         Equal(null, feel.Of("odd-1")?.Rpe, "and counts as none");
         // A fresh repo with an id that was never rated returns null rather than an empty rating.
         Equal(null, new FeelRepo(dir).Of("x"), "nothing for unrated rides");

         // Deleting both the RPE and the note clears the rating.
         feel.Set("y", 5, "");
         // A null RPE with a whitespace-only note leaves nothing to keep. Of then returns null,
         // but All still holds "y" with an edit time, which the race test below reads.
         feel.Set("y", null, "  ");
         Equal(null, feel.Of("y"), "no RPE and no note: cleared, not kept as an empty rating");

         // On disk, for a rating made here and elsewhere.
         Equal(7, new FeelRepo(dir).Of("20261121-070000")?.Rpe, "kept on disk");
         // Updated stores the edit time from item e (9), not the local receive time.
         Equal(9L, new FeelRepo(dir).Of("strava-77")?.Updated, "the account's edit time is kept on disk");

         // Whichever device edited later wins, whichever order the syncs run in.
         feel.Set("older-rating", 6, "Older");
         // A separate repo instance is shared with the race sync, so its in-memory state shows
         // each merge.
         var before = new FeelRepo(dir);
         var oldTime = before.Of("older-rating")!.Updated;
         var clearTime = before.All["y"].Updated;
         var race = new ItemSync(dir, history, new WorkoutRepo(dir), new IntervalsClient(s, dir), before);
         // Each account rating is stamped one later than the local edit, so the account copy is
         // the newer one.
         var account = new Dictionary<string, JsonElement>
         {
            ["older-rating"] = JsonSerializer.SerializeToElement(new { kind = "feel", id = "older-rating", updated = oldTime + 1, deleted = false, data = new { rpe = 4, note = "Newer" } }),
            ["y"] = JsonSerializer.SerializeToElement(new { kind = "feel", id = "y", updated = clearTime + 1, deleted = false, data = new { rpe = 8, note = "Newer" } }),
         };
         // This reply uses the paged shape (cursor, items, more) with values under data, not the
         // DownloadItems shape.
         race.RunAsync(_ => Task.FromResult(JsonSerializer.SerializeToElement(new { cursor = 1, items = account.Values, more = false }))).GetAwaiter().GetResult();
         // The reply resends the older local rating with its original time, plus an activity with
         // a null feel and an item of an unknown kind. None of these may overwrite the newer
         // ratings or stop the sync.
         race.RunAsync(_ => Task.FromResult(DownloadItems("{\"a\":{\"start\":0,\"item\":{\"kind\":\"feel\",\"source\":\"ftpbuilder\",\"id\":\"older-rating\",\"start\":0,\"updated\":" + oldTime + ",\"rpe\":4,\"note\":\"Older\"}}," +
             "\"x\":{\"start\":0,\"item\":{\"kind\":\"activity\",\"source\":\"ftpbuilder\",\"id\":\"activity-1\",\"start\":0,\"updated\":" + (oldTime + 2) + ",\"feel\":null}}," +
             "\"z\":{\"start\":0,\"item\":{\"kind\":\"banana\",\"source\":\"ftpbuilder\",\"id\":\"banana-1\",\"start\":0,\"updated\":" + (oldTime + 3) + ",\"banana\":\"yes\"}}}"))).GetAwaiter().GetResult();
         // Trace: local oldTime, then account oldTime+1 with RPE 4 wins, then the resent copy at
         // oldTime loses. The next check uses Updated to tell the two apart, since both carry RPE
         // 4.
         Equal(4, before.Of("older-rating")?.Rpe, "an older rating sent later loses to the newer rating");
         Equal(oldTime + 1, before.Of("older-rating")?.Updated, "the newer rating keeps the account's edit time");
         // The clear at clearTime loses to the account's RPE 8 at clearTime+1.
         Equal(8, before.Of("y")?.Rpe, "an older deletion sent later loses to the newer rating");

         // Signing out forgets the ratings here.
         new FeelRepo(dir).Clear();
         Equal(0, new FeelRepo(dir).All.Count, "signed out: the ratings are forgotten here");

         Equal("7/10 – Very hard", FeelRepo.Describe(7), "the scale's words");

         // The coach's notes are part of what is synced, so a change here has to be noticed.
         s.SetCoachNotes("  Goal: gran fondo in June.  ");
         Equal("Goal: gran fondo in June.", s.CoachNotes, "the notes are trimmed");
         Check(s.CoachNotesUpdated > 0, "and marked as changed for the sync");
         // A 2500-character text is cut to 2000.
         s.SetCoachNotes(new string('x', 2500));
         Equal(2000, s.CoachNotes.Length, "at most 2000 characters");
         // A notes proposal with no Section is the legacy form: it can be described but not
         // applied.
         var coachProposal = new CoachProposal { Kind = "notes", Notes = "Goal: gran fondo on 14 June.\nLeft knee: no standing sprints." };
         // Describe puts a heading first, then one entry per line of the notes.
         Equal("Conversation agreements|Goal: gran fondo on 14 June.|Left knee: no standing sprints.",
            string.Join("|", Coach.Describe(coachProposal)), "described line by line");
         Check(!Coach.CanApply(coachProposal), "a legacy notes proposal needs to be proposed again");
         coachProposal.Section = "discussion";
         Check(Coach.CanApply(coachProposal), "a section-specific proposal can be applied");
         Equal(s.CoachNotes, s.NoteSection("discussion"), "legacy notes are visible in the discussion section");
         coachProposal.Section = "health";
         // With a named section, 6000 characters still applies, while a sectionless proposal of
         // 2001 characters is refused.
         coachProposal.Notes = new string('x', 6000);
         Check(Coach.CanApply(coachProposal), "a named section uses the larger common limit");
         Check(Coach.Describe(coachProposal).First() == "Health and injuries", "approval identifies the only changed section");
         var profileProposal = new CoachProposal { Kind = "profile", Profile = new()
         {
            ["thresholdPace"] = JsonSerializer.SerializeToElement(285)
         } };
         Check(Coach.CanApply(profileProposal), "profile can be approved without an active plan");
         // The description shows the field's label with its unit and the proposed value, 285.
         Equal("Threshold pace (s/km) · 285", Coach.Describe(profileProposal).Single(), "profile approval shows the actual value");
         Check(!Coach.CanApply(new CoachProposal { Kind = "notes", Notes = new string('x', 2001) }), "not one that is too long");

         // Strava rides reach the AI only when the setting says so; the rider sees every one.
         var log = new ActivityLog(dir, history, new StravaClient(s), null);
         IReadOnlyList<Activity> rides = log.All;
         Equal("Strava", rides.First(a => a.LocalId == "strava-77").Source, "shown as from Strava");
         // The start was set to local noon, so the local date is 20 November whatever the time
         // zone.
         Equal(new DateOnly(2026, 11, 20), rides.First(a => a.LocalId == "strava-77").Date, "on the local date of the ride");
         Equal("FTPBuilder", rides.First(a => a.LocalId == "20261121-070000").Source, "a ride from another FTPBuilder app");
         // ForAi runs the callback under the switch, so log.All counts 1 ride with it off and 3
         // with it on. Outside the callback, All stays at 3.
         Equal(1, log.ForAi(false, () => log.All.Count), "AI does not get Strava rides while the switch is off");
         Equal(3, log.ForAi(true, () => log.All.Count), "with the switch on it does");
         Equal(3, log.All.Count, "the rider always sees every ride");

         // Whose load the plan counts: what the phone found where there is no power, its own where there is.
         var bare = new Activity(new DateOnly(2026, 11, 20), 0, "Garmin ride", 3600, null, "Garmin Connect", null, "hc-1", 70);
         Equal(70, bare.Tss(250), "without power the load the phone found counts");
         // With power: 3600 s at IF 200/250 = 0.8 gives 0.8² × 100 = 64, replacing the phone's 70.
         Equal(64, (bare with { Np = 200 }).Tss(250), "with power, from power");
         Check(Completion.Score(WorkoutLibrary.All.First(w => w.Name == "Sweet Spot 3×10"), bare, 250).TimeOnly, "a ride without power is scored by its time");
         // A record with source "healthconnect" and no app name is shown as "Health Connect".
         Equal("Health Connect", ActivityLog.SourceName(new RideRecord("x", "x", 0, rides.Count > 0 ? history.Rides[0].Summary : null, false, null, false, "healthconnect")), "rides from the phone without an app name");
      }
      finally { Directory.Delete(dir, true); }
   }

   /// <summary>
   /// Core is static, so NoSync is saved and restored in finally to avoid leaking into later tests.
   /// </summary>
   private static void CoachMemoryUsage()
   {
      string folder = Directory.CreateTempSubdirectory("ftpbuilder-coach-memory-").FullName;
      using var account = new SignOutServer();
      using var http = new HttpClient(account);
      var saved = Core.NoSync;
      Core.NoSync = true;
      try
      {
         // Init points Core at the temp folder and the fake server, and UseToken signs in so
         // events carry a session.
         Core.Init(folder, http);
         Core.Account.UseToken("test-coach", "rider@example.test");
         var notes = new CoachMessage { Proposal = new CoachProposal { Kind = "notes", Section = "health", Notes = "Private health note" } };
         var profile = new CoachMessage { Proposal = new CoachProposal { Kind = "profile", Profile = new()
         {
            ["weightKg"] = JsonSerializer.SerializeToElement(73.5),
            ["thresholdPace"] = JsonSerializer.SerializeToElement(299)
         } } };
         Equal(L.T("Coach notes updated"), WaitForUi(Coach.ApplyMemoryAsync(notes)), "rider can approve a section");
         Equal(L.T("Profile updated"), WaitForUi(Coach.ApplyMemoryAsync(profile)), "rider can approve a profile");
         // Base is the plan's current update stamp, so the edit applies to the plan as it stands.
         var plan = new CoachMessage { Proposal = new CoachProposal
         {
            Kind = "plan_edit",
            Base = Core.Plans.Updated,
            Revision = "fixture",
            Edit = JsonSerializer.SerializeToElement(new { action = "unavailable", reason = "illness" }),
            Preview = ["Private workout preview"]
         } };
         Equal(L.T("Plan updated"), WaitForUi(Coach.ApplyMemoryAsync(plan)), "rider can approve a plan edit");
         Equal("Private health note", Core.Settings.NoteSection("health"), "the accepted section is visible");
         Equal("Legacy", Core.Settings.NoteSection("discussion"), "the legacy text stays visible");
         Equal(73.5, Core.Settings.Profile.WeightKg, "the confirmed weight is applied");
         Equal(299, Core.Settings.Profile.RunProfile.ThresholdPace, "the confirmed pace is applied");
         // Rejecting a proposal records only that it was rejected, never its text.
         Coach.Reject(new CoachMessage { Proposal = new CoachProposal { Kind = "notes", Section = "health", Notes = "Rejected free text" } });
         // force: true uploads the queue now, so the batches can be inspected.
         Core.Account.Events.FlushAsync(force: true).GetAwaiter().GetResult();
         string uploaded = string.Join("\n", account.EventBatches.Select(batch => batch.Body));
         // The health section is reported as "private", and only the actor "ai" goes with it.
         Check(uploaded.Contains("{\"section\":\"private\",\"who\":\"ai\"}"), "notes event contains only section and actor");
         Check(uploaded.Contains("{\"fields\":[\"weightKg\",\"thresholdPace\"],\"who\":\"ai\"}"), "profile event contains only names and actor");
         // The plan event keeps only a neutral reason, and neither the stated cause "illness" nor
         // the preview text.
         Check(uploaded.Contains("plan_unavailable") && uploaded.Contains("private") && !uploaded.Contains("illness") &&
            !uploaded.Contains("Private workout preview"), "plan event has only the neutral reason and bounded fields");
         Check(uploaded.Contains("change_rejected"), "an explicitly rejected change is logged");
         Check(!uploaded.Contains("73.5") && !uploaded.Contains("Private health note") && !uploaded.Contains("Rejected free text"), "change events never include notes or profile values");
      }
      finally
      {
         Core.NoSync = saved;
         Directory.Delete(folder, recursive: true);
      }
   }

   /// <summary>
   /// The token delegate is read on every call, so reassigning token changes the session the
   /// journal sees.
   /// </summary>
   private static void UsageEvents()
   {
      string folder = Directory.CreateTempSubdirectory("ftpbuilder-events-").FullName;
      using var account = new SignOutServer();
      using var http = new HttpClient(account);
      string token = "";
      var journal = new EventJournal(folder, () => token, http);
      try
      {
         // Tracked while the token is still empty.
         journal.Track("coach_message");
         token = "session-a";
         for (int i = 0; i < 105; i++) journal.Track("screen_opened", new { screen = "dashboard" });
         // Track only queues; nothing goes to the server until a flush.
         Equal(0, account.EventBatches.Count, "tracking does not make a request");
         // A 503 makes the first flush fail, but the fake server still records it as
         // EventBatches[0].
         account.EventsStatus = HttpStatusCode.ServiceUnavailable;
         journal.FlushAsync(false).GetAwaiter().GetResult();
         string queue = Path.Combine(folder, "usage-events.json");
         Check(File.Exists(queue), "queue survives a failed upload");
         // The token is read at upload time and never written into the queue file.
         Check(!File.ReadAllText(queue).Contains(token), "the session token is not stored in the queue");

         // A restart retries exactly the same batch, and one signed in as someone else never gets it.
         var restarted = new EventJournal(folder, () => token, http);
         account.EventsStatus = HttpStatusCode.OK;
         restarted.FlushAsync(false).GetAwaiter().GetResult();
         // The retry at index 1 must match the failed attempt at index 0 exactly.
         Equal(account.EventBatches[0], account.EventBatches[1], "restart retries the batch");
         using (var firstBatch = JsonDocument.Parse(account.EventBatches[1].Body))
         {
            // The 106 queued events are sent at most 100 per batch.
            Equal(100, firstBatch.RootElement.GetProperty("events").GetArrayLength(), "batch is limited to 100");
            Equal("windows", firstBatch.RootElement.GetProperty("app").GetString(), "batch identifies the app");
            Check(firstBatch.RootElement.GetProperty("events").EnumerateArray().All(e =>
               Guid.TryParse(e.GetProperty("id").GetString(), out _) && e.GetProperty("time").GetInt64() > 0), "each event has an id and event time");
         }

         // A bug report is still wanted while usage counting is off; usage is not.
         restarted.Track("error", new { where = "export", code = AccountClient.DiagnosticCode(new IOException("private")) });
         // Disabling drops usage already queued and ignores new usage, but error events stay.
         restarted.SetEnabled(false);
         restarted.Track("feel_saved");
         restarted.FlushAsync(false).GetAwaiter().GetResult();
         using (var error = JsonDocument.Parse(account.EventBatches.Last().Body))
         {
            var events = error.RootElement.GetProperty("events");
            Equal(1, events.GetArrayLength(), "the switch drops queued and new usage");
            Equal("error", events[0].GetProperty("name").GetString(), "errors are still sent");
            Equal("failed", events[0].GetProperty("fields").GetProperty("code").GetString(), "unknown exceptions have a fixed code");
         }

         restarted.SetEnabled(true);
         restarted.Track("plan_changed");
         restarted.Track("run_profile_set", new { source = "manual" });
         // The upload fails again, yet the fake server keeps the body, so the last batch can still
         // be read.
         account.EventsStatus = HttpStatusCode.ServiceUnavailable;
         restarted.FlushAsync(false).GetAwaiter().GetResult();
         using (var profile = JsonDocument.Parse(account.EventBatches.Last().Body))
         {
            var setting = profile.RootElement.GetProperty("events").EnumerateArray()
               .Single(e => e.GetProperty("name").GetString() == "run_profile_set");
            // The fields hold only the source, exactly as tracked.
            Equal(/*lang=json,strict*/ "{\"source\":\"manual\"}", setting.GetProperty("fields").GetRawText(), "running profile event contains only its source");
         }
         int batchCount = account.EventBatches.Count;
         // A different session must never receive the queue built under session-a, so the batch
         // count must not change.
         token = "session-b";
         restarted.FlushAsync(false).GetAwaiter().GetResult();
         Equal(batchCount, account.EventBatches.Count, "queue from a different session is never uploaded");
         // Clear empties the queue, and the next flush leaves no queue file behind.
         restarted.Clear();
         restarted.FlushAsync(false).GetAwaiter().GetResult();
         Check(!File.Exists(queue), "clearing removes the persisted queue");
      }
      finally { Directory.Delete(folder, recursive: true); }
   }

   private static void RunningWorkoutEvents()
   {
      string folder = Directory.CreateTempSubdirectory("ftpbuilder-run-events-").FullName;
      using var account = new SignOutServer();
      using var http = new HttpClient(account);
      // A fixed session lets the first forced flush upload at once.
      var journal = new EventJournal(folder, () => "sample-session", http);
      try
      {
         journal.RunWorkoutOpened();
         journal.RunWorkoutExported("fit");
         // The exception message holds private text; only a mapped code ("permission_denied" for
         // access denied) may be sent.
         journal.RunWorkoutExportFailed("zwo", new UnauthorizedAccessException("private path and pace 5:13"));
         journal.FlushAsync(force: true).GetAwaiter().GetResult();
         // Flattens all batches into event name → raw fields. ToDictionary throws on a repeated
         // name, so each event must be sent exactly once.
         var events = account.EventBatches.SelectMany(batch =>
         {
            using var document = JsonDocument.Parse(batch.Body);
            return document.RootElement.GetProperty("events").EnumerateArray()
               .Select(e => (e.GetProperty("name").GetString(), e.GetProperty("fields").GetRawText())).ToArray();
         }).ToDictionary(e => e.Item1, e => e.Item2);
         Equal(3, events.Count, "open, export and error");
         Equal("{\"sport\":\"run\"}", events["workout_opened"], "opening sends only sport");
         Equal("{\"sport\":\"run\",\"format\":\"fit\"}", events["workout_exported"], "export sends sport and format");
         Equal("{\"where\":\"export\",\"code\":\"permission_denied\",\"sport\":\"run\",\"format\":\"zwo\"}", events["error"],
            "export errors contain no private data");
      }
      finally { Directory.Delete(folder, recursive: true); }
   }
}

/*
 * Builds the profile page as a vertical stack of cards: rider values, training zones, running
 * thresholds, FTPBuilder account, AI app connections, ride options, language, Strava,
 * intervals.icu and diagnostics. Build creates each card from the current Core.Settings and
 * service state. Signature joins every value those cards show into one string. The AI connection
 * list loads asynchronously into page fields and bumps a counter that is part of that string, so a
 * finished load gives a new signature. The Save buttons check their text boxes before writing the
 * profile. The static confirmation dialogs are shared with the sign-in and sign-out flows and make
 * Cancel the default.
 */
namespace FtpBuilder;

using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

/// <summary>Rider data and the zones calculated from it.</summary>
public sealed class ProfilePage : AppPage
{
	/// <summary>
	/// Each part is separated by '|', so a change in any shown value yields a different string.
	/// Intervals.icu contributes only its Version counter, and the AI card contributes only
	/// _aiVersion, since its list lives in this page's fields.
	/// </summary>
	protected override string Signature()
	{
		var p = Core.Settings.Profile;
		return $"{p.Name}|{p.Ftp}|{p.WeightKg}|{p.MaxHr}|{p.RestingHr}|{p.RunProfile}|{Core.Strava.IsConnected}|{Core.Strava.SigningIn}|{Core.Account.IsSignedIn}|{Core.Account.Busy}|{Core.Intervals.Version}|{_aiVersion}";
	}

	/// <summary>
	/// _ai is null while not loaded or after a reset, and an empty list means loaded with no
	/// connections. _aiError holds the text of the last failed load. _aiVersion counts loads and
	/// refreshes for Signature. _aiLoading keeps two loads from overlapping.
	/// </summary>
	List<AiConnection>? _ai;
	string? _aiError;
	int _aiVersion;
	bool _aiLoading;

	/// <summary>The apps that work with the account - in particular the AI apps that may read its data.</summary>
	async void LoadAi()
	{
		// AiCard calls this on every build while nothing is cached, so this guard stops a second
		// request while one is still pending.
		if (_aiLoading || !Core.Account.IsSignedIn) return;
		_aiLoading = true;
		try { _ai = await Core.Account.ConnectionsAsync(); _aiError = null; }
		catch (Exception error) { _aiError = error is HttpRequestException ? L.T("No connection to the server") : L.Dynamic(error.Message); }
		// The flag is cleared after success or failure alike, and the version bump changes
		// Signature so the list or the error appears.
		_aiLoading = false;
		_aiVersion++;
	}

	/// <summary>How to connect an AI app (Claude, ChatGPT) to the account's data.</summary>
	UIElement AiCard()
	{
		var card = Ui.Col(8, Ui.Heading(L.T("Your AI app (Claude, ChatGPT)")));
		Ui.Add(card, Ui.Muted(L.T("Talk about your training in your own Claude or ChatGPT: add FTPBuilder there as a connector and it can read your rides, plan and recovery data and change your plan when you ask – on your own AI subscription."), 13), 4);

		// The read-only box lets the address be selected by hand; Copy puts the same address on
		// the clipboard.
		var url = new TextBox { Text = AccountClient.ConnectorUrl, IsReadOnly = true, Width = 330, Background = Theme.Panel, Foreground = Theme.Text, BorderBrush = Theme.Line };
		Ui.Add(card, Ui.Row(10, url, Ui.Btn(L.T("Copy"), () => { Clipboard.SetText(AccountClient.ConnectorUrl); Core.Message(L.T("Connector address copied")); })), 8);
		Ui.Add(card, Ui.Muted(L.T("Claude: Settings → Connectors → Add custom connector. ChatGPT: Settings → Apps → Advanced settings → Developer mode, then Create app. Paste the address and sign in with the Google account of your FTPBuilder account. Custom connectors need a paid plan of the AI app."), 12.5), 6);

		if (!Core.Account.IsSignedIn)
		{
			// Clearing the cache while signed out makes the check below start a fresh load after
			// the next sign-in instead of showing the previous account's list.
			_ai = null; _aiError = null;
			Ui.Add(card, Ui.Muted(L.T("Sign in to your FTPBuilder account first: the AI app sees the data of that account."), 13), 8);
			return Ui.Card(card);
		}
		// A load starts only when there is neither a list nor an error, so an error stays on
		// screen until Refresh clears it; while loading, _ai is still null and the card shows
		// Loading….
		if (_ai == null && _aiError == null) LoadAi();
		if (_aiError != null)
			Ui.Add(card, Ui.Text(_aiError, 13, false, Theme.Error), 8);
		else if (_ai == null)
			Ui.Add(card, Ui.Muted(L.T("Loading…"), 13), 8);
		else if (_ai.Count == 0)
			Ui.Add(card, Ui.Muted(L.T("No AI app is connected."), 13), 8);
		else
		{
			Ui.Add(card, Ui.Text(L.T("Connected:"), 13.5, true), 8);
			foreach (var connection in _ai)
			{
				// LastUsed is read as Unix seconds and shown in local time.
				var used = DateTimeOffset.FromUnixTimeSeconds(connection.LastUsed).ToLocalTime();
				// Whether disconnecting succeeds or throws, the list is dropped and reloaded so
				// the card shows what the server now has; connection is a fresh variable per
				// iteration, so each button disconnects its own app.
				Ui.Add(card, Ui.Row(12, Ui.Col(0, Ui.Text(connection.Name), Ui.Muted(L.T("Last used {0}", used.ToString("d MMM HH:mm", L.Culture)), 12)),
					Ui.Btn(L.T("Disconnect"), async () => { try { await Core.Account.DisconnectAiAsync(connection.Id); Core.Message(L.T("{0} disconnected", connection.Name)); } catch (Exception error) { Core.Message(L.Dynamic(error.Message)); } _ai = null; LoadAi(); })), 6);
			}
		}
		// The bump right away changes Signature so the card can show Loading…; if a load is
		// already running, LoadAi returns and the running load fills the list.
		Ui.Add(card, Ui.Btn(L.T("Refresh"), () => { _ai = null; _aiError = null; LoadAi(); _aiVersion++; }), 10);
		return Ui.Card(card);
	}

	static UIElement ZonesCard()
	{
		var profile = Core.Settings.Profile;
		// Heart-rate zones need max above resting: for example 190 and 50 give a table, while
		// equal values or both zero give the hint instead.
		var hrStack = profile.MaxHr > profile.RestingHr
			? Column(L.T("Heart rate"), L.T("From max {0} and resting {1} bpm", profile.MaxHr, profile.RestingHr), Zones.HrTable(profile.MaxHr, profile.RestingHr))
			: Ui.Muted(L.T("Enter your max and resting heart rate to see heart-rate zones."), 13);
		// The power column is always built from the current FTP; both columns sit side by side in
		// one row.
		return Ui.Card(Ui.Col(10, Ui.Heading(L.T("Training zones")), Ui.Row(36, Column(L.T("Power"), L.T("From your FTP of {0} W", profile.Ftp), Zones.PowerTable(profile.Ftp)), hrStack),
			Ui.Muted(L.T("After each ride the summary shows how long you spent in every zone."), 12.5)));
	}

	// The confirmation when signing out while changes are waiting to be synced.
	internal static bool ConfirmSignOut(Window owner, int count)
		=> ConfirmChoice(owner, L.T("Sign out"), count == 0 ? L.T("Some changes could not be synced and will disappear from this device.") : count == 1 ? L.T("1 ride is not on your account yet and will disappear from this device") : L.T("{0} rides are not on your account yet and will disappear from this device", count), L.T("Cancel"), L.T("Sign out anyway"));

	// Choices when signing in with data on this device that was not synced from that account yet.
	internal static LegacyImportChoice ConfirmLegacyImport(Window owner, LocalAccountData data, string email)
	{
		// Cancel is the result unless a button changes it: accepting returns Add directly, and the
		// alternative button's callback sets Delete before the dialog closes with false.
		var choice = LegacyImportChoice.Cancel;
		// Each label from the local data goes on its own line under the heading.
		var dataList = L.T("Data on this device from before you signed in") + "\n\n" + string.Join("\n", data.Labels());
		if (ConfirmChoice(owner, L.T("Sign in with Google"), dataList, L.T("Cancel"), L.T("Add to {0}'s account", email), L.T("Delete from this device"), () => choice = LegacyImportChoice.Delete))
			return LegacyImportChoice.Add;
		return choice;
	}

	// Deletion of the local account and ride files of a signed-out app.
	internal static bool ConfirmDeleteDevice(Window owner)
		=> ConfirmChoice(owner, L.T("Delete data from this device"), L.T("Delete all local account data and ride files from this device? This cannot be undone."), L.T("Cancel"), L.T("Delete"));

	/// <summary>A confirmation: cancel is the default so Enter cannot delete data.</summary>
	static bool ConfirmChoice(Window owner, string title, string warning, string decline, string accept, string? alternative = null, Action? onAlternative = null)
	{
		// The dialog sizes to its content, centres on the owner and stays out of the taskbar.
		var dialog = new Window { Owner = owner, Title = title, WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = Theme.Panel, Foreground = Theme.Text };
		var cancel = Ui.Btn(decline, () => dialog.DialogResult = false);
		// Making cancel both IsCancel and IsDefault means Escape and Enter both decline.
		cancel.IsCancel = true;
		cancel.IsDefault = true;
		var confirm = Ui.Btn(accept, () => dialog.DialogResult = true);
		UIElement choices;
		if (alternative != null)
		{
			// Only in the three-button form is the accept label wrapped in a TextBlock and the
			// buttons stacked; the two-button form puts cancel first in a row.
			confirm.Content = new TextBlock { Text = accept, TextWrapping = TextWrapping.Wrap };
			// The callback runs before DialogResult is set, because setting it closes the dialog
			// and the caller learns about this choice only through the callback.
			choices = Ui.Col(8, confirm, Ui.Btn(alternative, () => { onAlternative?.Invoke(); dialog.DialogResult = false; }), cancel);
		}
		else choices = Ui.Row(10, cancel, confirm);
		dialog.Content = new StackPanel {
			Width = 390,
			Margin = new Thickness(20),
			Children =
			{
				new TextBlock { Text = warning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) },
				choices
			}
		};
		// Focus is set after loading, so the keyboard starts on cancel.
		dialog.Loaded += (_, _) => cancel.Focus();
		// ShowDialog returns null when the window is closed from its title bar, which counts as
		// declining here.
		return dialog.ShowDialog() == true;
	}

	/// <summary>Sign-in, synchronisation and privacy.</summary>
	UIElement AccountCard()
	{
		var account = Core.Account;
		var card = Ui.Col(8, Ui.Heading(L.T("FTPBuilder account")));

		if (account.IsSignedIn)
		{
			// The status line is the only part that Refresh rewrites.
			TextBlock status = Ui.Muted("", 13);
			void Refresh()
			{
				// Priority is error, then last sync time, then Syncing…; for example, with no
				// error and LastSync at 14:05 it reads "Last synced at 14:05".
				status.Text = account.Error != null ? L.T("Sync problem: {0}", L.Dynamic(account.Error)) : account.LastSync is DateTime last ? L.T("Last synced at {0:HH:mm}", last) : L.T("Syncing…");
			}
			// Refresh is stored in the page's Update member, so the status can be rewritten
			// without building the card again.
			Update = Refresh;

			Ui.Add(card, Ui.Text(L.T("Signed in as {0} ✓", account.Email), 14), 8);
			Ui.Add(card, Ui.Muted(L.T("Your profile and training plans are kept the same on every device you sign in on."), 12.5), 4);
			Ui.Add(card, status, 4);
			Ui.Add(card, Ui.Row(10,
				Ui.Btn(L.T("Sync now"), Core.Sync),
				Ui.Btn(L.T("Sign out"), async () =>
				{
					// SignOutAsync gets a callback that asks the user, given the count it passes
					// in; the hosting window becomes the dialog owner.
					try { await account.SignOutAsync(count => ConfirmSignOut(Window.GetWindow(this)!, count)); }
					catch (Exception error) { Core.Message(L.Dynamic(error.Message)); }
				})), 10);
			Ui.Add(card, Ui.Btn(L.T("Delete account"), async () =>
			{
				// A delete request is ignored while a sign-out is still running.
				if (account.SigningOut) return;
				if (MessageBox.Show(L.T("Your account and the profile and plans stored on the server will be deleted. This cannot be undone. This also clears account data from this computer."), L.T("Delete your FTPBuilder account?"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
					return;
				try { await account.DeleteAsync(); Core.Message(L.T("Account deleted")); }
				catch (Exception error) { Core.Message(L.Dynamic(error.Message)); }
			}), 6);
		}
		else if (account.Busy)
		{
			// Busy while not signed in is the pending browser sign-in; Cancel hands it to
			// CancelSignIn.
			Ui.Add(card, Ui.Text(L.T("Finish signing in with Google in your browser…"), 14), 8);
			Ui.Add(card, Ui.Btn(L.T("Cancel"), account.CancelSignIn), 10);
		}
		else
		{
			Ui.Add(card, Ui.Muted(L.T("Sign in to keep your profile and training plans the same on your phone and computer. Your browser opens so you can choose your Google account."), 12.5), 8);
			Ui.Add(card, Ui.Btn(L.T("Sign in with Google"), async () =>
			{
				try
				{
					// The owner window is taken before any await and shared by both dialog
					// callbacks.
					var owner = Window.GetWindow(this)!;
					// When SignInAsync returns false, nothing is shown and no sync starts.
					if (!await account.SignInAsync(count => ConfirmSignOut(owner, count), (data, email) => ConfirmLegacyImport(owner, data, email))) return;
					Core.Message(L.T("Signed in"));
					// A sync starts straight after a successful sign-in.
					Core.Sync();
				}
				catch (Exception error) { Core.Message(error is HttpRequestException ? L.T("No connection to the server") : L.Dynamic(error.Message)); }
			}, true), 10);
		}

		// The privacy link is added in all three account states.
		Ui.Add(card, Ui.Btn(L.T("Privacy policy"), () => Ui.OpenUrl(Ui.PrivacyUrl)), 6);
		return Ui.Card(card);
	}

	/// <summary>A label above a number box; returns the box so its value can be read in Save.</summary>
	static (UIElement Element, TextBox Box) Field(string label, string value, double width = 150)
	{
		// Returning the box as well as the wrapper lets the Save handlers read Box.Text later.
		var box = new TextBox { Text = value, Width = width, HorizontalAlignment = HorizontalAlignment.Left };
		return (Ui.Col(4, Ui.Muted(label, 12.5), box), box);
	}

	protected override UIElement Build()
	{
		// AccountCard, AiCard and IntervalsCard are instance methods because they use this page's
		// fields or window; the other cards are static.
		var page = Ui.Col(16,
			Ui.Title(L.T("Profile")),
			RiderCard(),
			ZonesCard(),
			RunProfileCard(),
			AccountCard(),
			AiCard(),
			RideSettingsCard(),
			LanguageCard(),
			StravaCard(),
			IntervalsCard(),
			DiagnosticsCard());
		// The page is capped at 640 wide and kept on the left.
		page.MaxWidth = 640;
		page.HorizontalAlignment = HorizontalAlignment.Left;
		return page;
	}

	/// <summary>Threshold pace and heart rate for running – the running zones and the running stress score come from them.</summary>
	static UIElement RunProfileCard()
	{
		var profile = Core.Settings.Profile;
		var run = profile.RunProfile;
		// A missing threshold pace shows as an empty box.
		var pace = Field(L.T("Threshold pace (min/km)"), run.ThresholdPace is int threshold ? RunLoad.PaceText(threshold) : "", 190);
		var hr = Field(L.T("Threshold heart rate (bpm)"), run.Lthr?.ToString() ?? "", 190);
		// The estimate takes the entered LTHR together with max and resting HR; when it gives
		// null, no running heart-rate zones are built.
		var estimated = RunLoad.ThresholdHr(run.Lthr, profile.MaxHr, profile.RestingHr);

		// The zones the entered values give.
		var boxes = Ui.Col(8);
		if (run.ThresholdPace is int entered)
		{
			// The five cuts bound six zones in descending order, where a larger value is slower:
			// if the cuts were 300, 280, 260, 240 and 220, Z1 would be 301 or slower, Z2 281–300
			// and Z6 220 or faster, before PaceText formats them.
			var cuts = RunLoad.PaceZoneCuts(entered);
			Ui.Add(boxes, Ui.Table(Enumerable.Range(0, 6).Select(i =>
			{
				var name = $"Z{i + 1}";
				var range = i switch
				{
					0 => L.T("{0} min/km or slower", RunLoad.PaceText(cuts[0] + 1)),
					5 => L.T("{0} min/km or faster", RunLoad.PaceText(cuts[4])),
					_ => RunLoad.PaceText(cuts[i] + 1) + "–" + RunLoad.PaceText(cuts[i - 1]) + " min/km"
				};
				return (name, range);
			}).ToArray()), 0);
		}
		if (estimated is int thresholdHr)
		{
			Ui.Add(boxes, Ui.Text(L.T("Running heart-rate zones"), 14, true), 4);
			// Heart-rate cuts ascend: if they were 130, 145, 160, 170 and 180, Z1 would be ≤ 129,
			// Z2 130–144 and Z6 ≥ 180 bpm.
			var cuts = RunLoad.HrZoneCuts(thresholdHr);
			Ui.Add(boxes, Ui.Table(Enumerable.Range(0, 6).Select(i =>
			{
				var name = $"Z{i + 1}";
				var range = i switch { 0 => $"≤ {cuts[0] - 1} bpm", 5 => $"≥ {cuts[4]} bpm", _ => $"{cuts[i - 1]}–{cuts[i] - 1} bpm" };
				return (name, range);
			}).ToArray()), 0);
		}

		// The estimate note appears only when no LTHR is entered but an estimate exists; the
		// pace-zone heading appears only with a threshold pace.
		return Ui.Card(Ui.Col(10,
			Ui.Heading(L.T("Run")),
			Ui.Row(12, pace.Element, hr.Element),
			run.Lthr == null && estimated is int estimatedHr ? Ui.Muted(L.T("Estimated threshold heart rate: {0} bpm", estimatedHr), 12.5) : null!,
			Ui.Btn(L.T("Save"), () =>
			{
				var paceText = pace.Box.Text.Trim();
				var hrText = hr.Box.Text.Trim();
				var newPace = RunLoad.ParsePace(paceText);
				// A heart rate outside 40–240 or text that does not parse becomes null, the same
				// as a blank box.
				var newHr = int.TryParse(hrText, out var hrValue) && hrValue is >= 40 and <= 240 ? hrValue : (int?)null;
				// Because && binds tighter than ||, each side pairs one field's text with its
				// parse result: a blank field is allowed and clears its value, but any non-blank
				// field that fails stops the whole save.
				if (paceText.Length > 0 && newPace is null || hrText.Length > 0 && newHr is null)
				{
					Core.Message(L.T("Enter a pace from 2:00 to 20:00 and a heart rate from 40 to 240 bpm, or leave a field blank."));
					return;
				}
				// The confirmation shows only when SaveRunProfile returns true.
				if (Core.SaveRunProfile(new RunProfile(newPace, newHr))) Core.Message(L.T("Profile saved"));
			}, true),
			run.ThresholdPace is not null ? Ui.Text(L.T("Running pace zones"), 14, true) : null!,
			boxes), 18);
	}

	// --- Profile ---------------------------------------------------

	static UIElement RiderCard()
	{
		var profile = Core.Settings.Profile;
		var name = Field(L.T("Name"), profile.Name, 320);
		var ftp = Field(L.T("FTP (W)"), profile.Ftp.ToString(), 150);
		// Weight is shown with one decimal in invariant form, and Save turns a comma into a dot,
		// so "72,5" and "72.5" both read as 72.5.
		var weight = Field(L.T("Weight (kg)"), profile.WeightKg.ToString("0.0", CultureInfo.InvariantCulture), 150);
		var maxHr = Field(L.T("Max HR"), profile.MaxHr.ToString(), 150);
		var restingHr = Field(L.T("Resting HR"), profile.RestingHr.ToString(), 150);

		// W/kg is shown only for a weight above zero: for example, 250 W at 72.5 kg gives 3.448,
		// shown as 3.45.
		return Ui.Card(Ui.Col(12,
			Ui.Heading(L.T("Rider")),
			name.Element,
			Ui.Row(16, ftp.Element, weight.Element),
			Ui.Row(16, maxHr.Element, restingHr.Element),
			// Power to weight in W/kg.
			profile.WeightKg > 0 ? Ui.Muted(L.T("Power to weight {0} W/kg", (profile.Ftp / profile.WeightKg).ToString("0.00", L.Culture)), 12.5) : null!,
			Ui.Btn(L.T("Save"), () =>
			{
				// FTP must be 50–600 and weight 30–200; if either fails, nothing at all is
				// written.
				var ftpValid = int.TryParse(ftp.Box.Text.Trim(), out var ftpValue) && ftpValue is >= 50 and <= 600;
				var weightValid = double.TryParse(weight.Box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var weightValue) && weightValue is >= 30 and <= 200;
				if (!ftpValid || !weightValid) { Core.Message(L.T("Check FTP (50–600 W) and weight (30–200 kg)")); return; }

				profile.Name = name.Box.Text.Trim();
				// Both comparisons run before the new values are assigned below; otherwise they
				// would always see no change.
				var ftpChanged = profile.Ftp != ftpValue;
				var changedFields = new List<string>();
				if (profile.WeightKg != weightValue) changedFields.Add("weightKg");
				// Heart-rate text that does not parse leaves the stored value; a parsed value is
				// taken as it is, and entered is reused for the resting field.
				if (int.TryParse(maxHr.Box.Text.Trim(), out var entered) && profile.MaxHr != entered) { profile.MaxHr = entered; changedFields.Add("maxHr"); }
				if (int.TryParse(restingHr.Box.Text.Trim(), out entered) && profile.RestingHr != entered) { profile.RestingHr = entered; changedFields.Add("restingHr"); }
				profile.Ftp = ftpValue;
				profile.WeightKg = weightValue;
				// The event lists only weight and heart-rate field names; an FTP change is
				// reported through ProfileChanged as "manual".
				if (changedFields.Count > 0) Core.Account.Events.Track("profile_set", new { fields = changedFields, source = "rider" });

				Core.ProfileChanged(ftpChanged ? "manual" : null);
				Core.Message(L.T("Profile saved"));
			}, true)), 18);
	}

	/// <summary>A checkbox that calls Save when clicked.</summary>
	static CheckBox Toggle(string label, bool value, Action<bool> changed)
	{
		// Click fires only on user clicks; after the callback writes the new state, the settings
		// are saved.
		var box = new CheckBox { Content = label, IsChecked = value };
		box.Click += (_, _) => { changed(box.IsChecked == true); Core.Settings.Save(); };
		return box;
	}

	/// <summary>
	/// Each toggle writes its own setting through its lambda, and Toggle then saves.
	/// </summary>
	static UIElement RideSettingsCard()
		=> Ui.Card(Ui.Col(6,
			Ui.Heading(L.T("Ride")),
			Toggle(L.T("Auto start and pause"), Core.Settings.AutoRide, v => Core.Settings.AutoRide = v),
			Ui.Muted(L.T("The selected workout starts when you begin pedalling, pauses when you stop and resumes when you pedal again."), 12.5),
			Toggle(L.T("Sound before an interval"), Core.Settings.IntervalBeeps, v => Core.Settings.IntervalBeeps = v),
			Ui.Muted(L.T("Three short beeps in the last seconds before the power changes and a long one as the next interval starts. Uses the media volume."), 12.5),
			Ui.Btn(L.T("Play the sound"), IntervalSound.PlayPreview)), 18);

	/// <summary>The option to open the log and to send it to the makers.</summary>
	static UIElement DiagnosticsCard()
	{
		// Like Toggle, a click writes the setting and saves it.
		var auto = new CheckBox { Content = L.T("Send error reports automatically"), IsChecked = Core.Settings.AutoSendReports, Foreground = Theme.Text };
		auto.Click += (_, _) => { Core.Settings.AutoSendReports = auto.IsChecked == true; Core.Settings.Save(); };

		var send = Ui.Btn(L.T("Send the log to the developer"), async () =>
		{
			// The id returned by the upload is shown so the user can quote it.
			try { var id = await Log.SendLogAsync("Log sent from Profile"); MessageBox.Show(L.T("The log was sent. If you write to the developer about a problem, quote this number: {0}", id), "FTPBuilder", MessageBoxButton.OK, MessageBoxImage.Information); }
			catch (Exception error) { Core.Message(error is HttpRequestException or TaskCanceledException ? L.T("No connection to the server") : L.Dynamic(error.Message)); }
		});

		return Ui.Card(Ui.Col(8,
			Ui.Heading(L.T("Diagnostics")),
			Toggle(L.T("Send usage statistics"), Core.Settings.SendUsageStatistics, enabled =>
			{
				// Both the setting and the event sender are switched; Toggle saves the settings
				// afterwards.
				Core.Settings.SendUsageStatistics = enabled;
				Core.Account.Events.SetEnabled(enabled);
			}),
			Ui.Muted(L.T("FTPBuilder sends information about feature use, approximate ride length, and error codes. It never includes your e-mail address, health values, notes, coach conversations, or location. Error codes are sent even when usage statistics are off."), 12.5),
			Ui.Muted(L.T("FTPBuilder keeps a log of what it does (devices, rides, sync, errors) on this computer. When it runs into an unexpected error, it asks at the next start whether to send a report."), 12.5),
			auto,
			Ui.Muted(L.T("Reports contain the error, the recent log and the app and Windows versions – no passwords and not your e-mail address."), 12.5),
			Ui.Row(10, send, Ui.Btn(L.T("Open the log folder"), () => Ui.OpenUrl(Log.Folder))),
			Ui.Muted(L.T("Version {0}", Log.Version), 12)), 18);
	}

	// --- Language --------------------------------------------------

	static UIElement LanguageCard()
	{
		var row = new WrapPanel();
		// The chip whose code equals L.Language is marked as selected, and "auto" stands for
		// Automatic.
		var options = new[] { ("auto", L.T("Automatic")), ("en", "English"), ("pl", "Polski") };
		foreach (var (code, label) in options)
			row.Children.Add(Ui.Chip(label, L.Language == code, () => { Core.Settings.Language = code; Core.Settings.Save(); L.Language = code; }));

		return Ui.Card(Ui.Col(8,
			Ui.Heading(L.T("Language")),
			row,
			Ui.Muted(L.T("Automatic follows the language of Windows."), 12.5)), 18);
	}

	// --- Activity upload -------------------------------------------

	static UIElement StravaCard()
	{
		var stack = Ui.Col(8, Ui.Heading(L.T("Activity upload")));

		// States are checked in order: connected, sign-in not set up, waiting for the browser, and
		// otherwise the connect button.
		if (Core.Strava.IsConnected)
		{
			Ui.Add(stack, Ui.Text(L.T("Account connected ✓"), 14), 8);
			Ui.Add(stack, Toggle(L.T("Upload rides automatically"), Core.Settings.StravaAutoUpload, v => Core.Settings.StravaAutoUpload = v), 8);
			Ui.Add(stack, Ui.Muted(L.T("Rides of at least 1 minute are sent when they finish. Others can be uploaded from History."), 12.5), 4);
			Ui.Add(stack, Ui.Muted(L.T("Your Strava rides come to your account by themselves and show in every app."), 12.5), 4);
			Ui.Add(stack, Ui.Btn(L.T("Disconnect"), Core.Strava.Disconnect), 10);
		}
		else if (!StravaClient.IsConfigured)
		{
			Ui.Add(stack, Ui.Muted(L.T("Strava sign-in is not set up in this build."), 12.5), 8);
		}
		else if (Core.Strava.SigningIn)
		{
			Ui.Add(stack, Ui.Text(L.T("Waiting for you to approve access in your browser…"), 14), 8);
		}
		else
		{
			Ui.Add(stack, Ui.Muted(L.T("Connect your account to upload finished rides to Strava and to see your Strava rides in every app."), 12.5), 8);
			Ui.Add(stack, Ui.ConnectWithStrava(SignIn), 10);
		}

		// The compatibility badge is added in every state.
		Ui.Add(stack, Ui.CompatibleWithStrava(), 16);
		return Ui.Card(stack);
	}

	/// <summary>
	/// A single PasswordBox lives as long as the page, so a half-typed key survives when the card
	/// is built again.
	/// </summary>
	readonly PasswordBox _icuKey = new()
	{
		Width = 320,
		FontSize = 14,
		Padding = new Thickness(8, 6, 8, 6),
		Background = Theme.Panel,
		Foreground = Theme.Text,
		CaretBrush = Theme.Text,
		BorderBrush = Theme.Line
	};

	/// <summary>The intervals.icu connection – recovery data out and the coach's plan in.</summary>
	UIElement IntervalsCard()
	{
		var icu = Core.Intervals;
		var stack = Ui.Col(8, Ui.Heading("intervals.icu"));

		if (icu.IsConnected)
		{
			Ui.Add(stack, Ui.Text(L.T("Connected as {0} ✓", icu.Athlete), 14), 8);
			// The count check comes before Wellness[^1], which would fail on an empty list; the
			// latest day is the last item's Id.
			Ui.Add(stack, Ui.Muted(icu.Wellness.Count > 0 ? L.T("Recovery data for {0} days, the latest from {1}.", icu.Wellness.Count, icu.Wellness[^1].Id) : L.T("No recovery data yet. intervals.icu gets HRV, resting heart rate and sleep from Garmin, Oura, WHOOP, Polar and others – connect your device there."), 13), 4);
			// The toggle passes the new state to SetSendPlan, and Toggle then saves the settings.
			Ui.Add(stack, Toggle(L.T("Send my active plan to the intervals.icu calendar"), Core.Settings.IcuSendPlan, icu.SetSendPlan), 8);
			Ui.Add(stack, Ui.Muted(L.T("From the calendar, intervals.icu can send the sessions on to Garmin, Wahoo and Zwift – switch that on in its settings."), 13), 4);
			// The sent time and session count appear only once a plan has been sent.
			if (icu.PlanSentAt is DateTimeOffset sent)
				Ui.Add(stack, Ui.Muted(L.T("Plan sent at {0}: {1}.", sent.ToString("HH:mm", L.Culture), L.Count(icu.PlanSentCount, "session", "sessions")), 13), 4);
			if (icu.Busy)
				Ui.Add(stack, Ui.Muted(L.T("Talking to intervals.icu…"), 13), 4);
			if (icu.Error != null)
				Ui.Add(stack, Ui.Text(L.Dynamic(icu.Error), 13, false, Theme.Error), 4);
			Ui.Add(stack, Ui.Row(10, Ui.Btn(L.T("Refresh now"), async () => await icu.RefreshAllAsync()), Ui.Btn(L.T("Disconnect"), icu.Disconnect)), 10);
		}
		else
		{
			Ui.Add(stack, Ui.Muted(L.T("Brings in recovery data (HRV, resting heart rate, sleep) for the dashboard and the coach, and puts your plan in the intervals.icu calendar."), 13), 4);
			Ui.Add(stack, Ui.Muted(L.T("On intervals.icu open Settings, find Developer Settings at the bottom, create an API key and paste it here. The key stays on this computer."), 13), 4);
			// The key field is reused on every rebuild, so it leaves its old row first.
			if (_icuKey.Parent is Panel inStack) inStack.Children.Remove(_icuKey);
			// The key is cleared only after a successful connect; on failure it stays for editing,
			// and icu.Error carries the reason.
			var connect = Ui.Btn(L.T("Connect"), async () => { if (await icu.ConnectAsync(_icuKey.Password)) { _icuKey.Password = ""; Core.Message(L.T("intervals.icu connected")); } }, true);
			// Connect is disabled while a request to intervals.icu is running.
			connect.IsEnabled = !icu.Busy;
			Ui.Add(stack, Ui.Row(10, _icuKey, connect), 10);
			if (icu.Busy)
				Ui.Add(stack, Ui.Muted(L.T("Talking to intervals.icu…"), 13), 4);
			if (icu.Error != null)
				Ui.Add(stack, Ui.Text(L.Dynamic(icu.Error), 13, false, Theme.Error), 4);
			Ui.Add(stack, Ui.Btn(L.T("Open intervals.icu settings"), () => Ui.OpenUrl("https://intervals.icu/settings")), 8);
		}

		return Ui.Card(stack);
	}

	static async void SignIn()
	{
		// Failures from the Strava sign-in are caught here and shown as messages.
		try { await Core.Strava.SignInAsync(); Core.Message(L.T("Connected to Strava")); }
		catch (Exception error) { Core.Message(L.Dynamic(error.Message)); }
	}

	/// <summary>A zone table under its title and the value it was calculated from.</summary>
	internal static UIElement Column(string title, string basis, (string, string)[] rows)
	{
		// The fixed width of 270 keeps each zone column the same size in its row.
		var column = Ui.Col(6, Ui.Text(title, 14, true), Ui.Muted(basis, 12), Ui.Table(rows));
		column.Width = 270;
		return column;
	}
}

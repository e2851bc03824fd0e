/*
 * Builds the WPF race pages: a card for the next upcoming race, a list card with edit and delete
 * buttons, and a modal form that adds or edits a race. Every change goes through Save, which sends
 * an action object and the races version read when the list was built to the account client. On a
 * version conflict, a callback receives the newer version and current race, and the form stays
 * open for another try. Race turns its stored date string into a DateOnly, and RaceTraining works
 * out how far a plan week reaches into a training block.
 */
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

internal static class RacePageUi
{
	// The first entry is the default selection.
	private static readonly (string Id, string Label)[] Sports = [("ride", "Cycling"), ("run", "Running"), ("duathlon", "Duathlon")];

	/// <summary>
	/// Any sport other than ride or run, duathlon included, falls through to the duathlon kinds.
	/// </summary>
	private static (string Id, string Label)[] Kinds(string sport) => sport switch
	{
		"ride" => [("road", "Road race"), ("gran_fondo", "Gran Fondo"), ("mtb", "Mountain bike race"), ("time_trial", "Time trial"), ("other", "Other")],
		"run" => [("road", "Road race"), ("trail", "Trail race"), ("other", "Other")],
		_ => [("duathlon", "Duathlon"), ("other", "Other")],
	};

	private static string Date(Race race) => race.Day.ToString("d MMM yyyy", L.Culture);

	/// <summary>
	/// Sport and Kind must match ids in the tables above, because First throws when nothing
	/// matches.
	/// </summary>
	internal static string Details(Race race) => L.T("{0} · {1} · {2} · {3} km · {4}", Date(race),
		L.T(Sports.First(x => x.Id == race.Sport).Label), L.T(Kinds(race.Sport).First(x => x.Id == race.Kind).Label),
		race.DistanceKm.ToString("G", L.Culture), race.Priority);

	internal static Border? Next()
	{
		var today = PlanRepo.Today;
		// Takes the first race in list order whose day is today or later.
		var next = Core.Account.Races.FirstOrDefault(r => r.Day >= today);
		if (next == null) return null;
		// Rounds up to whole weeks: a race 8 days away gives (8+6)/7 = 2, and a race today gives
		// 0.
		var weeks = (next.Day.DayNumber - today.DayNumber + 6) / 7;
		return Ui.Card(Ui.Col(4,
			Ui.Heading(L.T("Next race")),
			Ui.Text(next.Name, 15, true),
			Ui.Muted(L.T("{0} · {1} · {2} to go", Date(next), next.Priority, L.Count(weeks, "week", "weeks")))));
	}

	internal static Border List(Action refresh)
	{
		// Read once per build, so every add, edit and delete from this card sends the same
		// version; a change saved elsewhere in the meantime comes back as a conflict.
		var version = Core.Account.RacesVersion;
		var col = Ui.Col(8, Ui.Split(Ui.Heading(L.T("Races")), Ui.Btn(L.T("Add race"), () => Edit(null, refresh, version))));
		if (Core.Account.Races.Count == 0) col.Children.Add(Ui.Muted(L.T("No races saved."), 12.5));
		foreach (var race in Core.Account.Races)
		{
			// A local function per loop pass, so each Delete button removes its own race.
			async void Delete()
			{
				if (MessageBox.Show(race.Name, L.T("Delete race?"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
				var ok = await Save(new { action = "remove", id = race.Id }, version, _ =>
				{
					Core.Message(L.T("Your account data changed. Review the race again."));
					refresh();
				});
				if (ok) refresh();
			}
			col.Children.Add(Ui.Split(
				Ui.Col(2, Ui.Text(race.Name, 14, true), Ui.Muted(Details(race)),
					race.CoachChangedAt is not long changed ? null
						: Ui.Muted(L.T("Changed by AI · {0}", DateTimeOffset.FromUnixTimeMilliseconds(changed).LocalDateTime.ToString("g", L.Culture)))),
				Ui.Row(6, Ui.Btn(L.T("Edit"), () => Edit(race, refresh, version)), Ui.Btn(L.T("Delete"), Delete))));
		}
		return Ui.Card(col);
	}

	// False if the save found a newer account to review; the caller keeps its open, unsaved form.
	private static async Task<bool> Save(object edit, long version, Action<AccountClient.RaceConflict> review)
	{
		// A session change during the await, such as signing out, makes the error below go
		// unreported.
		var session = Core.Account.SessionVersion;
		// Success means the client returned an empty string; any other result returns false
		// without a message here.
		try { return await Core.Account.ChangeRaceAsync(edit, version, "rider", review) == ""; }
		catch (Exception error)
		{
			if (session != Core.Account.SessionVersion) return false;
			Core.Account.TrackError("races", error, null);
			Core.Message(L.T("Could not save the race."));
			// Started without awaiting, to pull the account state again after the failure.
			Core.Account.SyncAsync();
			return false;
		}
	}

	internal static void Choose(ComboBox box, (string Id, string Label)[] options, string? selected)
	{
		box.ItemsSource = options.Select(option => L.T(option.Label)).ToArray();
		// A null or unknown id gives an index of -1, so Math.Max falls back to the first option.
		box.SelectedIndex = Math.Max(0, Array.FindIndex(options, option => option.Id == selected));
	}

	internal static UIElement Field(string label, UIElement control) => Ui.Col(3, Ui.Text(label, 13), control);

	private static void Edit(Race? race, Action refresh, long version)
	{
		var name = new TextBox { Text = race?.Name ?? "", MaxLength = 100 };
		var date = new DatePicker { SelectedDate = (race?.Day ?? PlanRepo.Today).ToDateTime(TimeOnly.MinValue) };
		var distance = new TextBox { Text = race?.DistanceKm.ToString("G", L.Culture) ?? "" };
		var sport = new ComboBox();
		var kind = new ComboBox();
		var priority = new ComboBox { ItemsSource = new[] { "A", "B", "C" }, SelectedItem = race?.Priority ?? "A" };
		Choose(sport, Sports, race?.Sport);
		Choose(kind, Kinds(Sports[sport.SelectedIndex].Id), race?.Kind);
		// Changing the sport replaces the kind list and resets it to its first entry.
		sport.SelectionChanged += (_, _) => Choose(kind, Kinds(Sports[sport.SelectedIndex].Id), null);
		var title = L.T(race == null ? "Add race" : "Edit race");
		Window? window = null;
		window = new Window
		{
			Owner = Application.Current.MainWindow, Title = title, Width = 420, SizeToContent = SizeToContent.Height,
			WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Theme.Bg,
		};
		var error = Ui.Muted("", 12.5);
		Button? save = null;
		var cancel = Ui.Btn(L.T("Cancel"), window.Close);
		// Closing while the write is still in flight would abandon its result; cancelling the close
		// keeps the in-flight code below valid (it closes the window itself once the write returns).
		window.Closing += (_, e) => { e.Cancel = !save!.IsEnabled; };
		save = Ui.Btn(L.T("Save race"), async () =>
		{
			// The distance is parsed with the app culture and must be finite and from 0.1 to 2000
			// km.
			if (name.Text.Trim().Length == 0 || date.SelectedDate is not DateTime day ||
				!double.TryParse(distance.Text, System.Globalization.NumberStyles.Float, L.Culture, out var km) || !double.IsFinite(km) || km is < 0.1 or > 2000)
			{
				Core.Account.Events.Track("error", new { where = "races", code = "invalid_tool_arguments" });
				error.Text = L.T("Enter a race name, date, sport, type, distance and priority.");
				return;
			}
			var edit = new
			{
				name = name.Text.Trim(), date = DateOnly.FromDateTime(day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
				sport = Sports[sport.SelectedIndex].Id, kind = Kinds(Sports[sport.SelectedIndex].Id)[kind.SelectedIndex].Id, distance_km = km, priority = priority.SelectedItem!,
			};
			// A disabled save button also makes the Closing handler cancel any close until the
			// write returns.
			save.IsEnabled = cancel.IsEnabled = false;
			error.Text = "";
			var ok = await Save(new { action = race == null ? "add" : "edit", id = race?.Id, race = edit }, version, conflict =>
			{
				// Keep the reviewer's form and save action; the next explicit click retries safely.
				version = conflict.Version;
				// Shows the race as currently saved, or explains that it was deleted or that the
				// list changed.
				error.Text = conflict.Current is { } saved ? L.T("Current saved race: {0}", saved.Name + " · " + Details(saved))
					: race != null ? L.T("This race was deleted. Save again to add it as a new race.") : L.T("The race list changed. Save again to add this race.");
				// A deleted selected race becomes a new explicit add on the next save.
				race = conflict.Current;
				refresh();
			});
			save.IsEnabled = cancel.IsEnabled = true;
			if (ok)
			{
				window.Close();
				refresh();
			}
			else if (error.Text.Length == 0) error.Text = L.T("Could not save the race.");
		}, true);
		var content = Ui.Col(10, Ui.Heading(title), Field(L.T("Race name"), name),
			Field(L.T("Race date"), date), Field(L.T("Sport"), sport), Field(L.T("Race type"), kind),
			Field(L.T("Distance (km)"), distance), Field(L.T("Race priority"), priority),
			Ui.Muted(L.T("A: peak and taper. B: a few easier days. C: train as planned."), 12.5), error,
			Ui.Row(8, save, cancel));
		content.Margin = new Thickness(18);
		window.Content = content;
		window.ShowDialog();
	}
}

/// A planned race, synced with the account.
public sealed record Race(string Id, string Name, string Date, string Sport, string Kind, double DistanceKm, string Priority, long? CoachChangedAt = null)
{
	/// <summary>
	/// Parsed again on each read, and throws FormatException if Date is not in yyyy-MM-dd form.
	/// </summary>
	[JsonIgnore] public DateOnly Day => DateOnly.ParseExact(Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}

/// A training block that starts `Offset` days into the plan and lasts `Days` days.
internal readonly record struct RaceTraining(int Offset, int Days)
{
	/// <summary>The share of the <see cref="RaceTraining"/> block reached at the middle of plan week
	/// <paramref name="week"/>.</summary>
	internal double Progress(int week)
	{
		// These lines clip the week to the block and average its ends. With Offset 10 and Days 14,
		// week 1 gives from 0 and to 4, so 4/28 ≈ 0.14, and week 2 gives 15/28 ≈ 0.54. Weeks
		// before the block give negative values.
		var from = Math.Max(0, week * 7 - Offset);
		var to = Math.Min(Days, (week + 1) * 7 - Offset);
		return (from + to) / (2.0 * Days);
	}
}

/*
 * Shows the run workout library as searchable, category-filtered cards and a detail dialog with
 * export. Rebuild recreates the whole results area after each search edit, chip click or threshold
 * change, reading the cached _threshold. A card button either hands the workout to the pick
 * callback or opens Show. The Save buttons in Show write a .zwo or .fit file and report into a
 * shared message line.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace FtpBuilder;

public sealed class RunWorkoutBrowser : ContentControl
{
	readonly TextBox _search;
	readonly ContentControl _results;
	string? _category;
	/// <summary>
	/// Threshold pace cached from the profile; Refresh compares against it so the cards rebuild
	/// only when it changes.
	/// </summary>
	int? _threshold;
	/// <summary>
	/// When set, clicking a card returns the workout here instead of opening the dialog.
	/// </summary>
	readonly Action<RunWorkout>? _pick;

	public RunWorkoutBrowser(Action<RunWorkout>? pick = null)
	{
		_search = new TextBox { Width = 280 };
		_results = new ContentControl();
		_pick = pick;
		_threshold = Core.Settings.Profile.RunProfile.ThresholdPace;
		AutomationProperties.SetName(_search, L.T("Search"));
		_search.TextChanged += (_, _) => Rebuild();
		Content = Ui.Col(8,
			Ui.Row(10, Ui.Muted(L.T("Search"), 12.5), _search),
			_results);
		Rebuild();
	}
	public void Refresh()
	{
		var t = Core.Settings.Profile.RunProfile.ThresholdPace; if (t == _threshold) return;
		_threshold = t; Rebuild();
	}
	void Rebuild()
	{
		// Chips are recreated on each call so the highlighted one follows _category.
		var cats = new WrapPanel();
		cats.Children.Add(Ui.Chip(L.T("All"), _category == null, () => Filter(null)));
		foreach (var cat in RunWorkoutLibrary.Categories)
			cats.Children.Add(Ui.Chip(L.T(cat), _category == cat, () => Filter(cat)));
		// Every search word must appear, ignoring case, somewhere in the joined name and
		// description texts; an empty box yields no words, so every workout in the category
		// matches.
		var words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var matched = RunWorkoutLibrary.All.Where(w => (_category == null || w.Category == _category) && words.All(word =>
			(w.Name + " " + w.DisplayName + " " + w.Description + " " + w.DisplayDescription).Contains(word, StringComparison.OrdinalIgnoreCase)));
		var grid = new WrapPanel();
		foreach (var workout in matched)
		{
			var button = Ui.Btn(workout.DisplayName, () =>
			{
				if (_pick is not null) { _pick(workout); return; }
				Show(workout, _threshold, Window.GetWindow(this));
			}, false);
			var card = Ui.Card(Ui.Col(6,
				Ui.Muted(L.T(workout.Category), 12.5),
				button,
				Ui.Muted(Facts(workout, _threshold), 12.5)), 14);
			card.Width = 330; card.Margin = new Thickness(0, 0, 12, 12);
			grid.Children.Add(card);
		}
		_results.Content = Ui.Col(8,
			cats,
			_threshold is null ? Ui.Muted(L.T("Set your threshold pace in Profile for personalised pace, speed and distance."), 12.5) : null,
			grid.Children.Count == 0 ? Ui.Muted(L.T("No workouts match these filters."), 12.5) : null,
			grid);
	}
	void Filter(string? category)
	{
		_category = category;
		Rebuild();
	}
	internal static string Facts(RunWorkout workout, int? threshold)
	{
		// Without a threshold, no pace-based figures are shown: fixed-distance workouts show their
		// timed part plus kilometres, and the others show the load for a threshold of 300.
		if (threshold is not > 0)
		{
			var duration = Ui.Time(workout.TimedSeconds);
			return workout.FixedMeters > 0
				? $"{duration} + {workout.FixedMeters / 1000.0:0.#} km"
				: $"{duration} · {workout.Load(300)} rTSS";
		}
		var seconds = workout.Duration(threshold.Value);
		// Speed is km per hour, so 6 km in 1800 s gives 12.0 km/h alongside a 5:00 min/km pace.
		var km = workout.Distance(threshold.Value);
		// With a fixed distance, the duration depends on pace, so it is marked as approximate. The
		// average pace is seconds divided by kilometres, which gives seconds per km.
		return $"{(workout.FixedMeters > 0 ? "≈ " : "")}{Ui.Time(seconds)} · {workout.Load(threshold.Value)} rTSS\n" +
			L.T("≈ {0} km · ≈ {1} min/km · ≈ {2} km/h", km.ToString("F1", L.Culture),
				RunLoad.PaceText(seconds / km), (km * 3600 / seconds).ToString("F1", L.Culture));
	}
	static string StepText(RunStep step, int? threshold)
	{
		// Distance steps show metres and timed steps show their duration; pace and speed are added
		// only when a threshold exists.
		var amount = step.Meters > 0 ? $"{step.Meters} m" : Ui.Time(step.Seconds);
		var text = $"{L.T(step.Kind)} · {L.T("{0} · {1}% of threshold pace", amount, step.PacePercent)}";
		if (threshold is > 0)
			text += " · " + L.T("{0} min/km · {1} km/h",
				RunLoad.PaceText(step.Pace(threshold.Value)), step.Speed(threshold.Value).ToString("F1", L.Culture));
		return step.Grade == 0 ? text : text + " · " + L.T("{0}% grade", step.Grade);
	}
	internal static void Show(RunWorkout workout, int? threshold, Window owner)
	{
		Core.Account.Events.RunWorkoutOpened();
		var dialog = new Window { Title = workout.DisplayName, Owner = owner, Width = 650, Height = 680, Background = Theme.Bg, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
		// Status line shared with Save, which writes the saved file name or the error into it.
		var message = Ui.Muted("");
		var export = Ui.Btn(L.T("Save .zwo (Zwift)"), () => Save(workout, threshold, "zwo", dialog, message), false);
		// Both export buttons are disabled only for a fixed-distance workout with no threshold,
		// which matches the notes shown below them.
		export.IsEnabled = workout.FixedMeters == 0 || threshold is > 0;
		var fit = Ui.Btn(L.T("Save .fit (Garmin)"), () => Save(workout, threshold, "fit", dialog, message), false);
		fit.IsEnabled = threshold is > 0 || workout.FixedMeters == 0;
		var steps = Ui.Col(4, [.. workout.Steps.Select(s => Ui.Muted(StepText(s, threshold), 12.5))]);
		dialog.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border
		{
			Padding = new Thickness(22), Child = Ui.Col(10,
				Ui.Title(workout.DisplayName),
				Ui.Muted(Facts(workout, threshold)),
				Ui.Text(workout.DisplayDescription),
				Ui.Row(8, export, fit, Ui.Btn(L.T("Close"), dialog.Close, false)),
				message,
				threshold is > 0 ? null : Ui.Muted(workout.FixedMeters > 0 ? L.T("Set your threshold pace in Profile to export this workout to Garmin.") : L.T("Without a threshold pace the Garmin file has open targets, with no pace range.")),
				Ui.Muted(L.T("Zwift uses its 10 km pace setting as the reference. For matching targets, set it to your FTPBuilder threshold pace.")),
				workout.FixedMeters > 0 ? Ui.Muted(L.T("For the 5 km test, Zwift uses approximate distances for the warm-up and cool-down.")) : null,
				workout.Steps.Any(s => s.Grade != 0) ? Ui.Muted(L.T("Change the incline manually during hill repeats.")) : null,
				steps)
		} };
		// Modal, so this call blocks until the dialog closes.
		dialog.ShowDialog();
	}
	static void Save(RunWorkout workout, int? threshold, string format, Window owner, TextBlock message)
	{
		var dialog = new SaveFileDialog
		{
			Title = L.T("Export workout"),
			FileName = Export.FileName(workout.Name, "." + format),
			Filter = format == "fit" ? "FIT (*.fit)|*.fit" : "ZWO (*.zwo)|*.zwo"
		};
		try
		{
			// A cancelled dialog returns without touching the message. Any exception from the
			// dialog or the write is passed to RunWorkoutExportFailed and shown instead of
			// escaping.
			if (dialog.ShowDialog(owner) != true) return;
			if (format == "fit") File.WriteAllBytes(dialog.FileName, Export.Fit(workout, threshold, DateTimeOffset.UtcNow));
			else File.WriteAllText(dialog.FileName, Export.Zwo(workout, threshold));
			Core.Account.Events.RunWorkoutExported(format);
			message.Text = L.T("Saved: {0}", Path.GetFileName(dialog.FileName));
		}
		catch (Exception ex) { Core.Account.Events.RunWorkoutExportFailed(format, ex); message.Text = L.T("Could not save the file: {0}", ex.Message); }
	}
}

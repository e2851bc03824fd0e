/*
 * Shows a search box, category chips, length chips, a result count and up to 60 workout cards
 * drawn from Core.Workouts. The category, length index and search text form the filter state, and
 * every chip click or keystroke calls Rebuild, which regenerates the whole body. Callers use
 * Refresh instead, which rebuilds only when a signature of catalogue version, FTP and selection
 * changes. Clicking a card calls the pick callback, and the highlight reflects whatever the
 * selected callback returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FtpBuilder;

/// <summary>Search and filters on top of a catalogue of workouts; selection is delegated to the caller.</summary>
public sealed class WorkoutBrowser : ContentControl
{
    const int MaxShown = 60;

    /// <summary>
    /// Bounds are inclusive and compared against the total rounded to whole minutes, so a
    /// 2724-second workout (45.4 min) counts as "Up to 45 min".
    /// </summary>
    static readonly (string Label, int FromMinutes, int ToMinutes)[] Lengths =
        [("Any length", 0, int.MaxValue), ("Up to 45 min", 0, 45), ("45–75 min", 46, 75), ("75 min – 2 h", 76, 120), ("2–3 h", 121, 180), ("Over 3 h", 181, int.MaxValue)];

    readonly Action<Workout> _pick;
    readonly Func<Workout?> _selected;
    readonly bool _allowDelete;

    readonly TextBox _search = new() { Width = 280 };
    readonly ContentControl _body = new();
    string? _category;
    int _length;
    /// <summary>
    /// Starts null, so the first Refresh always rebuilds.
    /// </summary>
    string? _signature;

    public WorkoutBrowser(Action<Workout> pick, Func<Workout?> selected, bool allowDelete)
    {
        _pick = pick;
        _selected = selected;
        _allowDelete = allowDelete;
        _search.TextChanged += (_, _) => Rebuild();

        var searchLabel = Ui.Muted(L.T("Search"), 13);
        searchLabel.VerticalAlignment = VerticalAlignment.Center;
        var searchRow = Ui.Row(10, searchLabel, _search);
        Content = Ui.Col(12, searchRow, _body);
    }

    /// <summary>Rebuilds the list only when the catalogue, FTP or the current selection changed.</summary>
    public void Refresh()
    {
        var selection = _selected();
        // Filter and search changes call Rebuild directly, so only outside changes need to be
        // captured here.
        var signature = $"{Core.Workouts.Version}|{Core.Settings.Profile.Ftp}|{selection?.Name}|{selection?.File}";
        if (signature == _signature) return;
        _signature = signature;
        Rebuild();
    }

    public static string Facts(Workout workout, int ftp)
    {
        if (workout.RampTest) return L.T("about 20–25 min  •  ride to exhaustion");
        // Peak is a fraction of FTP: with a peak of 1.2 and FTP 250 this gives 300 W. The watts
        // part is left out when it rounds to 0, for example when FTP is 0.
        var peakWatts = (int)Math.Round(workout.Peak * ftp);
        return Ui.Time(workout.Total) + "  •  TSS " + workout.Tss + (peakWatts > 0 ? "  •  " + L.T("up to {0} W", peakWatts) : "");
    }

    void Rebuild()
    {
        var ftp = Core.Settings.Profile.Ftp;
        var all = Core.Workouts.All;
        // "My workouts" comes first, and this list also drives the chip order and the sort order
        // of cards.
        List<string> order = ["My workouts", .. WorkoutLibrary.Categories];

        var categories = new WrapPanel();
        categories.Children.Add(Ui.Chip(L.T("All"), _category is null, () => { _category = null; Rebuild(); }));
        foreach (var category in order)
        {
            var count = all.Count(w => w.Category == category);
            // Categories with no workouts get no chip, while "All" is always offered.
            if (count > 0) categories.Children.Add(Ui.Chip($"{L.Category(category)} ({count})", _category == category, () => { _category = category; Rebuild(); }));
        }

        var lengths = new WrapPanel();
        for (var i = 0; i < Lengths.Length; i++)
        {
            // The copy gives each chip its own index, because the loop variable is shared by all
            // iterations.
            var index = i;
            lengths.Children.Add(Ui.Chip(L.T(Lengths[i].Label), _length == i, () => { _length = index; Rebuild(); }));
        }

        // Every word must appear, ignoring case, in the name, the raw description or
        // L.Description. An empty search yields no words and matches everything.
        string[] words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var (_, from, to) = Lengths[_length];
        var shown = all
            .Where(w => (_category is null || w.Category == _category) && (int)Math.Round(w.Total / 60.0) is var minutes && minutes >= from && minutes <= to
                && words.All(word => w.Name.Contains(word, StringComparison.OrdinalIgnoreCase) || w.Description.Contains(word, StringComparison.OrdinalIgnoreCase) || L.Description(w).Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(w => order.IndexOf(w.Category)).ThenBy(w => w.Total).ThenBy(w => w.Name).ToList();

        var grid = new WrapPanel();
        foreach (var workout in shown.Take(MaxShown)) grid.Children.Add(Card(workout, ftp));

        // The count is taken before Take, so the message can report how many matches are hidden.
        var info = shown.Count == 0 ? L.T("No workouts match these filters.")
            : shown.Count > MaxShown ? L.T("Showing the first {0} of {1} workouts – narrow the filters to see the rest.", MaxShown, shown.Count)
            : L.Count(shown.Count, "workout", "workouts");

        _body.Content = Ui.Col(6, categories, lengths, Ui.Muted(info, 13), grid);
    }

    UIElement Card(Workout workout, int ftp)
    {
        // An empty description yields null, which Ui.Col skips when building the card.
        TextBlock description = workout.Description.Length > 0 ? Ui.Muted(L.Description(workout), 12.5) : null!;
        if (description is not null) { description.MaxHeight = 52; description.TextTrimming = TextTrimming.CharacterEllipsis; }

        UIElement title = Ui.Text(workout.Name, 16, true);
        if (workout.File is not null && _allowDelete)
            title = Ui.Split(title, Ui.Btn(L.T("Delete"), () => { if (Core.Engine.Selected == workout) Core.Engine.Selected = null; Core.Workouts.Delete(workout); }));

        var content = Ui.Col(6,
            Ui.Text(L.Category(workout.Category).ToUpperInvariant(), 11, true, Theme.Category(workout.Category)),
            title,
            Ui.Muted(Facts(workout, ftp), 13),
            description,
            new WorkoutChart { Workout = workout, Height = 64 });

        var selected = _selected() == workout;
        var card = Ui.Card(content, 14);
        card.Width = 330;
        card.Margin = new Thickness(0, 0, 12, 12);
        // The border is always 2 wide and only its colour changes, so selecting a card does not
        // shift the layout.
        card.BorderThickness = new Thickness(2);
        card.BorderBrush = selected ? Theme.Accent : System.Windows.Media.Brushes.Transparent;
        card.Cursor = Cursors.Hand;
        card.MouseLeftButtonUp += (_, _) => _pick(workout);
        return card;
    }
}

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FtpBuilder;

/// <summary>How a ride felt: RPE 1–10 and a note. Both empty is a cleared rating, kept so the clearing syncs.</summary>
/// <param name="Updated">Edit time in Unix milliseconds; the later edit wins between devices.</param>
public sealed record Feel(int? Rpe, string Note, long Updated) { public bool IsEmpty => Rpe is null && Note.Length == 0; }

/// <summary>Ride feel ratings by ride id, in feels.json in the data directory.</summary>
public sealed class FeelRepo
{
    private readonly string _path;
    private readonly Dictionary<string, Feel> _all = [];
    public int Version { get; private set; }

    public FeelRepo(string dataDir)
    {
        _path = Path.Combine(dataDir, "feels.json");
        try
        {
            if (File.Exists(_path))
                _all = JsonSerializer.Deserialize<Dictionary<string, Feel>>(File.ReadAllText(_path)) ?? [];
        }
        catch { /* unreadable file: start without ratings */ }
    }

    /// <summary>Every row, cleared ratings included.</summary>
    public IReadOnlyDictionary<string, Feel> All => _all;

    /// <summary>The rating of a ride; null when there is none or it was cleared.</summary>
    public Feel? Of(string id) => _all.TryGetValue(id, out var f) && !f.IsEmpty ? f : null;

    /// <summary>A rating made here, stamped now. No RPE and a blank note clear it.</summary>
    public void Set(string id, int? rpe, string? note)
    {
        _all[id] = Normalize(rpe, note, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Save();
    }

    public void Remove(string id)
    {
        if (_all.Remove(id)) Save();
    }

    public void Clear()
    {
        _all.Clear();
        File.Delete(_path);
        Version++;
    }

    /// <summary>Takes a rating from the account when this ride has none or it is newer than the one here.</summary>
    public bool Apply(string id, Feel f)
    {
        if (_all.TryGetValue(id, out var row) && f.Updated <= row.Updated) return false;
        _all[id] = f;
        Save();
        return true;
    }

    /// <summary>A trimmed note, never null; an RPE outside 1–10 counts as none.</summary>
    public static Feel Normalize(int? rpe, string? note, long updated) =>
        new(rpe is >= 1 and <= 10 ? rpe : null, (note ?? "").Trim(), updated);

    private static readonly string[] Words = ["Very easy", "Easy", "Moderate", "Somewhat hard", "Hard", "Harder",
        "Very hard", "Very, very hard", "Extremely hard", "Maximum effort"];

    /// <summary>For example "7/10 – Very hard".</summary>
    public static string Describe(int rpe) => $"{rpe}/10 – {L.T(Words[rpe - 1])}";

    private void Save()
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(_all));
        Version++;
    }

    /// <summary>
    /// The RPE scale and a note for one ride. A chip saves at once and the note when it loses focus;
    /// each save is tracked and synced.
    /// </summary>
    public static UIElement Editor(string rideId, bool afterRide)
    {
        var feel = Core.Feels.Of(rideId);
        int? rpe = feel?.Rpe;
        var note = new TextBox { Text = feel?.Note ?? "", Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
        var scale = new WrapPanel();
        void Save()
        {
            Core.Feels.Set(rideId, rpe, note.Text);
            Core.Account.Events.Track("feel_saved");
            Core.RequestSync();
        }
        void Fill()
        {
            scale.Children.Clear();
            for (int i = 1; i <= 10; i++)
            {
                int value = i;
                scale.Children.Add(Ui.Chip(value.ToString(), rpe == value, () => { rpe = value; Fill(); Save(); }));
            }
        }
        Fill();
        note.LostFocus += (_, _) => { if (note.Text.Trim() != (Core.Feels.Of(rideId)?.Note ?? "")) Save(); };
        var editor = Ui.Col(6,
            Ui.Text(L.T("How hard was it?"), 15, true),
            Ui.Muted(L.T("1 very easy … 10 maximum"), 12.5),
            scale,
            Ui.Muted(L.T("Note (optional), e.g. knee hurt"), 12.5),
            note,
            afterRide ? Ui.Muted(L.T("You can skip this and add it later in History."), 12.5) : null);
        // In History the editor sits in a card that opens and closes on a click.
        editor.MouseLeftButtonUp += (_, args) => args.Handled = true;
        return editor;
    }
}

/*
 * Lists stored rides as clickable cards in the order `Core.History.Rides` gives them, each showing
 * its date, source, duration, load and optional felt effort. Clicking a card toggles `_expanded`.
 * The one expanded card also gets details, a feel editor, a Strava upload control and a Delete
 * button. `Signature` combines the history and feel versions, the expanded id and the profile
 * update markers, which are the values `Build` reads. `Delete` asks for confirmation, collapses
 * the card, removes the ride and its feel entry, then requests a sync.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace FtpBuilder;

/// <summary>Past rides – open a record to inspect it or delete it.</summary>
public sealed class HistoryPage : AppPage
{
    /// <summary>
    /// Id of the single expanded ride, or null when every card is collapsed; at most one ride is
    /// open because a click replaces the value.
    /// </summary>
    private string? _expanded;

    /// <summary>
    /// Includes `_expanded`, so clicking a card changes the string. Both profile markers are
    /// included because run load and ride details depend on the profile.
    /// </summary>
    protected override string Signature()
        => $"{Core.History.Version}|{_expanded}|{Core.Feels.Version}|{Core.Settings.RunProfileUpdated}|{Core.Settings.ProfileUpdated}";

    protected override UIElement Build()
    {
        var box = Ui.Col(12, Ui.Title(L.T("History")));
        if (Core.History.Rides.Count == 0)
        {
            Ui.Add(box, Ui.Text(L.T("No rides yet. Finished rides will appear here."), 14), 12);
            return box;
        }

        foreach (var ride in Core.History.Rides)
        {
            var summary = ride.Summary;
            var expanded = _expanded == ride.Id;
            // "g" gives short date plus short time. When the language is "auto" the system culture
            // formats it, otherwise the app's chosen culture.
            var when = DateTimeOffset.FromUnixTimeSeconds(ride.StartEpoch).LocalDateTime
                .ToString("g", L.Language == "auto" ? System.Globalization.CultureInfo.CurrentCulture : L.Culture);
            var run = ride.Sport == "run";
            var profile = Core.Settings.Profile;
            // Load is only computed for runs. `Score` can return null, which the line below shows
            // as "—".
            int? runTss = run
                ? RunLoad.Score(summary.Seconds, ride.PaceSecondsPerKm, ride.GradePercent, summary.AvgHr, profile.RunProfile,
                    profile.MaxHr, profile.RestingHr)?.Load
                : null;
            // Rides use the TSS stored in the summary, while runs use the freshly computed
            // `runTss` together with pace.
            var load = !run
                ? L.T("{0}  •  {1} W avg  •  TSS {2}", Ui.Time(summary.Seconds), summary.AvgPower, summary.Tss)
                : $"{Ui.Time(summary.Seconds)}  •  {L.T("Pace: {0} min/km", RunLoad.PaceText(ride.PaceSecondsPerKm))}  •  TSS {runTss?.ToString() ?? "—"}";

            // Only the default title "Run" is translated; custom titles stay as typed.
            var title = run
                ? "🏃 " + (ride.Title == "Run" ? L.T("Run") : ride.Title)
                : ride.Title;
            var card = Ui.Col(6,
                Ui.Text(title, 16, bold: true),
                Ui.Muted($"{when}  •  {ActivityLog.SourceName(ride)}", 12.5),
                Ui.Text(load + (ride.Uploaded ? L.T("  •  on Strava ✓") : ""), 14),
                Core.Feels.Of(ride.Id)?.Rpe is int rpe ? Ui.Muted(L.T("How it felt: {0}", FeelRepo.Describe(rpe)), 12.5) : null);

            if (expanded)
            {
                // Only the expanded card sets `Update`, so the page refreshes the upload status of
                // that one ride.
                var (uploadCard, uploadRefresh) = AppPage.StravaUpload(ride.Id);
                Update = uploadRefresh;
                Ui.Add(card, new Border { Height = 1, Background = Theme.Line }, 10);
                if (run)
                {
                    Ui.Add(card, Ui.Table(
                        (L.T("Distance"), $"{summary.DistanceKm:0.00} km"),
                        (L.T("Heart rate"), summary.AvgHr is int runHr ? $"{runHr} bpm" : "—")), 10);
                }
                else
                {
                    Ui.Add(card, Ui.IntervalDetails(summary.Intervals), 10);
                    Ui.Add(card, Ui.SummaryTable(summary), 10);
                    Ui.Add(card, Zones.RideBars(summary), 14);
                }
                Ui.Add(card, FeelRepo.Editor(ride.Id, false), 14);
                Ui.Add(card, Ui.Row(12, uploadCard, Ui.Btn(L.T("Delete"), () => Delete(ride))), 12);
            }

            var tile = Ui.Card(card, 16);
            tile.MaxWidth = 760;
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            tile.MinWidth = 520;
            tile.Cursor = Cursors.Hand;
            // `expanded` is captured at build time: clicking the open card stores null and
            // collapses it, clicking another stores its id and closes the previous one.
            tile.MouseLeftButtonUp += (_, _) => _expanded = expanded ? null : ride.Id;
            Ui.Add(box, tile, 12);
        }
        return box;
    }

    private void Delete(RideRecord ride)
    {
        var onStrava = ride.Uploaded
            ? L.T(" The copy on Strava stays.") : "";
        if (MessageBox.Show(L.T("“{0}” will be removed from your account and all your devices. This cannot be undone.", ride.Title) + onStrava,
                L.T("Delete this ride?"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // The expansion is cleared before deleting so `_expanded` does not keep the id of a
        // removed ride; the feel entry is removed next, then a sync is requested.
        _expanded = null;
        Core.History.Delete(ride);
        Core.Feels.Remove(ride.Id);
        Core.RequestSync();
    }
}

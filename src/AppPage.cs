using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

/// <summary>
/// A page of the main window. The window calls Refresh on every tick: the tree is built again only when
/// Signature (or the language) changed, and Update refreshes the live values in between.
/// </summary>
public abstract class AppPage : UserControl
{
    private string? _shown;

    /// <summary>A cheap key of everything the built tree shows.</summary>
    protected abstract string Signature();
    protected abstract UIElement Build();
    /// <summary>Cheap in-place refresh of the built tree; each Build sets its own.</summary>
    protected Action? Update { get; set; }

    public void Refresh()
    {
        var key = Signature() + "|" + L.Version;
        if (key != _shown)
        {
            // Stored before Build, so a Build that throws is not retried on every tick.
            _shown = key;
            Update = null;
            Content = Build();
        }
        Update?.Invoke();
    }

    /// <summary>
    /// The Strava state of one ride, and its refresh. The ride is looked up by id each time, because an upload
    /// replaces the record; the card is redrawn only when the state changes.
    /// </summary>
    public static (UIElement Card, Action Refresh) StravaUpload(string? rideId)
    {
        var host = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        string? shown = null;
        void Refresh()
        {
            var ride = Core.History.Rides.FirstOrDefault(r => r.Id == rideId);
            var state = ride is null ? "" : ride.Remote ? "remote" : ride.Uploaded ? "uploaded" + ride.StravaActivityId
                : Core.UploadingId == rideId ? "uploading" : Core.Strava.IsConnected ? "upload" : "";
            if (state == shown) return;
            shown = state;
            host.Content = state switch
            {
                "" => null,
                "remote" => Ui.Muted(L.T("Recorded on another device"), 13),
                "uploading" => new Button { Content = L.T("Uploading…"), IsEnabled = false },
                "upload" => Ui.Btn(L.T("Upload to Strava"), () => Core.UploadRide(ride!), true),
                _ => Ui.Row(12, Ui.Text(L.T("Uploaded to Strava ✓"), 14), ride!.StravaActivityId is { } id ? Ui.ViewOnStrava(id) : null!),
            };
        }
        Refresh();
        return (host, Refresh);
    }
}

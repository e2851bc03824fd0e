/*
 * Builds the devices page from the current state of Core.Ble as a column of cards, one per Role
 * value, with an error line above them when a scan error exists. Each connected role gets status
 * and readings text blocks that start empty. Closures that fill them are collected in a list, and
 * the Update delegate set at the end runs them all, so readings can refresh without rebuilding the
 * cards.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FtpBuilder;

/// DevicesPage lets the rider connect Bluetooth sensors role by role, so
/// several sensors can be connected at the same time.
public sealed class DevicesPage : AppPage
{
    protected override string Signature()
    {
        return Core.Ble.Version.ToString();
    }

    protected override UIElement Build()
    {
        var ble = Core.Ble;
        // Holds one refresh closure per connected role; roles with no link add nothing.
        var updates = new List<System.Action>();

        var col = Ui.Col(14,
            Ui.Title(L.T("Devices")),
            Ui.Muted(L.T("The trainer also reports power and cadence. Connect a separate power meter only if you want it to be the power source instead."), 13));
        if (ble.ScanError is not null)
        {
            Ui.Add(col, Ui.Text(L.Dynamic(ble.ScanError), 14, false, Theme.Error), 14);
        }
        foreach (var role in System.Enum.GetValues<Role>())
        {
            // When the role has no entry, link stays null and the card shows "Not connected".
            ble.Links.TryGetValue(role, out var link);
            var scanning = ble.ScanRole == role;

            var panel = Ui.Col(8, Ui.Heading(RoleInfo.Label(role)));
            if (link is null)
            {
                Ui.Add(panel, Ui.Text(L.T("Not connected"), 14), 8);
            }
            else
            {
                // Both blocks start empty and get their text only when Update runs.
                var status = Ui.Muted("", 13);
                var values = Ui.Text("", 14);
                Ui.Add(panel, Ui.Text(link.Name, 15, true), 8);
                Ui.Add(panel, status, 4);
                Ui.Add(panel, values, 4);
                updates.Add(() =>
                {
                    status.Text = L.Dynamic(link.Status);
                    var parts = new List<string>();
                    if (link.Connected)
                    {
                        // Example: Power 210 and Cadence 88 give "210 W   •   88 rpm"; while
                        // disconnected, parts stays empty and the readings line collapses.
                        if (link.Power is { } power) parts.Add($"{power} W");
                        if (link.Cadence is { } cadence) parts.Add($"{cadence} rpm");
                        if (link.HeartRate is { } heartRate) parts.Add($"{heartRate} bpm");
                    }
                    values.Text = string.Join("   •   ", parts);
                    values.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                });
            }
            // While this role is scanning, only Stop searching shows; otherwise the search
            // button's last argument is true only when no link exists.
            Ui.Add(panel, Ui.Row(10,
                scanning ? Ui.Btn(L.T("Stop searching"), ble.StopScan, false)
                    : Ui.Btn(link is null ? L.T("Search") : L.T("Change"), () => ble.StartScan(role), link is null),
                link is not null ? Ui.Btn(L.T("Disconnect"), () => ble.Disconnect(role), false) : null), 10);

            if (scanning)
            {
                Ui.Add(panel, new Border { Height = 1, Background = Theme.Line }, 10);
                if (ble.Found.Count == 0)
                {
                    Ui.Add(panel, Ui.Muted(L.T("Searching… Turn the pedals to wake the device."), 13), 8);
                }
                // The device list reflects Found as it was at build time; each button connects
                // that device to this role.
                foreach (var found in ble.Found)
                {
                    var button = new Button
                    {
                        Content = $"{found.Name}      {found.Rssi} dBm",
                        Style = (Style)Application.Current.FindResource("Nav"),
                        Background = Theme.Line,
                    };
                    button.Click += (_, _) => ble.Connect(role, found);
                    Ui.Add(panel, button, 6);
                }
            }

            var card = Ui.Card(panel, 18);
            card.MaxWidth = 640;
            card.HorizontalAlignment = HorizontalAlignment.Left;
            card.MinWidth = 480;
            Ui.Add(col, card, 14);
        }

        // Update runs the closures in the order the roles were built.
        Update = () =>
        {
            foreach (var update in updates)
            {
                update();
            }
        };
        return col;
    }
}

/*
 * Scans Bluetooth LE advertisements for one role at a time, lists the devices whose advertised
 * services fit that role, and keeps one BleLink per role, saving the chosen device in settings.
 * Watcher events arrive through the UI dispatcher, where each handler first checks that its
 * watcher is still the current one before touching shared state. A scan ends on the 20-second
 * timer, on StopScan, or when the watcher stops by itself. Most changes bump Version so pages can
 * poll it for redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace FtpBuilder;

/// <summary>
/// Name is the advertised name, or the formatted address while no name has been seen.
/// </summary>
public sealed record FoundDevice(ulong Address, string Name, int Rssi);

// Discovery (BLE), one live link per connected device, and saved devices that
// reconnect on their own.
public sealed class BleManager
{
    private readonly Settings _settings;
    /// <summary>
    /// Read when the object is built, so a WPF Application must already exist at that point.
    /// </summary>
    private readonly Dispatcher _ui = Application.Current.Dispatcher;
    private readonly DispatcherTimer _scanTimeout = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Merges advertisements per address: the last non-empty name, whether any packet matched the
    /// role, and the latest RSSI.
    /// </summary>
    private readonly Dictionary<ulong, (string Name, bool Matches, int Rssi)> _seen = new();
    private BluetoothLEAdvertisementWatcher? _watcher;

    /// <summary>Role being discovered right now; null when not scanning.</summary>
    public Role? ScanRole { get; private set; }
    public string? ScanError { get; private set; }
    public Dictionary<Role, BleLink> Links { get; } = new();
    public List<FoundDevice> Found { get; } = new();
    /// <summary>Bumps whenever anything changes.</summary>
    public int Version { get; private set; }

    public BleManager(Settings settings)
    {
        _settings = settings;
        _scanTimeout.Tick += (_, _) => StopScan();
    }

    /// <summary>
    /// Returns null for a link that exists but is not connected, so the metrics below fall through
    /// to the next role or to null.
    /// </summary>
    private BleLink? Live(Role role) => Links.TryGetValue(role, out var link) && link.Connected ? link : null;

    public BleLink? Trainer => Links.GetValueOrDefault(Role.Trainer);

    // Metrics resolve each value from the first connected device that has it.
    public int? Power => Live(Role.Power)?.Power ?? Live(Role.Trainer)?.Power;
    public int? Cadence => Live(Role.Power)?.Cadence ?? Live(Role.Trainer)?.Cadence;
    public int? HeartRate => Live(Role.HeartRate)?.HeartRate;
    public double? SpeedKmh => Live(Role.Trainer)?.SpeedKmh;
    /// <summary>
    /// Known power decides alone: Power 8 with Cadence 70 gives false; cadence is used only when
    /// power is null.
    /// </summary>
    public bool? Pedaling => Power is { } p ? p >= 10 : Cadence is { } c ? c > 0 : null;

    public void StartScan(Role role)
    {
        // StopScan clears _watcher first, so the old watcher's late Stopped handler sees a
        // different watcher and leaves the new scan's state alone.
        StopScan();
        Found.Clear();
        _seen.Clear();
        ScanError = null;
        var wanted = RoleInfo.Services(role);

        // Match on the role's own services; the name may arrive in another
        // advertisement from the same address.
        var watcher = new BluetoothLEAdvertisementWatcher
            { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            // These values are copied out of the event args before the hop to the UI thread, where
            // _seen and Found are changed.
            var address = args.BluetoothAddress;
            var name = args.Advertisement.LocalName;
            bool matches = args.Advertisement.ServiceUuids.Any(u => wanted.Contains(u));
            var rssi = args.RawSignalStrengthInDBm;
            _ui.BeginInvoke(() => OnAdvertisement(watcher, address, name, matches, rssi));
        };
        watcher.Stopped += (_, args) =>
        {
            var error = args.Error;
            _ui.BeginInvoke(() =>
            {
                if (_watcher != watcher) return; // a newer scan replaced this one
                if (error != BluetoothError.Success)
                    ScanError = "Bluetooth is not available. Turn it on in Windows settings and try again.";
                _watcher = null;
                ScanRole = null;
                _scanTimeout.Stop();
                Version++;
            });
        };
        try
        {
            watcher.Start();
        }
        catch (Exception)
        {
            ScanError = "Bluetooth is not available. Turn it on in Windows settings and try again.";
            Version++;
            return;
        }
        _watcher = watcher;
        ScanRole = role;
        _scanTimeout.Start();
        Version++;
    }

    private void OnAdvertisement(BluetoothLEAdvertisementWatcher source, ulong address, string? name, bool matches, int rssi)
    {
        if (_watcher != source) return; // late event from a scan that already stopped
        _seen.TryGetValue(address, out var prev);
        // A missing entry yields (null, false, 0). A nameless matching packet stores (null, true),
        // and a later named packet from the same address that does not match gives ("Trainer",
        // true).
        _seen[address] = (string.IsNullOrEmpty(name) ? prev.Name : name, prev.Matches || matches, rssi);
        if (!_seen[address].Matches) return;
        var displayName = string.IsNullOrEmpty(_seen[address].Name) ? FormatAddress(address) : _seen[address].Name;
        var index = Found.FindIndex(f => f.Address == address);
        if (index < 0)
        {
            Found.Add(new FoundDevice(address, displayName, rssi));
            Version++;
        }
        else if (Found[index].Name != displayName)
        {
            Found[index] = new FoundDevice(address, displayName, rssi);
            Version++;
        }
    }

    /// <summary>
    /// Six bytes, most significant first: 0x0A0B0C0D0E0F gives "0A:0B:0C:0D:0E:0F".
    /// </summary>
    private static string FormatAddress(ulong address) =>
        string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    public void StopScan()
    {
        _scanTimeout.Stop();
        var watcher = _watcher;
        _watcher = null;
        if (ScanRole is not null) { ScanRole = null; Version++; }
        // Errors from stopping are swallowed; the scan state has already been cleared above.
        try { watcher?.Stop(); } catch { }
    }

    /// <summary>Pick a device from a scan: switch the role to it and remember it.</summary>
    public void Connect(Role role, FoundDevice device)
    {
        StopScan();
        // Closing the old link keeps one link per role.
        if (Links.Remove(role, out var old)) old.Close();
        var link = new BleLink(device.Address, device.Name, role);
        Links[role] = link;
        link.Connect();
        _settings.Devices[RoleInfo.Key(role)] = new SavedDevice { Address = device.Address, Name = device.Name };
        _settings.Save();
        Version++;
    }

    public void Disconnect(Role role)
    {
        if (Links.Remove(role, out var link)) link.Close();
        // Dropping the saved entry keeps ReconnectSaved from bringing the device back.
        _settings.Devices.Remove(RoleInfo.Key(role));
        _settings.Save();
        Version++;
    }

    /// <summary>Start a connection (which also reconnects) for each saved device.</summary>
    public void ReconnectSaved()
    {
        foreach (var role in Enum.GetValues<Role>())
        {
            if (Links.ContainsKey(role)) continue;
            // Roles that already have a link, and saved entries with address 0, are skipped.
            if (!_settings.Devices.TryGetValue(RoleInfo.Key(role), out var saved) || saved.Address == 0) continue;
            var link = new BleLink(saved.Address, saved.Name, role);
            Links[role] = link;
            link.Connect();
        }
        Version++;
    }

    public void CloseAll()
    {
        StopScan();
        // Saved devices are kept, so a later ReconnectSaved restores them. Version is not bumped
        // here.
        foreach (var link in Links.Values) link.Close();
        Links.Clear();
    }
}

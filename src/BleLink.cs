/*
 * Connects to one Bluetooth LE fitness device by address, subscribes to its heart-rate,
 * cycling-power and FTMS indoor-bike measurements, and, where the device offers an FTMS or Wahoo
 * control point, sends target power to it. Connect finds the device and opens a GATT session, then
 * SetupAsync discovers services and subscribes through SubscribeAsync. Setup runs again when the
 * link comes back or when the five-second watchdog sees no data. Device callbacks are marshalled
 * onto the WPF dispatcher, where all parsing and state changes happen. Target power is written by
 * a single pump loop that always sends the latest wanted value, and Close releases everything and
 * stops further work.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace FtpBuilder;

/// <summary>
/// Exposes the latest decoded readings and a Status text that logs each change. Close must be
/// called to stop the watchdog and release the device.
/// </summary>
public sealed class BleLink
{
    private BluetoothLEDevice? _device;
    private GattSession? _session;
    private List<GattDeviceService> _services = new();
    /// <summary>
    /// Characteristics whose ValueChanged handler is attached and whose notification or indication
    /// was enabled, so they can be detached before a new setup or on Close.
    /// </summary>
    private readonly List<GattCharacteristic> _subscribed = new();
    private GattCharacteristic? _controlPoint;
    private ControlMode _mode = ControlMode.None;

    /// <summary>
    /// Set by Close and checked after every await and in every dispatched callback, so work
    /// finishing after Close does nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Guards SetupAsync against running twice at once, for example from a reconnect event and the
    /// watchdog.
    /// </summary>
    private bool _settingUp;
    private bool _pumping;
    /// <summary>
    /// For FTMS, true once Request Control has been written. Wahoo mode sets it right after its
    /// take-control write.
    /// </summary>
    private bool _hasControl;
    private int _controlRetries;
    /// <summary>
    /// The target power asked for, which is null when none is wanted. _sent is the last target
    /// written successfully, and resetting it to null forces a resend.
    /// </summary>
    private int? _wanted;
    private int? _sent;
    /// <summary>
    /// -1 means no previous crank sample, so the first sample only sets the baseline for the
    /// cadence difference.
    /// </summary>
    private int _lastCrankRevs = -1;
    private int _lastCrankTime = -1;
    /// <summary>
    /// Time of the last crank sample that showed movement, used to drop cadence to zero after 2.5 s
    /// without new revolutions.
    /// </summary>
    private DateTime _lastCrankChange;

    private readonly Role _role;
    private readonly System.Windows.Threading.Dispatcher _ui = System.Windows.Application.Current.Dispatcher;
    /// <summary>
    /// Ticks every 5 s on the UI thread and calls Watch, which decides whether setup is repeated.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _watchdog = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// True when the role's measurement subscription succeeded: heart rate for a heart-rate link,
    /// otherwise power or indoor-bike data.
    /// </summary>
    private bool _dataSubscribed;
    /// <summary>
    /// Last reason a characteristic lookup or subscription failed, appended to the status when no
    /// data is subscribed.
    /// </summary>
    private string _failure = "";
    private DateTime _lastData;
    private DateTime _lastSetup;
    /// <summary>
    /// Compared by value in OnValueChanged, so the first measurement after setup changes this
    /// status to "Connected".
    /// </summary>
    private const string WaitingForData = "Connected – waiting for data…";

    public string Name { get; }
    public ulong Address { get; }
    public bool Connected { get; private set; }
    private string _status = "Connecting…";
    public string Status
    {
        get => _status;
        private set
        {
            if (value == _status) return;
            _status = value;
            Log("status: " + value);
        }
    }
    public int? Power { get; private set; }
    public int? Cadence { get; private set; }
    public int? HeartRate { get; private set; }
    public double? SpeedKmh { get; private set; }
    public bool CanControl { get; private set; }

    /// <summary>
    /// The watchdog starts at construction, but it does nothing until a device exists.
    /// </summary>
    public BleLink(ulong address, string name, Role role)
    {
        Address = address;
        Name = name;
        _role = role;
        _watchdog.Tick += (_, _) => Watch();
        _watchdog.Start();
    }

    /// <summary>Finds the device, sets up the connection and keeps it up.</summary>
    public async void Connect()
    {
        try
        {
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(Address);
            // A device or session that arrives after Close is released here, as Close would have.
            if (_closed) { _device?.Dispose(); _device = null; return; }
            if (_device is null)
            {
                Status = "Device not found – search again";
                return;
            }

            _device.ConnectionStatusChanged += OnConnectionStatusChanged;
            _session = await GattSession.FromDeviceIdAsync(_device.BluetoothDeviceId);
            if (_closed) { _session.Dispose(); _session = null; return; }
            // Asks Windows to keep the link up and reconnect, which raises ConnectionStatusChanged
            // and leads to a new setup.
            _session.MaintainConnection = true;
            await SetupAsync();
        }
        catch (Exception ex)
        {
            Status = "Connection failed: " + ex.Message;
        }
    }

    public void Close()
    {
        _closed = true;
        _watchdog.Stop();
        foreach (var c in _subscribed) c.ValueChanged -= OnValueChanged;
        _subscribed.Clear();
        foreach (var s in _services) s.Dispose();
        _services.Clear();
        if (_device is not null) _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _session?.Dispose();
        _device?.Dispose();
        _session = null;
        _device = null;
        ResetState();
        Status = "Disconnected";
    }

    private void ResetState()
    {
        Connected = false;
        CanControl = false;
        Power = Cadence = HeartRate = null;
        SpeedKmh = null;
        _hasControl = false;
        _sent = null;
        _controlPoint = null;
        _mode = ControlMode.None;
        _lastCrankRevs = -1;
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // Reads the status on the event thread before marshalling, so the handler acts on the
        // state reported with this event.
        var status = sender.ConnectionStatus;
        _ui.BeginInvoke(async () =>
        {
            if (_closed) return;
            if (status == BluetoothConnectionStatus.Disconnected)
            {
                // Reports an error event only when a trainer that was set up drops during a
                // running or paused ride.
                if (Connected && _role == Role.Trainer &&
                    (Core.Engine.State is RideState.Running or RideState.Paused))
                {
                    Core.Account.Events.Track("error",
                        new { where = "bluetooth", code = "trainer_disconnected" });
                }
                ResetState();
                Status = "Connection lost – waiting to reconnect…";
            }
            else if (!Connected && !_settingUp)
            {
                await SetupAsync();
            }
        });
    }

    private async Task SetupAsync()
    {
        if (_settingUp || _closed || _device is null) return;
        _settingUp = true;
        try
        {
            Status = "Discovering services…";
            _lastSetup = DateTime.UtcNow;
            // Uncached discovery so services are read from the device after a reconnect and not
            // from a stale cache.
            var result = await _device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (_closed) return;
            if (result.Status != GattCommunicationStatus.Success)
            {
                Log($"services: {result.Status}");
                Status = "Device unreachable – waiting for it…";
                return;
            }

            Log("services: " + string.Join(", ", result.Services.Select(s => s.Uuid.ToString("D")[4..8])));
            // Old subscriptions and services are released before being replaced, so a repeated
            // setup does not leave duplicate handlers attached.
            foreach (var c in _subscribed) c.ValueChanged -= OnValueChanged;
            _subscribed.Clear();
            foreach (var s in _services) s.Dispose();
            _services = result.Services.ToList();
            _failure = "";

            var heartRate = await SubscribeAsync(Uuids.HrService, Uuids.HrMeasurement);
            var power = await SubscribeAsync(Uuids.PowerService, Uuids.PowerMeasurement);
            var bike = await SubscribeAsync(Uuids.FtmsService, Uuids.IndoorBikeData);

            // Example: a trainer that exposes only FTMS indoor-bike data gets power null and bike
            // set, so _dataSubscribed is true.
            _dataSubscribed = _role == Role.HeartRate
                ? heartRate is not null
                : power is not null || bike is not null;

            // Control: FTMS, otherwise Wahoo control through service 1818.
            _mode = ControlMode.None;
            // FTMS is tried first. The Wahoo characteristic under the cycling-power service is
            // used only when no FTMS control point subscribes.
            _controlPoint = await SubscribeAsync(Uuids.FtmsService, Uuids.FtmsControlPoint, indicate: true);
            if (_controlPoint is not null)
            {
                _mode = ControlMode.Ftms;
                // FTMS control is requested lazily by PumpAsync before the first target write.
                _hasControl = false;
            }
            else
            {
                _controlPoint = await SubscribeAsync(Uuids.PowerService, Uuids.WahooControl, indicate: true);
                if (_controlPoint is not null)
                {
                    _mode = ControlMode.Wahoo;
                    await WriteAsync([0x20, 0xEE, 0xFC]); // Wahoo: take control
                    _hasControl = true;
                }
            }

            if (_closed) return;
            CanControl = _mode != ControlMode.None;
            Connected = true;
            _lastData = DateTime.UtcNow;
            Status = !_dataSubscribed
                ? "Connected, but the device sends no data – trying again" +
                  (_failure.Length > 0 ? ": " + _failure : "")
                : _mode switch
                {
                    ControlMode.Ftms => "Connected (FTMS control)",
                    ControlMode.Wahoo => "Connected (Wahoo control)",
                    _ => WaitingForData
                };
            // After any setup, the wanted target is resent because the device may have lost it
            // across the reconnect.
            _sent = null;
            if (_wanted is not null) _ = PumpAsync();
        }
        catch (Exception ex)
        {
            Status = "Setup failed: " + ex.Message;
        }
        finally
        {
            _settingUp = false;
        }
    }

    /// <summary>
    /// Returns the subscribed characteristic, or null when the service is not present, the
    /// characteristic cannot be found in uncached or cached lookups, or enabling updates fails
    /// three times.
    /// </summary>
    private async Task<GattCharacteristic?> SubscribeAsync(Guid service, Guid characteristic, bool indicate = false)
    {
        var svc = _services.FirstOrDefault(s => s.Uuid == service);
        if (svc is null) return null;
        var result = await svc.GetCharacteristicsForUuidAsync(characteristic, BluetoothCacheMode.Uncached);
        if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
        {
            Log($"characteristic {characteristic:D}: {result.Status}, trying the cached list");
            result = await svc.GetCharacteristicsForUuidAsync(characteristic, BluetoothCacheMode.Cached);
        }
        if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
        {
            _failure = $"{result.Status}";
            Log($"characteristic {characteristic:D} not available: {result.Status}");
            return null;
        }

        var ch = result.Characteristics[0];
        // Indications are used when asked for or when the characteristic cannot notify.
        var desc = indicate || !ch.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)
            ? GattClientCharacteristicConfigurationDescriptorValue.Indicate
            : GattClientCharacteristicConfigurationDescriptorValue.Notify;
        // The handler is attached before the descriptor write so values sent right after
        // subscribing are not missed. It is removed again if all attempts fail.
        ch.ValueChanged += OnValueChanged;
        for (var attempt = 1; attempt <= 3 && !_closed; attempt++)
        {
            try
            {
                var w = await ch.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(desc);
                if (w.Status == GattCommunicationStatus.Success)
                {
                    _subscribed.Add(ch);
                    Log($"subscribed to {characteristic:D} ({desc})");
                    return ch;
                }
                _failure = $"{w.Status}{(w.ProtocolError is { } pe ? $" 0x{pe:X2}" : "")}";
            }
            catch (Exception ex)
            {
                _failure = ex.Message;
            }
            Log($"subscribing to {characteristic:D} failed (attempt {attempt}): {_failure}");
            // Backs off 400, 800 and then 1200 ms between attempts.
            await Task.Delay(400 * attempt);
        }
        ch.ValueChanged -= OnValueChanged;
        return null;
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var uuid = sender.Uuid;
        // The buffer is copied to an array before leaving the callback thread.
        var data = args.CharacteristicValue.ToArray();
        _ui.BeginInvoke(() =>
        {
            if (_closed) return;
            _lastData = DateTime.UtcNow;
            if (Status == WaitingForData) Status = "Connected";
            if (uuid == Uuids.HrMeasurement) ParseHeartRate(data);
            else if (uuid == Uuids.PowerMeasurement) ParsePower(data);
            else if (uuid == Uuids.IndoorBikeData) ParseIndoorBike(data);
            else if (uuid == Uuids.FtmsControlPoint) ParseFtmsResponse(data);
        });
    }

    private void Watch()
    {
        if (_closed || _settingUp || _device is null) return;
        if (_device.ConnectionStatus != BluetoothConnectionStatus.Connected) return;
        // A power link that has subscribed is never set up again for silence, even if its data
        // stops.
        if (_role == Role.Power && _dataSubscribed) return;
        var silence = DateTime.UtcNow - _lastData;
        // With data subscribed, setup repeats only after 20 s of silence and at least 30 s since
        // the last setup. Without data, it repeats at most every 6 s.
        if (_dataSubscribed && silence < TimeSpan.FromSeconds(20)) return;
        // do not repeat a setup that has only just finished
        if (DateTime.UtcNow - _lastSetup < TimeSpan.FromSeconds(_dataSubscribed ? 30 : 6)) return;
        Log(_dataSubscribed
            ? $"no data for {silence.TotalSeconds:0} s, subscribing again"
            : "measurements not subscribed, trying again");
        _ = SetupAsync();
    }

    // ----- Control ---------------------------------------------------------

    private void Log(string text) => FtpBuilder.Log.Info($"Bluetooth [{_role}] {Name}: {text}");

    private async Task WriteAsync(byte[] data)
    {
        // Throws on a missing control point or a failed write. PumpAsync and Release catch these
        // exceptions.
        var result = await (_controlPoint ?? throw new InvalidOperationException("No control point"))
            .WriteValueWithResultAsync(data.AsBuffer());
        if (result.Status != GattCommunicationStatus.Success)
            throw new IOException("Write failed: " + result.Status);
    }

    public void SetTargetPower(int watts)
    {
        // Clamped to 0–2000 W. A repeated value that has already been sent causes no write.
        _wanted = Math.Clamp(watts, 0, 2000);
        if (_wanted != _sent) _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        // Only one pump loop runs. A later call just updates _wanted, and the running loop picks
        // it up on its next pass.
        if (_pumping) return;
        _pumping = true;
        try
        {
            while (!_closed && Connected && _controlPoint is not null)
            {
                // Stops when there is no target or the latest target has already been sent.
                // Otherwise it loops again, so a value changed during an await is still written.
                if (_wanted is not { } target || target == _sent) break;
                // Little-endian split, for example 250 W gives lo 0xFA and hi 0x00, and 300 W
                // gives lo 0x2C and hi 0x01.
                var lo = (byte)(target & 0xFF);
                var hi = (byte)((target >> 8) & 0xFF);
                if (_mode == ControlMode.Ftms)
                {
                    if (!_hasControl)
                    {
                        await WriteAsync([0x00]); // Request Control
                        _hasControl = true;
                    }
                    await WriteAsync([0x05, lo, hi]); // Set Target Power
                }
                else
                {
                    await WriteAsync([0x42, lo, hi]); // Wahoo: target power
                }
                // Recorded only after the write succeeded. On an exception, _sent keeps its old
                // value and a later call or setup resends.
                _sent = target;
            }
        }
        catch
        {
            // this usually ends the connection anyway; the next setup decides again
        }
        finally
        {
            _pumping = false;
        }
    }

    /// <summary>
    /// Clears the target first, so a pump loop that is running stops at its next check.
    /// </summary>
    public async void Release()
    {
        _wanted = null;
        _sent = null;
        if (_controlPoint is null || !Connected) return;
        try
        {
            if (_mode == ControlMode.Ftms)
            {
                _hasControl = false;
                await WriteAsync([0x01]); // Reset
            }
            else if (_mode == ControlMode.Wahoo)
            {
                await WriteAsync([0x41, 0x02]); // Wahoo: hand control back to the trainer
            }
        }
        catch
        {
        }
    }

    private void ParseFtmsResponse(byte[] v)
    {
        // Only FTMS response indications are handled. Byte 2 is the result, and the request opcode
        // in byte 1 is not checked.
        if (v.Length < 3 || v[0] != 0x80) return;
        if (v[2] == 0x01) // Success
        {
            _controlRetries = 0;
        }
        else if (v[2] == 0x05 && _controlRetries < 3) // Control no longer allowed – request it again
        {
            _controlRetries++;
            _hasControl = false;
            _sent = null;
            if (_wanted is not null) _ = PumpAsync();
        }
    }

    // ----- Decoding --------------------------------------------------------

    private static int U16(byte[] v, int i) => v[i] | (v[i + 1] << 8);
    /// <summary>
    /// Sign-extends the 16-bit value, so 0xFFFE becomes -2, which callers clamp to 0 W.
    /// </summary>
    private static int S16(byte[] v, int i) => (short)U16(v, i);

    private void ParseHeartRate(byte[] v)
    {
        if (v.Length < 2) return;
        bool is16 = (v[0] & 1) != 0;
        // Bit 0 of the flags selects a 16-bit value, for example bytes 0x01 0x2C 0x01 give 300. A
        // short packet falls back to the single byte.
        HeartRate = is16 && v.Length >= 3 ? U16(v, 1) : v[1];
    }

    private void ParsePower(byte[] v)
    {
        if (v.Length < 4) return;
        int flags = U16(v, 0);
        Power = Math.Max(0, S16(v, 2));
        int i = 4;
        // Skips the optional fields that come before crank data by their sizes of 1, 2 and 6
        // bytes, as the flags select them.
        if ((flags & 0x0001) != 0) i += 1;
        if ((flags & 0x0004) != 0) i += 2;
        if ((flags & 0x0010) != 0) i += 6;
        if ((flags & 0x0020) != 0 && v.Length >= i + 4) // Crank Revolution Data
        {
            int revs = U16(v, i), time = U16(v, i + 2);
            var now = DateTime.UtcNow;
            if (_lastCrankRevs >= 0)
            {
                // Masking handles the 16-bit counter wrap, for example revs going from 65535 to 1
                // gives (1 - 65535) & 0xFFFF = 2.
                int dRevs = (revs - _lastCrankRevs) & 0xFFFF;
                int dTime = (time - _lastCrankTime) & 0xFFFF; // 1/1024 s
                if (dRevs > 0 && dTime > 0)
                {
                    // Example: 2 revolutions over 2048 ticks give 2 * 60 * 1024 / 2048 = 60 rpm,
                    // capped at 250.
                    Cadence = Math.Clamp((int)(dRevs * 60.0 * 1024.0 / dTime), 0, 250);
                    _lastCrankChange = now;
                }
                else if ((now - _lastCrankChange).TotalMilliseconds > 2500)
                {
                    Cadence = 0;
                }
            }
            else
            {
                _lastCrankChange = now;
            }
            _lastCrankRevs = revs;
            _lastCrankTime = time;
        }
    }

    private void ParseIndoorBike(byte[] v)
    {
        if (v.Length < 2) return;
        int flags = U16(v, 0);
        int i = 2;
        // Bit 0 clear means instantaneous speed is present, in 0.01 km/h units, so 2550 gives 25.5
        // km/h.
        if ((flags & 0x0001) == 0) // More Data 0 → Speed present
        {
            if (v.Length >= i + 2) SpeedKmh = U16(v, i) / 100.0;
            // The offset advances even when the field is too short to read, so later fields keep
            // their flag-defined positions.
            i += 2;
        }
        if ((flags & 0x0002) != 0) i += 2; // average speed
        if ((flags & 0x0004) != 0) // cadence, 0.5 rpm
        {
            // The cadence unit is 0.5 rpm, so 180 gives 90 rpm with integer division. It and Power
            // share properties with ParsePower, and the latest packet of either kind wins.
            if (v.Length >= i + 2) Cadence = U16(v, i) / 2;
            i += 2;
        }
        if ((flags & 0x0008) != 0) i += 2; // average cadence
        if ((flags & 0x0010) != 0) i += 3; // distance
        if ((flags & 0x0020) != 0) i += 2; // resistance
        if ((flags & 0x0040) != 0 && v.Length >= i + 2) Power = Math.Max(0, S16(v, i));
    }

    /// <summary>
    /// Selects which byte format PumpAsync and Release write. None means CanControl is false.
    /// </summary>
    private enum ControlMode
    {
        None,
        Ftms,
        Wahoo
    }
}

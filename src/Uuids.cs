namespace FtpBuilder;

using Windows.Devices.Bluetooth;

/// <summary>
/// BLE service/characteristic UUIDs used to talk to sensors and trainers.
/// </summary>
public static class Uuids
{
    // Heart rate
    public static readonly Guid HrService = BluetoothUuidHelper.FromShortId(0x180D);
    public static readonly Guid HrMeasurement = BluetoothUuidHelper.FromShortId(0x2A37);

    // Cycling power
    public static readonly Guid PowerService = BluetoothUuidHelper.FromShortId(0x1818);
    public static readonly Guid PowerMeasurement = BluetoothUuidHelper.FromShortId(0x2A63);

    // FTMS (fitness machine)
    public static readonly Guid FtmsService = BluetoothUuidHelper.FromShortId(0x1826);
    public static readonly Guid IndoorBikeData = BluetoothUuidHelper.FromShortId(0x2AD2);
    /// <summary>
    /// Writes to this characteristic command the trainer, as opposed to IndoorBikeData, which
    /// carries its readings.
    /// </summary>
    public static readonly Guid FtmsControlPoint = BluetoothUuidHelper.FromShortId(0x2AD9);

    // Wahoo proprietary trainer control
    public static readonly Guid WahooControl = Guid.Parse("a026e005-0a7d-4ab3-97fa-f1500f9feb8b");
}

/// <summary>
/// Presentation helpers for <see cref="Role"/>.
/// </summary>
public static class RoleInfo
{
    /// <summary>
    /// The label is passed through L.T for display; persist Key instead, since the label text is
    /// not fixed.
    /// </summary>
    public static string Label(this Role r) => r switch
    {
        Role.Trainer => L.T("Trainer"),
        Role.Power => L.T("Power meter"),
        _ => L.T("Heart rate monitor"),
    };

    /// <summary>Stable key for config persistence.</summary>
    public static string Key(this Role r) => r switch
    {
        Role.Trainer => "trainer",
        Role.Power => "power",
        _ => "hr",
    };

    /// <summary>
    /// A trainer is matched by FTMS or by the cycling power service, so one that only reports power
    /// still appears as a trainer candidate. Any role other than Trainer or Power falls through to
    /// heart rate, here and in Label and Key.
    /// </summary>
    public static Guid[] Services(this Role r) => r switch
    {
        Role.Trainer => [Uuids.FtmsService, Uuids.PowerService],
        Role.Power => [Uuids.PowerService],
        _ => [Uuids.HrService],
    };
}

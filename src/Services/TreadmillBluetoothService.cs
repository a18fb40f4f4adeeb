/*
 * Owns the Bluetooth link to a WalkingPad treadmill. It scans for devices named WalkingPad that
 * advertise the treadmill service, connects to the selected one or reconnects at start to the id
 * kept in Preferences, and then subscribes to the notify characteristic. Notified frames are
 * chained one after another into WalkingPadDeviceService.ProcessData. Every command, and the
 * once-a-second status poll, goes out through Write on the write characteristic as a framed,
 * checksummed body, so nothing is sent until SubscribeToServices has found that characteristic.
 * Pages follow StateHasChanged and read the public properties for scan, connection and error
 * state.
 */
using BLE.Client.Helpers;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using UnitsNet;

namespace WalkingPadRemote.Services;

// Finds and connects the WalkingPad, writes its commands and hands what it notifies to the
// device service (../shared/walkingpad-protocol.md)
public class TreadmillBluetoothService
{
    /// <summary>
    /// The service a scan filters on and whose characteristics SubscribeToServices looks up; fe01
    /// is subscribed for frames from the treadmill and fe02 takes the commands.
    /// </summary>
    private static readonly Guid TreadmillServiceId = new("0000fe00-0000-1000-8000-00805f9b34fb");
    private static readonly Guid NotifyCharacteristicId = new("0000fe01-0000-1000-8000-00805f9b34fb");
    private static readonly Guid WriteCharacteristicId = new("0000fe02-0000-1000-8000-00805f9b34fb");

    private readonly IPlatformHelpers _platformHelpers;
    private readonly WalkingPadDeviceService _device;
    private readonly SettingsService _settings;

    public event Func<Task>? StateHasChanged;

    public IBluetoothLE Ble => Plugin.BLE.CrossBluetoothLE.Current;
    public IAdapter Adapter => Plugin.BLE.CrossBluetoothLE.Current.Adapter;

    public bool IsAutoConnectScan { get; set; }
    public bool ScanningHadError { get; set; }
    /// <summary>
    /// Holds each WalkingPad found, without repeats; SelectedDeviceId names the one ConnectToDevice
    /// will use.
    /// </summary>
    public List<IDevice> Devices { get; set; } = new List<IDevice>();
    public Guid SelectedDeviceId { get; set; } = Guid.Empty;
    public IDevice? ConnectedDevice { get; set; }

    public bool IsConnectingToDevice { get; set; }
    public string Error { get; set; } = string.Empty;

    public ICharacteristic? NotifyCharacteristic { get; set; }
    public ICharacteristic? WriteCharacteristic { get; set; }

    public Timer? StatusTimer { get; set; }
    /// <summary>
    /// The last queued ProcessData call; every notified frame is chained after it.
    /// </summary>
    private Task _processing = Task.CompletedTask;

    public TreadmillBluetoothService(IPlatformHelpers platformHelpers, WalkingPadDeviceService device, SettingsService settings)
    {
        _platformHelpers = platformHelpers;
        _device = device;
        _settings = settings;

        // Attached before any scan, so devices reported by the first scan are not missed.
        Adapter.DeviceDiscovered += OnBluetoothDeviceDiscovered;

        // Not awaited, so construction returns before the reconnect finishes; the call does
        // nothing when no treadmill id is saved.
        Task.Run(AttemptDirectConnection);
        // Ask the treadmill for its status about once a second
        StatusTimer = new Timer(async x =>
        {
            // The timer callbacks can overlap a slow write; a poll made before the write
            // characteristic is found is dropped by Write.
            if (ConnectedDevice?.State == DeviceState.Connected)
                await Write(0xA2, 0x00, 0x00);
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void OnBluetoothDeviceDiscovered(object? o, DeviceEventArgs args)
    {
        var device = args.Device;
        // A device already listed is skipped, so one reported again, or already added by
        // AttemptDirectConnection, is not listed twice.
        if (device is null || device.Id == Guid.Empty || Devices.Contains(device))
            return;

        // A null name fails this test too, since null?.StartsWith gives null, which is not true.
        if (device.Name?.StartsWith("WalkingPad") != true)
            return;

        // The first WalkingPad found becomes the selection, so ConnectToDevice has a target before
        // anything is chosen.
        if (SelectedDeviceId == Guid.Empty)
            SelectedDeviceId = device.Id;

        Devices.Add(device);

        // Raised on the thread pool so the adapter's discovery event is not held up by page
        // handlers.
        Task.Run(InvokeStateHasChanged);
    }

    public async Task InvokeStateHasChanged()
    {
        if (StateHasChanged is not null)
            await StateHasChanged();
    }

    public async Task StartScan()
    {
        // Without permission no scan starts: Error is set and the settings screen is asked for.
        var permissions = await _platformHelpers.CheckAndRequestBluetoothPermissions();
        if (permissions != PermissionStatus.Granted)
        {
            Error = "Bluetooth Permissions Denied";
            AppInfo.ShowSettingsUI();
            return;
        }

        try
        {
            // Each scan starts from an empty list and no selection, so the first WalkingPad this
            // scan finds is selected.
            Devices.Clear();
            SelectedDeviceId = Guid.Empty;
            var scanFilterOptions = new ScanFilterOptions() { ServiceUuids = new[] { TreadmillServiceId } };

            // Scan for advertised devices, it will call the event "OnBluetoothDeviceDiscovered"
            await Adapter.StartScanningForDevicesAsync(scanFilterOptions);
            // Only records whether the last scan call threw; the exception itself goes to the
            // console, and pages learn of found devices through the discovery handler's
            // StateHasChanged.
            ScanningHadError = false;
        }
        catch (Exception ex)
        {
            ScanningHadError = true;
            Console.WriteLine(ex.ToString());
        }
    }

    public void ClearError()
    {
        Error = string.Empty;
    }

    // Reconnects at start to the treadmill last connected to
    public async Task AttemptDirectConnection()
    {
        var connectionId = Preferences.Get("TreadmillId", string.Empty);
        if (string.IsNullOrEmpty(connectionId))
            return;

        // Set while the reconnect runs and cleared afterwards whether it worked or not, so pages
        // can show the attempt.
        IsAutoConnectScan = true;
        await InvokeStateHasChanged();
        try
        {
            // A saved id that is not a GUID, or a device not in range, throws into the catch
            // below.
            var device = await Adapter.ConnectToKnownDeviceAsync(new Guid(connectionId));
            if (device.State == DeviceState.Connected)
            {
                ConnectedDevice = device;
                // Added so pages and ConnectToDevice find it by SelectedDeviceId even though no
                // scan ran.
                Devices.Add(device);
                SelectedDeviceId = device.Id;
                await SubscribeToServices();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
        IsAutoConnectScan = false;
        await InvokeStateHasChanged();
    }

    public async Task ConnectToDevice()
    {
        // First throws when no listed device has SelectedDeviceId, as before any scan finds one;
        // this is outside the try, so it reaches the caller and IsConnectingToDevice is never set.
        var device = Devices.First(x => x.Id == SelectedDeviceId);

        IsConnectingToDevice = true;
        await InvokeStateHasChanged();
        try
        {
            await Adapter.ConnectToDeviceAsync(device);
            ConnectedDevice = device;
            await SubscribeToServices();
        }
        catch (Exception ex)
        {
            // A failed connect shows as Error and leaves ConnectedDevice unchanged;
            // IsConnectingToDevice is reset below either way.
            Error = ex.Message;
        }

        IsConnectingToDevice = false;
        await InvokeStateHasChanged();
    }

    public async Task DisconnectFromDevice()
    {
        // Removed first, so even a disconnect that throws keeps the next start from reconnecting
        // to this treadmill.
        Preferences.Remove("TreadmillId");

        if (NotifyCharacteristic is not null)
            NotifyCharacteristic.ValueUpdated -= OnTreadmillCharacteristicValueUpdated;
        // Expects a connected device. NotifyCharacteristic is left set but unsubscribed; the next
        // SubscribeToServices replaces it.
        await Adapter.DisconnectDeviceAsync(ConnectedDevice!);

        ConnectedDevice = null;
        // With WriteCharacteristic cleared, Write sends nothing, so commands stop until the next
        // subscription, and with ConnectedDevice cleared the poll stops too.
        WriteCharacteristic = null;
        await InvokeStateHasChanged();
    }

    public async Task SubscribeToServices()
    {
        // Both callers set ConnectedDevice just before calling this.
        var services = await ConnectedDevice!.GetServicesAsync();
        var treadmillService = services.FirstOrDefault(x => x.Id == TreadmillServiceId);
        if (treadmillService is null)
        {
            Error = "No Treadmill Service Detected";
            return;
        }

        var characteristics = await treadmillService.GetCharacteristicsAsync();
        NotifyCharacteristic = characteristics.FirstOrDefault(x => x.Id == NotifyCharacteristicId);
        WriteCharacteristic = characteristics.FirstOrDefault(x => x.Id == WriteCharacteristicId);
        if (NotifyCharacteristic is null || WriteCharacteristic is null)
        {
            Error = "No Treadmill Controls Detected On Service";
            return;
        }

        // Removing before adding keeps a reconnect to the same characteristic from attaching the
        // handler twice, which would queue each frame twice.
        NotifyCharacteristic.ValueUpdated -= OnTreadmillCharacteristicValueUpdated;
        NotifyCharacteristic.ValueUpdated += OnTreadmillCharacteristicValueUpdated;
        await NotifyCharacteristic.StartUpdatesAsync();

        // Save the treadmill id for connections at start
        Preferences.Set("TreadmillId", ConnectedDevice.Id.ToString());

        // Ask for the settings, which tell the display units
        await WriteSettings(0x00, 0x00);
    }

    public void OnTreadmillCharacteristicValueUpdated(object? o, CharacteristicUpdatedEventArgs args)
    {
        // The frame is read when the event fires and captured for the queued call. ContinueWith
        // runs even after a faulted frame, so one failed ProcessData doesn't stop later frames,
        // and Unwrap makes the chain wait for ProcessData to finish, not just to start. The lock
        // keeps two events that arrive together from chaining onto the same tail.
        var bytes = args.Characteristic.Value;
        // One frame after the other, in the order they came
        lock (_device)
            _processing = _processing.ContinueWith(_ => _device.ProcessData(bytes)).Unwrap();
    }

    // -- Commands

    public Task Start() => Write(0xA2, 0x04, 0x01);

    /// <summary>
    /// The speed byte is tenths of km/h, rounded half to even: 6.0 km/h gives 60, and 3.25 km/h
    /// gives 32.5, which rounds to 32.
    /// </summary>
    public Task SetSpeed(Speed speed) => Write(0xA2, 0x01, (byte)Math.Round(speed.KilometersPerHour * 10));

    public Task SetSpeedMin() => SetSpeed(Speed.Zero);
    /// <summary>
    /// The named speeds are read from SettingsService on each call.
    /// </summary>
    public Task SetSpeedSlow() => SetSpeed(_settings.SlowSpeed);
    public Task SetSpeedMedium() => SetSpeed(_settings.MediumSpeed);
    public Task SetSpeedFast() => SetSpeed(_settings.FastSpeed);
    public Task SetSpeedMax() => SetSpeed(_settings.MaxSpeed);

    /// <summary>
    /// The mode byte matches DeviceMode: 0 auto, 1 manual, 2 sleep.
    /// </summary>
    public Task SetDeviceToAuto() => Write(0xA2, 0x02, 0x00);
    public Task SetDeviceToManual() => Write(0xA2, 0x02, 0x01);
    public Task SetDeviceToSleep() => Write(0xA2, 0x02, 0x02);

    /// <summary>
    /// Units are a settings write under key 0x08, with 0 for metric and 1 for imperial; any
    /// settings frame that comes back sets UnitType in WalkingPadDeviceService.
    /// </summary>
    public Task SetDeviceToMetric() => WriteSettings(0x08, 0x00);
    public Task SetDeviceToImperial() => WriteSettings(0x08, 0x01);

    /// <summary>
    /// A settings body is A6, the key, three zero bytes and the value; key 0 with value 0 is the
    /// request SubscribeToServices sends.
    /// </summary>
    private Task WriteSettings(byte key, byte value) => Write(0xA6, key, 0x00, 0x00, 0x00, value);

    // Frames are F7, the body, a checksum of the body, FD
    private async Task Write(params byte[] body)
    {
        // Nothing is sent, and no error raised, before SubscribeToServices finds the write
        // characteristic or after a disconnect.
        if (WriteCharacteristic is null)
            return;

        try
        {
            // The checksum is the byte sum of the body, kept to its low 8 bits: A2 02 01 sums to
            // A5, so set-to-manual goes out as F7 A2 02 01 A5 FD.
            await WriteCharacteristic.WriteAsync([0xF7, .. body, (byte)body.Sum(x => x), 0xFD]);
        }
        catch (Exception ex)
        {
            // Write failures, such as a dropped link, show as Error instead of reaching the
            // command's caller or the poll timer.
            Error = ex.Message;
            await InvokeStateHasChanged();
        }
    }
}

/*
 * Finds, connects to and reads a Bluetooth LE heart-rate monitor, exposing the latest beats per
 * minute in BPM. Scanning fills Devices through the adapter's discovery event. Connecting, whether
 * chosen by the user or by reconnecting to the id saved in preferences, ends in
 * SubscribeToServices, which hooks measurement notifications and saves the device id. Each
 * notification is parsed in OnHeartRateCharacteristicValueUpdated, and a timer keeps retrying the
 * saved device or reconnecting a dropped one. StateHasChanged is raised so subscribers can redraw
 * after these changes.
 */
using BLE.Client.Helpers;
using Plugin.BLE.Abstractions.EventArgs;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Plugin.BLE.Abstractions;

namespace WalkingPadRemote.Services;

public class HeartRateBluetoothService
{
    private readonly IPlatformHelpers _platformHelpers;


    public int BPM { get; set; }

    public event Func<Task>? StateHasChanged;

    public bool IsAutoConnectScan { get; set; }
    public bool ScanningHadError { get; set; }
    public List<Plugin.BLE.Abstractions.Contracts.IDevice> Devices { get; set; } = new List<Plugin.BLE.Abstractions.Contracts.IDevice>();
    public Guid SelectedDeviceId { get; set; } = Guid.Empty;
    public Guid LastConnectedHeartRateId { get; set; } = Guid.Empty;
    public Plugin.BLE.Abstractions.Contracts.IDevice ConnectedDevice { get; set; }

    public bool IsConnectingToDevice { get; set; }
    public string Error { get; set; } = string.Empty;

    public Plugin.BLE.Abstractions.Contracts.ICharacteristic HeartRateCharacteristic { get; set; }

    public Timer? ConnectionStatusTimer { get; set; }
    public HeartRateBluetoothService(IPlatformHelpers platformHelpers)
    {
        _platformHelpers = platformHelpers;

        // The handler does no filtering of its own, so devices found by any scan on the shared
        // adapter reach it.
        Plugin.BLE.CrossBluetoothLE.Current.Adapter.DeviceDiscovered += OnBluetoothDeviceDiscovered;

        // Tries the saved monitor in the background so construction does not wait.
        Task.Run(AttemptDirectConnection);
        // First check after ten seconds, then every twenty.
        ConnectionStatusTimer = new Timer(async x =>
        {
            await MonitorConnection();
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20));
    }

    public void OnBluetoothDeviceDiscovered(object o, DeviceEventArgs args)
    {
        var device = args.Device;
        if (device is null)
            return;

        if (Devices.Contains(device))
            return;

        // Devices with no id are skipped because selection works by id.
        if (device.Id == Guid.Empty)
            return;


        // The first device found becomes the default selection.
        if (SelectedDeviceId == Guid.Empty)
            SelectedDeviceId = device.Id;

        Devices.Add(device);

        Task.Run(InvokeStateHasChanged);
    }

    public async Task InvokeStateHasChanged()
    {
        if (StateHasChanged is not null)
            await StateHasChanged();
    }

    public async Task StartScan()
    {
        // A denied permission leaves Error set and opens the app's settings page instead of
        // scanning.
        var permissions = await _platformHelpers.CheckAndRequestBluetoothPermissions();
        if(permissions != PermissionStatus.Granted)
        {
            Error = "Bluetooth Permissions Denied";
            // On the mac , they can get permissions surprisingly, just leave this alone.  Ask for permission and if they don't want, eventually they can remove the app from their computer
            AppInfo.ShowSettingsUI();
            return;
        }

        try
        {
            // Each scan starts from an empty list and no selection, so the first device found is
            // selected again.
            Devices.Clear();
            SelectedDeviceId = Guid.Empty;

            // Filters the scan to devices advertising the service named Heart Rate in the
            // library's known-services table.
            var scanFilterOptions = new Plugin.BLE.Abstractions.ScanFilterOptions()
            {
                ServiceUuids = new[]
                {
                    Plugin.BLE.Abstractions.KnownServices.Services.First(x => x.Name == "Heart Rate").Id
                }
            };
            
            // Scan for advertised devices, it will call the event "OnBluetoothDeviceDiscovered"
            await Plugin.BLE.CrossBluetoothLE.Current.Adapter.StartScanningForDevicesAsync(scanFilterOptions);
            // Cleared only when the scan call returns without throwing; any exception sets the
            // flag and is logged.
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

    /// <summary>
    /// Called by the timer. With no device it retries the saved one, and with a disconnected device
    /// it reconnects and resubscribes. A failure zeroes BPM so no stale reading is shown.
    /// </summary>
    public async Task MonitorConnection()
    {
        try
        {
            // No connected device, attempt to do so
            if (ConnectedDevice is null)
            {
                await AttemptDirectConnection();
                return;
            }

            // The device is not disconnected, ignore
            if (ConnectedDevice.State != Plugin.BLE.Abstractions.DeviceState.Disconnected)
                return;


            // IsConnectingToDevice brackets the attempt and is cleared on both success and
            // failure.
            IsConnectingToDevice = true;
            await InvokeStateHasChanged();

            await Plugin.BLE.CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(ConnectedDevice);
            await SubscribeToServices();

            IsConnectingToDevice = false;
            await InvokeStateHasChanged();
        }
        catch (Exception ex)
        {
            BPM = 0;
            IsConnectingToDevice = false;
            await InvokeStateHasChanged();
            Console.WriteLine(ex);
        }
    }

    

    public async Task AttemptDirectConnection()
    {
        try
        {
            // Only devices that completed SubscribeToServices are saved here, and
            // DisconnectFromDevice deletes the id, so after a manual disconnect the timer finds
            // nothing to reconnect.
            var connectionId = Preferences.Get("HeartRateId", string.Empty);
            if (!string.IsNullOrEmpty(connectionId))
            {
                // new Guid throws on a malformed stored value; the catch below swallows that and
                // the attempt ends.
                LastConnectedHeartRateId = new Guid(connectionId);
                // to allow UI to load
                await Task.Delay(3000);


                // Connects by id without scanning; a device only counts if it reports Connected
                // afterwards.
                var device = await Plugin.BLE.CrossBluetoothLE.Current.Adapter.ConnectToKnownDeviceAsync(LastConnectedHeartRateId);

                if (device is not null && device.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    ConnectedDevice = device;
                    Devices.Add(ConnectedDevice);
                    SelectedDeviceId = LastConnectedHeartRateId;

                    await InvokeStateHasChanged();

                    await SubscribeToServices();

                    await InvokeStateHasChanged();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            // Probably a timeout issue from Direct Connection
        }
    }

    public async Task ConnectToDevice()
    {
        // Uses the id chosen in SelectedDeviceId, which must be in Devices.
        var device = Devices.Where(x => x.Id == SelectedDeviceId).First();


        IsConnectingToDevice = true;
        await InvokeStateHasChanged();
        try
        {
            await Plugin.BLE.CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device);
            ConnectedDevice = device;

            await SubscribeToServices();
        }
        catch (Exception ex)
        {
            // Failures surface as Error, and IsConnectingToDevice is cleared whether or not the
            // connection succeeded.
            Error = ex.Message;
        }

        IsConnectingToDevice = false;
    }

    public async Task DisconnectFromDevice()
    {
        // Removing the saved id first keeps the reconnect timer from reconnecting to this monitor.
        Preferences.Remove("HeartRateId");

        await Plugin.BLE.CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(ConnectedDevice);

        ConnectedDevice = null;
    }

    // -- Heart Rate Measurements

    public void OnHeartRateCharacteristicValueUpdated(object o, CharacteristicUpdatedEventArgs args)
    {
        //Heart Rate	0x180D	org.bluetooth.service.heart_rate	org.bluetooth.characteristic.heart_rate_measurement

        // 2a37	Heart Rate Measurement (Mandatory)	org.bluetooth.characteristic.gap.heart_rate_measurement.xml	Notify
        // The data returned in the characteristic is a Heart Rate Measurement
        var bytes = args.Characteristic.Value; 
        try
        {
            // Mandatory Heart Rate Measurement field: example 22-00-47, the 47 is the BPM #

            var flag = bytes[0];
            // Example: a value of 00 48 has flag bit 0 clear, so BPM is the single byte 0x48,
            // which is 72; the offset then moves past the bytes read.
            ushort currentOffset = 1;

            // Check if its 1 or 2 bytes, if the little endbit flag is a 1 , its a 2 byte bpm reading
            if ((flag & 1) == 1)
            {
                // Reads two bytes starting at offset 1, in the platform's byte order.
                BPM = BitConverter.ToInt16(bytes, currentOffset);
                currentOffset += 2;
            }
            else // 1 byte
            {
                BPM = bytes[currentOffset];
                currentOffset++;
            }

            // Notification runs on the thread pool so the Bluetooth callback returns without
            // waiting on subscribers.
            if (StateHasChanged is not null)
                Task.Run(StateHasChanged);
        }
        catch (ApplicationException ex)
        {
            Error = ex.Message;
        }
    }

    public async Task SubscribeToServices()
    {
        if (ConnectedDevice is null)
            return;


        var availableServices = await ConnectedDevice.GetServicesAsync();
        // Looks up the service and characteristic by fixed GUIDs; if either is missing, it sets
        // Error and returns before subscribing or saving the id.
        var heartRateService = availableServices.Where(x => x.Id == new Guid("0000180d-0000-1000-8000-00805f9b34fb")).FirstOrDefault();

        if (heartRateService is null)
        {
            Error = "No Heart Service Detected";
            return;
        }

        var heartRateCharacteristics = await heartRateService.GetCharacteristicsAsync();
        HeartRateCharacteristic = heartRateCharacteristics.Where(x => x.Id == new Guid("00002a37-0000-1000-8000-00805f9b34fb")).FirstOrDefault();

        if (HeartRateCharacteristic is null)
        {
            Error = "No Heart Rate detected on service";
            return;
        }

        // Subscribe to "Value Updated" to catch measurement updates
        HeartRateCharacteristic.ValueUpdated += OnHeartRateCharacteristicValueUpdated;

        // Even though its heart rate, this is like an "activate notifications"
        await HeartRateCharacteristic.StartUpdatesAsync();

        // Save the heart rate id for connections
        Preferences.Set("HeartRateId", heartRateService.Device.Id.ToString());
    }
}

// Stand-in for Plugin.BLE (not served, and these machines have no Bluetooth radio): the members the
// project calls, over the simulated adapter in Simulation.cs.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        /// <summary>
        /// Every caller gets the one simulated radio with its treadmill and heart-rate monitor,
        /// unlike Plugin.BLE, which gives the platform's own Bluetooth.
        /// </summary>
        public static IBluetoothLE Current { get; } = new Simulation.SimulatedBluetooth();
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public class ScanFilterOptions
    {
        public Guid[]? ServiceUuids { get; set; }
    }

    public record KnownService(string Name, Guid Id);

    public static class KnownServices
    {
        /// <summary>
        /// Only the heart-rate service is listed here, while Plugin.BLE's list holds many standard
        /// services.
        /// </summary>
        public static IReadOnlyList<KnownService> Services { get; } =
            [new("Heart Rate", Guid.Parse("0000180d-0000-1000-8000-00805f9b34fb"))];
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice? Device { get; init; }
    }

    public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
    {
        public ICharacteristic Characteristic { get; } = characteristic;
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null);
        Task ConnectToDeviceAsync(IDevice device);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
    }

    public interface IService
    {
        Guid Id { get; }
        IDevice Device { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task WriteAsync(byte[] data);
    }
}

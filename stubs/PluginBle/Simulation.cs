// Stand-in for the Bluetooth radio and its devices: one simulated WalkingPad and one simulated
// heart-rate monitor that speak ../shared/walkingpad-protocol.md on the real clock.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Simulation;

public class SimulatedBluetooth : IBluetoothLE
{
    /// <summary>
    /// The radio always reports On here, whereas Plugin.BLE reports the real adapter's state.
    /// </summary>
    public BluetoothState State => BluetoothState.On;
    public IAdapter Adapter { get; } = new SimulatedAdapter();
}

public class SimulatedAdapter : IAdapter
{
    private readonly List<SimulatedDevice> _devices;

    public SimulatedAdapter()
    {
        var walkingPad = new SimulatedWalkingPad();
        _devices = [walkingPad, new SimulatedHeartRateMonitor(walkingPad)];
    }

    public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
    public bool IsScanning { get; private set; }

    public async Task StartScanningForDevicesAsync(ScanFilterOptions? scanFilterOptions = null)
    {
        IsScanning = true;
        try
        {
            // A scan reports each matching device once, after one second, and then ends, whereas
            // Plugin.BLE's scan keeps running until its scan timeout or a cancellation.
            await Task.Delay(TimeSpan.FromSeconds(1));
            var wanted = scanFilterOptions?.ServiceUuids ?? [];
            foreach (var device in _devices.Where(d => wanted.Length == 0 || d.Services.Any(s => wanted.Contains(s.Id))))
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
        }
        finally
        {
            IsScanning = false;
        }
    }

    public async Task ConnectToDeviceAsync(IDevice device)
    {
        var simulated = (SimulatedDevice)device;
        simulated.State = DeviceState.Connecting;
        // Connecting a simulated device always succeeds after a fixed 200 ms, unlike Plugin.BLE,
        // where the time depends on the radio and the device and the connect can fail.
        await Task.Delay(TimeSpan.FromMilliseconds(200));
        simulated.State = DeviceState.Connected;
    }

    public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid)
    {
        var device = _devices.FirstOrDefault(d => d.Id == deviceGuid)
            ?? throw new InvalidOperationException($"No device with id {deviceGuid} in range");
        await ConnectToDeviceAsync(device);
        return device;
    }

    public Task DisconnectDeviceAsync(IDevice device)
    {
        var simulated = (SimulatedDevice)device;
        simulated.State = DeviceState.Disconnected;
        foreach (var characteristic in simulated.Services.SelectMany(s => s.Characteristics))
            characteristic.IsNotifying = false;
        return Task.CompletedTask;
    }
}

public abstract class SimulatedDevice(Guid id, string name) : IDevice
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public DeviceState State { get; set; }
    public List<SimulatedService> Services { get; } = [];

    public Task<IReadOnlyList<IService>> GetServicesAsync() => Task.FromResult<IReadOnlyList<IService>>(Services);

    protected SimulatedCharacteristic AddCharacteristic(string serviceId, string characteristicId, Action<byte[]>? onWrite = null)
    {
        var service = Services.FirstOrDefault(s => s.Id == Guid.Parse(serviceId));
        if (service is null)
            Services.Add(service = new SimulatedService(Guid.Parse(serviceId), this));
        var characteristic = new SimulatedCharacteristic(Guid.Parse(characteristicId), this, onWrite);
        service.Characteristics.Add(characteristic);
        return characteristic;
    }
}

public class SimulatedService(Guid id, SimulatedDevice device) : IService
{
    public Guid Id { get; } = id;
    public IDevice Device { get; } = device;
    public List<SimulatedCharacteristic> Characteristics { get; } = [];

    public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
        Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
}

public class SimulatedCharacteristic(Guid id, SimulatedDevice device, Action<byte[]>? onWrite) : ICharacteristic
{
    public Guid Id { get; } = id;
    public byte[] Value { get; private set; } = [];
    public bool IsNotifying { get; set; }
    public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

    public Task StartUpdatesAsync()
    {
        IsNotifying = true;
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data)
    {
        if (device.State != DeviceState.Connected || onWrite is null)
            throw new InvalidOperationException("The characteristic can't be written now");
        onWrite(data);
        return Task.CompletedTask;
    }

    public void Notify(byte[] data)
    {
        if (!IsNotifying || device.State != DeviceState.Connected)
            return;
        Value = data;
        ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
    }
}

public class SimulatedWalkingPad : SimulatedDevice
{
    private const byte Stopped = 0, Running = 1, Sleeping = 5, CountdownStart = 9;
    private const byte MaxSpeed = 60, StartSpeed = 20;
    private readonly object _gate = new();
    private readonly SimulatedCharacteristic _notify;
    private byte _state, _speed, _mode = 1, _askedSpeed, _units;
    private double _seconds, _metres, _steps;
    private DateTime _lastTick = DateTime.UtcNow, _startPressedOn;

    public SimulatedWalkingPad() : base(Guid.Parse("57a1c0de-0000-4000-8000-00000000fe00"), "WalkingPad A1")
    {
        _notify = AddCharacteristic("0000fe00-0000-1000-8000-00805f9b34fb", "0000fe01-0000-1000-8000-00805f9b34fb");
        AddCharacteristic("0000fe00-0000-1000-8000-00805f9b34fb", "0000fe02-0000-1000-8000-00805f9b34fb", OnWrite);
    }

    // The belt speed now in km/h, 0 unless the belt runs.
    public double SpeedKilometersPerHour
    {
        get { lock (_gate) { Advance(); return _state == Running ? _speed / 10.0 : 0; } }
    }

    private void OnWrite(byte[] frame)
    {
        byte[] answer;
        lock (_gate)
        {
            Advance();
            if (frame.Length == 6 && frame[0] == 0xF7 && frame[1] == 0xA2)
                Command(frame[2], frame[3]);
            else if (frame.Length == 9 && frame[0] == 0xF7 && frame[1] == 0xA6 && frame[2] == 8)
                _units = frame[6];

            if (frame.Length == 6 && frame[1] == 0xA2 && frame[2] == 0)
                answer = Frame([0xA2, _state, _speed, _mode, .. Bytes24(_seconds), .. Bytes24(_metres / 10), .. Bytes24(_steps), _askedSpeed, 0, 0, 0]);
            else if (frame.Length == 9 && frame[1] == 0xA6)
                answer = Frame([0xA6, MaxSpeed, StartSpeed, _units, .. new byte[13]]);
            else
                return;
        }
        _notify.Notify(answer);
    }

    private void Command(byte key, byte value)
    {
        switch (key)
        {
            case 1:
                _askedSpeed = value;
                if (value == 0 && _state != Sleeping)
                    (_state, _speed) = (Stopped, 0);
                else if (_state == Running)
                    _speed = Math.Min(value, MaxSpeed);
                break;
            case 2:
                _mode = value;
                if (value == 2)
                    (_state, _speed) = (Sleeping, 0);
                else if (_state == Sleeping)
                    _state = Stopped;
                break;
            case 4 when _state == Stopped:
                _state = CountdownStart;
                _startPressedOn = DateTime.UtcNow;
                break;
        }
    }

    // Brings the belt up to the real clock: the countdown runs a second a step, then the session
    // starts from zero and grows while the belt runs.
    private void Advance()
    {
        var now = DateTime.UtcNow;
        if (_state is 9 or 8 or 7)
        {
            var countdown = (int)(now - _startPressedOn).TotalSeconds;
            if (countdown < 3)
            {
                _state = (byte)(CountdownStart - countdown);
                return;
            }
            (_state, _speed, _seconds, _metres, _steps) = (Running, StartSpeed, 0, 0, 0);
            _lastTick = _startPressedOn.AddSeconds(3);
        }
        if (_state == Running)
        {
            var elapsed = (now - _lastTick).TotalSeconds;
            var kilometresPerHour = _speed / 10.0;
            _seconds += elapsed;
            _metres += kilometresPerHour / 3.6 * elapsed;
            _steps += (70 + 10 * kilometresPerHour) / 60 * elapsed;
        }
        _lastTick = now;
    }

    private static byte[] Bytes24(double value)
    {
        var whole = (int)value;
        return [(byte)(whole >> 16), (byte)(whole >> 8), (byte)whole];
    }

    private static byte[] Frame(byte[] body)
    {
        byte[] frame = [0xF8, .. body, 0, 0xFD];
        frame[^2] = (byte)frame[1..^2].Sum(b => b);
        return frame;
    }
}

public class SimulatedHeartRateMonitor : SimulatedDevice
{
    private readonly Timer _timer;

    public SimulatedHeartRateMonitor(SimulatedWalkingPad walkingPad) : base(Guid.Parse("57a1c0de-0000-4000-8000-00000000180d"), "HRM Pro")
    {
        var measurement = AddCharacteristic("0000180d-0000-1000-8000-00805f9b34fb", "00002a37-0000-1000-8000-00805f9b34fb");
        // Resting at 70, about 18 beats more for every km/h of belt speed.
        _timer = new Timer(_ => measurement.Notify([0, (byte)(70 + 18 * walkingPad.SpeedKilometersPerHour)]),
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
}

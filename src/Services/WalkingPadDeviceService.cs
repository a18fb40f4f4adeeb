/*
 * Decodes the frames the treadmill notifies into belt state, speed, mode, run time, distance and
 * steps, and keeps the latest raw frames for display. Each status frame is also handed to
 * HistoryService as an entry for today. TreadmillBluetoothService calls ProcessData one frame at a
 * time, and StateHasChanged is raised after every frame, whatever its kind.
 */
using UnitsNet;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Models;

namespace WalkingPadRemote.Services;

// Reads the frames the treadmill notifies (../shared/walkingpad-protocol.md) and hands each
// status to the history.
public class WalkingPadDeviceService
{
    private readonly HistoryService _history;

    public event Func<Task>? StateHasChanged;

    public BeltState BeltState { get; set; }
    public Speed BeltSpeed { get; set; }
    public DeviceMode DeviceMode { get; set; }
    public TimeSpan RunTime { get; set; }
    public Length Distance { get; set; }
    public uint StepCount { get; set; }
    public UnitType UnitType { get; set; }

    public byte[] LatestRawDeviceInfoData { get; set; } = [];
    public byte[] LatestRawSettingsData { get; set; } = [];
    public byte[]? LatestOtherData { get; set; }
    public byte[]? LatestMalsizedData { get; set; }
    public DateTime LastUpdated { get; set; }
    public List<byte[]> RawDataHistory { get; set; } = new();

    public WalkingPadDeviceService(HistoryService history)
    {
        _history = history;
    }

    public async Task InvokeStateHasChanged()
    {
        if (StateHasChanged is not null)
            await StateHasChanged();
    }

    public async Task ProcessData(byte[] data)
    {
        LastUpdated = DateTime.UtcNow;
        // A new list each time, so a page drawing the old one is not disturbed; the latest 100 are kept
        RawDataHistory = RawDataHistory.TakeLast(99).Append(data).ToList();

        // Only 20-byte frames are decoded; byte 0 is F8 and byte 1 gives the type, A2 for status
        // and A6 for settings.
        if (data.Length != 20)
            LatestMalsizedData = data;
        else if (data[0] == 0xF8 && data[1] == 0xA2)
            await ProcessDeviceInfo(data);
        else if (data[0] == 0xF8 && data[1] == 0xA6)
        {
            LatestRawSettingsData = data;
            // Byte 4 of a settings frame: 1 means imperial, and any other value metric.
            UnitType = data[4] == 1 ? UnitType.Imperial : UnitType.Metric;
        }
        else
            LatestOtherData = data;

        await InvokeStateHasChanged();
    }

    private async Task ProcessDeviceInfo(byte[] data)
    {
        LatestRawDeviceInfoData = data;
        BeltState = (BeltState)data[2];
        // The speed byte is tenths of km/h: 0x3C = 60 gives 6.0 km/h.
        BeltSpeed = Speed.FromKilometersPerHour(data[3] / 10.0);
        DeviceMode = (DeviceMode)data[4];
        RunTime = TimeSpan.FromSeconds(ReadUInt24(data, 5));
        // Distance comes in tens of metres: 00 01 2C = 300 gives 3000 m, or 3 km.
        Distance = Length.FromMeters(ReadUInt24(data, 8) * 10);
        StepCount = ReadUInt24(data, 11);

        // Every status frame becomes a new entry with a fresh Id; ForDate is today's local date
        // marked as UTC.
        await _history.UpdateHistory(new HistoryEntry
        {
            Id = Guid.NewGuid(),
            CreatedOnUtc = DateTime.UtcNow,
            ForDate = DateTime.SpecifyKind(DateTime.Now.Date, DateTimeKind.Utc),
            DistanceInKilometers = Distance.Kilometers,
            DistanceInMiles = Distance.Miles,
            StepCount = (int)StepCount,
            RunTimeInSeconds = RunTime.TotalSeconds
        });
    }

    /// <summary>
    /// Big-endian, three bytes: 00 0E 10 gives 0x000E10 = 3600, so a run time of 3600 s is one
    /// hour.
    /// </summary>
    private static uint ReadUInt24(byte[] data, int index)
    {
        return (uint)(data[index] << 16 | data[index + 1] << 8 | data[index + 2]);
    }
}

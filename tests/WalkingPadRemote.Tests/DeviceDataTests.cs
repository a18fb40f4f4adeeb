/*
 * Feeds hand-built byte arrays into a fresh WalkingPadDeviceService, built on the shared
 * HistoryService, and checks where each array is kept and which state it changes. xUnit makes a
 * new class instance for each test, so each test starts from empty device state.
 */
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class DeviceDataTests(AppFixture app)
{
    private readonly WalkingPadDeviceService device = new(app.Get<HistoryService>());

    /// <summary>
    /// Builds a 20-byte array whose first and last bytes are fixed and whose second, third and
    /// fifth bytes come from the arguments.
    /// </summary>
    private static byte[] Frame(byte kind, byte third = 0, byte fifth = 0)
    {
        var frame = new byte[20];
        (frame[0], frame[1], frame[2], frame[4], frame[19]) = (0xF8, kind, third, fifth, 0xFD);
        return frame;
    }

    [Fact]
    public async Task Frames_OfAnotherLengthOrKind_AreKeptApart()
    {
        await device.ProcessData([0xF8, 0xA2, 0x01]);
        await device.ProcessData(Frame(0xA7, 0x01));

        Assert.Equal([0xF8, 0xA2, 0x01], device.LatestMalsizedData);
        Assert.Equal(Frame(0xA7, 0x01), device.LatestOtherData);
        Assert.Empty(device.LatestRawDeviceInfoData);
        Assert.Equal(BeltState.Stopped, device.BeltState);
        // Both arrays are counted in the raw history, the wrongly sized one included.
        Assert.Equal(2, device.RawDataHistory.Count);
    }

    [Fact]
    public async Task SettingsFrame_TellsTheDisplayUnits()
    {
        Assert.Equal(UnitType.Unknown, device.UnitType);
        await device.ProcessData(Frame(0xA6, 60, fifth: 1));
        Assert.Equal(UnitType.Imperial, device.UnitType);
        await device.ProcessData(Frame(0xA6, 60, fifth: 0));
        Assert.Equal(UnitType.Metric, device.UnitType);
        Assert.Equal(Frame(0xA6, 60), device.LatestRawSettingsData);
    }
}

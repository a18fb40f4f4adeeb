/*
 * Drives the heart rate monitor through its connection page and the shared Bluetooth services. The
 * tests check what the remote page shows, the zone seconds the session keeps, reconnection at
 * start, and how a measurement's bytes become BPM. All tests share one app, so each first
 * disconnects or connects what it needs, and the zone test puts the treadmill back to minimum
 * speed at its end.
 */
using Bunit;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using WalkingPadRemote.Components.Pages;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;
using Index = WalkingPadRemote.Components.Pages.Index;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class HeartRateTests(AppFixture app)
{
    private readonly HeartRateBluetoothService heartRate = app.Get<HeartRateBluetoothService>();
    private readonly TreadmillBluetoothService bluetooth = app.Get<TreadmillBluetoothService>();
    private readonly WalkingPadDeviceService device = app.Get<WalkingPadDeviceService>();

    /// <summary>
    /// Disconnects any monitor first so the page offers Scan. It then scans, waits up to five
    /// seconds for the named monitor to be listed, connects, and waits for the Connected button.
    /// </summary>
    private async Task ConnectMonitorOnItsPage(BunitContext tab)
    {
        if (heartRate.ConnectedDevice is not null)
            await heartRate.DisconnectFromDevice();
        var page = tab.Render<HeartRateConnection>();
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent.Contains("Scan")), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains("HRM Pro_180d", page.Find("select").TextContent), TimeSpan.FromSeconds(5));
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Connect"), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("button"), b => b.TextContent == "Connected"), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task HeartRateMonitor_ShowsBpmInItsZoneOnTheRemote_AndTheSessionKeepsZoneSeconds()
    {
        // With the bounds set on the next line, a BPM from 130 up to below 148 is the band this
        // test waits for and expects drawn in the success colour.
        var settings = app.Get<SettingsService>();
        (settings.HRGreyZone, settings.HRBlueZone, settings.HRGreenZone, settings.HROrangeZone) = (111, 130, 148, 167);
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        // A treadmill scan first, as a user may have done
        await bluetooth.StartScan();
        await ConnectMonitorOnItsPage(tab);

        await bluetooth.Start();
        await AppFixture.Until(() => device.BeltState == BeltState.Running && heartRate.BPM > 100);
        var remote = tab.Render<Index>();
        Assert.Contains("BPM", remote.Markup);
        Assert.Contains(heartRate.BPM.ToString(), remote.Markup);

        // After the speed change the test waits for the reading to enter that band, then for the
        // session to have counted green seconds.
        await bluetooth.SetSpeed(UnitsNet.Speed.FromKilometersPerHour(4));
        await AppFixture.Until(() => heartRate.BPM is >= 130 and < 148);
        remote.WaitForAssertion(() => Assert.Equal(heartRate.BPM.ToString(), remote.Find("span.text-success").TextContent));
        await AppFixture.Until(() => app.Get<HistoryService>().CurrentHistoryEntry?.HrGreenInSeconds > 0);
        await bluetooth.SetSpeedMin();
    }

    [Fact]
    public async Task BothDevices_ReconnectByThemselvesAtStart()
    {
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        await ConnectMonitorOnItsPage(tab);

        // The app stops: the devices drop, and the next start tries the saved ones
        var adapter = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
        // Dropping the links at the adapter and clearing both references leaves
        // AttemptDirectConnection nothing connected to reuse, so it has to connect again on its
        // own.
        await adapter.DisconnectDeviceAsync(heartRate.ConnectedDevice);
        await adapter.DisconnectDeviceAsync(bluetooth.ConnectedDevice!);
        (heartRate.ConnectedDevice, bluetooth.ConnectedDevice) = (null!, null);

        await Task.WhenAll(heartRate.AttemptDirectConnection(), bluetooth.AttemptDirectConnection());
        Assert.Equal(DeviceState.Connected, heartRate.ConnectedDevice!.State);
        Assert.Equal(DeviceState.Connected, bluetooth.ConnectedDevice!.State);
        // Treadmill data newer than this moment and a nonzero BPM show that both links deliver
        // data, not just that they report Connected.
        var since = DateTime.UtcNow;
        await AppFixture.Until(() => device.LastUpdated > since && heartRate.BPM > 0);
    }

    /// <summary>
    /// A characteristic with a fixed value whose event and calls do nothing, as the test calls the
    /// handler directly.
    /// </summary>
    private class Measurement(byte[] value) : ICharacteristic
    {
        public Guid Id => Guid.Empty;
        public byte[] Value => value;
        public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated { add { } remove { } }
        public Task StartUpdatesAsync() => Task.CompletedTask;
        public Task WriteAsync(byte[] data) => Task.CompletedTask;
    }

    /// <summary>
    /// Bit 0 of the flag byte picks the width. 0x00 reads 72 from one byte, and 0x01 reads two
    /// bytes low byte first: 0x2C + 0x01 × 256 = 300.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x00, 72 }, 72)]
    [InlineData(new byte[] { 0x01, 0x2C, 0x01 }, 300)]
    public async Task Measurement_IsReadAsOneOrTwoBytesAsItsFlagSays(byte[] value, int bpm)
    {
        // A connected monitor could overwrite BPM before the assert, so it is disconnected first.
        if (heartRate.ConnectedDevice is not null)
            await heartRate.DisconnectFromDevice();
        heartRate.OnHeartRateCharacteristicValueUpdated(this, new CharacteristicUpdatedEventArgs(new Measurement(value)));
        Assert.Equal(bpm, heartRate.BPM);
    }
}

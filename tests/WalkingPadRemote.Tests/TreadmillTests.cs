/*
 * Drives the app's Blazor pages through bUnit as a user would, by clicking buttons and changing
 * selects, then waits on the Bluetooth and device services until the treadmill reports the
 * expected state. Every test gets its services from the same AppFixture. Most tests call the
 * fixture's connect helper first. The connection test disconnects first, so its scan and connect
 * start from nothing. Page checks poll with WaitForAssertion because updates arrive after
 * rendering, not during the click.
 */
using Bunit;
using Plugin.BLE.Abstractions;
using WalkingPadRemote.Components.Pages;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;
using Index = WalkingPadRemote.Components.Pages.Index;

namespace WalkingPadRemote.Tests;

/// <summary>
/// The xUnit collection attribute gives these tests one shared AppFixture instance and keeps them
/// from running in parallel with other classes in the same collection.
/// </summary>
[Collection("App")]
public class TreadmillTests(AppFixture app)
{
    private readonly TreadmillBluetoothService bluetooth = app.Get<TreadmillBluetoothService>();
    private readonly WalkingPadDeviceService device = app.Get<WalkingPadDeviceService>();

    [Fact]
    public async Task ConnectionPage_FindsAndConnectsTheWalkingPad()
    {
        // A device left connected by an earlier test is dropped here, so that the Scan and Connect
        // path is really exercised.
        if (bluetooth.ConnectedDevice is not null)
            await bluetooth.DisconnectFromDevice();
        using var tab = app.NewContext();
        var page = tab.Render<Connection>();

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent.Contains("Scan")), e => e.Click());
        // Scan results arrive over time, so the select is polled for up to five seconds until the
        // expected device name appears. Only then is Connect pressed.
        page.WaitForAssertion(() => Assert.Contains("WalkingPad A1_fe00", page.Find("select").TextContent), TimeSpan.FromSeconds(5));
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Connect"), e => e.Click());

        page.WaitForAssertion(() => Assert.Contains(page.FindAll("button"), b => b.TextContent == "Connected" && b.HasAttribute("disabled")), TimeSpan.FromSeconds(5));
        // UnitType leaving Unknown shows that device data arrived after connecting, not only that
        // the button turned into a disabled Connected.
        await AppFixture.Until(() => device.UnitType != UnitType.Unknown);
    }

    [Fact]
    public async Task RemotePage_StartsTheBeltChangesItsSpeedAndModeAndStopsIt()
    {
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        var page = tab.Render<Index>();

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Start"), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("button"), b => b.TextContent == "Starting..."), TimeSpan.FromSeconds(3));
        // A StepCount above zero shows the belt is running and reporting. The next line checks
        // that the page shows the same count in n0 format, where 1234 becomes "1,234" under an
        // en-US culture.
        await AppFixture.Until(() => device.BeltState == BeltState.Running && device.StepCount > 0);
        page.WaitForAssertion(() => Assert.Contains(device.StepCount.ToString("n0"), page.Markup));

        // The second speed-change button must show 2.5 in .text-success at once. The belt's
        // reported speed gets up to five seconds to reach it.
        AppFixture.Act(page, p => p.FindAll(".btn-speed-change")[1], e => e.Click());
        Assert.Contains("2.5", page.Find(".text-success").TextContent);
        await AppFixture.Until(() => device.BeltSpeed.KilometersPerHour == 2.5, 5);

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent.Contains("Medium")), e => e.Click());
        await AppFixture.Until(() => device.BeltSpeed.KilometersPerHour == 3.2);
        page.WaitForAssertion(() => Assert.Contains("btn-primary", page.FindAll("button").Single(b => b.TextContent.Contains("Medium")).ClassName));

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Stop"), e => e.Click());
        await AppFixture.Until(() => device.BeltState == BeltState.Stopped);

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Sleep"), e => e.Click());
        // Sleep must change both the device mode and the belt state. While sleeping, Start is
        // disabled, and Auto must return the device to a stopped belt.
        await AppFixture.Until(() => device.DeviceMode == DeviceMode.Sleeping && device.BeltState == BeltState.Sleeping);
        page.WaitForAssertion(() => Assert.Contains("btn-primary", page.FindAll("button").Single(b => b.TextContent == "Sleep").ClassName));
        Assert.True(page.FindAll("button").Single(b => b.TextContent == "Start").HasAttribute("disabled"));
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Auto"), e => e.Click());
        await AppFixture.Until(() => device.DeviceMode == DeviceMode.Auto && device.BeltState == BeltState.Stopped);
    }

    [Fact]
    public async Task UnitSettings_SwitchesTheTreadmillAndTheRemoteBetweenKilometresAndMiles()
    {
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        var settings = tab.Render<UnitSettings>();

        // The test waits for the device to report the new unit back before rendering a fresh Index
        // to check its label.
        AppFixture.Act(settings, p => p.Find("select"), e => e.Change(UnitType.Imperial.ToString()));
        await AppFixture.Until(() => device.UnitType == UnitType.Imperial);
        Assert.Contains("MILES", tab.Render<Index>().Markup);
        settings.WaitForAssertion(() => Assert.Equal("Imperial", settings.Find("select").GetAttribute("value")));

        AppFixture.Act(settings, p => p.Find("select"), e => e.Change(UnitType.Metric.ToString()));
        await AppFixture.Until(() => device.UnitType == UnitType.Metric);
        Assert.Contains("KM", tab.Render<Index>().Markup);
    }

    [Fact]
    public async Task AutoStop_StopsTheBeltAtTheStepGoal()
    {
        await app.ConnectTreadmill();
        var autoStop = app.Get<AutoStopService>();
        using var tab = app.NewContext();
        var settings = tab.Render<AutoStopSettings>();
        try
        {
            // Controls are picked by position: the first select enables auto stop, the second
            // picks the measure, and the input sets the goal.
            AppFixture.Act(settings, p => p.Find("select"), e => e.Change("true"));
            AppFixture.Act(settings, p => p.FindAll("select")[1], e => e.Change(MeasureType.Steps.ToString()));
            AppFixture.Act(settings, p => p.Find("input"), e => e.Change("5"));
            Assert.Contains("Treadmill will auto stop after 5 Steps in a Session", settings.Markup);

            await bluetooth.Start();
            await AppFixture.Until(() => device.BeltState == BeltState.Running);
            await AppFixture.Until(() => device.BeltState == BeltState.Stopped, 10);
            // The upper bound of 12 leaves room for steps counted while the belt slows after
            // reaching the goal of 5.
            Assert.InRange(device.StepCount, 5u, 12u);

            // Half the goal walked: as long again is left
            AppFixture.Act(settings, p => p.FindAll("select")[3], e => e.Change("true"));
            // Doubling the count makes the steps left equal to the steps walked, so the estimate
            // should match the elapsed run time within half a second. For example, 8 steps in 6 s
            // with a goal of 16 leaves 6 s.
            AppFixture.Act(settings, p => p.Find("input"), e => e.Change((device.StepCount * 2).ToString()));
            Assert.Equal(device.RunTime.TotalSeconds, autoStop.EstimateTimeRemaining.TotalSeconds, 0.5);
        }
        finally
        {
            // The shared AutoStopService is reset even when an assertion fails, so later tests are
            // not stopped by this goal.
            autoStop.IsAutoStopEnabled = false;
            autoStop.ShouldEstimateTimeRemaining = false;
        }
    }

    [Fact]
    public async Task DebugPages_ShowTheFramesAndSwitchTheServer()
    {
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        var debug = tab.Render<Debug>();

        // Frames arrive after rendering, so the first code block is waited on before the second is
        // checked.
        debug.WaitForAssertion(() => Assert.StartsWith("f8 a2", debug.FindAll("code")[0].TextContent.Trim()));
        Assert.StartsWith("f8 a6", debug.FindAll("code")[1].TextContent.Trim());
        AppFixture.Act(debug, p => p.FindAll("button").Single(b => b.TextContent == "Set Server Localhost"), e => e.Click());
        Assert.Contains("https://localhost:44320", debug.Markup);
        AppFixture.Act(debug, p => p.FindAll("button").Single(b => b.TextContent == "Set Server Production"), e => e.Click());
        Assert.Contains("https://treadmill.example", debug.Markup);

        // The raw data page, rendered in the same context, must list a frame with the same prefix.
        var raw = tab.Render<RawBluetoothData>();
        Assert.Contains(raw.FindAll("code"), c => c.TextContent.Trim().StartsWith("f8 a2"));
    }
}

using AngleSharp.Dom;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Plugin.BLE.Abstractions;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Tests;

// One app for all tests, as the start builds it: its services, its data folder and the simulated devices
public class AppFixture
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("walkingpad-tests").FullName;
    public IServiceProvider Services { get; }

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("WALKINGPADREMOTE_APPDATA", DataFolder);
        var services = new ServiceCollection();
        Program.AddAppServices(services);
        Services = services.BuildServiceProvider();
        Program.StartAppServices(Services).GetAwaiter().GetResult();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    // A browser tab on the app
    public BunitContext NewContext()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(Services);
        return context;
    }

    // The treadmill connected, in manual mode and stopped, as each treadmill test begins
    public async Task ConnectTreadmill()
    {
        var bluetooth = Get<TreadmillBluetoothService>();
        var device = Get<WalkingPadDeviceService>();
        if (bluetooth.ConnectedDevice?.State != DeviceState.Connected)
        {
            await bluetooth.StartScan();
            await bluetooth.ConnectToDevice();
        }
        await bluetooth.SetDeviceToManual();
        await bluetooth.SetSpeedMin();
        await bluetooth.SetDeviceToMetric();
        await Until(() => device.BeltState == BeltState.Stopped && device.DeviceMode == DeviceMode.Manual && device.UnitType == UnitType.Metric);
    }

    // A live page redraws as the devices report, so an event aimed at the drawing before is aimed again
    public static void Act<T>(IRenderedComponent<T> page, Func<IRenderedComponent<T>, IElement> find, Action<IElement> action) where T : IComponent
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action(find(page));
                return;
            }
            catch (UnknownEventHandlerIdException) when (attempt < 10)
            {
            }
        }
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            await Task.Delay(100);
        }
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture> { }

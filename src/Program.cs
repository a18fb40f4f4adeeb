using BLE.Client.Helpers;
using Microsoft.Extensions.FileProviders;
using WalkingPadRemote.Components;
using WalkingPadRemote.Services;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
Program.AddAppServices(builder.Services);

var app = builder.Build();

// What the phone app's first page starts: the history, the session backup, auto stop and the
// achievements, with the Bluetooth services they pull in
await Program.StartAppServices(app.Services);

app.UseAntiforgery();
app.MapStaticAssets();
// Bootstrap and Bootstrap Icons, installed from the npm registry at build
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules")),
    RequestPath = "/lib"
});
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

public partial class Program
{
    // One of each, as a phone app holds them
    public static void AddAppServices(IServiceCollection services)
    {
        services.AddSingleton<HttpClient>();
        services.AddSingleton<IPlatformHelpers, DesktopPlatformHelpers>();
        services.AddSingleton<ApiClientService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<DevService>();
        services.AddSingleton<HistoryService>();
        services.AddSingleton<StatsService>();
        services.AddSingleton<AchievementService>();
        services.AddSingleton<AutoStopService>();
        services.AddSingleton<CurrentSessionBackupService>();
        services.AddSingleton<HeartRateBluetoothService>();
        services.AddSingleton<TreadmillBluetoothService>();
        services.AddSingleton<WalkingPadDeviceService>();
    }

    public static async Task StartAppServices(IServiceProvider services)
    {
        await services.GetRequiredService<HistoryService>().LoadHistory();
        services.GetRequiredService<CurrentSessionBackupService>();
        services.GetRequiredService<AutoStopService>();
        services.GetRequiredService<AchievementService>();
    }
}

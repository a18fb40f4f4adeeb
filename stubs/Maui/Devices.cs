// Stand-in for MAUI Essentials' device APIs: this host is a desktop, not Android, and its screen
// setting is only kept.
namespace Microsoft.Maui.Devices;

public readonly record struct DevicePlatform(string Name)
{
    public static DevicePlatform Android { get; } = new("Android");
}

public static class DeviceInfo
{
    public static DevicePlatform Platform { get; } = new(Environment.OSVersion.Platform.ToString());
}

public static class DeviceDisplay
{
    public static bool KeepScreenOn { get; set; }
}

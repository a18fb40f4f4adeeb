namespace BLE.Client.Helpers;

// A desktop host asks no runtime Bluetooth permission
public class DesktopPlatformHelpers : IPlatformHelpers
{
    public Task<PermissionStatus> CheckAndRequestBluetoothPermissions()
    {
        return Task.FromResult(PermissionStatus.Granted);
    }
}

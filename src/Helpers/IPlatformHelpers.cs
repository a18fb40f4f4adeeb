/*
 * Platform hook that asks for Bluetooth permission and returns the resulting status.
 */
namespace BLE.Client.Helpers;

public interface IPlatformHelpers
{
    Task<PermissionStatus> CheckAndRequestBluetoothPermissions();
}

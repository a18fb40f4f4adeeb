// Stand-in for MAUI Essentials' application model, and the MAUI namespaces that the project's
// using lines import without calling anything in them.
namespace Microsoft.Maui.ApplicationModel
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

    public static class AppInfo
    {
        // A desktop browser host has no per-app settings screen to open.
        public static void ShowSettingsUI() { }
    }
}

namespace Microsoft.Maui.Controls.PlatformConfiguration
{
    public sealed class Android { }
}

namespace Microsoft.Maui.Animations
{
    public sealed class Ticker { }
}

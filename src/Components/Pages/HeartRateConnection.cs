/*
 * Drives the heart rate monitor workflow of scan, pick, connect and disconnect. All of its state
 * lives in the injected heart rate Bluetooth service. Every render reads that service's flags,
 * device list, selected id and connected device to decide which buttons are active, disabled or
 * replaced by spinners. Button clicks call the service's async methods. The service's
 * StateHasChanged event, subscribed on initialization and removed on disposal, makes the page
 * redraw as scanning and connection progress.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/heartrateconnection")]
    public class HeartRateConnection : ComponentBase, IDisposable
    {
        [Inject]
        private HeartRateBluetoothService heartRateBluetooth { get; set; } = null!;

        /// <summary>
        /// The disabled Disconnect markup is shared by every connect-area state except Connected.
        /// </summary>
        private const string DisabledDisconnectButton = "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container py-3");
            builder.AddMarkupContent(5, "<h3>\n        Connect To Heart Rate Monitor\n    </h3>");

            // The warning appears if scanning reported an error or the adapter is not On. The
            // adapter state is read directly from CrossBluetoothLE rather than through the
            // service.
            if (heartRateBluetooth.ScanningHadError || CrossBluetoothLE.Current.State != BluetoothState.On)
            {
                builder.AddMarkupContent(6, "<div class=\"alert alert-warning alert-dismissible fade show\" role=\"alert\"><strong>Bluetooth is Disabled</strong> <br> Please enable bluetooth and restart program\n        </div>");
            }

            // The error text goes through AddContent, so it is HTML-encoded. The close button
            // calls ClearError, which empties Error and hides the banner on the next render.
            if (!string.IsNullOrEmpty(heartRateBluetooth.Error))
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "alert alert-danger alert-dismissible fade show");
                builder.AddAttribute(9, "role", "alert");
                builder.AddMarkupContent(10, "<strong>ERROR</strong> ");
                builder.AddContent(11, heartRateBluetooth.Error);
                builder.AddMarkupContent(12, "\n\n            ");
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "type", "button");
                builder.AddAttribute(15, "class", "close");
                builder.AddAttribute(16, "data-dismiss", "alert");
                builder.AddAttribute(17, "aria-label", "Close");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, heartRateBluetooth.ClearError));
                builder.AddMarkupContent(19, "<span aria-hidden=\"true\">&times;</span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(20, "<p class=\"mb-1\"><strong>Scan for Heart Rate Monitor</strong></p>\n    ");
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "mb-4");
            // An active scan takes priority and shows a disabled spinner. Otherwise the label
            // reads Restart Scan once a device is selected and Start Scan when none is. Both
            // buttons call StartScan.
            if (CrossBluetoothLE.Current.Adapter.IsScanning)
            {
                builder.AddMarkupContent(23, "<button type=\"button\" class=\"btn btn-secondary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                <span class=\"ms-2\">\n                    Scanning...\n                </span></button>");
            }
            else if (heartRateBluetooth.SelectedDeviceId != Guid.Empty)
            {
                RenderButton(builder, 24, "btn btn-secondary", "Restart Scan", heartRateBluetooth.StartScan);
            }
            else
            {
                RenderButton(builder, 25, "btn btn-primary", "Start Scan", heartRateBluetooth.StartScan);
            }
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n\n    ");

            builder.AddMarkupContent(27, "<p class=\"mb-1\"><strong>Choose Heart Rate Monitor</strong></p>\n    ");
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "mb-4");
            // Guid.Empty is the value this page treats as no device chosen.
            builder.OpenComponent<InputSelect<Guid>>(30);
            builder.AddComponentParameter(31, "id", "division");
            builder.AddComponentParameter(32, "class", "form-control");
            builder.AddComponentParameter(33, "Value", heartRateBluetooth.SelectedDeviceId);
            builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<Guid>(this, (Guid value) =>
            {
                heartRateBluetooth.SelectedDeviceId = value;
            }));
            builder.AddComponentParameter(35, "ValueExpression", (Expression<Func<Guid>>)(() => heartRateBluetooth.SelectedDeviceId));
            builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(options =>
            {
                // Each option is labelled with the device name plus the last four characters of
                // its id, so two devices with the same name can be told apart. A name of "HRM" and
                // an id ending in "abcd" gives "HRM_abcd".
                if (heartRateBluetooth.Devices.Any())
                {
                    foreach (IDevice found in heartRateBluetooth.Devices)
                    {
                        var id = found.Id.ToString();
                        options.OpenElement(37, "option");
                        options.AddAttribute(38, "value", found.Id);
                        options.AddContent(39, found.Name + "_" + id.Substring(id.Length - 4));
                        options.CloseElement();
                    }
                }
                else
                {
                    // With no devices, the list holds a single disabled option whose value is
                    // Guid.Empty, matching the no-selection value.
                    options.AddMarkupContent(40, "<option default disabled value=\"00000000-0000-0000-0000-000000000000\">No Device Selected</option>");
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n\n    ");

            builder.AddMarkupContent(42, "<p class=\"mb-1\"><strong>Connect To Device</strong></p>\n    ");
            builder.OpenElement(43, "p");
            builder.AddAttribute(44, "class", "mb-4");
            // Connection counts as in progress if either the service flag is set or the device
            // itself reports Connecting.
            var connecting = heartRateBluetooth.IsConnectingToDevice
                || heartRateBluetooth.ConnectedDevice?.State == DeviceState.Connecting;
            // The branches are checked in order: connecting, no selection, no device object,
            // Connected, then any other state such as Disconnected. The last case offers Connect
            // again.
            if (connecting)
            {
                builder.AddMarkupContent(45, "<button type=\"button\" class=\"btn btn-primary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                <span class=\"ms-2\">\n                    Connecting...\n                </span></button>");
                builder.AddMarkupContent(46, DisabledDisconnectButton);
            }
            else if (heartRateBluetooth.SelectedDeviceId == Guid.Empty)
            {
                builder.AddMarkupContent(47, "<button type=\"button\" class=\"btn btn-secondary\" disabled>Connect</button>\n            ");
                builder.AddMarkupContent(48, DisabledDisconnectButton);
            }
            else if (heartRateBluetooth.ConnectedDevice == null)
            {
                RenderButton(builder, 49, "btn btn-primary", "Connect", heartRateBluetooth.ConnectToDevice);
                builder.AddMarkupContent(50, "\n            ");
                builder.AddMarkupContent(51, DisabledDisconnectButton);
            }
            else if (heartRateBluetooth.ConnectedDevice.State == DeviceState.Connected)
            {
                builder.AddMarkupContent(52, "<button type=\"button\" class=\"btn btn-secondary\" disabled>Connected</button>\n            ");
                RenderButton(builder, 53, "btn btn-danger ms-2", "Disconnect", heartRateBluetooth.DisconnectFromDevice);
            }
            else
            {
                RenderButton(builder, 54, "btn btn-primary", "Connect", heartRateBluetooth.ConnectToDevice);
                builder.AddMarkupContent(55, "\n            ");
                builder.AddMarkupContent(56, DisabledDisconnectButton);
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// EventCallback awaits the Func&lt;Task&gt; handler. The page re-renders when the handler
        /// first yields and again when its task completes.
        /// </summary>
        private void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, Func<Task> onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", cssClass);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            heartRateBluetooth.StateHasChanged += OnStateHasChanged;
        }

        /// <summary>
        /// Service events can arrive off the renderer's thread. InvokeAsync runs StateHasChanged on
        /// the component's dispatcher, as Blazor requires.
        /// </summary>
        public async Task OnStateHasChanged()
        {
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            // Unsubscribing stops the service from calling into this page after it is disposed.
            heartRateBluetooth.StateHasChanged -= OnStateHasChanged;
        }
    }
}

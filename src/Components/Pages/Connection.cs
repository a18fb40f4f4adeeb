/*
 * Renders a three-step treadmill connection page (scan, choose a device, connect) from the state
 * held by TreadmillBluetoothService. Its buttons call that service's StartScan, ConnectToDevice,
 * DisconnectFromDevice and ClearError directly. The page keeps no state of its own; the device
 * picker is bound straight to the service's SelectedDeviceId. OnInitialized subscribes
 * OnStateHasChanged to both services' StateHasChanged events and Dispose removes those handlers,
 * so changes made inside the services re-render the page while it is shown.
 */
using Microsoft.AspNetCore.Components;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using WalkingPadRemote.Services;
namespace WalkingPadRemote.Components.Pages;

[Route("/connection")]
public class Connection : ComponentBase, IDisposable
{
    [Inject]
    private TreadmillBluetoothService bluetooth { get; set; } = default!;

    /// <summary>
    /// The render never reads this service; the page injects it only to subscribe to its
    /// StateHasChanged event.
    /// </summary>
    [Inject]
    private WalkingPadDeviceService device { get; set; } = default!;

    /// <summary>
    /// Paired with Dispose, which must remove exactly these two handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        bluetooth.StateHasChanged += OnStateHasChanged;
        device.StateHasChanged += OnStateHasChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which Blazor requires when
    /// the call comes from outside its render context, as a service event can.
    /// </summary>
    public async Task OnStateHasChanged()
    {
        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    /// <summary>
    /// Removing the handlers stops the services from calling back into a component that has left
    /// the page.
    /// </summary>
    public void Dispose()
    {
        bluetooth.StateHasChanged -= OnStateHasChanged;
        device.StateHasChanged -= OnStateHasChanged;
    }

    /// <summary>
    /// The sequence numbers are fixed per markup position so renders can be diffed; keep them
    /// unique when editing. The branches below read only the bluetooth service, so every button's
    /// state reflects that service at render time.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<WalkingPadRemote.Components.Shared.NavMenu>(0);
        __builder.AddComponentParameter(1, "CurrentPage", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<WalkingPadRemote.Models.PageEnum>(WalkingPadRemote.Models.PageEnum.Settings));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\n\n");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "container py-3");
        __builder.AddMarkupContent(5, "<h3>\n        Connect To WalkingPad Treadmill\n    </h3>\n\n    ");
        __builder.AddMarkupContent(6, "<div><div class=\"alert alert-primary mt-2\" role=\"alert\"><strong>Important</strong>\n            This app only works with\n            <a class=\"alert-link stretched-link\" href=\"https://www.walkingpad.com/\">WalkingPad</a>\n            treadmills like the\n            <a class=\"alert-link stretched-link\" href=\"https://www.walkingpad.com/products/walkingpad-a1-pro-foldable-treadmill\">A1 Pro</a></div></div>");
        // Shown when scanning reported an error or the adapter's state is anything but On. The
        // page only asks for a restart and does not retry on its own.
        if (bluetooth.ScanningHadError || bluetooth.Ble.State != BluetoothState.On)
        {
            __builder.AddMarkupContent(7, "<div class=\"alert alert-warning alert-dismissible fade show\" role=\"alert\"><strong>Bluetooth is Disabled</strong> <br> Please enable bluetooth and restart program\n        </div>");
        }
        // The close button calls bluetooth.ClearError. Because the callback is created with this
        // page as its receiver, the page re-renders afterward and the alert disappears.
        if (!string.IsNullOrEmpty(bluetooth.Error))
        {
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "alert alert-danger alert-dismissible fade show");
            __builder.AddAttribute(10, "role", "alert");
            __builder.AddMarkupContent(11, "<strong>ERROR</strong> ");
            __builder.AddContent(12, bluetooth.Error);
            __builder.AddMarkupContent(13, "\n\n            ");
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "type", "button");
            __builder.AddAttribute(16, "class", "close");
            __builder.AddAttribute(17, "data-dismiss", "alert");
            __builder.AddAttribute(18, "aria-label", "Close");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(bluetooth.ClearError)));
            __builder.AddMarkupContent(20, "<span aria-hidden=\"true\">&times;</span>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(21, "<p class=\"mb-1\"><strong>Step 1: Scan for Treadmill</strong></p>\n    ");
        __builder.OpenElement(22, "p");
        __builder.AddAttribute(23, "class", "mb-4");
        // Shows a disabled spinner while the adapter scans. Once a device is selected, the button
        // reads Restart Scan in secondary style; otherwise it reads Start Scan as the primary
        // action. Both call the same StartScan.
        if (bluetooth.Adapter.IsScanning) {
        __builder.AddMarkupContent(24, "<button type=\"button\" class=\"btn btn-secondary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                <span class=\"ms-2\">\n                    Scanning...\n                </span></button>");
        }
        else if (bluetooth.SelectedDeviceId != Guid.Empty)
        {
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "type", "button");
            __builder.AddAttribute(27, "class", "btn btn-secondary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(bluetooth.StartScan)));
            __builder.AddContent(29, "Restart Scan");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(30, "button");
            __builder.AddAttribute(31, "type", "button");
            __builder.AddAttribute(32, "class", "btn btn-primary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(bluetooth.StartScan)));
            __builder.AddContent(34, "Start Scan");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n\n    ");
        __builder.AddMarkupContent(36, "<p class=\"mb-1\"><strong>Step 2: Choose Treadmill</strong></p>\n    ");
        __builder.OpenElement(37, "p");
        __builder.AddAttribute(38, "class", "mb-4");
        // Value, ValueChanged and ValueExpression bind the select to bluetooth.SelectedDeviceId,
        // so choosing an option writes that device's Guid straight into the service.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputSelect<System.Guid>>(39);
        __builder.AddComponentParameter(40, "id", "division");
        __builder.AddComponentParameter(41, "class", "form-control");
        __builder.AddComponentParameter(42, "Value", bluetooth.SelectedDeviceId);
        __builder.AddComponentParameter(43, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Guid>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => bluetooth.SelectedDeviceId = __value, bluetooth.SelectedDeviceId)));
        __builder.AddComponentParameter(44, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<System.Guid>>)(() => bluetooth.SelectedDeviceId));
        __builder.AddComponentParameter(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // The placeholder is disabled, so once a device is picked the user cannot choose it
            // again to return to no selection.
            __builder2.AddMarkupContent(46, "<option default disabled value=\"00000000-0000-0000-0000-000000000000\">No Device Selected</option>");
            if (bluetooth.Devices.Any())
            {
                foreach (var device in bluetooth.Devices)
                {
                    __builder2.OpenElement(47, "option");
                    __builder2.AddAttribute(48, "value", device.Id);
                    // The label is the device name plus the last four characters of its
                    // 36-character Guid string, to tell apart devices with the same name. Example:
                    // name "Pad" with an Id ending in "1b2c" gives "Pad_1b2c".
                    __builder2.AddContent(49, $"{device.Name}" + "_" + $"{device.Id.ToString().Substring(device.Id.ToString().Length - 4)}");
                    __builder2.CloseElement();
                }
            }
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n\n    ");
        __builder.AddMarkupContent(51, "<p class=\"mb-1\"><strong>Step 3: Connect To Device</strong></p>\n    ");
        __builder.OpenElement(52, "p");
        __builder.AddAttribute(53, "class", "mb-4");

        // The branches are tested in order and the first match wins. Connecting shows a spinner.
        // With no selection both buttons are disabled. A selection with no connected device offers
        // Connect. A connected device shows a disabled Connected label and an active Disconnect. A
        // device in any other state offers Connect again.
        if (bluetooth.IsConnectingToDevice || (bluetooth.ConnectedDevice?.State == DeviceState.Connecting))
        {
            __builder.AddMarkupContent(54, "<button type=\"button\" class=\"btn btn-primary\" disabled><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n                <span class=\"ms-2\">\n                    Connecting...\n                </span></button>");
            __builder.AddMarkupContent(55, "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>");
        }
        else if (bluetooth.SelectedDeviceId == Guid.Empty)
        {
            __builder.AddMarkupContent(56, "<button type=\"button\" class=\"btn btn-secondary\" disabled>Connect</button>\n            ");
            __builder.AddMarkupContent(57, "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>");
        }
        else if (bluetooth.SelectedDeviceId != Guid.Empty && bluetooth.ConnectedDevice == null)
        {
            __builder.OpenElement(58, "button");
            __builder.AddAttribute(59, "type", "button");
            __builder.AddAttribute(60, "class", "btn btn-primary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(61, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(bluetooth.ConnectToDevice)));
            __builder.AddContent(62, "Connect");
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "\n            ");
            __builder.AddMarkupContent(64, "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>");
        }
        else if (bluetooth.ConnectedDevice == null)
        {
            __builder.AddMarkupContent(65, "<button type=\"button\" class=\"btn btn-secondary\" disabled>Connect</button>\n            ");
            __builder.AddMarkupContent(66, "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>");
        }
        else if (bluetooth.ConnectedDevice.State == DeviceState.Connected)
        {
            __builder.AddMarkupContent(67, "<button type=\"button\" class=\"btn btn-secondary\" disabled>Connected</button>\n            ");
            __builder.OpenElement(68, "button");
            __builder.AddAttribute(69, "type", "button");
            __builder.AddAttribute(70, "class", "btn btn-danger ms-2");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(71, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(bluetooth.DisconnectFromDevice)));
            __builder.AddContent(72, "Disconnect");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(73, "button");
            __builder.AddAttribute(74, "type", "button");
            __builder.AddAttribute(75, "class", "btn btn-primary");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(76, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(bluetooth.ConnectToDevice)));
            __builder.AddContent(77, "Connect");
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\n            ");
            __builder.AddMarkupContent(79, "<button type=\"button\" class=\"btn btn-secondary ms-2\" disabled>Disconnect</button>");
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(80, "\n\n\n    ");
        // The troubleshooting text below is static and does not depend on any state.
        __builder.AddMarkupContent(81, "<p class=\"mb-1\"><strong>Having Issues?</strong></p>\n    ");
        __builder.AddMarkupContent(82, "<p>\n        Please try the following common fixes. If none of them work please contact <a href=\"mailto:support@treadmill-help.example\">support@treadmill-help.example</a> for additional support.\n    </p>\n    ");
        __builder.AddMarkupContent(83, "<p class=\"ml-3\"><strong>Fix 1:</strong> Close Official App and Reboot Treadmill (The treadmill can only connect to a single app at one time)\n    </p>\n    ");
        __builder.AddMarkupContent(84, "<p class=\"ml-3\"><strong>Fix 2:</strong> Restart This App. If you do not know how to do this then reboot your phone.\n    </p>\n    ");
        __builder.AddMarkupContent(85, "<p class=\"ml-3\"><strong>Fix 3:</strong> Verify that it is a WalkingPad Brand treadmill. If it is not an official walkingpad brand treadmill then the app will not work.\n    </p>");
        __builder.CloseElement();
    }
}

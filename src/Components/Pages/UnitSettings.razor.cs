/*
 * Shows a unit selector for the treadmill, with a navigation menu above it. What it renders
 * depends on two things: whether the Bluetooth service has a connected device, and which unit the
 * device service last reported. A new choice is sent to the treadmill over Bluetooth in the
 * background. The page learns the result only when either service raises its StateHasChanged
 * event, which re-renders it. The subscriptions made in OnInitialized are removed in Dispose.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Plugin.BLE.Abstractions;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages;

[Route("/unitsettings")]
public class UnitSettings : ComponentBase, IDisposable {
    [Inject] private SettingsService settings { get; set; } = null!;

    [Inject] private TreadmillBluetoothService bluetooth { get; set; } = null!;
    [Inject] private WalkingPadDeviceService device { get; set; } = null!;

    /// <summary>
    /// The getter reads the device service, but the setter only sends a command and never stores
    /// the value, so the select shows the new unit only after the device service reports it and
    /// re-renders the page; values other than Imperial and Metric are ignored.
    /// </summary>
    public UnitType UnitTypeInterface {
        get => device.UnitType;
        set {
            switch (value) {
                case UnitType.Imperial:
                    // Task.Run starts the Bluetooth write without awaiting it, so the setter
                    // returns immediately and nothing here observes the task's completion or
                    // failure.
                    Task.Run(async () => { await bluetooth.SetDeviceToImperial(); });
                    break;
                case UnitType.Metric:
                    Task.Run(async () => { await bluetooth.SetDeviceToMetric(); });
                    break;
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<NavMenu>(0);
        builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container py-3");
        builder.AddMarkupContent(5, "<h3>\n        Change Units\n    </h3>\n\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3");
        builder.AddMarkupContent(8, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Unit</strong></label>");

        // Both checks are needed: with no device the reference is null, and a device that has
        // dropped its link has a State other than Connected.
        bool connected = bluetooth.ConnectedDevice != null
            && bluetooth.ConnectedDevice.State == DeviceState.Connected;

        // Branch order matters: a disconnected treadmill wins even if a unit is known, then
        // Unknown means connected but not yet reported, and only a known unit gives an editable
        // select.
        if (!connected) {
            // These sequence numbers differ from the other branches' so the renderer diff treats
            // each branch's frames as distinct.
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "class", "form-control");
            builder.AddAttribute(31, "disabled");
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "selected");
            builder.AddAttribute(34, "disabled");
            builder.AddContent(35, "Please Connect To Treadmill");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n            ");
            builder.AddMarkupContent(37, "<div class=\"invalid-feedback d-block\">\n                Unable to set units without being connected to treadmill\n            </div>");
        } else if (device.UnitType == UnitType.Unknown) {
            builder.OpenElement(9, "select");
            builder.AddAttribute(10, "class", "form-control");
            builder.AddAttribute(11, "disabled");
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "selected");
            builder.AddAttribute(14, "disabled");
            builder.AddContent(15, "Loading...");
            builder.CloseElement();
            builder.CloseElement();
        } else {
            builder.OpenComponent<InputSelect<UnitType>>(16);
            builder.AddAttribute(17, "class", "form-control");
            // Value and ValueChanged form a two-way binding through UnitTypeInterface, and
            // InputSelect, like other InputBase components, requires ValueExpression to identify
            // the bound field.
            builder.AddComponentParameter(18, "Value", UnitTypeInterface);
            builder.AddComponentParameter(19, "ValueChanged",
                EventCallback.Factory.Create<UnitType>(this, selected => UnitTypeInterface = selected));
            builder.AddComponentParameter(20, "ValueExpression",
                (Expression<Func<UnitType>>)(() => UnitTypeInterface));
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(options => {
                options.OpenElement(22, "option");
                // The enum value is rendered as its name, and InputSelect parses the selected name
                // back into UnitType when raising ValueChanged.
                options.AddAttribute(23, "value", UnitType.Imperial);
                options.AddMarkupContent(24, "Imperial 🦅");
                options.CloseElement();
                options.AddMarkupContent(25, "\n                    ");
                options.OpenElement(26, "option");
                options.AddAttribute(27, "value", UnitType.Metric);
                options.AddContent(28, "Metric");
                options.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Either service raising its event re-renders the page, so connection changes and unit reports
    /// both update the selector.
    /// </summary>
    protected override void OnInitialized() {
        bluetooth.StateHasChanged += OnStateHasChanged;
        device.StateHasChanged += OnStateHasChanged;
    }

    /// <summary>
    /// The events may be raised off the renderer's thread, so InvokeAsync moves StateHasChanged
    /// onto the component's dispatcher.
    /// </summary>
    public async Task OnStateHasChanged() {
        await InvokeAsync(() => {
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing here stops the services from holding this instance and calling StateHasChanged
    /// on it after it leaves the page.
    /// </summary>
    public void Dispose() {
        bluetooth.StateHasChanged -= OnStateHasChanged;
        device.StateHasChanged -= OnStateHasChanged;
    }
}

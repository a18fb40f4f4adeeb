/*
 * Renders a settings page where heart-rate zone limits are either derived from the user's age or
 * typed in by hand, reading and writing them directly on the injected SettingsService.
 * BuildRenderTree builds the markup by hand and wraps each control in AddFormRow's nested row and
 * column divs. AddZoneRow and AddNumberInput add each zone's label, its lower-bound prefix and an
 * InputNumber whose setter lambda writes straight back to settings. Each zone's lower bound is the
 * previous zone's stored limit plus one, so editing one limit changes the next row's prefix on the
 * following render. The button calls SetHeartRateZones, which overwrites all four limits at once.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages;

[Route("/heartratetarget")]
public class HeartRateTargetSettings : ComponentBase
{
    [Inject]
    private SettingsService settings { get; set; }

    /// <summary>
    /// Takes 220 minus the age as the range and sets the four zone limits at 60, 70, 80 and 90
    /// percent of it, with the int cast truncating toward zero; for example, age 40 gives 180, so
    /// the limits become 108, 126, 144 and 162.
    /// </summary>
    public void SetHeartRateZones()
    {
        var age = settings.UserAge;
        var range = 220 - age;

        settings.HRGreyZone = (int)(range * 0.6);
        settings.HRBlueZone = (int)(range * 0.7);
        settings.HRGreenZone = (int)(range * 0.8);
        settings.HROrangeZone = (int)(range * 0.9);
        // Requests a re-render so the manual inputs, the lower-bound prefixes and the red zone's
        // "Above" text show the new limits.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavMenu>(0);
        builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container py-3");
        builder.AddMarkupContent(5, "<h3>\n        Auto Set Heart Rate Zones\n    </h3>\n    ");

        AddFormRow(builder, 6, row =>
        {
            row.AddMarkupContent(0, Label("Enter Age"));
            row.OpenElement(1, "div");
            row.AddAttribute(2, "class", "input-group");
            // Typing an age only stores it; the zones are recalculated only when the button is
            // clicked.
            AddNumberInput(row, 3, settings.UserAge, value => settings.UserAge = value, () => settings.UserAge);
            row.AddMarkupContent(4, "\n                    ");
            row.AddMarkupContent(5, "<span class=\"input-group-text\">Years Old</span>");
            row.CloseElement();
        });
        builder.AddMarkupContent(7, "\n\n    ");

        AddFormRow(builder, 8, row =>
        {
            row.OpenElement(0, "button");
            row.AddAttribute(1, "class", "btn btn-primary");
            row.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetHeartRateZones));
            row.AddContent(3, "Set Heart Rate Zones");
            row.CloseElement();
        });
        builder.AddMarkupContent(9, "\n\n    ");
        builder.AddMarkupContent(10, "<h3 class=\"mt-4\">\n        Manual Set Heart Rate Zones\n    </h3>\n\n    ");

        // A null lower bound makes AddZoneRow show a fixed "0 to" prefix instead of a computed
        // one.
        AddZoneRow(builder, 11, "Zone 1: Grey Zone (Warm Up)", null,
            settings.HRGreyZone, value => settings.HRGreyZone = value, () => settings.HRGreyZone);
        builder.AddMarkupContent(12, "\n\n    ");

        // The lower bound is read from the grey limit at render time, so with grey at 108 this row
        // reads "109 to".
        AddZoneRow(builder, 13, "Zone 2: <span class=\"text-primary\">Blue Zone (Fat Burn)</span>", settings.HRGreyZone + 1,
            settings.HRBlueZone, value => settings.HRBlueZone = value, () => settings.HRBlueZone);
        builder.AddMarkupContent(14, "\n\n    ");

        AddZoneRow(builder, 15, "Zone 3: <span class=\"text-success\">Green Zone (Aerobic)</span>", settings.HRBlueZone + 1,
            settings.HRGreenZone, value => settings.HRGreenZone = value, () => settings.HRGreenZone);
        builder.AddMarkupContent(16, "\n\n    ");

        AddZoneRow(builder, 17, "Zone 4: <span class=\"text-warning\">Orange Zone (Anaerobic)</span>", settings.HRGreenZone + 1,
            settings.HROrangeZone, value => settings.HROrangeZone = value, () => settings.HROrangeZone);
        builder.AddMarkupContent(18, "\n\n    ");

        // Zone 5 gets no input; its threshold is shown as one above the orange limit, for example
        // "Above 163 BPM" when orange is 162.
        AddFormRow(builder, 19, row =>
        {
            row.AddMarkupContent(0, Label("Zone 5: <span class=\"text-danger\">Red Zone (VO2 Max)</span>"));
            row.OpenElement(1, "div");
            row.AddAttribute(2, "class", "input-group");
            row.OpenElement(3, "div");
            row.AddAttribute(4, "class", "input-group-prepend");
            row.OpenElement(5, "span");
            row.AddAttribute(6, "class", "input-group-text");
            row.AddContent(7, "Above ");
            row.AddContent(8, settings.HROrangeZone + 1);
            row.AddContent(9, " BPM");
            row.CloseElement();
            row.CloseElement();
            row.CloseElement();
        });

        builder.CloseElement();
    }

    private static string Label(string text)
    {
        // The text is inserted as raw markup, which is what lets the span tags in the zone labels
        // render as styled HTML. Every label gets the same fixed for value.
        return "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>" + text + "</strong></label>\n                ";
    }

    private static void AddFormRow(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        // Opening a region gives the row's content its own sequence-number space, which is why the
        // callers' lambdas restart their numbering at 0.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-12 col-md-5");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-3");
        builder.AddContent(6, content);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddZoneRow(RenderTreeBuilder builder, int sequence, string label, int? lowerBound,
        int value, Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        AddFormRow(builder, sequence, row =>
        {
            row.AddMarkupContent(0, Label(label));
            row.OpenElement(1, "div");
            row.AddAttribute(2, "class", "input-group");
            // The two branches use separate sequence numbers (3, and 4 to 10), so the render diff
            // never confuses the static prefix with the computed one.
            if (lowerBound is null)
            {
                row.AddMarkupContent(3, "<div class=\"input-group-prepend\"><span class=\"input-group-text\">0 to</span></div>\n                    ");
            }
            else
            {
                row.OpenElement(4, "div");
                row.AddAttribute(5, "class", "input-group-prepend");
                row.OpenElement(6, "span");
                row.AddAttribute(7, "class", "input-group-text");
                row.AddContent(8, lowerBound.Value);
                row.AddContent(9, " to ");
                row.CloseElement();
                row.CloseElement();
                row.AddMarkupContent(10, "\n                    ");
            }
            AddNumberInput(row, 11, value, setValue, valueExpression);
            row.AddMarkupContent(12, "\n                    ");
            row.AddMarkupContent(13, "<span class=\"input-group-text\">BPM</span>");
            row.CloseElement();
        });
    }

    private void AddNumberInput(RenderTreeBuilder builder, int sequence, int value,
        Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputNumber<int>>(0);
        builder.AddAttribute(1, "class", "form-control");
        // These are passed to the rendered input as plain HTML attributes; the bound value itself
        // is not clamped here.
        builder.AddAttribute(2, "min", "1");
        builder.AddAttribute(3, "max", "200");
        builder.AddAttribute(4, "step", "1");
        builder.AddComponentParameter(5, nameof(InputNumber<int>.Value), value);
        // Creating the callback with this as the receiver makes the page re-render after the
        // setter runs, so dependent prefixes update. InputNumber, like any InputBase, also needs
        // ValueExpression to identify the field it edits.
        builder.AddComponentParameter(6, nameof(InputNumber<int>.ValueChanged), EventCallback.Factory.Create(this, setValue));
        builder.AddComponentParameter(7, nameof(InputNumber<int>.ValueExpression), valueExpression);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}

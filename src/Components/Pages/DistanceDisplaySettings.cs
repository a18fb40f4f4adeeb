/*
 * Renders a dropdown bound straight to the distance display mode on the injected settings service,
 * so each selection is written to that service's property the moment it changes. The page keeps no
 * state of its own and reads the current value back on every render.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/distancedisplaysettings")]
    public class DistanceDisplaySettings : ComponentBase
    {
        [Inject]
        private SettingsService settings { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container py-3");
            builder.AddMarkupContent(5, "<h3>\n        Display Metrics\n    </h3>\n\n    ");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "mb-3");

            // InputSelect gets Value, ValueChanged and ValueExpression set by hand. This is the
            // same set that two-way binding would produce, and InputBase requires ValueExpression
            // to be present.
            builder.OpenComponent<InputSelect<DistanceDisplayType>>(8);
            builder.AddComponentParameter(9, "class", "form-control");
            builder.AddComponentParameter(10, "Value", settings.DistanceDisplay);
            // The callback's receiver is this page, so after the setter runs the page re-renders
            // and Value reflects the stored setting.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<DistanceDisplayType>(this, (DistanceDisplayType value) =>
            {
                settings.DistanceDisplay = value;
            }));
            builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<DistanceDisplayType>>)(() => settings.DistanceDisplay));
            // The options are built by a separate render fragment, so their sequence numbers are
            // independent of the outer builder's.
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(options =>
            {
                options.OpenElement(14, "option");
                // Each option's value is the enum member's name, and InputSelect parses the chosen
                // string back to the enum. Choosing "By Day" posts "Day", which becomes
                // DistanceDisplayType.Day.
                options.AddAttribute(15, "value", DistanceDisplayType.Session);
                options.AddContent(16, "By Session");
                options.CloseElement();
                options.AddMarkupContent(17, "\n            ");
                options.OpenElement(18, "option");
                options.AddAttribute(19, "value", DistanceDisplayType.Day);
                options.AddContent(20, "By Day");
                options.CloseElement();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(21, "\n        ");
            // The helper text below the dropdown explains what the two choices mean.
            builder.AddMarkupContent(22, "<small id=\"emailHelp\" class=\"form-text text-muted\">Should metrics be displayed by session or summed up by the whole day?</small>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

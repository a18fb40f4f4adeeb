/*
 * Builds the settings page: the navigation menu marked as the settings page, then a container of
 * button-styled links, each going to its own configuration page by plain href. A developer link is
 * added only when the injected DevService reports IsDeveloper. The page reads that flag each time
 * it renders and holds no other state.
 */
namespace WalkingPadRemote.Components.Pages

{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using WalkingPadRemote;
    using WalkingPadRemote.Models;
    using WalkingPadRemote.Services;
    using WalkingPadRemote.Components.Shared;
    using Microsoft.Maui.Animations;
    using BlazorDateRangePicker.Internal.Models;

    [Route("/settings")]
    public class Settings : ComponentBase
    {
        [Inject] private DevService dev { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            // This extra menu parameter is passed only here; the raw data page sends only
            // CurrentPage.
            builder.AddComponentParameter(2, "SettingsDevSwitch", true);
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "container py-3");
            // Each link is static markup, so clicking it navigates by URL and runs no handler in
            // this class.
            builder.AddMarkupContent(6, "<p class=\"mb-3\"><a href=\"/connection\" class=\"btn btn-secondary btn-block\">Connect To Treadmill</a></p>\n\n    ");
            builder.AddMarkupContent(7, "<p class=\"mb-3\"><a href=\"/textsettings\" class=\"btn btn-secondary btn-block\">Change Quick Options </a></p>\n\n    ");
            builder.AddMarkupContent(8, "<p class=\"mb-3\"><a href=\"/unitsettings\" class=\"btn btn-secondary btn-block\">Change Units (KPH/MPH)</a></p>\n\n    ");
            builder.AddMarkupContent(9, "<p class=\"mb-3\"><a href=\"/distancedisplaysettings\" class=\"btn btn-secondary btn-block\">Change Display (by Day or Session)</a></p>\n\n    ");
            builder.AddMarkupContent(10, "<p class=\"mb-3\"><a href=\"/backupandsync\" class=\"btn btn-secondary btn-block\">Cloud Backup and Sync ☁</a></p>\n\n    ");
            builder.AddMarkupContent(11, "<p class=\"mb-3\"><a href=\"/autostopsettings\" class=\"btn btn-secondary btn-block\">Configure Auto Stop</a></p>");
            builder.AddMarkupContent(13, "<p class=\"mb-3\"><a href=\"/heartrateconnection\" class=\"btn btn-secondary btn-block\">Connect To Heart Rate Monitor</a></p>");
            builder.AddMarkupContent(14, "<p class=\"mb-3\"><a href=\"/heartratetarget\" class=\"btn btn-secondary btn-block\">Set Heart Rate Zones</a></p>");
            // The flag is read on every render, but this class does not subscribe to changes in
            // it, so a change shows only when the page renders again.
            if (dev.IsDeveloper)
            {
                builder.AddMarkupContent(12, "<p class=\"mb-3\"><a href=\"/debug\" class=\"btn btn-secondary btn-block\">Developer Data</a></p>");
            }
            // This closes the container div opened earlier, which wraps every link, including the
            // developer one.
            builder.CloseElement();
        }
    }

}

/*
 * Renders the app's navigation twice: a wide bar with icon and caption per page, shown from the md
 * breakpoint up, and an icon-only bar fixed to the bottom below it. Each bar has home, stats,
 * achievements and settings items and highlights the one matching CurrentPage. On the wide bar,
 * when CurrentPage is Settings and SettingsDevSwitch is set, the Settings caption calls
 * BecomeNormalOrDeveloper instead of linking; the fifth click flips the DevService role and forces
 * a full reload. Static helpers build the class strings and icon markup shared by both bars.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Shared
{
    public class NavMenu : ComponentBase
    {
        /// <summary>
        /// The default PageEnum value is treated as the home (Remote) page in both bars.
        /// </summary>
        [Parameter] public PageEnum CurrentPage { get; set; }
        [Parameter] public bool SettingsDevSwitch { get; set; }
        [Inject] DevService dev { get; set; }
        [Inject] NavigationManager navigation { get; set; }

        /// <summary>
        /// Only the fifth click toggles; the counter is not reset here, but the forced reload
        /// recreates the component so counting restarts from zero.
        /// </summary>
        public int RequestCount { get; set; }

        public void BecomeNormalOrDeveloper()
        {
            RequestCount++;
            if (RequestCount == 5)
            {
                if (dev.IsDeveloper)
                {
                    dev.SetUserAsNormal();
                }
                else
                {
                    dev.SetUserAsDeveloper();
                }
                // The page around the menu shows or hides its developer link
                navigation.Refresh(forceReload: true);
            }
            // Re-renders after every click, including the four that change nothing.
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Wide screens: icon and caption on top of the page
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "top-app-bar d-none d-md-block");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "container");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row text-center");

            // AddWideItem consumes sequence through sequence+3, so each call is followed by the
            // next free number, e.g. 6 to 9, then 10 for the whitespace.
            AddWideItem(builder, 6, CurrentPage == default(PageEnum), "house", "/", "Remote");
            builder.AddMarkupContent(10, "\n            ");
            AddWideItem(builder, 11, CurrentPage == PageEnum.Stats, "calculator", "/stats", "Stats");
            builder.AddMarkupContent(15, "\n            ");
            AddWideItem(builder, 16, CurrentPage == PageEnum.Achivements, "trophy", "/achievements", "Achievements");
            builder.AddMarkupContent(20, "\n            ");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", ItemClass(CurrentPage == PageEnum.Settings));
            builder.AddMarkupContent(23, Icon("gear") + "\n                <br>");
            // The two branches use different sequence numbers (24 to 27 versus 28), so the diff
            // swaps the click target and the plain link cleanly when the condition changes.
            if (CurrentPage == PageEnum.Settings && SettingsDevSwitch)
            {
                builder.OpenElement(24, "a");
                // The callback uses this component as receiver, so Blazor re-renders it after the
                // handler runs.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BecomeNormalOrDeveloper));
                builder.AddAttribute(26, "class", "top-bar-text stretched-link");
                builder.AddContent(27, "Settings");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(28, "<a href=\"/settings\" class=\"top-bar-text stretched-link\">Settings</a>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n\n");

            // Narrow screens: icons only, fixed to the bottom
            builder.OpenElement(30, "div");
            // d-block d-md-none is the exact complement of the wide bar's d-none d-md-block, so
            // only one bar shows at any width.
            builder.AddAttribute(31, "class", "top-app-bar d-block d-md-none fixed-bottom");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "container");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "row text-center");

            // AddNarrowItem consumes sequence through sequence+2, leaving e.g. 39 free after 36.
            AddNarrowItem(builder, 36, CurrentPage == default(PageEnum), "house", "/");
            builder.AddMarkupContent(39, "\n            ");
            AddNarrowItem(builder, 40, CurrentPage == PageEnum.Stats, "calculator", "/stats");
            builder.AddMarkupContent(43, "\n            ");
            AddNarrowItem(builder, 44, CurrentPage == PageEnum.Achivements, "trophy", "/achievements");
            builder.AddMarkupContent(47, "\n            ");
            AddNarrowItem(builder, 48, CurrentPage == PageEnum.Settings, "gear", "/settings");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private static string ItemClass(bool highlighted)
        {
            // ItemClass(true) gives "col-3 top-app-bar-highlighted-item top-app-bar-item"; false
            // leaves a double space, which the class list ignores.
            return "col-3 " + (highlighted ? "top-app-bar-highlighted-item" : "") + " top-app-bar-item";
        }

        private static string Icon(string name)
        {
            // Icon("gear") yields a Bootstrap Icons tag with classes bi bi-gear-fill top-bar-icon.
            return "<i class=\"bi bi-" + name + "-fill top-bar-icon\"></i>";
        }

        private static void AddWideItem(RenderTreeBuilder builder, int sequence, bool highlighted, string icon, string href, string text)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", ItemClass(highlighted));
            builder.AddMarkupContent(sequence + 2, Icon(icon) + "\n                <br>\n                ");
            // href and text are concatenated into the markup unchanged; every caller here passes
            // fixed literals.
            builder.AddMarkupContent(sequence + 3, "<a href=\"" + href + "\" class=\"top-bar-text stretched-link\">" + text + "</a>");
            builder.CloseElement();
        }

        private static void AddNarrowItem(RenderTreeBuilder builder, int sequence, bool highlighted, string icon, string href)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", ItemClass(highlighted));
            // With no caption, the icon goes inside the anchor so the link has visible content to
            // click.
            builder.AddMarkupContent(sequence + 2, "<a href=\"" + href + "\" class=\"top-bar-text stretched-link\">" + Icon(icon) + "</a>");
            builder.CloseElement();
        }
    }
}

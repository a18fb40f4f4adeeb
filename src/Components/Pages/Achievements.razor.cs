/*
 * Blazor page that splits the injected service's achievements into completed ones (PercentComplete
 * exactly 100, largest Distance first) and up to three unfinished ones (smallest Distance first),
 * then renders the navigation menu, the upcoming entries, a rule and the completed entries. It
 * subscribes to the service's StateHasChanged event after building the lists, rebuilds both lists
 * and re-renders whenever the event fires, and removes the handler in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/achievements")]
    public class Achievements : ComponentBase, IDisposable
    {
        [Inject] AchievementService achivement { get; set; }
        List<AchievementEntry> completeAchievements { get; set; } = new List<AchievementEntry>();
        List<AchievementEntry> nextThreeAchivements { get; set; } = new List<AchievementEntry>();

        protected override void OnInitialized()
        {
            completeAchievements = achivement.Achivements.Where(x => x.PercentComplete == 100).OrderByDescending(x => x.Distance).ToList();
            // Any value other than exactly 100 counts as unfinished, so 99.5 lands here; Take(3)
            // yields fewer items, or none, when fewer remain.
            nextThreeAchivements = achivement.Achivements.Where(x => x.PercentComplete != 100).OrderBy(x => x.Distance).Take(3).ToList();
            // The service holds this handler until Dispose removes it, so the two methods must
            // stay paired.
            achivement.StateHasChanged += OnStateHasChanged;
        }

        public async Task OnStateHasChanged()
        {
            // The event may be raised off the renderer's context; InvokeAsync runs the list
            // rebuild and StateHasChanged on it, so rendering never sees half-updated lists.
            await InvokeAsync(() =>
            {
                completeAchievements = achivement.Achivements.Where(x => x.PercentComplete == 100).OrderByDescending(x => x.Distance).ToList();
                nextThreeAchivements = achivement.Achivements.Where(x => x.PercentComplete != 100).OrderBy(x => x.Distance).Take(3).ToList();
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            achivement.StateHasChanged -= OnStateHasChanged;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, nameof(NavMenu.CurrentPage), PageEnum.Achivements);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container py-2");
            builder.OpenElement(5, "div");

            // Each loop item reuses the same sequence numbers and no key is set, so the diff
            // matches displays by position.
            foreach (var upcoming in nextThreeAchivements)
            {
                builder.OpenComponent<AchievementDisplay>(6);
                builder.AddComponentParameter(7, "Achivement", upcoming);
                builder.CloseComponent();
            }

            builder.AddMarkupContent(8, "<hr class=\"mt-4\">");

            foreach (var done in completeAchievements)
            {
                builder.OpenComponent<AchievementDisplay>(9);
                builder.AddComponentParameter(10, "Achivement", done);
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

using Newtonsoft.Json;
using System.Text.Json;

namespace WalkingPadRemote.Services
{
    public class AchievementService
    {
        private readonly StatsService _stats;

        public event Func<Task>? StateHasChanged;
        public async Task InvokeStateHasChanged()
        {
            if (StateHasChanged is not null)
                await StateHasChanged();
        }

        public AchievementEntry? CurrentAchievement { get; set; }
        public List<AchievementEntry>? Achivements { get; set; }
        
        public Timer? Timer { get; set; }

        public void Dispose()
        {
            _stats.StatsHaveLoaded -= OnStatsHaveLoaded;
            Timer?.Dispose();
        }

        public async Task OnStatsHaveLoaded()
        {
            UpdateStatusPercent();
            UpdateCurrentAchivement();
        }

        public void UpdateStatusPercent()
        {
            if (Achivements is null)
                return;

            var distanceKm = _stats.DistanceTotalKmLive;
            foreach(var achivement in Achivements)
            {
                var percent = (distanceKm / achivement.Distance.Kilometers) * 100;
                if (percent > 100)
                    percent = 100;

                achivement.PercentComplete = percent;
            }
        }

        public void UpdateCurrentAchivement()
        {
            if (Achivements is null)
                return;

            var currentAchievement = Achivements
                .Where(x => x.PercentComplete != 100)
                .OrderByDescending(x => x.PercentComplete)
                .FirstOrDefault();

            CurrentAchievement = currentAchievement;
        }

        async void OnTimerElapsed(object x)
        {
            UpdateStatusPercent();
            UpdateCurrentAchivement();
            await InvokeStateHasChanged();
        }
    }
}

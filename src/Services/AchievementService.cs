/*
 * Tracks a fixed list of distance milestones against the user's total distance and picks the one
 * currently in progress. The constructor builds the list, subscribes to the stats service's load
 * event and computes the percentages at once. A timer then repeats the same two steps every five
 * seconds and notifies listeners. Each refresh must run UpdateStatusPercent before
 * UpdateCurrentAchivement, because the selection reads the percentages that the first step writes.
 */
using Newtonsoft.Json;
using System.Text.Json;

namespace WalkingPadRemote.Services
{
    public class AchievementService
    {
        private readonly StatsService _stats;

        /// <summary>
        /// Raised after each timer refresh so subscribers can redraw.
        /// </summary>
        public event Func<Task>? StateHasChanged;
        public async Task InvokeStateHasChanged()
        {
            if (StateHasChanged is not null)
                await StateHasChanged();
        }

        /// <summary>
        /// Null when every milestone is complete.
        /// </summary>
        public AchievementEntry? CurrentAchievement { get; set; }
        public List<AchievementEntry>? Achivements { get; set; }
        
        public Timer? Timer { get; set; }

        public AchievementService(StatsService stats)
        {
            _stats = stats;
            // Distances mix kilometres, metres and miles; UnitsNet converts each one to kilometres
            // when the percentages are computed.
            Achivements = new List<AchievementEntry>
            {
                new("Golden Gate Bridge", UnitsNet.Length.FromKilometers(2.7)) { Trivia = "The bridge opened in 1937 and spans the strait at the mouth of San Francisco Bay." },
                new("5K", UnitsNet.Length.FromKilometers(5)) { Trivia = "About 3.1 miles, the distance of most weekend park runs." },
                new("Everest From Sea Level", UnitsNet.Length.FromMeters(8849)) { Trivia = "Mount Everest stands 8,849 m above sea level, the highest summit on Earth." },
                new("10K", UnitsNet.Length.FromKilometers(10)) { Trivia = "The 10,000 metres has been an Olympic track event since 1912." },
                new("Length of Manhattan", UnitsNet.Length.FromMiles(13.4)) { Trivia = "Manhattan runs about 13.4 miles from the Battery to Inwood." },
                new("Half Marathon", UnitsNet.Length.FromKilometers(21.0975)) { Trivia = "Exactly half of the marathon: 21.0975 km." },
                new("English Channel", UnitsNet.Length.FromKilometers(33)) { Trivia = "The Strait of Dover, the Channel's narrowest point, is about 33 km across." },
                new("Marathon", UnitsNet.Length.FromKilometers(42.195)) { Trivia = "The marathon's 42.195 km comes from the course of the 1908 London Olympics." },
                new("Hadrian's Wall Path", UnitsNet.Length.FromMiles(84)) { Trivia = "The trail follows the Roman wall 84 miles across northern England, coast to coast." },
                new("Land's End to John o' Groats", UnitsNet.Length.FromMiles(874)) { Trivia = "The classic end-to-end journey across Great Britain is about 874 miles by road." },
                new("Appalachian Trail", UnitsNet.Length.FromMiles(2190)) { Trivia = "The footpath runs about 2,190 miles from Georgia to Maine." },
            };
            // Recomputes progress whenever stats finish loading; Dispose removes this handler.
            _stats.StatsHaveLoaded += OnStatsHaveLoaded;
            UpdateStatusPercent();
            UpdateCurrentAchivement();

            // First fires five seconds after construction, then every five seconds.
            Timer = new Timer(OnTimerElapsed, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }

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
                // Example: 1.35 km walked against the 2.7 km bridge gives 50.
                var percent = (distanceKm / achivement.Distance.Kilometers) * 100;
                // Capping keeps IsComplete true once the distance is passed, since it tests for
                // exactly 100.
                if (percent > 100)
                    percent = 100;

                achivement.PercentComplete = percent;
            }
        }

        public void UpdateCurrentAchivement()
        {
            if (Achivements is null)
                return;

            // Picks the unfinished entry with the highest percent; the sort is stable, so ties
            // keep list order.
            CurrentAchievement = Achivements
                .Where(x => x.PercentComplete != 100)
                .OrderByDescending(x => x.PercentComplete)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs on a thread-pool thread and refreshes the same way as the stats event, then
        /// notifies listeners.
        /// </summary>
        async void OnTimerElapsed(object x)
        {
            UpdateStatusPercent();
            UpdateCurrentAchivement();
            await InvokeStateHasChanged();
        }
    }
}

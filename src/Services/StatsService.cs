/*
 * Turns the walking history held by HistoryService into step, distance (kilometres and miles) and
 * run-time totals for today, this month, this year and all time. The stored totals leave out the
 * in-progress entry, and the Live properties add it back each time they are read. The constructor
 * subscribes to the history events and computes the totals once. A history load recomputes the
 * totals and raises StatsHaveLoaded, while a history change only recomputes them. Dispose removes
 * both subscriptions.
 */
using UnitsNet.Units;
using WalkingPadRemote.ApiInterface;

namespace WalkingPadRemote.Services
{
    public class StatsService
    {
        private readonly HistoryService _history;

        /// <summary>
        /// Raised after a history load has been processed, and once more from the constructor on a
        /// thread-pool task.
        /// </summary>
        public event Func<Task> StatsHaveLoaded;
        #region Properties

        /// <summary>
        /// Set to true only when UpdateStats finds a non-null History; it stays false while the
        /// history has not loaded.
        /// </summary>
        public bool HasBeenInitialized { get; set; }
        public int StepsToday { get; set; }
        public int StepsThisMonth { get; set; }
        public int StepsThisYear { get; set; }
        public int StepsTotal { get; set; }
        public double DistanceTodayKm { get; set; }
        public double DistanceThisMonthKm { get; set; }
        public double DistanceThisYearKm { get; set; }
        public double DistanceTotalKm { get; set; }
        public double DistanceTodayMi { get; set; }
        public double DistanceThisMonthMi { get; set; }
        public double DistanceThisYearMi { get; set; }
        public double DistanceTotalMi { get; set; }
        public TimeSpan TimeToday { get; set; }
        public TimeSpan TimeThisMonth { get; set; }
        public TimeSpan TimeThisYear { get; set; }
        public TimeSpan TimeTotal { get; set; }

        /// <summary>
        /// Each Live value is the stored total plus the current entry, read fresh on every access.
        /// For example, StepsToday 4000 plus 250 steps in the current entry gives 4250. UpdateStats
        /// excludes the current entry from the stored sums, so it is counted once. The current
        /// entry is added to every period without checking its date.
        /// </summary>
        public int StepsTodayLive => StepsToday + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.StepCount);
        public int StepsThisMonthLive => StepsThisMonth + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.StepCount);
        public int StepsThisYearLive => StepsThisYear + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.StepCount);
        public int StepsTotalLive => StepsTotal + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.StepCount);
        public double DistanceTodayKmLive => DistanceTodayKm + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInKilometers);
        public double DistanceThisMonthKmLive => DistanceThisMonthKm + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInKilometers);
        public double DistanceThisYearKmLive => DistanceThisYearKm + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInKilometers);
        public double DistanceTotalKmLive => DistanceTotalKm + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInKilometers);
        public double DistanceTodayMiLive => DistanceTodayMi + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInMiles);
        public double DistanceThisMonthMiLive => DistanceThisMonthMi + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInMiles);
        public double DistanceThisYearMiLive => DistanceThisYearMi + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInMiles);
        public double DistanceTotalMiLive => DistanceTotalMi + (_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.DistanceInMiles);
        /// <summary>
        /// The current entry's run time in seconds is converted to a TimeSpan before it is added to
        /// the stored total.
        /// </summary>
        public TimeSpan TimeTodayLive => TimeToday + TimeSpan.FromSeconds(_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.RunTimeInSeconds);
        public TimeSpan TimeThisMonthLive => TimeThisMonth + TimeSpan.FromSeconds(_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.RunTimeInSeconds);
        public TimeSpan TimeThisYearLive => TimeThisYear + TimeSpan.FromSeconds(_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.RunTimeInSeconds);
        public TimeSpan TimeTotalLive => TimeTotal + TimeSpan.FromSeconds(_history.CurrentHistoryEntry == null ? 0 : _history.CurrentHistoryEntry.RunTimeInSeconds);

        #endregion Properties

        #region Constructors

        public StatsService(HistoryService history)
        {
            _history = history;
            _history.HistoryHasLoaded += OnHistoryHasLoaded;
            _history.HistoryHasChanged += OnHistoryHasChanged;
            // A new instance always has HasBeenInitialized false, so this branch runs on every
            // construction.
            if (!HasBeenInitialized)
            {
                UpdateStats();
                // The event is raised even when UpdateStats returned early because History was
                // null. The task is not awaited, so exceptions thrown by handlers never reach the
                // constructor.
                _ = Task.Run(InvokeStatsHaveLoaded);
            }
        }

        /// <summary>
        /// Invoking a multicast Func&lt;Task&gt; runs every handler, but only the task returned by
        /// the last handler is awaited.
        /// </summary>
        public async Task InvokeStatsHaveLoaded()
        {
            if (StatsHaveLoaded != null)
                await StatsHaveLoaded.Invoke();
        }

        public async Task OnHistoryHasLoaded()
        {
            UpdateStats();
            await InvokeStatsHaveLoaded();
        }

        public async Task OnHistoryHasChanged()
        {
            // This method has no await, so it runs synchronously and does not raise
            // StatsHaveLoaded.
            UpdateStats();
        }

        #endregion Constructors

        #region Methods

        public void UpdateStats()
        {
            // Returning early leaves all totals at their previous values.
            if (_history.History == null)
                return;
            HasBeenInitialized = true;
            // The current entry is removed with !=, and entries that ran for 10 seconds or less
            // are dropped. The query is deferred, so each ToList call and each all-time total
            // enumerates History again.
            var query = _history.History.Where(x => x != _history.CurrentHistoryEntry)
                .Where(x => x.RunTimeInSeconds > 10).AsQueryable();
            var historyToday = query.Where(x => x.ForDate.Date == DateTimeOffset.Now.Date).ToList();
            // Both the month and the year must match. An entry from March of last year is
            // therefore excluded this March.
            var historyThisMonth = query.Where(x => x.ForDate.Month == DateTime.Now.Month)
                .Where(x => x.ForDate.Year == DateTime.Now.Year).ToList();
            var historyThisYear = query.Where(x => x.ForDate.Year == DateTime.Now.Year).ToList();

            StepsToday = historyToday.Select(x => x.StepCount).Sum();
            StepsThisMonth = historyThisMonth.Select(x => x.StepCount).Sum();
            StepsThisYear = historyThisYear.Select(x => x.StepCount).Sum();
            // All-time totals sum the whole filtered query rather than one of the period lists.
            StepsTotal = query.Select(x => x.StepCount).Sum();


            DistanceTodayKm = historyToday.Select(x => x.DistanceInKilometers).Sum();
            DistanceThisMonthKm = historyThisMonth.Select(x => x.DistanceInKilometers).Sum();
            DistanceThisYearKm = historyThisYear.Select(x => x.DistanceInKilometers).Sum();
            DistanceTotalKm = query.Select(x => x.DistanceInKilometers).Sum();

            // Miles are converted from the kilometre sums using UnitsNet; the entries' own
            // DistanceInMiles values are not summed.
            DistanceTodayMi = new UnitsNet.Length(DistanceTodayKm, LengthUnit.Kilometer).Miles;
            DistanceThisMonthMi = new UnitsNet.Length(DistanceThisMonthKm, LengthUnit.Kilometer).Miles;
            DistanceThisYearMi = new UnitsNet.Length(DistanceThisYearKm, LengthUnit.Kilometer).Miles;
            DistanceTotalMi = new UnitsNet.Length(DistanceTotalKm, LengthUnit.Kilometer).Miles;

            // Seconds are summed first and then converted once to a TimeSpan.
            var timeToday = historyToday.Select(x => x.RunTimeInSeconds).Sum();
            var timeThisMonth = historyThisMonth.Select(x => x.RunTimeInSeconds).Sum();
            var timeThisYear = historyThisYear.Select(x => x.RunTimeInSeconds).Sum();
            var timeTotal = query.Select(x => x.RunTimeInSeconds).Sum();

            TimeToday = TimeSpan.FromSeconds(timeToday);
            TimeThisMonth = TimeSpan.FromSeconds(timeThisMonth);
            TimeThisYear = TimeSpan.FromSeconds(timeThisYear);
            TimeTotal = TimeSpan.FromSeconds(timeTotal);
        }

        /// <summary>
        /// Callers must call this to detach the instance. Until then, HistoryService keeps a
        /// reference to this object through its event handlers.
        /// </summary>
        public void Dispose()
        {
            _history.HistoryHasLoaded -= OnHistoryHasLoaded;
            _history.HistoryHasChanged -= OnHistoryHasChanged;
        }

        #endregion Methods
    }
}

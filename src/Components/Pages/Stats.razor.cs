/*
 * Drives the stats page: on start it subscribes to the history service's change event and drops
 * sessions of 10 seconds or less. It then collects the dates of the remaining sessions for
 * calendar highlighting and builds the current month's sessions twice. One copy is plain entries
 * for the sortable grid; the other wraps each entry with heart-rate chart data for card view. When
 * the calendar's month changes, both lists are rebuilt from the filtered history for that month,
 * and Dispose removes the event subscription.
 */
using ApexCharts;

using BlazorDateRangePicker;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.QuickGrid;

using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages;

partial class Stats : ComponentBase, IDisposable
{
    [Inject]
    StatsService stats { get; set; } = null!;

    [Inject]
    HistoryService history { get; set; } = null!;

    /// <summary>
    /// Card-view list for the shown month, each entry paired with its chart data and options.
    /// </summary>
    IQueryable<HistoryEntryWithChart>? historyEntriesWithChart;
    IQueryable<HistoryEntry>? historyEntries;
    /// <summary>
    /// Filtered full history; both month queries start from this, so it must be set before they
    /// run.
    /// </summary>
    IQueryable<HistoryEntry>? allHistoryEntries;

    List<DateTimeOffset>? HighlightDays { get; set; } = null!;
    public bool AsCard { get; set; } = false;

    protected override void OnInitialized()
    {
        // Subscribing before the null check keeps the page re-rendering on service changes even
        // when no history existed at start.
        history.StateHasChanged += OnStateHasChanged;

        if (history.History is null)
            return;

        var today = DateTimeOffset.Now;

        // Initialy filter data for only 10 seconds or more and current month for performance reasons
        allHistoryEntries = history.History.Where(x => x.RunTimeInSeconds > 10).AsQueryable();

        // One date per session, duplicates kept; only the date part is compared when highlighting.
        HighlightDays = [.. allHistoryEntries.Select(x => x.ForDate)];

        historyEntriesWithChart = GetHistoryForMonthWithChart(today);
        historyEntries = GetHistoryForMonth(today);
    }


    /// <summary>
    /// The service may raise this off the render thread, so InvokeAsync moves StateHasChanged onto
    /// the component's dispatcher.
    /// </summary>
    public async Task OnStateHasChanged()
    {
        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the service from calling back into a disposed page.
    /// </summary>
    public void Dispose() => history.StateHasChanged -= OnStateHasChanged;

    public class HistoryEntryWithChart
    {
        public HistoryEntry Entry { get; set; }
        public List<HeartRateChartData> Data { get; set; } = [];
        public ApexChartOptions<HeartRateChartData> Options { get; set; } = new ApexChartOptions<HeartRateChartData>();

        /// <summary>
        /// Builds a single "Base" data point holding each zone's seconds, cast to int so fractions
        /// are truncated, plus sparkline options with hover, tooltip and animation turned off.
        /// </summary>
        public HistoryEntryWithChart(HistoryEntry entry)
        {
            Entry = entry;
            Data.Add(new HeartRateChartData
            {
                Category = "Base",
                SecondsInGreyZone = (int)entry.HrGreyInSeconds,
                SecondsInBlueZone = (int)entry.HrBlueInSeconds,
                SecondsInGreenZone = (int)entry.HrGreenInSeconds,
                SecondsInOrangeZone = (int)entry.HrOrangeInSeconds,
                SecondsInRedZone = (int)entry.HrRedInSeconds
            });
            Options.States = new States
            {
                Hover = new StatesHover { Filter = new StatesFilter { Type = StatesFilterType.none } },
                Active = new StatesActive { Filter = new StatesFilter { Type = StatesFilterType.none } }
            };
            Options.Chart = new Chart
            {
                Sparkline = new ChartSparkline { Enabled = true },
                Background = "transparent",
                Width = "100%",
                Height = "150px",
                Animations = new Animations { Enabled = false }
            };
            Options.Tooltip = new Tooltip { Enabled = false };
            Options.Theme = new Theme { Mode = Mode.Light };
            Options.PlotOptions = new PlotOptions { Bar = new PlotOptionsBar { ColumnWidth = "100%" } };
            // Colors are listed in zone order grey, blue, green, orange, red, the same order the
            // series appear in the chart markup.
            Options.Colors = ["#e9ecef", "#339af0", "#37b24d", "#ff922b", "#fa5252"];
        }
    }
    public class HeartRateChartData
    {
        public string Category { get; set; } = string.Empty;
        public int SecondsInGreyZone { get; set; }
        public int SecondsInBlueZone { get; set; }
        public int SecondsInGreenZone { get; set; }
        public int SecondsInOrangeZone { get; set; }
        public int SecondsInRedZone { get; set; }
    }

    /// <summary>
    /// Returns the calendar CSS class for a day: a session logged at any time on the 3rd marks the
    /// 3rd with "dthighlight".
    /// </summary>
    object CustomDateFunction(DateTimeOffset day)
    {
        return HighlightDays!.Any(d => d.Date == day.Date) ? "dthighlight" : String.Empty;
    }

    void ToCard()
    {
        AsCard = true;
    }

    void ToTable()
    {
        AsCard = false;
    }

    DateRangePicker Picker = null!;

    async Task OnMonthChanged()
    {
        if (Picker is null)
            return;

        var month = Picker.LeftCalendar.Month;

        // Emptying the cards and rendering first removes the old charts; in card view the 100 ms
        // pause gives them time to go before new ones are built.
        historyEntriesWithChart = new List<HistoryEntryWithChart>().AsQueryable();

        StateHasChanged();
        if (AsCard)
            await Task.Delay(100);
        historyEntriesWithChart = GetHistoryForMonthWithChart(month);
        historyEntries = GetHistoryForMonth(month);

        StateHasChanged();
    }

    IQueryable<HistoryEntryWithChart> GetHistoryForMonthWithChart(DateTimeOffset month)
    {
        // Month and year are both matched, so March 2024 and March 2025 stay apart; newest
        // sessions come first, and ToList builds each chart wrapper once instead of on every
        // enumeration.
        var result = allHistoryEntries!
            .Where(x => x.ForDate.Month == month.Month)
            .Where(x => x.ForDate.Year == month.Year)
            .OrderByDescending(x => x.CreatedOnUtc)
            .Select(x => new HistoryEntryWithChart(x))
            .ToList();
        return result.AsQueryable();
    }

    IQueryable<HistoryEntry> GetHistoryForMonth(DateTimeOffset month)
    {
        // Same month and year filter and ordering as the card list, without chart wrappers, for
        // the grid.
        var result = allHistoryEntries!
            .Where(x => x.ForDate.Month == month.Month)
            .Where(x => x.ForDate.Year == month.Year)
            .OrderByDescending(x => x.CreatedOnUtc)
            .ToList();
        return result.AsQueryable();
    }

    [Inject]
    WalkingPadDeviceService device { get; set; } = null!;

    GridSort<HistoryEntry> sortByDistance = GridSort<HistoryEntry>.ByAscending(x => x.DistanceInKilometers),
        sortByRuntime = GridSort<HistoryEntry>.ByAscending(x => x.RunTimeInSeconds),
        sortByCreateTime = GridSort<HistoryEntry>.ByAscending(x => x.CreatedOnUtc),
        sortByAverageHeartRate,
        sortByHrGrey,
        sortByHrGreen,
        sortByHrBlue,
        sortByHrOrange,
        sortByHrRed;
}

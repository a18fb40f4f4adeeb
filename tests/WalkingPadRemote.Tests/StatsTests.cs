/*
 * Adds sessions directly into HistoryService and checks how the Stats page shows them in its
 * totals, calendar, month table, cards, sorting and month paging. It also checks how achievements
 * follow the distance walked. Sessions from every test stay in the shared history, so the checks
 * look for the added values rather than exact counts.
 */
using Bunit;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Components.Pages;
using WalkingPadRemote.Services;
using Index = WalkingPadRemote.Components.Pages.Index;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class StatsTests(AppFixture app)
{
    private readonly HistoryService history = app.Get<HistoryService>();
    private readonly StatsService stats = app.Get<StatsService>();

    private async Task<HistoryEntry> Walked(DateTime day, double kilometres, int steps, double seconds, double greenSeconds = 0)
    {
        // Builds a session on the given day, with miles derived from kilometres (1.25 km gives
        // about 0.777 mi). CreatedOnUtc holds the moment in UTC, while ForDate keeps the local
        // calendar day and only marks it as UTC. The entry is then announced through
        // InvokeHistoryHasChanged.
        var entry = new HistoryEntry
        {
            Id = Guid.NewGuid(), CreatedOnUtc = day.ToUniversalTime(), ForDate = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc),
            DistanceInKilometers = kilometres, DistanceInMiles = kilometres / 1.609344, StepCount = steps,
            RunTimeInSeconds = seconds, HrGreenInSeconds = greenSeconds
        };
        history.History.Add(entry);
        await history.InvokeHistoryHasChanged();
        return entry;
    }

    /// <summary>
    /// Clicks the prev or next button and waits until the heading shows that month as a full month
    /// name and year.
    /// </summary>
    private static void MoveMonth(IRenderedComponent<Stats> page, string button, DateTime month)
    {
        AppFixture.Act(page, p => p.Find("button." + button), e => e.Click());
        page.WaitForAssertion(() => Assert.Equal(month.ToString("MMMM yyyy"), page.Find(".month").TextContent));
    }

    [Fact]
    public async Task StatsPage_ShowsTotalsCalendarGridAndCards()
    {
        var today = await Walked(DateTime.Now, 1.25, 1700, 900, greenSeconds: 600);
        var earlier = await Walked(DateTime.Now.AddMonths(-1), 2.5, 3300, 1800);
        using var tab = app.NewContext();
        var page = tab.Render<Stats>();

        // The third totals row holds both today's steps and the all-time steps.
        var totals = page.FindAll("tbody tr").Select(r => r.TextContent).ToList();
        Assert.Contains(stats.StepsTodayLive.ToString("n0"), totals[2]);
        Assert.Contains(stats.StepsTotalLive.ToString("n0"), totals[2]);
        // This test alone adds 1700 + 3300 = 5000 steps, and earlier tests' sessions add to that.
        Assert.True(stats.StepsTotal >= 5000);
        Assert.Contains(page.FindAll("td.dthighlight"), d => d.TextContent == DateTime.Now.Day.ToString());

        // The table lists only the shown month, so this month's session appears in it and last
        // month's does not.
        page.WaitForAssertion(() => Assert.Contains(today.StepCount.ToString(), page.Find("table.table-striped").TextContent));
        Assert.DoesNotContain(earlier.StepCount.ToString(), page.Find("table.table-striped").TextContent);

        MoveMonth(page, "prev", DateTime.Now.AddMonths(-1));
        page.WaitForAssertion(() => Assert.Contains(earlier.StepCount.ToString(), page.Find("table.table-striped").TextContent));
        Assert.DoesNotContain(today.StepCount.ToString(), page.Find("table.table-striped").TextContent);
        MoveMonth(page, "next", DateTime.Now);

        // The Cards view shows a card with today's steps and a bar chart, and the Table button
        // then brings the table back.
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Cards"), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".card"), c => c.TextContent.Contains(today.StepCount.ToString("n0"))));
        Assert.NotEmpty(page.FindAll(".apex-bar"));
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Table"), e => e.Click());
        Assert.NotNull(page.Find("table.table-striped"));
    }

    [Fact]
    public async Task StatsGrid_SortsEachSortableColumnBothWays()
    {
        // Three sessions with distinct times and distances, so each sort order is unambiguous.
        var now = DateTime.Now;
        await Walked(now.AddMinutes(-3), 0.5, 500, 400);
        await Walked(now.AddMinutes(-2), 0.2, 300, 900);
        await Walked(now.AddMinutes(-1), 0.9, 100, 200);
        using var tab = app.NewContext();
        var page = tab.Render<Stats>();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("table.table-striped tbody tr")));
        List<string> Column(int index) => page.FindAll("table.table-striped tbody tr").Select(r => r.Children[index].TextContent.Trim()).ToList();

        foreach (var (index, title) in new[] { (1, "Time"), (2, "Distance") })
        {
            AppFixture.Act(page, p => p.FindAll("button.col-title").Single(b => b.TextContent.Contains(title)), e => e.Click());
            var ascending = Column(index);
            // A cell's first word, with its colons removed, is compared as a number, so a time
            // such as 6:40 compares as 640.
            Assert.Equal(ascending.OrderBy(x => double.Parse(x.Split(' ')[0].Replace(":", ""))), ascending);
            AppFixture.Act(page, p => p.FindAll("button.col-title").Single(b => b.TextContent.Contains(title)), e => e.Click());
            // A second click on the same title must give exactly the reverse order.
            Assert.Equal(Enumerable.Reverse(ascending), Column(index));
        }
    }

    [Fact]
    public async Task StatsGrid_KeepsTheSameMonthOfAnotherYearApart()
    {
        // A session in the same month a year back must not show in this month's table.
        var lastYear = await Walked(DateTime.Now.AddYears(-1), 4.4, 4321, 2000);
        using var tab = app.NewContext();
        var page = tab.Render<Stats>();

        page.WaitForAssertion(() => Assert.Contains("<tr", page.Find("table.table-striped tbody").InnerHtml));
        Assert.DoesNotContain(lastYear.StepCount.ToString(), page.Find("table.table-striped").TextContent);
        // Twelve prev moves, each waiting for its heading, reach last year's month.
        for (var i = 1; i <= 12; i++)
            MoveMonth(page, "prev", DateTime.Now.AddMonths(-i));
        page.WaitForAssertion(() => Assert.Contains(lastYear.StepCount.ToString(), page.Find("table.table-striped").TextContent));
    }

    [Fact]
    public async Task Achievements_FollowTheDistanceWalkedOnTheirPageAndTheRemote()
    {
        await Walked(DateTime.Now, 6, 8000, 3600);
        var achievements = app.Get<AchievementService>();
        // Recomputes achievements from stats that now include the 6 km added above.
        await achievements.OnStatsHaveLoaded();
        using var tab = app.NewContext();
        var page = tab.Render<Achievements>();

        var shown = page.FindAll(".card").Select(c => c.TextContent).ToList();
        var upcoming = achievements.Achivements!.Where(x => !x.IsComplete).OrderBy(x => x.Distance).Take(3).ToList();
        // The page shows every completed achievement plus the next three not yet complete, nearest
        // distance first.
        Assert.Equal(3 + achievements.Achivements!.Count(x => x.IsComplete), shown.Count);
        Assert.Contains(upcoming[0].Name, shown[0]);
        Assert.Contains(upcoming[0].PercentComplete.ToString("n0") + "%", shown[0]);
        Assert.Contains(upcoming[0].Trivia, shown[0]);
        // A named landmark that the walked distance has passed must show as 100%.
        Assert.Contains(shown, s => s.Contains("Golden Gate Bridge") && s.Contains("100%"));

        var remote = tab.Render<Index>();
        // The remote's card names the current achievement but leaves out its trivia.
        Assert.Contains(achievements.CurrentAchievement!.Name, remote.Find(".card").TextContent);
        Assert.DoesNotContain(achievements.CurrentAchievement.Trivia, remote.Markup);
    }
}

/*
 * Renders the settings pages in bUnit tabs against the shared app. The tests check that each
 * change reaches SettingsService, preferences.json and the remote page. Because every test uses
 * the same app, the display-by-day test puts its setting back in a finally block.
 */
using Bunit;
using Bunit.TestDoubles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using WalkingPadRemote.Components.Layout;
using WalkingPadRemote.Components.Pages;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;
using Index = WalkingPadRemote.Components.Pages.Index;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class SettingsTests(AppFixture app)
{
    private readonly SettingsService settings = app.Get<SettingsService>();

    private string SavedPreferences() => File.ReadAllText(Path.Combine(app.DataFolder, "preferences.json"));

    [Fact]
    public void SettingsMenu_TappedFiveTimes_TogglesTheDeveloperPages()
    {
        var dev = app.Get<DevService>();
        // Starting as a normal user means five taps turn developer mode on, whatever an earlier
        // test left.
        dev.SetUserAsNormal();
        using var tab = app.NewContext();
        var page = tab.Render<Settings>();
        Assert.Contains(page.FindAll("a"), a => a.GetAttribute("href") == "/heartrateconnection");
        Assert.Contains(page.FindAll("a"), a => a.GetAttribute("href") == "/heartratetarget");
        Assert.DoesNotContain("Developer Data", page.Markup);

        // Only a Settings link without an href counts as the tap target.
        for (var tap = 0; tap < 5; tap++)
            AppFixture.Act(page, p => p.FindAll("a").First(a => a.TextContent == "Settings" && !a.HasAttribute("href")), e => e.Click());

        Assert.True(dev.IsDeveloper);
        // The page is drawn again, now with its developer link
        Assert.Contains(tab.Services.GetRequiredService<BunitNavigationManager>().History, h => h.Options.ForceLoad);
        Assert.Contains("Developer Data", tab.Render<Settings>().Markup);
    }

    [Fact]
    public void AnUnhandledException_ShowsTheErrorPage_AndGoBackReturns()
    {
        using var tab = app.NewContext();
        // Wraps the Debug page as the layout's body so that its throw button raises inside
        // MainLayout, which must then show the error page.
        var layout = tab.Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => { b.OpenComponent<Debug>(0); b.CloseComponent(); })));

        AppFixture.Act(layout, p => p.FindAll("button").Single(b => b.TextContent == "Throw Unhandled Exception"), e => e.Click());
        Assert.Contains("Error detected", layout.Markup);
        // Go Back To App must restore the body, which shows when the throw button is drawn again.
        AppFixture.Act(layout, p => p.FindAll("button").Single(b => b.TextContent.Trim() == "Go Back To App"), e => e.Click());
        Assert.Contains("Throw Unhandled Exception", layout.Markup);
    }

    [Fact]
    public async Task QuickOptions_AreNamedSetAndKept()
    {
        await app.ConnectTreadmill();
        using var tab = app.NewContext();
        var page = tab.Render<TextSettings>();

        // Finds the name box by its current value, the slow speed's name, and renames it.
        AppFixture.Act(page, p => p.FindAll("input.form-control").First(i => i.GetAttribute("value") == settings.SlowSpeedName), e => e.Change("Stroll"));
        AppFixture.Act(page, p => p.FindAll("input[type=number]")[0], e => e.Change("2.5"));
        // Setting the first select to false hides this option on the remote, as checked below.
        AppFixture.Act(page, p => p.FindAll("select")[0], e => e.Change("false"));

        Assert.Contains("\"SlowSpeedName\":\"Stroll\"", SavedPreferences());
        Assert.Equal(2.5, settings.SlowSpeed.KilometersPerHour, 3);
        AppFixture.Act(page, p => p.FindAll("input[type=number]")[0], e => e.Change("7"));
        // Entering 7 gives 6 km/h, so the slow speed is held to at most 6.
        Assert.Equal(6, settings.SlowSpeed.KilometersPerHour, 3);
        Assert.DoesNotContain("Stroll", tab.Render<Index>().Markup);
        AppFixture.Act(page, p => p.FindAll("select")[0], e => e.Change("true"));
        Assert.Contains("Stroll", tab.Render<Index>().Markup);
    }

    [Fact]
    public void DisplayByDay_ShowsTodaysTotalsOnTheRemote()
    {
        using var tab = app.NewContext();
        var page = tab.Render<DistanceDisplaySettings>();
        // The finally block puts the display back to Session so tests after this one see the
        // session display.
        try
        {
            AppFixture.Act(page, p => p.Find("select"), e => e.Change(DistanceDisplayType.Day.ToString()));
            // The choice is stored as the enum's number in a string, so Day is saved as "1".
            Assert.Contains("\"DistanceDisplay\":\"1\"", SavedPreferences());
            var remote = tab.Render<Index>();
            Assert.Contains("Today", remote.Markup);
            Assert.Contains(app.Get<StatsService>().StepsTodayLive.ToString("n0"), remote.Markup);
        }
        finally
        {
            settings.DistanceDisplay = DistanceDisplayType.Session;
        }
    }

    [Fact]
    public void HeartRateZones_AreSetFromAgeOrByHand()
    {
        using var tab = app.NewContext();
        var page = tab.Render<HeartRateTargetSettings>();

        // Age 40 in the first input gives these four bounds. The top band's label starts one above
        // the orange bound, at 163.
        AppFixture.Act(page, p => p.FindAll("input")[0], e => e.Change("40"));
        AppFixture.Act(page, p => p.Find("button"), e => e.Click());
        Assert.Equal((108, 125, 144, 162), (settings.HRGreyZone, settings.HRBlueZone, settings.HRGreenZone, settings.HROrangeZone));
        Assert.Contains("Above 163", page.Markup);

        // Setting the grey bound to 100 by hand moves the next band's start to 101, and the value
        // is saved as a string.
        AppFixture.Act(page, p => p.FindAll("input")[1], e => e.Change("100"));
        Assert.Equal(100, settings.HRGreyZone);
        Assert.Contains("101 to", page.Markup);
        Assert.Contains("\"HRGreyZone\":\"100\"", SavedPreferences());
    }
}

/*
 * Runs the sync server's endpoints inside the test process on a free loopback port and points the
 * shared app at it. The tests then link, sync and unlink through the Backup and Sync page and
 * check what the server holds. xUnit builds a new server for each test, so accounts never carry
 * over between tests, and DisposeAsync clears the app's key so later tests start unlinked.
 */
extern alias SyncServer;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Components.Pages;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class SyncTests(AppFixture app) : IAsyncLifetime
{
    private readonly HistoryService history = app.Get<HistoryService>();
    private readonly ApiClientService apiClient = app.Get<ApiClientService>();
    private WebApplication server = null!;
    private string serverUrl = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system choose a free port, and the real address is read back once the
        // server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        server = builder.Build();
        SyncServer::SyncEndpoints.Map(server);
        await server.StartAsync();
        serverUrl = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // Stores the started server's address under RootDomain for the app's API client.
        Preferences.Set("RootDomain", serverUrl);
    }

    public async Task DisposeAsync()
    {
        apiClient.ClearKey();
        await server.DisposeAsync();
    }

    // What another app data folder, linked with the same email, receives
    private async Task<List<HistoryEntry>> HeldFor(string email)
    {
        using var http = new HttpClient();
        // The server hands back the same key for the same email, ignoring case, so this second
        // client sees that account's sessions. Syncing an empty container adds none and returns
        // all the sessions held.
        var key = (await new Client(serverUrl, http).MagicLoginNoEmailSentAsync(new EmailPost { Email = email })).Key;
        http.DefaultRequestHeaders.Add("X-Api-Key", key.ToString());
        return (await new Client(serverUrl, http).SyncAsync(new SyncPostContainer())).HistoryEntries;
    }

    [Fact]
    public async Task BackupAndSync_LinksAnEmail_SyncsSessions_AndUnlinks()
    {
        history.History.Add(new HistoryEntry { Id = Guid.NewGuid(), RunTimeInSeconds = 60, DistanceInKilometers = 0.1 });
        using var tab = app.NewContext();
        var page = tab.Render<BackupAndSync>();
        void Connect() => AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Connect to Email"), e => e.Click());

        Connect();
        Assert.Contains("Please enter an email", page.Markup);
        AppFixture.Act(page, p => p.Find("input"), e => e.Change("abc"));
        Connect();
        Assert.Contains("Email not formatted properly", page.Markup);
        AppFixture.Act(page, p => p.Find("input"), e => e.Change("walker@example.com"));
        Connect();

        page.WaitForAssertion(() => Assert.Contains("Backup and Sync Linked", page.Markup), TimeSpan.FromSeconds(10));
        page.WaitForAssertion(() => Assert.DoesNotContain("Last Successful Sync: Never", page.Markup));
        // Every session in History except the current one must be on the server, and nothing more.
        var sent = history.History.Where(x => x != history.CurrentHistoryEntry).Select(x => x.Id).ToList();
        Assert.Equal(sent.Order(), (await HeldFor("walker@example.com")).Select(x => x.Id).Order());

        var later = new HistoryEntry { Id = Guid.NewGuid(), RunTimeInSeconds = 90, DistanceInKilometers = 0.2 };
        history.History.Add(later);
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Manual Sync"), e => e.Click());
        // Waits for the Manual Sync button before asking the server what it holds.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("button"), b => b.TextContent == "Manual Sync"), TimeSpan.FromSeconds(10));
        Assert.Contains(later.Id, (await HeldFor("walker@example.com")).Select(x => x.Id));
        // Another email gets a new, empty account, so sessions stay with their own email.
        Assert.Empty(await HeldFor("someone.else@example.com"));

        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Unlink"), e => e.Click());
        Assert.Contains("Connect to Email", page.Markup);
        Assert.False(apiClient.IsAuthenticated());
        // Unlinking must also remove the key header from the shared HttpClient, not only from
        // ApiClientService.
        Assert.False(app.Get<HttpClient>().DefaultRequestHeaders.Contains("X-Api-Key"));
    }

    [Fact]
    public async Task Sync_WithARefusedKeyOrAnUnreachableServer_ShowsTheError()
    {
        // A random key matches no account, so testauthorized answers 401 and the generated client
        // throws.
        apiClient.SetKey(Guid.NewGuid().ToString());
        await Assert.ThrowsAsync<HttpRequestException>(() => apiClient.GetClient().TestauthorizedgetAsync());
        // SyncWithServer catches that failure and keeps its message, which carries the 401.
        await history.SyncWithServer();
        Assert.Contains("401", history.LastSyncError);

        app.Get<DevService>().SetServerAsProd();
        using var tab = app.NewContext();
        var page = tab.Render<BackupAndSync>();
        AppFixture.Act(page, p => p.FindAll("button").Single(b => b.TextContent == "Manual Sync"), e => e.Click());
        // After SetServerAsProd the sync fails, the page shows the error, and the syncing flag is
        // cleared.
        page.WaitForAssertion(() => Assert.Contains("Error: ", page.Markup), TimeSpan.FromSeconds(10));
        Assert.False(history.IsSyncingWithServer);
    }
}

/*
 * Runs sessions on the shared treadmill and checks when HistoryService writes them to history.json
 * and that StatsService counts them. It also checks that near-empty sessions are dropped and that
 * the current-session backup survives a restart. Checks on saved data poll the file, because
 * writing happens some time after the event that causes it.
 */
using System.Text.Json;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Tests;

[Collection("App")]
public class HistoryTests(AppFixture app)
{
    private readonly HistoryService history = app.Get<HistoryService>();
    private readonly WalkingPadDeviceService device = app.Get<WalkingPadDeviceService>();
    private readonly TreadmillBluetoothService bluetooth = app.Get<TreadmillBluetoothService>();

    // history.json, or nothing while it is being replaced
    private List<HistoryEntry> Saved()
    {
        try
        {
            return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(Path.Combine(app.DataFolder, "history.json")))!;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // An empty result only makes the polling Until callers try again.
            return [];
        }
    }

    [Fact]
    public async Task A_Session_IsSavedWhenTheNextOneStartsAndCounted()
    {
        await app.ConnectTreadmill();
        var stats = app.Get<StatsService>();

        await bluetooth.Start();
        await AppFixture.Until(() => device.BeltState == BeltState.Running);
        await bluetooth.SetSpeedMax();
        // Allows up to 30 seconds to reach at least 20 metres and ten seconds of run time, which
        // matches the 0.02 km checked on the saved copy.
        await AppFixture.Until(() => device.Distance.Meters >= 20 && device.RunTime.TotalSeconds > 10, 30);
        await bluetooth.SetSpeedMin();
        await AppFixture.Until(() => device.BeltState == BeltState.Stopped);
        var session = history.CurrentHistoryEntry!;
        Assert.Equal((int)device.StepCount, session.StepCount);
        var stepsBefore = stats.StepsToday;

        // Starting the belt again begins the next session, and that is what writes the stopped one
        // to the file.
        await bluetooth.Start();
        await AppFixture.Until(() => Saved().Any(x => x.Id == session.Id));
        var saved = Saved().Single(x => x.Id == session.Id);
        Assert.True(saved.DistanceInKilometers >= 0.02);
        Assert.Equal(DateTime.Now.Date, saved.ForDate.Date);
        // StepsToday must rise by exactly the saved session's steps.
        await AppFixture.Until(() => stats.StepsToday == stepsBefore + saved.StepCount);
        await bluetooth.SetSpeedMin();
    }

    [Fact]
    public async Task A_Session_ThatCoveredNoDistance_IsNotSaved()
    {
        await app.ConnectTreadmill();
        // 0.001 km, that is one metre, is the tiny distance that must lead to the entry being
        // dropped rather than saved.
        var empty = new HistoryEntry { Id = Guid.NewGuid(), RunTimeInSeconds = 100_000, DistanceInKilometers = 0.001 };
        history.History.Add(empty);
        history.CurrentHistoryEntry = empty;

        // Relies on the connected treadmill's reports replacing the current entry. The dropped
        // entry must then be gone from memory and from the file.
        await AppFixture.Until(() => history.CurrentHistoryEntry != empty);
        Assert.DoesNotContain(history.History, x => x.Id == empty.Id);
        Assert.DoesNotContain(Saved(), x => x.Id == empty.Id);
    }

    [Fact]
    public async Task The_CurrentSession_IsBackedUpAndRestoredAfterARestart()
    {
        await app.ConnectTreadmill();
        var backup = app.Get<CurrentSessionBackupService>();
        var cut = new HistoryEntry { Id = Guid.NewGuid(), RunTimeInSeconds = 100_000, DistanceInKilometers = 3, StepCount = 4000 };
        history.CurrentHistoryEntry = cut;
        backup.UpdateBackup();
        history.CurrentHistoryEntry = null;

        // At start the program restores the backup, and the treadmill's first status ends that session
        backup.RestoreBackupIfBackupExists();
        // The restore puts the very same object back, both as current and in History.
        Assert.Same(history.CurrentHistoryEntry, history.History.Single(x => x.Id == cut.Id));
        await AppFixture.Until(() => Saved().Any(x => x.Id == cut.Id));
        // The saved copy keeps the backed-up 4000 steps.
        Assert.Equal(4000, Saved().Single(x => x.Id == cut.Id).StepCount);
    }
}

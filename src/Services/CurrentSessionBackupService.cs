/*
 * Periodically saves the in-progress history entry as JSON in device preferences and, on start-up,
 * restores it into the history service. One timer drives both. Its first tick, after two seconds,
 * restores, and every later tick, each thirty seconds, overwrites the backup from the current
 * entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Plugin.BLE.Abstractions;
using System.Text.Json;

namespace WalkingPadRemote.Services
{
    public class CurrentSessionBackupService
    {
        private readonly HistoryService _history;

        public Timer? Timer { get; set; }
        /// <summary>
        /// Marks that the next timer tick should restore instead of save.
        /// </summary>
        private bool _isFirstRun = true;

        public CurrentSessionBackupService(HistoryService history)
        {
            _history = history;

            Timer = new Timer(x =>
            {
                if (_isFirstRun)
                {
                    _isFirstRun = false;
                    RestoreBackupIfBackupExists();
                }
                else
                {
                    UpdateBackup();
                }
            }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
        }

        public void RestoreBackupIfBackupExists()
        {
            var backup = CurrentSessionBackup;
            if (string.IsNullOrEmpty(backup))
                return;

            try
            {
                var deserialized = JsonSerializer.Deserialize<ApiInterface.HistoryEntry>(backup);
                if(deserialized is not null)
                {
                    // Skips entries already present by Id so a restored session is not added
                    // twice.
                    var isAlreadyInHistory = _history.History.Where(x => x.Id == deserialized.Id).Any();
                    if (isAlreadyInHistory)
                        return;

                    _history.History.Add(deserialized);
                    _history.CurrentHistoryEntry = deserialized;

                    // Notification runs in the background so the timer callback does not wait on
                    // listeners.
                    Task.Run(_history.InvokeStateHasChanged);
                }
            }
            catch (Exception)
            {
                // Discarding an unreadable backup keeps later starts from hitting it again.
                CurrentSessionBackup = string.Empty;
            }
        }

        public void UpdateBackup()
        {
            if (_history.CurrentHistoryEntry is null)
            {
                CurrentSessionBackup = string.Empty;
                return;
            }

            // Sessions under 0.01 km, which is ten metres, clear the backup instead of saving it.
            if (_history.CurrentHistoryEntry.DistanceInKilometers < 0.01)
            {
                CurrentSessionBackup = string.Empty;
                return;
            }

            var json = JsonSerializer.Serialize(_history.CurrentHistoryEntry);
            CurrentSessionBackup = json;
        }

        public string CurrentSessionBackup
        {
            // Stored under its own property name; empty means there is no backup.
            get { return Preferences.Get(nameof(CurrentSessionBackup), ""); }
            set { Preferences.Set(nameof(CurrentSessionBackup), value); }
        }

        public void Dispose()
        {
            Timer?.Dispose();
        }

    }
}

/*
 * Keeps the workout history list. UpdateHistory folds each live treadmill update into one
 * in-progress entry, tracks average heart rate and time per heart-rate zone, and closes the entry
 * when the reported run time drops. Closing an entry saves the list to a local JSON file and syncs
 * it. SyncWithServer posts the finished entries, replaces the local list with the server's reply
 * and re-adds the in-progress entry; a timer also runs it. Subscribers learn of changes through
 * three awaited events.
 */
using System.Text.Json;

using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using WalkingPadRemote.ApiInterface;

namespace WalkingPadRemote.Services
{
	public class HistoryService
	{
		/// <summary>
		/// Each event is awaited by its Invoke method, so a slow handler delays the caller, such as
		/// UpdateHistory.
		/// </summary>
		public event Func<Task>? StateHasChanged;
		public event Func<Task>? HistoryHasLoaded;
		public event Func<Task>? HistoryHasChanged;
		/// <summary>
		/// Kept in a property so the periodic sync timer stays referenced for the service's
		/// lifetime.
		/// </summary>
		public Timer Timer { get; set; }
		public List<HistoryEntry> History { get; set; }
		/// <summary>
		/// Running mean of heart-rate samples above zero for the current entry, reset when run time
		/// is zero.
		/// </summary>
		public double AverageBPM { get; set; }
		/// <summary>
		/// Count of samples folded into AverageBPM, used as the divisor of the running mean.
		/// </summary>
		public double BPMHistoryEntries { get; set; }
		/// <summary>
		/// The entry being recorded. It is also in History but is left out of every save and sync
		/// payload.
		/// </summary>
		public HistoryEntry? CurrentHistoryEntry { get; set; }
		public bool IsSyncingWithServer { get; set; }
		public string LastSyncError { get; set; } = string.Empty;
		public DateTime LastSyncDateTime { get; set; }
		/// <summary>
		/// When true, the next zone update credits the whole run time so far rather than a delta.
		/// </summary>
		public bool IsFirstHeartZoneUpdate { get; set; } = true;
		/// <summary>
		/// Set when a new entry is added and cleared after the first growing update raises
		/// HistoryHasChanged.
		/// </summary>
		public bool IsStartingNewHistoryEvent { get; set; } = false;
		private readonly ApiClientService _apiClient;
		private readonly HeartRateBluetoothService _heartRateBluetooth;
		private readonly SettingsService _settings;

		public HistoryService(
			ApiClientService apiClient,
			HeartRateBluetoothService heartRateBluetooth,
			SettingsService settings)
		{
			_apiClient = apiClient;
			_heartRateBluetooth = heartRateBluetooth;
			_settings = settings;
			// DateTime.MinValue marks a device that has never synced.
			LastSyncDateTime = Preferences.Get("LastSyncDateTime", DateTime.MinValue);
			// First sync runs two minutes after construction, then every 60 minutes.
			Timer = new Timer(async _ =>
			{
				await SyncWithServer();
			}, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(60));
		}

		public async Task SaveHistory()
		{
			if (History == null) return;

			string json = JsonSerializer.Serialize(History.Where(x => x != CurrentHistoryEntry).ToList());
			string path = GetSavePath();
			// The previous file is moved, not overwritten, so each save leaves a dated backup with
			// a unique name.
			if (File.Exists(path))
			{
				string backupPath = GetBackupPath();
				File.Move(path, backupPath);
			}
			await File.WriteAllTextAsync(path, json);
		}

		public async Task SyncWithServer()
		{
			if (!_apiClient.IsAuthenticated())
			{
				return;
			}
			LastSyncError = string.Empty;
			IsSyncingWithServer = true;
			try
			{
				var client = _apiClient.GetClient();
				if (History == null) return;
				// Only finished entries go to the server; the live entry is still changing.
				List<HistoryEntry> historyWithoutActiveEntry = History.Where(x => x != CurrentHistoryEntry).ToList();
				SyncPostContainer syncPostContainer = new()
				{
					HistoryEntries = historyWithoutActiveEntry
				};
				var response = await client.SyncAsync(syncPostContainer);

				// The server's list replaces the local one outright, so entries the reply omits
				// are dropped locally.
				List<HistoryEntry> mergedHistory = response.HistoryEntries.ToList();
				if (CurrentHistoryEntry != null)
				{
					mergedHistory.Add(CurrentHistoryEntry);
				}
				History = mergedHistory;
				LastSyncDateTime = DateTime.Now;
				Preferences.Set("LastSyncDateTime", LastSyncDateTime);
				await SaveHistory();
				await InvokeHistoryHasChanged();
				await InvokeStateHasChanged();
			}
			catch (Exception ex)
			{
				// Failures are kept for display, not rethrown, so the timer callback and
				// UpdateHistory go on.
				LastSyncError = ex.Message;
			}

			IsSyncingWithServer = false;
		}

		public async Task LoadHistory()
		{
			string path = GetSavePath();
			if (File.Exists(path))
			{
				string json = await File.ReadAllTextAsync(path);
				List<HistoryEntry>? history = JsonSerializer.Deserialize<List<HistoryEntry>>(json);
				// A file that deserializes to null leaves History unchanged.
				if (history != null)
				{
					History = history;
				}
			}
			else
			{
				History = new List<HistoryEntry>();
			}
			await InvokeHistoryHasLoaded();
		}

		public async Task InvokeStateHasChanged()
		{
			if (StateHasChanged != null)
			{
				await StateHasChanged();
			}
		}

		public async Task InvokeHistoryHasLoaded()
		{
			if (HistoryHasLoaded != null)
			{
				await HistoryHasLoaded();
			}
		}

		public async Task InvokeHistoryHasChanged()
		{
			if (HistoryHasChanged != null)
			{
				await HistoryHasChanged();
			}
		}

		public async Task UpdateHistory(HistoryEntry newHistoryUpdate)
		{
			if (History == null) return;
			// The first update after a finished entry starts a new one, using the update object
			// itself.
			if(CurrentHistoryEntry == null)
			{
				History.Add(newHistoryUpdate);
				CurrentHistoryEntry = newHistoryUpdate;
				IsStartingNewHistoryEvent = true;
			}
			else
			{
				double newRunTimeInSeconds = newHistoryUpdate.RunTimeInSeconds;
				double previousRunTimeInSeconds = CurrentHistoryEntry.RunTimeInSeconds;
				// Both run times zero means the pad is idle: the entry's date and zones reset and
				// the screen may turn off.
				if(previousRunTimeInSeconds == 0 && newRunTimeInSeconds == 0)
				{
					CurrentHistoryEntry.CreatedOnUtc = newHistoryUpdate.CreatedOnUtc;
					CurrentHistoryEntry.ForDate = newHistoryUpdate.ForDate;
					CurrentHistoryEntry.HrGreyInSeconds = 0;
					CurrentHistoryEntry.HrBlueInSeconds = 0;
					CurrentHistoryEntry.HrGreenInSeconds = 0;
					CurrentHistoryEntry.HrOrangeInSeconds = 0;
					CurrentHistoryEntry.HrRedInSeconds = 0;
					IsFirstHeartZoneUpdate = true;
					if (DeviceInfo.Platform == DevicePlatform.Android)
					{
						DeviceDisplay.KeepScreenOn = false;
					}
					AverageBPM = 0;
					BPMHistoryEntries = 0;
					return;
				}
				else if(newRunTimeInSeconds >= previousRunTimeInSeconds)
				{
					UpdateHistoryEntry(newHistoryUpdate, CurrentHistoryEntry);
					if (DeviceInfo.Platform == DevicePlatform.Android)
					{
						DeviceDisplay.KeepScreenOn = true;
					}
					double bpm = _heartRateBluetooth.BPM;
					if(bpm > 0)
					{
						BPMHistoryEntries++;
						// Incremental mean: with mean 100 over 1 sample and a reading of 110, the
						// count becomes 2 and (100×1+110)/2 = 105.
						AverageBPM = ((AverageBPM * (BPMHistoryEntries - 1)) + bpm) / BPMHistoryEntries;
						CurrentHistoryEntry.AverageHeartRate = AverageBPM;
					}
					if (bpm > 0)
					{
						// Only the seconds since the last update go to the zone: from 30 s to 35 s
						// adds 5 s.
						double heartDelta = newRunTimeInSeconds - previousRunTimeInSeconds;
						if (IsFirstHeartZoneUpdate)
						{
							heartDelta = newRunTimeInSeconds;
						}
						IsFirstHeartZoneUpdate = false;

						// Each threshold is an exclusive upper bound. With default settings, 120
						// BPM is not below 111 but is below 130, so it counts as blue.
						if (bpm < _settings.HRGreyZone)
						{
							CurrentHistoryEntry.HrGreyInSeconds += heartDelta;
						}
						else if (bpm < _settings.HRBlueZone)
						{
							CurrentHistoryEntry.HrBlueInSeconds += heartDelta;
						}
						else if (bpm < _settings.HRGreenZone)
						{
							CurrentHistoryEntry.HrGreenInSeconds += heartDelta;
						}
						else if (bpm < _settings.HROrangeZone)
						{
							CurrentHistoryEntry.HrOrangeInSeconds += heartDelta;
						}
						else if (bpm >= _settings.HROrangeZone)
						{
							CurrentHistoryEntry.HrRedInSeconds += heartDelta;
						}
					}

					if (IsStartingNewHistoryEvent)
					{
						IsStartingNewHistoryEvent = false;
						await InvokeHistoryHasChanged();
					}
				}
				else
				{
					if(CurrentHistoryEntry.DistanceInKilometers < 0.01)
					{
						// don't save a history entry that has no distance covered
						History.Remove(CurrentHistoryEntry);
					}
					// The final average is written before the entry is released.
					CurrentHistoryEntry.AverageHeartRate = AverageBPM;
					CurrentHistoryEntry = null;
					await SaveHistory();
					await InvokeHistoryHasChanged();
					// Runs after the local save, so a sync failure still leaves the finished entry
					// on disk.
					await SyncWithServer();
				}
			}
			await InvokeStateHasChanged();
		}

		/// <summary>
		/// Copies only distance, steps and run time. Dates, zone seconds and heart rate stay on the
		/// target.
		/// </summary>
		public void UpdateHistoryEntry(HistoryEntry source, HistoryEntry target)
		{
			target.DistanceInKilometers = source.DistanceInKilometers;
			target.DistanceInMiles = source.DistanceInMiles;
			target.StepCount = source.StepCount;
			target.RunTimeInSeconds = source.RunTimeInSeconds;
		}

		public string GetBackupPath()
		{
			string path = FileSystem.Current.AppDataDirectory;
			// The date groups backups by day; the GUID keeps several saves on one day apart.
			string filename = $"{DateTime.Now:yyyy-MM-dd}-{Guid.NewGuid()}.json";
			return Path.Combine(path, filename);
		}

		public string GetSavePath()
		{
			string path = FileSystem.Current.AppDataDirectory;
			string filename = "history.json";
			return Path.Combine(path, filename);
		}
	}
}

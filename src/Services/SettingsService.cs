/*
 * Stores user settings in the platform Preferences store. Each property reads the store on every
 * get and writes on every set, with nothing cached. Speeds are kept as text and turned back into
 * UnitsNet Speed values by Speed.Parse. Heart-rate zone thresholds and distance display are kept
 * as integers. Reset clears the whole store.
 */
using UnitsNet;

using Microsoft.Maui.Storage;
using WalkingPadRemote.Models;

namespace WalkingPadRemote.Services
{
	public class SettingsService
	{
		/// <summary>
		/// The getter parses the text the setter stored through value.ToString(), so stored text
		/// that Speed.Parse cannot read makes the getter throw.
		/// </summary>
		public Speed SlowSpeed
		{
			get
			{
				string speedString = Preferences.Get("SlowSpeed", "1.5 mph");
				return Speed.Parse(speedString);
			}
			set
			{
				Preferences.Set("SlowSpeed", value.ToString());
			}
		}

		public Speed MediumSpeed
		{
			get
			{
				string speedString = Preferences.Get("MediumSpeed", "2 mph");
				return Speed.Parse(speedString);
			}
			set
			{
				Preferences.Set("MediumSpeed", value.ToString());
			}
		}

		public Speed FastSpeed
		{
			get
			{
				string speedString = Preferences.Get("FastSpeed", "3 mph");
				return Speed.Parse(speedString);
			}
			set
			{
				Preferences.Set("FastSpeed", value.ToString());
			}
		}

		public Speed MaxSpeed
		{
			get
			{
				string speedString = Preferences.Get("MaxSpeed", "3.75 mph");
				return Speed.Parse(speedString);
			}
			set
			{
				Preferences.Set("MaxSpeed", value.ToString());
			}
		}

		public string SlowSpeedName
		{
			get
			{
				return Preferences.Get("SlowSpeedName", "Slow");
			}
			set
			{
				Preferences.Set("SlowSpeedName", value);
			}
		}

		public string MediumSpeedName
		{
			get
			{
				return Preferences.Get("MediumSpeedName", "Medium");
			}
			set
			{
				Preferences.Set("MediumSpeedName", value);
			}
		}

		public string FastSpeedName
		{
			get
			{
				return Preferences.Get("FastSpeedName", "Fast");
			}
			set
			{
				Preferences.Set("FastSpeedName", value);
			}
		}

		public string MaxSpeedName
		{
			get
			{
				return Preferences.Get("MaxSpeedName", "Max");
			}
			set
			{
				Preferences.Set("MaxSpeedName", value);
			}
		}

		public bool SlowSpeedShow
		{
			get
			{
				return Preferences.Get("SlowSpeedShow", true);
			}
			set
			{
				Preferences.Set("SlowSpeedShow", value);
			}
		}

		public bool MediumSpeedShow
		{
			get
			{
				return Preferences.Get("MediumSpeedShow", true);
			}
			set
			{
				Preferences.Set("MediumSpeedShow", value);
			}
		}

		public bool FastSpeedShow
		{
			get
			{
				return Preferences.Get("FastSpeedShow", true);
			}
			set
			{
				Preferences.Set("FastSpeedShow", value);
			}
		}

		public bool MaxSpeedShow
		{
			get
			{
				return Preferences.Get("MaxSpeedShow", true);
			}
			set
			{
				Preferences.Set("MaxSpeedShow", value);
			}
		}

		// Heart rate zone thresholds (BPM)
		public int HRGreyZone
		{ 
			get => Preferences.Get("HRGreyZone", 111);
			set => Preferences.Set("HRGreyZone", value);
		}  // Below 111 BPM

		public int HRBlueZone 
		{ 
			get => Preferences.Get("HRBlueZone", 130); 
			set => Preferences.Set("HRBlueZone", value); 
		}

		public int HRGreenZone 
		{ 
			get => Preferences.Get("HRGreenZone", 148); 
			set => Preferences.Set("HRGreenZone", value); 
		}

		public int HROrangeZone 
		{ 
			get => Preferences.Get("HROrangeZone", 167); 
			set => Preferences.Set("HROrangeZone", value); 
		}

		public int UserAge 
		{ 
			get => Preferences.Get("UserAge", 35); 
			set => Preferences.Set("UserAge", value); 
		}

		public DistanceDisplayType DistanceDisplay 
		{ 
			// Stored as the enum's integer value; 0 is the default when no value is set.
			get => (DistanceDisplayType)Preferences.Get("DistanceDisplay", 0); 
			set => Preferences.Set("DistanceDisplay", (int)value); 
		}

		public SettingsService()
		{
		}

		/// <summary>
		/// Clears every key in the default Preferences store, not just the ones here, including the
		/// last sync time HistoryService keeps there.
		/// </summary>
		public void Reset()
		{
			Preferences.Clear();
		}
	}
}

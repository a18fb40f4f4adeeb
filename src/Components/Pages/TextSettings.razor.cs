/*
 * A Blazor page at /textsettings shows and edits four speed presets held by SettingsService. Each
 * preset property reads its stored speed in the unit that WalkingPadDeviceService currently
 * reports, and writes back through SetSpeed. SetSpeed converts the number, caps it and stores it.
 * The page listens to state-change events from the Bluetooth and device services from
 * initialization until Dispose, so its figures re-render when either service reports a change.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;
using UnitsNet.Units;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/textsettings")]
    public partial class TextSettings : ComponentBase, IDisposable
    {
        [Inject] private SettingsService settings { get; set; }
        [Inject] private TreadmillBluetoothService bluetooth { get; set; }
        [Inject] private WalkingPadDeviceService device { get; set; }

        /// <summary>
        /// Metric shows km/h rounded to one decimal; any other unit shows mph rounded to two. The
        /// medium, fast and max properties follow the same pattern for their own setting.
        /// </summary>
        public double SlowSpeedValue
        {
            get
            {
                if (device.UnitType == UnitType.Metric)
                {
                    return Math.Round(settings.SlowSpeed.KilometersPerHour, 1);
                }
                return Math.Round(settings.SlowSpeed.MilesPerHour, 2);
            }
            set
            {
                SetSpeed(value, SpeedType.Slow);
            }
        }

        public double MediumSpeedValue
        {
            get
            {
                if (device.UnitType == UnitType.Metric)
                {
                    return Math.Round(settings.MediumSpeed.KilometersPerHour,1);
                }
                return Math.Round(settings.MediumSpeed.MilesPerHour,2);
            }
            set
            {
                SetSpeed(value, SpeedType.Medium);
            }
        }

        public double FastSpeedValue
        {
            get
            {
                if (device.UnitType == UnitType.Metric)
                {
                    return Math.Round(settings.FastSpeed.KilometersPerHour,1);
                }
                return Math.Round(settings.FastSpeed.MilesPerHour,2);
            }
            set
            {
                SetSpeed(value, SpeedType.Fast);
            }
        }

        public double MaxSpeedValue
        {
            get
            {
                if (device.UnitType == UnitType.Metric)
                {
                    return Math.Round(settings.MaxSpeed.KilometersPerHour,1);
                }
                return Math.Round(settings.MaxSpeed.MilesPerHour,2);
            }
            set
            {
                SetSpeed(value, SpeedType.Max);
            }
        }
        /// <summary>
        /// The number is taken in the device's current unit, so the same input means different
        /// speeds depending on UnitType; any value other than Imperial or Metric throws.
        /// </summary>
        private void SetSpeed(double number, SpeedType speedType)
        {
            UnitsNet.Speed converterSpeed = new();
            if(device.UnitType == UnitType.Imperial)
            {
                converterSpeed = new UnitsNet.Speed(number, SpeedUnit.MilePerHour);
            }
            else if (device.UnitType == UnitType.Metric)
            {
                converterSpeed = new UnitsNet.Speed(number, SpeedUnit.KilometerPerHour);
            }
            else
            {
                throw new ApplicationException("Unknown Unit Type");
            }

            // The cap applies after conversion: entering 4 in imperial gives about 6.44 km/h, so 6
            // km/h is stored, which reads back as 3.73 mph.
            if(converterSpeed.KilometersPerHour > 6)
            {
                converterSpeed = new UnitsNet.Speed(6, SpeedUnit.KilometerPerHour);
            }

            switch (speedType)
            {
                case SpeedType.Slow:
                    settings.SlowSpeed = converterSpeed;
                    break;
                case SpeedType.Medium:
                    settings.MediumSpeed = converterSpeed;
                    break;
                case SpeedType.Fast:
                    settings.FastSpeed = converterSpeed;
                    break;
                case SpeedType.Max:
                    settings.MaxSpeed = converterSpeed;
                    break;
                // A SpeedType outside the four listed values is converted but not stored.
                default:
                    break;
            }
        }

        #region State Methods

        /// <summary>
        /// Both subscriptions must be removed in Dispose, or the services keep references to this
        /// page.
        /// </summary>
        protected override void OnInitialized()
        {
            bluetooth.StateHasChanged += OnStateHasChanged;
            device.StateHasChanged += OnStateHasChanged;
        }
        public async Task OnStateHasChanged()
        {
            // InvokeAsync runs StateHasChanged on the component's renderer context, which it needs
            // when a service event is raised from outside that context.
            await InvokeAsync(() => { StateHasChanged(); });
        }

        public void Dispose()
        {
            bluetooth.StateHasChanged -= OnStateHasChanged;
            device.StateHasChanged -= OnStateHasChanged;
        }

        #endregion
    }
}

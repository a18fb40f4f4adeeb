/*
 * Stops the treadmill belt automatically once a goal in minutes, steps, kilometres or miles is
 * reached, measured either for the current session or for the whole day. A one-second timer runs
 * CheckIfAutoStopIsRequired, which passes a chain of guards, decides whether the goal is met and,
 * if it is, asks the Bluetooth service to drop to minimum speed. The goal settings live in device
 * preferences, and every goal setter resets AutoStopHasStopped so that a new goal can fire again.
 * The same settings feed the remaining-time and remaining-distance estimates.
 */
using WalkingPadRemote.Models;

namespace WalkingPadRemote.Services;

public class AutoStopService
{
    private readonly WalkingPadDeviceService _device;
    private readonly TreadmillBluetoothService _bluetooth;
    private readonly StatsService _stats;

    public Timer? Timer { get; set; }

    // Keeps track of whether or not the auto stop function has been initiated
    public bool AutoStopHasStopped { get; set; }

    // When true, it will send a step to reach a stop
    public bool ShouldAutoStop { get; set; }

    // Ensures the device does not keep sending stop requests
    public DateTime LastRequestToStopOn { get; set; }

    public AutoStopService(WalkingPadDeviceService device, TreadmillBluetoothService bluetooth, StatsService stats)
    {
        _device = device;
        _bluetooth = bluetooth;
        _stats = stats;

        // Timer will run every second
        Timer = new System.Threading.Timer(async x =>
        {
            // Thread-pool callback that runs the whole check every second, starting one second
            // after construction.
            await CheckIfAutoStopIsRequired();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Guards run in order: a five-second pause after each stop request, then the enabled flag, the
    /// already-stopped flag, belt state and connection. LastRequestToStopOn starts at
    /// DateTime.MinValue, so the first pass is never throttled.
    /// </summary>
    public async Task CheckIfAutoStopIsRequired()
    {
        // Last Stop request was less than 5 seconds ago
        if (DateTime.Now - LastRequestToStopOn < TimeSpan.FromSeconds(5))
            return;

        if (!IsAutoStopEnabled)
            return;

        // Called when the autostop performed its job, and the user
        // requested to change speed
        if (AutoStopHasStopped)
            return;

        // The belt must be running
        if (_device.BeltState != BeltState.Running)
        {
            // A belt that stopped while a stop was pending counts as the goal being handled; the
            // stopped flag then blocks further stops until a setting changes.
            if (ShouldAutoStop)
            {
                AutoStopHasStopped = true;
                ShouldAutoStop = false;
            }

            return;
        }

        // Device must be connected
        if (_bluetooth.ConnectedDevice is null || _bluetooth.ConnectedDevice.State != Plugin.BLE.Abstractions.DeviceState.Connected)
            return;

        if (AutoStopOnMeasure == MeasureType.Minutes)
        {
            // Session uses the device run time, and Day uses the stats total for today.
            var time = _device.RunTime;
            if (AutoStopOnCondition == AutoStopOn.Day)
                time = _stats.TimeTodayLive;

            // Example: a 60-minute goal with 45 minutes run leaves 15 minutes; at 60 minutes or
            // more the belt is stopped.
            var remainingTime = TimeSpan.FromMinutes(AutoStopOnValue) - time;
            if (remainingTime <= TimeSpan.Zero)
                ShouldAutoStop = true;
        }
        else if (AutoStopOnMeasure == MeasureType.Steps)
        {
            var steps = _device.StepCount;
            if (AutoStopOnCondition == AutoStopOn.Day)
                steps = (uint)_stats.StepsTodayLive;

            // In C#, int minus uint is computed as long, so passing the goal gives a negative
            // value rather than wrapping around.
            var remainingSteps = AutoStopOnValue - steps;
            if (remainingSteps <= 0)
                ShouldAutoStop = true;
        }
        else if (AutoStopOnMeasure == MeasureType.Kilometers)
        {
            var remainingDistance = GetRemainingDistance();
            if (remainingDistance <= UnitsNet.Length.Zero)
                ShouldAutoStop = true;
        }
        else if (AutoStopOnMeasure == MeasureType.Miles)
        {
            // Kilometres and miles share GetRemainingDistance, which picks the unit from the
            // measure.
            var remainingDistance = GetRemainingDistance();
            if (remainingDistance <= UnitsNet.Length.Zero)
                ShouldAutoStop = true;
        }

        // ShouldAutoStop stays true until the belt is seen stopped, so while the belt keeps
        // running and stays connected, the request repeats every five seconds.
        if (ShouldAutoStop)
        {
            LastRequestToStopOn = DateTime.Now;
            await _bluetooth.SetSpeedMin();
        }
    }

    /// <summary>
    /// Returns the goal minus the distance covered, in the goal's unit; any measure other than
    /// Kilometers is treated as miles. Example: a 5 km daily goal with 3.2 km walked today leaves
    /// 1.8 km.
    /// </summary>
    public UnitsNet.Length GetRemainingDistance()
    {
        // Session distance comes from the device and is replaced by today's stats total for Day.
        var currentDistance = _device.Distance;
        if (AutoStopOnMeasure == MeasureType.Kilometers)
        {
            if (AutoStopOnCondition == AutoStopOn.Day)
                currentDistance = new UnitsNet.Length(_stats.DistanceTodayKmLive, UnitsNet.Units.LengthUnit.Kilometer);

            return new UnitsNet.Length(AutoStopOnValue, UnitsNet.Units.LengthUnit.Kilometer) - currentDistance;
        }
        else
        {
            if (AutoStopOnCondition == AutoStopOn.Day)
                currentDistance = new UnitsNet.Length(_stats.DistanceTodayMiLive, UnitsNet.Units.LengthUnit.Mile);

            return new UnitsNet.Length(AutoStopOnValue, UnitsNet.Units.LengthUnit.Mile) - currentDistance;
        }
    }

    public bool IsAutoStopEnabled
    {
        get { return Preferences.Get("IsAutoStopEnabled", false); }
        set 
        {
            // Clearing the stopped flag lets the changed setting trigger a new stop.
            AutoStopHasStopped = false;
            Preferences.Set("IsAutoStopEnabled", value); 
        }
    }

    public MeasureType AutoStopOnMeasure
    {
        // Enums are stored as their int values.
        get { return (MeasureType)Preferences.Get("AutoStopOnMeasure", (int)MeasureType.Minutes); }
        set
        {
            AutoStopHasStopped = false;
            Preferences.Set("AutoStopOnMeasure", (int)value);
        }
    }
    public int AutoStopOnValue
    {
        // Defaults to 60, read as minutes, steps, kilometres or miles depending on
        // AutoStopOnMeasure.
        get { return Preferences.Get("AutoStopOnValue", 60); }
        set
        {
            AutoStopHasStopped = false;
            Preferences.Set("AutoStopOnValue", value);
        }
    }
    public AutoStopOn AutoStopOnCondition
    {
        get { return (AutoStopOn)Preferences.Get("AutoStopOnCondition", (int)AutoStopOn.Session); }
        set
        {
            AutoStopHasStopped = false;
            Preferences.Set("AutoStopOnCondition", (int)value);
        }
    }



    public bool ShouldEstimateStepsRemaining
    {
        get { return Preferences.Get("ShouldEstimateStepsRemaining", false); }
        set
        {
            Preferences.Set("ShouldEstimateStepsRemaining", value);
        }
    }

    public bool ShouldEstimateTimeRemaining
    {
        get { return Preferences.Get("ShouldEstimateTimeRemaining", false); }
        set
        {
            Preferences.Set("ShouldEstimateTimeRemaining", value);
        }
    }

    public TimeSpan EstimateTimeRemaining
    {
        get
        {
            // Minutes goals always give time left, whatever ShouldEstimateTimeRemaining says, and
            // the result goes negative once the goal is exceeded.
            if (AutoStopOnMeasure == MeasureType.Minutes)
            {
                if(AutoStopOnCondition == AutoStopOn.Session)
                    return TimeSpan.FromMinutes(AutoStopOnValue) - _device.RunTime;
                else
                    return TimeSpan.FromMinutes(AutoStopOnValue) - _stats.TimeTodayLive;
            }
            else if (ShouldEstimateTimeRemaining)
            {
                if (AutoStopOnMeasure ==  MeasureType.Kilometers || AutoStopOnMeasure == MeasureType.Miles)
                {
                    var distanceRemaining = GetRemainingDistance();
                    var currentSpeed = _device.BeltSpeed;

                    // Speed is zero, let's not risk it with infinity
                    if (currentSpeed.KilometersPerHour == 0)
                        return TimeSpan.Zero;

                    // Remaining distance divided by current belt speed gives a UnitsNet duration.
                    return (distanceRemaining / currentSpeed).ToTimeSpan();
                }
                else if (AutoStopOnMeasure == MeasureType.Steps)
                {
                    var steps = _device.StepCount;
                    if (AutoStopOnCondition == AutoStopOn.Day)
                        steps = (uint)_stats.StepsTodayLive;

                    var stepGoal = AutoStopOnValue;
                    if (stepGoal == 0)
                        return _device.RunTime;

                    // No steps yet, so no pace to estimate from
                    if (steps == 0)
                        return TimeSpan.Zero;

                    // Multiplying by 1d forces floating-point division.
                    var percentStepIsComplete = ((steps * 1d) / (stepGoal * 1d));
                    // Clamped at zero so that a goal already passed estimates no time left.
                    // Example: 250 of 1000 steps in 10 minutes gives 0.25 complete and 0.75
                    // incomplete, and 10 × 3 = 30 minutes left.
                    var percentStepIsIncomplete = Math.Max(0, 1 - percentStepIsComplete);

                    // The steps left take as long, at the pace so far, as the steps done took
                    var estimatedMaxTime = _device.RunTime * (percentStepIsIncomplete / percentStepIsComplete);

                    // Caps the estimate at nine hours, which bounds the large ratios that come
                    // early in a session with few steps.
                    var maximumEstimatedTime = TimeSpan.FromHours(9);
                    if (estimatedMaxTime > maximumEstimatedTime)
                        estimatedMaxTime = maximumEstimatedTime;

                    return estimatedMaxTime;
                }
            }

            // Fallback for estimates that are off or don't apply: the elapsed run time.
            return _device.RunTime;
        }
    }

    public bool ShouldEstimateDistanceRemaining
    {
        get { return Preferences.Get("ShouldEstimateDistanceRemaining", false); }
        set
        {
            Preferences.Set("ShouldEstimateDistanceRemaining", value);
        }
    }

    public UnitsNet.Length AutoStopOnDistance
    {
        get
        {
            // Any measure other than Kilometers, including Minutes and Steps, yields miles.
            if (AutoStopOnMeasure == MeasureType.Kilometers)
                return new UnitsNet.Length(AutoStopOnValue, UnitsNet.Units.LengthUnit.Kilometer);

            return new UnitsNet.Length(AutoStopOnValue, UnitsNet.Units.LengthUnit.Mile);
        }
    }
}

/*
 * Renders the treadmill remote page by hand into the render tree: connection alerts, a speed
 * display with minus and plus buttons, readouts for time, distance, heart rate and steps, mode
 * buttons, start and stop, and quick-set speeds. The time, distance and step readouts each choose
 * in order between an auto-stop remaining value, a daily live total from the stats service and the
 * device's session counter. Minus and plus only stage a value in targetSpeed, and it is sent to
 * the treadmill once presses stop for a delay, which asyncCount tracks. The page redraws when the
 * bluetooth, device or heart-rate services raise StateHasChanged, and Dispose detaches those
 * handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Plugin.BLE.Abstractions;
using UnitsNet;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages;

[Route("/")]
public class Index : ComponentBase, IDisposable
{
    /// <summary>
    /// Nine services are injected before initialisation. The page reads their state while rendering
    /// and hands the bluetooth service's methods straight to buttons as click handlers.
    /// </summary>
    [Inject]
    private CurrentSessionBackupService currentSessionBackup { get; set; }

    [Inject]
    private StatsService stats { get; set; }

    [Inject]
    private AutoStopService autoStop { get; set; }

    [Inject]
    private AchievementService achivement { get; set; }

    [Inject]
    private HistoryService history { get; set; }

    [Inject]
    private SettingsService settings { get; set; }

    [Inject]
    private HeartRateBluetoothService heartRate { get; set; }

    [Inject]
    private TreadmillBluetoothService bluetooth { get; set; }

    [Inject]
    private WalkingPadDeviceService device { get; set; }

    /// <summary>
    /// Speed the user is stepping toward with minus and plus. Zero means nothing is staged, and the
    /// display then falls back to the belt's own speed.
    /// </summary>
    public Speed targetSpeed { get; set; }

    /// <summary>
    /// Number of minus or plus presses still waiting out their delay. Only the press whose wait
    /// brings this back to zero commits, so a burst of taps sends one command.
    /// </summary>
    public int asyncCount { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The device and the flags below are read once at the start of the render, so every branch
        // in this pass sees the same state.
        var connectedDevice = bluetooth.ConnectedDevice;
        var isConnected = connectedDevice != null && connectedDevice.State == DeviceState.Connected;
        var isMetric = device.UnitType == UnitType.Metric;
        var showDay = settings.DistanceDisplay == DistanceDisplayType.Day;
        var isRunning = IsTreadmillRunning();

        builder.OpenComponent<NavMenu>(0);
        builder.AddComponentParameter(1, "CurrentPage", PageEnum.Remote);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container mb-md-2");

        // The error alert shows whenever the bluetooth service holds a non-empty Error; its close
        // button calls bluetooth.ClearError.
        if (!string.IsNullOrEmpty(bluetooth.Error))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "alert alert-danger alert-dismissible fade show mt-2");
            builder.AddAttribute(7, "role", "alert");
            builder.AddMarkupContent(8, "<strong>ERROR</strong> ");
            builder.AddContent(9, bluetooth.Error);
            builder.AddMarkupContent(10, "\n\n            ");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "close");
            builder.AddAttribute(14, "data-dismiss", "alert");
            builder.AddAttribute(15, "aria-label", "Close");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, bluetooth.ClearError));
            builder.AddMarkupContent(17, "<span aria-hidden=\"true\">&times;</span>");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Connecting is checked first. An active connect, an auto-connect scan or a device in the
        // Connecting state shows the spinner and suppresses the no-treadmill prompt.
        var isConnecting = bluetooth.IsConnectingToDevice || bluetooth.IsAutoConnectScan ||
                           (connectedDevice != null && connectedDevice.State == DeviceState.Connecting);

        if (isConnecting)
        {
            builder.AddMarkupContent(18, "<div class=\"alert alert-info mt-2\" role=\"alert\"><span class=\"spinner-border spinner-border-sm\" role=\"status\" aria-hidden=\"true\"></span>\n            <span class=\"ml-2\">\n                Connecting To Treadmill\n            </span></div>");
        }
        else if (connectedDevice == null || connectedDevice.State == DeviceState.Disconnected)
        {
            // The prompt linking to the connection page appears only for a missing or Disconnected
            // device that is not being connected; a Connected device shows no alert.
            builder.AddMarkupContent(19, "<div><div class=\"alert alert-primary mt-2\" role=\"alert\">\n                    No Treadmill Detected. Click <a class=\"alert-link stretched-link\" href=\"/connection\">here</a> to get started.\n                </div></div>");
        }

        // Speed row
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row mt-3");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-2 offset-lg-1 text-right align-self-center");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-secondary btn-speed-change btn-block");
        builder.AddAttribute(26, "type", "button");
        // Minus and plus stay disabled unless IsTreadmillRunning is true, so a target can only be
        // staged while the belt runs or counts down.
        builder.AddAttribute(27, "disabled", !isRunning);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DecreaseSpeed));
        builder.AddMarkupContent(29, "<i class=\"bi bi-dash\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "col-8 col-lg-6 display-background pt-3 pb-3");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "main-matrix-display text-right");
        // A staged target replaces the belt reading in green until CommitSpeed resets it to zero.
        // A zero target, including one clamped to zero, shows the live belt speed instead.
        if (targetSpeed.KilometersPerHour > 0)
        {
            if (isMetric)
            {
                // Span sequence numbers are spaced three apart here (35, 38, 41, 43) because a
                // span with a class uses three numbers and a plain one uses two. Giving each
                // branch its own numbers keeps the diff from pairing frames across branches.
                AddSpan(builder, 35, targetSpeed.KilometersPerHour.ToString("n1"), "text-success");
            }
            else
            {
                AddSpan(builder, 38, FormatMiles(targetSpeed), "text-success");
            }
        }
        else if (isMetric)
        {
            // With nothing staged, metric shows the belt speed to one decimal, so 3.46 km/h
            // appears as 3.5; imperial goes through FormatMiles.
            AddSpan(builder, 41, device.BeltSpeed.KilometersPerHour.ToString("n1"));
        }
        else
        {
            AddSpan(builder, 43, FormatMiles(device.BeltSpeed));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n        ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-2 text-left align-self-center");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "btn btn-secondary btn-speed-change btn-block");
        builder.AddAttribute(50, "type", "button");
        builder.AddAttribute(51, "disabled", !isRunning);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IncreaseSpeed));
        builder.AddMarkupContent(53, "<i class=\"bi bi-plus\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n\n    ");

        // Time row
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "row");
        builder.AddMarkupContent(57, "<div class=\"col-2 offset-lg-1\"></div>\n        ");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "col-8 col-lg-6 display-background");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "sub-matrix-display text-right");
        // Shows the auto-stop estimate when auto-stop is on. Otherwise it shows the stats
        // service's live time total when the display is set to Day, and the device's run time for
        // this session in any other case.
        if (autoStop.IsAutoStopEnabled)
        {
            AddSpan(builder, 62, autoStop.EstimateTimeRemaining.ToString("h\\:mm\\:ss"));
        }
        else if (showDay)
        {
            AddSpan(builder, 64, stats.TimeTodayLive.ToString("h\\:mm\\:ss"));
        }
        else
        {
            AddSpan(builder, 66, device.RunTime.ToString("h\\:mm\\:ss"));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n        ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "col-2 pb-3 align-self-end");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "display-subtext");
        builder.AddMarkupContent(73, "<div class=\"d-none d-sm-inline\">\n                    TIME\n                </div>");
        if (autoStop.IsAutoStopEnabled)
        {
            // The estimate shows whenever auto-stop is on, but it gets the Remaining label only
            // when the stop measure is Minutes or ShouldEstimateTimeRemaining is set.
            if (autoStop.AutoStopOnMeasure == MeasureType.Minutes || autoStop.ShouldEstimateTimeRemaining)
            {
                builder.AddMarkupContent(74, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                            Remaining\n                        </div>");
            }
        }
        else if (showDay)
        {
            builder.AddMarkupContent(75, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                        Today\n                    </div>");
        }
        builder.AddMarkupContent(76, "<div class=\"d-inline d-sm-none\">\n                    ⏲\uFE0F\n                </div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n\n    ");

        // Distance row
        var isDistanceMeasure = autoStop.AutoStopOnMeasure == default || autoStop.AutoStopOnMeasure == MeasureType.Kilometers;

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "row");
        builder.AddMarkupContent(80, "<div class=\"col-2 offset-lg-1\"></div>\n        ");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "col-8 col-lg-6 display-background ");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "sub-matrix-display text-right");
        // isDistanceMeasure treats the enum's default value like Kilometers. When auto-stop
        // targets any other measure, this cell falls through to the Day or session figures.
        if (autoStop.IsAutoStopEnabled && isDistanceMeasure)
        {
            // A default AutoStopOnCondition measures the session: the target minus the device's
            // distance. For example, a 5 km target after 1.2 km shows 3.80, and past the target
            // the result turns negative and shows a minus sign.
            if (autoStop.AutoStopOnCondition == default)
            {
                var remaining = autoStop.AutoStopOnDistance - device.Distance;

                if (isMetric)
                {
                    AddSpan(builder, 85, remaining.Kilometers.ToString("n2"));
                }
                else
                {
                    AddSpan(builder, 87, remaining.Miles.ToString("n2"));
                }
            }
            else if (isMetric)
            {
                // Any other condition subtracts the stats service's live total. That total is a
                // plain number, so it is wrapped as a Length in kilometres (or in miles in the
                // next branch) before subtracting.
                AddSpan(builder, 89, (autoStop.AutoStopOnDistance - Length.FromKilometers(stats.DistanceTodayKmLive)).Kilometers.ToString("n2"));
            }
            else
            {
                AddSpan(builder, 91, (autoStop.AutoStopOnDistance - Length.FromMiles(stats.DistanceTodayMiLive)).Miles.ToString("n2"));
            }
        }
        else if (showDay)
        {
            if (isMetric)
            {
                // Wrapping the stats value in a Length and reading it back in the same unit only
                // formats it to two decimals; the number itself does not change.
                AddSpan(builder, 93, Length.FromKilometers(stats.DistanceTodayKmLive).Kilometers.ToString("n2"));
            }
            else
            {
                AddSpan(builder, 95, Length.FromMiles(stats.DistanceTodayMiLive).Miles.ToString("n2"));
            }
        }
        else if (isMetric)
        {
            AddSpan(builder, 97, device.Distance.Kilometers.ToString("n2"));
        }
        else
        {
            AddSpan(builder, 99, device.Distance.Miles.ToString("n2"));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n        ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "col-2 pb-3 align-self-end");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "display-subtext");
        if (isMetric)
        {
            builder.AddMarkupContent(106, "<div>KM</div>");
            if (autoStop.IsAutoStopEnabled)
            {
                // In metric, the Remaining label shows for a distance measure or when
                // ShouldEstimateDistanceRemaining is set.
                if (isDistanceMeasure || autoStop.ShouldEstimateDistanceRemaining)
                {
                    builder.AddMarkupContent(107, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                                Remaining\n                            </div>");
                }
            }
            else if (showDay)
            {
                builder.AddMarkupContent(108, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                            Today\n                        </div>");
            }
        }
        else
        {
            builder.AddMarkupContent(109, "<div class=\"d-none d-sm-inline\">\n                        MILES\n                    </div>");
            if (autoStop.IsAutoStopEnabled && isDistanceMeasure)
            {
                builder.AddMarkupContent(110, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                            Remaining\n                        </div>");
            }
            else if (showDay)
            {
                builder.AddMarkupContent(111, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                            Today\n                        </div>");
            }
            // Only the miles side swaps its text for an icon on the smallest screens; KM is shown
            // at every width.
            builder.AddMarkupContent(112, "<div class=\"d-inline d-sm-none\">\n                        📏\n                    </div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n\n    ");

        // Heart rate and steps row
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "row");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "col-2 offset-lg-1 text-right align-self-end pb-3");
        // The BPM caption and value render only while the heart-rate service reports a positive
        // reading, so with no monitor or a zero reading this cell stays empty.
        if (heartRate.BPM > 0)
        {
            builder.AddMarkupContent(118, "<span class=\"display-subtext\"><span class=\"d-none d-sm-inline\">\n                        BPM\n                    </span>\n                    <span class=\"d-inline d-sm-none\">\n                        ❤\uFE0F\n                    </span></span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n        ");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "col-8 col-lg-6 display-background");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "d-flex sub-matrix-display");
        if (heartRate.BPM > 0)
        {
            var bpmText = heartRate.BPM.ToString("n0");

            builder.OpenElement(124, "div");
            // Zones are tested from lowest upward with strict less-than, so each setting is an
            // exclusive upper bound and anything at or above HROrangeZone uses text-danger. For
            // example, with HRBlueZone 120 and HRGreenZone 140, 119 is text-primary and 120 is
            // text-success.
            if (heartRate.BPM < settings.HRGreyZone)
            {
                AddSpan(builder, 125, bpmText);
            }
            else if (heartRate.BPM < settings.HRBlueZone)
            {
                AddSpan(builder, 127, bpmText, "text-primary");
            }
            else if (heartRate.BPM < settings.HRGreenZone)
            {
                AddSpan(builder, 130, bpmText, "text-success");
            }
            else if (heartRate.BPM < settings.HROrangeZone)
            {
                AddSpan(builder, 133, bpmText, "text-warning");
            }
            else
            {
                AddSpan(builder, 136, bpmText, "text-danger");
            }
            builder.CloseElement();
        }

        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "ml-auto sub-matrix-display text-right");
        // Steps follow the same split as distance. A default condition subtracts the device's
        // session step count from AutoStopOnValue, and any other condition subtracts
        // stats.StepsTodayLive.
        if (autoStop.IsAutoStopEnabled && autoStop.AutoStopOnMeasure == MeasureType.Steps)
        {
            if (autoStop.AutoStopOnCondition == default)
            {
                // For example, a 6,000-step target after 1,250 steps shows 4,750; past the target
                // the value goes negative.
                AddSpan(builder, 141, (autoStop.AutoStopOnValue - device.StepCount).ToString("n0"));
            }
            else
            {
                AddSpan(builder, 143, (autoStop.AutoStopOnValue - stats.StepsTodayLive).ToString("n0"));
            }
        }
        else if (showDay)
        {
            AddSpan(builder, 145, stats.StepsTodayLive.ToString("n0"));
        }
        else
        {
            AddSpan(builder, 147, device.StepCount.ToString("n0"));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n        ");

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "col-2 pb-3 align-self-end");
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "display-subtext");
        builder.AddMarkupContent(154, "<div class=\"d-none d-sm-inline\">\n                    STEPS\n                </div>");
        if (autoStop.IsAutoStopEnabled)
        {
            // Remaining is labelled only for a Steps measure or when ShouldEstimateStepsRemaining
            // is set, although the step count still shows under auto-stop either way.
            if (autoStop.AutoStopOnMeasure == MeasureType.Steps || autoStop.ShouldEstimateStepsRemaining)
            {
                builder.AddMarkupContent(155, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                            Remaining\n                        </div>");
            }
        }
        else if (showDay)
        {
            builder.AddMarkupContent(156, "<div class=\"d-none d-sm-block remaining-subsubtext\">\n                        Today\n                    </div>");
        }
        builder.AddMarkupContent(157, "<div class=\"d-inline d-sm-none\">\n                    👟\n                </div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The achievement banner appears only while the achievement service has a current
        // achievement, rendered in its main-display form.
        if (achivement.CurrentAchievement != null)
        {
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "mt-2");
            builder.OpenComponent<AchievementDisplay>(160);
            builder.AddComponentParameter(161, "IsMainDisplay", true);
            builder.AddComponentParameter(162, "Achivement", achivement.CurrentAchievement);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Mode buttons
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "btn-group d-flex mb-3");
        builder.AddAttribute(165, "style", "gap:18px;");
        builder.AddAttribute(166, "role", "group");
        builder.AddAttribute(167, "aria-label", "Basic example");
        // Each mode button takes a block of eleven sequence numbers (168, 179, 190). AddModeButton
        // uses sequence for the disabled markup, sequence+1 to +5 for the active button and
        // sequence+6 to +10 for the inactive one.
        AddModeButton(builder, 168, "Sleep", isConnected, device.DeviceMode == DeviceMode.Sleeping, bluetooth.SetDeviceToSleep);
        AddModeButton(builder, 179, "Manual", isConnected, device.DeviceMode == DeviceMode.Manual, bluetooth.SetDeviceToManual);
        // Auto is highlighted when DeviceMode holds the enum's default value.
        AddModeButton(builder, 190, "Auto", isConnected, device.DeviceMode == default, bluetooth.SetDeviceToAuto);
        builder.CloseElement();
        builder.AddMarkupContent(201, "\n\n    ");

        // Start and stop buttons
        var canControlBelt = isConnected && device.BeltState != BeltState.Sleeping;

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "mb-3");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "btn-group d-flex");
        builder.AddAttribute(206, "style", "gap:18px;");
        builder.AddAttribute(207, "role", "group");
        builder.AddAttribute(208, "aria-label", "Basic example");
        // Start and Stop are live only when connected and the belt is not in BeltState.Sleeping.
        // Otherwise both are plain disabled markup with no handlers.
        if (!canControlBelt)
        {
            builder.AddMarkupContent(209, "<button type=\"button\" class=\"btn btn-secondary w-100\" disabled>Stop</button>");
        }
        else if (device.BeltState == BeltState.Running)
        {
            // Running and any other belt state give the same Stop button, but at separate sequence
            // numbers (210 and 215), so a change of state replaces the element instead of patching
            // it.
            AddActionButton(builder, 210, "btn btn-danger w-100", "Stop", bluetooth.SetSpeedMin);
        }
        else
        {
            AddActionButton(builder, 215, "btn btn-danger w-100", "Stop", bluetooth.SetSpeedMin);
        }

        if (!canControlBelt)
        {
            builder.AddMarkupContent(220, "<button type=\"button\" class=\"btn btn-secondary w-100\" disabled>Start</button>");
        }
        else if (device.BeltState == BeltState.Countdown1 || device.BeltState == BeltState.Countdown2 ||
                 device.BeltState == BeltState.Countdown3)
        {
            // During any of the three countdown states, Start becomes a disabled Starting...
            // button, so no second start can be sent from here.
            builder.AddMarkupContent(221, "<button type=\"button\" class=\"btn btn-success w-100\" disabled>Starting...</button>");
        }
        else if (device.BeltState == default)
        {
            // The default belt state and every remaining state get the same Start button, again at
            // separate sequence numbers (222 and 227).
            AddActionButton(builder, 222, "btn btn-success w-100", "Start", bluetooth.Start);
        }
        else
        {
            AddActionButton(builder, 227, "btn btn-success w-100", "Start", bluetooth.Start);
        }
        builder.CloseElement();
        builder.CloseElement();

        // Quick set speeds
        if (!ShouldHideAllQuickSetOptions())
        {
            // Each quick-set button uses twelve sequence numbers, hence the starts 236, 248, 260
            // and 272. Presets that are hidden simply leave gaps in the sequence.
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "btn-group d-flex");
            builder.AddAttribute(234, "style", "gap:18px;");
            builder.AddAttribute(235, "role", "group");
            if (settings.SlowSpeedShow)
            {
                // Quick sets call the preset methods directly and never touch targetSpeed, so a
                // target already staged with minus or plus still commits when its delay ends.
                AddQuickSetButton(builder, 236, isRunning, settings.SlowSpeed, settings.SlowSpeedName, bluetooth.SetSpeedSlow);
            }
            if (settings.MediumSpeedShow)
            {
                AddQuickSetButton(builder, 248, isRunning, settings.MediumSpeed, settings.MediumSpeedName, bluetooth.SetSpeedMedium);
            }
            if (settings.FastSpeedShow)
            {
                AddQuickSetButton(builder, 260, isRunning, settings.FastSpeed, settings.FastSpeedName, bluetooth.SetSpeedFast);
            }
            if (settings.MaxSpeedShow)
            {
                AddQuickSetButton(builder, 272, isRunning, settings.MaxSpeed, settings.MaxSpeedName, bluetooth.SetSpeedMax);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Rounds miles per hour to the nearest 0.05 before formatting to two decimals. For example,
    /// 3.12 mph times 20 is 62.4, which rounds to 62, and 62 / 20 shows as 3.10.
    /// </summary>
    private static string FormatMiles(Speed speed)
    {
        return (Math.Round(speed.MilesPerHour * 20) / 20).ToString("n2");
    }

    /// <summary>
    /// With no class the text takes sequence+1. With a class the attribute takes sequence+1 and the
    /// text sequence+2, so callers space their numbers at least three apart.
    /// </summary>
    private static void AddSpan(RenderTreeBuilder builder, int sequence, string text, string cssClass = null)
    {
        builder.OpenElement(sequence, "span");

        if (cssClass is null)
        {
            builder.AddContent(sequence + 1, text);
        }
        else
        {
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddContent(sequence + 2, text);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uses the five numbers sequence to sequence+4, which is why callers step by five. Creating
    /// the callback with this as receiver makes the page re-render after the click's task
    /// completes.
    /// </summary>
    private void AddActionButton(RenderTreeBuilder builder, int sequence, string cssClass, string label, Func<Task> onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", cssClass);
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 4, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Picks one of three renderings for a mode button, each at its own sequence offset, so
    /// switching between connected, active and inactive swaps the element.
    /// </summary>
    private void AddModeButton(RenderTreeBuilder builder, int sequence, string label, bool isConnected, bool isActive, Func<Task> onClick)
    {
        if (!isConnected)
        {
            // A disconnected button is fixed markup with the disabled attribute and no click
            // handler.
            builder.AddMarkupContent(sequence, $"<button type=\"button\" class=\"btn btn-secondary w-100 \" disabled>{label}</button>");
            return;
        }

        if (isActive)
        {
            AddActionButton(builder, sequence + 1, "btn btn-primary w-100 ", label, onClick);
        }
        else
        {
            AddActionButton(builder, sequence + 6, "btn btn-secondary w-100 ", label, onClick);
        }
    }

    private void AddQuickSetButton(RenderTreeBuilder builder, int sequence, bool isRunning, Speed speed, string name, Func<Task> onClick)
    {
        // A preset is highlighted when the belt runs within 0.1 km/h of it. For example, a belt at
        // 4.05 km/h against a 4.0 preset differs by 0.05, so that button lights up.
        var isCurrent = Math.Abs((device.BeltSpeed - speed).KilometersPerHour) < 0.1;
        // Narrow screens get at most the first three characters of the preset name, so a name like
        // Medium shows as Med.
        var shortName = name.Length > 3 ? name.Substring(0, 3) : name;

        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "disabled", !isRunning);
        builder.AddAttribute(sequence + 3, "class", "btn w-100 text-truncate " + (isCurrent ? "btn-primary" : "btn-secondary"));
        builder.AddAttribute(sequence + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.OpenElement(sequence + 5, "span");
        builder.AddAttribute(sequence + 6, "class", "d-none d-sm-inline");
        builder.AddContent(sequence + 7, name);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 8, "\n                    ");
        builder.OpenElement(sequence + 9, "span");
        builder.AddAttribute(sequence + 10, "class", "d-inline d-sm-none");
        builder.AddContent(sequence + 11, shortName);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Seeds the target from the current belt speed snapped to the step grid: half km/h in metric
    /// and quarter mph otherwise. For example, 3.3 km/h doubles to 6.6, rounds to 7 and becomes
    /// 3.5.
    /// </summary>
    public void InitializeTargetSpeed()
    {
        var speed = 0.0;

        if (device.UnitType == UnitType.Metric)
        {
            speed = device.BeltSpeed.KilometersPerHour;

            speed = Math.Round(speed * 2) / 2;

            targetSpeed = Speed.FromKilometersPerHour(speed);
        }
        else
        {
            speed = device.BeltSpeed.MilesPerHour;

            speed = Math.Round(speed * 4) / 4;

            targetSpeed = Speed.FromMilesPerHour(speed);
        }
    }

    /// <summary>
    /// Clamps the target. Anything below zero becomes zero, and anything above 6 km/h is set to 6
    /// km/h in metric or 3.75 mph otherwise. Since 3.75 mph is about 6.04 km/h, an imperial target
    /// at the cap is reset to the same 3.75 on every check.
    /// </summary>
    public void CheckForExtremes()
    {
        if (targetSpeed.KilometersPerHour < 0)
        {
            targetSpeed = new Speed();
        }

        if (targetSpeed.KilometersPerHour > 6)
        {
            if (device.UnitType == UnitType.Metric)
            {
                targetSpeed = Speed.FromKilometersPerHour(6);
            }
            else
            {
                targetSpeed = Speed.FromMilesPerHour(3.75);
            }
        }
    }

    /// <summary>
    /// Each press reseeds from the belt if nothing is staged, raises the target by one step, clamps
    /// it, redraws and waits one second. For example, three taps 0.3 s apart lift the count to 3,
    /// the first two waits end at 2 and 1, and the last ends at 0 and sends the final target.
    /// </summary>
    public async Task IncreaseSpeed()
    {
        if (targetSpeed.KilometersPerHour == 0)
        {
            InitializeTargetSpeed();
        }

        if (device.UnitType == UnitType.Metric)
        {
            targetSpeed += Speed.FromKilometersPerHour(.5);
        }
        else
        {
            targetSpeed += Speed.FromMilesPerHour(.25);
        }

        CheckForExtremes();

        // Redraws before waiting, so the new target appears at once rather than after the delay.
        StateHasChanged();

        asyncCount++;

        await Task.Delay(1000);

        asyncCount--;

        // Only the last press still pending reaches zero, so earlier presses in a burst end
        // without sending anything.
        if (asyncCount == 0)
        {
            await CommitSpeed();
        }
    }

    /// <summary>
    /// Mirrors IncreaseSpeed but waits three seconds. For example, minus at 0 s and plus at 0.5 s
    /// lift the count to 2; the plus's wait ends at 1.5 s leaving 1, and the commit happens at 3 s.
    /// With the belt stopped and nothing staged, the target goes to -0.5 and is clamped back to 0.
    /// </summary>
    public async Task DecreaseSpeed()
    {
        if (targetSpeed.KilometersPerHour == 0)
        {
            InitializeTargetSpeed();
        }

        if (device.UnitType == UnitType.Metric)
        {
            targetSpeed -= Speed.FromKilometersPerHour(.5);
        }
        else
        {
            targetSpeed -= Speed.FromMilesPerHour(.25);
        }

        CheckForExtremes();

        StateHasChanged();

        asyncCount++;

        await Task.Delay(3000);

        asyncCount--;

        if (asyncCount == 0)
        {
            await CommitSpeed();
        }
    }

    /// <summary>
    /// Sends the staged target through the bluetooth service, then sets it to zero so the display
    /// falls back to the belt speed and the next press reseeds. If SetSpeed throws, the target
    /// stays staged.
    /// </summary>
    public async Task CommitSpeed()
    {
        await bluetooth.SetSpeed(targetSpeed);

        targetSpeed = new Speed();
    }

    /// <summary>
    /// True only when all four show flags are false, and BuildRenderTree then omits the whole
    /// quick-set row.
    /// </summary>
    public bool ShouldHideAllQuickSetOptions()
    {
        if (settings.SlowSpeedShow == false && settings.MediumSpeedShow == false && 
            settings.FastSpeedShow == false && settings.MaxSpeedShow == false)
        {
            return true;
        }

        return false;

    }

    /// <summary>
    /// The three countdown states count as running along with Running, so the speed and quick-set
    /// buttons unlock as soon as a start begins.
    /// </summary>
    public bool IsTreadmillRunning()
    {
        if (device.BeltState == BeltState.Countdown1 || device.BeltState == BeltState.Countdown2 ||
               device.BeltState == BeltState.Countdown3 || device.BeltState == BeltState.Running)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Subscribes the redraw handler to three services, then loads history only when the history
    /// service has none yet, so returning to the page does not reload it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        bluetooth.StateHasChanged += OnStateHasChanged;
        device.StateHasChanged += OnStateHasChanged;
        heartRate.StateHasChanged += OnStateHasChanged;

        if (history.History is null)
        {
            await history.LoadHistory();
        }
    }

    /// <summary>
    /// InvokeAsync runs the redraw on the component's dispatcher, which StateHasChanged requires
    /// when an event is raised on another thread.
    /// </summary>
    public async Task OnStateHasChanged()
    {
        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }

    /// <summary>
    /// Detaches the same three handlers that OnInitializedAsync attached; without this the services
    /// would keep calling StateHasChanged on a disposed page.
    /// </summary>
    public void Dispose()
    {
        bluetooth.StateHasChanged -= OnStateHasChanged;
        device.StateHasChanged -= OnStateHasChanged;
        heartRate.StateHasChanged -= OnStateHasChanged;
    }
}

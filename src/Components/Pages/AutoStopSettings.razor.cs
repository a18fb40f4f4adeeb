/*
 * Renders the auto-stop settings page at /autostopsettings. It shows a navigation bar and a switch
 * that turns auto stop on or off. When auto stop is on, it adds selects for the measure and for
 * the session-or-day scope, a threshold field, a summary line and three display-mode selects.
 * Every input reads from and writes straight to properties of the injected AutoStopService, so the
 * page keeps no state of its own. Each change callback is bound to this component, so after a
 * value changes the page renders again, and the conditional sections and text follow the new
 * value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WalkingPadRemote.Services;
#nullable disable
namespace WalkingPadRemote.Components.Pages;

#nullable disable
[Route("/autostopsettings")]
public class AutoStopSettings : ComponentBase
{
  #pragma warning disable 1998
  /// <summary>
  /// Rebuilds the whole form on each render from the service's current values. The numeric sequence
  /// ids passed with every frame are fixed per position so the renderer can diff one render against
  /// the next. Each conditional branch owns its own id range, so showing or hiding it changes only
  /// those frames. Open and close calls must stay balanced across every branch.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    // Marks Settings as the current page in the shared navigation menu shown above the form.
    __builder.OpenComponent<WalkingPadRemote.Components.Shared.NavMenu>(0);
    __builder.AddComponentParameter(1, "CurrentPage", WalkingPadRemote.Models.PageEnum.Settings);
    __builder.CloseComponent();
    __builder.AddMarkupContent(2, "\n");
    // Outer container; it stays open through all the conditional sections and is closed only by
    // the final CloseElement at the end of the method.
    __builder.OpenElement(3, "div");
    __builder.AddAttribute(4, "class", "container py-3");
    __builder.AddMarkupContent(5, "<h3>\n        Configure Auto Stop\n    </h3>\n\n    ");
    __builder.OpenElement(6, "div");
    __builder.AddAttribute(7, "class", "form-group");
    __builder.AddMarkupContent(8, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Enable Auto Stop?</strong></label>\n        ");
    #nullable restore
    // Binds IsAutoStopEnabled both ways by passing the current value, a callback that assigns the
    // chosen value back to the service, and an expression naming the property. The Yes and No
    // options carry the strings true and false, which stand for the two bool values.
    __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_0(__builder, 9, 10, "form-control", 11, autoStop.IsAutoStopEnabled, 12, EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.IsAutoStopEnabled = __value, autoStop.IsAutoStopEnabled)), 13, () => autoStop.IsAutoStopEnabled, 14, (RenderFragment)((__builder2) => {
      __builder2.AddMarkupContent(15, "<option value=\"true\">Yes</option>\n            ");
      __builder2.AddMarkupContent(16, "<option value=\"false\">No</option>");
    }
    ));
    #nullable disable
    __builder.AddMarkupContent(17, "\n        ");
    __builder.AddMarkupContent(18, "<small id=\"emailHelp\" class=\"form-text text-muted\">Do you wish to use auto stop?</small>");
    __builder.CloseElement();
    // Everything below appears only while auto stop is enabled. Switching to No hides the rest of
    // the form but leaves the service's other settings untouched, so they reappear unchanged when
    // switched back to Yes.
    if (autoStop.IsAutoStopEnabled)
    {
      __builder.OpenElement(19, "div");
      __builder.AddAttribute(20, "class", "form-group");
      __builder.AddMarkupContent(21, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Auto Stop When</strong></label>\n            ");
      #nullable restore
      // Measure select typed to MeasureType; its four options are the units the threshold can
      // watch, and the chosen one also decides which display select below is locked.
      __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_1<WalkingPadRemote.Models.MeasureType>(__builder, 22, 23, "form-control", 24, autoStop.AutoStopOnMeasure, 25, EventCallback.Factory.Create<WalkingPadRemote.Models.MeasureType>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.AutoStopOnMeasure = __value, autoStop.AutoStopOnMeasure)), 26, () => autoStop.AutoStopOnMeasure, 27, (RenderFragment)((__builder2) => {
        __builder2.OpenElement(28, "option");
        // The option value is the enum member itself; rendered as an attribute it becomes the
        // member name, such as Kilometers, which is the text the bound select receives when this
        // option is chosen.
        __builder2.AddAttribute(29, "value", global::WalkingPadRemote.Models.MeasureType.Kilometers);
        __builder2.AddContent(30, "Kilometers");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(31, "\n                ");
        __builder2.OpenElement(32, "option");
        __builder2.AddAttribute(33, "value", global::WalkingPadRemote.Models.MeasureType.Miles);
        __builder2.AddContent(34, "Miles");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(35, "\n                ");
        __builder2.OpenElement(36, "option");
        __builder2.AddAttribute(37, "value", global::WalkingPadRemote.Models.MeasureType.Steps);
        __builder2.AddContent(38, "Steps");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(39, "\n                ");
        __builder2.OpenElement(40, "option");
        __builder2.AddAttribute(41, "value", global::WalkingPadRemote.Models.MeasureType.Minutes);
        __builder2.AddContent(42, "Minutes");
        __builder2.CloseElement();
      }
      ));
      #nullable disable
      __builder.AddMarkupContent(43, "\n            ");
      __builder.AddMarkupContent(44, "<small id=\"emailHelp\" class=\"form-text text-muted\">What unit should auto stop watch?</small>");
      __builder.CloseElement();
      __builder.OpenElement(45, "div");
      __builder.AddAttribute(46, "class", "form-group");
      __builder.AddMarkupContent(47, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Exceeds</strong></label>\n            ");
      __builder.OpenElement(48, "div");
      __builder.AddAttribute(49, "class", "input-group");
      #nullable restore
      // Numeric field bound to AutoStopOnValue as an int, using the same value, callback and
      // expression pattern as the selects, plus three fixed string attribute values for the input.
      __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputNumber_2(__builder, 50, 51, "form-control", 52, "1", 53, "100000", 54, "1", 55, autoStop.AutoStopOnValue, 56, EventCallback.Factory.Create<int>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.AutoStopOnValue = __value, autoStop.AutoStopOnValue)), 57, () => autoStop.AutoStopOnValue);
      #nullable disable
      __builder.AddMarkupContent(58, "\n                ");
      __builder.OpenElement(59, "span");
      __builder.AddAttribute(60, "class", "input-group-text");
      // Shows the chosen unit name after the number, so with Steps selected the field reads as a
      // count followed by Steps; it changes on the render that follows a new measure choice.
      __builder.AddContent(61, autoStop.AutoStopOnMeasure);
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.AddMarkupContent(62, "\n            ");
      __builder.OpenElement(63, "small");
      __builder.AddAttribute(64, "id", "emailHelp");
      __builder.AddAttribute(65, "class", "form-text text-muted");
      __builder.AddContent(66, "At how many ");
      __builder.AddContent(67, autoStop.AutoStopOnMeasure);
      __builder.AddContent(68, " should the treadmill auto stop?");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.OpenElement(69, "div");
      __builder.AddAttribute(70, "class", "form-group");
      __builder.AddMarkupContent(71, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>In A</strong></label>\n            ");
      #nullable restore
      // Chooses whether the threshold is counted within a single Session or across a whole Day.
      __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_3<WalkingPadRemote.Models.AutoStopOn>(__builder, 72, 73, "form-control", 74, autoStop.AutoStopOnCondition, 75, EventCallback.Factory.Create<WalkingPadRemote.Models.AutoStopOn>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.AutoStopOnCondition = __value, autoStop.AutoStopOnCondition)), 76, () => autoStop.AutoStopOnCondition, 77, (RenderFragment)((__builder2) => {
        __builder2.OpenElement(78, "option");
        __builder2.AddAttribute(79, "value", global::WalkingPadRemote.Models.AutoStopOn.Session);
        __builder2.AddContent(80, "Session");
        __builder2.CloseElement();
        __builder2.AddMarkupContent(81, "\n                ");
        __builder2.OpenElement(82, "option");
        __builder2.AddAttribute(83, "value", global::WalkingPadRemote.Models.AutoStopOn.Day);
        __builder2.AddContent(84, "Day");
        __builder2.CloseElement();
      }
      ));
      #nullable disable
      __builder.AddMarkupContent(85, "\n            ");
      __builder.OpenElement(86, "small");
      __builder.AddAttribute(87, "id", "emailHelp");
      __builder.AddAttribute(88, "class", "form-text text-muted");
      __builder.AddContent(89, "At how many ");
      __builder.AddContent(90, autoStop.AutoStopOnMeasure);
      __builder.AddContent(91, " should the treadmill auto stop?");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.OpenElement(92, "div");
      __builder.AddAttribute(93, "class", "alert alert-info");
      __builder.AddAttribute(94, "role", "alert");
      // Summary built from the three live values; for example 5000, Steps and Day give "Treadmill
      // will auto stop after 5000 Steps in a Day".
      __builder.AddMarkupContent(95, "\n            Treadmill will auto stop after ");
      __builder.AddContent(96, autoStop.AutoStopOnValue);
      __builder.AddContent(97, " ");
      __builder.AddContent(98, autoStop.AutoStopOnMeasure);
      __builder.AddContent(99, " in a ");
      __builder.AddContent(100, autoStop.AutoStopOnCondition);
      __builder.CloseElement();
      __builder.AddMarkupContent(101, "<hr>\n        ");
      __builder.AddMarkupContent(102, "<h3>\n            Auto Stop Display\n        </h3>");
      __builder.OpenElement(103, "div");
      __builder.AddAttribute(104, "class", "form-group");
      __builder.AddMarkupContent(105, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Display Time As</strong></label>");
      // The display select that matches the chosen measure is replaced by a disabled, unbound
      // select fixed on the remaining option. With Minutes chosen, time always reads as Time
      // Remaining here, and ShouldEstimateTimeRemaining keeps whatever value it last had.
      if (autoStop.AutoStopOnMeasure == WalkingPadRemote.Models.MeasureType.Minutes)
      {
        __builder.OpenElement(106, "select");
        __builder.AddAttribute(107, "class", "form-control");
        __builder.AddAttribute(108, "disabled");
        __builder.OpenElement(109, "option");
        __builder.AddAttribute(110, "selected");
        __builder.AddContent(111, "Time Remaining");
        __builder.CloseElement();
        __builder.CloseElement();
      }
      else
      {
        #nullable restore
        // For any other measure the user picks between elapsed time and an estimate of the time
        // remaining, stored in ShouldEstimateTimeRemaining.
        __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_4(__builder, 112, 113, "form-control", 114, autoStop.ShouldEstimateTimeRemaining, 115, EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.ShouldEstimateTimeRemaining = __value, autoStop.ShouldEstimateTimeRemaining)), 116, () => autoStop.ShouldEstimateTimeRemaining, 117, (RenderFragment)((__builder2) => {
          __builder2.AddMarkupContent(118, "<option value=\"false\">Time Elapsed</option>\n                    ");
          __builder2.AddMarkupContent(119, "<option value=\"true\">Time Remaining (Estimate)</option>");
        }
        ));
        #nullable disable
      }
      // The help text names the current measure, so with Miles chosen it asks how time should be
      // displayed when auto stopping on Miles.
      __builder.OpenElement(120, "small");
      __builder.AddAttribute(121, "id", "emailHelp");
      __builder.AddAttribute(122, "class", "form-text text-muted");
      __builder.AddContent(123, "How should the time be displayed when auto stopping on ");
      __builder.AddContent(124, autoStop.AutoStopOnMeasure);
      __builder.AddContent(125, "?");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.OpenElement(126, "div");
      __builder.AddAttribute(127, "class", "form-group");
      __builder.AddMarkupContent(128, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Display Distance As</strong></label>");
      // Both distance units lock the distance display, so Kilometers and Miles each show Distance
      // Remaining, while Steps and Minutes leave the choice open.
      if (autoStop.AutoStopOnMeasure == WalkingPadRemote.Models.MeasureType.Kilometers || autoStop.AutoStopOnMeasure == WalkingPadRemote.Models.MeasureType.Miles)
      {
        __builder.OpenElement(129, "select");
        __builder.AddAttribute(130, "class", "form-control");
        __builder.AddAttribute(131, "disabled");
        __builder.OpenElement(132, "option");
        __builder.AddAttribute(133, "selected");
        __builder.AddContent(134, "Distance Remaining");
        __builder.CloseElement();
        __builder.CloseElement();
      }
      else
      {
        #nullable restore
        __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_5(__builder, 135, 136, "form-control", 137, autoStop.ShouldEstimateDistanceRemaining, 138, EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.ShouldEstimateDistanceRemaining = __value, autoStop.ShouldEstimateDistanceRemaining)), 139, () => autoStop.ShouldEstimateDistanceRemaining, 140, (RenderFragment)((__builder2) => {
          __builder2.AddMarkupContent(141, "<option value=\"false\">Distance Travelled</option>\n                    ");
          __builder2.AddMarkupContent(142, "<option value=\"true\">Distance Remaining (Estimate)</option>");
        }
        ));
        #nullable disable
      }
      __builder.OpenElement(143, "small");
      __builder.AddAttribute(144, "id", "emailHelp");
      __builder.AddAttribute(145, "class", "form-text text-muted");
      __builder.AddContent(146, "How should the distance be displayed when auto stopping on ");
      __builder.AddContent(147, autoStop.AutoStopOnMeasure);
      __builder.AddContent(148, "?");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.OpenElement(149, "div");
      __builder.AddAttribute(150, "class", "form-group");
      __builder.AddMarkupContent(151, "<label for=\"exampleInputEmail1\" class=\"form-label\"><strong>Display Steps As</strong></label>");
      // Steps locks the steps display in the same way. For example, with Minutes chosen, time is
      // locked while distance and steps both stay selectable.
      if (autoStop.AutoStopOnMeasure == WalkingPadRemote.Models.MeasureType.Steps)
      {
        __builder.OpenElement(152, "select");
        __builder.AddAttribute(153, "class", "form-control");
        __builder.AddAttribute(154, "disabled");
        __builder.OpenElement(155, "option");
        __builder.AddAttribute(156, "selected");
        __builder.AddContent(157, "Steps Remaining");
        __builder.CloseElement();
        __builder.CloseElement();
      }
      else
      {
        #nullable restore
        // Stores the choice between steps taken and an estimate of steps remaining in
        // ShouldEstimateStepsRemaining; it is only reachable when the measure is not Steps.
        __Blazor.WalkingPadRemote.Components.Pages.AutoStopSettings.TypeInference.CreateInputSelect_6(__builder, 158, 159, true, 160, "form-control", 161, autoStop.ShouldEstimateStepsRemaining, 162, EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback(this, __value => autoStop.ShouldEstimateStepsRemaining = __value, autoStop.ShouldEstimateStepsRemaining)), 163, () => autoStop.ShouldEstimateStepsRemaining, 164, (RenderFragment)((__builder2) => {
          __builder2.AddMarkupContent(165, "<option value=\"false\">Steps Taken</option>\n                    ");
          __builder2.AddMarkupContent(166, "<option value=\"true\">Steps Remaining (Estimate)</option>");
        }
        ));
        #nullable disable
      }
      __builder.OpenElement(167, "small");
      __builder.AddAttribute(168, "id", "emailHelp");
      __builder.AddAttribute(169, "class", "form-text text-muted");
      __builder.AddContent(170, "How should the steps be displayed when auto stopping on ");
      __builder.AddContent(171, autoStop.AutoStopOnMeasure);
      __builder.AddContent(172, "?");
      __builder.CloseElement();
      __builder.CloseElement();
    }
    // Closes the container opened near the top; it runs whether or not the enabled branch
    // rendered.
    __builder.CloseElement();
  }
  #pragma warning restore 1998
  /// <summary>
  /// Supplied by dependency injection before the first render. Every read and write on the page
  /// goes through this instance, so any code holding the same instance sees the edits as soon as
  /// they are made.
  /// </summary>
  [Inject]
  private AutoStopService autoStop { get; set; }
}

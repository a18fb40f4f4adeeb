/*
 * Shows every packet in the injected device service's raw data history as a list of hex bytes, one
 * paragraph per packet, under the shared navigation menu. It subscribes to the service's
 * StateHasChanged event in OnInitialized and unsubscribes in Dispose, so it redraws while the page
 * is live.
 */
namespace WalkingPadRemote.Components.Pages

{using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WalkingPadRemote;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;
using WalkingPadRemote.Components.Shared;
using Microsoft.Maui.Animations;
using BlazorDateRangePicker.Internal.Models;

    [Route("/rawdatahistory")]
    public class RawBluetoothData : ComponentBase, IDisposable  
    {

       
        [Inject] private WalkingPadDeviceService device { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n\n");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container py-3");
            builder.AddMarkupContent(5, "<h2>Raw Bluetooth Data</h2>");
            // Each packet becomes one paragraph holding a code element; if the history is empty,
            // only the heading is drawn.
            foreach (byte[] packet in device.RawDataHistory)
            {
                builder.OpenElement(6, "p");
                builder.AddAttribute(7, "class", "mb-2");
                builder.OpenElement(8, "code");
                foreach (byte value in packet)
                {
                    builder.OpenElement(9, "span");
                    builder.AddAttribute(10, "class", "me-2");
                    // The "x2" format gives two lowercase hex digits, so a byte of 10 shows as
                    // "0a" and 255 as "ff".
                    builder.AddContent(11, value.ToString("x2"));
                    builder.CloseElement();
                    builder.AddMarkupContent(12, " <span></span>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
     
       protected override void OnInitialized()
       {
           // This subscription must be matched by the removal in Dispose, or the service would
           // keep calling a discarded page.
           device.StateHasChanged += OnStateHasChanged;
       }

       
       public async Task OnStateHasChanged()
       {
           // InvokeAsync runs the re-render on the component's renderer context, whatever thread
           // raised the service event.
           await InvokeAsync(() =>
           {
               StateHasChanged();
           });
       }
   
       
       public void Dispose()
       {
           // Detaching the same handler that OnInitialized attached stops later device updates
           // from reaching this page.
           device.StateHasChanged -= OnStateHasChanged;
       }
       
    }

}

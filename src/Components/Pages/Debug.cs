/*
 * Renders a diagnostic page from the raw byte buffers, belt speed and connection state held by the
 * device and Bluetooth services, plus buttons that switch the server domain and run test actions.
 * The render tree is built by hand with fixed sequence numbers. Repeated fragments such as byte
 * dumps and buttons are emitted inside regions, so their inner numbers restart at zero and cannot
 * clash with the page's own. On initialization the page subscribes to StateHasChanged events from
 * the Bluetooth and device services so it redraws when they report new data, and Dispose removes
 * those handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WalkingPadRemote.ApiInterface;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;
using WalkingPadRemote.Services;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/debug")]
    public class Debug : ComponentBase, IDisposable
    {
        [Inject]
        private DevService dev { get; set; } = null!;
        
        [Inject]
        private HistoryService history { get; set; } = null!;

        [Inject]
        private TreadmillBluetoothService bluetooth { get; set; } = null!;

        [Inject]
        private WalkingPadDeviceService device { get; set; } = null!;

        /// <summary>
        /// Blazor diffs renders by sequence number, so each call site keeps its own constant. The
        /// two branches of each if/else use different numbers (19 and 20, 25 and 26) so the diff
        /// treats placeholder text and byte dump as different nodes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            // The navigation menu is told the current page is Settings, so that entry is the one
            // highlighted.
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n\n");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container py-3");
            builder.AddMarkupContent(5, "<h2>Debug</h2>\n\n    ");

            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "mb-2");
            builder.AddMarkupContent(8, "<strong>Latest Device Data</strong>\n        <br>\n        ");
            RenderBytes(builder, 9, device.LatestRawDeviceInfoData);
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n\n    ");

            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "mb-2");
            builder.AddMarkupContent(13, "<strong>Latest Settings Data</strong>\n        <br>\n        ");
            RenderBytes(builder, 14, device.LatestRawSettingsData);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n\n    ");

            builder.OpenElement(16, "p");
            builder.AddAttribute(17, "class", "mb-2");
            builder.AddMarkupContent(18, "<strong>Latest Other Data</strong>\n        <br>");
            // A null or empty buffer shows a placeholder message instead of an empty code block.
            if (device.LatestOtherData == null || device.LatestOtherData.Length == 0)
            {
                builder.AddMarkupContent(19, "<code>NO OTHER DETECTED</code>");
            }
            else
            {
                RenderBytes(builder, 20, device.LatestOtherData);
            }
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n\n    ");

            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "mb-2");
            builder.AddMarkupContent(24, "<strong>Latest Malsized Data</strong>\n        <br>");
            if (device.LatestMalsizedData == null || device.LatestMalsizedData.Length == 0)
            {
                builder.AddMarkupContent(25, "<code>ALL DATA HAS BEEN 20 BYTES</code>");
            }
            else
            {
                RenderBytes(builder, 26, device.LatestMalsizedData);
            }
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n\n    ");

            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "mb-2");
            builder.AddMarkupContent(30, "<strong>Last Updated</strong>\n        <br>\n        ");
            // LastUpdated is converted to local time for display.
            builder.AddContent(31, device.LastUpdated.ToLocalTime());
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n\n    ");

            builder.OpenElement(33, "p");
            builder.AddAttribute(34, "class", "mb-2");
            builder.AddMarkupContent(35, "<strong>Raw Belt Speed</strong>\n        <br>\n        ");
            builder.OpenElement(36, "span");
            // BeltSpeed is a UnitsNet quantity shown in both units to two decimals, for example
            // 3.5 kph renders as "3.50 kph (2.17 mph)".
            builder.AddContent(37, device.BeltSpeed.KilometersPerHour.ToString("n2"));
            builder.AddContent(38, " kph (");
            builder.AddContent(39, device.BeltSpeed.MilesPerHour.ToString("n2"));
            builder.AddMarkupContent(40, " mph)\n        ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n\n    ");

            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", "mb-2");
            builder.AddMarkupContent(44, "<strong>Bluetooth Device State</strong>\n        <br>\n        ");
            builder.OpenElement(45, "span");
            // With no connected device the null-conditional yields null, and AddContent renders
            // nothing for it.
            builder.AddContent(46, bluetooth.ConnectedDevice?.State);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n\n    ");

            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", "mb-2");
            builder.AddMarkupContent(50, "<strong>Bluetooth State</strong>\n        <br>\n        ");
            builder.OpenElement(51, "span");
            builder.AddContent(52, bluetooth.Ble.State);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n\n    ");

            builder.OpenElement(54, "p");
            builder.AddAttribute(55, "class", "mb-2");
            builder.AddMarkupContent(56, "<strong>Target Domain</strong>\n        <br>\n        ");
            builder.OpenElement(57, "span");
            // The domain is read on every render, so after a server button's handler runs, the
            // re-render that follows shows the new value.
            builder.AddContent(58, dev.GetServerDomain());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n    <br>\n\n    ");

            builder.AddMarkupContent(60, "<h2>Actions</h2>\n    ");
            // The links are plain markup anchors that navigate to other routes; they have no
            // handlers.
            builder.AddMarkupContent(61, "<p class=\"mb-3\"><a href=\"/testchart\" class=\"btn btn-secondary btn-block\">Charts</a></p>\n\n    ");
            builder.AddMarkupContent(62, "<p class=\"mb-3\"><a href=\"/rawdatahistory\" class=\"btn btn-secondary btn-block\">Raw Data History</a></p>\n\n    ");

            RenderActionButton(builder, 63, "Open Folder", OpenFolder);
            builder.AddMarkupContent(64, "\n\n    ");
            // The exception propagates out of the click handler, and nothing on this page catches
            // it.
            RenderActionButton(builder, 65, "Throw Unhandled Exception", ThrowUnhandledException);
            builder.AddMarkupContent(66, "\n\n    ");
            RenderActionButton(builder, 67, "Set Server Production", dev.SetServerAsProd);
            builder.AddMarkupContent(68, "\n\n    ");
            RenderActionButton(builder, 69, "Set Server Localhost", dev.SetServerAsLocalhost);

            builder.CloseElement();
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, each in its own span with a right margin:
        /// 0x0A becomes "0a" and 255 becomes "ff". Inside the region the loop reuses sequence
        /// numbers 1 to 4 on every pass, which Blazor accepts for repeated content.
        /// </summary>
        private static void RenderBytes(RenderTreeBuilder builder, int sequence, IEnumerable<byte> data)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "code");
            foreach (var value in data)
            {
                builder.OpenElement(1, "span");
                builder.AddAttribute(2, "class", "me-2");
                builder.AddContent(3, value.ToString("x2"));
                builder.CloseElement();
                builder.AddMarkupContent(4, " <span></span>");
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The Action is wrapped in an EventCallback whose receiver is this page, so the page
        /// re-renders after the handler returns.
        /// </summary>
        private void RenderActionButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "mb-3");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(4, "class", "btn btn-secondary btn-block");
            builder.AddContent(5, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a history entry with a fresh id and creation time. ForDate takes today's local
        /// date and relabels it as UTC without shifting it, so a local 2 March at 23:30 gives 2
        /// March 00:00 with Kind Utc. The entry is then passed to UpdateHistory.
        /// </summary>
        public async Task ResetHistory()
        {
            var newEntry = new HistoryEntry();
            newEntry.Id = Guid.NewGuid();
            newEntry.CreatedOnUtc = DateTime.UtcNow;
            newEntry.ForDate = DateTime.SpecifyKind(DateTime.Now.Date, DateTimeKind.Utc);
            await history.UpdateHistory(newEntry);
        }

        public void OpenFolder()
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FileSystem.Current.AppDataDirectory) { UseShellExecute = true });
        }


        public void ThrowUnhandledException()
        {
            throw new Exception("This is an unhandled exception");
        }


        protected override void OnInitialized()
        {
            bluetooth.StateHasChanged += OnStateHasChanged;
            device.StateHasChanged += OnStateHasChanged;
        }

        /// <summary>
        /// The services can raise this event off the renderer's thread. InvokeAsync moves the
        /// StateHasChanged call onto the component's dispatcher, where Blazor requires it to run.
        /// </summary>
        public async Task OnStateHasChanged()
        {
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Removing the same handler keeps the services from holding this page and calling
        /// StateHasChanged on it after disposal.
        /// </summary>
        public void Dispose()
        {
            bluetooth.StateHasChanged -= OnStateHasChanged;
            device.StateHasChanged -= OnStateHasChanged;
        }
    }
}

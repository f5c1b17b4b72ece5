/*
 * Shows the device overview. On initialization it takes the device manager's runtime information,
 * then renders one card per device, each holding a DeviceInfoComponent and a TunnelComponent bound
 * to the same entry. Until the list is set it shows a loading note, and an empty list gives a
 * no-devices note.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tunnel.Core;
using Tunnel.WebAdmin.Shared;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Tunnel.WebAdmin.Pages
{
    /// <summary>
    /// Index Page
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase
    {
        /// <summary>
        /// Tunnel Manager Injection
        /// </summary>
        [Inject] IDeviceManager DeviceManager { get; set; }

        /// <summary>
        /// Device infos
        /// </summary>
        IEnumerable<RuntimeInfo> runtimeInfos;

        /// <summary>
        /// Render one card per device
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Null only before OnInitializedAsync has assigned the list, or if the manager itself
            // returns null.
            if (runtimeInfos == null)
            {
                builder.AddMarkupContent(0, "<p><em>Loading...</em></p>");
                return;
            }
            // Count() walks the whole sequence, and the loop below walks it again, so RuntimeInfos
            // is enumerated twice per render.
            if (runtimeInfos.Count() == 0)
            {
                builder.AddMarkupContent(1, "<p>No devices found...</p>");
                return;
            }

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "ElementId", "#b-animate");
            builder.AddAttribute(4, "class", "card-deck justify-content-center");
            foreach (var runtimeInfo in runtimeInfos)
            {
                // Sequence numbers stay fixed per source position and repeat on every pass of the
                // loop, which is what Blazor's diff expects.
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "card device-card animate__animated animate__fadeInLeftBig");

                builder.OpenComponent<DeviceInfoComponent>(7);
                builder.AddAttribute(8, "Item", runtimeInfo);
                builder.CloseComponent();
                builder.AddMarkupContent(9, "\r\n                ");

                builder.OpenComponent<TunnelComponent>(10);
                builder.AddAttribute(11, "Item", runtimeInfo);
                builder.CloseComponent();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Update Blazor componenent when it's initialized
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Task.FromResult is already complete, so the value is taken synchronously and is set
            // before the first render.
            runtimeInfos = await Task.FromResult(DeviceManager.RuntimeInfos);
        }
    }
}

/*
 * Renders one device's services card: a header with Add, Remove, Default and Reset buttons, and a
 * body with one clickable row per tunnel. Each row shows the tunnel's description, its protocol
 * and port, and whether it is running. Clicking a row toggles Selected, which highlights that row
 * and is the target of Remove. Each button handler calls the injected device manager with the
 * device's identifier and reports progress and outcome through toasts. Add, Remove and Default
 * then replace Item with fresh runtime information, so the next render shows the new tunnel list.
 */
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Blazored.Toast.Services;
using Blazored.Modal.Services;
using Blazored.Modal;
using Tunnel.Core;

namespace Tunnel.WebAdmin.Shared
{
    /// <summary>
    /// Tunnel Component
    /// </summary>
    public class TunnelComponent : ComponentBase
    {
        /// <summary>
        /// Toast and device manager service injection
        /// </summary>
        [Inject] IToastService ToastService { get; set; }
        /// <summary>
        /// After Add, Remove and Default, Item is replaced with runtime information taken from this
        /// manager rather than edited in place.
        /// </summary>
        [Inject] IDeviceManager DeviceManager { get; set; }
        /// <summary>
        /// Parameter item
        /// </summary>
        [Parameter] public RuntimeInfo Item { get; set; }
        /// <summary>
        /// Modal
        /// </summary>
        [CascadingParameter] public IModalService Modal { get; set; }
        /// <summary>
        /// Selected
        /// </summary>
        public TunnelInfo Selected { get; set; }

        /// <summary>
        /// Render the services card
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Rebuilt on every render from Item and Selected; sequence numbers are fixed per
            // source position so the diff can match elements.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header");
            builder.AddMarkupContent(4, "\r\n        Services\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "btn-group float-right");

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn btn-primary");
            builder.AddAttribute(9, "size", "sm");
            // EventCallback.Factory.Create with this as receiver makes Blazor re-render this
            // component once the handler's task completes.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddTunnelModal));
            builder.AddContent(11, "Add");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n            ");

            builder.OpenElement(13, "button");
            // The disabled class only greys the button out; clicks still reach Remove, which does
            // nothing while Selected is null.
            builder.AddAttribute(14, "class", "btn btn-primary " + (Selected == null ? "disabled" : ""));
            builder.AddAttribute(15, "size", "sm");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
            builder.AddContent(17, "Remove ");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n            ");

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "btn btn-primary");
            builder.AddAttribute(21, "size", "sm");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseDefault));
            builder.AddContent(23, "Default");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n            ");

            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-primary");
            builder.AddAttribute(27, "size", "sm");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddAttribute(29, "data-toggle", "tooltip");
            builder.AddAttribute(30, "data-placement", "top");
            builder.AddAttribute(31, "title", "Reset host tunnel service and embedded device");
            builder.AddContent(32, "Reset");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n    ");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "card-body");
            // Item must be set by the parent before rendering, since its TunnelInfo list drives
            // one row per tunnel.
            foreach (var tunnel in Item.TunnelInfo)
            {
                builder.OpenElement(36, "div");
                // The row is highlighted when this tunnel is the one held in Selected, compared
                // with ==.
                builder.AddAttribute(37, "class", "row service " + (tunnel == Selected ? "selected" : ""));
                // The foreach variable is fresh on each iteration, so each row's lambda selects
                // its own tunnel.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSelected(tunnel)));

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "col");
                builder.AddContent(41, tunnel.Description);
                builder.CloseElement();
                builder.AddMarkupContent(42, "\r\n                ");

                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "font-weight-light col");
                builder.AddContent(45, ProtocolInfo(tunnel));
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                ");

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "col");
                builder.OpenElement(49, "span");
                // Running picks both the CSS class and the status text, for example true gives
                // service-ok and running.
                builder.AddAttribute(50, "class", "float-right " + (tunnel.Running ? "service-ok" : "service-failed"));
                builder.AddContent(51, tunnel.Running ? "running" : "not running");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Get tunnel protocol information
        /// </summary>
        public string ProtocolInfo(TunnelInfo tunnelInfo)
        {
            // Starts as Unknown and is overwritten only for Tcp and Udp, then joined with the
            // port; for example a Tcp tunnel on port 8080 gives Tcp/8080, and any other type on 53
            // gives Unknown/53.
            string protocolStr = "Unknown";
            if (tunnelInfo.TunnelType == TunnelType.Tcp)
            {
                protocolStr = "Tcp";
            }
            else if (tunnelInfo.TunnelType == TunnelType.Udp)
            {
                protocolStr = "Udp";
            }
            return $"{protocolStr}/{tunnelInfo.Port}";
        }

        /// <summary>
        /// Show modal for Add new Tunnel
        /// </summary>
        private async Task ShowAddTunnelModal()
        {
            var options = new ModalOptions()
            {
                UseCustomLayout = true
            };
            // Modal comes from an ancestor as a cascading value; awaiting Result suspends until
            // the AddTunnel dialog closes, by confirm or cancel.
            var dialog = Modal.Show<AddTunnel>($"Add new tunnel service", options);
            var result = await dialog.Result;
            if (!result.Cancelled)
            {
                ToastService.ShowInfo("Adding new tunnel services...");
                // result.Data is cast with as, so anything that is not a TunnelInfo reaches Add as
                // null; Add reports success as a bool.
                var update = DeviceManager.Add(Item.DeviceInfo.Identifier, result.Data as TunnelInfo);
                if (update)
                {
                    // Re-reads this device from the manager by identifier so the card shows the
                    // updated tunnel list.
                    Item = DeviceManager.RuntimeInfos.FirstOrDefault(x => x.DeviceInfo.Identifier == Item.DeviceInfo.Identifier);
                    ToastService.ShowSuccess("Adding tunnel services was successful");
                }
                else
                {
                    ToastService.ShowError("Failed to update tunnel service");
                }
            }
        }

        /// <summary>
        /// Reset
        /// </summary>
        async private Task Reset()
        {
            ToastService.ShowInfo("Reset tunnel services and embedded tunnel...");
            // Waits half a second after showing the info toast; the await also lets Blazor render
            // once before the manager call runs.
            await Task.Delay(500);
            // Reset leaves Item unchanged, so the tunnel list shown is not re-read afterwards.
            bool reset = DeviceManager.Reset(Item.DeviceInfo.Identifier);
            if (reset)
            {
                ToastService.ShowSuccess("Reset tunnel was successful");
            }
            else
            {
                ToastService.ShowError("Failed to reset tunnel");
            }
        }

        /// <summary>
        /// Set default
        /// </summary>
        async private Task UseDefault()
        {

            ToastService.ShowInfo("Setting tunnel services to default....");
            await Task.Delay(500);
            // SetDefault returns the device's new runtime information; null is treated as failure
            // and keeps the old Item.
            var update = DeviceManager.SetDefault(Item.DeviceInfo.Identifier);
            if (update != null)
            {
                Item = update;
                ToastService.ShowSuccess("Updating tunnel services was successful");
            }
            else
            {
                ToastService.ShowError("Failed to update tunnel service");
            }
        }

        /// <summary>
        /// Set selected
        /// </summary>
        async private Task SetSelected(TunnelInfo tunnel)
        {
            // Clicking the selected row again clears the selection, and clicking another row moves
            // it there.
            if (Selected == tunnel) {
                Selected = null;
            } else {
                Selected = tunnel;
            }
            // Awaits an already completed task, so the method stays async with no real wait.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Remove service
        /// </summary>
        async private Task Remove()
        {
            if (Selected != null) {
                ToastService.ShowInfo("Updating tunnel services...");
                await Task.Delay(500);
                // Deletes by the device identifier and the selected tunnel's Id, then on success
                // re-reads the device as Add does.
                if (DeviceManager.Delete(Item.DeviceInfo.Identifier, Selected.Id)) {
                    Item = DeviceManager.RuntimeInfos.FirstOrDefault(x => x.DeviceInfo.Identifier == Item.DeviceInfo.Identifier);
                    ToastService.ShowSuccess("Updating tunnel services was successful");
                } else {
                    ToastService.ShowInfo("Failed to remove tunnel service");
                }
                // Selected is cleared whether or not the delete worked, so Remove needs a fresh
                // selection before it acts again.
                Selected = null;
            }
            await Task.CompletedTask;
        }
    }
}

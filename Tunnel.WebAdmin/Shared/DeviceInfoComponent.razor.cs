/*
 * Renders one RuntimeInfo as a card. The header shows the device type name, then two label and
 * value rows for the serial number and IP address follow, and three VersionComponent rows show the
 * DLL, driver and FPGA versions. Item and its DeviceInfo are read during rendering, so both must
 * be set before it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tunnel.Core;

namespace Tunnel.WebAdmin.Shared
{
    /// <summary>
    /// DeviceInfoComponent
    /// </summary>
    public class DeviceInfoComponent : ComponentBase
    {
        /// <summary>
        /// Parameter item
        /// </summary>
        [Parameter] public RuntimeInfo Item { get; set; }

        /// <summary>
        /// Render the device's type, serial number, IP address and versions
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header");
            // The enum gives its member name, such as FL3X_Interface_PXIe.
            builder.AddContent(4, Item.DeviceInfo.DeviceType.ToString());
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");
            // The labels are fixed markup; only the value cells are elements, so only they change
            // on a new render.
            builder.AddMarkupContent(9, "<div class=\"col\">Serial number</div>");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col");
            builder.AddContent(12, Item.DeviceInfo.SerialNumber);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "row");
            builder.AddMarkupContent(15, "<div class=\"col\">IP address</div>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col");
            builder.AddContent(18, Item.IpAddress);
            builder.CloseElement();
            builder.CloseElement();

            // The attribute names must match parameters of VersionComponent, Title and
            // VersionNumber; an unmatched name makes rendering throw.
            builder.OpenComponent<VersionComponent>(19);
            builder.AddAttribute(20, "Title", "DLL version");
            builder.AddAttribute(21, "VersionNumber", Item.DeviceInfo.DllVersion);
            builder.CloseComponent();

            builder.OpenComponent<VersionComponent>(22);
            builder.AddAttribute(23, "Title", "Driver version");
            builder.AddAttribute(24, "VersionNumber", Item.DeviceInfo.DriverVersion);
            builder.CloseComponent();

            builder.OpenComponent<VersionComponent>(25);
            builder.AddAttribute(26, "Title", "FPGA version");
            builder.AddAttribute(27, "VersionNumber", Item.DeviceInfo.FpgaVersion);
            builder.CloseComponent();

            // Closes card-body, then the outer card.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

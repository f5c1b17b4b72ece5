/*
 * A form shown inside a modal. Its header shows the title of the cascaded ModalInstance, which
 * must be set before the first render. The description, type and port inputs are bound to three
 * fields through onchange binders. OK closes the modal with a TunnelInfo built from those fields
 * as its data, and Cancel calls the instance's CancelAsync.
 */
using System.Threading.Tasks;
using Blazored.Modal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Tunnel.Core;

namespace Tunnel.WebAdmin.Shared
{
    /// <summary>
    /// AddTunnel modal
    /// </summary>
    public class AddTunnel : ComponentBase
    {
        /// <summary>
        /// The modal this form is shown in
        /// </summary>
        [CascadingParameter] BlazoredModalInstance ModalInstance { get; set; }

        /// <summary>
        /// Starting values: an untouched form yields an empty description, Tcp and port 0.
        /// </summary>
        string description = string.Empty;
        TunnelType tunnelType = TunnelType.Tcp;
        int port;

        /// <summary>
        /// Render the description, type and port fields with OK and Cancel
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card add-tunnel");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header");
            builder.AddContent(4, ModalInstance.Title);
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body");

            builder.AddMarkupContent(7, "<label for=\"description\">Description</label>");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "id", "description");
            builder.AddAttribute(10, "value", description);
            // onchange fires when the edited field loses focus, so the field is written then, not
            // on every key.
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, value => description = value, description));
            builder.CloseElement();

            builder.AddMarkupContent(12, "<label for=\"type\">Type</label>");
            builder.OpenElement(13, "select");
            builder.AddAttribute(14, "id", "type");
            // The select's value is the enum name, and the binder parses the chosen option's value
            // back into TunnelType, so each option value must equal a member name such as Tcp or
            // Udp.
            builder.AddAttribute(15, "value", tunnelType.ToString());
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => tunnelType = value, tunnelType));
            builder.AddMarkupContent(17, "<option value=\"Tcp\">Tcp</option><option value=\"Udp\">Udp</option>");
            builder.CloseElement();

            builder.AddMarkupContent(18, "<label for=\"port\">Port</label>");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "port");
            builder.AddAttribute(21, "type", "number");
            builder.AddAttribute(22, "value", BindConverter.FormatValue(port));
            // Text that does not parse as an int leaves port unchanged and the old value is
            // rendered again; an emptied field gives no new value either.
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, value => port = value, port));
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "card-footer");

            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn btn-primary");
            // Ok returns a Task, so the callback waits for the modal to close.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ok));
            builder.AddContent(29, "OK");
            builder.CloseElement();

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "btn btn-secondary");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ModalInstance.CancelAsync));
            builder.AddContent(33, "Cancel");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Close the modal with the new tunnel as its data
        /// </summary>
        private Task Ok()
        {
            // The fields are read at click time and passed as they stand. With only the port set
            // to 8080, the result holds an empty description, Tcp and 8080.
            return ModalInstance.CloseAsync(ModalResult.Ok(new TunnelInfo
            {
                Description = description,
                TunnelType = tunnelType,
                Port = port
            }));
        }
    }
}

using Blazored.Toast;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tunnel.WebAdmin.Shared
{
    /// <summary>
    /// MainLayout
    /// </summary>
    public class MainLayout : LayoutComponentBase
    {
        /// <summary>
        /// Render the links to the three pages, the page itself and the toasts
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<nav class=\"top-row\"><a href=\"\">Home</a>\r\n" +
                "    <a href=\"about\">About</a>\r\n" +
                "    <a href=\"contact\">Contact</a></nav>");

            builder.OpenElement(1, "main");
            builder.AddAttribute(2, "class", "content");
            builder.AddContent(3, Body);
            builder.CloseElement();

            builder.OpenComponent<BlazoredToasts>(4);
            builder.CloseComponent();
        }
    }
}

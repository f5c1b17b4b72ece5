/*
 * Renders the about page as one fading paragraph holding three VersionComponent rows. Each row
 * gets a title and the version read at run time from the assembly that defines a given type in the
 * web admin, core and device projects.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Tunnel.WebAdmin.Shared;

namespace Tunnel.WebAdmin.Pages
{
    /// <summary>
    /// About Page
    /// </summary>
    [Route("/about")]
    public class About : ComponentBase
    {
        /// <summary>
        /// Render the versions of the loaded assemblies
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The animation classes sit on the wrapper paragraph, so the three rows fade in
            // together.
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "animate__animated animate__fadeIn");

            builder.OpenComponent<VersionComponent>(2);
            builder.AddAttribute(3, "Title", "Tunnel.WebAdmin");
            // Reads the version of the assembly that defines Program, as loaded at run time, and
            // passes the Version object itself to the row.
            builder.AddAttribute(4, "VersionNumber", typeof(Program).Assembly.GetName().Version);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\r\n    ");

            builder.OpenComponent<VersionComponent>(6);
            builder.AddAttribute(7, "Title", "Tunnel.Core");
            builder.AddAttribute(8, "VersionNumber", typeof(Tunnel.Core.DeviceManager).Assembly.GetName().Version);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\r\n    ");

            builder.OpenComponent<VersionComponent>(10);
            builder.AddAttribute(11, "Title", "Tunnel.Fcx0e01");
            builder.AddAttribute(12, "VersionNumber", typeof(Tunnel.Fcx0e01.DeviceCreator).Assembly.GetName().Version);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}

/*
 * Builds the whole HTML page by hand: the doctype, then html with a fixed head of meta tags, base
 * href, title and two stylesheets, one of them the Blazored.Toast bundle. The body holds the
 * Routes component and then the Blazor web script, which starts the interactive parts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Tunnel.WebAdmin
{
    /// <summary>
    /// Host page: the HTML document around the interactive Routes
    /// </summary>
    public class App : ComponentBase
    {
        /// <summary>
        /// Render the document with its stylesheets and the Blazor script
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
            builder.OpenElement(1, "html");
            builder.AddAttribute(2, "lang", "en");
            builder.AddMarkupContent(3,
                "<head><meta charset=\"utf-8\" />" +
                "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />" +
                "<base href=\"/\" /><title>Tunnel WebAdmin</title>" +
                "<link rel=\"stylesheet\" href=\"css/site.css\" />" +
                "<link rel=\"stylesheet\" href=\"_content/Blazored.Toast/Blazored.Toast.bundle.scp.css\" /></head>");

            builder.OpenElement(4, "body");
            builder.OpenComponent<Routes>(5);
            // The render mode must come after OpenComponent and before CloseComponent;
            // InteractiveServer runs Routes and all it renders on the server over a live circuit.
            builder.AddComponentRenderMode(RenderMode.InteractiveServer);
            builder.CloseComponent();
            // The script follows Routes inside body, so the markup it takes over is already in the
            // page.
            builder.AddMarkupContent(6, "<script src=\"_framework/blazor.web.js\"></script>");
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}

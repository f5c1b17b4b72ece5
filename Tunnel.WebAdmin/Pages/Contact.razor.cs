/*
 * Renders the contact page as a single fixed block of HTML that fades in: a heading, postal and
 * phone lines, and mailto and web links.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Blazored.Toast.Services;
using Tunnel.Core;

namespace Tunnel.WebAdmin.Pages
{
    /// <summary>
    /// Contact
    /// </summary>
    [Route("/contact")]
    public class Contact : ComponentBase
    {
        /// <summary>
        /// Render the contact details
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Added as raw markup rather than built element by element, so the string goes into
            // the page as HTML without encoding; it holds no dynamic values and is identical on
            // every render.
            builder.AddMarkupContent(0,
                "<div class=\"animate__animated animate__fadeIn\"><h4>EXAMPLE DEVICES GmbH</h4>\r\n" +
                "    A Company of the Example Group<br>\r\n" +
                "    Sample Street 1<br>\r\n" +
                "    00000 Sampletown<br>\r\n" +
                "    Phone: +49 (0)000 0000-0000<br>\r\n" +
                "    Phone: +49 (0)000 0000-0001 (Support)<br>\r\n" +
                "    Sales: <a href=\"mailto:sales@company.example\">sales@company.example</a><br>\r\n" +
                "    Support: <a href=\"mailto:support@company.example\">support@company.example</a><br>\r\n" +
                "    <a href=\"https://www.company.example/solutions\">www.company.example/solutions</a><br></div>");
        }
    }
}

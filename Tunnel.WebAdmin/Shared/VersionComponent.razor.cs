/*
 * Renders a single row with two columns, Title on the left and VersionNumber on the right; the
 * about page uses it once per assembly.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Tunnel.WebAdmin.Shared
{
    /// <summary>
    /// VersionComponent
    /// </summary>
    public class VersionComponent : ComponentBase
    {
        /// <summary>
        /// Parameter Title
        /// </summary>
        [Parameter] public string Title { get; set; }
        /// <summary>
        /// Parameter version number
        /// </summary>
        [Parameter] public Version VersionNumber { get; set; }

        /// <summary>
        /// Render title and version in one row
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            // Title is added as text content, so it is HTML-encoded.
            builder.AddContent(4, Title);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\r\n    ");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col");
            builder.AddContent(8, VersionNumber);
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}

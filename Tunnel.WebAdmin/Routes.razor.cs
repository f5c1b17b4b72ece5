/*
 * The root interactive component: CascadingBlazoredModal wraps a Router over the assembly of
 * Program, and each matched route is rendered by RouteView inside MainLayout, so every page can
 * reach the modal service.
 */
using Blazored.Modal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Tunnel.WebAdmin.Shared;

namespace Tunnel.WebAdmin
{
    /// <summary>
    /// Root: the router over this assembly inside the modal provider
    /// </summary>
    public class Routes : ComponentBase
    {
        /// <summary>
        /// Render the routed page in the main layout
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingBlazoredModal>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<Router>(2);
                modal.AddAttribute(3, "AppAssembly", typeof(Program).Assembly);
                // Found maps the router's RouteData to a fragment; the outer lambda takes the
                // matched route and the inner one writes into the builder given at render time.
                modal.AddAttribute(4, "Found", (RenderFragment<RouteData>)(routeData => route =>
                {
                    route.OpenComponent<RouteView>(5);
                    route.AddAttribute(6, "RouteData", routeData);
                    route.AddAttribute(7, "DefaultLayout", typeof(MainLayout));
                    route.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}

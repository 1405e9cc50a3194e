/*
 * Routes each address. When a page matches, a Router renders it through RouteView inside
 * MainLayout and then focuses the element matching h1. When nothing matches, it shows an alert
 * inside MainLayout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Zalbero.UI.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        // The Router finds routable components, meaning those with a Route attribute, only in the
        // assembly that contains Home. Pages in any other assembly need AdditionalAssemblies
        // before the Router will see them.
        builder.AddComponentParameter(1, "AppAssembly", typeof(Zalbero.UI.Pages.Home).Assembly);

        // The two fragments run on separate builders, but their sequence numbers continue the
        // outer count so no number repeats in the file. Each fragment's numbers only have to
        // ascend within its own builder.
        RenderFragment<RouteData> found = routeData => content =>
        {
            content.OpenComponent<RouteView>(3);
            content.AddComponentParameter(4, "RouteData", routeData);
            content.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            content.CloseComponent();
            content.AddMarkupContent(6, "\n        ");
            content.OpenComponent<FocusOnNavigate>(7);
            content.AddComponentParameter(8, "RouteData", routeData);
            content.AddComponentParameter(9, "Selector", "h1");
            content.CloseComponent();
        };
        builder.AddAttribute(2, "Found", found);

        RenderFragment notFound = content =>
        {
            content.OpenComponent<LayoutView>(11);
            content.AddComponentParameter(12, "Layout", typeof(MainLayout));
            content.AddAttribute(13, "ChildContent", (RenderFragment)(child =>
            {
                child.AddMarkupContent(14, "<p role=\"alert\">Sorry, there's nothing at this address.</p>");
            }));
            content.CloseComponent();
        };
        builder.AddAttribute(10, "NotFound", notFound);

        builder.CloseComponent();
    }
}

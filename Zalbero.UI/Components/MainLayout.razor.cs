/*
 * Wraps the routed content, which arrives through the inherited Body fragment, in one div that
 * carries the app-layout class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalbero.UI.Components;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-layout");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace Zalbero.UI.Components;

/// <summary>
/// The HTML document. HeadOutlet and Routes run interactively on the server, so every page's
/// handlers reach the circuit.
/// </summary>
public class App : ComponentBase
{
    [Inject] private IConfiguration Configuration { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        // The base href lets the relative stylesheet and script paths resolve from every page.
        builder.AddMarkupContent(4,
            "<meta charset=\"utf-8\">\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
            "<base href=\"/\">\n" +
            "<title>Zalbero</title>\n" +
            "<link rel=\"stylesheet\" href=\"lib/bootstrap-icons/bootstrap-icons.min.css\">\n" +
            "<link rel=\"stylesheet\" href=\"app.css\">\n");
        builder.OpenComponent<HeadOutlet>(5);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n<script src=\"_framework/blazor.web.js\"></script>\n");
        // The LiveKit client comes from the livekit-client package unless the setting names
        // another script; the interop script after it reads its global.
        builder.OpenElement(9, "script");
        builder.AddAttribute(10, "src", Configuration["LiveKitClientScript"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n<script src=\"js/livekit.js\"></script>\n");
        builder.CloseElement();
        builder.CloseElement();
    }
}

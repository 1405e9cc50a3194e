/*
 * Renders the site root at "/" as a single constant markup frame. The page holds a nav and hero
 * with links to /app, three download cards for Linux, Windows and Android, and a footer. The
 * component has no state, parameters or handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zalbero.UI.Pages;

[Route("/")]
public class Landing : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Because the whole page is one markup frame at sequence 0, adding any interactive element
        // means splitting it out into element and attribute calls, since markup strings cannot
        // carry event bindings. The download cards are plain divs with no anchor or handler.
        builder.AddMarkupContent(0,
            "<div class=\"landing-page\"><nav class=\"navbar\"><div class=\"nav-brand\">Zalbero</div>\n" +
            "        <div class=\"nav-links\"><a href=\"/app\" class=\"btn-primary\">Launch App</a></div></nav>\n\n" +
            "    <header class=\"hero-simple\"><div class=\"hero-content-simple\"><h1>Welcome to <span class=\"accent\">Zalbero</span></h1>\n" +
            "            <p class=\"tagline\">Real-time chat, voice, and video communication for gamers and teams</p>\n" +
            "            <a href=\"/app\" class=\"btn-primary btn-large\">Launch App</a></div></header>\n\n" +
            "    <section class=\"downloads\"><h2>Download Zalbero</h2>\n" +
            "        <p class=\"downloads-text\">Get Zalbero on your favorite platform</p>\n" +
            "        <div class=\"downloads-grid\"><div class=\"download-card placeholder\"><div class=\"download-icon\"><i class=\"bi bi-ubuntu\"></i></div>\n" +
            "                <h3>Linux</h3>\n" +
            "                <p>Coming Soon</p></div>\n" +
            "            <div class=\"download-card placeholder\"><div class=\"download-icon\"><i class=\"bi bi-windows\"></i></div>\n" +
            "                <h3>Windows</h3>\n" +
            "                <p>Coming Soon</p></div>\n" +
            "            <div class=\"download-card placeholder\"><div class=\"download-icon\"><i class=\"bi bi-android2\"></i></div>\n" +
            "                <h3>Android</h3>\n" +
            "                <p>Coming Soon</p></div></div></section>\n\n" +
            "    <footer class=\"footer\"><p>&copy; 2026 Zalbero. Built with .NET Aspire.</p></footer></div>");
    }
}

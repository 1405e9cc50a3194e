/*
 * Renders the Linux download page at /downloads/linux: static nav and header markup, a grid of
 * four package cards built element by element, then one markup frame of install instructions and
 * requirements. Three cards are buttons that call a download handler. The fourth pairs an install
 * command with a copy button. Every handler is a void method bound to this component through
 * EventCallback, and each writes one fixed console line.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zalbero.UI.Pages.Downloads;

[Route("/downloads/linux")]
public class Linux : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers run from 0 to 46 in source order. Each call keeps its own constant so
        // the renderer can match frames across renders, and any new call takes a fresh, unused
        // number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "download-page");
        // The nav and header are markup frames: fixed HTML with no bindings, compared as whole
        // strings on re-render.
        builder.AddMarkupContent(2,
            "<nav class=\"navbar\"><div class=\"nav-brand\"><a href=\"/\" style=\"text-decoration: none; color: var(--accent);\">Zalbero</a></div>\n" +
            "        <div class=\"nav-links\"><a href=\"/\" class=\"btn-secondary\">Back to Home</a></div></nav>\n\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "download-content");
        builder.AddMarkupContent(5,
            "<div class=\"download-header\"><div class=\"platform-icon\"><i class=\"bi bi-ubuntu\"></i></div>\n" +
            "            <h1>Download Zalbero for Linux</h1>\n" +
            "            <p>Choose your preferred package format</p></div>\n\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "download-options");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "download-option");
        builder.AddMarkupContent(10,
            "<h3><i class=\"bi bi-file-earmark-zip\"></i> .deb Package</h3>\n                " +
            "<p>For Ubuntu, Debian, and derivatives</p>\n                ");
        // Buttons need no prevent-default entry because they have no href to follow. All three
        // download cards are built this way.
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn-download");
        // With this component as receiver, ComponentBase calls StateHasChanged after the handler
        // runs. The rebuilt tree is identical, so the diff comes out empty.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadDeb));
        builder.AddMarkupContent(14, "<i class=\"bi bi-download\"></i> Download .deb\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n                <p class=\"version-info\">Version 1.0.0 | x64</p>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n            ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "download-option");
        builder.AddMarkupContent(19,
            "<h3><i class=\"bi bi-file-earmark-zip\"></i> .rpm Package</h3>\n                " +
            "<p>For Fedora, RHEL, openSUSE, and derivatives</p>\n                ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn-download");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadRpm));
        builder.AddMarkupContent(23, "<i class=\"bi bi-download\"></i> Download .rpm\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                <p class=\"version-info\">Version 1.0.0 | x64</p>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n            ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "download-option");
        builder.AddMarkupContent(28,
            "<h3><i class=\"bi bi-box\"></i> AppImage</h3>\n                " +
            "<p>Universal package - works on most distributions</p>\n                ");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn-download");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAppImage));
        builder.AddMarkupContent(32, "<i class=\"bi bi-download\"></i> Download AppImage\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                <p class=\"version-info\">Version 1.0.0 | x64</p>");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n            ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "download-option");
        builder.AddMarkupContent(37,
            "<h3><i class=\"bi bi-terminal\"></i> Flatpak</h3>\n                " +
            "<p>Install via Flatpak</p>\n                ");
        // The Flatpak card has no download button. Instead a nested install-command div pairs the
        // command text with a copy button, so three closes follow: the button, install-command,
        // and then the card.
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "install-command");
        // The command exists only as this literal markup, so changing it means editing this
        // string, because no field holds it.
        builder.AddMarkupContent(40, "<code>flatpak install flathub com.zalbero.Zalbero</code>\n                    ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn-copy");
        // The title is added after onclick but still before the icon markup, which keeps the whole
        // attribute block ahead of child content as the builder requires.
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyFlatpakCommand));
        builder.AddAttribute(44, "title", "Copy command");
        builder.AddMarkupContent(45, "<i class=\"bi bi-clipboard\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Closes download-options, so the markup frame at sequence 46 becomes its sibling inside
        // download-content.
        builder.CloseElement();

        // The instruction commands spell out the package version and architecture in their file
        // names. Edit them together with the version lines in the cards so the two stay
        // consistent.
        builder.AddMarkupContent(46,
            "\n\n        " +
            "<div class=\"installation-instructions\"><h2>Installation Instructions</h2>\n            \n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Installing .deb package</h4>\n" +
            "                <pre>sudo apt install ./zalbero_1.0.0_amd64.deb</pre>\n" +
            "                <p>Or double-click the downloaded file to open in your package manager.</p></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Installing .rpm package</h4>\n" +
            "                <pre>sudo dnf install ./zalbero-1.0.0.x86_64.rpm</pre>\n" +
            "                <p>Or use <code>sudo rpm -i zalbero-1.0.0.x86_64.rpm</code></p></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Running AppImage</h4>\n" +
            "                <pre>chmod +x Zalbero-1.0.0.AppImage\n./Zalbero-1.0.0.AppImage</pre>\n" +
            "                <p>Make the file executable and run it directly.</p></div></div>\n\n        " +
            "<div class=\"system-requirements\"><h2>System Requirements</h2>\n" +
            "            <div class=\"requirements-grid\"><div class=\"requirement\"><i class=\"bi bi-cpu\"></i>\n" +
            "                    <span>64-bit processor</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-memory\"></i>\n" +
            "                    <span>4 GB RAM minimum</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-hdd\"></i>\n" +
            "                    <span>500 MB available space</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-box\"></i>\n" +
            "                    <span>Ubuntu 20.04+ or equivalent</span></div></div></div>");

        // Closes download-content, then download-page, balancing the opens at sequences 3 and 0.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Bound to the .deb button at sequence 13. It is void and parameterless, so the factory's
    /// Action overload wraps it.
    /// </summary>
    private void DownloadDeb()
    {
        Console.WriteLine("Downloading .deb package...");
    }
    
    private void DownloadRpm()
    {
        Console.WriteLine("Downloading .rpm package...");
    }
    
    private void DownloadAppImage()
    {
        Console.WriteLine("Downloading AppImage...");
    }
    
    /// <summary>
    /// Bound to the copy button at sequence 43 and, like the other three handlers, writes one fixed
    /// console line.
    /// </summary>
    private void CopyFlatpakCommand()
    {
        Console.WriteLine("Copied flatpak install command to clipboard");
    }
}

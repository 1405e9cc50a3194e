/*
 * Renders the Windows download page as a Blazor component whose render tree is built by hand on a
 * RenderTreeBuilder: a nav bar, a header, four option cards, then instruction and requirement
 * sections. Most of the content is prebuilt markup strings. Only the three buttons, the store link
 * and the install-command box are real elements, and the buttons and link carry click handlers.
 * Each handler is a private method that writes one fixed line to the console, and none of them
 * starts a download or opens a store. The component has no fields or parameters, so every render
 * produces the same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zalbero.UI.Pages.Downloads;

/// <summary>
/// The router reaches this component only through this literal path, which has no route parameters.
/// </summary>
[Route("/downloads/windows")]
public class Windows : ComponentBase
{
    /// <summary>
    /// Same structure as the other download pages, with sequence numbers 0 to 48. The Winget card
    /// adds one more frame than the Linux Flatpak card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This div stays open until the final CloseElement at the end of the method, so each
        // OpenElement below must be matched by a CloseElement in reverse order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "download-page");
        // AddMarkupContent inserts the string as raw HTML in a single frame. The C#-escaped quotes
        // become plain attribute quotes, and the renderer diff treats the whole nav as one unit
        // rather than as separate elements.
        builder.AddMarkupContent(2,
            "<nav class=\"navbar\"><div class=\"nav-brand\"><a href=\"/\" style=\"text-decoration: none; color: var(--accent);\">Zalbero</a></div>\n" +
            "        <div class=\"nav-links\"><a href=\"/\" class=\"btn-secondary\">Back to Home</a></div></nav>\n\n    ");

        // The download-content div is closed by the second-to-last CloseElement, after the
        // instructions and requirements markup.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "download-content");
        builder.AddMarkupContent(5,
            "<div class=\"download-header\"><div class=\"platform-icon\"><i class=\"bi bi-windows\"></i></div>\n" +
            "            <h1>Download Zalbero for Windows</h1>\n" +
            "            <p>Choose your preferred installer</p></div>\n\n        ");

        // The download-options div holds the four cards and is closed by the lone CloseElement
        // that follows the Winget card.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "download-options");

        // The installer card is the only one marked "featured" with the Recommended badge.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "download-option featured");
        builder.AddMarkupContent(10,
            "<span class=\"recommended-badge\">Recommended</span>\n                " +
            "<h3><i class=\"bi bi-file-earmark-zip\"></i> Windows Installer</h3>\n                " +
            "<p>64-bit installer for Windows 10/11</p>\n                ");
        // Outside a form, a button click has no default browser action, so this element needs no
        // preventDefault attribute, unlike the store link.
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn-download");
        // Passing this as the receiver makes Blazor re-render this component after
        // DownloadInstaller returns. The handler takes no arguments, so the MouseEventArgs is
        // discarded.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadInstaller));
        builder.AddMarkupContent(14, "<i class=\"bi bi-download\"></i> Download Installer\n                ");
        builder.CloseElement();
        // The version, architecture and size are literal text, not read from any build data, and
        // the ZIP card repeats the same version by hand.
        builder.AddMarkupContent(15, "\n                <p class=\"version-info\">Version 1.0.0 | x64 | ~50 MB</p>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n            ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "download-option");
        builder.AddMarkupContent(19,
            "<h3><i class=\"bi bi-box\"></i> Portable ZIP</h3>\n                " +
            "<p>No installation required - just extract and run</p>\n                ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn-download");
        // DownloadZip is bound the same way as the installer button. Because no state changes, the
        // re-render that follows produces an identical tree.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadZip));
        builder.AddMarkupContent(23, "<i class=\"bi bi-download\"></i> Download ZIP\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                <p class=\"version-info\">Version 1.0.0 | x64 | ~45 MB</p>");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n            ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "download-option");
        builder.AddMarkupContent(28,
            "<h3><i class=\"bi bi-cloud-arrow-down\"></i> Microsoft Store</h3>\n                " +
            "<p>Get it from the Microsoft Store</p>\n                ");
        // This is the only link on the page, with href="#". Its click only runs OpenStore.
        builder.OpenElement(29, "a");
        builder.AddAttribute(30, "href", "#");
        builder.AddAttribute(31, "class", "btn-download store-btn");
        // Passing true cancels the browser's default handling of the click, so the href="#" is not
        // followed and neither the URL fragment nor the scroll position changes.
        builder.AddEventPreventDefaultAttribute(32, "onclick", true);
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenStore));
        builder.AddMarkupContent(34, "<i class=\"bi bi-shop-window\"></i> Get from Store\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n                <p class=\"version-info\">Auto-updates enabled</p>");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n            ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "download-option");
        builder.AddMarkupContent(39,
            "<h3><i class=\"bi bi-box\"></i> Winget</h3>\n                " +
            "<p>Install via Windows Package Manager</p>\n                ");
        // The winget id appears twice, here and in the instructions markup below, so both copies
        // must change together.
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "install-command");
        builder.AddMarkupContent(42, "<code>winget install Zalbero.Zalbero</code>\n                    ");
        // The copy button sits inside install-command, beside the code element, so it stays open
        // until after its icon markup.
        builder.OpenElement(43, "button");
        builder.AddAttribute(44, "class", "btn-copy");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyWingetCommand));
        // The button's only content is an icon, so this title supplies its tooltip text.
        builder.AddAttribute(46, "title", "Copy command");
        builder.AddMarkupContent(47, "<i class=\"bi bi-clipboard\"></i>");
        builder.CloseElement();
        // This pair closes install-command, then the Winget card. The next lone CloseElement
        // closes download-options.
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The file names ZalberoSetup.exe, ZalberoPortable.zip and Zalbero.exe are fixed text.
        // Nothing ties them to what the download buttons deliver.
        builder.AddMarkupContent(48,
            "\n\n        " +
            "<div class=\"installation-instructions\"><h2>Installation Instructions</h2>\n            \n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Using the Installer</h4>\n" +
            "                <ol><li>Download and run <code>ZalberoSetup.exe</code></li>\n" +
            "                    <li>Follow the installation wizard</li>\n" +
            "                    <li>Choose your installation location</li>\n" +
            "                    <li>Click Install and wait for completion</li>\n" +
            "                    <li>Launch Zalbero from Start Menu or Desktop</li></ol></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Using the Portable Version</h4>\n" +
            "                <ol><li>Download and extract <code>ZalberoPortable.zip</code></li>\n" +
            "                    <li>Navigate to the extracted folder</li>\n" +
            "                    <li>Double-click <code>Zalbero.exe</code> to run</li>\n" +
            "                    <li>Create a desktop shortcut if desired</li></ol></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Using Winget</h4>\n" +
            "                <pre>winget install Zalbero.Zalbero</pre>\n" +
            "                <p>Open PowerShell or Command Prompt and run the command above.</p></div></div>\n\n        " +
            "<div class=\"system-requirements\"><h2>System Requirements</h2>\n" +
            "            <div class=\"requirements-grid\"><div class=\"requirement\"><i class=\"bi bi-cpu\"></i>\n" +
            "                    <span>64-bit processor</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-memory\"></i>\n" +
            "                    <span>4 GB RAM minimum</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-hdd\"></i>\n" +
            "                    <span>500 MB available space</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-windows\"></i>\n" +
            "                    <span>Windows 10 version 1903+</span></div></div></div>");

        // These two calls close download-content and then download-page, which balances the frame
        // tree that was opened at the top of the method.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// This handler and the two that follow it only call Console.WriteLine with a fixed string.
    /// They return nothing, and they change no state that the page reads.
    /// </summary>
    private void DownloadInstaller()
    {
        Console.WriteLine("Downloading Windows installer...");
    }
    
    private void DownloadZip()
    {
        Console.WriteLine("Downloading portable ZIP...");
    }
    
    private void OpenStore()
    {
        Console.WriteLine("Opening Microsoft Store...");
    }
    
    /// <summary>
    /// Only logs a message. The clipboard is not touched.
    /// </summary>
    private void CopyWingetCommand()
    {
        // The message says the command was copied, but this method contains nothing other than
        // this console write.
        Console.WriteLine("Copied winget command to clipboard");
    }
}

/*
 * Renders the Android download page at /downloads/android: a static nav and header, four download
 * cards, then one block of instructions, requirements and features. Only the four card actions are
 * built element by element, because markup frames go in as raw HTML and cannot carry Blazor event
 * bindings. Each action binds a parameterless method to this component through EventCallback, and
 * each method writes one fixed console line. The component has no fields or parameters, so every
 * render yields the same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zalbero.UI.Pages.Downloads;

[Route("/downloads/android")]
public class Android : ComponentBase
{
    /// <summary>
    /// The sequence numbers in this method are hard-coded and ascend in source order, from 0 to 49.
    /// The renderer diffs frames by these numbers, so each call keeps its own number. A new call
    /// needs a new unused number rather than a renumbering of the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every OpenElement here is matched by a CloseElement in reverse order. This outer div
        // closes last, at the end of the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "download-page");
        // The back links are plain anchors to the root path with no handler attached. Markup
        // frames can hold links but not event bindings, which is why the clickable card actions
        // below are built call by call.
        builder.AddMarkupContent(2,
            "<nav class=\"navbar\"><div class=\"nav-brand\"><a href=\"/\" style=\"text-decoration: none; color: var(--accent);\">Zalbero</a></div>\n" +
            "        <div class=\"nav-links\"><a href=\"/\" class=\"btn-secondary\">Back to Home</a></div></nav>\n\n    ");

        // download-content holds both the options grid and the static sections that follow it, so
        // it closes only after the markup frame at sequence 49.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "download-content");
        builder.AddMarkupContent(5,
            "<div class=\"download-header\"><div class=\"platform-icon\"><i class=\"bi bi-android2\"></i></div>\n" +
            "            <h1>Download Zalbero for Android</h1>\n" +
            "            <p>Stay connected on the go</p></div>\n\n        ");

        // download-options groups the four cards and is closed just before the static sections
        // begin.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "download-options");

        // This card adds the featured class next to download-option, and it is the only card that
        // also gets the recommended badge.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "download-option featured");
        builder.AddMarkupContent(10,
            "<span class=\"recommended-badge\">Recommended</span>\n                " +
            "<h3><i class=\"bi bi-play-fill\"></i> Google Play Store</h3>\n                " +
            "<p>Install directly from Google Play</p>\n                ");
        // The builder accepts attributes only directly after OpenElement, before any child
        // content, and throws otherwise. That is why href, class, prevent-default and onclick all
        // come before the icon markup.
        builder.OpenElement(11, "a");
        builder.AddAttribute(12, "href", "#");
        builder.AddAttribute(13, "class", "btn-download store-btn");
        // Prevent-default stops the browser from following href "#", which would otherwise change
        // the address fragment. The onclick callback on the next line still runs.
        builder.AddEventPreventDefaultAttribute(14, "onclick", true);
        // The callback is bound with this component as receiver, so ComponentBase re-renders it
        // after OpenPlayStore returns, even though the handler changes no state.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlayStore));
        builder.AddMarkupContent(16, "<i class=\"bi bi-play-fill\"></i> Get it on Google Play\n                ");
        builder.CloseElement();
        // This paragraph comes after the anchor's CloseElement, so it is a sibling of the link
        // inside the card rather than part of the link text.
        builder.AddMarkupContent(17, "\n                <p class=\"version-info\">Auto-updates enabled</p>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n\n            ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "download-option");
        builder.AddMarkupContent(21,
            "<h3><i class=\"bi bi-file-earmark-zip\"></i> Direct APK</h3>\n                " +
            "<p>Download and install the APK directly</p>\n                ");
        // This action is a button, not an anchor. A button outside any form has no default action,
        // so no prevent-default entry is added.
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn-download");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadApk));
        builder.AddMarkupContent(25, "<i class=\"bi bi-download\"></i> Download APK\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                <p class=\"version-info\">Version 1.0.0 | ARM64 | ~35 MB</p>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n\n            ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "download-option");
        builder.AddMarkupContent(30,
            "<h3><i class=\"bi bi-shop\"></i> Amazon Appstore</h3>\n                " +
            "<p>Available on Amazon Appstore</p>\n                ");
        // The Amazon card repeats the featured card's anchor sequence in the same order: href "#",
        // class, prevent-default, then the callback.
        builder.OpenElement(31, "a");
        builder.AddAttribute(32, "href", "#");
        builder.AddAttribute(33, "class", "btn-download store-btn");
        builder.AddEventPreventDefaultAttribute(34, "onclick", true);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAmazonStore));
        builder.AddMarkupContent(36, "<i class=\"bi bi-shop\"></i> Get it on Amazon\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n                <p class=\"version-info\">For Fire tablets and Android devices</p>");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n\n            ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "download-option");
        builder.AddMarkupContent(41,
            "<h3><i class=\"bi bi-github\"></i> GitHub Releases</h3>\n                " +
            "<p>Download from GitHub Releases</p>\n                ");
        // This anchor has btn-download without store-btn, so it takes the same styling as the APK
        // button rather than the two store links.
        builder.OpenElement(42, "a");
        builder.AddAttribute(43, "href", "#");
        builder.AddAttribute(44, "class", "btn-download");
        builder.AddEventPreventDefaultAttribute(45, "onclick", true);
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGitHub));
        builder.AddMarkupContent(47, "<i class=\"bi bi-github\"></i> View on GitHub\n                ");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n                <p class=\"version-info\">Latest releases and beta versions</p>");
        builder.CloseElement();

        // Closes download-options, which makes the markup at sequence 49 a sibling of the options
        // grid inside download-content.
        builder.CloseElement();

        // All the remaining sections are one constant markup frame, so any text change here means
        // editing this string. On re-render the renderer finds the string equal to the last one
        // and emits no DOM update for it.
        builder.AddMarkupContent(49,
            "\n\n        " +
            "<div class=\"installation-instructions\"><h2>Installation Instructions</h2>\n            \n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Installing from Google Play</h4>\n" +
            "                <ol><li>Click \"Get it on Google Play\" button above</li>\n" +
            "                    <li>Tap \"Install\" on the Play Store page</li>\n" +
            "                    <li>Wait for the download and installation to complete</li>\n" +
            "                    <li>Tap \"Open\" to launch Zalbero</li></ol></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Installing APK Directly</h4>\n" +
            "                <ol><li>Download the APK file from this page</li>\n" +
            "                    <li>Open your device's Settings</li>\n" +
            "                    <li>Go to Security > Enable \"Unknown Sources\" (or Apps & notifications > Special app access > Install unknown apps)</li>\n" +
            "                    <li>Navigate to Downloads and tap the APK file</li>\n" +
            "                    <li>Tap \"Install\" when prompted</li>\n" +
            "                    <li>Once installed, tap \"Open\" to launch</li></ol></div>\n\n" +
            "            <div class=\"instruction-card\"><h4><i class=\"bi bi-check-circle\"></i> Installing from Amazon Appstore</h4>\n" +
            "                <ol><li>Open the Amazon Appstore on your device</li>\n" +
            "                    <li>Search for \"Zalbero\"</li>\n" +
            "                    <li>Tap \"Download\" or the price button</li>\n" +
            "                    <li>Wait for installation to complete</li>\n" +
            "                    <li>Tap \"Open\" to launch Zalbero</li></ol></div></div>\n\n        " +
            "<div class=\"system-requirements\"><h2>System Requirements</h2>\n" +
            "            <div class=\"requirements-grid\"><div class=\"requirement\"><i class=\"bi bi-phone\"></i>\n" +
            "                    <span>Android 8.0 (Oreo) or higher</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-cpu\"></i>\n" +
            "                    <span>ARM64 or x86_64 processor</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-memory\"></i>\n" +
            "                    <span>2 GB RAM minimum</span></div>\n" +
            "                <div class=\"requirement\"><i class=\"bi bi-hdd\"></i>\n" +
            "                    <span>200 MB available space</span></div></div></div>\n\n        " +
            "<div class=\"mobile-features\"><h2>Mobile Features</h2>\n" +
            "            <div class=\"features-list\"><div class=\"mobile-feature\"><i class=\"bi bi-bell\"></i>\n" +
            "                    <div><h4>Push Notifications</h4>\n" +
            "                        <p>Never miss a message with real-time push notifications</p></div></div>\n" +
            "                <div class=\"mobile-feature\"><i class=\"bi bi-wifi\"></i>\n" +
            "                    <div><h4>Optimized for Mobile Data</h4>\n" +
            "                        <p>Efficient data usage for cellular connections</p></div></div>\n" +
            "                <div class=\"mobile-feature\"><i class=\"bi bi-mic\"></i>\n" +
            "                    <div><h4>Voice Channels</h4>\n" +
            "                        <p>Join voice channels directly from your phone</p></div></div>\n" +
            "                <div class=\"mobile-feature\"><i class=\"bi bi-camera\"></i>\n" +
            "                    <div><h4>Camera Integration</h4>\n" +
            "                        <p>Quickly share photos and videos from your camera</p></div></div></div></div>");

        // These two closes end download-content and then download-page, balancing the opens at
        // sequences 3 and 0.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on the featured card's click and writes one fixed line to standard output. It takes no
    /// MouseEventArgs, so the factory's parameterless Action overload wraps it.
    /// </summary>
    private void OpenPlayStore()
    {
        Console.WriteLine("Opening Google Play Store...");
    }
    
    /// <summary>
    /// Runs on the Direct APK button's click. Being void, it finishes synchronously before the
    /// component re-renders.
    /// </summary>
    private void DownloadApk()
    {
        Console.WriteLine("Downloading APK...");
    }
    
    private void OpenAmazonStore()
    {
        Console.WriteLine("Opening Amazon Appstore...");
    }
    
    /// <summary>
    /// Bound to the GitHub anchor at sequence 46. The prevent-default at sequence 45 keeps that
    /// anchor's href from changing the address.
    /// </summary>
    private void OpenGitHub()
    {
        Console.WriteLine("Opening GitHub Releases...");
    }
}

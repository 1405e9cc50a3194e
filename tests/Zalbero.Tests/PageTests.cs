/*
 * Checks the public pages. The landing page and each download page render with bUnit; the download
 * controls are clicked while Console.Out is captured. The whole program is also hosted with
 * WebApplicationFactory to check its answer to an unknown address. The class derives from
 * BunitContext, so Render is called directly on the test class.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Zalbero.UI.Pages;
using Downloads = Zalbero.UI.Pages.Downloads;

namespace Zalbero.Tests;

public class PageTests : BunitContext
{
    [Fact]
    public void Landing_links_to_the_app_and_shows_the_download_cards()
    {
        var cut = Render<Landing>();

        Assert.Contains("Welcome to", cut.Find("h1").TextContent);
        // Every primary button on the landing page leads to /app.
        Assert.All(cut.FindAll("a.btn-primary"), a => Assert.Equal("/app", a.GetAttribute("href")));
        Assert.Equal(["Linux", "Windows", "Android"], cut.FindAll(".download-card h3").Select(h => h.TextContent));
    }

    [Fact]
    public void Each_download_control_writes_its_line_to_the_console()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Output goes to a StringWriter. The finally block restores the original writer even when
        // an assertion fails, since later tests share the console.
        Console.SetOut(output);
        try
        {
            foreach (var page in new[] { typeof(Downloads.Windows), typeof(Downloads.Linux), typeof(Downloads.Android) })
            {
                // The page type changes with each pass, so the component is opened by its Type
                // inside a render fragment.
                var cut = Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
                // A store link's href="#" is the root address, so its click must not be followed.
                Assert.All(cut.FindAll("a[href='#']"), a => Assert.True(a.HasAttribute("blazor:onclick:preventdefault")));
                // Controls are clicked in document order, which fixes the order of the lines
                // checked below.
                foreach (var control in cut.FindAll(".download-option button, .download-option a"))
                    control.Click();
            }
        }
        finally
        {
            Console.SetOut(console);
        }

        // Expected lines follow the loop order, Windows, Linux and then Android, and within each
        // page the order the controls were clicked.
        Assert.Equal(
        [
            "Downloading Windows installer...", "Downloading portable ZIP...", "Opening Microsoft Store...",
            "Copied winget command to clipboard",
            "Downloading .deb package...", "Downloading .rpm package...", "Downloading AppImage...",
            "Copied flatpak install command to clipboard",
            "Opening Google Play Store...", "Downloading APK...", "Opening Amazon Appstore...", "Opening GitHub Releases..."
        ], output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task The_program_answers_an_unknown_address_with_404_and_the_alert_inside_the_layout()
    {
        // Hosts the real Program in memory; CreateClient's requests need no network port.
        await using var factory = new WebApplicationFactory<Program>();

        var response = await factory.CreateClient().GetAsync("/nowhere");

        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
        // The alert must sit inside the app-layout div, so the not-found content is rendered
        // through the layout.
        Assert.Contains("<div class=\"app-layout\"><p role=\"alert\">Sorry, there's nothing at this address.</p></div>",
            await response.Content.ReadAsStringAsync());
    }
}

/*
 * Drives Home's username prompt with bUnit. It covers refusing an empty name, joining by Enter,
 * skipping the prompt for a stored name, prefilling from a page global, cancelling, and changing
 * the name from the gear button. Stored names are faked through TestHosts.NewContext, and the
 * tests check both the rendered user info and the recorded localStorage calls.
 */
using Microsoft.AspNetCore.Components.Web;
using Zalbero.UI.Pages;

namespace Zalbero.Tests;

public class UsernameTests
{
    [Fact]
    public async Task An_empty_name_is_refused_and_a_name_joins_by_Enter_and_is_stored()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl());
        var cut = ctx.Render<Home>();

        await cut.Find("#join-button").ClickAsync(new());
        // An empty box shows an error instead of joining.
        Assert.Equal("Please enter a username", cut.Find(".error-message").TextContent);

        cut.Find("#username-input").Input("  alice ");
        await cut.Find("#username-input").KeyPressAsync(new KeyboardEventArgs { Key = "Enter" });

        // The name is trimmed before it is shown, so "  alice " becomes "alice".
        Assert.Equal("alice", cut.Find(".user-info div").TextContent);
        // The trimmed name is what is stored, under the username key.
        Assert.Contains(ctx.JSInterop.Invocations["localStorage.setItem"], i => i.Arguments.SequenceEqual(["zalbero.username", "alice"]));
    }

    [Fact]
    public async Task A_stored_name_skips_the_prompt()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "bob");

        var cut = ctx.Render<Home>();

        // The stored name is read asynchronously, so the user info is awaited before the prompt's
        // absence is checked.
        cut.WaitForAssertion(() => Assert.Equal("bob", cut.Find(".user-info div").TextContent), TimeSpan.FromSeconds(10));
        Assert.Empty(cut.FindAll("#username-input"));
    }

    [Fact]
    public async Task The_page_global_prefills_the_prompt_and_Cancel_clears_it()
    {
        // A dead API is enough, since the prompt works without the server.
        await using var ctx = TestHosts.NewContext(TestHosts.DeadUrl());
        // Answers the page's eval of the global with a name. The value is awaited because the read
        // finishes after the first render.
        ctx.JSInterop.Setup<string>("eval", "window.zalberoUsername || ''").SetResult("carol");
        var cut = ctx.Render<Home>();
        cut.WaitForAssertion(() => Assert.Equal("carol", cut.Find("#username-input").GetAttribute("value")));

        await cut.Find("#cancel-button").ClickAsync(new());

        // Cancel empties the box.
        Assert.Equal("", cut.Find("#username-input").GetAttribute("value"));
    }

    [Fact]
    public async Task Changing_the_name_prompts_again_with_it_and_forgets_the_stored_one()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "dave");
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".bi-gear", TimeSpan.FromSeconds(10));

        await cut.Find(".bi-gear").ClickAsync(new());

        // The prompt reopens prefilled with the current name.
        Assert.Equal("dave", cut.Find("#username-input").GetAttribute("value"));
        // The stored name is removed exactly once, so a reload would prompt again.
        Assert.Single(ctx.JSInterop.Invocations["localStorage.removeItem"], i => i.Arguments.SequenceEqual(["zalbero.username"]));
    }
}

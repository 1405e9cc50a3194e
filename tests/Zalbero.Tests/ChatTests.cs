/*
 * Renders the Home page with bUnit against a fresh chat API host and drives it through its UI,
 * while a separate ChatService in the test acts as another user or seeds messages. The tests check
 * how the page weighs the localStorage message cache, faked through bUnit's JS interop, against
 * the server's history. They also check how sends are confirmed or taken back, and how switching,
 * creating and deleting channels change the view. The page loads history and receives events on
 * background tasks, so checks use WaitForAssertion, SpinWait or fixed delays instead of asserting
 * right after a click.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Zalbero.Shared.Models;
using Zalbero.UI.Pages;
using Zalbero.UI.Services;
using ZalberoApi;

namespace Zalbero.Tests;

/// <summary>
/// Home joined to the chat API replacement, with a second user on a ChatService of its own.
/// </summary>
public class ChatTests
{
    [Fact]
    public async Task Joining_replaces_the_cached_messages_with_the_servers_history_and_joins_the_channel()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        bob.SetCurrentChannel("1");
        // The second user connects to channel "1" before the page renders, so it observes the
        // page's join as an event.
        await bob.ConnectAsync();
        var joined = new TaskCompletionSource<string>();
        bob.OnUserJoined += id => joined.TrySetResult(id);
        await bob.SendMessageAsync("1", "from the server");
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        // The cache holds one message the server lacks, so its count and last id differ from the
        // server's and the page must replace it.
        SetCache(ctx, new ChatMessage { Id = "c", ChannelId = "1", Content = "cached" });

        var cut = ctx.Render<Home>();

        await joined.Task.Within();
        // Only the server's message is listed; the cached one is gone.
        cut.WaitForAssertion(() => Assert.Equal(["from the server"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);
        // The active channel after the first render is channel 1, listed as general.
        Assert.Equal("general", cut.Find(".channel-item.active span").TextContent);
        // The server's copy becomes the channel's cache, just after it is shown.
        Assert.True(SpinWait.SpinUntil(() => ctx.JSInterop.Invocations["localStorage.setItem"].Any(
            i => (string?)i.Arguments[0] == "zalbero.messages.1" && ((string?)i.Arguments[1])!.Contains("from the server")), TestHosts.Wait));
    }

    [Fact]
    public async Task A_cache_with_the_servers_count_and_last_id_is_kept()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        // The server's only message gets the id "same", matching the cached one. Both lists then
        // hold one message with the same last id.
        await bob.SendMessageAsync("1", "from the server", "same");
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        SetCache(ctx, new ChatMessage { Id = "same", ChannelId = "1", Content = "cached" });

        var cut = ctx.Render<Home>();

        cut.WaitForElement(".message-input", TestHosts.Wait);
        // Gives the server fetch, which renders only when it replaces the list, time to finish.
        await Task.Delay(500);
        // The cached text stays even though its content differs from the server's, because only
        // count and last id decide.
        Assert.Equal(["cached"], cut.FindAll(".message-text").Select(m => m.TextContent));
    }

    [Fact]
    public async Task Saving_into_a_browser_that_has_gone_is_skipped()
    {
        await using var ctx = new BunitContext();
        // Channel 1's save is canceled and channel 2's throws JSDisconnectedException: two ways an
        // interop call can fail once the browser side has gone.
        ctx.JSInterop.SetupVoid("localStorage.setItem", i => (string?)i.Arguments[0] == "zalbero.messages.1").SetCanceled();
        ctx.JSInterop.SetupVoid("localStorage.setItem", i => (string?)i.Arguments[0] == "zalbero.messages.2")
            .SetException(new JSDisconnectedException("The circuit has gone."));
        // Built directly on bUnit's JS runtime, so only the storage class is tested, without Home.
        var storage = new LocalChatStorage(ctx.JSInterop.JSRuntime);

        // Home saves from an async void handler, so a throw here would end the process.
        await storage.SaveMessagesAsync("1", []);
        // Neither call may throw; the test passes simply by completing both.
        await storage.SaveMessagesAsync("2", []);
    }

    /// <summary>
    /// Only channel 1's key is set up with a cache. In Loose mode, the other keys read as null.
    /// </summary>
    private static void SetCache(BunitContext ctx, params ChatMessage[] messages) =>
        ctx.JSInterop.Setup<string?>("localStorage.getItem", "zalbero.messages.1").SetResult(JsonSerializer.Serialize(messages.ToList()));

    [Fact]
    public async Task A_sent_message_is_confirmed_by_its_echo_and_users_see_each_others_messages_live()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        bob.SetUsername("bob");
        bob.SetCurrentChannel("1");
        await bob.ConnectAsync();
        var received = new TaskCompletionSource<ChatMessage>();
        // The second user is connected to channel 1, so it receives the page's message as a live
        // event.
        bob.OnMessageReceived += m => received.TrySetResult(m);
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        // With nothing cached or stored, the main view appears once the channel is joined.
        cut.WaitForElement(".message-input", TestHosts.Wait);

        cut.Find(".message-input").Input("hello");
        // Enter in the message box sends, as the send button does in other tests.
        await cut.Find(".message-input").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal("hello", (await received.Task.Within()).Content);
        // The double-check icon appears once the server's echo of the page's own message comes
        // back, marking it confirmed.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".message .bi-check2-all")), TestHosts.Wait);
        await bob.SendMessageAsync("1", "hi alice");
        // The other user's message is added after the page's own, in arrival order.
        cut.WaitForAssertion(() => Assert.Equal(["hello", "hi alice"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);
    }

    [Fact]
    public async Task A_failed_send_takes_the_pending_message_out_and_shows_the_error()
    {
        // No stored name and a dead API: the username prompt shows, and any send fails to connect.
        await using var ctx = TestHosts.NewContext(TestHosts.DeadUrl());
        var cut = ctx.Render<Home>();
        cut.Find("#username-input").Input("alice");
        // Joining needs no server, so the message box is there right after the click.
        await cut.Find("#join-button").ClickAsync(new());

        cut.Find(".message-input").Input("lost");
        await cut.Find(".send-button").ClickAsync(new());

        cut.WaitForAssertion(() => Assert.Contains("Error: ", cut.Markup), TestHosts.Wait);
        // The optimistically shown message is removed after the failure, leaving no .message
        // element.
        Assert.Empty(cut.FindAll(".message"));
    }

    [Fact]
    public async Task An_empty_message_is_skipped()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".message-input", TestHosts.Wait);

        // A whitespace-only message is rejected by the page itself and reported in its markup;
        // nothing is sent or listed.
        cut.Find(".message-input").Input("   ");
        await cut.Find(".send-button").ClickAsync(new());

        Assert.Contains("SendMessage skipped", cut.Markup);
        Assert.Empty(cut.FindAll(".message"));
    }

    [Fact]
    public async Task Switching_channel_shows_only_that_channels_messages()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        await bob.SendMessageAsync("1", "in general");
        await bob.SendMessageAsync("2", "in random");
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        // The page starts on general, so only general's message shows.
        cut.WaitForAssertion(() => Assert.Equal(["in general"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);

        await cut.ClickChannelAsync("random");

        cut.WaitForAssertion(() => Assert.Equal(["in random"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);
        // A new message in general, which is no longer shown, must not be appended to random's
        // list. The 300 ms pause gives the event time to arrive.
        await bob.SendMessageAsync("1", "later in general");
        await Task.Delay(300);
        Assert.Equal(["in random"], cut.FindAll(".message-text").Select(m => m.TextContent));
    }

    [Fact]
    public async Task A_history_arriving_after_a_switch_is_neither_shown_nor_cached_under_the_new_channel()
    {
        // Created but not started, so the delaying middleware can be added before StartAsync.
        await using var api = ChatApi.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        // general's history is slow, so the switch to random comes before it.
        api.Use(async (context, next) =>
        {
            // Only general's history request is slowed, by 1.5 s; random's answers at once.
            if (context.Request.Path == "/api/Chat/channel/1")
                await Task.Delay(1500);
            await next();
        });
        await api.StartAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        await bob.SendMessageAsync("1", "in general");
        await bob.SendMessageAsync("2", "in random");
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".message-input", TestHosts.Wait);

        await cut.ClickChannelAsync("random");
        // Two seconds outlast the 1.5 s delay, so general's late history has arrived before the
        // checks.
        await Task.Delay(2000);

        Assert.Equal(["in random"], cut.FindAll(".message-text").Select(m => m.TextContent));
        // The late history must reach neither the view nor random's cache key.
        Assert.DoesNotContain(ctx.JSInterop.Invocations["localStorage.setItem"],
            i => (string?)i.Arguments[0] == "zalbero.messages.2" && ((string?)i.Arguments[1])!.Contains("in general"));
    }

    [Fact]
    public async Task Channels_are_created_as_text_or_voice_and_an_empty_name_does_nothing()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".bi-plus-lg", TestHosts.Wait);

        await cut.Find(".bi-plus-lg").ClickAsync(new());
        // The first click comes with the name box still empty and must leave the channel list
        // unchanged.
        await cut.Find(".create-channel-inline .btn-primary").ClickAsync(new());
        await cut.Find(".new-channel-input").ChangeAsync(new() { Value = "Party" });
        // The select's value is the enum member's name.
        await cut.Find(".new-channel-select").ChangeAsync(new() { Value = ChannelType.Voice.ToString() });
        await cut.Find(".create-channel-inline .btn-primary").ClickAsync(new());

        // Party is added after the four channels the API starts with, and no unnamed channel comes
        // from the empty attempt.
        cut.WaitForAssertion(() => Assert.Equal(["general", "random", "Gaming", "Lounge", "Party"],
            cut.FindAll(".channel-item span").Select(s => s.TextContent)), TestHosts.Wait);
        // A successful create closes the inline form.
        Assert.Empty(cut.FindAll(".create-channel-inline"));
    }

    [Fact]
    public async Task Deleting_the_shown_channel_clears_the_chat_area()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".channel-delete-icon", TestHosts.Wait);

        // Found and clicked in one dispatcher call, so a background render cannot renew the
        // handler ids in between.
        await cut.InvokeAsync(() => cut.Find(".channel-item.active .channel-delete-icon").ClickAsync(new()));

        // With the shown channel deleted, the main area falls back to its placeholder heading.
        cut.WaitForAssertion(() => Assert.Equal("Select a channel to start chatting", cut.Find(".chat-main h2").TextContent), TestHosts.Wait);
        Assert.DoesNotContain("general", cut.FindAll(".channel-item span").Select(s => s.TextContent));
    }
}

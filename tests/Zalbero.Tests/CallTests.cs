/*
 * Tests calls through CallService and the Home page. Most tests start the chat API host for real
 * tokens, render Home with a stored username, and answer livekit.setDotNetHelper and
 * livekit.connect through bUnit's JS interop. Several then raise CallService's callback methods
 * directly, as the interop script would, and check Home's rendering or CallService's state. The
 * rest check failure paths: an unreachable API, a failed connect and a share that does not stop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Zalbero.Shared.Interfaces;
using Zalbero.Shared.Models;
using Zalbero.UI.Pages;
using Zalbero.UI.Services;

namespace Zalbero.Tests;

/// <summary>
/// Calls through CallService and Home, with the interop script's answers given through bUnit's
/// JS interop and the token from the chat API replacement.
/// </summary>
public class CallTests
{
    /// <summary>
    /// Answers the two interop calls a join makes, setDotNetHelper and connect, whatever their
    /// arguments.
    /// </summary>
    private static void AnswerConnect(BunitContext ctx, LiveKitConnectResult result)
    {
        ctx.JSInterop.SetupVoid("livekit.setDotNetHelper", _ => true).SetVoidResult();
        ctx.JSInterop.Setup<LiveKitConnectResult>("livekit.connect", _ => true).SetResult(result);
    }

    /// <summary>
    /// A successful connect whose room already holds the given identities, each named after its
    /// identity. Connected("me") gives the one-member room behind the first test's single
    /// participant item.
    /// </summary>
    private static LiveKitConnectResult Connected(params string[] identities) => new()
    {
        Success = true,
        Participants = identities.Select(id => new LiveKitParticipantInfo { Identity = id, Name = id }).ToList()
    };

    /// <summary>
    /// Waits for the sidebar's channels to load before clicking Gaming to join its call. The
    /// CallService is taken from the same container Home injects from, so tests can raise callbacks
    /// on the instance Home follows.
    /// </summary>
    private static async Task<(IRenderedComponent<Home> Home, CallService Calls)> JoinGamingAsync(BunitContext ctx)
    {
        var cut = ctx.Render<Home>();
        cut.WaitForElement(".channel-item", TestHosts.Wait);
        await cut.ClickChannelAsync("Gaming");
        return (cut, (CallService)ctx.Services.GetRequiredService<ICallService>());
    }

    /// <summary>
    /// The class of each participant's mic icon, in list order, so a muted member shows as bi
    /// bi-mic-mute.
    /// </summary>
    private static string[] MicIcons(IRenderedComponent<Home> cut) =>
        cut.FindAll(".participant-item > i").Select(i => i.ClassName!).ToArray();

    [Fact]
    public async Task Joining_a_voice_channel_lists_the_room_and_follows_its_events()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        AnswerConnect(ctx, Connected("me"));

        var (cut, calls) = await JoinGamingAsync(ctx);

        Assert.Single(cut.FindAll(".call-panel .participant-item"));
        var connect = ctx.JSInterop.Invocations["livekit.connect"].Single();
        // connect gets the server address, the token and the room name. Gaming is channel "3", and
        // the token's name claim is CurrentUser, not the stored name alice.
        Assert.Equal("ws://localhost:7880", connect.Arguments[0]);
        var token = new JsonWebToken((string)connect.Arguments[1]!);
        Assert.Equal("CurrentUser", token.GetPayloadValue<string>("name"));
        // Spaces are stripped from the video claim's JSON text so the room check does not depend
        // on its formatting.
        Assert.Contains("\"room\":\"3\"", token.GetPayloadValue<object>("video").ToString()!.Replace(" ", ""));
        Assert.Equal("3", connect.Arguments[2]);
        Assert.Single(ctx.JSInterop.Invocations["livekit.setDotNetHelper"]);

        // Each callback runs through cut.InvokeAsync, on the renderer's dispatcher. bob joins
        // unmuted, then his audio is muted, giving me unmuted and bob muted.
        await cut.InvokeAsync(() => calls.OnParticipantConnected("bob", "bob", false));
        await cut.InvokeAsync(() => calls.OnParticipantMuted("bob", "audio"));
        cut.WaitForAssertion(() => Assert.Equal(["bi bi-mic", "bi bi-mic-mute"], MicIcons(cut)), TestHosts.Wait);
        await cut.InvokeAsync(() => calls.OnParticipantUnmuted("bob", "audio"));
        // After bob is unmuted, making him the only active speaker marks exactly one item as
        // speaking.
        await cut.InvokeAsync(() => calls.OnActiveSpeakersChanged(["bob"]));
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".participant-item.speaking")), TestHosts.Wait);
        await cut.InvokeAsync(() => calls.OnParticipantDisconnected("bob"));
        // After bob disconnects only me remains, unmuted.
        cut.WaitForAssertion(() => Assert.Equal(["bi bi-mic"], MicIcons(cut)), TestHosts.Wait);
    }

    [Fact]
    public async Task A_voice_channel_shows_its_own_messages_in_place_of_the_text_channels()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        // bob posts through a separate ChatService to text channel "1" and voice channel "3"
        // before Home renders, so both messages are already stored.
        await bob.SendMessageAsync("1", "in general");
        await bob.SendMessageAsync("3", "in Gaming");
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        AnswerConnect(ctx, Connected("me"));
        var cut = ctx.Render<Home>();
        // Home opens on channel 1 and shows only that channel's message.
        cut.WaitForAssertion(() => Assert.Equal(["in general"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);

        await cut.ClickChannelAsync("Gaming");

        Assert.Single(cut.FindAll(".call-panel"));
        // Joining Gaming opens the call panel and swaps the message list to channel 3's.
        cut.WaitForAssertion(() => Assert.Equal(["in Gaming"], cut.FindAll(".message-text").Select(m => m.TextContent)), TestHosts.Wait);
    }

    [Fact]
    public async Task The_call_controls_follow_the_scripts_answers_and_leaving_closes_the_panel()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        AnswerConnect(ctx, Connected("me"));
        // Each media call answers true, meaning the script made the change. toggleDeafen is
        // checked only by how often it is invoked.
        ctx.JSInterop.Setup<bool>("livekit.toggleMute").SetResult(true);
        ctx.JSInterop.Setup<bool>("livekit.toggleVideo").SetResult(true);
        ctx.JSInterop.Setup<bool>("livekit.startScreenShare").SetResult(true);
        ctx.JSInterop.Setup<bool>("livekit.stopScreenShare").SetResult(true);
        var (cut, calls) = await JoinGamingAsync(ctx);
        string Button(string title) => cut.Find($".call-btn[title='{title}']").ClassName!;

        // One click on each control turns all four on.
        foreach (var title in new[] { "Mute", "Deafen", "Video", "Screen Share" })
            await cut.Find($".call-btn[title='{title}']").ClickAsync(new());

        Assert.All(new[] { "Mute", "Deafen", "Video", "Screen Share" }, title => Assert.Contains("active", Button(title)));
        Assert.Equal("bi bi-mic-mute", cut.Find(".call-btn[title='Mute'] i").ClassName);
        Assert.Single(ctx.JSInterop.Invocations["livekit.toggleDeafen"]);
        // A second Screen Share click stops the share, because stopScreenShare answers true.
        await cut.Find(".call-btn[title='Screen Share']").ClickAsync(new());
        Assert.DoesNotContain("active", Button("Screen Share"));

        await cut.Find(".call-btn[title='Leave Call']").ClickAsync(new());

        Assert.Empty(cut.FindAll(".call-panel"));
        // Leaving removes the panel and calls livekit.disconnect exactly once.
        Assert.Single(ctx.JSInterop.Invocations["livekit.disconnect"]);
        // The next join starts from the default media flags.
        Assert.Equal((false, false, false, false), (calls.IsConnected, calls.IsMuted, calls.IsVideoEnabled, calls.IsScreenSharing));
    }

    [Fact]
    public async Task Deleting_the_channel_of_the_call_leaves_the_call()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = TestHosts.NewContext(api.BaseUrl(), storedUsername: "alice");
        AnswerConnect(ctx, Connected("me"));
        var (cut, calls) = await JoinGamingAsync(ctx);

        // The delete icon on the active channel deletes Gaming, the channel of the current call,
        // so Home must leave the call and disconnect once.
        await cut.InvokeAsync(() => cut.Find(".channel-item.active .channel-delete-icon").ClickAsync(new()));

        Assert.Empty(cut.FindAll(".call-panel"));
        Assert.Single(ctx.JSInterop.Invocations["livekit.disconnect"]);
        Assert.False(calls.IsConnected);
    }

    [Fact]
    public async Task A_refused_token_closes_the_panel_again_without_touching_the_room()
    {
        // DeadUrl gives an address with nothing listening, so the token request fails. No username
        // is stored here, so the test signs in by typing alice and clicking join.
        await using var ctx = TestHosts.NewContext(TestHosts.DeadUrl());
        var cut = ctx.Render<Home>();
        cut.Find("#username-input").Input("alice");
        await cut.Find("#join-button").ClickAsync(new());

        await cut.ClickChannelAsync("Gaming");

        Assert.Empty(cut.FindAll(".call-panel"));
        Assert.Empty(ctx.JSInterop.Invocations["livekit.connect"]);
    }

    [Fact]
    public async Task A_failed_connect_throws_with_the_scripts_error_and_changes_no_state()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = new BunitContext();
        AnswerConnect(ctx, new LiveKitConnectResult { Success = false, Error = "room is full" });
        // CallService is built directly on bUnit's JSRuntime and an HttpClient aimed at the chat
        // API, with no page involved.
        var calls = new CallService(ctx.JSInterop.JSRuntime, new HttpClient { BaseAddress = new Uri(api.BaseUrl()) });
        var changes = 0;
        calls.OnParticipantsChanged += () => changes++;

        // connect answers Success false, and JoinCallAsync throws a plain Exception carrying the
        // script's Error text.
        var error = await Assert.ThrowsAsync<Exception>(() => calls.JoinCallAsync("3"));

        Assert.Contains("room is full", error.Message);
        // Nothing changes: not connected, no participants, and OnParticipantsChanged was never
        // raised.
        Assert.Equal((false, 0, 0), (calls.IsConnected, calls.Participants.Count(), changes));
    }

    [Fact]
    public async Task Participant_events_for_unknown_identities_raise_nothing_and_speakers_are_recomputed()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var ctx = new BunitContext();
        AnswerConnect(ctx, Connected("ann", "ben"));
        var calls = new CallService(ctx.JSInterop.JSRuntime, new HttpClient { BaseAddress = new Uri(api.BaseUrl()) });
        // ann and ben are in the room. The counter is attached after the join, so the join's own
        // changes are not counted.
        await calls.JoinCallAsync("3");
        var changes = 0;
        calls.OnParticipantsChanged += () => changes++;

        // Callbacks for an identity that is not in the room change nothing and raise no event.
        calls.OnParticipantDisconnected("ghost");
        calls.OnParticipantMuted("ghost", "audio");
        calls.OnParticipantUnmuted("ghost", "audio");
        Assert.Equal(0, changes);

        // Each speakers update sets IsSpeaking from the new list alone. After ann and then ben,
        // only ben speaks, and an empty list clears everyone.
        calls.OnActiveSpeakersChanged(["ann"]);
        calls.OnActiveSpeakersChanged(["ben"]);
        Assert.Equal([false, true], calls.Participants.Select(p => p.IsSpeaking));
        calls.OnActiveSpeakersChanged([]);
        Assert.All(calls.Participants, p => Assert.False(p.IsSpeaking));
    }

    [Fact]
    public async Task Stopping_a_share_keeps_sharing_when_the_script_says_it_did_not_stop()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Setup<bool>("livekit.startScreenShare").SetResult(true);
        ctx.JSInterop.Setup<bool>("livekit.stopScreenShare").SetResult(false);
        // No call is joined and the HttpClient has no base address, so sharing is tested on its
        // own.
        var calls = new CallService(ctx.JSInterop.JSRuntime, new HttpClient());

        await calls.StartScreenShareAsync(StreamType.Screen);
        await calls.StopScreenShareAsync();

        // stopScreenShare answering false leaves IsScreenSharing set.
        Assert.True(calls.IsScreenSharing);
    }
}

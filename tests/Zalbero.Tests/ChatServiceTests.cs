using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Zalbero.Shared.Models;
using ZalberoApi;

namespace Zalbero.Tests;

public class ChatServiceTests
{
    [Fact]
    public async Task Edits_deletes_joins_and_leaves_reach_the_other_connections()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var alice = TestHosts.NewChatService(api.BaseUrl());
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        alice.SetCurrentChannel("room");
        await alice.ConnectAsync();
        var joined = new TaskCompletionSource<string>();
        var left = new TaskCompletionSource<string>();
        var updated = new TaskCompletionSource<ChatMessage>();
        var deleted = new TaskCompletionSource<ChatMessage>();
        alice.OnUserJoined += id => joined.TrySetResult(id);
        alice.OnUserLeft += id => left.TrySetResult(id);
        alice.OnMessageUpdated += m => updated.TrySetResult(m);
        alice.OnMessageDeleted += m => deleted.TrySetResult(m);

        await bob.JoinChannelAsync("room");
        await bob.SendMessageAsync("room", "first", "m1");
        await bob.EditMessageAsync("m1", "second");
        await bob.DeleteMessageAsync("m1");
        await bob.LeaveChannelAsync("room");

        var joinedId = await joined.Task.Within();
        Assert.Equal(joinedId, await left.Task.Within());
        var edit = await updated.Task.Within();
        Assert.Equal(("m1", "second", true), (edit.Id, edit.Content, edit.IsEdited));
        Assert.Equal("m1", (await deleted.Task.Within()).Id);
        Assert.Empty(await bob.GetMessagesAsync("room").ToListAsync());
    }

    [Fact]
    public async Task After_a_disconnect_no_more_events_arrive()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var alice = TestHosts.NewChatService(api.BaseUrl());
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        alice.SetCurrentChannel("room");
        await alice.ConnectAsync();
        var received = new List<string>();
        alice.OnMessageReceived += m => received.Add(m.Content);

        await alice.DisconnectAsync();
        await bob.SendMessageAsync("room", "unheard");
        await Task.Delay(300);

        Assert.Empty(received);
    }

    [Fact]
    public async Task A_refused_connection_is_retried_until_the_server_answers()
    {
        var url = TestHosts.DeadUrl();
        await using var chat = TestHosts.NewChatService(url);
        var established = new TaskCompletionSource<string>();
        chat.OnConnectionEstablished += id => established.TrySetResult(id);

        var connecting = chat.ConnectAsync();
        // The first retry waits 3 s, give or take a fifth, so the server is up before it.
        await Task.Delay(500);
        await using var api = ChatApi.Create(["--urls", url, "--Logging:LogLevel:Default=Warning"]);
        await api.StartAsync();

        await connecting.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(string.IsNullOrEmpty(await established.Task.Within()));
    }

    [Fact]
    public async Task Missing_ids_and_content_are_refused_before_any_request()
    {
        await using var chat = TestHosts.NewChatService(TestHosts.DeadUrl());

        Assert.Throws<ArgumentException>(() => chat.SetCurrentChannel(null));
        Assert.Throws<ArgumentException>(() => chat.SetUsername(""));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.JoinChannelAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.LeaveChannelAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.SendMessageAsync(null, "text"));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.SendMessageAsync("1", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.EditMessageAsync("", "text"));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.EditMessageAsync("m1", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => chat.DeleteMessageAsync(""));
        // The history check runs when enumeration starts, not when the method is called.
        var history = chat.GetMessagesAsync("");
        await Assert.ThrowsAsync<ArgumentException>(() => history.ToListAsync().AsTask());
    }

    [Fact]
    public async Task A_failed_status_throws()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var chat = TestHosts.NewChatService(api.BaseUrl());

        await Assert.ThrowsAsync<HttpRequestException>(() => chat.EditMessageAsync("unknown", "text"));
        await Assert.ThrowsAsync<HttpRequestException>(() => chat.DeleteMessageAsync("unknown"));
    }

    [Fact]
    public async Task An_event_line_not_followed_by_a_data_line_is_dropped()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        await using var server = builder.Build();
        server.Urls.Add("http://127.0.0.1:0");
        server.MapGet("/api/Sse/stream", async (HttpContext context) =>
        {
            await context.Response.WriteAsync(
                "event: Connected\ndata: {\"ConnectionId\":\"c1\"}\n\n" +
                "event: ReceiveMessage\nnot a data line\n\n" +
                "event: ReceiveMessage\ndata: {\"Id\":\"kept\"}\n\n");
            await context.Response.Body.FlushAsync();
            await Task.Delay(Timeout.Infinite, context.RequestAborted);
        });
        await server.StartAsync();
        await using var chat = TestHosts.NewChatService(server.Urls.First());
        var received = new List<string>();
        var kept = new TaskCompletionSource();
        chat.OnMessageReceived += m => { received.Add(m.Id); kept.TrySetResult(); };

        await chat.ConnectAsync();

        await kept.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["kept"], received);
    }
}

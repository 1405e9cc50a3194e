/*
 * Exercises ChatService against either a fresh chat API host or a small hand-written event-stream
 * server. The tests check that one client's joins, sends, edits, deletes and leaves reach another,
 * and how disconnects, lost streams and refused connections are handled. They also check that bad
 * arguments and failed statuses throw. Each test subscribes TaskCompletionSources to the service's
 * events before it acts, then awaits them with a timeout, so a missing event fails the test
 * instead of hanging it. StartStreamServerAsync numbers each stream request from 1, which lets a
 * test script a different behaviour for the first, second and later connections.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Zalbero.Shared.Models;
using Zalbero.UI.Services;
using ZalberoApi;

namespace Zalbero.Tests;

public class ChatServiceTests
{
    [Fact]
    public async Task Edits_deletes_joins_and_leaves_reach_the_other_connections()
    {
        // Each test gets its own API host, so messages and channel members left by other tests
        // never leak into its assertions.
        await using var api = await TestHosts.StartChatApiAsync();
        await using var alice = TestHosts.NewChatService(api.BaseUrl());
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        // Only this service opens the event stream, set to "room". The other one never connects
        // and acts through requests alone, yet its actions must still reach this one as events.
        alice.SetCurrentChannel("room");
        await alice.ConnectAsync();
        var joined = new TaskCompletionSource<string>();
        var left = new TaskCompletionSource<string>();
        var updated = new TaskCompletionSource<ChatMessage>();
        var deleted = new TaskCompletionSource<ChatMessage>();
        // Handlers are attached before the other service acts, so no event can arrive unobserved.
        // TrySetResult keeps only the first value if an event fires more than once.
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
        // The join and the leave must carry the same id, tying both events to the same sender.
        Assert.Equal(joinedId, await left.Task.Within());
        var edit = await updated.Task.Within();
        Assert.Equal(("m1", "second", true), (edit.Id, edit.Content, edit.IsEdited));
        Assert.Equal("m1", (await deleted.Task.Within()).Id);
        // After the delete, the channel's history read back from the server holds nothing, so the
        // delete removed the message on the server and not just in the event.
        Assert.Empty(await bob.GetMessagesAsync("room").ToListAsync());
    }

    [Fact]
    public async Task A_disconnect_leaves_the_channel_and_no_more_events_arrive()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        await using var alice = TestHosts.NewChatService(api.BaseUrl());
        await using var bob = TestHosts.NewChatService(api.BaseUrl());
        var aliceId = new TaskCompletionSource<string>();
        // The connection id is captured here so it can later be matched against the id in the
        // other client's leave event.
        alice.OnConnectionEstablished += id => aliceId.TrySetResult(id);
        alice.SetCurrentChannel("room");
        await alice.ConnectAsync();
        bob.SetCurrentChannel("room");
        await bob.ConnectAsync();
        var left = new TaskCompletionSource<string>();
        // Subscribed after both are connected, so only a leave that happens afterwards can
        // complete this source.
        bob.OnUserLeft += id => left.TrySetResult(id);
        var received = new List<string>();
        alice.OnMessageReceived += m => received.Add(m.Content);

        // The message is sent only after the disconnect. The 300 ms pause gives any stray event
        // time to land before the list is checked for emptiness.
        await alice.DisconnectAsync();
        await bob.SendMessageAsync("room", "unheard");
        await Task.Delay(300);

        // The id in the leave event the other client sees equals the one the disconnected client
        // was given when it connected.
        Assert.Equal(await aliceId.Task.Within(), await left.Task.Within());
        Assert.Empty(received);
    }

    [Fact]
    public async Task A_stream_lost_before_or_after_connecting_is_reconnected_once()
    {
        // The first stream fails before "Connected", the second is closed by the server after it,
        // the third stays.
        await using var server = await StartStreamServerAsync(async (n, context) =>
        {
            // Flushing at once sends the response headers, so the client's request completes and
            // its reader starts before the failure or any event.
            await context.Response.Body.FlushAsync();
            if (n == 1)
            {
                // Gives the client time to take the headers, so the failure reaches its reader.
                await Task.Delay(300);
                context.Abort();
                return;
            }
            // Written in the event line, data line, blank line framing of server-sent events. Each
            // connection gets its own id, such as c2 or c3.
            await context.Response.WriteAsync($"event: Connected\ndata: {{\"ConnectionId\":\"c{n}\"}}\n\n");
            // The second connection ends its response right after being confirmed, so its stream
            // closes after "Connected" has been read.
            if (n == 2)
                return;
            await context.Response.WriteAsync("event: ReceiveMessage\ndata: {\"Id\":\"m\"}\n\n");
            await context.Response.Body.FlushAsync();
            // Keeps the third stream open until the client drops the request, so nothing triggers
            // another reconnect.
            await Task.Delay(Timeout.Infinite, context.RequestAborted);
        });
        // FakeLogger records every log entry, so the test can count the reconnect attempts below.
        var log = new FakeLogger<ChatService>();
        await using var chat = new ChatService(new HttpClient { BaseAddress = new Uri(server.Urls.First()) }, log);
        var received = new List<string>();
        var arrived = new TaskCompletionSource();
        chat.OnMessageReceived += m => { received.Add(m.Id); arrived.TrySetResult(); };

        await chat.ConnectAsync();
        // The wait is longer than elsewhere because two reconnect delays come before the third
        // stream's message.
        await arrived.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal(["m"], received);
        // One attempt per lost stream gives exactly two: one after the aborted first stream and
        // one after the closed second. The third stream needs none.
        Assert.Equal(2, log.Collector.GetSnapshot().Count(r => r.Message.StartsWith("Attempting to reconnect")));
    }

    [Fact]
    public async Task A_reconnect_after_a_late_connected_event_stops_the_old_stream()
    {
        // Holds back every stream's message until the connect has finished, so the old stream and
        // the new stream are both open when it is published.
        var publish = new TaskCompletionSource();
        // The first stream never confirms within the 10 s wait; the second does at once.
        await using var server = await StartStreamServerAsync(async (n, context) =>
        {
            // The first connection never sends "Connected" but stays open. Later connections
            // confirm at once.
            if (n > 1)
                await context.Response.WriteAsync("event: Connected\ndata: {\"ConnectionId\":\"c\"}\n\n");
            await context.Response.Body.FlushAsync();
            await publish.Task;
            await context.Response.WriteAsync("event: ReceiveMessage\ndata: {\"Id\":\"m\"}\n\n");
            await context.Response.Body.FlushAsync();
            await Task.Delay(Timeout.Infinite, context.RequestAborted);
        });
        await using var chat = TestHosts.NewChatService(server.Urls.First());
        var received = new List<string>();
        chat.OnMessageReceived += m => received.Add(m.Id);

        // ConnectAsync returns only after the unconfirmed first stream has timed out and the
        // second has connected. 20 s covers the 10 s wait plus the retry.
        await chat.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(20));
        publish.SetResult();
        await Task.Delay(500);

        // Both streams write the message once publish is set. A single copy shows that the first
        // stream's reader was stopped.
        Assert.Equal(["m"], received);
    }

    [Fact]
    public async Task A_refused_connection_is_retried_until_the_server_answers()
    {
        // The port was free a moment ago and nothing listens on it, so the first connection
        // attempt is refused.
        var url = TestHosts.DeadUrl();
        await using var chat = TestHosts.NewChatService(url);
        var established = new TaskCompletionSource<string>();
        chat.OnConnectionEstablished += id => established.TrySetResult(id);

        // Not awaited yet: the service keeps retrying in the background while the server is
        // started on the same address.
        var connecting = chat.ConnectAsync();
        // The first retry waits 3 s, give or take a fifth, so the server is up before it.
        await Task.Delay(500);
        await using var api = ChatApi.Create(["--urls", url, "--Logging:LogLevel:Default=Warning"]);
        await api.StartAsync();

        // Ten seconds allows for the roughly 3 s retry delay plus the connect itself.
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(string.IsNullOrEmpty(await established.Task.Within()));
    }

    [Fact]
    public async Task Missing_ids_and_content_are_refused_before_any_request()
    {
        // Any request to this address would fail to connect instead of throwing ArgumentException,
        // so each throw below must come from an argument check.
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

        // An id the server does not know gets a non-success status, which surfaces as
        // HttpRequestException for both edit and delete.
        await Assert.ThrowsAsync<HttpRequestException>(() => chat.EditMessageAsync("unknown", "text"));
        await Assert.ThrowsAsync<HttpRequestException>(() => chat.DeleteMessageAsync("unknown"));
    }

    [Fact]
    public async Task An_event_line_not_followed_by_a_data_line_is_dropped()
    {
        await using var server = await StartStreamServerAsync(async (_, context) =>
        {
            // The middle event has a line without the "data: " prefix. It must be dropped rather
            // than paired with the following event's data line.
            await context.Response.WriteAsync(
                "event: Connected\ndata: {\"ConnectionId\":\"c1\"}\n\n" +
                "event: ReceiveMessage\nnot a data line\n\n" +
                "event: ReceiveMessage\ndata: {\"Id\":\"kept\"}\n\n");
            await context.Response.Body.FlushAsync();
            await Task.Delay(Timeout.Infinite, context.RequestAborted);
        });
        await using var chat = TestHosts.NewChatService(server.Urls.First());
        var received = new List<string>();
        var kept = new TaskCompletionSource();
        chat.OnMessageReceived += m => { received.Add(m.Id); kept.TrySetResult(); };

        await chat.ConnectAsync();

        await kept.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Only the well-formed message arrives, so the malformed event produced no message at all,
        // empty or borrowed.
        Assert.Equal(["kept"], received);
    }

    /// <summary>
    /// An event stream written by hand; serve gets each connection's number, from 1.
    /// </summary>
    private static async Task<WebApplication> StartStreamServerAsync(Func<int, HttpContext, Task> serve)
    {
        var builder = WebApplication.CreateBuilder();
        // Without log providers, the host writes nothing to the console, which other tests capture
        // and compare.
        builder.Logging.ClearProviders();
        var server = builder.Build();
        // Port 0 lets the system choose a free port. After StartAsync, Urls holds the bound
        // address that the tests read.
        server.Urls.Add("http://127.0.0.1:0");
        var connections = 0;
        // Interlocked.Increment numbers the requests 1, 2, 3 even if two arrive at once. The
        // counter lives in the closure for as long as the server runs.
        server.MapGet("/api/Sse/stream", (HttpContext context) => serve(Interlocked.Increment(ref connections), context));
        await server.StartAsync();
        return server;
    }
}

// Part of the stand-in for the chat API server (see ChatApi.cs): its in-memory state.
using System.Collections.Concurrent;
using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Zalbero.Shared.Models;

namespace ZalberoApi;

public class ChatStore
{
    private readonly ConcurrentDictionary<string, EventStream> _streams = new();
    private readonly List<ChatMessage> _messages = new();

    /// <summary>
    /// One open event stream: Connected first, then the events of the channel named in its query,
    /// until the client goes away.
    /// </summary>
    public async IAsyncEnumerable<SseItem<string>> FollowAsync(string? channelId, [EnumeratorCancellation] CancellationToken aborted)
    {
        var stream = new EventStream(Guid.NewGuid().ToString(), channelId);
        _streams[stream.Id] = stream;
        try
        {
            yield return ToItem("Connected", new ConnectionData { ConnectionId = stream.Id });
            await foreach (var item in stream.Events.Reader.ReadAllAsync(aborted))
                yield return item;
        }
        finally
        {
            // A stream that closes is forgotten.
            _streams.TryRemove(stream.Id, out _);
        }
    }

    public void Publish(string channelId, string eventName, object payload)
    {
        var item = ToItem(eventName, payload);
        foreach (var stream in _streams.Values.Where(s => s.ChannelId == channelId))
            stream.Events.Writer.TryWrite(item);
    }

    public ChatMessage Send(SendMessageRequest request)
    {
        // The message has reached the server, so it is stored confirmed. The client's own Id is
        // kept so that it can match the echo to its pending copy.
        var message = new ChatMessage
        {
            Id = request.Id ?? Guid.NewGuid().ToString(),
            ChannelId = request.ChannelId,
            Username = request.Username ?? string.Empty,
            Content = request.Content,
            Timestamp = DateTime.UtcNow,
            Type = MessageType.Text,
            IsConfirmed = true
        };
        lock (_messages)
            _messages.Add(message);
        Publish(message.ChannelId, "ReceiveMessage", message);
        return message;
    }

    public bool Edit(string messageId, string newContent)
    {
        ChatMessage? message;
        lock (_messages)
        {
            message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message == null)
                return false;
            message.Content = newContent;
            message.IsEdited = true;
        }
        Publish(message.ChannelId, "MessageEdited", new EditData { MessageId = messageId, NewContent = newContent });
        return true;
    }

    public bool Delete(string messageId)
    {
        ChatMessage? message;
        lock (_messages)
        {
            message = _messages.FirstOrDefault(m => m.Id == messageId);
            if (message == null)
                return false;
            _messages.Remove(message);
        }
        Publish(message.ChannelId, "MessageDeleted", new DeleteData { MessageId = messageId });
        return true;
    }

    public List<ChatMessage> GetMessages(string channelId)
    {
        lock (_messages)
            return _messages.Where(m => m.ChannelId == channelId).OrderBy(m => m.Timestamp).ToList();
    }

    /// <summary>
    /// A channel lives only in the clients' sidebars and in its messages' ChannelId, so deleting
    /// one removes its messages, and any id can be deleted, the Demo Server's "1" to "4" among
    /// them.
    /// </summary>
    public void DeleteChannel(string channelId)
    {
        lock (_messages)
            _messages.RemoveAll(m => m.ChannelId == channelId);
    }

    // The client reads stream payloads with the serializer's default, case-sensitive options, so
    // they are written with the same defaults: the C# property names.
    private static SseItem<string> ToItem(string eventName, object payload) =>
        new(JsonSerializer.Serialize(payload), eventName);

    private sealed record EventStream(string Id, string? ChannelId)
    {
        public Channel<SseItem<string>> Events { get; } = System.Threading.Channels.Channel.CreateUnbounded<SseItem<string>>();
    }
}

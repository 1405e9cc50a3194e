namespace Zalbero.Shared.Models;

public enum MessageType
{
    Text
}

public class ChatMessage
{
    public string Id { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public MessageType Type { get; set; }
    public bool IsConfirmed { get; set; }
    public bool IsEdited { get; set; }
}

public enum ChannelType
{
    Text,
    Voice
}

public class Channel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public ChannelType Type { get; set; }
    public string ServerId { get; set; } = string.Empty;
}

public class Server
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<Channel> Channels { get; set; } = new();
}

// Requests the chat client sends to the chat API.

public class JoinChannelRequest
{
    public string ConnectionId { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
}

public class LeaveChannelRequest
{
    public string ConnectionId { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
}

public class SendMessageRequest
{
    /// <summary>
    /// The client's own id for the message, so its echo from the server can be matched to the
    /// pending copy. The server makes one when it is null.
    /// </summary>
    public string? Id { get; set; }
    public string ChannelId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Username { get; set; }
}

public class EditMessageRequest
{
    public string NewContent { get; set; } = string.Empty;
}

// Payloads of the event stream. They are read with the serializer's default, case-sensitive
// options, so the JSON names are these property names.

public class ConnectionData
{
    public string ConnectionId { get; set; } = string.Empty;
}

public class EditData
{
    public string MessageId { get; set; } = string.Empty;
    public string NewContent { get; set; } = string.Empty;
}

public class DeleteData
{
    public string MessageId { get; set; } = string.Empty;
}

public class JoinLeaveData
{
    public string ConnectionId { get; set; } = string.Empty;
}

/*
 * Contracts for the UI services: chat messages, calls, channel management and the browser cache.
 * IChatService pushes each incoming message through OnMessageReceived, and ICallService keys its
 * participant events and lists by channel id. Program registers each interface as a scoped
 * service.
 */
using Zalbero.Shared.Models;

namespace Zalbero.Shared.Interfaces;

public interface IChatService
{
    event Action<ChatMessage>? OnMessageReceived;

    Task ConnectAsync();
    void SetUsername(string username);
    void SetCurrentChannel(string? channelId);
    Task JoinChannelAsync(string channelId);
    /// <summary>
    /// id is the client's own message id. SendMessageRequest carries it so that the server's echo
    /// can be matched to the pending copy, and the server makes one when it is null.
    /// </summary>
    Task SendMessageAsync(string? channelId, string content, string? id = null);
    IAsyncEnumerable<ChatMessage> GetMessagesAsync(string channelId);
}

public interface ICallService
{
    bool IsConnected { get; }

    event Action<string, CallParticipant>? OnParticipantJoined;
    event Action<string, CallParticipant>? OnParticipantLeft;
    event Action? OnDisconnected;

    Task JoinCallAsync(string channelId);
    Task LeaveCallAsync(string channelId);
    Task ToggleMuteAsync();
    Task ToggleDeafenAsync();
    Task ToggleVideoAsync();
    Task StartScreenShareAsync(StreamType type);
    Task StopScreenShareAsync();
    IEnumerable<CallParticipant> GetParticipants(string channelId);
}

public interface IServerService
{
    Task<Channel> CreateChannelAsync(string serverId, string name, ChannelType type);
    Task DeleteChannelAsync(string channelId);
}

/// <summary>
/// The browser-side cache: the signed-in name and each channel's messages.
/// </summary>
public interface ILocalChatStorage
{
    Task<string?> GetUsernameAsync();
    Task SaveUsernameAsync(string username);
    Task ClearUsernameAsync();
    /// <summary>
    /// Gives an empty list for a channel with nothing stored.
    /// </summary>
    Task<List<ChatMessage>> GetMessagesAsync(string channelId);
    Task SaveMessagesAsync(string channelId, List<ChatMessage> messages);
}

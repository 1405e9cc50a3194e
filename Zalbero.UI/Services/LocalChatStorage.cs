using System.Text.Json;
using Microsoft.JSInterop;
using Zalbero.Shared.Interfaces;
using Zalbero.Shared.Models;

namespace Zalbero.UI.Services;

/// <summary>
/// Keeps the username and each channel's messages in the browser's localStorage, so a reload
/// finds them. Every call goes through JS interop, so none can run before the first render.
/// </summary>
public class LocalChatStorage : ILocalChatStorage
{
    private const string UsernameKey = "zalbero.username";
    private const string MessagesKeyPrefix = "zalbero.messages.";

    private readonly IJSRuntime _jsRuntime;

    public LocalChatStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public async Task<string?> GetUsernameAsync()
    {
        return await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", UsernameKey);
    }

    public async Task SaveUsernameAsync(string username)
    {
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", UsernameKey, username);
    }

    public async Task ClearUsernameAsync()
    {
        await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", UsernameKey);
    }

    public async Task<List<ChatMessage>> GetMessagesAsync(string channelId)
    {
        var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", MessagesKeyPrefix + channelId);
        // Home reads Count with no null check, so a channel with nothing stored gives an empty
        // list.
        if (string.IsNullOrEmpty(json))
            return new List<ChatMessage>();
        return JsonSerializer.Deserialize<List<ChatMessage>>(json) ?? new List<ChatMessage>();
    }

    public async Task SaveMessagesAsync(string channelId, List<ChatMessage> messages)
    {
        try
        {
            await _jsRuntime.InvokeVoidAsync("localStorage.setItem", MessagesKeyPrefix + channelId, JsonSerializer.Serialize(messages));
        }
        // Chat events still reach a closed tab's circuit while the server keeps it, and Home saves
        // from an async void handler, where a throw ends the process. With the browser gone there
        // is nowhere to save to.
        catch (Exception ex) when (ex is JSDisconnectedException or OperationCanceledException)
        {
        }
    }
}

/*
 * Creates and deletes channels through the chat API's Server routes, with each relative path
 * resolved against the shared HttpClient's BaseAddress.
 */
using System.Net.Http.Json;
using Zalbero.Shared.Interfaces;
using Zalbero.Shared.Models;

namespace Zalbero.UI.Services;

public class ServerService : IServerService
{
    private readonly HttpClient _httpClient;

    public ServerService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<Channel> CreateChannelAsync(string serverId, string name, ChannelType type)
    {
        var request = new CreateChannelRequest { Name = name, Type = type };
        var response = await _httpClient.PostAsJsonAsync($"api/Server/{serverId}/channels", request);
        // A refused request throws, as ChatService's calls do, so the caller's sidebar stays as it
        // was.
        response.EnsureSuccessStatusCode();
        // On success the chat API answers with a Channel that has a new Guid id and the given
        // serverId.
        return (await response.Content.ReadFromJsonAsync<Channel>())!;
    }

    public async Task DeleteChannelAsync(string channelId)
    {
        var response = await _httpClient.DeleteAsync($"api/Server/channels/{channelId}");
        // A refused delete throws here too. The chat API answers 204 and removes the channel's
        // stored messages.
        response.EnsureSuccessStatusCode();
    }
}

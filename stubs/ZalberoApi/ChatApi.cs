// Stand-in for the chat API server, which is not part of this repository: a small working
// replacement written from the client's calls (ChatService, ServerService, CallService). It keeps
// each channel's messages and the open event streams in memory, so everything is gone when it
// stops.
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Zalbero.Shared.Models;

namespace ZalberoApi;

public static class ChatApi
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the app with every route mapped. Its address comes from --urls.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Checks bodies such as CreateChannelRequest against their validation attributes and
        // answers 400 with the attributes' messages.
        builder.Services.AddValidation();
        builder.Services.AddSingleton<ChatStore>();
        var app = builder.Build();

        app.MapGet("/api/Sse/stream", (string? channelId, ChatStore store, CancellationToken aborted) =>
            TypedResults.ServerSentEvents(store.FollowAsync(channelId, aborted)));

        app.MapPost("/api/Chat/join/{channelId}", (string channelId, JoinChannelRequest request, ChatStore store) =>
        {
            store.Publish(channelId, "UserJoined", new JoinLeaveData { ConnectionId = request.ConnectionId });
            return Results.Ok();
        });

        app.MapPost("/api/Chat/leave/{channelId}", (string channelId, LeaveChannelRequest request, ChatStore store) =>
        {
            store.Publish(channelId, "UserLeft", new JoinLeaveData { ConnectionId = request.ConnectionId });
            return Results.Ok();
        });

        app.MapPost("/api/Chat/send", (SendMessageRequest request, ChatStore store) =>
        {
            if (string.IsNullOrEmpty(request.ChannelId) || string.IsNullOrEmpty(request.Content))
                return Results.BadRequest("A message needs a channel and content");
            return Results.Ok(store.Send(request));
        });

        app.MapPut("/api/Chat/edit/{messageId}", (string messageId, EditMessageRequest request, ChatStore store) =>
            store.Edit(messageId, request.NewContent) ? Results.Ok() : Results.NotFound());

        app.MapDelete("/api/Chat/delete/{messageId}", (string messageId, ChatStore store) =>
            store.Delete(messageId) ? Results.Ok() : Results.NotFound());

        app.MapGet("/api/Chat/channel/{channelId}", (string channelId, ChatStore store) =>
            store.GetMessages(channelId));

        app.MapPost("/api/Server/{serverId}/channels", (string serverId, CreateChannelRequest request) =>
            new Channel { Id = Guid.NewGuid().ToString(), Name = request.Name, Type = request.Type, ServerId = serverId });

        app.MapDelete("/api/Server/channels/{channelId}", (string channelId, ChatStore store) =>
        {
            store.DeleteChannel(channelId);
            return Results.NoContent();
        });

        // A token in the shape of LiveKit's access tokens, signed with the API secret, so a LiveKit
        // server set up with the same key and secret would take it.
        app.MapPost("/api/LiveKit/token", (TokenRequest request, IConfiguration config) =>
        {
            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["LiveKit:ApiSecret"]!));
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = config["LiveKit:ApiKey"],
                Expires = DateTime.UtcNow.AddHours(6),
                Claims = new Dictionary<string, object>
                {
                    ["sub"] = request.Identity,
                    ["name"] = request.Name,
                    ["video"] = new Dictionary<string, object> { ["room"] = request.RoomName, ["roomJoin"] = true }
                },
                SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)
            });
            return new LiveKitTokenResponse { Token = token, Url = config["LiveKit:Url"]! };
        });

        return app;
    }

    public record TokenRequest(string Identity, string Name, string RoomName);
}

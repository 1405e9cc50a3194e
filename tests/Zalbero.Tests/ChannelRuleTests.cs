/*
 * Checks the validation attributes on CreateChannelRequest and CreateServerRequest with
 * DataAnnotations' Validator. It also checks that the chat API's request validation answers a bad
 * channel name with 400, which ServerService raises as an HttpRequestException.
 */
using System.ComponentModel.DataAnnotations;
using Zalbero.Shared.Models;
using Zalbero.UI.Services;

namespace Zalbero.Tests;

public class ChannelRuleTests
{
    /// <summary>
    /// Without validateAllProperties only Required attributes run, so the length and pattern errors
    /// would not be reported.
    /// </summary>
    private static List<string?> Errors(object request)
    {
        var results = new List<ValidationResult>();
        Validator.TryValidateObject(request, new ValidationContext(request), results, validateAllProperties: true);
        return results.Select(r => r.ErrorMessage).ToList();
    }

    [Fact]
    public void Channel_names_are_required_short_and_made_of_word_characters_and_hyphens()
    {
        Assert.Empty(Errors(new CreateChannelRequest { Name = "voice-chat_2" }));
        // Café passes, so the name pattern accepts letters beyond ASCII.
        Assert.Empty(Errors(new CreateChannelRequest { Name = "Café" }));
        // A name of only spaces counts as missing and gives the required message alone, not the
        // pattern message as well.
        Assert.Equal(["Channel name is required"], Errors(new CreateChannelRequest { Name = "   " }));
        Assert.Equal(["Channel name cannot exceed 100 characters"], Errors(new CreateChannelRequest { Name = new string('a', 101) }));
        Assert.Equal(["Channel name can only contain letters, numbers, underscores, and hyphens"], Errors(new CreateChannelRequest { Name = "my channel" }));
        Assert.Equal(ChannelType.Text, new CreateChannelRequest().Type);
    }

    [Fact]
    public void Server_names_are_required_and_short()
    {
        Assert.Empty(Errors(new CreateServerRequest { Name = "My Server" }));
        Assert.Equal(["Server name is required"], Errors(new CreateServerRequest { Name = "" }));
        Assert.Equal(["Server name cannot exceed 100 characters"], Errors(new CreateServerRequest { Name = new string('a', 101) }));
    }

    [Fact]
    public async Task The_chat_API_refuses_an_invalid_channel_and_ServerService_throws()
    {
        await using var api = await TestHosts.StartChatApiAsync();
        var servers = new ServerService(new HttpClient { BaseAddress = new Uri(api.BaseUrl()) });

        // "my channel" contains a space, so the API refuses it, and EnsureSuccessStatusCode throws
        // with status 400.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => servers.CreateChannelAsync("1", "my channel", ChannelType.Text));

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, error.StatusCode);
    }
}

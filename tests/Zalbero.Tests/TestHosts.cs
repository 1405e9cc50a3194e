using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Zalbero.UI.Pages;
using Zalbero.UI.Services;
using ZalberoApi;

// The tests share the console (the pages log to it) and start servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalbero.Tests;

internal static class TestHosts
{
    /// <summary>
    /// How long a test waits for what the chat API or a background task sends back.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A fresh chat API replacement on a loopback port, so no test sees another's messages.
    /// </summary>
    public static async Task<WebApplication> StartChatApiAsync()
    {
        var app = ChatApi.Create(
        [
            "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--LiveKit:Url=ws://localhost:7880", "--LiveKit:ApiKey=test", "--LiveKit:ApiSecret=a-test-secret-of-at-least-32-bytes"
        ]);
        await app.StartAsync();
        return app;
    }

    public static string BaseUrl(this WebApplication app) => app.Urls.First() + "/";

    /// <summary>
    /// A loopback address where nothing listens, for the paths where the chat API is down.
    /// </summary>
    public static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// A bUnit context holding the services as Program joins them. JS calls that a test does not
    /// set up answer with their type's default.
    /// </summary>
    public static BunitContext NewContext(string apiUrl, string? storedUsername = null)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.JSInterop.Setup<string?>("localStorage.getItem", "zalbero.username").SetResult(storedUsername);
        Program.AddChatClient(ctx.Services, apiUrl);
        return ctx;
    }

    public static ChatService NewChatService(string apiUrl) => new(new HttpClient { BaseAddress = new Uri(apiUrl) });

    /// <summary>
    /// Clicks the sidebar row of the named channel. Finding and clicking run together on the
    /// renderer's dispatcher: a background load may render in between, and each render gives the
    /// rows' handlers new ids.
    /// </summary>
    public static Task ClickChannelAsync(this IRenderedComponent<Home> cut, string channel) =>
        cut.InvokeAsync(() => cut.FindAll(".channel-item").Single(c => c.TextContent.Contains(channel)).ClickAsync(new()));

    public static async Task<T> Within<T>(this Task<T> task, int seconds = 5) =>
        await task.WaitAsync(TimeSpan.FromSeconds(seconds));
}

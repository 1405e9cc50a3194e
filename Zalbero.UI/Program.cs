using Microsoft.AspNetCore.Http.HttpResults;
using Zalbero.Shared.Interfaces;
using Zalbero.UI.Components;
using Zalbero.UI.Services;

var builder = WebApplication.CreateBuilder(args);

// This machine has no WebAssembly workload, so the components run over a server circuit.
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
Program.AddChatClient(builder.Services, builder.Configuration["ChatApiUrl"]!);

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();
// No endpoint matches an address that no page routes, so App is rendered here instead and the
// Router shows its NotFound content inside MainLayout.
app.MapFallback(() => new RazorComponentResult<App> { StatusCode = StatusCodes.Status404NotFound });

app.Run();

public partial class Program
{
    /// <summary>
    /// The services Home injects. Every service sends relative paths through the one HttpClient,
    /// whose BaseAddress is the chat API.
    /// </summary>
    public static void AddChatClient(IServiceCollection services, string chatApiUrl)
    {
        services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(chatApiUrl) });
        services.AddScoped<IChatService, ChatService>();
        services.AddScoped<ICallService, CallService>();
        services.AddScoped<IServerService, ServerService>();
        services.AddScoped<ILocalChatStorage, LocalChatStorage>();
    }
}

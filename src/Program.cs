using HeadlessBrowserMcp.Browser;
using McpServerHost.Lifecycle;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Playwright;

var builder = Host.CreateApplicationBuilder(args);

// stdout carries the MCP protocol: every log line goes to stderr.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

builder.Services.Configure<BrowserOptions>(builder.Configuration.GetSection(BrowserOptions.SectionKey));
builder.Services.AddSingleton<BrowserSessionManager>();
// Registered only as IMcpServerLifecycle. DeferredBrowserLocator finds it by filtering that set by
// type.
builder.Services.AddSingleton<IMcpServerLifecycle, BrowserLifecycle>();
builder.Services.AddSingleton<IBrowserLocator, DeferredBrowserLocator>();
// Receives every IMcpServerLifecycle registered above, BrowserLifecycle included.
builder.Services.AddHostedService<McpServerLifecycleService>();

builder.Services
    .AddMcpServer()
    .WithStdioServerTransport()
    .WithToolsFromAssembly();

await builder.Build().RunAsync();

/// <summary>
/// Breaks the constructor cycle BrowserLifecycle -> BrowserSessionManager -> IBrowserLocator:
/// the BrowserLifecycle singleton is resolved only when a session first asks for the browser.
/// </summary>
internal sealed class DeferredBrowserLocator : IBrowserLocator
{
    private readonly IServiceProvider _services;

    public DeferredBrowserLocator(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Resolved on each call rather than in the constructor, so the cycle never forms. Single
    /// throws unless exactly one BrowserLifecycle is registered.
    /// </summary>
    public Task<IBrowser> AcquireBrowserAsync(CancellationToken cancellationToken = default)
        => _services.GetServices<IMcpServerLifecycle>().OfType<BrowserLifecycle>().Single()
            .AcquireBrowserAsync(cancellationToken);
}

using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace HeadlessBrowserMcp.Tests;

/// <summary>
/// Starts the built server as an MCP client does (stdin/stdout) and writes the local pages the tests visit.
/// </summary>
public sealed class McpServerFixture : IAsyncLifetime
{
    public McpClient Client { get; private set; } = null!;

    /// <summary>
    /// Each fixture instance gets a fresh temp directory, so pages from different test classes
    /// never collide. DisposeAsync removes it.
    /// </summary>
    public string Pages { get; } = Directory.CreateTempSubdirectory("headless-browser-mcp-").FullName;

    /// <summary>
    /// Each call launches a separate server process. Null adds no variables. A key like
    /// "Browser__MaxSessions" reaches the host as configuration key Browser:MaxSessions.
    /// </summary>
    public static Task<McpClient> StartServerAsync(Dictionary<string, string?>? environment = null)
        => McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
        {
            Name = "HeadlessBrowserMcp",
            Command = "dotnet",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "HeadlessBrowserMcp.dll")],
            EnvironmentVariables = environment ?? []
        }));

    public async Task InitializeAsync() => Client = await StartServerAsync();

    public async Task DisposeAsync()
    {
        // The client is disposed before the page files are removed.
        await Client.DisposeAsync();
        Directory.Delete(Pages, recursive: true);
    }

    public string Page(string name, string html)
    {
        string path = Path.Combine(Pages, name);
        File.WriteAllText(path, html);
        // Returns a file URI, the form the tests pass to browser_navigate.
        return new Uri(path).AbsoluteUri;
    }
}

/// <summary>
/// Calls a tool by name with the arguments of an anonymous object, as an MCP client sends them.
/// </summary>
public static class McpClientCalls
{
    /// <summary>
    /// The JSON round trip turns the anonymous object's properties into named arguments. For
    /// example, new { sessionId = "s" } becomes { "sessionId": "s" }.
    /// </summary>
    public static ValueTask<CallToolResult> CallAsync(this McpClient client, string tool, object arguments)
        => client.CallToolAsync(tool,
            JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments)));

    public static async Task<string> TextAsync(this McpClient client, string tool, object arguments)
    {
        CallToolResult result = await client.CallAsync(tool, arguments);
        // Exactly one text block is required. If the call reports IsError, the tool's text becomes
        // the failure message.
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        Assert.False(result.IsError == true, $"{tool}: {text}");
        return text;
    }
}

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

    public string Pages { get; } = Directory.CreateTempSubdirectory("headless-browser-mcp-").FullName;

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
        await Client.DisposeAsync();
        Directory.Delete(Pages, recursive: true);
    }

    public string Page(string name, string html)
    {
        string path = Path.Combine(Pages, name);
        File.WriteAllText(path, html);
        return new Uri(path).AbsoluteUri;
    }

    public ValueTask<CallToolResult> CallAsync(string tool, object arguments) => CallAsync(Client, tool, arguments);

    public static ValueTask<CallToolResult> CallAsync(McpClient client, string tool, object arguments)
        => client.CallToolAsync(tool,
            JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments)));

    public Task<string> TextAsync(string tool, object arguments) => TextAsync(Client, tool, arguments);

    public static async Task<string> TextAsync(McpClient client, string tool, object arguments)
    {
        CallToolResult result = await CallAsync(client, tool, arguments);
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        Assert.False(result.IsError == true, $"{tool}: {text}");
        return text;
    }
}

/*
 * Exposes tools that hand the opening, closing and listing of browser sessions to the session
 * manager.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using HeadlessBrowserMcp.Browser;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace HeadlessBrowserMcp.Tools;

[McpServerToolType]
public sealed class SessionTools
{
    private readonly BrowserSessionManager _manager;

    public SessionTools(BrowserSessionManager manager)
    {
        _manager = manager;
    }

    [McpServerTool(Name = "browser_open_session")]
    [Description("Create an isolated browser tab context.")]
    public Task<string> OpenAsync(
        int? viewportWidth = null,
        int? viewportHeight = null,
        string? userAgent = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Passes the optional overrides through unchanged and returns the manager's result as is.
        return _manager.CreateSessionAsync(viewportWidth, viewportHeight, userAgent, cancellationToken);
    }

    [McpServerTool(Name = "browser_close_session")]
    [Description("Release a session.")]
    public async Task<string> CloseAsync(
        string sessionId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Reports closed once the manager's dispose completes; its errors propagate.
        await _manager.DisposeSessionAsync(sessionId).ConfigureAwait(false);
        return "closed";
    }

    [McpServerTool(Name = "browser_list_sessions")]
    [Description("Enumerate session ids (JSON payload).")]
    public string List()
    {
        // Wraps the identifiers under a sessionIds property, so clients get a named field rather
        // than a bare value.
        return JsonSerializer.Serialize(new
        {
            sessionIds = _manager.SnapshotSessionIdentifiers()
        });
    }
}

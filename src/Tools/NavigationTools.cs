/*
 * Exposes navigation tools for a session's primary page. Each resolves the page through the
 * session manager, runs one Playwright navigation step and reports the page URL afterwards, which
 * can differ from the requested one after redirects.
 */
using System.Threading.Tasks;
using HeadlessBrowserMcp.Browser;
using Microsoft.Playwright;
using ModelContextProtocol.Server;

namespace HeadlessBrowserMcp.Tools;

[McpServerToolType]
public sealed class NavigationTools
{
    private readonly BrowserSessionManager _manager;

    public NavigationTools(BrowserSessionManager manager)
    {
        _manager = manager;
    }

    private IPage PageSurface(string sessionIdentifier)
    {
        BrowserStoredSession session = _manager.RequireStoredSession(sessionIdentifier);
        return session.PrimaryPage;
    }

    [McpServerTool(Name = "browser_navigate")]
    public async Task<string> Navigate(string sessionIdentifier, string url, string waitUntilKeyword = "load")
    {
        // Parsed before the session lookup, and an unrecognised keyword never fails; it simply
        // means load.
        WaitUntilState waitState = ParseWaitState(waitUntilKeyword);

        IPage page = PageSurface(sessionIdentifier);
        await page.GotoAsync(url,
                new PageGotoOptions { WaitUntil = waitState })
            .ConfigureAwait(false);
        return page.Url;
    }

    [McpServerTool(Name = "browser_back")]
    public async Task<string> Back(string sessionIdentifier)
    {
        IPage page = PageSurface(sessionIdentifier);
        // With no history entry the page stays where it is, and its current URL is still returned.
        await page.GoBackAsync().ConfigureAwait(false);
        return page.Url;
    }

    [McpServerTool(Name = "browser_forward")]
    public async Task<string> Forward(string sessionIdentifier)
    {
        IPage page = PageSurface(sessionIdentifier);
        await page.GoForwardAsync().ConfigureAwait(false);
        return page.Url;
    }

    [McpServerTool(Name = "browser_reload")]
    public async Task<string> Reload(string sessionIdentifier)
    {
        IPage page = PageSurface(sessionIdentifier);
        await page.ReloadAsync().ConfigureAwait(false);
        return page.Url;
    }

    [McpServerTool(Name = "browser_get_url")]
    public string Url(string sessionIdentifier)
    {
        // Synchronous: reads the page's URL property without awaiting the browser.
        return PageSurface(sessionIdentifier).Url;
    }

    [McpServerTool(Name = "browser_get_title")]
    public Task<string> Title(string sessionIdentifier)
    {
        return PageSurface(sessionIdentifier).TitleAsync();
    }

    /// <summary>
    /// Trims and lowercases, so " NetworkIdle " maps to NetworkIdle. Unlike WaitTools this also
    /// accepts commit, and anything unknown becomes Load.
    /// </summary>
    internal static WaitUntilState ParseWaitState(string inbound)
        => inbound.Trim().ToLowerInvariant() switch
        {
            "domcontentloaded" => WaitUntilState.DOMContentLoaded,
            "networkidle" => WaitUntilState.NetworkIdle,
            "commit" => WaitUntilState.Commit,
            _ => WaitUntilState.Load
        };
}

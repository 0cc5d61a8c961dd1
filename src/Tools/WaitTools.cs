/*
 * Exposes waiting tools that block until a session's primary page shows a selector, reaches a URL
 * or reaches a load state, then return a status string. An absent timeout leaves Playwright's
 * default in effect, and for URL waits so does one that is not positive.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HeadlessBrowserMcp.Browser;
using Microsoft.Playwright;
using ModelContextProtocol.Server;

namespace HeadlessBrowserMcp.Tools;

[McpServerToolType]
public sealed class WaitTools
{
    private readonly BrowserSessionManager _manager;

    public WaitTools(BrowserSessionManager manager)
    {
        _manager = manager;
    }

    private IPage PageSurface(string sessionId)
    {
        return _manager.RequireStoredSession(sessionId).PrimaryPage;
    }

    [McpServerTool(Name = "browser_wait_for_selector")]
    public async Task<string> WaitForSelector(string sessionId, string cssSelector, int? timeoutMilliseconds = null)
    {
        LocatorWaitForOptions? options = timeoutMilliseconds is null
            ? null
            : new LocatorWaitForOptions { Timeout = timeoutMilliseconds.Value };

        // WaitForAsync with no state waits for visibility, which the returned word reports.
        await PageSurface(sessionId).Locator(cssSelector).WaitForAsync(options)
            .ConfigureAwait(false);
        return "visible";
    }

    [McpServerTool(Name = "browser_wait_for_url")]
    [Description("Playwright URL glob; auto-wraps plain substrings.")]
    public async Task<string> WaitForUrl(string sessionId, string substringOrGlobPattern, int? timeoutMilliseconds = null)
    {
        PageWaitForURLOptions options =
            new PageWaitForURLOptions
            {
                Timeout = ResolveTimeoutFloating(timeoutMilliseconds)
            };
        string expression = substringOrGlobPattern.Trim();
        IPage page = PageSurface(sessionId);

        // A pattern containing an asterisk is used as a Playwright glob. Otherwise it is escaped
        // into a regex that matches anywhere in the URL, so "checkout" matches
        // ".../checkout?step=2".
        await (expression.Contains('*', StringComparison.Ordinal)
                ? page.WaitForURLAsync(expression, options)
                : page.WaitForURLAsync(SubstringPattern(expression), options))
            .ConfigureAwait(false);
        return "url-seen";
    }

    [McpServerTool(Name = "browser_wait_for_load_state")]
    public async Task<string> WaitForLoadState(string sessionId, string slug = "load")
    {
        // Only three states are accepted here, with no commit option; anything unknown waits for
        // Load.
        LoadState navigationPhase = slug.Trim().ToLowerInvariant() switch
        {
            "domcontentloaded" => LoadState.DOMContentLoaded,
            "networkidle" => LoadState.NetworkIdle,
            _ => LoadState.Load
        };

        await PageSurface(sessionId).WaitForLoadStateAsync(navigationPhase)
            .ConfigureAwait(false);
        // Returns the caller's slug as given, not the normalised state.
        return slug;
    }

    private static float? ResolveTimeoutFloating(int? timeoutMillisecondsCandidate)
        => timeoutMillisecondsCandidate is null or <= 0
            ? null
            : (float)timeoutMillisecondsCandidate.Value;

    private static Regex SubstringPattern(string substring)
    {
        // Escaping makes characters such as dots literal, so "a.b" no longer matches "axb".
        return new Regex(Regex.Escape(substring));
    }
}

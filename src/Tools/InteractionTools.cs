/*
 * Exposes input tools that act on CSS-selected elements, or on the keyboard, of a session's
 * primary page. Each returns a fixed status word once Playwright completes the action. An optional
 * timeout becomes a Playwright option object only when given, so leaving it out keeps Playwright's
 * default timeout.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using HeadlessBrowserMcp.Browser;
using Microsoft.Playwright;
using ModelContextProtocol.Server;

namespace HeadlessBrowserMcp.Tools;

[McpServerToolType]
public sealed class InteractionTools
{
    private readonly BrowserSessionManager _manager;

    public InteractionTools(BrowserSessionManager manager)
    {
        _manager = manager;
    }

    /// <summary>
    /// Builds a lazy locator: the element is resolved only when an action runs, so a selector that
    /// matches nothing shows up as a failure from that action.
    /// </summary>
    private ILocator Css(string sessionId, string selector)
    {
        BrowserStoredSession session = _manager.RequireStoredSession(sessionId);
        return session.PrimaryPage.Locator(selector);
    }

    /// <summary>
    /// Null yields null options. Any other value, zero and negatives included, is passed straight
    /// through, unlike the URL wait in WaitTools.
    /// </summary>
    private static LocatorClickOptions? ClickTimeout(int? milliseconds)
    {
        return milliseconds is null
            ? null
            : new LocatorClickOptions { Timeout = milliseconds.Value };
    }

    private static LocatorFillOptions? FillTimeout(int? milliseconds)
    {
        return milliseconds is null
            ? null
            : new LocatorFillOptions { Timeout = milliseconds.Value };
    }

    private static LocatorHoverOptions? HoverTimeout(int? milliseconds)
    {
        return milliseconds is null
            ? null
            : new LocatorHoverOptions { Timeout = milliseconds.Value };
    }

    [McpServerTool(Name = "browser_click")]
    public async Task<string> Click(string sessionId, string selector, int? timeoutMilliseconds = null)
    {
        await Css(sessionId, selector)
            .ClickAsync(ClickTimeout(timeoutMilliseconds))
            .ConfigureAwait(false);
        // The status word is returned only after the click completes; failures propagate as
        // exceptions.
        return "clicked";
    }

    [McpServerTool(Name = "browser_fill")]
    public async Task<string> Fill(string sessionId, string selector, string value, int? timeoutMilliseconds = null)
    {
        await Css(sessionId, selector)
            .FillAsync(value, FillTimeout(timeoutMilliseconds))
            .ConfigureAwait(false);
        return "filled";
    }

    [McpServerTool(Name = "browser_press_key")]
    [Description("Use Playwright key tokens (ArrowDown, Control+KeyA, ...)")]
    public async Task<string> KeyboardPress(string sessionId, string keyToken)
    {
        // Key presses go to whatever has focus on the page; no selector is involved.
        BrowserStoredSession session = _manager.RequireStoredSession(sessionId);
        await session.PrimaryPage.Keyboard
            .PressAsync(keyToken)
            .ConfigureAwait(false);
        return "pressed";
    }

    [McpServerTool(Name = "browser_select_option")]
    public async Task<string> Select(string sessionId, string selector, string literalValue)
    {
        await Css(sessionId, selector)
            .SelectOptionAsync(new[] { literalValue })
            .ConfigureAwait(false);
        return "selected";
    }

    [McpServerTool(Name = "browser_hover")]
    public async Task<string> Hover(string sessionId, string selector, int? timeoutMilliseconds = null)
    {
        await Css(sessionId, selector)
            .HoverAsync(HoverTimeout(timeoutMilliseconds))
            .ConfigureAwait(false);
        return "hovered";
    }
}

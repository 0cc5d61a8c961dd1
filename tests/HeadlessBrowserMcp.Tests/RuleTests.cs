/*
 * Unit tests that need no browser process, covering the rules the server applies to its input:
 * parsing wait-state keywords, mapping an engine name to an install name, raising option values to
 * their floors, and overriding viewport sizes.
 */
using HeadlessBrowserMcp.Browser;
using HeadlessBrowserMcp.Tools;
using Microsoft.Playwright;
using Xunit;

namespace HeadlessBrowserMcp.Tests;

public sealed class RuleTests
{
    [Fact]
    public void ParseWaitStateReadsEachKeywordAndFallsBackToLoad()
    {
        Assert.Equal(WaitUntilState.Load, NavigationTools.ParseWaitState("load"));
        // Leading and trailing spaces and letter case are ignored.
        Assert.Equal(WaitUntilState.DOMContentLoaded, NavigationTools.ParseWaitState(" DOMContentLoaded "));
        Assert.Equal(WaitUntilState.NetworkIdle, NavigationTools.ParseWaitState("NETWORKIDLE"));
        Assert.Equal(WaitUntilState.Commit, NavigationTools.ParseWaitState("commit"));
        // An unknown keyword falls back to Load instead of failing.
        Assert.Equal(WaitUntilState.Load, NavigationTools.ParseWaitState("whenever"));
    }

    [Fact]
    public void ResolveInstallSlugNamesFirefoxWebkitAndElseChromium()
    {
        Assert.Equal("firefox", BrowserLifecycle.ResolveInstallSlug(new BrowserOptions { Engine = " FireFox " }));
        Assert.Equal("webkit", BrowserLifecycle.ResolveInstallSlug(new BrowserOptions { Engine = "WEBKIT" }));
        // Any engine other than firefox or webkit, msedge included, installs chromium.
        Assert.Equal("chromium", BrowserLifecycle.ResolveInstallSlug(new BrowserOptions { Engine = "msedge" }));
    }

    [Fact]
    public void ValidateBoundsRaisesValuesBelowTheirFloorsAndKeepsTheRest()
    {
        // Every value here is below its floor.
        var low = new BrowserOptions
        {
            MaxSessions = 0,
            DefaultTimeoutMs = 10,
            DefaultViewport = new BrowserViewport { Width = 0, Height = -1 }
        };
        low.ValidateBounds();
        // Values below their floors are replaced with defaults: MaxSessions 0 becomes 8, a 10 ms
        // timeout becomes 250, and a 0 by -1 viewport becomes 1280 by 800.
        Assert.Equal((8, 250, 1280, 800),
            (low.MaxSessions, low.DefaultTimeoutMs, low.DefaultViewport.Width, low.DefaultViewport.Height));

        // Every value here sits exactly on its floor (1, 250, 1, 1), so nothing should change.
        var valid = new BrowserOptions
        {
            MaxSessions = 1,
            DefaultTimeoutMs = 250,
            DefaultViewport = new BrowserViewport { Width = 1, Height = 1 }
        };
        valid.ValidateBounds();
        Assert.Equal((1, 250, 1, 1),
            (valid.MaxSessions, valid.DefaultTimeoutMs, valid.DefaultViewport.Width, valid.DefaultViewport.Height));
    }

    [Fact]
    public void WithOverridesIsNullWithoutOverridesAndKeepsTheOtherSide()
    {
        var viewport = new BrowserViewport { Width = 1000, Height = 700 };

        // With neither side given, the result is null, which means no override at all.
        Assert.Null(viewport.WithOverrides(null, null));
        // Only the given side changes. The other side keeps the base value, so 1000x700 becomes
        // 400x700 here and 1000x300 below.
        var wider = viewport.WithOverrides(400, null)!;
        Assert.Equal((400, 700), (wider.Width, wider.Height));
        var shorter = viewport.WithOverrides(null, 300)!;
        Assert.Equal((1000, 300), (shorter.Width, shorter.Height));
    }
}

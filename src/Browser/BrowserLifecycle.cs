/*
 * Owns one shared Playwright browser, launched either by the server's starting hook or on demand
 * by AcquireBrowserAsync. Both paths go through EnsureBrowserAllocatedAsync, whose one-slot
 * semaphore ensures concurrent callers launch at most one browser. Callers after that receive the
 * cached instance. Shutdown, through the stopping hook or async disposal, first has the session
 * manager close its sessions, then closes the browser and disposes Playwright.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using McpServerHost.Lifecycle;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Playwright;

namespace HeadlessBrowserMcp.Browser;

public sealed class BrowserLifecycle : IBrowserLocator, IMcpServerLifecycle, IAsyncDisposable
{
    private readonly ILogger<BrowserLifecycle> _logger;
    private readonly IOptionsMonitor<BrowserOptions> _monitoredBrowserOptions;
    private readonly BrowserSessionManager _sessionManager;
    /// <summary>
    /// Serializes browser allocation and disposal. With one slot, a caller arriving during a launch
    /// waits and then receives the browser that launch produced.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private IPlaywright? _playwright;
    private IBrowser? _browser;

    public BrowserLifecycle(
        ILogger<BrowserLifecycle> logger,
        IOptionsMonitor<BrowserOptions> monitoredBrowserOptions,
        BrowserSessionManager sessionManager)
    {
        _logger = logger;
        _monitoredBrowserOptions = monitoredBrowserOptions;
        _sessionManager = sessionManager;
    }

    public Task OnStartingAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // Launches at startup, so launch errors surface from this hook instead of from the first
        // AcquireBrowserAsync call.
        return EnsureBrowserAllocatedAsync(_monitoredBrowserOptions.CurrentValue, cancellationToken);
    }

    public Task OnStartedAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task OnStoppingAsync(
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        await _sessionManager.CloseAllAsync(cancellationToken).ConfigureAwait(false);
        await TeardownBrowsingStackAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<IBrowser> AcquireBrowserAsync(CancellationToken cancellationToken)
    {
        return EnsureBrowserAllocatedAsync(_monitoredBrowserOptions.CurrentValue, cancellationToken);
    }

    /// <summary>
    /// Trims and lowercases the engine name and maps anything unrecognised to chromium, so "
    /// Firefox " gives "firefox" and "edge" gives "chromium". The result picks both the browser
    /// type and the install target.
    /// </summary>
    internal static string ResolveInstallSlug(BrowserOptions options)
        => options.NormalizedEngine.ToLowerInvariant() switch
        {
            "firefox" => "firefox",
            "webkit" => "webkit",
            _ => "chromium"
        };

    private async Task<IBrowser> EnsureBrowserAllocatedAsync(
        BrowserOptions requestedOptions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestedOptions);

        // Clamps out-of-range limits in place on the options instance passed in, which here is the
        // monitor's current value.
        requestedOptions.ValidateBounds();

        await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the gate, so a caller that waited during a launch returns the browser
            // that launch created.
            if (_browser is not null)
            {
                return _browser;
            }

            // Kept across calls, so a retry after a failed launch reuses the same Playwright
            // driver instead of creating another.
            _playwright ??= await Playwright.CreateAsync().ConfigureAwait(false);

            IBrowserType browserType = PickBrowserType(_playwright, ResolveInstallSlug(requestedOptions));
            try
            {
                // When auto-install is off, a launch failure propagates unlogged. When it is on,
                // the failure is logged, the Playwright install command runs for the resolved
                // engine and the launch is tried exactly once more; a second failure propagates.
                _browser = await Launch(browserType, requestedOptions).ConfigureAwait(false);
            }
            catch (Exception firstFailure) when (requestedOptions.AutoInstallBrowsersOnStartupFailure)
            {
                _logger.LogWarning(firstFailure, "Initial Playwright browser launch failed; attempting browser install.");
                try
                {
                    Microsoft.Playwright.Program.Main(new[] { "install", ResolveInstallSlug(requestedOptions) });
                }
                catch (Exception installIssue)
                {
                    _logger.LogError(installIssue, "Playwright install CLI surfaced an unexpected issue.");
                    throw;
                }

                _browser = await Launch(browserType, requestedOptions).ConfigureAwait(false);
            }

            return _browser ??
                   throw new InvalidOperationException("Playwright Launch returned null.");
        }
        finally
        {
            // Released on every path, failures included, so a later call can try the launch again
            // with _browser still null.
            _initializationGate.Release();
        }
    }

    private static Task<IBrowser> Launch(IBrowserType browserType, BrowserOptions options)
    {
        return browserType.LaunchAsync(
            new BrowserTypeLaunchOptions
            {
                Headless = options.Headless,
                Args = options.Args is { Length: > 0 } ? options.Args : null
            });
    }

    private static IBrowserType PickBrowserType(IPlaywright playwright, string installSlug)
        => installSlug switch
        {
            "firefox" => playwright.Firefox,
            "webkit" => playwright.Webkit,
            _ => playwright.Chromium
        };

    private async Task TeardownBrowsingStackAsync(CancellationToken cancellationToken)
    {
        if (_browser is null)
        {
            return;
        }

        try
        {
            await _browser.CloseAsync().ConfigureAwait(false);
        }
        catch (Exception closeFailure)
        {
            // Close failures during shutdown are logged at debug level and swallowed, so disposal
            // still runs.
            _logger.LogDebug(closeFailure, "Browser.CloseAsync surfaced a benign exception during shutdown.");
        }
        finally
        {
            // Runs whether or not CloseAsync threw, and clears the field so a later allocation
            // would launch afresh.
            await _browser.DisposeAsync().ConfigureAwait(false);
            _browser = null;
        }

        _playwright?.Dispose();
        _playwright = null;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Takes the gate so disposal cannot interleave with a launch in progress.
        // CancellationToken.None keeps cleanup from being cut short.
        await _initializationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _sessionManager.CloseAllAsync(CancellationToken.None).ConfigureAwait(false);
            await TeardownBrowsingStackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _initializationGate.Release();
        }

        // Disposed after release, so any later acquire fails with ObjectDisposedException from
        // WaitAsync.
        _initializationGate.Dispose();
    }
}

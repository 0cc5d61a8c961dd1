using System;
using System.Linq;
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
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private IPlaywright? _playwrightHosting;
    private IBrowser? _browserSingleton;

    public BrowserLifecycle(
        ILogger<BrowserLifecycle> logger,
        IOptionsMonitor<BrowserOptions> monitoredBrowserOptions,
        BrowserSessionManager sessionSupervisorHub)
    {
        _logger = logger;
        _monitoredBrowserOptions = monitoredBrowserOptions;
        _sessionManager = sessionSupervisorHub;
    }

    public Task OnStartingAsync(IServiceProvider servicesIgnored, CancellationToken cancellationToken)
    {
        return EnsureBrowserAllocatedAsync(_monitoredBrowserOptions.CurrentValue, cancellationToken);
    }

    public Task OnStartedAsync(IServiceProvider servicesIgnoredOnStart, CancellationToken cancellationIgnoredCompleted)
    {
        return Task.CompletedTask;
    }

    public async Task OnStoppingAsync(
        IServiceProvider stoppingServicesIgnored,
        CancellationToken cancellationToken)
    {
        await _sessionManager.CloseAllAsync(cancellationToken).ConfigureAwait(false);
        await TeardownBrowsingStackAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<IBrowser> AcquireBrowserAsync(CancellationToken cancellationToken)
    {
        return EnsureBrowserAllocatedAsync(_monitoredBrowserOptions.CurrentValue, cancellationToken);
    }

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

        requestedOptions.ValidateBounds();

        await _initializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_browserSingleton is not null)
            {
                return _browserSingleton;
            }

            _playwrightHosting ??= await Playwright.CreateAsync().ConfigureAwait(false);

            IBrowserType driver = PickDriver(_playwrightHosting!, ResolveInstallSlug(requestedOptions));
            try
            {
                _browserSingleton = await Launch(driver, requestedOptions).ConfigureAwait(false);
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

                _browserSingleton = await Launch(driver, requestedOptions).ConfigureAwait(false);
            }

            return _browserSingleton ??
                   throw new InvalidOperationException("Playwright Launch returned null.");
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    private static Task<IBrowser> Launch(IBrowserType driverAlias, BrowserOptions browserSettings)
    {
        return driverAlias.LaunchAsync(
            new BrowserTypeLaunchOptions
            {
                Headless = browserSettings.Headless,
                Args = browserSettings.Args is { Length: > 0 } ? browserSettings.Args.ToArray() : null
            });
    }

    private static IBrowserType PickDriver(IPlaywright playwrightHost, string installSlugNormalized)
        => installSlugNormalized switch
        {
            "firefox" => playwrightHost.Firefox,
            "webkit" => playwrightHost.Webkit,
            _ => playwrightHost.Chromium
        };

    private async Task TeardownBrowsingStackAsync(CancellationToken cancellationToken)
    {
        if (_browserSingleton is null)
        {
            return;
        }

        try
        {
            await _browserSingleton.CloseAsync().ConfigureAwait(false);
        }
        catch (Exception closeFailure)
        {
            _logger.LogDebug(closeFailure, "Browser.CloseAsync surfaced a benign exception during shutdown.");
        }
        finally
        {
            await _browserSingleton.DisposeAsync().ConfigureAwait(false);
            _browserSingleton = null;
        }

        _playwrightHosting?.Dispose();
        _playwrightHosting = null;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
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

        _initializationGate.Dispose();
    }
}

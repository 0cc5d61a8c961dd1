using Microsoft.Extensions.Options;
using Microsoft.Playwright;

namespace HeadlessBrowserMcp.Browser;

/// <summary>
/// Tracks live isolated Playwright contexts so tool invocations can safely reference a single
/// exclusive page surface instead of sharing mutable global browser state across unrelated tabs.
/// </summary>
/// <remarks>
/// Primary responsibilities:
/// <list type="bullet">
/// <item><description>Serialize changes to the session table behind a single mutex.</description></item>
/// <item><description>Dispose contexts eagerly when sessions are closed or evicted for capacity.</description></item>
/// <item><description>Normalize runtime options so every session works from its own copy of the configuration.</description></item>
/// </list>
/// </remarks>
public sealed class BrowserSessionManager : IAsyncDisposable
{
    private readonly IBrowserLocator browserLocator_;
    private readonly IOptions<BrowserOptions> optionsSnapshot_;

    /// <summary>
    /// Keys are compared ordinally, so session ids are case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, BrowserStoredSession> _sessions;
    /// <summary>
    /// A SemaphoreSlim is used instead of lock because CreateSessionAsync awaits while holding it.
    /// It is not reentrant, so no method that holds it may call another that takes it.
    /// </summary>
    private readonly SemaphoreSlim _mutex;

    /// <summary>
    /// Initializes state for newly allocated Playwright sessions using the supplied browser locator
    /// and configured <see cref="IOptions{TOptions}" /> snapshot.
    /// </summary>
    public BrowserSessionManager(
        IBrowserLocator browserLocator,
        IOptions<BrowserOptions> optionsSnapshot)
    {
        browserLocator_ = browserLocator;
        optionsSnapshot_ = optionsSnapshot;
        _sessions = new Dictionary<string, BrowserStoredSession>(StringComparer.Ordinal);
        _mutex = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Gets the number of live isolated contexts currently tracked in memory.
    /// </summary>
    public int ActiveSessionCount
    {
        get
        {
            _mutex.Wait();

            try
            {
                return _sessions.Count;
            }
            finally
            {
                _mutex.Release();
            }
        }
    }

    /// <summary>
    /// Creates a new isolated browser context and returns its unique session identifier.
    /// </summary>
    public async Task<string> CreateSessionAsync(
        int? viewportWidth,
        int? viewportHeight,
        string? userAgentOverride,
        CancellationToken cancellationToken)
    {
        // Work on a copy so that validation and per-call overrides never change the shared options
        // value.
        var template = NormalizeOptionsClone(optionsSnapshot_.Value);
        template.ValidateBounds();

        var viewport = template.DefaultViewport.WithOverrides(viewportWidth, viewportHeight);
        var pwViewport = viewport is null ? null : new ViewportSize
        {
            Width = viewport.Width,
            Height = viewport.Height
        };

        // A blank override falls back to the configured agent. A blank configured agent is later
        // sent as null, which leaves Playwright's default in place.
        var resolvedUserAgent = string.IsNullOrWhiteSpace(userAgentOverride)
            ? template.UserAgent
            : userAgentOverride;

        // Options and viewport are resolved before taking the mutex, so it is held only for
        // browser work.
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Eviction runs before the new context is built, so the table never holds more than
            // MaxSessions entries.
            await DrainOverCapacityAsync(template.MaxSessions, cancellationToken).ConfigureAwait(false);

            var browser = await browserLocator_.AcquireBrowserAsync(cancellationToken).ConfigureAwait(false);

            var contextOptions = new BrowserNewContextOptions
            {
                ViewportSize = pwViewport,
                UserAgent = string.IsNullOrWhiteSpace(resolvedUserAgent) ? null : resolvedUserAgent
            };

            var contextSurface = await browser.NewContextAsync(contextOptions).ConfigureAwait(false);

            try
            {
                var pageSurface = await contextSurface.NewPageAsync().ConfigureAwait(false);

                pageSurface.SetDefaultTimeout(template.DefaultTimeoutMs);
                pageSurface.SetDefaultNavigationTimeout(template.DefaultTimeoutMs);

                // A cancellation raised here lands in the catch below, which disposes the context
                // just created.
                await DrainOverCapacityAsync(template.MaxSessions, cancellationToken).ConfigureAwait(false);

                // The "N" format gives 32 hex digits with no hyphens.
                var identifier = Guid.NewGuid().ToString("N");

                var stored = new BrowserStoredSession(identifier)
                {
                    Context = contextSurface,
                    PrimaryPage = pageSurface
                };

                stored.Touch();

                // The entry is added only after every await has succeeded, so a failure never
                // leaves a half-built session in the table.
                _sessions.Add(identifier, stored);

                return identifier;
            }
            catch
            {
                // Disposing the context also releases the page it owns.
                await contextSurface.DisposeAsync().ConfigureAwait(false);

                throw;
            }
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Disposes a specific context when callers request explicit lifecycle cleanup.
    /// </summary>
    /// <returns>Completes once the context has been released; idempotent when unknown.</returns>
    public async Task DisposeSessionAsync(string sessionId)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);

        BrowserStoredSession? removed;

        try
        {
            // An unknown id returns without effect, which makes repeated disposal harmless.
            if (!_sessions.Remove(sessionId, out removed))
            {
                return;
            }
        }
        finally
        {
            _mutex.Release();
        }

        // The context is disposed after the mutex is released, so a slow close does not block
        // other callers.
        await removed.Context.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Closes every context tracked by the manager; safe during shutdown and receiver cancellation.
    /// </summary>
    public async Task CloseAllAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);

        List<BrowserStoredSession> drained;

        try
        {
            // The table is copied and cleared under the mutex, so callers see no sessions even
            // while disposal is still running.
            drained = [.. _sessions.Values];
            _sessions.Clear();
        }
        finally
        {
            _mutex.Release();
        }

        foreach (var session in drained)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await session.Context.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns a stable snapshot of currently open session identifiers for tests and diagnostics.
    /// </summary>
    public IReadOnlyList<string> SnapshotSessionIdentifiers()
    {
        _mutex.Wait();

        try
        {
            // Sorting makes the result independent of dictionary enumeration order.
            return _sessions.Keys.Order(StringComparer.Ordinal).ToArray();
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Retrieves a stored session record or throws a typed session fault exception when unknown identifiers arrive.
    /// </summary>
    public BrowserStoredSession RequireStoredSession(string sessionId)
    {
        _mutex.Wait();

        try
        {
            if (!_sessions.TryGetValue(sessionId, out var record))
            {
                throw new SessionFaultException(SessionFaultKind.NotFound, sessionId);
            }

            // A lookup counts as activity and moves the session away from eviction.
            record.Touch();

            return record;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The mutex must outlive CloseAllAsync, which waits on it.
        await CloseAllAsync(CancellationToken.None).ConfigureAwait(false);
        _mutex.Dispose();
    }

    /// <summary>
    /// The caller must hold _mutex. Least-recently-touched sessions are evicted until one slot is
    /// free. For example, with a maximum of 3 and 3 live sessions, the oldest is disposed and 2
    /// remain.
    /// </summary>
    private async Task DrainOverCapacityAsync(int maxSessions, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        while (_sessions.Count >= maxSessions)
        {
            // If maxSessions is zero or negative, the loop condition stays true on an empty table,
            // and this check ends it.
            if (_sessions.Count == 0)
            {
                return;
            }

            var entry = _sessions
                .OrderBy(pair => pair.Value.LastTouchedUtc)
                .FirstOrDefault();

            if (string.IsNullOrEmpty(entry.Key))
            {
                return;
            }

            if (_sessions.Remove(entry.Key, out var stale))
            {
                if (stale is not null)
                {
                    await stale.Context.DisposeAsync().ConfigureAwait(false);
                }

                // Cancellation is checked after each eviction, so evictions already made stay in
                // effect.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Viewport and Args are copied rather than shared. A null Args becomes an empty array.
    /// </summary>
    private static BrowserOptions NormalizeOptionsClone(BrowserOptions original)
    {
        return new BrowserOptions
        {
            Engine = original.Engine,
            Headless = original.Headless,
            AutoInstallBrowsersOnStartupFailure = original.AutoInstallBrowsersOnStartupFailure,
            MaxSessions = original.MaxSessions,
            DefaultTimeoutMs = original.DefaultTimeoutMs,
            DefaultViewport = new BrowserViewport
            {
                Width = original.DefaultViewport.Width,
                Height = original.DefaultViewport.Height
            },
            UserAgent = original.UserAgent,
            Args = original.Args is null
                ? Array.Empty<string>()
                : (string[])original.Args.Clone()
        };
    }
}

/*
 * Relays the host's starting, started and stopping phases to each registered IMcpServerLifecycle
 * in turn, and passes each one the service provider. StartAsync, StopAsync and StoppedAsync do
 * nothing, so all the work runs in those three phases.
 */
using Microsoft.Extensions.Hosting;

namespace McpServerHost.Lifecycle;

/// <summary>
/// Hands the host's start and stop to every registered <see cref="IMcpServerLifecycle" />.
/// </summary>
public sealed class McpServerLifecycleService : IHostedLifecycleService
{
    private readonly IServiceProvider _services;
    private readonly IEnumerable<IMcpServerLifecycle> _lifecycles;

    public McpServerLifecycleService(IServiceProvider services, IEnumerable<IMcpServerLifecycle> lifecycles)
    {
        _services = services;
        _lifecycles = lifecycles;
    }

    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        // Each lifecycle is awaited before the next one starts, so one that throws or is cancelled
        // stops the rest from running in this phase.
        foreach (var lifecycle in _lifecycles)
        {
            await lifecycle.OnStartingAsync(_services, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StartedAsync(CancellationToken cancellationToken)
    {
        foreach (var lifecycle in _lifecycles)
        {
            await lifecycle.OnStartedAsync(_services, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StoppingAsync(CancellationToken cancellationToken)
    {
        foreach (var lifecycle in _lifecycles)
        {
            await lifecycle.OnStoppingAsync(_services, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Nothing to do here, because the phase methods above carry all the work.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

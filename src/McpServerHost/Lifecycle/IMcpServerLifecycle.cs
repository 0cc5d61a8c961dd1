namespace McpServerHost.Lifecycle;

/// <summary>
/// A part of the MCP server that starts and stops with the host; <see cref="McpServerLifecycleService" />
/// calls every registered instance.
/// </summary>
public interface IMcpServerLifecycle
{
    /// <summary>Runs while the host starts, before the server takes requests.</summary>
    Task OnStartingAsync(IServiceProvider services, CancellationToken cancellationToken);

    /// <summary>Runs once the host has started.</summary>
    Task OnStartedAsync(IServiceProvider services, CancellationToken cancellationToken);

    /// <summary>Runs when the host begins to stop.</summary>
    Task OnStoppingAsync(IServiceProvider services, CancellationToken cancellationToken);
}

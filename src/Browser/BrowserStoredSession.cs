using Microsoft.Playwright;

namespace HeadlessBrowserMcp.Browser;

/// <summary>
/// Represents a logical tab binding that maps a client-provided session id to an isolated
/// Playwright context and its exclusive primary page for the current workflow step.
/// </summary>
public sealed class BrowserStoredSession
{
    /// <summary>
    /// Creates a session record for a newly opened isolated context.
    /// </summary>
    public BrowserStoredSession(string id)
    {
        Id = id;
        // Setting the time here ranks a record by its creation time until its first touch.
        LastTouchedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets the MCP-visible unique identifier for this isolated context.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the timestamp of the most recent interactive tool invocation or navigation touch.
    /// </summary>
    public DateTime LastTouchedUtc { get; internal set; }

    /// <summary>
    /// Gets the isolated Playwright context whose cookies and storage must never leak across tabs.
    /// </summary>
    public required IBrowserContext Context { get; init; }

    /// <summary>
    /// Gets the single exclusive page associated with this isolated context.
    /// </summary>
    public required IPage PrimaryPage { get; init; }

    /// <summary>
    /// The manager calls this on creation and on every lookup. Eviction picks the smallest value,
    /// and using UTC keeps that order unaffected by local clock zone changes.
    /// </summary>
    internal void Touch()
    {
        LastTouchedUtc = DateTime.UtcNow;
    }
}

using Microsoft.Playwright;

namespace HeadlessBrowserMcp.Browser;

/// <summary>
/// Supplies the Playwright browser that session contexts are created from.
/// </summary>
public interface IBrowserLocator
{
    /// <summary>
    /// Provides a launched Playwright browser instance.
    /// </summary>
    Task<IBrowser> AcquireBrowserAsync(CancellationToken cancellationToken = default);
}

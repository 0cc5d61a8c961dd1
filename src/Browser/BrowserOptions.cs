/*
 * Holds browser launch and session defaults, clamps out-of-range limits, and provides a viewport
 * type that merges per-call size overrides.
 */
using System.Text.Json.Serialization;

namespace HeadlessBrowserMcp.Browser;

public sealed class BrowserOptions
{
    public const string SectionKey = "Browser";

    public string Engine { get; set; } = "chromium";

    public bool Headless { get; set; } = true;

    public bool AutoInstallBrowsersOnStartupFailure { get; set; } = true;

    public int MaxSessions { get; set; } = 8;

    public int DefaultTimeoutMs { get; set; } = 15000;

    public BrowserViewport DefaultViewport { get; set; } = new();

    public string UserAgent { get; set; } = string.Empty;

    public string[] Args { get; set; } = System.Array.Empty<string>();

    [JsonIgnore]
    internal string NormalizedEngine => Engine.Trim();

    /// <summary>
    /// Replaces out-of-range values in place: MaxSessions below 1 becomes 8, and a non-positive
    /// viewport width or height becomes 1280 or 800. A timeout under 250 ms rises to 250, so 100
    /// becomes 250.
    /// </summary>
    internal void ValidateBounds()
    {
        if (MaxSessions < 1)
        {
            MaxSessions = 8;
        }

        if (DefaultViewport.Width <= 0)
        {
            DefaultViewport.Width = 1280;
        }

        if (DefaultViewport.Height <= 0)
        {
            DefaultViewport.Height = 800;
        }

        if (DefaultTimeoutMs < 250)
        {
            DefaultTimeoutMs = 250;
        }
    }
}

public sealed class BrowserViewport
{
    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 800;

    /// <summary>
    /// Returns null when neither side is given. Otherwise the missing side comes from this
    /// viewport, so 1280x800 with width 1024 gives 1024x800.
    /// </summary>
    public BrowserViewport? WithOverrides(int? width, int? height)
    {
        if (!width.HasValue && !height.HasValue)
        {
            return null;
        }

        return new BrowserViewport
        {
            Width = width ?? Width,
            Height = height ?? Height
        };
    }
}

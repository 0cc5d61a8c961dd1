namespace HeadlessBrowserMcp.Browser;

/// <summary>
/// Thrown when callers present an unknown or expired logical tab identifier. MCP tool wrappers
/// translate this into structured application failures instead of crashing the host process.
/// </summary>
public sealed class SessionFaultException : Exception
{
    private SessionFaultKind faultKind_;
    private string sessionIdentifier_;

    /// <summary>
    /// Creates the fault for one session identifier; the message names that identifier.
    /// </summary>
    public SessionFaultException(SessionFaultKind faultKind, string sessionIdentifier)
        : base($"Browser session '{sessionIdentifier}' could not be used: {faultKind}.")
    {
        // The message embeds both values. For an id "abc" it reads "Browser session 'abc' could
        // not be used: NotFound." Wrappers can read the kind and id from the properties instead of
        // parsing that text.
        faultKind_ = faultKind;
        sessionIdentifier_ = sessionIdentifier;
    }

    /// <summary>
    /// Gets the caller-supplied session identifier that failed to resolve.
    /// </summary>
    public string SessionIdentifier => sessionIdentifier_;

    /// <summary>
    /// Gets the categorical reason the identifier failed validation.
    /// </summary>
    public SessionFaultKind FaultKind => faultKind_;
}

/// <summary>
/// Categorizes session resolution failures for deterministic MCP error reporting.
/// </summary>
public enum SessionFaultKind
{
    /// <summary>The identifier never existed or was closed by a prior lifecycle operation.</summary>
    NotFound
}

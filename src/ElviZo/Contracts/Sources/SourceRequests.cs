/*
 * Shapes for writing a value, running a command and testing a connection. Each result carries a
 * Success flag with an Error text, and command results also carry a Message, which the example
 * host prints on success.
 */
namespace ElviZo.Contracts.Sources;

public sealed class SourceWriteRequest
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// FromObject(null) serializes null, so a request with no value set carries the JSON text null.
    /// </summary>
    public SourceValueData Value { get; set; } = SourceValueData.FromObject(null);
}

public sealed class SourceWriteResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// A command run on an item, with its arguments by parameter name.
/// </summary>
public sealed class SourceCommandRequest
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// The dictionary is created here, so callers add arguments to it directly instead of assigning
    /// a new one.
    /// </summary>
    public Dictionary<string, SourceValueData> Parameters { get; set; } = new();
}

public sealed class SourceCommandResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
}

public sealed class SourceTestResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

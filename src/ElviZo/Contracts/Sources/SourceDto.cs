namespace ElviZo.Contracts.Sources;

/// <summary>
/// A configured data source as the host stores it; plug-in specific settings travel as strings
/// under their own keys.
/// </summary>
public sealed class SourceDto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SourceType { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string HostOrUrl { get; set; } = "";
    public string? Notes { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>
/// What an adapter can do, so a host offers only the operations that work.
/// </summary>
public sealed class SourceCapabilities
{
    public bool CanBrowseCatalog { get; set; }
    public bool CanReadValues { get; set; }
    public bool CanWriteValues { get; set; }
    public bool CanExecuteCommands { get; set; }
    public bool CanRefreshInBackground { get; set; }
    public bool CanNotifyValueChanges { get; set; }
}

public enum SourceConnectionState
{
    Disconnected,
    Connecting,
    Connected
}

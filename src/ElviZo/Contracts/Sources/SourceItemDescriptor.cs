namespace ElviZo.Contracts.Sources;

public enum SourceItemKind
{
    Value,
    Event,
    Command
}

public enum SourceItemAccess
{
    Read,
    Both,
    Execute
}

public enum SourceValueType
{
    String,
    Double,
    Int,
    Long,
    Bool,
    Json
}

/// <summary>
/// One browsable item of a source's catalog: a value, an event or a command.
/// </summary>
public sealed class SourceItemDescriptor
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Set on child items, which show only under the item with this id.
    /// </summary>
    public string? ParentId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? Category { get; set; }
    public SourceItemKind Kind { get; set; }
    public SourceItemAccess Access { get; set; }
    public SourceValueType ValueType { get; set; }
    public string? Unit { get; set; }
    public bool IsBrowsable { get; set; }
    public bool SupportsMonitoring { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    public List<SourceCommandParameterDescriptor> Parameters { get; set; } = new();
}

/// <summary>
/// One parameter of a command or writable item.
/// </summary>
public sealed class SourceCommandParameterDescriptor
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public SourceValueType ValueType { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// Null when any value may be given.
    /// </summary>
    public List<string>? AllowedValues { get; set; }
}

/// <summary>
/// The items a source offers, as one browse returns them.
/// </summary>
public sealed class SourceCatalogSnapshot
{
    public Guid SourceId { get; set; }
    public List<SourceItemDescriptor> Items { get; set; } = new();
}

using System.Text.Json;

namespace ElviZo.Contracts.Sources;

/// <summary>
/// A value as it crosses the contract: a string, a bool, or JSON text for everything else
/// (numbers and structured values).
/// </summary>
public sealed class SourceValueData
{
    public string? StringValue { get; private set; }
    public bool? BoolValue { get; private set; }
    public string? JsonValue { get; private set; }

    public static SourceValueData FromBool(bool value) => new() { BoolValue = value };

    public static SourceValueData FromJson(string json) => new() { JsonValue = json };

    /// <summary>
    /// Strings and bools keep their own slot; any other value is carried as its JSON text, so
    /// 12.5 arrives as "12.5".
    /// </summary>
    public static SourceValueData FromObject(object? value) => value switch
    {
        bool b => FromBool(b),
        string s => new() { StringValue = s },
        _ => FromJson(JsonSerializer.Serialize(value))
    };
}

/// <summary>
/// The value of one item at one moment.
/// </summary>
public sealed class SourceItemValue
{
    public string ItemId { get; set; } = "";
    public SourceValueData Value { get; set; } = SourceValueData.FromObject(null);
    public DateTimeOffset Timestamp { get; set; }
}

/// <summary>
/// Values an adapter publishes together; FullSnapshot tells whether they are all of its items.
/// </summary>
public sealed class SourceValuesSnapshot
{
    public Guid SourceId { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public bool FullSnapshot { get; set; }
    public List<SourceItemValue> Values { get; set; } = new();
}

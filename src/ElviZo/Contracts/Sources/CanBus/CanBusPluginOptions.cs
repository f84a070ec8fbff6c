/*
 * Plain data types for a CAN bus source: its connection and timing options with their defaults, a
 * descriptor of an available adapter, and catalog records describing messages and the fields
 * within them. CanBusSourceSettingsCodec.Decode starts from a new CanBusSourceOptions and
 * overwrites its defaults from stored settings. The catalog classes fix their JSON property names
 * by attribute, so they bind to camelCase keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.CanBus;

/// <summary>
/// These defaults are what Decode keeps when a setting is missing or fails to parse; the interval
/// defaults (250, 500, 3000 ms) already sit above Decode's floors of 50, 100 and 500 ms.
/// </summary>
public sealed class CanBusSourceOptions
{
    public CanAdapterType AdapterType { get; set; } = CanAdapterType.PcanUsb;
    public string DeviceHandle { get; set; } = "PCAN_USBBUS1";
    public int BitrateKbps { get; set; } = 500;
    public bool BitrateAutoDetect { get; set; } = false;
    /// <summary>
    /// An empty string means no catalog path is set, and Decode leaves it empty when the stored
    /// value is blank or whitespace.
    /// </summary>
    public string CatalogPath { get; set; } = "";
    public int PollIntervalMs { get; set; } = 250;
    public int ResponseTimeoutMs { get; set; } = 500;
    public int ReconnectIntervalMs { get; set; } = 3000;
    public string Notes { get; set; } = "";
}

public sealed class CanBusDeviceInfo
{
    public CanAdapterType AdapterType { get; set; }
    public string DisplayName { get; set; } = "";
    public string DeviceHandle { get; set; } = "";
}

/// <summary>
/// StartBit and Length are nullable, so a field whose JSON omits them keeps null rather than 0.
/// </summary>
public sealed class CanBusCatalogField
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("formula")] public string? Formula { get; set; }
    [JsonPropertyName("valueType")] public string ValueType { get; set; } = "Double";
    [JsonPropertyName("startBit")] public int? StartBit { get; set; }
    [JsonPropertyName("length")] public int? Length { get; set; }
    [JsonPropertyName("writable")] public bool Writable { get; set; } = false;
    [JsonPropertyName("factor")] public double Factor { get; set; } = 1;
    [JsonPropertyName("offset")] public double Offset { get; set; } = 0;
    [JsonPropertyName("isMotorola")] public bool IsMotorola { get; set; } = false;
    [JsonPropertyName("isSigned")] public bool IsSigned { get; set; } = false;
}

/// <summary>
/// When the JSON omits them, Mode stays "OBD2" and Obd2Mode stays 1; the CAN id properties are
/// strings, so the catalog's notation for them is kept as text.
/// </summary>
public sealed class CanBusCatalogMessage
{
    [JsonPropertyName("messageType")] public string MessageType { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "CAN Messages";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "OBD2";
    [JsonPropertyName("obd2Mode")] public int Obd2Mode { get; set; } = 1;
    [JsonPropertyName("pid")] public string? Pid { get; set; }
    [JsonPropertyName("requestCanId")] public string? RequestCanId { get; set; }
    [JsonPropertyName("responseCanId")] public string? ResponseCanId { get; set; }
    [JsonPropertyName("canId")] public string? CanId { get; set; }
    [JsonPropertyName("pgn")] public uint? Pgn { get; set; }
    [JsonPropertyName("writable")] public bool Writable { get; set; } = false;
    [JsonPropertyName("builtIn")] public bool BuiltIn { get; set; } = false;
    /// <summary>
    /// Starts as an empty list, so a message whose JSON has no "fields" key still yields a non-null
    /// list.
    /// </summary>
    [JsonPropertyName("fields")] public List<CanBusCatalogField> Fields { get; set; } = new();
}

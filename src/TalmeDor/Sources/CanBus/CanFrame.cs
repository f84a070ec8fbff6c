namespace TalmeDor.Sources.CanBus;

/// <summary>
/// Represents a raw CAN Bus frame (Standard ID up to 11-bit, or Extended ID up to 29-bit).
/// </summary>
public sealed class CanFrame
{
    /// <summary>
    /// CAN Identifier (Arbitration ID).
    /// </summary>
    public uint Id { get; set; }

    /// <summary>
    /// DLC / Length of the payload data (0 to 8 bytes for CAN 2.0, 0 to 64 bytes for CAN FD).
    /// </summary>
    public int Length => Data.Length;

    /// <summary>
    /// Raw payload data bytes.
    /// </summary>
    public byte[] Data { get; set; } = [];

    /// <summary>
    /// True if this is an Extended Frame (29-bit identifier).
    /// </summary>
    public bool IsExtendedFrame { get; set; } = false;

    /// <summary>
    /// True if this is a Remote Transmission Request (RTR) frame.
    /// </summary>
    public bool IsRtr { get; set; } = false;

    /// <summary>
    /// True if CAN FD (Flexible Data-Rate) is enabled.
    /// </summary>
    public bool IsFd { get; set; } = false;

    /// <summary>
    /// UTC timestamp when this frame was received or created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets ID formatted in Hexadecimal with at least three digits (e.g. 0x123).
    /// </summary>
    public string IdHex => $"0x{Id:X3}";

    /// <summary>
    /// Gets Data payload formatted as contiguous uppercase Hexadecimal (e.g. 01020304).
    /// </summary>
    public string DataHex => BitConverter.ToString(Data).Replace("-", "");
}

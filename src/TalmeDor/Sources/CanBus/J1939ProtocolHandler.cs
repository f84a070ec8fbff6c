/*
 * Splits a 29-bit extended CAN ID into priority, PGN, source address and destination address; a
 * standard frame gives null.
 */
namespace TalmeDor.Sources.CanBus;

/// <summary>
/// J1939 protocol handler utility to decode 29-bit PGN IDs.
/// </summary>
public static class J1939ProtocolHandler
{
    public sealed class J1939Info
    {
        public byte Priority { get; set; }
        public uint Pgn { get; set; }
        public byte SourceAddress { get; set; }
        public byte DestinationAddress { get; set; }
    }

    public static J1939Info? Parse(CanFrame frame)
    {
        if (!frame.IsExtendedFrame) return null;

        uint id = frame.Id;
        byte sa = (byte)(id & 0xFF);
        byte pduSpecific = (byte)((id >> 8) & 0xFF);
        byte pduFormat = (byte)((id >> 16) & 0xFF);
        byte dataPage = (byte)((id >> 24) & 0x01);
        byte extDataPage = (byte)((id >> 25) & 0x01);
        // Example 0x18FEF100: priority 6, PF 0xFE, PS 0xF1, SA 0x00, both page bits 0.
        byte priority = (byte)((id >> 26) & 0x07);

        uint pgn;
        byte da = 0xFF;

        // When PF is below 240, PS holds a destination address and is left out of the PGN.
        // Otherwise PS is part of the PGN and DA stays 0xFF, the global address, so 0x18FEF100
        // gives PGN 0xFEF1.
        if (pduFormat < 240)
        {
            // PDU1 format
            pgn = (uint)(extDataPage << 17) | (uint)(dataPage << 16) | (uint)(pduFormat << 8);
            da = pduSpecific;
        }
        else
        {
            // PDU2 format
            pgn = (uint)(extDataPage << 17) | (uint)(dataPage << 16) | (uint)(pduFormat << 8) | pduSpecific;
        }

        return new J1939Info
        {
            Priority = priority,
            Pgn = pgn,
            SourceAddress = sa,
            DestinationAddress = da
        };
    }
}

/*
 * Checks bit-level decoding and encoding of CAN frames, OBD2 formula evaluation and J1939
 * identifier splitting, using hand-worked frames whose expected values follow from their bit
 * layout.
 */
using ElviZo.Contracts.Sources.CanBus;
using TalmeDor.Sources.CanBus;

namespace CanBus.Tests;

public class DecoderTests
{
    [Fact]
    public void RawIntelSignedDecodeAppliesFactorAndOffset()
    {
        var field = new CanBusCatalogField { StartBit = 4, Length = 8, IsSigned = true, Factor = 0.5, Offset = 10 };
        // Bits 4..11 hold 0xF0, which is -16 as a signed byte.
        var frame = new CanFrame { Data = [0x0A, 0x0F] };

        // Read little-endian, the two bytes are 0x0F0A. Shifting by 4 and keeping 8 bits gives
        // 0xF0, and -16 * 0.5 + 10 = 2.0.
        Assert.Equal(2.0, CanBusFrameDecoder.DecodeRaw(frame, field));
    }

    [Fact]
    public void Obd2FormulaUsesTheBytesAfterThePid()
    {
        var field = new CanBusCatalogField { Formula = "(A*256+B)/4" };
        var frame = new CanFrame { Id = 0x7E8, Data = [0x04, 0x41, 0x0C, 0x1A, 0xF8, 0, 0, 0] };

        // A and B are bytes 3 and 4, after the PID in byte 2: (0x1A * 256 + 0xF8) / 4 = (6656 +
        // 248) / 4 = 1726.
        Assert.Equal(1726.0, CanBusFrameDecoder.DecodeObd2(frame, field));
    }

    [Fact]
    public void J1939SplitsPdu1AndPdu2Identifiers()
    {
        var pdu1 = J1939ProtocolHandler.Parse(new CanFrame { Id = 0x18EA00F9, IsExtendedFrame = true })!;
        // Priority is the top three of the 29 id bits, 6 here. PDU format 0xEA is below 0xF0, so
        // this is PDU1: the next byte is the destination 0x00 and is left out of the PGN.
        Assert.Equal((6, 0xEA00u, 0x00, 0xF9), (pdu1.Priority, pdu1.Pgn, pdu1.DestinationAddress, pdu1.SourceAddress));

        // PDU format 0xF0 makes this PDU2. The next byte 0x04 belongs to the PGN, giving 0xF004,
        // and the destination is the broadcast 0xFF.
        var pdu2 = J1939ProtocolHandler.Parse(new CanFrame { Id = 0x0CF00401, IsExtendedFrame = true })!;
        Assert.Equal((3, 0xF004u, 0xFF, 0x01), (pdu2.Priority, pdu2.Pgn, pdu2.DestinationAddress, pdu2.SourceAddress));

        // A frame not marked extended is not parsed as J1939, so the result is null.
        Assert.Null(J1939ProtocolHandler.Parse(new CanFrame { Id = 0x0CF00401 }));
    }

    [Fact]
    public void MotorolaSignalFromDbcReadsAcrossTheByte()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "BO_ 1280 Test: 8 ECU\n SG_ Speed : 7|16@0+ (1,0) [0|65535] \"\" ECU\n");
        var field = DbcParser.Parse(path)[0].Fields[0];
        File.Delete(path);

        // 7|16@0+ is a Motorola signal starting at bit 7 of byte 0, so bytes 0 and 1 are read
        // big-endian: 0x1234 is 4660.
        Assert.Equal(4660.0, CanBusFrameDecoder.DecodeRaw(new CanFrame { Data = [0x12, 0x34] }, field));
    }

    [Fact]
    public void EncodeThenDecodeGivesTheValueBackAndKeepsTheOtherBits()
    {
        var volt = new CanBusCatalogField { StartBit = 0, Length = 16, Factor = 0.1 };
        var data = new byte[8];
        CanBusFrameEncoder.EncodeRaw(data, 2.3, volt);
        // The value decodes back as 23 * 0.1, which differs from 2.3 only in the last binary
        // digits, hence the nine-place tolerance.
        Assert.Equal(2.3, CanBusFrameDecoder.DecodeRaw(new CanFrame { Data = data }, volt), 9);

        // Bits 3..0 of byte 0, then bits 7..0 of byte 1.
        var crossing = new CanBusCatalogField { StartBit = 3, Length = 12, IsMotorola = true };
        byte[] frame = [0xFF, 0xFF, 0xFF];
        CanBusFrameEncoder.EncodeRaw(frame, 0xABC, crossing);
        // 0xA fills the low nibble of byte 0 and 0xBC fills byte 1. The high nibble of byte 0 and
        // all of byte 2 keep their set bits.
        Assert.Equal([0xFA, 0xBC, 0xFF], frame);
        Assert.Equal(0xABC, CanBusFrameDecoder.DecodeRaw(new CanFrame { Data = frame }, crossing));
    }
}

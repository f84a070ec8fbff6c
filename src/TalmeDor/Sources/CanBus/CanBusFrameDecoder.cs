/*
 * Turns CAN frame bytes into physical values in one of two ways. An OBD-II field supplies an
 * arithmetic formula whose letters A–D stand for data bytes. A raw field supplies a bit position,
 * length, byte order, sign, factor and offset. Missing definitions or evaluation errors yield 0
 * rather than throwing.
 */
using System;
using System.Linq;
using ElviZo.Contracts.Sources.CanBus;

namespace TalmeDor.Sources.CanBus;

public static class CanBusFrameDecoder
{
    /// <summary>
    /// One static DataTable serves as the expression evaluator for every DecodeObd2 call.
    /// </summary>
    private static readonly System.Data.DataTable _mathEvaluator = new();

    public static double DecodeObd2(CanFrame frame, CanBusCatalogField field)
    {
        if (string.IsNullOrWhiteSpace(field.Formula)) return 0;

        // Normalize formula: replace formula variables A, B, C, D with data bytes
        var formula = field.Formula.ToUpperInvariant();
        // OBD2 data starts at byte 3 of the CAN frame
        int dataStart = 3;
        // A letter is replaced only when the frame holds its byte. For example, "(A*256+B)/4" with
        // bytes 3 and 4 equal to 26 and 248 becomes "(26*256+248)/4", which evaluates to 1726.
        if (formula.Contains('A') && frame.Length > dataStart)
            formula = formula.Replace("A", frame.Data[dataStart].ToString());
        if (formula.Contains('B') && frame.Length > dataStart + 1)
            formula = formula.Replace("B", frame.Data[dataStart + 1].ToString());
        if (formula.Contains('C') && frame.Length > dataStart + 2)
            formula = formula.Replace("C", frame.Data[dataStart + 2].ToString());
        if (formula.Contains('D') && frame.Length > dataStart + 3)
            formula = formula.Replace("D", frame.Data[dataStart + 3].ToString());

        // Any evaluation error is caught and decoded as 0.
        try
        {
            var result = _mathEvaluator.Compute(formula, null);
            return Convert.ToDouble(result);
        }
        catch
        {
            return 0;
        }
    }

    public static double DecodeRaw(CanFrame frame, CanBusCatalogField field)
    {
        // A field without StartBit or Length decodes as 0.
        if (!field.StartBit.HasValue || !field.Length.HasValue) return 0;

        ulong val = ExtractBits(frame.Data, field.StartBit.Value, field.Length.Value, field.IsMotorola);
        
        double result;
        if (field.IsSigned)
        {
            long signedVal = (long)val;
            // Sign extension: with Length 8 and a raw value of 240, bit 7 is set, so the value
            // becomes 240 − 256 = −16.
            long mask = 1L << (field.Length.Value - 1);
            if ((signedVal & mask) != 0)
            {
                signedVal -= (1L << field.Length.Value);
            }
            result = signedVal;
        }
        else
        {
            result = val;
        }

        // A zero Factor decodes as 0. Otherwise, factor 0.1 with offset −40 turns raw 500 into 10.
        if (field.Factor == 0) return 0;
        return (result * field.Factor) + field.Offset;
    }

    private static ulong ExtractBits(byte[] data, int startBit, int bitLength, bool isMotorola)
    {
        // Null or empty data decodes as 0.
        if (data == null || data.Length == 0) return 0;

        ulong result = 0;
        if (isMotorola)
        {
            // Motorola walks downward from startBit, its most significant bit, putting the first
            // bit read into the most significant result bit; after bit 0 of a byte it goes on at
            // bit 7 of the next byte, as DBC's @0 means.
            int bitPos = startBit;
            // With startBit 7 and length 16, this reads bits 7..0 of byte 0 and then bits 15..8 of
            // byte 1, so byte 0 becomes the high byte.
            for (int i = 0; i < bitLength; i++, bitPos = bitPos % 8 == 0 ? bitPos + 15 : bitPos - 1)
            {
                int byteIdx = bitPos / 8;
                int bitIdx = bitPos % 8;
                // Bits beyond the end of the data read as 0.
                if (byteIdx < data.Length)
                {
                    if ((data[byteIdx] & (1 << bitIdx)) != 0)
                    {
                        result |= (1UL << (bitLength - 1 - i));
                    }
                }
            }
        }
        else
        {
            // Intel order: result bit i comes from frame bit startBit+i, so startBit 0 with length
            // 16 puts byte 0 in the low byte.
            for (int i = 0; i < bitLength; i++)
            {
                int bitPos = startBit + i;
                int byteIdx = bitPos / 8;
                int bitIdx = bitPos % 8;
                if (byteIdx < data.Length)
                {
                    if ((data[byteIdx] & (1 << bitIdx)) != 0)
                    {
                        result |= (1UL << i);
                    }
                }
            }
        }
        return result;
    }
}

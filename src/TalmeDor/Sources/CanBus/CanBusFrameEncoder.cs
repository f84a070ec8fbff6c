using ElviZo.Contracts.Sources.CanBus;

namespace TalmeDor.Sources.CanBus;

public static class CanBusFrameEncoder
{
    public static void EncodeRaw(byte[] frameData, double physicalValue, CanBusCatalogField field)
    {
        if (!field.StartBit.HasValue || !field.Length.HasValue) return;
        if (field.Factor == 0) return;

        // Rounded to the nearest raw value, so 2.3 with factor 0.1 gives 23 even though the
        // quotient comes out as 22.999...
        long rawValue = (long)Math.Round((physicalValue - field.Offset) / field.Factor, MidpointRounding.AwayFromZero);
        // A negative raw value keeps its two's-complement bits, so only the low bitLength bits end
        // up in the frame.
        ulong val = (ulong)rawValue;
        int bitLength = field.Length.Value;

        if (field.IsMotorola)
        {
            // The Motorola bit order matches DecodeRaw, so encoding and then decoding a field
            // gives back the same raw value: after bit 0 of a byte comes bit 7 of the next byte.
            int bitPos = field.StartBit.Value;
            for (int i = 0; i < bitLength; i++, bitPos = bitPos % 8 == 0 ? bitPos + 15 : bitPos - 1)
            {
                int byteIdx = bitPos / 8;
                int bitIdx = bitPos % 8;
                if (byteIdx < frameData.Length)
                {
                    // The target bit is cleared before it is set, so bits of other signals in the
                    // same byte remain unchanged.
                    frameData[byteIdx] &= (byte)~(1 << bitIdx);
                    if ((val & (1UL << (bitLength - 1 - i))) != 0)
                    {
                        frameData[byteIdx] |= (byte)(1 << bitIdx);
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < bitLength; i++)
            {
                int bitPos = field.StartBit.Value + i;
                int byteIdx = bitPos / 8;
                int bitIdx = bitPos % 8;
                if (byteIdx < frameData.Length)
                {
                    frameData[byteIdx] &= (byte)~(1 << bitIdx);
                    if ((val & (1UL << i)) != 0)
                    {
                        frameData[byteIdx] |= (byte)(1 << bitIdx);
                    }
                }
            }
        }
    }
}

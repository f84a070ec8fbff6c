using ElviZo.Contracts.Sources.CanBus;

namespace TalmeDor.Sources.CanBus;

public static class CanBusFrameEncoder
{
    public static void EncodeRaw(byte[] frameData, double physicalValue, CanBusCatalogField field)
    {
        if (!field.StartBit.HasValue || !field.Length.HasValue) return;
        if (field.Factor == 0) return;

        // The quotient is truncated toward zero; e.g. value 10.05 with factor 0.1 and offset 0 can
        // give 100 rather than 101.
        long rawValue = (long)((physicalValue - field.Offset) / field.Factor);
        // A negative raw value keeps its two's-complement bits, so only the low bitLength bits end
        // up in the frame.
        ulong val = (ulong)rawValue;
        int bitLength = field.Length.Value;

        if (field.IsMotorola)
        {
            for (int i = 0; i < bitLength; i++)
            {
                // The Motorola bit order matches DecodeRaw, so encoding and then decoding a field
                // gives back the same raw value.
                int bitPos = field.StartBit!.Value - i;
                if (bitPos < 0) break;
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
                int bitPos = field.StartBit!.Value + i;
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

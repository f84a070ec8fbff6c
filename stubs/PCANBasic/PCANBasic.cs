// Stand-in for Peak's PCAN-Basic .NET package (PCAN-USB adapters), which NuGet does not serve here.
// It does not drive a device: each initialized channel is a plain loopback bus, where Write queues a
// message and Read hands it back. Only the members that PcanBusInterface uses are here.
using System.Collections.Concurrent;

namespace Peak.Can.Basic.BackwardCompatibility;

public enum TPCANStatus : uint
{
    PCAN_ERROR_OK,
    PCAN_ERROR_QRCVEMPTY,
    PCAN_ERROR_ILLHW,
    PCAN_ERROR_NETINUSE
}

public enum TPCANBaudrate : ushort
{
    PCAN_BAUD_1M,
    PCAN_BAUD_800K,
    PCAN_BAUD_500K,
    PCAN_BAUD_250K,
    PCAN_BAUD_125K,
    PCAN_BAUD_100K,
    PCAN_BAUD_50K,
    PCAN_BAUD_20K,
    PCAN_BAUD_10K
}

[Flags]
public enum TPCANMessageType : byte
{
    PCAN_MESSAGE_STANDARD = 0x00,
    PCAN_MESSAGE_RTR = 0x01,
    PCAN_MESSAGE_EXTENDED = 0x02
}

public struct TPCANMsg
{
    public uint ID;
    public TPCANMessageType MSGTYPE;
    public byte LEN;
    public byte[] DATA;
}

/// <summary>
/// The time a message was received; the loopback bus leaves it empty.
/// </summary>
public struct TPCANTimestamp
{
}

public static class PCANBasic
{
    public const ushort PCAN_USBBUS1 = 1;
    public const ushort PCAN_USBBUS2 = 2;
    public const ushort PCAN_USBBUS3 = 3;
    public const ushort PCAN_USBBUS4 = 4;
    public const ushort PCAN_USBBUS5 = 5;
    public const ushort PCAN_USBBUS6 = 6;
    public const ushort PCAN_USBBUS7 = 7;
    public const ushort PCAN_USBBUS8 = 8;

    private static readonly ConcurrentDictionary<ushort, ConcurrentQueue<TPCANMsg>> _channels = new();

    public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate)
    {
        _channels.GetOrAdd(channel, _ => new ConcurrentQueue<TPCANMsg>());
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus Uninitialize(ushort channel)
    {
        return _channels.TryRemove(channel, out _) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_ILLHW;
    }

    public static TPCANStatus Read(ushort channel, out TPCANMsg message, out TPCANTimestamp timestamp)
    {
        message = default;
        timestamp = default;
        if (!_channels.TryGetValue(channel, out var queue)) return TPCANStatus.PCAN_ERROR_ILLHW;
        return queue.TryDequeue(out message) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
    }

    public static TPCANStatus Write(ushort channel, ref TPCANMsg message)
    {
        if (!_channels.TryGetValue(channel, out var queue)) return TPCANStatus.PCAN_ERROR_ILLHW;
        queue.Enqueue(message);
        return TPCANStatus.PCAN_ERROR_OK;
    }
}

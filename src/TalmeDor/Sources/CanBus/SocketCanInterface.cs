using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// CAN bus interface implementation using Linux SocketCAN.
/// Intended for can0/can1/vcan0 interfaces on Linux systems.
/// </summary>
public sealed class SocketCanInterface : ICanBusInterface
{
    private readonly string _interfaceName;
    private Socket? _socket;

    public bool IsOpen => _socket != null;

    public SocketCanInterface(string interfaceName)
    {
        _interfaceName = interfaceName;
    }

    public async Task OpenAsync(CancellationToken ct)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            throw new PlatformNotSupportedException("SocketCAN is only supported on Linux.");
        }

        // Platform check runs first, so other systems fail before any socket is created. This is
        // socket(AF_CAN, SOCK_RAW, CAN_RAW), bound to the named interface so that it receives from
        // and sends to that interface alone.
        _socket = new Socket(AddressFamily.ControllerAreaNetwork, SocketType.Raw, ProtocolType.Raw);
        _socket.Bind(new CanEndPoint(_interfaceName));
        await Task.CompletedTask;
    }

    /// <summary>
    /// A sockaddr_can: the address family, then the interface index at byte offset 4.
    /// </summary>
    private sealed class CanEndPoint : EndPoint
    {
        private const int SockAddrCanSize = 24;
        private readonly int _ifIndex;

        public CanEndPoint(string interfaceName)
        {
            _ifIndex = (int)if_nametoindex(interfaceName);
            // Index 0 would bind to every CAN interface rather than the one named.
            if (_ifIndex == 0) throw new IOException($"No network interface named '{interfaceName}'.");
        }

        public override AddressFamily AddressFamily => AddressFamily.ControllerAreaNetwork;

        public override SocketAddress Serialize()
        {
            var address = new SocketAddress(AddressFamily.ControllerAreaNetwork, SockAddrCanSize);
            BitConverter.TryWriteBytes(address.Buffer.Span.Slice(4), _ifIndex);
            return address;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern uint if_nametoindex(string name);
    }

    public async Task CloseAsync(CancellationToken ct)
    {
        _socket?.Close();
        _socket = null;
        await Task.CompletedTask;
    }

    public async Task<CanFrame?> ReadAsync(CancellationToken ct)
    {
        if (_socket == null) return null;

        // A frame is read only when the socket is readable, after at most one short wait, so a quiet
        // bus gives null and the caller's poll timer runs. Poll rather than Available: a CAN raw
        // socket has no FIONREAD.
        if (!_socket.Poll(TimeSpan.FromMilliseconds(10), SelectMode.SelectRead)) return null;

        // Read 16-byte can_frame struct from socket
        var buffer = new byte[16];
        var received = await _socket.ReceiveAsync(buffer, SocketFlags.None, ct);
        // Short reads are treated as no frame rather than an error.
        if (received < 16) return null;

        uint id = BitConverter.ToUInt32(buffer, 0);
        // DLC is clamped to 8 so a larger value cannot overrun the 16-byte buffer.
        byte dlc = Math.Min(buffer[4], (byte)8);
        var data = new byte[dlc];
        Array.Copy(buffer, 8, data, 0, dlc);

        return new CanFrame
        {
            Id = id & 0x1FFFFFFF,
            Data = data,
            IsExtendedFrame = (id & 0x80000000) != 0,
            IsRtr = (id & 0x40000000) != 0,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    public async Task WriteAsync(CanFrame frame, CancellationToken ct)
    {
        if (_socket == null) return;

        var buffer = new byte[16];
        uint id = frame.Id;
        if (frame.IsExtendedFrame) id |= 0x80000000;
        if (frame.IsRtr) id |= 0x40000000;

        BitConverter.TryWriteBytes(buffer.AsSpan(0), id);
        buffer[4] = (byte)frame.Length;
        // Copies frame.Length bytes from offset 8, so more than 8 data bytes would exceed the
        // buffer.
        Array.Copy(frame.Data, 0, buffer, 8, frame.Length);

        await _socket.SendAsync(buffer, SocketFlags.None, ct);
    }

    public async ValueTask DisposeAsync()
    {
        _socket?.Dispose();
        await Task.CompletedTask;
    }
}

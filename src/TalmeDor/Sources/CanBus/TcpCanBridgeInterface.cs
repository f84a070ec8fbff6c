using System.Net.Sockets;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// CAN bus interface implementation using a TCP network bridge (e.g. Debix UART bridge).
/// Connects to a remote IP address and port, encapsulating raw CAN frames in a TCP stream.
/// </summary>
public sealed class TcpCanBridgeInterface : ICanBusInterface
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;

    public bool IsOpen => _client?.Connected ?? false;

    public TcpCanBridgeInterface(string deviceHandle)
    {
        // Format: "192.168.1.10:10001"
        var parts = deviceHandle.Split(':');
        _host = parts[0];
        _port = parts.Length > 1 ? int.Parse(parts[1]) : 10001;
    }

    public async Task OpenAsync(CancellationToken ct)
    {
        _client = new TcpClient();
        await _client.ConnectAsync(_host, _port, ct);
        _stream = _client.GetStream();
    }

    public async Task CloseAsync(CancellationToken ct)
    {
        if (_client != null)
        {
            _client.Close();
            _client = null;
            _stream = null;
        }
        await Task.CompletedTask;
    }

    public async Task<CanFrame?> ReadAsync(CancellationToken ct)
    {
        if (_stream == null || _client == null) return null;

        // A frame is started only when bytes are there, after at most one short wait, so a quiet
        // bridge gives null and the caller's poll timer runs; a started frame is read whole.
        if (_client.Available == 0)
        {
            await Task.Delay(10, ct);
            if (_client.Available == 0) return null;
        }

        // Read TCP encapsulated frame: [CanId (4 bytes)] [Flags (1 byte)] [Length (1 byte)] [Data (Length bytes)]
        var header = new byte[6];
        int read = 0;
        // Loops because a stream read can return fewer bytes than requested; 0 means the peer
        // closed and yields null.
        while (read < header.Length)
        {
            var r = await _stream.ReadAsync(header.AsMemory(read), ct);
            if (r == 0) return null;
            read += r;
        }

        uint id = BitConverter.ToUInt32(header, 0);
        byte flags = header[4];
        byte len = header[5];

        var data = new byte[len];
        int dataRead = 0;
        // Length is one byte, so the payload is 0 to 255 bytes; a length of 0 yields an empty
        // frame.
        while (dataRead < len)
        {
            var r = await _stream.ReadAsync(data.AsMemory(dataRead), ct);
            if (r == 0) return null;
            dataRead += r;
        }

        return new CanFrame
        {
            Id = id,
            Data = data,
            IsExtendedFrame = (flags & 0x01) != 0,
            IsRtr = (flags & 0x02) != 0,
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    public async Task WriteAsync(CanFrame frame, CancellationToken ct)
    {
        if (_stream == null) return;

        byte flags = 0;
        if (frame.IsExtendedFrame) flags |= 0x01;
        if (frame.IsRtr) flags |= 0x02;

        var packet = new byte[6 + frame.Length];
        BitConverter.TryWriteBytes(packet.AsSpan(0), frame.Id);
        packet[4] = flags;
        packet[5] = (byte)frame.Length;
        Array.Copy(frame.Data, 0, packet, 6, frame.Length);

        await _stream.WriteAsync(packet, ct);
    }

    public async ValueTask DisposeAsync()
    {
        _client?.Dispose();
        if (_stream != null) await _stream.DisposeAsync();
    }
}

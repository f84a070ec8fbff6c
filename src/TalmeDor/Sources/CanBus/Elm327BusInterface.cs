using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// CAN bus interface implementation using an ELM327 OBD2 adapter connected via a serial COM port.
/// Note: ELM327 is generally restricted to Standard OBD commands, but can be manipulated for raw CAN bus if desired,
/// or used to simulate CAN commands.
/// </summary>
public sealed class Elm327BusInterface : ICanBusInterface
{
    private readonly string _comPort;
    private readonly int _baudRate;
    private SerialPort? _port;
    private Thread? _rxThread;
    private volatile bool _running;
    private readonly ConcurrentQueue<CanFrame> _rxQueue = new();

    public bool IsOpen => _port?.IsOpen ?? false;

    public Elm327BusInterface(string comPort, int baudRate = 115200)
    {
        _comPort = comPort;
        _baudRate = baudRate;
    }

    public Task OpenAsync(CancellationToken ct)
    {
        _port = new SerialPort(_comPort, _baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 2000,
            WriteTimeout = 2000,
            NewLine = "\r"
        };

        _port.Open();

        // Initialize ELM327
        SendCommand("ATZ");      // Reset
        // ATZ resets the adapter, which needs time before it accepts further commands; the wait
        // blocks the caller's thread.
        Task.Delay(1000, ct).GetAwaiter().GetResult();
        SendCommand("ATE0");     // Echo off
        SendCommand("ATL0");     // Linefeeds off
        SendCommand("ATS0");     // Spaces off
        SendCommand("ATSP0");    // Auto protocol
        SendCommand("ATH1");     // Headers on

        _running = true;
        _rxThread = new Thread(ReceiveLoop)
        {
            IsBackground = true,
            Name = "ELM327-Rx"
        };
        _rxThread.Start();

        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken ct)
    {
        _running = false;
        try
        {
            _port?.Close();
        }
        catch { }

        _port?.Dispose();
        _port = null;
        return Task.CompletedTask;
    }

    public Task<CanFrame?> ReadAsync(CancellationToken ct)
    {
        if (_rxQueue.TryDequeue(out var frame))
        {
            return Task.FromResult<CanFrame?>(frame);
        }
        // One 10 ms wait, blocking the calling thread, then null when still nothing came, so the
        // caller's poll timer runs: an ELM327 sends nothing unasked.
        Thread.Sleep(10);
        return Task.FromResult(_rxQueue.TryDequeue(out frame) ? frame : null);
    }

    public Task WriteAsync(CanFrame frame, CancellationToken ct)
    {
        if (_port == null || !_port.IsOpen) throw new InvalidOperationException("ELM327 port is not open.");

        // Format CAN frame for ELM327 sending (Format: "S" + ID + length + data)
        var hexData = frame.DataHex;
        // ID is padded to three hex digits, e.g. ID 0x7DF, length 8, data "0201..." gives
        // "S7DF80201...".
        var command = $"S{frame.Id:X3}{frame.Length}{hexData}";
        // Written directly: SendCommand's wait and drain are for the initialisation only, and
        // would race the receive thread for the replies.
        _port.WriteLine(command);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Collects characters until a carriage return or the '&gt;' prompt, then parses the line; read
    /// timeouts are ignored, any other error ends the thread.
    /// </summary>
    private void ReceiveLoop()
    {
        var buffer = new StringBuilder();
        while (_running && _port != null && _port.IsOpen)
        {
            try
            {
                var ch = _port.ReadChar();
                if (ch == '\r' || ch == '>')
                {
                    var line = buffer.ToString().Trim();
                    buffer.Clear();
                    if (!string.IsNullOrEmpty(line))
                    {
                        TryParseFrame(line);
                    }
                }
                else
                {
                    buffer.Append((char)ch);
                }
            }
            catch (TimeoutException) { }
            catch { break; }
        }
    }

    private void TryParseFrame(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With spaces off (ATS0) a frame is one token, e.g. "7E803410D00": the three-digit ID, then
        // two hex digits a byte, split here into the tokens of a spaced line.
        var packed = parts.Length == 1 ? FrameRegex.Match(parts[0]) : Match.Empty;
        if (packed.Success) parts = [packed.Groups[1].Value, .. packed.Groups[2].Value.Chunk(2).Select(c => new string(c))];
        // A line needs an ID and at least one more token; single-token replies such as "OK" are
        // ignored.
        if (parts.Length < 2) return;

        // A first token that is not hex, e.g. "SEARCHING...", drops the whole line.
        if (!uint.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out var id)) return;
        
        // Parts[1] could be length in some adapters
        int dataStart = parts.Length >= 3 ? 2 : 1;
        var dataBytes = new List<byte>();
        for (int i = dataStart; i < parts.Length; i++)
        {
            // Tokens that are not hex bytes are skipped, so the frame may be shorter than the
            // reported length.
            if (byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out var b))
            {
                dataBytes.Add(b);
            }
        }

        // Frames queued here never carry the extended or RTR flag.
        _rxQueue.Enqueue(new CanFrame
        {
            Id = id,
            Data = dataBytes.ToArray(),
            Timestamp = DateTimeOffset.UtcNow
        });
    }

    private void SendCommand(string cmd)
    {
        _port?.WriteLine(cmd);
        // Waits 50 ms and then discards whatever the adapter replied, so command responses never
        // reach the receive queue.
        Task.Delay(50).GetAwaiter().GetResult();
        while (_port?.BytesToRead > 0) _port.ReadExisting();
    }

    public ValueTask DisposeAsync()
    {
        CloseAsync(CancellationToken.None).GetAwaiter().GetResult();
        return ValueTask.CompletedTask;
    }

    private static readonly Regex FrameRegex = new(@"^([0-9A-Fa-f]{3})([0-9A-Fa-f]+)$", RegexOptions.Compiled);
}

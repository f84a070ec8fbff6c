/*
 * Drives one PEAK channel through the static PCAN-Basic API. The constructor maps a handle string
 * and a bitrate in kbit/s to driver values, OpenAsync initialises the channel, ReadAsync polls the
 * driver's receive queue and WriteAsync sends one driver message, both converting to and from
 * CanFrame. The _isOpen flag links Open, Close and Dispose so the channel is uninitialised only
 * once. Every method runs synchronously and returns a task that has already completed.
 */
using Peak.Can.Basic.BackwardCompatibility;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// CAN bus interface implementation using PEAK PCAN-USB adapter (via PCAN-Basic.NET).
/// </summary>
public sealed class PcanBusInterface : ICanBusInterface
{
    private readonly ushort _channel;
    private readonly TPCANBaudrate _baudrate;
    /// <summary>
    /// Set only after Initialize returns OK and cleared by CloseAsync, so a second close, or a
    /// dispose after a close, does not call Uninitialize again.
    /// </summary>
    private bool _isOpen;

    public bool IsOpen => _isOpen;

    /// <summary>
    /// No hardware is touched here; an unrecognised handle falls back to USB bus 1 and an
    /// unrecognised bitrate to 500 kbit/s.
    /// </summary>
    public PcanBusInterface(string deviceHandle, int bitrateKbps)
    {
        _channel = ParseChannel(deviceHandle);
        _baudrate = ParseBaudrate(bitrateKbps);
    }

    public Task OpenAsync(CancellationToken ct)
    {
        var status = PCANBasic.Initialize(_channel, _baudrate);
        if (status != TPCANStatus.PCAN_ERROR_OK)
        {
            // The status names the driver's reason; _isOpen stays false, so a later close does
            // nothing.
            throw new InvalidOperationException($"Failed to initialize PCAN channel. Status: {status}");
        }

        _isOpen = true;
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken ct)
    {
        if (_isOpen)
        {
            PCANBasic.Uninitialize(_channel);
            _isOpen = false;
        }
        return Task.CompletedTask;
    }

    public Task<CanFrame?> ReadAsync(CancellationToken ct)
    {
        // Two reads at most: the frame that is waiting, or one more after a short wait, so the
        // caller's poll timer runs on a quiet bus.
        for (int attempt = 0; attempt < 2 && !ct.IsCancellationRequested; attempt++)
        {
            var status = PCANBasic.Read(_channel, out var msg, out var timestamp);
            if (status == TPCANStatus.PCAN_ERROR_OK)
            {
                // Data is sized from LEN, not from the driver's buffer, so the frame holds only
                // the payload; the timestamp is the host clock at conversion.
                var frame = new CanFrame
                {
                    Id = msg.ID,
                    Data = new byte[msg.LEN],
                    IsExtendedFrame = (msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_EXTENDED) != 0,
                    IsRtr = (msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_RTR) != 0,
                    Timestamp = DateTimeOffset.UtcNow
                };
                Array.Copy(msg.DATA, frame.Data, msg.LEN);
                return Task.FromResult<CanFrame?>(frame);
            }
            else if (status == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
            {
                // Trace on a quiet bus: attempt 0 finds the queue empty and sleeps 10 ms, attempt
                // 1 finds it empty again, the loop ends and null is returned.
                if (attempt == 0) Thread.Sleep(10);
            }
            else if (attempt == 0 && (status == TPCANStatus.PCAN_ERROR_ILLHW || status == TPCANStatus.PCAN_ERROR_NETINUSE))
            {
                // Transient hardware/network states: wait, then try once more; a second failure is
                // reported below, so an unplugged adapter reconnects.
                Thread.Sleep(100);
            }
            else
            {
                // Any other status, or ILLHW or NETINUSE on the second attempt, ends the read with
                // an exception.
                throw new InvalidOperationException($"PCAN Read Error: {status}");
            }
        }
        // Null when no frame came, or when cancelled.
        return Task.FromResult<CanFrame?>(null);
    }

    public Task WriteAsync(CanFrame frame, CancellationToken ct)
    {
        // Standard is the base type, and the extended and RTR flags are ORed onto it.
        var msgType = TPCANMessageType.PCAN_MESSAGE_STANDARD;
        if (frame.IsExtendedFrame) msgType |= TPCANMessageType.PCAN_MESSAGE_EXTENDED;
        if (frame.IsRtr) msgType |= TPCANMessageType.PCAN_MESSAGE_RTR;

        // The driver buffer is always 8 bytes; LEN tells how many of them are the payload.
        var msg = new TPCANMsg { ID = frame.Id, MSGTYPE = msgType, LEN = (byte)frame.Length, DATA = new byte[8] };
        Array.Copy(frame.Data, msg.DATA, frame.Length);

        // A failed write is thrown with its status and not retried.
        var status = PCANBasic.Write(_channel, ref msg);
        if (status != TPCANStatus.PCAN_ERROR_OK)
        {
            throw new InvalidOperationException($"PCAN Write Error: {status}");
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        CloseAsync(CancellationToken.None).GetAwaiter().GetResult();
        return ValueTask.CompletedTask;
    }

    private static ushort ParseChannel(string handle)
    {
        // Names match without regard to case, so pcan_usbbus2 selects bus 2.
        if (handle.Equals("PCAN_USBBUS1", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS1;
        if (handle.Equals("PCAN_USBBUS2", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS2;
        if (handle.Equals("PCAN_USBBUS3", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS3;
        if (handle.Equals("PCAN_USBBUS4", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS4;
        if (handle.Equals("PCAN_USBBUS5", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS5;
        if (handle.Equals("PCAN_USBBUS6", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS6;
        if (handle.Equals("PCAN_USBBUS7", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS7;
        if (handle.Equals("PCAN_USBBUS8", StringComparison.OrdinalIgnoreCase)) return PCANBasic.PCAN_USBBUS8;
        
        // Fallback to numeric if possible
        if (ushort.TryParse(handle, out var code))
        {
            // A decimal string is used as the channel handle value itself.
            return code;
        }

        // Any other text selects bus 1 without an error.
        return PCANBasic.PCAN_USBBUS1;
    }

    private static TPCANBaudrate ParseBaudrate(int kbps)
    {
        // Only exact values are mapped: 250 gives 250K, while 333 or 0 gives 500K.
        return kbps switch
        {
            1000 => TPCANBaudrate.PCAN_BAUD_1M,
            800 => TPCANBaudrate.PCAN_BAUD_800K,
            500 => TPCANBaudrate.PCAN_BAUD_500K,
            250 => TPCANBaudrate.PCAN_BAUD_250K,
            125 => TPCANBaudrate.PCAN_BAUD_125K,
            100 => TPCANBaudrate.PCAN_BAUD_100K,
            50 => TPCANBaudrate.PCAN_BAUD_50K,
            20 => TPCANBaudrate.PCAN_BAUD_20K,
            10 => TPCANBaudrate.PCAN_BAUD_10K,
            _ => TPCANBaudrate.PCAN_BAUD_500K
        };
    }
}

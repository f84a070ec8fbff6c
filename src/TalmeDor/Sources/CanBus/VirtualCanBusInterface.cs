using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// A built-in virtual CAN bus device. Simulates an ECU which replies to engine RPM requests,
/// and periodically sends battery state frames.
/// </summary>
public sealed class VirtualCanBusInterface : ICanBusInterface
{
    private readonly string _portName;
    private bool _isOpen;
    private Task? _simulationTask;
    private CancellationTokenSource? _cts;
    private readonly ConcurrentQueue<CanFrame> _rxQueue = new();

    public VirtualCanBusInterface(string portName)
    {
        _portName = portName;
    }

    public bool IsOpen => _isOpen;

    public Task OpenAsync(CancellationToken ct)
    {
        _isOpen = true;
        _cts = new CancellationTokenSource();
        // Starts the periodic sender; it stops when the token is cancelled or the bus is closed.
        _simulationTask = Task.Run(() => SimulationLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken ct)
    {
        _isOpen = false;
        if (_cts != null)
        {
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
        return Task.CompletedTask;
    }

    public async Task<CanFrame?> ReadAsync(CancellationToken ct)
    {
        if (!_isOpen) return null;
        if (_rxQueue.TryDequeue(out var frame))
        {
            return frame;
        }
        // One short wait, then null when still nothing came, so the caller's poll timer runs on a
        // quiet bus. Cancelling the token during the wait throws instead of returning null.
        await Task.Delay(10, ct);
        return _rxQueue.TryDequeue(out frame) ? frame : null;
    }

    public Task WriteAsync(CanFrame frame, CancellationToken ct)
    {
        if (!_isOpen) throw new InvalidOperationException("Port is closed.");

        // Simulated ECU behavior: echo the frame and answer the OBD engine RPM request
        _rxQueue.Enqueue(frame);
        // Matches an OBD functional request for mode 01, PID 0C, which must be a full 8-byte
        // frame.
        if (frame.Id == 0x7DF && frame.Data.Length >= 8 && frame.Data[1] == 0x01 && frame.Data[2] == 0x0C)
        {
            // Create a dynamic simulated RPM value from 800 to 3000 RPM
            double rpm = 800.0 + (Math.Sin(DateTime.UtcNow.TimeOfDay.TotalSeconds) + 1.0) * 1100.0;
            // OBD encodes RPM as (A*256+B)/4, so 2000 rpm gives 8000 = 0x1F40, A=0x1F, B=0x40.
            int val = (int)(rpm * 4);
            byte a = (byte)(val >> 8);
            byte b = (byte)(val & 0xFF);

            _rxQueue.Enqueue(new CanFrame
            {
                Id = 0x7E8,
                Data = new byte[] { 0x04, 0x41, 0x0C, a, b, 0x00, 0x00, 0x00 }
            });
        }

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None);
    }

    private async Task SimulationLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _isOpen)
        {
            // Simulate a background CAN message every 500ms (e.g. Battery State)
            
            double voltage = 12.0 + Math.Sin(DateTime.UtcNow.TimeOfDay.TotalSeconds * 0.5) * 2.0;
            // Voltage in 0.1 V steps, little-endian in bytes 0-1; 12.0 V gives 120.
            ushort rawVoltage = (ushort)(voltage / 0.1);
            double current = 10.0 + Math.Cos(DateTime.UtcNow.TimeOfDay.TotalSeconds) * 20.0;
            // Current in 0.5 A steps offset by -100 A into 12 bits; 10 A gives 220.
            ushort rawCurrent = (ushort)((current - (-100.0)) / 0.5);
            byte soc = 85;
            byte isCharging = (byte)(current > 0 ? 1 : 0);

            var data = new byte[8];
            data[0] = (byte)(rawVoltage & 0xFF);
            data[1] = (byte)((rawVoltage >> 8) & 0xFF);
            data[2] = (byte)(rawCurrent & 0xFF);
            data[3] = (byte)((rawCurrent >> 8) & 0x0F);
            // SOC spans the high nibble of byte 3 and low nibble of byte 4; the charging flag is
            // bit 4 of byte 4.
            data[3] |= (byte)((soc & 0x0F) << 4);
            data[4] = (byte)((soc >> 4) & 0x0F);
            data[4] |= (byte)((isCharging & 0x01) << 4);

            _rxQueue.Enqueue(new CanFrame
            {
                Id = 0x123, // 291 decimal
                Data = data
            });

            await Task.Delay(500, ct);
        }
    }
}

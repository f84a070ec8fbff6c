/*
 * Runs CAN adapters end to end: a PCAN channel, a loopback TCP listener acting as the bridge peer,
 * and an ELM327 interface reached through a Python script's process. Each test opens the interface
 * before writing a frame and reading one back, then compares id, payload and flags.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TalmeDor.Sources.CanBus;

namespace CanBus.Tests;

public class InterfaceTests
{
    [Fact]
    public async Task PcanWrittenFrameIsReadBack()
    {
        // Needs a channel named PCAN_USBBUS2 at 250 kbps, and expects the next frame read on the
        // same bus to match the one written.
        await using var bus = new PcanBusInterface("PCAN_USBBUS2", 250);
        await bus.OpenAsync(CancellationToken.None);

        await bus.WriteAsync(new CanFrame { Id = 0x18FEF100, Data = [1, 2, 3], IsExtendedFrame = true }, CancellationToken.None);
        var frame = await bus.ReadAsync(CancellationToken.None);

        Assert.Equal(0x18FEF100u, frame!.Id);
        Assert.Equal([1, 2, 3], frame.Data);
        Assert.True(frame.IsExtendedFrame);
        Assert.False(frame.IsRtr);
    }

    [Fact]
    public async Task TcpBridgeFramesCrossInTheBridgeFraming()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port, which is then passed to the bridge as host:port.
        await using var bus = new TcpCanBridgeInterface($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        // Accept begins before OpenAsync so the bus's connect meets a pending accept, which is
        // awaited only afterwards.
        var accept = listener.AcceptTcpClientAsync();
        await bus.OpenAsync(CancellationToken.None);
        using var bridge = await accept;
        var stream = bridge.GetStream();

        await bus.WriteAsync(new CanFrame { Id = 0x18FEF100, Data = [0xAA, 0xBB], IsExtendedFrame = true }, CancellationToken.None);
        var written = new byte[8];
        await stream.ReadExactlyAsync(written);
        // Expected layout for the frame above: id 0x18FEF100 little-endian (00 F1 FE 18), flag
        // byte 0x01 for extended, length 0x02, then the payload.
        Assert.Equal([0x00, 0xF1, 0xFE, 0x18, 0x01, 0x02, 0xAA, 0xBB], written);

        // Same layout inbound: id 0x123, flag byte 0x02 that the bus must read as RTR and not
        // extended, length 3, payload 1 2 3.
        await stream.WriteAsync(new byte[] { 0x23, 0x01, 0x00, 0x00, 0x02, 0x03, 1, 2, 3 });
        var frame = await bus.ReadAsync(CancellationToken.None);
        Assert.Equal((0x123u, false, true), (frame!.Id, frame.IsExtendedFrame, frame.IsRtr));
        Assert.Equal([1, 2, 3], frame.Data);
        listener.Stop();
    }

    [Fact]
    public async Task Elm327StandInReadsBackAWrittenFrameAndAQuietReadIsNull()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        using var standIn = Process.Start(new ProcessStartInfo("python3", Path.Combine(root, "stubs", "elm327.py")) { RedirectStandardOutput = true })!;
        try
        {
            // The first line the script prints on stdout becomes the device handle.
            await using var bus = new Elm327BusInterface(standIn.StandardOutput.ReadLine()!);
            await bus.OpenAsync(CancellationToken.None);

            // The timeout only keeps a read that waits for a frame from hanging the test.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            Assert.Null(await bus.ReadAsync(timeout.Token));
            // The token not having fired shows that the null came from a quiet bus rather than
            // from cancellation.
            Assert.False(timeout.IsCancellationRequested);

            await bus.WriteAsync(new CanFrame { Id = 0x7DF, Data = [0x02, 0x01, 0x0C] }, CancellationToken.None);
            CanFrame? frame = null;
            // Reads can return null until a reply arrives, so polling goes on for up to three
            // seconds.
            for (var deadline = DateTime.UtcNow.AddSeconds(3); frame == null && DateTime.UtcNow < deadline;)
            {
                frame = await bus.ReadAsync(CancellationToken.None);
            }
            Assert.Equal(0x7DFu, frame!.Id);
            Assert.Equal([0x02, 0x01, 0x0C], frame.Data);
        }
        finally
        {
            standIn.Kill();
        }
    }
}

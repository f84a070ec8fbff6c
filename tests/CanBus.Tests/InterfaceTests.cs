using TalmeDor.Sources.CanBus;

namespace CanBus.Tests;

public class InterfaceTests
{
    [Fact]
    public async Task PcanWrittenFrameIsReadBack()
    {
        await using var bus = new PcanBusInterface("PCAN_USBBUS2", 250);
        await bus.OpenAsync(CancellationToken.None);

        await bus.WriteAsync(new CanFrame { Id = 0x18FEF100, Data = [1, 2, 3], IsExtendedFrame = true }, CancellationToken.None);
        var frame = await bus.ReadAsync(CancellationToken.None);

        Assert.Equal(0x18FEF100u, frame!.Id);
        Assert.Equal([1, 2, 3], frame.Data);
        Assert.True(frame.IsExtendedFrame);
        Assert.False(frame.IsRtr);
    }
}

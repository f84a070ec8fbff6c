/*
 * Checks CanBusSourceSettingsCodec in three ways: options survive Encode then Decode through a
 * SourceDto, bad or missing settings fall back to defaults with intervals raised to minimums, and
 * Decode rejects a DTO of another source type.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;

namespace CanBus.Tests;

public class SettingsCodecTests
{
    [Fact]
    public void EncodeThenDecodeGivesTheSameOptions()
    {
        var options = new CanBusSourceOptions
        {
            AdapterType = CanAdapterType.TcpBridge,
            DeviceHandle = "127.0.0.1:10001",
            BitrateKbps = 250,
            BitrateAutoDetect = true,
            CatalogPath = "/tmp/catalog.json",
            PollIntervalMs = 400,
            ResponseTimeoutMs = 700,
            ReconnectIntervalMs = 5000,
            Notes = "bench"
        };

        var decoded = CanBusSourceSettingsCodec.Decode(CanBusSourceSettingsCodec.Encode(options));

        Assert.Equivalent(options, decoded);
    }

    [Fact]
    public void MissingOrUnparseableKeysKeepDefaultsAndIntervalsAreFloored()
    {
        // Every key here is unparseable, blank or below its minimum.
        var dto = new SourceDto
        {
            SourceType = "Norrelio.Plugin.CanBus",
            Settings =
            {
                ["canbus.adapterType"] = "NoSuchAdapter",
                ["canbus.bitrateKbps"] = "fast",
                ["canbus.deviceHandle"] = "  ",
                ["canbus.pollIntervalMs"] = "10",
                ["canbus.responseTimeoutMs"] = "1",
                ["canbus.reconnectIntervalMs"] = "0"
            }
        };

        var decoded = CanBusSourceSettingsCodec.Decode(dto);

        // Expected fallbacks: an unknown adapter name gives PcanUsb, a whitespace handle gives
        // PCAN_USBBUS1, "fast" gives 500 kbps, and intervals of 10, 1 and 0 ms rise to 50, 100 and
        // 500.
        Assert.Equal(CanAdapterType.PcanUsb, decoded.AdapterType);
        Assert.Equal("PCAN_USBBUS1", decoded.DeviceHandle);
        Assert.Equal(500, decoded.BitrateKbps);
        Assert.Equal(50, decoded.PollIntervalMs);
        Assert.Equal(100, decoded.ResponseTimeoutMs);
        Assert.Equal(500, decoded.ReconnectIntervalMs);
    }

    [Fact]
    public void DecodingAnotherSourceTypeThrows()
    {
        // A SourceType other than the CAN plugin's makes Decode throw rather than return defaults.
        Assert.Throws<InvalidOperationException>(() => CanBusSourceSettingsCodec.Decode(new SourceDto { SourceType = "mqtt" }));
    }
}

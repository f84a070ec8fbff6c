/*
 * Drives the CAN bus adapter end to end through ISourceAdapter. Each test builds an adapter from
 * encoded options and attaches a Recorder to capture its events. It then starts the adapter, runs
 * commands, writes or browses, and checks what was published or returned. Every wait is bounded by
 * Wait, so a missing value fails a test instead of hanging it. Virtual adapters need no hardware.
 * The TcpBridge tests use a local TcpListener either to play the far end or to obtain a port with
 * nothing listening.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.CanBus;

namespace CanBus.Tests;

/// <summary>
/// Runs the adapter as a host does: made by the factory, seen only through ISourceAdapter. The
/// adapter writes its default catalog beside the test assembly, so these tests share one class
/// and run one at a time.
/// </summary>
public class AdapterTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Tests that pass no catalogPath run on the adapter's default catalog. One test passes a file
    /// to load a configured catalog.
    /// </summary>
    private static ISourceAdapter CreateAdapter(CanAdapterType type, string handle, string catalogPath = "")
    {
        var dto = CanBusSourceSettingsCodec.Encode(new CanBusSourceOptions { AdapterType = type, DeviceHandle = handle, CatalogPath = catalogPath });
        dto.Name = "bench";
        return new CanBusSourceAdapterFactory(NullAviLogger.Instance).Create(dto);
    }

    /// <summary>
    /// Collects every published value and connection state, and waits for one that matches.
    /// </summary>
    private sealed class Recorder
    {
        /// <summary>
        /// Values and states queue up from the adapter's threads and are consumed by the waits
        /// below, so each item is seen by at most one wait.
        /// </summary>
        private readonly BlockingCollection<SourceItemValue> _values = new();
        private readonly BlockingCollection<SourceConnectionState> _states = new();

        public Recorder(ISourceAdapter adapter)
        {
            adapter.ValuesPublished += s => s.Values.ForEach(_values.Add);
            adapter.ConnectionStateChanged += (state, _, _) => _states.Add(state);
        }

        /// <summary>
        /// Values taken while waiting that do not match are discarded, so a later WaitFor never
        /// sees them. The deadline covers the whole call, and Math.Max keeps the timeout at zero
        /// once it has passed, since a negative timeout other than -1 makes TryTake throw.
        /// </summary>
        public SourceItemValue? WaitFor(string itemId, Func<SourceItemValue, bool>? match = null)
        {
            var deadline = DateTime.UtcNow + Wait;
            while (_values.TryTake(out var value, (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (value.ItemId == itemId && (match == null || match(value))) return value;
            }
            return null;
        }

        /// <summary>
        /// Each take gets the full Wait, unlike WaitFor, so the total can exceed five seconds while
        /// unwanted states keep arriving.
        /// </summary>
        public bool WaitForState(SourceConnectionState wanted)
        {
            while (_states.TryTake(out var state, Wait))
            {
                if (state == wanted) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// This throws when the value arrived as a string or a bool, because only JsonValue is parsed.
    /// </summary>
    private static JsonElement Json(SourceItemValue value) => JsonDocument.Parse(value.Value.JsonValue!).RootElement;

    private static SourceCommandRequest SendRaw(string canId, string data) => new()
    {
        ItemId = "can:cmd:SendRaw",
        Parameters = { ["canId"] = SourceValueData.FromObject(canId), ["data"] = SourceValueData.FromObject(data) }
    };

    [Fact]
    public async Task VirtualBusAdapterRunsItsJobs()
    {
        var adapter = CreateAdapter(CanAdapterType.Virtual, "VirtualBus1");
        var recorder = new Recorder(adapter);
        await adapter.StartAsync();

        Assert.True(recorder.WaitForState(SourceConnectionState.Connected));
        Assert.NotNull(recorder.WaitFor("Battery Status"));

        var catalog = await adapter.BrowseCatalogAsync(true);
        Assert.Contains(catalog.Items, i => i.Id == "can:cmd:SendRaw" && i.Kind == SourceItemKind.Command);
        var sendSignal = catalog.Items.Single(i => i.Id == "can:cmd:SendSignal");
        // With the default catalog, the only signal SendSignal accepts is the built-in Raw
        // message.
        Assert.Equal(["can:msg:Raw"], sendSignal.Parameters.Single(p => p.Name == "signalId").AllowedValues!);

        var sent = await adapter.ExecuteAsync(SendRaw("123", "7D00DC5015"));
        Assert.True(sent.Success, sent.Error);
        // The frame sent on id 123 must come back as a Battery Status with exactly these field
        // values. Battery Status values published earlier fail the match and are skipped.
        var battery = recorder.WaitFor("Battery Status", v => Json(v).GetProperty("voltage").GetDouble() == 12.5);
        Assert.NotNull(battery);
        Assert.Equal((10.0, 85.0, 1.0), (Json(battery).GetProperty("current").GetDouble(),
            Json(battery).GetProperty("stateOfCharge").GetDouble(), Json(battery).GetProperty("isCharging").GetDouble()));

        var unknown = await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "can:cmd:Nope" });
        Assert.Equal((false, "Unknown command."), (unknown.Success, unknown.Error));
        // The data has an odd number of hex digits, and the failure is reported in the result with
        // an Execute failed prefix.
        var odd = await adapter.ExecuteAsync(SendRaw("123", "1A2"));
        Assert.False(odd.Success);
        Assert.StartsWith("Execute failed", odd.Error);

        await adapter.StopAsync();
        Assert.True(recorder.WaitForState(SourceConnectionState.Disconnected));
        // Refresh still answers after stopping and reports the link through the _meta:connected
        // item.
        var refreshed = await adapter.RefreshValuesAsync(null);
        Assert.Equal(false, refreshed.Values.Single(v => v.ItemId == "_meta:connected").Value.BoolValue);
    }

    [Fact]
    public async Task DefaultCatalogDecodesEngineRpmAndRawFrames()
    {
        var adapter = CreateAdapter(CanAdapterType.Virtual, "VirtualBus2");
        var recorder = new Recorder(adapter);
        await adapter.StartAsync();

        var rpm = recorder.WaitFor("Engine RPM");
        var raw = recorder.WaitFor("Raw", v => Json(v).GetProperty("canId").GetString() == "0x123");
        await adapter.StopAsync();

        // Both values were already taken from the Recorder before StopAsync, so they are checked
        // afterwards.
        Assert.InRange(Json(rpm!).GetProperty("rpm").GetDouble(), 800, 3000);
        Assert.Equal(8, Json(raw!).GetProperty("length").GetInt32());
    }

    [Fact]
    public async Task ConfiguredCatalogIsLoadedAndABadEntryOrValueFailsAlone()
    {
        var dir = Directory.CreateTempSubdirectory("canbus-adapter").FullName;
        var path = Path.Combine(dir, "catalog.json");
        // The first entry's id 0xZZ is not hex. The second entry must still load, with an 8-bit
        // level field at factor 0.5.
        File.WriteAllText(path, """
            { "messages": [ { "messageType": "Bad", "mode": "Raw", "canId": "0xZZ" },
              { "messageType": "Lamp", "mode": "Raw", "canId": "0x300", "writable": true,
                "fields": [ { "name": "level", "startBit": 0, "length": 8, "factor": 0.5, "writable": true } ] } ] }
            """);
        var adapter = CreateAdapter(CanAdapterType.Virtual, "VirtualBus1", path);
        var recorder = new Recorder(adapter);
        var culture = CultureInfo.CurrentCulture;
        try
        {
            await adapter.StartAsync();
            Assert.True(recorder.WaitForState(SourceConnectionState.Connected));
            Assert.Contains((await adapter.BrowseCatalogAsync(false)).Items, i => i.Id == "Lamp");

            // A host whose locale writes 2,5 still means 2.5 when the command says "2.5".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Under de-DE the string 2.5 must still mean two and a half, so the adapter has to
            // parse it without regard to the current culture.
            var sent = await adapter.ExecuteAsync(new SourceCommandRequest
            {
                ItemId = "can:cmd:SendSignal",
                Parameters = { ["signalId"] = SourceValueData.FromObject("can:msg:Lamp"), ["value"] = SourceValueData.FromObject("2.5") }
            });
            Assert.True(sent.Success, sent.Error);
            Assert.NotNull(recorder.WaitFor("Lamp", v => Json(v).GetProperty("level").GetDouble() == 2.5));

            // The built-in Raw message is writable but has no id of its own to send on.
            var raw = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Raw", Value = SourceValueData.FromJson("{}") });
            Assert.False(raw.Success);
        }
        finally
        {
            // The culture is restored first so that later tests run under the original one. The
            // temporary directory is removed even when an assertion failed.
            CultureInfo.CurrentCulture = culture;
            await adapter.StopAsync();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task QuietBusStillGetsTheObd2Poll()
    {
        // A bridge that sends nothing: the poll must not wait for a frame to arrive first.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to build
        // the handle.
        listener.Start();
        var adapter = CreateAdapter(CanAdapterType.TcpBridge, $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        await adapter.StartAsync();
        using var bridge = await listener.AcceptTcpClientAsync();

        var request = new byte[14];
        using var oneSecond = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // The 14 bytes must arrive within one second, or the token cancels the read and the test
        // fails. The bridge never writes, so the poll cannot be waiting on an incoming frame.
        await bridge.GetStream().ReadExactlyAsync(request, oneSecond.Token);
        await adapter.StopAsync();
        listener.Stop();

        // BitConverter reads the first four bytes in machine byte order. The id and the three
        // bytes at offsets 6 to 8 are what the poll must carry.
        Assert.Equal(0x7DFu, BitConverter.ToUInt32(request, 0));
        Assert.Equal([0x02, 0x01, 0x0C], request[6..9]);
    }

    [Fact]
    public async Task TestConnectionOpensTheDeviceWhenNotStarted()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Starting and then stopping the listener yields a port nothing listens on, so the
        // connection attempt is refused.
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // TestConnectionAsync is called without StartAsync. The refused adapter must fail with an
        // error text, and the virtual one must succeed.
        var absent = await CreateAdapter(CanAdapterType.TcpBridge, $"127.0.0.1:{closedPort}").TestConnectionAsync();
        Assert.False(absent.Success);
        Assert.False(string.IsNullOrEmpty(absent.Error));

        Assert.True((await CreateAdapter(CanAdapterType.Virtual, "VirtualBus1").TestConnectionAsync()).Success);
    }
}

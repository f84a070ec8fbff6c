/*
 * Connects to a CAN interface, decodes incoming frames against a loaded catalog into source item
 * values, and sends frames for writes and commands. OnStartAsync makes sure a catalog exists,
 * loads it into a message list and a map keyed by message type, then starts a background
 * supervisor. The supervisor opens the interface, reads frames, polls OBD2 PIDs on an interval and
 * reopens the interface after errors. Each matching frame publishes a partial snapshot with a JSON
 * parent item per message, one item per field and two metadata items. Writes, commands and tests
 * share _canInterface and fail while it is not open, and connectivity is published as a
 * _meta:connected value alongside the connection state.
 */
using System.Globalization;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// Source adapter for CAN Bus communication via ELM327, PCAN, SocketCAN, TCP Bridge, and Virtual interfaces.
/// Translates CAN frames into structured source items using loaded catalog.
/// </summary>
public sealed class CanBusSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// Command ids offered by OnBrowseCatalogAsync and matched by OnExecuteAsync. SignalIdPrefix
    /// goes before each writable message type in the Send Signal choices and is stripped again when
    /// the command runs, so "can:msg:Raw" becomes "Raw".
    /// </summary>
    private const string CmdSendRawId = "can:cmd:SendRaw";
    private const string CmdSendSignalId = "can:cmd:SendSignal";
    private const string MetaConnectedItemId = "_meta:connected";
    private const string SignalIdPrefix = "can:msg:";

    private readonly IAviLogger _log;
    private readonly CanBusSourceOptions _options;
    /// <summary>
    /// Set and replaced by the supervisor and cleared by CleanupInterface; writes, commands and
    /// tests read it from other calls, and each checks IsOpen before using it.
    /// </summary>
    private ICanBusInterface? _canInterface;
    
    private CancellationTokenSource? _runCts;
    private Task? _supervisorTask;
    /// <summary>
    /// Counts every received frame once, however many catalog messages the frame matches; its value
    /// after the increment is what a seqNo field reports.
    /// </summary>
    private long _frameSequence;

    public CanBusSourceAdapter(SourceDto definition, IAviLogger log)
        : base(definition, new SourceCapabilities
        {
            CanBrowseCatalog = true,
            CanReadValues = true,
            CanWriteValues = true,
            CanExecuteCommands = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        })
    {
        // A null logger falls back to the null instance, so logging calls need no null checks; the
        // settings are decoded once here, and EnsureDefaultCatalog may still change CatalogPath.
        _log = log?.ForRegion("CanBus") ?? NullAviLogger.Instance;
        _options = CanBusSourceSettingsCodec.Decode(definition);
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // A configured CatalogPath is kept; an unset one is pointed at the default, so the fallback
        // inside LoadCatalog is reached only if that assignment is removed.
        EnsureDefaultCatalog();
        // Must run before the supervisor starts, because ProcessFrameAsync and PollObd2Async read
        // _catalog from the first frame on.
        LoadCatalog();

        // Linked to the start token, so either the caller's token or the Cancel in OnStopAsync
        // ends the supervisor; the task is kept so stop can wait for it.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _supervisorTask = Task.Run(() => RunSupervisorAsync(_runCts.Token), _runCts.Token);
        
        await Task.CompletedTask;
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        // Cancels first and then waits for the supervisor to leave its loop, so the interface is
        // not closed under a read in progress; any exception the loop ended with, cancellation
        // included, is discarded.
        _runCts?.Cancel();
        if (_supervisorTask != null)
        {
            try { await _supervisorTask.ConfigureAwait(false); } catch { }
        }

        // Runs only after the supervisor has ended, so nothing reopens the interface afterwards;
        // the Stopped state and a false _meta:connected are published next.
        CleanupInterface();
        _log.Info($"[{SourceName}] Stopped.");
        await UpdateConnectivityAsync(false, "Stopped.");
        _runCts?.Dispose();
        _runCts = null;
    }

    private void CleanupInterface()
    {
        if (_canInterface != null)
        {
            // Close and dispose sit in separate try blocks so a failing close still disposes;
            // clearing the field tells the supervisor to create and open a fresh interface.
            try { _canInterface.CloseAsync(CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            try { _canInterface.DisposeAsync().GetAwaiter().GetResult(); } catch { }
            _canInterface = null;
        }
    }

    /// <summary>
    /// Points an unset catalog path to the default location and writes a default CAN Bus catalog there if none exists.
    /// </summary>
    private void EnsureDefaultCatalog()
    {
        // The default file is written whenever it is missing, even when another CatalogPath is
        // configured. Its content gives a built-in raw message that matches every frame, an OBD2
        // engine RPM request and response pair, and a raw message with bit-packed fields.
        string defaultPath = Path.Combine(AppContext.BaseDirectory, "Data", "canbus_catalog.json");
        if (string.IsNullOrWhiteSpace(_options.CatalogPath)) _options.CatalogPath = defaultPath;

        if (!File.Exists(defaultPath))
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(defaultPath)!);
                var defaultCatalog = new
                {
                    messages = new object[]
                    {
                        new
                        {
                            messageType = "Raw",
                            displayName = "Raw CAN Frame",
                            category = "Built-in",
                            mode = "Raw",
                            builtIn = true,
                            writable = true,
                            notifiable = true,
                            fields = new object[]
                            {
                                new { name = "canId", displayName = "CAN ID", valueType = "String", writable = true },
                                new { name = "data", displayName = "Raw Data (hex)", valueType = "String", writable = true },
                                new { name = "length", displayName = "Data Length", valueType = "Int32", writable = false },
                                new { name = "seqNo", displayName = "Sequence Number", valueType = "Int64", writable = false },
                                new { name = "timestamp", displayName = "Timestamp", valueType = "String", writable = false }
                            }
                        },
                        new
                        {
                            messageType = "Engine RPM",
                            displayName = "RpmMessage",
                            mode = "OBD2",
                            requestCanId = "0x7DF",
                            responseCanId = "0x7E8",
                            canId = "0x7DF",
                            obd2Mode = 1,
                            pid = "0C",
                            notifiable = true,
                            category = "Engine",
                            fields = new[]
                            {
                                new { name = "rpm", displayName = "RPM", valueType = "Double", unit = "rpm", formula = "(A*256+B)/4", notifiable = true }
                            }
                        },
                        new
                        {
                            messageType = "Battery Status",
                            displayName = "BatteryStatusMsg",
                            mode = "Raw",
                            canId = "0x123",
                            notifiable = false,
                            category = "Power",
                            fields = new object[]
                            {
                                new { name = "voltage", displayName = "Main Voltage", valueType = "Double", unit = "V", startBit = 0, length = 16, factor = 0.1, offset = 0.0 },
                                new { name = "current", displayName = "Output Current", valueType = "Double", unit = "A", startBit = 16, length = 12, factor = 0.5, offset = -100.0 },
                                new { name = "stateOfCharge", displayName = "SoC", valueType = "Double", unit = "%", startBit = 28, length = 8, factor = 1.0, offset = 0.0 },
                                new { name = "isCharging", displayName = "Charging Active", valueType = "Bool", startBit = 36, length = 1, factor = 1.0, offset = 0.0 }
                            }
                        }
                    }
                };
                // A failure here is only logged, and loading then goes on with whatever the
                // catalog path holds.
                string json = JsonSerializer.Serialize(defaultCatalog, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(defaultPath, json);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to create default catalog: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Two views of one load: _catalog holds the message list used to match frames and poll OBD2,
    /// plus the browse descriptors, while _messagesById maps each MessageType to its message for
    /// writes and for Send Signal. LoadCatalog replaces both together.
    /// </summary>
    private CanBusCatalogLoader.LoadResult _catalog = new();
    private Dictionary<string, CanBusCatalogMessage> _messagesById = new();

    private void LoadCatalog()
    {
        try
        {
            string path = _options.CatalogPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "canbus_catalog.json");
            }

            _catalog = CanBusCatalogLoader.Load(path);
            _messagesById.Clear();
            foreach (var msg in _catalog.Messages)
            {
                // When two messages share a type, the later one wins in this map, but both stay in
                // _catalog.Messages and both still match frames.
                _messagesById[msg.MessageType] = msg;
            }
            _log.Debug($"Loaded unified catalog with {_catalog.Messages.Count} total entries (JSON + DBC).");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to load CAN bus catalog from {_options.CatalogPath}. Error: {ex.Message}");
            // On any load error both views are emptied, so no frame matches, no OBD2 poll is sent
            // and every write or Send Signal reports the message as not found.
            _catalog = new();
            _messagesById.Clear();
        }
    }

    /// <summary>
    /// Runs until cancelled. Each outer pass opens an interface if none is open, then reads frames
    /// until the interface closes or throws, then waits ReconnectIntervalMs and tries again.
    /// Cancellation during that wait throws out of the method, and OnStopAsync ignores it.
    /// </summary>
    private async Task RunSupervisorAsync(CancellationToken ct)
    {
        // Starting at zero makes the first poll run right after the first read returns. With a
        // PollIntervalMs of 1000 the interval is 10,000,000 ticks.
        long lastObd2PollTicks = 0;
        // Polling is checked after each read returns; reads give null after a short wait on a
        // quiet bus, so polls keep to PollIntervalMs.
        long obd2PollTicksInterval = TimeSpan.FromMilliseconds(_options.PollIntervalMs).Ticks;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A missing or closed interface takes this path after the reconnect wait,
                // including one that stopped being open without throwing.
                if (_canInterface == null || !_canInterface.IsOpen)
                {
                    await SetConnectionStateAsync(
                        SourceConnectionState.Connecting,
                        $"Connecting to {_options.DeviceHandle}...",
                        null).ConfigureAwait(false);

                    // Drops an interface that is still held but no longer open before a new one is
                    // created.
                    CleanupInterface();

                    _canInterface = CreateInterface();

                    // An open failure lands in the general catch below, which publishes
                    // Disconnected with the error text and waits before the next try.
                    await _canInterface.OpenAsync(ct);
                    _log.Info($"[{SourceName}] Connected to {_options.DeviceHandle}.");
                    await UpdateConnectivityAsync(true, "Connected.");
                }

                while (_canInterface != null && _canInterface.IsOpen && !ct.IsCancellationRequested)
                {
                    var frame = await _canInterface.ReadAsync(ct);
                    if (frame != null)
                    {
                        await ProcessFrameAsync(frame);
                    }

                    // Time-based polling for OBD2 requests
                    long nowTicks = DateTime.UtcNow.Ticks;
                    // Example: with 1000 ms and a last poll at tick T, a read returning at T +
                    // 9,000,000 sends nothing, while one at T + 10,000,000 polls and resets the
                    // mark. No frames are read while the poll runs.
                    if (nowTicks - lastObd2PollTicks >= obd2PollTicksInterval)
                    {
                        lastObd2PollTicks = nowTicks;
                        await PollObd2Async(ct);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only cancellation ends the loop; every other exception is treated as a lost
                // connection.
                break;
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] Interface error: {ex.Message}");
                await UpdateConnectivityAsync(false, ex.Message);
                CleanupInterface();
            }

            if (!ct.IsCancellationRequested)
            {
                await Task.Delay(_options.ReconnectIntervalMs, ct);
            }
        }
    }

    /// <summary>
    /// Instantiates the interface for the configured adapter type and device handle.
    /// </summary>
    private ICanBusInterface CreateInterface() => _options.AdapterType switch
    {
        CanAdapterType.Elm327 => new Elm327BusInterface(_options.DeviceHandle, 115200),
        CanAdapterType.SocketCan => new SocketCanInterface(_options.DeviceHandle),
        CanAdapterType.TcpBridge => new TcpCanBridgeInterface(_options.DeviceHandle),
        CanAdapterType.Virtual => new VirtualCanBusInterface(_options.DeviceHandle),
        _ => new PcanBusInterface(_options.DeviceHandle, _options.BitrateKbps)
    };

    /// <summary>
    /// The message's hex canId; a message without one throws, as Convert would read a null id as 0.
    /// </summary>
    private static uint ParseCanId(CanBusCatalogMessage msg) =>
        Convert.ToUInt32(msg.CanId ?? throw new InvalidOperationException($"Message '{msg.MessageType}' has no canId."), 16);

    /// <summary>
    /// Sends one request frame for each OBD2 catalog message that has a PID and a request id.
    /// Replies arrive as ordinary frames and are matched in ProcessFrameAsync by response id. The
    /// messages are filtered again on each poll, so a reloaded catalog takes effect at the next
    /// one.
    /// </summary>
    private async Task PollObd2Async(CancellationToken ct)
    {
        if (_canInterface == null || !_canInterface.IsOpen) return;

        var obd2Msgs = _catalog.Messages.Where(m =>
            string.Equals(m.Mode, "OBD2", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(m.Pid) &&
            !string.IsNullOrWhiteSpace(m.RequestCanId)).ToList();

        foreach (var msg in obd2Msgs)
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                // Both hex strings are read by Convert in base 16, which also accepts a leading
                // 0x, so "0x7DF" gives 0x7DF. A malformed value throws, is logged below and skips
                // only this message.
                byte pidByte = Convert.ToByte(msg.Pid, 16);
                uint reqId = Convert.ToUInt32(msg.RequestCanId, 16);

                // A single-frame OBD2 request padded to 8 bytes: byte 0 counts the bytes that
                // follow (mode and PID), then come mode and PID. The default RPM entry gives 02 01
                // 0C 00 00 00 00 00, sent to 0x7DF.
                var req = new CanFrame
                {
                    Id = reqId,
                    Data = [0x02, (byte)msg.Obd2Mode, pidByte, 0x00, 0x00, 0x00, 0x00, 0x00],
                    IsExtendedFrame = false
                };
                await _canInterface.WriteAsync(req, ct);
                
                // Give the ECU 20ms to respond on the bus before polling the next PID
                await Task.Delay(20, ct);
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] OBD2 Poll error for {msg.MessageType}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Tests the frame against every catalog message and publishes one snapshot per match, so one
    /// frame can yield several snapshots. The built-in raw message without a canId matches every
    /// frame, alongside any specific message.
    /// </summary>
    private async Task ProcessFrameAsync(CanFrame frame)
    {
        Interlocked.Increment(ref _frameSequence);

        foreach (var msg in _catalog.Messages)
        {
            bool isMatch = false;

            if (string.Equals(msg.Mode, "OBD2", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(msg.ResponseCanId) && !string.IsNullOrWhiteSpace(msg.Pid))
                {
                    // Hex ids are parsed on every frame for every message; a malformed id or PID
                    // only keeps its own message from matching.
                    try
                    {
                        // Example: a frame with id 0x7E8 and data 04 41 0C ... matches the default
                        // RPM message, since mode 1 + 0x40 is 0x41 and the PID is 0x0C. Requiring
                        // a length of at least 3 keeps Data[1] and Data[2] in range.
                        uint respId = Convert.ToUInt32(msg.ResponseCanId, 16);
                        byte pid = Convert.ToByte(msg.Pid, 16);
                        byte modeResp = (byte)(msg.Obd2Mode + 0x40); // e.g. Mode 01 + 40 = 41

                        // Response frame bytes: [Length, Mode + 40, PID, Data...]
                        if (frame.Id == respId && frame.Length >= 3 && frame.Data[1] == modeResp && frame.Data[2] == pid)
                        {
                            isMatch = true;
                        }
                    }
                    catch { }
                }
            }
            else if (string.Equals(msg.Mode, "Raw", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(msg.CanId))
                {
                    // With no canId only a BuiltIn message matches, and it then matches every
                    // frame; a raw message without canId that is not built in matches none.
                    isMatch = msg.BuiltIn;
                }
                else
                {
                    // A malformed canId matches no frame.
                    try
                    {
                        uint canId = Convert.ToUInt32(msg.CanId, 16);
                        if (frame.Id == canId) isMatch = true;
                    }
                    catch { }
                }
            }
            else if (string.Equals(msg.Mode, "J1939", StringComparison.OrdinalIgnoreCase))
            {
                // The frame is parsed once for each J1939 message, not once per frame; a null
                // result or a message without a Pgn means no match.
                var j1939 = J1939ProtocolHandler.Parse(frame);
                if (j1939 != null && msg.Pgn.HasValue && j1939.Pgn == msg.Pgn.Value)
                {
                    isMatch = true;
                }
            }

            if (isMatch)
            {
                var values = new List<SourceItemValue>();
                string parentId = msg.MessageType;

                // Build clean parent JSON object dictionary
                var parentFields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                foreach (var field in msg.Fields)
                {
                    object? valObj;
                    // Reserved field names are filled from the frame itself, whatever the catalog
                    // says about bits. timestamp is round-trip ISO 8601, canId is 0x plus unpadded
                    // uppercase hex, length is the byte count, seqNo comes from _frameSequence,
                    // and data or raw is the hex payload. Other fields are decoded by mode, and
                    // J1939 and raw both go through DecodeRaw.
                    if (string.Equals(field.Name, "timestamp", StringComparison.OrdinalIgnoreCase)) valObj = frame.Timestamp.ToString("O");
                    else if (string.Equals(field.Name, "canId", StringComparison.OrdinalIgnoreCase)) valObj = $"0x{frame.Id:X}";
                    else if (string.Equals(field.Name, "length", StringComparison.OrdinalIgnoreCase)) valObj = frame.Length;
                    else if (string.Equals(field.Name, "seqNo", StringComparison.OrdinalIgnoreCase)) valObj = _frameSequence;
                    else if (string.Equals(field.Name, "data", StringComparison.OrdinalIgnoreCase) || string.Equals(field.Name, "raw", StringComparison.OrdinalIgnoreCase)) valObj = frame.DataHex;
                    else
                    {
                        valObj = string.Equals(msg.Mode, "OBD2", StringComparison.OrdinalIgnoreCase)
                            ? CanBusFrameDecoder.DecodeObd2(frame, field)
                            : CanBusFrameDecoder.DecodeRaw(frame, field);
                    }

                    // A field that decodes to null is left out of both the parent JSON and the
                    // per-field items.
                    if (valObj != null)
                    {
                        // 1. Add clean key-value to structural parent JSON
                        parentFields[field.Name] = valObj;

                        // 2. Also emit separate "notif:" child item for granular change notifications on individual signals
                        values.Add(new SourceItemValue
                        {
                            ItemId = $"notif:EVENT:{msg.MessageType}:{field.Name}",
                            Value = SourceValueData.FromObject(valObj),
                            Timestamp = frame.Timestamp
                        });
                    }
                }

                // Add clean Structured JSON parent row
                values.Add(new SourceItemValue
                {
                    ItemId = parentId,
                    Value = SourceValueData.FromJson(JsonSerializer.Serialize(parentFields)),
                    Timestamp = frame.Timestamp
                });

                // Standard metadata
                values.Add(new SourceItemValue
                {
                    ItemId = "notif:_meta:subscriptionType",
                    Value = SourceValueData.FromObject(msg.MessageType),
                    Timestamp = frame.Timestamp
                });
                values.Add(new SourceItemValue
                {
                    ItemId = "notif:_meta:family",
                    Value = SourceValueData.FromObject("EVENT"),
                    Timestamp = frame.Timestamp
                });

                // FullSnapshot is false, so the snapshot carries only this message's items.
                await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                {
                    SourceId = SourceId,
                    Timestamp = frame.Timestamp,
                    FullSnapshot = false,
                    Values = values
                });
            }
        }
    }

    /// <summary>
    /// Keeps the connection state and the _meta:connected item in step; called on connect, on
    /// interface errors and on stop.
    /// </summary>
    private async Task UpdateConnectivityAsync(bool connected, string message)
    {
        await SetConnectionStateAsync(connected ? SourceConnectionState.Connected : SourceConnectionState.Disconnected, message);

        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = false,
            Values = new List<SourceItemValue>
            {
                new SourceItemValue
                {
                    ItemId = MetaConnectedItemId,
                    Value = SourceValueData.FromBool(connected),
                    Timestamp = DateTimeOffset.UtcNow
                }
            }
        });
    }

    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // A forced browse reloads the catalog from CatalogPath, replacing the list and the map
        // that the supervisor and writes read.
        if (forceRefresh)
        {
            LoadCatalog();
        }

        var items = new List<SourceItemDescriptor>();
        // The loader's descriptors come first, followed by three fixed items: the connection
        // status value and the two commands.
        items.AddRange(_catalog.Descriptors);

        items.Add(new SourceItemDescriptor
        {
            Id = MetaConnectedItemId,
            DisplayName = "Connection Status",
            Kind = SourceItemKind.Value,
            Access = SourceItemAccess.Read,
            ValueType = SourceValueType.Bool,
            IsBrowsable = true
        });

        items.Add(new SourceItemDescriptor
        {
            Id = CmdSendRawId,
            DisplayName = "Send Raw CAN Frame",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Execute,
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new SourceCommandParameterDescriptor { Name="canId", DisplayName="CAN ID (hex)", ValueType=SourceValueType.String, Required=true },
                new SourceCommandParameterDescriptor { Name="data", DisplayName="Payload (hex)", ValueType=SourceValueType.String, Required=true },
                new SourceCommandParameterDescriptor { Name="isExtended", DisplayName="Extended Frame", ValueType=SourceValueType.Bool, Required=false }
            }
        });

        items.Add(new SourceItemDescriptor
        {
            Id = CmdSendSignalId,
            DisplayName = "Send Signal",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.Execute,
            Parameters = new List<SourceCommandParameterDescriptor>
            {
                new SourceCommandParameterDescriptor
                {
                    // The choices are built from _messagesById at browse time and list writable
                    // messages only, each as SignalIdPrefix plus MessageType; a later reload shows
                    // up only at the next browse.
                    Name="signalId",
                    DisplayName="Signal",
                    ValueType=SourceValueType.String,
                    Required=true,
                    AllowedValues = _messagesById.Values.Where(m => m.Writable).Select(m => $"{SignalIdPrefix}{m.MessageType}").ToList()
                },
                new SourceCommandParameterDescriptor { Name="value", DisplayName="Value", ValueType=SourceValueType.String, Required=true }
            }
        });

        return Task.FromResult(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            Items = items
        });
    }

    /// <summary>
    /// Encodes a JSON object of field name to number into an 8-byte frame for the message named by
    /// ItemId. Only writable fields present in the object are encoded, and absent ones keep zero
    /// bits, so {} sends eight zero bytes. A value that is not a number makes GetDouble throw,
    /// which is reported as a write failure.
    /// </summary>
    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        if (_canInterface == null || !_canInterface.IsOpen) return new SourceWriteResult { Success = false, Error = "Port is not open." };

        if (!_messagesById.TryGetValue(request.ItemId, out var msgDef) || !msgDef.Writable)
            return new SourceWriteResult { Success = false, Error = $"Message '{request.ItemId}' not found or not writable." };

        try
        {
            // A null JsonValue is read as an empty object; a JSON null literal deserialises to
            // null and is refused on the next line.
            var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(request.Value.JsonValue ?? "{}");
            if (fields == null) return new SourceWriteResult { Success = false, Error = "Invalid JSON payload." };

            byte[] frameBytes = new byte[8];
            foreach (var field in msgDef.Fields.Where(f => f.Writable))
            {
                if (fields.TryGetValue(field.Name, out var val))
                {
                    double physicalValue = val.GetDouble();
                    CanBusFrameEncoder.EncodeRaw(frameBytes, physicalValue, field);
                }
            }

            // Always sent as a standard frame with 8 bytes; a message with no canId is reported as
            // a write error.
            var frame = new CanFrame { Id = ParseCanId(msgDef), Data = frameBytes };
            await _canInterface.WriteAsync(frame, ct);
            return new SourceWriteResult { Success = true };
        }
        catch (Exception ex)
        {
            return new SourceWriteResult { Success = false, Error = "Failed to write signal: " + ex.Message };
        }
    }

    /// <summary>
    /// Runs the two commands offered by OnBrowseCatalogAsync; any exception from parsing, lookup or
    /// the write comes back as a failed result instead of being thrown.
    /// </summary>
    protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
    {
        if (_canInterface == null || !_canInterface.IsOpen) return new SourceCommandResult { Success = false, Error = "Port is not open." };

        try
        {
            if (request.ItemId == CmdSendRawId)
            {
                string canIdHex = request.Parameters["canId"].StringValue ?? "0";
                string dataHex = (request.Parameters["data"].StringValue ?? "").Replace(" ", "");
                bool isExt = request.Parameters.GetValueOrDefault("isExtended")?.BoolValue ?? false;

                // Spaces were removed above, and each even offset then starts a two-digit hex
                // byte, so "DE AD BE EF" gives the four bytes 0xDE, 0xAD, 0xBE and 0xEF. An odd
                // number of digits makes the last Substring throw, and no frame is sent.
                byte[] data = Enumerable.Range(0, dataHex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(dataHex.Substring(x, 2), 16)).ToArray();
                
                // A null canId string defaults to "0", which gives frame id 0.
                await _canInterface.WriteAsync(new CanFrame { Id = Convert.ToUInt32(canIdHex, 16), Data = data, IsExtendedFrame = isExt }, ct);
                return new SourceCommandResult { Success = true, Message = "Raw frame sent." };
            }
            else if (request.ItemId == CmdSendSignalId)
            {
                string signalId = request.Parameters["signalId"].StringValue ?? "";
                string valStr = request.Parameters["value"].StringValue ?? "";

                // The prefix is optional, so can:msg:Raw and Raw name the same message.
                if (signalId.StartsWith(SignalIdPrefix, StringComparison.Ordinal))
                    signalId = signalId.Substring(SignalIdPrefix.Length);

                if (!_messagesById.TryGetValue(signalId, out var msgDef) || !msgDef.Writable)
                    return new SourceCommandResult { Success = false, Error = "Invalid or read-only signal." };

                // Only the first writable field typed Double receives the value; the rest of the
                // frame stays zero.
                var targetField = msgDef.Fields.FirstOrDefault(f => f.Writable && f.ValueType.Equals("Double", StringComparison.OrdinalIgnoreCase));
                if (targetField == null) return new SourceCommandResult { Success = false, Error = "No writable numeric field found." };

                // Parsed with the invariant culture, so the decimal separator is '.' whatever the
                // host locale.
                if (double.TryParse(valStr, CultureInfo.InvariantCulture, out double physicalValue))
                {
                    byte[] frameBytes = new byte[8];
                    CanBusFrameEncoder.EncodeRaw(frameBytes, physicalValue, targetField);
                    await _canInterface.WriteAsync(new CanFrame { Id = ParseCanId(msgDef), Data = frameBytes }, ct);
                    return new SourceCommandResult { Success = true, Message = "Signal frame sent." };
                }
                return new SourceCommandResult { Success = false, Error = "Invalid numeric value." };
            }

            return new SourceCommandResult { Success = false, Error = "Unknown command." };
        }
        catch (Exception ex)
        {
            return new SourceCommandResult { Success = false, Error = "Execute failed: " + ex.Message };
        }
    }

    protected override async Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // An interface the supervisor holds open answers for itself; otherwise one is opened and
        // closed again, so an absent device fails the test with the reason.
        if (_canInterface?.IsOpen == true) return new SourceTestResult { Success = true };

        try
        {
            // await using disposes the probe even when open or close throws.
            await using var probe = CreateInterface();
            await probe.OpenAsync(ct);
            await probe.CloseAsync(ct);
            return new SourceTestResult { Success = true };
        }
        catch (Exception ex)
        {
            return new SourceTestResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Only the connection item is refreshed, and signal items change only through received frames.
    /// With itemIds null the snapshot is marked full yet holds just that one item; a list without
    /// the meta id yields an empty snapshot.
    /// </summary>
    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct)
    {
        var values = new List<SourceItemValue>();
        bool connected = _canInterface?.IsOpen ?? false;

        if (itemIds == null || itemIds.Contains(MetaConnectedItemId))
        {
            values.Add(new SourceItemValue
            {
                ItemId = MetaConnectedItemId,
                Value = SourceValueData.FromBool(connected),
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        return Task.FromResult(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = itemIds == null,
            Values = values
        });
    }
}

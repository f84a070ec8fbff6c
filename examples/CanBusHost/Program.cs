// Example host: does the part of the application that loads the plug-in, and no more. It creates
// the CAN bus source adapter, starts it, prints what it publishes and runs commands typed on
// standard input.
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;
using ElviZo.Logging;
using TalmeDor.Sources.CanBus;

// An adapter type given as the first argument is matched ignoring case, and a name that is not a
// CanAdapterType member makes Enum.Parse throw before anything starts. With no arguments the
// virtual bus is used.
var adapterType = args.Length > 0 ? Enum.Parse<CanAdapterType>(args[0], ignoreCase: true) : CanAdapterType.Virtual;
// The handle is passed through as typed, so its form depends on the adapter type, such as a bus
// name for Virtual or host:port for TcpBridge.
var deviceHandle = args.Length > 1 ? args[1] : "VirtualBus1";

// The codec turns the options into a generic SourceDto, and Name is set afterwards on that result.
var source = CanBusSourceSettingsCodec.Encode(new CanBusSourceOptions { AdapterType = adapterType, DeviceHandle = deviceHandle });
source.Name = "Example CAN bus";

// As CanBusPluginDefinition.CreateAdapterFactory does, with the logger the host hands in.
var adapter = new CanBusSourceAdapterFactory(new ConsoleAviLogger()).Create(source);
// Both handlers are attached before StartAsync so that the first states and values it raises are
// printed.
adapter.ConnectionStateChanged += (state, message, _) => Console.WriteLine($"[{state}] {message}");
adapter.ValuesPublished += snapshot => PrintValues(snapshot);

await adapter.StartAsync();
await PrintCatalogAsync(forceRefresh: false);

// ReadLine returns null at end of input. That ends the loop and falls through to the StopAsync
// below it.
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    switch (parts[0])
    {
        // The when guard sends a bare exec with no item id to the usage text.
        case "exec" when parts.Length > 1:
            var request = new SourceCommandRequest { ItemId = parts[1] };
            // Each token is split at its first '=' only, so a value may itself contain '='. A
            // token with no '=' is skipped.
            foreach (var pair in parts.Skip(2).Select(p => p.Split('=', 2)).Where(p => p.Length == 2))
            {
                // Only isExtended is sent as a bool, and bool.Parse throws on anything but true or
                // false. Every other value goes as a string.
                request.Parameters[pair[0]] = pair[0] == "isExtended"
                    ? SourceValueData.FromBool(bool.Parse(pair[1]))
                    : SourceValueData.FromObject(pair[1]);
            }
            var executed = await adapter.ExecuteAsync(request);
            Console.WriteLine(executed.Success ? $"ok: {executed.Message}" : $"error: {executed.Error}");
            break;
        // The guard ensures an item id and at least one JSON token, so the three-way split of the
        // line has a third part.
        case "write" when parts.Length > 2:
            // The JSON is the rest of the line, spaces included.
            var json = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries)[2];
            var written = await adapter.WriteAsync(new SourceWriteRequest { ItemId = parts[1], Value = SourceValueData.FromJson(json) });
            Console.WriteLine(written.Success ? "ok" : $"error: {written.Error}");
            break;
        case "browse":
            await PrintCatalogAsync(forceRefresh: true);
            break;
        case "refresh":
            // Null asks for every item. This snapshot is printed here, apart from anything
            // ValuesPublished prints.
            PrintValues(await adapter.RefreshValuesAsync(null));
            break;
        case "test":
            var tested = await adapter.TestConnectionAsync();
            Console.WriteLine(tested.Success ? "ok" : $"error: {tested.Error}");
            break;
        // quit returns from the top-level code, so the StopAsync after the loop runs only when
        // input ends.
        case "quit":
            await adapter.StopAsync();
            return;
        default:
            Console.WriteLine("commands: exec <itemId> name=value ..., write <itemId> <json>, browse, refresh, test, quit");
            break;
    }
}

await adapter.StopAsync();

async Task PrintCatalogAsync(bool forceRefresh)
{
    var catalog = await adapter.BrowseCatalogAsync(forceRefresh);
    Console.WriteLine("catalog: " + string.Join(", ", catalog.Items.Select(i => i.Id)));
}

static void PrintValues(SourceValuesSnapshot snapshot)
{
    foreach (var value in snapshot.Values)
    {
        var data = value.Value;
        // The first non-null slot is shown: string, then JSON, then bool. A value with none prints
        // nothing after '='.
        Console.WriteLine($"{value.ItemId} = {data.StringValue ?? data.JsonValue ?? data.BoolValue?.ToString()}");
    }
}

/// <summary>
/// The host's logger, written to the console.
/// </summary>
sealed class ConsoleAviLogger(string region = "") : IAviLogger
{
    /// <summary>
    /// ForRegion replaces the region rather than appending to it.
    /// </summary>
    public IAviLogger ForRegion(string region) => new ConsoleAviLogger(region);
    public void Info(string message) => Console.WriteLine($"INFO  {region} {message}");
    public void Debug(string message) => Console.WriteLine($"DEBUG {region} {message}");
    public void Error(string message) => Console.WriteLine($"ERROR {region} {message}");
}

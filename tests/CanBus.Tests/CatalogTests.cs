/*
 * Checks CanBusCatalogLoader and DbcParser against files written to a temporary directory. A JSON
 * catalog and a DBC file placed beside it load together: the built-in Raw message first, then the
 * JSON messages, then the DBC messages. Broken JSON is skipped without stopping the DBC, and each
 * DBC signal line yields start bit, length, byte order, sign, factor, offset and unit.
 */
using TalmeDor.Sources.CanBus;

namespace CanBus.Tests;

public class CatalogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, which
    /// Dispose removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("canbus-catalog").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private const string Dbc = """
        VERSION ""

        BO_ 2566844926 EEC1: 8 Engine
         SG_ Temp : 0|8@1- (1,-40) [-40|87] "C" Vector__XXX
         SG_ Speed : 8|16@1+ (0.125,0) [0|8031.875] "rpm" Vector__XXX
        """;

    private const string Json = """
        { "messages": [ { "messageType": "Lamp", "displayName": "Lamp Control", "mode": "Raw", "canId": "0x300", "writable": true,
          "fields": [ { "name": "level", "valueType": "Int", "startBit": 0, "length": 8, "writable": true },
                      { "name": "fault", "valueType": "Bool", "startBit": 8, "length": 1 } ] } ] }
        """;

    [Fact]
    public void JsonAndDbcLoadTogetherWithRawFirst()
    {
        File.WriteAllText(Path.Combine(_dir, "catalog.json"), Json);
        File.WriteAllText(Path.Combine(_dir, "truck.dbc"), Dbc);

        var result = CanBusCatalogLoader.Load(Path.Combine(_dir, "catalog.json"));

        // DBC messages are named from the file name, the message name and the hex id.
        Assert.Equal(["Raw", "Lamp", "truck_EEC1_0x18FEF1FE"], result.Messages.Select(m => m.MessageType));
        Assert.Equal("Raw", result.Descriptors[0].Id);
        // The fault field is not writable, so it becomes an event item under Lamp. The writable
        // level field becomes Lamp's only parameter.
        Assert.Contains(result.Descriptors, d => d.Id == "notif:EVENT:Lamp:fault" && d.ParentId == "Lamp");
        var lamp = result.Descriptors.Single(d => d.Id == "Lamp");
        Assert.Equal(["level"], lamp.Parameters.Select(p => p.Name));
        Assert.Equal("level:int", lamp.Metadata["graph.writeFields"]);
    }

    [Fact]
    public void MalformedJsonIsSkippedAndDbcStillLoads()
    {
        File.WriteAllText(Path.Combine(_dir, "catalog.json"), "{ \"messages\": [ oops");
        File.WriteAllText(Path.Combine(_dir, "truck.dbc"), Dbc);

        var result = CanBusCatalogLoader.Load(Path.Combine(_dir, "catalog.json"));

        // The broken catalog.json contributes nothing, yet Raw and the DBC message remain.
        Assert.Equal(["Raw", "truck_EEC1_0x18FEF1FE"], result.Messages.Select(m => m.MessageType));
    }

    [Fact]
    public void DbcParsesExtendedIdAndSignedAndUnsignedSignals()
    {
        var path = Path.Combine(_dir, "truck.dbc");
        File.WriteAllText(path, Dbc);

        var message = Assert.Single(DbcParser.Parse(path));

        Assert.Equal("0x18FEF1FE", message.CanId);
        var temp = message.Fields[0];
        Assert.True(temp.IsSigned);
        Assert.Equal((0, 8, 1.0, -40.0), (temp.StartBit!.Value, temp.Length!.Value, temp.Factor, temp.Offset));
        var speed = message.Fields[1];
        Assert.False(speed.IsSigned);
        Assert.False(speed.IsMotorola);
        Assert.Equal((8, 16, 0.125, "rpm"), (speed.StartBit!.Value, speed.Length!.Value, speed.Factor, speed.Unit));
    }
}

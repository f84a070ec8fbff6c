/*
 * Reads a DBC text file line by line and builds one catalog message per BO_ line, attaching each
 * later SG_ line to the message read most recently. Each message gets a type name built from the
 * file name, message name and hex ID, and every message and signal is marked writable. A missing
 * file gives an empty list, while a number too large for its type makes Parse throw.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ElviZo.Contracts.Sources.CanBus;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// Simple DBC file parser.
/// Parses BO_ (message) and SG_ (signal) lines and converts them into <see cref="CanBusCatalogMessage"/>.
/// </summary>
public static class DbcParser
{
    /// <summary>
    /// Group 1 is the decimal ID and group 2 the message name; the line must start with BO_ and one
    /// space.
    /// </summary>
    private static readonly Regex MsgRegex = new(@"^BO_ (\d+) (\w+): (\d+) (\w+)", RegexOptions.Compiled);
    /// <summary>
    /// After the signal name (group 1) an optional multiplexer marker is skipped, then groups 2 to
    /// 10 hold start bit, length, byte order, sign, factor, offset, minimum, maximum and unit. A
    /// value written with an exponent or a plus sign does not match, so that line is skipped.
    /// </summary>
    private static readonly Regex SigRegex = new(@"^\s+SG_\s+(\w+)\s*(?:[mM]\d*\s*)?:\s*(\d+)\|(\d+)@(\d+)([\+\-])\s*\(([\d\.\-]+),([\d\.\-]+)\)\s*\[([\d\.\-]+)\|([\d\.\-]+)\]\s*""(.*)""\s*(.*)", RegexOptions.Compiled);

    public static List<CanBusCatalogMessage> Parse(string filePath)
    {
        var messages = new List<CanBusCatalogMessage>();
        if (!File.Exists(filePath)) return messages;

        var sourceFileName = Path.GetFileName(filePath);
        CanBusCatalogMessage? currentMsg = null;

        foreach (var line in File.ReadLines(filePath))
        {
            var msgMatch = MsgRegex.Match(line);
            if (msgMatch.Success)
            {
                uint rawId = uint.Parse(msgMatch.Groups[1].Value);
                // Bit 31 of the raw ID flags an extended frame and is masked off; 2147484672 is
                // 0x80000400, which gives CAN ID 0x400.
                bool isExtended = (rawId & 0x80000000) != 0;
                uint canId = rawId & 0x7FFFFFFF;
                string msgName = msgMatch.Groups[2].Value;

                // For file car.dbc, message Engine and ID 0x400 this gives car_Engine_0x400.
                var typeName = $"{Path.GetFileNameWithoutExtension(sourceFileName)}_{msgName}_0x{canId:X}";

                currentMsg = new CanBusCatalogMessage
                {
                    MessageType = typeName,
                    DisplayName = msgName,
                    Category = $"DBC: {sourceFileName}",
                    Mode = "Raw",
                    CanId = $"0x{canId:X}",
                    Writable = true,
                    Fields = new List<CanBusCatalogField>()
                };
                messages.Add(currentMsg);
            }
            else
            {
                var sigMatch = SigRegex.Match(line);
                // Signal lines before the first BO_ have no message yet and are dropped.
                if (sigMatch.Success && currentMsg != null)
                {
                    string sigName = sigMatch.Groups[1].Value;
                    int startBit = int.Parse(sigMatch.Groups[2].Value);
                    int size = int.Parse(sigMatch.Groups[3].Value);
                    int byteOrder = int.Parse(sigMatch.Groups[4].Value);
                    string signInfo = sigMatch.Groups[5].Value;
                    // The invariant culture makes 0.1 parse the same way under any locale.
                    double factor = double.Parse(sigMatch.Groups[6].Value, CultureInfo.InvariantCulture);
                    double offset = double.Parse(sigMatch.Groups[7].Value, CultureInfo.InvariantCulture);
                    string unit = sigMatch.Groups[10].Value;

                    currentMsg.Fields.Add(new CanBusCatalogField
                    {
                        Name = sigName,
                        DisplayName = sigName,
                        ValueType = "Double",
                        Unit = unit,
                        StartBit = startBit,
                        Length = size,
                        Factor = factor,
                        Offset = offset,
                        IsMotorola = byteOrder == 0, // 0 = Big endian (Motorola), 1 = Little endian (Intel)
                        IsSigned = signInfo == "-",
                        Writable = true
                    });
                }
            }
        }

        return messages;
    }
}

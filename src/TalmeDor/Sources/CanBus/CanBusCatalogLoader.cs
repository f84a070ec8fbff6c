/*
 * Builds the CAN message catalog from a JSON catalog file plus every .dbc file in that file's
 * directory, then turns each message into source item descriptors. Each input is read on its own,
 * and a failure in one is swallowed, so a bad catalog or .dbc file only drops its own messages. A
 * built-in Raw message is added only when at least one message was loaded. With nothing loaded,
 * both result lists come back empty. Each message yields one browsable message-level descriptor
 * followed by one hidden descriptor per field, linked back through ParentId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.CanBus;

namespace TalmeDor.Sources.CanBus;

public sealed class CanBusCatalogLoader
{
    public static LoadResult Load(string catalogPath)
    {
        var result = new LoadResult();

        // 1. Load from structured Catalog JSON
        if (!string.IsNullOrWhiteSpace(catalogPath) && File.Exists(catalogPath))
        {
            try
            {
                var json = File.ReadAllText(catalogPath);
                // Case-insensitive matching lets keys such as "Messages" or "MESSAGES" bind, in
                // addition to the "messages" name declared on CatalogWrapper.
                var wrapper = JsonSerializer.Deserialize<CatalogWrapper>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (wrapper?.Messages != null)
                {
                    result.Messages.AddRange(wrapper.Messages);
                }
            }
            catch { /* ignore malformed catalog */ }
        }

        // 2. Load and parse any .dbc files in the same directory
        var dir = Path.GetDirectoryName(catalogPath);
        // A null catalogPath gives a null directory here, so the .dbc scan is skipped.
        if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
        {
            // One failing .dbc file is skipped, so the files after it still load.
            try
            {
                // The extension is checked case-insensitively, so both "a.DBC" and "a.dbc" are
                // parsed.
                var dbcFiles = Directory.GetFiles(dir, "*.*").Where(f => f.EndsWith(".dbc", StringComparison.OrdinalIgnoreCase));
                foreach (var f in dbcFiles)
                {
                    try
                    {
                        var dbcMessages = DbcParser.Parse(f);
                        result.Messages.AddRange(dbcMessages);
                    }
                    catch { /* ignore malformed .dbc file */ }
                }
            }
            catch { /* ignore directory access errors */ }
        }

        // 3. Add built-in Raw CAN Frame message
        if (result.Messages.Count > 0)
        {
            // A catalog or .dbc message already named "Raw" in any letter case is kept, and the
            // built-in one is not added.
            if (!result.Messages.Any(m => string.Equals(m.MessageType, "Raw", StringComparison.OrdinalIgnoreCase)))
            {
                var rawMessage = new CanBusCatalogMessage
                {
                    MessageType = "Raw",
                    DisplayName = "Raw CAN Frame",
                    Category = "Built-in",
                    Mode = "Raw",
                    BuiltIn = true,
                    Writable = true,
                    Fields =
                    [
                        new CanBusCatalogField { Name = "canId", DisplayName = "CAN ID", ValueType = "String", Writable = false },
                        new CanBusCatalogField { Name = "data", DisplayName = "Raw Data (hex)", ValueType = "String", Writable = false },
                        new CanBusCatalogField { Name = "length", DisplayName = "Data Length", ValueType = "Int32", Writable = false },
                        new CanBusCatalogField { Name = "seqNo", DisplayName = "Sequence Number", ValueType = "Int64", Writable = false },
                        new CanBusCatalogField { Name = "timestamp", DisplayName = "Timestamp", ValueType = "String", Writable = false }
                    ]
                };
                // Index 0 puts the Raw message first, so its descriptors also come first.
                result.Messages.Insert(0, rawMessage);
            }

            // Descriptors are built only after Raw is inserted, so Raw gets descriptors like every
            // other message.
            foreach (var msg in result.Messages)
            {
                result.Descriptors.AddRange(BuildDescriptors(msg));
            }
        }

        return result;
    }

    private static IEnumerable<SourceItemDescriptor> BuildDescriptors(CanBusCatalogMessage msg)
    {
        var items = new List<SourceItemDescriptor>();
        // A writable message is exposed for both read and write; otherwise it is read-only.
        var access = msg.Writable ? SourceItemAccess.Both : SourceItemAccess.Read;

        var msgId = msg.MessageType;

        // Entries are joined with ";", each "name:type", e.g. "rpm:double;gear:int".
        var semicolonSeparatedFields = string.Join(";", msg.Fields.Select(f => f.Name + ":" + MapValueType(f.ValueType).ToString().ToLowerInvariant()));
        // Field writability is checked separately from message writability, and write parameters
        // need both.
        var writableFields = msg.Fields.Where(f => f.Writable).ToList();
        var semicolonSeparatedWritableFields = string.Join(";", writableFields.Select(f => f.Name + ":" + MapValueType(f.ValueType).ToString().ToLowerInvariant()));

        // The message item's Id is the MessageType itself, which the field items below use as
        // their ParentId. Null CanId, Mode and Pid are stored as empty strings.
        var msgItem = new SourceItemDescriptor
        {
            Id = msgId,
            DisplayName = msg.DisplayName,
            Category = msg.Category,
            Kind = SourceItemKind.Event,
            Access = access,
            ValueType = SourceValueType.Json,
            IsBrowsable = true,
            SupportsMonitoring = true,
            Metadata = new Dictionary<string, string>
            {
                ["can.writable"] = msg.Writable.ToString().ToLowerInvariant(),
                ["can.canId"] = msg.CanId ?? "",
                ["can.mode"] = msg.Mode ?? "",
                ["can.pid"] = msg.Pid ?? "",
                ["graph.fields"] = semicolonSeparatedFields,
                ["event.family"] = "EVENT",
                ["event.type"] = msg.MessageType
            }
        };

        // The built-in Raw message is Writable, but all of its fields are not, so it gets no
        // "graph.writeFields" entry and no Parameters.
        if (msg.Writable && writableFields.Count > 0)
        {
            msgItem.Metadata["graph.writeFields"] = semicolonSeparatedWritableFields;
            // Every parameter is Required. A blank DisplayName falls back to the field name.
            msgItem.Parameters = writableFields.Select(f => new SourceCommandParameterDescriptor
            {
                Name = f.Name,
                DisplayName = string.IsNullOrWhiteSpace(f.DisplayName) ? f.Name : f.DisplayName,
                ValueType = MapValueType(f.ValueType),
                Required = true
            }).ToList();
        }

        items.Add(msgItem);

        // Field-level descriptors
        foreach (var field in msg.Fields)
        {
            var fAccess = field.Writable ? SourceItemAccess.Both : SourceItemAccess.Read;
            // For the Raw message's "canId" field, the Id is "notif:EVENT:Raw:canId" and the
            // ParentId is "Raw". Only the message item is browsable.
            var fieldItem = new SourceItemDescriptor
            {
                Id = "notif:EVENT:" + msg.MessageType + ":" + field.Name,
                ParentId = msgId,
                DisplayName = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName,
                Category = msg.Category,
                Kind = SourceItemKind.Event,
                Access = fAccess,
                ValueType = MapValueType(field.ValueType),
                Unit = field.Unit,
                IsBrowsable = false,
                SupportsMonitoring = true
            };
            items.Add(fieldItem);
        }
        
        return items;
    }

    /// <summary>
    /// Matching ignores case, so "Int32" maps to Int. Null and unrecognised names such as "float"
    /// map to String.
    /// </summary>
    private static SourceValueType MapValueType(string? typeName)
    {
        return typeName?.ToLowerInvariant() switch
        {
            "double" => SourceValueType.Double,
            "int" or "int32" => SourceValueType.Int,
            "long" or "int64" => SourceValueType.Long,
            "bool" or "boolean" => SourceValueType.Bool,
            "string" => SourceValueType.String,
            "json" => SourceValueType.Json,
            _ => SourceValueType.String
        };
    }

    /// <summary>
    /// Matches a catalog JSON of the form {"messages":[...]}.
    /// </summary>
    private sealed class CatalogWrapper
    {
        [JsonPropertyName("messages")]
        public List<CanBusCatalogMessage> Messages { get; set; } = [];
    }

    public sealed class LoadResult
    {
        public List<CanBusCatalogMessage> Messages { get; set; } = [];
        public List<SourceItemDescriptor> Descriptors { get; set; } = [];
    }
}

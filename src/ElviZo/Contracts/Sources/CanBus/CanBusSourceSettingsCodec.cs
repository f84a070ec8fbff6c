/*
 * Converts CanBusSourceOptions to and from the string settings dictionary of a SourceDto, using
 * fixed "canbus."-prefixed keys. Decode first rejects a DTO of any other source type, then starts
 * from default options. It overwrites each option only when its key is present and its value
 * parses, and raises the three interval settings to fixed minimums. Encode writes every key,
 * stamps the source type that Decode checks for, and reuses a passed DTO so that its other
 * settings entries survive. Values round-trip as text through ToString and the matching TryParse.
 */
using System;

namespace ElviZo.Contracts.Sources.CanBus;

/// <summary>
/// Converts CAN-Bus typed settings to/from string-dict SourceDto settings.
/// </summary>
public static class CanBusSourceSettingsCodec
{
    /// <summary>
    /// Decode and Encode share these keys, so renaming one orphans values already stored under the
    /// old key.
    /// </summary>
    private const string KeyAdapterType    = "canbus.adapterType";
    private const string KeyDeviceHandle   = "canbus.deviceHandle";
    private const string KeyBitrateKbps    = "canbus.bitrateKbps";
    private const string KeyBitrateAutoDetect = "canbus.bitrateAutoDetect";
    private const string KeyCatalogPath    = "canbus.catalogPath";
    private const string KeyPollIntervalMs = "canbus.pollIntervalMs";
    private const string KeyResponseTimeoutMs = "canbus.responseTimeoutMs";
    private const string KeyReconnectMs    = "canbus.reconnectIntervalMs";
    private const string KeyNotes          = "canbus.notes";

    public static CanBusSourceOptions Decode(SourceDto source)
    {
        // The comparison ignores case, so a differently cased type still decodes; any other type
        // throws rather than falling back to defaults.
        if (!string.Equals(source.SourceType, "norrelio.plugin.canbus", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Expected 'norrelio.plugin.canbus', got {source.SourceType}.");

        var s = source.Settings;
        var opts = new CanBusSourceOptions();

        // Enum.TryParse is case-sensitive here, which matches the names Encode writes through
        // ToString; an unrecognised value keeps the default adapter.
        if (s.TryGetValue(KeyAdapterType, out var adapterRaw) &&
            Enum.TryParse<CanAdapterType>(adapterRaw, out var adapter))
            opts.AdapterType = adapter;

        // A blank or whitespace-only handle is ignored, so the default handle stays.
        if (s.TryGetValue(KeyDeviceHandle, out var handle) && !string.IsNullOrWhiteSpace(handle))
            opts.DeviceHandle = handle;

        // The bitrate has no lower bound, so zero or a negative value passes through as stored.
        if (s.TryGetValue(KeyBitrateKbps, out var br) && int.TryParse(br, out var bkbps))
            opts.BitrateKbps = bkbps;

        if (s.TryGetValue(KeyBitrateAutoDetect, out var autoDetectRaw) && bool.TryParse(autoDetectRaw, out var autoDetect))
            opts.BitrateAutoDetect = autoDetect;

        if (s.TryGetValue(KeyCatalogPath, out var catPath) && !string.IsNullOrWhiteSpace(catPath))
            opts.CatalogPath = catPath;

        // A stored "20" becomes 50 here, while "abc" fails TryParse and the default of 250 is
        // kept.
        if (s.TryGetValue(KeyPollIntervalMs, out var poll) && int.TryParse(poll, out var pollMs))
            opts.PollIntervalMs = Math.Max(50, pollMs);

        if (s.TryGetValue(KeyResponseTimeoutMs, out var timeout) && int.TryParse(timeout, out var timeoutMs))
            opts.ResponseTimeoutMs = Math.Max(100, timeoutMs);

        if (s.TryGetValue(KeyReconnectMs, out var recon) && int.TryParse(recon, out var reconMs))
            opts.ReconnectIntervalMs = Math.Max(500, reconMs);

        // Notes are taken exactly as stored, blank values included, unlike the handle and the
        // catalog path.
        if (s.TryGetValue(KeyNotes, out var notes)) opts.Notes = notes;

        return opts;
    }

    /// <summary>
    /// When existing is given, it is changed in place and returned rather than copied. No clamping
    /// happens here, so intervals below Decode's floors are saved as they are and only raised on
    /// the next Decode.
    /// </summary>
    public static SourceDto Encode(CanBusSourceOptions opts, SourceDto? existing = null)
    {
        var dto = existing ?? new SourceDto();
        dto.SourceType = "norrelio.plugin.canbus";

        dto.Settings[KeyAdapterType]    = opts.AdapterType.ToString();
        dto.Settings[KeyDeviceHandle]   = opts.DeviceHandle;
        dto.Settings[KeyBitrateKbps]    = opts.BitrateKbps.ToString();
        // bool.ToString writes "True" or "False", which bool.TryParse reads back regardless of
        // case.
        dto.Settings[KeyBitrateAutoDetect] = opts.BitrateAutoDetect.ToString();
        dto.Settings[KeyCatalogPath]    = opts.CatalogPath;
        dto.Settings[KeyPollIntervalMs] = opts.PollIntervalMs.ToString();
        dto.Settings[KeyResponseTimeoutMs] = opts.ResponseTimeoutMs.ToString();
        dto.Settings[KeyReconnectMs]    = opts.ReconnectIntervalMs.ToString();
        dto.Settings[KeyNotes]          = opts.Notes;

        return dto;
    }
}

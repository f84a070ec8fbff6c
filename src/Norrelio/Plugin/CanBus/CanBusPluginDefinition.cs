/*
 * Registers the CAN bus source type with the plugin host by supplying its type id, an icon read
 * from an embedded resource, a factory for runtime adapters, and an editor view model paired with
 * its view type. Services come from the given provider. A missing logger falls back to the null
 * logger, while a missing IPC client is passed on to the editor as null.
 */
using System;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.CanBus;
using Norrelio.Services.Ipc;
using Norrelio.Views.Editors;

namespace Norrelio.Plugin.CanBus;

public class CanBusPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.canbus";

    /// <summary>
    /// The resource is read anew on each access, since nothing is cached.
    /// </summary>
    public byte[]? SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        var logger = services.GetService(typeof(IAviLogger)) as IAviLogger ?? NullAviLogger.Instance;
        return new CanBusSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipc = services.GetService(typeof(IIpcClient)) as IIpcClient;
        // A new source is seeded with this type id, so the editor starts from its own defaults.
        SourceDto src = source ?? new SourceDto { SourceType = SourceTypeId };
        return new Norrelio.ViewModels.CanBusSourceEditorViewModel(ipc, src);
    }

    public Type EditorViewType => typeof(CanBusSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] GetEmbeddedIconBytes()
    {
        var assembly = GetType().Assembly;
        using var stream = assembly.GetManifestResourceStream("Norrelio.Plugin.CanBus.icon.png");
        // A missing resource yields an empty array rather than null.
        if (stream == null) return Array.Empty<byte>();
        var buf = new byte[stream.Length];
        stream.Read(buf, 0, buf.Length);
        return buf;
    }
}

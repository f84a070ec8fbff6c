using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources.Abstractions;

/// <summary>
/// What the host loads from a source plug-in: its adapter factory, its editor and its icon. It
/// lives here rather than in ElviZo because it hands out an ISourceAdapterFactory.
/// </summary>
public interface ISourcePluginDefinition
{
    string SourceTypeId { get; }
    byte[]? SourceImage { get; }
    ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services);
    object CreateEditorViewModel(IServiceProvider services, SourceDto? source);
    Type EditorViewType { get; }
    PluginRuleIntegration? RuleIntegration { get; }
}

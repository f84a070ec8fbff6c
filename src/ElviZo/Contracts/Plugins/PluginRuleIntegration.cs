namespace ElviZo.Contracts.Plugins;

/// <summary>
/// A plug-in's hooks into the host's rules; a plug-in that has none returns null for it.
/// </summary>
public sealed class PluginRuleIntegration
{
}

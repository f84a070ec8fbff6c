/*
 * Creates CAN Bus source adapters for the single source type string it matches, ignoring case. It
 * hands each adapter the logger given at construction and refuses a null logger there.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.CanBus;

/// <summary>
/// Factory for creating CAN Bus source adapter instances.
/// </summary>
public sealed class CanBusSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public CanBusSourceAdapterFactory(IAviLogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool CanCreate(string sourceType)
    {
        return string.Equals(sourceType, "norrelio.plugin.canbus", StringComparison.OrdinalIgnoreCase);
    }

    public ISourceAdapter Create(SourceDto definition)
    {
        return new CanBusSourceAdapter(definition, _log);
    }
}

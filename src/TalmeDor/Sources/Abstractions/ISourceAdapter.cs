using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources.Abstractions;

/// <summary>
/// All that a host sees of a source adapter: its operations and the two events it raises.
/// </summary>
public interface ISourceAdapter
{
    /// <summary>
    /// Raised with the new state, a message for the user and the error behind it, if any.
    /// </summary>
    event Action<SourceConnectionState, string, Exception?>? ConnectionStateChanged;

    event Action<SourceValuesSnapshot>? ValuesPublished;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    Task<SourceCatalogSnapshot> BrowseCatalogAsync(bool forceRefresh, CancellationToken ct = default);
    /// <summary>
    /// Null item ids ask for every item.
    /// </summary>
    Task<SourceValuesSnapshot> RefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct = default);
    Task<SourceWriteResult> WriteAsync(SourceWriteRequest request, CancellationToken ct = default);
    Task<SourceCommandResult> ExecuteAsync(SourceCommandRequest request, CancellationToken ct = default);
    Task<SourceTestResult> TestConnectionAsync(CancellationToken ct = default);
}

/// <summary>
/// Makes the adapters of one source type.
/// </summary>
public interface ISourceAdapterFactory
{
    bool CanCreate(string sourceType);
    ISourceAdapter Create(SourceDto definition);
}

/*
 * Base for source adapters. A subclass passes its definition and capabilities to the constructor
 * and implements the protected On methods, while callers use the ISourceAdapter members. Because
 * C# lets only the declaring class raise an event, subclasses report state and data through
 * SetConnectionStateAsync and PublishValuesSnapshotAsync, which raise the two events to whatever
 * handlers the host attached.
 */
using ElviZo.Contracts.Sources;

namespace TalmeDor.Sources.Abstractions;

/// <summary>
/// Holds what every adapter shares: its source, its capabilities and its events. Each public
/// operation hands on to the matching On… override.
/// </summary>
public abstract class SourceAdapterBase : ISourceAdapter
{
    /// <summary>
    /// The DTO reference is stored as given, so SourceId and SourceName reflect any later change to
    /// that object.
    /// </summary>
    private readonly SourceDto _definition;

    protected SourceAdapterBase(SourceDto definition, SourceCapabilities capabilities)
    {
        _definition = definition;
        Capabilities = capabilities;
    }

    public Guid SourceId => _definition.Id;
    public string SourceName => _definition.Name;
    /// <summary>
    /// Capabilities are fixed at construction, and the forwarding methods below do not check them.
    /// </summary>
    public SourceCapabilities Capabilities { get; }

    public event Action<SourceConnectionState, string, Exception?>? ConnectionStateChanged;
    public event Action<SourceValuesSnapshot>? ValuesPublished;

    public Task StartAsync(CancellationToken ct = default) => OnStartAsync(ct);
    public Task StopAsync(CancellationToken ct = default) => OnStopAsync(ct);
    public Task<SourceCatalogSnapshot> BrowseCatalogAsync(bool forceRefresh, CancellationToken ct = default) => OnBrowseCatalogAsync(forceRefresh, ct);
    public Task<SourceValuesSnapshot> RefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct = default) => OnRefreshValuesAsync(itemIds, ct);
    public Task<SourceWriteResult> WriteAsync(SourceWriteRequest request, CancellationToken ct = default) => OnWriteAsync(request, ct);
    public Task<SourceCommandResult> ExecuteAsync(SourceCommandRequest request, CancellationToken ct = default) => OnExecuteAsync(request, ct);
    public Task<SourceTestResult> TestConnectionAsync(CancellationToken ct = default) => OnTestConnectionAsync(ct);

    protected abstract Task OnStartAsync(CancellationToken ct);
    protected abstract Task OnStopAsync(CancellationToken ct);
    protected abstract Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct);
    protected abstract Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string>? itemIds, CancellationToken ct);
    protected abstract Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct);
    protected abstract Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct);
    protected abstract Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct);

    /// <summary>
    /// Handlers run synchronously on the calling thread before the completed task is returned, so
    /// an exception from a handler reaches the subclass that reported the state. With no handler
    /// attached, nothing happens.
    /// </summary>
    protected Task SetConnectionStateAsync(SourceConnectionState state, string message, Exception? error = null)
    {
        ConnectionStateChanged?.Invoke(state, message, error);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The same snapshot object reaches every handler in turn, so a handler that alters it alters
    /// what later handlers see.
    /// </summary>
    protected Task PublishValuesSnapshotAsync(SourceValuesSnapshot snapshot)
    {
        ValuesPublished?.Invoke(snapshot);
        return Task.CompletedTask;
    }
}

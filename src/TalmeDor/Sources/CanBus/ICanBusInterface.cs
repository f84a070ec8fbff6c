namespace TalmeDor.Sources.CanBus;

/// <summary>
/// Interface representing a physical/virtual CAN bus connection.
/// </summary>
public interface ICanBusInterface : IAsyncDisposable
{
    /// <summary>
    /// Opens the device connection.
    /// </summary>
    Task OpenAsync(CancellationToken ct);

    /// <summary>
    /// Closes the device connection.
    /// </summary>
    Task CloseAsync(CancellationToken ct);

    /// <summary>
    /// Reads incoming frames from the bus. Returns null if no frame is available in queue.
    /// </summary>
    Task<CanFrame?> ReadAsync(CancellationToken ct);

    /// <summary>
    /// Writes an outgoing frame to the physical bus.
    /// </summary>
    Task WriteAsync(CanFrame frame, CancellationToken ct);

    /// <summary>
    /// Gets whether the device is currently open and connected.
    /// </summary>
    bool IsOpen { get; }
}

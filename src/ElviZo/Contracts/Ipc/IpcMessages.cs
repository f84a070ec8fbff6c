using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Ipc;

/// <summary>
/// Commands that a plug-in's editor sends to the host application.
/// </summary>
public enum IpcCommand
{
    GetAvailableSerialPorts,
    UpsertSource
}

public enum IpcResultCode
{
    Success,
    Failed
}

public sealed class GetAvailableSerialPortsRequest
{
}

public sealed class GetAvailableSerialPortsResponse
{
    public List<string> Ports { get; set; } = new();
}

/// <summary>
/// Creates the source, or replaces the one with the same Id.
/// </summary>
public sealed class UpsertSourceRequest
{
    public SourceDto Source { get; set; } = new();
}

public sealed class IpcRequestEnvelope
{
    public IpcCommand Command { get; set; }
    public object? Payload { get; set; }
    public string? ClientId { get; set; }
}

public sealed class IpcResponseEnvelope
{
    public IpcResultCode Code { get; set; }
    public string? ErrorMessage { get; set; }
}

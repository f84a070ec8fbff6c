using ElviZo.Contracts.Ipc;

namespace Norrelio.Services.Ipc;

/// <summary>
/// The host application's IPC channel. The application that loads the plug-in implements it and
/// hands it in through the IServiceProvider.
/// </summary>
public interface IIpcClient
{
    /// <summary>
    /// Sends a command with its request and returns the payload of the answer, or null when there
    /// is none.
    /// </summary>
    Task<TResponse?> SendForPayloadAsync<TRequest, TResponse>(IpcCommand command, TRequest request);

    Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request);
}

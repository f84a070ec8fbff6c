namespace ElviZo.Contracts.Sources.CanBus;

/// <summary>
/// Adapter types for physical and logical CAN buses.
/// </summary>
public enum CanAdapterType
{
    /// <summary>
    /// Slcan has no implementation among the interfaces here.
    /// </summary>
    PcanUsb,
    Elm327,
    Slcan,
    SocketCan,
    TcpBridge,
    Virtual
}

namespace ElviZo.Contracts.Sources.CanBus;

/// <summary>
/// Adapter types for physical and logical CAN buses.
/// </summary>
public enum CanAdapterType
{
    PcanUsb,
    Elm327,
    /// <summary>
    /// Slcan has no implementation among the interfaces here.
    /// </summary>
    Slcan,
    SocketCan,
    TcpBridge,
    Virtual
}

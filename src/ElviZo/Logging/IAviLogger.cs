namespace ElviZo.Logging;

/// <summary>
/// The host's logger, handed to a plug-in; ForRegion gives one whose lines carry that region.
/// </summary>
public interface IAviLogger
{
    IAviLogger ForRegion(string region);
    void Info(string message);
    void Debug(string message);
    void Error(string message);
}

/// <summary>
/// Logs nothing, for when the host hands in no logger.
/// </summary>
public sealed class NullAviLogger : IAviLogger
{
    public static readonly NullAviLogger Instance = new();

    private NullAviLogger() { }

    public IAviLogger ForRegion(string region) => this;
    public void Info(string message) { }
    public void Debug(string message) { }
    public void Error(string message) { }
}

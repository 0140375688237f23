namespace CommonTools.CSI
{
    /// <summary>
    /// Logger that the caller of DeviceObject hands in through its constructor.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message, LogCat category);
    }
}

namespace CommonTools.CSI
{
    /// <summary>
    /// Category of a log message.
    /// </summary>
    public enum LogCat
    {
        PnPManualInstall
    }
}

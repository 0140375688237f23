namespace IXVEVO.CommonTypes.CSI
{
    /// <summary>
    /// Status returned by the methods of IUSBConnectEngine.
    /// </summary>
    public enum ReturnStatusType
    {
    }
}

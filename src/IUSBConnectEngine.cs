/*
 * Declares the USB connection engine contract: removing USB endpoints, starting and stopping
 * listening for Plug and Play events, raising status, connect and disconnect events, cancelling
 * work, checking whether a supported device is attached, and suppressing or restoring Plug and
 * Play handling.
 */
using System;

using IXVEVO.CommonTypes.CSI;


namespace IXVEVO.ConnectManager.CSI
{
    /// <summary>
    /// Interface declaration of the USB engine
    /// </summary>
    public interface IUSBConnectEngine
    {
        int ThreadTimeoutSeconds { get; set; }

        string CurrentPrinterPortName { get; set; }

        event EventHandler StatusEvent;
        event EventHandler PnPConnectStart;
        event EventHandler PnPConnectComplete;
        event EventHandler PnPDisconnect;

        /// <summary>
        /// Removes all USB end points.
        /// </summary>
        /// <returns></returns>
        ReturnStatusType RemoveAllUSBEndPoints();

        ReturnStatusType RemoveUsbSowIo();

        ReturnStatusType ListenForPnPEvents();

        ReturnStatusType StopListeningForPnPEvents();

        void Cancel();

        bool IsSupportedDeviceConnectedOnUSB();

        ReturnStatusType SuppressPnP();

        ReturnStatusType UnsuppressPnP();
    }
}

/*
 * Wraps Windows SetupAPI and configuration manager calls to enumerate device instances across all
 * setup classes, read their IDs and registry properties, remove them, and check whether Plug and
 * Play installs are pending. GetDevices opens a native device information set, keeps its handle in
 * _devInfoSet, and fills _deviceList with one SP_DEVINFO_DATA per device. GetProperty,
 * GetPropertyConfig and RemoveDevice pass that same handle back to SetupAPI, so GetDevices has to
 * run first and the elements passed in should come from the current set. GetDeviceID and
 * PnPIsRunning don't use the set. Cleanup destroys the set on Dispose and before each new
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Runtime.InteropServices;

namespace IXVEVO.ConnectManager.CSI
{
    /// <summary>
    /// Mirrors the native SP_DEVINFO_DATA layout. Field order and types must match because
    /// instances are passed by reference to native calls.
    /// </summary>
    public struct SP_DEVINFO_DATA
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst; // DEVINST handle
        public UIntPtr Reserved;
    }

//------------------------------------------------------------------
// IDeviceObject
//------------------------------------------------------------------
    public interface IDeviceObject : IDisposable
    {
        /// <summary>
        /// The list filled by the most recent GetDevices call that got a valid set; it is null
        /// until then.
        /// </summary>
        List<SP_DEVINFO_DATA> Devices { get;}

        bool GetDevices(bool onlyLookAtPresentDevices);

        string GetDeviceID(SP_DEVINFO_DATA device);
        
        string GetProperty(SP_DEVINFO_DATA device);

        bool GetPropertyConfig(SP_DEVINFO_DATA devInfo);

        bool PnPIsRunning();

        bool RemoveDevice(SP_DEVINFO_DATA devInfo);
    }

//------------------------------------------------------------------
// DeviceObject
//------------------------------------------------------------------
    public class DeviceObject : IDeviceObject
    {
        /// <summary>
        /// GetPropertyConfig returns true when any config flag bit outside this mask is set.
        /// </summary>
        private const uint CONFIGFLAG_IGNORE_MASK = 0x0003F010;
        private const uint SPDRP_HARDWAREID = 0x00000001; // HardwareID (R/W)
        private const uint SPDRP_CONFIGFLAGS = 0x0000000A; // Config flags (R/W)
        /// <summary>
        /// Two of the return values from CMP_WaitNoPendingInstallEvents that PnPIsRunning tells
        /// apart.
        /// </summary>
        private const uint WAIT_OBJECT_0 = 0x00000000;
        private const uint WAIT_TIMEOUT = 0x00000102;
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        /// <summary>
        /// GetDevices compares the handle returned by SetupDiGetClassDevs against this value, as a
        /// pointer, to detect failure.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Enumeration cursor for SetupDiEnumDeviceInfo. GetDevices and Cleanup reset it to 0.
        /// </summary>
        uint _index = 0;
        /// <summary>
        /// Native device information set owned by this object. Zero means no set is open.
        /// </summary>
        IntPtr _devInfoSet = IntPtr.Zero;
        List<SP_DEVINFO_DATA> _deviceList;
        CommonTools.CSI.ILogger _logger;

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);

        /// <summary>
        /// GetDevices passes a null class GUID and a null enumerator, so with DIGCF_ALLCLASSES the
        /// set covers every setup class.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs([In()] IntPtr ClassGuid, [In(), MarshalAs(UnmanagedType.LPTStr)] string Enumerator, [In()] IntPtr hwndParent, [In(), MarshalAs(UnmanagedType.U4)] uint Flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo([In()] IntPtr DeviceInfoSet, [In(), MarshalAs(UnmanagedType.U4)] uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);
        
        /// <summary>
        /// The reported length excludes the terminating null, which is why GetDeviceID adds 1 to
        /// it.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern UInt32 CM_Get_Device_ID_Size(ref UInt32 pulLen, [In(), MarshalAs(UnmanagedType.U4)] UInt32 dnDevInst, [In(), MarshalAs(UnmanagedType.U4)] UInt32 ulFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern UInt32 CM_Get_Device_ID([In(), MarshalAs(UnmanagedType.U4)] UInt32 dnDevInst, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder Buffer, [In(), MarshalAs(UnmanagedType.U4)] UInt32 BufferLen, [In(), MarshalAs(UnmanagedType.U4)] UInt32 ulFlags);

        /// <summary>
        /// Overload for string properties such as the hardware ID.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, [In(), MarshalAs(UnmanagedType.U4)] uint Property, out uint PropertyRegDataType, [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder PropertyBuffer, [In(), MarshalAs(UnmanagedType.U4)] uint PropertyBufferSize, out uint RequiredSize);

        /// <summary>
        /// Overload for raw binary properties such as the DWORD config flags.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, [In(), MarshalAs(UnmanagedType.U4)] uint Property, out uint PropertyRegDataType, byte[] PropertyBuffer, [In(), MarshalAs(UnmanagedType.U4)] uint PropertyBufferSize, out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetupDiRemoveDevice(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// The timeout is in milliseconds.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint CMP_WaitNoPendingInstallEvents([In(), MarshalAs(UnmanagedType.U4)] uint timeout);

        public DeviceObject(CommonTools.CSI.ILogger logger)
        {
            _index = 0;
            _devInfoSet = IntPtr.Zero;
            _deviceList = null;
            _logger = logger;
        }

        public void Dispose()
        {
            // Releases only the native set. The managed device list stays as it was.
            Cleanup();
        }

        private void Cleanup()
        {
            // The zero check means repeated calls are harmless.
            if (_devInfoSet != IntPtr.Zero)
            {
                SetupDiDestroyDeviceInfoList(_devInfoSet);
                // Clearing the handle after destroying it keeps a later Cleanup from destroying it
                // a second time.
                _devInfoSet = IntPtr.Zero;
                _index = 0;
            }
        }

        public List<SP_DEVINFO_DATA> Devices
        {
            get
            {
                return _deviceList;
            }
        }

        /// <summary>
        /// Enumerates the devices of all setup classes.
        /// </summary>
        /// <param name="onlyLookAtPresentDevices">
        /// Passing value-true, sets the search to devices in present state. 
        /// refer: DIGCF_PRESENT, DIGCF_DEFAULT  SetupDiGetClassDevsA and SetupDiGetClassDevsW functions
        /// </param>
        /// <returns>A value of "true" indicates that SetupDiGetClassDevsA and SetupDiGetClassDevsW succeeded.</returns>
        public bool GetDevices(bool onlyLookAtPresentDevices)
        {
            // Any earlier set is destroyed first, so SP_DEVINFO_DATA values from a previous call
            // no longer belong to a live set.
            Cleanup();

            if (onlyLookAtPresentDevices)
            {
                // DIGCF_PRESENT limits the set to devices that are currently attached.
                _devInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            }
            else
            {
                _devInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES);
            }

            // On failure the method returns without touching _deviceList, so it keeps whatever the
            // previous call left in it.
            if (_devInfoSet == new IntPtr(INVALID_HANDLE_VALUE))
            {
                return false;
            }

            // The list is created on first use and then reused, so callers that hold the Devices
            // reference see it refilled.
            if (_deviceList == null)
            {
                _deviceList = new List<SP_DEVINFO_DATA>();
            }

            //clear the list arrays
            _deviceList.Clear();

            bool bResult = true;
            _index = 0;
            // Asks for index 0, 1, 2 and so on until SetupDiEnumDeviceInfo returns false past the
            // last member. For example, with 3 devices, indexes 0 to 2 succeed and index 3 fails,
            // which leaves 3 entries and _index at 4.
            while (bResult)
            {
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                // cbSize is set on each new struct before the call so that SetupAPI accepts it.
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);

                bResult = SetupDiEnumDeviceInfo(_devInfoSet, _index, ref deviceInfoData);
                if (bResult)
                {
                    _deviceList.Add(deviceInfoData);
                }

                _index++;
            }

            // Returns true even when no devices were enumerated.
            return true;
        }

        public string GetDeviceID(SP_DEVINFO_DATA device)
        {
            UInt32 cch = 0;
            // Queries the size first, then fetches the ID. For example, a 20-character ID gets a
            // buffer of 21.
            CM_Get_Device_ID_Size(ref cch, device.DevInst, 0);
            StringBuilder sb = new StringBuilder((int)cch + 1);
            CM_Get_Device_ID(device.DevInst, sb, (cch + 1), 0);

            return sb.ToString();
        }

        /// <summary>
        /// Gets the Hardware Property of the device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public string GetProperty(SP_DEVINFO_DATA device)
        {
            uint regDataType;
            uint requiredSize;
            StringBuilder pbuff = null;

            // The first call passes a null buffer and size 0 only to learn requiredSize; its
            // return value is ignored.
            SetupDiGetDeviceRegistryProperty(_devInfoSet,
                                    ref device,
                                    SPDRP_HARDWAREID,
                                    out regDataType,
                                    pbuff,
                                    0,
                                    out requiredSize);

            // The buffer is sized from requiredSize as reported by the first call.
            pbuff = new StringBuilder((int)requiredSize);



            // The hardware ID is stored as a multi-string. The StringBuilder result ends at the
            // first null, so only the first ID is returned.
            if (SetupDiGetDeviceRegistryProperty(_devInfoSet,
                                    ref device,
                                    SPDRP_HARDWAREID,
                                    out regDataType,
                                    pbuff,
                                    requiredSize,
                                    out requiredSize))
            {
                return pbuff.ToString();
            }

            // Returns an empty string when the second call fails.
            return string.Empty;
        }

        //https://docs.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdigetdeviceregistrypropertya#remarks
        public bool GetPropertyConfig(SP_DEVINFO_DATA devInfo)
        {
            uint regDataType;
            uint requiredSize;
            // The config flags are a single DWORD, so 4 bytes are enough.
            uint bufferSize = 4;
            byte[] propBuff = new byte[bufferSize];

            if (SetupDiGetDeviceRegistryProperty(_devInfoSet,
                                    ref devInfo,
                                    SPDRP_CONFIGFLAGS,
                                    out regDataType,
                                    propBuff,
                                    bufferSize,
                                    out requiredSize))
            {
                // BitConverter uses the machine's byte order, which matches how the native call
                // wrote the DWORD.
                uint configFlag = BitConverter.ToUInt32(propBuff, 0);
                
                // Returns false if the read fails or if every set bit lies within the mask.
                if((configFlag & ~CONFIGFLAG_IGNORE_MASK) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// RemoveDevice works in conjunction with  SetupDiEnumDeviceInfo...
        /// </summary>
        /// <param name="devInfo"></param>
        /// <returns></returns>
        public bool RemoveDevice(SP_DEVINFO_DATA devInfo)
        {
            // The message includes the numeric handle value of the current set.
            _logger.LogInfo("Remove Device called" + _devInfoSet, CommonTools.CSI.LogCat.PnPManualInstall);
            // Removes the device from the set opened by the last GetDevices call.
            return SetupDiRemoveDevice(_devInfoSet, ref devInfo);
        }

        /// <summary>
        /// Checks if any Plug and Play install events are still pending in the system.
        /// </summary>
        /// <returns>A value of "true" indicates that install events are pending</returns>
        public bool PnPIsRunning()
        {
            // A zero timeout polls the current state without waiting.
            uint result = CMP_WaitNoPendingInstallEvents(0);
            if (result == DeviceObject.WAIT_TIMEOUT)
            {
                return true; //PnP busy
            }
            else if (result == DeviceObject.WAIT_OBJECT_0)
            {
                return false; //PnP not busy
            }
            else
            {
                return false; //some other error; assume pnp not busy.
            }
        }
    }
}

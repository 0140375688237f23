/*
 * Lists the machine's devices through DeviceObject and can remove one by its instance ID. Flags
 * parsed from the arguments choose present-only or all devices and the ID to remove. Each device's
 * ID, first hardware ID and problem flag are printed, and pending Plug and Play installs are
 * reported. The exit code is 1 when the list cannot be read or a requested removal did not happen.
 */
using System;
using CommonTools.CSI;
using IXVEVO.ConnectManager.CSI;

namespace IXVEVO.ConnectManager.CSI.Example
{
    /// <summary>
    /// The caller's logger: writes each message to the console.
    /// </summary>
    class ConsoleLogger : ILogger
    {
        public void LogInfo(string message, LogCat category)
        {
            Console.WriteLine("[" + category + "] " + message);
        }
    }

    /// <summary>
    /// Lists the machine's devices (present only; all with --all), and with --remove &lt;device instance ID&gt;
    /// removes that device.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            bool all = Array.IndexOf(args, "--all") >= 0;
            int removeAt = Array.IndexOf(args, "--remove");
            // A trailing --remove with no ID after it leaves removeId null, so nothing is removed
            // and the run still ends with 0.
            string removeId = removeAt >= 0 && removeAt + 1 < args.Length ? args[removeAt + 1] : null;
            bool removed = false;

            using (DeviceObject deviceObject = new DeviceObject(new ConsoleLogger()))
            {
                // GetDevices takes true for present devices only, so --all passes false.
                if (!deviceObject.GetDevices(!all))
                {
                    Console.Error.WriteLine("The device list could not be read.");
                    return 1;
                }

                foreach (SP_DEVINFO_DATA device in deviceObject.Devices)
                {
                    string id = deviceObject.GetDeviceID(device);
                    Console.WriteLine(id + " | hardware ID: " + deviceObject.GetProperty(device)
                        + " | problem: " + deviceObject.GetPropertyConfig(device));
                    if (id == removeId)
                    {
                        // If several devices matched, only the last removal result would be kept.
                        removed = deviceObject.RemoveDevice(device);
                        Console.WriteLine("Removed " + id + ": " + removed);
                    }
                }

                Console.WriteLine("Plug and Play installs pending: " + deviceObject.PnPIsRunning());
            }

            // This also covers an ID that matched no listed device, since removed then stays
            // false.
            if (removeId != null && !removed)
            {
                Console.Error.WriteLine("Could not remove " + removeId + ".");
                return 1;
            }
            return 0;
        }
    }
}

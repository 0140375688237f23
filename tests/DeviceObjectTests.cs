/*
 * Checks DeviceObject by writing a device table file before each construction and asserting on
 * listing, IDs, hardware IDs, problem flags, removal and pending installs. Several tests rewrite
 * or delete the file mid-test to show that later calls read it again. A missing table is expected
 * to make the methods return false.
 */
using System.Collections.Generic;
using System.IO;
using CommonTools.CSI;
using IXVEVO.ConnectManager.CSI;
using Xunit;

namespace IXVEVO.ConnectManager.CSI.Tests
{
    /// <summary>
    /// Runs DeviceObject against the stand-in in stubs/, which reads the device table pnp-devices.txt
    /// in the working folder. The tests share that file, so they stay in this one class, which xunit
    /// runs one test at a time.
    /// </summary>
    public class DeviceObjectTests
    {
        /// <summary>
        /// Relative path, so it resolves against the working folder, and every test overwrites the
        /// same file.
        /// </summary>
        private const string TablePath = "pnp-devices.txt";

        /// <summary>
        /// The caller's logger: keeps what DeviceObject logs.
        /// </summary>
        private class RecordingLogger : ILogger
        {
            /// <summary>
            /// Only categories are kept, so a test can check which categories were logged and how
            /// often.
            /// </summary>
            public List<LogCat> Categories = new List<LogCat>();

            public void LogInfo(string message, LogCat category)
            {
                Categories.Add(category);
            }
        }

        /// <summary>
        /// The table is written before construction so the new DeviceObject sees it; tests that
        /// ignore logging pass no logger.
        /// </summary>
        private static DeviceObject Open(string table, ILogger logger = null)
        {
            File.WriteAllText(TablePath, table);
            return new DeviceObject(logger);
        }

        [Fact]
        public void GetDevicesListsPresentOrAllDevices()
        {
            // The comment line must not count as a device: one device is expected when
            // present-only, two when all.
            using (DeviceObject deviceObject = Open("# comment\n1 - ROOT\\A\n0 - ROOT\\B\n"))
            {
                Assert.True(deviceObject.GetDevices(true));
                List<SP_DEVINFO_DATA> devices = deviceObject.Devices;
                Assert.Single(devices);

                Assert.True(deviceObject.GetDevices(false));
                // GetDevices refills the same list instance, so the reference taken earlier now
                // holds both devices.
                Assert.Same(devices, deviceObject.Devices);
                Assert.Equal(2, devices.Count);

                File.Delete(TablePath);
                Assert.False(deviceObject.GetDevices(true));
            }
        }

        [Fact]
        public void GetDeviceIDReturnsTheWholeInstanceID()
        {
            // The backslashes and ampersands must come back unchanged in the whole ID.
            const string id = "USB\\VID_03F0&PID_0C17\\CN12345678";
            using (DeviceObject deviceObject = Open("1 - " + id + "\n"))
            {
                deviceObject.GetDevices(true);
                Assert.Equal(id, deviceObject.GetDeviceID(deviceObject.Devices[0]));
            }
        }

        [Fact]
        public void GetPropertyReturnsTheFirstHardwareID()
        {
            // Of several hardware IDs only the first is returned; a device with none gives an
            // empty string, not null.
            using (DeviceObject deviceObject = Open("1 - ROOT\\A HWID_FIRST HWID_SECOND\n1 - ROOT\\B\n"))
            {
                deviceObject.GetDevices(true);
                Assert.Equal("HWID_FIRST", deviceObject.GetProperty(deviceObject.Devices[0]));
                Assert.Equal("", deviceObject.GetProperty(deviceObject.Devices[1]));
            }
        }

        [Fact]
        public void GetPropertyConfigCountsOnlyFlagsOutsideTheIgnoreMask()
        {
            using (DeviceObject deviceObject = Open("1 40 ROOT\\A\n1 2010 ROOT\\B\n1 - ROOT\\C\n"))
            {
                deviceObject.GetDevices(true);
                Assert.True(deviceObject.GetPropertyConfig(deviceObject.Devices[0]));
                Assert.False(deviceObject.GetPropertyConfig(deviceObject.Devices[1]));
                // A dash in the second field gives false.
                Assert.False(deviceObject.GetPropertyConfig(deviceObject.Devices[2]));
            }
        }

        [Fact]
        public void RemoveDeviceLogsAndRemovesTheDevice()
        {
            RecordingLogger logger = new RecordingLogger();
            using (DeviceObject deviceObject = Open("1 - ROOT\\A\n1 - ROOT\\B\n", logger))
            {
                deviceObject.GetDevices(true);
                Assert.True(deviceObject.RemoveDevice(deviceObject.Devices[0]));
                // One removal is expected to log exactly one entry, in the PnPManualInstall
                // category.
                Assert.Equal(new[] { LogCat.PnPManualInstall }, logger.Categories);

                // Reading the table again shows the removed device is gone and ROOT\B remains.
                deviceObject.GetDevices(true);
                Assert.Single(deviceObject.Devices);
                Assert.Equal("ROOT\\B", deviceObject.GetDeviceID(deviceObject.Devices[0]));
            }
        }

        [Fact]
        public void PnPIsRunningWhileAnInstallIsUnfinished()
        {
            using (DeviceObject deviceObject = Open("1 400 ROOT\\A\n"))
            {
                // PnPIsRunning is called without GetDevices, so it reads the table itself.
                Assert.True(deviceObject.PnPIsRunning());

                File.WriteAllText(TablePath, "1 0 ROOT\\A\n");
                Assert.False(deviceObject.PnPIsRunning());

                File.Delete(TablePath);
                // With the table gone the result is false.
                Assert.False(deviceObject.PnPIsRunning());
            }
        }
    }
}

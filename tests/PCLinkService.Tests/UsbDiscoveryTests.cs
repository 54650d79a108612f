/*
 * Runs BRIVERIAAdbDiscoverThread against an adb.exe in tools next to the test assembly, which
 * lists the phones written to tools/devices.txt. The event handlers record found and gone events
 * as "serial model" strings under a lock, since they are raised on the discovery thread. Each test
 * writes the device file, starts the thread and polls with WaitFor until the expected event or
 * warning appears. Dispose stops and deinitialises the thread and deletes the file, so the next
 * test starts with no phones listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PCLinkService.USB;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>
    /// A discover thread on the BRIVERIAUtility stand-in, which runs the fake adb beside the test
    /// assembly (tools/adb.exe); the fake lists the phones written to tools/devices.txt.
    /// </summary>
    public class UsbDiscoveryTests : IDisposable
    {
        private static readonly string DeviceFile = Path.Combine(Path.GetDirectoryName(typeof(UsbDiscoveryTests).Assembly.Location), "tools", "devices.txt");
        private readonly BRIVERIAAdbDiscoverThread m_Thread = new BRIVERIAAdbDiscoverThread();
        private readonly List<string> m_Events = new List<string>();

        public UsbDiscoveryTests()
        {
            m_Thread.NotifyDeviceFound += (name, sn) => { lock (m_Events) m_Events.Add("found " + sn + " " + name); };
            m_Thread.NotifyDeviceGone += (name, sn) => { lock (m_Events) m_Events.Add("gone " + sn + " " + name); };
            m_Thread.Init();
        }

        public void Dispose()
        {
            m_Thread.Stop();
            m_Thread.DeInit();
            File.Delete(DeviceFile);
        }

        /// <summary>
        /// Checks every 50 ms and fails the test once 20 s have passed without the condition
        /// holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private bool Reported(string e)
        {
            lock (m_Events) return m_Events.Contains(e);
        }

        [Fact]
        public void PhoneListedByAdbIsFoundWithSerialAndModelThenGoneWhenNoLongerListed()
        {
            // Example: serial R58M12ABC with model:SM_A505F is expected to be reported as "found
            // R58M12ABC SM_A505F".
            File.WriteAllText(DeviceFile, "R58M12ABC              device usb:1-1 product:a50 model:SM_A505F device:a50 transport_id:1\n");
            m_Thread.Start();
            WaitFor(() => Reported("found R58M12ABC SM_A505F"));

            // An empty file lists no phones, so the phone must be reported gone and dropped from
            // m_AdbDeviceList.
            File.WriteAllText(DeviceFile, "");
            WaitFor(() => Reported("gone R58M12ABC SM_A505F"));
            Assert.Empty(m_Thread.m_AdbDeviceList);
        }

        [Fact]
        public void WarningFromTheLibraryIsKeptForSearchEngine()
        {
            File.WriteAllText(DeviceFile, "R58M12ABC              unauthorized usb:1-1 transport_id:1\n");
            m_Thread.Start();
            WaitFor(() => m_Thread.m_Notify_User_WarningMessage == (int)ADB_ScanState.Warning_USB_UNAUTHORIZED);
            // Pins the numeric value of Warning_USB_UNAUTHORIZED at 10.
            Assert.Equal(10, m_Thread.m_Notify_User_WarningMessage);
        }
    }
}

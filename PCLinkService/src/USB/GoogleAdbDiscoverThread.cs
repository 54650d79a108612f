/*
 * Keeps a live set of ADB devices reported by a native scanning library through its Google-device
 * entry points, and raises found and gone events when that set changes. Init hands HandlerEvent to
 * the library, and Start triggers an environment check. Once the library reports the ADB server
 * running, ScanNow begins a scan. Every round is a begin message, zero or more device messages and
 * an end message. Serials from the round gather in m_tempDeviceList, and at the end they are
 * compared with the lasting m_AdbDeviceList. The end message also pauses and requests another
 * scan, looping until Stop clears m_KeepScanning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using PCLinkService.Utility;

namespace PCLinkService.USB
{
    /// <summary>
    /// Init must run before Start, because the handlers dereference both lists. Dispose leaves the
    /// native callback registered, so callers need Stop and DeInit.
    /// </summary>
    class GoogleAdbDiscoverThread : IDisposable
    {
        /// <summary>
        /// Callback shape the native code invokes: a message code, a serial and a name. Only the
        /// found-device case reads the last two.
        /// </summary>
        private delegate void ScanGoogleAdbDeviceCallback(int iMesg, string deviceSN, string deviceName);
        /// <summary>
        /// Init passes the delegate stored in m_Instance. DeInit passes null.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll")]
        private static extern void AU_GoogleAdbDevice_SetCallback(ScanGoogleAdbDeviceCallback fn);
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_GoogleAdbDevice_CheckEnvironment();
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_GoogleAdbDevice_StartScan(int iScanInterval_MS);
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_GoogleAdbDevice_StopScan();

        /// <summary>
        /// The event argument order is name then serial, opposite to the native callback.
        /// </summary>
        public delegate void DeviceFound(string name, string sn);
        public delegate void DeviceGone(string name, string sn);

        private event DeviceFound m_DeviceFoundHandlers;
        /// <summary>
        /// Subscriptions are added without a lock. Combine builds a new list, and CompareExchange
        /// installs it only if the field still holds the list that was read; otherwise the loop
        /// retries with the value another thread stored.
        /// </summary>
        public event DeviceFound NotifyDeviceFound
        {
            add
            {
                DeviceFound current = this.m_DeviceFoundHandlers;
                DeviceFound before;
                do
                {
                    before = current;
                    DeviceFound updated = (DeviceFound)Delegate.Combine(before, value);
                    current = Interlocked.CompareExchange<DeviceFound>(ref this.m_DeviceFoundHandlers, updated, before);
                }
                while (current != before);
            }
            remove
            {
                DeviceFound current = this.m_DeviceFoundHandlers;
                DeviceFound before;
                do
                {
                    before = current;
                    // When the last handler is removed, the field becomes null, which is why each
                    // invocation checks for null first.
                    DeviceFound updated = (DeviceFound)Delegate.Remove(before, value);
                    current = Interlocked.CompareExchange<DeviceFound>(ref this.m_DeviceFoundHandlers, updated, before);
                }
                while (current != before);
            }
        }
        private event DeviceGone m_DeviceGoneHandlers;
        /// <summary>
        /// Same compare-and-exchange scheme as NotifyDeviceFound, applied to disappearance events.
        /// </summary>
        public event DeviceGone NotifyDeviceGone
        {
            add
            {
                DeviceGone current = this.m_DeviceGoneHandlers;
                DeviceGone before;
                do
                {
                    before = current;
                    DeviceGone updated = (DeviceGone)Delegate.Combine(before, value);
                    current = Interlocked.CompareExchange<DeviceGone>(ref this.m_DeviceGoneHandlers, updated, before);
                }
                while (current != before);
            }
            remove
            {
                DeviceGone current = this.m_DeviceGoneHandlers;
                DeviceGone before;
                do
                {
                    before = current;
                    DeviceGone updated = (DeviceGone)Delegate.Remove(before, value);
                    current = Interlocked.CompareExchange<DeviceGone>(ref this.m_DeviceGoneHandlers, updated, before);
                }
                while (current != before);
            }
        }

        /// <summary>
        /// This field stops the garbage collector from reclaiming the delegate while native code
        /// still holds a pointer to it. Native references are not tracked, so a local alone would
        /// not be enough.
        /// </summary>
        private ScanGoogleAdbDeviceCallback m_Instance;
        /// <summary>
        /// ScanNow and the round handlers return early when this is false. Stop ends the repeating
        /// scans by clearing it.
        /// </summary>
        private bool m_KeepScanning;
        /// <summary>
        /// Public code of the most recent warning. Start sets it back to Warning_START, and each
        /// warning case below stores its raw message code here.
        /// </summary>
        public int m_Notify_User_WarningMessage = (int)ADBDeviceEvent.Warning_START;
        /// <summary>
        /// Devices treated as present, keyed by serial with the name as value. It survives across
        /// rounds and is the reference for found and gone decisions.
        /// </summary>
        public ListDictionary m_AdbDeviceList;
        /// <summary>
        /// Serials reported in the round underway. It is emptied at each begin message.
        /// </summary>
        private ListDictionary m_tempDeviceList;

        #region "Event Handler"
        /// <summary>
        /// Executes on the thread the native library uses for its callback. Event handlers, list
        /// changes and the sleep below all happen there.
        /// </summary>
        private void HandlerEvent(int iMesg, string deviceSN, string deviceName)
        {
            switch (iMesg)
            {
                case (int)ADB_ScanState.AdbServerRunning: // Start to scan device
                    ScanNow();
                    break;
                case (int)ADB_ScanState.Event_BeginScan: // Start new scan round
                    DoStartNewScanRound();
                    break;
                case (int)ADB_ScanState.Event_FoundNewDevice: // Found new device
                    DoAddNewAdbDevice(deviceName, deviceSN);
                    break;
                case (int)ADB_ScanState.Event_EndScan: // End of this scan round
                    DoEndOfScanRound();
                    // Holds the callback thread for 2.2 s before the next scan request, which sets
                    // the minimum gap between rounds. ScanNow returns without scanning if Stop was
                    // called meanwhile.
                    Thread.Sleep(2200);
                    ScanNow();
                    break;
                case (int)ADB_ScanState.Warning_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_Installing_Driver!!!!");
                    // The field keeps just one code, so an earlier warning is overwritten.
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_Failed_To_Installing_Driver!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_Success_To_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_Success_To_Installing_Driver!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_No_Adb_Interface: // [Warning] No ADB device found
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_No_Adb_Interface!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    // After recording the warning, every known device gets a gone event and is
                    // removed, whether or not scanning is still on.
                    DoNotifySearchEngine_RemoveAll();
                    break;
                case (int)ADB_ScanState.Warning_Has_Adb_Interface: // [Warning] Found ADB device
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_Has_Adb_Interface ~");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED: // [Warning] "List of devices attached xxxxxx unauthorized" device (Must exit debug mode on android device)
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_USB_UNAUTHORIZED!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_REBOOTANDROID: // [Warning] "ddm-ai pid:29622" device or other unknow (Must reboot android device)
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_USB_REBOOTANDROID!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE: // [Warning] "List of devices attached ------------" device (No supported devices connected)
                    BRIVERIADebug.WriteLine(LogType.Error, "GoogleAdbDiscoverThread.HandlerEvent(). Warning_USB_NO_SUPPORTED_DEVICE!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                default:
                    break;
            }
        }
        #endregion "Event Handler"

        public void Init()
        {
            // Device queue
            m_AdbDeviceList = new ListDictionary();
            m_tempDeviceList = new ListDictionary();
            m_Instance = new ScanGoogleAdbDeviceCallback(this.HandlerEvent);
            // Both lists are allocated before registration, so an immediate callback does not meet
            // null lists.
            AU_GoogleAdbDevice_SetCallback(m_Instance);
        }
        public void DeInit()
        {
            // The callback registration is cleared first, then the lists are emptied and nulled.
            AU_GoogleAdbDevice_SetCallback(null);
            m_Instance = null;
            if (m_AdbDeviceList != null)
            {
                m_AdbDeviceList.Clear();
                m_AdbDeviceList = null;
            }
            if (m_tempDeviceList != null)
            {
                m_tempDeviceList.Clear();
                m_tempDeviceList = null;
            }

        }
        /// <summary>
        /// Every call resets the warning code. The environment check runs only on the transition
        /// from not scanning to scanning, so repeated calls do not restart it.
        /// </summary>
        public void Start()
        {
            m_Notify_User_WarningMessage = (int)ADBDeviceEvent.Warning_START;
            if (m_KeepScanning == false)
            {
                //Start to scan
                m_KeepScanning = true;
                AU_GoogleAdbDevice_CheckEnvironment();
            }
        }
        public void ScanNow()
        {
            if (m_KeepScanning == false)
            {
                return;
            }
            // 5000 is passed as the interval argument. After Stop, the guard above skips this
            // call, which breaks the end-of-round loop.
            AU_GoogleAdbDevice_StartScan(5000);
        }

        public void Stop()
        {
            // Clearing the flag first makes late round callbacks return early. m_AdbDeviceList is
            // not emptied, so no gone events fire on Stop.
            m_KeepScanning = false;
            AU_GoogleAdbDevice_StopScan();
        }

        #region Engine
        /// <summary>
        /// Empties m_AdbDeviceList with one gone event per device, and returns immediately when
        /// there are none. Neither m_KeepScanning nor m_tempDeviceList is consulted.
        /// </summary>
        private void DoNotifySearchEngine_RemoveAll()
        {
            if (m_AdbDeviceList.Count == 0)
                return;
            BRIVERIADebug.WriteLine(LogType.Warning, "GoogleAdbDiscoverThread.Event_NoInterface(). Remove all devices");

            // Iterating a copy lets the loop remove entries; removing from the ListDictionary
            // during its own enumeration would throw.
            DictionaryEntry[] aryDE = new DictionaryEntry[m_AdbDeviceList.Count];
            m_AdbDeviceList.CopyTo(aryDE, 0);
            foreach (DictionaryEntry deviceEntry in aryDE)
            {
                string deviceName = deviceEntry.Value.ToString();
                string deviceSN = deviceEntry.Key.ToString();
                // The handler runs before the entry is removed, so it can still look the device
                // up.
                if (this.m_DeviceGoneHandlers != null)
                {
                    this.m_DeviceGoneHandlers(deviceName, deviceSN);
                }
                m_AdbDeviceList.Remove(deviceEntry.Key);
                BRIVERIADebug.WriteLine(LogType.Info, "GoogleAdbDiscoverThread(). [NoInterface, Removed] adb device: " + deviceName + "(" + deviceSN + ")");
            }
            aryDE = null;
        }
        /// <summary>
        /// Resets the per-round set when scanning is on. Otherwise it leaves the set unchanged.
        /// </summary>
        private void DoStartNewScanRound()
        {
            #region "Append device found in this time"
            if (m_KeepScanning == false)
                return;
            if (m_tempDeviceList != null)
                m_tempDeviceList.Clear();
            #endregion "Append device found in this time"
        }
        /// <summary>
        /// Example: m_AdbDeviceList holds X and the round reports X, Y, Y. X is noted for the round
        /// without an event, since it is already known. The first Y enters both lists and raises
        /// one found event. The repeated Y is skipped because the round already has it.
        /// </summary>
        private void DoAddNewAdbDevice(string deviceName, string deviceSN)
        {
            if (m_KeepScanning == false)
                return;
            if (m_tempDeviceList.Contains(deviceSN) == false)
            {
                m_tempDeviceList.Add(deviceSN, deviceName);
                // Add if target is not in queue
                if (m_AdbDeviceList.Contains(deviceSN) == false)
                {
                    m_AdbDeviceList.Add(deviceSN, deviceName);
                    // Notify search engine
                    if (this.m_DeviceFoundHandlers != null)
                    {
                        this.m_DeviceFoundHandlers(deviceName, deviceSN);
                    }
                }
            }
        }
        /// <summary>
        /// Example: m_AdbDeviceList holds X and Y, and this round saw only X. Y receives a gone
        /// event and is removed, so X remains. An empty round clears every known device.
        /// </summary>
        private void DoEndOfScanRound()
        {
            if (m_KeepScanning == false)
                return;
            // Remove which device we do not scan

            DictionaryEntry[] aryDE = new DictionaryEntry[m_AdbDeviceList.Count];
            // A copy is iterated because entries are removed inside the loop.
            m_AdbDeviceList.CopyTo(aryDE, 0);
            foreach (DictionaryEntry deviceEntry in aryDE)
            {
                // Remove if target is not in current scan queue
                if (m_tempDeviceList.Contains(deviceEntry.Key) == false)
                {
                    string deviceName = deviceEntry.Value.ToString();
                    string deviceSN = deviceEntry.Key.ToString();
                    // Notify search engine
                    if (this.m_DeviceGoneHandlers != null)
                    {
                        this.m_DeviceGoneHandlers(deviceName, deviceSN);
                    }
                    // Removal comes after the handler call, so handlers see the device still
                    // listed.
                    m_AdbDeviceList.Remove(deviceEntry.Key);
                }
            }
            aryDE = null;
        }
        #endregion

        #region OBJECT DISPOSE PATTERN IMPLEMENTATION
        /// <summary>
        /// Boolean value used to check for multiple Disposal calls
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Object is disposed ?
        /// </summary>
        /// <param name="disposing">Disposeing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Sets the flag and nothing else. The native callback and the lists are left to Stop
            // and DeInit.
            if (!this.disposed)
            {
                // Mark disposing has been done.
                this.disposed = true;
            }
        }
        /// <summary>
        /// Dispose object
        /// </summary>
        public void Dispose()
        {
            // First call local dispose and suppress finalize
            this.Dispose(true);
            // Suppresses the finalizer, whose only effect would be the same flag update.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Destructor to release unmanaged resources
        /// </summary>
        ~GoogleAdbDiscoverThread()
        {
            // Reached only when Dispose was not called before collection.
            this.Dispose(false);
        }
        #endregion
    }
}

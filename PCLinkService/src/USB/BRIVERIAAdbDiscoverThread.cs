/*
 * Tracks which ADB devices a native scanning library reports, and raises found and gone events as
 * that set changes. Init registers HandlerEvent as the native callback, and Start asks the library
 * to check its environment. When the library reports the ADB server running, ScanNow starts a
 * scan. Each round arrives as a begin message, one message per device, and an end message. Serials
 * from the round collect in m_tempDeviceList and are compared with m_AdbDeviceList, which persists
 * across rounds. After each end message the handler pauses and starts the next scan, so rounds
 * repeat until Stop clears m_KeepScanning.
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
    /// Both device lists are null until Init runs, so Init must come before Start. Dispose does not
    /// call Stop or DeInit, so callers release the native callback themselves.
    /// </summary>
    class BRIVERIAAdbDiscoverThread : IDisposable
    {
        /// <summary>
        /// Signature the native library uses to call back with a message code, a serial and a name.
        /// Only the found-device message reads the serial and the name.
        /// </summary>
        private delegate void ScanBRIVERIAAdbDeviceCallback(int iMesg, string deviceSN, string deviceName);
        /// <summary>
        /// DeInit passes null here when tearing down. Init passes the delegate kept in m_Instance.
        /// </summary>
        [DllImport("BRIVERIAUtility.dll")]
        private static extern void AU_BRIVERIAAdbDevice_SetCallback(ScanBRIVERIAAdbDeviceCallback fn);
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_BRIVERIAAdbDevice_CheckEnvironment();
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_BRIVERIAAdbDevice_StartScan(int iScanInterval_MS);
        [DllImport("BRIVERIAUtility.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AU_BRIVERIAAdbDevice_StopScan();

        /// <summary>
        /// Handlers receive the device name first and the serial second, the reverse of the native
        /// callback's order.
        /// </summary>
        public delegate void DeviceFound(string name, string sn);
        public delegate void DeviceGone(string name, string sn);

        private event DeviceFound m_DeviceFoundHandlers;
        /// <summary>
        /// Add and remove swap the whole handler list with compare-and-exchange instead of a lock.
        /// If another thread changed the field between the read and the swap, CompareExchange
        /// returns that newer value, the loop retries with it, and no subscription is lost.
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
                    // Delegate.Remove returns null once the last handler is gone. That is the case
                    // the null checks before each invocation test for.
                    DeviceFound updated = (DeviceFound)Delegate.Remove(before, value);
                    current = Interlocked.CompareExchange<DeviceFound>(ref this.m_DeviceFoundHandlers, updated, before);
                }
                while (current != before);
            }
        }
        private event DeviceGone m_DeviceGoneHandlers;
        /// <summary>
        /// Uses the same lock-free add/remove scheme as NotifyDeviceFound, for devices that
        /// disappear.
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
        /// Keeps the delegate handed to native code reachable. The garbage collector cannot see
        /// native references, so without this field the delegate could be collected while the
        /// library still calls it.
        /// </summary>
        private ScanBRIVERIAAdbDeviceCallback m_Instance;
        /// <summary>
        /// Start sets this and Stop clears it. ScanNow and the round handlers check it, which is
        /// what ends the rescan loop after Stop.
        /// </summary>
        private bool m_KeepScanning;
        /// <summary>
        /// Holds the last warning code from the library. It starts at Warning_START and is reset
        /// there by each Start. The event handler overwrites it with the raw message code.
        /// </summary>
        public int m_Notify_User_WarningMessage = (int)ADBDeviceEvent.Warning_START;
        /// <summary>
        /// Holds the devices currently considered present, keyed by serial with the name as value.
        /// Found and gone events are computed against this list.
        /// </summary>
        public ListDictionary m_AdbDeviceList;
        /// <summary>
        /// Holds the serials seen in the current round only. It is cleared at each begin message so
        /// the end-of-round comparison sees just this round.
        /// </summary>
        private ListDictionary m_tempDeviceList;

        #region "Event Handler"
        /// <summary>
        /// Runs on whatever thread the native library calls back on. Event handlers and the pause
        /// below execute on that same thread.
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
                    // Blocks the callback thread for 1.7 s before requesting the next scan, so
                    // consecutive rounds are at least that far apart. If Stop ran during the
                    // pause, ScanNow does nothing.
                    Thread.Sleep(1700);
                    ScanNow();
                    break;
                case (int)ADB_ScanState.Warning_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_Installing_Driver!!!!");
                    // Only the latest warning is kept. A later warning or a new Start replaces it.
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_Failed_To_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_Failed_To_Installing_Driver!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_Success_To_Installing_Driver:
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_Success_To_Installing_Driver!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;

                case (int)ADB_ScanState.Warning_No_Adb_Interface: // [Warning] No ADB device found
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_No_Adb_Interface!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    // Besides recording the warning, this drops every known device with a gone
                    // event. It does so even when scanning has been stopped.
                    DoNotifySearchEngine_RemoveAll();
                    break;
                case (int)ADB_ScanState.Warning_Has_Adb_Interface: // [Warning] Found ADB device
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_Has_Adb_Interface ~");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_UNAUTHORIZED: // [Warning] "List of devices attached xxxxxx unauthorized" device (Must exit debug mode on android device)
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_USB_UNAUTHORIZED!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_REBOOTANDROID: // [Warning] "ddm-ai pid:29622" device or other unknow (Must reboot android device)
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_USB_REBOOTANDROID!!!!");
                    m_Notify_User_WarningMessage = iMesg;
                    break;
                case (int)ADB_ScanState.Warning_USB_NO_SUPPORTED_DEVICE: // [Warning] "List of devices attached ------------" device (No supported devices connected)
                    BRIVERIADebug.WriteLine(LogType.Error, "BRIVERIAAdbDiscoverThread.HandlerEvent(). Warning_USB_NO_SUPPORTED_DEVICE!!!!");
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
            m_Instance = new ScanBRIVERIAAdbDeviceCallback(this.HandlerEvent);
            // Registration happens after both lists exist, so a callback arriving at once finds
            // them allocated.
            AU_BRIVERIAAdbDevice_SetCallback(m_Instance);
        }
        public void DeInit()
        {
            // The callback is cleared before the lists are nulled, so it is not left registered
            // with handlers whose lists are gone.
            AU_BRIVERIAAdbDevice_SetCallback(null);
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
        /// Resets the warning code on every call, but starts the environment check only when not
        /// already scanning. A second Start while running therefore does not restart the native
        /// sequence.
        /// </summary>
        public void Start()
        {
            m_Notify_User_WarningMessage = (int)ADBDeviceEvent.Warning_START;
            if (m_KeepScanning == false)
            {
                //Start to scan
                m_KeepScanning = true;
                AU_BRIVERIAAdbDevice_CheckEnvironment();
            }
        }
        public void ScanNow()
        {
            if (m_KeepScanning == false)
            {
                return;
            }
            // Passes 5000 as the interval argument. Once Stop has cleared the flag, the early
            // return above skips this, which is how the end-of-round rescan stops.
            AU_BRIVERIAAdbDevice_StartScan(5000);
        }

        public void Stop()
        {
            // The flag is cleared before the library is told to stop, so round callbacks still in
            // flight return early. Known devices stay in m_AdbDeviceList, so no gone events are
            // raised here.
            m_KeepScanning = false;
            AU_BRIVERIAAdbDevice_StopScan();
        }

        #region Engine
        /// <summary>
        /// Raises a gone event for each known device and empties m_AdbDeviceList, returning at once
        /// if it is already empty. It does not check m_KeepScanning or touch m_tempDeviceList.
        /// </summary>
        private void DoNotifySearchEngine_RemoveAll()
        {
            if (m_AdbDeviceList.Count == 0)
                return;
            BRIVERIADebug.WriteLine(LogType.Warning, "BRIVERIAAdbDiscoverThread.Event_NoInterface(). Remove all devices");

            // Entries are copied to an array first, because removing from a ListDictionary while
            // enumerating it makes the enumerator throw.
            DictionaryEntry[] aryDE = new DictionaryEntry[m_AdbDeviceList.Count];
            m_AdbDeviceList.CopyTo(aryDE, 0);
            foreach (DictionaryEntry deviceEntry in aryDE)
            {
                string deviceName = deviceEntry.Value.ToString();
                string deviceSN = deviceEntry.Key.ToString();
                // Each handler runs synchronously before its device is removed, so it can still
                // find the device in m_AdbDeviceList.
                if (this.m_DeviceGoneHandlers != null)
                {
                    this.m_DeviceGoneHandlers(deviceName, deviceSN);
                }
                m_AdbDeviceList.Remove(deviceEntry.Key);
                BRIVERIADebug.WriteLine(LogType.Info, "BRIVERIAAdbDiscoverThread(). [NoInterface, Removed] adb device: " + deviceName + "(" + deviceSN + ")");
            }
            aryDE = null;
        }
        /// <summary>
        /// Starts a fresh per-round set. When scanning is off, the old set is left as it was.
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
        /// Example: m_AdbDeviceList holds A and the round reports A, B, B. A is recorded for the
        /// round but raises nothing, since it is already known. The first B is added to both lists
        /// and raises one found event. The second B is ignored as a duplicate within the round.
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
        /// Example: m_AdbDeviceList holds A and B, and this round saw only A. B gets a gone event
        /// and is removed, leaving A. A round that reports no devices removes everything known.
        /// </summary>
        private void DoEndOfScanRound()
        {
            if (m_KeepScanning == false)
                return;
            // Remove which device we do not scan

            DictionaryEntry[] aryDE = new DictionaryEntry[m_AdbDeviceList.Count];
            // Works on a copy for the same reason as DoNotifySearchEngine_RemoveAll, since entries
            // are removed inside the loop.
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
                    // Removal follows the handler call, so handlers still see the device while
                    // they run.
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
            // Only records that disposal happened. No native registration or list is released
            // here; DeInit and Stop do that.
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
            // Skips the finalizer, whose only work is this same flag-setting call.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Destructor to release unmanaged resources
        /// </summary>
        ~BRIVERIAAdbDiscoverThread()
        {
            // Runs Dispose(false) during finalization when Dispose was never called.
            this.Dispose(false);
        }
        #endregion
    }
}

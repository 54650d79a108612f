/*
 * Watches WMI for USB controller-device associations being created or removed and passes each
 * event to caller-supplied handlers, then helps those handlers turn an event into device
 * identifiers and check vendor IDs. Init creates one watcher per non-null handler in a shared
 * scope and keeps it in a static field, and DeInit stops and clears those fields, so DeInit should
 * run before Init is called again.
 */
using System;
using System.Management;
using PCLinkService.Utility;

namespace PCLinkService.USB
{
    public class USBDeviceMonitor
    {
        /// <summary>
        /// Matches text such as VID_18D1&amp;PID_4EE7: the VID_ and PID_ tags, each followed by
        /// four characters from the class.
        /// </summary>
        public const string VID_PID_MATCH_REGEXP = @"VID_[0-9|A-F]{4}&PID_[0-9|A-F]{4}";

        public static ushort GOOGLE_VENDOR_ID = 0x18D1;
        public static ushort BRIVERIA_VENDOR_ID = 0x0B05;

        /// <summary>
        /// Static watchers shared by Init and DeInit; each is null whenever it is not running.
        /// </summary>
        private static ManagementEventWatcher m_PlugInUSBMonitor = null;
        private static ManagementEventWatcher m_UnPlugUSBMonitor = null;

        public static string USB_PLUGIN_EVENTCLASS = "__InstanceCreationEvent";
        public static string USB_UNPLUG_EVENTCLASS = "__InstanceDeletionEvent";
        /// <summary>
        /// Limits both queries to instances of the Win32_USBControllerDevice association class.
        /// </summary>
        public static string USB_CONDITION = "TargetInstance isa 'Win32_USBControllerDevice'";

        public static void Init(EventArrivedEventHandler usbPlugInHandler, EventArrivedEventHandler usbUnPlugHandler)
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"root\CIMV2");
                scope.Options.EnablePrivileges = true;

                if (usbPlugInHandler != null)
                {
                    WqlEventQuery q = new WqlEventQuery(USB_PLUGIN_EVENTCLASS, USB_CONDITION);
                    // WMI polls for these instance events at this interval, so a plug or unplug
                    // can be reported up to about a second late.
                    q.WithinInterval = TimeSpan.FromSeconds(1);
                    m_PlugInUSBMonitor = new ManagementEventWatcher(scope, q);
                    m_PlugInUSBMonitor.EventArrived += usbPlugInHandler;
                    m_PlugInUSBMonitor.Start();
                }
                if (usbUnPlugHandler != null)
                {
                    WqlEventQuery q = new WqlEventQuery(USB_UNPLUG_EVENTCLASS, USB_CONDITION);
                    q.WithinInterval = TimeSpan.FromSeconds(1);
                    m_UnPlugUSBMonitor = new ManagementEventWatcher(scope, q);
                    m_UnPlugUSBMonitor.EventArrived += usbUnPlugHandler;
                    m_UnPlugUSBMonitor.Start();
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or starting either watcher is logged and stops
                // whichever one already started, so callers never get only half the monitoring.
                BRIVERIADebug.WriteLine(LogType.Error, "USBDeviceMonitor.Init(). Exception:" + ex.Message);
                DeInit();
            }
        }

        /// <summary>
        /// Can be called repeatedly; an exception from Stop is swallowed, and that watcher's field
        /// then stays set.
        /// </summary>
        public static void DeInit()
        {
            try
            {
                if (m_PlugInUSBMonitor != null)
                {
                    m_PlugInUSBMonitor.Stop();
                    m_PlugInUSBMonitor = null;
                }
                if (m_UnPlugUSBMonitor != null)
                {
                    m_UnPlugUSBMonitor.Stop();
                    m_UnPlugUSBMonitor = null;
                }
            }
            catch (Exception) { }
        }

        public static USBControllerDevice[] CurrentUSBDeviceInfo(EventArrivedEventArgs e)
        {
            ManagementBaseObject mbo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if ((mbo != null) && (mbo.ClassPath.ClassName == "Win32_USBControllerDevice"))
            {
                // Quotes are stripped and the text after the first '=' is kept, so
                // Win32_USBController.DeviceID="PCI\X" gives PCI\X; any further '=' segments are
                // dropped.
                string Antecedent = (mbo["Antecedent"] as string).Replace("\"", string.Empty).Split(new char[] { '=' })[1];
                string Dependent = (mbo["Dependent"] as string).Replace("\"", string.Empty).Split(new char[] { '=' })[1];
                return new USBControllerDevice[]
                {
                    new USBControllerDevice { Antecedent = Antecedent, Dependent = Dependent }
                };
            }
            // Null means the event carried no TargetInstance of the expected class.
            return null;
        }

        /// <summary>
        /// Only the vendor ID decides the result; productID is accepted but not checked.
        /// </summary>
        public static bool IsBRIVERIADevice(ushort vendorID, ushort productID) {
            if ((BRIVERIA_VENDOR_ID == vendorID) || (GOOGLE_VENDOR_ID == vendorID))
            {
                return true;
            }
            return false;
        }
    }
}

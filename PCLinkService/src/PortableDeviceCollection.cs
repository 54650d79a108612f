using System;
using System.Collections.ObjectModel;
using PortableDeviceApiLib;
using System.Runtime.InteropServices;
using System.Management;

namespace PCLinkService
{
    /// <summary>
    /// A collection of PortableDevices that represents all
    /// Media Transfer Protocol (MTP) devices connected to this computer.
    /// </summary>
    public class PortableDeviceCollection : Collection<PortableDevice>
    {
        /// <summary>
        /// Adds a device reported by the scan callback to the collection.
        /// </summary>
        /// <param name="deviceId">The Device ID reported by the scan.</param>
        private void HandlerEvent(string deviceId, Int32 retrievedDeviceCount)
        {
            Add(new PortableDevice(deviceId));
        }

        /// <summary>
        /// Keeps the delegate referenced so the garbage collector does not reclaim it while native
        /// code still holds its function pointer.
        /// </summary>
        private ScanCallback m_Instance;
	    private readonly PortableDeviceManager _deviceManager;

        [DllImport("EnumeratePortableDeviceLib.dll")]
        private static extern void WPDDevice_SCAN_SetCallback(ScanCallback fn);

        [DllImport("EnumeratePortableDeviceLib.dll")]
        private static extern void WPDDevice_SCAN_GetCurrentWPDDevices();

        /// <summary>
        /// The class constructor
        /// </summary>
	    public PortableDeviceCollection()
	    {
	        _deviceManager = new PortableDeviceManagerClass();
            m_Instance = new ScanCallback(HandlerEvent);
            WPDDevice_SCAN_SetCallback(m_Instance);
	    }

        /// <summary>
        /// Scans for the currently connected MTP devices; each device found
        /// is added to the collection through the scan callback.
        /// </summary>
        public void RefreshWithCallback()
        {   
            WPDDevice_SCAN_GetCurrentWPDDevices();
        }

        public Boolean hasDevice(String name)
        {
            // ModelName needs an open device, so each one is connected first; Connect does nothing
            // for a device that is already open.
            foreach (PortableDevice device in this)
            {
                device.Connect();
                Console.WriteLine("NAME:"+device.ModelName);
                if (device.ModelName.Equals(name))
                {
                    return true;
                }
            }
            return false;
        }

        private delegate void ScanCallback(string deviceId,Int32 retrievedDeviceCount);

        public static PortableDevice getDeviceByName(String name) {
            PortableDeviceCollection manager = new PortableDeviceCollection();
            manager.RefreshWithCallback();
             
            // Sees only the devices added by the time RefreshWithCallback returns. Each one is
            // connected before its model is read.
            foreach (PortableDevice device in manager)
            {
                device.Connect();
                // The model must match exactly and the protocol must start with "MTP". The first
                // match is returned still connected, and every other device is disconnected.
                if (device.ModelName.Equals(name) && device.Protocal.StartsWith("MTP"))
                {
                    return device;
                }
                device.Disconnect();
            }
            Console.WriteLine("no such device, return null");
            return null;
        
        }

    }
}

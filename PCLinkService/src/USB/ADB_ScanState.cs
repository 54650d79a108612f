namespace PCLinkService.USB
{
    /// <summary>
    /// The messages BRIVERIAUtility.dll sends to the discover threads. The warning values are the
    /// numbers SearchEngine and EnvChecker switch on (8 to 15), so every member takes its value
    /// from ADBDeviceEvent, which holds the same codes.
    /// </summary>
    public enum ADB_ScanState
    {
        AdbServerRunning = (int)ADBDeviceEvent.Event_EnvIsReady,
        Event_BeginScan = (int)ADBDeviceEvent.Event_ScanOneTime,
        Event_EndScan = (int)ADBDeviceEvent.Event_ScanComplete,
        Event_FoundNewDevice = (int)ADBDeviceEvent.Event_DeviceAdded,
        Warning_No_Adb_Interface = (int)ADBDeviceEvent.Warning_No_Adb_Interface,
        Warning_Has_Adb_Interface = (int)ADBDeviceEvent.Warning_Has_Adb_Interface,
        Warning_USB_UNAUTHORIZED = (int)ADBDeviceEvent.Warning_USB_UNAUTHORIZED,
        Warning_USB_REBOOTANDROID = (int)ADBDeviceEvent.Warning_USB_REBOOTANDROID,
        Warning_USB_NO_SUPPORTED_DEVICE = (int)ADBDeviceEvent.Warning_USB_NO_SUPPORTED_DEVICE,
        Warning_Installing_Driver = (int)ADBDeviceEvent.Warning_Installing_Driver,
        Warning_Failed_To_Installing_Driver = (int)ADBDeviceEvent.Warning_Failed_To_Installing_Driver,
        Warning_Success_To_Installing_Driver = (int)ADBDeviceEvent.Warning_Success_To_Installing_Driver
    }
}

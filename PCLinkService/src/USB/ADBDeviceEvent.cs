/*
 * Lists scan events and warning codes for attached devices.
 */
namespace PCLinkService.USB
{
    public enum ADBDeviceEvent
    {
        Event_EnvIsReady,
        Event_ScanOneTime,
        Event_ScanComplete,
        Event_ClearAll,
        Event_DeviceAdded,
        Event_DeviceLeft,
        Event_CurrentList,
        /// <summary>
        /// Warning_START and Warning_END only bracket the warnings: a value v is a warning code
        /// when Warning_START &lt; v &lt; Warning_END.
        /// </summary>
        Warning_START,
        Warning_No_Adb_Interface,
        Warning_Has_Adb_Interface,
        Warning_USB_UNAUTHORIZED,
		Warning_USB_REBOOTANDROID,
		Warning_USB_NO_SUPPORTED_DEVICE,
        Warning_Installing_Driver,
        Warning_Failed_To_Installing_Driver,
        Warning_Success_To_Installing_Driver,
        Warning_END
    }
}

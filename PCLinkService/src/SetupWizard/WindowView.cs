/*
 * Declares delegates for page messages and for reporting a found device, plus enums for wizard
 * messages, the two connection kinds and ten ordered page indices.
 */
using System.Windows;

namespace PCLinkService.SetupWizard
{
    public delegate void UICALLBACKHandler(MESSAGE_TYPE msg, int data);

    public delegate void ConnectionCALLBACK(SearchEngine.SearchType type, bool bUSB, string model, string snOrip, string uuid);

    public enum MESSAGE_TYPE
    {
        MSGTYPE_CONNECT_TYPE = 0,
        MSGTYPE_GOTO_PREV = 1,
        MSGTYPE_GOTO_NEXT = 2,
        MSGTYPE_GOTO_SPECIFIC_PAGE = 3,
        MSGTYPE_CLOSE_DIALOG = 4
    };

    public enum CONNECTION_TYPE
    {
        CONNECTION_TYPE_ANDROID_USB,
        CONNECTION_TYPE_ANDROID_WIFI,
    };

    public enum WindowViewIndex
    {
        /// <summary>
        /// Begin and End lie just outside the pages, so an index i is a real page when Begin &lt; i
        /// &lt; End, that is, 0 to 9.
        /// </summary>
        WindowViewIndex_Begin = -1,

        Welcome = 0,
        LaunchPCLink = 1,
        TurnOnNotification = 2,
        ConnectMethod = 3,
        SearchingDevice = 4,
        NoDeviceFound = 5,
        DeviceFound = 6,
        AddTrustList = 7,
        AutoConnectSetting = 8,
        Done = 9,

        WindowViewIndex_End = 10,
    };
}

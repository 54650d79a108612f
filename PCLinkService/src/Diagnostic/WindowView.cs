/*
 * Declares a callback delegate taking a message type and an int, with enums for those messages,
 * connection choices and three page indices bracketed by Begin and End sentinels.
 */
using System.Windows;

namespace PCLinkService.Diagnostic
{
    public delegate void UICALLBACKHandler(MESSAGE_TYPE msg, int data);

    public enum MESSAGE_TYPE
    {
        MSGTYPE_CONNECT_TYPE = 0,
        MSGTYPE_GOTO_PREV = 1,
        MSGTYPE_GOTO_NEXT = 2,
    };

    public enum CONNECTION_TYPE
    {
        CONNECTION_TYPE_ANDROID_5_USB,
        CONNECTION_TYPE_ANDROID_4_USB,
        CONNECTION_TYPE_ANDROID_5_WIFI,
        // No method chosen yet.
        CONNECTION_TYPE_UNKNOWN,
    };

    public enum WindowViewIndex
    {
        WindowViewIndex_Begin = -1,

        ChooseConnectMethod = 0,
        ConnectionTutorial = 1,
        EnvChecker = 2,

        WindowViewIndex_End = 3,
    };
}

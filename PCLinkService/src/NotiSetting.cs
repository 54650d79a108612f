/*
 * Defines enums for manager state, notification filtering and notification message codes;
 * NotificationMessage values run 0 to 7 without gaps, mixing implicit and explicit numbers.
 */
namespace PCLinkService
{
    public enum PCLinkManagerState
    {
        LOLLIPOP,
        KITKAT,
        NONE        
    };

    public enum NotificationSetting
    {
        RECEIVE_ALL,
        BLOCK_ALL,
        CUSTOMIZED
    }

    public enum NotificationMessage
    {
        NOTI_THREAD_STOP = 0,
        NOTI_APP_FEEDBACK,
        NOTI_STOP_APP_NOTI,
        NOTI_POSTED = 3,
        NOTI_REMOVED = 4,
        NOTI_CONNECTED = 5,
        NOTI_SHOW_HISTORY_ITEM = 6,
        NOTI_HIDE_HISTORY_ITEM
    }
}

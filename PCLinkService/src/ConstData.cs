/*
 * Central table of the names for system-wide named mutexes; ConnectionDialog takes
 * CONNECTION_DIALOG_MUTEX to allow only one open dialog and CONNECTION_DIALOG_ONECLICK_MUTEX to
 * accept only one row click, plus a path-length limit.
 */
namespace PCLinkService
{
    class ConstData
    {
        /// <summary>
        /// The Global\ prefix puts the named object in the machine-wide namespace, so it is seen
        /// across all sessions and not only the current one.
        /// </summary>
        public static string PCLINK_SERVICE_MUTEX               = @"Global\PCLINK_SERVICE_FBAB3822-B50D-41AE-8AA5-6A1D77343F46";

        /// <summary>
        /// Each name joins a readable prefix with a GUID suffix; two processes that open the same
        /// string share one mutex, so any edit to a value must be made in every process that uses
        /// it.
        /// </summary>
        public static string CONNECTION_DIALOG_MUTEX            = @"Global\CONNECTION_DIALOG_1F988551-864F-4353-AB26-FB8DA216BBCD";
        public static string CONNECTION_DIALOG_ONECLICK_MUTEX = @"Global\CONNECTION_DIALOG_ONECLICK_610B6FAB-441D-484A-9B2B-5376734B22F8";
        public static string SETTING_DIALOG_MUTEX               = @"Global\SETTING_DIALOG_FA5D27EA-E7A6-4218-8D22-6CB1F0D088A3";
        public static string LICENSE_WND_MUTEX                  = @"Global\LICENSE_WND_3878E29D-75D2-4B53-8239-6F1040E18238";
        public static string RELEASE_WND_MUTEX                  = @"Global\RELEASE_WND_77208470-107E-4DCB-811A-C735FAD3D5CF";
        public static string FAQ_WND_MUTEX                      = @"Global\FAQ_WND_C0ACBB8D-1326-491B-917F-728CCF7D9351";
        public static string POPUP_WND_CONNECTING_MUTEX         = @"Global\POPUP_WND_CONNECTING_8305AAA6-D82B-45CA-AC16-2AA0338D5E2A";
        public static string POPUP_WND_INSTALL_DRIVER_MUTEX     = @"Global\POPUP_WND_INSTALL_DRIVER_2DD721D2-517D-48E1-9343-4FDE2F029EA9";
        public static string POPUP_WND_WHATS_WRONG_MUTEX        = @"Global\POPUP_WND_WHATS_WRONG_3EBCE302-D5FD-4F17-AA34-FD39AC713089";
        public static string POPUP_WND_UPGRADE_VERIFY_MUTEX     = @"Global\POPUP_WND_UPGRADE_VERIFY_06CD23EA-3B70-425F-8EA5-08B318095B0F";
        public static string POPUP_WND_WIFI_CONFIRM_HINT_MUTEX  = @"Global\POPUP_WND_WIFI_CONFIRM_HINT_6818199D-B317-4C45-84CD-A9882C171A31";
        public static string POPUP_WND_ADB_CONFLICT_MUTEX       = @"Global\POPUP_WND_ADB_CONFLICT_CC5EE053-D1D2-4FD8-9260-B60B55CF7CF5";
        public static string POPUP_WND_INSTALL_ANDROID_APK_MUTEX = @"Global\POPUP_WND_INSTALL_ANDROID_APK_65EF6DF9-2A3C-4277-A43E-FDF0EFF7C3A7";

        /// <summary>
        /// This and the setup-wizard name share a GUID suffix, but their prefixes differ, so the
        /// two names are still separate mutexes.
        /// </summary>
        public static string POPUP_WND_DIAGNOSTIC_MUTEX = @"Global\POPUP_WND_DIAGNOSTIC_E727F119-446D-4A97-B24A-5F7DB835B808";

        public static string POPUP_WND_SETUP_WIZARD_MUTEX = @"Global\POPUP_WND_SETUP_WIZARD_E727F119-446D-4A97-B24A-5F7DB835B808";

        public static string POPUP_BUG_REPORT_WND_MUTEX = @"Global\BUG_REPORT_WND_8402672E-A013-4B9B-9BFD-2C8DCF572583";

        public static string POPUP_UPDATE_ANDROID_DIALOG_MUTEX = @"Global\POP_UP_UPDATE_ANDROID_DIALOG_207D9074-1DD0-4FF8-9471-26D922FBC4A5";

        public static string POPUP_CONNOT_CONNECT_MIRROR_DIALOG_MUTEX = @"Global\POPUP_CONNOT_CONNECT_MIRROR_DIALOG_41437DCF-9F39-425A-ABBB-29D4ECCDF94E";

        public static string AUTO_CONNECT_AVOID_DUPLICATE_MUTEX = @"Global\AUTO_CONNECT_AVOID_DUPLICATE_FD552817-C2AE-4F45-A2C3-D20B0C751425";

        /// <summary>
        /// The classic Windows limit on path length in characters, including the terminating null.
        /// </summary>
        public const int MAX_PATH = 260;
    }
}

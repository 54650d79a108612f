using System;
using Microsoft.Win32;
using PCLinkService.GoogleAnalytics;

namespace PCLinkService.Utility
{
    /// <summary>
    /// The service's settings, kept under HKCU\SOFTWARE\BRIVERIA\PCLink beside the analytics
    /// counters in its GA subkey. Flags are DWORDs holding 0 or 1; a missing value reads as the
    /// default each getter names.
    /// </summary>
    static class RegistryUtil
    {
        private const string REGISTRY_SUB_KEY = @"SOFTWARE\BRIVERIA\PCLink";

        private const string REGISTRY_TOPMOST = "TopMost";
        private const string REGISTRY_CLEAN_LOGS = "CleanLogs";
        private const string REGISTRY_KEEP_RECEIVING_NOTIFICATION = "KeepReceivingNotification";
        private const string REGISTRY_ANDROID_FEATURE_SET = "AndroidFeatureSet";
        private const string REGISTRY_GA_FEATURE_SET = "GAFeatureSet";
        private const string REGISTRY_TRUSTED_WIFI_MODEL = "TrustedWiFiModel";
        private const string REGISTRY_TRUSTED_WIFI_UUID = "TrustedWiFiUUID";
        private const string REGISTRY_SAVE_FILE_PATH = "SaveFilePath";
        private const string REGISTRY_AUTO_CONNECTION_WIFI = "AutoConnectionWifi";
        private const string REGISTRY_AUTO_CONNECTION_USB = "AutoConnectionUsb";
        private const string REGISTRY_LAUNCH_MIRROR_FIRST_WIFI = "LaunchMirrorFirstWifi";
        private const string REGISTRY_LAUNCH_MIRROR_FIRST_USB = "LaunchMirrorFirstUsb";
        private const string REGISTRY_SETUP_WIZARD = "SetupWizard";
        private const string REGISTRY_ALPHA_STAGE = "AlphaStage";
        private const string REGISTRY_BETA_STAGE = "BetaStage";
        private const string REGISTRY_SHOW_UPGRADE_TIME = "ShowUpgradeTime";
        private const string REGISTRY_ANDROID_NOTIFICATION_SETTINGS = "AndroidNotificationSettings";
        private const string REGISTRY_SHOW_WIFI_CONFIRM_HINT = "ShowWiFiConfirmHint";

        private static int ReadInt(string name, int idefault) { return GARegistryUtil.RegReadDwordVal(name, idefault, REGISTRY_SUB_KEY); }
        private static bool ReadFlag(string name, bool bDefault) { return ReadInt(name, bDefault ? 1 : 0) != 0; }
        private static string ReadString(string name, string strDefault) { return GARegistryUtil.RegReadStringVal(name, strDefault, REGISTRY_SUB_KEY); }
        private static void WriteInt(string name, int value) { GARegistryUtil.RegWriteVal(name, value, RegistryValueKind.DWord, REGISTRY_SUB_KEY); }
        private static void WriteFlag(string name, bool value) { WriteInt(name, value ? 1 : 0); }
        private static void WriteString(string name, string value) { GARegistryUtil.RegWriteVal(name, value, RegistryValueKind.String, REGISTRY_SUB_KEY); }

        // Progress windows stay under other windows unless this is set.
        public static bool IsTopMost() { return ReadFlag(REGISTRY_TOPMOST, false); }

        // True until a clean has run, so the first start on a cleaning day cleans.
        public static bool ShouldCleanLogs() { return ReadFlag(REGISTRY_CLEAN_LOGS, true); }
        public static void NeedToCleanLogs(bool bNeed) { WriteFlag(REGISTRY_CLEAN_LOGS, bNeed); }

        // 1 keeps the notification channel when the mirror closes; 0 goes back to connecting.
        public static int IsKeepReceivingNotification() { return ReadInt(REGISTRY_KEEP_RECEIVING_NOTIFICATION, 1); }
        public static void SetKeepReceivingNotification(int iKeep) { WriteInt(REGISTRY_KEEP_RECEIVING_NOTIFICATION, iKeep); }

        // Feature bits the phone reported (Utility/Features.cs); 0 while no phone is connected.
        public static int GetAndroidFeatureSet() { return ReadInt(REGISTRY_ANDROID_FEATURE_SET, 0); }
        public static void SetAndroidFeatureSet(int iFeatures) { WriteInt(REGISTRY_ANDROID_FEATURE_SET, iFeatures); }
        public static void SetGAFeatureSet(int iFeatures) { WriteInt(REGISTRY_GA_FEATURE_SET, iFeatures); }

        public static string GetTrustedWiFiUUID() { return ReadString(REGISTRY_TRUSTED_WIFI_UUID, ""); }
        public static void setTrustedWiFiUUID(string uuid) { WriteString(REGISTRY_TRUSTED_WIFI_UUID, uuid); }
        public static void setTrustedWiFiModel(string model) { WriteString(REGISTRY_TRUSTED_WIFI_MODEL, model); }

        /// <summary>
        /// Forgets the trusted UUID when it is the one given. True when it was removed or none was
        /// saved; false when another phone's UUID is saved, which is then kept.
        /// </summary>
        public static bool removeTrustedWiFiUUID(string uuid)
        {
            string saved = GetTrustedWiFiUUID();
            if (saved.Length != 0 && saved != uuid)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "removeTrustedWiFiUUID(). another UUID is trusted: " + saved);
                return false;
            }
            WriteString(REGISTRY_TRUSTED_WIFI_UUID, "");
            return true;
        }

        // Forgets the trusted model only when it is the one given.
        public static void removeTrustedWiFiModel(string model)
        {
            if (ReadString(REGISTRY_TRUSTED_WIFI_MODEL, "") == model)
            {
                WriteString(REGISTRY_TRUSTED_WIFI_MODEL, "");
            }
        }

        // Folder for received files and screenshots; never empty.
        public static string GetSaveFilePath()
        {
            string path = ReadString(REGISTRY_SAVE_FILE_PATH, "");
            return path.Length != 0 ? path : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\PC Link";
        }
        public static void SetSaveFilePath(string path) { WriteString(REGISTRY_SAVE_FILE_PATH, path); }

        public static bool IsAutoConnectionWifi() { return ReadFlag(REGISTRY_AUTO_CONNECTION_WIFI, false); }
        public static bool IsAutoConnectionUsb() { return ReadFlag(REGISTRY_AUTO_CONNECTION_USB, false); }
        public static bool IsLaunchMirrorFirstWifi() { return ReadFlag(REGISTRY_LAUNCH_MIRROR_FIRST_WIFI, false); }
        public static bool IsLaunchMirrorFirstUsb() { return ReadFlag(REGISTRY_LAUNCH_MIRROR_FIRST_USB, false); }
        public static void EnableAutoConnectionWifi(bool bEnable) { WriteFlag(REGISTRY_AUTO_CONNECTION_WIFI, bEnable); }
        public static void EnableAutoConnectionUsb(bool bEnable) { WriteFlag(REGISTRY_AUTO_CONNECTION_USB, bEnable); }
        public static void EnableLaunchMirrorFirstWifi(bool bEnable) { WriteFlag(REGISTRY_LAUNCH_MIRROR_FIRST_WIFI, bEnable); }
        public static void EnableLaunchMirrorFirstUsb(bool bEnable) { WriteFlag(REGISTRY_LAUNCH_MIRROR_FIRST_USB, bEnable); }

        // True until the setup wizard has been completed once, so a first start shows it.
        public static bool GetSetupWizard() { return ReadFlag(REGISTRY_SETUP_WIZARD, true); }
        public static void SetSetupWizard(bool bShow) { WriteFlag(REGISTRY_SETUP_WIZARD, bShow); }

        // Opt-ins to the test upgrade channels.
        public static bool HasAlphaStage() { return ReadFlag(REGISTRY_ALPHA_STAGE, false); }
        public static bool HasBetaStage() { return ReadFlag(REGISTRY_BETA_STAGE, false); }

        // "yyyyMMdd" of the day an upgrade was declined, "0" when none was.
        public static string GetShowUpgradeTime() { return ReadString(REGISTRY_SHOW_UPGRADE_TIME, "0"); }
        public static void setShowUpgradeTime(string strDate) { WriteString(REGISTRY_SHOW_UPGRADE_TIME, strDate); }

        // 0 receives every notification, 1 blocks all, 2 blocks the apps in the block list.
        public static int GetAndroidNotificationSettings() { return ReadInt(REGISTRY_ANDROID_NOTIFICATION_SETTINGS, 0); }
        public static void SetAndroidNotificationSettings(int iSetting) { WriteInt(REGISTRY_ANDROID_NOTIFICATION_SETTINGS, iSetting); }

        public static bool ShowWiFiConfirmHint() { return ReadFlag(REGISTRY_SHOW_WIFI_CONFIRM_HINT, true); }

        public static bool Is64BitOS() { return Environment.Is64BitOperatingSystem; }

        public static bool Is64BitProcessor()
        {
            string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
            return arch.EndsWith("64") || Environment.Is64BitOperatingSystem;
        }
    }
}

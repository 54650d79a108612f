/*
 * Keeps analytics state in DWORD values under a fixed subkey of HKEY_CURRENT_USER: one-shot flags
 * (NeedCheck, NewUser, OSVersion) and pending install and uninstall counters. Each public getter
 * or setter maps to one value through the private helpers. The helpers open the key afresh on
 * every call and swallow exceptions, so reads fall back to a caller-given default and writes
 * report failure by returning false.
 */
using System;
using Microsoft.Win32;

namespace PCLinkService.GoogleAnalytics
{
    public static class GARegistryUtil
    {
        private const string REGISTRY_SUB_KEY = @"SOFTWARE\\BRIVERIA\\PCLink\\GA";

        private const string REGISTRY_GA_OSVERSION = "OSVersion"; //DWORD
        private const string REGISTRY_GA_NEED_CHECK = "NeedCheck";    //DWORD

        private const string REGISTRY_GA_NEW_USER = "NewUser";    //DWORD
        private const string REGISTRY_GA_SILENT_INSTALL = "SilentInstall";    //DWORD
        private const string REGISTRY_GA_NORMAL_INSTALL = "NormalInstall";    //DWORD

        private const string REGISTRY_GA_UNINSTALL_COUNT = "UnInstallCount";  //DWORD

        public static bool ShouldCheckCount()
        {
            // A missing NeedCheck defaults to 1, so a check counts as needed until SentCheckDone
            // writes 0; any value other than 1 counts as done.
            int iCheckCount = RegReadDwordVal(REGISTRY_GA_NEED_CHECK, 1);
            if (1 != iCheckCount)
            {
                return false;
            }
            return true;
        }
        public static void SentCheckDone() { RegWriteVal(REGISTRY_GA_NEED_CHECK, 0, RegistryValueKind.DWord); }

        public static bool ShouldSendOSVersion()
        {
            // Unlike the other flags, OSVersion defaults to 0, and it means already sent only when
            // it equals 1.
            int iOSVersionCount = RegReadDwordVal(REGISTRY_GA_OSVERSION, 0);
            if (1 != iOSVersionCount)
            {
                return true;
            }
            return false;
        }

        public static void SentOSVersion() { RegWriteVal(REGISTRY_GA_OSVERSION, 1, RegistryValueKind.DWord); }


        public static bool IsNewUser()
        {
            // A missing NewUser value counts as a new user; SentOldUser writes 0 to end that
            // state.
            int iNewUserCount = RegReadDwordVal(REGISTRY_GA_NEW_USER, 1);
            if (1 != iNewUserCount)
            {
                return false;
            }
            return true;
        }
        public static void SentOldUser() { RegWriteVal(REGISTRY_GA_NEW_USER, 0, RegistryValueKind.DWord); }
        public static int GetSilentInstallCount()
        {
            // Counters read as 0 when the value or the key is absent.
            return RegReadDwordVal(REGISTRY_GA_SILENT_INSTALL, 0);
        }
        public static void SetSilentInstallCount(int iCount) { RegWriteVal(REGISTRY_GA_SILENT_INSTALL, iCount, RegistryValueKind.DWord); }
        public static int GetNormalInstallCount()
        {
            return RegReadDwordVal(REGISTRY_GA_NORMAL_INSTALL, 0);
        }
        public static void SetNormalInstallCount(int iCount) { RegWriteVal(REGISTRY_GA_NORMAL_INSTALL, iCount, RegistryValueKind.DWord); }
        public static int GetUnInstallCount()
        {
            return RegReadDwordVal(REGISTRY_GA_UNINSTALL_COUNT, 0);
        }
        public static void SetUnInstallCount(int iCount) { RegWriteVal(REGISTRY_GA_UNINSTALL_COUNT, iCount, RegistryValueKind.DWord); }

        private static int RegReadDwordVal(string KeyName, int idefault)
        {
            try
            {
                // CreateSubKey opens the key and creates it if absent, so even a read can create
                // the subkey.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(REGISTRY_SUB_KEY);
                if (rk == null)
                {
                    return idefault;
                }
                // If the stored value is not a DWORD, for example a string or a QWORD, the
                // unboxing cast throws InvalidCastException and the catch returns idefault.
                int retval = (int)rk.GetValue(KeyName, idefault);
                rk.Close();
                return retval;
            }
            catch (Exception)
            {
                return idefault;
            }
        }
        private static string RegReadStringVal(string KeyName, string strdefault)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(REGISTRY_SUB_KEY);
                if (rk == null)
                {
                    return strdefault;
                }
                // A value that is not a string makes the cast throw, and the catch returns
                // strdefault.
                string retval = (string)rk.GetValue(KeyName, strdefault);
                rk.Close();
                return retval;
            }
            catch (Exception)
            {
                return strdefault;
            }
        }
        /// <summary>
        /// Returns false on any exception, such as denied access; the public setters return void
        /// and do not pass this result on.
        /// </summary>
        private static bool RegWriteVal(string KeyName, object Value, RegistryValueKind type)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(REGISTRY_SUB_KEY);
                rk.SetValue(KeyName, Value, type);
                rk.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

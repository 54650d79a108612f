/*
 * Keeps small state flags and counters as DWORD values under one subkey of HKEY_CURRENT_USER. Each
 * flag has a reader that compares the stored value with 1 and a writer that stores the done value;
 * each counter has a plain integer getter and setter. All of them go through the internal helpers,
 * which open the subkey with CreateSubKey, so even a read creates the key when it is missing. The
 * helpers turn any failure into the given default or a false result.
 */
using System;
using Microsoft.Win32;
using PCLinkService.Utility;

namespace PCLinkService.GoogleAnalytics
{
    public static class GARegistryUtil
    {
        const string REGISTRY_SUB_KEY = "SOFTWARE\\\\BRIVERIA\\\\PCLink\\\\GA";
      
        const string REGISTRY_GA_OSVERSION = "OSVersion";
        const string REGISTRY_GA_NEED_CHECK = "NeedCheck";
        const string REGISTRY_GA_NEW_USER = "NewUser";
        const string REGISTRY_GA_SILENT_INSTALL = "SilentInstall";
        const string REGISTRY_GA_NORMAL_INSTALL = "NormalInstall";
        const string REGISTRY_GA_UNINSTALL_COUNT = "UnInstallCount";

        public static Boolean ShouldCheckCount()
        {
            // Defaults to 1, so this returns true until SentCheckDone stores 0; any stored value
            // other than 1 counts as done.
            int iCheckCount = RegReadDwordVal(REGISTRY_GA_NEED_CHECK, 1);
            if (1 != iCheckCount)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        public static void SentCheckDone()
        {
            RegWriteVal(REGISTRY_GA_NEED_CHECK, 0, RegistryValueKind.DWord);
        }

        public static Boolean ShouldSendOSVersion()
        {
            // Opposite sense: defaults to 0, so this returns true until SentOSVersion stores 1. A
            // failed read also returns the default, so it reports true again.
            int iOSVersionCount = RegReadDwordVal(REGISTRY_GA_OSVERSION, 0);
            if (1 != iOSVersionCount)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static void SentOSVersion()
        {
            RegWriteVal(REGISTRY_GA_OSVERSION, 1, RegistryValueKind.DWord);
        }


        public static Boolean IsNewUser()
        {
            // True while the value is missing or 1; SentOldUser stores 0 to end it.
            int iNewUserCount = RegReadDwordVal(REGISTRY_GA_NEW_USER, 1);
            if (1 != iNewUserCount)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        public static void SentOldUser()
        {
            RegWriteVal(REGISTRY_GA_NEW_USER, 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Counters read as 0 when missing. Setters overwrite the stored value, so counting needs a
        /// read, a change and a write back.
        /// </summary>
        public static int GetSilentInstallCount()
        {
            return RegReadDwordVal(REGISTRY_GA_SILENT_INSTALL, 0);
        }
        public static void SetSilentInstallCount(int iCount)
        {
            GARegistryUtil.RegWriteVal(REGISTRY_GA_SILENT_INSTALL, iCount, RegistryValueKind.DWord);
        }

        public static int GetNormalInstallCount()
        {
            return RegReadDwordVal(REGISTRY_GA_NORMAL_INSTALL, 0);
        }
        public static void SetNormalInstallCount(int iCount)
        {
            GARegistryUtil.RegWriteVal(REGISTRY_GA_NORMAL_INSTALL, iCount, RegistryValueKind.DWord);
        }

        public static int GetUnInstallCount()
        {
            return RegReadDwordVal(REGISTRY_GA_UNINSTALL_COUNT, 0);
        }
        public static void SetUnInstallCount(int iCount)
        {
            GARegistryUtil.RegWriteVal(REGISTRY_GA_UNINSTALL_COUNT, iCount, RegistryValueKind.DWord);
        }



        /// <summary>
        /// Returns idefault when the subkey cannot be created, when the value is missing, or when
        /// reading fails. The stored value is cast to int, so a value of another kind fails the
        /// cast and the catch returns the default.
        /// </summary>
        internal static int RegReadDwordVal(string KeyName, int idefault, string subKey = REGISTRY_SUB_KEY)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(subKey);
                if (rk == null)
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "RegReadDwordVal(). Error! failed to create subkey: " + subKey);
                    return idefault;
                }

                int iValue = (int)rk.GetValue(KeyName, idefault);
                BRIVERIADebug.WriteLine(LogType.Info, "RegReadDwordVal(). KeyName: " + KeyName + " , value: " + iValue);

                rk.Close();

                return iValue;
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "RegReadDwordVal(). Error! Exception: " + ex.ToString());
                return idefault;
            }
        }

        /// <summary>
        /// Same pattern as RegReadDwordVal but for strings; a stored value that is not a string
        /// fails the cast and yields strdefault.
        /// </summary>
        internal static string RegReadStringVal(string KeyName, string strdefault, string subKey = REGISTRY_SUB_KEY)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(subKey);
                if (rk == null)
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "RegReadStringVal(). Error! failed to create subkey: " + subKey);
                    return strdefault;
                }

                string strValue = (string)rk.GetValue(KeyName, strdefault);
                BRIVERIADebug.WriteLine(LogType.Info, "RegReadStringVal(). KeyName: " + KeyName + " , value: " + strValue);

                rk.Close();

                return strValue;
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "RegReadStringVal(). Error! Exception: " + ex.ToString());
                return strdefault;
            }
        }

        /// <summary>
        /// Creates the subkey if needed and stores the value with the given kind; returns true on
        /// success, or false after logging any exception.
        /// </summary>
        internal static bool RegWriteVal(string KeyName, object Value, RegistryValueKind type, string subKey = REGISTRY_SUB_KEY)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(subKey);

                rk.SetValue(KeyName, Value, type);
                rk.Close();
                return true;
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "RegWriteVal(). Error! Exception: " + ex.ToString());
                return false;
            }
        }
    }
}

/*
 * Keeps an in-memory list of blocked apps, kept sorted by app name, loaded lazily from a text file
 * under the application data folder and rewritten in full after each add or removal. The file
 * stores each entry as two lines, app name then package name, which LoadBlockList reads back in
 * pairs. IsAppBlock checks the registry notification setting first and falls back to the list only
 * when that setting is neither block-all nor receive-all. A shared lock object guards list changes
 * and file writes. Adding an entry also switches the setting to customized and raises
 * BlockListChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PCLinkService.Common;
using PCLinkService.Utility;

namespace PCLinkService
{
    static class BlockList
    {
        private static string CURRENT_PATH = Constant.BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER;
        private static string SEPARATOR = @"\";
        private static string DATA_PATH = @"\data";
        private static string BLOCKLIST_PATH = @"\data\data";

        public class BlockAppInfo
        {
            public string AppName;
            public string PackageName;
        }
        private class BlockAppInfoComparer : IComparer<BlockAppInfo>
        {
            /// <summary>
            /// Null entries sort before non-null ones, and the rest compare by AppName with
            /// string.CompareTo, which is culture-sensitive; this is the order BinarySearch in
            /// AddBlockApp relies on.
            /// </summary>
            public int Compare(BlockAppInfo x, BlockAppInfo y)
            {
                if (x == null)
                {
                    if (y == null)
                        return 0;
                    else
                        return -1;
                }
                else
                {
                    if (y == null)
                        return 1;
                    else
                        return x.AppName.CompareTo(y.AppName);
                }
            }
        }
        private static BlockAppInfoComparer AppNameComparer = new BlockAppInfoComparer();
        private static List<BlockAppInfo> _BlockList = null;
        private static object Lock = new object();
        public delegate void UpdateBlockList();
        /// <summary>
        /// Starts with an empty delegate, so raising the event needs no null check when nobody has
        /// subscribed.
        /// </summary>
        public static event UpdateBlockList BlockListChanged = delegate { };
        static public void AddBlockApp(string packageName, string appName)
        {
            if (_BlockList == null)
                LoadBlockList();

            BlockAppInfo tmpBlockAppInfo;
            int index;
            lock(Lock)
            {
                tmpBlockAppInfo = new BlockAppInfo { AppName = appName, PackageName = packageName };
                // When no entry has the same AppName, BinarySearch returns the bitwise complement
                // of the insertion point. For example, adding B to [A, C] returns -2, and ~(-2) =
                // 1 inserts it between them. A match by AppName is replaced, so app names stay
                // unique even when package names differ.
                index = _BlockList.BinarySearch(tmpBlockAppInfo, AppNameComparer);
                if (index < 0)
                    _BlockList.Insert(~index, tmpBlockAppInfo);
                else
                    _BlockList[index] = tmpBlockAppInfo;
            }
            // The file is written after this lock is released; UpdateBlockListToFile takes the
            // same lock itself.
            UpdateBlockListToFile();
            RegistryUtil.SetAndroidNotificationSettings((int)NotificationSetting.CUSTOMIZED);
            BlockListChanged();
        }

        static public bool IsAppBlock(string packageName)
        {
            // The registry setting overrides the list, so block-all and receive-all answer without
            // loading the file.
            if (RegistryUtil.GetAndroidNotificationSettings() == (int)NotificationSetting.BLOCK_ALL)
                return true;
            if (RegistryUtil.GetAndroidNotificationSettings() == (int)NotificationSetting.RECEIVE_ALL)
                return false;

            if (_BlockList == null)
                LoadBlockList();
            int index;
            lock (Lock)
            {
                // This is a linear scan by PackageName, because the list is ordered by AppName
                // rather than by package.
                index = _BlockList.FindIndex((BlockAppInfo blockInfo) => { return (blockInfo.PackageName == packageName); });
            }
            return (index >= 0);
        }
        static public List<BlockAppInfo> GetAppList()
        {
            if (_BlockList == null)
                LoadBlockList();
            return _BlockList;
        }

        /// <summary>
        /// Indices are removed one at a time, so each later index refers to the list as already
        /// shortened by the earlier removals.
        /// </summary>
        static public void RemoveFromBlockList(List<int> indices)
        {
            if (_BlockList == null)
                LoadBlockList();

            int i;
            lock(Lock)
            {
                for (i = 0; i < indices.Count; i++)
                {
                    _BlockList.RemoveAt(indices[i]);
                }
            }
            UpdateBlockListToFile();
        }

        /// <summary>
        /// Empties the cached list and deletes the file; it does not change the registry setting or
        /// raise BlockListChanged.
        /// </summary>
        static public void ClearBlockList()
        {
            lock(Lock)
            {
                if (_BlockList != null)
                    _BlockList.Clear();
            }
            if (File.Exists(CURRENT_PATH + BLOCKLIST_PATH))
            {
                File.Delete(CURRENT_PATH + BLOCKLIST_PATH);
            }
        }

        /// <summary>
        /// Creates the data directory if needed and returns its path ending in a backslash, so
        /// callers can append a file name.
        /// </summary>
        static public string GetIconPath()
        {
            if (!Directory.Exists(CURRENT_PATH + DATA_PATH))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "create data directory");
                Directory.CreateDirectory(CURRENT_PATH + DATA_PATH);
            }

            return CURRENT_PATH + DATA_PATH + SEPARATOR;
        }

        static private void UpdateBlockListToFile()
        {
            if (!Directory.Exists(CURRENT_PATH + DATA_PATH))
            {
                BRIVERIADebug.WriteLine(LogType.Info, "create data directory");
                Directory.CreateDirectory(CURRENT_PATH + DATA_PATH);
            }
            lock (Lock)
            {
                // Passing false overwrites the file, so each call writes the whole list, two lines
                // per entry in sorted order.
                StreamWriter writeFile = new StreamWriter(CURRENT_PATH + BLOCKLIST_PATH, false, Encoding.UTF8);
                for (int i = 0; i < _BlockList.Count; i++)
                {
                    writeFile.WriteLine(_BlockList[i].AppName);
                    writeFile.WriteLine(_BlockList[i].PackageName);
                }
                writeFile.Close();
            }
        }
        static private void LoadBlockList()
        {
            lock (Lock)
            {
                // A caller that waited here while another thread loaded the list keeps that list.
                if (_BlockList != null)
                    return;
                // The list is assigned before the folder and file checks, so a missing file leaves
                // an empty list and later calls do not try to load again.
                _BlockList = new List<BlockAppInfo>();
                if (!Directory.Exists(CURRENT_PATH + DATA_PATH))
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "Block list: directory not exist");
                    return;
                }
                if (!File.Exists(CURRENT_PATH + BLOCKLIST_PATH))
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "Block list: file not exist");
                    return;
                }
                int state = 0;
                string tmpReadLine;
                // The holder is allocated for the first pair and reset to null after each add, so
                // every pair gets a fresh object.
                BlockAppInfo tmpBlockAppInfo = new BlockAppInfo();
                StreamReader readFile = new StreamReader(CURRENT_PATH + BLOCKLIST_PATH);
                while ((tmpReadLine = readFile.ReadLine()) != null)
                {
                    System.Console.WriteLine(tmpReadLine);
                    // Even-numbered lines give the app name and odd-numbered lines the package
                    // name. An entry is added only when its package line is read, so a trailing
                    // unmatched name is dropped. For example, the lines "Mail", "com.a.mail",
                    // "Chat" yield one entry.
                    if (state % 2 == 0)
                    {
                        if (tmpBlockAppInfo == null)
                            tmpBlockAppInfo = new BlockAppInfo();
                        tmpBlockAppInfo.AppName = tmpReadLine;
                    }
                    else
                    {
                        tmpBlockAppInfo.PackageName = tmpReadLine;
                        _BlockList.Add(tmpBlockAppInfo);
                        tmpBlockAppInfo = null;
                    }
                    state++;
                }
                readFile.Close();
            }
        }
    }
}

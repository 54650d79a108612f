/*
 * Tests the block list and the registry-backed settings against real storage. SettingsFixture
 * deletes every value under the current user's settings key, clears the block list file and drops
 * the in-memory list, both before and after each test. ReloadBlockList nulls BlockList's private
 * static field by reflection, so the next call reads the file again and the tests see what was
 * persisted rather than what was cached. Both test classes are in the settings collection, so they
 * do not run at the same time against the shared key and file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using PCLinkService;
using PCLinkService.Common;
using PCLinkService.Utility;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>Clears the service's settings and block list file around each test.</summary>
    public abstract class SettingsFixture : IDisposable
    {
        private const string SettingsKey = @"SOFTWARE\BRIVERIA\PCLink";
        /// <summary>
        /// Backslashes become forward slashes so Path.Combine builds a usable path to the data/data
        /// file under the application data folder.
        /// </summary>
        protected static readonly string BlockListFile = Path.Combine(Constant.BRIVERIA_PCLINK_APPLICATION_DATA_FOLDER.Replace('\\', '/'), "data", "data");

        protected SettingsFixture()
        {
            Clear();
        }

        public void Dispose()
        {
            Clear();
        }

        private static void Clear()
        {
            // CreateSubKey opens the key or creates it, so Clear also works on a first run; only
            // values are deleted, and any subkeys stay.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
            }
            // The file is cleared before the cache is dropped, so the next read finds an empty
            // list.
            BlockList.ClearBlockList();
            ReloadBlockList();
        }

        /// <summary>Forgets the in-memory list, as a new start of the service does.</summary>
        protected static void ReloadBlockList()
        {
            // With the static field null, the next BlockList call must load the list again;
            // SetValue takes null as its target because the field is static.
            typeof(BlockList).GetField("_BlockList", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    [Collection("settings")]
    public class BlockListTests : SettingsFixture
    {
        [Fact]
        public void BlockedAppIsKeptInItsFileAndReadBackAfterReload()
        {
            BlockList.AddBlockApp("com.example.mail", "Mail");
            BlockList.AddBlockApp("com.example.chat", "Chat");

            // The file keeps two lines per app, name then package, in the order the apps were
            // added.
            Assert.Equal(new[] { "Chat", "com.example.chat", "Mail", "com.example.mail" }, File.ReadAllLines(BlockListFile));
            ReloadBlockList();
            // After the reload, the list is rebuilt from those lines in the same order.
            Assert.Equal(new[] { "Chat/com.example.chat", "Mail/com.example.mail" },
                         BlockList.GetAppList().Select(a => a.AppName + "/" + a.PackageName));
            Assert.True(BlockList.IsAppBlock("com.example.mail"));
        }

        [Fact]
        public void IsAppBlockFollowsTheNotificationSetting()
        {
            BlockList.AddBlockApp("com.example.mail", "Mail");
            // After an app is added the setting reads 2, where only listed apps are blocked. The
            // checks below show that 0 blocks even a listed app no more, and 1 blocks an unlisted
            // app as well.
            Assert.Equal(2, RegistryUtil.GetAndroidNotificationSettings());
            Assert.True(BlockList.IsAppBlock("com.example.mail"));
            Assert.False(BlockList.IsAppBlock("com.example.news"));

            RegistryUtil.SetAndroidNotificationSettings(0);
            Assert.False(BlockList.IsAppBlock("com.example.mail"));

            RegistryUtil.SetAndroidNotificationSettings(1);
            Assert.True(BlockList.IsAppBlock("com.example.news"));
        }

        [Fact]
        public void RemovingEntriesInDescendingOrderRemovesThoseEntries()
        {
            foreach (string name in new[] { "A", "B", "C", "D" })
            {
                BlockList.AddBlockApp("com.example." + name, name);
            }

            // Indices are zero-based in the order added, so 3 is D and 1 is B, which leaves A and
            // C.
            BlockList.RemoveFromBlockList(new List<int> { 3, 1 });

            ReloadBlockList();
            Assert.Equal(new[] { "A", "C" }, BlockList.GetAppList().Select(a => a.AppName));
        }
    }

    [Collection("settings")]
    public class RegistryUtilTests : SettingsFixture
    {
        [Fact]
        public void MissingValuesReadAsTheDefaultsCallersRelyOn()
        {
            Assert.True(RegistryUtil.ShouldCleanLogs());
            Assert.Equal(0, RegistryUtil.GetAndroidNotificationSettings());
            Assert.Equal(0, RegistryUtil.GetAndroidFeatureSet());
            // A missing show-upgrade time must not read as today's date in yyyyMMdd form.
            Assert.NotEqual(DateTime.Now.ToString("yyyyMMdd"), RegistryUtil.GetShowUpgradeTime());
            // The save path has a non-empty default even with no value stored.
            Assert.NotEqual("", RegistryUtil.GetSaveFilePath());
            Assert.True(RegistryUtil.ShowWiFiConfirmHint());
            Assert.False(RegistryUtil.HasAlphaStage() || RegistryUtil.HasBetaStage());
        }

        [Fact]
        public void TrustedPhoneIsForgottenOnlyByItsOwnUuid()
        {
            RegistryUtil.setTrustedWiFiModel("Phone A");
            RegistryUtil.setTrustedWiFiUUID("uuid-a");

            // Another phone asks to be forgotten: the trusted one stays.
            Assert.False(RegistryUtil.removeTrustedWiFiUUID("uuid-b"));
            Assert.Equal("uuid-a", RegistryUtil.GetTrustedWiFiUUID());

            Assert.True(RegistryUtil.removeTrustedWiFiUUID("uuid-a"));
            // After removal the UUID reads as the empty string, not null.
            Assert.Equal("", RegistryUtil.GetTrustedWiFiUUID());
            // With nothing saved, removal reports success, so callers go on to remove the model.
            Assert.True(RegistryUtil.removeTrustedWiFiUUID("uuid-b"));
        }
    }
}

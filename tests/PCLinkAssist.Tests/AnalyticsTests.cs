/*
 * Runs BriveriaAnalytics against the StubServer collector and checks that the install counts in
 * the GA registry key become event hits and are then set back to zero. The constructor deletes the
 * GA key and the GA.queue file, so each test starts empty. The collector writes each hit it
 * receives to a temporary file, which WaitForHits polls and turns into category/action/label
 * strings. The second test sends while no collector is listening, so its hits go to the queue
 * file, then starts the collector to see that queue resent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using PCLinkService.GoogleAnalytics;
using Xunit;

namespace PCLinkAssist.Tests
{
    /// <summary>PCLinkAssist's job: pending install counts in the registry become hits at the collector.</summary>
    public class AnalyticsTests : IDisposable
    {
        private const int Port = 18471; // the port App.config points GoogleAnalyticsUrl at
        private const string GaKey = @"SOFTWARE\BRIVERIA\PCLink\GA";
        /// <summary>
        /// GetTempFileName creates this file empty, so WaitForHits can read it before the first hit
        /// arrives.
        /// </summary>
        private readonly string m_Hits = Path.GetTempFileName();
        private readonly string m_Queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC Link", "ga", "GA.queue");
        private StubServer.Server m_Collector;

        public AnalyticsTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(GaKey, false);
            File.Delete(m_Queue);
        }

        public void Dispose()
        {
            // This is still null if a test ends before StartCollector runs, as the second test
            // does when its queue check fails.
            if (m_Collector != null)
            {
                m_Collector.Stop();
            }
            Registry.CurrentUser.DeleteSubKeyTree(GaKey, false);
            File.Delete(m_Hits);
        }

        private void StartCollector()
        {
            m_Collector = new StubServer.Server(Port, m_Hits);
            m_Collector.Start();
        }

        private static void SetCounts(int silent, int normal, int uninstall)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GaKey))
            {
                key.SetValue("SilentInstall", silent, RegistryValueKind.DWord);
                key.SetValue("NormalInstall", normal, RegistryValueKind.DWord);
                key.SetValue("UnInstallCount", uninstall, RegistryValueKind.DWord);
            }
        }

        /// <summary>"category/action[/label]" of each recorded hit, once `count` hits have arrived.</summary>
        private List<string> WaitForHits(int count)
        {
            List<string> hits = new List<string>();
            // Polls at most 200 times at 100 ms, about 20 s. On timeout it returns whatever
            // arrived, so the assertion shows the partial list.
            for (int i = 0; i < 200 && hits.Count < count; i++)
            {
                Thread.Sleep(100);
                hits = File.ReadAllLines(m_Hits).Select(line =>
                {
                    // A key ends at the first '=' and the value keeps any later '=', so the field
                    // "ea=a=b" gives the action "a=b".
                    Dictionary<string, string> f = line.Split('\t').ToDictionary(p => p.Split('=')[0], p => p.Substring(p.IndexOf('=') + 1));
                    return f["ec"] + "/" + f["ea"] + (f.ContainsKey("el") ? "/" + f["el"] : "");
                }).ToList();
            }
            return hits;
        }

        [Fact]
        public void PendingCountsArePostedAndCleared()
        {
            StartCollector();
            SetCounts(1, 1, 1);

            BriveriaAnalytics.Init();
            BriveriaAnalytics.GAEvent_CheckCount();

            List<string> hits = WaitForHits(6);
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(BriveriaAnalytics).Assembly.Location).FileVersion;
            string windows = Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor;
            // Sorted ordinally because the hits can arrive in any order; counts of 1, 1 and 1 are
            // expected to yield exactly these six.
            Assert.Equal(new[]
            {
                "NewUser/SilentInstall", "TotalInstall/" + version + "/NormalInstall", "TotalInstall/" + version + "/SilentInstall",
                "TotalUnInstall/" + version, "Upgrade/NormalInstall", "WindowsVersion/" + windows,
            }, hits.OrderBy(h => h, StringComparer.Ordinal));
            Assert.Equal(0, GARegistryUtil.GetSilentInstallCount());
            Assert.Equal(0, GARegistryUtil.GetNormalInstallCount());
            Assert.Equal(0, GARegistryUtil.GetUnInstallCount());
        }

        [Fact]
        public void HitsQueuedWhileOfflineAreResentAfterALaterSuccessfulSend()
        {
            SetCounts(0, 0, 2);
            BriveriaAnalytics.Init();
            BriveriaAnalytics.GAEvent_CheckCount();
            // No collector is listening yet, so this waits up to 10 s for the queue file to hold
            // the two hits expected from an uninstall count of 2, one line each.
            for (int i = 0; i < 100 && (!File.Exists(m_Queue) || File.ReadAllLines(m_Queue).Length < 2); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(2, File.ReadAllLines(m_Queue).Length);

            StartCollector();
            // Sends any event once the collector is up; its successful send is expected to resend
            // the two queued hits, making three in all.
            BriveriaAnalytics.GAEvent_Launch_TroubleShooting();

            List<string> hits = WaitForHits(3);
            Assert.Equal(2, hits.Count(h => h.StartsWith("TotalUnInstall/")));
            Assert.Contains("TroubleShooting/Launch", hits);
        }
    }
}

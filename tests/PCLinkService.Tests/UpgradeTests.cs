/*
 * Tests the Android configuration download and the feedback ticket post against a local HTTP
 * server on port 18472. ServerFixture gives each test a fresh temp folder to serve, laid out under
 * the LinkRim path the remote URL uses, and a temp file where the server records what it receives.
 * Its constructor also makes sure the configuration folder exists and deletes the local config
 * file. Tests call StartServer only when they want answers, and may call StopServer early so
 * nothing is listening; Dispose stops the server and removes both temp items.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using PCLinkService.Common;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>
    /// The stand-in upgrade and feedback server on the port App.config names, serving a fresh
    /// folder and recording into a fresh file; started only by the tests that want it.
    /// </summary>
    public abstract class ServerFixture : IDisposable
    {
        protected const string LinkRim = "pub/BRIVERIA/LiveUpdate/Release/ZenFone/APP/LinkRim/";
        /// <summary>
        /// Backslashes become slashes so the string concatenations below form a usable path.
        /// </summary>
        protected static readonly string ConfigFolder = Constant.BRIVERIA_ANDROID_VIDEO_CONFIG_FOLDER.Replace('\\', '/');
        protected static readonly string LocalConfig = ConfigFolder + "/androidconfig.txt";
        /// <summary>
        /// Only a folder name; the constructor creates it together with the LinkRim subfolders.
        /// </summary>
        protected readonly string m_Served = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// GetTempFileName creates an empty file at once, so the record starts empty for each test.
        /// </summary>
        protected readonly string m_Record = Path.GetTempFileName();
        protected StubServer.Server m_Server;

        protected ServerFixture()
        {
            Directory.CreateDirectory(m_Served + "/" + LinkRim);
            Directory.CreateDirectory(ConfigFolder);
            File.Delete(LocalConfig);
        }

        public void Dispose()
        {
            StopServer();
            Directory.Delete(m_Served, true);
            File.Delete(m_Record);
        }

        protected void StartServer()
        {
            // Uses the same port as Remote, serves files from m_Served and writes what it receives
            // into m_Record.
            m_Server = new StubServer.Server(18472, m_Record, m_Served);
            m_Server.Start();
        }

        protected void StopServer()
        {
            // The null check lets StopServer run twice, once from a test and again from Dispose,
            // without error.
            if (m_Server != null)
            {
                m_Server.Stop();
                m_Server = null;
            }
        }

        protected void Serve(string name, string content)
        {
            // Files are written under the LinkRim path so that Remote's URL finds them.
            File.WriteAllText(m_Served + "/" + LinkRim + name, content);
        }
    }

    [Collection("stand-in server")]
    public class AndroidConfigTests : ServerFixture
    {
        private const string Remote = "http://127.0.0.1:18472/" + LinkRim + "androidconfig.txt";

        private static void UpdateConfig()
        {
            // Downloads into LocalConfig + ".new" next to the local file; the tests expect that
            // temporary file to be gone afterwards.
            UpdateAndroidConfig.UpdateAndroidConfiguration(LocalConfig, LocalConfig + ".new", Remote);
        }

        [Fact]
        public void AndroidConfigIsFetchedIntoTheConfigurationFolder()
        {
            StartServer();
            Serve("androidconfig.txt", "<version>3</version>\nvideo=1\n");

            // On a first start the folder is missing: that run only creates it.
            Directory.Delete(ConfigFolder, true);
            // With the folder absent this run is expected only to recreate it; the second run does
            // the download.
            UpdateConfig();
            Assert.True(Directory.Exists(ConfigFolder));

            UpdateConfig();
            Assert.Equal("<version>3</version>\nvideo=1\n", File.ReadAllText(LocalConfig));
            Assert.False(File.Exists(LocalConfig + ".new"));
        }

        [Fact]
        public void AndroidConfigFromNoServerOrAMissingFileKeepsTheLocalOne()
        {
            File.WriteAllText(LocalConfig, "<version>1</version>");
            // First run: no server is listening. Second run: the server is up but serves no
            // androidconfig.txt. The local version 1 file must survive both.
            UpdateConfig();
            StartServer();
            UpdateConfig();
            Assert.Equal("<version>1</version>", File.ReadAllText(LocalConfig));
        }
    }

    [Collection("stand-in server")]
    public class FeedbackTests : ServerFixture
    {
        [Fact]
        public void TicketIsSentWithItsCustomFieldsAndTheLog()
        {
            StartServer();
            string log = Path.GetTempFileName();
            File.WriteAllText(log, "[log] adb started\n");

            // Sends with a log file; the server records the body as one JSON line, parsed below.
            Assert.True(UserVoice.PostTicket("user@example.com", "No notifications", "They stopped.", log));

            JObject sent = JObject.Parse(File.ReadAllLines(m_Record).Single());
            JToken ticket = sent["ticket"];
            Assert.Equal("user@example.com", (string)sent["email"]);
            Assert.Equal("No notifications", (string)ticket["subject"]);
            Assert.Equal("They stopped.", (string)ticket["message_html"]);
            Assert.Equal("PC Link for Windows", (string)ticket["custom_field_values"]["APP_LABEL"]);
            // appVersion is expected to be the service assembly's FileVersion.
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(UserVoice).Assembly.Location).FileVersion, (string)ticket["custom_field_values"]["appVersion"]);
            Assert.StartsWith("CurrentUICulture: ", (string)ticket["custom_field_values"]["modelName"]);
            JToken attachment = ticket["attachments_attributes"].Single();
            Assert.Equal("pclink_log", (string)attachment["name"]);
            Assert.Equal("text/plain", (string)attachment["content_type"]);
            // The log travels base64-encoded, and decoding it as UTF-8 must give back the exact
            // text.
            Assert.Equal("[log] adb started\n", Encoding.UTF8.GetString(Convert.FromBase64String((string)attachment["content"])));
            File.Delete(log);
        }

        [Fact]
        public void TicketFailsWhenTheReplyHasNoTicketOrNoServerAnswers()
        {
            StartServer();
            Assert.False(UserVoice.PostTicket("", "No notifications")); // refused: no e-mail
            StopServer();
            // With nothing listening, the post returns false instead of throwing.
            Assert.False(UserVoice.PostTicket("user@example.com", "No notifications"));
        }
    }
}

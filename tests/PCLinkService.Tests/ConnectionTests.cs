/*
 * Exercises ConnectionManager's static connection state and the WiFi discovery thread.
 * ConnectionManagerTests subscribe to the connected callback and record each bConnected value,
 * then drive onDeviceConnected, UpdateFunctionState and onDeviceConnectingStatusChange the way the
 * mirror and notification channels report. The expectation is that connected is raised once, and
 * disconnected only when no live channel remains. WiFiDiscoveryTests send UDP announcements to
 * loopback port 9986 and read the found and gone events the thread raises. Both classes are in the
 * non-parallel connection collection, and both Dispose methods call DisconnectDevice so the next
 * test starts idle.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using PCLinkService;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>ConnectionManager's state is static, so these run one at a time and end idle.</summary>
    [CollectionDefinition("connection", DisableParallelization = true)]
    public class ConnectionCollection { }

    [Collection("connection")]
    public class ConnectionManagerTests : IDisposable
    {
        /// <summary>
        /// One entry per connection callback, in the order raised: true for connected, false for
        /// disconnected.
        /// </summary>
        private readonly List<bool> m_Connected = new List<bool>();

        public ConnectionManagerTests()
        {
            // Subscribed per test instance and removed in Dispose; the event is static, so without
            // the removal a finished test's list would keep receiving later tests' callbacks.
            ConnectionManager.m_DeviceConnecttionCallBack += OnConnection;
        }

        public void Dispose()
        {
            // Returns the static state to idle before unsubscribing, so this test's own disconnect
            // is still recorded and does not reach the next test.
            ConnectionManager.DisconnectDevice();
            ConnectionManager.m_DeviceConnecttionCallBack -= OnConnection;
        }

        private void OnConnection(bool bUSB, bool bConnected)
        {
            m_Connected.Add(bConnected);
        }

        [Fact]
        public void ConnectedIsRaisedOnceHoweverOftenItIsReported()
        {
            // The mirror's connect command and the notification handshake both report it.
            ConnectionManager.onDeviceConnected();
            // The repeated report must not add a second true.
            ConnectionManager.onDeviceConnected();

            Assert.Equal(new[] { true }, m_Connected);
            Assert.True(ConnectionManager.IsConnected());
        }

        [Fact]
        public void ConnectionEndsOnlyWhenNeitherMirrorNorNotificationIsLive()
        {
            ConnectionManager.onDeviceConnected();
            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.CONNECTED);
            // INIT counts as live: while notification is only initialising, the mirror and
            // file-transfer disconnects below must not end the connection.
            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.INIT);

            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
            // File transfer was never reported connected, and its disconnect alone changes
            // nothing.
            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_FileTransfer, ConnectionManager.FunctionConnectState.DISCONNECTED);
            Assert.Equal(new[] { true }, m_Connected);

            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.DISCONNECTED);
            // Notification was the last live channel, so its disconnect raises false exactly once:
            // [true, false].
            Assert.Equal(new[] { true, false }, m_Connected);
            Assert.False(ConnectionManager.IsConnected());

            // Late reports from channels being torn down change nothing more.
            ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
            Assert.Equal(new[] { true, false }, m_Connected);
        }

        [Fact]
        public void MirrorClosedWithoutKeepingNotificationsIsConnectingUntilTheMirrorReturns()
        {
            List<bool> connecting = new List<bool>();
            // The connecting callback receives only bUSB; each call adds one entry.
            ConnectionManager.DeviceConnectingCallback onConnecting = (bUSB) => connecting.Add(bUSB);
            ConnectionManager.m_DeviceConnectingCallback += onConnecting;
            try
            {
                ConnectionManager.onDeviceConnected();
                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Notification, ConnectionManager.FunctionConnectState.CONNECTED);
                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.CONNECTED);

                // What RecvWindowMessage does on the mirror's Device_DisConnected with KeepReceivingNotification 0.
                ConnectionManager.UpdateFunctionState(ConnectionManager.FunctionType.Fun_Mirror, ConnectionManager.FunctionConnectState.DISCONNECTED);
                // The connecting report raises its callback once and leaves IsConnected true.
                ConnectionManager.onDeviceConnectingStatusChange(true);
                Assert.Single(connecting);
                Assert.True(ConnectionManager.IsConnected());

                // And on its Device_Connected, once the mirror is opened again.
                ConnectionManager.onDeviceConnected();
                ConnectionManager.onDeviceConnected();
                // After the connecting state the first onDeviceConnected raises connected again,
                // while the repeat still adds nothing: two trues in total.
                Assert.Equal(new[] { true, true }, m_Connected);
            }
            finally
            {
                // Removed in finally so a failed assertion does not leave this lambda on the
                // static event for later tests.
                ConnectionManager.m_DeviceConnectingCallback -= onConnecting;
            }
        }

        [Fact]
        public void DisconnectWhileIdleRaisesNothing()
        {
            ConnectionManager.DisconnectDevice();

            Assert.Empty(m_Connected);
        }
    }

    [Collection("connection")]
    public class WiFiDiscoveryTests : IDisposable
    {
        /// <summary>
        /// Each test instance creates and starts its own discovery thread, and Dispose stops it.
        /// </summary>
        private readonly WiFiDiscoverThread m_Discover = new WiFiDiscoverThread();
        private readonly List<string> m_Events = new List<string>();
        /// <summary>
        /// Set once per recorded event. AutoResetEvent clears on a successful wait, so several
        /// events arriving before one wait still give only a single signal.
        /// </summary>
        private readonly AutoResetEvent m_EventArrived = new AutoResetEvent(false);

        public WiFiDiscoveryTests()
        {
            m_Discover.NotifyDeviceFoundWithUUID += (name, ip, uuid) => Record("found " + name + " " + ip + " " + uuid);
            m_Discover.NotifyDeviceGone += (name, ip) => Record("gone " + name + " " + ip);
            m_Discover.Start();
        }

        public void Dispose()
        {
            ConnectionManager.DisconnectDevice();
            m_Discover.Stop();
        }

        private void Record(string e)
        {
            // Locked because the callbacks run on the discovery thread while NextEvent reads the
            // list from the test thread.
            lock (m_Events)
            {
                m_Events.Add(e);
            }
            m_EventArrived.Set();
        }

        private void Announce(string text)
        {
            using (UdpClient client = new UdpClient())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Sends plain UTF-8 text to loopback port 9986, where the tests expect the
                // discovery thread to listen.
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 9986));
            }
        }

        private string NextEvent(int seconds)
        {
            Assert.True(m_EventArrived.WaitOne(seconds * 1000), "no discovery event");
            lock (m_Events)
            {
                // Returns the newest event, not the next unread one, so events that arrived
                // together can be skipped.
                return m_Events[m_Events.Count - 1];
            }
        }

        [Fact]
        public void AnnouncedPhoneIsFoundAndGoneAfterSilence()
        {
            // Gives the receive thread started in the constructor time to bind, so the first
            // datagram is not sent before anything listens.
            Thread.Sleep(300);
            Announce("PC Link My Phone END 1234-abcd");
            Assert.Equal("found My Phone 127.0.0.1 1234-abcd", NextEvent(5));

            // The keep-alive runs out about 11 s after the last announcement.
            Assert.Equal("gone My Phone 127.0.0.1", NextEvent(20));
        }

        [Fact]
        public void ConnectingPausesDiscoveryAndReportsListedPhonesGone()
        {
            Thread.Sleep(300);
            Announce("PC Link My Phone END 1234-abcd");
            NextEvent(5);

            ConnectionManager.onDeviceConnected();
            // Connecting is expected to report the already listed phone gone.
            Assert.Equal("gone My Phone 127.0.0.1", NextEvent(5));

            Announce("PC Link Other Phone END 5678");
            // No event within 2 s after a new announcement shows that discovery stays paused while
            // connected.
            Assert.False(m_EventArrived.WaitOne(2000));
        }

        [Fact]
        public void StopEndsTheReceiveLoopBeforeAStartAgain()
        {
            Thread.Sleep(300);
            // Reads the private receive thread by reflection before Stop, because Start below
            // replaces it; the test can then still wait on the first loop's thread.
            Thread receiveThread = (Thread)typeof(WiFiDiscoverThread).GetField("mUdpReceiveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Discover);

            m_Discover.Stop();
            m_Discover.Start();

            Assert.True(receiveThread.Join(2000), "the receive loop of the first Start still runs");
        }
    }
}

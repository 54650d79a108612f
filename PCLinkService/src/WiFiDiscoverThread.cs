/*
 * Discovers phones on the local network by listening for UDP broadcasts on port 9986, and keeps a
 * list of them keyed by sender IP address. A receive thread parses each datagram for a "PC Link
 * <name> END" text. It adds unseen senders and raises the found events, or refreshes the countdown
 * of senders it already knows. An update thread counts every device down once a second and raises
 * the gone event when a countdown runs out. Both loops block on a shared wait handle while
 * ConnectionManager reports a connection, and the connection callback empties the list; Stop ends
 * both threads and releases the handles, after which Start can run again.
 */
using PCLinkService.Utility;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PCLinkService
{
    /// <summary>
    /// Owns two background threads and a socket; Dispose runs Stop, so disposing an instance ends
    /// discovery.
    /// </summary>
    class WiFiDiscoverThread : IDisposable
    {
        private const int DEFAULT_LISTEN_PORT = 9986;
        private const int DEFAULT_BROADCAST_PORT = 9985;
        /// <summary>
        /// Countdown given to a device on every matching broadcast, lowered by one on each pass of
        /// the update loop.
        /// </summary>
        private const int KEEPALIVE_TIMEOUT = 10;

        public delegate void DeviceFound(string name, IPAddress ip);
        /// <summary>
        /// Raised for each new device, with the text after END as uuid, or null when the broadcast
        /// has none.
        /// </summary>
        public delegate void DeviceFoundWithUUID(string name, IPAddress ip, string uuid);
        public delegate void DeviceGone(string name, IPAddress ip);

        // Each starts with an empty handler, so it can be raised with no subscriber.
        event DeviceFound mDeviceFound = delegate { };
        event DeviceFoundWithUUID mDeviceFoundWithUUID = delegate { };
        event DeviceGone mDeviceGone = delegate { };
        /// <summary>
        /// The public events only forward subscriptions to the private fields that this class
        /// raises.
        /// </summary>
        public event DeviceFound NotifyDeviceFound
        {
            add { mDeviceFound += value; }
            remove { mDeviceFound -= value; }
        }

        public event DeviceFoundWithUUID NotifyDeviceFoundWithUUID
        {
            add { mDeviceFoundWithUUID += value; }
            remove { mDeviceFoundWithUUID -= value; }
        }

        public event DeviceGone NotifyDeviceGone
        {
            add { mDeviceGone += value; }
            remove { mDeviceGone -= value; }
        }

        /// <summary>
        /// Keyed by the broadcast's sender address, so two names sent from one IP share one entry.
        /// Both threads and the connection callback read and change it, and enumerating a
        /// ConcurrentDictionary while entries are removed does not throw.
        /// </summary>
        private ConcurrentDictionary<IPAddress, DeviceInfo> WifiDeviceList;
        private Thread mUdpReceiveThread;
        private Thread mUpdateThread;
        private bool mIsDiscoveryStart = false;
        /// <summary>
        /// DeviceWaitHandle parks the update loop while the list is empty and is set by the receive
        /// loop on each matching packet; ReceiveWaitHandle is set while no phone is connected and
        /// gates both loops.
        /// </summary>
        private EventWaitHandle DeviceWaitHandle = null;
        private EventWaitHandle ReceiveWaitHandle = null;
        private Socket mUdpSocket = null;

        class DeviceInfo
        {
            public string Name;
            public IPAddress IP;
            /// <summary>
            /// Refreshed to KEEPALIVE_TIMEOUT on each broadcast; -1 marks an entry already reported
            /// gone, which the receive loop treats as a new device.
            /// </summary>
            public int Alive;

            public DeviceInfo(string name, IPAddress ip, int alive)
            {
                Name = name;
                IP = ip;
                Alive = alive;
            }
        }

        public void Start()
        {
            WifiDeviceList = new ConcurrentDictionary<IPAddress, DeviceInfo>();
            mIsDiscoveryStart = true;
            // Discovery pauses while a phone is connected; Stop removes this handler again.
            ConnectionManager.m_DeviceConnecttionCallBack += OnDeviceConnectionChanged;

            // Handles and threads are made only when absent, so a second Start without Stop keeps
            // the running threads while replacing the list.
            if (DeviceWaitHandle == null)
            {
                DeviceWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            }

            if (ReceiveWaitHandle == null)
            {
                // Starts signalled only if no phone is connected now, so a connection made before
                // Start keeps both loops waiting until the disconnect callback sets it.
                ReceiveWaitHandle = new EventWaitHandle(!ConnectionManager.IsConnected(), EventResetMode.ManualReset);
            }

            if (mUdpReceiveThread == null)
            {
                mUdpReceiveThread = new Thread(UdpReceiveThreadProc);
                // Background threads do not keep the process alive if Stop is never called.
                mUdpReceiveThread.IsBackground = true;
                mUdpReceiveThread.Start();
            }

            if (mUpdateThread == null)
            {
                mUpdateThread = new Thread(UpdateThreadProc);
                mUpdateThread.IsBackground = true;
                mUpdateThread.Start();
            }
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        public void Stop()
        {
            ConnectionManager.m_DeviceConnecttionCallBack -= OnDeviceConnectionChanged;
            // Cleared first, and the socket closed, so the receive loop leaves its blocking
            // ReceiveFrom and ends before the handles below are closed.
            mIsDiscoveryStart = false;
            if (mUdpSocket != null)
            {
                mUdpSocket.Close();
                mUdpSocket = null;
            }

            if (mUpdateThread != null)
            {
                // The update loop is aborted rather than signalled, so it ends even while parked
                // on DeviceWaitHandle or inside its one-second sleep; Join waits until it has
                // ended.
                mUpdateThread.Abort();
                mUpdateThread.Join();
            }

            if (mUdpReceiveThread != null)
            {
                // A loop paused by a connection is released to see the cleared flag, and both
                // loops have ended before the handles and the list below go.
                ReceiveWaitHandle.Set();
                mUdpReceiveThread.Join();
            }

            if (DeviceWaitHandle != null)
            {
                // Set before Close releases any thread still waiting on the handle.
                DeviceWaitHandle.Set();
                DeviceWaitHandle.Close();
            }
            DeviceWaitHandle = null;

            if (ReceiveWaitHandle != null)
            {
                ReceiveWaitHandle.Set();
                ReceiveWaitHandle.Close();
            }
            ReceiveWaitHandle = null;

            mUdpReceiveThread = null;
            mUpdateThread = null;

            // With the list null, getCount reports 0 until the next Start.
            if (WifiDeviceList != null)
            {
                WifiDeviceList.Clear();
                WifiDeviceList = null;
            }
        }

        private void OnDeviceConnectionChanged(bool bUSB, bool bConnected)
        {
            if (bConnected)
            {
                //lock udpbroadcast when android device is connected
                BRIVERIADebug.WriteLine(LogType.Info, "WifiDiscoveryThread: stop broadcast (because connected)");
                // Reset makes both loops block at their next WaitOne; a receive already waiting in
                // ReceiveFrom drops its packet through the WaitOne(0) check.
                ReceiveWaitHandle.Reset();

                if (WifiDeviceList != null)
                {
                    // clear wifi device list
                    BRIVERIADebug.WriteLine(LogType.Info, "WifiDiscoveryThread: Clear WifiDevice list (because connected)");

                    // Every listed device is reported gone before removal, so subscribers see the
                    // list empty out.
                    foreach (var item in WifiDeviceList)
                    {
                        DeviceInfo device = item.Value;
                        BRIVERIADebug.WriteLine(LogType.Info, "[Wi-Fi] Device Gone: " + device.Name + "/" + device.IP);
                        mDeviceGone(device.Name, device.IP);
                        device.Alive = -1;
                        DeviceInfo outdevice;
                        WifiDeviceList.TryRemove(device.IP, out outdevice);
                    }
                    // Clear also removes any entry the enumeration did not visit, such as one
                    // added by the receive loop meanwhile, without a gone event.
                    WifiDeviceList.Clear();
                }
            }
            else
            {
                //unlock broadcast when device disconnected
                BRIVERIADebug.WriteLine(LogType.Info, "unlock udpbroadcast thread (because disconnected)");
                // Both loops run again; the list is empty, so the update loop parks until the next
                // broadcast.
                ReceiveWaitHandle.Set();
            }
        }

        private void UpdateThreadProc()
        {
            while (mIsDiscoveryStart)
            {
                ReceiveWaitHandle.WaitOne();

                // With nothing to count down, the loop sleeps until a matching packet or Stop sets
                // DeviceWaitHandle; the Reset first keeps a set left over from earlier packets
                // from letting it spin.
                if (WifiDeviceList.Count == 0)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "lock UpdateThreadProc");
                    DeviceWaitHandle.Reset();
                    DeviceWaitHandle.WaitOne();
                }

                int countIndex = 0;
                foreach (var item in WifiDeviceList)
                {
                    DeviceInfo device = item.Value;
                    // Example: a device refreshed to 10 reads 9, 8 and so on down to 0 over ten
                    // passes, and is reported gone and removed on the eleventh pass, about 11
                    // seconds after its last broadcast, unless a broadcast resets it to 10 first.
                    if (device.Alive == 0)
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "[Wi-Fi] Device Gone: " + device.Name + "/" + device.IP);
                        mDeviceGone(device.Name, device.IP);
                        // -1 before removal tells the receive loop, if it still holds this entry,
                        // to add the sender afresh.
                        device.Alive = -1;
                        DeviceInfo outdevice;
                        WifiDeviceList.TryRemove(device.IP, out outdevice);
                    }
                    else
                    {
                        device.Alive--;
                    }
                    countIndex++;
                }

                // One pass per second is what makes Alive a count of seconds.
                Thread.Sleep(1000);
            }
        }

        private void UdpReceiveThreadProc()
        {
            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, DEFAULT_LISTEN_PORT);

            Socket udpReceive = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            mUdpSocket = udpReceive;
            // ReuseAddress lets this bind succeed while another socket uses the same port.
            udpReceive.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            udpReceive.Bind(ipLocal);
            BRIVERIADebug.WriteLine(LogType.Info, "Bind UDP Port 9986 to receive broadcast event from android device via Wi-Fi.");
            // Each ReceiveFrom overwrites Remote with the sender's address, which becomes the
            // device key.
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            EndPoint Remote = sender;
            while (mIsDiscoveryStart)
            {
                //lock thread when android device is connected
                ReceiveWaitHandle.WaitOne();
                // A Stop that set the handle to release this wait is seen here, before another
                // blocking receive.
                if (!mIsDiscoveryStart)
                {
                    break;
                }

                MatchCollection matches = null;
                MatchCollection uuidMatches = null;
                try
                {
                    Byte[] buffer = new Byte[1024];
                    int size = udpReceive.ReceiveFrom(buffer, ref Remote);
                    // A packet awaited since before discovery paused is dropped.
                    if (!ReceiveWaitHandle.WaitOne(0))
                    {
                        continue;
                    }
                    BRIVERIADebug.WriteLine(LogType.Info, "In UdpReceiveThreadProc: " + Encoding.UTF8.GetString(buffer, 0, size));

                    BRIVERIADebug.WriteLine(LogType.Info, ((IPEndPoint)Remote).Address.ToString());
                    string recvMsg = Encoding.UTF8.GetString(buffer, 0, size);
                    BRIVERIADebug.WriteLine(LogType.Info, "[Wi-Fi broadcast] recvMsg: " + recvMsg);

                    // Example: "PC Link Phone END abc" matches both patterns, with name "Phone"
                    // and uuid "abc", while "PC Link Phone END" matches only the first; the greedy
                    // name runs to the last " END" that still lets the match succeed.
                    const string REGEX_STRING_MATCH = "PC Link (?<DeviceName>.+) END";
                    const string REGEX_STRING_MATCH_UUID = "PC Link (?<DeviceName>.+) END (?<DeviceUuid>.+)";

                    matches = Regex.Matches(recvMsg, REGEX_STRING_MATCH, RegexOptions.Singleline);
                    uuidMatches = Regex.Matches(recvMsg, REGEX_STRING_MATCH_UUID, RegexOptions.Singleline);
                }

                catch (Exception e)
                {
                    // A failed receive, including the one Stop causes by closing the socket,
                    // leaves matches null, so nothing below runs and the loop rechecks the flag.
                    BRIVERIADebug.WriteLine(LogType.Error, "UdpReceiveThreadProc ex:" + e.Message);
                }

                if (matches != null && matches.Count != 0)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "matches not null & count != 0");

                    //wake up DeviceUpdateThread.
                    DeviceWaitHandle.Set();

                    IPAddress deviceIP = ((IPEndPoint)Remote).Address;
                    DeviceInfo device = null;
                    // A known sender that is still being counted only has its countdown refreshed
                    // and raises no event; its name is kept even if the broadcast now carries
                    // another.
                    if (WifiDeviceList.TryGetValue(deviceIP, out device) && device.Alive >= 0)
                    {
                        device.Alive = KEEPALIVE_TIMEOUT;
                    }
                    else
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "UdpReceiveThreadProc: new device");

                        Group group = matches[0].Groups["DeviceName"];
                        string deviceName = group.Value;
                        device = new DeviceInfo(deviceName, deviceIP, KEEPALIVE_TIMEOUT);

                        // AddOrUpdate also covers an entry still present with Alive -1, or one
                        // added between TryGetValue and here, by replacing it with the new one.
                        WifiDeviceList.AddOrUpdate(deviceIP, device, (oldkey, oldvalue) => device);

                        //for 2.0
                        if (uuidMatches != null && uuidMatches.Count > 0)
                        {
                            Group uuidGroup = uuidMatches[0].Groups["DeviceUuid"];
                            BRIVERIADebug.WriteLine(LogType.Info, "UdpReceiveThreadProc: new 2.0 device: " + uuidGroup.Value);
                            mDeviceFoundWithUUID(device.Name, deviceIP, uuidGroup.Value);
                        }
                        else
                        {
                            mDeviceFoundWithUUID(device.Name, deviceIP, null);
                        }
                        // Raised after the UUID event, so a handler of both keeps the UUID.
                        mDeviceFound(device.Name, deviceIP);

                        BRIVERIADebug.WriteLine(LogType.Info, "[Wi-Fi broadcast] New Device: " + device.Name + "/" + deviceIP);
                    }
                }
            }
            // Reached once the flag is cleared; Stop may already have closed this socket.
            udpReceive.Close();
        }

        /// <summary>
        /// Returns 0 before Start and after Stop, when the list is null.
        /// </summary>
        public int getCount()
        {
            if (WifiDeviceList==null)
                return 0;
            if (WifiDeviceList.IsEmpty)
                return 0;            
            return WifiDeviceList.Count;
        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region IDisposable pattern

        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. Only an explicit Dispose runs Stop,
        /// because from the finalizer the managed objects it touches may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
                Stop();
            disposed = true;
        }

        ~WiFiDiscoverThread()
        {
            Dispose(false);
        }

        #endregion
    }
}

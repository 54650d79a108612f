/*
 * Runs one file-transfer session with a remote device over TCP, moving files in both directions
 * with two threads. The receive thread connects with up to ten attempts, then reads request
 * headers from the stream and queues a ReceiveFileProc for each. It also works through the head of
 * that queue, over MTP when a USB device is found or over the TCP stream otherwise. The output
 * thread sends each queued SendFileProc in turn and sleeps on mWakeOutputEvent while its queue is
 * empty. Start must run before files are queued, Stop clears the shared run flag and closes the
 * socket, and the proc events call back in to remove finished entries and keep the pending-receive
 * count.
 */
using PCLinkService.Common;
using PCLinkService.FileTransfer;
using PCLinkService.Utility;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PCLinkService
{
    class FileTransferThread
    {
        /// <summary>
        /// Message event will be send to main windows
        /// </summary>
        public event SendMessage SendMessageToMainWindow = delegate { };

        /// <summary>
        /// STOP is raised when the connection attempts give up and again when the receive thread
        /// finishes its cleanup.
        /// </summary>
        public enum FileTransferMessage
        {
            STOP = 0
        }

        public delegate void SendMessage(FileTransferMessage msg);

        /// <summary>
        /// Non-null while a receive thread exists, so a second Start does not create another one;
        /// Stop sets it back to null.
        /// </summary>
        Thread mReceiveThread;
        /// <summary>
        /// Kept as a field so Stop, running on another thread, can close the socket the receive
        /// thread is using.
        /// </summary>
        TcpClient mClient;
        IPAddress mRemoteIp;
        int mRemotePort;
        /// <summary>
        /// Loop condition for both the receive and output threads; Start sets it and Stop clears
        /// it.
        /// </summary>
        bool mIsThreadStart;
        /// <summary>
        /// Outgoing queue: the head is the file being sent, and entries leave through onSendStop or
        /// the output thread's exception handlers.
        /// </summary>
        List<SendFileProc> mSendingList;
        /// <summary>
        /// Pending incoming requests. The receive loop handles the head, and the event handlers add
        /// or remove entries under a lock on this list.
        /// </summary>
        List<ReceiveFileProc> mReceivingList;
        /// <summary>
        /// Manual-reset event that wakes the output thread when a send is queued or Stop runs.
        /// </summary>
        EventWaitHandle mWakeOutputEvent;
        /// <summary>
        /// Only this buffer's length is used in this class, as the upper bound on readBytes' chunk
        /// size.
        /// </summary>
        byte[] mData = new byte[16384];

        /// <summary>
        /// Count of queued receive requests not yet stopped: raised when a request is queued,
        /// lowered in onReceiveStop. While it is above zero, header reads use a short timeout so
        /// the loop can return to the queue.
        /// </summary>
        int unreceivedcount;

        /// <summary>
        /// Initiate thread member and Tcp object
        /// </summary>
        /// <param name="ip">Remote device ip</param>
        /// <param name="port">Remote device tcp port</param>
        public FileTransferThread(string ip, int port)
        {
            // IPAddress.Parse throws on a malformed address, so a bad ip fails here before any
            // thread exists.
            mRemoteIp = IPAddress.Parse(ip);
            mRemotePort = port;

            mSendingList = new List<SendFileProc>();
            mReceivingList = new List<ReceiveFileProc>();
        }

        /// <summary>
        /// A repeated call only sets the flag again, because the event and thread are created only
        /// when null; after Stop has nulled them, Start builds fresh ones.
        /// </summary>
        public void Start()
        {
            mIsThreadStart = true;
            if (mWakeOutputEvent == null)
            {
                // Manual reset, so a Set stays signaled until the output thread calls Reset
                // itself.
                mWakeOutputEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            }

            if (mReceiveThread == null)
            {
                mReceiveThread = new Thread(ReceiveThreadProc);
                mReceiveThread.Start();
            }
        }

        /// <summary>
        /// Setting the event releases an output thread blocked in WaitOne. The handle is then
        /// closed and nulled, so that thread's next Reset or WaitOne throws, and its outer catch
        /// logs the error before the thread ends.
        /// </summary>
        public void Stop()
        {
            if (mWakeOutputEvent != null)
            {
                try
                {
                    mWakeOutputEvent.Set();
                    mWakeOutputEvent.Close();
                }
                catch (ObjectDisposedException ex)
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread.Stop(). ex:" + ex.ToString());
                }
            }

            // Clearing the event and the thread reference lets a later Start build a new session.
            mWakeOutputEvent = null;
            mIsThreadStart = false;
            mReceiveThread = null;
            // Closing the connection ends a read that is blocked on it, so the receive thread ends too.
            if (mClient != null)
            {
                mClient.Client.Close();
            }
        }

        public void addTransferFileToQueue(string[] pathList)
        {
            // An empty list only logs a warning; a null array throws on the Length check.
            if (pathList.Length <= 0)
            {
                BRIVERIADebug.WriteLine(LogType.Warning, "FileTransferThread: pathList.Length <= 0 ");
                return;
            }
            // Queueing runs on a new thread, so the caller returns before the SendFileProc is
            // built. mWakeOutputEvent must already exist through Start(), or Set throws.
            Thread SendFileThread = new Thread(() =>
            {
                // Subscribing to TransferStop lets a finished send remove itself from mSendingList
                // through onSendStop.
                SendFileProc sendfile = new SendFileProc(pathList);
                sendfile.TransferStop += onSendStop;

                lock (mSendingList)
                {
                    mSendingList.Add(sendfile);
                }
                mWakeOutputEvent.Set();
            });
            SendFileThread.Start();
        }

        /// <summary>
        /// If receive new file transfer request 
        /// Initiate a ReceiveFileProc thread and add to list
        /// else, set ReceiveFileProc object RECEIVING state 
        /// and start thread to receive file data
        /// </summary>
        private void ReceiveThreadProc()
        {
            // Connects, reads incoming requests until the session ends, then closes the stream and
            // socket, raises STOP and aborts its own thread.
            IPEndPoint remote_ep = new IPEndPoint(mRemoteIp, mRemotePort);
            // The client is also stored in mClient so Stop can close it from another thread.
            TcpClient client = mClient = new TcpClient();
            if (client.Connected)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "File transfer thread: already connected");
                client.Client.Disconnect(true);
            }
            // The loop makes at most 10 attempts, sleeping one second after each failed one.
            // Example: a device that never answers gives ten failed attempts and ten sleeps. The
            // loop leaves early when the notification function is no longer CONNECTED.
            int count = 0;

            do
            {
                try
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "File transfer thread: connect to " + mRemoteIp + ":" + mRemotePort);
                    client.Connect(remote_ep);
                }
                catch (Exception ex)
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "File transfer thread: connect failed" + ex.ToString());
                    Thread.Sleep(1000);
                }
                if (ConnectionManager.m_FunctionState.NotificationEnabled != ConnectionManager.FunctionConnectState.CONNECTED)
                {
                    break;
                }
                ++count;
            }
            while (!client.Connected && count < 10);
            if (client.Connected)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "File transfer thread: " + mRemoteIp + ":" + mRemotePort + " connected");
            }
            else
            {
                BRIVERIADebug.WriteLine(LogType.Info, "File transfer thread: connect failed");
                // Execution continues after this; GetStream below throws on an unconnected client,
                // the catch logs that, and the cleanup raises STOP again.
                SendMessageToMainWindow(FileTransferMessage.STOP);
            }

            NetworkStream ns = null;
            unreceivedcount = 0;
            try
            {
                TransferProc.resetTransferProc();
                ns = client.GetStream();
                // The output thread gets the same stream: this thread reads requests from it while
                // the output thread writes outgoing files. The apartment state has to be set
                // before the thread starts.
                Thread OutputThread = new Thread(() => startOutputThread(ns));
                OutputThread.SetApartmentState(ApartmentState.STA);
                OutputThread.Start();
                BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: mIsThreadStart=" + mIsThreadStart);
                BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: tcpClient.Connected=" + client.Connected);
                // The loop ends when Stop clears the flag, when the socket is no longer connected,
                // or on one of the breaks below.
                while (mIsThreadStart && client.Connected)
                {
                    ReceiveFileProc receiving = null;
                    // Only the head is read under the lock; it is handled outside the lock so the
                    // event handlers, which take the same lock, are not held up.
                    lock (mReceivingList)
                    {
                        if (mReceivingList.Count > 0)
                        {
                            receiving = mReceivingList[0];
                        }
                    }
                    if (receiving != null) // means request has been sent
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: ReceivingList is not empty");
                        PortableDevice portableDevice = null;
                        try
                        {
                            // A failed device lookup counts as no device, so the request falls
                            // through to the TCP branch.
                            portableDevice = PortableDeviceCollection.getDeviceByName(ConnectionManager.m_ConnectInfo.Model);
                        }
                        catch (Exception ex)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, ex.ToString());
                            portableDevice = null;
                        }
                        // USB with a matching device and no TCP override goes over MTP, and the
                        // request is then removed from the queue. If MTP fails, onReceiveMTPFailed
                        // puts it back as IDLE for a later pass.
                        if (ConnectionManager.m_ConnectInfo.ViaUSB && portableDevice != null && !receiving.enforceTCP)
                        {
                            receiving.MTPStop += onReceiveMTPFailed;//for MTP failed
                            receiving.RequestFileList();
                            receiving.StartCommunicateWithMTPDevice(portableDevice);

                            lock (mReceivingList)
                            {
                                mReceivingList.Remove(receiving);
                            }

                        }
                        else
                        {
                            // A cancelled request is dropped and the loop starts over without
                            // touching the stream.
                            if (receiving.State == ReceiveFileProc.ReceiveState.CANCEL)
                            {
                                lock (mReceivingList)
                                {
                                    mReceivingList.Remove(receiving);
                                }
                                continue;
                            }
                            // Over TCP the request stays in the queue; onReceiveStop removes it
                            // once the proc reports a stop while RECEIVING.
                            receiving.StartTransferViaTCP();
                        }
                        
                        
                        
                    }
                    else // start new receive request
                    {
                        // With requests pending, the read times out after one second. Example: one
                        // request queued and no incoming byte → IOException → continue → the head
                        // is picked up on the next pass.
                        if (unreceivedcount > 0) 
                        {
                            ns.ReadTimeout = 1000;
                        }
                        int dataType = -1;
                        try
                        {
                            dataType = ns.ReadByte();
                        }
                        catch (System.IO.IOException)
                        {
                            continue;
                        }
                        finally
                        {
                            // The infinite timeout is restored before the header fields are read,
                            // so a header arriving slowly does not time out partway through.
                            ns.ReadTimeout = System.Threading.Timeout.Infinite;
                        }
                        // ReadByte returns -1 at end of stream, meaning the remote side closed the
                        // connection.
                        if (dataType == -1)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: dataType == -1");
                            break;
                        }

                        // Each header field is read in full, as it may arrive split across segments.
                        // The transfer-type field is read only to advance the stream.
                        byte[] typeBuf = readBytes(ns, 4);    // transfer type
                        // Header layout after the first byte: 4 bytes type, 8 bytes size, 4 bytes
                        // name length, then the name. Example: for a five-byte name, 1+4+8+4+5 =
                        // 22 bytes are read here.
                        byte[] sizeBuf = readBytes(ns, 8); // file size
                        byte[] lengthBuf = readBytes(ns, 4);    // file name length
                        if (typeBuf == null || sizeBuf == null || lengthBuf == null)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: stream ended while reading header");
                            break;
                        }
                        long file_size = TransferUtils.byteArrayToLong(sizeBuf);
                        int nameLength = TransferUtils.byteArrayToInt(lengthBuf);
                        // A negative length ends the session. A zero length gives an empty name,
                        // because readBytes returns an empty array for 0.
                        if (nameLength < 0)
                        {
                            BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: invalid file name length " + nameLength);
                            break;
                        }

                        byte[] nameBytes = readBytes(ns, nameLength);    // file name
                        if (nameBytes == null)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: stream ended while reading file name");
                            break;
                        }
                        // The name bytes are decoded as UTF-8.
                        string file_name = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);

                        // Only the header is read here; the proc is given the stream so the file
                        // data can be read later.
                        ReceiveFileProc recvfile = new ReceiveFileProc(
                            ns,
                            file_size,
                            file_name);
                        recvfile.TransferStop += onReceiveStop;
                        recvfile.ReceiveTransferRequest += onReceiveTransferRequest;

                        lock (mReceivingList)
                        {
                            // The count is raised under the same lock that onReceiveStop uses to
                            // lower it.
                            ++unreceivedcount;
                            mReceivingList.Add(recvfile);
                        }
                    }
                    
                }

            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: ReceiveThreadProc ex:" + ex.ToString());
            }
            // Cleanup runs whether the loop ended normally or by an exception caught above.
            Thread.Sleep(1000);
            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: close tcp client");
            if (ns != null) { ns.Close(); }
            ns = null;
            client.Client.Close();
            SendMessageToMainWindow(FileTransferMessage.STOP);

            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: stop thread");
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// Reads exactly length bytes, looping because a single Read can return fewer than asked
        /// for. Chunks are capped at mData.Length. Example: length 20000 → chunk 16384 → reads of
        /// up to 16384 and then 3616. It returns null if the stream ends first, and an empty array
        /// for length 0.
        /// </summary>
        private byte[] readBytes(NetworkStream ns, int length)
        {
            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
            {
                byte[] chunk = new byte[Math.Min(length, mData.Length)];
                while (buffer.Length < length)
                {
                    int read = ns.Read(chunk, 0, (int)Math.Min(chunk.Length, length - buffer.Length));
                    if (read <= 0)
                    {
                        return null;
                    }
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Sends the head of mSendingList, then loops. A successful send does not remove the entry
        /// itself; removal relies on the proc raising TransferStop, which runs onSendStop.
        /// </summary>
        private void startOutputThread(NetworkStream ns)
        {
            try
            {
                while (mIsThreadStart)
                {
                    if (mSendingList != null && mSendingList.Count > 0)
                    {
                        PortableDevice portableDevice = null;
                        try
                        {
                            portableDevice = PortableDeviceCollection.getDeviceByName(ConnectionManager.m_ConnectInfo.Model);
                        }
                        catch (Exception ex)
                        {
                            BRIVERIADebug.WriteLine(LogType.Info, ex.ToString());
                            portableDevice = null;
                        }
                        SendFileProc sendingfile = mSendingList[0];
                        try
                        {
                            // This branch does not check enforceTCP, unlike the receive side.
                            if (ConnectionManager.m_ConnectInfo.ViaUSB && portableDevice != null)
                            {
                                sendingfile.StartTransferViaMTP(portableDevice, ref ns);
                            }
                            else
                            {
                                sendingfile.StartTransferViaTCP(ref ns);
                            }
                        }
                        catch (System.IO.PathTooLongException ex)
                        {
                            BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: output thread ex:" + ex.ToString());
                            BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: HResult:" + ex.HResult.ToString("X"));
                            BRIVERIADebug.WriteLine(LogType.Error, "UnsupportFile");
                            lock (mSendingList)
                            {
                                // The entry is removed and unsubscribed before UnsupportFile is
                                // called, so any stop the proc raises from that call does not run
                                // onSendStop for it.
                                mSendingList.Remove(sendingfile);
                            }
                            sendingfile.TransferStop -= onSendStop;
                            sendingfile.UnsupportFile();
                            continue;
                        }
                        catch (Exception ex)
                        {
                            BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: output thread ex:" + ex.ToString());
                            BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: HResult:" + ex.HResult.ToString("X"));
                            BRIVERIADebug.WriteLine(LogType.Error, "TransferFailed");
                            lock (mSendingList)
                            {
                                mSendingList.Remove(sendingfile);
                            }
                            sendingfile.TransferStop -= onSendStop;
                            // Same order as the path-too-long case, but the proc is reported as
                            // failed instead of unsupported.
                            sendingfile.TransferFailed();
                            continue;
                        }
                        continue;
                    }

                    // This is reset before waiting, so only a Set that follows wakes the thread. The
                    // list is checked again after Reset, so a file queued since the check is not missed.
                    mWakeOutputEvent.Reset();//manual invoke
                    if (mSendingList.Count == 0)
                    {
                        // Blocks until addTransferFileToQueue or Stop sets the event.
                        mWakeOutputEvent.WaitOne();
                    }
                }
            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: output thread ex:" + ex.ToString());
                BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: HResult:" + ex.HResult.ToString("X"));
            }
            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: stop output thread");
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// SendFileProc stop event
        /// Remove stop proc from send list
        /// </summary>
        /// <param name="proc"></param>
        public void onSendStop(object proc)
        {
            // proc must be a SendFileProc; any other object makes the cast yield null and the next
            // line throw.
            SendFileProc stopthread = proc as SendFileProc;
            stopthread.TransferStop -= onSendStop;
            lock (mSendingList)
            {
                mSendingList.Remove(stopthread);
            }

            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: send file stop, remove from list");
        }

        /// <summary>
        /// (TCP only)ReceiveFileProc MTP receiver stop event
        /// Chage state to IDLE and readd it to list
        /// and remove ReceiveFileProc stop event
        /// </summary>
        /// <param name="proc"></param>
        public void onReceiveMTPFailed(object proc)
        {
            // Runs when the MTP attempt of a request fails; the MTPStop handler is always removed
            // so it fires once per attempt.
            ReceiveFileProc stopthread = proc as ReceiveFileProc;
            stopthread.MTPStop -= onReceiveMTPFailed;

            // A TCP request already RECEIVING is not queued again; only its stop handler is
            // removed.
            if (stopthread.mTransferType == TransferType.TCP && stopthread.State == ReceiveFileProc.ReceiveState.RECEIVING)
            {
                stopthread.TransferStop -= onReceiveStop;
            }
            else if (stopthread.mTransferType == TransferType.TCP || stopthread.mTransferType == TransferType.USB)
            {
                // Other TCP or USB requests go back to IDLE and are added to the tail, so the
                // receive loop takes them up again. For any other transfer type nothing is
                // re-added, though the log line still runs.
                stopthread.State = ReceiveFileProc.ReceiveState.IDLE;
                lock (mReceivingList)
                {
                    mReceivingList.Add(stopthread);
                }
            }

            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveMTPFailed: add to list again");
        }

        /// <summary>
        /// (TCP only)ReceiveFileProc stop event
        /// Remove stop proc from receive list if state is RECEIVING,
        /// or remove ReceiveFileProc stop event
        /// </summary>
        /// <param name="proc"></param>
        public void onReceiveStop(object proc)
        {
            // The counter drops on every stop, whichever branch runs below. It mirrors the
            // increments made under the list lock when requests are queued.
            lock (mReceivingList)
            {
                // The count drops whether or not the proc is removed below, so each stop balances
                // one earlier increment.
                --unreceivedcount;
            }
            ReceiveFileProc stopthread = proc as ReceiveFileProc;
            // Only a TCP request in RECEIVING state is removed here; MTP requests were already
            // removed by the receive loop.
            if (stopthread.mTransferType == TransferType.TCP && stopthread.State == ReceiveFileProc.ReceiveState.RECEIVING)
            {
                lock (mReceivingList)
                {
                    mReceivingList.Remove(stopthread);
                }
                stopthread.TransferStop -= onReceiveStop;
            }
            else if (stopthread.mTransferType == TransferType.TCP || stopthread.mTransferType == TransferType.USB)
            {
                // For other TCP or USB states the handler is removed but the entry stays in the
                // queue.
                stopthread.TransferStop -= onReceiveStop;
            }

            BRIVERIADebug.WriteLine(LogType.Info, "FileTransferThread: receive file stop, remove from list");
        }

        /// <summary>
        /// ReceiveFileProc request receive event
        /// Create new receiveFileProc and add to list
        /// </summary>
        /// <param name="size">file size</param>
        /// <param name="name">file name</param>
        public void onReceiveTransferRequest(long size, string name)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "get transfer request, add to receiving list");
            lock (mReceivingList)
            {
                // This constructor takes no stream, unlike the one in the receive loop. The same
                // two handlers are subscribed, so this new request can in turn report further
                // requests and stops.
                ReceiveFileProc recvfile = new ReceiveFileProc(size, name);
                recvfile.TransferStop += onReceiveStop;
                recvfile.ReceiveTransferRequest += onReceiveTransferRequest;
                // Raised under the list lock, matching the increment in the receive loop and the
                // decrement in onReceiveStop.
                ++unreceivedcount;
                mReceivingList.Add(recvfile);
            }
        }
    }

}

/*
 * Receives files from a connected device over a network stream, by one of two paths. The MTP path
 * reads messages on the caller's thread and collects file paths until FINISH_RECEIVE arrives. A
 * background thread then pulls each file through the portable device and answers STOP_RECEIVE; on
 * an exception it sets enforceTCP and raises MTPStop. The TCP path sends PROTOCPL_TCP and reads
 * typed messages until FINISH_RECEIVE or STOP_RECEIVE: a name, a start marker that opens a
 * uniquely named file, raw blocks appended to it, and an end marker that closes it. State, and the
 * stream and device held statically by TransferProc, are shared with StopTransfer, which cancels
 * whichever path is running.
 */
using PCLinkService.Common;
using PCLinkService.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;

namespace PCLinkService.FileTransfer
{
    class ReceiveFileProc : TransferProc
    {
        /// <summary>
        /// State starts at IDLE, the default of the first value, until a start method sets it;
        /// WAITING lasts only until the MTP thread takes the device lock, and StopTransfer moves
        /// any state to CANCEL.
        /// </summary>
        public enum ReceiveState
        {
            IDLE,
            COMMUNICATE,
            WAITING,
            RECEIVING,
            CANCEL
        }
        public delegate void ReceiveTask(long size, string name);
        public event ReceiveTask ReceiveTransferRequest;
        /// <summary>
        /// The empty handler means raising MTPStop in the MTP thread's catch block never meets a
        /// null event, even with no outside subscriber.
        /// </summary>
        public event OnTransferStop MTPStop = new OnTransferStop((param) =>
        {
            return;
        });
        public ReceiveState State;
        /// <summary>
        /// Set to true only when the MTP download thread fails.
        /// </summary>
        public bool enforceTCP;

        /// <summary>
        /// Device paths collected from TYPE_FILE messages; after the MTP thread ends the list is
        /// cleared and set to null, so it serves a single MTP run.
        /// </summary>
        private List<string> FileList = new List<string>();

        public ReceiveFileProc(long transferSize, string firstFileName)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: first file name: " + firstFileName);
            UpdateReceiveFileName(firstFileName);
            UpdateTotalSize(transferSize);
        }

        /// <summary>
        /// mNetworkStream is static, so the first stream given is kept for every later instance and
        /// ns is ignored once one is set.
        /// </summary>
        public ReceiveFileProc(NetworkStream ns, long transferSize, string firstFileName)
            : this(transferSize, firstFileName)
        {
            if (TransferProc.mNetworkStream == null)
            {
                TransferProc.mNetworkStream = ns;
            }
        }

        /// <summary>
        /// The resource string is a format with one placeholder that receives the file name before
        /// it is shown as the window message.
        /// </summary>
        private void UpdateReceiveFileName(string fileName)
        {
            string strReceiveFile = Application.Current.FindResource("IDS_DES_RECEIVE_FILE") as string;
            UpdateWindowMessage(string.Format(strReceiveFile, fileName));
        }

        /// <summary>
        /// Blocks until FINISH_RECEIVE is read. Each message is one type byte, and for the types
        /// handled here it is followed by length-prefixed payloads.
        /// </summary>
        public void StartCommunicateWithMTPDevice(PortableDevice device)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: StartCommunicateWithMTPDevice");
            State = ReceiveState.COMMUNICATE;
            mTransferType = TransferType.MTP;

            // As with the stream, the first device stored is kept and later arguments are ignored.
            if (TransferProc.MTPDevice == null)
            {
                TransferProc.MTPDevice = device;
            }

            int message;
            do
            {
                message = mNetworkStream.ReadByte();
                BRIVERIADebug.WriteLine(LogType.Info, "MTP message: " + message);
                switch (message)
                {
                    case DataType.TYPE_FILE:
                        {
                            FileList.Add(ReadStringFromNetworkStream());
                            break;
                        }
                    case DataType.TRANSFER_REQUEST:
                        {
                            long size = ReadLongFromNetworkStream();
                            string name = ReadStringFromNetworkStream();
                            ReceiveTransferRequest(size, name);

                            // Keeps only the text after the last '/': "DCIM/Camera/a.jpg" gives
                            // "a.jpg", and a name with no slash gives -1 + 1 = 0, keeping it
                            // whole.
                            int index = name.LastIndexOf("/");
                            FirstFileName = name.Substring(index + 1);
                            break;
                        }
                    default:
                        // Unknown types still carry a length-prefixed payload; reading it keeps
                        // the next ReadByte on a type byte.
                        ReadDataFromNetworkStream();
                        break;
                }
            } while (message != DataType.FINISH_RECEIVE);
            StartTransferViaMTP();
        }

        public void RequestFileList()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: RequestFileList");
            WriteMessageToNetworkStream(DataType.PROTOCPL_MTP);
        }
        /// <summary>
        /// Returns at once; the download runs on its own thread so the caller is not held while
        /// files are pulled.
        /// </summary>
        private void StartTransferViaMTP()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: StartTransferViaMTP");
            State = ReceiveState.WAITING;
            new Thread(delegate()
            {
                try
                {
                    // Locking the shared device makes downloads from different instances run one
                    // at a time. Checking WAITING inside the lock lets a StopTransfer that set
                    // CANCEL during the wait skip the download entirely.
                    lock (MTPDevice)
                    {
                        if (State == ReceiveState.WAITING)
                        {
                            State = ReceiveState.RECEIVING;
                            StartProgress();
                            MTPDevice.SendDownloadProgressToTransferThread += onProgressUpdate;

                            string path = RegistryUtil.GetSaveFilePath();
                            foreach (string file in FileList)
                            {
                                BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: pull " + file);
                                UpdateReceiveFileName(file);
                                MTPDevice.DownloadFile(file, path);
                                // Once isTransfering turns false, the remaining files in the list
                                // are not pulled.
                                if (!isTransfering) break;
                            }
                            WriteMessageToNetworkStream(DataType.STOP_RECEIVE);

                            MTPDevice.SendDownloadProgressToTransferThread -= onProgressUpdate;
                            StopProgress(true, string.Format(Application.Current.FindResource("IDS_FILE_TRANSFER_FIN") as string, path + "\\"));
                        }
                    }
                    // Reached whether the download ran or was skipped by the state check.
                    State = ReceiveState.CANCEL;
                    FileList.Clear();
                    FileList = null;
                }
                catch (Exception e)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "MTP failed: " + e.ToString());
                    if (MTPDevice != null)
                    {
                        // Unsubscribes here as well, so a failed run leaves no progress handler
                        // attached to the shared device.
                        MTPDevice.SendDownloadProgressToTransferThread -= onProgressUpdate;
                    }
                    // A subscriber to MTPStop can read enforceTCP to choose the TCP path for this
                    // instance.
                    enforceTCP = true;
                    MTPStop(this);
                }
            }).Start();
        }

        /// <summary>
        /// A failed write is only logged, so this can be called when the stream is already broken.
        /// </summary>
        public void StopTCPTransfer()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "StopTCPTransfer()");
            try
            {
                WriteMessageToNetworkStream(DataType.STOP_RECEIVE);
            }
            catch (Exception e)
            {
                BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc, StopTCPTransfer exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Runs on the caller's thread and blocks until the sender ends the transfer. Exceptions
        /// close any open file and are rethrown.
        /// </summary>
        public void StartTransferViaTCP()
        {
            BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: StartTransferViaTCP");
            mTransferType = TransferType.TCP;

            State = ReceiveState.RECEIVING;
            StartProgress();
            WriteMessageToNetworkStream(DataType.PROTOCPL_TCP);

            FileStream fileStream = null;
            string fileName = null;
            long fileSize = 0;
            // fileName and fileStream are null between files; TYPE_FILE sets the name,
            // START_TRANSFER opens the stream and FILE_END resets both.
            int message = 0;

            string path = RegistryUtil.GetSaveFilePath();
            // The buffer only grows, to the largest block seen so far.
            byte[] dataBuffer = new byte[TRANSFER_SIZE];
            try
            {
                do
                {
                    message = mNetworkStream.ReadByte();
                    BRIVERIADebug.WriteLine(LogType.Info, "TCP message: " + message);
                    switch (message)
                    {
                        case DataType.TYPE_FILE:
                            {
                                fileName = ReadStringFromNetworkStream();
                                BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: receive file name: " + fileName);
                                UpdateReceiveFileName(fileName);
                                break;
                            }
                        case DataType.START_TRANSFER:
                            {
                                fileSize = ReadLongFromNetworkStream();

                                // A START_TRANSFER with no preceding name returns at once,
                                // skipping the STOP_RECEIVE reply and StopProgress below.
                                if (fileName == null)
                                {
                                    return;
                                }
                                // Stripping directories keeps every file directly in the save
                                // folder.
                                fileName = Path.GetFileName(fileName);
                                string targetPath = path;
                                if (!Directory.Exists(targetPath))
                                {
                                    Directory.CreateDirectory(targetPath);
                                    BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: create directory: " + targetPath);
                                }
                                targetPath += "\\";
                                BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: file size: " + fileSize);

                                // Counts up until no file exists: if "a.jpg" exists, the name
                                // becomes "a(1).jpg", then "a(2).jpg"; "notes" with no dot becomes
                                // "notes(1)", and ".cfg" (dot at index 0) becomes "(1).cfg".
                                int suffix = 1;
                                int extIndex = fileName.LastIndexOf(".");
                                string extention = extIndex == -1 ? "" : fileName.Substring(extIndex);
                                string tmpFileName = fileName.Substring(0, extIndex == -1 ? fileName.Length : extIndex);
                                while (new FileInfo(targetPath + fileName).Exists)
                                {
                                    fileName = tmpFileName + "(" + (suffix++) + ")" + extention;
                                }
                                // Keeps the first name actually saved unless FirstFileName was
                                // already set; onBrowseBtnClick opens that file.
                                FirstFileName = FirstFileName ?? fileName;
                                fileStream = new FileStream(targetPath + fileName, FileMode.Create);
                                break;
                            }
                        case DataType.RAW_DATA:
                            {
                                int dataLength = ReadIntFromNetworkStream();
                                BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: data length: " + dataLength);
                                if (dataLength > dataBuffer.Length)
                                {
                                    dataBuffer = new byte[dataLength];
                                }
                                // Read may return fewer bytes than asked, so i counts the bytes
                                // still missing and dataLength - i is the write offset. For
                                // example, a 4096-byte block read as 1000 then 3096 fills offsets
                                // 0 and 1000.
                                for (int i = dataLength; i > 0; )
                                {
                                    int read = mNetworkStream.Read(dataBuffer, dataLength - i, i);
                                    if (read == 0)
                                    {
                                        throw new EndOfStreamException("ReceiveFileProc: stream ended in a data block");
                                    }
                                    i -= read;
                                }
                                fileStream.Write(dataBuffer, 0, dataLength);
                                UpdateWindowProgress(dataLength);
                                break;
                            }
                        case DataType.FILE_END:
                            {
                                // Closing here flushes the file before the next TYPE_FILE starts
                                // another.
                                fileStream.Close();
                                fileStream = null;

                                fileName = null;
                                fileSize = 0;
                                break;
                            }
                        case DataType.TRANSFER_REQUEST:
                            {
                                long size = ReadLongFromNetworkStream();
                                string name = ReadStringFromNetworkStream();
                                ReceiveTransferRequest(size, name);
                                break;
                            }
                        // Directory messages carry no payload, so nothing more is read.
                        case DataType.TYPE_DIRECTORY:
                            break;
                        default:
                            ReadDataFromNetworkStream();
                            break;
                    }
                } while (message != DataType.FINISH_RECEIVE && message != DataType.STOP_RECEIVE);
            }
            catch (Exception)
            {
                // A file left half received is closed before the error goes on to the caller.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
                throw;
            }

            // Both FINISH_RECEIVE and STOP_RECEIVE are answered with STOP_RECEIVE.
            WriteMessageToNetworkStream(DataType.STOP_RECEIVE);

            StopProgress(true, string.Format(Application.Current.FindResource("IDS_FILE_TRANSFER_FIN") as string, path + "\\"));
            // Closes a file whose FILE_END had not arrived when the loop ended.
            if (fileStream != null)
            {
                fileStream.Close();
            }
            fileStream = null;
        }

        protected override void StopTransfer()
        {
            // mTransferType is set by the start method that ran, so this stops only the path in
            // use.
            switch (mTransferType)
            {
                case TransferType.MTP:
                    if (State == ReceiveState.RECEIVING)
                    {
                        MTPDevice.StopFileDownload();
                    }
                    BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: Stop MTP Transfer");
                    break;
                case TransferType.TCP:
                    if (State == ReceiveState.RECEIVING)
                    {
                        // No STOP_RECEIVE is written once isTransfering is false.
                        if (isTransfering) WriteMessageToNetworkStream(DataType.STOP_RECEIVE);
                        BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc: Stop TCP Transfer");
                    }
                    break;
            }
            State = ReceiveState.CANCEL;
        }

        /// <summary>
        /// Loops until exactly four bytes are in; the byte order is whatever
        /// TransferUtils.byteArrayToInt decodes.
        /// </summary>
        private int ReadIntFromNetworkStream()
        {
            int size = 4;
            byte[] buffer = new byte[size];
            for (; size > 0; )
            {
                int read = TransferProc.mNetworkStream.Read(buffer, buffer.Length - size, size);
                if (read == 0)
                {
                    throw new EndOfStreamException("ReceiveFileProc: stream ended in a length");
                }
                size -= read;
            }
            return TransferUtils.byteArrayToInt(buffer);
        }

        /// <summary>
        /// Reads a four-byte length, then exactly that many bytes; a length of zero returns an
        /// empty array without reading further.
        /// </summary>
        private byte[] ReadDataFromNetworkStream()
        {
            int dataSize = ReadIntFromNetworkStream();
            byte[] dataBuffer = new byte[dataSize];
            for (; dataSize > 0; )
            {
                int read = mNetworkStream.Read(dataBuffer, dataBuffer.Length - dataSize, dataSize);
                if (read == 0)
                {
                    throw new EndOfStreamException("ReceiveFileProc: stream ended in a message");
                }
                dataSize -= read;
            }
            return dataBuffer;
        }

        /// <summary>
        /// Longs arrive as a length-prefixed block rather than a fixed eight bytes, and the whole
        /// block is passed to the converter.
        /// </summary>
        private long ReadLongFromNetworkStream()
        {
            return TransferUtils.byteArrayToLong(ReadDataFromNetworkStream());
        }

        /// <summary>
        /// Names are length-prefixed UTF-8 bytes.
        /// </summary>
        private string ReadStringFromNetworkStream()
        {
            byte[] buffer = ReadDataFromNetworkStream();
            return UTF8Encoding.UTF8.GetString(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Process.Start with a file path opens it with its associated program; running it on a new
        /// thread keeps the window responsive, and any failure is only logged.
        /// </summary>
        public override void onBrowseBtnClick()
        {
            base.onBrowseBtnClick();
            new Thread(delegate()
            {
                try
                {
                    string savedPath = RegistryUtil.GetSaveFilePath();
                    string file = savedPath + "\\" + Path.GetFileName(FirstFileName);
                    System.Diagnostics.Process.Start(file);
                }
                catch (Exception e)
                {
                    BRIVERIADebug.WriteLine(LogType.Info, "ReceiveFileProc, onBrowseBtnClick exception: " + e.ToString());
                }
            }).Start();
        }
    }
}

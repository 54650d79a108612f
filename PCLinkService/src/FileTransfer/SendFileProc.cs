/*
 * Sends local files and folders to a connected device, trying MTP first and falling back to TCP. A
 * transfer first expands the path list into FileInfos entries, walking folders recursively and
 * adding each file size to the progress total, then sends the entries one by one. Over MTP,
 * folders are created on the device during the walk and only files are queued. Over TCP, every
 * folder and file is queued and sent as a typed header, with file data following in chunks.
 * mTransferType must be set before parsing because both walk methods branch on it, and the queue
 * is cleared and set to null when a transfer ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Sockets;
using PCLinkService.Utility;

namespace PCLinkService.FileTransfer
{
    internal class SendFileProc : TransferProc
    {
        /// <summary>
        /// Used here only in the text of the completion message.
        /// </summary>
        public const string DEFAULT_PATH = "/sdcard/PCLink/";

        #region Fields

        /// <summary>
        /// Paths as passed in; each may be a file or a folder.
        /// </summary>
        private string[] mFileList;
        /// <summary>
        /// Built by parseFileListIntoFileInfos for one transfer and set to null afterwards; the add
        /// methods skip adding while it is null.
        /// </summary>
        private List<FileInfos> mTransferringFileList;
        
        #endregion

        #region Constructor

        public SendFileProc(string[] fileList)
        {
            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc:constructor");
            this.mFileList = fileList;
            // fileList must hold at least one path, since the message shows fileList[0] and an
            // empty array throws here.
            UpdateWindowMessage(string.Format(System.Windows.Application.Current.FindResource("IDS_DES_SEND_FILE") as string, fileList[0]));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Resets the queue and picks the root by transport: "/" for TCP, or the device's PCLink
        /// folder object id for MTP. A path that is neither a folder nor a file stops the whole
        /// parse with an exception, so nothing gets sent.
        /// </summary>
        private void parseFileListIntoFileInfos()
        {
            mTransferringFileList = new List<FileInfos>();
            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: parse file list...");

            string root;
            if(mTransferType == TransferType.TCP)
            {
                root = @"/";
            }
            else
            {
                root = MTPDevice.getPCLinkRootObjectId();
            }
            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: root: " + root);
            for(int i = 0; i < mFileList.Length; ++i)
            {
                if (Directory.Exists(mFileList[i]))
                {
                    addDirectoryToQueue(mFileList[i], root);
                }
                else if (File.Exists(mFileList[i]))
                {
                    addFileToQueue(mFileList[i], root);
                }
                else
                {
                    BRIVERIADebug.WriteLine(LogType.Error, "File: " + mFileList[i] + " not found");
                    throw new System.IO.PathTooLongException();
                }
            }
        }

        /// <summary>
        /// parent is a "/"-ended path under TCP and a device object id under MTP, and it is rebound
        /// to this folder before the children are walked. For example, over TCP, folder
        /// "C:\x\Photos" with root "/" queues Photos with directory "/", then its files with
        /// directory "/Photos/". At each level, subfolders are walked before files.
        /// </summary>
        private void addDirectoryToQueue(string path, string parent)
        {
            // Directory
            DirectoryInfo di = new DirectoryInfo(path);
            // Folder's name
            FileInfos info = new FileInfos(di.Name, null, parent, 0, FileInfos.Type.Directory);
            // Over MTP the folder is created on the device right away and never queued, so the MTP
            // send loop sees only files.
            if(mTransferType == TransferType.MTP)
            {
                parent = MTPDevice.CreateFolderOnDevice(di.Name, parent);
            }
            else
            {
                if(mTransferringFileList != null)
                {
                    // Add it in the transferring list
                    // Second argument is the item's parent folder
                    mTransferringFileList.Add(info);
                }
                parent = parent + @di.Name + @"/";
            }
            
            // Add Sub directories
            string[] dirs = Directory.GetDirectories(path);
            for (int i = 0; i < dirs.Length; i++)
            {
                addDirectoryToQueue(dirs[i], parent);
            }
            // Add files within the directory
            string[] files = Directory.GetFiles(path);
            for(int j = 0; j < files.Length; ++j)
            {
                addFileToQueue(files[j], parent);
            }
        }

        /// <summary>
        /// Queues one file with its full local path, and adds its length to the progress total even
        /// when the list is null.
        /// </summary>
        private void addFileToQueue(string path, string parent)
        {
            //File
            FileInfo fi = new FileInfo(path);
            FileInfos info = new FileInfos(fi.Name, fi.FullName, parent, fi.Length, FileInfos.Type.File);
            UpdateTotalSize(fi.Length);
            // Add it in the transferring list
            // Second argument is the item's parent folder
            if (mTransferringFileList != null)
            {
                mTransferringFileList.Add(info);
            }
        }

        /// <summary>
        /// The device and the stream are only taken when none is held yet. Parsing and sending run
        /// under a lock on the device. Any exception inside, including one from parsing, clears the
        /// queue and the progress and reruns the job over TCP on ns, still inside the lock.
        /// </summary>
        public void StartTransferViaMTP(PortableDevice device, ref NetworkStream ns)
        {
            if (MTPDevice == null)
                MTPDevice = device;

            if (mNetworkStream == null)
                mNetworkStream = ns;

            this.mTransferType = TransferType.MTP;
            lock (MTPDevice)
            {
                try
                {
                    parseFileListIntoFileInfos();
                    StartProgress();
                    // Subscribed before the loop; StopTransfer removes this handler on a cancel
                    // during MTP.
                    MTPDevice.SendMessageToTransferThread += onProgressUpdate;
                    foreach (var info in mTransferringFileList)
                    {
                        UpdateWindowMessage(string.Format(System.Windows.Application.Current.FindResource("IDS_DES_SEND_FILE") as string, info.path));
                        
                        MTPDevice.TransferContentToDevice(@info.path, @info.directory);

                        // Checked after each file, so a cancel only takes effect between files,
                        // and the completion message below is still shown after a break.
                        if (!isTransfering)
                        {
                            break;
                        }
                    }
                    StopProgress(true, string.Format(System.Windows.Application.Current.FindResource("IDS_FILE_TRANSFER_FIN") as string, DEFAULT_PATH));
                }
                catch (System.Exception)
                {
                    mTransferringFileList.Clear();
                    ResetProgress();
                    StartTransferViaTCP(ref ns);
                }
            }
            // The TCP fallback has already set the list to null, hence the null check.
            if (mTransferringFileList != null) mTransferringFileList.Clear();

            mTransferringFileList = null;
            MTPDevice = null;
        }

        /// <summary>
        /// Parses with TCP paths, then writes each entry's type byte and device path (directory +
        /// name). Folders get only that header. Files follow with START_TRANSFER carrying the byte
        /// count, then RAW_DATA chunks, then FINISH_SEND, or STOP_SEND and an early exit on cancel.
        /// </summary>
        public void StartTransferViaTCP(ref NetworkStream ns)
        {
            if (mNetworkStream == null)
                mNetworkStream = ns;
            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: StartTransferViaTCP");

            this.mTransferType = TransferType.TCP;
            parseFileListIntoFileInfos();

            StartProgress();

            foreach (var info in mTransferringFileList)
            {
                FileStream fs = null;
                WriteStringToNetworkStream((info.type == FileInfos.Type.Directory) ? DataType.TYPE_DIRECTORY : DataType.TYPE_FILE, info.directory + info.name);
                if(info.type == FileInfos.Type.File)
                {
                    try
                    {
                        // A file that cannot be opened is logged and skipped; its header has
                        // already been written, but no START_TRANSFER follows it.
                        fs = new FileStream(info.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch(Exception ex)
                    {
                        BRIVERIADebug.WriteLine(LogType.Error, "SendFileProc: outputThreadProc ex:" + ex.ToString());
                        BRIVERIADebug.WriteLine(LogType.Error, "SendFileProc: skip file: " + info.path);
                    }
                }
                if (fs != null)
                {
                    UpdateWindowMessage(string.Format(System.Windows.Application.Current.FindResource("IDS_DES_SEND_FILE") as string, info.path));
                    // Progress is reported as deltas in steps of about 1% of this file. With a
                    // 1,000,000-byte file, target is 10,000, so reads of 4,096 bytes report 12,288
                    // after the third read and then start counting again. Files under 100 bytes
                    // get a target of 0 and report on every read.
                    long target = info.size / 100;
                    long progress = 0;

                    long remainSize = info.size;
                    WriteLongToNetworkStream(DataType.START_TRANSFER, remainSize);
                    byte[] buffer = new byte[TRANSFER_SIZE];
                    try
                    {
                        // Stops early on cancel; remainSize counts down by the bytes actually read,
                        // not by the requested chunk size. A file cut short while it is sent ends the
                        // send with an error.
                        while (remainSize > 0 && isTransfering == true)
                        {
                            var actualSize = remainSize < TRANSFER_SIZE ? remainSize : TRANSFER_SIZE;
                            var outputCnt = fs.Read(buffer, 0, (int)actualSize);
                            if (outputCnt == 0)
                            {
                                throw new EndOfStreamException("SendFileProc: file ended before its size: " + info.path);
                            }
                            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: read size: " + outputCnt);
                            WriteByteArrayToNetworkStream(DataType.RAW_DATA, outputCnt, buffer);
                            progress += outputCnt;
                            if(progress > target)
                            {
                                UpdateWindowProgress(progress);
                                progress = 0;
                            }
                            remainSize -= outputCnt;
                        }
                    }
                    catch (Exception)
                    {
                        // The file is closed before a read or write error goes on to the caller.
                        fs.Close();
                        throw;
                    }
                    // Flushes the bytes counted since the last report, so the reported deltas add
                    // up to all bytes read.
                    UpdateWindowProgress(progress);
                    fs.Close();
                    fs = null;
                    // A cancel ends the whole job: STOP_SEND replaces FINISH_SEND and later
                    // entries are not sent.
                    if(!isTransfering)
                    {
                        BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: interrupt by user, stop transfer");
                        WriteMessageToNetworkStream(DataType.STOP_SEND);
                        break;
                    }
                    BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: send file finished");
                    
                    WriteMessageToNetworkStream(DataType.FINISH_SEND);
                }
            }
            // Also reached after a cancel, so the finish message is shown either way.
            StopProgress(true, string.Format(System.Windows.Application.Current.FindResource("IDS_FILE_TRANSFER_FIN") as string, DEFAULT_PATH));
            if (mTransferringFileList != null) mTransferringFileList.Clear();
            mTransferringFileList = null;
            BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: TransferViaTCP Complete");
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Acts only for MTP while a transfer is running: it detaches the progress handler and
        /// tells the device to stop. The TCP loop instead checks isTransfering between chunks.
        /// </summary>
        protected override void StopTransfer()
        {
            if (mTransferType == TransferType.MTP && isTransfering)
            {
                MTPDevice.SendMessageToTransferThread -= onProgressUpdate;
                MTPDevice.StopFileTransfer();
                BRIVERIADebug.WriteLine(LogType.Info, "SendFileProc: Stop MTP Transfer");
            }
        }

        /// <summary>
        /// Sends MSG_BROWSE, opens the mirror window when connected, then runs the base handler.
        /// Any exception, such as a failed write to the stream, is logged and shown as a
        /// connection-closed message box instead of reaching the caller.
        /// </summary>
        public override void onBrowseBtnClick()
        {
            try
            {
                WriteMessageToNetworkStream(DataType.MSG_BROWSE);
                if(ConnectionManager.IsConnected())
                {
                    ConnectionManager.LaunchMirrorWnd(false);
                }
                base.onBrowseBtnClick();
            }
            catch (System.Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "FileTransferThread: output thread ex:" + ex.ToString());
                ShowMessageBox(System.Windows.Application.Current.FindResource("IDS_CONNECTION_CLOSED") as string);
            }
        }

        #endregion
    }
}

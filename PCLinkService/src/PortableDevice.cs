using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;
using PCLinkService.Utility;

namespace PCLinkService
{
    /// <summary>
    /// Represents a Windows Portable Device
    /// </summary>
    public class PortableDevice
    {
        //
        // Member Declaration
        //
        // Class Variables and Constants
        private const string internalStorageObjectId = "s10001";
        /// <summary>
        /// Name of the top-level internal-storage folder that getPCLinkRootObjectId looks up by
        /// exact name and creates if it is absent.
        /// </summary>
        private const string pcLinkRootFolderName = "PCLink";

        // Member Variables
        private bool _isConnected;
        /// <summary>
        /// Suffix counter for renaming uploads on a name clash. The two-argument
        /// TransferContentToDevice resets it to 1, and each retry increments it.
        /// </summary>
        private int reNameCount;
        /// <summary>
        /// Base folder name that every clash retry is built from, so suffixes never stack:
        /// "Photos(1)" and then "Photos(2)", never "Photos(1)(1)".
        /// </summary>
        private string renameFolderName;
        /// <summary>
        /// Suffix counter for folder retries. CreateFolderOnDevice resets it to 1 before the first
        /// attempt.
        /// </summary>
        private int reNameFolderCount;
        private readonly PortableDeviceClass _device;
        /// <summary>
        /// Polled by the upload loop after each chunk. StopFileTransfer raises it, and the loop
        /// ends at the next check.
        /// </summary>
        private bool _stopTransfering;
        /// <summary>
        /// Polled by the download loop after each chunk. StopFileDownload raises it, and
        /// DownloadFile lowers it on entry.
        /// </summary>
        private bool _stopDownloading;
        private PortableDeviceFolder internalRoot;
        private PortableDeviceFolder sdCardRoot;

        /// <summary>
        /// Both events start with an empty handler, so they can be raised with no subscriber and
        /// without a null check. Each call carries the byte count of one chunk, not a running
        /// total.
        /// </summary>
        public event SendMessage SendMessageToTransferThread = delegate { };
        public event SendMessage SendDownloadProgressToTransferThread = delegate { };

        /// <summary>
        /// Device ID of the device.
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// The three path prefixes are matched with StartsWith in GetFileOnDevice. The trailing
        /// slash is part of each prefix, so the remainder starts directly with the first folder
        /// name.
        /// </summary>
        public string sdCardPath { get; set; }
        public string internalStoragePath { get; set; }
        public string internalStoragePath2 { get; set; }
        /// <summary>
        /// Returns the model name of the portable device.
        /// </summary>
        public string ModelName
        {
            get
            {
                // Requires Connect. Every read makes fresh device property queries, so repeated
                // reads each cost a round trip.
                if (!_isConnected)
                {
                    throw new InvalidOperationException("Not connected to device.");
                }
                IPortableDeviceContent content;
                _device.Content(out content);
                // Get device properties
                IPortableDeviceProperties properties;
                content.Properties(out properties);

                // Get all Accessible Properties on the Device object
                IPortableDeviceValues moreProperties;
                // "DEVICE" is the object ID of the device object itself. A null key collection
                // asks for all of its accessible properties.
                properties.GetValues(
                         "DEVICE",
                          null,
                          out moreProperties);

                _tagpropertykey desc = new _tagpropertykey();
                desc.fmtid = new Guid(0x26D4979A, 0xE643, 0x4626, 0x9E, 0x2B, 0x73, 0x6D, 0xC0, 0xC9, 0x2F, 0xDC);
                desc.pid = 12;

                string name;
                // Returns the model string that PortableDeviceCollection compares by exact match.
                moreProperties.GetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_DEVICE_MODEL, out name);
                // WPD_DEVICE_PROTOCOL and WPD_DEVICE_MODEL are returned when we query all
                // accessible properties on the device object.
                
                

                return name;
            }
        }

        public string Protocal
        {
            get
            {
                // Same connection rule and per-read queries as ModelName.
                if (!_isConnected)
                {
                    throw new InvalidOperationException("Not connected to device.");
                }
                IPortableDeviceContent content;
                _device.Content(out content);
                // Get device properties
                IPortableDeviceProperties properties;
                content.Properties(out properties);

                // Get all Accessible Properties on the Device object
                IPortableDeviceValues moreProperties;
                properties.GetValues(
                         "DEVICE",
                          null,
                          out moreProperties);

                // WPD_DEVICE_PROTOCOL and WPD_DEVICE_MODEL are returned when we query all
                // accessible properties on the device object.
                string protocal;
                moreProperties.GetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_DEVICE_PROTOCOL, out protocal);


                return protocal;
            }
        }

        /// <summary>
        /// The argument is the size in bytes of one transferred chunk. A download also reports a
        /// final 0.
        /// </summary>
        public delegate void SendMessage(int transferedbytes);

        /// <summary>
        /// Returns the PortableDeviceApiLib.PortableDeviceClass that is associated
        /// with this device.  Advanced users may use this to call native WPD APIs.
        /// </summary>
        internal PortableDeviceClass PortableDeviceClass
        {
            get
            {
                return _device;
            }
        }


        //
        // Constructor and Destructor
        //

        /// <summary>
        /// The class constructor
        /// </summary>
        /// <param name="deviceId">Device ID of the device</param>
        public PortableDevice(string deviceId)
        {
            _device = new PortableDeviceClass();
            DeviceId = deviceId;
            // These are default prefixes. The public setters can replace them before any path
            // lookup.
            internalStoragePath = "/storage/emulated/0/";
            internalStoragePath2 = "/sdcard/";
            sdCardPath = "/Removable/MicroSD/";
        }

        /// <summary>
        /// Connects to the portable device
        /// </summary>
        public void Connect()
        {
            // Connecting twice is a no-op, so callers may call Connect on a device that is already
            // open.
            if (_isConnected)
            {
                return;
            }

            // Open takes a client-information collection; an empty one is passed here.
            IPortableDeviceValues values = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();

            _device.Open(DeviceId, values);
            
            _isConnected = true;
            // Both stop flags start raised. DownloadFile and the two-argument
            // TransferContentToDevice lower them before copying.
            _stopTransfering = true;
            _stopDownloading = true;
            
           
        }

        /// <summary>
        /// Disconnects from the portable device
        /// </summary>
        public void Disconnect()
        {
            // Disconnecting while not connected is a no-op.
            if (!_isConnected)
            {
                return;
            }

            _device.Close();

            _isConnected = false;

        }

        /// <summary>
        /// Enumerates the contents of a specific parent, however it does not
        /// enumerate subfolders
        /// </summary>
        /// <param name="content">The Portable Device Content representing the device</param>
        /// <param name="parent">The parent folder</param>
        private static void EnumerateContentsOnce(ref IPortableDeviceContent content, PortableDeviceFolder parent)
        {
            // Get an IPortableDeviceProperties interface from the IPortableDeviceContent interface
            // to access the properties to be read
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            //
            // enumerate items within the contents of the "parent."
            //
            IEnumPortableDeviceObjectIDs objectIds;
            // Flags 0 and a null filter list only the direct children of parent.Id.
            content.EnumObjects(0, parent.Id, null, out objectIds);

            // IDs are fetched one per Next call. The loop ends on the first call that fetches
            // nothing, so an empty folder leaves Files empty.
            uint fetched = 0;
            do
            {
                string objectId;

                // Returns S_OK on success and S_FALSE if there are no more objects to retrieved
                objectIds.Next(1, out objectId, ref fetched);

                if (fetched > 0)
                {
                    parent.Files.Add(WrapObject(properties, objectId));
                }
            } while (fetched > 0);
        }

        /// <summary>
        /// Recursively enumerate all contents of the device, including those in subfolders
        /// </summary>
        /// <param name="content">The Portable Device Content representing the device</param>
        /// <param name="parent">The parent folder</param>
        private static void EnumerateContentsRecursive(ref IPortableDeviceContent content, PortableDeviceFolder parent)
        {
            // Get an IPortableDeviceProperties interface from the IPortableDeviceContent interface
            // to access the properties to be read
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            //
            // enumerate items within the contents of the "parent."
            //
            IEnumPortableDeviceObjectIDs objectIds;
            // Lists the same direct children as EnumerateContentsOnce, then descends into every
            // folder.
            content.EnumObjects(0, parent.Id, null, out objectIds);

            uint fetched = 0;
            do
            {
                string objectId;

                // Returns S_OK on success and S_FALSE if there are no more objects to retrieved
                objectIds.Next(1, out objectId, ref fetched);

                if (fetched > 0)
                {
                    PortableDeviceObject o = WrapObject(properties, objectId);
                    parent.Files.Add(o);

                    // If it is a folder, then enumerate its contents
                    if (o is PortableDeviceFolder)
                    {
                        // Recursion depth equals folder depth. Every object costs one property
                        // query, so time grows with the size of the whole subtree.
                        EnumerateContentsRecursive(ref content, (PortableDeviceFolder)o);
                    }
                }
            } while (fetched > 0);
        }

        /// <summary>
        /// Walks the entire internal storage recursively and keeps the tree in internalRoot.
        /// </summary>
        public void GetInternalStorageContents()
        {
            internalRoot = GetObjectContents(internalStorageObjectId);
        }

        /// <summary>
        /// Enumerates the children of an object (if it is a folder)
        /// </summary>
        /// <param name="objectID">Object ID.  Normally should be "DEVICE".</param>
        /// <returns>The device contents</returns>
        public PortableDeviceFolder GetObjectContents(string objectID)
        {
            // Create a temporary root folder for the object
            PortableDeviceFolder root = new PortableDeviceFolder(objectID, "temproot");

            // Get an IPortableDeviceContent interface from the IPortableDevice interface to access the
            // files and folders on the device
            IPortableDeviceContent content;
            _device.Content(out content);
            
            // Get an IPortableDeviceProperties interface from the IPortableDeviceContent interface
            // to access the properties to be read
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            // Recursive: the result holds the full subtree below objectID.
            EnumerateContentsRecursive(ref content, root);

            // Return the fully enumerated object as a folder
            return root;
        }

        public PortableDeviceFolder GetObjectContentsOnce(string objectID)
        {
            // Create a temporary root folder for the object
            PortableDeviceFolder root = new PortableDeviceFolder(objectID, "temproot");

            // Get an IPortableDeviceContent interface from the IPortableDevice interface to access the
            // files and folders on the device
            IPortableDeviceContent content;
            _device.Content(out content);
            
            // Get an IPortableDeviceProperties interface from the IPortableDeviceContent interface
            // to access the properties to be read
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            // Only one level: child folders come back with empty Files.
            EnumerateContentsOnce(ref content, root);

            // Return the enumerated object as a folder
            return root;
        }

        /// <summary>
        /// Exact, case-sensitive match against the direct children of parentId, folders included.
        /// </summary>
        public Boolean hasFileName(String filename,String parentId)
        {
            PortableDeviceFolder folder = GetObjectContentsOnce(parentId);
            
            foreach (PortableDeviceObject file in folder.Files) {
                if (file.Name.Equals(filename))
                {
                    return true; 
                
                }
            }
            return false;
            
        }

        /// <summary>
        /// return internal_storage:id/pclink/
        /// if not exists, create one
        /// </summary>
        public string getPCLinkRootObjectId()
        {
            // Searches only the top level of internal storage. The first child with the exact name
            // wins, whether it is a file or a folder.
            PortableDeviceFolder internalFolder = GetObjectContentsOnce(internalStorageObjectId);

            foreach (PortableDeviceObject file in internalFolder.Files) {
                if (file.Name.Equals(pcLinkRootFolderName))
                {
                    return file.Id;
                }
            }
            // On a name clash the folder is created with a suffix, and on other COM errors this
            // returns null.
            return CreateFolderOnDevice(pcLinkRootFolderName,internalFolder.Id);
        }

        /// <summary>
        /// use both parent folder Id and file name to find file
        /// </summary>
        public PortableDeviceFile GetFileOnDevice(String androidFilePath)
        {
            String storagePath = null;
            PortableDeviceFolder currentFolder = null;

            // Prefixes are tried in this order, and the first match decides the storage root. A
            // path matching none of them returns null before any lookup.
            if (androidFilePath.StartsWith(internalStoragePath))
            {
                storagePath = internalStoragePath;
                currentFolder = GetObjectContentsOnce(internalStorageObjectId);
            }
            else if (androidFilePath.StartsWith(internalStoragePath2))
            {
                storagePath = internalStoragePath2;
                currentFolder = GetObjectContentsOnce(internalStorageObjectId);
            }
            else if (androidFilePath.StartsWith(sdCardPath))
            {
                storagePath = sdCardPath;
                currentFolder = GetObjectContentsOnce("s20001");
                Console.WriteLine(currentFolder.Name + " " + currentFolder.Id);
            }

            if (storagePath == null)
            {
                Console.WriteLine("file not found");
                return null;
            }

            // "/storage/emulated/0/DCIM/a.jpg" leaves "DCIM/a.jpg", which splits into ["DCIM",
            // "a.jpg"]. A trailing slash yields an empty last segment that matches nothing.
            String leftFilePath = androidFilePath.Substring(storagePath.Length, androidFilePath.Length - storagePath.Length);
            char[] sperator = { '/' };
            String[] filesParentFolderName = leftFilePath.Split(sperator);
            Console.WriteLine(filesParentFolderName.Length);

            for (int i = 0; i < filesParentFolderName.Length; i++)
            {
                // The last segment must name a file in the current folder. A folder with that name
                // fails the cast to PortableDeviceFile.
                if (i == filesParentFolderName.Length - 1)
                {
                    foreach (PortableDeviceObject file in currentFolder.Files)
                    {
                        if (file.Name.Equals(filesParentFolderName[i]))
                        {
                            return (PortableDeviceFile)file;
                        }
                    }
                }
                PortableDeviceFolder parentFolder = currentFolder;
                foreach (PortableDeviceObject file in currentFolder.Files)
                {
                    if (file.Name.Equals(filesParentFolderName[i]))
                    {
                        if (file is PortableDeviceFolder)
                        {
                            // Descends one level per segment, listing only that folder's direct
                            // children.
                            currentFolder = GetObjectContentsOnce(file.Id);
                            // The first matching folder wins, and later siblings with the same
                            // name are ignored.
                            break;

                        }
                    }
                }
                // A segment that names no folder here ends the lookup, so a later segment is
                // never matched in an ancestor folder.
                if (currentFolder == parentFolder)
                {
                    break;
                }

            }

            Console.WriteLine("file not found");
            return null;
        }

        public void DownloadFile(String androidFilePath, String saveToPath)
        {
            // Lowered on entry so a stop requested for an earlier download does not end this one
            // at its first chunk.
            _stopDownloading = false;

            PortableDeviceFile file = GetFileOnDevice(androidFilePath);
            if (file == null)
            {
                throw new FileNotFoundException("No such file on the device.", androidFilePath);
            }
            IPortableDeviceContent content;

            _device.Content(out content);

            // Get the resources interface
            IPortableDeviceResources resources; 
            content.Transfer(out resources);

            IStream wpdStream = null;
            uint optimalTransferSizeBytes = 0;
            // get the file stream
            resources.GetStream(file.Id,
                                 PortableDeviceConstants.PortableDevicePKeys.WPD_RESOURCE_DEFAULT,
                                 0,
                                 ref optimalTransferSizeBytes,
                                 out wpdStream);
            
            // This is the data stream that will be read from the device
            System.Runtime.InteropServices.ComTypes.IStream sourceStream = (System.Runtime.InteropServices.ComTypes.IStream)wpdStream;
            
            String filename = Path.GetFileName(file.Name);
            // Receives the 32-bit byte count from each IStream.Read. Eight bytes covers it. Freed
            // in finally.
            IntPtr pbytesRead = Marshal.AllocHGlobal(sizeof(long));
            
            FileStream targetStream = null;
            

            // Path.GetFileName keeps only the last part of the device name, so the copy lands
            // directly in saveToPath.
            String savedFilePath = Path.Combine(saveToPath, filename);

            String saveFileExtension = Path.GetExtension(savedFilePath);
            String saveFileNameWithoutExtension = Path.GetFileNameWithoutExtension(savedFilePath);

            try
            {
                // avoid duplicate file names
                int duplicateNameCount = 1;
                // The path is empty only when both saveToPath and the name are empty. Nothing is
                // created then.
                if (savedFilePath.Length <= 0)
                {
                    return;
                }
                // Local files are never overwritten. If "a.txt" exists, the copy becomes
                // "a(1).txt", then "a(2).txt", and so on.
                while (File.Exists(savedFilePath))
                {
                    String newFileName = saveFileNameWithoutExtension + "(" + duplicateNameCount + ")" + saveFileExtension;
                    savedFilePath = Path.Combine(saveToPath, newFileName);
                    duplicateNameCount++;
                }

                // Create the target file on the local computer. 
                targetStream = new System.IO.FileStream(savedFilePath, FileMode.Create, FileAccess.Write);

                
                byte[] buffer = new byte[optimalTransferSizeBytes];
                Int32 bytesRead = 0;

                // Each chunk is written and reported before the stop flag is checked. A stopped
                // download leaves the bytes received so far in the file.
                do
                {
                    // Read data from the WPD device
                    sourceStream.Read(buffer, (Int32)optimalTransferSizeBytes, pbytesRead);
                    bytesRead = Marshal.ReadInt32(pbytesRead, 0);
                    targetStream.Write(buffer, 0, bytesRead);
                    SendDownloadProgressToTransferThread(bytesRead);
                    Console.WriteLine("bytes Read:");
                    Console.WriteLine(bytesRead);

                } while (!_stopDownloading && bytesRead > 0);
                // Lowered again so the next download starts clear.
                _stopDownloading = false;
                return;

                
            }
            catch (COMException ex)
            {
                // A COM error, such as the device being unplugged, ends the download: the partial
                // file is removed and the error goes on to the caller.
                Console.WriteLine(ex.ErrorCode);
                if (targetStream != null)
                {
                    targetStream.Close();
                    File.Delete(savedFilePath);
                }
                throw;
                
            }
            finally
            {
                if (targetStream != null)
                {
                    targetStream.Close();
                }
                Marshal.FreeHGlobal(pbytesRead);
                // The device stream is released on every path, including the error above.
                Marshal.ReleaseComObject(wpdStream);
            }
        }

        public void StopFileDownload()
        {
            this._stopDownloading = true;
        }

        /// <summary>
        /// Entry point for folder creation: it seeds the base name and suffix counter that clash
        /// retries build on.
        /// </summary>
        public string CreateFolderOnDevice(string folderName, string parentObjectId)
        {
            renameFolderName = folderName;
            reNameFolderCount = 1;
            
            return CreateFolderOnDeviceRecursive(renameFolderName, parentObjectId);
            
        }

        public string CreateFolderOnDeviceRecursive(string folderName, string parentObjectId)
        {
            IPortableDeviceContent content;
            _device.Content(out content);

            var newFolderName = folderName;
            // Non-COM exceptions are not caught here and propagate to the caller.
            try
            {
                IPortableDeviceValues folderProperties = GetRequiredPropertiesForFolder(newFolderName, parentObjectId);

                String newObjectId = null;
                content.CreateObjectWithPropertiesOnly(folderProperties, ref newObjectId);
                return newObjectId;
            }
            catch (COMException e)
            {
                Console.WriteLine(e.ErrorCode);
                // This error code is taken as a name clash. The retry uses the original base name
                // plus the next suffix, for example "Photos(1)", then "Photos(2)". Retries
                // continue until creation succeeds or a different error code is returned.
                if (e.ErrorCode == -2147467259)
                {
                    if (newFolderName.Length <= 0)
                    {
                        return null;
                    }
                    newFolderName = renameFolderName + "(" + reNameFolderCount + ")";
                    reNameFolderCount++;
                   return CreateFolderOnDeviceRecursive(newFolderName, parentObjectId);

                }
                else
                {
                    // Any other COM error yields null rather than an exception.
                    return null;
                }

            }
        }

            

        /// <summary>
        /// TransferContentToDevice
        /// </summary>
        /// <param name="filePath">The file path to transfer to the device</param>
        /// <param name="parentObjectId">The parent's object ID.  
        /// If parent is "DEVICE", this should be "DEVICE".</param>
        public void TransferContentToDevice(string filePath, string parentObjectId)
        {
            // Lowers the stop flag and resets the suffix counter before the first attempt. The
            // three-argument overload does neither.
            _stopTransfering = false;
            reNameCount = 1;

            // preset reNameCount for renaming file
            string newFileName = Path.GetFileName(filePath);
            TransferContentToDevice(filePath, newFileName, parentObjectId);
            return;
            

        }

        
        /// <summary>
        /// TransferContentToDevice
        /// </summary>
        /// <param name="filePath">The file path to transfer to the device</param>
        /// <param name="parentObjectId">The parent's object ID.  
        /// If parent is "DEVICE", this should be "DEVICE".</param>
        public void TransferContentToDevice(string filePath, string newFileName, string parentObjectId)
        {
            // Get an IPortableDeviceContent interface from the IPortableDevice interface to access the
            // files and folders on the device.
            
            IPortableDeviceContent content;
            _device.Content(out content);
            // get file properties required for transfer
            IPortableDeviceValues fileProperties = GetRequiredPropertiesForContentType(filePath, newFileName,parentObjectId);

            // Get the required stream from the Content interface
            uint optimalTransferSizeBytes = 0;
            IStream tempStream;

            // Fills optimalTransferSizeBytes, which sets the buffer size. The new object is
            // finalized on the device only by the Commit below.
            content.CreateObjectWithPropertiesAndData(fileProperties, out tempStream, ref optimalTransferSizeBytes, null);

            // hold result
            System.Runtime.InteropServices.ComTypes.IStream targetStream = (System.Runtime.InteropServices.ComTypes.IStream)tempStream;
            

            
            try
            {
                // transfer data
                // using will dispose
                using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] buffer = new byte[optimalTransferSizeBytes];
                    Int32 bytesRead;
                    IntPtr pcbWritten = IntPtr.Zero;

                    do
                    {
                        // read bytes from stream
                        bytesRead = sourceStream.Read(buffer, 0, (Int32)optimalTransferSizeBytes);
                        SendMessageToTransferThread(bytesRead);
                        // write bytes to the IStream object. 
                        // If pcbWritten is not specified, then the number of bytes written must equal optimalTransferSizeBytes.
                        if (bytesRead < (Int32)optimalTransferSizeBytes)
                        {
                            targetStream.Write(buffer, bytesRead, pcbWritten);

                        }
                        else
                        {
                            targetStream.Write(buffer, (Int32)optimalTransferSizeBytes, pcbWritten);
                        }
                        // read while not stop and buffer not empty
                    } while (!_stopTransfering && bytesRead > 0);

                }


                // Inform the device that the transfer is complete
                if (!_stopTransfering)
                {
                    targetStream.Commit(0);
                }
                else
                {
                    _stopTransfering = false;
                }

            }
            catch (COMException ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "SendFileProc: utputThreadProc ex:" + ex.ToString());

                Console.WriteLine(ex.ErrorCode);
                BRIVERIADebug.WriteLine(LogType.Error, "throw exception");

                // Taken as a name clash. The upload is retried with the suffix inserted before the
                // extension, for example "report.pdf" becomes "report(1).pdf", then
                // "report(2).pdf".
                if (ex.ErrorCode == -2147467259)
                {
                    if (filePath.Length <= 0)
                    {
                        return;
                    }
                    String extension = Path.GetExtension(filePath);
                    String withoutExt = Path.GetFileNameWithoutExtension(filePath);
                    newFileName = withoutExt + "(" + reNameCount + ")" + extension;
                    reNameCount++;
                    // Each retry opens and releases its own stream. This call's stream is released
                    // in finally once the retry returns.
                    TransferContentToDevice(filePath, newFileName, parentObjectId);

                }
                else
                {
                    throw ex;
                }

            }
            catch (Exception ex)
            {
                BRIVERIADebug.WriteLine(LogType.Error, "SendFileProc: utputThreadProc ex:" + ex.ToString());
                BRIVERIADebug.WriteLine(LogType.Error, "throw exception");
                throw ex;
            }
            finally
            {   
                // Runs after any retry has finished, so every attempt's stream is released.
                Marshal.ReleaseComObject(tempStream);
                BRIVERIADebug.WriteLine(LogType.Error, "ReleaseComObject");
            }
        }

        public void StopFileTransfer()
        {
            this._stopTransfering = true;
        }

        /// <summary>
        /// Creates and sets the required file properties for the object that is to be transferred 
        /// </summary>
        /// <param name="srcFilePath">The full path of the file to be transferred</param>
        /// <param name="parentObjectId">The parentECS object identifier of the content to be transferred</param>
        /// <returns>The filled and populated IPortableDeviceValues interface</returns>
        private IPortableDeviceValues GetRequiredPropertiesForContentType(string srcFilePath, string newFileName, string parentObjectId)
        {
            IPortableDeviceValues values = new PortableDeviceTypesLib.PortableDeviceValuesClass() as IPortableDeviceValues;

            // Set the parent object identifier property value
            values.SetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_PARENT_ID, parentObjectId);
            
            // Size is read from the local file, so filePath must exist. Otherwise FileInfo.Length
            // throws.
            FileInfo fileInfo = new FileInfo(srcFilePath);
            // Set the object size property value
            values.SetUnsignedLargeIntegerValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_SIZE, (ulong)fileInfo.Length);

            // Set the object name property value
            values.SetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME, newFileName);

            // Set the object name property value
            values.SetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_NAME, newFileName);

            return values;
        }

        /// <summary>
        /// Creates and sets the required properties for the folder object that is to be created 
        /// </summary>
        /// <param name="parentObjectId">The parent ECS object identifier of the content to be transferred</param>
        /// <returns>The filled and populated IPortableDeviceValues interface</returns>
        private IPortableDeviceValues GetRequiredPropertiesForFolder(string fileName, string parentObjectId)
        {
            IPortableDeviceValues values = new PortableDeviceTypesLib.PortableDeviceValuesClass() as IPortableDeviceValues;

            // Set the parent object identifier property value
            values.SetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_PARENT_ID, parentObjectId);

            
            // Only the last part of the name is used, so separators in folderName are dropped
            // together with anything before them.
            values.SetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_NAME, Path.GetFileName(fileName));


            // Set the object content type property value
            values.SetGuidValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_CONTENT_TYPE, PortableDeviceConstants.PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER);

            return values;
        }

        /// <summary>
        /// Reads the properties of an object on the device and wraps it
        /// as a folder or a file
        /// </summary>
        /// <param name="properties">IPortableDeviceProperties interface that represents the device properties service</param>
        /// <param name="objectId">The current object identifier on the device</param>
        private static PortableDeviceObject WrapObject(IPortableDeviceProperties properties, string objectId)
        {
            // Get the properties of the object
            IPortableDeviceKeyCollection keys;
            // Requests every supported property, so listing costs one full property read per
            // object.
            properties.GetSupportedProperties(objectId, out keys);

            IPortableDeviceValues values;
            properties.GetValues(objectId, keys, out values);

            Guid contentType;
            string name;

            values.GetGuidValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_CONTENT_TYPE, out contentType);

            
            // determine if its a folder or functional object (which has the same properties
            // as a folder
            if ((contentType == PortableDeviceConstants.PortableDeviceGuids.WPD_CONTENT_TYPE_FOLDER)
                || (contentType == PortableDeviceConstants.PortableDeviceGuids.WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT))
            {
                // Folders are named by WPD_OBJECT_NAME and files by WPD_OBJECT_ORIGINAL_FILE_NAME,
                // so a file's listed name is the one set at upload.
                values.GetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_NAME, out name);
                return new PortableDeviceFolder(objectId, name);

            }
            else
            {
                // this is a file
                values.GetStringValue(ref PortableDeviceConstants.PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME, out name);
                return new PortableDeviceFile(objectId, name);

            }
            
        }


    }
}

using System.Collections.Generic;

namespace PCLinkService.Common.Contracts
{
    /// <summary>
    /// The JSON a drag-and-drop or context-menu sender posts with WM_COPYDATA: one file per
    /// message, fileNumbers being the size of the batch and uniqueKey its id.
    /// </summary>
    class SendToAndroidDeviceFileList
    {
        public List<SendToAndroidDeviceFile> files;
    }

    class SendToAndroidDeviceFile
    {
        public int fileNumbers;
        public int uniqueKey;
        public string filePath;
    }
}

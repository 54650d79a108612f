/*
 * A plain record for one queued transfer entry, a file or a folder, holding its name, local path,
 * parent location on the device and size.
 */
using System;

namespace PCLinkService.FileTransfer
{
    class FileInfos
    {
        #region Attriubte

        public string name;
        /// <summary>
        /// path is null for folders; directory holds the parent as a "/"-ended path under TCP or a
        /// device object id under MTP.
        /// </summary>
        public string path;
        public string directory;
        public long size;
        public Type type;

        public enum Type
        {
            Directory,
            File
        }

        #endregion

        #region Method
        public FileInfos(string name, string path, string directory, long size, Type type)
        {
            this.name = name;
            this.path = path;
            this.directory = directory;
            this.size = size;
            this.type = type;
        }

        #endregion
    }
}

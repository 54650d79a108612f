using System;

namespace PCLinkService.FileTransfer
{
    /// <summary>
    /// One queued transfer item: name, local full path (null for folders), destination parent, size
    /// in bytes (0 for folders) and kind.
    /// </summary>
    class FileInfos
    {
        #region Attriubte

        public string name;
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
        public FileInfos(string n, string f, string d, long s, Type t)
        {
            this.name = n;
            this.path = f;
            this.directory = d;
            this.size = s;
            this.type = t;
        }

        #endregion
    }
}

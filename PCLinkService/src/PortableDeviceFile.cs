namespace PCLinkService
{
    /// <summary>
    /// A device object that is not a folder; its name is the original file name.
    /// </summary>
    public class PortableDeviceFile : PortableDeviceObject
    {
        public PortableDeviceFile(string id, string name) : base(id, name)
        {
        }
    }
}

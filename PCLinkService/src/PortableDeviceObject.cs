namespace PCLinkService
{
    /// <summary>
    /// An object on a portable device: its device object id and the name shown for it.
    /// </summary>
    public class PortableDeviceObject
    {
        protected PortableDeviceObject(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
    }
}

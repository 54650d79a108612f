/*
 * Models a device folder as a PortableDeviceObject with a list of children, which the constructor
 * starts empty rather than null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PCLinkService
{
    public class PortableDeviceFolder : PortableDeviceObject
    {
        public PortableDeviceFolder(string id, string name) : base(id, name)
        {
            Files = new List<PortableDeviceObject>();
        }

        public IList<PortableDeviceObject> Files { get; set; }
    }
}

/*
 * Holds a USB vendor ID and product ID as two sequential 16-bit fields.
 */
using System.Runtime.InteropServices;

namespace PCLinkService.USB
{
    [StructLayout(LayoutKind.Sequential)]
    public struct HIDD_VIDPID
    {
        public ushort VendorID;
        public ushort ProductID;
    }
}

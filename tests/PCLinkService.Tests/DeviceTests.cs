/*
 * Checks that a PortableDevice whose id has no device behind it refuses to download a path lying
 * in none of its storages, throwing FileNotFoundException that names the path.
 */
using System.IO;
using PCLinkService;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>PortableDevice's rules that need no device behind it.</summary>
    public class DeviceTests
    {
        [Fact]
        public void DownloadOfAPathOutsideEveryStorageReportsTheFileMissing()
        {
            PortableDevice device = new PortableDevice("usb#phone");

            FileNotFoundException e = Assert.Throws<FileNotFoundException>(() => device.DownloadFile("/data/a.txt", Path.GetTempPath()));
            Assert.Equal("/data/a.txt", e.FileName);
        }
    }
}

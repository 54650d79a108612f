/*
 * Builds the portable-device property keys and content type GUIDs the device code uses. Each key
 * pairs a property-set GUID with a property number, so keys in one set differ only in that number.
 */
using System;
using PortableDeviceApiLib;

namespace PCLinkService
{
    /// <summary>
    /// The Windows Portable Devices keys and content types the device code uses (PortableDevice.h).
    /// </summary>
    public static class PortableDeviceConstants
    {
        /// <summary>
        /// Plain static fields, not readonly: the COM calls take the keys by ref.
        /// </summary>
        public static class PortableDevicePKeys
        {
            /// <summary>
            /// Static initializers run in the order they are written, so these two sets must stay
            /// above the keys. If they were moved below, Key would read them before they are set.
            /// </summary>
            private static readonly Guid DeviceProperties = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
            private static readonly Guid ObjectProperties = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");

            public static _tagpropertykey WPD_DEVICE_PROTOCOL = Key(DeviceProperties, 6);
            public static _tagpropertykey WPD_DEVICE_MODEL = Key(DeviceProperties, 8);
            public static _tagpropertykey WPD_RESOURCE_DEFAULT = Key(new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"), 0);
            public static _tagpropertykey WPD_OBJECT_PARENT_ID = Key(ObjectProperties, 3);
            public static _tagpropertykey WPD_OBJECT_NAME = Key(ObjectProperties, 4);
            public static _tagpropertykey WPD_OBJECT_CONTENT_TYPE = Key(ObjectProperties, 7);
            public static _tagpropertykey WPD_OBJECT_SIZE = Key(ObjectProperties, 11);
            public static _tagpropertykey WPD_OBJECT_ORIGINAL_FILE_NAME = Key(ObjectProperties, 12);

            /// <summary>
            /// Returns a new struct for each key, so no two key fields share a value. For example,
            /// WPD_OBJECT_NAME is ObjectProperties with pid 4, and WPD_OBJECT_SIZE is the same set
            /// with pid 11.
            /// </summary>
            private static _tagpropertykey Key(Guid fmtid, uint pid)
            {
                _tagpropertykey key = new _tagpropertykey();
                key.fmtid = fmtid;
                key.pid = pid;
                return key;
            }
        }

        /// <summary>
        /// These are readonly, unlike the keys above, because they are only read and compared, not
        /// passed by ref.
        /// </summary>
        public static class PortableDeviceGuids
        {
            public static readonly Guid WPD_CONTENT_TYPE_FOLDER = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
            public static readonly Guid WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        }
    }
}

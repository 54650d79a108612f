// Stand-in for the COM interop namespaces PortableDeviceApiLib and PortableDeviceTypesLib (the
// Windows Portable Devices type libraries), which cannot be imported here. Only the types and
// members PortableDevice and PortableDeviceCollection call, in the forms they call them. There is
// no device behind it: Open and Content fail as for a device that is gone, so the service falls
// back to TCP as it does when no MTP device is found. Property values are kept for real.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public System.Guid fmtid;
        public uint pid;
    }

    public interface IStream { }

    public interface IPortableDeviceKeyCollection { }

    public interface IPortableDeviceValues
    {
        void GetStringValue(ref _tagpropertykey key, out string pValue);
        void SetStringValue(ref _tagpropertykey key, string Value);
        void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value);
        void SetGuidValue(ref _tagpropertykey key, System.Guid Value);
        void GetGuidValue(ref _tagpropertykey key, out System.Guid pValue);
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
        void GetSupportedProperties(string pszObjectID, out IPortableDeviceKeyCollection ppKeys);
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string pszObjectID, _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream);
    }

    public interface IPortableDeviceContent
    {
        void Properties(out IPortableDeviceProperties ppProperties);
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppEnum);
        void Transfer(out IPortableDeviceResources ppResources);
        void CreateObjectWithPropertiesOnly(IPortableDeviceValues pValues, ref string ppszObjectID);
        void CreateObjectWithPropertiesAndData(IPortableDeviceValues pValues, out IStream ppData, ref uint pdwOptimalWriteBufferSize, string ppszCookie);
    }

    public class PortableDeviceClass
    {
        /// <summary>HRESULT_FROM_WIN32(ERROR_NOT_FOUND): no device answers to the id.</summary>
        private const int E_NOT_FOUND = unchecked((int)0x80070490);

        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            throw new COMException("No portable device " + pszPnPDeviceID, E_NOT_FOUND);
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            throw new COMException("No portable device is open", E_NOT_FOUND);
        }

        public void Close()
        {
        }
    }

    public interface PortableDeviceManager { }

    public class PortableDeviceManagerClass : PortableDeviceManager { }
}

namespace PortableDeviceTypesLib
{
    using PortableDeviceApiLib;

    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        private readonly Dictionary<_tagpropertykey, object> values = new Dictionary<_tagpropertykey, object>();

        public void GetStringValue(ref _tagpropertykey key, out string pValue) { pValue = (string)values[key]; }
        public void SetStringValue(ref _tagpropertykey key, string Value) { values[key] = Value; }
        public void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value) { values[key] = Value; }
        public void SetGuidValue(ref _tagpropertykey key, System.Guid Value) { values[key] = Value; }
        public void GetGuidValue(ref _tagpropertykey key, out System.Guid pValue) { pValue = (System.Guid)values[key]; }
    }
}

/*
 * Lists serial ports through the Windows SetupAPI. FindPorts asks SetupDiGetClassDevs for the
 * present devices of one device class and walks them by index. For each device it opens the device
 * registry key to read the PortName value and reads the SPDRP_DEVICEDESC property as the
 * description. Devices lacking either are skipped, names starting with LPT are dropped, and the
 * rest are sorted with SerialPortInfo.CompareTo. The device information list is destroyed in a
 * finally block, and any exception during the walk makes the whole result an empty array.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Zennorio.Core.HardwareInfo {
    internal static class SetupApiDll {

        #region CONSTANTS

        /// <summary>
        /// The value SetupDiGetClassDevs and SetupDiOpenDevRegKey return on failure; both results
        /// are checked against it.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Access right passed to SetupDiOpenDevRegKey, so the device key is opened only for
        /// reading values.
        /// </summary>
        static readonly int KEY_QUERY_VALUE = 0x00000001;

        /// <summary>
        /// Win32 error the size-query call reports when it gets no buffer; any other error means
        /// the property can't be read.
        /// </summary>
        static readonly int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Passed to SetupDiGetClassDevs without DIGCF_DEVICEINTERFACE, so the API treats it as a
        /// device setup class GUID and not as an interface GUID.
        /// </summary>
        static readonly Guid GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        #endregion

        #region ENUMS
        /// <summary>
        /// Flags for SetupDiGetClassDevs. FindPorts passes only DIGCF_PRESENT, which limits the
        /// list to devices currently present.
        /// </summary>
        [Flags]
        enum DiGetClassFlags : uint {
            DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }


        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryProperty; QueryDeviceDescription asks for
        /// SPDRP_DEVICEDESC.
        /// </summary>
        enum SPDRP : uint {
            SPDRP_DEVICEDESC = 0x00000000,  // DeviceDesc (R/W)
            SPDRP_HARDWAREID = 0x00000001,  // HardwareID (R/W)
            SPDRP_COMPATIBLEIDS = 0x00000002,  // CompatibleIDs (R/W)
            SPDRP_UNUSED0 = 0x00000003,  // unused
            SPDRP_SERVICE = 0x00000004,  // Service (R/W)
            SPDRP_UNUSED1 = 0x00000005,  // unused
            SPDRP_UNUSED2 = 0x00000006,  // unused
            SPDRP_CLASS = 0x00000007,  // Class (R--tied to ClassGUID)
            SPDRP_CLASSGUID = 0x00000008,  // ClassGUID (R/W)
            SPDRP_DRIVER = 0x00000009,  // Driver (R/W)
            SPDRP_CONFIGFLAGS = 0x0000000A,  // ConfigFlags (R/W)
            SPDRP_MFG = 0x0000000B,  // Mfg (R/W)
            SPDRP_FRIENDLYNAME = 0x0000000C,  // FriendlyName (R/W)
            SPDRP_LOCATION_INFORMATION = 0x0000000D,  // LocationInformation (R/W)
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,  // PhysicalDeviceObjectName (R)
            SPDRP_CAPABILITIES = 0x0000000F,  // Capabilities (R)
            SPDRP_UI_NUMBER = 0x00000010,  // UiNumber (R)
            SPDRP_UPPERFILTERS = 0x00000011,  // UpperFilters (R/W)
            SPDRP_LOWERFILTERS = 0x00000012,  // LowerFilters (R/W)
            SPDRP_BUSTYPEGUID = 0x00000013,  // BusTypeGUID (R)
            SPDRP_LEGACYBUSTYPE = 0x00000014,  // LegacyBusType (R)
            SPDRP_BUSNUMBER = 0x00000015,  // BusNumber (R)
            SPDRP_ENUMERATOR_NAME = 0x00000016,  // Enumerator Name (R)
            SPDRP_SECURITY = 0x00000017,  // Security (R/W, binary form)
            SPDRP_SECURITY_SDS = 0x00000018,  // Security (W, SDS form)
            SPDRP_DEVTYPE = 0x00000019,  // Device Type (R/W)
            SPDRP_EXCLUSIVE = 0x0000001A,  // Device is exclusive-access (R/W)
            SPDRP_CHARACTERISTICS = 0x0000001B,  // Device Characteristics (R/W)
            SPDRP_ADDRESS = 0x0000001C,  // Device Address (R)
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,  // UiNumberDescFormat (R/W)
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,  // Device Power Data (R)
            SPDRP_REMOVAL_POLICY = 0x0000001F,  // Removal Policy (R)
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,  // Hardware Removal Policy (R)
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,  // Removal Policy Override (RW)
            SPDRP_INSTALL_STATE = 0x00000022,  // Device Install State (R)
            SPDRP_LOCATION_PATHS = 0x00000023,  // Device Location Paths				(R)
        }

        enum DICS_FLAG : int {
            DICS_FLAG_GLOBAL = 0x00000001,  // global
            DICS_FLAG_CONFIGSPECIFIC = 0x00000002,  // config-specific
            DICS_FLAG_CONFIGGENERAL = 0x00000004  // config-general
        }

        enum DIREG : int {
            DIREG_DEV = 0x00000001,  // Open/Create/Delete device key
            DIREG_DRV = 0x00000002,  // Open/Create/Delete driver key
            DIREG_BOTH = 0x00000004,  // Delete both driver and Device key
        }
        #endregion

        #region STRUCTURES
        /// <summary>
        /// Managed mirror of the native device info record, so field order and types must match for
        /// marshaling. cbSize must hold the marshaled size before the record goes to
        /// SetupDiEnumDeviceInfo.
        /// </summary>
        private struct SP_DEVINFO_DATA {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Registry type code for a string; a description stored with any other type is rejected.
        /// </summary>
        static readonly uint REG_SZ = 1;
        #endregion

        #region SetupAPI Declarations

        /// <summary>
        /// Computed from the marshaled layout, so it follows the process bitness through the
        /// pointer-sized Reserved field.
        /// </summary>
        static readonly uint SP_DEVINFO_DATA_Size = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

        #region IMPORTS

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevs(
           ref Guid ClassGuid,
           [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
           IntPtr hwndParent,
           uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
           IntPtr DeviceInfoSet,
           uint MemberIndex,
           ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SetupDiOpenDevRegKey(
           IntPtr hDeviceInfoSet,
           ref SP_DEVINFO_DATA deviceInfoData,
           DICS_FLAG scope,
           int hwProfile,
           DIREG parameterRegistryValueKind,
           int samDesired);

        /// <summary>
        /// Two imports share one entry point. This one takes a managed byte array and returns the
        /// data type, and it does the actual read. The one below passes null pointers and only asks
        /// for the required size.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        private static extern bool SetupDiGetDeviceRegistryProperty_set(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            SPDRP property,
            out uint propertyRegDataType,
            byte[] propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        private static extern bool SetupDiGetDeviceRegistryProperty_get(
            IntPtr deviceInfoSet,
            ref SP_DEVINFO_DATA deviceInfoData,
            SPDRP property,
            IntPtr propertyRegDataType,
            IntPtr propertyBuffer,
            uint propertyBufferSize,
            out uint requiredSize);

        /// <summary>
        /// Frees the list created by SetupDiGetClassDevs; it is called once for each list, in the
        /// finally block of QueryUsingSetupAPI.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        #endregion

        /// <summary>
        /// Reads the device's SPDRP_DEVICEDESC string in two calls. The first passes no buffer to
        /// learn the byte size, and the second fills lastBuffer. lastBuffer is shared across
        /// devices and replaced only when too small, so one array can serve the whole walk.
        /// friendlyName is empty whenever false is returned.
        /// </summary>
        static bool QueryDeviceDescription(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref byte[] lastBuffer, out string friendlyName) {
            friendlyName = "";
            uint size;
            bool success = SetupDiGetDeviceRegistryProperty_get(
                deviceInfoSet,
                ref deviceInfoData,
                SPDRP.SPDRP_DEVICEDESC,
                IntPtr.Zero,
                IntPtr.Zero,
                0,
                out size);

            if (!success) {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_INSUFFICIENT_BUFFER)
                    return false;
            }

            // Grows the buffer only when it is shorter than needed. A 40-byte description after a
            // 60-byte one reuses the 60-byte array, and the size passed below is the reported
            // size, not the array length.
            if ((lastBuffer?.Length ?? 0) < size)
                lastBuffer = new byte[(int)size];
            uint requiredSize;
            uint regDataType;

            success = SetupDiGetDeviceRegistryProperty_set(
                deviceInfoSet,
                ref deviceInfoData,
                SPDRP.SPDRP_DEVICEDESC,
                out regDataType,
                lastBuffer,
                size,
                out requiredSize);

            // A property that is not a plain string type is refused rather than decoded.
            if (!success || regDataType != REG_SZ)
                return false;
            // requiredSize counts bytes and limits the UTF-16 decode to this device's text, even
            // when the reused buffer still holds a longer earlier value. Trailing NULs are
            // trimmed, then spaces. Example: a 19-character description with its NUL is 40 bytes,
            // which decodes to 20 chars and trims to 19.
            friendlyName = Encoding.Unicode.GetString(lastBuffer, 0, (int)requiredSize).TrimEnd('\0').Trim();
            return true;
        }

        /// <summary>
        /// Returns false with an empty array when the list can't be created or the walk throws.
        /// Otherwise it returns true with the ports found, which may be none.
        /// </summary>
        static bool QueryUsingSetupAPI(Guid guid, DiGetClassFlags flags, out SerialPortInfo[] ports) {
            IntPtr hDeviceInfoSet = SetupDiGetClassDevs(
                ref guid,
                null,
                IntPtr.Zero,
                (uint)flags);

            if (hDeviceInfoSet == INVALID_HANDLE_VALUE) {
                ports = new SerialPortInfo[0];
                return false;
            }
            var listPorts = new List<SerialPortInfo>();
            try {
                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                devInfo.cbSize = SP_DEVINFO_DATA_Size;

                byte[] lastBuffer = null;
                // Indices run upward from 0 with no fixed bound, and the walk ends at the first
                // index SetupDiEnumDeviceInfo rejects.
                for (uint memberIndex = 0; ; memberIndex++) {
                    if (!SetupDiEnumDeviceInfo(hDeviceInfoSet, memberIndex, ref devInfo))
                        break;

                    // Opens the per-device key (DIREG_DEV) in global scope with query-only access;
                    // a device whose key can't be opened is skipped.
                    IntPtr deviceKey = SetupDiOpenDevRegKey(
                        hDeviceInfoSet,
                        ref devInfo,
                        DICS_FLAG.DICS_FLAG_GLOBAL,
                        0,
                        DIREG.DIREG_DEV,
                        KEY_QUERY_VALUE);

                    if (deviceKey == INVALID_HANDLE_VALUE)
                        continue;

                    // The raw key handle is wrapped with ownsHandle set to true, and the helper is
                    // disposed at the end of each device.
                    using (RegistryKeyHelper key = RegistryKeyHelper.FromHandle(deviceKey, true)) {
                        string portName = key.GetValueString("PortName");
                        string friendlyName;
                        // A device is listed only with both a PortName value and a readable
                        // description. Because of short-circuiting, the description query is
                        // skipped when PortName is missing.
                        if (!string.IsNullOrEmpty(portName) && QueryDeviceDescription(hDeviceInfoSet, ref devInfo, ref lastBuffer, out friendlyName))
                            listPorts.Add(new SerialPortInfo(portName?.Trim(), friendlyName?.Trim()));
                    }
                }

            }
            catch {
                // Any exception throws away the ports already collected; the finally block still
                // destroys the list.
                ports = new SerialPortInfo[0];
                return false;
            }
            finally {
                try {
                    SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
                }
                catch {
                }
            }
            // Entries whose name starts with LPT, in any casing, are removed, so a scan yielding
            // COM3 and LPT1 reports only COM3.
            ports = listPorts.Where(p => !p.PortName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)).ToArray();
            return true;
        }
        #endregion

        /// <summary>
        /// Scans the present devices of the class GUID. A failed scan gives an empty array, so
        /// callers can't tell a failure from a machine with no ports.
        /// </summary>
        internal static SerialPortInfo[] FindPorts() {
            SerialPortInfo[] setupApiPorts;
            if (!QueryUsingSetupAPI(GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR, DiGetClassFlags.DIGCF_PRESENT, out setupApiPorts))
                return new SerialPortInfo[0];
            // Sorting goes through SerialPortInfo.CompareTo, giving for example COM1, COM2, COM10,
            // then any other names.
            Array.Sort(setupApiPorts);
            return setupApiPorts;
        }

    }
}

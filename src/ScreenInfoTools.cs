/*
 * Collects the friendly names of the active monitors into a static list, which _Monitor_Name then
 * reads by index. GetAllMonitorsFriendlyNames first asks for the path and mode counts, then fills
 * arrays of those sizes with the active display paths. It then sends one target-name request per
 * path, built from that path's adapter id and target id. Any failed call leaves the list empty.
 * _Monitor_Name therefore returns "" for every index until a fill succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SignApp
{
    /// <summary>
    /// Reads the friendly names of the active monitors, in display path order.
    /// </summary>
    public static class ScreenInfoTools
    {
        #region user32

        /// <summary>
        /// Limits both the count query and the fill to the paths that are active now, so the two
        /// calls agree on the sizes.
        /// </summary>
        private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
        /// <summary>
        /// Goes into the request header's type field and selects the target-name request for
        /// DisplayConfigGetDeviceInfo.
        /// </summary>
        private const int DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
        /// <summary>
        /// All three user32 calls report success as 0, and any other value is taken as failure.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// DISPLAYCONFIG_PATH_INFO, 72 bytes: only the target's adapter id and id are read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        private struct DISPLAYCONFIG_PATH_INFO
        {
            /// <summary>
            /// The target's adapter id starts at byte 20, split into a low and a high half, and the
            /// target id follows it at byte 28.
            /// </summary>
            [FieldOffset(20)] public uint targetAdapterIdLow;
            [FieldOffset(24)] public int targetAdapterIdHigh;
            [FieldOffset(28)] public uint targetId;
        }

        /// <summary>
        /// DISPLAYCONFIG_MODE_INFO, 64 bytes: only filled by the query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        private struct DISPLAYCONFIG_MODE_INFO
        {
            /// <summary>
            /// The fixed Size of 64 keeps each array element's stride equal to what the query
            /// writes, even though no field is read.
            /// </summary>
            public uint infoType;
        }

        /// <summary>
        /// DISPLAYCONFIG_TARGET_DEVICE_NAME, 420 bytes, its header first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            /// <summary>
            /// Header: type, size, adapter id and target id, 20 bytes that the caller fills before
            /// the call.
            /// </summary>
            public int type;
            public int size;
            public uint adapterIdLow;
            public int adapterIdHigh;
            public uint id;
            public uint flags;
            public uint outputTechnology;
            public ushort edidManufactureId;
            public ushort edidProductCodeId;
            public uint connectorInstance;
            /// <summary>
            /// With Unicode these hold 64 and 128 UTF-16 characters, 128 and 256 bytes, so the
            /// total is 36 + 128 + 256 = 420.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string monitorFriendlyDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string monitorDevicePath;
        }

        [DllImport("user32")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

        [DllImport("user32")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
            ref uint numModeInfoArrayElements, [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray, IntPtr currentTopologyId);

        [DllImport("user32")]
        private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);

        #endregion

        /// <summary>
        /// The one list shared by the fill and the lookup, for the whole process.
        /// </summary>
        private static List<string> m_MonitorNames = new List<string>();

        /// <summary>
        /// Fills the list anew. A failed query leaves it empty.
        /// </summary>
        public static void GetAllMonitorsFriendlyNames()
        {
            // Cleared first, so names from an earlier call never survive a failed one.
            m_MonitorNames.Clear();

            uint iPathCount, iModeCount;
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out iPathCount, out iModeCount) != ERROR_SUCCESS)
            {
                return;
            }

            // The query may lower iPathCount and iModeCount through ref, so the loop uses the
            // count it reports.
            DISPLAYCONFIG_PATH_INFO[] paths = new DISPLAYCONFIG_PATH_INFO[iPathCount];
            DISPLAYCONFIG_MODE_INFO[] modes = new DISPLAYCONFIG_MODE_INFO[iModeCount];
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref iPathCount, paths, ref iModeCount, modes, IntPtr.Zero) != ERROR_SUCCESS)
            {
                return;
            }

            for (int i = 0; i < iPathCount; i++)
            {
                DISPLAYCONFIG_TARGET_DEVICE_NAME name = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
                name.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                // The marshaled size, 420, tells the call how large a request it was given.
                name.size = Marshal.SizeOf(typeof(DISPLAYCONFIG_TARGET_DEVICE_NAME));
                name.adapterIdLow = paths[i].targetAdapterIdLow;
                name.adapterIdHigh = paths[i].targetAdapterIdHigh;
                name.id = paths[i].targetId;
                // One failed target discards every name gathered so far, so the list is either
                // complete or empty.
                if (DisplayConfigGetDeviceInfo(ref name) != ERROR_SUCCESS)
                {
                    m_MonitorNames.Clear();
                    return;
                }
                // List index i is path index i, which is the order _Monitor_Name uses.
                m_MonitorNames.Add(name.monitorFriendlyDeviceName);
            }
        }

        /// <summary>
        /// The i-th monitor's friendly name, "" past the end.
        /// </summary>
        public static string _Monitor_Name(int i)
        {
            // Before any successful fill the count is 0, so every index yields "".
            return (i < m_MonitorNames.Count) ? m_MonitorNames[i] : "";
        }
    }
}

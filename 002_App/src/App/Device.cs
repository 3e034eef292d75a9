using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace App
{
    /// <summary>The HID attributes structure that HidD_GetAttributes fills.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HidAttributes
    {
        /// <summary>
        /// Windows requires Size to hold the size of this structure before HidD_GetAttributes is
        /// called.
        /// </summary>
        public int Size;
        public ushort VendorId;
        public ushort ProductId;
        public ushort VersionNumber;
    }

    public class DeviceInfo
    {
        public HidAttributes Attributes;
    }

    /// <summary>The Windows HID and file calls.</summary>
    public static class NativeDevice
    {
        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        public static extern void GetHidGuid(ref Guid hidGuid);

        [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetAttributes(SafeFileHandle device, ref HidAttributes attributes);

        /// <summary>
        /// On failure this returns an invalid SafeFileHandle rather than null, and
        /// Marshal.GetLastWin32Error gives the cause.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle file, byte[] buffer, int count, out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle file, byte[] buffer, int count, out int read, IntPtr overlapped);
    }

    /// <summary>Lists the device interface paths of a device class through the Windows setup API.</summary>
    public class DeviceSetup
    {
        const int DigcfPresent = 0x02, DigcfDeviceInterface = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        struct InterfaceData
        {
            public int Size;
            public Guid ClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);

        [DllImport("setupapi.dll")]
        static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceSet, IntPtr deviceInfo, ref Guid classGuid, int index, ref InterfaceData data);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceSet, ref InterfaceData data, IntPtr detail, int detailSize, IntPtr requiredSize, IntPtr deviceInfo);

        [DllImport("setupapi.dll")]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceSet);

        /// <summary>Writes the path of each present interface of the class into paths, up to its length; true when any was found.</summary>
        public bool FindDevicePaths(Guid classGuid, ref string[] paths)
        {
            // Lists only devices present now, through their class interfaces.
            IntPtr deviceSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
            // One 1024-byte buffer is reused for every interface. A path too long for it makes the
            // detail call fail, and that slot of paths keeps its old value.
            IntPtr detail = Marshal.AllocHGlobal(1024);
            int found = 0;
            try
            {
                InterfaceData data = new InterfaceData();
                data.Size = Marshal.SizeOf(data);
                // The enumeration index is also the slot in paths. It advances even when the
                // detail call fails, so paths can hold gaps. Interfaces past paths.Length are not
                // listed.
                while (found < paths.Length && SetupDiEnumDeviceInterfaces(deviceSet, IntPtr.Zero, ref classGuid, found, ref data))
                {
                    // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA: 8 on 64-bit, 4 plus one character on 32-bit.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 4 + Marshal.SystemDefaultCharSize);
                    if (SetupDiGetDeviceInterfaceDetail(deviceSet, ref data, detail, 1024, IntPtr.Zero, IntPtr.Zero))
                    {
                        // Skips the 4-byte cbSize field to reach DevicePath, a string ending in a
                        // null character.
                        paths[found] = Marshal.PtrToStringAuto(detail + 4);
                    }
                    found++;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(detail);
                // Both the buffer and the device list are released even if enumeration throws.
                SetupDiDestroyDeviceInfoList(deviceSet);
            }
            // True when any interface was enumerated, even if no path could be read.
            return found > 0;
        }

        public bool FindDevices(Guid classGuid, ref string[] paths)
        {
            return FindDevicePaths(classGuid, ref paths);
        }
    }
}

/*
 * Lists present HID interfaces through SetupAPI and HID.DLL. Only those whose path, attributes and
 * manufacturer string identify a Midalin 303A:1001 device are kept. List() merges the interfaces
 * of one physical device into a single HidDeviceInfo keyed by serial number. It records as
 * ConfigPath the interface whose top-level usage page is the vendor page 0xFF1D. Open(configPath)
 * opens that path and returns a Channel that owns the read/write handle. Every SetFeature and
 * GetFeature call puts report ID 6 ahead of the payload, and disposing the channel closes the
 * handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LanviLia.Core;
using Microsoft.Win32.SafeHandles;

namespace LanviLia.Platform
{
    /// <summary>
    /// HID.DLL and SetupAPI. Every device LanviLia can see is found by
    /// listing the HID interfaces and checking the VID/PID and the manufacturer
    /// string themselves.
    /// </summary>
    public sealed class WinHidBus : IHidBus
    {
        /// <summary>
        /// Checked twice in List: first as text in the interface path, then in the attributes read
        /// from the opened device.
        /// </summary>
        private const ushort Vid = 0x303A;
        private const ushort Pid = 0x1001;
        /// <summary>
        /// The vendor-defined usage page that picks out the configuration interface among the
        /// device's HID interfaces.
        /// </summary>
        private const ushort ConfigUsagePage = 0xFF1D;
        /// <summary>
        /// The report ID placed in byte 0 of every feature report, whether sent or requested.
        /// </summary>
        private const byte ReportId = 0x06;

        /// <summary>
        /// SetupAPI flags: list only devices present now, and enumerate interfaces of the given
        /// class.
        /// </summary>
        private const int DigcfPresent = 0x00000002;
        private const int DigcfDeviceInterface = 0x00000010;

        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        /// <summary>
        /// FILE_SHARE_READ | FILE_SHARE_WRITE, so opening an interface does not lock other programs
        /// out of it.
        /// </summary>
        private const uint ShareReadWrite = 3;
        private const uint OpenExisting = 3;

        /// <summary>
        /// HIDP_STATUS_SUCCESS, the value HidP_GetCaps returns when it has filled in the caps.
        /// </summary>
        private const int HidpStatusSuccess = 0x00110000;

        /// <summary>
        /// The signature shared by the three HidD_Get*String calls, so ReadString can take any of
        /// them. The length is in bytes.
        /// </summary>
        private delegate bool StringReader(SafeFileHandle handle, byte[] buffer, int length);

        /// <summary>
        /// HIDD_ATTRIBUTES. Size must be set before HidD_GetAttributes fills in the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Attributes
        {
            public int Size;
            public ushort VendorId;
            public ushort ProductId;
            public ushort Version;
        }

        /// <summary>
        /// HIDP_CAPS, of which only UsagePage is read. The 17 reserved words keep the later fields
        /// at their native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Caps
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort LinkCollectionNodes;
            public ushort InputButtonCaps;
            public ushort InputValueCaps;
            public ushort InputDataIndices;
            public ushort OutputButtonCaps;
            public ushort OutputValueCaps;
            public ushort OutputDataIndices;
            public ushort FeatureButtonCaps;
            public ushort FeatureValueCaps;
            public ushort FeatureDataIndices;
        }

        /// <summary>
        /// SP_DEVICE_INTERFACE_DATA. Size must be set before enumerating, and the same instance is
        /// refilled for each index.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInterfaceData
        {
            public int Size;
            public Guid ClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [DllImport("hid.dll")] private static extern void HidD_GetHidGuid(out Guid guid);

        [DllImport("hid.dll")]
        private static extern bool HidD_GetAttributes(SafeFileHandle handle, ref Attributes attributes);

        [DllImport("hid.dll")]
        private static extern bool HidD_GetManufacturerString(SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("hid.dll")]
        private static extern bool HidD_GetProductString(SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("hid.dll")]
        private static extern bool HidD_GetSerialNumberString(SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("hid.dll")]
        private static extern bool HidD_GetPreparsedData(SafeFileHandle handle, out IntPtr data);

        [DllImport("hid.dll")]
        private static extern bool HidD_FreePreparsedData(IntPtr data);

        [DllImport("hid.dll")]
        private static extern int HidP_GetCaps(IntPtr data, out Caps caps);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_SetFeature(SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetFeature(SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr deviceInfo,
            ref Guid classGuid, int index, ref DeviceInterfaceData data);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set,
            ref DeviceInterfaceData data, IntPtr detail, int size, out int required, IntPtr deviceInfo);

        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Returns the device paths of all present HID interfaces. The list is empty when SetupAPI
        /// cannot build the device set, and the set is destroyed even if a later step throws.
        /// </summary>
        private static List<string> InterfacePaths()
        {
            var paths = new List<string>();
            HidD_GetHidGuid(out Guid guid);
            IntPtr set = SetupDiGetClassDevsW(ref guid, IntPtr.Zero, IntPtr.Zero,
                DigcfPresent | DigcfDeviceInterface);
            // SetupAPI reports failure as INVALID_HANDLE_VALUE (-1), and zero is rejected as well.
            if (set == IntPtr.Zero || set == new IntPtr(-1))
            {
                return paths;
            }
            try
            {
                var data = new DeviceInterfaceData
                {
                    Size = Marshal.SizeOf(typeof(DeviceInterfaceData))
                };
                // Enumeration stops at the first index for which SetupDiEnumDeviceInterfaces
                // returns false, including the index just past the last interface.
                for (int index = 0;
                    SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, index, ref data);
                    index++)
                {
                    // This first call passes no buffer and only learns the size needed. Its false
                    // return is expected and ignored.
                    SetupDiGetDeviceInterfaceDetailW(set, ref data,
                        IntPtr.Zero, 0, out int required, IntPtr.Zero);
                    if (required <= 0)
                    {
                        continue;
                    }
                    // The detail structure begins with a DWORD of its own size
                    // (8 on 64-bit Windows, 6 on 32-bit): the path fills the rest.
                    IntPtr detail = Marshal.AllocHGlobal(required);
                    try
                    {
                        // cbSize describes the fixed part of the structure, not the size of the
                        // allocation. A wrong value makes the second call fail, and that path is
                        // skipped.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (SetupDiGetDeviceInterfaceDetailW(set, ref data,
                            detail, required, out required, IntPtr.Zero))
                        {
                            // The path string starts right after the 4-byte size field on both
                            // word sizes.
                            paths.Add(Marshal.PtrToStringUni(detail + 4));
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
            return paths;
        }

        /// <summary>
        /// Reads into a 512-byte buffer, which holds 256 UTF-16 characters. A failed call yields
        /// the empty string, which List treats as no serial or a wrong manufacturer.
        /// </summary>
        private static string ReadString(SafeFileHandle handle, StringReader reader)
        {
            var buffer = new byte[512];
            if (!reader(handle, buffer, buffer.Length))
            {
                return "";
            }
            // The wide string ends at the first zero rather than at the end of
            // the array.
            string text = Encoding.Unicode.GetString(buffer);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// Only interfaces that pass every check below are kept. Interfaces that share a non-empty
        /// serial fold into one entry, so a device exposing several HID interfaces is listed once.
        /// </summary>
        public List<HidDeviceInfo> List()
        {
            var byInterface = new Dictionary<string, HidDeviceInfo>(StringComparer.Ordinal);
            foreach (string path in InterfacePaths())
            {
                // A cheap text filter applied before any device is opened. The comparison ignores
                // case.
                if (path.IndexOf("vid_303a&pid_1001", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Access 0: a query-only open, which neither reads nor writes.
                using (SafeFileHandle handle = CreateFileW(path, 0, ShareReadWrite,
                    IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    if (handle.IsInvalid)
                    {
                        continue;
                    }
                    var attributes = new Attributes
                    {
                        Size = Marshal.SizeOf(typeof(Attributes))
                    };
                    // The attributes confirm the VID and PID from the device itself rather than
                    // from the path text.
                    if (!HidD_GetAttributes(handle, ref attributes)
                        || attributes.VendorId != Vid || attributes.ProductId != Pid)
                    {
                        continue;
                    }
                    // A manufacturer string that cannot be read comes back empty and so fails this
                    // check.
                    if (ReadString(handle, HidD_GetManufacturerString) != "Midalin")
                    {
                        continue;
                    }
                    var serial = ReadString(handle, HidD_GetSerialNumberString);
                    // Example: two interfaces that both report serial "A1" share one entry. With
                    // no serial, each path forms its own entry, so such a device appears once per
                    // interface.
                    var key = serial.Length > 0 ? serial : path;
                    // The first interface seen for a key sets the Product string, and later
                    // interfaces can only add ConfigPath.
                    if (!byInterface.TryGetValue(key, out var info))
                    {
                        info = new HidDeviceInfo
                        {
                            Manufacturer = "Midalin",
                            Product = ReadString(handle, HidD_GetProductString),
                            Serial = serial
                        };
                        byInterface[key] = info;
                    }
                    // The top-level caps need preparsed data. If it cannot be fetched, this
                    // interface adds no ConfigPath.
                    if (HidD_GetPreparsedData(handle, out IntPtr preparsed))
                    {
                        if (HidP_GetCaps(preparsed, out Caps caps) == HidpStatusSuccess
                            && caps.UsagePage == ConfigUsagePage)
                        {
                            // If several interfaces under one key carried this usage page, the
                            // last one enumerated would win.
                            info.ConfigPath = path;
                        }
                        // Freed whether or not HidP_GetCaps succeeded.
                        HidD_FreePreparsedData(preparsed);
                    }
                }
            }
            // Dictionary enumeration order is not specified, so the order of the returned list is
            // not fixed.
            return byInterface.Values.ToList();
        }

        /// <summary>
        /// Opens the interface for reading and writing, shared with other programs. On failure it
        /// throws IOException with the Win32 error text. On success the handle passes to a Channel,
        /// which the caller must dispose.
        /// </summary>
        public IHidChannel Open(string configPath)
        {
            SafeFileHandle handle = CreateFileW(configPath, GenericRead | GenericWrite,
                ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new IOException("the device could not be opened: "
                    + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            return new Channel(handle);
        }

        private sealed class Channel : IHidChannel
        {
            private readonly SafeFileHandle handle;

            public Channel(SafeFileHandle handle)
            {
                this.handle = handle;
            }

            /// <summary>
            /// payload must hold at least ReportLength bytes or Array.Copy throws, and any bytes
            /// past that length are not sent.
            /// </summary>
            public void SetFeature(byte[] payload)
            {
                // Report ID followed by 63 bytes of payload, 64 in all.
                var wire = new byte[1 + HidConfigClient.ReportLength];
                wire[0] = ReportId;
                Array.Copy(payload, 0, wire, 1, HidConfigClient.ReportLength);
                // SetLastError on the import lets Gone read the Win32 error straight after the
                // failed call, before another call can overwrite it.
                if (!HidD_SetFeature(handle, wire, wire.Length))
                {
                    throw Gone();
                }
            }

            public byte[] GetFeature()
            {
                // Byte 0 must already hold the report ID so HID.DLL knows which feature report to
                // fetch. The device's reply overwrites the rest of the buffer.
                var wire = new byte[1 + HidConfigClient.ReportLength];
                wire[0] = ReportId;
                if (!HidD_GetFeature(handle, wire, wire.Length))
                {
                    throw Gone();
                }
                // The report ID is stripped, so callers see only the ReportLength payload bytes.
                var report = new byte[HidConfigClient.ReportLength];
                Array.Copy(wire, 1, report, 0, report.Length);
                return report;
            }

            private static IOException Gone()
            {
                return new IOException("the device did not take the request: "
                    + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }

            /// <summary>
            /// Closes the handle the channel was given, which ends the channel's use.
            /// </summary>
            public void Dispose()
            {
                handle.Dispose();
            }
        }
    }
}

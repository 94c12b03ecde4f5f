/*
 * Finds the COM ports that belong to the 303A:1001 USB device and reads the console banner on one
 * of them to learn its product, firmware and serial number. Ports() keeps only the ports that
 * appear both in the registry's serial device map and as a PortName under a matching USB device
 * instance. Probe(port) opens one such port exclusively and sets it to 115200 baud 8N1 with short
 * polling reads. It then sends newlines and gathers text until a complete banner line matches. A
 * known product name yields a UsbSighting marked ConsoleOnly, and anything else yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LanviLia.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanviLia.Platform
{
    /// <summary>
    /// The Midalin's USB serial console: finds its COM ports and reads the banner
    /// the console prints, which names the product, firmware and serial number.
    /// </summary>
    public static class WinConsoleProbe
    {
        /// <summary>
        /// Groups: 1 is the product name, which must be "Midalin " followed by letters or digits, a
        /// hyphen and capitals; 2 is the firmware; 3 is the serial, where "-" means none; 4 is the
        /// rest of the status line. The single \S+ tokens between them must be present but are not
        /// kept.
        /// </summary>
        private static readonly Regex Banner = new Regex(
            @"--- (Midalin [A-Z0-9]+-[A-Z]+) (\S+) \S+ S/N (\S+) \S+ status: ([^\r\n]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Win32 access rights for CreateFileW. The port needs write access as well as read,
        /// because Probe writes newlines to it.
        /// </summary>
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        /// <summary>
        /// OPEN_EXISTING: a COM port is a device that already exists and is never created.
        /// </summary>
        private const uint OpenExisting = 3;
        /// <summary>
        /// fBinary is the lowest bit of the DCB flag word. Because this value replaces Flags
        /// outright, every other bit is cleared, which turns off parity checking and flow control
        /// and leaves DTR and RTS disabled.
        /// </summary>
        private const uint FlagBinary = 0x00000001;
        private const uint MaxDword = 0xFFFFFFFF;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetCommState(SafeFileHandle handle, ref Dcb dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommState(SafeFileHandle handle, ref Dcb dcb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetCommTimeouts(SafeFileHandle handle, ref CommTimeouts timeouts);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle handle, byte[] buffer, uint count,
            out uint read, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle handle, byte[] buffer, uint count,
            out uint written, IntPtr overlapped);


        /// <summary>
        /// The COM ports of the firmware's USB device. DEVICEMAP\SERIALCOMM lists
        /// every COM port there is, and the driver's own Device Parameters say
        /// which of them belongs to a 303A:1001 - so no interface GUID is guessed
        /// at, and a plain USB serial adapter never matches.
        /// </summary>
        public static List<string> Ports()
        {
            // Every port the serial device map lists, compared without regard to case. A USB
            // instance whose PortName is not in this set is not present now and is skipped.
            var serialPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            try
            {
                using (var map = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                {
                    if (map != null)
                    {
                        foreach (string name in map.GetValueNames())
                        {
                            // The map's value names are driver device names, and the values are
                            // the port names such as COM3.
                            serialPorts.Add(Convert.ToString(map.GetValue(name)));
                        }
                    }
                }

                // Each child of Enum\USB is one VID/PID key, and each of its children is one
                // instance. The StartsWith test below also accepts composite-device keys that
                // append an interface number.
                using (var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
                {
                    if (usb == null)
                    {
                        // With no USB branch the result is empty, even though the serial map may
                        // already have been read.
                        return result;
                    }
                    foreach (string device in usb.GetSubKeyNames())
                    {
                        if (!device.StartsWith("VID_303A&PID_1001",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        using (var instances = usb.OpenSubKey(device))
                        {
                            foreach (string instance in instances.GetSubKeyNames())
                            {
                                using (var parameters =
                                    instances.OpenSubKey(instance + @"\Device Parameters"))
                                {
                                    // Instances with no Device Parameters key, or no string
                                    // PortName, add nothing.
                                    string port = parameters == null
                                        ? null : parameters.GetValue("PortName") as string;
                                    // Presence in the map means the port exists right now. The
                                    // Contains check keeps one entry per port when several
                                    // instances record the same name.
                                    if (port != null && serialPorts.Contains(port)
                                        && !result.Contains(port))
                                    {
                                        result.Add(port);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
                when (exception is SecurityException
                      || exception is UnauthorizedAccessException
                      || exception is IOException)
            {
                // No registry, no ports: the sweep simply finds nothing.
            }
            // If a registry error stops the sweep midway, the ports collected before the error are
            // still returned.
            return result;
        }

        /// <summary>
        /// Opens the port and reads the banner the console starts with. Null when
        /// the port cannot be opened or no banner arrives.
        /// </summary>
        public static UsbSighting Probe(string port)
        {
            // Share mode 0 asks for exclusive access, so a port another program holds fails to
            // open and the probe yields null. The \\.\ prefix lets ports above COM9 open as well.
            using (SafeFileHandle handle = CreateFileW("\\\\.\\" + port, GenericRead | GenericWrite,
                0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }

                // DCBlength must be set before GetCommState fills in the rest. Starting from the
                // current state keeps the fields not set below, such as XonLim and the special
                // characters.
                var dcb = new Dcb { DCBlength = (uint)Marshal.SizeOf(typeof(Dcb)) };
                if (!GetCommState(handle, ref dcb))
                {
                    return null;
                }
                // 115200 baud, 8 data bits, no parity (0) and one stop bit (0 in DCB terms).
                dcb.BaudRate = 115200;
                dcb.Flags = FlagBinary;
                dcb.ByteSize = 8;
                dcb.Parity = 0;
                dcb.StopBits = 0;
                if (!SetCommState(handle, ref dcb))
                {
                    return null;
                }

                // With interval and multiplier both MAXDWORD and a constant of 60, ReadFile
                // returns at once with any bytes already buffered. Otherwise it waits up to 60 ms
                // and returns as soon as the first byte arrives. A write gives up after 300 ms.
                var timeouts = new CommTimeouts
                {
                    ReadIntervalTimeout = MaxDword,
                    ReadTotalTimeoutMultiplier = MaxDword,
                    ReadTotalTimeoutConstant = 60,
                    WriteTotalTimeoutConstant = 300
                };
                if (!SetCommTimeouts(handle, ref timeouts))
                {
                    return null;
                }

                // Text builds up across reads, so a banner split over several chunks still matches
                // once its last part arrives.
                var text = new StringBuilder();
                var buffer = new byte[512];
                var enter = new byte[] { (byte)'\n' };
                // The loop runs at most 12 rounds, each a read of up to 60 ms plus a 20 ms pause,
                // which gives up after roughly a second.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Newlines go out only in rounds 0 and 6. The second is another try when six
                    // reads have brought no complete banner.
                    if (attempt == 0 || attempt == 6)
                    {
                        // The write result is ignored. A failed write only means the loop reads
                        // whatever arrives on its own.
                        WriteFile(handle, enter, 1, out _, IntPtr.Zero);
                    }
                    // A failed or empty read adds nothing, but the match below still runs on the
                    // text gathered so far.
                    if (ReadFile(handle, buffer, (uint)buffer.Length, out uint read, IntPtr.Zero)
                        && read > 0)
                    {
                        text.Append(Encoding.UTF8.GetString(buffer, 0, (int)read));
                    }
                    Match match = Banner.Match(text.ToString());
                    // Group 4 runs to the end of whatever text has arrived, so a match counts only
                    // once a newline follows it. Without this check a status line cut short
                    // mid-transfer would be accepted.
                    if (match.Success && text.ToString().IndexOf('\n', match.Index) >= 0)
                    {
                        // A product name the table does not know ends the probe at once with null,
                        // without waiting for a later banner.
                        ProductInfo product = NameToProduct(match.Groups[1].Value);
                        if (product == null)
                        {
                            return null;
                        }
                        string serial = match.Groups[3].Value == "-"
                            ? "" : match.Groups[3].Value;
                        return new UsbSighting
                        {
                            Product = product.Code,
                            Firmware = match.Groups[2].Value,
                            Serial = serial,
                            Path = port,
                            ConsoleOnly = true
                        };
                    }
                    // The short pause keeps the loop from spinning when reads come back empty
                    // straight away.
                    Thread.Sleep(20);
                }
                return null;
            }
        }

        /// <summary>
        /// Checks the banner's product name against the names of six product codes, ignoring case.
        /// The first match wins, and null means none matched.
        /// </summary>
        private static ProductInfo NameToProduct(string name)
        {
            foreach (string code in new[] { "rs232", "usb", "eth", "eth-hid", "rs232-hid", "usb-hid" })
            {
                var product = ProductInfo.Of(code);
                if (string.Equals(product.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return product;
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors Win32 COMMTIMEOUTS field by field, with all values in milliseconds.
        /// WriteTotalTimeoutMultiplier stays 0, so the write limit is the constant alone.
        /// </summary>
        private struct CommTimeouts
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        /// <summary>
        /// Mirrors Win32 DCB, with the packed flag bits in Flags. Field order and widths must stay
        /// exactly as they are for GetCommState and SetCommState to read it.
        /// </summary>
        private struct Dcb
        {
            public uint DCBlength;
            public uint BaudRate;
            public uint Flags;
            public ushort Reserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public byte XonChar;
            public byte XoffChar;
            public byte ErrorChar;
            public byte EofChar;
            public byte EvtChar;
            public ushort Reserved1;
        }
    }
}

// Stands in for Midalin devices: network models answering discovery and SETIP on UDP 34372, each
// with its web interface, and USB keyboards speaking the HID configuration protocol over the
// simulator's TCP framing. Tests host it with StandIn.Start; Main is the command line on top.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LanviLia.Core;

namespace DeviceStandIn
{
    /// <summary>A running set of devices. Their fields are their live state; lock a device to read
    /// several of its fields at once.</summary>
    public sealed class StandIn : IDisposable
    {
        public const int Port = 34372;
        /// <summary>The maker's firmware signing key, stood in: `sign` signs with it and every
        /// keyboard checks with it.</summary>
        public static readonly byte[] SigningKey = Encoding.ASCII.GetBytes("Midalin stand-in firmware key 1");

        public readonly List<NetDevice> Net = new List<NetDevice>();
        public readonly List<HidDevice> Hid = new List<HidDevice>();
        /// <summary>Addresses someone else holds on the network: a SETIP to one gets r=inuse.</summary>
        public readonly List<uint> Taken = new List<uint>();
        private UdpClient udp;
        private volatile bool closed;

        /// <summary>Starts the devices a device-set text describes (see devices.txt).</summary>
        public static StandIn Start(string deviceSetText)
        {
            var s = new StandIn();
            foreach (var raw in deviceSetText.Split('\n'))
            {
                var w = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#", StringComparison.Ordinal)) continue;
                if (w[0] == "taken") s.Taken.AddRange(w.Skip(1).Select(Addr));
                else if (w[0] == "net" && w.Length >= 3) s.Net.Add(new NetDevice(w[1], w[2], Fields(w)));
                else if (w[0] == "hid" && w.Length >= 3) s.Hid.Add(new HidDevice(w[1], w[2], Fields(w)));
                else throw new FormatException("not a device line: " + raw);
            }
            try
            {
                // One device seen on USB and on the network: a flash over USB shows on the network too.
                foreach (var h in s.Hid) h.Twin = s.Net.FirstOrDefault(n => n.Serial == h.Serial);
                if (s.Net.Count > 0)
                {
                    s.udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
                    new Thread(s.Listen) { IsBackground = true, Name = "stand-in udp" }.Start();
                }
                foreach (var n in s.Net) n.StartWeb();
                foreach (var h in s.Hid) h.Start();
            }
            catch
            {
                s.Dispose();
                throw;
            }
            return s;
        }

        /// <summary>The words after product and serial as key=value (a bare word has the value "").</summary>
        private static Dictionary<string, string> Fields(string[] words)
        {
            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var w in words.Skip(3))
            {
                var eq = w.IndexOf('=');
                if (eq < 0) f[w] = "";
                else f[w.Substring(0, eq)] = w.Substring(eq + 1);
            }
            return f;
        }

        private void Listen()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!closed)
            {
                byte[] data;
                try { data = udp.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                foreach (var answer in Answers(Encoding.ASCII.GetString(data).TrimEnd('\r', '\n')))
                {
                    var bytes = Encoding.ASCII.GetBytes(answer);
                    try { udp.Send(bytes, bytes.Length, from); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { return; }
                }
            }
        }

        /// <summary>Every device's answer to one datagram: "MIDALIN1 FIND txid[ mac=..]" or
        /// "MIDALIN1 SETIP txid mac=..;dhcp=..;...".</summary>
        private List<string> Answers(string line)
        {
            var result = new List<string>();
            var w = line.Split(new[] { ' ' }, 4);
            if (w.Length < 3 || w[0] != "MIDALIN1" || w[2].Length == 0) return result;
            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in (w.Length > 3 ? w[3] : "").Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) f[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            string mac;
            f.TryGetValue("mac", out mac);
            foreach (var d in Net)
            {
                var mine = string.Equals(mac, d.Mac, StringComparison.OrdinalIgnoreCase);
                if (w[1] == "FIND" && (mac == null || mine)) result.Add(d.Here(w[2]));
                else if (w[1] == "SETIP" && mine) result.Add(d.SetIp(w[2], f, this));
            }
            return result;
        }

        /// <summary>Whether another device, or someone the set names, holds the address.</summary>
        internal bool InUse(uint ip, NetDevice asking)
        {
            return Taken.Contains(ip) || Net.Any(n => n != asking && n.Ip == ip);
        }

        /// <summary>The maker's signature of a firmware image: HMAC-SHA512 over FirmwarePackage.SignedText.</summary>
        public static byte[] Signature(string product, string version, byte[] image)
        {
            using (var sha = SHA256.Create())
            using (var hmac = new HMACSHA512(SigningKey))
                return hmac.ComputeHash(Encoding.ASCII.GetBytes(
                    FirmwarePackage.SignedText(product, version, image.Length, sha.ComputeHash(image))));
        }

        /// <summary>A signed firmware file, as the maker ships it.</summary>
        public static byte[] Sign(string product, string version, byte[] image)
        {
            return FirmwarePackage.Build(product, version, image, Signature(product, version, image));
        }

        /// <summary>The name a product code goes by, e.g. "Midalin ETH-NET", "Midalin USB-HID".</summary>
        internal static string NameOf(string product)
        {
            return "Midalin " + product.ToUpperInvariant() + (product.Contains("-") ? "" : "-NET");
        }

        /// <summary>A dotted quad, strictly four numbers 0-255.</summary>
        internal static bool TryAddr(string text, out uint ip)
        {
            ip = 0;
            var parts = (text ?? "").Split('.');
            if (parts.Length != 4) return false;
            foreach (var p in parts)
            {
                byte b;
                if (!byte.TryParse(p, System.Globalization.NumberStyles.None, null, out b)) return false;
                ip = (ip << 8) | b;
            }
            return true;
        }

        internal static uint Addr(string text)
        {
            uint ip;
            if (!TryAddr(text, out ip)) throw new FormatException("not an address: " + text);
            return ip;
        }

        internal static string Text(uint ip)
        {
            return (ip >> 24) + "." + ((ip >> 16) & 255) + "." + ((ip >> 8) & 255) + "." + (ip & 255);
        }

        public void Dispose()
        {
            closed = true;
            if (udp != null) udp.Close();
            foreach (var n in Net) n.StopWeb();
            foreach (var h in Hid) h.Stop();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "run")
            {
                using (var s = StandIn.Start(File.ReadAllText(args[1])))
                {
                    Console.WriteLine("Midalin stand-in: " + s.Net.Count + " network devices, " + s.Hid.Count + " keyboards");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            if (args.Length == 5 && args[0] == "sign")
            {
                File.WriteAllBytes(args[4], StandIn.Sign(args[1], args[2], File.ReadAllBytes(args[3])));
                return 0;
            }
            Console.Error.WriteLine("usage: DeviceStandIn.exe run DEVICES.txt\n"
                + "       DeviceStandIn.exe sign PRODUCT VERSION IMAGE OUT.fidrafw");
            return 2;
        }
    }
}

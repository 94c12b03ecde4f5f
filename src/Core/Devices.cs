using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanviLia.Core
{
    /// <summary>What a product code stands for.</summary>
    public sealed class ProductInfo
    {
        public string Code;
        public string Name;
        /// <summary>On the network, with its settings on its web interface.</summary>
        public bool Network;
        /// <summary>Its settings are made over USB (HID).</summary>
        public bool UsbSettings;
        /// <summary>Types its reads as a USB keyboard.</summary>
        public bool Keyboard;

        private static readonly ProductInfo[] Known =
        {
            new ProductInfo { Code = "rs232", Name = "Midalin RS232-NET", Network = true },
            new ProductInfo { Code = "usb", Name = "Midalin USB-NET", Network = true },
            new ProductInfo { Code = "eth", Name = "Midalin ETH-NET", Network = true },
            new ProductInfo { Code = "rs232-hid", Name = "Midalin RS232-HID", UsbSettings = true, Keyboard = true },
            new ProductInfo { Code = "usb-hid", Name = "Midalin USB-HID", UsbSettings = true, Keyboard = true },
            new ProductInfo { Code = "eth-hid", Name = "Midalin ETH-HID", Network = true, Keyboard = true },
        };

        /// <summary>Never null: an unknown code gets a record named after it.</summary>
        public static ProductInfo Of(string code)
        {
            return Known.FirstOrDefault(p => p.Code == code) ?? new ProductInfo { Code = code, Name = code ?? "" };
        }

        /// <summary>The keyboard product a USB product string names, or null.</summary>
        public static ProductInfo OfUsbName(string usbProduct)
        {
            return Known.FirstOrDefault(p => p.Keyboard
                && string.Equals(p.Name, usbProduct, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A device seen on USB: a keyboard's HID configuration collection or a service
    /// console.</summary>
    public sealed class UsbSighting
    {
        public string Product;
        public string Serial;
        /// <summary>HID configuration path or COM port.</summary>
        public string Path;
        public string Firmware;
        /// <summary>Seen only on its service console, not as a keyboard.</summary>
        public bool ConsoleOnly;
    }

    /// <summary>One device as the registry knows it: a snapshot copy.</summary>
    public sealed class MidalinDevice
    {
        public string Key;
        public string Serial;
        public string Product;
        public ProductInfo Info;
        public string Mac;
        public uint Ip, Mask, Gateway, Dns;
        public bool Dhcp, Web, Set, PasswordSet;
        public string State;
        public string Firmware;
        public string SimWebUrl;
        /// <summary>The adapter the last network answer came in on.</summary>
        public LocalNic Nic;
        public bool OnNetwork;
        public bool OnUsb;
        public string UsbPath;
        public bool UsbConsoleOnly;

        public string Title => string.IsNullOrEmpty(Serial) ? Info.Name : Info.Name + " " + Serial;

        /// <summary>Its address lies in the block of the adapter it answered on.</summary>
        public bool Reachable => OnNetwork && Ip != 0 && Nic != null && Nic.Holds(Ip);

        /// <summary>On the network with an address this computer cannot reach.</summary>
        public bool OtherBlock => OnNetwork && Ip != 0 && !Reachable;
    }

    /// <summary>Every device seen, merged from network answers and the USB picture. One entry per
    /// serial number; a device without one is keyed by its MAC (network) or its path (USB).</summary>
    public sealed class DeviceRegistry
    {
        /// <summary>Scans in a row a device may miss before it leaves the network: one lost
        /// broadcast is not a device gone.</summary>
        private const int MissedScans = 2;
        /// <summary>Every field of a device, for the copies handed out and for telling a change.</summary>
        private static readonly FieldInfo[] Fields = typeof(MidalinDevice).GetFields();

        private sealed class Entry
        {
            public readonly MidalinDevice Device = new MidalinDevice();
            /// <summary>Expire calls since the last network answer.</summary>
            public int Missed;
        }

        /// <summary>Also the lock. Keys ignore case: serials and COM ports are typed by people.</summary>
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised outside the lock, on the thread that reported.</summary>
        public event Action Changed;

        public void ReportNetwork(HereInfo here, LocalNic nic, bool sim)
        {
            bool changed;
            lock (entries)
            {
                MidalinDevice before;
                var e = Get(string.IsNullOrEmpty(here.Serial) ? here.Mac : here.Serial, here.Serial, here.Product, out before);
                var d = e.Device;
                e.Missed = 0;
                d.Mac = here.Mac;
                d.Ip = here.Ip;
                d.Mask = here.Mask;
                d.Gateway = here.Gateway;
                d.Dns = here.Dns;
                d.Dhcp = here.Dhcp;
                d.Web = here.Web;
                d.Set = here.Set;
                d.PasswordSet = here.PasswordSet;
                d.State = here.State;
                if (!string.IsNullOrEmpty(here.Firmware)) d.Firmware = here.Firmware;
                d.SimWebUrl = sim ? here.SimWebUrl : null;
                // Refresh makes new adapter objects every scan; an equal one is no change.
                if (!SameNic(d.Nic, nic)) d.Nic = nic;
                d.OnNetwork = true;
                changed = Differs(before, d);
            }
            if (changed) Changed?.Invoke();
        }

        public void ReportUsb(List<UsbSighting> sightings)
        {
            var changed = false;
            lock (entries)
            {
                var seen = new HashSet<Entry>();
                foreach (var s in sightings)
                {
                    var key = string.IsNullOrEmpty(s.Serial) ? s.Path : s.Serial;
                    if (string.IsNullOrEmpty(key)) continue;
                    MidalinDevice before;
                    var e = Get(key, s.Serial, s.Product, out before);
                    e.Device.OnUsb = true;
                    e.Device.UsbPath = s.Path;
                    e.Device.UsbConsoleOnly = s.ConsoleOnly;
                    // The firmware read may have been skipped this poll (HID busy): keep the last one.
                    if (!string.IsNullOrEmpty(s.Firmware)) e.Device.Firmware = s.Firmware;
                    changed |= Differs(before, e.Device);
                    seen.Add(e);
                }
                foreach (var e in entries.Values.Where(x => x.Device.OnUsb && !seen.Contains(x)))
                {
                    e.Device.OnUsb = false;
                    e.Device.UsbPath = null;
                    e.Device.UsbConsoleOnly = false;
                    changed = true;
                }
                changed |= DropLost();
            }
            if (changed) Changed?.Invoke();
        }

        public void Expire()
        {
            var changed = false;
            lock (entries)
            {
                foreach (var e in entries.Values)
                {
                    if (!e.Device.OnNetwork || ++e.Missed <= MissedScans) continue;
                    // The last known address stays with the device; OnNetwork says it is not current.
                    e.Device.OnNetwork = false;
                    changed = true;
                }
                changed |= DropLost();
            }
            if (changed) Changed?.Invoke();
        }

        /// <summary>Copies, by product name, then by key.</summary>
        public List<MidalinDevice> Snapshot()
        {
            lock (entries)
            {
                return entries.Values.Select(e => Copy(e.Device))
                    .OrderBy(d => d.Info.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(d => d.Key, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>A device with a serial is keyed by it, so a key lookup also finds serials.</summary>
        public MidalinDevice Find(string keyOrSerial)
        {
            lock (entries)
            {
                Entry e;
                return keyOrSerial != null && entries.TryGetValue(keyOrSerial, out e) ? Copy(e.Device) : null;
            }
        }

        /// <summary>The entry under key, made when new; before is how it was (null when new). The
        /// first report names the product, so two sources that disagree do not flip it.</summary>
        private Entry Get(string key, string serial, string product, out MidalinDevice before)
        {
            Entry e;
            if (entries.TryGetValue(key, out e))
            {
                before = Copy(e.Device);
                return e;
            }
            before = null;
            e = new Entry();
            e.Device.Key = key;
            e.Device.Serial = string.IsNullOrEmpty(serial) ? null : serial;
            e.Device.Product = product;
            e.Device.Info = ProductInfo.Of(product);
            entries[key] = e;
            return e;
        }

        private bool DropLost()
        {
            var lost = entries.Where(p => !p.Value.Device.OnNetwork && !p.Value.Device.OnUsb).Select(p => p.Key).ToList();
            foreach (var key in lost) entries.Remove(key);
            return lost.Count > 0;
        }

        private static MidalinDevice Copy(MidalinDevice d)
        {
            var copy = new MidalinDevice();
            foreach (var f in Fields) f.SetValue(copy, f.GetValue(d));
            return copy;
        }

        private static bool Differs(MidalinDevice before, MidalinDevice now)
        {
            return before == null || Fields.Any(f => !Equals(f.GetValue(before), f.GetValue(now)));
        }

        private static bool SameNic(LocalNic a, LocalNic b)
        {
            return a == b || a != null && b != null && a.Ip == b.Ip && a.Mask == b.Mask && a.Gateway == b.Gateway && a.Dns == b.Dns;
        }
    }
}

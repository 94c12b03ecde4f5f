using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ComponentModel = System.ComponentModel;
using System.Threading;
using LanviLia.Core;
using LanviLia.Platform;

namespace LanviLia
{
    /// <summary>The app's background life: keyboard presence over HID, device presence over the network, and
    /// how tools reach both. Timers run the USB poll and the network scan on threads of their own.</summary>
    public sealed class AppServices : IDisposable
    {
        public readonly IHidBus Hid;
        public readonly bool Sim;
        public readonly DeviceRegistry Registry = new DeviceRegistry();
        public readonly NetworkScanner Scanner = new NetworkScanner();
        public readonly IArpProbe Arp = new WinArpProbe();
        /// <summary>The HID collection is one shared resource: whoever talks to it holds this gate.</summary>
        public readonly object HidGate = new object();
        /// <summary>Simulated USB consoles from the options (product:serial[:firmware]), reported on every poll.</summary>
        private readonly List<UsbSighting> simConsoles = new List<UsbSighting>();
        /// <summary>Firmware per keyboard path, read once over HID; a path gone from the HID list is forgotten.</summary>
        private readonly Dictionary<string, string> firmwareOf = new Dictionary<string, string>();
        /// <summary>Per COM port, what answered there (null when nothing did), probed once per port.</summary>
        private readonly Dictionary<string, UsbSighting> consoleOf = new Dictionary<string, UsbSighting>();
        /// <summary>True when no simulated HID ports are given; only then are the system's consoles read.</summary>
        private readonly bool realUsb;

        public AppServices(Options options)
        {
            Sim = options.Sim;
            // Any simulated HID port also turns off the probing of real COM consoles.
            realUsb = options.SimHidPorts.Length == 0;
            Hid = realUsb ? (IHidBus)new WinHidBus() : new SimHidBus(options.SimHidPorts);
            Scanner.Seen += (here, nic) => Registry.ReportNetwork(here, nic, Sim);
            foreach (string spec in options.SimConsole)
            {
                string[] f = spec.Split(':');
                // A spec with fewer than two fields is ignored. In "a:b:c:d" the third field is
                // the firmware and the rest is dropped.
                if (f.Length >= 2) simConsoles.Add(new UsbSighting
                {
                    Product = f[0], Serial = f[1], Firmware = f.Length > 2 ? f[2] : null,
                    ConsoleOnly = true,
                });
            }
        }

        /// <summary>
        /// Volatile, so callers of Nics on other threads see the list last set by the scan thread.
        /// </summary>
        private volatile List<LocalNic> nics = new List<LocalNic>();
        /// <summary>Current adapter snapshot, for the network page's bind choice.</summary>
        public List<LocalNic> Nics { get { return nics; } }

        public void Start()
        {
            // The network scan starts at once and repeats every 4 s. The USB poll starts after 100
            // ms and repeats every 2 s.
            networkTimer = new Timer(_ => ScanNow(), null, 0, 4000);
            usbTimer = new Timer(_ => PollUsb(), null, 100, 2000);
        }

        /// <summary>Refreshes the adapter list, sweeps three times a quarter second apart, then expires
        /// devices no longer seen. A scan already running makes this call return at once.</summary>
        public void ScanNow()
        {
            // Skips the call while another scan runs. The timer fires every 4 s and a scan takes
            // at least 750 ms plus the refresh, and tools may also call this. The finally always
            // clears the flag.
            if (Interlocked.Exchange(ref scanBusy, 1) == 1) return;
            try
            {
                nics = Scanner.Refresh();
                for (int pass = 0; pass < 3; pass++)
                {
                    Scanner.Scan();
                    Thread.Sleep(250);
                }
                Registry.Expire();
            }
            catch (ObjectDisposedException) { } // closed mid-scan
            finally { scanBusy = 0; }
        }

        /// <summary>A path gone from the HID list forgets its firmware reading (someone may reflash).</summary>
        public void ForgetUsb(string path)
        {
            // Dictionary.Remove throws on a null key, so null becomes "".
            lock (firmwareOf) firmwareOf.Remove(path ?? "");
        }

        private void PollUsb()
        {
            // Only one poll runs at a time. consoleOf has no lock of its own and relies on this
            // guard.
            if (Interlocked.Exchange(ref usbBusy, 1) == 1) return;
            try
            {
                List<HidDeviceInfo> keyboards; // the enumeration itself can throw
                List<UsbSighting> sightings = new List<UsbSighting>();
                try { keyboards = Hid.List(); }
                catch (Exception e) when (e is IOException || e is ComponentModel.Win32Exception)
                { keyboards = new List<HidDeviceInfo>(); }
                lock (firmwareOf)
                {
                    // ToList copies the keys first, because removing from the dictionary while
                    // enumerating Keys throws. A failed enumeration leaves an empty list, which
                    // forgets every firmware reading.
                    foreach (string gone in firmwareOf.Keys.Where(k => keyboards.All(d => d.ConfigPath != k)).ToList())
                        firmwareOf.Remove(gone);
                }
                foreach (HidDeviceInfo d in keyboards)
                {
                    ProductInfo info = ProductInfo.OfUsbName(d.Product);
                    if (info == null) continue; // not a keyboard's config collection
                    UsbSighting s = new UsbSighting { Product = info.Code, Serial = d.Serial, Path = d.ConfigPath };
                    if (d.ConfigPath != null) s.Firmware = FirmwareOf(d.ConfigPath);
                    sightings.Add(s);
                }
                if (realUsb)
                {
                    // Ports gone from the system drop their probed state (a re-plug to another COM re-probes);
                    // every other port is probed only the first time it is seen.
                    List<string> ports = WinConsoleProbe.Ports();
                    foreach (string gone in consoleOf.Keys.Where(p => !ports.Contains(p)).ToList())
                        consoleOf.Remove(gone);
                    foreach (string port in ports)
                    {
                        UsbSighting seen;
                        // A null result is stored too, so a port that didn't answer isn't probed
                        // again until it leaves the system.
                        if (!consoleOf.TryGetValue(port, out seen)) consoleOf[port] = seen = WinConsoleProbe.Probe(port);
                        if (seen != null) sightings.Add(seen);
                    }
                }
                sightings.AddRange(simConsoles);
                Registry.ReportUsb(sightings);
            }
            finally { usbBusy = 0; }
        }

        /// <summary>Reads once over HID, skipping a beat while something else holds the collection.</summary>
        private string FirmwareOf(string path)
        {
            // The lock is released before the HID read, so ForgetUsb and the poll's cleanup never
            // wait on device I/O.
            lock (firmwareOf)
            {
                string known;
                if (firmwareOf.TryGetValue(path, out known)) return known;
            }
            // Doesn't wait while a tool holds the HID gate. Returning null caches nothing, so the
            // next poll tries again. Monitor.Exit is reached only after TryEnter succeeded.
            if (!System.Threading.Monitor.TryEnter(HidGate)) return null;
            try
            {
                using (var config = new HidConfigClient(Hid.Open(path)))
                {
                    string fw = HidIdentity.Read(config).Firmware;
                    lock (firmwareOf) firmwareOf[path] = fw;
                    return fw;
                }
            }
            catch (IOException) { return null; }
            finally { System.Threading.Monitor.Exit(HidGate); }
        }

        private Timer networkTimer;
        private Timer usbTimer;
        private int usbBusy;
        private int scanBusy;

        public void Dispose()
        {
            if (networkTimer != null) networkTimer.Dispose();
            if (usbTimer != null) usbTimer.Dispose();
            Scanner.Dispose();
        }
    }
}

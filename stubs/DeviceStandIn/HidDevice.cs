// Stands in for one Midalin USB keyboard (RS232-HID, USB-HID, ETH-HID): the HID configuration
// protocol over the simulator's TCP framing, its settings, firmware flashing and the layout test.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public sealed class HidDevice
    {
        private const int ReportLength = 63;

        private static readonly string[][] AllLists =
        {
            new[] { "BAUD", "9600", "19200", "38400", "57600", "115200" },
            new[] { "FMT", "8N1", "7E1", "7O1", "8E1" },
            new[] { "FLOW", "NONE", "RTSCTS" },
            new[] { "TERM", "CR", "LF", "CRLF", "STXETX", "GAP", "CUSTOM" },
            new[] { "SUFFIX", "ENTER", "TAB", "NONE" },
            new[] { "LAYOUT", "US", "TRQ", "TRF" },
            new[] { "ENC", "AUTO", "UTF8", "CP1254", "CP857" },
            new[] { "SPEED", "NORMAL", "REMOTE" },
        };
        private static readonly string[] AllTexts = { "HDR", "TRM", "IGN" };

        public string Product, Serial, Firmware;
        /// <summary>The TCP port on 127.0.0.1 that stands for its USB connection.</summary>
        public int Port;
        public int FlashSize = 1 << 20;
        /// <summary>Settings as saved, and the copy that BEGIN ... SAVE works on.</summary>
        public Dictionary<string, string> Stored, Edit;
        /// <summary>The same device on the network, if the set has it.</summary>
        public NetDevice Twin;
        /// <summary>Each entry: the setting's name, then its choices (factory value first).</summary>
        private readonly string[][] lists;
        private readonly string[] texts;
        private byte lastSeq;
        private string lastAnswer;
        private TcpListener listener;
        // The firmware being received, between FW BEGIN and FW END.
        private byte[] image;
        private int received;
        private string newVersion;
        private readonly byte[] signature = new byte[64];
        private int halves;

        /// <summary>From a device-set line: port=, fw=, flash= (bytes) and NAME=VALUE for stored settings.</summary>
        internal HidDevice(string product, string serial, Dictionary<string, string> f)
        {
            Product = product;
            Serial = serial;
            Port = int.Parse(f["port"]);
            string v;
            Firmware = f.TryGetValue("fw", out v) ? v : "1.0.0";
            if (f.TryGetValue("flash", out v)) FlashSize = int.Parse(v);
            // RS232-HID has all settings, USB-HID all but the serial line's, ETH-HID none.
            lists = product == "rs232-hid" ? AllLists : product == "usb-hid" ? AllLists.Skip(3).ToArray() : new string[0][];
            texts = lists.Length > 0 ? AllTexts : new string[0];
            Stored = Factory();
            foreach (var key in Stored.Keys.ToList())
                if (f.TryGetValue(key, out v)) Stored[key] = v;
            Edit = new Dictionary<string, string>(Stored);
        }

        private Dictionary<string, string> Factory()
        {
            var d = lists.ToDictionary(l => l[0], l => l[1]);
            foreach (var t in texts) d[t] = "";
            return d;
        }

        internal void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "stand-in hid " + Port }.Start();
        }

        internal void Stop()
        {
            if (listener != null) listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException
                    || e is InvalidOperationException) { return; }
                new Thread(() => Talk(c)) { IsBackground = true }.Start();
            }
        }

        /// <summary>One connection: 'I' asks who it is, 'S' + 63 bytes is a request, 'G' reads the
        /// 63-byte answer (its request's number, 1 when done, the text).</summary>
        private void Talk(TcpClient c)
        {
            try
            {
                using (c)
                {
                    var s = c.GetStream();
                    int kind;
                    while ((kind = s.ReadByte()) >= 0)
                    {
                        if (kind == 'I')
                        {
                            var who = Encoding.ASCII.GetBytes("Midalin|" + StandIn.NameOf(Product) + "|"
                                + (Serial == "-" ? "" : Serial) + "\n");
                            s.Write(who, 0, who.Length);
                        }
                        else if (kind == 'S')
                        {
                            var request = new byte[ReportLength];
                            for (var got = 0; got < request.Length;)
                            {
                                var n = s.Read(request, got, request.Length - got);
                                if (n <= 0) return;
                                got += n;
                            }
                            Request(request);
                        }
                        else if (kind == 'G')
                        {
                            var answer = Answer();
                            s.Write(answer, 0, answer.Length);
                        }
                        else return;
                    }
                }
            }
            catch (IOException) { }
        }

        private byte[] Answer()
        {
            var a = new byte[ReportLength];
            lock (this)
            {
                a[0] = lastSeq;
                if (lastAnswer == null) return a;
                a[1] = 1;
                var text = Encoding.ASCII.GetBytes(lastAnswer);
                Array.Copy(text, 0, a, 2, Math.Min(text.Length, ReportLength - 2));
            }
            return a;
        }

        private void Request(byte[] r)
        {
            lock (this)
            {
                // A request carrying the number just handled is a re-send: its answer stands.
                if (r[0] == lastSeq) return;
                lastSeq = r[0];
                switch ((char)r[1])
                {
                    case 'T':
                        var end = Array.IndexOf(r, (byte)0, 2);
                        var command = new string(r.Skip(2).Take((end < 0 ? r.Length : end) - 2).Select(b => (char)b).ToArray());
                        lastAnswer = Command(command);
                        break;
                    case 'S':
                        lastAnswer = SignatureHalf(r[2], r);
                        break;
                    case 'D':
                        lastAnswer = Data(r[2] | r[3] << 8 | r[4] << 16 | r[5] << 24, r[6], r);
                        break;
                    default:
                        lastAnswer = "ERR unknown";
                        break;
                }
            }
        }

        private static string Ok(string text) { return text.Length == 0 ? "OK" : "OK " + text; }

        private string Command(string command)
        {
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command.Substring(0, space);
            var arg = space < 0 ? "" : command.Substring(space + 1);
            var list = lists.FirstOrDefault(l => l[0] == arg);
            switch (verb)
            {
                case "INFO": return "OK " + Product + " " + Firmware + " " + Serial;
                case "BEGIN": Edit = new Dictionary<string, string>(Stored); return "OK";
                case "KEYS": return Ok(string.Join(" ", lists.Select(l => l[0])));
                case "LIST": return list == null ? "ERR key" : Ok(string.Join(" ", list.Skip(1)));
                case "GET": return list == null ? "ERR key" : Ok(Edit[arg]);
                case "TEXTS": return texts.Length == 0 ? "ERR unknown" : Ok(string.Join(" ", texts));
                case "TGET": return texts.Contains(arg) ? Ok(Edit[arg]) : "ERR key";
                case "SET": return Set(arg);
                case "TSET": return TextSet(arg);
                case "SAVE": Stored = new Dictionary<string, string>(Edit); return "OK";
                case "DEFAULTS": Edit = Factory(); return "OK";
                case "LAYOUTTEST": new Thread(TypeTest) { IsBackground = true }.Start(); return "OK";
                case "FW": return Flash(arg);
                default: return "ERR unknown";
            }
        }

        private string Set(string arg)
        {
            var eq = arg.IndexOf('=');
            var list = eq < 0 ? null : lists.FirstOrDefault(l => l[0] == arg.Substring(0, eq));
            if (list == null) return "ERR key";
            var value = arg.Substring(eq + 1);
            if (!list.Skip(1).Contains(value)) return "ERR value";
            Edit[list[0]] = value;
            return "OK";
        }

        private string TextSet(string arg)
        {
            var eq = arg.IndexOf('=');
            var key = eq < 0 ? null : arg.Substring(0, eq);
            if (!texts.Contains(key)) return "ERR key";
            var value = arg.Substring(eq + 1);
            if (value.Length > 48 || value.Any(ch => ch < ' ' || ch > '~')) return "ERR value";
            // The header and terminator are kept as bytes: 16 and 8 at most, and a terminator may
            // not hold the header. Every IGN entry decodes once the text is printable ASCII.
            var header = Decode(key == "HDR" ? value : Edit["HDR"]);
            var end = Decode(key == "TRM" ? value : Edit["TRM"]);
            if (header.Length > 16 || end.Length > 8 || Holds(end, header)) return "ERR value";
            Edit[key] = value;
            return "OK";
        }

        private static readonly string[] Names = ("NUL SOH STX ETX EOT ENQ ACK BEL BS HT LF VT FF CR SO SI "
            + "DLE DC1 DC2 DC3 DC4 NAK SYN ETB CAN EM SUB ESC FS GS RS US Space").Split(' ');

        /// <summary>A text as the bytes it types: "&lt;NAME&gt;" and "&lt;$XX&gt;" are one byte each, anything
        /// else (a '&lt;' that starts no token too) stands for itself.</summary>
        private static byte[] Decode(string text)
        {
            var bytes = new List<byte>();
            for (var i = 0; i < text.Length; i++)
            {
                var close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                var b = close < 0 ? -1 : Token(text.Substring(i + 1, close - i - 1));
                if (b < 0) bytes.Add((byte)text[i]);
                else
                {
                    bytes.Add((byte)b);
                    i = close;
                }
            }
            return bytes.ToArray();
        }

        private static int Token(string name)
        {
            if (name.Length == 3 && name[0] == '$' && Uri.IsHexDigit(name[1]) && Uri.IsHexDigit(name[2]))
                return Convert.ToInt32(name.Substring(1), 16);
            var k = Array.FindIndex(Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (k >= 0) return k;
            if (string.Equals(name, "DEL", StringComparison.OrdinalIgnoreCase)) return 127;
            return string.Equals(name, "TAB", StringComparison.OrdinalIgnoreCase) ? 9 : -1;
        }

        private static bool Holds(byte[] a, byte[] part)
        {
            if (part.Length == 0) return false;
            for (var i = 0; i + part.Length <= a.Length; i++)
                if (a.Skip(i).Take(part.Length).SequenceEqual(part)) return true;
            return false;
        }

        /// <summary>FW BEGIN size version, FW END (checks the signature), FW ABORT.</summary>
        private string Flash(string arg)
        {
            var w = arg.Split(' ');
            int size;
            switch (w[0])
            {
                case "BEGIN":
                    if (w.Length != 3 || !int.TryParse(w[1], out size) || size <= 0) return "ERR size";
                    if (size > FlashSize) return "ERR space";
                    image = new byte[size];
                    received = halves = 0;
                    newVersion = w[2];
                    return "OK";
                case "END":
                    if (image == null) return "ERR state";
                    if (halves != 3) return "ERR nosig";
                    if (received != image.Length) return "ERR size";
                    var good = StandIn.Signature(Product, newVersion, image).SequenceEqual(signature);
                    image = null;
                    if (!good) return "ERR sig";
                    Firmware = newVersion;
                    if (Twin != null) Twin.Firmware = newVersion;
                    return "OK";
                case "ABORT":
                    image = null;
                    return "OK";
                default:
                    return "ERR unknown";
            }
        }

        private string SignatureHalf(int half, byte[] r)
        {
            if (image == null) return "ERR state";
            if (half > 1) return "ERR value";
            Array.Copy(r, 3, signature, 32 * half, 32);
            halves |= 1 << half;
            return "OK";
        }

        private string Data(int offset, int count, byte[] r)
        {
            if (image == null) return "ERR state";
            if (halves != 3) return "ERR nosig";
            if (offset != received) return "ERR offset";
            if (count > ReportLength - 7 || received + count > image.Length) return "ERR size";
            Array.Copy(r, 7, image, received, count);
            received += count;
            return "OK " + received;
        }

        // ----- the layout test ----------------------------------------------

        /// <summary>The three test lines as the keys a US keyboard would show for the same
        /// positions ('¬' = AltGr with the next key): Turkish Q, Turkish F, US.</summary>
        private static readonly string[] TestKeys =
        {
            "1 M'dal'n .[i,;] >{\"<:} ¬q/=&",  // 1 Midalin çğıöşü ÇĞİÖŞÜ @.-/ on Turkish Q
            "2 Ksyflsi berx'g BESX\"G ¬q.=-",   // 2 Midalin çğıöşü ÇĞİÖŞÜ @.-/ on Turkish F
            "3 Midalin @.-/",                   // on US
        };
        /// <summary>US characters by X keycode (evdev numbering, from 10), unshifted and shifted.</summary>
        private const string Plain = "1234567890-=\0\0qwertyuiop[]\0\0asdfghjkl;'`\0\\zxcvbnm,./";
        private const string Shifted = "!@#$%^&*()_+\0\0QWERTYUIOP{}\0\0ASDFGHJKL:\"~\0|ZXCVBNM<>?";

        /// <summary>Types the test lines after half a second, as key positions: what appears
        /// depends on the computer's layout, as with a real keyboard.</summary>
        private static void TypeTest()
        {
            Thread.Sleep(500);
            var keys = new List<string>();
            foreach (var line in TestKeys)
            {
                var altGr = false;
                foreach (var ch in line)
                {
                    if (ch == '¬') { altGr = true; continue; }
                    var plain = Plain.IndexOf(ch);
                    var code = ch == ' ' ? "65" : plain >= 0 ? (10 + plain).ToString() : "50+" + (10 + Shifted.IndexOf(ch));
                    keys.Add((altGr ? "108+" : "") + code);
                    altGr = false;
                }
                keys.Add("36");
            }
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("xdotool", "key --delay 25 " + string.Join(" ", keys))
                    { UseShellExecute = false }))
                    p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { }
        }
    }
}

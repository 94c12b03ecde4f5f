using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanviLia.Core
{
    public sealed class HidDeviceInfo
    {
        public string Manufacturer;
        public string Product;
        public string Serial;
        /// <summary>Opaque to the client: whatever the bus needs to open it.</summary>
        public string ConfigPath;
    }

    /// <summary>
    /// A command the device refused, and why.
    /// </summary>
    public sealed class HidCommandException : System.IO.IOException
    {
        public readonly string Code;
        /// <summary>The setting key a refusal is about, when there is one.</summary>
        public string Key;

        public HidCommandException(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// The configuration protocol over a channel: the transport is the bus's
    /// business.
    /// </summary>
    public sealed class HidConfigClient : IDisposable
    {
        /// <summary>Payload bytes, as many as a feature report carries.</summary>
        public const int ReportLength = 63;
        /// <summary>Image bytes per data report.</summary>
        public const int DataMax = 56;

        private readonly IHidChannel channel;
        private byte seq;

        public HidConfigClient(IHidChannel channel)
        {
            this.channel = channel;
            var buf = channel.GetFeature();
            // Starting from the number the device last reported means the first request gets the
            // next number, so a stale answer cannot match it.
            seq = buf.Length > 0 ? buf[0] : (byte)0;
        }

        private byte NextSeq()
        {
            // This wraps from 255 to 1, so 0 is never used as a request number.
            seq = (byte)(seq == 255 ? 1 : seq + 1);
            return seq;
        }

        /// <summary>Send one request and wait for the answer carrying its number.</summary>
        private string Exchange(byte[] request, int timeoutMs)
        {
            request[0] = NextSeq();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -1000 makes the first pass write at once.
            long lastSent = -1000;
            var tries = 0;
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                // Re-writing while nothing answers is harmless: the answer
                // carries the request's number.
                if (watch.ElapsedMilliseconds - lastSent >= 400)
                {
                    channel.SetFeature(request);
                    lastSent = watch.ElapsedMilliseconds;
                }
                var answer = channel.GetFeature();
                // Byte 1 == 1 marks a finished answer. The text starts at byte 2 and ends at the
                // first NUL or at the end of the report.
                if (answer.Length >= 2 && answer[0] == request[0] && answer[1] == 1)
                {
                    var end = Array.IndexOf(answer, (byte)0, 2);
                    return Encoding.ASCII.GetString(answer, 2,
                        (end < 0 ? answer.Length : end) - 2);
                }
                // The first four polls spin. After that the loop sleeps 1 ms, and 10 ms once past
                // 40 tries.
                if (tries > 3) System.Threading.Thread.Sleep(tries > 40 ? 10 : 1);
                tries++;
            }
            // FirmwareUpdater sends no ABORT after this "timeout" code.
            throw new HidCommandException("timeout", "the device did not answer");
        }

        private static string Ok(string reply)
        {
            if (reply == "OK") return "";
            if (reply.StartsWith("OK ", StringComparison.Ordinal)) return reply.Substring(3);
            // The code is the first word after "ERR ", so "ERR sig bad" gives "sig". Any other
            // reply uses its first word.
            throw new HidCommandException((reply.StartsWith("ERR ", StringComparison.Ordinal)
                ? reply.Substring(4) : reply).Split(' ')[0], "the device answered: " + reply);
        }

        public string Command(string text, int timeoutMs = 3000)
        {
            foreach (var c in text)
                if (c < ' ' || c > '~') throw new ArgumentException("a command is printable ASCII", "text");
            var ascii = Encoding.ASCII.GetBytes(text);
            // A command fills the report after its sequence byte and type byte.
            if (ascii.Length > ReportLength - 2) throw new ArgumentException("command too long", "text");
            var request = new byte[ReportLength];
            request[1] = (byte)'T';
            Array.Copy(ascii, 0, request, 2, ascii.Length);
            return Ok(Exchange(request, timeoutMs));
        }

        /// <summary>One chunk of the firmware image, <paramref name="count"/>
        /// bytes from <paramref name="start"/>. Returns how far the device says
        /// it has got.</summary>
        public uint SendData(uint offset, byte[] data, int start, int count)
        {
            var request = new byte[ReportLength];
            request[1] = (byte)'D';
            // The offset is little-endian in bytes 2–5. The count fits one byte because DataMax is
            // 56, and 7 + 56 fills the 63-byte report exactly.
            request[2] = (byte)offset;
            request[3] = (byte)(offset >> 8);
            request[4] = (byte)(offset >> 16);
            request[5] = (byte)(offset >> 24);
            request[6] = (byte)count;
            Array.Copy(data, start, request, 7, count);
            // Flash programming takes tens of milliseconds; give it room.
            return uint.Parse(Ok(Exchange(request, 5000)));
        }

        /// <summary>Half of the 64-byte signature.</summary>
        public void SendSignatureHalf(int half, byte[] signature)
        {
            var request = new byte[ReportLength];
            request[1] = (byte)'S';
            request[2] = (byte)half;
            // Half 0 sends signature bytes 0–31 and half 1 sends bytes 32–63.
            Array.Copy(signature, 32 * half, request, 3, 32);
            Ok(Exchange(request, 3000));
        }

        public void Dispose() { channel.Dispose(); }
    }

    /// <summary>What a device says about itself: one INFO command.</summary>
    public sealed class HidIdentity
    {
        public string Product;
        public string Firmware;
        public string Serial;

        public static HidIdentity Read(HidConfigClient client)
        {
            var words = client.Command("INFO").Split(' ');
            if (words.Length < 3) throw new HidCommandException("info", "unexpected INFO answer");
            return new HidIdentity { Product = words[0], Firmware = words[1],
                Serial = words[2] == "-" ? "" : words[2] };
        }
    }

    /// <summary>
    /// One device setting. A row carrying Choices has a fixed list; a row
    /// whose Choices is null is a text setting.
    /// </summary>
    public sealed class HidSetting
    {
        public string Key;
        public string Value;

        /// <summary>What the device says the setting can be, in its own
        /// words. Null for a text setting, which has no list.</summary>
        public List<string> Choices;

        public bool IsText { get { return Choices == null; } }
    }

    /// <summary>
    /// The rules for the text settings.
    /// </summary>
    public static class HidTexts
    {
        public const string Header = "HDR";
        public const string Terminator = "TRM";
        public const string Ignore = "IGN";
        public const string CustomEnd = "CUSTOM";

        /// <summary>The longest string any key takes.</summary>
        public const int MaxChars = 48;
        /// <summary>Byte capacities of the response start and terminator.</summary>
        public const int HeaderMax = 16;
        public const int TerminatorMax = 8;

        public static HidTextProblem Check(string header, string terminator, string ignore,
                                        out string key)
        {
            var keys = new[] { Header, Terminator, Ignore };
            var given = new[] { header ?? "", terminator ?? "", ignore ?? "" };

            for (var i = 0; i < 3; i++)
            {
                // key is set before each check, so on a failure it names the setting at fault.
                key = keys[i];
                var r = Plain(given[i]);
                if (r != HidTextProblem.None) return r;
            }

            // Length means bytes on the keyboard, and a `<...>` name is one
            // byte — so decode before measuring.
            var headerBytes = Tokens.Decode(given[0]);
            // Plain has already refused control characters and DEL, so Decode cannot return null
            // here.
            var endBytes = Tokens.Decode(given[1]);
            key = Header;
            // For example, "<CR><LF>" is 8 characters but only 2 bytes.
            if (headerBytes.Length > HeaderMax) return HidTextProblem.HeaderBytes;
            key = Terminator;
            if (endBytes.Length > TerminatorMax) return HidTextProblem.TerminatorBytes;
            // A terminator may not contain the response start.
            if (Tokens.Contains(endBytes, headerBytes)) return HidTextProblem.HeaderInTerminator;
            key = Ignore;
            // An empty or all-comma list gives an empty list, not null, so it passes.
            if (Tokens.List(given[2]) == null) return HidTextProblem.List;
            key = null;
            return HidTextProblem.None;
        }

        /// <summary>The checks that need no decoding: length and printable
        /// ASCII.</summary>
        private static HidTextProblem Plain(string text)
        {
            if (text.Length > MaxChars) return HidTextProblem.TooLong;
            foreach (var c in text)
            {
                if (c < 32 || c > 126) return HidTextProblem.NotAscii;
            }
            return HidTextProblem.None;
        }
    }

    public static class HidSettings
    {
        /// <summary>
        /// All settings, in the device's own order, each with its current
        /// value and its list. <paramref name="fresh"/> starts a new edit
        /// with BEGIN first.
        /// </summary>
        public static List<HidSetting> Read(HidConfigClient client, bool fresh = true)
        {
            if (fresh) client.Command("BEGIN");
            var rows = new List<HidSetting>();
            var names = client.Command("KEYS").Split(Blank, StringSplitOptions.RemoveEmptyEntries);
            foreach (var key in names)
            {
                rows.Add(new HidSetting { Key = key,
                    Choices = client.Command("LIST " + key).Split(Blank, StringSplitOptions.RemoveEmptyEntries).ToList(),
                    Value = client.Command("GET " + key) });
            }
            // A device without text settings refuses TEXTS as unknown.
            List<string> texts;
            try { texts = client.Command("TEXTS").Split(Blank, StringSplitOptions.RemoveEmptyEntries).ToList(); }
            catch (HidCommandException e) when (e.Code == "unknown") { return rows; }
            foreach (var key in texts)
                rows.Add(new HidSetting { Key = key, Value = client.Command("TGET " + key) });
            return rows;
        }

        /// <summary>Give a command and say which key a refusal is about.</summary>
        private static void Send(HidConfigClient client, string command, string key)
        {
            // The key is attached before rethrowing, so the caller can point at the refused
            // setting.
            try { client.Command(command); }
            catch (HidCommandException c) { c.Key = key; throw; }
            catch (ArgumentException) { throw new HidCommandException("value", "not a text the device can take") { Key = key }; }
        }

        /// <summary>
        /// Validates by sending: the device is the authority. BEGIN, all
        /// settings, then SAVE.
        /// </summary>
        public static void Save(HidConfigClient client, IEnumerable<HidSetting> settings)
        {
            var all = settings.ToList();
            var texts = all.Where(s => s.IsText).ToList();
            client.Command("BEGIN");
            // When the response start and the terminator are both saved, the
            // terminator is cleared first, so the new start is not checked
            // against the old terminator.
            if (texts.Any(s => s.Key == HidTexts.Header) && texts.Any(s => s.Key == HidTexts.Terminator))
                Send(client, "TSET " + HidTexts.Terminator + "=", HidTexts.Terminator);
            // Text settings go before list settings.
            foreach (var s in texts) Send(client, "TSET " + s.Key + "=" + s.Value, s.Key);
            foreach (var s in all.Where(s => !s.IsText))
                Send(client, "SET " + s.Key + "=" + s.Value, s.Key);
            // SAVE is reached only if every setting was accepted. Any refusal throws before it.
            client.Command("SAVE");
        }

        public static List<HidSetting> Defaults(HidConfigClient client)
        {
            client.Command("BEGIN");
            client.Command("DEFAULTS");
            // BEGIN was already sent above, so Read must not send it again.
            return Read(client, false);
        }

        /// <summary>
        /// The setup test types one line per layout: "1 …" Turkish Q, "2 …"
        /// Turkish F, "3 …" US. Only these lines count.
        /// </summary>
        public static string LayoutFromTest(string typed)
        {
            foreach (var raw in (typed ?? "").Split('\n'))
            {
                // Trim drops '\r' and surrounding blanks. The first matching line wins, and null
                // comes back when none match.
                var line = raw.Trim();
                if (line == "1 Midalin çğıöşü ÇĞİÖŞÜ @.-/") return "TRQ";
                if (line == "2 Midalin çğıöşü ÇĞİÖŞÜ @.-/") return "TRF";
                if (line == "3 Midalin @.-/") return "US";
            }
            return null;
        }

        private static readonly char[] Blank = { ' ' };
    }

    /// <summary>
    /// The simulator's bus: each TCP port stands for one device (write a
    /// 64-byte report, read back 63 bytes) plus the simulator-only
    /// request 'I'.
    /// </summary>
    public sealed class SimHidBus : IHidBus
    {
        private readonly int[] ports;

        public SimHidBus(params int[] ports)
        {
            this.ports = ports;
        }

        private static System.Net.Sockets.TcpClient Connect(int port)
        {
            var client = new System.Net.Sockets.TcpClient { NoDelay = true,
                ReceiveTimeout = 5000, SendTimeout = 5000 };
            try
            {
                client.Connect("127.0.0.1", port);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return client;
        }

        public List<HidDeviceInfo> List()
        {
            var result = new List<HidDeviceInfo>();
            foreach (var port in ports)
            {
                try
                {
                    using (var client = Connect(port))
                    {
                        var stream = client.GetStream();
                        stream.WriteByte((byte)'I');
                        var line = new System.Text.StringBuilder();
                        int c;
                        // The identity line is cut at 200 characters, at a newline, or when the
                        // stream closes.
                        while ((c = stream.ReadByte()) >= 0 && c != '\n' && line.Length < 200)
                            line.Append((char)c);
                        // manufacturer | product | serial
                        var words = line.ToString().Split('|');
                        if (words.Length == 3)
                            result.Add(new HidDeviceInfo { Manufacturer = words[0],
                                Product = words[1], Serial = words[2],
                                ConfigPath = "sim:" + port });
                    }
                }
                catch (System.Net.Sockets.SocketException) { }
                catch (System.IO.IOException) { }
            }
            return result;
        }

        public IHidChannel Open(string configPath)
        {
            // Substring(4) drops the "sim:" prefix that List put on.
            var port = int.Parse(configPath.Substring(4));
            return new Channel(Connect(port));
        }

        private sealed class Channel : IHidChannel
        {
            private readonly System.Net.Sockets.TcpClient client;
            private readonly System.Net.Sockets.NetworkStream stream;

            public Channel(System.Net.Sockets.TcpClient client)
            {
                this.client = client;
                stream = client.GetStream();
            }

            public void SetFeature(byte[] payload)
            {
                // The report is 64 bytes: 'S', then all 63 payload bytes.
                var report = new byte[1 + HidConfigClient.ReportLength];
                report[0] = (byte)'S';
                System.Array.Copy(payload, 0, report, 1, HidConfigClient.ReportLength);
                stream.Write(report, 0, report.Length);
            }

            public byte[] GetFeature()
            {
                // After 'G', exactly 63 bytes are read, and short reads are looped.
                stream.WriteByte((byte)'G');
                var reply = new byte[HidConfigClient.ReportLength];
                var read = 0;
                while (read < reply.Length)
                {
                    var n = stream.Read(reply, read, reply.Length - read);
                    if (n <= 0) throw new System.IO.IOException("the device went away");
                    read += n;
                }
                return reply;
            }

            public void Dispose() { client.Close(); }
        }
    }

    /// <summary>
    /// The token vocabulary of a text setting: "&lt;NAME&gt;" and "&lt;$XX&gt;".
    /// </summary>
    public static class Tokens
    {
        private static readonly string[] Names =
        {
            "NUL","SOH","STX","ETX","EOT","ENQ","ACK","BEL","BS","TAB","LF","VT",
            "FF","CR","SO","SI","DLE","DC1","DC2","DC3","DC4","NAK","SYN","ETB",
            "CAN","EM","SUB","ESC","FS","GS","RS","US","Space",
        };
        /// <summary>
        /// "Space" is the longest name, at 5 characters.
        /// </summary>
        private const int NameMax = 5;

        private static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        private static char Fold(char c) { return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c; }
        private static bool Same(string s, int at, int length, string name)
        {
            if (length != name.Length) return false;
            for (var i = 0; i < length; i++)
                if (Fold(s[at + i]) != Fold(name[i])) return false;
            return true;
        }

        /// <summary>Decode ONE token starting at <paramref name="i"/> — its
        /// byte and how many characters it covered, or 0 when what is there
        /// is not a token: a stray '&lt;' is the literal it always was.</summary>
        public static int At(string s, int i, out byte b)
        {
            b = 0;
            var left = s.Length - i;
            if (left < 3 || s[i] != '<') return 0;
            var end = 1;
            while (end < left && end <= NameMax + 1 && s[i + end] != '>') end++;
            if (end >= left || s[i + end] != '>') return 0;
            var d = i + 1;
            var n = end - 1;
            // Example: "<$1B>" gives 0x1B. Both hex digits are required, in either case.
            if (n == 3 && s[d] == '$')
            {
                var hi = HexDigit(s[d + 1]);
                var lo = HexDigit(s[d + 2]);
                if (hi < 0 || lo < 0) return 0;
                b = (byte)((hi << 4) | lo);
                return end + 1;
            }
            // A name's index is its byte: NUL is 0, US is 31, Space is 32. Matching ignores case,
            // so "<cr>" equals "<CR>".
            for (var k = 0; k < Names.Length; k++) if (Same(s, d, n, Names[k])) { b = (byte)k; return end + 1; }
            if (Same(s, d, n, "DEL")) { b = 127; return end + 1; }
            // DEL and HT are extra names, for 127 and for the same byte as TAB (9).
            if (Same(s, d, n, "HT")) { b = 9; return end + 1; }
            return 0;
        }

        /// <summary>A stored text as the bytes it sends — tokens decoded,
        /// everything else UTF-8. Null when it holds a control character
        /// or DEL.</summary>
        public static byte[] Decode(string s)
        {
            if (s.Any(c => c < 32 || c == 127)) return null;
            var bytes = new List<byte>();
            var i = 0;
            while (i < s.Length)
            {
                byte b;
                var n = At(s, i, out b);
                if (n > 0) { bytes.Add(b); i += n; continue; }
                // A surrogate pair is encoded together so it becomes its 4 UTF-8 bytes. Encoded
                // one half at a time it would not.
                var chars = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                bytes.AddRange(Encoding.UTF8.GetBytes(s.Substring(i, chars)));
                i += chars;
            }
            return bytes.ToArray();
        }

        /// <summary>The IGNORE list as entries, or null when one does not
        /// decode to a sequence the device can be given. An empty entry is
        /// where the commas run together: mistyping, not an instruction.</summary>
        public static List<byte[]> List(string s)
        {
            var result = new List<byte[]>();
            foreach (var part in s.Split(','))
            {
                // Only spaces are trimmed, not other whitespace.
                var entry = part.Trim(' ');
                if (entry.Length == 0) continue;
                var bytes = Decode(entry);
                // Each entry may decode to at most 255 bytes.
                if (bytes == null || bytes.Length > 255) return null;
                result.Add(bytes);
            }
            return result;
        }

        /// <summary>What one byte is called when it is shown back: its
        /// name where it has one, "&lt;$XX&gt;" otherwise — "&lt;" itself included,
        /// or "&lt;ESC" would read as the token it looks like.</summary>
        public static string TextOf(byte b)
        {
            // Bytes 0–32 all have names, Space included.
            if (b < 33) return "<" + Names[b] + ">";
            if (b == 127) return "<DEL>";
            // '<' is written as "<$3C>". Bytes above 127 are written in hex.
            if (b == '<' || b > 127) return "<$" + b.ToString("X2") + ">";
            return ((char)b).ToString();
        }

        /// <summary>Subsequence, not prefix: whether <paramref name="b"/>
        /// occurs anywhere in <paramref name="a"/>.</summary>
        public static bool Contains(byte[] a, byte[] b)
        {
            // An empty pattern never counts as contained.
            if (b.Length == 0 || b.Length > a.Length) return false;
            for (var start = 0; start + b.Length <= a.Length; start++)
            {
                int i = 0;
                while (i < b.Length && a[start + i] == b[i]) i++;
                if (i == b.Length) return true;
            }
            return false;
        }
    }
}

// Stands in for one Midalin network device (RS232-NET, USB-NET, ETH-NET, ETH-HID): its answers to
// FIND and SETIP, and its web interface behind a Basic login.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public sealed class NetDevice
    {
        public const string InitialPassword = "fpass";
        public const string User = "fadmin";

        public string Product, Serial, Mac, Host, Firmware, State, Password;
        public uint Ip, Mask, Gateway, Dns;
        public bool Dhcp, Web, Setup;
        /// <summary>The web interface's port on 127.0.0.1.</summary>
        public int HttpPort;
        /// <summary>The nonce of its last HERE.</summary>
        public string Nonce;
        /// <summary>Nonces it gave out and when. A SETIP's tag must be made with one of the last
        /// 10 s: the program's own periodic scan may draw a newer one between its FIND and SETIP.</summary>
        private readonly Dictionary<string, DateTime> nonces = new Dictionary<string, DateTime>();
        private string lastTxid, lastAnswer;
        private HttpListener http;

        /// <summary>From a device-set line: mac=, ip=A/PREFIX or dhcp, gw=, dns=, fw=, st= (_ for a
        /// space), web=, set=, pw= (its own password), http=, host=.</summary>
        internal NetDevice(string product, string serial, Dictionary<string, string> f)
        {
            Product = product;
            Serial = serial;
            Mac = f["mac"].ToUpperInvariant();
            if (Mac.Length != 12) throw new FormatException("a MAC is 12 hex digits: " + Mac);
            string v;
            Dhcp = f.ContainsKey("dhcp");
            if (!Dhcp)
            {
                var ip = f["ip"].Split('/');
                Ip = StandIn.Addr(ip[0]);
                var prefix = int.Parse(ip[1]);
                Mask = prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix);
                if (f.TryGetValue("gw", out v)) Gateway = StandIn.Addr(v);
                if (f.TryGetValue("dns", out v)) Dns = StandIn.Addr(v);
            }
            Firmware = f.TryGetValue("fw", out v) ? v : "1.0.0";
            State = f.TryGetValue("st", out v) ? v.Replace('_', ' ') : "ready";
            Web = f.TryGetValue("web", out v) && v == "1";
            Setup = f.TryGetValue("set", out v) && v == "1";
            Password = f.TryGetValue("pw", out v) ? v : InitialPassword;
            Host = f.TryGetValue("host", out v) ? v : "midalin-" + serial.ToLowerInvariant();
            if (f.TryGetValue("http", out v)) HttpPort = int.Parse(v);
            else if (Web) throw new FormatException(serial + ": web=1 needs http=PORT");
        }

        private static string Flag(bool on) { return on ? "1" : "0"; }

        /// <summary>The answer to a FIND, with a fresh nonce.</summary>
        internal string Here(string txid)
        {
            var nonce = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            lock (this)
            {
                Nonce = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
                foreach (var old in nonces.Where(p => p.Value < DateTime.UtcNow.AddSeconds(-10)).ToList())
                    nonces.Remove(old.Key);
                nonces[Nonce] = DateTime.UtcNow;
                return "MIDALIN1 HERE " + txid + " p=" + Product + ";mac=" + Mac
                    + ";ip=" + StandIn.Text(Ip) + ";mask=" + StandIn.Text(Mask)
                    + ";gw=" + StandIn.Text(Gateway) + ";dns=" + StandIn.Text(Dns)
                    + ";dhcp=" + Flag(Dhcp) + ";web=" + Flag(Web) + ";set=" + Flag(Setup)
                    + ";pw=" + Flag(Password != InitialPassword) + ";sn=" + Serial + ";fw=" + Firmware
                    + ";st=" + State + ";host=" + Host + ";n=" + Nonce
                    + (Web ? ";wu=http://127.0.0.1:" + HttpPort + "/" : "");
            }
        }

        /// <summary>The answer to a SETIP for its MAC. The program re-sends it until a DONE comes: a
        /// repeat of the txid just answered gets the same answer, not a second go.</summary>
        internal string SetIp(string txid, Dictionary<string, string> f, StandIn all)
        {
            lock (this)
            {
                if (txid == lastTxid) return lastAnswer;
                lastTxid = txid;
                lastAnswer = "MIDALIN1 DONE " + txid + " mac=" + Mac + ";r=" + Judge(f, all);
                return lastAnswer;
            }
        }

        private string Judge(Dictionary<string, string> f, StandIn all)
        {
            if (!Setup) return "closed";
            Func<string, string> get = k => { string v; return f.TryGetValue(k, out v) ? v : ""; };
            // The signed text: a nonce of its own, its MAC, and the values as they came.
            var values = "|" + Mac + "|" + get("dhcp") + "|" + get("ip") + "|" + get("mask") + "|" + get("gw") + "|" + get("dns");
            if (!nonces.Any(n => n.Value >= DateTime.UtcNow.AddSeconds(-10)
                && string.Equals(Tag("MIDALIN1 SETIP|" + n.Key + values), get("a"), StringComparison.OrdinalIgnoreCase)))
                return "auth";
            if (get("dhcp") == "1")
            {
                Dhcp = true;
                Ip = Mask = Gateway = Dns = 0;
                return "ok";
            }
            uint ip, mask, gw, dns;
            if (!StandIn.TryAddr(get("ip"), out ip) || !StandIn.TryAddr(get("mask"), out mask)
                || !StandIn.TryAddr(get("gw"), out gw) || !StandIn.TryAddr(get("dns"), out dns))
                return "bad";
            // A mask is ones from the top, then zeros.
            if (mask == 0 || (~mask & (~mask + 1)) != 0) return "bad";
            var first = ip >> 24;
            if (first == 0 || first == 127 || first >= 224) return "bad";
            if ((ip & ~mask) == 0 || (ip & ~mask) == ~mask) return "bad";
            if (gw != 0 && ((gw & mask) != (ip & mask) || gw == ip)) return "bad";
            if (all.InUse(ip, this)) return "inuse";
            Dhcp = false;
            Ip = ip;
            Mask = mask;
            Gateway = gw;
            Dns = dns;
            return "ok";
        }

        /// <summary>The first 16 bytes of HMAC-SHA256(password, text), in hex.</summary>
        private string Tag(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Password)))
            {
                var sum = hmac.ComputeHash(Encoding.ASCII.GetBytes(text));
                return BitConverter.ToString(sum, 0, 16).Replace("-", "");
            }
        }

        internal void StartWeb()
        {
            if (!Web) return;
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true, Name = "stand-in web " + Serial }.Start();
        }

        internal void StopWeb()
        {
            if (http != null) http.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException
                    || e is InvalidOperationException) { return; }
                try { Answer(c); }
                catch (Exception e) when (e is HttpListenerException || e is System.IO.IOException
                    || e is ObjectDisposedException) { }
            }
        }

        private void Answer(HttpListenerContext c)
        {
            string page;
            var auth = c.Request.Headers["Authorization"] ?? "";
            lock (this)
            {
                var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
                if (auth == expected) page = Page();
                else
                {
                    c.Response.StatusCode = 401;
                    c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Midalin\"");
                    page = "<!DOCTYPE html><html><body><h1>401 Login required</h1></body></html>";
                }
            }
            var body = Encoding.UTF8.GetBytes(page);
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        private string Page()
        {
            Func<string, string> h = WebUtility.HtmlEncode;
            var name = StandIn.NameOf(Product);
            var prefix = 0;
            while (prefix < 32 && (Mask & (0x80000000u >> prefix)) != 0) prefix++;
            var address = Dhcp ? "DHCP, no address yet" : StandIn.Text(Ip) + "/" + prefix;
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + h(name) + "</title></head>"
                + "<body style=\"font-family:sans-serif;margin:24px\"><h1 style=\"color:#c8102e\">" + h(name) + "</h1><table>"
                + "<tr><th align=left>Serial</th><td>" + h(Serial) + "</td></tr>"
                + "<tr><th align=left>Firmware</th><td>" + h(Firmware) + "</td></tr>"
                + "<tr><th align=left>Address</th><td>" + h(address) + "</td></tr>"
                + "<tr><th align=left>State</th><td>" + h(State) + "</td></tr>"
                + "</table></body></html>";
        }
    }
}

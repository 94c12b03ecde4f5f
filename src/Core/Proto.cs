/*
 * Builds and parses the MIDALIN1 text lines used to find devices and set their network addresses.
 * Each line has the form "MIDALIN1 VERB txid key=value;key=value". Find starts a search, and
 * TryParseHere turns each reply into a HereInfo that carries, among other things, a nonce. SetIp
 * answers with new settings and a truncated HMAC-SHA256 tag over that nonce and the settings, and
 * TryParseDone reads the result. CheckNet validates an address, mask and gateway before they are
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LanviLia.Core
{
    public static class Proto
    {
        public const int Port = 34372;
        public const string DefaultPassword = "fpass";

        /// <summary>
        /// Next(1, int.MaxValue) never yields zero, and "x8" pads to eight lowercase hex digits, so
        /// 255 becomes "000000ff".
        /// </summary>
        public static string NewTxid(Random random)
        {
            return random.Next(1, int.MaxValue).ToString("x8", CultureInfo.InvariantCulture);
        }

        public static string Find(string txid, string mac = null)
        {
            return "MIDALIN1 FIND " + txid + (mac == null ? "" : " mac=" + mac);
        }

        /// <summary>
        /// Each pair's key runs up to its first '=', so a value may itself contain '='. Pairs with
        /// no '=' or an empty key are dropped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Fields(string keyValues)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in keyValues.Split(';'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) result[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return result;
        }

        /// <summary>
        /// The transaction id runs from the prefix to the next space. A line with no field part
        /// after it, or with an empty id (two spaces), does not match.
        /// </summary>
        private static bool Split(string line, string verb, out string txid,
            out Dictionary<string, string> fields)
        {
            txid = null;
            fields = null;
            var prefix = "MIDALIN1 " + verb + " ";
            if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal)) return false;
            var space = line.IndexOf(' ', prefix.Length);
            if (space < 0) return false;
            txid = line.Substring(prefix.Length, space - prefix.Length);
            fields = Fields(line.Substring(space + 1));
            return txid.Length > 0;
        }

        /// <summary>
        /// p, mac, ip and mask are required, and mac must be 12 characters; it is upper-cased after
        /// that check, and its digits are not checked. A missing or unparsable gw or dns does not
        /// reject the line.
        /// </summary>
        public static bool TryParseHere(string line, out HereInfo info)
        {
            info = null;
            string txid;
            Dictionary<string, string> f;
            if (!Split(line, "HERE", out txid, out f)) return false;
            var h = new HereInfo { Txid = txid };
            if (!f.TryGetValue("p", out h.Product)) return false;
            if (!f.TryGetValue("mac", out h.Mac) || h.Mac.Length != 12) return false;
            string ip, mask, s;
            if (!f.TryGetValue("ip", out ip) || !Ip4.TryParse(ip, out h.Ip)) return false;
            if (!f.TryGetValue("mask", out mask) || !Ip4.TryParse(mask, out h.Mask)) return false;
            f.TryGetValue("host", out h.Host);
            h.Mac = h.Mac.ToUpperInvariant();
            h.Dhcp = Flag(f, "dhcp");
            h.Web = Flag(f, "web");
            h.Set = Flag(f, "set");
            h.PasswordSet = Flag(f, "pw");
            h.Recovery = Flag(f, "rec");
            if (f.TryGetValue("gw", out s)) Ip4.TryParse(s, out h.Gateway);
            if (f.TryGetValue("dns", out s)) Ip4.TryParse(s, out h.Dns);
            f.TryGetValue("sn", out h.Serial);
            f.TryGetValue("fw", out h.Firmware);
            f.TryGetValue("st", out h.State);
            f.TryGetValue("n", out h.Nonce);
            f.TryGetValue("wu", out h.SimWebUrl);
            info = h;
            return true;
        }

        /// <summary>
        /// Only the exact value "1" counts as set; "true" or "01" read as false.
        /// </summary>
        private static bool Flag(Dictionary<string, string> f, string key)
        {
            string v;
            return f.TryGetValue(key, out v) && v == "1";
        }

        /// <summary>
        /// Both mac and r must be present; the transaction id is handed back for the caller to
        /// match.
        /// </summary>
        public static bool TryParseDone(string line, out string txid, out string mac, out string result)
        {
            mac = result = null;
            Dictionary<string, string> f;
            if (!Split(line, "DONE", out txid, out f)) return false;
            return f.TryGetValue("mac", out mac) && f.TryGetValue("r", out result);
        }

        /// <summary>
        /// The MAC is upper-cased here and in SetIp, so the tag does not depend on the case the
        /// caller passes.
        /// </summary>
        public static string AuthText(string nonce, string mac, NetSettings s)
        {
            return "MIDALIN1 SETIP|" + nonce + "|" + mac.ToUpperInvariant()
                 + "|" + (s.Dhcp ? "1" : "0")
                 + "|" + Ip4.Text(s.Ip) + "|" + Ip4.Text(s.Mask)
                 + "|" + Ip4.Text(s.Gateway) + "|" + Ip4.Text(s.Dns);
        }

        /// <summary>
        /// The key is the UTF-8 password and the message is the ASCII auth text. Only the first 16
        /// of the 32 HMAC bytes are kept, giving 32 hex characters.
        /// </summary>
        public static string AuthTag(string password, string nonce, string mac, NetSettings s)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(password)))
            {
                var sha = hmac.ComputeHash(Encoding.ASCII.GetBytes(AuthText(nonce, mac, s)));
                var sb = new StringBuilder(32);
                for (var i = 0; i < 16; i++) sb.Append(sha[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static string SetIp(string txid, string mac, string nonce, string password, NetSettings s)
        {
            // The tag is computed over this same copy, with addresses zeroed in DHCP mode, so the
            // signed text matches the fields actually sent.
            var copy = s.Clone();
            if (copy.Dhcp)
            {
                // In DHCP mode the addresses are not sent.
                copy.Ip = copy.Mask = copy.Gateway = copy.Dns = 0;
            }
            return "MIDALIN1 SETIP " + txid + " mac=" + mac.ToUpperInvariant()
                 + ";dhcp=" + (copy.Dhcp ? "1" : "0")
                 + ";ip=" + Ip4.Text(copy.Ip) + ";mask=" + Ip4.Text(copy.Mask)
                 + ";gw=" + Ip4.Text(copy.Gateway) + ";dns=" + Ip4.Text(copy.Dns)
                 + ";a=" + AuthTag(password, nonce, mac, copy);
        }

        public static NetProblem CheckNet(uint ip, uint mask, uint gateway)
        {
            if (!Ip4.MaskOk(mask)) return NetProblem.Mask;
            // 0.0.0.0/8, 127.0.0.0/8 and everything from 224.0.0.0 up are not device addresses.
            var first = ip >> 24;
            if (first == 0 || first == 127 || first >= 224) return NetProblem.Address;
            var host = ip & ~mask;
            if (host == 0) return NetProblem.NetworkAddress;
            if (host == ~mask) return NetProblem.BroadcastAddress;
            if (gateway != 0 && !Ip4.SameNet(gateway, ip, mask)) return NetProblem.GatewayOutside;
            if (gateway != 0 && gateway == ip) return NetProblem.GatewaySame;
            return NetProblem.None;
        }
    }
}

namespace LanviLia.Core
{
    public enum NetProblem
    {
        None,
        Mask,
        Address,
        NetworkAddress,
        BroadcastAddress,
        GatewayOutside,
        GatewaySame
    }

    public enum SetIpResult
    {
        Ok,
        WrongPassword,
        InUse,
        BadValues,
        Closed,
        Busy,
        NoAnswer
    }

    /// <summary>The operating system's neighbour query: the hardware address
    /// that answers for the target, or null.</summary>
    public interface IArpProbe
    {
        /// <summary>
        /// Both addresses are IPv4 values, most significant byte first. WinArpProbe returns six
        /// bytes or null.
        /// </summary>
        byte[] Resolve(uint target, uint source);
    }
}

namespace LanviLia.Core
{
    /// <summary>IPv4 addresses held as uint, most significant byte first.</summary>
    public static class Ip4
    {
        public static string Text(uint ip)
        {
            return (ip >> 24) + "." + ((ip >> 16) & 255) + "." + ((ip >> 8) & 255) + "." + (ip & 255);
        }

        /// <summary>A dotted quad of four numbers 0-255; blanks around it are ignored.</summary>
        public static bool TryParse(string text, out uint ip)
        {
            ip = 0;
            var parts = (text ?? "").Trim().Split('.');
            if (parts.Length != 4) return false;
            foreach (var part in parts)
            {
                if (part.Length == 0 || part.Length > 3) return false;
                uint n = 0;
                foreach (var c in part)
                {
                    if (c < '0' || c > '9') return false;
                    n = n * 10 + (uint)(c - '0');
                }
                if (n > 255) return false;
                ip = (ip << 8) | n;
            }
            return true;
        }

        public static int PrefixLength(uint mask)
        {
            var n = 0;
            while (n < 32 && (mask & (0x80000000u >> n)) != 0) n++;
            return n;
        }

        /// <summary>Ones from the top, then zeros; 0.0.0.0 is no mask.</summary>
        public static bool MaskOk(uint mask)
        {
            return mask != 0 && (~mask & (~mask + 1)) == 0;
        }

        public static bool SameNet(uint a, uint b, uint mask)
        {
            return (a & mask) == (b & mask);
        }
    }

    public sealed class NetSettings
    {
        public bool Dhcp;
        public uint Ip;
        public uint Mask;
        public uint Gateway;
        public uint Dns;

        public NetSettings Clone() { return (NetSettings)MemberwiseClone(); }
    }

    /// <summary>One HERE answer, as Proto.TryParseHere reads it.</summary>
    public sealed class HereInfo
    {
        public string Txid, Product, Mac, Host, Serial, Firmware, State, Nonce, SimWebUrl;
        public uint Ip, Mask, Gateway, Dns;
        public bool Dhcp, Web, Set, PasswordSet, Recovery;
    }

    /// <summary>An IPv4 adapter of this computer.</summary>
    public sealed class LocalNic
    {
        public uint Ip;
        public uint Mask;
        public uint Gateway;
        public uint Dns;

        /// <summary>Whether the address lies in this adapter's block.</summary>
        public bool Holds(uint ip) { return Ip4.SameNet(Ip, ip, Mask); }
    }

    public sealed class SetIpOutcome
    {
        public SetIpResult Result;
        /// <summary>The device was seen with the new settings afterwards.</summary>
        public bool Confirmed;
    }
}

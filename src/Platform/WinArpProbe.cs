using System.Runtime.InteropServices;
using LanviLia.Core;

namespace LanviLia.Platform
{
    /// <summary>
    /// SendARP: asks for the hardware address behind an IPv4 address. Null when
    /// nobody answers or the answer is all zeros.
    /// </summary>
    public sealed class WinArpProbe : IArpProbe
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destination, uint source, byte[] mac, ref uint length);

        // The address is held most significant byte first; SendARP takes it
        // in network byte order as it lies in memory.
        private static uint NetworkOrder(uint ip)
        {
            return (ip >> 24) | ((ip >> 8) & 0xFF00) | ((ip << 8) & 0xFF0000) | (ip << 24);
        }

        public byte[] Resolve(uint target, uint source)
        {
            var mac = new byte[6];
            uint length = 6;
            // SendARP returns 0 on success; anything else, or a length other than 6, counts as no
            // answer.
            if (SendARP(NetworkOrder(target), NetworkOrder(source), mac, ref length) != 0
                || length != 6)
            {
                return null;
            }
            // An all-zero address is treated the same as no answer.
            bool any = false;
            foreach (byte b in mac)
            {
                any |= b != 0;
            }
            return any ? mac : null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace LanviLia.Core
{
    public sealed class AddressVerdict
    {
        public AddressState State;
        /// <summary>Who answers for the address, where that is known.</summary>
        public string Owner;
    }

    /// <summary>Whether an address is free before it is given to a device.</summary>
    public static class AddressCheck
    {
        public static Task<AddressVerdict> CheckAsync(uint ip, string mac, List<LocalNic> nics,
            List<MidalinDevice> devices, IArpProbe arp, bool ping)
        {
            return Task.Run(() => Check(ip, mac, nics, devices, arp, ping));
        }

        public static Task<uint> SuggestAsync(LocalNic nic, uint start, string mac,
            List<MidalinDevice> devices, IArpProbe arp, int tries)
        {
            return Task.Run(() =>
            {
                var nics = new List<LocalNic> { nic };
                var broadcast = nic.Ip | ~nic.Mask;
                for (var ip = start; tries > 0 && ip != 0 && nic.Holds(ip); ip++)
                {
                    if ((ip & ~nic.Mask) == 0 || ip == broadcast || ip == nic.Ip || ip == nic.Gateway) continue;
                    tries--;
                    // Pinged as Apply's check pings, so a suggestion passes it.
                    if (Check(ip, mac, nics, devices, arp, true).State == AddressState.Free) return ip;
                }
                return 0u;
            });
        }

        private static AddressVerdict Check(uint ip, string mac, List<LocalNic> nics,
            List<MidalinDevice> devices, IArpProbe arp, bool ping)
        {
            if (nics.Any(n => n.Ip == ip)) return new AddressVerdict { State = AddressState.ThisComputer };
            var other = devices.FirstOrDefault(d => d.Ip == ip
                && !string.Equals(d.Mac, mac, StringComparison.OrdinalIgnoreCase));
            if (other != null) return new AddressVerdict { State = AddressState.OtherMidalin, Owner = other.Title };
            var nic = nics.FirstOrDefault(n => n.Holds(ip));
            if (nic == null) return new AddressVerdict { State = AddressState.NotCheckable };
            var hw = arp.Resolve(ip, nic.Ip);
            if (hw != null)
                return new AddressVerdict { State = AddressState.InUse,
                    Owner = string.Join(":", hw.Select(b => b.ToString("X2"))) };
            if (ping)
            {
                try
                {
                    using (var p = new Ping())
                    {
                        var address = new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });
                        if (p.Send(address, 1000).Status == IPStatus.Success)
                            return new AddressVerdict { State = AddressState.InUse };
                    }
                }
                catch (PingException) { } // no way to ping counts as no answer
            }
            return new AddressVerdict { State = AddressState.Free };
        }
    }
}

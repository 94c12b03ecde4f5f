using System.Collections.Generic;
using System.Threading.Tasks;
using LanviLia.Core;
using Xunit;

namespace LanviLia.Tests
{
    /// <summary>DeviceRegistry's merging, expiry and copies; AddressCheck's order of rules.</summary>
    public class DeviceRuleTests
    {
        private static readonly LocalNic Lab = new LocalNic { Ip = 0xC0A80301u, Mask = 0xFFFFFF00u };

        private static HereInfo Here(string serial, string mac, uint ip) =>
            new HereInfo { Product = "eth-hid", Serial = serial, Mac = mac, Ip = ip, Mask = 0xFFFFFF00u, SimWebUrl = "http://127.0.0.1:1/" };

        [Fact]
        public void RegistryMergesBySerialAndKeysTheRestByMacOrPath()
        {
            DeviceRegistry registry = new DeviceRegistry();
            int changes = 0;
            registry.Changed += () => changes++;
            registry.ReportNetwork(Here("SN1", "02A1D0000001", 0xC0A80332u), Lab, false);
            registry.ReportNetwork(Here("SN1", "02A1D0000001", 0xC0A80332u), Lab, false);
            Assert.Equal(1, changes);
            registry.ReportNetwork(Here(null, "02A1D0000002", 0x0A000714u), Lab, true);
            registry.ReportUsb(new List<UsbSighting>
            {
                new UsbSighting { Product = "eth-hid", Serial = "SN1", Path = "sim:1", Firmware = "3.0" },
                new UsbSighting { Product = "usb-hid", Serial = "", Path = "sim:2" },
            });

            List<MidalinDevice> all = registry.Snapshot();
            Assert.Equal(3, all.Count);
            MidalinDevice both = registry.Find("SN1");
            Assert.True(both.OnNetwork && both.OnUsb && both.Reachable);
            Assert.Equal("sim:1", both.UsbPath);
            Assert.Null(both.SimWebUrl);
            MidalinDevice far = registry.Find("02A1D0000002");
            Assert.True(far.OtherBlock);
            Assert.Equal("http://127.0.0.1:1/", far.SimWebUrl);
            Assert.Equal("usb-hid", registry.Find("sim:2").Product);

            // Copies: what a caller changes stays with the caller.
            both.Ip = 0;
            all.Clear();
            Assert.Equal(0xC0A80332u, registry.Find("SN1").Ip);
            Assert.Equal(3, registry.Snapshot().Count);
        }

        [Fact]
        public void RegistryForgetsWhatIsNoLongerSeen()
        {
            DeviceRegistry registry = new DeviceRegistry();
            registry.ReportNetwork(Here("SN1", "02A1D0000001", 0xC0A80332u), Lab, false);
            registry.ReportNetwork(Here("SN2", "02A1D0000002", 0xC0A80333u), Lab, false);
            registry.ReportUsb(new List<UsbSighting> { new UsbSighting { Product = "eth-hid", Serial = "SN2", Path = "sim:2" } });
            registry.Expire();
            registry.ReportNetwork(Here("SN2", "02A1D0000002", 0xC0A80333u), Lab, false);
            registry.Expire();
            Assert.True(registry.Find("SN1").OnNetwork);

            // SN1 stays silent: after a couple of scans it has left the network and, on neither side, the list.
            for (int scan = 0; scan < 3; scan++) registry.Expire();
            Assert.Null(registry.Find("SN1"));
            MidalinDevice usbOnly = registry.Find("SN2");
            Assert.False(usbOnly.OnNetwork);
            Assert.True(usbOnly.OnUsb);

            registry.ReportUsb(new List<UsbSighting>());
            Assert.Empty(registry.Snapshot());
        }

        private sealed class Neighbours : IArpProbe
        {
            public readonly Dictionary<uint, byte[]> Answers = new Dictionary<uint, byte[]>();
            public byte[] Resolve(uint target, uint source) => Answers.TryGetValue(target, out byte[] mac) ? mac : null;
        }

        [Fact]
        public async Task AddressCheckAppliesItsRulesInOrder()
        {
            Neighbours arp = new Neighbours();
            List<LocalNic> nics = new List<LocalNic> { Lab };
            MidalinDevice other = new MidalinDevice { Info = ProductInfo.Of("eth"), Serial = "SN7", Mac = "02A1D0000007", Ip = 0xC0A80307u };
            List<MidalinDevice> devices = new List<MidalinDevice> { other };
            for (uint ip = 0xC0A80301u; ip <= 0xC0A80306u; ip++) arp.Answers[ip] = new byte[] { 1, 2, 3, 4, 5, (byte)ip };
            arp.Answers[0xC0A80307u] = new byte[] { 2, 0xA1, 0xD0, 0, 0, 7 };
            arp.Answers[0xC0A80308u] = new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0xAB };

            async Task<AddressVerdict> Check(uint ip, string mac = "02A1D0000001") =>
                await AddressCheck.CheckAsync(ip, mac, nics, devices, arp, false);

            Assert.Equal(AddressState.ThisComputer, (await Check(0xC0A80301u)).State);
            AddressVerdict midalin = await Check(0xC0A80307u);
            Assert.Equal(AddressState.OtherMidalin, midalin.State);
            Assert.Equal(other.Title, midalin.Owner);
            // The device's own address is not another Midalin's; its ARP answer still counts.
            Assert.Equal(AddressState.InUse, (await Check(0xC0A80307u, "02a1d0000007")).State);
            Assert.Equal(AddressState.NotCheckable, (await Check(0x0A090909u)).State);
            AddressVerdict used = await Check(0xC0A80308u);
            Assert.Equal(AddressState.InUse, used.State);
            Assert.Equal("00:11:22:33:44:AB", used.Owner);
            Assert.Equal(AddressState.Free, (await Check(0xC0A80309u)).State);

            // Suggest skips the block's own address, this computer, what answers, and other Midalins.
            Assert.Equal(0xC0A80309u, await AddressCheck.SuggestAsync(Lab, 0xC0A80300u, "02A1D0000001", devices, arp, 24));
            Assert.Equal(0u, await AddressCheck.SuggestAsync(Lab, 0xC0A80300u, "02A1D0000001", devices, arp, 7));
            Assert.Equal(0u, await AddressCheck.SuggestAsync(Lab, 0xC0A803FFu, "02A1D0000001", devices, arp, 24));
        }
    }
}

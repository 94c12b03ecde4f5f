using System;
using System.Linq;
using LanviLia.Core;
using Xunit;

namespace LanviLia.Tests
{
    /// <summary>Ip4, Proto.CheckNet and Proto's lines.</summary>
    public class ProtocolRuleTests
    {
        [Fact]
        public void Ip4ReadsOnlyDottedQuads()
        {
            // Surrounding spaces are accepted. The bad list rejects three or five parts, an octet
            // above 255, an empty part, a non-digit, empty text and null.
            Assert.True(Ip4.TryParse(" 192.168.3.7 ", out uint ip));
            Assert.Equal(0xC0A80307u, ip);
            Assert.Equal("192.168.3.7", Ip4.Text(ip));
            foreach (string bad in new[] { "192.168.3", "192.168.3.256", "1.2.3.4.5", "1..2.3", "1.2.3.x", "", null })
                Assert.False(Ip4.TryParse(bad, out _), bad);
        }

        [Fact]
        public void MasksAreContiguousOnes()
        {
            // A mask must be ones followed by zeros. All ones passes. Zero fails MaskOk, though
            // PrefixLength still gives 0 for it.
            Assert.True(Ip4.MaskOk(0xFFFFFF00u));
            Assert.True(Ip4.MaskOk(0xFFFFFFFFu));
            Assert.False(Ip4.MaskOk(0xFF00FF00u));
            Assert.False(Ip4.MaskOk(0));
            Assert.Equal(24, Ip4.PrefixLength(0xFFFFFF00u));
            Assert.Equal(0, Ip4.PrefixLength(0));
            Assert.True(Ip4.SameNet(0xC0A80301u, 0xC0A803FEu, 0xFFFFFF00u));
            Assert.False(Ip4.SameNet(0xC0A80301u, 0xC0A80401u, 0xFFFFFF00u));
        }

        [Fact]
        public void CheckNetNamesTheProblem()
        {
            uint Ip(string s) { Ip4.TryParse(s, out uint v); return v; }
            uint mask = Ip("255.255.255.0");
            Assert.Equal(NetProblem.None, Proto.CheckNet(Ip("192.168.3.20"), mask, Ip("192.168.3.254")));
            // A gateway of 0 means none and is accepted.
            Assert.Equal(NetProblem.None, Proto.CheckNet(Ip("192.168.3.20"), mask, 0));
            Assert.Equal(NetProblem.Mask, Proto.CheckNet(Ip("192.168.3.20"), Ip("255.0.255.0"), 0));
            // Loopback and multicast are refused as Address. The first and last address of the /24
            // get their own problems, as does a gateway outside the block or equal to the address.
            Assert.Equal(NetProblem.Address, Proto.CheckNet(Ip("127.0.0.5"), mask, 0));
            Assert.Equal(NetProblem.Address, Proto.CheckNet(Ip("224.1.1.1"), mask, 0));
            Assert.Equal(NetProblem.NetworkAddress, Proto.CheckNet(Ip("192.168.3.0"), mask, 0));
            Assert.Equal(NetProblem.BroadcastAddress, Proto.CheckNet(Ip("192.168.3.255"), mask, 0));
            Assert.Equal(NetProblem.GatewayOutside, Proto.CheckNet(Ip("192.168.3.20"), mask, Ip("192.168.4.1")));
            Assert.Equal(NetProblem.GatewaySame, Proto.CheckNet(Ip("192.168.3.20"), mask, Ip("192.168.3.20")));
        }

        [Fact]
        public void HereLinesAreReadOrRefused()
        {
            // A HERE line carries a txid and then semicolon-separated key=value pairs. An
            // unreadable gw reads as 0 rather than refusing the line.
            Assert.True(Proto.TryParseHere("MIDALIN1 HERE 0000abcd p=eth;mac=00aabbccddee;ip=192.168.3.50;mask=255.255.255.0;"
                + "gw=bad;dns=192.168.3.1;dhcp=0;web=1;set=1;pw=1;sn=SN1;fw=1.2;st=ready;n=77;wu=http://x/", out HereInfo h));
            Assert.Equal("0000abcd", h.Txid);
            // The MAC comes back uppercased.
            Assert.Equal("00AABBCCDDEE", h.Mac);
            Assert.Equal(0xC0A80332u, h.Ip);
            Assert.Equal(0u, h.Gateway);
            Assert.Equal(0xC0A80301u, h.Dns);
            // pw=1 sets PasswordSet, and Recovery stays false with no key setting it.
            Assert.True(h.Web && h.Set && h.PasswordSet && !h.Dhcp && !h.Recovery);
            Assert.Equal(new[] { "SN1", "1.2", "ready", "77", "http://x/" }, new[] { h.Serial, h.Firmware, h.State, h.Nonce, h.SimWebUrl });

            // Each refused line drops or breaks one required part: the txid, the HERE verb, p, the
            // full 12-digit MAC, a readable ip, or the mask.
            string good = "p=eth;mac=00aabbccddee;ip=192.168.3.50;mask=255.255.255.0";
            Assert.False(Proto.TryParseHere("MIDALIN1 HERE " + good, out _));
            Assert.False(Proto.TryParseHere("MIDALIN1 FIND 1 " + good, out _));
            Assert.False(Proto.TryParseHere("MIDALIN1 HERE 1 " + good.Replace("p=eth;", ""), out _));
            Assert.False(Proto.TryParseHere("MIDALIN1 HERE 1 " + good.Replace("00aabbccddee", "00aabbccdd"), out _));
            Assert.False(Proto.TryParseHere("MIDALIN1 HERE 1 " + good.Replace("192.168.3.50", "192.168.3"), out _));
            Assert.False(Proto.TryParseHere("MIDALIN1 HERE 1 " + good.Replace(";mask=255.255.255.0", ""), out _));
        }

        [Fact]
        public void SetIpSignsWhatItSends()
        {
            NetSettings fixedAddress = new NetSettings { Ip = 0xC0A80378u, Mask = 0xFFFFFF00u, Gateway = 0xC0A80301u, Dns = 0x08080808u };
            // The MAC is uppercased both in the line and in what AuthTag covers. The tag is 32
            // characters and changes with the nonce.
            string line = Proto.SetIp("00000001", "00aabbccddee", "n1", "secret", fixedAddress);
            Assert.Equal("MIDALIN1 SETIP 00000001 mac=00AABBCCDDEE;dhcp=0;ip=192.168.3.120;mask=255.255.255.0;gw=192.168.3.1;dns=8.8.8.8;a="
                + Proto.AuthTag("secret", "n1", "00AABBCCDDEE", fixedAddress), line);
            Assert.Equal(32, Proto.AuthTag("secret", "n1", "00AABBCCDDEE", fixedAddress).Length);
            Assert.NotEqual(Proto.AuthTag("secret", "n2", "00AABBCCDDEE", fixedAddress), Proto.AuthTag("secret", "n1", "00AABBCCDDEE", fixedAddress));

            // DHCP sends no addresses, and the tag covers the zeros that are sent.
            NetSettings dhcp = fixedAddress.Clone();
            dhcp.Dhcp = true;
            string dhcpLine = Proto.SetIp("00000002", "00AABBCCDDEE", "n1", "secret", dhcp);
            Assert.Contains("dhcp=1;ip=0.0.0.0;mask=0.0.0.0;gw=0.0.0.0;dns=0.0.0.0;", dhcpLine);
            // The DHCP tag equals the tag of a bare DHCP settings object, so the addresses dhcp
            // still holds don't enter it. The next assert shows Clone left them in the object.
            Assert.EndsWith("a=" + Proto.AuthTag("secret", "n1", "00AABBCCDDEE", new NetSettings { Dhcp = true }), dhcpLine);
            Assert.Equal(0xC0A80378u, dhcp.Ip);
        }

        [Fact]
        public void DoneAndFindLines()
        {
            // DONE needs an r result. FIND uses the same txid and mac layout, and NewTxid gives
            // eight lowercase hex digits.
            Assert.True(Proto.TryParseDone("MIDALIN1 DONE 0000abcd mac=00AABBCCDDEE;r=inuse", out string txid, out string mac, out string result));
            Assert.Equal(new[] { "0000abcd", "00AABBCCDDEE", "inuse" }, new[] { txid, mac, result });
            Assert.False(Proto.TryParseDone("MIDALIN1 DONE 0000abcd mac=00AABBCCDDEE", out _, out _, out _));
            Assert.False(Proto.TryParseDone("MIDALIN1 HERE 0000abcd mac=00AABBCCDDEE;r=ok", out _, out _, out _));
            Assert.Equal("MIDALIN1 FIND 0000abcd mac=00AABBCCDDEE", Proto.Find("0000abcd", "00AABBCCDDEE"));
            Assert.Matches("^[0-9a-f]{8}$", Proto.NewTxid(new Random(1)));
        }
    }
}

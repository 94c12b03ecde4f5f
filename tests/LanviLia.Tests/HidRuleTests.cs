using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanviLia.Core;
using Xunit;

namespace LanviLia.Tests
{
    /// <summary>A channel that answers each request with what a script says, as a keyboard would:
    /// the request's number, 1 for done, the text.</summary>
    internal sealed class ScriptedChannel : IHidChannel
    {
        public readonly List<string> Requests = new List<string>();
        public readonly List<byte> Numbers = new List<byte>();
        private readonly Func<string, string> answer;
        private byte[] last;

        public ScriptedChannel(Func<string, string> answer, byte lastNumber = 0)
        {
            this.answer = answer;
            last = new byte[HidConfigClient.ReportLength];
            last[0] = lastNumber;
        }

        public void SetFeature(byte[] payload)
        {
            string text = payload[1] == 'T' ? Encoding.ASCII.GetString(payload, 2, 61).TrimEnd('\0') : ((char)payload[1]).ToString();
            Requests.Add(text);
            Numbers.Add(payload[0]);
            last = new byte[HidConfigClient.ReportLength];
            last[0] = payload[0];
            last[1] = 1;
            string reply = answer(text) ?? "OK";
            // A data chunk is acknowledged with the offset it reaches.
            if (text == "D" && reply == "OK")
                reply += " " + (BitConverter.ToUInt32(payload, 2) + payload[6]);
            Encoding.ASCII.GetBytes(reply, 0, reply.Length, last, 2);
        }

        public byte[] GetFeature() { return (byte[])last.Clone(); }

        public void Dispose() { }
    }

    /// <summary>Tokens and HidTexts; FirmwarePackage and FirmwareUpdater; HidConfigClient; L.</summary>
    public class HidRuleTests
    {
        [Fact]
        public void TokensDecodeAndName()
        {
            Assert.Equal(new byte[] { 13, 10, 0x1B, 9, (byte)'<', (byte)'A' }, Tokens.Decode("<cr><LF><$1b><HT><A"));
            Assert.Equal(new byte[] { 0xC3, 0xA7 }, Tokens.Decode("ç"));
            Assert.Null(Tokens.Decode("a\tb"));
            Assert.Equal("<CR>", Tokens.TextOf(13));
            Assert.Equal("<Space>", Tokens.TextOf(32));
            Assert.Equal("<$3C>", Tokens.TextOf((byte)'<'));
            Assert.Equal("<DEL>", Tokens.TextOf(127));
            Assert.Equal("<$C8>", Tokens.TextOf(200));
            Assert.Equal("A", Tokens.TextOf((byte)'A'));
            Assert.Empty(Tokens.List(" , ,"));
            Assert.Equal(2, Tokens.List("<CAN>, NOREAD").Count);
            Assert.Null(Tokens.List("NOREAD,\u0001"));
        }

        [Fact]
        public void TextChecksNameTheSettingAtFault()
        {
            string key;
            Assert.Equal(HidTextProblem.None, HidTexts.Check("<STX>", "<CR><LF>", "<CAN>,NOREAD", out key));
            Assert.Null(key);
            Assert.Equal(HidTextProblem.TooLong, HidTexts.Check("", new string('a', 49), "", out key));
            Assert.Equal("TRM", key);
            Assert.Equal(HidTextProblem.NotAscii, HidTexts.Check("ç", "", "", out key));
            Assert.Equal("HDR", key);
            Assert.Equal(HidTextProblem.HeaderBytes, HidTexts.Check("<CR>ABCDEFGHIJKLMNOP", "", "", out key));
            Assert.Equal("HDR", key);
            Assert.Equal(HidTextProblem.None, HidTexts.Check("<CR>ABCDEFGHIJKLMNO", "", "", out key));
            Assert.Equal(HidTextProblem.TerminatorBytes, HidTexts.Check("", "123456789", "", out key));
            Assert.Equal("TRM", key);
            Assert.Equal(HidTextProblem.HeaderInTerminator, HidTexts.Check("<ETX>", "<CR><ETX>", "", out key));
        }

        private static byte[] Image(int size) => Enumerable.Range(0, size).Select(i => (byte)i).ToArray();

        [Fact]
        public void FirmwareFilesAreRefusedWhenBroken()
        {
            byte[] good = FirmwarePackage.Build("rs232-hid", "2.0.0", Image(100), new byte[64]);
            FirmwarePackage p = FirmwarePackage.Parse(good);
            Assert.Equal("rs232-hid", p.Product);
            Assert.Equal(Image(100), p.Image);

            string Refusal(byte[] file) => Assert.Throws<InvalidDataException>(() => FirmwarePackage.Parse(file)).Message;
            Assert.Equal("not a Midalin firmware file", Refusal(Encoding.ASCII.GetBytes(new string('x', 500))));
            Assert.Equal("not a Midalin firmware file", Refusal(Encoding.ASCII.GetBytes("FIDRAFW2 a b 1 c d\nx")));
            Assert.Equal("the file is incomplete", Refusal(good.Take(good.Length - 1).ToArray()));
            Assert.Equal("the file is incomplete", Refusal(good.Concat(new byte[1]).ToArray()));
            Assert.Equal("the file's first line is damaged", Refusal(Encoding.ASCII.GetBytes("FIDRAFW1 a b 1 00 00\nx")));
            byte[] damaged = (byte[])good.Clone();
            damaged[damaged.Length - 1] ^= 1;
            Assert.Equal("the file is damaged (checksum)", Refusal(damaged));
        }

        [Fact]
        public void FirmwareUploadAbortsUnlessTheDeviceEndedIt()
        {
            FirmwarePackage package = FirmwarePackage.Parse(FirmwarePackage.Build("rs232-hid", "2.0.0", Image(120), new byte[64]));

            // 120 bytes go as 56 + 56 + 8, each acknowledged with the offset reached.
            ScriptedChannel fine = new ScriptedChannel(t => "OK");
            List<int> progress = new List<int>();
            FirmwareUpdater.Upload(new HidConfigClient(fine), package, (done, total) => progress.Add(done));
            Assert.Equal(new[] { "FW BEGIN 120 2.0.0", "S", "S", "D", "D", "D", "FW END" }, fine.Requests);
            Assert.Equal(new[] { 56, 112, 120 }, progress);

            // A device that loses count is told to abort.
            ScriptedChannel lost = new ScriptedChannel(t => t == "D" ? "OK 3" : "OK");
            Assert.Equal("offset", Assert.Throws<HidCommandException>(() => FirmwareUpdater.Upload(new HidConfigClient(lost), package)).Code);
            Assert.Equal("FW ABORT", lost.Requests.Last());

            // A refused signature ends the update on the device's side: no ABORT follows.
            ScriptedChannel unsigned = new ScriptedChannel(t => t == "FW END" ? "ERR sig bad signature" : null);
            Assert.Equal("sig", Assert.Throws<HidCommandException>(() => FirmwareUpdater.Upload(new HidConfigClient(unsigned), package)).Code);
            Assert.Equal("FW END", unsigned.Requests.Last());
        }

        [Fact]
        public void ConfigClientNumbersRequestsAndReadsErrors()
        {
            ScriptedChannel channel = new ScriptedChannel(t => t == "BAD" ? "ERR value HDR too long" : t == "ODD" ? "NOPE at all" : "OK " + t, 254);
            HidConfigClient client = new HidConfigClient(channel);
            Assert.Equal("INFO", client.Command("INFO"));
            Assert.Equal("value", Assert.Throws<HidCommandException>(() => client.Command("BAD")).Code);
            Assert.Equal("NOPE", Assert.Throws<HidCommandException>(() => client.Command("ODD")).Code);
            // Numbers follow the device's last one and skip 0 when they wrap.
            Assert.Equal(new byte[] { 255, 1, 2 }, channel.Numbers);
            Assert.Throws<ArgumentException>(() => client.Command("TSET HDR=\u00e7"));
            Assert.Throws<ArgumentException>(() => client.Command(new string('A', 62)));

            Assert.Equal("timeout", Assert.Throws<HidCommandException>(() => new HidConfigClient(new MuteChannel()).Command("INFO", 300)).Code);
        }

        private sealed class MuteChannel : IHidChannel
        {
            public void SetFeature(byte[] payload) { }
            public byte[] GetFeature() { return new byte[HidConfigClient.ReportLength]; }
            public void Dispose() { }
        }

        [Fact]
        public void BothLanguagesHaveEveryText()
        {
            Assert.Equal(L.Keys("en").OrderBy(k => k), L.Keys("tr").OrderBy(k => k));
        }
    }
}

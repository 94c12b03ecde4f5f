/*
 * Drives the program's USB keyboard jobs against a StandIn whose hid line gives the port and the
 * settings it holds, then reads back what the device kept. Some tests run the program to its end
 * with --auto steps and a --shot. Others use Lab.WithProgram and press the panel's buttons,
 * waiting on OpenedPanel and Shows. Stored and Firmware are compared after each job, so the
 * asserts see what reached the device, not what the window showed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceStandIn;
using LanviLia.Core;
using Xunit;

namespace LanviLia.Tests
{
    /// <summary>The USB keyboard's jobs: settings, factory settings, the token field, the layout
    /// test, firmware; then language, About and the screenshot option.</summary>
    public class UsbJobTests
    {
        /// <summary>
        /// GetTempPath ends in a separator, so file names are appended directly.
        /// </summary>
        private static readonly string Tmp = Path.GetTempPath();

        /// <summary>The page of the keyboard opened with --open, once its settings are read.</summary>
        private static async Task<HidPanel> OpenedPanel(MainForm form)
        {
            HidPanel panel = null;
            // Polls the current tab until its DevicePage has a Usb panel that is not busy and
            // whose setting boxes have been filled.
            await Lab.Until(() =>
            {
                TabStrip.Tab tab = Lab.Get<TabStrip>(form, "tabs").Current;
                panel = tab == null ? null : ((DevicePage)tab.Page).Usb;
                return panel != null && !panel.Busy && Lab.Get<Dictionary<string, ComboBox>>(panel, "boxes").Count > 0;
            });
            return panel;
        }

        private static Task Shows(HidPanel panel, string note, string text, int timeoutMs = 15000)
        {
            // The whole label text is compared, so the expected text must match exactly.
            return Lab.Until(() => Lab.Get<Label>(panel, note).Text == text, timeoutMs);
        }

        [Fact]
        public void SettingsAreChangedAndSaved()
        {
            // The --auto steps run in order: BAUD is set to 9600, then saved. The --shot ends the
            // run once its delay has passed.
            using (StandIn devices = StandIn.Start("hid rs232-hid SN5201 port=51201 BAUD=19200 TERM=CRLF LAYOUT=TRQ HDR=<STX>"))
            {
                HidDevice k = devices.Hid[0];
                // expected copies Stored before the run and changes BAUD alone, so any other
                // change fails the test.
                Dictionary<string, string> expected = new Dictionary<string, string>(k.Stored) { ["BAUD"] = "9600" };
                Lab.Run("--sim", "--sim-hid", "51201", "--open", "SN5201", "--auto", "set:BAUD=9600", "--auto", "save",
                    "--shot", Tmp + "usb-set.png", "--shot-delay", "7000");
                // Both sides are sorted by key, because two dictionaries with equal content can
                // enumerate in different orders.
                Assert.Equal(expected.OrderBy(p => p.Key), k.Stored.OrderBy(p => p.Key));
            }
        }

        [Fact]
        public void FactorySettingsAndARefusalNamingTheSetting()
        {
            using (StandIn devices = StandIn.Start("hid usb-hid SN5202 port=51202 TERM=CUSTOM HDR=<STX> TRM=<ETX> IGN=NOREAD LAYOUT=TRQ SUFFIX=TAB"))
            {
                HidDevice k = devices.Hid[0];
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "51202", "--open", "SN5202" }, async (form, services) =>
                {
                    HidPanel panel = await OpenedPanel(form);
                    Lab.Get<Button>(panel, "defaults").PerformClick();
                    // The defaults button only fills the boxes, as its note says; save writes
                    // them.
                    await Shows(panel, "settingsNote", L.T("hid.defaults.shown"));
                    Lab.Get<Button>(panel, "save").PerformClick();
                    await Shows(panel, "settingsNote", L.T("hid.saved"));
                    return 0;
                });
                // Every key is written back with its factory value. The three text fields become
                // empty strings, and no key is removed.
                Assert.Equal(new Dictionary<string, string>
                {
                    ["TERM"] = "CR", ["SUFFIX"] = "ENTER", ["LAYOUT"] = "US", ["ENC"] = "AUTO", ["SPEED"] = "NORMAL",
                    ["HDR"] = "", ["TRM"] = "", ["IGN"] = "",
                }.OrderBy(p => p.Key), k.Stored.OrderBy(p => p.Key));

                // The panel checks texts as the device does, so no value it lets through is
                // refused: the device's refusal is shown on HidSettings.Save itself.
                k.Stored["SUFFIX"] = "TAB";
                // before is taken after SUFFIX is set back, so any write made by the failing save
                // shows as a difference.
                Dictionary<string, string> before = new Dictionary<string, string>(k.Stored);
                // HDR and SUFFIX hold values the device takes and TRM holds one it refuses. The
                // assert after the block shows that nothing was stored, HDR included.
                List<HidSetting> chosen = new List<HidSetting>
                {
                    new HidSetting { Key = "HDR", Value = "<STX>" },
                    new HidSetting { Key = "TRM", Value = "123456789" },
                    new HidSetting { Key = "SUFFIX", Value = "NONE", Choices = new List<string>() },
                };
                // The client opens port 51202 directly, so the values reach the device without the
                // panel's checks.
                using (HidConfigClient client = new HidConfigClient(new SimHidBus(51202).Open("sim:51202")))
                {
                    HidCommandException refused = Assert.Throws<HidCommandException>(() => HidSettings.Save(client, chosen));
                    Assert.Equal("value", refused.Code);
                    Assert.Equal("TRM", refused.Key);
                }
                Assert.Equal(before.OrderBy(p => p.Key), k.Stored.OrderBy(p => p.Key));
            }
        }

        [Fact]
        public void TokenFieldAndItsTableWriteTheTexts()
        {
            using (StandIn devices = StandIn.Start("hid usb-hid SN5203 port=51203 TERM=CRLF HDR=<STX> TRM=<ETX>"))
            {
                HidDevice k = devices.Hid[0];
                // TERM=CUSTOM opens the text fields. table:TRM:13,10 adds two codes, so TRM goes
                // from <ETX> to <ETX><CR><LF>. type:HDR:AB{BS}C types A, B, a backspace and C, so
                // HDR goes from <STX> to <STX>AC.
                Lab.Run("--sim", "--sim-hid", "51203", "--open", "SN5203", "--auto", "set:TERM=CUSTOM",
                    "--auto", "table:TRM:13,10", "--auto", "type:HDR:AB{BS}C", "--auto", "save",
                    "--shot", Tmp + "usb-tokens.png", "--shot-delay", "8000");
                Assert.Equal("CUSTOM", k.Stored["TERM"]);
                Assert.Equal("<STX>AC", k.Stored["HDR"]);
                Assert.Equal("<ETX><CR><LF>", k.Stored["TRM"]);
            }
        }

        [Fact]
        public void LayoutTestFindsThisComputersLayout()
        {
            using (StandIn devices = StandIn.Start("hid rs232-hid SN5204 port=51204 LAYOUT=TRQ"))
            {
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "51204", "--open", "SN5204" }, async (form, services) =>
                {
                    HidPanel panel = await OpenedPanel(form);
                    form.Activate();
                    Lab.Get<Button>(panel, "testStart").PerformClick();
                    // Xvfb's layout is US: the third line comes out right and US is chosen.
                    await Shows(panel, "testNote", L.T("hid.layouttest.found", L.Value("LAYOUT", "US")), 20000);
                    // The LAYOUT box must then hold the same value the note named.
                    Assert.Equal(L.Value("LAYOUT", "US"), Lab.Get<Dictionary<string, ComboBox>>(panel, "boxes")["LAYOUT"].SelectedItem.ToString());
                    return 0;
                });
            }
        }

        /// <summary>
        /// 300 bytes, byte i being i*7 cut to 8 bits: i=37 gives 259, which wraps to 3.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

        [Fact]
        public void FirmwareIsInstalledOverUsb()
        {
            using (StandIn devices = StandIn.Start("hid rs232-hid SN5205 port=51205 fw=2.1.0"))
            {
                string file = Tmp + "usb-2.2.0.fidrafw";
                // StandIn.Sign makes a package for rs232-hid at 2.2.0; success is read from the
                // device's Firmware after the run.
                File.WriteAllBytes(file, StandIn.Sign("rs232-hid", "2.2.0", Image));
                Lab.Run("--sim", "--sim-hid", "51205", "--open", "SN5205", "--auto", "fw:" + file,
                    "--shot", Tmp + "usb-fw.png", "--shot-delay", "6000");
                Assert.Equal("2.2.0", devices.Hid[0].Firmware);
            }
        }

        [Fact]
        public void FirmwareFilesAreRefused()
        {
            using (StandIn devices = StandIn.Start("hid rs232-hid SN5206 port=51206 fw=2.1.0"))
            {
                // Three files that must be refused: one not made by StandIn.Sign, one signed for
                // usb-hid, and one signed for rs232-hid but altered.
                string unsigned = Tmp + "usb-unsigned.fidrafw", other = Tmp + "usb-other.fidrafw", damaged = Tmp + "usb-damaged.fidrafw";
                File.WriteAllBytes(unsigned, FirmwarePackage.Build("rs232-hid", "2.2.0", Image, new byte[64]));
                File.WriteAllBytes(other, StandIn.Sign("usb-hid", "2.2.0", Image));
                byte[] bytes = StandIn.Sign("rs232-hid", "2.2.0", Image);
                // Flipping the lowest bit of the last byte is enough to be reported as a checksum
                // failure.
                bytes[bytes.Length - 1] ^= 1;
                File.WriteAllBytes(damaged, bytes);
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "51206", "--open", "SN5206" }, async (form, services) =>
                {
                    HidPanel panel = await OpenedPanel(form);
                    panel.InstallFirmware(unsigned, false);
                    await Shows(panel, "firmwareNote", L.T("hid.fw.err.sig"));
                    // The panel stays Busy after the first refusal, so the next install waits
                    // until it is idle.
                    await Lab.Until(() => !panel.Busy);
                    panel.InstallFirmware(other, false);
                    // The note names the file's product first and the keyboard's second.
                    await Shows(panel, "firmwareNote", L.T("hid.fw.wrongproduct", "Midalin USB-HID", "Midalin RS232-HID"));
                    panel.InstallFirmware(damaged, false);
                    await Shows(panel, "firmwareNote", L.T("hid.fw.bad", "the file is damaged (checksum)"));
                    return 0;
                });
                // None of the three files changed the firmware.
                Assert.Equal("2.1.0", devices.Hid[0].Firmware);
            }
        }

        [Fact]
        public void TurkishTextsAndAbout()
        {
            using (StandIn devices = StandIn.Start("hid rs232-hid SN5207 port=51207"))
            {
                string about = Lab.WithProgram(new[] { "--sim", "--sim-hid", "51207", "--lang", "tr" }, async (form, services) =>
                {
                    Assert.Equal("tr", L.Language);
                    Assert.Equal("Tara", Lab.Get<Button>(form, "scan").Text);
                    Assert.Equal(L.T("list.scan"), Lab.Get<Button>(form, "scan").Text);
                    // MoreMenu is not public, so reflection calls it to get the menu that holds
                    // the About item.
                    ContextMenuStrip menu = (ContextMenuStrip)typeof(MainForm).GetMethod("MoreMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    ToolStripItem item = menu.Items.Cast<ToolStripItem>().First(i => i.Text == L.T("menu.about"));
                    string shown = null;
                    // Started before the click, since the click does not return while the box is
                    // open. The task waits a second, then on the form's thread reads the box's
                    // text and closes it, which lets the click return.
                    Task read = Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        form.Invoke((Action)(() =>
                        {
                            // The box is taken to be the first open form other than the main one.
                            Form box = Application.OpenForms.Cast<Form>().First(f => f != form);
                            // Mono's message box paints its text: read it from the box's own fields.
                            shown = string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
                            box.Close();
                        }));
                    });
                    item.PerformClick();
                    await read;
                    return shown;
                });
                L.Use("en");
                // The About text must carry the assembly version cut to three parts, for example
                // 1.2.3 from 1.2.3.0.
                Assert.Contains("LanviLia " + typeof(MainForm).Assembly.GetName().Version.ToString(3), about);
            }
        }

        [Fact]
        public void ScreenshotEndsTheRun()
        {
            string file = Tmp + "usb-shot.png";
            // The file is deleted first so the Bitmap below can only open a shot written by this
            // run.
            File.Delete(file);
            Lab.Run("--sim", "--sim-hid", "51208", "--shot", file, "--shot-delay", "500");
            using (Bitmap shot = new Bitmap(file))
            {
                Assert.Equal(ImageFormat.Png, shot.RawFormat);
                // The shot is the window at 1180 by 740 scaled through Theme.S, not the whole
                // screen.
                Assert.Equal(new Size(Theme.S(1180), Theme.S(740)), shot.Size);
            }
        }
    }
}

/*
 * Drives the whole program against a DeviceStandIn.StandIn started from one device line per text
 * line. Each test hands Lab.WithProgram a command line and an async body that receives the main
 * form and its services. The body polls the window or the services with Lab.Until and Settle until
 * the expected state shows, then asserts. A net line gives a device's kind, serial, MAC and
 * address settings. A hid line gives a port that the --sim-hid argument must list, so one serial
 * can be seen on both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanviLia.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LanviLia.Tests
{
    /// <summary>The network jobs through the program as it joins itself, against the device
    /// stand-in: discovery and the list, each kind of device page, Change IP, the address check
    /// and the web interface with its login.</summary>
    public class NetworkJobTests
    {
        /// <summary>
        /// Returns the quad packed as Ip4.TryParse packs it, first octet in the top byte. The parse
        /// result is ignored, so every caller here passes a valid quad.
        /// </summary>
        private static uint Ip(string text) { Ip4.TryParse(text, out uint ip); return ip; }

        /// <summary>Waits for the window to settle on what a test wants, then asserts it, so a
        /// failure shows what the window did show.</summary>
        private static async Task Settle(string[] want, Func<string[]> shown, int timeoutMs = 15000)
        {
            try { await Lab.Until(() => shown().SequenceEqual(want), timeoutMs); }
            catch (TimeoutException) { }
            // shown is read once more after the wait, so a window that settled just as the wait
            // ended still passes, and one that never settled fails with its last state.
            Assert.Equal(want, shown());
        }

        /// <summary>
        /// Returns the one control the tab's body panel hosts, or null while the page holds nothing
        /// yet; the tests tell the page kind from this control.
        /// </summary>
        private static Control Body(TabStrip.Tab tab)
        {
            Panel body = Lab.Get<Panel>(tab.Page, "body");
            return body.Controls.Count > 0 ? body.Controls[0] : null;
        }

        /// <summary>
        /// SN5103 appears both as a net line and on hid port 52103, SN5102 only on hid port 52102,
        /// and --open SN5101 asks for one tab before the list fills.
        /// </summary>
        [Fact]
        public void DiscoveryListsDevicesMergesUsbAndForgetsThemWhenGone()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "net eth SN5101 mac=02A1D0005101 ip=192.168.3.150/24 gw=192.168.3.1 web=1 http=18211 set=1\n"
                + "net eth-hid SN5103 mac=02A1D0005103 ip=192.168.3.153/24 web=0 set=0\n"
                + "hid eth-hid SN5103 port=52103\n"
                + "hid usb-hid SN5102 port=52102\n"))
            {
                // --sim-hid lists both hid ports so the program reads them; the body's true is
                // only the value WithProgram hands back.
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "52102,52103", "--open", "SN5101" }, async (form, services) =>
                {
                    DeviceList list = Lab.Get<DeviceList>(form, "list");
                    Label footer = Lab.Get<Label>(form, "footer");
                    TabStrip tabs = Lab.Get<TabStrip>(form, "tabs");
                    // One row a device, by product name: the network and USB sightings of SN5103 are one.
                    await Settle(new[]
                    {
                        "Midalin ETH-HID SN5103 | 192.168.3.153/24 | USB",
                        "Midalin ETH-NET SN5101 | 192.168.3.150/24",
                        "Midalin USB-HID SN5102 | USB",
                    }, () => list.Items.Cast<MidalinDevice>().Select(d => d.Title
                        + (d.OnNetwork ? " | " + DeviceList.AddressLine(d) : "") + (d.OnUsb ? " | USB" : "")).ToArray());
                    // Three rows for four sightings prove the merge.
                    Assert.Equal(L.T("list.count", 3), footer.Text);
                    // The single tab is the one --open asked for.
                    await Lab.Until(() => tabs.Tabs.Count == 1);

                    // The StandIn is disposed inside the run, so the program keeps running while
                    // its devices vanish and the test can watch the rows go.
                    devices.Dispose();
                    // USB goes on the next poll; the network after a few scans without an answer.
                    await Lab.Until(() => list.Items.Count == 0, 25000);
                    // With no devices the footer is emptied rather than showing a count of zero.
                    Assert.Equal("", footer.Text);
                    // The opened tab outlives its device: it stays under its serial and its body
                    // says the device is gone.
                    Assert.Equal("SN5101", tabs.Tabs[0].Key);
                    Assert.Contains(L.T("dev.gone"), Lab.Texts(Body(tabs.Tabs[0])));
                    return true;
                });
            }
        }

        /// <summary>
        /// Seven tabs, one per kind of page. SN5209 exists only through --sim-console, and SN5205
        /// uses dhcp and has no address. SN5204's address lies outside the 192.168.3.x block the
        /// others share, and SN5207 has web=0 and is also on hid port 52207.
        /// </summary>
        [Fact]
        public void EachKindOfDeviceOpensItsPage()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "net eth SN5201 mac=02A1D0005201 ip=192.168.3.160/24 web=1 http=18221 set=1\n"
                + "net usb SN5204 mac=02A1D0005204 ip=10.0.7.20/24 gw=10.0.7.1 web=1 http=18224 set=1\n"
                + "net eth SN5205 mac=02A1D0005205 dhcp web=1 http=18225 set=1\n"
                + "net eth-hid SN5207 mac=02A1D0005207 ip=192.168.3.167/24 web=0 set=0\n"
                + "hid eth-hid SN5207 port=52207\n"
                + "hid rs232-hid SN5202 port=52202\n"
                + "hid eth-hid SN5203 port=52203\n"))
            {
                // The tabs open in the order of these --open flags, which is the order Settle
                // expects below.
                string[] serials = { "SN5201", "SN5202", "SN5203", "SN5209", "SN5204", "SN5205", "SN5207" };
                string[] args = new[] { "--sim", "--sim-hid", "52202,52203,52207", "--sim-console", "eth:SN5209:1.0" }
                    .Concat(serials.SelectMany(s => new[] { "--open", s })).ToArray();
                Lab.WithProgram(args, async (form, services) =>
                {
                    TabStrip tabs = Lab.Get<TabStrip>(form, "tabs");
                    // Names a tab by its body's type. A HidPanel adds whether it was built with
                    // settings or for firmware only. Other panels add the first of three keys
                    // whose text they show.
                    string Kind(Control body)
                    {
                        // SN5202, an rs232-hid seen only over USB, gets the settings view; SN5203,
                        // an eth-hid seen only over USB, gets the firmware one.
                        if (body is HidPanel) return "HidPanel " + (Lab.Get<bool>(body, "withSettings") ? "settings" : "firmware");
                        string texts = body == null ? "" : Lab.Texts(body);
                        // The no-address page reuses the other block's title, so its text goes first.
                        string said = new[] { "dev.noaddress.text", "dev.otherblock.title", "dev.closed.title" }
                            .FirstOrDefault(k => texts.Contains(L.T(k)));
                        // A missing body reads as none, so a tab still loading makes Settle wait
                        // or fail instead of throwing.
                        return (body == null ? "none" : body.GetType().Name) + (said == null ? "" : " " + said);
                    }
                    await Settle(new[]
                    {
                        "SN5201 WebPanel",
                        "SN5202 HidPanel settings",
                        "SN5203 HidPanel firmware",
                        "SN5209 ServicePortPanel",
                        "SN5204 MessagePanel dev.otherblock.title",
                        "SN5205 MessagePanel dev.noaddress.text",
                        "SN5207 MessagePanel dev.closed.title",
                    }, () => tabs.Tabs.Select(t => t.Key + " " + Kind(Body(t))).ToArray());
                    // A keyboard on the network with its web closed still offers its firmware over USB.
                    tabs.Select(tabs.Find("SN5207"));
                    // The button is looked up on the tab's page, not in its body, because SN5207's
                    // body is a MessagePanel.
                    Assert.True(Lab.Get<Button>(tabs.Current.Page, "firmwareButton").Visible);
                    return true;
                });
            }
        }

        /// <summary>
        /// The taken line makes .77 answer as held by something else. The four net lines become
        /// devices.Net in line order.
        /// </summary>
        [Fact]
        public void ChangeIpSetsAFreeAddressOrSaysWhyNot()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "taken 192.168.3.77\n"
                + "net eth SN5301 mac=02A1D0005301 ip=192.168.3.170/24 gw=192.168.3.1 dns=192.168.3.1 set=1\n"
                + "net rs232 SN5302 mac=02A1D0005302 ip=192.168.3.171/24 gw=192.168.3.1 set=1 pw=Own-5302\n"
                + "net eth SN5303 mac=02A1D0005303 ip=192.168.3.172/24 set=0\n"
                + "net eth SN5304 mac=02A1D0005304 ip=192.168.3.173/24 set=1\n"))
            {
                // Net keeps line order, so free, own, shut and since are SN5301 to SN5304.
                DeviceStandIn.NetDevice free = devices.Net[0], own = devices.Net[1], shut = devices.Net[2], since = devices.Net[3];
                // The dialog as the user drives it: typed, checked, sent, confirmed.
                Lab.Run("--sim", "--sim-hid", "52301", "--ip-dialog", "SN5301", "--ip-set", "192.168.3.131",
                    "--shot", "/tmp/lanvilia-t1-ip.png", "--shot-delay", "9000");
                // The first run goes through the dialog's --ip-set path and must leave SN5301 at
                // .131 as a fixed address.
                Assert.Equal(Ip("192.168.3.131"), free.Ip);
                Assert.False(free.Dhcp);

                // A second run drives the dialog and the scanner directly; the three SetIpAsync
                // results come back in call order for the asserts after the run.
                SetIpOutcome[] outcomes = Lab.WithProgram(new[] { "--sim", "--sim-hid", "52301" }, async (form, services) =>
                {
                    // The dialog takes SN5304 from the registry, so the test first waits until all
                    // four network devices are in it.
                    await Lab.Until(() => services.Registry.Snapshot().Count(d => d.OnNetwork) == 4);
                    // Listed with its initial password, given its own since: refused, then sent as typed.
                    since.Password = "Own-5304";
                    using (IpDialog dialog = new IpDialog(services, services.Registry.Find("SN5304")))
                    {
                        dialog.Show(form);
                        dialog.TypeAndApply("192.168.3.132");
                        // The first apply uses the password the device was listed with, and the
                        // note must show the auth refusal.
                        await Lab.Until(() => Lab.Get<Label>(dialog, "note").Text == L.T("ip.res.auth"), 20000);
                        Lab.Get<TextBox>(dialog, "password").Text = "Own-5304";
                        dialog.TypeAndApply("192.168.3.132");
                        // The second apply uses the password typed into the box; the wait ends
                        // once an Outcome exists, and SN5304's address is checked after the run.
                        await Lab.Until(() => dialog.Outcome != null, 20000);
                    }
                    // A /24 fixed address for the two sends that must be refused: SN5302 has a
                    // password of its own and SN5303 has set=0.
                    NetSettings elsewhere = new NetSettings { Ip = Ip("192.168.3.181"), Mask = 0xFFFFFF00u };
                    return new[]
                    {
                        await services.Scanner.SetIpAsync(free.Mac, "fpass", new NetSettings { Dhcp = true }, 15000),
                        await services.Scanner.SetIpAsync(own.Mac, "fpass", elsewhere, 15000),
                        await services.Scanner.SetIpAsync(shut.Mac, "fpass", elsewhere, 15000),
                    };
                });
                // DHCP on SN5301 succeeds, SN5302 refuses the shared password, and SN5303 refuses
                // because changes are closed.
                Assert.Equal(new[] { SetIpResult.Ok, SetIpResult.WrongPassword, SetIpResult.Closed }, outcomes.Select(o => o.Result).ToArray());
                // The DHCP switch must also come back Confirmed, and the two refused devices keep
                // their old addresses.
                Assert.True(outcomes[0].Confirmed);
                Assert.True(free.Dhcp);
                Assert.Equal(Ip("192.168.3.171"), own.Ip);
                Assert.Equal(Ip("192.168.3.172"), shut.Ip);
                Assert.Equal(Ip("192.168.3.132"), since.Ip);
            }
        }

        [Fact]
        public void AddressCheckNamesWhoHoldsAnAddressAndSuggestFindsFreeOnes()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "net eth SN5401 mac=02A1D0005401 ip=192.168.3.100/24 set=1\n"
                + "net eth SN5402 mac=02A1D0005402 ip=192.168.3.190/24 set=1\n"))
            {
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "52401" }, async (form, services) =>
                {
                    // The checks take both the NIC list and a registry snapshot, so both must be
                    // filled first.
                    await Lab.Until(() => services.Registry.Snapshot().Count == 2 && services.Nics.Count > 0);
                    // The test expects exactly one local interface, at .1 on the devices' /24.
                    LocalNic nic = services.Nics.Single(n => n.Ip == Ip("192.168.3.1"));
                    List<MidalinDevice> devs = services.Registry.Snapshot();
                    string mac = devs.Single(d => d.Serial == "SN5402").Mac; // the device being changed
                    // Every check passes SN5402's MAC as the device being changed, so its own
                    // address .190 counts as free.
                    Task<AddressVerdict> Check(string ip) => AddressCheck.CheckAsync(Ip(ip), mac, services.Nics, devs, services.Arp, true);
                    Task<AddressVerdict>[] checks =
                        { Check("192.168.3.1"), Check("192.168.3.77"), Check("192.168.3.100"), Check("10.9.9.9"), Check("192.168.3.191"), Check("192.168.3.190") };
                    // Both suggestions search the NIC's /24 from a start address; from .102, which
                    // nobody holds, the answer is .102 itself.
                    Task<uint> first = AddressCheck.SuggestAsync(nic, Ip("192.168.3.100"), mac, devs, services.Arp, 24);
                    Task<uint> next = AddressCheck.SuggestAsync(nic, Ip("192.168.3.102"), mac, devs, services.Arp, 24);
                    AddressVerdict[] v = await Task.WhenAll(checks);

                    Assert.Equal(new[] { AddressState.ThisComputer, AddressState.InUse, AddressState.OtherMidalin,
                        AddressState.NotCheckable, AddressState.Free, AddressState.Free }, v.Select(x => x.State).ToArray());
                    // The other computer is named by its hardware address, as the kernel learnt it.
                    string arp = File.ReadAllLines("/proc/net/arp").First(l => l.StartsWith("192.168.3.77 "));
                    // Field 3 of a /proc/net/arp row is the hardware address; uppercased, it must
                    // equal the owner the check reported.
                    Assert.Equal(arp.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].ToUpperInvariant(), v[1].Owner);
                    Assert.Equal("Midalin ETH-NET SN5401", v[2].Owner);
                    // .100 is the other device's: the block's first candidate is the next one.
                    Assert.Equal(Ip("192.168.3.101"), await first);
                    Assert.Equal(Ip("192.168.3.102"), await next);
                    return true;
                });
            }
        }

        /// <summary>
        /// SN5501 must log in with the initial password and SN5502 with the one --login gives.
        /// SN5503's web port is moved, so its page must show the failure note.
        /// </summary>
        [Fact]
        public void WebPageLogsInWithTheInitialOrTheGivenPassword()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "net eth SN5501 mac=02A1D0005501 ip=192.168.3.200/24 web=1 http=18251 set=1\n"
                + "net rs232 SN5502 mac=02A1D0005502 ip=192.168.3.201/24 web=1 http=18252 set=1 pw=Own-5502\n"
                + "net eth SN5503 mac=02A1D0005503 ip=192.168.3.202/24 web=1 http=18253 set=1\n"))
            {
                // Its web address now names a port where nothing listens.
                devices.Net[2].HttpPort = 18259;
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "52501", "--login", "fadmin:Own-5502",
                    "--open", "SN5501", "--open", "SN5502", "--open", "SN5503" }, async (form, services) =>
                {
                    TabStrip tabs = Lab.Get<TabStrip>(form, "tabs");
                    // Describes a tab either as a failure note, when its WebPanel has one, or else
                    // by whether the page text contains the tab's serial.
                    string Shown(TabStrip.Tab t)
                    {
                        WebPanel web = Body(t) as WebPanel;
                        if (web == null) return t.Key + " no web panel";
                        Control note = Lab.Get<Control>(web, "note");
                        if (note != null) return t.Key + " note " + Lab.Texts(note).Contains(L.T("web.failed.title"));
                        WebView2 view = Lab.Get<WebView2>(web, "view");
                        return t.Key + " page " + Lab.Get<string>(view.CoreWebView2, "PageText").Contains(t.Key);
                    }
                    await Settle(new[] { "SN5501 page True", "SN5502 page True", "SN5503 note True" },
                        () => tabs.Tabs.Select(Shown).ToArray(), 20000);
                    // No login dialog may be left open, since both logins succeeded without
                    // asking.
                    Assert.Empty(Application.OpenForms.OfType<LoginDialog>());
                    return true;
                });
            }
        }

        /// <summary>
        /// SN5602 has its own password, and --login supplies a wrong one, so the login dialog must
        /// come back saying the login was wrong.
        /// </summary>
        [Fact]
        public void WrongLoginAsksAgainSayingSo()
        {
            using (DeviceStandIn.StandIn devices = DeviceStandIn.StandIn.Start(
                "net rs232 SN5602 mac=02A1D0005602 ip=192.168.3.211/24 web=1 http=18262 set=1 pw=Own-5602\n"))
            {
                Lab.WithProgram(new[] { "--sim", "--sim-hid", "52601", "--login", "fadmin:WRONG", "--open", "SN5602" }, async (form, services) =>
                {
                    Func<LoginDialog> again = () => Application.OpenForms.OfType<LoginDialog>()
                        .FirstOrDefault(d => Lab.Texts(d).Contains(L.T("login.wrong")));
                    await Lab.Until(() => again() != null, 20000);
                    // Cancelling that dialog must close it and leave no login dialog open at all.
                    again().DialogResult = DialogResult.Cancel;
                    await Lab.Until(() => !Application.OpenForms.OfType<LoginDialog>().Any());
                    return true;
                });
            }
        }
    }
}

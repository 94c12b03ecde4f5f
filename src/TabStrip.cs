/*
 * Draws a row of closable tabs that each own a page, and provides two kinds of page: a message
 * page and a page for one device. TabStrip keeps its tabs in a list and lays them out on every
 * paint. The rectangles from the latest layout are also used for mouse hit testing. Selecting or
 * closing a tab raises Selected or Closed, so the owner can swap pages. DevicePage reduces a
 * device's state to a mode string, rebuilds its body only when that string changes, and its header
 * buttons act on whichever device the last Update supplied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace LanviLia
{
    /// <summary>
    /// Tab strip: the open page is a white paper tab (red top edge), every tab has an X to close,
    /// the tab under the mouse is shaded. Tabs squeeze as more of them open.
    /// </summary>
    internal sealed class TabStrip : Control
    {
        /// <summary>
        /// Bounds and Cross are set by Arrange on each paint, so until the strip first paints they
        /// stay empty and mouse clicks miss the tab.
        /// </summary>
        public sealed class Tab
        {
            public string Key;
            public string Title;
            public Control Page;
            internal Rectangle Bounds;
            internal Rectangle Cross;
        }

        /// <summary>
        /// Tabs in display order, left to right.
        /// </summary>
        private readonly List<Tab> tabs = new List<Tab>();
        /// <summary>
        /// Tab under the mouse, or null; hotCross says whether the mouse is over that tab's close
        /// box. Both only affect painting.
        /// </summary>
        private Tab hot;
        private bool hotCross;

        public TabStrip()
        {
            // Owner-drawn and double-buffered, and repainted whole on resize because tab widths
            // depend on Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(34);
            BackColor = Theme.Paper;
        }

        public IList<Tab> Tabs => tabs;
        public Tab Current { get; private set; }

        public event Action<Tab> Selected;
        public event Action<Tab> Closed;

        /// <summary>
        /// Returns the first tab with that key, or null; Add does not check that keys are unique.
        /// </summary>
        public Tab Find(string key) => tabs.FirstOrDefault(t => t.Key == key);

        /// <summary>
        /// The new tab goes to the right end and becomes current at once, so Selected fires before
        /// Add returns.
        /// </summary>
        public Tab Add(string key, string title, Control page)
        {
            Tab t = new Tab { Key = key, Title = title, Page = page };
            tabs.Add(t);
            Select(t);
            return t;
        }

        /// <summary>
        /// There is no check here, so reselecting the current tab or passing null still raises
        /// Selected.
        /// </summary>
        public void Select(Tab tab)
        {
            Current = tab;
            Invalidate();
            Selected?.Invoke(tab);
        }

        /// <summary>
        /// Unknown tabs are ignored. Closed fires after removal and before a new tab is picked. If
        /// the closed tab was current, the tab now at its index takes over, or else the new last
        /// tab: closing index 2 of three tabs leaves two, and Min(2, 1) selects index 1. Closing
        /// the only tab selects null.
        /// </summary>
        public void Close(Tab tab)
        {
            int i = tabs.IndexOf(tab);
            if (i < 0) return;
            tabs.RemoveAt(i);
            Closed?.Invoke(tab);
            if (Current == tab)
                Select(tabs.Count == 0 ? null : tabs[Math.Min(i, tabs.Count - 1)]);
            else
                Invalidate();
        }

        public void Retitle(Tab tab, string title)
        {
            // Skips the repaint when the title is unchanged.
            if (tab.Title == title) return;
            tab.Title = title;
            Invalidate();
        }

        /// <summary>
        /// Splits the width evenly, clamped per tab. Reading the sizes as the literal numbers:
        /// Width 808 with 4 tabs gives (808 - 8) / 4 = 200. With 20 tabs it gives 40, which is
        /// raised to 70, so later tabs run past the right edge out of view.
        /// </summary>
        private void Arrange()
        {
            if (tabs.Count == 0) return;
            int width = Math.Max(Theme.S(70), Math.Min(Theme.S(230), (Width - Theme.S(8)) / tabs.Count));
            int x = Theme.S(6);
            foreach (Tab t in tabs)
            {
                // Each tab is 2 narrower than its step, leaving a gap, and runs from 4 below the
                // top to the bottom edge.
                t.Bounds = new Rectangle(x, Theme.S(4), width - Theme.S(2), Height - Theme.S(4));
                // The close box is an 18 square whose right side sits 6 in from the tab's right
                // edge (24 - 18), centred vertically.
                t.Cross = new Rectangle(t.Bounds.Right - Theme.S(24), t.Bounds.Y + (t.Bounds.Height - Theme.S(18)) / 2, Theme.S(18), Theme.S(18));
                x += width;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Layout is recomputed before drawing, so Bounds match the current Width and tab count
            // for painting and for the next hit test.
            Arrange();
            using (Pen line = new Pen(Theme.Line))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);

            foreach (Tab t in tabs)
            {
                bool current = t == Current;
                if (current)
                {
                    using (SolidBrush paper = new SolidBrush(Color.White)) g.FillRectangle(paper, t.Bounds);
                    // The border is open at the bottom, and the white fill reaches the last row,
                    // covering the baseline, so the current tab joins the page below.
                    using (Pen border = new Pen(Theme.Line))
                        g.DrawLines(border, new[] { new Point(t.Bounds.X, t.Bounds.Bottom), new Point(t.Bounds.X, t.Bounds.Y), new Point(t.Bounds.Right, t.Bounds.Y), new Point(t.Bounds.Right, t.Bounds.Bottom) });
                    // One wider than Bounds because the fill stops short of the right border line,
                    // which is drawn at Bounds.Right.
                    using (SolidBrush red = new SolidBrush(Theme.Red))
                        g.FillRectangle(red, t.Bounds.X, t.Bounds.Y, t.Bounds.Width + 1, Theme.S(2));
                }
                else if (t == hot)
                {
                    using (SolidBrush soft = new SolidBrush(Theme.Selected)) g.FillRectangle(soft, t.Bounds);
                }

                // The text starts 10 in and ends 26 short of the right edge, left of the close
                // box, so long titles end in an ellipsis instead of running under the X.
                Rectangle text = new Rectangle(t.Bounds.X + Theme.S(10), t.Bounds.Y, t.Bounds.Width - Theme.S(36), t.Bounds.Height);
                TextRenderer.DrawText(g, t.Title, current ? Theme.Bold : Theme.Ui, text, current ? Theme.Graphite : Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

                // hotCross only counts for the tab that is hot, so a value left over after the
                // mouse leaves draws nothing.
                bool overCross = t == hot && hotCross;
                if (overCross)
                    using (SolidBrush disc = new SolidBrush(Theme.Line)) g.FillRectangle(disc, t.Cross);
                using (Pen x = new Pen(overCross ? Theme.Red : Theme.Muted, Math.Max(1.4f, Theme.Scale * 1.3f)))
                {
                    // Antialiasing is turned on only for the X and then restored, so the tab
                    // rectangles keep hard edges.
                    SmoothingMode old = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // The X is drawn inset by m inside the close box.
                    int m = Theme.S(5);
                    g.DrawLine(x, t.Cross.X + m, t.Cross.Y + m, t.Cross.Right - m, t.Cross.Bottom - m);
                    g.DrawLine(x, t.Cross.Right - m, t.Cross.Y + m, t.Cross.X + m, t.Cross.Bottom - m);
                    g.SmoothingMode = old;
                }
            }
        }

        /// <summary>
        /// Returns the first tab whose last painted Bounds contain the point, or null over empty
        /// strip.
        /// </summary>
        private Tab At(Point p) => tabs.FirstOrDefault(t => t.Bounds.Contains(p));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Tab t = At(e.Location);
            bool cross = t != null && t.Cross.Contains(e.Location);
            // Repaints only when the hovered tab or the close-box state changes.
            if (t == hot && cross == hotCross) return;
            hot = t;
            hotCross = cross;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hot = null;
            Invalidate();
        }

        /// <summary>
        /// A middle click anywhere on a tab closes it, as does a left click on its X. Other left
        /// clicks select the tab unless it is already current, and other buttons do nothing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Tab t = At(e.Location);
            if (t == null) return;
            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && t.Cross.Contains(e.Location)))
                Close(t);
            else if (e.Button == MouseButtons.Left && t != Current)
                Select(t);
        }
    }

    /// <summary>A page that says something and may offer actions.</summary>
    internal sealed class MessagePanel : Panel
    {
        /// <summary>
        /// Stacks an optional heading, wrapped body text and a row of buttons top-down at a fixed
        /// inset; AutoScroll lets the panel scroll when the stack outgrows it.
        /// </summary>
        public MessagePanel(string title, string text, params Button[] buttons)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            AutoScroll = true;

            FlowLayoutPanel stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(Theme.S(36), Theme.S(32)), BackColor = Color.White
            };
            // A null or empty title leaves out the heading.
            if (!string.IsNullOrEmpty(title))
            {
                Label heading = Theme.Label(title, Theme.Title, Theme.Graphite);
                heading.Margin = new Padding(0, 0, 0, Theme.S(10));
                stack.Controls.Add(heading);
            }
            Label body = Theme.Label(text);
            // Height 0 leaves the height free, so the text wraps at this width and the label grows
            // downward.
            body.MaximumSize = new Size(Theme.S(560), 0);
            body.Margin = new Padding(0, 0, 0, Theme.S(16));
            stack.Controls.Add(body);
            // Buttons go in one auto-sized row under the body; with none, no row is added.
            if (buttons.Length > 0)
            {
                FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White, Margin = new Padding(0) };
                actions.Controls.AddRange(buttons);
                stack.Controls.Add(actions);
            }
            Controls.Add(stack);
        }
    }

    /// <summary>A page about one device: what it is, its web UI, and the means to act.</summary>
    internal sealed class DevicePage : Panel
    {
        /// <summary>
        /// services is passed on to each HidPanel; changeIp receives the device when an IP-change
        /// button is clicked.
        /// </summary>
        private readonly AppServices services;
        private readonly Action<LanviLia.Core.MidalinDevice> changeIp;
        private readonly Label title, facts;
        private readonly FlowLayoutPanel actions;
        private readonly Panel body;
        private readonly Button ipButton, browserButton, reloadButton, firmwareButton;
        /// <summary>
        /// Device from the latest non-null Update. mode holds the last mode string and starts
        /// empty, so the first Update always builds a body.
        /// </summary>
        private LanviLia.Core.MidalinDevice device;
        private string mode = "";

        public DevicePage(AppServices services, LanviLia.Core.MidalinDevice device, Action<LanviLia.Core.MidalinDevice> changeIp)
        {
            this.services = services;
            this.changeIp = changeIp;
            Key = device.Key;
            Dock = DockStyle.Fill;
            BackColor = Color.White;

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(58), BackColor = Color.White };
            title = new Label { Font = Theme.Title, ForeColor = Theme.Graphite, AutoSize = true, Location = new Point(Theme.S(16), Theme.S(7)), UseMnemonic = false };
            facts = new Label { Font = Theme.Small, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(Theme.S(17), Theme.S(34)), UseMnemonic = false };
            actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Padding = new Padding(0, Theme.S(14), Theme.S(8), 0), BackColor = Color.White
            };
            ipButton = Theme.Button(L.T("dev.changeip"));
            browserButton = Theme.Button(L.T("dev.openbrowser"));
            reloadButton = Theme.Button(L.T("dev.reload"));
            firmwareButton = Theme.Button(L.T("menu.firmware"));
            // Handlers read the device field at click time, so after an Update they act on the
            // newest data.
            ipButton.Click += (s, e) => { if (this.device != null) changeIp(this.device); };
            browserButton.Click += (s, e) => { if (this.device != null) Program.OpenInBrowser(UrlOf(this.device)); };
            reloadButton.Click += (s, e) => (CurrentBody as WebPanel)?.Reload();
            firmwareButton.Click += (s, e) => ShowUsb();
            actions.Controls.AddRange(new Control[] { firmwareButton, ipButton, browserButton, reloadButton });
            header.Controls.Add(title);
            header.Controls.Add(facts);
            header.Controls.Add(actions);
            header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Line });

            body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            // Body is added before header, so docking gives the header its top strip first and the
            // body fills the rest.
            Controls.Add(body);
            Controls.Add(header);
            Update(device);
        }

        public string Key { get; }

        /// <summary>
        /// Show keeps at most one child in body, so its first child is the whole body.
        /// </summary>
        private Control CurrentBody => body.Controls.Count > 0 ? body.Controls[0] : null;

        public WebPanel Web => CurrentBody as WebPanel;
        public HidPanel Usb => CurrentBody as HidPanel;

        public static string UrlOf(LanviLia.Core.MidalinDevice d)
            => !string.IsNullOrEmpty(d.SimWebUrl) ? d.SimWebUrl : "http://" + LanviLia.Core.Ip4.Text(d.Ip) + "/";

        /// <summary>
        /// The part before the first colon picks the body in BodyFor. Data after it (path, URL,
        /// addresses) makes changes in those values rebuild the body too. Devices with
        /// Info.UsbSettings are judged by USB alone; others are checked on the network first, then
        /// on USB. Null gives "gone".
        /// </summary>
        private static string ModeOf(LanviLia.Core.MidalinDevice d)
        {
            if (d == null) return "gone";
            if (d.Info.UsbSettings)
            {
                if (!d.OnUsb) return "gone";
                if (!d.UsbConsoleOnly) return d.UsbPath != null ? "hid:" + d.UsbPath : "oldfw";
                return "console-hid";
            }
            if (d.OnNetwork)
            {
                if (d.Ip == 0) return "noaddress";
                // Carries the device IP and the NIC IP (0 without a NIC), so a change of either
                // rebuilds the message.
                if (!d.Reachable) return "otherblock:" + d.Ip + ":" + (d.Nic != null ? d.Nic.Ip : 0);
                return d.Web ? "web:" + UrlOf(d) : "closed";
            }
            if (d.OnUsb)
            {
                if (!d.UsbConsoleOnly) return d.UsbPath != null ? "usbonly:" + d.UsbPath : "oldfw";
                return d.Info.Keyboard ? "console-hid" : "console";
            }
            return "gone";
        }

        /// <summary>
        /// A null d keeps the previous device for the header text, but the mode is computed from d,
        /// so it becomes "gone" and all four header buttons are hidden.
        /// </summary>
        public void Update(LanviLia.Core.MidalinDevice d)
        {
            if (d != null) device = d;
            title.Text = device.Title;

            string line = "";
            // Pieces are joined with middle dots; the firmware piece adds a separator only when
            // something comes before it.
            if (device.OnNetwork) line = DeviceList.AddressLine(device) + (string.IsNullOrEmpty(device.Mac) ? "" : "   ·   MAC " + FormatMac(device.Mac));
            else if (device.OnUsb) line = L.T("list.usb");
            if (!string.IsNullOrEmpty(device.Firmware)) line += (line.Length > 0 ? "   ·   " : "") + L.T("dev.firmware") + " " + device.Firmware;
            if (device.OnNetwork && !string.IsNullOrEmpty(device.State)) line += "   ·   " + L.State(device.State);
            facts.Text = line;

            string mode = ModeOf(d);
            bool network = d != null && d.OnNetwork;
            ipButton.Visible = network && d.Info.Network && d.Set;
            browserButton.Visible = reloadButton.Visible = mode.StartsWith("web:", StringComparison.Ordinal);
            // Under ModeOf's rules, this holds only for a device without Info.UsbSettings that is
            // seen on both network and USB; on USB alone its mode starts with "usbonly".
            firmwareButton.Visible = d != null && d.OnUsb && !d.UsbConsoleOnly && d.UsbPath != null && !d.Info.UsbSettings && !mode.StartsWith("usbonly", StringComparison.Ordinal);

            // The local mode shadows the field. The body is rebuilt only on a change, so repeated
            // Updates in the same state keep the existing web page or panel.
            if (mode == this.mode) return;
            this.mode = mode;
            Show(BodyFor(d, mode));
        }

        /// <summary>
        /// "001122AABBCC" becomes "00:11:22:AA:BB:CC"; any other length is returned unchanged.
        /// </summary>
        private static string FormatMac(string mac)
            => mac.Length == 12 ? string.Join(":", mac.Substring(0, 2), mac.Substring(2, 2), mac.Substring(4, 2), mac.Substring(6, 2), mac.Substring(8, 2), mac.Substring(10, 2)) : mac;

        /// <summary>
        /// Old body controls are removed and disposed before the next one is added; layout is
        /// suspended so the body lays out once.
        /// </summary>
        private void Show(Control next)
        {
            body.SuspendLayout();
            while (body.Controls.Count > 0)
            {
                Control old = body.Controls[0];
                body.Controls.RemoveAt(0);
                old.Dispose();
            }
            body.Controls.Add(next);
            body.ResumeLayout();
        }

        /// <summary>
        /// Shows a HidPanel for the device in a fixed-size modal dialog owned by this form, and
        /// returns without one when there is no USB path or the device is console-only; disposing
        /// the dialog afterwards also disposes its panel.
        /// </summary>
        private void ShowUsb()
        {
            LanviLia.Core.MidalinDevice d = device;
            if (d == null || d.UsbPath == null || d.UsbConsoleOnly) return;
            using (Form dialog = new Form
            {
                Text = d.Title, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(Theme.S(560), Theme.S(260)), MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = Color.White, Font = Theme.Ui
            })
            {
                dialog.Controls.Add(new HidPanel(services, d, false));
                dialog.ShowDialog(FindForm());
            }
        }

        private Control BodyFor(LanviLia.Core.MidalinDevice d, string kind)
        {
            Button change = null;
            // The button is made for any networked device with Set, but only the otherblock and
            // noaddress pages show it; its click uses the device field at that moment.
            if (d != null && d.OnNetwork && d.Set)
            {
                change = Theme.Button(L.T("dev.changeip"), strong: true);
                change.Click += (s, e) => changeIp(device);
            }
            Button[] buttons = change == null ? new Button[0] : new[] { change };

            switch (kind.Split(':')[0])
            {
                // WebPanel gets a function to run later, which is true while a device is held and
                // its PasswordSet is false.
                case "web": return new WebPanel(UrlOf(d), () => device != null && !device.PasswordSet);
                case "hid": return new HidPanel(services, d, true);
                case "usbonly": return new HidPanel(services, d, false);
                case "console": return new ServicePortPanel();
                // The text gets the device IP and the NIC address with its prefix length, or "?"
                // when there is no NIC.
                case "otherblock": return new MessagePanel(L.T("dev.otherblock.title"), L.T("dev.otherblock.text", LanviLia.Core.Ip4.Text(d.Ip),
                                        d.Nic != null ? LanviLia.Core.Ip4.Text(d.Nic.Ip) + "/" + LanviLia.Core.Ip4.PrefixLength(d.Nic.Mask) : "?"), buttons);
                case "noaddress": return new MessagePanel(L.T("dev.otherblock.title"), L.T("dev.noaddress.text"), buttons);
                case "closed": return new MessagePanel(L.T("dev.closed.title"), L.T("dev.closed.text"));
                case "console-hid": return new MessagePanel(L.T("dev.usbconsole.title"), L.T("dev.usbconsole.hid"));
                case "oldfw": return new MessagePanel(L.T("dev.oldfw.title"), d.Info.UsbSettings ? L.T("dev.oldfw.text") : L.T("dev.oldfw.eth"));
                // Covers "gone" and any other prefix.
                default: return new MessagePanel("", L.T("dev.gone"));
            }
        }
    }
}

/*
 * Main window of a device manager. The left pane lists devices taken from a shared registry, under
 * a header holding a scan button and a menu button. The right side shows one page per opened
 * device behind a tab strip, or a welcome label when no tab is selected. Registry change events
 * are merged into a single UI-thread refresh, which rebuilds the list, updates open pages and
 * rewrites the footer. Once the form is shown, command-line options can open devices, run scripted
 * USB-panel steps, drive the IP dialog, or save a screenshot and close. TokenPaint draws a line of
 * text in runs, giving token runs their own color.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanviLia.Core;

namespace LanviLia
{
    internal sealed class MainForm : Form
    {
        private readonly AppServices services;
        /// <summary>
        /// Command-line options, read again when restarting for a new language and by the scripted
        /// start-up in Started.
        /// </summary>
        private readonly Options options;

        /// <summary>
        /// The list and the empty label share the same fill area; RefreshDevices shows exactly one
        /// of them, based on the device count.
        /// </summary>
        private readonly DeviceList list = new DeviceList { Dock = DockStyle.Fill };
        private readonly Label empty = new Label
        {
            Dock = DockStyle.Fill, Text = L.T("list.none"), ForeColor = Theme.Muted,
            Padding = new Padding(Theme.S(18), Theme.S(24), Theme.S(18), 0), BackColor = Color.White,
        };
        /// <summary>
        /// Shows the device count and, on a second line, the last notice. UseMnemonic is off so an
        /// '&amp;' in that text is shown as is.
        /// </summary>
        private readonly Label footer = new Label
        {
            Dock = DockStyle.Bottom, Height = Theme.S(46), ForeColor = Theme.Muted, Font = Theme.Small,
            Padding = new Padding(Theme.S(12), Theme.S(6), Theme.S(8), Theme.S(4)), BackColor = Theme.Paper,
            UseMnemonic = false,
        };
        private readonly Label welcome;
        private readonly Button scan;
        private readonly Button more;
        /// <summary>
        /// Hidden until a tab exists; the Selected handler keeps Visible in step with the tab
        /// count.
        /// </summary>
        private readonly TabStrip tabs = new TabStrip { Dock = DockStyle.Top, Visible = false };
        private readonly Panel pages;
        private readonly ContextMenuStrip deviceMenu;
        /// <summary>
        /// Not readonly because the menu is rebuilt on every click of the menu button.
        /// </summary>
        private ContextMenuStrip moreMenu;
        /// <summary>
        /// One-shot timer: it stops itself on its first tick and puts the scan button back to its
        /// idle text and enabled state.
        /// </summary>
        private readonly Timer scanGlow;
        /// <summary>
        /// True from the moment QueueRefresh posts a refresh until RefreshDevices runs, so a burst
        /// of Changed events costs one refresh.
        /// </summary>
        private bool refreshQueued;
        /// <summary>
        /// Outcome text of the last IP change, appended to the footer; empty means nothing is
        /// shown.
        /// </summary>
        private string notice = "";

        public MainForm(AppServices services, Options options)
        {
            this.services = services;
            this.options = options;

            Text = L.T("app.title");
            Font = Theme.Ui;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            ClientSize = new Size(Theme.S(1180), Theme.S(740));
            MinimumSize = new Size(Theme.S(820), Theme.S(520));
            StartPosition = FormStartPosition.CenterScreen;

            using (Stream icon = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("app.ico")) if (icon != null) Icon = new Icon(icon);

            // Edge-docked controls are added after the fill controls in each container, so the
            // edge controls are laid out first and the fill controls get the space that is left.
            Panel left = new Panel { Dock = DockStyle.Left, Width = Theme.S(310), BackColor = Color.White };

            Panel head = new Panel { Dock = DockStyle.Top, Height = Theme.S(52), BackColor = Theme.Graphite };
            head.Paint += PaintHead;
            scan = HeadButton(L.T("list.scan"));
            scan.Click += (s, e) => ScanNow();
            more = HeadButton("⋯");
            more.Font = Theme.Title;
            more.Click += (s, e) =>
            {
                // The menu is made anew each time. The one before is closed by now, so it goes.
                moreMenu?.Dispose();
                moreMenu = MoreMenu();
                moreMenu.Show(more, new Point(0, more.Height));
            };
            // The buttons are positioned by hand, so they are re-placed whenever the header
            // changes size.
            head.Resize += (s, e) => PlaceHeadButtons(head);
            head.Controls.Add(scan);
            head.Controls.Add(more);

            list.Opened += Open;
            left.Controls.Add(list);
            left.Controls.Add(empty);
            left.Controls.Add(footer);
            left.Controls.Add(head);
            left.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Line });

            pages = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            welcome = new Label
            {
                Dock = DockStyle.Fill, Text = L.T("welcome.text"), ForeColor = Theme.Text,
                BackColor = Color.White, Padding = new Padding(Theme.S(40), Theme.S(40), Theme.S(40), 0),
                UseMnemonic = false,
            };
            pages.Controls.Add(welcome);

            // A null tab brings back the welcome label; otherwise only the chosen tab's page is
            // visible. The strip hides itself once no tabs remain.
            tabs.Selected += tab =>
            {
                foreach (Control page in pages.Controls)
                    page.Visible = tab == null ? page == welcome : page == tab.Page;
                tabs.Visible = tabs.Tabs.Count > 0;
            };
            // A closed tab's page is removed and disposed here, so the form keeps no hidden pages.
            tabs.Closed += tab => { pages.Controls.Remove(tab.Page); tab.Page.Dispose(); };

            Controls.Add(pages);
            Controls.Add(tabs);
            Controls.Add(left);

            deviceMenu = new ContextMenuStrip { Font = Theme.Ui };
            // Returning false cancels opening, so right-clicking with no current device shows no
            // menu.
            deviceMenu.Opening += (s, e) => e.Cancel = !FillDeviceMenu();
            list.ContextMenuStrip = deviceMenu;

            scanGlow = new Timer { Interval = 1200 };
            scanGlow.Tick += (s, e) => { scanGlow.Stop(); scan.Text = L.T("list.scan"); scan.Enabled = true; };

            // Unsubscribed again in FormClosed so the registry stops calling into a closed form.
            services.Registry.Changed += QueueRefresh;
            Shown += (s, e) => Started();
            FormClosed += (s, e) => services.Registry.Changed -= QueueRefresh;
        }

        /// <summary>
        /// Every header button gets the same flat style. The menu button's width is overridden
        /// later in PlaceHeadButtons.
        /// </summary>
        private static Button HeadButton(string text)
        {
            return new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
                BackColor = Theme.Graphite, Font = Theme.Ui, Height = Theme.S(28), Width = Theme.S(64),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
                FlatAppearance = { BorderColor = Color.FromArgb(106, 112, 119), MouseOverBackColor = Color.FromArgb(60, 66, 72) },
            };
        }

        /// <summary>
        /// Right-aligns the menu button with a 10 px margin and puts scan 6 px to its left, both
        /// centered vertically. At scale 1 in a 310 px header: more.X = 310 - 34 - 10 = 266 and
        /// scan.X = 266 - 64 - 6 = 196.
        /// </summary>
        private void PlaceHeadButtons(Panel head)
        {
            more.Width = Theme.S(34);
            more.Location = new Point(head.Width - more.Width - Theme.S(10), (head.Height - more.Height) / 2);
            scan.Location = new Point(more.Left - scan.Width - Theme.S(6), (head.Height - scan.Height) / 2);
        }

        /// <summary>
        /// Draws the wordmark on the header, then a red dot just past its measured width, then a
        /// second word 14 px further right. All positions come from measuring the first word.
        /// </summary>
        private void PaintHead(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Control head = (Control)sender;
            // The font is created and disposed on every paint.
            using (Font f = new Font("Segoe UI Semibold", 13f))
            {
                Size size = TextRenderer.MeasureText(g, "Midalin", f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                int x = Theme.S(14);
                int y = (head.Height - size.Height) / 2;
                TextRenderer.DrawText(g, "Midalin", f, new Point(x, y), Color.White,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                using (SolidBrush red = new SolidBrush(Theme.Red))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    float dot = Theme.S(6);
                    g.FillEllipse(red, x + size.Width + Theme.S(3), y + Theme.S(13), dot, dot);
                }
                TextRenderer.DrawText(g, "Manager", Theme.Title, new Point(x + size.Width + Theme.S(14), y),
                    Color.FromArgb(0xC4, 0xC9, 0xCE), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Builds the language submenu, with the current language checked, and an About item.
        /// </summary>
        private ContextMenuStrip MoreMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip { Font = Theme.Ui };
            ToolStripMenuItem lang = new ToolStripMenuItem(L.T("menu.language"));
            foreach (string[] pair in new[] { new[] { "tr", "Türkçe" }, new[] { "en", "English" } })
            {
                string code = pair[0];
                ToolStripMenuItem item = new ToolStripMenuItem(pair[1]) { Checked = L.Language == code };
                item.Click += (s, e) => SwitchLanguage(code);
                lang.DropDownItems.Add(item);
            }
            menu.Items.Add(lang);
            menu.Items.Add(L.T("menu.about"), null, (s, e) =>
                MessageBox.Show(this, L.T("about.text", Program.Version), L.T("app.title"), MessageBoxButtons.OK, MessageBoxIcon.Information));
            return menu;
        }

        /// <summary>
        /// Restarts the executable with --lang and the same simulation arguments, then closes this
        /// window. If Process.Start throws, the exception is swallowed and the window stays open.
        /// </summary>
        private void SwitchLanguage(string code)
        {
            if (code == L.Language) return;
            L.Use(code);
            List<string> args = new List<string> { "--lang", code };
            if (options.Sim) args.Add("--sim");
            // The simulated HID ports are passed as one comma-joined argument after --sim-hid.
            if (options.SimHidPorts.Length > 0) { args.Add("--sim-hid"); args.Add(string.Join(",", options.SimHidPorts)); }
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { UseShellExecute = false });
                Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Can be called from any thread. BeginInvoke moves the refresh onto the UI thread, and an
        /// InvalidOperationException from a handle lost after the checks is ignored. Events raised
        /// before the handle exists are dropped; Started refreshes once on Shown.
        /// </summary>
        private void QueueRefresh()
        {
            if (refreshQueued || IsDisposed || !IsHandleCreated) return;
            refreshQueued = true;
            try { BeginInvoke((Action)RefreshDevices); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The flag is cleared first, so a change raised during this refresh queues another. Each
        /// open tab's page gets its device from the snapshot, or null once it is gone; tab titles
        /// change only while the device is present.
        /// </summary>
        private void RefreshDevices()
        {
            refreshQueued = false;
            List<MidalinDevice> devices = services.Registry.Snapshot();
            list.SetDevices(devices);
            empty.Visible = devices.Count == 0;
            list.Visible = devices.Count > 0;
            foreach (TabStrip.Tab tab in tabs.Tabs)
            {
                MidalinDevice match = devices.FirstOrDefault(x => x.Key == tab.Key);
                ((DevicePage)tab.Page).Update(match);
                if (match != null) tabs.Retitle(tab, TabTitle(match));
            }
            ShowFooter(devices.Count);
        }

        /// <summary>
        /// For example, 3 devices with a notice give the count text, a newline, then the notice.
        /// With 0 devices and no notice the footer is empty.
        /// </summary>
        private void ShowFooter(int count)
        {
            footer.Text = (count == 0 ? "" : L.T("list.count", count)) +
                (notice.Length == 0 ? "" : "\n" + notice);
        }

        /// <summary>
        /// Stopping before starting restarts the full 1200 ms interval. The scan runs on the thread
        /// pool without being awaited, and its results arrive through Registry.Changed.
        /// </summary>
        private void ScanNow()
        {
            scan.Text = L.T("list.scanning");
            scan.Enabled = false;
            scanGlow.Stop();
            scanGlow.Start();
            Task.Run(() => services.ScanNow());
        }

        /// <summary>
        /// For example, name "Midalin X1" with serial "42" gives "X1  42".
        /// </summary>
        private static string TabTitle(MidalinDevice d)
        {
            // With a serial, the title drops the "Midalin " prefix and adds the serial after two
            // spaces.
            if (string.IsNullOrEmpty(d.Serial)) return d.Info.Name;
            return d.Info.Name.Replace("Midalin ", "") + "  " + d.Serial;
        }

        /// <summary>
        /// Keeps one tab per device key. A new page is added hidden, and the tab strip's Selected
        /// handler decides when it shows.
        /// </summary>
        private void Open(MidalinDevice d)
        {
            TabStrip.Tab existing = tabs.Find(d.Key);
            if (existing != null) { tabs.Select(existing); return; }

            DevicePage page = new DevicePage(services, d, ChangeIp) { Visible = false };
            pages.Controls.Add(page);
            tabs.Add(d.Key, TabTitle(d), page);
        }

        /// <summary>
        /// Prefers the registry's current entry for the key, so the dialog sees fresh data. Cancel
        /// leaves the notice unchanged; OK stores the outcome, then rescans and refreshes so the
        /// footer shows it at once.
        /// </summary>
        private void ChangeIp(MidalinDevice d)
        {
            MidalinDevice current = services.Registry.Find(d.Key) ?? d;
            using (IpDialog dialog = new IpDialog(services, current))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                notice = dialog.Outcome ?? "";
            }
            ScanNow();
            RefreshDevices();
        }

        /// <summary>
        /// Rebuilds the menu for the list's current device each time it opens. IP change needs a
        /// networked device of a network-capable model and is enabled only when d.Set; the browser
        /// item also needs Reachable and Web.
        /// </summary>
        private bool FillDeviceMenu()
        {
            MidalinDevice d = list.Current;
            if (d == null) return false;
            deviceMenu.Items.Clear();
            deviceMenu.Items.Add(L.T("menu.open"), null, (s, e) => Open(d)).Font = Theme.Bold;
            if (d.OnNetwork && d.Info.Network)
            {
                deviceMenu.Items.Add(L.T("menu.ip"), null, (s, e) => ChangeIp(d)).Enabled = d.Set;
                if (d.Reachable && d.Web)
                    deviceMenu.Items.Add(L.T("menu.browser"), null, (s, e) => Program.OpenInBrowser(DevicePage.UrlOf(d)));
            }
            // The separator is added even when no copy item follows it.
            deviceMenu.Items.Add(new ToolStripSeparator());
            if (d.OnNetwork && d.Ip != 0)
                deviceMenu.Items.Add(L.T("menu.copyip"), null, (s, e) => Clipboard.SetText(Ip4.Text(d.Ip)));
            if (!string.IsNullOrEmpty(d.Serial))
                deviceMenu.Items.Add(L.T("menu.copysn"), null, (s, e) => Clipboard.SetText(d.Serial));
            return true;
        }

        /// <summary>
        /// Refreshes first, then returns unless a device to open, an IP dialog or a shot was
        /// requested. Scripted Auto steps are reached only when one of those is set.
        /// </summary>
        private async void Started()
        {
            RefreshDevices();
            if (options.Open.Count == 0 && options.IpDialogFor == null && options.Shot == null) return;

            // Waits the shot delay, capped at 2500 ms; a 4000 ms shot delay gives a 2500 ms wait
            // here.
            await Task.Delay(Math.Min(2500, options.ShotDelayMs));

            foreach (string serial in options.Open)
            {
                MidalinDevice d = services.Registry.Find(serial);
                if (d != null) Open(d);
            }

            // ShotLater and RunAuto are async void, so they return at their first await and run
            // alongside the IP dialog opened below.
            if (options.Shot != null) ShotLater();
            if (options.Auto.Count > 0) RunAuto();

            if (options.IpDialogFor != null)
            {
                MidalinDevice d = services.Registry.Find(options.IpDialogFor);
                if (d == null) return;
                // Started before ChangeIp because ShowDialog blocks; its 1200 ms delay lets it
                // find the dialog already open.
                if (options.IpSet != null) TypeIntoDialog();
                ChangeIp(d);
            }
        }

        private async void TypeIntoDialog()
        {
            await Task.Delay(1200);
            IpDialog dialog = Application.OpenForms.OfType<IpDialog>().FirstOrDefault();
            dialog?.TypeAndApply(options.IpSet);
        }

        /// <summary>
        /// Before each step, waits up to 80 × 100 ms for the selected tab's DevicePage to expose a
        /// USB panel that is not busy. If none appears, all remaining steps are dropped. Set, type
        /// and table steps retry up to 50 times, 100 ms apart, until the panel call returns true;
        /// unknown steps are skipped.
        /// </summary>
        private async void RunAuto()
        {
            foreach (string step in options.Auto)
            {
                HidPanel p = null;
                for (int i = 0; i < 80; i++)
                {
                    DevicePage page = tabs.Current == null ? null : tabs.Current.Page as DevicePage;
                    p = page == null ? null : page.Usb;
                    if (p != null && !p.Busy) break;
                    await Task.Delay(100);
                }
                if (p == null) return;
                await Task.Delay(300);
                if (step.StartsWith("set:", StringComparison.Ordinal))
                {
                    // "set:name=value" splits at the first '=' only, so the value may contain '='.
                    string[] kv = step.Substring(4).Split(new[] { '=' }, 2);
                    for (int i = 0; i < 50 && !p.Pick(kv[0], kv[1]); i++) await Task.Delay(100);
                }
                else if (step.StartsWith("type:", StringComparison.Ordinal))
                {
                    string[] kv = step.Split(new[] { ':' }, 3);
                    // "type:target:keys" splits into at most three parts, so keys may contain ':';
                    // "{BS}" becomes a backspace character.
                    string keys = kv.Length > 2 ? kv[2].Replace("{BS}", "\b") : "";
                    for (int i = 0; i < 50 && !p.TypeText(kv[1], keys); i++) await Task.Delay(100);
                }
                else if (step.StartsWith("table:", StringComparison.Ordinal))
                {
                    string[] kv = step.Split(':');
                    // "table:name:1,2" gives the click bytes {1, 2}; with no third part the array
                    // is empty.
                    byte[] click = kv.Length > 2 ? kv[2].Split(',').Select(byte.Parse).ToArray() : new byte[0];
                    for (int i = 0; i < 50 && !p.OpenTable(kv[1], click); i++) await Task.Delay(100);
                }
                else if (step == "save") p.SaveSettings();
                else if (step.StartsWith("fw:", StringComparison.Ordinal)) p.InstallFirmware(step.Substring(3), false);
            }
        }

        /// <summary>
        /// Waits the full shot delay again, on top of Started's wait. A failed capture writes the
        /// exception beside the target as ".error.txt". Either way, every other open form is
        /// disposed and the main form closes.
        /// </summary>
        private async void ShotLater()
        {
            await Task.Delay(options.ShotDelayMs);
            try
            {
                using (Bitmap image = await CaptureAsync()) image.Save(options.Shot, ImageFormat.Png);
            }
            catch (Exception e) { File.WriteAllText(options.Shot + ".error.txt", e.ToString()); }
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != this).ToList()) form.Dispose();
            Close();
        }

        /// <summary>
        /// Builds a bitmap covering this form's client area plus every other visible form, all in
        /// screen coordinates. If the client starts at (108, 131) and a dialog's left edge is at
        /// 50, then area.X = 50 and dx = 58. The caller owns the returned bitmap.
        /// </summary>
        private async Task<Bitmap> CaptureAsync()
        {
            Point origin = PointToScreen(Point.Empty);
            List<Form> dialogs = Application.OpenForms.Cast<Form>()
                .Where(f => f != this && f.Visible).ToList();
            Rectangle area = new Rectangle(origin, ClientSize);
            foreach (Form f in dialogs) area = Rectangle.Union(area, f.Bounds);
            int dx = origin.X - area.X, dy = origin.Y - area.Y;

            Bitmap picture = new Bitmap(area.Width, area.Height);
            using (Bitmap client = new Bitmap(Width, Height))
            {
                // The whole window is drawn, then only the client part is copied; origin minus
                // Left/Top skips the border and title bar.
                DrawToBitmap(client, new Rectangle(0, 0, Width, Height));
                using (Graphics g = Graphics.FromImage(picture))
                {
                    g.Clear(Color.White);
                    g.DrawImage(client, new Rectangle(dx, dy, ClientSize.Width, ClientSize.Height),
                        new Rectangle(origin.X - Left, origin.Y - Top, ClientSize.Width, ClientSize.Height), GraphicsUnit.Pixel);

                    DevicePage page = tabs.Current == null ? null : tabs.Current.Page as DevicePage;
                    if (page != null && page.Web != null)
                    {
                        // The selected page's web view is captured through its own CaptureAsync
                        // and drawn over its on-screen position.
                        using (Image web = await page.Web.CaptureAsync())
                        {
                            if (web != null)
                            {
                                Point screen = page.Web.PointToScreen(Point.Empty);
                                g.DrawImage(web, new Rectangle(screen.X - area.X, screen.Y - area.Y, page.Web.Width, page.Web.Height));
                            }
                        }
                    }
                    foreach (Form f in dialogs)
                    {
                        using (Bitmap shot = new Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(shot, new Rectangle(0, 0, f.Width, f.Height));
                            // Before each dialog is drawn, the whole picture is darkened, so with
                            // two dialogs the first one ends up dimmed by the second's shade.
                            using (SolidBrush dim = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                                g.FillRectangle(dim, 0, 0, picture.Width, picture.Height);
                            g.DrawImage(shot, f.Left - area.X, f.Top - area.Y);
                        }
                    }
                }
            }
            return picture;
        }
    }

    /// <summary>
    /// Draws one line of text from left to right, clipped to the area. A position where Tokens.At
    /// returns a nonzero length starts a run of that length drawn in Special color. Plain
    /// characters are grouped until the next token begins, and drawing stops once x passes the
    /// right edge.
    /// </summary>
    internal static class TokenPaint
    {
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
        public static readonly Color Special = Color.FromArgb(0x1F, 0x5F, 0xBF);
        public static readonly Color SpecialBack = Color.FromArgb(0xEA, 0xF1, 0xFC);

        public static void Draw(Graphics g, string text, Font font, Rectangle area, Color plain)
        {
            // The previous clip is saved, intersected with the area for drawing, then put back and
            // disposed at the end.
            Region clip = g.Clip;
            g.SetClip(area, System.Drawing.Drawing2D.CombineMode.Intersect);
            int x = area.X;
            int i = 0;
            while (i < text.Length && x < area.Right)
            {
                byte decoded;
                int token = Tokens.At(text, i, out decoded);
                // Math.Max keeps the loop moving by at least one character. If At returns 3 at
                // index 2, characters 0–1 are drawn plain and 2–4 as a token.
                int end = i + Math.Max(token, 1);
                if (token == 0)
                {
                    while (end < text.Length && Tokens.At(text, end, out decoded) == 0) end++;
                }
                string part = text.Substring(i, end - i);
                // Runs are measured without a width limit and with NoPadding, so each run starts
                // exactly where the previous one ended.
                int w = TextRenderer.MeasureText(g, part, font, new Size(int.MaxValue, area.Height), Flags).Width;
                TextRenderer.DrawText(g, part, font, new Rectangle(x, area.Y, w, area.Height),
                    token > 0 ? Special : plain, Flags);
                x += w;
                i = end;
            }
            g.Clip = clip;
            clip.Dispose();
        }
    }
}

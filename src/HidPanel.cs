/*
 * Shows one USB keyboard's settings, a layout test and a firmware installer as a vertical column
 * of sections, where the settings and the test appear only when withSettings is true. Every
 * exchange with the keyboard goes through Talk, which runs it on a pool thread under the HidGate
 * lock with a freshly opened HidConfigClient, and the await brings the result back to the window
 * thread. The busy flag, set by SetBusy, is checked by each entry point, so that only one exchange
 * started here runs at a time while its buttons are disabled. Read settings rebuild the table,
 * edits are checked by MarkTexts before saving, and the firmware upload reports progress through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanviLia.Core;

namespace LanviLia
{
    /// <summary>
    /// Everything seen of a keyboard that listens on USB.
    ///
    /// Only one conversation with the keyboard runs at a time: the lock in
    /// <see cref="AppServices.HidGate"/> covers the whole command exchange, and it
    /// is taken on a background thread so that the window does not freeze.
    /// </summary>
    internal sealed class HidPanel : Panel
    {
        private readonly AppServices services;
        private readonly MidalinDevice device;
        private readonly bool withSettings;
        private readonly FlowLayoutPanel column;

        private TableLayoutPanel table;
        /// <summary>
        /// One drop-down per choice setting, keyed by setting key, rebuilt on every read.
        /// </summary>
        private readonly Dictionary<string, ComboBox> boxes = new Dictionary<string, ComboBox>();
        /// <summary>
        /// One TokenField per text setting, keyed by setting key.
        /// </summary>
        private readonly Dictionary<string, TokenField> texts = new Dictionary<string, TokenField>();
        /// <summary>
        /// The label and holder of the header and terminator rows placed under TERM, hidden unless
        /// the custom end is chosen.
        /// </summary>
        private readonly List<Control> customRows = new List<Control>();
        /// <summary>
        /// Each text setting's value as last read or saved, which TextOf sends back for hidden
        /// rows.
        /// </summary>
        private readonly Dictionary<string, string> textsRead = new Dictionary<string, string>();
        private Label settingsNote;
        private Label testNote;
        private Label firmwareNote;
        private Label firmwareNow;
        private Button save;
        private Button defaults;
        private Button reload;
        private Button testStart;
        private Button update;
        private TextBox testBox;
        private ProgressBar progress;
        private Timer testTimer;
        private DateTime testStarted;
        /// <summary>
        /// True while ShowSettings fills the table, so that selection events raised by the filling
        /// are ignored by Changed.
        /// </summary>
        private bool loading;
        private bool busy;
        /// <summary>
        /// Starts as the device's reported version and is replaced after a successful install.
        /// </summary>
        private string firmware;

        public HidPanel(AppServices services, MidalinDevice device, bool withSettings)
        {
            this.services = services;
            this.device = device;
            this.withSettings = withSettings;
            firmware = device.Firmware;
            Dock = DockStyle.Fill;
            BackColor = System.Drawing.Color.White;
            AutoScroll = true;

            column = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new System.Drawing.Point(Theme.S(36), Theme.S(24)),
                BackColor = System.Drawing.Color.White,
            };
            Controls.Add(column);

            // Without settings, the layout test is left out too, and only the firmware section is
            // built.
            if (withSettings)
            {
                BuildSettings();
                BuildLayoutTest();
            }
            else
            {
                Label empty = Theme.Label(L.T("hid.nosettings"));
                empty.MaximumSize = new System.Drawing.Size(Theme.S(480), 0);
                empty.Margin = new Padding(0, 0, 0, Theme.S(8));
                column.Controls.Add(empty);
            }
            BuildFirmware();

            // The first read is deferred until the panel's window handle exists, rather than
            // started from the constructor.
            if (withSettings)
                HandleCreated += delegate { ReadSettings(false); };
        }

        // ----- talking to the keyboard --------------------------------------

        private Task<T> Talk<T>(Func<HidConfigClient, T> work)
        {
            // The path is taken on the calling thread, before the work moves to the pool.
            string path = device.UsbPath;
            return Task.Run(delegate
            {
                // The lock is held from opening the device until work returns, and the using block
                // disposes the client even when work throws, which then faults the task for the
                // awaiting caller.
                lock (services.HidGate)
                using (HidConfigClient config = new HidConfigClient(services.Hid.Open(path)))
                    return work(config);
            });
        }

        private void SetBusy(bool on)
        {
            busy = on;
            // The table is included so that every drop-down and text field is locked too; the null
            // check matters because, without settings, save, defaults, reload, testStart and table
            // are never created.
            foreach (Control c in new Control[] { save, defaults, reload, testStart, update, table })
                if (c != null) c.Enabled = !on;
        }

        private static Label Heading(string text)
        {
            Label l = Theme.Label(text, Theme.Title, Theme.Graphite);
            l.Margin = new Padding(0, Theme.S(8), 0, Theme.S(10));
            return l;
        }

        private static Label Note()
        {
            Label l = Theme.Label("", Theme.Ui, Theme.Muted);
            l.MaximumSize = new System.Drawing.Size(Theme.S(560), 0);
            l.Margin = new Padding(0, Theme.S(8), 0, Theme.S(18));
            return l;
        }

        private static void Say(Label where, string text, System.Drawing.Color color)
        {
            where.ForeColor = color;
            where.Text = text;
        }

        // ----- settings -----------------------------------------------------

        private void BuildSettings()
        {
            column.Controls.Add(Heading(L.T("hid.settings")));

            table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, Theme.S(10)),
                BackColor = System.Drawing.Color.White,
            };
            column.Controls.Add(table);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = System.Drawing.Color.White,
                Margin = new Padding(0),
            };
            save = Theme.Button(L.T("hid.save"), true);
            defaults = Theme.Button(L.T("hid.defaults"), false);
            reload = Theme.Button(L.T("hid.reload"), false);
            save.Click += delegate { SaveSettings(); };
            // Defaults only shows the factory values; nothing is written until Save is pressed.
            defaults.Click += delegate { ReadSettings(true); };
            reload.Click += delegate { ReadSettings(false); };
            buttons.Controls.AddRange(new Control[] { save, defaults, reload });
            column.Controls.Add(buttons);

            settingsNote = Note();
            column.Controls.Add(settingsNote);
        }

        private void ShowSettings(List<HidSetting> settings)
        {
            // Set first, because assigning SelectedIndex below would otherwise run Changed for
            // each box.
            loading = true;
            table.SuspendLayout();
            // Rebuilds everything from scratch, so stale keys from an earlier read cannot survive
            // in the lookups. The old controls are disposed, which also takes them out of the table.
            foreach (Control old in table.Controls.Cast<Control>().ToList()) old.Dispose();
            table.Controls.Clear();
            // Row styles are cleared too, so rows from an earlier read leave no sizing behind.
            table.RowStyles.Clear();
            boxes.Clear();
            texts.Clear();
            textsRead.Clear();
            customRows.Clear();

            // Text settings are held back so that the choice rows come first, in the order the
            // keyboard gave them.
            List<HidSetting> free = settings.Where(s => s.IsText).ToList();
            foreach (HidSetting s in settings.Where(s => !s.IsText))
            {
                Label name = Theme.Label(L.Setting(s.Key));
                name.Margin = new Padding(0, Theme.S(7), Theme.S(18), Theme.S(7));

                ComboBox box = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Font = Theme.Ui,
                    Width = Theme.S(260),
                    Margin = new Padding(0, Theme.S(3), 0, Theme.S(3)),
                    Tag = s.Key,
                };
                foreach (string choice in s.Choices)
                    box.Items.Add(new Choice { Value = choice, Text = L.Value(s.Key, choice) });
                // If the current value is not among the choices, IndexOf gives -1 and nothing is
                // selected, and Chosen will then leave that setting out.
                box.SelectedIndex = s.Choices.IndexOf(s.Value);
                box.SelectedIndexChanged += delegate { Changed(); };
                boxes[s.Key] = box;

                table.Controls.Add(name);
                table.Controls.Add(box);

                // The "your own text" boxes belong to the end choice.
                if (s.Key == "TERM")
                    foreach (HidSetting own in free.Where(t => t.Key == HidTexts.Header || t.Key == HidTexts.Terminator).ToList())
                    {
                        customRows.AddRange(AddText(own));
                        free.Remove(own);
                    }
            }
            // The remaining texts, such as the ignore text, go at the end and are not in
            // customRows, so they never hide.
            foreach (HidSetting s in free)
                AddText(s);

            table.ResumeLayout();
            loading = false;
            // Done after loading is cleared: visibility follows the loaded TERM value and bad
            // texts are marked, without writing to the note.
            ShowCustomRows();
            MarkTexts();
        }

        /// <summary>
        /// Keys without a hint get an empty string, and AddText then adds no tip.
        /// </summary>
        private static string TextHint(string key)
        {
            switch (key)
            {
                case HidTexts.Header: return L.T("hid.hdr.hint");
                case HidTexts.Terminator: return L.T("hid.trm.hint");
                case HidTexts.Ignore: return L.T("hid.ign.hint");
                default: return "";
            }
        }

        /// <summary>
        /// Adds a label and a field holder as one two-cell row and returns both, so that the caller
        /// can hide the row as a unit.
        /// </summary>
        private Control[] AddText(HidSetting s)
        {
            Label name = Theme.Label(L.Setting(s.Key));
            name.Margin = new Padding(0, Theme.S(7), Theme.S(18), Theme.S(7));

            FlowLayoutPanel holder = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, Theme.S(3), 0, Theme.S(3)),
                BackColor = System.Drawing.Color.White,
            };
            TokenField box = new TokenField(Theme.S(260), HidTexts.MaxChars)
            {
                Text = s.Value,
                Title = L.Setting(s.Key),
                Margin = new Padding(0),
            };
            box.Edited += delegate { Changed(); };
            holder.Controls.Add(box);
            string hint = TextHint(s.Key);
            if (hint.Length > 0)
            {
                Label tip = Theme.Label(hint, Theme.Small, Theme.Muted);
                tip.MaximumSize = new System.Drawing.Size(Theme.S(440), 0);
                tip.Margin = new Padding(0, Theme.S(3), 0, Theme.S(2));
                // Mnemonics are off so that an ampersand in the hint is shown as written.
                tip.UseMnemonic = false;
                holder.Controls.Add(tip);
            }
            texts[s.Key] = box;
            // Kept so that a hidden row can send back exactly what was read.
            textsRead[s.Key] = s.Value;

            table.Controls.Add(name);
            table.Controls.Add(holder);
            return new Control[] { name, holder };
        }

        /// <summary>Is the "your own text" end choice selected?</summary>
        private bool CustomEnd
        {
            get
            {
                ComboBox term;
                // False when there is no TERM setting or nothing is selected in it.
                return boxes.TryGetValue("TERM", out term)
                    && term.SelectedItem != null
                    && ((Choice)term.SelectedItem).Value == HidTexts.CustomEnd;
            }
        }

        /// <summary>Show the "your own text" boxes only while they apply.</summary>
        private void ShowCustomRows()
        {
            bool on = CustomEnd;
            // The first row stands for all of them, since they are always shown or hidden
            // together.
            if (customRows.Count == 0 || customRows[0].Visible == on) return;
            table.SuspendLayout();
            foreach (Control c in customRows) c.Visible = on;
            table.ResumeLayout();
        }

        /// <summary>
        /// What will be sent for a text setting.
        ///
        /// While the "your own text" end is not chosen, its boxes send back the
        /// text that was read from the keyboard, unchanged.
        /// </summary>
        private string TextOf(string key)
        {
            TokenField box;
            if (!texts.TryGetValue(key, out box)) return "";
            // A hidden field's parent holder is in customRows; for example, with TERM not on the
            // custom end, text typed into the terminator field is neither sent nor checked, and
            // the value read from the keyboard goes instead.
            if (!CustomEnd && customRows.Contains(box.Parent))
                return textsRead[key];
            return box.Text;
        }

        /// <summary>
        /// Mark the texts that cannot be used and return what is wrong with them,
        /// or null if nothing is.
        /// </summary>
        private string MarkTexts()
        {
            // With no text settings there is nothing to check.
            if (texts.Count == 0) return null;
            string bad;
            // Check reports one problem and which key it lies in, and only that key's field is
            // marked.
            HidTextProblem problem = HidTexts.Check(TextOf(HidTexts.Header), TextOf(HidTexts.Terminator), TextOf(HidTexts.Ignore), out bad);
            foreach (KeyValuePair<string, TokenField> t in texts)
                t.Value.Bad = problem != HidTextProblem.None && t.Key == bad;

            // The header-in-terminator case names both settings itself instead of using this name.
            string name = bad == null ? "" : L.Setting(bad);
            switch (problem)
            {
                case HidTextProblem.TooLong: return L.T("hid.text.long", name, HidTexts.MaxChars);
                case HidTextProblem.NotAscii: return L.T("hid.text.ascii", name);
                case HidTextProblem.HeaderBytes: return L.T("hid.text.bytes", name, HidTexts.HeaderMax);
                case HidTextProblem.TerminatorBytes: return L.T("hid.text.bytes", name, HidTexts.TerminatorMax);
                case HidTextProblem.HeaderInTerminator:
                    return L.T("hid.text.hdrintrm", L.Setting(HidTexts.Header), L.Setting(HidTexts.Terminator));
                case HidTextProblem.List: return L.T("hid.text.list", name);
                default: return null;
            }
        }

        private void Changed()
        {
            // Ignores events raised while ShowSettings fills the table.
            if (loading) return;
            ShowCustomRows();
            string bad = MarkTexts();
            // A text problem replaces the unsaved note until it is corrected.
            if (bad != null) { Say(settingsNote, bad, Theme.Red); return; }
            Say(settingsNote, L.T("hid.unsaved"), Theme.Warn);
        }

        /// <summary>Read the settings (or, if asked, what defaulting them would mean).</summary>
        private async void ReadSettings(bool factory)
        {
            if (busy) return;
            SetBusy(true);
            Say(settingsNote, L.T("hid.reading"), Theme.Muted);
            try
            {
                List<HidSetting> got = await Talk(c => factory ? HidSettings.Defaults(c) : HidSettings.Read(c, true));
                // The panel may have closed while the keyboard was talking.
                if (IsDisposed) return;
                ShowSettings(got);
                // After a plain read the note is emptied; after defaults it warns that they are
                // only shown.
                Say(settingsNote, factory ? L.T("hid.defaults.shown") : "", Theme.Warn);
            }
            catch (IOException ex)
            {
                if (!IsDisposed) Say(settingsNote, L.T("hid.error", ex.Message), Theme.Red);
            }
            finally
            {
                if (!IsDisposed) SetBusy(false);
            }
        }

        /// <summary>Choose a setting the way the mouse would have chosen it.</summary>
        public bool Pick(string key, string value)
        {
            // Text fields are tried before drop-downs; false means busy, an unknown key, or a
            // value that is not among the choices.
            if (busy) return false;
            TokenField box;
            if (texts.TryGetValue(key, out box))
            {
                box.Text = value;
                // Called directly so that the marks and the note follow the new text.
                Changed();
                return true;
            }
            ComboBox list;
            if (!boxes.TryGetValue(key, out list)) return false;
            int i = list.Items.Cast<Choice>().ToList().FindIndex(c => c.Value == value);
            if (i < 0) return false;
            // Setting the index raises SelectedIndexChanged, which runs Changed as a click would.
            list.SelectedIndex = i;
            return true;
        }

        public bool Busy { get { return busy; } }

        /// <summary>Open one of the text boxes' tables.</summary>
        public bool OpenTable(string key, byte[] click)
        {
            TokenField box;
            // Hidden fields are refused; a field counts as hidden while its custom row is.
            if (busy || !texts.TryGetValue(key, out box) || !box.Visible) return false;
            box.OpenTable(click);
            return true;
        }

        /// <summary>Type into one of the text boxes.</summary>
        public bool TypeText(string key, string keys)
        {
            TokenField box;
            if (busy || !texts.TryGetValue(key, out box) || !box.Visible) return false;
            box.TypeKeys(keys);
            return true;
        }

        /// <summary>
        /// Drop-downs with no selection are left out, so a setting whose value was not among its
        /// choices is not sent.
        /// </summary>
        private List<HidSetting> Chosen()
        {
            List<HidSetting> list = boxes
                .Where(b => b.Value.SelectedItem != null)
                .Select(b => new HidSetting { Key = b.Key, Value = ((Choice)b.Value.SelectedItem).Value, Choices = new List<string>() })
                .ToList();
            // Text values go through TextOf, so hidden rows send what was read.
            list.AddRange(texts.Keys.Select(key => new HidSetting { Key = key, Value = TextOf(key) }));
            return list;
        }

        /// <summary>Save the chosen (name, value) pairs.</summary>
        public async void SaveSettings()
        {
            // Nothing is saved before a read has filled the drop-downs.
            if (busy || boxes.Count == 0) return;
            string bad = MarkTexts();
            // Focus goes to the first marked field so that it can be corrected at once.
            if (bad != null) { Say(settingsNote, bad, Theme.Red); texts.Values.FirstOrDefault(f => f.Bad)?.FocusText(); return; }
            // Taken on the window thread before the exchange starts, so the background save works
            // on this snapshot.
            List<HidSetting> chosen = Chosen();
            SetBusy(true);
            Say(settingsNote, L.T("hid.saving"), Theme.Muted);
            try
            {
                await Talk(c => { HidSettings.Save(c, chosen); return 0; });
                if (IsDisposed) return;
                // Hidden rows will now send the values just saved.
                foreach (HidSetting s in chosen.Where(t => t.IsText)) textsRead[s.Key] = s.Value;
                Say(settingsNote, L.T("hid.saved"), Theme.Good);
            }
            catch (HidCommandException ex) when (ex.Code == "value" && ex.Key != null)
            {
                // Say which one was refused.
                if (IsDisposed) return;
                TokenField box;
                // Only a text field can be marked; a refused drop-down value is named in the note
                // only.
                if (texts.TryGetValue(ex.Key, out box)) box.Bad = true;
                Say(settingsNote, L.T("hid.refused", L.Setting(ex.Key)), Theme.Red);
            }
            catch (IOException ex)
            {
                if (!IsDisposed) Say(settingsNote, L.T("hid.error", ex.Message), Theme.Red);
            }
            finally
            {
                if (!IsDisposed) SetBusy(false);
            }
        }

        // ----- trying a layout ----------------------------------------------

        private void BuildLayoutTest()
        {
            column.Controls.Add(Heading(L.T("hid.layouttest")));

            Label text = Theme.Label(L.T("hid.layouttest.text"));
            text.MaximumSize = new System.Drawing.Size(Theme.S(560), 0);
            text.Margin = new Padding(0, 0, 0, Theme.S(10));
            column.Controls.Add(text);

            testBox = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                Font = Theme.Mono,
                Width = Theme.S(420),
                Height = Theme.S(72),
                Margin = new Padding(0, 0, 0, Theme.S(10)),
            };
            column.Controls.Add(testBox);

            testStart = Theme.Button(L.T("hid.layouttest.start"), false);
            testStart.Click += delegate { StartLayoutTest(); };
            column.Controls.Add(testStart);
            testNote = Note();
            column.Controls.Add(testNote);

            // Polls every 200 ms to see what the keyboard has typed into testBox.
            testTimer = new Timer { Interval = 200 };
            testTimer.Tick += delegate { WatchLayoutTest(); };
            // The timer is not in the control tree, so it is disposed with the panel.
            Disposed += delegate { testTimer.Dispose(); };
        }

        private async void StartLayoutTest()
        {
            if (busy) return;
            SetBusy(true);
            // The box is emptied and focused first, so that what the keyboard types lands there
            // and nothing else.
            testBox.Clear();
            testBox.Focus();
            Say(testNote, L.T("hid.layouttest.running"), Theme.Muted);
            try
            {
                // The keyboard's answer is not kept here.
                await Talk(c => c.Command("LAYOUTTEST", 3000));
                if (IsDisposed) return;
                // Timing starts when the command returns; the busy state stays on until
                // WatchLayoutTest finishes.
                testStarted = DateTime.UtcNow;
                testTimer.Start();
            }
            catch (IOException ex)
            {
                if (IsDisposed) return;
                Say(testNote, L.T("hid.error", ex.Message), Theme.Red);
                // Only a failed start clears busy here; after a successful one, WatchLayoutTest
                // clears it.
                SetBusy(false);
            }
        }

        private void WatchLayoutTest()
        {
            // Wait until three lines have arrived or six seconds have passed,
            // then see what was typed.
            if (testBox.Text.Count(ch => ch == '\n') < 3
                && (DateTime.UtcNow - testStarted).TotalSeconds < 6)
                return;

            testTimer.Stop();
            SetBusy(false);
            string found = HidSettings.LayoutFromTest(testBox.Text);
            ComboBox layouts;
            // No layout is found, or the keyboard has no LAYOUT setting.
            if (found == null || !boxes.TryGetValue("LAYOUT", out layouts))
            {
                Say(testNote, L.T("hid.layouttest.none"), Theme.Red);
                return;
            }
            int index = layouts.Items.Cast<Choice>().ToList().FindIndex(c => c.Value == found);
            if (index == layouts.SelectedIndex)
                Say(testNote, L.T("hid.layouttest.same", L.Value("LAYOUT", found)), Theme.Good);
            else
            {
                // Changing the selection runs Changed, so the settings note then reports unsaved
                // changes.
                layouts.SelectedIndex = index;
                Say(testNote, L.T("hid.layouttest.found", L.Value("LAYOUT", found)), Theme.Good);
            }
        }

        // ----- firmware -----------------------------------------------------

        private void BuildFirmware()
        {
            column.Controls.Add(Heading(L.T("hid.fw")));

            // A question mark is shown when the keyboard reported no version.
            firmwareNow = Theme.Label(L.T("hid.fw.current", string.IsNullOrEmpty(firmware) ? "?" : firmware));
            firmwareNow.Margin = new Padding(0, 0, 0, Theme.S(10));
            column.Controls.Add(firmwareNow);

            update = Theme.Button(L.T("hid.fw.update"), false);
            update.Click += delegate { UpdateFirmware(); };
            column.Controls.Add(update);

            progress = new ProgressBar
            {
                Width = Theme.S(420),
                Height = Theme.S(10),
                Margin = new Padding(0, Theme.S(12), 0, 0),
                Visible = false,
                Style = ProgressBarStyle.Continuous,
            };
            column.Controls.Add(progress);

            firmwareNote = Note();
            column.Controls.Add(firmwareNote);
        }

        /// <summary>Pick a firmware file and install it.</summary>
        public void UpdateFirmware()
        {
            if (busy) return;
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = L.T("hid.fw.filter"), Title = L.T("hid.fw.update") })
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                // True asks for confirmation before installing.
                InstallFirmware(dialog.FileName, true);
            }
        }

        /// <summary>Install a firmware file the user chose, checking it is one for this keyboard.</summary>
        public async void InstallFirmware(string file, bool ask)
        {
            FirmwarePackage package;
            // Only these three failures are reported in the note; any other exception from reading
            // or parsing is not caught here.
            try
            {
                package = FirmwarePackage.Parse(File.ReadAllBytes(file));
            }
            catch (Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is InvalidDataException)
            {
                Say(firmwareNote, L.T("hid.fw.bad", ex.Message), Theme.Red);
                return;
            }

            // The product is checked before the user is asked, so a package for another keyboard
            // is never offered.
            if (package.Product != device.Product)
            {
                Say(firmwareNote, L.T("hid.fw.wrongproduct",
                    ProductInfo.Of(package.Product).Name, device.Info.Name), Theme.Red);
                return;
            }

            if (ask)
            {
                DialogResult go = MessageBox.Show(FindForm(), L.T("hid.fw.confirm",
                    package.Version, device.Title, string.IsNullOrEmpty(firmware) ? "?" : firmware),
                    L.T("hid.fw.update"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (go != DialogResult.OK) return;
            }

            SetBusy(true);
            progress.Value = 0;
            progress.Visible = true;
            ScrollControlIntoView(firmwareNote);
            // The last percent posted, written by the progress callback on the pool thread.
            int shown = -1;
            try
            {
                await Talk(c =>
                {
                    FirmwareUpdater.Upload(c, package, (done, total) =>
                    {
                        // The multiplication is done in long; for example, done = 30,000,000 and
                        // total = 60,000,000 gives 3,000,000,000, which overflows int, but in long
                        // gives 50.
                        int percent = (int)(100L * done / total);
                        // Only a change of whole percent is posted, which keeps window messages to
                        // about one hundred.
                        if (percent == shown) return;
                        shown = percent;
                        // The callback runs on the pool thread, so the controls are changed
                        // through BeginInvoke, and only while the panel still has a handle.
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(delegate
                            {
                                progress.Value = percent;
                                Say(firmwareNote, percent < 100
                                    ? L.T("hid.fw.sending", percent) : L.T("hid.fw.checking"), Theme.Muted);
                            }));
                    });
                    return 0;
                });
                // This runs before the disposed check, so it happens even when the panel has
                // closed.
                services.ForgetUsb(device.UsbPath);
                if (IsDisposed) return;
                firmware = package.Version;
                firmwareNow.Text = L.T("hid.fw.current", firmware);
                Say(firmwareNote, L.T("hid.fw.done", package.Version), Theme.Good);
            }
            catch (IOException ex)
            {
                if (IsDisposed) return;
                // Command errors carry a code that picks a specific message; any other IOException
                // shows its own message.
                string code = ex is HidCommandException ? ((HidCommandException)ex).Code : "";
                Say(firmwareNote, code == "sig" ? L.T("hid.fw.err.sig")
                    : code == "space" ? L.T("hid.fw.err.space")
                    : code == "write" ? L.T("hid.fw.err.write")
                    : L.T("hid.fw.err.other", ex.Message), Theme.Red);
            }
            finally
            {
                if (!IsDisposed)
                {
                    progress.Visible = false;
                    SetBusy(false);
                }
            }
        }

        /// <summary>A row of a choice list, shown by what it does.</summary>
        private sealed class Choice
        {
            public string Value;
            public string Text;
            public override string ToString() { return Text; }
        }
    }
}

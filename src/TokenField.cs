using System;
using System.Drawing;
using System.Windows.Forms;
using LanviLia.Core;

namespace LanviLia
{
    /// <summary>
    /// A text setting's field: tokens read in blue, and a table of special characters.
    ///
    /// A real TextBox does the editing. While it does not have the focus, a painted view lies over
    /// it and shows the same text through TokenPaint, so the blue tokens are what the user sees
    /// whenever they are not typing.
    /// </summary>
    internal sealed class TokenField : Panel
    {
        private static readonly ToolTip Tip = new ToolTip();
        private static readonly Color BadBack = Color.FromArgb(0xFD, 0xEC, 0xEC);
        private const TextFormatFlags Measure = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        // Field initializers run before Panel's constructor, so Text works from the start.
        private readonly TextBox edit = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Ui };
        private readonly Control view = new Control { Cursor = Cursors.IBeam, TabStop = false };
        // Small type: Mono leaves out a button's text when it is taller than the room inside.
        private readonly Button pick = new Button
        {
            Text = "Ω", FlatStyle = FlatStyle.Flat, Font = Theme.Small, Cursor = Cursors.Hand,
            BackColor = Theme.Paper, UseVisualStyleBackColor = false,
        };
        private readonly int maxChars;
        private TokenTable table;
        /// <summary>Set while Text is set by code, so that Edited stays quiet.</summary>
        private bool quiet;
        private bool bad;

        public TokenField(int width, int maxChars)
        {
            this.maxChars = maxChars;
            Size = new Size(width, Theme.S(24));
            BackColor = Color.White;
            edit.MaxLength = maxChars;
            pick.FlatAppearance.BorderSize = 0;
            pick.Bounds = new Rectangle(width - 1 - Theme.S(24), 1, Theme.S(24), Height - 2);
            edit.Bounds = new Rectangle(Theme.S(6), (Height - edit.Height) / 2, pick.Left - Theme.S(8), edit.Height);
            view.Bounds = new Rectangle(1, 1, pick.Left - 1, Height - 2);
            Tip.SetToolTip(pick, L.T("tok.button"));
            pick.AccessibleName = L.T("tok.button");

            edit.TextChanged += delegate { view.Invalidate(); if (!quiet) Edited?.Invoke(); };
            // The view hides while the box has the focus, which Tab can give it since the box
            // itself is always there, under the view.
            edit.GotFocus += delegate { view.Visible = false; };
            edit.LostFocus += delegate { view.Visible = true; };
            view.Paint += PaintView;
            view.MouseDown += (s, e) => { edit.Focus(); edit.Select(IndexAt(e.X), 0); };
            pick.Click += delegate { OpenTable(new byte[0]); };
            Disposed += delegate { table?.Dispose(); };
            Controls.Add(view);
            Controls.Add(edit);
            Controls.Add(pick);
            ShowBad();
        }

        public override string Text
        {
            get { return edit.Text; }
            set
            {
                quiet = true;
                edit.Text = value ?? "";
                quiet = false;
                // The caret waits at the end, where a click after the text would put it.
                edit.Select(edit.TextLength, 0);
            }
        }

        /// <summary>Names the field in its table's caption.</summary>
        public string Title { get; set; }

        /// <summary>Raised on every change made by the user, TypeKeys or the table.</summary>
        public event Action Edited;

        public bool Bad
        {
            get { return bad; }
            set { bad = value; ShowBad(); }
        }

        public void FocusText() { edit.Focus(); }

        /// <summary>
        /// Open the table (or bring it forward) and click the given bytes in order. After scripted
        /// clicks it closes by itself a moment later, so the field shows again; with nothing to
        /// click it stays open.
        /// </summary>
        public void OpenTable(byte[] click)
        {
            if (table == null)
            {
                table = new TokenTable(L.T("tok.title") + " — " + Title, b => Put(Tokens.TextOf(b)));
                table.Disposed += delegate { table = null; view.Invalidate(); };
                // Opens below the field so the field stays in sight, moved up or left to stay on
                // the screen.
                Rectangle work = Screen.FromControl(this).WorkingArea;
                Point below = PointToScreen(new Point(0, Height + Theme.S(4)));
                table.Location = new Point(Math.Max(work.Left, Math.Min(below.X, work.Right - table.Width)),
                    Math.Max(work.Top, Math.Min(below.Y, work.Bottom - table.Height)));
                table.Show(FindForm());
                view.Invalidate();
            }
            else table.Activate();
            foreach (byte b in click) Put(Tokens.TextOf(b));
            if (click.Length == 0) return;
            TokenTable shown = table;
            Timer later = new Timer { Interval = 1500 };
            later.Tick += delegate { later.Dispose(); if (!shown.IsDisposed) shown.Close(); };
            later.Start();
        }

        /// <summary>Type at the caret as a keyboard would; "\b" deletes the character before it.</summary>
        public void TypeKeys(string keys)
        {
            foreach (char c in keys) Put(c.ToString());
        }

        /// <summary>
        /// Put text in place of the selection (at the caret), or with "\b" delete the selection or
        /// the character before the caret. Text that would not fit is left out, as the box does.
        /// </summary>
        private void Put(string s)
        {
            // The field is locked while the panel talks to the keyboard, and a table left open
            // after the panel rebuilt its fields has nowhere to write.
            if (!Enabled || FindForm() == null) return;
            int at = edit.SelectionStart;
            int cut = edit.SelectionLength;
            if (s == "\b")
            {
                s = "";
                if (cut == 0 && at > 0) { at--; cut = 1; }
            }
            if (cut == 0 && s.Length == 0 || edit.TextLength - cut + s.Length > maxChars) return;
            edit.Text = edit.Text.Substring(0, at) + s + edit.Text.Substring(at + cut);
            edit.Select(at + s.Length, 0);
        }

        private void ShowBad()
        {
            edit.BackColor = view.BackColor = bad ? BadBack : Color.White;
            Invalidate();
        }

        /// <summary>Where the text's first chars characters end in the view.</summary>
        private int X(Graphics g, int chars)
        {
            return edit.Left - view.Left + TextRenderer.MeasureText(g, edit.Text.Substring(0, chars), edit.Font,
                new Size(int.MaxValue, view.Height), Measure).Width;
        }

        /// <summary>The caret position nearest to x in the view, so a click lands where it points.</summary>
        private int IndexAt(int x)
        {
            using (Graphics g = view.CreateGraphics())
                for (int i = 0; i < edit.TextLength; i++)
                    if (X(g, i) + X(g, i + 1) > 2 * x) return i;
            return edit.TextLength;
        }

        private void PaintView(object sender, PaintEventArgs e)
        {
            Rectangle area = new Rectangle(edit.Left - view.Left, 0, edit.Width, view.Height);
            TokenPaint.Draw(e.Graphics, edit.Text, edit.Font, area, Enabled ? Theme.Text : Theme.Muted);
            // While the table is open the caret is drawn too: it is where the next click goes.
            if (table == null) return;
            int x = X(e.Graphics, edit.SelectionStart);
            using (Pen caret = new Pen(Theme.Graphite)) e.Graphics.DrawLine(caret, x, Theme.S(4), x, view.Height - Theme.S(5));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen border = new Pen(bad ? Theme.Red : Theme.Line))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                e.Graphics.DrawLine(border, pick.Left - 1, 1, pick.Left - 1, Height - 2);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            view.Invalidate();
        }
    }

    /// <summary>
    /// The special-character table: one cell a byte, 16 to a row, each named as the field writes
    /// it. It stays open for more clicks until closed.
    /// </summary>
    internal sealed class TokenTable : Form
    {
        private readonly Action<byte> clicked;
        private readonly Control grid = new Control { Cursor = Cursors.Hand };
        private readonly Size cell = new Size(Theme.S(52), Theme.S(24));
        private int hot = -1;

        public TokenTable(string title, Action<byte> clicked)
        {
            this.clicked = clicked;
            Text = title;
            Font = Theme.Ui;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;

            int left = Theme.S(16);
            // Sized by hand: the grid goes below it, and under Mono an AutoSize label has no wrapped
            // height yet at this point.
            Size wrapped = TextRenderer.MeasureText(L.T("tok.text"), Theme.Ui, new Size(16 * cell.Width, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            Label text = new Label
            {
                Text = L.T("tok.text"), ForeColor = Theme.Muted, UseMnemonic = false,
                Bounds = new Rectangle(left, Theme.S(14), 16 * cell.Width, wrapped.Height + Theme.S(4)),
            };
            Controls.Add(text);
            grid.Bounds = new Rectangle(left, text.Bottom + Theme.S(12), 16 * cell.Width + 1, 16 * cell.Height + 1);
            grid.Paint += PaintGrid;
            grid.MouseMove += (s, e) => Hot(CellAt(e.Location));
            grid.MouseLeave += delegate { Hot(-1); };
            grid.MouseClick += (s, e) => { int b = CellAt(e.Location); if (e.Button == MouseButtons.Left && b >= 0) clicked((byte)b); };
            Controls.Add(grid);

            Button close = Theme.Button(L.T("tok.close"), false);
            close.Click += delegate { Close(); };
            Controls.Add(close);
            CancelButton = close;
            close.Location = new Point(grid.Right - close.Width, grid.Bottom + Theme.S(14));
            ClientSize = new Size(grid.Right + left, close.Bottom + Theme.S(14));
        }

        private int CellAt(Point p)
        {
            int col = p.X / cell.Width, row = p.Y / cell.Height;
            return p.X < 0 || p.Y < 0 || col > 15 || row > 15 ? -1 : row * 16 + col;
        }

        private void Hot(int b)
        {
            if (b == hot) return;
            hot = b;
            grid.Invalidate();
        }

        private void PaintGrid(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen line = new Pen(Theme.Line))
                for (int b = 0; b < 256; b++)
                {
                    string name = Tokens.TextOf((byte)b);
                    // Anything longer than one character is a name or a hex token.
                    bool special = name.Length > 1;
                    Rectangle r = new Rectangle(b % 16 * cell.Width, b / 16 * cell.Height, cell.Width, cell.Height);
                    using (SolidBrush back = new SolidBrush(b == hot ? Theme.Selected : special ? TokenPaint.SpecialBack : Color.White))
                        g.FillRectangle(back, r);
                    g.DrawRectangle(line, r);
                    TextRenderer.DrawText(g, name, special ? Theme.Small : Theme.Ui, r, special ? TokenPaint.Special : Theme.Text,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanviLia.Core;

namespace LanviLia
{
    /// <summary>
    /// The devices on the left, one row each: the product name in bold with the serial number
    /// beside it, the address line below. The selected row is shaded with a red left edge; a
    /// device in another IP block is drawn faded.
    /// </summary>
    internal sealed class DeviceList : ListBox
    {
        private const string Sep = "   ·   ";
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        /// <summary>The secondary text of a faded row, lighter than Muted.</summary>
        private static readonly Color Pale = Color.FromArgb(173, 181, 189);

        public DeviceList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = Theme.S(50);
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
            BackColor = Color.White;
        }

        public event Action<MidalinDevice> Opened;

        public MidalinDevice Current => SelectedItem as MidalinDevice;

        public void SetDevices(List<MidalinDevice> devices)
        {
            string key = Current?.Key;
            int top = TopIndex;
            BeginUpdate();
            Items.Clear();
            Items.AddRange(devices.ToArray());
            SelectedIndex = devices.FindIndex(d => d.Key == key);
            // Refreshes come every few seconds; the list must not jump back to its top.
            if (top < Items.Count) TopIndex = top;
            EndUpdate();
        }

        public static string AddressLine(MidalinDevice d)
        {
            string line = d.Ip == 0 ? L.T("list.noaddress") : Ip4.Text(d.Ip) + "/" + Ip4.PrefixLength(d.Mask);
            if (d.Dhcp) line += Sep + L.T("list.dhcp");
            if (d.OtherBlock) line += Sep + L.T("list.otherblock");
            return line;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            MidalinDevice d = (MidalinDevice)Items[e.Index];
            Graphics g = e.Graphics;
            Rectangle r = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? Theme.Selected : Color.White)) g.FillRectangle(back, r);
            if (selected)
                using (SolidBrush red = new SolidBrush(Theme.Red)) g.FillRectangle(red, r.X, r.Y, Theme.S(3), r.Height - 1);
            using (Pen line = new Pen(Theme.Line)) g.DrawLine(line, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);

            bool faded = d.OtherBlock;
            int x = r.X + Theme.S(14), width = r.Width - Theme.S(22);
            int y = r.Y + Theme.S(8);
            // The name keeps its full width; the serial number takes what is left of the line.
            Size name = TextRenderer.MeasureText(g, d.Info.Name, Theme.Bold, Size.Empty, Flags);
            TextRenderer.DrawText(g, d.Info.Name, Theme.Bold, new Rectangle(x, y, width, name.Height),
                faded ? Theme.Muted : Theme.Graphite, Flags);
            string serial = string.IsNullOrEmpty(d.Serial) ? L.T("list.nosn") : d.Serial;
            int gap = Theme.S(6);
            TextRenderer.DrawText(g, serial, Theme.Ui, new Rectangle(x + name.Width + gap, y, Math.Max(0, width - name.Width - gap), name.Height),
                faded ? Pale : Theme.Muted, Flags);

            string address = !d.OnNetwork ? L.T("list.usb") : AddressLine(d) + (d.OnUsb ? Sep + L.T("list.usb") : "");
            TextRenderer.DrawText(g, address, Theme.Small, new Rectangle(x, y + name.Height + Theme.S(4), width, Theme.S(16)),
                faded ? Pale : Theme.Muted, Flags);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The context menu acts on Current, so the row under the mouse becomes it first; a
            // right click below the rows selects nothing and so shows no menu.
            if (e.Button == MouseButtons.Right) SelectedIndex = IndexFromPoint(e.Location);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int i = IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && i >= 0) Opened?.Invoke((MidalinDevice)Items[i]);
        }

        protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Enter || Current == null) return;
            e.Handled = true;
            Opened?.Invoke(Current);
        }
    }

    /// <summary>The page of a network model plugged in by its USB-C service port: how to connect
    /// it instead, as a MessagePanel with numbered steps.</summary>
    internal sealed class ServicePortPanel : Panel
    {
        public ServicePortPanel()
        {
            Dock = DockStyle.Fill;
            string steps = string.Join("\n", new[] { 1, 2, 3 }.Select(i => i + ".  " + L.T("dev.usbconsole.step" + i)));
            Controls.Add(new MessagePanel(L.T("dev.usbconsole.title"), L.T("dev.usbconsole.text") + "\n\n" + steps
                + "\n\n" + L.T("dev.usbconsole.after") + "\n\n" + L.T("dev.usbconsole.notseen")));
        }
    }
}

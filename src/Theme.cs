/*
 * Holds the program's shared colors, fonts and screen scale as static read-only values, and builds
 * labels and flat buttons from them. Scale is worked out once, when the class is first used. S
 * turns a size given at 96 DPI into screen pixels. Button uses S for its minimum size and padding.
 * The fonts are created once and shared, so disposing one would affect every control that uses it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanviLia
{
    /// <summary>The look: dark graphite with a red accent, white paper, and sizes scaled to the
    /// screen's DPI by hand.</summary>
    public static class Theme
    {
        public static readonly Color Graphite = Color.FromArgb(43, 48, 54);
        public static readonly Color Red = Color.FromArgb(214, 40, 40);
        public static readonly Color Text = Color.FromArgb(33, 37, 41);
        public static readonly Color Muted = Color.FromArgb(108, 117, 125);
        public static readonly Color Line = Color.FromArgb(222, 226, 230);
        public static readonly Color Paper = Color.FromArgb(245, 246, 248);
        public static readonly Color Selected = Color.FromArgb(228, 233, 239);
        public static readonly Color Warn = Color.FromArgb(176, 106, 0);
        public static readonly Color Good = Color.FromArgb(35, 125, 60);

        public static readonly Font Ui = new Font("Segoe UI", 9f);
        public static readonly Font Small = new Font("Segoe UI", 8f);
        public static readonly Font Title = new Font("Segoe UI Semibold", 12f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 10f);

        /// <summary>Screen DPI over 96.</summary>
        public static readonly float Scale = ScreenScale();

        /// <summary>
        /// Runs only once, through Scale's initializer, so the screen is measured a single time.
        /// </summary>
        private static float ScreenScale()
        {
            try
            {
                // A Graphics for window handle zero measures the whole screen. For example, 144
                // DPI gives a scale of 1.5, so S(80) is 120. If the query throws, the scale is 1
                // and sizes stay at their 96-DPI values.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f;
            }
            catch (Exception) { return 1f; }
        }

        /// <summary>Pixels at 96 DPI, scaled to the screen.</summary>
        public static int S(int pixels) => (int)Math.Round(pixels * Scale);

        public static Label Label(string text, Font font = null, Color? color = null)
        {
            // A null font falls back to Ui and a null color to the Text color.
            return new Label { Text = text, Font = font ?? Ui, ForeColor = color ?? Text, AutoSize = true };
        }

        /// <summary>A flat button; strong is the filled one for the main action.</summary>
        public static Button Button(string text, bool strong = false)
        {
            // At a scale of 1.5 the minimum size is 120 by 45 with 12-pixel side padding.
            // GrowAndShrink lets long text widen the button but never below that minimum.
            Button b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, Font = Ui, Cursor = Cursors.Hand,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(S(80), S(30)), Padding = new Padding(S(8), 0, S(8), 0),
                BackColor = strong ? Red : Color.White, ForeColor = strong ? Color.White : Text,
                UseVisualStyleBackColor = false,
            };
            // On the strong button the border matches the red fill, so it shows no separate
            // outline. The plain button gets the light Line border.
            b.FlatAppearance.BorderColor = strong ? Red : Line;
            return b;
        }
    }
}

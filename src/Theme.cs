/*
 * Supplies one shared colour palette and factory helpers that give forms, headers, buttons and
 * text boxes a consistent look. Each colour is chosen once, when the class is first used, from a
 * light or a dark value according to Dark, so a theme change while the program runs takes effect
 * only after a restart. Header paints its own gradient behind a centred label, Primary and
 * Secondary build flat buttons whose hover and press colours come from the same palette, Input
 * restyles a text box, and Apply colours a form and, in dark mode, adjusts its caption once the
 * window exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalteZa {
    /// <summary>
    /// نمای ObneTraSupport — رنگ‌های روشن یا تیره بر اساس تم سیستم،
    /// دکمهٔ اصلی فیروزهٔ ObneTra (#0E7A68)، دکمهٔ فرعی، ورودی و هدر گرادیانی.
    /// </summary>
    static class Theme {
        // DWM caption colors — تم تیره: نوار عنوان با پس‌زمینه تطابق می‌گیرد
        [DllImport("dwmapi.dll", PreserveSig = true)]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Static initializers run in textual order, so Dark must stay above the colour fields that
        /// call P; placed below them, it would still be false when they run, and every colour would
        /// be the light one.
        /// </summary>
        public static readonly bool Dark = MainForm.OsDark();

        static Color C(string hex) => ColorTranslator.FromHtml(hex);
        /// <summary>
        /// Returns the colour of the second string when Dark is true and of the first otherwise; a
        /// string ColorTranslator.FromHtml rejects would make the whole type fail to initialize.
        /// </summary>
        static Color P(string light, string dark) => C(Dark ? dark : light);

        // هر رنگ: مقدار روشن یا تیره بسته به تم سیستم
        public static readonly Color Bg      = P("#F1F5F3", "#0F1613");
        public static readonly Color Card    = P("#FFFFFF", "#151F26");
        public static readonly Color Card2   = P("#E7EEEA", "#212C27");
        public static readonly Color HeadTint = P("#EFF6F2", "#1B2723");
        public static readonly Color Ink     = P("#1A1F1D", "#E7EFEA");
        public static readonly Color Ink2    = P("#5C6B64", "#9FB0A7");
        public static readonly Color Ink3    = P("#93A29A", "#6C7D74");
        public static readonly Color Line    = P("#D3DFD9", "#33443C");
        public static readonly Color Teal     = P("#0E7A68", "#2FB99E");
        public static readonly Color TealLite = P("#159A83", "#3FD6B4");
        /// <summary>
        /// Unlike its neighbours, this colour is the same in both themes.
        /// </summary>
        public static readonly Color TealDeep = C("#0A5C4F");
        public static readonly Color TealSoft = P("#E2F2EE", "#12332E");
        public static readonly Color TealOn  = P("#0A5C4F", "#5FDCBE");
        public static readonly Color OnTeal  = P("#FFFFFF", "#08211C");
        public static readonly Color GoldSoft = P("#FAF3E3", "#2D2718");
        public static readonly Color GoldOn  = P("#8C6A26", "#E0C179");
        public static readonly Color RedSoft = P("#FDECEA", "#331D1B");
        public static readonly Color RedOn   = P("#B3311F", "#F08A7C");

        /// <summary>هدر فیروزه‌ای بالای پنجره — تمام پهنا، گرادیان افقی</summary>
        public static Panel Header(string text, int height = 50) {
            var p = new Panel { Dock = DockStyle.Top, Height = height };
            p.Paint += (s, e) => {
                var r = p.ClientRectangle;
                // LinearGradientBrush throws on a zero-width or zero-height rectangle, which the
                // panel can have while it is collapsed or minimised.
                if (r.Width <= 0 || r.Height <= 0) return;
                // The gradient always runs left to right from TealDeep to a fixed RGB colour,
                // whatever Dark is, and the brush is disposed after each paint.
                using var b = new LinearGradientBrush(r, TealDeep, Color.FromArgb(21, 154, 131), LinearGradientMode.Horizontal);
                e.Graphics.FillRectangle(b, r);
            };
            // A Panel does not repaint its whole surface on resize by default, so without this the
            // gradient would be redrawn only in the newly exposed strips and show seams.
            p.Resize += (s, e) => p.Invalidate();

            // The transparent, docked label lets the panel's gradient show behind the white text.
            var l = new Label {
                Text = text, ForeColor = Color.White, BackColor = Color.Transparent,
                Font = AppFont.Get(13f, FontStyle.Bold), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            p.Controls.Add(l);
            return p;
        }

        public static Button Primary(string text, float size, Size sz) {
            // BackColor takes effect only because the button is flat and UseVisualStyleBackColor
            // is false.
            var b = new Button {
                Text = text, Font = AppFont.Get(size, FontStyle.Bold),
                BackColor = Teal, ForeColor = OnTeal,
                FlatStyle = FlatStyle.Flat, Size = sz, Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            // There is no border, and the fill lightens to TealLite on hover and darkens to
            // TealDeep while pressed.
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = TealLite;
            b.FlatAppearance.MouseDownBackColor = TealDeep;
            return b;
        }

        public static Button Secondary(string text, float size, Size sz) {
            var b = new Button {
                Text = text, Font = AppFont.Get(size, FontStyle.Regular),
                BackColor = Card, ForeColor = Ink,
                FlatStyle = FlatStyle.Flat, Size = sz, Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            // A one-pixel Line border keeps the Card-coloured button visible on Card backgrounds;
            // no press colour is set, so pressing uses the flat style's default.
            b.FlatAppearance.BorderColor = Line;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.MouseOverBackColor = TealSoft;
            return b;
        }

        /// <summary>
        /// The same instance is changed and returned, so the call can wrap a new TextBox
        /// expression.
        /// </summary>
        public static TextBox Input(TextBox t) {
            t.BackColor = Card;
            t.ForeColor = Ink;
            t.BorderStyle = BorderStyle.FixedSingle;
            return t;
        }

        public static void Apply(Form f) {
            f.BackColor = Bg;
            f.ForeColor = Ink;
            // In light mode the caption is left as the system draws it.
            if (!Dark) return;
            // نوار عنوان تیره (DWM)
            f.HandleCreated += (s, e) => {
                // The returned code is ignored and exceptions are swallowed, so any failure just
                // leaves the default caption.
                try { int on = 1; DwmSetWindowAttribute(f.Handle, 20, ref on, 4); } catch { }
            };
        }
    }
}

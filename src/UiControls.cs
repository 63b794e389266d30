/*
 * Two self-painted controls that use Theme for colours, fonts and DPI scaling. UiButton draws a
 * rounded button in one of three styles and picks its fill and border from its hover, pressed and
 * focus state. It centres an optional glyph and its text, and Space or Enter raise Click. UiToggle
 * draws a switch track and knob to the left of its label and flips Checked on a left mouse up,
 * raising CheckedChanged only when the value changes. Each control creates its own font and
 * disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VediCom {
    /// <summary>Custom-painted pill button with hover and keyboard state.</summary>
    internal sealed class UiButton : Control {
        /// <summary>
        /// Secondary is the default; any value other than Primary or Ghost paints through the
        /// default branch as Secondary.
        /// </summary>
        public enum Style { Primary, Secondary, Ghost }

        private bool _hover;
        private bool _pressed;
        /// <summary>
        /// The font used for painting; it starts as one the button creates.
        /// </summary>
        private Font _font;
        // True while _font is the one this button created; Font may be the parent's or shared.
        private bool _ownsFont;
        private string _glyph;

        public UiButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            TabStop = true;
            _font = Theme.FontUi(9.75f, FontStyle.Bold);
            _ownsFont = true;
            Height = Theme.Px(36f);
        }

        private Style _style = Style.Secondary;
        public Style StyleKind {
            get { return _style; }
            set { _style = value; Invalidate(); }
        }

        public string Glyph {
            get { return _glyph; }
            set { _glyph = value; Invalidate(); }
        }

        protected override void OnFontChanged(EventArgs e) {
            base.OnFontChanged(e);
            // The owned font is disposed once and painting switches to Font. _ownsFont then stays
            // false, so later font changes never dispose a font the button did not create.
            if (_ownsFont) _font.Dispose();
            _ownsFont = false;
            _font = Font;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so the button does not stay drawn pressed after
        /// the pointer is dragged out.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e) {
            // A left press takes focus, so the focus cue and keyboard activation follow the mouse.
            if (e.Button == MouseButtons.Left) { _pressed = true; Focus(); Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.EnableQuality(g);
            // The rectangle is inset half a pixel and shrunk by one so the 1 px antialiased border
            // falls fully inside the control.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float radius = Theme.Pxf(9f);

            switch (_style) {
                case Style.Primary: {
                    // Primary uses a vertical gradient between Accent and AccentDeep. Hover moves
                    // the top stop from 0.25 to 0.55 and the bottom stop from 0.45 to 0.8 toward
                    // AccentDeep; pressed uses darker fixed stops.
                    Color top = _pressed ? Theme.AccentDeep : Theme.Blend(Theme.Accent, Theme.AccentDeep, _hover ? 0.55f : 0.25f);
                    Color bottom = _pressed ? Theme.Blend(Theme.Accent, Theme.AccentDeep, 0.7f) : Theme.Blend(Theme.Accent, Theme.AccentDeep, _hover ? 0.8f : 0.45f);
                    using (LinearGradientBrush fill = new LinearGradientBrush(rect, top, bottom, LinearGradientMode.Vertical))
                        Theme.FillRounded(g, rect, radius, fill);
                    break;
                }
                case Style.Ghost: {
                    // Ghost has no fill at rest; hover or press adds translucent white, stronger
                    // while pressed.
                    if (_hover || _pressed) Theme.FillRounded(g, rect, radius, Color.FromArgb(_pressed ? 28 : 18, 255, 255, 255));
                    Theme.DrawRounded(g, rect, radius, Theme.WithAlpha(Theme.BorderStrong, _hover ? 220 : 150), 1f);
                    break;
                }
                default: {
                    Color fill = _pressed ? Color.FromArgb(30, 40, 54) : _hover ? Color.FromArgb(26, 36, 49) : Color.FromArgb(20, 28, 39);
                    Theme.FillRounded(g, rect, radius, fill);
                    Theme.DrawRounded(g, rect, radius, _hover ? Theme.BorderStrong : Theme.Border, 1f);
                    break;
                }
            }

            if (Focused && ShowFocusCues) {
                Theme.DrawRounded(g, new RectangleF(2.5f, 2.5f, Width - 5, Height - 5), radius - 1f, Theme.WithAlpha(Theme.Accent, 130), 1f);
            }

            Color textColor = _style == Style.Primary ? Color.White : (_style == Style.Ghost && !_hover ? Theme.TextSecondary : Theme.TextPrimary);
            string text = Text;
            int glyphWidth = 0;
            // The glyph width includes two trailing spaces as a gap, and glyph plus text are
            // centred together. Example: width 120, text 60, glyph 20 gives left 20, the glyph at
            // 20 and the text at 40; left is clamped at 0 when the content is wider than the
            // button.
            if (!string.IsNullOrEmpty(_glyph)) glyphWidth = Theme.MeasureText(g, _glyph + "  ", _font);
            int textWidth = Theme.MeasureText(g, text, _font);
            int left = Math.Max(0, (Width - textWidth - glyphWidth) / 2);
            Rectangle textRect = new Rectangle(left + glyphWidth, 0, textWidth + 2, Height);
            if (glyphWidth > 0) Theme.DrawText(g, _glyph, _font, textColor, new Rectangle(left, 0, glyphWidth, Height), TextFormatFlags.Default);
            Theme.DrawText(g, text, _font, textColor, textRect, TextFormatFlags.Default);
        }

        protected override bool IsInputKey(Keys keyData) {
            // Space and Enter are marked as input keys so they reach OnKeyDown instead of being
            // handled as dialog keys.
            if (keyData == Keys.Space || keyData == Keys.Return) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) {
                // Activation runs on key down, so a held key repeats Click with auto-repeat.
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void Dispose(bool disposing) {
            // Only a font this button created is disposed; an assigned Font is left to its owner.
            if (disposing && _ownsFont) _font.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Switch-style toggle with a text label beside the track.</summary>
    internal sealed class UiToggle : Control {
        public event EventHandler CheckedChanged;

        /// <summary>
        /// The toggle starts checked.
        /// </summary>
        private bool _checked = true;
        private bool _hover;
        private Font _labelFont;

        public UiToggle() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Height = Theme.Px(30f);
            _labelFont = Theme.FontUi(9.25f, FontStyle.Regular);
        }

        public bool Checked {
            get { return _checked; }
            set {
                // Redundant sets return early, so CheckedChanged is raised only when the value
                // actually changes, after the repaint is queued.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) Checked = !Checked;
            base.OnMouseUp(e);
        }

        public int PreferredWidth(Graphics g) {
            // The label width plus a scaled 46 px covers the 34 px track, the 8 px gap and a
            // little slack.
            return Theme.MeasureText(g, Text, _labelFont) + Theme.Px(46f);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.EnableQuality(g);
            int trackW = Theme.Px(34f);
            int trackH = Theme.Px(18f);
            // A scaled 34×18 track, vertically centred at the left edge.
            RectangleF track = new RectangleF(0f, (Height - trackH) / 2f, trackW, trackH);

            Color fill = _checked ? Theme.Blend(Theme.Accent, Theme.AccentDeep, 0.35f) : Color.FromArgb(38, 50, 66);
            if (_hover) fill = Theme.Blend(fill, Color.White, 0.08f);
            Theme.FillRounded(g, track, trackH / 2f, fill);

            float inner = trackH - Theme.Pxf(4f);
            // The knob is the track height less 4 px across, with a 2 px inset, on the right when
            // checked. Example at unit scale: inner 14, checked x = 34 − 14 − 2 = 18, centre 25,
            // radius 7.
            float cx = _checked ? track.Right - inner - Theme.Pxf(2f) : track.X + Theme.Pxf(2f);
            Theme.FillCircle(g, cx + (inner / 2f), track.Y + (trackH / 2f), inner / 2f, _checked ? Color.White : Color.FromArgb(150, 164, 180));

            // The label starts 8 px right of the track and fills the remaining width.
            Rectangle textRect = new Rectangle(trackW + Theme.Px(8f), 0, Width - trackW - Theme.Px(8f), Height);
            Theme.DrawText(g, Text, _labelFont, _hover ? Theme.TextPrimary : Theme.TextSecondary, textRect, TextFormatFlags.Default);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) _labelFont.Dispose();
            base.Dispose(disposing);
        }
    }
}

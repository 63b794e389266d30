using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace VediCom
{
    /// <summary>
    /// Palette, fonts and drawing helpers shared by every painted part. Sizes are given in 96-DPI
    /// units and multiplied by Scale, which MainForm sets when its handle is created.
    /// </summary>
    internal static class Theme
    {
        /// <summary>0 until MainForm.OnHandleCreated sets it from the screen DPI.</summary>
        public static float Scale;

        public static readonly Color Accent = Color.FromArgb(59, 130, 246);
        public static readonly Color AccentDeep = Color.FromArgb(37, 78, 200);
        public static readonly Color Green = Color.FromArgb(52, 211, 153);
        public static readonly Color Amber = Color.FromArgb(251, 191, 36);
        public static readonly Color Red = Color.FromArgb(248, 81, 89);
        public static readonly Color TextPrimary = Color.FromArgb(230, 237, 243);
        public static readonly Color TextSecondary = Color.FromArgb(148, 163, 184);
        public static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
        public static readonly Color Border = Color.FromArgb(30, 42, 56);
        public static readonly Color BorderStrong = Color.FromArgb(51, 68, 88);
        public static readonly Color Card = Color.FromArgb(19, 28, 39);
        public static readonly Color CardTop = Color.FromArgb(21, 31, 43);
        public static readonly Color CardHover = Color.FromArgb(27, 39, 54);
        public static readonly Color Well = Color.FromArgb(11, 17, 25);

        // Avatar colours for the process chips; AvatarColor picks one from the name.
        private static readonly Color[] AvatarPalette =
        {
            Color.FromArgb(59, 130, 246), Color.FromArgb(168, 85, 247), Color.FromArgb(236, 72, 153),
            Color.FromArgb(245, 158, 11), Color.FromArgb(16, 185, 129), Color.FromArgb(14, 165, 233),
            Color.FromArgb(239, 68, 68), Color.FromArgb(132, 204, 22)
        };

        public static int Px(float value) { return (int)Math.Round(value * Scale); }

        public static float Pxf(float value) { return value * Scale; }

        public static Font FontUi(float size) { return FontUi(size, FontStyle.Regular); }

        public static Font FontUi(float size, FontStyle style) { return new Font("Segoe UI", size, style, GraphicsUnit.Point); }

        public static Font Mono(float size, FontStyle style) { return new Font("Consolas", size, style, GraphicsUnit.Point); }

        public static void EnableQuality(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        // Every text is one line, vertically centred, with '&' shown as it is; callers add only
        // alignment and ellipsis flags.
        private const TextFormatFlags BaseFlags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        public static int MeasureText(Graphics g, string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue), BaseFlags).Width;
        }

        public static void DrawText(Graphics g, string text, Font font, Color color, Rectangle rect)
        {
            DrawText(g, text, font, color, rect, TextFormatFlags.Default);
        }

        public static void DrawText(Graphics g, string text, Font font, Color color, Rectangle rect, TextFormatFlags flags)
        {
            if (string.IsNullOrEmpty(text)) return;
            TextRenderer.DrawText(g, text, font, rect, color, flags | BaseFlags);
        }

        public static GraphicsPath RoundedRect(RectangleF rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float r = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);
            if (r <= 0f)
            {
                path.AddRectangle(rect);
                return path;
            }
            float d = r * 2f;
            path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
            path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
            path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        public static void FillRounded(Graphics g, RectangleF rect, float radius, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color)) FillRounded(g, rect, radius, brush);
        }

        public static void FillRounded(Graphics g, RectangleF rect, float radius, Brush brush)
        {
            using (GraphicsPath path = RoundedRect(rect, radius)) g.FillPath(brush, path);
        }

        public static void DrawRounded(Graphics g, RectangleF rect, float radius, Color color, float width)
        {
            using (Pen pen = new Pen(color, width))
            using (GraphicsPath path = RoundedRect(rect, radius))
                g.DrawPath(pen, path);
        }

        public static void FillCircle(Graphics g, float cx, float cy, float radius, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color))
                g.FillEllipse(brush, cx - radius, cy - radius, radius * 2f, radius * 2f);
        }

        public static Color WithAlpha(Color color, int alpha)
        {
            return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);
        }

        /// <summary>t = 0 gives a, t = 1 gives b; alpha is blended too.</summary>
        public static Color Blend(Color a, Color b, float t)
        {
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t),
                (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t),
                (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The same name gives the same colour on every run and machine: FNV-1a over the
        /// characters, not string.GetHashCode, which may differ between runtimes.
        /// </summary>
        public static Color AvatarColor(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name ?? string.Empty)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return AvatarPalette[hash % (uint)AvatarPalette.Length];
        }
    }
}

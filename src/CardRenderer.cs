/*
 * Paints one serial-port card with GDI+ and builds the matching plain text for the clipboard and
 * tooltip. Draw takes the card bounds, a PortStatus, an optional busy duration, a hover flag and a
 * pulse value. It paints in layers: gradient background, a border tinted red when busy, an accent
 * bar, the status pill, the port badge, the title, a meta line, process chips, the duration and a
 * footer id. Every size goes through Theme.Pxf. StatusPillBounds and StatusDotCenter repeat Draw's
 * padding and top offset so callers can find the pill without painting. The class keeps no state,
 * and fonts and brushes are created and disposed within each call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace VediCom
{
    internal static class CardRenderer
    {
        /// <summary>
        /// Card height for callers to use; Draw itself lays everything out from the bounds passed
        /// to it and never reads this value.
        /// </summary>
        public const float CardHeight = 122f;

        /// <summary>
        /// Rebuilds the pill rectangle from the same 16 right padding, 14 top offset and 104 width
        /// that Draw uses, so callers can locate the pill without painting.
        /// </summary>
        public static RectangleF StatusPillBounds(RectangleF bounds)
        {
            float pad = Theme.Pxf(16f);
            float top = Theme.Pxf(14f);
            return new RectangleF(
                bounds.Right - pad - Theme.Pxf(104f),
                bounds.Y + top,
                Theme.Pxf(104f),
                Theme.Pxf(26f));
        }

        /// <summary>
        /// The 13 horizontal offset from the pill's left edge is the same one DrawStatusPill uses
        /// for its dot.
        /// </summary>
        public static PointF StatusDotCenter(RectangleF bounds)
        {
            RectangleF pill = StatusPillBounds(bounds);
            return new PointF(pill.X + Theme.Pxf(13f), pill.Y + pill.Height / 2f);
        }

        public static void Draw(Graphics g, RectangleF bounds, PortStatus status, TimeSpan? busyFor, bool hover, float pulse)
        {
            float radius = Theme.Pxf(12f);
            bool busy = status.IsBusy;

            // When the card is not hovered, the bottom of the gradient is a fixed dark colour
            // instead of a Theme value.
            Color top = hover ? Theme.CardHover : Theme.CardTop;
            Color bottom = hover ? Theme.Card : Color.FromArgb(15, 22, 31);
            using (LinearGradientBrush fill = new LinearGradientBrush(
                new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height + 2f),
                top,
                bottom,
                LinearGradientMode.Vertical))
            {
                Theme.FillRounded(g, bounds, radius, fill);
            }

            Color border = hover ? Theme.BorderStrong : Theme.Border;
            if (busy)
            {
                // A busy card's border is mixed toward red, more strongly on hover (0.55) than at
                // rest (0.38).
                border = Theme.Blend(border, Theme.Red, hover ? 0.55f : 0.38f);
            }
            Theme.DrawRounded(g, bounds, radius, border, 1f);

            if (busy)
            {
                DrawAccentBar(g, bounds, radius);
            }

            float pad = Theme.Pxf(16f);
            float topPad = Theme.Pxf(14f);
            RectangleF pill = new RectangleF(
                bounds.Right - pad - Theme.Pxf(104f),
                bounds.Y + topPad,
                Theme.Pxf(104f),
                Theme.Pxf(24f));
            DrawStatusPill(g, pill, busy, pulse);

            RectangleF badge = new RectangleF(bounds.X + pad, bounds.Y + topPad, Theme.Pxf(92f), Theme.Pxf(54f));
            DrawPortBadge(g, badge, status.Info.PortName, busy);

            float contentLeft = badge.Right + Theme.Pxf(16f);
            // The content column runs from the badge's right edge up to 12 before the pill. It
            // never shrinks below 60, so on a very narrow card the text may run under the pill
            // rather than vanish.
            float contentWidth = Math.Max(Theme.Pxf(60f), pill.X - Theme.Pxf(12f) - contentLeft);

            using (Font titleFont = Theme.FontUi(11.75f, FontStyle.Bold))
            {
                // The title falls back from Description to FriendlyName and then to the literal
                // "Porta seriale", so the title slot is never blank.
                string title = FirstNonEmpty(status.Info.Description, status.Info.FriendlyName, "Porta seriale");
                Theme.DrawText(
                    g,
                    title,
                    titleFont,
                    Theme.TextPrimary,
                    new Rectangle((int)contentLeft, (int)(bounds.Y + topPad - Theme.Pxf(1f)), (int)contentWidth, (int)Theme.Pxf(21f)),
                    TextFormatFlags.EndEllipsis);
            }

            DrawMetaLine(g, status.Info, new RectangleF(contentLeft, bounds.Y + topPad + Theme.Pxf(23f), contentWidth, Theme.Pxf(18f)));
            DrawProcessLine(g, status, new RectangleF(contentLeft, bounds.Y + topPad + Theme.Pxf(46f), contentWidth, Theme.Pxf(26f)));

            // The busy duration appears only when the caller passes one. It is right-aligned in a
            // 120-wide strip just under the pill.
            if (busyFor.HasValue)
            {
                using (Font subFont = Theme.FontUi(8.25f, FontStyle.Regular))
                {
                    Rectangle durationRect = new Rectangle(
                        (int)(bounds.Right - pad - Theme.Pxf(120f)),
                        (int)(pill.Bottom + Theme.Pxf(4f)),
                        (int)Theme.Pxf(120f),
                        (int)Theme.Pxf(16f));
                    Theme.DrawText(
                        g,
                        FormatDuration(busyFor.Value),
                        subFont,
                        Theme.WithAlpha(Theme.Red, 200),
                        durationRect,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                }
            }

            using (Font pnpFont = Theme.Mono(7.75f, FontStyle.Regular))
            {
                // The footer shows the PnP id, or the service name when the PnP id is null or
                // empty.
                string footer = string.IsNullOrEmpty(status.Info.PnpId) ? status.Info.Service : status.Info.PnpId;
                Rectangle footerRect = new Rectangle(
                    (int)(bounds.X + pad),
                    (int)(bounds.Bottom - Theme.Pxf(24f)),
                    (int)(bounds.Width - pad * 2f),
                    (int)Theme.Pxf(14f));
                Theme.DrawText(g, footer, pnpFont, Theme.TextMuted, footerRect, TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Draws a 3-wide bar down the left edge, inset 10 from the top and bottom. A corner radius
        /// of half its width gives both ends full round caps. The colour fades from opaque red to
        /// alpha 40.
        /// </summary>
        private static void DrawAccentBar(Graphics g, RectangleF bounds, float radius)
        {
            RectangleF bar = new RectangleF(bounds.X, bounds.Y + Theme.Pxf(10f), Theme.Pxf(3f), bounds.Height - Theme.Pxf(20f));
            using (LinearGradientBrush brush = new LinearGradientBrush(
                bar,
                Theme.Red,
                Theme.WithAlpha(Theme.Red, 40),
                LinearGradientMode.Vertical))
            {
                Theme.FillRounded(g, bar, bar.Width / 2f, brush);
            }
        }

        /// <summary>
        /// Splits the port name into a small prefix line and a large number line, both centred in a
        /// rounded well whose outline is tinted red when busy.
        /// </summary>
        private static void DrawPortBadge(Graphics g, RectangleF rect, string portName, bool busy)
        {
            Theme.FillRounded(g, rect, Theme.Pxf(10f), Theme.Well);
            Color accent = busy ? Theme.Red : Theme.Accent;
            Theme.DrawRounded(g, rect, Theme.Pxf(10f), Theme.WithAlpha(accent, busy ? 70 : 45), 1f);

            string prefix = "COM";
            string number = portName;
            // The split happens at the first case-insensitive "COM", and any text before it is
            // dropped. "COM12" gives "COM" and "12"; "com3" keeps its casing as "com" and "3". A
            // name without "COM" shows the default "COM" prefix above the whole name.
            int idx = portName.IndexOf("COM", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                prefix = portName.Substring(idx, 3);
                number = portName.Substring(idx + 3);
            }

            using (Font prefixFont = Theme.FontUi(7.5f, FontStyle.Bold))
            using (Font numberFont = Theme.FontUi(17f, FontStyle.Bold))
            {
                int prefixH = (int)Theme.Pxf(12f);
                Theme.DrawText(
                    g,
                    prefix,
                    prefixFont,
                    Theme.TextMuted,
                    new Rectangle((int)rect.X, (int)(rect.Y + Theme.Pxf(10f)), (int)rect.Width, prefixH),
                    TextFormatFlags.HorizontalCenter);
                Theme.DrawText(
                    g,
                    number,
                    numberFont,
                    busy ? Color.FromArgb(255, 214, 220) : Theme.TextPrimary,
                    new Rectangle((int)rect.X, (int)(rect.Y + Theme.Pxf(19f)), (int)rect.Width, (int)Theme.Pxf(26f)),
                    TextFormatFlags.HorizontalCenter);
            }
        }

        /// <summary>
        /// The pill background and outline are red when busy and green otherwise, with a dot at
        /// x+13 and a fixed label after it.
        /// </summary>
        private static void DrawStatusPill(Graphics g, RectangleF rect, bool busy, float pulse)
        {
            Color accent = busy ? Theme.Red : Theme.Green;
            Theme.FillRounded(g, rect, rect.Height / 2f, Theme.WithAlpha(accent, busy ? 26 : 20));
            Theme.DrawRounded(g, rect, rect.Height / 2f, Theme.WithAlpha(accent, busy ? 90 : 60), 1f);

            float dotX = rect.X + Theme.Pxf(13f);
            float dotY = rect.Y + rect.Height / 2f;

            if (busy)
            {
                // For pulse from 0 to 1 the halo grows while it fades. At pulse 0 its radius is
                // 5.5 and its alpha 40; at pulse 1 its radius is 9 and its alpha is 0. The caller
                // animates pulse to make the ring throb.
                float ring = Theme.Pxf(5.5f) + Theme.Pxf(3.5f) * pulse;
                Theme.FillCircle(g, dotX, dotY, ring, Theme.WithAlpha(accent, (int)(40f * (1f - pulse))));
            }
            Theme.FillCircle(g, dotX, dotY, Theme.Pxf(3.5f), accent);

            using (Font font = Theme.FontUi(7.9f, FontStyle.Bold))
            {
                Rectangle textRect = new Rectangle((int)(rect.X + Theme.Pxf(21f)), (int)rect.Y, (int)(rect.Width - Theme.Pxf(26f)), (int)rect.Height);
                Theme.DrawText(
                    g,
                    busy ? "OCCUPATA" : "LIBERA",
                    font,
                    busy ? Color.FromArgb(255, 190, 200) : Color.FromArgb(170, 240, 205),
                    textRect,
                    TextFormatFlags.Default);
            }
        }

        /// <summary>
        /// Lays segments left to right with a running x: a transport chip, then VID:PID, then the
        /// driver name. Each later segment is skipped once x reaches the right edge.
        /// </summary>
        private static void DrawMetaLine(Graphics g, PortInfo info, RectangleF rect)
        {
            float x = rect.X;
            float right = rect.Right;

            // An empty transport is shown as "Seriale", and that label also picks the chip colour.
            string transport = string.IsNullOrEmpty(info.Transport) ? "Seriale" : info.Transport;
            Color tColor = TransportColor(transport);
            using (Font tFont = Theme.FontUi(7.6f, FontStyle.Bold))
            {
                int w = Theme.MeasureText(g, transport, tFont);
                // The chip is the measured text plus 16 of padding, capped at the space left, so a
                // long transport name cannot push past the line.
                float chipW = Math.Min(w + Theme.Pxf(16f), right - x);
                RectangleF badge = new RectangleF(x, rect.Y + Theme.Pxf(1f), chipW, Theme.Pxf(17f));
                Theme.FillRounded(g, badge, Theme.Pxf(6f), Theme.WithAlpha(tColor, 26));
                Theme.DrawRounded(g, badge, Theme.Pxf(6f), Theme.WithAlpha(tColor, 80), 1f);
                Theme.DrawText(g, transport, tFont, tColor, new Rectangle((int)badge.X, (int)badge.Y, (int)badge.Width, (int)badge.Height), TextFormatFlags.HorizontalCenter);
                x = badge.Right + Theme.Pxf(8f);
            }

            using (Font infoFont = Theme.FontUi(8.5f, FontStyle.Regular))
            {
                if (!string.IsNullOrEmpty(info.VidPid) && x < right)
                {
                    string seg = "VID:PID " + info.VidPid;
                    int w = Theme.MeasureText(g, seg, infoFont);
                    // The segment width is clamped to the space left and to at least zero, so a
                    // segment that barely fits is cut off with an ellipsis instead of overflowing.
                    Theme.DrawText(g, seg, infoFont, Theme.TextSecondary, new Rectangle((int)x, (int)rect.Y, Math.Max(0, Math.Min(w + 2, (int)(right - x))), (int)rect.Height), TextFormatFlags.EndEllipsis);
                    x += w + Theme.Pxf(10f);
                }
                if (!string.IsNullOrEmpty(info.Service) && x < right)
                {
                    string seg = "driver " + info.Service.ToLowerInvariant();
                    int w = Theme.MeasureText(g, seg, infoFont);
                    Theme.DrawText(g, seg, infoFont, Theme.TextMuted, new Rectangle((int)x, (int)rect.Y, Math.Max(0, Math.Min(w + 2, (int)(right - x))), (int)rect.Height), TextFormatFlags.EndEllipsis);
                }
            }
        }

        /// <summary>
        /// When the port is idle, this draws a green dot and a message and returns. Otherwise it
        /// draws one chip per process until space runs out, then a "+N" chip for the processes it
        /// could not show.
        /// </summary>
        private static void DrawProcessLine(Graphics g, PortStatus status, RectangleF rect)
        {
            if (!status.IsBusy)
            {
                Theme.FillCircle(g, rect.X + Theme.Pxf(4f), rect.Y + rect.Height / 2f, Theme.Pxf(4f), Theme.WithAlpha(Theme.Green, 190));
                using (Font font = Theme.FontUi(9f, FontStyle.Regular))
                {
                    Theme.DrawText(g, "Nessun processo collegato", font, Theme.TextSecondary, new Rectangle((int)(rect.X + Theme.Pxf(14f)), (int)rect.Y, (int)(rect.Width - Theme.Pxf(14f)), (int)rect.Height), TextFormatFlags.EndEllipsis);
                }
                return;
            }

            List<PortUsage> usages = status.Usages;
            float x = rect.X;
            float right = rect.Right;
            // If the status is busy but Usages is empty, the loop draws nothing, shown equals the
            // count, and no "+N" chip appears.
            float height = Theme.Pxf(26f);

            int shown = 0;
            foreach (PortUsage usage in usages)
            {
                // A null process name is replaced by "PID n", so the chip always has a label and
                // an initial.
                string name = usage.ProcessName ?? ("PID " + usage.ProcessId.ToString(CultureInfo.InvariantCulture));
                using (Font nameFont = Theme.FontUi(9f, FontStyle.Bold))
                using (Font pidFont = Theme.FontUi(7.9f, FontStyle.Regular))
                {
                    string pidText = "PID " + usage.ProcessId.ToString(CultureInfo.InvariantCulture);
                    float nameW = Theme.MeasureText(g, name, nameFont);
                    float pidW = Theme.MeasureText(g, pidText, pidFont);
                    // The chip width adds up the avatar slot (26), a gap (8), the name, a gap (6),
                    // the PID text and end padding (10).
                    float chipW = Theme.Pxf(26f) + Theme.Pxf(8f) + nameW + Theme.Pxf(6f) + pidW + Theme.Pxf(10f);
                    // While more processes remain after this one, 44 is held back for the "+N"
                    // chip. With 3 usages the reserve is 44 for the first two chips and 0 for the
                    // last.
                    float reserve = (shown + 1 < usages.Count) ? Theme.Pxf(44f) : 0f;
                    if (x + chipW > right - reserve)
                    {
                        // The first chip is always drawn, squeezed to the space left but never
                        // below 96. Any later chip that does not fit stops the loop.
                        if (shown == 0)
                        {
                            chipW = Math.Max(Theme.Pxf(96f), right - x - reserve);
                        }
                        else
                        {
                            break;
                        }
                    }

                    RectangleF chip = new RectangleF(x, rect.Y, chipW, height);
                    Theme.FillRounded(g, chip, height / 2f, Color.FromArgb(11, 17, 25));
                    Theme.DrawRounded(g, chip, height / 2f, Theme.WithAlpha(Theme.Red, 55), 1f);

                    // A process flagged SameAsUs gets the accent colour; every other process gets
                    // a colour from Theme.AvatarColor based on its name.
                    Color avatar = usage.SameAsUs ? Theme.Accent : Theme.AvatarColor(name);
                    float dotRadius = Theme.Pxf(8f);
                    float dotX = chip.X + Theme.Pxf(14f);
                    float dotY = chip.Y + height / 2f;
                    Theme.FillCircle(g, dotX, dotY, dotRadius, Theme.WithAlpha(avatar, 220));
                    using (Font initialFont = Theme.FontUi(8.5f, FontStyle.Bold))
                    {
                        // An empty name shows "?" instead of an initial.
                        string initial = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
                        Theme.DrawText(
                            g,
                            initial,
                            initialFont,
                            Color.White,
                            new Rectangle((int)(dotX - dotRadius), (int)(dotY - dotRadius), (int)(dotRadius * 2f), (int)(dotRadius * 2f)),
                            TextFormatFlags.HorizontalCenter);
                    }

                    float nameLeft = dotX + dotRadius + Theme.Pxf(7f);
                    // The space for the name is what remains after keeping room for the PID text
                    // and its padding. When that is smaller than the name, the name is cut off
                    // with an ellipsis.
                    float available = Math.Max(0f, chip.Right - Theme.Pxf(10f) - Theme.Pxf(6f) - Theme.MeasureText(g, pidText, pidFont) - nameLeft);
                    Theme.DrawText(g, name, nameFont, Theme.TextPrimary, new Rectangle((int)nameLeft, (int)chip.Y, (int)Math.Min(nameW + 2, available), (int)height), TextFormatFlags.EndEllipsis);

                    float pidLeft = nameLeft + Math.Min(nameW, available) + Theme.Pxf(6f);
                    // The PID is drawn only if at least 8 remains before the chip's right edge; a
                    // forced narrow first chip may show only the name.
                    if (pidLeft < chip.Right - Theme.Pxf(8f))
                    {
                        Theme.DrawText(g, pidText, pidFont, Theme.TextMuted, new Rectangle((int)pidLeft, (int)chip.Y, (int)(chip.Right - pidLeft - Theme.Pxf(8f)), (int)height), TextFormatFlags.EndEllipsis);
                    }

                    x = chip.Right + Theme.Pxf(8f);
                    shown++;
                }
            }

            if (shown < usages.Count)
            {
                using (Font moreFont = Theme.FontUi(8.25f, FontStyle.Bold))
                {
                    string extra = "+" + (usages.Count - shown).ToString(CultureInfo.InvariantCulture);
                    // The "+N" chip is 40 wide. If that would pass the right edge it shrinks to
                    // fit, but never below 26.
                    RectangleF chip = new RectangleF(x, rect.Y, Theme.Pxf(40f), height);
                    if (chip.Right > right)
                    {
                        chip.Width = Math.Max(Theme.Pxf(26f), right - chip.X);
                    }
                    Theme.FillRounded(g, chip, height / 2f, Theme.WithAlpha(Theme.Red, 16));
                    Theme.DrawRounded(g, chip, height / 2f, Theme.WithAlpha(Theme.Red, 45), 1f);
                    Theme.DrawText(g, extra, moreFont, Theme.WithAlpha(Theme.Red, 220), new Rectangle((int)chip.X, (int)chip.Y, (int)chip.Width, (int)chip.Height), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                }
            }
        }

        /// <summary>
        /// Builds multi-line text with one line per known field. Optional fields are omitted when
        /// null or empty, and each process gets its own line plus an indented path line.
        /// </summary>
        public static string BuildClipboardText(PortStatus status)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Porta " + status.Info.PortName + " - " + (status.IsBusy ? "OCCUPATA" : "libera"));
            sb.AppendLine("Dispositivo: " + FirstNonEmpty(status.Info.Description, status.Info.FriendlyName, "-"));
            if (!string.IsNullOrEmpty(status.Info.Manufacturer))
            {
                sb.AppendLine("Produttore: " + status.Info.Manufacturer);
            }
            if (!string.IsNullOrEmpty(status.Info.VidPid))
            {
                sb.AppendLine("VID:PID: " + status.Info.VidPid);
            }
            if (!string.IsNullOrEmpty(status.Info.PnpId))
            {
                sb.AppendLine("ID hardware: " + status.Info.PnpId);
            }
            if (!string.IsNullOrEmpty(status.Info.Location))
            {
                sb.AppendLine("Posizione: " + status.Info.Location);
            }
            foreach (PortUsage usage in status.Usages)
            {
                // Unlike DrawProcessLine, there is no PID fallback here: a null ProcessName
                // concatenates as empty text before "(PID".
                sb.Append("Processo: " + usage.ProcessName + " (PID " + usage.ProcessId.ToString(CultureInfo.InvariantCulture) + ")");
                if (!string.IsNullOrEmpty(usage.ProcessDescription))
                {
                    sb.Append(" - " + usage.ProcessDescription);
                }
                sb.AppendLine();
                if (!string.IsNullOrEmpty(usage.ProcessPath))
                {
                    sb.AppendLine("  Percorso: " + usage.ProcessPath);
                }
            }
            return sb.ToString();
        }

        public static string BuildTooltip(PortStatus status)
        {
            // Uses the same text as the clipboard with the trailing newline and any other trailing
            // whitespace removed.
            return BuildClipboardText(status).TrimEnd();
        }

        /// <summary>
        /// Picks the coarsest fitting unit and truncates. For example, 45 s gives "da 45 s", 150 s
        /// gives "da 2 min" and 3 h 25 min gives "da 3 h 25 min". Hours come from TotalHours, so 26
        /// h reads "da 26 h"; negative spans fall into the first branch.
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            if (value.TotalSeconds < 1) return "da meno di 1 s";
            if (value.TotalMinutes < 1) return "da " + ((int)value.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s";
            if (value.TotalHours < 1) return "da " + ((int)value.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min";
            return "da " + ((int)value.TotalHours).ToString(CultureInfo.InvariantCulture) + " h " + value.Minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// Matches substrings of the lowercased label in order, so "Bluetooth" wins over "USB" when
        /// both appear. Any label without a match gets the neutral grey.
        /// </summary>
        private static Color TransportColor(string transport)
        {
            string t = transport.ToLowerInvariant();
            if (t.Contains("bluetooth"))
            {
                return Color.FromArgb(167, 139, 250);
            }
            if (t.Contains("usb"))
            {
                return Theme.Accent;
            }
            if (t.Contains("virtual"))
            {
                return Color.FromArgb(45, 212, 191);
            }
            return Color.FromArgb(148, 163, 184);
        }

        /// <summary>
        /// Returns the first argument that is neither null nor empty, or an empty string when none
        /// qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }
    }
}

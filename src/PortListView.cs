/*
 * Draws a scrollable list of port status cards on one self-painted control and handles its mouse
 * and keyboard input. SetPorts replaces the list and records, for each busy port, since when it
 * has held the same set of process ids. It then recounts busy cards, starts or stops the timer,
 * clamps the scroll and marks the card bitmap stale. Painting renders every card once into an
 * offscreen bitmap, copies the visible part at the scroll offset, then draws the pulsing status
 * rings, scrollbar thumb and toast on top. The timer advances the pulse and expires the toast, and
 * stops itself when neither is active. Clicking a card copies its details to the clipboard and
 * raises PortActivated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VediCom {
    /// <summary>
    /// Virtualised canvas that draws port cards itself instead of hosting a control per port.
    /// </summary>
    internal sealed class PortListView : Control {
        /// <summary>
        /// Raised after a left click on a card, after the clipboard attempt, with EventArgs.Empty,
        /// so handlers are not told which card was clicked.
        /// </summary>
        public event EventHandler PortActivated;

        private readonly List<PortStatus> _ports = new List<PortStatus>();
        /// <summary>
        /// Port name to the time the port was first seen busy with its current set of process ids;
        /// case-insensitive keys, so "COM3" and "com3" share one entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _busySince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sorted, comma-joined process ids last seen for each busy port; when they change, the
        /// entry in _busySince restarts.
        /// </summary>
        private readonly Dictionary<string, string> _busySignature = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ToolTip _tooltip = new ToolTip();
        private readonly Timer _animation = new Timer();

        /// <summary>
        /// Vertical offset of the content in pixels; ClampScroll keeps it between 0 and MaxScroll.
        /// </summary>
        private float _scroll;
        /// <summary>
        /// Animation phase in the range 0 to 1, which sets both the ring radius and its alpha.
        /// </summary>
        private float _pulse;
        private bool _dragging;
        /// <summary>
        /// Distance from the thumb top to the pointer at grab time, so the thumb does not jump to
        /// the pointer when dragging starts.
        /// </summary>
        private float _dragOffset;
        /// <summary>
        /// -1 means no card is hovered.
        /// </summary>
        private int _hoverIndex = -1;
        /// <summary>
        /// Port name the tooltip was last set for, so SetToolTip runs only when the hovered port
        /// changes.
        /// </summary>
        private string _hoverKey;
        private string _emptyTitle = "Nessuna porta COM rilevata";
        private string _emptyDetail = "Collega un adattatore USB-seriale e premi Aggiorna.";
        private string _toast;
        private DateTime _toastUntil;
        private bool _isLoading;
        private bool _scrollbarHot;
        /// <summary>
        /// Busy card count, recomputed only in SetPorts; it gates the pulse drawing and the timer.
        /// </summary>
        private int _busyCards;

        private Bitmap _contentCache;
        private bool _contentCacheValid;
        /// <summary>
        /// Hover index the bitmap was drawn with; a mismatch forces a rebuild, because the hover
        /// highlight is baked into the cached cards.
        /// </summary>
        private int _contentCacheHover = -1;

        /// <summary>
        /// SidePadding and CardGap pass through Theme.Pxf where they are used, while TopPadding and
        /// BottomPadding are added as they are.
        /// </summary>
        private const float SidePadding = 26f;
        private const float CardGap = 12f;
        private const float TopPadding = 6f;
        private const float BottomPadding = 14f;

        public PortListView() {
            // The control paints its whole area itself with double buffering; Selectable and
            // TabStop let it take focus, so ProcessDialogKey receives the scroll keys.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(9, 14, 20);
            TabStop = true;

            _tooltip.AutoPopDelay = 20000;
            _tooltip.InitialDelay = 450;
            _tooltip.ReshowDelay = 80;
            _tooltip.ShowAlways = true;
            _tooltip.UseFading = true;
            _tooltip.UseAnimation = false;

            _animation.Interval = 66; // ~15 fps keeps the pulse discreet and cheap
            // The timer is not started here; UpdateAnimation starts it once there is a busy card
            // or a toast.
            _animation.Tick += AnimationTick;
        }

        public bool IsLoading {
            get { return _isLoading; }
            set {
                // The loading message shows only while the list is empty, so a reload keeps the
                // old cards on screen.
                if (_isLoading == value) return;
                _isLoading = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Text shown when the list is empty and IsLoading is false.
        /// </summary>
        public void SetEmptyText(string title, string detail) {
            _emptyTitle = title;
            _emptyDetail = detail;
            Invalidate();
        }

        public void SetPorts(List<PortStatus> ports) {
            _ports.Clear();
            // The items are copied into the control's own list, so later changes to the caller's
            // list do not change what is drawn.
            _ports.AddRange(ports);

            HashSet<string> busyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PortStatus s in _ports) {
                if (!s.IsBusy) continue;
                busyNames.Add(s.Info.PortName);
                string signature = BuildSignature(s);
                // The busy-since time is kept while the sorted id set stays the same. Example:
                // COM3 with ids 40,12 signs as "12,40", and a later refresh listing 12,40 keeps
                // the clock. A refresh with only 12 gives "12" and restarts it.
                if (!_busySignature.TryGetValue(s.Info.PortName, out string previous) || previous != signature) {
                    _busySince[s.Info.PortName] = DateTime.Now;
                    _busySignature[s.Info.PortName] = signature;
                }
            }
            // Stale keys are collected first, because removing entries from a Dictionary while
            // enumerating its Keys throws InvalidOperationException.
            List<string> stale = new List<string>();
            foreach (string key in _busySince.Keys) if (!busyNames.Contains(key)) stale.Add(key);
            foreach (string key in stale) {
                _busySince.Remove(key);
                _busySignature.Remove(key);
            }

            // The busy count must be set before UpdateAnimation, which reads it. The scroll is
            // clamped after, because the new list length changes ContentHeight.
            _busyCards = CountBusy();
            UpdateAnimation();
            ClampScroll();
            _contentCacheValid = false;
            Invalidate();
        }

        /// <summary>
        /// Sorting makes the signature independent of usage order; a port with no usages signs as
        /// an empty string.
        /// </summary>
        private static string BuildSignature(PortStatus status) {
            List<int> ids = new List<int>();
            foreach (PortUsage usage in status.Usages) ids.Add(usage.ProcessId);
            ids.Sort();
            return string.Join(",", ids.ConvertAll(id => id.ToString()).ToArray());
        }

        private int CountBusy() {
            int count = 0;
            foreach (PortStatus s in _ports) if (s.IsBusy) count++;
            return count;
        }

        // ---------------------------------------------------------------- geometry

        private float CardHeight { get { return Theme.Pxf(CardRenderer.CardHeight); } }

        /// <summary>
        /// With 3 ports, card height H and scaled gap G, this is 6 + 3H + 2G + 14. An empty list
        /// gives 0, so no scrollbar appears.
        /// </summary>
        private float ContentHeight {
            get {
                if (_ports.Count == 0) return 0f;
                return TopPadding + (_ports.Count * CardHeight) + ((_ports.Count - 1) * Theme.Pxf(CardGap)) + BottomPadding;
            }
        }

        private bool NeedsScroll { get { return ContentHeight > ClientSize.Height; } }

        private float MaxScroll { get { return Math.Max(0f, ContentHeight - ClientSize.Height); } }

        /// <summary>
        /// When the list scrolls, a scaled 10 px strip is reserved for the scrollbar. The width
        /// never drops below a scaled 320 px, so on a narrow control the cards run past the right
        /// edge.
        /// </summary>
        private float CardWidth {
            get {
                float width = ClientSize.Width - (Theme.Pxf(SidePadding) * 2f);
                if (NeedsScroll) width -= Theme.Pxf(10f);
                return Math.Max(Theme.Pxf(320f), width);
            }
        }

        private void ClampScroll() {
            _scroll = Math.Max(0f, Math.Min(MaxScroll, _scroll));
        }

        /// <summary>
        /// The rectangle is in client coordinates with the scroll already subtracted, so it may lie
        /// above or below the visible area.
        /// </summary>
        private RectangleF CardRect(int index) {
            float y = TopPadding + (index * (CardHeight + Theme.Pxf(CardGap))) - _scroll;
            return new RectangleF(Theme.Pxf(SidePadding), y, CardWidth, CardHeight);
        }

        /// <summary>
        /// The pointer is mapped to a card by dividing by one card-plus-gap slot. Example with a
        /// card height of 80 and a slot of 92, at scroll 0: y=100 gives offset 94, index 1, within
        /// 2, so card 1. y=90 gives offset 84, index 0, within 84, which is in the gap, so -1.
        /// </summary>
        private int IndexAt(Point location) {
            if (_ports.Count == 0) return -1;
            float offset = location.Y + _scroll - TopPadding;
            if (offset < 0) return -1;
            float slot = CardHeight + Theme.Pxf(CardGap);
            int index = (int)(offset / slot);
            if (index < 0 || index >= _ports.Count) return -1;
            // Ignore the gap between cards so a miss never highlights a neighbour.
            float within = offset - (index * slot);
            return within <= CardHeight ? index : -1;
        }

        // ---------------------------------------------------------------- painting

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.EnableQuality(g);
            // The whole background is filled on every paint, since the control does all its own
            // painting.
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);

            if (_isLoading && _ports.Count == 0) {
                DrawMessage(g, "Ricerca delle porte in corso…", "Lettura degli handle di sistema", false);
                return;
            }
            if (_ports.Count == 0) {
                DrawMessage(g, _emptyTitle, _emptyDetail, false);
                return;
            }

            // The bitmap is brought up to date before blitting; the later calls draw in stacking
            // order: cards, pulse rings, scrollbar, toast.
            EnsureContentCache();

            // Static cards are composited from an offscreen bitmap instead of being
            // re-flattened on every pointer move.
            BlitContent(g, e.ClipRectangle);
            DrawPulseOverlay(g, e.ClipRectangle);

            DrawScrollbar(g);
            DrawToast(g);
        }

        /// <summary>
        /// The bitmap covers the full content, not the viewport, and is drawn without scroll or
        /// side padding, which BlitContent adds. It is reused while it is valid, the same size and
        /// drawn for the same hover index. Busy durations are computed here, so the elapsed times
        /// shown change only when the cache is rebuilt.
        /// </summary>
        private void EnsureContentCache() {
            // Clamped to 1 because Bitmap throws ArgumentException for a zero width or height.
            int width = Math.Max(1, (int)Math.Ceiling(CardWidth));
            int height = Math.Max(1, (int)Math.Ceiling(ContentHeight));
            if (_contentCacheValid && _contentCache != null
                && _contentCache.Width == width && _contentCache.Height == height && _contentCacheHover == _hoverIndex) return;

            // The bitmap is reallocated only when its size changes; otherwise it is redrawn in
            // place.
            if (_contentCache == null || _contentCache.Width != width || _contentCache.Height != height) {
                if (_contentCache != null) _contentCache.Dispose();
                _contentCache = new Bitmap(width, height);
            }
            _contentCacheHover = _hoverIndex;

            using (Graphics cg = Graphics.FromImage(_contentCache)) {
                Theme.EnableQuality(cg);
                // A transparent clear lets the control background show through the gaps between
                // cards after blitting.
                cg.Clear(Color.Transparent);
                for (int i = 0; i < _ports.Count; i++) {
                    TimeSpan? busyFor = null;
                    // busyFor stays null for free ports and for busy ports with no recorded start
                    // time.
                    if (_ports[i].IsBusy && _busySince.TryGetValue(_ports[i].Info.PortName, out DateTime since)) {
                        busyFor = DateTime.Now - since;
                    }
                    RectangleF rect = new RectangleF(0f, TopPadding + (i * (CardHeight + Theme.Pxf(CardGap))), width, CardHeight);
                    CardRenderer.Draw(cg, rect, _ports[i], busyFor, i == _hoverIndex, 0f);
                }
            }
            _contentCacheValid = true;
        }

        /// <summary>
        /// The clip is moved into bitmap space, clipped to the bitmap, and only that piece is
        /// copied back. Example: left 26, scroll 100, clip (0,0,400,300) gives view
        /// (-26,100,400,300). With a 340-wide bitmap, src is (0,100,340,300) and target is
        /// (26,0,340,300).
        /// </summary>
        private void BlitContent(Graphics g, Rectangle clip) {
            if (_contentCache == null) return;
            int left = Theme.Px(SidePadding);
            int scroll = (int)_scroll;
            Rectangle dest = new Rectangle(0, 0, _contentCache.Width, _contentCache.Height);
            Rectangle view = new Rectangle(clip.X - left, clip.Y + scroll, clip.Width, clip.Height);
            Rectangle src = Rectangle.Intersect(view, dest);
            // The intersection is empty when the clip lies wholly in the side padding, the
            // scrollbar strip or below the content.
            if (src.Width <= 0 || src.Height <= 0) return;
            Rectangle target = new Rectangle(src.X + left, src.Y - scroll, src.Width, src.Height);
            g.DrawImage(_contentCache, target, src, GraphicsUnit.Pixel);
        }

        private void DrawPulseOverlay(Graphics g, Rectangle clip) {
            if (_busyCards == 0) return;
            for (int i = 0; i < _ports.Count; i++) {
                if (!_ports[i].IsBusy) continue;
                RectangleF rect = CardRect(i);
                // Only the small status dot animates: the rest of the card stays cached.
                if (!CardRenderer.StatusPillBounds(rect).IntersectsWith(clip)) continue;
                PointF center = CardRenderer.StatusDotCenter(rect);
                // As _pulse goes from 0 to 1, the ring grows from a scaled 5.5 px to 9 px while
                // its alpha falls from 38 to 0, giving an expanding, fading halo.
                float ring = Theme.Pxf(5.5f) + (Theme.Pxf(3.5f) * _pulse);
                Theme.FillCircle(g, center.X, center.Y, ring, Theme.WithAlpha(Theme.Red, (int)(38 * (1f - _pulse))));
            }
        }

        private void DrawMessage(Graphics g, string title, string detail, bool filtered) {
            // The layout is anchored a scaled 40 px above the vertical centre: the icon frame sits
            // above that line, and the title and detail sit below it.
            float top = (ClientSize.Height / 2f) - Theme.Pxf(40f);
            float cx = ClientSize.Width / 2f;

            // A quiet scene mark keeps the empty state from feeling abandoned.
            RectangleF frame = new RectangleF(cx - Theme.Pxf(28f), top - Theme.Pxf(52f), Theme.Pxf(56f), Theme.Pxf(56f));
            Theme.FillRounded(g, frame, Theme.Pxf(16f), Color.FromArgb(16, 24, 33));
            Theme.DrawRounded(g, frame, Theme.Pxf(16f), Theme.Border, 1f);
            using (Pen iconPen = new Pen(Theme.WithAlpha(Theme.Accent, 190), Theme.Pxf(2f))) {
                float ix = frame.X + Theme.Pxf(16f);
                float iy = frame.Y + Theme.Pxf(18f);
                float iw = frame.Width - Theme.Pxf(32f);
                float ih = frame.Height - Theme.Pxf(32f);
                g.DrawRectangle(iconPen, ix, iy, iw, ih);
                g.DrawLine(iconPen, ix + (iw * 0.5f), iy - Theme.Pxf(4f), ix + (iw * 0.5f), iy + ih + Theme.Pxf(4f));
                using (SolidBrush dot = new SolidBrush(Theme.WithAlpha(Theme.Accent, 200))) {
                    g.FillEllipse(dot, ix + Theme.Pxf(4f), iy + (ih * 0.5f) - Theme.Pxf(1.5f), Theme.Pxf(3f), Theme.Pxf(3f));
                    g.FillEllipse(dot, ix + iw - Theme.Pxf(7f), iy + (ih * 0.5f) - Theme.Pxf(1.5f), Theme.Pxf(3f), Theme.Pxf(3f));
                }
            }

            using (Font tFont = Theme.FontUi(12f, FontStyle.Bold))
            using (Font dFont = Theme.FontUi(9.5f, FontStyle.Regular)) {
                // The text boxes span the full width less a scaled 24 px margin on each side and
                // are centred horizontally.
                Rectangle titleRect = new Rectangle((int)Theme.Pxf(24f), (int)(top + Theme.Pxf(8f)), (int)(ClientSize.Width - Theme.Pxf(48f)), (int)Theme.Pxf(24f));
                Theme.DrawText(g, title, tFont, Theme.TextPrimary, titleRect, TextFormatFlags.HorizontalCenter);
                Rectangle detailRect = new Rectangle((int)Theme.Pxf(24f), (int)(top + Theme.Pxf(36f)), (int)(ClientSize.Width - Theme.Pxf(48f)), (int)Theme.Pxf(22f));
                Theme.DrawText(g, detail, dFont, Theme.TextMuted, detailRect, TextFormatFlags.HorizontalCenter);
            }
        }

        private void DrawScrollbar(Graphics g) {
            if (!NeedsScroll) return;
            float width = Theme.Pxf(4f);
            float trackHeight = ClientSize.Height - Theme.Pxf(8f);
            // The thumb length follows the ratio of viewport to content, with a scaled 34 px
            // minimum. Its position maps _scroll/MaxScroll onto the free track. Example at unit
            // scale: client 400, content 1000, track 392, thumb 156.8, max 600; scroll 300 puts
            // the top at 4 + 235.2 × 0.5 = 121.6. ThumbRect and the drag code in OnMouseMove use
            // the same formula.
            float thumbHeight = Math.Max(Theme.Pxf(34f), trackHeight * (ClientSize.Height / ContentHeight));
            float max = MaxScroll;
            float y = Theme.Pxf(4f) + (trackHeight - thumbHeight) * (max <= 0 ? 0f : _scroll / max);
            RectangleF thumb = new RectangleF(ClientSize.Width - Theme.Pxf(8f), y, Theme.Pxf(4f), thumbHeight);
            Color color = _dragging || _scrollbarHot ? Theme.WithAlpha(Theme.TextSecondary, 190) : Theme.WithAlpha(Theme.TextMuted, 110);
            Theme.FillRounded(g, thumb, width / 2f, color);
        }

        private void DrawToast(Graphics g) {
            // The toast is hidden as soon as it expires, even before the timer tick clears it.
            if (string.IsNullOrEmpty(_toast) || DateTime.Now > _toastUntil) return;
            using (Font font = Theme.FontUi(9f, FontStyle.Bold)) {
                int textWidth = Theme.MeasureText(g, _toast, font);
                float width = textWidth + Theme.Pxf(28f);
                float height = Theme.Pxf(30f);
                // The pill is anchored to the bottom-right corner and sized from the measured text
                // plus a scaled 28 px of padding.
                RectangleF rect = new RectangleF(ClientSize.Width - width - Theme.Pxf(24f), ClientSize.Height - height - Theme.Pxf(16f), width, height);
                Theme.FillRounded(g, rect, height / 2f, Color.FromArgb(232, 26, 36, 48));
                Theme.DrawRounded(g, rect, height / 2f, Theme.WithAlpha(Theme.Accent, 120), 1f);
                Theme.DrawText(g, _toast, font, Theme.TextPrimary, new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height), TextFormatFlags.HorizontalCenter);
            }
        }

        // ---------------------------------------------------------------- animation

        private void AnimationTick(object sender, EventArgs e) {
            if (_busyCards > 0) {
                // At 0.075 per 66 ms tick, one pulse cycle takes about 13.3 ticks, roughly 0.9 s.
                // Only the pill regions are invalidated, and the cache stays valid, so the cards
                // are not redrawn on each tick.
                _pulse += 0.075f;
                if (_pulse > 1f) _pulse -= 1f;
                InvalidateBusyCards();
            }

            // An expired toast needs a full invalidate to erase it from the screen.
            if (!string.IsNullOrEmpty(_toast) && DateTime.Now > _toastUntil) {
                _toast = null;
                Invalidate();
            }

            // The timer stops itself when there is nothing to animate; SetPorts and ShowToast
            // restart it through UpdateAnimation.
            if (_busyCards == 0 && string.IsNullOrEmpty(_toast)) _animation.Stop();
        }

        private void InvalidateBusyCards() {
            for (int i = 0; i < _ports.Count; i++) {
                if (!_ports[i].IsBusy) continue;
                RectangleF rect = CardRect(i);
                // Cards wholly outside the viewport are skipped, so off-screen pills cause no
                // repaint.
                if (rect.Bottom < 0 || rect.Y > ClientSize.Height) continue;
                Invalidate(Rectangle.Round(CardRenderer.StatusPillBounds(rect)));
            }
        }

        private void UpdateAnimation() {
            if (_busyCards > 0 || !string.IsNullOrEmpty(_toast)) {
                if (!_animation.Enabled) _animation.Start();
            } else {
                _animation.Stop();
                // Resetting the phase makes the next start begin from the smallest ring.
                _pulse = 0f;
            }
        }

        private void ShowToast(string message) {
            _toast = message;
            // Each toast lasts 2.4 s; a new one replaces the current text and restarts the timer.
            _toastUntil = DateTime.Now.AddSeconds(2.4);
            UpdateAnimation();
            Invalidate();
        }

        // ---------------------------------------------------------------- input

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // The hot strip is the rightmost scaled 16 px, and only while the list scrolls.
            bool hot = NeedsScroll && e.X >= ClientSize.Width - Theme.Pxf(16f);
            if (hot != _scrollbarHot) {
                _scrollbarHot = hot;
                Invalidate();
            }

            if (_dragging) {
                float trackHeight = ClientSize.Height - Theme.Pxf(8f);
                float thumbHeight = Math.Max(Theme.Pxf(34f), trackHeight * (ClientSize.Height / ContentHeight));
                // This inverts the thumb position formula: the pointer y, less the grab offset and
                // the 4 px track top, is divided by the free track length. Max(1) avoids dividing
                // by zero when the thumb fills the track. The result is clamped to 0..1 and scaled
                // by MaxScroll. Hover tracking is skipped while dragging.
                float fraction = (e.Y - _dragOffset - Theme.Pxf(4f)) / Math.Max(1f, trackHeight - thumbHeight);
                _scroll = Math.Max(0f, Math.Min(1f, fraction)) * MaxScroll;
                Invalidate();
                return;
            }

            int index = IndexAt(e.Location);
            if (index != _hoverIndex) {
                _hoverIndex = index;
                Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
                // A hover change invalidates the whole cache, because the highlight is baked into
                // the bitmap.
                _contentCacheValid = false;
                Invalidate();
                UpdateTooltip();
            }
        }

        private void UpdateTooltip() {
            if (_hoverIndex < 0 || _hoverIndex >= _ports.Count) {
                if (_hoverKey != null) { _tooltip.SetToolTip(this, string.Empty); _hoverKey = null; }
                return;
            }
            PortStatus status = _ports[_hoverIndex];
            if (_hoverKey == status.Info.PortName) return;
            _hoverKey = status.Info.PortName;
            // Busy ports get the tooltip text from CardRenderer; free ports get their name and
            // friendly name, with a null friendly name shown as empty.
            _tooltip.SetToolTip(this, status.IsBusy
                ? CardRenderer.BuildTooltip(status)
                : status.Info.PortName + " è libera.\n" + (status.Info.FriendlyName ?? string.Empty));
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (_hoverIndex != -1) {
                // Leaving resets hover and the scrollbar highlight and ends any drag in progress.
                _hoverIndex = -1;
                Cursor = Cursors.Default;
                _contentCacheValid = false;
                Invalidate();
            }
            _scrollbarHot = false;
            _dragging = false;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // The control takes focus first so the scroll keys work after any click; only the left
            // button goes further.
            Focus();
            if (e.Button != MouseButtons.Left) return;

            if (NeedsScroll) {
                RectangleF thumb;
                if (ThumbRect(out thumb)) {
                    // Grab target is deliberately forgiving: the whole strip, not just the 4px thumb.
                    RectangleF grab = new RectangleF(ClientSize.Width - Theme.Pxf(16f), thumb.Y - Theme.Pxf(4f), Theme.Pxf(16f), thumb.Height + Theme.Pxf(8f));
                    if (grab.Contains(e.Location)) {
                        _dragging = true;
                        // The offset between the pointer and the thumb top is kept so the drag
                        // moves the thumb relative to where it was grabbed.
                        _dragOffset = e.Y - thumb.Y;
                        return;
                    }
                }
            }

            // Presses outside the grab strip fall through to the card hit test.
            int index = IndexAt(e.Location);
            if (index >= 0) {
                try {
                    // Clipboard.SetText throws ExternalException when another process holds the
                    // clipboard; the toast is then skipped, but PortActivated still fires.
                    Clipboard.SetText(CardRenderer.BuildClipboardText(_ports[index]));
                    ShowToast("Dettagli di " + _ports[index].Info.PortName + " copiati");
                } catch { /* clipboard busy — harmless */ }
                if (PortActivated != null) PortActivated(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            if (!NeedsScroll) return;
            // One wheel notch (delta 120) moves a scaled 72 px; a positive delta scrolls toward
            // the top.
            _scroll -= (e.Delta / 120f) * Theme.Pxf(72f);
            ClampScroll();
            Invalidate();
        }

        private bool ThumbRect(out RectangleF thumb) {
            thumb = RectangleF.Empty;
            if (!NeedsScroll) return false;
            float trackHeight = ClientSize.Height - Theme.Pxf(8f);
            // Same geometry as DrawScrollbar, so the hit area matches the drawn thumb.
            float thumbHeight = Math.Max(Theme.Pxf(34f), trackHeight * (ClientSize.Height / ContentHeight));
            float max = MaxScroll;
            float y = Theme.Pxf(4f) + (trackHeight - thumbHeight) * (max <= 0 ? 0f : _scroll / max);
            thumb = new RectangleF(ClientSize.Width - Theme.Pxf(8f), y, Theme.Pxf(4f), thumbHeight);
            return true;
        }

        protected override bool ProcessDialogKey(Keys keyData) {
            // keyData includes modifiers, so only unmodified keys match here and combinations such
            // as Shift+Down go to the base. Next and Prior are Page Down and Page Up, which move
            // 85% of the viewport.
            switch (keyData) {
                case Keys.Down:
                    _scroll += Theme.Pxf(48f);
                    ClampScroll(); Invalidate(); return true;
                case Keys.Up:
                    _scroll -= Theme.Pxf(48f);
                    ClampScroll(); Invalidate(); return true;
                case Keys.Next:
                    _scroll += ClientSize.Height * 0.85f;
                    ClampScroll(); Invalidate(); return true;
                case Keys.Prior:
                    _scroll -= ClientSize.Height * 0.85f;
                    ClampScroll(); Invalidate(); return true;
                case Keys.Home:
                    _scroll = 0f; Invalidate(); return true;
                case Keys.End:
                    _scroll = MaxScroll; Invalidate(); return true;
                default:
                    return base.ProcessDialogKey(keyData);
            }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // A resize changes the card width and whether the scrollbar shows, so the scroll is
            // clamped and the cache is marked stale.
            ClampScroll();
            _contentCacheValid = false;
            Invalidate();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                _animation.Stop();
                _animation.Dispose();
                _tooltip.Dispose();
                // The cached bitmap holds a GDI+ image and is released explicitly along with the
                // timer and tooltip.
                if (_contentCache != null) _contentCache.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

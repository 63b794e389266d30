/*
 * Shows the system's COM ports and the processes holding them open, refreshed by a background
 * thread. WorkerLoop calls PortScanner.Scan, posts each snapshot to the UI thread with
 * BeginInvoke, and ApplySnapshot stores it, filters it into the list, relays out and repaints. The
 * AutoResetEvent _wake ends the worker's wait early; the auto toggle, the refresh button, F5 and
 * closing all set it. The header and toolbar background is rendered into a bitmap that is redrawn
 * only when its size or displayed state changes, while a timer repaints just the small live-dot
 * area. OnHandleCreated must set Theme.Scale before any layout, OnShown starts the timer and
 * worker, and OnFormClosing stops and joins the worker before closing the event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VediCom
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Heights of the three horizontal bands before scaling; the list gets whatever client
        /// height is left between the toolbar and the footer.
        /// </summary>
        private const float HeaderHeight = 96f;
        private const float ToolbarHeight = 48f;
        private const float FooterHeight = 86f;

        private readonly PortScanner _scanner = new PortScanner();
        private readonly PortListView _list = new PortListView();
        private readonly UiToggle _autoToggle = new UiToggle();
        private readonly UiToggle _busyToggle = new UiToggle();
        private readonly UiButton _refreshButton = new UiButton();
        private readonly UiButton _closeButton = new UiButton();
        private readonly UiButton _elevateButton = new UiButton();
        private readonly System.Windows.Forms.Timer _headerTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// An AutoResetEvent releases one wait and then resets, so several presses made while a
        /// scan is running collapse into a single extra scan.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        private Thread _worker;
        /// <summary>
        /// Written on the UI thread and read by the worker loop between scans; volatile so the
        /// worker sees the change.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Also read by the worker to choose its wait: 1 second when live, 30 seconds when paused.
        /// </summary>
        private bool _autoRefresh = true;
        /// <summary>
        /// Stays true until the first snapshot is applied, so the footer shows the first-read
        /// message.
        /// </summary>
        private bool _firstScan = true;
        /// <summary>
        /// Null until the first snapshot arrives; ApplyFilter, DrawToolbarStats and the footer
        /// check for that.
        /// </summary>
        private ScanSnapshot _latest;
        private bool _onlyBusy;
        private bool _elevated;
        /// <summary>
        /// Animation phase in [0, 1), advanced 0.08 per tick, so one pulse lasts about 12.5 ticks,
        /// roughly 0.8 seconds at 66 ms per tick.
        /// </summary>
        private float _pulse;
        /// <summary>
        /// Position and repaint area of the live dot, set as a side effect while the header cache
        /// is drawn; both stay empty until that first render.
        /// </summary>
        private PointF _liveDotCenter = PointF.Empty;
        private Rectangle _liveDotRect = Rectangle.Empty;

        // cache dello sfondo dell'intestazione: si ridisegna solo al resize o al cambio di stato
        private Bitmap _headerCache;
        private int _headerCacheWidth;
        private int _headerCacheHeight;
        /// <summary>
        /// Cleared by every state change that appears in the header or toolbar, so the next paint
        /// redraws the cached bitmap.
        /// </summary>
        private bool _headerCacheValid;

        public MainForm()
        {
            // The form paints its whole background itself in OnPaint, so double buffering and
            // skipping background erase avoid flicker on the frequent timer repaints.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = Color.FromArgb(9, 14, 20);
            Text = "Vedi COM — Monitor porte seriali";
            // Manual placement lets PlaceOnActiveMonitor set Location once the handle exists.
            StartPosition = FormStartPosition.Manual; // posizionata sullo schermo attivo
            MinimumSize = new Size(860, 600);
            // dimensioni a 96 DPI: la scala viene applicata dopo in OnHandleCreated
            ClientSize = new Size(1000, 740);
            // Key preview routes Esc and F5 to OnKeyDown even while a child control such as the
            // list has focus.
            KeyPreview = true;

            // The embedded icon is tried first, then the executable's associated icon; if both
            // fail the default form icon stays.
            try { Icon = new Icon(typeof(MainForm), "VediCom.app.ico"); }
            catch { try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { } }

            BuildControls();
            // The list starts in loading state with the no-ports text ready; ApplySnapshot
            // replaces both after the first scan.
            _list.SetEmptyText("Nessuna porta COM rilevata", "Collega un adattatore USB-seriale e premi Aggiorna.");
            _list.IsLoading = true;

            _headerTimer.Interval = 66; // 15 fps: animazioni fluide, CPU trascurabile
            // Each tick wraps the phase back into [0, 1), for example 0.96 + 0.08 = 1.04 becomes
            // 0.04. It repaints only the dot area once that is known, otherwise the whole header
            // strip.
            _headerTimer.Tick += delegate
            {
                _pulse += 0.08f;
                if (_pulse > 1f) _pulse -= 1f;
                if (_liveDotRect.IsEmpty)
                    Invalidate(new Rectangle(0, 0, Width, Theme.Px(HeaderHeight)));
                else
                    Invalidate(_liveDotRect);
            };
        }

        // ------------------------------------------------------------------ controlli
        private void BuildControls()
        {
            _autoToggle.Text = "Aggiornamento automatico";
            _autoToggle.Checked = true;
            // Turning auto refresh on sets _wake so the worker does not finish a wait of up to 30
            // seconds. The header cache is invalidated because the LIVE / IN PAUSA badge is drawn
            // into it.
            _autoToggle.CheckedChanged += delegate
            {
                _autoRefresh = _autoToggle.Checked;
                if (_autoRefresh) { _wake.Set(); _headerTimer.Start(); }
                else _headerTimer.Stop();
                _headerCacheValid = false;
                Invalidate();
            };

            _busyToggle.Text = "Solo occupate";
            _busyToggle.Checked = false;
            // Filtering works on the last snapshot only and does not trigger a new scan.
            _busyToggle.CheckedChanged += delegate
            {
                _onlyBusy = _busyToggle.Checked;
                ApplyFilter();
            };

            _refreshButton.Text = "Aggiorna ora";
            _refreshButton.StyleKind = UiButton.Style.Secondary;
            // Only signals the worker; if a scan is already running, the event stays set and the
            // worker's next wait returns at once.
            _refreshButton.Click += delegate { _wake.Set(); };

            _closeButton.Text = "Chiudi";
            _closeButton.StyleKind = UiButton.Style.Primary;
            _closeButton.Click += delegate { Close(); };

            _elevateButton.Text = "Esegui come amministratore";
            _elevateButton.StyleKind = UiButton.Style.Ghost;
            // Hidden until a snapshot reports that the process is not elevated.
            _elevateButton.Visible = false;
            _elevateButton.Click += delegate { RelaunchElevated(); };

            Controls.Add(_list);
            Controls.Add(_autoToggle);
            Controls.Add(_busyToggle);
            Controls.Add(_refreshButton);
            Controls.Add(_closeButton);
            Controls.Add(_elevateButton);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The scale is the horizontal DPI over 96 and never below 1, so 144 DPI gives 1.5. It
            // must be set before ApplyScale and LayoutChildren, which size everything from it.
            using (Graphics g = CreateGraphics()) Theme.Scale = Math.Max(1f, g.DpiX / 96f);
            Native.EnableDarkTitleBar(Handle);
            ApplyScale();
            LayoutChildren();
            PlaceOnActiveMonitor();
        }

        private void ApplyScale()
        {
            Font = Theme.FontUi(9f);
            MinimumSize = new Size(Theme.Px(860f), Theme.Px(600f));
            // The client area is enlarged only when it is below the scaled minimum, and then to at
            // least the scaled default size.
            if (ClientSize.Width < MinimumSize.Width || ClientSize.Height < MinimumSize.Height)
                ClientSize = new Size(Math.Max(ClientSize.Width, Theme.Px(1000f)),
                                      Math.Max(ClientSize.Height, Theme.Px(740f)));
            _autoToggle.Height = Theme.Px(30f);
            _busyToggle.Height = Theme.Px(30f);
            _refreshButton.Height = Theme.Px(34f);
            _closeButton.Height = Theme.Px(38f);
            _elevateButton.Height = Theme.Px(34f);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Native.EnableDarkTitleBar(Handle);
            // StartWorker runs after the form is shown, so the handle exists when the first
            // snapshot is posted back.
            if (_autoRefresh) _headerTimer.Start();
            StartWorker();
        }

        // ------------------------------------------------------------------ worker
        private void StartWorker()
        {
            // A second call while a worker exists does nothing, so only one scanning thread runs.
            if (_worker != null) return;
            _stop = false;
            _worker = new Thread(WorkerLoop);
            // A background thread does not keep the process alive if it is still scanning when the
            // form closes.
            _worker.IsBackground = true;
            _worker.Name = "VediComScanner";
            _worker.Start();
        }

        private void WorkerLoop()
        {
            // Each pass is scan, post the result, then wait for the interval or an early _wake
            // signal.
            while (!_stop)
            {
                ScanSnapshot snapshot = _scanner.Scan();
                // Checked again after the scan, which can take long, so a closing form gets no
                // further snapshot.
                if (_stop) return;
                try
                {
                    // The handle can be destroyed between this check and BeginInvoke; the
                    // exceptions caught below end the loop in that case.
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action<ScanSnapshot>(ApplySnapshot), snapshot);
                }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }

                int waitMs = _autoRefresh ? 1000 : 30000;
                _wake.WaitOne(waitMs);
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke, one call per completed scan.
        /// </summary>
        private void ApplySnapshot(ScanSnapshot snapshot)
        {
            // A snapshot posted just before disposal may still arrive; it is dropped.
            if (IsDisposed) return;
            _latest = snapshot;
            _elevated = snapshot.Elevated;
            _elevateButton.Visible = !snapshot.Elevated;
            _firstScan = false;
            _headerCacheValid = false;
            // With no ports at all the list explains how to connect one; otherwise an empty list
            // can only come from the busy-only filter, so the text says all ports are free.
            if (snapshot.Ports.Count == 0)
                _list.SetEmptyText("Nessuna porta COM rilevata", "Collega un adattatore USB-seriale e premi Aggiorna.");
            else
                _list.SetEmptyText("Nessuna porta occupata", "Tutte le porte seriali sono libere in questo momento.");
            _list.IsLoading = false;
            ApplyFilter();
            LayoutChildren();
            Invalidate();
            // Writes nothing unless the debug environment variable is set.
            DebugLogSnapshot(snapshot);
        }

        /// <summary>Diagnostica: VEDICOM_DEBUG=1 scrive ogni scansione in %TEMP%\vedicom_debug.log.</summary>
        private static void DebugLogSnapshot(ScanSnapshot snapshot)
        {
            // The variable must be exactly "1"; any other value disables logging.
            if (Environment.GetEnvironmentVariable("VEDICOM_DEBUG") != "1") return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
                sb.Append(" porte=" + snapshot.Ports.Count);
                sb.Append(" ms=" + snapshot.DurationMs);
                sb.Append(" admin=" + snapshot.Elevated);
                foreach (PortStatus st in snapshot.Ports)
                {
                    // Only busy ports are logged, each as port=process:pid with several holders
                    // separated by commas, for example " | COM3=app:1234,tool:5678".
                    if (!st.IsBusy) continue;
                    sb.Append(" | " + st.Info.PortName + "=");
                    for (int i = 0; i < st.Usages.Count; i++)
                    {
                        if (i > 0) sb.Append(",");
                        sb.Append(st.Usages[i].ProcessName + ":" + st.Usages[i].ProcessId);
                    }
                }
                if (!string.IsNullOrEmpty(snapshot.Error)) sb.Append(" errore=" + snapshot.Error);
                // Appends one line per scan; any I/O failure is swallowed so logging cannot break
                // the UI update.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "vedicom_debug.log"), sb + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Feeds the list either the full port list of the last snapshot or a new list holding only
        /// the busy ports.
        /// </summary>
        private void ApplyFilter()
        {
            // Nothing to show before the first snapshot.
            if (_latest == null) return;
            if (_onlyBusy)
            {
                List<PortStatus> busy = new List<PortStatus>();
                foreach (PortStatus s in _latest.Ports) if (s.IsBusy) busy.Add(s);
                _list.SetPorts(busy);
            }
            else _list.SetPorts(_latest.Ports);
        }

        // ------------------------------------------------------------------ pittura
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints the background, the cached header and toolbar, the live pulse on top, then
            // the footer when the invalidated area reaches it; a timer repaint of the dot area
            // therefore skips the footer.
            Graphics g = e.Graphics;
            Theme.EnableQuality(g);

            float header = Theme.Pxf(HeaderHeight);
            float toolbar = Theme.Pxf(ToolbarHeight);
            float footer = Theme.Pxf(FooterHeight);

            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);

            // The cache is checked or rebuilt on every paint, so invalidating the flag is enough
            // to show new state.
            EnsureHeaderCache(header, toolbar);
            BlitHeader(g, e.ClipRectangle);
            DrawLivePulse(g, e.ClipRectangle);

            Rectangle footerRect = new Rectangle(0, (int)(ClientSize.Height - footer), ClientSize.Width, (int)footer);
            if (footerRect.IntersectsWith(e.ClipRectangle))
                DrawFooter(g, footer);
        }

        // ------------------------------------------------------------------ cache sfondo
        private void EnsureHeaderCache(float headerHeight, float toolbarHeight)
        {
            // Both sizes are kept at 1 or more because a Bitmap cannot have zero width or height,
            // as happens when the window is minimized.
            int w = Math.Max(1, ClientSize.Width);
            int h = Math.Max(1, (int)Math.Ceiling(headerHeight + toolbarHeight));
            // Reused as it is when still valid and the size has not changed.
            if (_headerCacheValid && _headerCache != null && _headerCacheWidth == w && _headerCacheHeight == h)
                return;

            // The bitmap is reallocated only when the size changes; otherwise it is redrawn in
            // place.
            if (_headerCache == null || _headerCache.Width != w || _headerCache.Height != h)
            {
                if (_headerCache != null) _headerCache.Dispose();
                _headerCache = new Bitmap(w, h);
            }
            _headerCacheWidth = w;
            _headerCacheHeight = h;

            using (Graphics cg = Graphics.FromImage(_headerCache))
            {
                Theme.EnableQuality(cg);
                using (SolidBrush bg = new SolidBrush(BackColor)) cg.FillRectangle(bg, 0, 0, w, h);

                RectangleF headerRect = new RectangleF(0f, 0f, w, headerHeight);
                using (LinearGradientBrush grad = new LinearGradientBrush(headerRect,
                    Color.FromArgb(16, 25, 36), Color.FromArgb(9, 14, 20), LinearGradientMode.Vertical))
                    cg.FillRectangle(grad, headerRect);
                DrawGlow(cg, new PointF(Theme.Pxf(64f), headerHeight / 2f), Theme.Pxf(150f), Theme.WithAlpha(Theme.Accent, 34));

                DrawBrand(cg, new PointF(Theme.Pxf(26f), (headerHeight - Theme.Pxf(54f)) / 2f));
                // Besides drawing the badges, this records _liveDotCenter and _liveDotRect for the
                // timer and DrawLivePulse.
                DrawHeaderBadges(cg, headerHeight);
                // Uses _refreshButton.Left, so layout must run before the cache is rebuilt;
                // ApplySnapshot calls LayoutChildren before Invalidate.
                DrawToolbarStats(cg, headerHeight, toolbarHeight);

                using (Pen line = new Pen(Color.FromArgb(24, 35, 48), 1f))
                    cg.DrawLine(line, 0f, headerHeight + toolbarHeight, w, headerHeight + toolbarHeight);
            }
            _headerCacheValid = true;
        }

        private void BlitHeader(Graphics g, Rectangle clip)
        {
            if (_headerCache == null) return;
            // The cache sits at client origin (0, 0), so the same rectangle serves as source and
            // destination.
            Rectangle dest = Rectangle.Intersect(clip, new Rectangle(0, 0, _headerCache.Width, _headerCache.Height));
            if (dest.Width <= 0 || dest.Height <= 0) return;
            g.DrawImage(_headerCache, dest, dest, GraphicsUnit.Pixel);
        }

        private void DrawLivePulse(Graphics g, Rectangle clip)
        {
            // No pulse while paused or before the first header render has placed the dot.
            if (!_autoRefresh || _liveDotCenter.IsEmpty || _liveDotRect.IsEmpty) return;
            if (!_liveDotRect.IntersectsWith(clip)) return;
            // The ring grows from 5 to 9 scaled units while its alpha fades from 40 to 0; at phase
            // 0.5 it is 7 units with alpha 20.
            float ring = Theme.Pxf(5f) + Theme.Pxf(4f) * _pulse;
            Theme.FillCircle(g, _liveDotCenter.X, _liveDotCenter.Y, ring,
                Theme.WithAlpha(Theme.Green, (int)(40 * (1f - _pulse))));
        }

        /// <summary>
        /// Radial glow: the path gradient goes from the given color at the center to fully
        /// transparent at the circle's edge.
        /// </summary>
        private void DrawGlow(Graphics g, PointF center, float radius, Color color)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = color;
                    brush.SurroundColors = new[] { Color.FromArgb(0, color) };
                    g.FillPath(brush, path);
                }
            }
        }

        private void DrawBrand(Graphics g, PointF origin)
        {
            RectangleF icon = new RectangleF(origin.X, origin.Y, Theme.Pxf(54f), Theme.Pxf(54f));
            using (LinearGradientBrush grad = new LinearGradientBrush(icon, Theme.Accent, Theme.AccentDeep, LinearGradientMode.ForwardDiagonal))
                Theme.FillRounded(g, icon, Theme.Pxf(15f), grad);

            // logo: scheda PCB con connettore
            float cx = icon.X + icon.Width / 2f, cy = icon.Y + icon.Height / 2f;
            // The 26-by-16 card carries five dots on top and four on the bottom, the bottom row
            // starting 1.8 units further right, half the 3.6 pitch, so the rows interleave.
            RectangleF card = new RectangleF(cx - Theme.Pxf(13f), cy - Theme.Pxf(8f), Theme.Pxf(26f), Theme.Pxf(16f));
            using (Pen stroke = new Pen(Color.FromArgb(235, 255, 255, 255), Theme.Pxf(1.7f)))
            using (GraphicsPath p = Theme.RoundedRect(card, Theme.Pxf(4f)))
                g.DrawPath(stroke, p);
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
            {
                float d = Theme.Pxf(2.1f);
                for (int i = 0; i < 5; i++)
                    g.FillEllipse(dot, card.X + Theme.Pxf(4.6f) + i * Theme.Pxf(3.6f), card.Y + Theme.Pxf(4.2f) - d / 2f, d, d);
                for (int i = 0; i < 4; i++)
                    g.FillEllipse(dot, card.X + Theme.Pxf(6.4f) + i * Theme.Pxf(3.6f), card.Bottom - Theme.Pxf(4.2f) - d / 2f, d, d);
            }

            float tx = icon.Right + Theme.Pxf(18f);
            using (Font titleFont = Theme.FontUi(20f, FontStyle.Bold))
            using (Font subFont = Theme.FontUi(9.25f))
            {
                Rectangle titleRect = new Rectangle((int)tx, (int)(icon.Y + Theme.Pxf(1f)), (int)Theme.Pxf(360f), (int)Theme.Pxf(32f));
                Theme.DrawText(g, "VEDI COM", titleFont, Theme.TextPrimary, titleRect);
                Rectangle subRect = new Rectangle((int)tx + 1, (int)(icon.Y + Theme.Pxf(30f)), (int)Theme.Pxf(420f), (int)Theme.Pxf(20f));
                Theme.DrawText(g, "Monitor in tempo reale delle porte seriali", subFont, Theme.TextSecondary, subRect);
            }
        }

        /// <summary>
        /// Pills are laid out right to left from 26 units before the right edge; each pill moves
        /// right to 10 units before its own left side.
        /// </summary>
        private void DrawHeaderBadges(Graphics g, float headerHeight)
        {
            float y = headerHeight / 2f;
            float right = ClientSize.Width - Theme.Pxf(26f);

            string liveText = _autoRefresh ? "LIVE" : "IN PAUSA";
            Color liveColor = _autoRefresh ? Theme.Green : Theme.Amber;
            using (Font f = Theme.FontUi(8f, FontStyle.Bold))
            {
                int textWidth = Theme.MeasureText(g, liveText, f);
                // The live pill is 38 units wider than its text: the dot sits 14 units in and the
                // label starts 24 units in.
                float pillWidth = textWidth + Theme.Pxf(38f);
                RectangleF pill = new RectangleF(right - pillWidth, y - Theme.Pxf(13f), pillWidth, Theme.Pxf(26f));
                Theme.FillRounded(g, pill, pill.Height / 2f, Theme.WithAlpha(liveColor, 18));
                Theme.DrawRounded(g, pill, pill.Height / 2f, Theme.WithAlpha(liveColor, 70), 1f);
                float dotX = pill.X + Theme.Pxf(14f);
                float dotR = Theme.Pxf(3.2f);
                Theme.FillCircle(g, dotX, y, dotR, liveColor);
                _liveDotCenter = new PointF(dotX, y);
                // A 24-unit square around the dot, larger than the pulse ring's largest radius of
                // 9 units, so the timer repaint covers the whole ring.
                _liveDotRect = new Rectangle((int)(dotX - Theme.Pxf(12f)), (int)(y - Theme.Pxf(12f)),
                                             (int)Theme.Pxf(24f), (int)Theme.Pxf(24f));
                Rectangle labelRect = new Rectangle((int)(pill.X + Theme.Pxf(24f)), (int)pill.Y, (int)(pill.Width - Theme.Pxf(28f)), (int)pill.Height);
                Theme.DrawText(g, liveText, f, Theme.Blend(liveColor, Color.White, 0.35f), labelRect);
                right = pill.X - Theme.Pxf(10f);
            }

            string roleText = _elevated ? "AMMINISTRATORE" : "UTENTE STANDARD";
            Color roleColor = _elevated ? Theme.Green : Theme.Amber;
            using (Font f = Theme.FontUi(8f, FontStyle.Bold))
            {
                int textWidth = Theme.MeasureText(g, roleText, f);
                float pillWidth = textWidth + Theme.Pxf(24f);
                RectangleF pill = new RectangleF(right - pillWidth, y - Theme.Pxf(13f), pillWidth, Theme.Pxf(26f));
                Theme.FillRounded(g, pill, pill.Height / 2f, Theme.WithAlpha(roleColor, 14));
                Theme.DrawRounded(g, pill, pill.Height / 2f, Theme.WithAlpha(roleColor, 55), 1f);
                Theme.DrawText(g, roleText, f, Theme.Blend(roleColor, Color.White, 0.3f),
                               new Rectangle((int)pill.X, (int)pill.Y, (int)pill.Width, (int)pill.Height),
                               TextFormatFlags.HorizontalCenter);
            }
        }

        /// <summary>
        /// Counts busy ports and draws two pills right to left, ending 16 units before the refresh
        /// button: busy count first, total count to its left.
        /// </summary>
        private void DrawToolbarStats(Graphics g, float headerHeight, float toolbarHeight)
        {
            if (_latest == null) return;
            int busy = 0;
            foreach (PortStatus s in _latest.Ports) if (s.IsBusy) busy++;

            float cy = headerHeight + toolbarHeight / 2f;
            float right = _refreshButton.Left - Theme.Pxf(16f);
            // The singular label is used only for exactly 1; the pill turns red when any port is
            // busy.
            DrawStatPill(g, ref right, cy, busy + (busy == 1 ? " OCCUPATA" : " OCCUPATE"),
                         busy > 0 ? Theme.Red : Theme.Green);
            DrawStatPill(g, ref right, cy, _latest.Ports.Count + (_latest.Ports.Count == 1 ? " PORTA" : " PORTE"),
                         Theme.TextSecondary);
        }

        /// <summary>
        /// Draws one pill ending at right and moves right to 8 units before it, so consecutive
        /// calls line up with an 8-unit gap.
        /// </summary>
        private void DrawStatPill(Graphics g, ref float right, float centerY, string text, Color color)
        {
            using (Font f = Theme.FontUi(7.9f, FontStyle.Bold))
            {
                int textWidth = Theme.MeasureText(g, text, f);
                float pillWidth = textWidth + Theme.Pxf(24f);
                RectangleF pill = new RectangleF(right - pillWidth, centerY - Theme.Pxf(12f), pillWidth, Theme.Pxf(24f));
                Theme.FillRounded(g, pill, pill.Height / 2f, Color.FromArgb(15, 23, 32));
                Theme.DrawRounded(g, pill, pill.Height / 2f, Theme.WithAlpha(color, 46), 1f);
                Theme.DrawText(g, text, f, Theme.Blend(color, Color.White, 0.15f),
                               new Rectangle((int)pill.X, (int)pill.Y, (int)pill.Width, (int)pill.Height),
                               TextFormatFlags.HorizontalCenter);
                right = pill.X - Theme.Pxf(8f);
            }
        }

        private void DrawFooter(Graphics g, float footerHeight)
        {
            float top = ClientSize.Height - footerHeight;
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(11, 17, 24))) g.FillRectangle(bg, 0f, top, ClientSize.Width, footerHeight);
            using (Pen line = new Pen(Color.FromArgb(24, 35, 48), 1f)) g.DrawLine(line, 0f, top, ClientSize.Width, top);

            float pad = Theme.Pxf(26f);
            // 400 units are reserved on the right for the footer buttons: close 112, gap 12 and
            // elevate 238 add up to 362, plus the 26-unit padding gives 388.
            float statusWidth = ClientSize.Width - pad - Theme.Pxf(400f);

            string status;
            Color statusColor = Theme.TextSecondary;
            // Precedence is first read, then scan error, then counts; an error such as an
            // unreadable handle table replaces the counts even though ports may be listed.
            if (_firstScan)
            {
                status = "Prima lettura delle porte in corso…";
                statusColor = Theme.TextMuted;
            }
            else if (_latest != null && !string.IsNullOrEmpty(_latest.Error))
            {
                status = "Errore durante la lettura: " + _latest.Error;
                statusColor = Theme.Red;
            }
            else if (_latest != null)
            {
                int busy = 0;
                foreach (PortStatus s in _latest.Ports) if (s.IsBusy) busy++;
                status = string.Format("Aggiornato alle {0:HH:mm:ss}  ·  {1} ms  ·  {2} porte  ·  {3} occupate",
                                       _latest.Timestamp, _latest.DurationMs, _latest.Ports.Count, busy);
            }
            else
            {
                status = "In attesa di dati…";
                statusColor = Theme.TextMuted;
            }

            using (Font statusFont = Theme.FontUi(9.5f))
            using (Font hintFont = Theme.FontUi(8.25f))
            using (Font creditFont = Theme.FontUi(7.5f))
            {
                Theme.DrawText(g, status, statusFont, statusColor,
                               new Rectangle((int)pad, (int)(top + Theme.Pxf(10f)), Math.Max(0, (int)statusWidth), (int)Theme.Pxf(20f)),
                               TextFormatFlags.EndEllipsis);

                // Elevated sessions get usage hints; standard sessions get a warning that some
                // holders may be missed.
                string hint = _elevated
                    ? "Clic su una scheda per copiare i dettagli  ·  F5 aggiorna  ·  Esc chiude"
                    : "Modalità limitata: le porte aperte da servizi di sistema possono non essere visibili.";
                Theme.DrawText(g, hint, hintFont, _elevated ? Theme.TextMuted : Theme.WithAlpha(Theme.Amber, 220),
                               new Rectangle((int)pad, (int)(top + Theme.Pxf(32f)), Math.Max(0, (int)statusWidth), (int)Theme.Pxf(18f)),
                               TextFormatFlags.EndEllipsis);

                Theme.DrawText(g, "Developed by Example Dev - 2026", creditFont, Theme.TextMuted,
                               new Rectangle((int)pad, (int)(top + Theme.Pxf(56f)), Math.Max(0, (int)statusWidth), (int)Theme.Pxf(16f)),
                               TextFormatFlags.EndEllipsis);
            }
        }

        // ------------------------------------------------------------------ layout
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Windows può inviare resize prima che OnHandleCreated abbia inizializzato Theme.Scale.
            if (Theme.Scale > 0f) LayoutChildren();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _headerCache != null) { _headerCache.Dispose(); _headerCache = null; }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Toggles are centered in the toolbar band, refresh sits at its right, close and elevate
        /// sit at the footer's right, and the list fills the rest. At 1000 by 740 and scale 1 the
        /// list starts at 144 and is 510 high.
        /// </summary>
        private void LayoutChildren()
        {
            // Needs the handle because Theme.Scale is only set in OnHandleCreated.
            if (!IsHandleCreated) return;
            float header = Theme.Pxf(HeaderHeight);
            float toolbar = Theme.Pxf(ToolbarHeight);
            float footer = Theme.Pxf(FooterHeight);
            int pad = Theme.Px(26f);

            float centerY = header + toolbar / 2f;
            int toggleHeight = Theme.Px(30f);

            _autoToggle.Width = Theme.Px(232f);
            _busyToggle.Width = Theme.Px(140f);
            _autoToggle.Location = new Point(pad, (int)(centerY - toggleHeight / 2f));
            _busyToggle.Location = new Point(_autoToggle.Right + Theme.Px(26f), _autoToggle.Top);

            _refreshButton.Width = Theme.Px(128f);
            _refreshButton.Top = (int)(centerY - _refreshButton.Height / 2f);
            _refreshButton.Left = ClientSize.Width - pad - _refreshButton.Width;

            float footerTop = ClientSize.Height - footer;
            _closeButton.Width = Theme.Px(112f);
            _closeButton.Left = ClientSize.Width - pad - _closeButton.Width;
            _closeButton.Top = (int)(footerTop + (footer - _closeButton.Height) / 2f);

            _elevateButton.Width = Theme.Px(238f);
            // Placed 12 units left of the close button even while hidden, so it needs no layout
            // when it appears.
            _elevateButton.Left = _closeButton.Left - Theme.Px(12f) - _elevateButton.Width;
            _elevateButton.Top = (int)(footerTop + (footer - _elevateButton.Height) / 2f);

            // The height is clamped to 0 when the window is shorter than the three bands together.
            _list.Bounds = new Rectangle(0, (int)(header + toolbar), ClientSize.Width,
                                         Math.Max(0, (int)(ClientSize.Height - header - toolbar - footer)));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc closes and F5 requests an immediate scan, the same as the refresh button.
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { _wake.Set(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        private void RelaunchElevated()
        {
            try
            {
                // The "runas" verb asks Windows for elevation; ShellExecute returns a value above
                // 32 on success, so this window closes only when the elevated copy was started,
                // and stays open if the prompt is declined.
                IntPtr result = Native.ShellExecute(Handle, "runas", Application.ExecutablePath, null, null, Native.SW_SHOWNORMAL);
                if (result.ToInt64() > 32) Close();
            }
            catch { }
        }

        /// <summary>
        /// Order matters: set the stop flag, wake the worker out of its wait, stop the timer, then
        /// wait at most 1.5 seconds for a scan in progress before clearing the scanner caches and
        /// closing the event.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _stop = true;
            _wake.Set();
            _headerTimer.Stop();
            Thread worker = _worker;
            if (worker != null) worker.Join(1500);
            _scanner.ClearCaches();
            _wake.Close();
            base.OnFormClosing(e);
        }

        /// <summary>Mantiene la finestra comodamente dentro un'area di lavoro anche su monitor piccoli.</summary>
        internal static void FitToWorkArea(Rectangle work, Size window, Size minimum,
                                           out Size fittedSize, out Size fittedMinimum, out Point location)
        {
            // The window may use the work area minus 40 units but is never capped below 640 by
            // 460. The minimum is capped too, so the form can shrink to fit. For example, with a
            // 728-high work area and a cap of 688, a 740-high window becomes 688 high and is
            // centered 20 from the top.
            int maxWidth = Math.Max(Theme.Px(640f), work.Width - Theme.Px(40f));
            int maxHeight = Math.Max(Theme.Px(460f), work.Height - Theme.Px(40f));
            fittedMinimum = new Size(Math.Min(minimum.Width, maxWidth),
                                     Math.Min(minimum.Height, maxHeight));
            fittedSize = new Size(Math.Min(window.Width, maxWidth),
                                  Math.Min(window.Height, maxHeight));
            location = new Point(work.Left + (work.Width - fittedSize.Width) / 2,
                                 work.Top + (work.Height - fittedSize.Height) / 2);
        }

        /// <summary>
        /// Centers the window on the monitor under the mouse cursor, fitted to that monitor's work
        /// area; without monitor information it centers on the primary screen's working area.
        /// </summary>
        private void PlaceOnActiveMonitor()
        {
            try
            {
                Native.Point cursor;
                IntPtr monitor = IntPtr.Zero;
                if (Native.GetCursorPos(out cursor))
                    monitor = Native.MonitorFromPoint(cursor, Native.MONITOR_DEFAULTTONEAREST);

                Native.MonitorInfo info = new Native.MonitorInfo();
                // GetMonitorInfo requires cbSize to be set to the structure size before the call.
                info.cbSize = Marshal.SizeOf(typeof(Native.MonitorInfo));
                if (monitor != IntPtr.Zero && Native.GetMonitorInfo(monitor, ref info))
                {
                    Rectangle work = Rectangle.FromLTRB(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
                    Size fitted, fittedMinimum;
                    Point location;
                    FitToWorkArea(work, Size, MinimumSize, out fitted, out fittedMinimum, out location);
                    MinimumSize = fittedMinimum;
                    // Assigned only when different, avoiding a needless resize and relayout.
                    if (fitted != Size) Size = fitted;
                    Location = location;
                    return;
                }

                Rectangle fallback = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(fallback.Left + (fallback.Width - Width) / 2,
                                     fallback.Top + (fallback.Height - Height) / 2);
            }
            catch
            {
                // On any failure the window falls back to centered placement.
                StartPosition = FormStartPosition.CenterScreen;
            }
        }
    }
}

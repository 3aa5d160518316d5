using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PritaRex
{
    /// <summary>
    /// Full-screen, always-on-top price checker window. All keyboard input is funnelled into the
    /// query box `_txt`. Fonts are rebuilt from EffScale whenever the scale changes, and the
    /// content panel is cleared and rebuilt for each state (idle, busy, error, no result, result).
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly AppCfg _cfg;
        private TextBox _txt;
        private Panel _content;
        private Font _fBrand, _fStore, _fQuery, _fName, _fSub, _fCode, _fPriceL, _fPrice, _fUnit, _fIdleSub, _fIdleSlogan, _fHint, _fOthers, _fOthersSub;
        private TableLayoutPanel _top;
        private Panel _qp;
        private Button _gear;
        private PictureBox _picWk, _picStore;
        private Label _lblBrand, _lblStore;
        private float _dpi = 1f;
        // Multiplicador de fuente real con el que se construyeron los Fonts.
        // Arranca en cfg.FontScale; se reduce en AutoFitResult si el contenido
        // no cabe. Los paneles fijos (encabezado/Total/Cambio) se dimensionan
        // con ESTE valor, no con _cfg.FontScale, para que nunca encojan.
        private double _effScale = 1.0;
        /// <summary>
        /// A non-positive `_effScale` falls back to the configured FontScale, so font building
        /// never multiplies by zero.
        /// </summary>
        private double EffScale { get { return _effScale > 0 ? _effScale : _cfg.FontScale; } }

        /// <summary>
        /// Builds the whole UI. `_effScale` must be set before BuildFonts, and the fonts must exist
        /// before any label or the header height uses them.
        /// </summary>
        public MainForm(AppCfg cfg)
        {
            _cfg = cfg;
            Text = cfg.Tienda + " · " + cfg.Subtitle;
            Width = 1280; Height = 800; StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(480, 320);
            // CreateGraphics solo funciona con el Handle ya creado -> si no, NRE.
            try { using (var g = this.CreateGraphics()) { _dpi = Math.Max(1f, g.DpiX / 96f); } }
            catch { _dpi = 1f; }
            // Borderless, manual position and Normal state are all needed for the Bounds
            // assignment below to cover the whole primary screen.
            FormBorderStyle = FormBorderStyle.None;             // chromeless, borderless fullscreen
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            WindowState = FormWindowState.Normal;
            BackColor = PageBg;
            TopMost = true;
            KeyPreview = true;
            // KeyPreview lets Escape reach the form even while the text box has focus.
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) { TryExit(); }
                else if (e.KeyCode == Keys.F10) { e.SuppressKeyPress = true; OpenSettings(); }
            };
            // BuildFonts reads EffScale, so this assignment has to come first.
            _effScale = cfg.FontScale;   // fuente real inicial
            BuildFonts();
            // Right-click anywhere asks to exit (even when the click lands on a child control).
            try { Application.AddMessageFilter(new RightClickExit(this)); } catch { }

            // ---- header: Gartelor left | tienda right (area centro vacia) + gear ----
            _top = new TableLayoutPanel();
            // Column 2 is the only percent column, so it takes all spare width and pushes the
            // store name, store logo and gear to the right edge.
            _top.Dock = DockStyle.Top; _top.ColumnCount = 6; _top.RowCount = 1;
            _top.BackColor = Red;
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _picWk = new PictureBox(); _picWk.Size = new Size(D(60), D(60)); _picWk.SizeMode = PictureBoxSizeMode.Zoom; _picWk.BackColor = Color.White;
            _picWk.Margin = new Padding(14, 14, 10, 14);
            try { _picWk.Image = LoadEmbedded("wk7_gartelor.png"); } catch { }
            _picWk.DoubleClick += (s, e) => OpenSettings();

            _lblBrand = new Label(); _lblBrand.Text = "GARTELOR POS"; _lblBrand.Font = _fBrand;
            _lblBrand.ForeColor = Color.White; _lblBrand.AutoSize = true; _lblBrand.Anchor = AnchorStyles.Left;
            _lblBrand.Margin = new Padding(0, 0, 8, 0);
            _lblBrand.DoubleClick += (s, e) => OpenSettings();
            _lblStore = new Label(); _lblStore.Text = _cfg.Tienda; _lblStore.Font = _fStore;
            _lblStore.ForeColor = Color.White; _lblStore.AutoSize = true; _lblStore.Anchor = AnchorStyles.Right;
            _lblStore.Margin = new Padding(0, 0, 10, 0); _lblStore.TextAlign = ContentAlignment.MiddleRight;

            _picStore = new PictureBox(); _picStore.Size = new Size(D(60), D(60)); _picStore.SizeMode = PictureBoxSizeMode.Zoom; _picStore.BackColor = Color.White;
            _picStore.Margin = new Padding(0, 14, 10, 14);
            _picStore.DoubleClick += (s, e) => OpenSettings();
            LoadStoreLogo();

            // Gear drawn as a filled polygon path instead of a Unicode glyph.
            var gear = new Button();
            _gear = gear;
            gear.Text = "";
            gear.ForeColor = Color.White;
            gear.BackColor = Color.FromArgb(150, 12, 22);
            gear.FlatStyle = FlatStyle.Flat; gear.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 40, 50);
            gear.FlatAppearance.MouseDownBackColor = Color.FromArgb(120, 8, 16);
            gear.Paint += (s, pe) => DrawGear(pe.Graphics, gear.ClientRectangle, Color.White);
            gear.Size = new Size(D(60), D(60));
            gear.Margin = new Padding(0, 14, 14, 14); gear.Cursor = Cursors.Hand;
            gear.TabStop = false;   // never steal keyboard focus from the scanner textbox
            gear.FlatAppearance.BorderSize = 0;
            gear.Click += (s, e) => OpenSettings();

            _top.Controls.Add(_picWk, 0, 0); _top.Controls.Add(_lblBrand, 1, 0);
            var spaceCell = new Panel(); spaceCell.Dock = DockStyle.Fill; spaceCell.BackColor = Color.Transparent;
            spaceCell.Margin = new Padding(0);
            _top.Controls.Add(spaceCell, 2, 0);
            _top.Controls.Add(_lblStore, 3, 0); _top.Controls.Add(_picStore, 4, 0); _top.Controls.Add(gear, 5, 0);

            // ---- query bar ----
            var qp = new Panel(); _qp = qp; qp.Dock = DockStyle.Top; qp.Padding = new Padding(14, 10, 14, 10); qp.BackColor = PageBg;
            _txt = new TextBox(); _txt.Dock = DockStyle.Fill; _txt.Font = _fQuery;
            _txt.BorderStyle = BorderStyle.FixedSingle;
            _txt.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) {
                    e.SuppressKeyPress = true;
                    string q = _txt.Text.Trim();
                    // Blank or whitespace-only input is ignored. After a search the text is
                    // selected and `_fresh` is set, so the next printable key starts a new query.
                    if (q.Length > 0) { DoSearch(q); _txt.SelectAll(); _fresh = true; }
                }
                else if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) { _fresh = false; }
            };
            // Printable characters only (code 32 and up). Enter and Backspace never clear the box,
            // and editing keys cancel `_fresh` so a manual correction keeps the old text.
            _txt.KeyPress += (s, e) => { if (_fresh && e.KeyChar >= 32) { _txt.Text = ""; _fresh = false; } };
            qp.Controls.Add(_txt);
            // Physical tap on the query box pops the Microsoft touch keyboard.
            // Scanner input (HID keystrokes) never fires MouseDown, so the
            // keyboard won't pop for scans.
            _txt.MouseDown += (s, e) => { ShowTouchKeyboard(); };

            // ---- product card ----
            _content = new Panel(); _content.Dock = DockStyle.Fill; _content.BackColor = PageBg; _content.Padding = new Padding(14, 4, 14, 14);
            // WinForms docks in reverse add order. `_top` is added last and gets the top edge
            // first, the query bar goes under it, and `_content` fills what is left.
            Controls.Add(_content); Controls.Add(qp); Controls.Add(_top);
            _top.Resize += (s, e) => FitHeader();

            ApplyChrome();
            // Fetch remote settings (tienda, subtitle, slogan, fontscale) in the background.
            // Never block startup: on failure the app uses the local cfg.
            try { System.Threading.ThreadPool.QueueUserWorkItem(delegate { FetchRemoteCfg(); }); } catch { }
            // Warm the data connection off the UI thread so the first scan is faster.
            try { Data.StartPreload(); } catch { }
            Shown += (s, e) => {
                // make sure we're fullscreen regardless of stored bounds / WM ignoring StartPosition
                try { if (FormBorderStyle == FormBorderStyle.None) { WindowState = FormWindowState.Normal; Bounds = Screen.PrimaryScreen.Bounds; } } catch { }
                _txt.Focus();
            };
            // keep focus pinned to the scanner textbox
            Activated += (s, e) => { if (!_txt.Focused) _txt.Focus(); };
            // Once a second, focus goes back to the query box and the window tries to take the
            // foreground back (see ReclaimForeground).
            var refocus = new Timer(); refocus.Interval = 1000;
            refocus.Tick += (s, e) => {
                try {
                    if (Form.ActiveForm == this && !_txt.Focused) _txt.Focus();
                } catch { }
                try { ReclaimForeground(); } catch { }
            };
            refocus.Start();
            // Focus is handed back through BeginInvoke, after the current focus change has
            // finished; calling Focus inside GotFocus would run in the middle of that change.
            gear.GotFocus += (s, e) => { try { BeginInvoke((MethodInvoker)(() => { _txt.Focus(); })); } catch { } };
            KeyPress += (s, e) => {
                if (_txt.Focused) return;
                // Keys typed while another control has focus are sent to the query box. A fully
                // selected or "fresh" box is cleared first, the same as a keypress inside the box.
                if (e.KeyChar >= 32) { _txt.Focus(); if (_fresh || _txt.SelectionLength == _txt.TextLength) { _txt.Text = ""; _fresh = false; } _txt.AppendText(e.KeyChar.ToString()); e.Handled = true; }
                else if (e.KeyChar == '\r') { _txt.Focus(); string q = _txt.Text.Trim(); if (q.Length > 0) { DoSearch(q); _txt.SelectAll(); _fresh = true; } e.Handled = true; }
            };
            ShowIdle();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled here so F10 and Ctrl+S open Settings even when the focused child would
            // otherwise consume them.
            if (keyData == Keys.F10 || keyData == (Keys.S | Keys.Control)) { OpenSettings(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Scales design pixels by the monitor DPI. `_dpi` is never below 1, so nothing shrinks.
        /// For example, at 144 DPI `_dpi` is 1.5 and D(60) is 90.
        /// </summary>
        private int D(int px) { return (int)Math.Round(px * _dpi); }

        // Grab the keyboard back: kiosk POS, search is the only consumer.
        // Does nothing when:
        //   - the window is minimized or hidden
        //   - the foreground window already belongs to this process
        //   - one of our owned forms is visible
        //   - there was user input in the last 3s (someone is using another app)
        private void ReclaimForeground()
        {
            if (WindowState == FormWindowState.Minimized || !Visible) return;
            IntPtr fg = GetForegroundWindow();
            if (fg == Handle) return;
            // A zero foreground handle leaves the thread id at 0, which later skips
            // AttachThreadInput.
            uint fgPid = 0; uint fgThread = (fg == IntPtr.Zero) ? 0 : GetWindowThreadProcessId(fg, out fgPid);
            if (fg != IntPtr.Zero && (int)fgPid == System.Diagnostics.Process.GetCurrentProcess().Id) return;
            // Any open owned Form owns activation - never yank focus out from under it.
            foreach (Form f in OwnedForms) { if (f.Visible) return; }
            // Recent input means someone is actively using the foreground app.
            LASTINPUTINFO li = new LASTINPUTINFO();
            // cbSize must hold the struct size before GetLastInputInfo is called.
            li.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LASTINPUTINFO));
            // The unchecked uint subtraction still gives the right idle time after
            // Environment.TickCount wraps. For example, TickCount = 500 after the wrap and dwTime
            // = 4294967000 gives 796 ms.
            if (GetLastInputInfo(ref li) && unchecked((uint)(Environment.TickCount - li.dwTime)) < 3000) return;
            uint curThread = GetCurrentThreadId();
            // Attaching to the foreground thread's input queue lets SetForegroundWindow take
            // effect from this thread. Attaching is only done across different threads, and the
            // finally block always detaches again.
            bool attached = fgThread != 0 && fgThread != curThread && AttachThreadInput(curThread, fgThread, true);
            try { BringWindowToTop(Handle); SetForegroundWindow(Handle); Activate(); }
            finally { if (attached) AttachThreadInput(curThread, fgThread, false); }
            _txt.Focus();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool AttachThreadInput(uint a, uint b, bool attach);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct LASTINPUTINFO {
            public uint cbSize;
            public uint dwTime;
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO li);

        // 8 lobes x 4 radii (root,tip,tip,root) -> 32 vertices, with a centre hole.
        private static void DrawGear(Graphics g, Rectangle r, Color c)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            // Radii come from the smaller side of the rectangle. For a 60x60 button, outer = 18,
            // root = 13.68 and hole = 6.12.
            float rOuter = Math.Min(r.Width, r.Height) * 0.30f;
            float rMid = rOuter * 0.76f;
            float rInner = rOuter * 0.34f;
            int n = 8;
            var pts = new List<PointF>();
            for (int i = 0; i < n; i++) {
                double center = 2 * Math.PI * i / n;
                // `half` is a quarter of the 45° lobe pitch, which is 11.25°. Tooth roots sit at
                // ±11.25° and the flat tips at ±7.2° around each lobe centre.
                double half = (2 * Math.PI / n) * 0.25;
                double[] ang = { center - half * 1.0, center - half * 0.64, center + half * 0.64, center + half * 1.0 };
                float[] rad = { rMid, rOuter, rOuter, rMid };
                for (int k = 0; k < 4; k++)
                    pts.Add(new PointF(cx + (float)(Math.Cos(ang[k]) * rad[k]), cy + (float)(Math.Sin(ang[k]) * rad[k])));
            }
            using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                path.AddPolygon(pts.ToArray());
                path.AddEllipse(cx - rInner, cy - rInner, rInner * 2, rInner * 2);
                // Alternate fill turns the overlapping centre circle into a hole instead of
                // filling it.
                path.FillMode = System.Drawing.Drawing2D.FillMode.Alternate;
                using (var b = new SolidBrush(c))
                    g.FillPath(b, path);
            }
        }

        // Recalcula las alturas de los paneles fijos (header + barra de busqueda)
        // usando el EffScale ACTUAL. Se llama despues de BuildFonts y el header
        // tambien se re-ajusta en su Resize, asi nunca queda recortado.
        private void ApplyChrome()
        {
            try {
                _lblBrand.Font = _fBrand;
                _lblStore.Font = _fStore;
                _txt.Font = _fQuery;
                // The header is as tall as the taller of the 60 px icon and the store font, plus
                // 28 px of icon margins. At 96 DPI with a small font this gives 60 + 28 = 88.
                _top.Height = Math.Max(D(60), _fStore.Height) + D(28);
                _qp.Height = _fQuery.Height + D(24);
                FitHeader();
            } catch { }
        }

        // Ajusta el ancho colapsable de los dos labels del header (logo + tienda).
        // Ademas fija AutoEllipsis + MaximumSize para que Windows recorte el texto si
        // la ventana es mas angosta que el label, en lugar de tumbar todo el layout.
        private void FitHeader()
        {
            try {
                int clientW = _top.ClientSize.Width;
                // Skipped while the header is still unlaid-out or very narrow, so the label caps
                // are not computed from a near-zero width.
                if (clientW < 100) return;
                int picW = _picWk.Width + _picWk.Margin.Horizontal;
                int gearW = _gear.Width + _gear.Margin.Horizontal;
                int storeIconW = _picStore.Visible ? (_picStore.Width + _picStore.Margin.Horizontal) : 0;
                int fixedW = picW + gearW + storeIconW + D(30);
                int textW = Math.Max(D(80), clientW - fixedW);
                // The text width is split 45/55 between the brand and the store. For example:
                // clientW 1280, fixed = 84 + 88 + 84 + 30 = 286, textW = 994, so the brand gets
                // 447 and the store 546.
                Size bsz = new Size(Math.Max(D(60), textW * 45 / 100), _fBrand.Height);
                Size ssz = new Size(Math.Max(D(60), textW * 55 / 100), _fStore.Height);
                // Properties are only written when they change. FitHeader runs from the header's
                // Resize, and each write can trigger another layout.
                if (!_lblBrand.AutoEllipsis) _lblBrand.AutoEllipsis = true;
                if (!_lblStore.AutoEllipsis) _lblStore.AutoEllipsis = true;
                if (_lblBrand.MaximumSize != bsz) _lblBrand.MaximumSize = bsz;
                if (_lblStore.MaximumSize != ssz) _lblStore.MaximumSize = ssz;
            } catch { }
        }

        // Mayor punto (hasta maxPt) en que TODO el texto cabe dentro de la caja,
        // y nunca por debajo de minPt. Busqueda binaria con el MISMO motor de
        // medicion que el dibujo (TextRenderer/GDI).
        private static float FitPt(string text, string fam, FontStyle st, float maxPt, float minPt,
                                   Size box, bool wrap)
        {
            // Empty text, or a box too small to measure, keeps the largest size.
            if (string.IsNullOrEmpty(text) || box.Width < 10 || box.Height < 6) return maxPt;
            TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                               | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
            if (Fits(text, fam, st, maxPt, box, fl)) return maxPt;
            float lo = minPt, hi = maxPt;
            // Binary search down to 0.5 pt precision. `lo` starts at minPt and is returned even if
            // minPt itself does not fit. Between 30 and 9 pt this takes about six measurements.
            while (hi - lo > 0.5f) {
                float mid = (lo + hi) * 0.5f;
                if (Fits(text, fam, st, mid, box, fl)) lo = mid; else hi = mid;
            }
            return lo;
        }

        private static bool Fits(string text, string fam, FontStyle st, float pt, Size box, TextFormatFlags fl)
        {
            using (Font f = new Font(fam, pt, st)) {
                // The height limit is effectively unbounded, so word wrapping is limited only by
                // the width. The height is then compared against the box.
                Size ext = TextRenderer.MeasureText(text, f, new Size(box.Width, 100000), fl);
                return ext.Width <= box.Width && ext.Height <= box.Height;
            }
        }

        // Re-ajusta un label al tamano de SU caja (Width,Height), escribiendo el
        // resultado en el tag para no refrescar la fuente de mas.
        private static void ApplyFit(Label l, string fam, FontStyle st, float maxPt, float minPt,
                                     Size box, bool wrap)
        {
            try {
                float pt = FitPt(l.Text, fam, st, maxPt, minPt, box, wrap);
                Font cur = l.Tag as Font;
                // The Tag holds the font this label last created. A size within 0.01 pt of it is
                // treated as unchanged, which avoids a new Font and a relayout.
                if (cur != null && Math.Abs(cur.Size - pt) < 0.01f) return;
                Font nf = new Font(fam, pt, st);
                l.Font = nf;
                if (cur != null) cur.Dispose();
                // The Tag must always point at the current font so the Disposed handler can free
                // it.
                l.Tag = nf;
            } catch (Exception ex) { Data.Log("ApplyFit error: " + ex.GetType().Name + " " + ex.Message + " pt-box=" + box.ToString()); }
        }

        // Label que ACHICA su fuente para QUEPER SIEMPRE entero dentro de la
        // caja. Vive en el borde de su celda (Dock=Fill): al achicarse la letra,
        // el centrado vertical del texto le abre MARGEN arriba y abajo, asi se
        // mueve hacia el CENTRO de su espacio en vez de pegarse al borde de su
        // franja.
        private Label FitLabel(string text, float basePt, FontStyle st, Color c, bool wrap,
                               float minPt)
        {
            return FitLabel(text, basePt, st, c, wrap, minPt, wrap ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft);
        }

        // Variante con alineacion explicita. Para el nombre grande del producto
        // dentro de su celda central: CENTER le da mas aire izquierda/derecha del
        // marco. Alineado izq antes, ahora centrado -> no roza el limite.
        private Label FitLabel(string text, float basePt, FontStyle st, Color c, bool wrap,
                               float minPt, ContentAlignment align)
        {
            Label l = new Label();
            // Null text becomes an empty string. UseMnemonic = false below keeps "&" in product
            // names visible.
            l.Text = text ?? "";
            l.ForeColor = c;
            l.AutoSize = false;
            l.AutoEllipsis = true;
            l.UseMnemonic = false;
            l.Dock = DockStyle.Fill;            // vive en el borde de su celda
            l.Margin = new Padding(0, 0, 0, 2);
            l.TextAlign = align;                 // centrado -> aire a ambos lados
            // EffScale = escala REAL aplicada (va bajando si el contenido no cabe,
            // ver AutoFitResult). Antes usaba cfg.FontScale fijo y nunca se bajaba:
            // los labels se achicaban igual porque el CONTENEDOR se achicaba, pero
            // los paneles fijos (encabezado/Total/Cambio) mantenian su alto de
            // _cfg.FontScale y se recortaban. Ahora todo baja junto.
            float maxPt = (float)(basePt * EffScale);
            l.Font = new Font("Segoe UI", maxPt, st);
            // The initial font goes into the Tag as well, so ApplyFit can compare against it and
            // Disposed can free it.
            l.Tag = l.Font;
            Size fitted = Size.Empty;
            bool busy = false;
            EventHandler refit = (s, e) => {
                // `busy` blocks re-entry, because changing Font inside the fit can raise Resize
                // again. `fitted` skips sizes that are already fitted, and widths under 20 px are
                // ignored.
                if (busy || l.ClientSize == fitted || l.ClientSize.Width < 20) return;
                if (l.Parent == null || (!l.IsHandleCreated && l.Parent.ClientSize.Width < 20)) return;
                busy = true;
                try {
                    fitted = l.ClientSize;
                    // Leaves 6 px of width and 2 px of height so glyph overhang is not clipped.
                    Size box = new Size(l.ClientSize.Width - 6, l.ClientSize.Height - 2);
                    ApplyFit(l, "Segoe UI", st, maxPt, minPt, box, wrap);
                } finally { busy = false; }
            };
            l.Resize += refit;
            // Reajuste SINCRONICO en el paint: ApplyFit usa el ClientSize
            // real, sin parpadeo y sin depender de que el layout de WinForms ya
            // haya estabilizado el tamano cuando llega el Resize.
            l.Paint += (s, pe) => {
                // Paint catches size changes that arrived without a Resize. It refits first, then
                // repaints with the new font.
                if (l.ClientSize != fitted) { refit(l, EventArgs.Empty); l.Invalidate(); }
            };
            l.Disposed += (s, e) => {
                // liberar el Font que este label hizo por su cuenta (se crean
                // varios por tarjeta; sin esto se acumulan GDI handles en
                // busquedas repetidas)
                Font f = l.Tag as Font;
                if (f != null) f.Dispose();
            };
            return l;
        }

        /// <summary>
        /// Every chrome font is derived from EffScale. For example, at 0.9 the price font is 52 ×
        /// 0.9 = 46.8 pt.
        /// </summary>
        private void BuildFonts()
        {
            // Todo se escala con EffScale (NO _cfg.FontScale) para que el factor
            // auto-reducido siempre sea el que se aplica al redibujar.
            double s = EffScale;
            _fBrand = new Font("Segoe UI", (float)(20 * s), FontStyle.Bold);
            _fStore = new Font("Segoe UI", (float)(26 * s), FontStyle.Bold);
            _fQuery = new Font("Segoe UI", (float)(20 * s), FontStyle.Regular);
            _fName = new Font("Segoe UI", (float)(30 * s), FontStyle.Bold);
            _fSub = new Font("Segoe UI", (float)(17 * s), FontStyle.Regular);
            _fCode = new Font("Segoe UI", (float)(14 * s), FontStyle.Regular);       // CODIGO
            _fPriceL = new Font("Segoe UI", (float)(14 * s), FontStyle.Bold);
            _fPrice = new Font("Segoe UI", (float)(52 * s), FontStyle.Bold);        // starts larger; shrinks to width
            _fUnit = new Font("Segoe UI", (float)(19 * s), FontStyle.Bold);
            _fIdleSub = new Font("Segoe UI", (float)(46 * s), FontStyle.Bold);
            _fIdleSlogan = new Font("Segoe UI", (float)(30 * s), FontStyle.Bold);
            _fHint = new Font("Segoe UI", (float)(17 * s), FontStyle.Regular);
            _fOthers = new Font("Segoe UI", (float)(17 * s), FontStyle.Bold);
            _fOthersSub = new Font("Segoe UI", (float)(15 * s), FontStyle.Regular);
        }
        // Assets ship EMBEDDED in the EXE (no external PNG files).
        private static Image LoadEmbedded(string name)
        {
            using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (s == null) return null;
                // Copied into a new Bitmap because an image from Image.FromStream needs its stream
                // to stay open. The copy lets both the stream and the temporary image be disposed.
                using (Image img = Image.FromStream(s)) return new Bitmap(img);
            }
        }
        // Store logo: LogoPath from the config wins; else store.png in the
        // app folder. Hidden when neither exists.
        private void LoadStoreLogo()
        {
            try {
                string path = _cfg.LogoPath;
                // An empty LogoPath falls back to store.png in the configured folder.
                if (string.IsNullOrEmpty(path)) path = System.IO.Path.Combine(_cfg.Dir, "store.png");
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) {
                    // Read fully into memory and copied, so the logo file is not held open.
                    using (Image img = Image.FromStream(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path))))
                        _picStore.Image = new Bitmap(img);
                    _picStore.Visible = true;
                } else {
                    // A hidden logo is left out of FitHeader's fixed width, so the text gets that
                    // space.
                    _picStore.Image = null; _picStore.Visible = false;
                }
            } catch { _picStore.Visible = false; }
        }

        private void ClearContent()
        {
            // Images are disposed explicitly before the controls, so photos from earlier results
            // do not pile up.
            foreach (Control c in _content.Controls) { DisposeImages(c); c.Dispose(); }
            _content.Controls.Clear();
        }
        private static void DisposeImages(Control c)
        {
            PictureBox pb = c as PictureBox;
            if (pb != null && pb.Image != null) { pb.Image.Dispose(); pb.Image = null; }
            foreach (Control child in c.Controls) DisposeImages(child);
        }

        private void ShowIdle()
        {
            ClearContent();
            // ===== IDLE: two horizontally-centered, bigger lines =====
            // table centers the editable config lines; spacer panels keep them mid-screen.
            TableLayoutPanel idle = new TableLayoutPanel();
            idle.Dock = DockStyle.Fill; idle.ColumnCount = 1; idle.RowCount = 4;
            idle.BackColor = PageBg;
            // The 42/58 split of spare height puts the two lines slightly above the vertical
            // centre.
            idle.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            idle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            idle.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            idle.RowStyles.Add(new RowStyle(SizeType.Percent, 58));

            Label l1 = new Label(); l1.Text = _cfg.Subtitle; l1.Font = _fIdleSub;
            l1.ForeColor = Red; l1.AutoSize = true; l1.Anchor = AnchorStyles.None;
            l1.TextAlign = ContentAlignment.MiddleCenter;
            Label l2 = new Label(); l2.Text = _cfg.Slogan; l2.Font = _fIdleSlogan;
            l2.ForeColor = DarkRed; l2.AutoSize = true; l2.Anchor = AnchorStyles.None;
            l2.TextAlign = ContentAlignment.MiddleCenter;
            // dar un MaximumSize al label para que TextAlign=MiddleCenter efectivamente
            // centre el texto cuando es mas ancho que el contenedor. Sin esto el
            // comportamiento depende de la version de .NET/Windows y se veia raro.
            l1.MaximumSize = new Size(AvailW(), 0);
            l2.MaximumSize = new Size(AvailW(), 0);

            Panel spTop = new Panel(); spTop.Dock = DockStyle.Fill; spTop.BackColor = PageBg;
            Panel spBot = new Panel(); spBot.Dock = DockStyle.Fill; spBot.BackColor = PageBg;

            idle.Controls.Add(spTop, 0, 0);
            idle.Controls.Add(l1, 0, 1);
            idle.Controls.Add(l2, 0, 2);
            idle.Controls.Add(spBot, 0, 3);

            _content.Controls.Add(idle);
        }

        private void ShowBusy()
        {
            ClearContent();
            Label b = new Label(); b.Text = "Buscando…"; b.Font = _fHint; b.ForeColor = Color.Gray;
            b.Dock = DockStyle.Top; b.Height = 60; b.TextAlign = ContentAlignment.MiddleCenter;
            _content.Controls.Add(b);
        }

        private void ShowError(string msg)
        {
            ClearContent();
            Label e = new Label();
            e.Text = "No se puede conectar (无法连接)\r\n\r\n" + msg;
            e.Font = _fHint; e.ForeColor = Color.FromArgb(192, 57, 43);
            e.Dock = DockStyle.Fill; e.TextAlign = ContentAlignment.MiddleCenter;
            e.Padding = new Padding(D(30));
            _content.Controls.Add(e);
        }

        private void ShowNoResult(string q)
        {
            ClearContent();
            Label n = new Label();
            n.Text = "Sin resultados · 没有找到商品\r\n" + q;
            n.Font = _fHint; n.ForeColor = Color.Gray;
            n.Dock = DockStyle.Fill; n.TextAlign = ContentAlignment.MiddleCenter;
            _content.Controls.Add(n);
        }

        private List<Item> _lastRows; private byte[] _lastImg; private bool _fresh;
        private void ShowResult(string q, List<Item> rows, byte[] img)
        {
            // An empty result shows the no-result message and leaves the stored last result
            // unchanged.
            if (rows == null || rows.Count == 0) { ShowNoResult(q); return; }
            _lastQ = q; _lastRows = rows; _lastImg = img;
            ClearContent();
            Item it = null;
            // A row whose barcode or Id equals the query exactly is preferred. Otherwise the first
            // row is used.
            foreach (Item x in rows) { if (x.Barra == q || x.Id == q) { it = x; break; } }
            if (it == null) it = rows[0];

            // main row fills all empty height; extras stack under it (no forced strip)
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill; root.ColumnCount = 1; root.RowCount = 2; root.BackColor = PageBg;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // TableLayoutPanel (no DrawString) keeps the two text rows from overlapping.
            // ===== HERO: identity on top; photo LEFT (25-42%), prices RIGHT below =====
            TableLayoutPanel hero = new TableLayoutPanel();
            hero.Dock = DockStyle.Fill; hero.ColumnCount = 2; hero.RowCount = 2;
            hero.BackColor = Color.White; hero.Margin = new Padding(0); hero.Padding = new Padding(D(14), D(8), D(14), D(6));

            // The 36% width is only the starting value. hero.Resize switches this column to an
            // absolute width.
            ColumnStyle picCol = new ColumnStyle(SizeType.Percent, 36f);
            hero.ColumnStyles.Add(picCol);
            hero.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64f));
            // The header row fits a name about 1.5 lines tall, plus the class row and 10 px.
            int headH = (int)(_fName.Height * 1.5) + _fSub.Height + D(10);
            hero.RowStyles.Add(new RowStyle(SizeType.Absolute, headH));
            hero.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // photo: fills the left column of the lower row.
            Color photoBg = Color.FromArgb(247, 248, 250);
            Panel photoBox = new Panel(); photoBox.Dock = DockStyle.Fill; photoBox.BackColor = photoBg; photoBox.Margin = new Padding(0, 0, D(12), 8);
            photoBox.Padding = new Padding(D(6));
            PictureBox pic = new PictureBox(); pic.Dock = DockStyle.Fill; pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BackColor = photoBg;
            if (it.TieneFoto && img != null) {
                try { using (System.IO.MemoryStream ms = new System.IO.MemoryStream(img)) using (Image im = Image.FromStream(ms)) pic.Image = new Bitmap(im); }
                catch { }
            }
            if (pic.Image == null) { Label ph = new Label(); ph.Text = "SIN FOTO"; ph.Dock = DockStyle.Fill; ph.ForeColor = Color.Silver; ph.TextAlign = ContentAlignment.MiddleCenter; ph.Font = _fSub; photoBox.Controls.Add(ph); }
            photoBox.Controls.Add(pic);

            // (column 0 of row 0) identity block spanning 2 cols: nombre / class / code
            TableLayoutPanel info = new TableLayoutPanel();
            info.Dock = DockStyle.Fill; info.ColumnCount = 2; info.RowCount = 2;
            info.BackColor = Color.White; info.Margin = new Padding(0, 0, 0, D(6));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            info.RowStyles.Add(new RowStyle(SizeType.Absolute, _fSub.Height + D(4)));

            // nombre (centrado, pesado, grande)
            Label tNombre = FitLabel(it.NombreES, 30f, FontStyle.Bold,
                                     Color.Black, true, 9f, ContentAlignment.MiddleCenter);
            info.Controls.Add(tNombre, 0, 0);
            info.SetColumnSpan(tNombre, 2);   // full width of header (photo is independent)
            string cls = !string.IsNullOrEmpty(it.NombreCN) ? it.NombreCN : it.Clase;
            // The class row shows NombreCN when it is present, otherwise Clase.
            info.Controls.Add(FitLabel(cls ?? "", 17f, FontStyle.Regular,
                              Color.FromArgb(70, 82, 95), false, 9f), 0, 1);
            // codigo a la DERECHA (columna 1 de la fila de clase), en gris.
            info.Controls.Add(FitLabel(string.IsNullOrEmpty(it.Barra) ? it.Id : it.Barra, 14f,
                              FontStyle.Regular, Color.Gray, false, 8f,
                              ContentAlignment.MiddleRight), 1, 1);

            // (column 1 of row 1) prices stacked in their own column (no overlap with nombre)
            TableLayoutPanel prices = new TableLayoutPanel();
            prices.Dock = DockStyle.Fill; prices.ColumnCount = 1; prices.BackColor = Color.White; prices.Margin = new Padding(0);
            // With dual prices, wholesale (red) is on top and retail (blue) below. Otherwise a
            // single retail price is shown.
            if (_cfg.DualPrice) {
                prices.RowCount = 2;
                prices.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                prices.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                prices.Controls.Add(PriceBox("Mayoreo" + BulkTag(it), Money(it.Mayor), Red, RedBg), 0, 0);
                prices.Controls.Add(PriceBox("Menudeo", Money(it.Detalle), Blue, BlueBg), 0, 1);   // azul claro, secundario
            } else {
                prices.RowCount = 1;
                prices.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                prices.Controls.Add(PriceBox("Precio", Money(it.Detalle), Red, RedBg), 0, 0);
            }
            hero.Controls.Add(info, 0, 0);
            hero.SetColumnSpan(info, 2);
            hero.Controls.Add(photoBox, 0, 1);
            hero.Controls.Add(prices, 1, 1);

            // La columna de la foto se vuelve un cuadrado del alto disponible,
            // acotado entre 25% y 42% del ancho de la tarjeta.
            hero.Resize += (s, e) => {
                try {
                    int W = hero.ClientSize.Width - hero.Padding.Horizontal;
                    // The extra 8 px matches photoBox's bottom margin.
                    int H = hero.ClientSize.Height - hero.Padding.Vertical - headH - 8;
                    if (W < 50 || H < 20) return;
                    int cap = W * 42 / 100;
                    int floor = W * 25 / 100;
                    // A square photo column is kept between 25% and 42% of the card width. For
                    // example, W = 1000 and H = 400 give cap 420, floor 250 and min(420, 412) =
                    // 412.
                    int side = Math.Max(floor, Math.Min(cap, H + D(12)));
                    // The width is only written when it moves by more than 1 px. Each write
                    // re-runs layout and can raise Resize again.
                    if (picCol.SizeType != SizeType.Absolute || Math.Abs(picCol.Width - side) > 1f) {
                        picCol.SizeType = SizeType.Absolute; picCol.Width = side;
                    }
                } catch { }
            };
            root.Controls.Add(hero, 0, 0);

            if (rows.Count > 1) {
                FlowLayoutPanel others = new FlowLayoutPanel();
                // AutoSize with TopDown flow makes the strip exactly as tall as the lines it
                // holds. The hero row takes the rest.
                others.Dock = DockStyle.Top; others.AutoSize = true; others.FlowDirection = FlowDirection.TopDown;
                others.WrapContents = false; others.BackColor = PageBg; others.Padding = new Padding(2, 8, 2, 2);
                Label t = new Label(); t.Text = "Otros resultados (" + (rows.Count - 1) + ")"; t.Font = _fOthers; t.ForeColor = Color.FromArgb(107, 119, 136);
                t.AutoSize = true; t.Margin = new Padding(4, 4, 4, 2); others.Controls.Add(t);
                int lineH = _fOthersSub.Height + 2;
                // CAP por ESPACIO, no por registros: deja sitio a foto + precio fijos;
                // si no cabe, se muestran menos filas. NO se achica la foto.
                int maxOthers = Math.Max(1, _content.ClientSize.Height * 22 / 100 / Math.Max(1, lineH) - 1);
                maxOthers = Math.Min(6, maxOthers);   // nunca mas de 6 "otros"
                int shown = 0;
                foreach (Item x in rows) {
                    // The item shown in the hero is skipped and not counted.
                    if (x == it) continue;
                    if (++shown > maxOthers) break;
                    Label o = new Label();
                    o.Text = "• " + x.NombreES + "   " + (string.IsNullOrEmpty(x.Barra) ? x.Id : x.Barra)
                        + (_cfg.DualPrice ? "    Menudeo " + Money(x.Detalle) + " " + Unit() + "    Mayoreo" + BulkTag(x) + " " + Money(x.Mayor) + " " + Unit()
                                          : "    " + Money(x.Detalle) + " " + Unit());
                    o.Font = _fOthersSub; o.ForeColor = Color.FromArgb(70, 82, 95);
                    o.AutoSize = false; o.AutoEllipsis = true; o.UseMnemonic = false;
                    // The line width is fixed to the content width, and AutoEllipsis cuts long
                    // lines.
                    o.Size = new Size(AvailW() - 14, lineH);
                    o.Margin = new Padding(10, 1, 4, 1);
                    others.Controls.Add(o);
                }
                root.Controls.Add(others, 0, 1);
            } else {
                Panel sp = new Panel(); sp.Dock = DockStyle.Fill; sp.Height = 1;   // collapse filler (photo fills via 100%)
                root.Controls.Add(sp, 0, 1);
            }
            // The root is added with layout suspended, so the whole card is laid out in a single
            // pass.
            _content.SuspendLayout();
            _content.Controls.Add(root);
            _content.ResumeLayout(true);
            AutoFitResult();
        }

        // Ancho util del area de contenido (con piso).
        private int AvailW()
        {
            try {
                int min = 240;
                Size sz = _content.ClientSize;
                // Content width minus 40 px, never below 240. If the panel cannot be read, 900 is
                // used.
                return Math.Max(min, sz.Width - 40);
            } catch { return 900; }
        }

        // Ancho util de la columna de informacion (64% de la tarjeta).
        private int InfoW()
        {
            try {
                // For example, AvailW 1240 gives (1212 × 0.64) - 44 = 731. The minimum is 200.
                return Math.Max(200, (int)((AvailW() - 28) * 0.64) - 44);
            } catch { return 600; }
        }

        // Si el resultado no cabe, baja la escala de fuentes (hasta 0.75, maximo
        // 6 pasadas) y vuelve a dibujar el resultado.
        private void AutoFitResult()
        {
            try {
                // Each pass lowers the scale by 0.1 with a floor of 0.75. From 1.0 that is 0.9,
                // 0.8, then 0.75, and shrinking stops at the floor.
                if (_fitPass < 6 && !ContentFits() && EffScale > 0.75) {
                    _fitPass++;
                    _effScale = Math.Max(0.75, EffScale - 0.1);
                    DisposeAllFonts();
                    BuildFonts();
                    ApplyChrome();
                    ShowResult(_lastQ, _lastRows, _lastImg);
                    return;
                }
            } catch { }
            _fitPass = 0;
        }

        private bool ContentFits()
        {
            try {
                // If the content cannot be measured it counts as fitting, so the loop stops
                // instead of shrinking blindly.
                if (_content == null || !_content.IsHandleCreated) return true;
                int w = _content.ClientSize.Width;
                int h = _content.ClientSize.Height;
                if (w < 60 || h < 60) return true;
                foreach (Control c in _content.Controls) {
                    // The preferred height is measured at the real width with no height limit,
                    // with an 8 px tolerance.
                    if (c.GetPreferredSize(new Size(w, 0)).Height > h + 8) return false;
                }
            } catch { }
            return true;
        }

        private static Label NewLabel(string text, Font f, Color c)
        {
            return new Label() { Text = text, Font = f, ForeColor = c, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        }

        // Caja de precio: titulo arriba y el importe grande en un PriceArea que
        // ajusta su fuente al espacio real de la caja.
        private Panel PriceBox(string title, string value, Color fg, Color bg)
        {
            Panel box = new Panel() {
                Dock = DockStyle.Fill, BackColor = bg,
                Margin = new Padding(0, 0, 0, 8), Padding = new Padding(16, 6, 16, 8),
            };
            Label lt = new Label();
            lt.Text = title; lt.Font = _fPriceL; lt.ForeColor = fg;
            lt.Dock = DockStyle.Top; lt.Height = _fPriceL.Height + D(6);
            lt.TextAlign = ContentAlignment.MiddleLeft;
            lt.AutoSize = false; lt.AutoEllipsis = true; lt.UseMnemonic = false;
            // This replaces the padding set in the initializer with DPI-scaled values.
            box.Padding = new Padding(D(12), D(4), D(12), D(4));
            // The price and unit sizes come from the already scaled fonts. PriceArea only shrinks
            // from there.
            PriceArea area = new PriceArea(value, Unit(), fg, _fPrice.Size, _fUnit.Size);
            area.Dock = DockStyle.Fill; area.BackColor = bg;
            box.Controls.Add(area);
            box.Controls.Add(lt);
            return box;
        }
        /// <summary>
        /// "0.00" follows the current culture's decimal separator, e.g. 12.5 gives "$12.50" with a
        /// period separator.
        /// </summary>
        private string Money(decimal n) { return "$" + n.ToString("0.00"); }
        private string Unit() { return "/PZ"; }
        /// <summary>
        /// The tag only appears for quantities above 1. "0.##" drops trailing zeros, so 12 gives "
        /// +12" and 2.5 gives " +2.5".
        /// </summary>
        private static string BulkTag(Item it) { return it.MayoreoQty > 1m ? (" +" + it.MayoreoQty.ToString("0.##")) : ""; }

        // Search + photo run on a background thread; the result is drawn on the UI thread.
        private void DoSearch(string q)
        {
            // absorb barcode-scanner double-firing the same code within ~1s (double QUERY)
            q = (q ?? "").Trim();
            if (q.Length == 0) return;
            // The same code again within 1200 ms is dropped as a scanner double fire. A different
            // code always goes through.
            if (q == _qLast) {
                double ms = (DateTime.UtcNow - _qAt).TotalMilliseconds;
                if (ms < 1200) return;
            }
            _qLast = q; _qAt = DateTime.UtcNow;
            ShowBusy();
            // busqueda + foto en hilo de FONDO para no congelar la pantalla en cada scan/enter.
            new System.Threading.Thread(delegate() {
                try {
                    // instrumentacion: ¿lo lento es la consulta o el dibujo?
                    System.Diagnostics.Stopwatch swQ = System.Diagnostics.Stopwatch.StartNew();
                    List<Item> rows = Data.Search(q);                // cached after first hit
                    long tSearch = swQ.ElapsedMilliseconds;
                    byte[] img = null;
                    // Only the first row's photo is fetched.
                    if (rows.Count > 0 && rows[0].TieneFoto) {
                        try { img = Data.GetImage(rows[0].DibujoId); } catch { }
                    }
                    long tImg = swQ.ElapsedMilliseconds - tSearch;
                    // Controls may only be touched on the UI thread, so drawing is marshalled back
                    // with BeginInvoke.
                    this.BeginInvoke((MethodInvoker)delegate() {
                        if (q != _qLast) return;   // a newer search has started
                        System.Diagnostics.Stopwatch swD = System.Diagnostics.Stopwatch.StartNew();
                        ShowResult(q, rows, img);
                        // Force a synchronous paint so the logged draw time
                        // includes the real paint, not just the tree build.
                        this.Update();
                        Data.Log("search '" + q + "' rows=" + rows.Count
                                 + "  search " + tSearch + " ms, photo " + tImg + " ms, "
                                 + "draw " + swD.ElapsedMilliseconds + " ms");
                    });
                } catch (Exception fex) {
                    // The message is copied before marshalling, so the UI delegate does not need
                    // the exception object.
                    string em = fex.Message;
                    this.BeginInvoke((MethodInvoker)delegate() { if (q == _qLast) ShowError(em); });
                }
            }) { IsBackground = true }.Start();
        }

        // Segundo plano: lee la configuracion remota. Si tiene tienda/subtitle/
        // slogan/fontscale, se aplica en caliente. Valores VACIOS se ignoran ->
        // no machacan la configuracion local ni el cuadro de Ajustes.
        private string _qLast = null; private DateTime _qAt = DateTime.MinValue;
        /// <summary>
        /// Runs on a thread-pool thread. Only the final application of the values is marshalled to
        /// the UI.
        /// </summary>
        private void FetchRemoteCfg()
        {
            Dictionary<string, string> kv = Data.GetPriceCfg();
            // A null or empty response changes nothing, and the local settings stay.
            if (kv == null || kv.Count == 0) return;
            string tienda = kv.ContainsKey("tienda") ? kv["tienda"] : null;
            string sub = kv.ContainsKey("subtitle") ? kv["subtitle"] : null;
            string slog = kv.ContainsKey("slogan") ? kv["slogan"] : null;
            string fsStr = kv.ContainsKey("fontscale") ? kv["fontscale"] : null;
            double nf = _cfg.FontScale;
            double fs;
            // Accepted only when it parses with invariant culture and lies strictly between 0.3
            // and 3.0. Otherwise the current local scale is kept.
            if (!string.IsNullOrEmpty(fsStr) && double.TryParse(fsStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out fs) && fs > 0.3 && fs < 3.0)
                nf = AppCfg.SnapScale(fs);
            try {
                this.BeginInvoke((MethodInvoker)delegate() {
                    if (!string.IsNullOrEmpty(tienda)) _cfg.Tienda = tienda;
                    if (!string.IsNullOrEmpty(sub)) _cfg.Subtitle = sub;
                    if (!string.IsNullOrEmpty(slog)) _cfg.Slogan = slog;
                    // The scale is always applied, even when the remote key is missing, which
                    // resets `_effScale` to the configured value.
                    _cfg.FontScale = nf; _effScale = nf;
                    DisposeAllFonts();
                    BuildFonts();
                    _lblStore.Text = _cfg.Tienda;
                    ApplyChrome();
                    this.Text = _cfg.Tienda + " · " + _cfg.Subtitle;
                    LoadStoreLogo();
                    ShowIdle();
                    _txt.Focus();
                });
            } catch { }
        }

        private void OpenSettings()
        {
            // Only change persisted on Guardar (OK), so a cancel leaves
            // current session in-memory settings + fonts untouched.
            using (SettingsForm dlg = new SettingsForm(_cfg)) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    // Runs only after OK. The dialog is expected to have written the new scale
                    // into `_cfg`.
                    _effScale = _cfg.FontScale;   // guardar fija la escala nueva
                    DisposeAllFonts();
                    BuildFonts();
                    _lblStore.Text = _cfg.Tienda;
                    ApplyChrome();
                    this.Text = _cfg.Tienda + " · " + _cfg.Subtitle;
                    LoadStoreLogo();
                    ShowIdle();
                }
            }
            _txt.Focus();
        }

        // The old fonts are freed only after the caller has built the new ones, handed them to the
        // controls and redrawn the content; a font that a control still holds is kept.
        private void DisposeAllFonts()
        {
            Font[] old = { _fBrand, _fStore, _fQuery, _fName, _fSub, _fCode, _fPriceL, _fPrice, _fUnit, _fIdleSub, _fIdleSlogan, _fHint, _fOthers, _fOthersSub };
            BeginInvoke((MethodInvoker)delegate {
                foreach (Font f in old)
                    if (f != null && f != _lblBrand.Font && f != _lblStore.Font && f != _txt.Font) f.Dispose();
            });
        }

        private void TryExit()
        {
            // Button2 is the default, so Enter or a stray scan answers No.
            if (MessageBox.Show(this, "¿Desea salir del programa?", "Gartelor POS",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                Close();
        }

        // ---------------------------------------------------------------
        // TOUCH KEYBOARD (Microsoft TabTip / on-screen keyboard)
        // Trigger: a physical MouseDown on _txt. Barcode scanners emit
        // HID keystrokes (no mouse button), so they don't trigger this.
        // Falls back to osk.exe on-screen keyboard if TabTip.exe is
        // missing.
        // ---------------------------------------------------------------
        private void ShowTouchKeyboard()
        {
            try {
                // Resolves CommonProgramFiles\microsoft shared\ink\TabTip.exe.
                string tabtip = System.IO.Path.Combine(
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                                           "microsoft shared"),
                    System.IO.Path.Combine("ink", "TabTip.exe"));
                if (System.IO.File.Exists(tabtip)) {
                    System.Diagnostics.Process.Start(tabtip);
                    return;
                }
            } catch { }
            // Reached when TabTip is missing or fails to start.
            try { System.Diagnostics.Process.Start("osk.exe"); } catch { }
        }

        private static readonly Color Red = Color.FromArgb(181, 18, 27);
        private static readonly Color DarkRed = Color.FromArgb(143, 13, 21);
        private static readonly Color Blue = Color.FromArgb(27, 110, 194);
        private static readonly Color PageBg = Color.FromArgb(238, 242, 247);
        private static readonly Color RedBg = Color.FromArgb(255, 244, 244);
        private static readonly Color BlueBg = Color.FromArgb(239, 246, 254);
        private string _lastQ;
        private int _fitPass;

        // Windows message filter that intercepts WM_RBUTTONUP before any
        // child control gets it. Confirms with Messagebox (YesNo, default
        // No) before closing.
        private sealed class RightClickExit : IMessageFilter
        {
            private readonly MainForm _f;
            public RightClickExit(MainForm f) { _f = f; }
            public bool PreFilterMessage(ref Message m)
            {
                // Acts only while this form is active, so owned dialogs such as Settings still get
                // normal right clicks.
                if (m.Msg == 0x0205 /*WM_RBUTTONUP*/ ) {
                    try {
                        if (Form.ActiveForm == _f) {
                            // BeginInvoke defers TryExit until after the message is handled.
                            _f.BeginInvoke((Action)(() => _f.TryExit()));
                            return true;              // handled (eaten) - never reaches a button
                        }
                    } catch { }
                }
                return false;
            }
        }

        // One big number + unit, shrunk until it fits the control's own bounds.
        private sealed class PriceArea : Control
        {
            private readonly string _num;
            private readonly string _unit;
            private readonly Color _fg;
            private readonly float _maxPt;
            private readonly float _unitPt;
            public PriceArea(string num, string unit, Color fg, float maxPt, float unitPt)
            {
                _num = num; _unit = unit; _fg = fg; _maxPt = maxPt; _unitPt = unitPt;
                // Double-buffered user painting with redraw on resize, so the shrinking loop does
                // not flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                int w = ClientSize.Width, h = ClientSize.Height;
                if (w < 20 || h < 10) return;
                TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                float pt = _maxPt;
                Font fN = null, fU = null; Size Sn = Size.Empty, Su = Size.Empty;
                int gap = 6;
                for (;;) {
                    // The previous iteration's fonts are freed before each smaller attempt.
                    if (fN != null) { fN.Dispose(); fU.Dispose(); }
                    fN = new Font("Segoe UI", pt, FontStyle.Bold);
                    // The unit font is 40% of the number size, capped at the configured unit size
                    // and never below 7 pt.
                    fU = new Font("Segoe UI", Math.Max(7f, Math.Min(_unitPt, pt * 0.4f)), FontStyle.Bold);
                    Sn = TextRenderer.MeasureText(e.Graphics, _num, fN, new Size(100000, 100000), fl);
                    Su = TextRenderer.MeasureText(e.Graphics, _unit, fU, new Size(100000, 100000), fl);
                    // Shrinks 1 pt at a time until the number, gap and unit fit. It gives up at 8
                    // pt and draws even if the text still overflows.
                    if ((Sn.Width + gap + Su.Width <= w - 4 && Sn.Height <= h - 2) || pt <= 8) break;
                    pt -= 1f;
                }
                // The combined width is centred horizontally, and the 0 clamp keeps oversized text
                // anchored to the left edge.
                int x = Math.Max(0, (w - (Sn.Width + gap + Su.Width)) / 2);
                int y = Math.Max(0, (h - Sn.Height) / 2);
                TextRenderer.DrawText(e.Graphics, _num, fN, new Point(x, y), _fg, fl);
                // The unit is bottom-aligned with the number, then raised by 12% of the number's
                // height to sit near its baseline.
                int uy = y + Sn.Height - Su.Height - (int)(Sn.Height * 0.12f);
                TextRenderer.DrawText(e.Graphics, _unit, fU, new Point(x + Sn.Width + gap, Math.Max(0, uy)), _fg, fl);
                fN.Dispose(); fU.Dispose();
            }
        }
    }
}

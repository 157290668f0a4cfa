/*
 * Shows a custom modal print preview for a PrintDocument. On Load the form prints the document
 * once through a PreviewPrintController to capture the page images, shows the first page and fits
 * it to the width. The toolbar, the keyboard and Ctrl+wheel then change page and zoom. Every zoom
 * change goes through AplicarZoom, so the label and the nested PaginaView stay at the same clamped
 * value. PaginaView draws the current page centred on a grey backdrop, sized from the first page's
 * size times the zoom, and scrolls when it exceeds the view. Printing goes through a standard
 * print dialog that uses the same document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>
/// Visualizador de impressão moderno e totalmente personalizado (não usa o preview padrão do .NET).
/// </summary>
public static class PreviewImpressao
{
    /// <summary>
    /// Blocks until the preview closes. The form is disposed on return; the PrintDocument is not
    /// disposed here.
    /// </summary>
    public static void Mostrar(PrintDocument pd, string titulo)
    {
        using var form = new PreviewForm(pd, titulo);
        form.ShowDialog();
    }

    private sealed class PreviewForm : Form
    {
        private readonly PrintDocument _pd;
        // CONTROLS
        private BotaoArredondado _btnPrev = null!, _btnNext = null!;
        private PreviewImpressao.PreviewForm.PaginaView _view = null!;
        private Label _lblZoom = null!, _lblPag = null!;
        // STATE
        private PreviewPageInfo[] _paginas = Array.Empty<PreviewPageInfo>();
        private int _idx;
        /// <summary>
        /// Layout size used for every page. It is replaced by the first captured image's size, so
        /// pages of another size are drawn scaled to this one.
        /// </summary>
        private Size _base = new Size(827, 1169); // A4 a 100 dpi (fallback)
        /// <summary>
        /// Zoom factor shared with _view, kept between 0.2 and 6.0 by AplicarZoom.
        /// </summary>
        private double _zoom = 1.0;

        public PreviewForm(PrintDocument pd, string titulo)
        {
            _pd = pd;
            Text = titulo;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 820);
            MinimumSize = new Size(560, 480);
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;
            // ícone da aplicação (o mesmo da janela principal)
            var ico = UiTheme.IconeApp();
            if (ico != null) { Icon = ico; ShowIcon = true; }

            _view = new PaginaView { Dock = DockStyle.Fill };
            // The sign of the wheel delta picks the direction: one notch up from 100% gives 115%,
            // and one notch down gives about 87%.
            _view.CtrlWheel += d => AplicarZoom(_zoom * (d > 0 ? 1.15 : 1 / 1.15));

            // barra de ferramentas
            var topBar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Cartao };
            topBar.Paint += (s, e) => e.Graphics.DrawLine(new Pen(UiTheme.Borda), 0, topBar.Height - 1, topBar.Width, topBar.Height - 1);

            var btnPrint = Botao("🖨  Imprimir", UiTheme.Acento, Color.White, 118);
            btnPrint.Click += (_, _) => Imprimir();
            var btnOut = Botao("−", UiTheme.Cartao, UiTheme.Texto, 40, borda: true);
            btnOut.Click += (_, _) => AplicarZoom(_zoom / 1.15);
            _lblZoom = new Label { Text = "100%", AutoSize = false, Size = new Size(56, 34), TextAlign = ContentAlignment.MiddleCenter, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };
            var btnIn = Botao("+", UiTheme.Cartao, UiTheme.Texto, 40, borda: true);
            btnIn.Click += (_, _) => AplicarZoom(_zoom * 1.15);
            var btnFit = Botao("Ajustar largura", UiTheme.Cartao, UiTheme.Texto, 130, borda: true);
            btnFit.Click += (_, _) => AjustarLargura();
            var btnPage = Botao("Página inteira", UiTheme.Cartao, UiTheme.Texto, 122, borda: true);
            btnPage.Click += (_, _) => AjustarPagina();
            _btnPrev = Botao("◀", UiTheme.Cartao, UiTheme.Texto, 40, borda: true);
            _btnPrev.Click += (_, _) => IrPagina(_idx - 1);

            _lblPag = new Label { Text = "1 / 1", AutoSize = false, Size = new Size(72, 34), TextAlign = ContentAlignment.MiddleCenter, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };

            _btnNext = Botao("▶", UiTheme.Cartao, UiTheme.Texto, 40, borda: true);
            _btnNext.Click += (_, _) => IrPagina(_idx + 1);

            var toolBar = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), WrapContents = false, BackColor = Color.Transparent };
            toolBar.Controls.Add(btnPrint);
            toolBar.Controls.Add(Sep());
            toolBar.Controls.Add(btnOut); toolBar.Controls.Add(_lblZoom); toolBar.Controls.Add(btnIn);
            toolBar.Controls.Add(btnFit); toolBar.Controls.Add(btnPage);
            toolBar.Controls.Add(Sep());
            toolBar.Controls.Add(_btnPrev); toolBar.Controls.Add(_lblPag); toolBar.Controls.Add(_btnNext);
            topBar.Controls.Add(toolBar);

            // rodapé
            var bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = UiTheme.Cartao };
            bottomBar.Paint += (s, e) => e.Graphics.DrawLine(new Pen(UiTheme.Borda), 0, 0, bottomBar.Width, 0);
            var btnClose = Botao("Fechar", UiTheme.Cartao, UiTheme.Texto, 90, true);
            btnClose.Click += (_, _) => Close();
            var foot = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 9, 12, 9), FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent };
            foot.Controls.Add(btnClose);
            bottomBar.Controls.Add(foot);

            Controls.Add(_view);
            Controls.Add(bottomBar);
            Controls.Add(topBar);

            // KeyPreview lets the form see keys before the focused child, so Escape,
            // Ctrl+plus/minus and PageUp/PageDown work whichever control has focus.
            KeyPreview = true;
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
                else if (e.Control && (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add)) AplicarZoom(_zoom * 1.15);
                else if (e.Control && (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract)) AplicarZoom(_zoom / 1.15);
                else if (e.KeyCode == Keys.PageDown) IrPagina(_idx + 1);
                else if (e.KeyCode == Keys.PageUp) IrPagina(_idx - 1);
            };
            // The pages must be captured before MostrarPagina, which does nothing with an empty
            // list. AjustarLargura runs last so it uses the size of the captured first page.
            Load += (_, _) => { RenderizarPaginas(); MostrarPagina(0); AjustarLargura(); };
        }

        // - METHODS -

        /// <summary>Renderiza as páginas com o controlador de preview nativo e captura as imagens.</summary>
        private void RenderizarPaginas()
        {
            // Any failure while capturing leaves the page list empty, so the view stays blank and
            // the page counter keeps its initial text.
            try
            {
                var original = _pd.PrintController;
                var preview = new PreviewPrintController();
                // The document's controller is swapped for a preview controller only for this run,
                // so Print() records page images instead of printing. It is then restored so that
                // Imprimir prints for real.
                _pd.PrintController = preview;
                _pd.Print();
                _paginas = preview.GetPreviewPageInfo();
                _pd.PrintController = original;
                // With no pages, or a first page without an image, _base keeps the A4 fallback.
                if (_paginas.Length > 0 && _paginas[0].Image is { } img) _base = img.Size;
            }
            catch { _paginas = Array.Empty<PreviewPageInfo>(); }
        }

        // PRIVATE
        private void MostrarPagina(int i)
        {
            // With no pages the label, buttons and view keep their initial state.
            if (_paginas.Length == 0) return;
            // Clamping makes navigation past either end stay put. For example, with 3 pages, going
            // next from index 2 stays at 2.
            _idx = Math.Clamp(i, 0, _paginas.Length - 1);
            // Passing the current zoom keeps it across page changes; Definir also scrolls back to
            // the top-left.
            _view.Definir(_paginas[_idx].Image, _base, _zoom);
            _lblPag.Text = $"{_idx + 1} / {_paginas.Length}";
            _btnPrev.Enabled = _idx > 0;
            _btnNext.Enabled = _idx < _paginas.Length - 1;
            var multi = _paginas.Length > 1;
            // For a single page the navigation controls are hidden entirely rather than just
            // disabled.
            _btnPrev.Visible = _btnNext.Visible = _lblPag.Visible = multi;
        }

        // PRIVATE
        private void IrPagina(int i) => MostrarPagina(i);

        // PRIVATE
        private void AplicarZoom(double z)
        {
            // Repeated zooming saturates at the limits, e.g. 6.0 × 1.15 stays 6.0. The label shows
            // the rounded percentage, e.g. 1.15 × 1.15 = 1.3225 shows "132%".
            _zoom = Math.Clamp(z, 0.2, 6.0);
            _view.Zoom = _zoom;
            _lblZoom.Text = $"{Math.Round(_zoom * 100)}%";
        }

        // PRIVATE
        private void AjustarLargura()
        {
            if (_base.Width <= 0) return;
            double W = _view.ClientSize.Width - 32;
            // The ratio makes the page width match the view width minus 32 px. For example, a view
            // 859 px wide and an 827 px page give (859-32)/827 = 1.0.
            AplicarZoom(W / _base.Width);
        }

        // PRIVATE
        private void AjustarPagina()
        {
            if (_base.Width <= 0 || _base.Height <= 0) return;
            double W = _view.ClientSize.Width - 32, H = _view.ClientSize.Height - 32;
            // The smaller ratio makes the whole page fit. For example, 800×600 available for
            // 827×1169 gives min(0.967, 0.513), so 51%.
            AplicarZoom(Math.Min(W / _base.Width, H / _base.Height));
        }

        // PRIVATE
        private BotaoArredondado Botao(string txt, Color fundo, Color fore, int largura, bool borda = false) => new()
        {
            Text = txt, Raio = 9, Width = largura, Height = 34, Margin = new Padding(4, 0, 0, 0),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75f),
            BackColor = fundo, ForeColor = fore, CorBorda = borda ? UiTheme.BordaForte : fundo,
        };

        /// <summary>
        /// Transparent 10 px spacer between toolbar groups.
        /// </summary>
        private static Control Sep() => new Panel
        {
            Width = 10, Height = 1, Margin = new Padding(4, 0, 4, 0), BackColor = Color.Transparent,
        };

        // PRIVATE
        private void Imprimir()
        {
            try
            {
                using var dlg = new PrintDialog { Document = _pd, UseEXDialog = true };
                // The dialog edits the settings of the same PrintDocument, and Print() then runs
                // with the restored original controller. Errors are shown as a warning instead of
                // propagating.
                if (dlg.ShowDialog(this) == DialogResult.OK) _pd.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível imprimir:\n\n" + ex.Message, "Impressão",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // PRIVATE — superfície do preview (imagem do PreviewPageInfo com zoom)
        private sealed class PaginaView : Panel
        {
            public event Action<int>? CtrlWheel;

            private Image? _img;
            private double _zoom = 1.0;
            /// <summary>
            /// Private copies of the layout size and zoom, set through Definir and Zoom.
            /// </summary>
            private Size _base = new Size(827, 1169);

            public PaginaView()
            {
                AutoScroll = true;
                TabStop = true;               // permite o foco (setas/PageUp/PageDown…)
                ResizeRedraw = true;
                BackColor = Color.FromArgb(88, 92, 100);
                // Double buffering with user painting avoids flicker while scrolling; Selectable
                // together with TabStop lets the panel take focus.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            }

            public void Definir(Image? img, Size baseSize, double zoom)
            {
                _img = img; _base = baseSize; _zoom = zoom;
                AutoScrollPosition = new Point(0, 0);
                Recalcular();
            }

            /// <summary>
            /// Clamps to the same range as the form, then refreshes the scroll extent.
            /// </summary>
            public double Zoom { get => _zoom; set { _zoom = Math.Clamp(value, 0.2, 6); Recalcular(); } }

            private void Recalcular()
            {
                // Scroll extent is the scaled page plus 16 px, matching the 8 px minimum offset in
                // OnPaint. For example, 827×1169 at zoom 0.5 gives 429×600.
                AutoScrollMinSize = new Size((int)(_base.Width * _zoom) + 16, (int)(_base.Height * _zoom) + 16);
                Invalidate();
            }

            // garante o foco do scroll quando o mouse entra/clica
            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // Focusing on hover or click makes wheel input reach this panel for scrolling.
                if (!Focused) Focus();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (!Focused) Focus();
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Ctrl+wheel reports the raw delta to the form, which chooses the zoom, and skips
                // the scroll.
                if ((ModifierKeys & Keys.Control) == Keys.Control) { CtrlWheel?.Invoke(e.Delta); return; }
                base.OnMouseWheel(e);
                // Repaints after scrolling because the page position depends on
                // AutoScrollPosition.
                Invalidate();
            }

            protected override void OnScroll(ScrollEventArgs se)
            {
                base.OnScroll(se);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(BackColor);
                if (_img == null) return;

                int pw = (int)(_base.Width * _zoom), ph = (int)(_base.Height * _zoom);
                // AutoScrollPosition is negative when scrolled, so this translation moves the
                // drawing up and left with the scroll.
                g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

                // Centres the page when it is smaller than the view, otherwise keeps an 8 px
                // margin. For example, a client width of 880 and pw 413 give x = 233.
                int x = Math.Max(8, (ClientSize.Width - pw) / 2);
                int y = Math.Max(8, (ClientSize.Height - ph) / 2);

                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // Draws a shadow offset by 3 px, then a white sheet under the image so transparent
                // areas show as paper, then a thin outline.
                using (var sh = new SolidBrush(Color.FromArgb(45, 0, 0, 0))) g.FillRectangle(sh, x + 3, y + 3, pw, ph);
                using (var br = new SolidBrush(Color.White)) g.FillRectangle(br, x, y, pw, ph);
                g.DrawImage(_img, new Rectangle(x, y, pw, ph));
                using (var bd = new Pen(Color.FromArgb(70, 0, 0, 0))) g.DrawRectangle(bd, x, y, pw, ph);
            }
        }
    }
}

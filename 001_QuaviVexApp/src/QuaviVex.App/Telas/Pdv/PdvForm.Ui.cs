/*
 * Builds the point-of-sale window's control tree in code: a header with company name, CNPJ,
 * cash-register station, fiscal environment and clock; a shortcut footer; a full-width product
 * search bar; a suggestion grid; and a body holding the coupon panel and the command column.
 * MontarLayout creates the docked panels and calls MontarPainelCupom, which calls
 * MontarMenuItemCupom, so the coupon grid, its total footer and its context menu exist before the
 * body is attached to the form. Both grids get their dark look from EstiloGradeEscura. Most
 * positions are worked out in Resize handlers, so they are recalculated whenever the form, header,
 * product bar or footer change size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaviVex.App.Telas.Pdv;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>Layout do PDV — cabeçalho, barra do produto, sugestões, cupom e total.</summary>
public sealed partial class PdvForm
{
    /// <summary>Monta cabeçalho, rodapé, barra do produto, grade de sugestões e o corpo com o cupom.</summary>
    private void MontarLayout()
    {
        // ---------------- Cabeçalho ----------------
        _header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = Barra,
            Padding = new Padding(18, 8, 18, 8),
        };
        // Reflexo teal sutil na borda inferior
        _header.Paint += (_, e) =>
        {
            // The rectangle is kept at least 1 pixel wide because a gradient brush cannot be built
            // on a zero-width rectangle. Its start and end colors are replaced by the blend set
            // next.
            using var refl = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, _header.Width), 2), Color.FromArgb(0, Teal), Teal, 0f);
            // Three stops go from transparent at both ends to alpha 160 in the middle, so the line
            // is strongest at the center and fades toward the edges.
            refl.InterpolationColors = new ColorBlend
            {
                Colors = new[] { Color.FromArgb(0, Teal), Color.FromArgb(160, Teal), Color.FromArgb(0, Teal) },
                Positions = new[] { 0f, 0.5f, 1f },
            };
            // Fills only the bottom 2 pixels. The handler runs on every repaint, so the line
            // follows the header's current width.
            e.Graphics.FillRectangle(refl, 0, _header.Height - 2, _header.Width, 2);
        };
        // Uses the trade name and falls back to the legal name when the trade name is null, empty
        // or whitespace.
        _lblEmpresa.Text = string.IsNullOrWhiteSpace(_emit.NomeFantasia) ? _emit.RazaoSocial : _emit.NomeFantasia;
        _lblCnpj.Text = "CNPJ: " + _emit.Cnpj;
        int x0 = 18;
        // A logo do cliente fica num cartão branco com borda arredondada.
        var logo = QuaviVex.App.Infra.LogoEmpresa.Obter();
        // Without a logo the labels start at x 18. With a logo, the 46-pixel card starts at x 14
        // and the labels move to x 70 to clear it.
        if (logo != null)
        {
            var logoBg = new PainelArredondado
            {
                Bounds = new Rectangle(14, 9, 46, 40),
                Raio = 8,
                BackColor = Color.White,
                CorBorda = Color.White,
            };
            // The picture is inset 4 px sideways and 3 px vertically inside the card, and Zoom
            // keeps its aspect ratio.
            logoBg.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(4, 3, 38, 34), BackColor = Color.White });
            _header.Controls.Add(logoBg);
            x0 = 70;
        }
        _lblEmpresa.Location = new Point(x0, 9);
        _lblCnpj.Location = new Point(x0, 31);
        _header.Controls.Add(_lblEmpresa);
        _header.Controls.Add(_lblCnpj);
        _header.Controls.Add(_lblAmbiente);
        _header.Controls.Add(_lblRelogio);
        // Identificação da estação (caixa) — rótulo apenas, na barra do topo.
        var est = EstacaoLocal.Atual;
        // For example, register 3 with a blank name shows "CAIXA 3", and with a name it shows
        // "CAIXA 3 · " followed by that name.
        _lblCaixa.Text = string.IsNullOrWhiteSpace(est.Nome) ? $"CAIXA {est.NumeroCaixa}" : $"CAIXA {est.NumeroCaixa} · {est.Nome}";
        _header.Controls.Add(_lblCaixa);
        // Later resizes re-run the header layout. It is also called once below, after every header
        // text is set, so the first layout uses the final texts.
        _header.Resize += (_, _) => PosicionarHeader();
        var fiscalPdv = ConfiguracaoFiscalRepositorio.Atual();
        _lblAmbiente.Text = fiscalPdv.Producao ? "PRODUÇÃO" : "HOMOLOGAÇÃO";
        // Green text for production and amber for homologation.
        _lblAmbiente.ForeColor = fiscalPdv.Producao ? Color.FromArgb(120, 230, 160) : Color.FromArgb(255, 196, 0);
        // Sets the clock's initial value in day/month/year, 24-hour format.
        _lblRelogio.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        PosicionarHeader();

        // ---------------- Rodapé (atalhos) ----------------
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Barra };
        _lblRodape.Location = new Point(18, 6);
        rodape.Controls.Add(_lblRodape);
        _lblMsg.Text = "Aguardando comando…";
        rodape.Controls.Add(_lblMsg);
        // The message is recentered only when the footer resizes, using the label's width at that
        // moment.
        rodape.Resize += (_, _) => _lblMsg.Location = new Point((rodape.Width - _lblMsg.Width) / 2, 6);

        // ---------------- Barra do produto (largura total) — título + caixa de busca ----------------
        var barraProd = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Fundo, Padding = new Padding(0, 6, 0, 12) };
        _lblInforme = new Label
        {
            Text = "INFORME O PRODUTO",
            AutoSize = true,
            ForeColor = Sub,
            Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
            BackColor = Color.Transparent,
        };
        var caixa = new PainelArredondado { Raio = 14, CorBorda = LinhaSep, BackColor = Color.White };
        // Uses the "buscar" artwork when it exists and otherwise falls back to an emoji label of
        // the same 34×34 size.
        Control lupa = Icones.TemArte("buscar")
            ? new PictureBox { Image = Icones.Obter("buscar", "\U0001F50E", 30), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(34, 34), BackColor = Color.White }
            : new Label { Text = "\U0001F50E", AutoSize = false, Size = new Size(34, 34), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Emoji", 12f), ForeColor = UiTheme.Sub, BackColor = Color.Transparent };
        caixa.Controls.Add(lupa);
        caixa.Controls.Add(_txtProduto);
        barraProd.Controls.Add(caixa);
        barraProd.Controls.Add(_lblInforme);
        barraProd.Resize += (_, _) =>
        {
            // The box is at most 820 px wide and otherwise leaves 120 px on each side. At a bar
            // width of 1280, w = min(820, 1040) = 820 and lx = 230. At 900, w = 660 and lx = 120.
            int w = Math.Min(820, barraProd.Width - 240);
            int lx = (barraProd.Width - w) / 2;
            // The caption sits above the box, which starts at y 24 and is 56 tall.
            _lblInforme.Location = new Point(lx + 6, 2);
            caixa.SetBounds(lx, 24, w, 56);
            lupa.Location = new Point(14, (caixa.Height - lupa.Height) / 2);
            int h = 30;
            // The text box starts at x 56, past the icon (14 + 34), and is w − 74 wide, which
            // leaves 18 px on the right. A 30-px height centers it at y (56 − 30) / 2 = 13.
            _txtProduto.SetBounds(56, (caixa.Height - h) / 2, w - 74, h);
        };
        // Each change to the search text refreshes the suggestions.
        _txtProduto.TextChanged += (_, _) => AtualizarSugestoes();
        _txtProduto.KeyDown += ProdutoKeyDown;
        // Focus turns the border teal and leaving restores it. Invalidate makes the rounded panel
        // repaint with the new color.
        _txtProduto.Enter += (_, _) => { caixa.CorBorda = Teal; caixa.Invalidate(); };
        _txtProduto.Leave += (_, _) => { caixa.CorBorda = LinhaSep; caixa.Invalidate(); };

        // ---------------- Grade de sugestões ----------------
        _gridSug.Dock = DockStyle.Bottom;
        _gridSug.Height = 250;
        EstiloGradeEscura(_gridSug);
        // The fill weights total 104, so under the Fill column mode from EstiloGradeEscura the
        // description gets about 46/104, or 44%, of the width.
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Código", FillWeight = 10 });
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Barras", FillWeight = 22 });
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 46 });
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "UND", FillWeight = 8 });
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Estq", FillWeight = 6 });
        _gridSug.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Preço", FillWeight = 12 });
        // Row index −1 is the header row, so double-clicking a header adds nothing.
        _gridSug.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AdicionarDaSugestao(e.RowIndex); };
        _gridSug.KeyDown += (_, e) =>
        {
            // Enter adds the current row, and suppressing the key stops the grid's default move to
            // the next row. Escape hides the grid and returns focus to the search box.
            if (e.KeyCode == Keys.Enter && _gridSug.CurrentRow is { } r) { AdicionarDaSugestao(r.Index); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { _gridSug.Visible = false; _txtProduto.Focus(); }
        };

        // ---------------- Corpo (sugestões + cupom + comandos) ----------------
        var right = new GradientePanel { Dock = DockStyle.Fill, Padding = new Padding(14, 14, 14, 4), Cor1 = PdvUi.FundoTop, Cor2 = PdvUi.Fundo };

        // ---------------- Lado esquerdo — status + grade ----------------
        var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        _lblStatus.BackColor = Color.Transparent;
        // The status label and the suggestion grid share the left area, with the grid docked to
        // the bottom.
        left.Controls.Add(_lblStatus);
        left.Controls.Add(_gridSug);
        // Teclas de operação dentro da coluna de comandos.
        _colAcoes.Controls.Add(_acoes);
        _acoes.Dock = DockStyle.Fill;
        MontarPainelCupom();
        // Corpo: sugestões, alça, cupom, margem e coluna de comandos.
        right.Controls.Add(left);
        // WinForms docks children starting from the last one added. So _colAcoes and the 14-px
        // spacer claim their edges first, then the coupon panel and its handle, and the Fill panel
        // left, added first, takes what remains.
        right.Controls.Add(CriarAlcaCupom());
        right.Controls.Add(_painelCupom);
        right.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 14, BackColor = Color.Transparent });
        right.Controls.Add(_colAcoes);
        Controls.Add(right);
        // Reflui os glifos das teclas sempre que a coluna de comandos muda de tamanho.
        _acoes.SizeChanged += (_, _) => AjustarBotoesAoTamanho();
        // The same docking order applies here. The header, added last, takes the top first, the
        // footer takes the bottom, the product bar stacks above the footer, and the body fills the
        // rest.
        Controls.Add(barraProd);
        Controls.Add(rodape);
        Controls.Add(_header);

        // Skips the coupon width adjustment while minimized or when the client area has no width.
        Resize += (_, _) => { if (WindowState != FormWindowState.Minimized && ClientSize.Width > 0) AjustarLarguraCupom(); };

        // Fills the shortcut footer text once the layout exists.
        AtualizarRodape();
    }

    /// <summary>Monta o painel do cupom: título, grade de itens e rodapé com o total.</summary>
    private void MontarPainelCupom()
    {
        // Rodapé (total) em gradiente verde.
        var footer = new GradientePanel
        {
            Dock = DockStyle.Bottom,
            Height = 124,
            Cor1 = PdvUi.Esmeralda,
            Cor2 = Color.FromArgb(6, 120, 84),
            Raio = 17,
            CantosTopo = false,
        };
        // The title sits at the top-left and is brought to front below, so it draws over the total
        // label, which fills the whole footer.
        var lblTotalTit = new Label
        {
            Text = "TOTAL",
            AutoSize = true,
            Location = new Point(20, 14),
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(210, 255, 240),
            BackColor = Color.Transparent,
        };
        _cupTotal.Dock = DockStyle.Fill;
        _cupTotal.BackColor = Color.Transparent;
        _cupTotal.ForeColor = Color.White;
        _cupTotal.TextAlign = ContentAlignment.MiddleRight;
        _cupTotal.Font = new Font("Segoe UI", 34f, FontStyle.Bold);
        // The 30-px bottom padding keeps the right-aligned total clear of the info line at the
        // bottom-left.
        _cupTotal.Padding = new Padding(16, 12, 20, 30);
        footer.Controls.Add(_cupTotal);
        footer.Controls.Add(lblTotalTit);
        lblTotalTit.BringToFront();
        // Linha de informação no canto inferior esquerdo do rodapé.
        footer.Controls.Add(_cupInfo);
        _cupInfo.BringToFront();
        footer.Resize += (_, _) => _cupInfo.Location = new Point(20, footer.Height - _cupInfo.Height - 12);
        _cupInfo.SizeChanged += (_, _) => _cupInfo.Location = new Point(20, footer.Height - _cupInfo.Height - 12);

        // Corpo: título no topo, grade de itens e rodapé do total.
        _painelCupom.Controls.Add(_gridCupom);
        // The grid, added first with Fill, gets whatever space the footer and title added after it
        // leave.
        _painelCupom.Controls.Add(footer);
        _painelCupom.Controls.Add(_cupTitulo);
        _cupTitulo.BackColor = Color.Transparent;
        _cupTitulo.Font = new Font("Segoe UI", 9.5f);
        _cupTitulo.Height = 92;
        // The title area is drawn by PintarTopoCupom on every paint.
        _cupTitulo.Paint += (_, e) => PintarTopoCupom(e);

        // Grade de itens — colunas descrição/qtd/unit/total.
        _gridCupom.Dock = DockStyle.Fill;
        EstiloGradeEscura(_gridCupom);
        // A shared right-aligned style for the three numeric columns, with a little extra right
        // padding.
        var alinhDir = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Padding = new Padding(1, 0, 3, 0) };
        // Only the description column uses Fill, so it takes all width left after Qtd, Unit and
        // Total size themselves to their widest cell.
        _gridCupom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 41, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _gridCupom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Qtd", AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells, DefaultCellStyle = alinhDir });
        _gridCupom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Unit", AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells, DefaultCellStyle = alinhDir });
        _gridCupom.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Total", AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells, DefaultCellStyle = alinhDir });
        // Itens do cupom não ordenam ao clicar no cabeçalho.
        foreach (DataGridViewColumn col in _gridCupom.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
        // A descrição do item aparece por uma dica própria, não pelo tooltip padrão.
        _gridCupom.ShowCellToolTips = false;
        // The custom tip is hidden both on cell leave and on grid leave, so it does not linger
        // when the pointer exits the grid.
        _gridCupom.CellMouseEnter += GridCupomCellMouseEnter;
        _gridCupom.CellMouseLeave += (_, _) => OcultarTipDescricao();
        _gridCupom.MouseLeave += (_, _) => OcultarTipDescricao();
        _gridCupom.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarQuantidade(e.RowIndex); };
        // Descrições com ícone embutido são pintadas à mão, com o ícone inline.
        _gridCupom.CellPainting += (_, e) =>
        {
            // Only description cells of data rows are considered, and the header row is skipped.
            if (e.ColumnIndex != 0 || e.RowIndex < 0) return;
            // Any other cell, including descriptions without the PdvUi.Icone marker or a missing
            // Graphics, falls through to default painting.
            if (e.Value is not string texto || !texto.Contains(PdvUi.Icone) || e.Graphics is null) return;
            bool sel = (e.State & DataGridViewElementStates.Selected) != 0;
            // Paints the background in the selected or normal colors before drawing the text.
            e.PaintBackground(e.CellBounds, sel);
            var estilo = e.CellStyle;
            // The text area is inset by the cell padding plus 2 px on each side and is 1 px
            // shorter, which leaves the horizontal gridline visible.
            var area = new Rectangle(e.CellBounds.X + estilo.Padding.Left + 2, e.CellBounds.Y,
                e.CellBounds.Width - estilo.Padding.Horizontal - 4, e.CellBounds.Height - 1);
            // Falls back to the grid font when the cell style has no font.
            PdvUi.TextoComIcone(e.Graphics, texto, estilo.Font ?? _gridCupom.Font, area, sel ? estilo.SelectionForeColor : estilo.ForeColor, false);
            // Handled stops the grid from also drawing the raw text over the custom rendering.
            e.Handled = true;
        };
        MontarMenuItemCupom();
    }

    /// <summary>Menu de contexto dos itens do cupom (botão direito).</summary>
    private void MontarMenuItemCupom()
    {
        var menu = new ContextMenuStrip { Font = UiTheme.Base };
        UiTheme.EstilizarMenu(menu);
        // Each entry gets a caption, an icon key, an emoji and an action on n. Only the third
        // entry's result is kept, in _miCupSemDesc.
        MenuStrip(menu, "Alterar quantidade", "quantidade", "\U0001F522", n => EditarQuantidade(n));
        MenuStrip(menu, "Desconto no item…", "desconto", "\U0001F3F7\uFE0F", n => AplicarDescontoItem(n));
        _miCupSemDesc = MenuStrip(menu, "Tirar do desconto geral", "desconto", "\U0001F6AB", n => AlternarItemSemDesconto(n));
        menu.Items.Add(new ToolStripSeparator());
        MenuStrip(menu, "Remover item", "cancelar", "\U0001F5D1\uFE0F", n =>
        {
            // Does nothing on an empty coupon.
            if (_cupom.Count == 0) return;
            EhItemBrinde(n, out var onde2);
            // EhItemBrinde returns a non-negative position in onde2 for a gift item, which is
            // removed through RemoverBrinde instead of the normal path.
            if (onde2 >= 0) { RemoverBrinde(onde2); return; }
            // After a normal removal, both the grid and the rest of the screen are refreshed.
            _cupom.RemoverItem(n);
            AtualizarGridCupom();
            AtualizarTela();
        });
        // The menu does not open at all while the coupon is empty.
        menu.Opening += (_, e) => { if (_cupom.Count == 0) e.Cancel = true; };
        _gridCupom.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = _gridCupom.HitTest(e.X, e.Y);
            // A right-click on a data row clears the selection. A right-click on the header or on
            // empty space keeps it.
            if (hit.RowIndex >= 0) _gridCupom.ClearSelection();
        };
        _gridCupom.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Applies the dark style shared by both grids: read-only, single full-row selection, no row
    /// headers, no new-row line and Fill column sizing.
    /// </summary>
    private void EstiloGradeEscura(DataGridView g)
    {
        g.BackgroundColor = Painel;
        g.BorderStyle = BorderStyle.None;
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = Barra;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Sub;
        g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Barra;
        g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Sub;
        g.ColumnHeadersDefaultCellStyle.Font = UiTheme.Negrito;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 34;
        g.RowHeadersVisible = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToResizeRows = false;
        g.ShowCellToolTips = false;
        g.ReadOnly = true;
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // This Fill mode is what makes the suggestion grid's FillWeights apply. The coupon grid's
        // per-column AutoSizeMode overrides it for the numeric columns.
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.GridColor = LinhaSep;
        // Only horizontal lines separate the rows, with no vertical dividers.
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; // só linhas horizontais, sem divisões verticais
        g.DefaultCellStyle.BackColor = Painel;
        g.DefaultCellStyle.ForeColor = Txt;
        // Alternate rows use a slightly different dark tone so adjacent lines are easier to tell
        // apart.
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(21, 43, 78);
        g.DefaultCellStyle.SelectionBackColor = Teal;
        g.DefaultCellStyle.SelectionForeColor = PdvUi.Contraste;
        g.DefaultCellStyle.Font = new Font("Segoe UI", 10.5f);
        g.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        g.RowTemplate.Height = 36;
        // Cabeçalho com um pouco mais de recuo à esquerda.
        g.ColumnHeadersHeight = 38;
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 6, 0);
    }
}

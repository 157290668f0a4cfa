/*
 * Lists fiscal coupons (NFC-e) and no-invoice sales (DNF) from NotaFiscalRepositorio.ListarCupons,
 * filtered by search text, search field, type, cash register and an optional date range, and lets
 * the user act on the selected row. Every search or filter change calls Recarregar. Recarregar
 * refills _dados and the grid, stores each CupomItem in its row's Tag and sums the totals, then
 * calls AtualizarAcoes to enable only the actions that fit the selected row's type and situation.
 * The action methods read the row through Selecionado, load the sale or note again from the
 * repositories, and call Recarregar after a cancellation so the grid shows the new state. Exportar
 * writes the same _dados list to a semicolon-separated CSV file.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuaviVex.App.Telas.Pdv;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Listagem dos cupons fiscais (NFC-e autorizadas + vendas sem nota) para consulta e gestão:
/// reimprimir, salvar XML, cancelar (NFC-e via SEFAZ; venda sem nota apenas localmente).
/// </summary>
public sealed class NfceGestaoView : UserControl
{
    /// <summary>
    /// Used for every "N2" money format, so values show a comma decimal and dot thousands
    /// separator, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // Tipo: ('' = Todos, 'NFCe', 'DNF').
    private static readonly (string Tipo, string Rotulo)[] Tipos =
    {
        ("", "Todos os tipos"),
        ("NFCe", "NFC-e (fiscal)"),
        ("DNF", "DNF (sem nota)"),
    };

    // Campo de pesquisa ('Todos' pesquisa em número + cliente + documento + chave).
    private static readonly (string Campo, string Rotulo)[] Campos =
    {
        ("Todos", "Todos"),
        ("Numero", "Número"),
        ("Cliente", "Cliente"),
    };

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo, _cboTipo, _cboCaixa;
    private readonly List<int> _caixas;
    private readonly DateTimePicker _dtDe, _dtAte;
    private readonly DataGridView _grid = new();
    private readonly Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };
    /// <summary>
    /// These are nullable, and AtualizarAcoes checks each one for null before setting Enabled.
    /// </summary>
    private Button? _btnVer, _btnReimp, _btnCancelar, _btnXml, _btnExportar;
    private Button? _btnA4;
    private Button? _btnInut;
    private Button? _btnReabrir;
    /// <summary>
    /// Created by MontarMenu. The grid's right-click handler shows the menu only once it exists.
    /// </summary>
    private ContextMenuStrip? _menu;
    private ToolStripMenuItem? _miVer, _miReimp, _miCancelar, _miXml;
    /// <summary>
    /// Holds the rows of the last Recarregar. Exportar writes this list, so the CSV follows the
    /// same filters and order as the grid.
    /// </summary>
    private List<NotaFiscalRepositorio.CupomItem> _dados = new();

    public NfceGestaoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None, PlaceholderText = "Pesquisar por número, cliente, CNPJ/CPF ou chave..." };
        // Enter nos campos de pesquisa/número dispara a busca (sem precisar clicar).
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        _cboCampo = UiTheme.Combo();
        foreach (var (_, rotulo) in Campos) _cboCampo.Items.Add(rotulo);
        _cboCampo.SelectedIndex = 0;

        var cc = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        cc.Controls.Add(UiTheme.CabecalhoTitulo("faturamento", "🧾", "Cupom Fiscal — Listagem de Cupons"));

        // ===== Barra de busca (caixa branca com campo + separador + campo + botão) =====
        var barra = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 4) };
        // Not docked: the posicionar handler below places it and its children by hand whenever the
        // bar is resized.
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(btnBuscar);
        barra.Controls.Add(caixaBusca);
        // Posiciona os controles internos conforme a barra muda de tamanho.
        EventHandler posicionar = (_, _) =>
        {
            // The box is at least 400 px wide. The text box gets the box width minus 380 px (at
            // least 240 px), which leaves room for the separator, the 180 px combo and the 110 px
            // button. For a bar 1000 px wide: box 952, text 16..588, separator at 600, combo
            // 612..792, button 826..936.
            caixaBusca.SetBounds(24, 8, Math.Max(400, barra.Width - 48), 46);
            int y = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, y - _txtBusca.Height / 2, Math.Max(240, caixaBusca.Width - 380), _txtBusca.Height);
            int x2 = _txtBusca.Right + 12;
            separador.SetBounds(x2, y - 14, 1, 28);
            _cboCampo.SetBounds(x2 + 12, y - _cboCampo.Height / 2, 180, _cboCampo.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 126, y - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barra.Resize += posicionar;
        // Runs once right away, so the controls already have positions before the first Resize
        // event fires.
        posicionar(null, EventArgs.Empty);

        // ===== Filtros =====
        _cboTipo = UiTheme.Combo();
        foreach (var (_, rotulo) in Tipos) _cboTipo.Items.Add(rotulo);
        _cboTipo.SelectedIndex = 0;
        _cboTipo.Width = 170;
        // Both pickers start unchecked, and Recarregar passes null for an unchecked picker. The
        // one-month default range therefore filters only after the user ticks the box.
        _dtDe = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 130 };
        _dtAte = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 130 };
        _dtDe.Value = DateTime.Today.AddMonths(-1);
        _dtAte.Value = DateTime.Today;
        _cboCaixa = UiTheme.Combo();
        _cboCaixa.Width = 160;
        _cboCaixa.Items.Add("Todos os caixas");
        _caixas = new List<int> { 0 };
        try
        {
            foreach (int cx in NotaFiscalRepositorio.CaixasComVenda())
            {
                _cboCaixa.Items.Add($"Caixa {cx}");
                _caixas.Add(cx);
            }
        }
        catch { /* sem vendas ainda */ }
        _cboCaixa.SelectedIndex = 0;

        // Makes a caption label with 6 px top padding so its text lines up with the combos beside
        // it.
        Label Rot(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Padding = new Padding(0, 6, 0, 0) };

        _btnExportar = UiTheme.BotaoSecundario("Exportar");
        _btnExportar.Width = 130;
        _btnExportar.Height = 34;
        _btnExportar.Click += (_, _) => Exportar();

        var filtros = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = UiTheme.Fundo,
        };
        filtros.Controls.Add(Rot("Tipo:"));
        filtros.Controls.Add(_cboTipo);
        filtros.Controls.Add(new Panel { Width = 14, Height = 1 });
        filtros.Controls.Add(Rot("Caixa:"));
        filtros.Controls.Add(_cboCaixa);
        filtros.Controls.Add(new Panel { Width = 18, Height = 1 });
        filtros.Controls.Add(Rot("Período:"));
        filtros.Controls.Add(_dtDe);
        filtros.Controls.Add(Rot("até"));
        filtros.Controls.Add(_dtAte);
        // Applies the same margins to every control in the flow, the spacer panels included.
        foreach (Control ctl in filtros.Controls) ctl.Margin = new Padding(4, 6, 4, 0);

        // Each filter control reloads the grid as soon as it changes, so there is no separate
        // apply button for filters.
        _cboTipo.SelectedIndexChanged += (_, _) => Recarregar();
        _cboCaixa.SelectedIndexChanged += (_, _) => Recarregar();
        _dtDe.ValueChanged += (_, _) => Recarregar();
        _dtAte.ValueChanged += (_, _) => Recarregar();

        // Docked right inside filtroBar, while the flow panel fills the rest of the width.
        _btnExportar.Dock = DockStyle.Right;
        var filtroBar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 6) };
        filtroBar.Controls.Add(filtros);
        filtroBar.Controls.Add(_btnExportar);

        // ===== Resumo =====
        var resumoBar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 2) };
        // A 1 px panel docked on top acts as the separator line above the totals text.
        resumoBar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumo.AutoSize = false;
        _lblResumo.Dock = DockStyle.Fill;
        _lblResumo.TextAlign = ContentAlignment.MiddleLeft;
        _lblResumo.BackColor = Color.Transparent;
        resumoBar.Controls.Add(_lblResumo);

        // ===== Rodapé: ações fiscais
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnVer = UiTheme.BotaoSecundario("Ver Detalhes"); _btnVer.Width = 150;
        _btnA4 = UiTheme.BotaoSecundario("Imprimir em A4"); _btnA4.Width = 168;
        _btnReimp = UiTheme.BotaoSecundario("Reimprimir Cupom"); _btnReimp.Width = 178;
        _btnXml = UiTheme.BotaoSecundario("Salvar XML"); _btnXml.Width = 150;
        _btnCancelar = UiTheme.BotaoPrimario("Cancelar", UiTheme.Vermelho); _btnCancelar.Width = 150;
        _btnInut = UiTheme.BotaoSecundario("Inutilizar nº…"); _btnInut.Width = 150;
        _btnReabrir = UiTheme.BotaoSecundario("Reabrir (DNF)"); _btnReabrir.Width = 150;
        _btnVer.Click += (_, _) => VerDetalhes();
        _btnA4.Click += (_, _) => ImprimirA4();
        _btnReimp.Click += (_, _) => Reimprimir();
        _btnXml.Click += (_, _) => SalvarXml();
        _btnCancelar.Click += (_, _) => Cancelar();
        _btnReabrir.Click += (_, _) => ReabrirDnf();
        // Opens the number-voiding dialog without reading the selected row, which is why
        // AtualizarAcoes never disables this button.
        _btnInut.Click += (_, _) => { using var d = new InutilizacaoDialog(); d.ShowDialog(FindForm()); };
        var actions = UiTheme.BarraDireita(_btnCancelar, _btnReabrir, _btnXml, _btnReimp, _btnA4, _btnVer);
        rodape.Controls.Add(actions);
        _btnInut.Dock = DockStyle.Right; cc.Controls.Add(_btnInut);   // não depende da linha: fica no título (no rodapé não cabia)

        // ===== Grid =====
        var gridWrap = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        // In Fill mode each FillWeight is a share of the total weight. The weights below sum to
        // 123, so Cliente (22) gets about 18% of the width. The column order must match the value
        // order in Rows.Add inside Recarregar.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(Col("Tipo", 8));
        _grid.Columns.Add(Col("Caixa", 8));
        _grid.Columns.Add(Col("Série", 6));
        _grid.Columns.Add(Col("Número", 9));
        _grid.Columns.Add(Col("Emissão", 15));
        _grid.Columns.Add(Col("Cliente", 22));
        _grid.Columns.Add(Col("CNPJ/CPF", 13));
        _grid.Columns.Add(ColDir("Total", 10));
        _grid.Columns.Add(Col("Vendedor", 11));
        _grid.Columns.Add(Col("Usuário", 10));
        _grid.Columns.Add(Col("Situação", 11));
        // Double-clicking the header gives RowIndex -1, and that case is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalhes(); };
        _grid.SelectionChanged += (_, _) => AtualizarAcoes();
        // A right click selects the row under the pointer and also makes it the CurrentCell,
        // because Selecionado reads CurrentRow rather than the selection. A click on empty space
        // leaves the current row as it was. Either way the actions are refreshed before the menu
        // shows.
        _grid.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0)
            {
                _grid.ClearSelection();
                _grid.Rows[hit.RowIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells[0];
            }
            if (_menu != null) { AtualizarAcoes(); _menu.Show(_grid, e.Location); }
        };
        gridWrap.Controls.Add(_grid);
        MontarMenu();

        // WinForms docks controls in reverse order of addition. Rodape ends up at the very bottom
        // with resumoBar above it; cc, barra and filtroBar stack from the top; gridWrap, added
        // first, fills what remains.
        Controls.Add(gridWrap);
        Controls.Add(filtroBar);
        Controls.Add(barra);
        Controls.Add(cc);
        Controls.Add(resumoBar);
        Controls.Add(rodape);
        // Fills the grid at construction, so the screen opens already showing data for the default
        // filters.
        Recarregar();
    }

    /// <summary>
    /// Builds a read-only text column whose FillWeight sets its share of the grid width.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string titulo, int peso) => new()
    {
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true,
    };

    private static DataGridViewTextBoxColumn ColDir(string titulo, int peso)
    {
        // Same as Col, but right-aligned, for the money column.
        var c = Col(titulo, peso);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    /// <summary>Menu de contexto (clique direito) com as ações de cada NFC-e.</summary>
    private void MontarMenu()
    {
        _menu = new ContextMenuStrip { Font = UiTheme.Base };
        _menu.ShowImageMargin = true;
        _miVer = Item("Ver detalhes da venda", "listagem", "📋", (_, _) => VerDetalhes());
        _miReimp = Item("Reimprimir cupom", "imprimir", "🖨️", (_, _) => Reimprimir());
        _miXml = Item("Salvar XML autorizado", "salvar", "💾", (_, _) => SalvarXml());
        _menu.Items.Add(new ToolStripSeparator());
        _miCancelar = Item("Cancelar cupom", "cancelar", "❌", (_, _) => Cancelar());

        // Adds each new item to _menu as it is created, so the menu order follows the call order
        // above, with the separator before the cancel item.
        ToolStripMenuItem Item(string texto, string slug, string emoji, EventHandler onClick)
        {
            var it = new ToolStripMenuItem(texto) { Image = Icones.Obter(slug, emoji, 18) };
            it.Click += onClick;
            _menu!.Items.Add(it);
            return it;
        }
    }

    /// <summary>
    /// Null when there is no current row or its Tag is not a CupomItem. Every action method checks
    /// this null first.
    /// </summary>
    private NotaFiscalRepositorio.CupomItem? Selecionado =>
        _grid.CurrentRow?.Tag as NotaFiscalRepositorio.CupomItem;

    private void Recarregar()
    {
        // Math.Max guards against SelectedIndex -1 (no selection) before indexing the arrays.
        var tipo = Tipos[Math.Max(0, _cboTipo.SelectedIndex)].Tipo;
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Campo;
        DateTime? de = _dtDe.Checked ? _dtDe.Value : null;
        DateTime? ate = _dtAte.Checked ? _dtAte.Value : null;

        // Index 0 ("all") or an index outside _caixas gives 0, which selects no register filter.
        int pdvNumero = _cboCaixa.SelectedIndex > 0 && _cboCaixa.SelectedIndex < _caixas.Count
            ? _caixas[_cboCaixa.SelectedIndex] : 0;
        // The query is capped at 1000 rows. The grid and the totals reflect only what comes back.
        _dados = NotaFiscalRepositorio.ListarCupons(tipo, _txtBusca.Text, campo, de, ate, 1000, pdvNumero).ToList();
        _grid.Rows.Clear();
        decimal totalGeral = 0, totalNfce = 0, totalDnf = 0;
        int nNfce = 0, nDnf = 0;
        foreach (var x in _dados)
        {
            // Both spellings are checked. RotuloSituacao shows that NFC-e uses "CANCELADA" and DNF
            // uses "CANCELADO".
            bool cancelada = x.Situacao == "CANCELADA" || x.Situacao == "CANCELADO";
            // Rejected and denied notes stay in the list but are left out of the money totals,
            // just like canceled ones.
            bool fechada = x.Situacao is "REJEITADA" or "DENEGADA";
            if (!cancelada && !fechada)
            {
                totalGeral += x.Total;
                if (x.EhNfce) totalNfce += x.Total; else totalDnf += x.Total;
            }
            if (x.EhNfce) nNfce++; else nDnf++;
            // The arguments follow the column order set in the constructor. The number is padded
            // to six digits, e.g. 123 becomes "000123", and an empty series shows "-".
            int ri = _grid.Rows.Add(
                x.EhNfce ? "NFC-e" : "DNF",
                x.CaixaRotulo,
                string.IsNullOrEmpty(x.Serie) ? "-" : x.Serie,
                x.Numero.ToString("000000"),
                x.Emissao,
                x.Cliente,
                FmtDoc(x.CpfCnpj),
                "R$ " + x.Total.ToString("N2", PtBr),
                x.Vendedor,
                x.Usuario,
                RotuloSituacao(x));
            var row = _grid.Rows[ri];
            // The Tag is what Selecionado returns, so every action works on this CupomItem rather
            // than on the cell texts.
            row.Tag = x;
            // Canceled rows are red, and rejected or denied rows use the secondary color. Only
            // active rows get the bold type cell: primary color for NFC-e, orange with a tinted
            // row background for DNF.
            if (cancelada)
                row.DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            else if (fechada)
                row.DefaultCellStyle.ForeColor = UiTheme.Sub;
            else if (x.EhNfce)
            {
                row.Cells[0].Style.ForeColor = UiTheme.Primaria;
                row.Cells[0].Style.Font = new Font(_grid.Font, FontStyle.Bold);
            }
            else
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 237);
                row.Cells[0].Style.ForeColor = UiTheme.Laranja;
                row.Cells[0].Style.Font = new Font(_grid.Font, FontStyle.Bold);
            }
        }
        // For example, an authorized NFC-e of 100, a DNF of 50 and a canceled NFC-e of 30 give
        // "NFC-e: R$ 100,00 · DNF: R$ 50,00 · Total: R$ 150,00".
        _lblResumo.Text = _dados.Count == 0
            ? "Nenhum cupom no filtro."
            : $"NFC-e: R$ {totalNfce.ToString("N2", PtBr)}   ·   DNF: R$ {totalDnf.ToString("N2", PtBr)}   ·   Total: R$ {totalGeral.ToString("N2", PtBr)}";
        if (_btnExportar != null) _btnExportar.Enabled = _dados.Count > 0;
        // Runs again after the rows are rebuilt, since clearing and refilling the grid can change
        // the current row.
        AtualizarAcoes();
    }

    private static string RotuloSituacao(NotaFiscalRepositorio.CupomItem x)
    {
        // A DNF shows only "Cancelada" or "Não fiscal". An NFC-e situation outside the four mapped
        // values is shown as stored.
        if (!x.EhNfce) return x.Situacao == "CANCELADO" ? "Cancelada" : "Não fiscal";
        return x.Situacao switch
        {
            "AUTORIZADA" => "Autorizada",
            "CANCELADA" => "Cancelada",
            "REJEITADA" => "Rejeitada",
            "DENEGADA" => "Denegada",
            _ => x.Situacao,
        };
    }

    private void AtualizarAcoes()
    {
        // The rules are: an authorized NFC-e enables every action; a DNF not yet canceled enables
        // reprint and cancel but not XML or A4. Any other row enables only view. No selection
        // disables everything. The Reabrir button is not handled here; ReabrirDnf makes its own
        // checks.
        var x = Selecionado;
        bool temLinha = x != null;
        bool canReimp = x != null && ((x.EhNfce && x.Situacao == "AUTORIZADA") || (!x.EhNfce && x.Situacao != "CANCELADO"));
        bool temXml = x != null && x.EhNfce && x.Situacao == "AUTORIZADA";
        // Cancel goes to the SEFAZ route when temXml is true, i.e. for an authorized NFC-e, and to
        // the local route for an open DNF.
        bool podeCancelar = temXml || (x != null && !x.EhNfce && x.Situacao != "CANCELADO");
        bool podeA4 = x != null && x.EhNfce && x.Situacao == "AUTORIZADA";

        if (_btnVer != null) _btnVer.Enabled = temLinha;
        if (_btnReimp != null) _btnReimp.Enabled = canReimp;
        if (_btnXml != null) _btnXml.Enabled = temXml;
        if (_btnA4 != null) _btnA4.Enabled = podeA4;
        if (_btnCancelar != null) _btnCancelar.Enabled = podeCancelar;

        if (_miVer != null) _miVer.Enabled = temLinha;
        if (_miReimp != null) _miReimp.Enabled = canReimp;
        if (_miXml != null) _miXml.Enabled = temXml;
        if (_miCancelar != null) _miCancelar.Enabled = podeCancelar;
    }

    // ============================================================ Ações

    /// <summary>Mostra a venda em modo somente leitura, como no PDV.</summary>
    private void VerDetalhes()
    {
        var x = Selecionado;
        if (x == null) return;
        // The sale is loaded again by id, not taken from the grid. Only an NFC-e also loads its
        // note, so the detail dialog gets null for a DNF.
        var venda = VendaRepositorio.Obter(x.VendaId);
        if (venda is null)
        {
            MessageBox.Show(this, "Venda de origem não encontrada.", "Cupom Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var nota = x.EhNfce ? NotaFiscalRepositorio.Obter(x.NotaId) : null;
        using var det = new PdvVendaDetalheDialog(venda, nota);
        det.ShowDialog(FindForm());
    }

    /// <summary>Reimprime o cupom (NFC-e ou DNF) a partir dos dados gravados.</summary>
    private void Reimprimir()
    {
        var x = Selecionado;
        if (x == null) return;
        var venda = VendaRepositorio.Obter(x.VendaId);
        if (venda is null)
        {
            MessageBox.Show(this, "Venda de origem não encontrada.", "Cupom Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Payments are loaded once here and shared by both the NFC-e and the DNF print paths.
        var pags = VendaRepositorio.Pagamentos(venda.Id);
        try
        {
            if (x.EhNfce)
            {
                var nota = NotaFiscalRepositorio.Obter(x.NotaId);
                if (nota == null) return;
                // A null format means the user closed the chooser, and nothing is printed. A4
                // opens the document view; the other choice prints the receipt.
                var formatoReimp = NfceImpressaoUi.Escolher(this);
                if (formatoReimp == null) return;
                if (formatoReimp == NfceImpressaoUi.Formato.A4)
                    NfceImpressaoUi.AbrirA4(this, nota);
                else
                    CupomNfcePrinter.Imprimir(nota, venda, pags, 0m);
            }
            else
                CupomNfcePrinter.ImprimirDnf(venda, pags, 0m, venda.Numero);
        }
        catch (Exception ex)
        {
            // Any printing error is shown as a warning instead of leaving the screen.
            MessageBox.Show(this, "Erro ao reimprimir:\n" + ex.Message, "Cupom Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SalvarXml()
    {
        var x = Selecionado;
        // Only NFC-e rows have a note. A DNF row returns here without a message.
        if (x == null || !x.EhNfce) return;
        var xml = NotaFiscalRepositorio.Obter(x.NotaId)?.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml))
        {
            MessageBox.Show(this, "Esta NFC-e não possui XML autorizado.", "Cupom Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Opens the stored authorized XML in the viewer dialog; this method writes no file itself.
        using var dlg = new XmlViewerDialog(xml, $"NFC-e {x.Numero}");
        dlg.ShowDialog(this);
    }

    /// <summary>Abre o DANFE da NFC-e em A4.</summary>
    private void ImprimirA4()
    {
        var x = Selecionado;
        if (x == null || !x.EhNfce) return;
        var nota = NotaFiscalRepositorio.Obter(x.NotaId);
        if (nota == null)
        {
            MessageBox.Show(this, "NFC-e não encontrada.", "Cupom Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A4 output goes through the same NfceImpressaoUi.AbrirA4 call used by Reimprimir.
        NfceImpressaoUi.AbrirA4(this, nota);
    }

    private void Cancelar()
    {
        var x = Selecionado;
        if (x == null) return;
        // The permission check runs before either cancel route, so a user without it gets no
        // confirmation prompt at all.
        if (!PermUi.PodeExcluir(this, "Faturamento")) return;

        // Venda "sem nota": cancela sem SEFAZ — devolve o estoque e reverte caixa/financeiro.
        if (!x.EhNfce)
        {
            var venda = VendaRepositorio.Obter(x.VendaId);
            // The sale's Status is read again from the database, so a sale already canceled
            // elsewhere returns here silently.
            if (venda is null || venda.Status == "CANCELADO") return;
            var conf = MessageBox.Show(FindForm(),
                $"Cancelar a venda DNF nº {venda.Numero} (R$ {venda.ValorTotal.ToString("N2", PtBr)})?\n\n" +
                "O estoque será devolvido e os lançamentos de caixa e a receber serão removidos." +
                CaixaSessaoRepositorio.AvisoCaixaFechadoVenda(venda.Id),
                "Cancelar venda (DNF)", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (conf != DialogResult.Yes) return;
            try
            {
                VendaRepositorio.CancelarVenda(venda.Id);
                // Reloads only on success. On failure the grid keeps its old state and the message
                // shows the exception text.
                Recarregar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cancelar venda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        // This check repeats the AtualizarAcoes rule, since the grid may show a situation that no
        // longer matches once the note is loaded.
        if (x.Situacao != "AUTORIZADA")
        {
            MessageBox.Show(this, "Só é possível cancelar uma NFC-e autorizada.", "Cancelar NFC-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new PdvTextoDialog($"Cancelar NFC-e nº {x.Numero} — justificativa (mín. 15 caracteres)", "", ehMemo: true);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The 15-character minimum is counted after trimming, so padding with spaces does not
        // pass. The untrimmed text is what goes to CancelarNota.
        if (dlg.Texto.Trim().Length < 15)
        {
            MessageBox.Show(this, "A justificativa do cancelamento deve ter no mínimo 15 caracteres.", "Cancelar NFC-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var conf2 = MessageBox.Show(FindForm(), $"Confirma o CANCELAMENTO da NFC-e nº {x.Numero} junto à SEFAZ? Esta ação é definitiva.",
            "Cancelar NFC-e", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (conf2 != DialogResult.Yes) return;
        try
        {
            // The wait cursor is restored in finally, whether the call returns or throws.
            Cursor = Cursors.WaitCursor;
            var ev = NotaFiscalService.CancelarNota(x.NotaId, dlg.Texto);
            // The cStat value decides only the message icon. Recarregar runs either way, and the
            // grid shows whatever situation the repository then holds.
            bool ok = ev.CStat is 128 or 135 or 136 or 155;
            MessageBox.Show(FindForm(), $"cStat {ev.CStat} — {ev.Motivo}\nProtocolo: {ev.Protocolo}", "Cancelar NFC-e",
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            Recarregar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(FindForm(), "Falha ao comunicar com a SEFAZ.\n\n" + ex.Message, "Cancelar NFC-e",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Cancela a venda DNF e coloca os itens em um Cupom Guardado para corrigir e regravar (número novo).</summary>
    private void ReabrirDnf()
    {
        var x = Selecionado;
        if (x == null) return;
        // An NFC-e is refused before the permission check, since reopening applies only to sales
        // without a note.
        if (x.EhNfce)
        {
            MessageBox.Show(this, "Reabrir é só para vendas SEM NOTA (DNF). Para NFC-e, use Cancelar (SEFAZ).", "Reabrir venda", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!PermUi.PodeExcluir(this, "Faturamento")) return;
        var venda = VendaRepositorio.Obter(x.VendaId);
        if (venda is null || venda.Status == "CANCELADO")
        {
            MessageBox.Show(this, "Venda inválida ou já cancelada.", "Reabrir venda", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var conf = MessageBox.Show(FindForm(),
            $"Reabrir a venda DNF nº {venda.Numero} (R$ {venda.ValorTotal.ToString("N2", PtBr)})?\n\n" +
            "A venda atual será CANCELADA (estoque devolvido, caixa e a receber removidos) e os itens\n" +
            "vão para um Cupom Guardado. No PDV, use Ctrl+L para carregar, corrigir e finalizar de novo.",
            "Reabrir venda (DNF)", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (conf != DialogResult.Yes) return;
        try
        {
            // Only items with TipoItem "P" are carried into the saved coupon. The tuple fields are
            // serialized in this order into ItensJson.
            var produtos = VendaRepositorio.Itens(venda.Id)
                .Where(i => i.TipoItem == "P")
                .Select(i => (i.RefId, i.VariacaoId, i.VariacaoDescricao, i.Codigo, "", i.Descricao, i.Unidade, i.Quantidade, i.ValorUnitario))
                .ToList();
            // With no product items, the method returns before anything is saved or canceled.
            if (produtos.Count == 0)
            {
                MessageBox.Show(this, "A venda não tem itens de produto para reabrir.", "Reabrir venda", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var cupom = new CupomGuardado
            {
                Nome = $"Reabertura venda Nº {venda.Numero}",
                ClienteId = venda.ClienteId,
                ClienteNome = venda.ClienteNome,
                VendedorId = venda.VendedorId,
                VendedorNome = venda.VendedorNome,
                Observacao = venda.Observacoes,
                ItensJson = System.Text.Json.JsonSerializer.Serialize(produtos),
                Total = venda.ValorTotal,
            };
            // The coupon is stored before the sale is canceled. Any exception from either call
            // lands in the catch below and is shown as a warning.
            CupomGuardadoRepositorio.Guardar(cupom);
            VendaRepositorio.CancelarVenda(venda.Id);
            Recarregar();
            MessageBox.Show(FindForm(),
                $"Pronto! A venda nº {venda.Numero} foi cancelada e os itens ficaram em um Cupom Guardado:\n\n" +
                $"\"Reabertura venda Nº {venda.Numero}\"" + "\n\n" +
                "Abra o PDV → Ctrl+L → selecione esse cupom → corrija e finalize (gera um novo número).",
                "Reabrir venda (DNF)", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Reabrir venda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Grava a listagem atual (pesquisa/filtros aplicados) em CSV para abrir no Excel.</summary>
    private void Exportar()
    {
        // Guards the direct call as well; the button is already disabled when _dados is empty.
        if (_dados.Count == 0) return;
        using var sfd = new SaveFileDialog
        {
            Title = "Exportar cupons fiscais",
            Filter = "CSV (separado por ponto e vírgula)|*.csv",
            FileName = $"cupons_fiscais_{DateTime.Now:yyyyMMdd_HHmm}.csv",
        };
        if (sfd.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            var sb = new StringBuilder();
            // The header includes Chave, a column the grid does not show, so the CSV has one field
            // more than the grid.
            sb.AppendLine("Tipo;Caixa;Serie;Numero;Emissao;Cliente;CNPJ/CPF;Total;Vendedor;Usuario;Situacao;Chave");
            foreach (var x in _dados)
                sb.AppendLine(string.Join(";",
                    x.EhNfce ? "NFC-e" : "DNF",
                    Csv(x.CaixaRotulo),
                    Csv(x.Serie),
                    x.Numero.ToString("000000"),
                    Csv(x.Emissao),
                    Csv(x.Cliente),
                    Csv(FmtDoc(x.CpfCnpj)),
                    x.Total.ToString("N2", PtBr),
                    Csv(x.Vendedor),
                    Csv(x.Usuario),
                    Csv(RotuloSituacao(x)),
                    Csv(x.Chave)));
            // Writing a UTF-8 byte order mark lets spreadsheet programs such as Excel detect the
            // encoding of accented text.
            File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            if (MessageBox.Show(FindForm(), "Exportado com sucesso. Deseja abrir o arquivo?", "Exportar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // Opens the file with its associated program through the shell. If that fails, the
                // error is ignored, because the export itself already succeeded.
                try { Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true }); } catch { /* sem app associado */ }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Erro ao exportar:\n" + ex.Message, "Exportar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ============================================================ helpers

    private static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>Formata CPF (11 dígitos) ou CNPJ (14) para exibição, via utilitário único.</summary>
    private static string FmtDoc(string? doc) => Formatadores.CpfCnpj(doc);
}

/*
 * Lists the documents of one sales document type in a grid, twelve per page, with a text search, a
 * field selector and a status filter. Every filter change, search, page move and action that
 * changes data goes through Recarregar, which queries VendaRepositorio, refills the grid and ends
 * in AtualizarAcoes to sync the buttons and context menu with the selected row. The constructor
 * fixes the mode once from the type and the company: a non-MEI FATURAMENTO list gets the NF-e
 * footer buttons and menu, and every other list gets the commercial menu. The NF-e actions run the
 * SEFAZ calls on a worker thread through ExecutarComErro and reload the list afterwards. Opening
 * and creating documents is left to the host through the AbrirNovo and AbrirEdicao events.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// Lista de documentos comerciais (orçamento, pré-venda, pedido, faturamento
/// ou nota de serviço) com busca, filtros e paginação de 12 registros.
/// </summary>
public sealed class VendaListaView : UserControl
{
    /// <summary>
    /// Used for the "N2" money formatting in the Total column, so the grid shows Brazilian
    /// separators whatever the machine culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Page size sent to the repository and also used by the range label and the next-page test;
    /// changing it changes all three together.
    /// </summary>
    private const int TamanhoPagina = 12;

    // Opções de busca (valor no banco, texto exibido).
    private static readonly (string Banco, string Exibir)[] Campos =
    {
        ("Todos", "Todos"), ("Numero", "Número"), ("Cliente", "Cliente"),
    };

    /// <summary>
    /// Document type code fixed at construction; it selects the header icon, the status options,
    /// the column layout, the menu and the permission module.
    /// </summary>
    private readonly string _tipo;
    /// <summary>
    /// One-based page number; every search, filter change or Enter resets it to 1 so a narrower
    /// result never starts on an empty page.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total row count from the last Buscar call; the Next button compares it against _pagina *
    /// TamanhoPagina.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca = new()
    {
        Font = new Font("Segoe UI", 11f),
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly ComboBox _cboCampo = UiTheme.Combo();
    private readonly ComboBox _cboSituacao = UiTheme.Combo();
    /// <summary>
    /// Status filter options for this type; the combo holds only the labels, so index i in the
    /// combo maps to _situacoes[i].Valor sent to the repository.
    /// </summary>
    private readonly (string Valor, string Rotulo)[] _situacoes;
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Filled through the out parameter of UiTheme.CabecalhoComInfo in the constructor, before the
    /// first Recarregar writes to it.
    /// </summary>
    private Label _lblContagem = null!;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;
    /// <summary>
    /// True only for a FATURAMENTO list of a non-MEI company; when false the four NF-e buttons and
    /// the NF-e menu items stay null, which is why AtualizarAcoes checks each for null.
    /// </summary>
    private readonly bool _emiteNf;
    private Button? _btnEmitir, _btnDanfe, _btnCancelar, _btnCce;

    // Menu de contexto (clique direito).
    private ToolStripMenuItem? _miAbrir, _miEmitir, _miDanfe, _miCancelar, _miCce, _miImprimirCce, _miExcluir;
    /// <summary>
    /// Items of the commercial menu; _miCancelarFatC is created only for PEDIDO lists and stays
    /// null otherwise.
    /// </summary>
    private ToolStripMenuItem? _miAbrirC, _miImprimirC, _miCancelarFatC, _miExcluirC;
    /// <summary>
    /// Whichever context menu the constructor built; the right-click handler shows nothing while it
    /// is null.
    /// </summary>
    private ContextMenuStrip? _menu;

    /// <summary>
    /// Raised by the "+ Novo" button; the host is expected to open the new-document screen.
    /// </summary>
    public event Action? AbrirNovo;
    /// <summary>
    /// Raised with the hidden Id of the current row on double-click or the "Abrir / Editar" menu
    /// item.
    /// </summary>
    public event Action<int>? AbrirEdicao;

    public VendaListaView(string tipo)
    {
        // Must be set before _emiteNf and the switch below, since both read the type.
        _tipo = tipo;
        // NFC-e / NF-e de produto/serviço só existem no FATURAMENTO e somem no MEI.
        _emiteNf = tipo == "FATURAMENTO" && !EmpresaRepositorio.Atual().EhMei;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Picks the module key and icon for the header; PEDIDO, PRE_VENDA and any other type fall
        // to the "saidas" branch.
        var (modulo, icone) = _tipo switch
        {
            "ORCAMENTO" => ("orcamento", "📝"),
            "FATURAMENTO" => ("nfe", "🧾"),
            "NOTA_SERVICO" or "ORDEM_SERVICO" => ("servicos", "🛠️"),
            _ => ("saidas", "🛒"),
        };

        // Cabeçalho (título + contagem de registros).
        var header = UiTheme.CabecalhoComInfo(modulo, icone,
            TipoVenda.Plural(_tipo), out _lblContagem);

        // ---- Barra de busca: campo + combos + botão -----------------------
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6),
        };
        // Tudo dentro de uma "caixa" arredondada única.
        var caixaBusca = new PainelArredondado
        {
            Height = 46,
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White,
        };
        // The rounded container draws the border, so the text box's own border is removed after
        // the initializer set FixedSingle.
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // Enter pesquisa (e não o botão padrão do formulário).
        _txtBusca.KeyDown += (_, e) =>
        {
            // Handled here so Enter starts a fresh search from page 1.
            if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); }
        };
        // The combo shows the display texts; Recarregar maps the selected index back to the
        // database value in Campos.
        foreach (var (_, exib) in Campos) _cboCampo.Items.Add(exib);
        _cboCampo.SelectedIndex = 0;
        // Each type gets its own status vocabulary (EMITIDA/NAOEMITIDA for invoices, mixed-case
        // values for service orders, upper-case for the others); the first entry of every set is
        // the "all statuses" option selected by default.
        _situacoes = _tipo switch
        {
            "FATURAMENTO" => new[]
            {
                ("", "Todas as situações"), ("EMITIDA", "NF-e emitida"),
                ("NAOEMITIDA", "Em aberto (sem NF-e)"), ("CANCELADA", "NF-e cancelada"),
            },
            "ORDEM_SERVICO" => new[]
            {
                ("", "Todas as situações"), ("Em Aberto", "Em Aberto"),
                ("Finalizada", "Finalizada"), ("Cancelada", "Cancelada"),
            },
            "PEDIDO" => new[]
            {
                ("", "Todas as situações"), ("ABERTO", "Aberto"),
                ("FATURADO", "Faturado"), ("CANCELADO", "Cancelado"),
            },
            _ => new[]
            {
                ("", "Todas as situações"), ("ABERTO", "Aberto"),
                ("CONVERTIDO", "Convertido"), ("CANCELADO", "Cancelado"),
            },
        };
        foreach (var s in _situacoes) _cboSituacao.Items.Add(s.Rotulo);
        // Set before the SelectedIndexChanged handler is attached, so building the combo does not
        // trigger a reload against a half-built screen.
        _cboSituacao.SelectedIndex = 0;
        // Changing the status filter reloads immediately, unlike the text search, which waits for
        // Enter or the button.
        _cboSituacao.SelectedIndexChanged += (_, _) => { _pagina = 1; Recarregar(); };
        // Buscar.
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        // Clears the theme's minimum size so the 34-pixel height fits inside the 46-pixel search
        // box.
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        // Separador (visual).
        var separador = new Panel { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(_cboSituacao);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // Posiciona os itens na mesma linha, com a largura da caixa ajustada.
        void layoutBusca(object? _, EventArgs __)
        {
            // The box keeps at least 560 pixels wide and otherwise fills the bar minus 24 pixels
            // padding on each side.
            caixaBusca.SetBounds(24, 6, Math.Max(560, barraBusca.Width - 48), 46);
            // eq is the vertical centre of the box; each control is placed at eq minus half its
            // own height to line up on one row.
            int W = caixaBusca.Width, eq = caixaBusca.Height / 2;
            const int col = 12;
            // Controls are laid out right to left with 12-pixel gaps: for W = 800, the button
            // starts at 678, the status combo at 466 and the field combo at 304.
            int xBtn = W - col - 110, xSit = xBtn - col - 200, xCampo = xSit - col - 150;
            // With W = 800 the separator sits at 292, leaving the text box 292 − 12 − 16 = 264
            // pixels starting at x = 16; the width never drops below 120.
            int xSep = xCampo - col;
            btnBuscar.SetBounds(xBtn, eq - btnBuscar.Height / 2, 110, btnBuscar.Height);
            _cboSituacao.SetBounds(xSit, eq - _cboSituacao.Height / 2, 200, _cboSituacao.Height);
            _cboCampo.SetBounds(xCampo, eq - _cboCampo.Height / 2, 150, _cboCampo.Height);
            separador.SetBounds(xSep, eq - 14, 1, 28);
            // O texto ocupa de perto à esquerda até o separador.
            _txtBusca.SetBounds(16, eq - _txtBusca.Height / 2,
                Math.Max(120, xSep - col - 16), _txtBusca.Height);
        }
        // Recomputes the positions whenever the bar is resized by docking or by the window.
        barraBusca.Resize += layoutBusca;
        // Called once directly because the bar may not raise Resize before it is first shown.
        layoutBusca(null, EventArgs.Empty);

        // ---- Rodapé: paginação + novo / ações --------------------------
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            BackColor = Color.White,
        };
        // One-pixel top line drawn as a docked panel, acting as the footer border.
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        // The guard keeps the page at 1 or above even if the click arrives while the button should
        // be disabled.
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Example: with _total = 30 and page 3, 3 × 12 = 36 is not below 30, so there is no page
        // 4.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();

        if (_emiteNf)
        {
            _btnEmitir = UiTheme.BotaoPrimario("Emitir NF-e", UiTheme.Acento);
            _btnEmitir.Width = 150;
            // The async lambda lets the UI stay responsive while EmitirSelecionado awaits the
            // SEFAZ call.
            _btnEmitir.Click += async (_, _) => await EmitirSelecionado();

            _btnDanfe = UiTheme.BotaoSecundario("DANFE");
            _btnDanfe.Width = 120;
            _btnDanfe.Click += (_, _) => GerarDanfeSelecionado();

            _btnCancelar = UiTheme.BotaoSecundario("Cancelar NF-e");
            _btnCancelar.Width = 160;
            _btnCancelar.Click += async (_, _) => await CancelarSelecionado();

            _btnCce = UiTheme.BotaoSecundario("Carta de Correção");
            _btnCce.Width = 185;
            _btnCce.Click += async (_, _) => await CartaCorrecaoSelecionado();

            // BarraDireita receives Novo first and the paging buttons last; the order passed here
            // is the order of the bar.
            footer.Controls.Add(UiTheme.BarraDireita(btnNovo, _btnEmitir, _btnDanfe, _btnCancelar, _btnCce, _btnProx, _btnAnt));
            // Menu items are created here, after the buttons, so AtualizarAcoes can drive both
            // sets together.
            MontarMenu();
        }
        else if (_tipo == "FATURAMENTO")
        {
            // MEI: sem NF-e.
            footer.Controls.Add(UiTheme.BarraDireita(btnNovo, _btnProx, _btnAnt));
            // A FATURAMENTO list for an MEI company ends up with the same footer and menu as the
            // commercial types.
            MontarMenuComercial();
        }
        else
        {
            footer.Controls.Add(UiTheme.BarraDireita(btnNovo, _btnProx, _btnAnt));
            MontarMenuComercial();
        }

        // ---- Grade ----------------------------------------------------
        var gridHolder = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 4, 24, 4),
        };
        // The grid fills a padded holder panel so the 24-pixel side margins match the search bar.
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Id fica oculto — usado para abrir a edição do registro.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Numero", "Número", 8));
        // Service orders swap Vendedor for Objeto and Técnico; Recarregar adds row values in the
        // same order, so a column change here needs the matching Rows.Add change.
        if (_tipo == "ORDEM_SERVICO")
        {
            _grid.Columns.Add(Coluna("Data", "Abertura", 12));
            _grid.Columns.Add(Coluna("Cliente", "Cliente", 24));
            _grid.Columns.Add(Coluna("Objeto", "Objeto", 22));
            _grid.Columns.Add(Coluna("Tecnico", "Técnico", 16));
            _grid.Columns.Add(ColDir("Total", "Total", 10));
            _grid.Columns.Add(Coluna("Status", "Situação", 12));
        }
        else
        {
            _grid.Columns.Add(Coluna("Data", "Data", 12));
            _grid.Columns.Add(Coluna("Cliente", "Cliente", 34));
            _grid.Columns.Add(Coluna("Vendedor", "Vendedor", 20));
            _grid.Columns.Add(ColDir("Total", "Total", 14));
            _grid.Columns.Add(Coluna("Status", "Situação", 12));
        }
        // RowIndex is −1 for the header row, so double-clicking a header does not open an edit.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        // Each selection change re-enables or disables the actions; in NF-e mode that is a notes
        // lookup for the selected row.
        _grid.SelectionChanged += (_, _) => AtualizarAcoes();

        // Clique direito abre o menu contextual na linha sob o cursor.
        _grid.MouseDown += (_, e) =>
        {
            // Only the right button is handled; left clicks keep the grid's default selection
            // behaviour.
            if (e.Button != MouseButtons.Right) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0)
            {
                // Makes the clicked row the only selection so the menu acts on it and not on an
                // earlier row.
                _grid.ClearSelection();
                _grid.Rows[hit.RowIndex].Selected = true;
                // Column 0 holds the hidden Id and a hidden cell cannot become the current cell,
                // so the first visible column is used.
                _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells[1]; // Número
            }
            // A click outside any row still opens the menu, and AtualizarAcoes then disables the
            // row actions if no row is current.
            if (_menu is not null)
            {
                // Refreshed right before showing, because the row was selected programmatically
                // just above.
                AtualizarAcoes();
                _menu.Show(_grid, e.Location);
            }
        };

        // The Fill panel is added before the docked bars, so the header, search bar and footer
        // dock first and the grid takes what remains; the header is added after the search bar so
        // it sits above it.
        gridHolder.Controls.Add(_grid);
        Controls.Add(gridHolder);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(footer);

        // First load at construction, once every control and the menu exist.
        Recarregar();
    }

    /// <summary>(Re)carrega a página atual da lista.</summary>
    public void Recarregar()
    {
        var campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Banco;
        // Orçamentos e pedidos de terceiros só aparecem com a permissão
        // "Ver pedidos de todos os vendedores" marcada.
        var soDoUsuario = _tipo is "ORCAMENTO" or "PRE_VENDA" or "PEDIDO" or "ORDEM_SERVICO"
                          && !Core.Permissoes.VerTodosPedidos
            ? Core.Sessao.Usuario : null;
        // Same −1 guard as the field combo; index 0 is the "all statuses" entry.
        var situacao = _situacoes[Math.Max(0, _cboSituacao.SelectedIndex)].Valor;
        var resultado = VendaRepositorio.Buscar(_tipo, _txtBusca.Text, campo,
            _pagina, TamanhoPagina, soDoUsuario, false, situacao);
        // Stored so the paging buttons and the range label use the same total as this page.
        _total = resultado.Total;

        // Clears before refilling so a shorter page does not keep rows from the previous one.
        _grid.Rows.Clear();
        foreach (var v in resultado.Itens)
        {
            if (_tipo == "ORDEM_SERVICO")
            {
                // Eight values in column order; a blank OsStatus is shown as "Em Aberto".
                var r = _grid.Rows.Add(
                    v.Id, v.Numero, v.Data, v.ClienteNome, v.OsObjeto, v.OsTecnico,
                    "R$ " + v.ValorTotal.ToString("N2", PtBr),
                    string.IsNullOrWhiteSpace(v.OsStatus) ? "Em Aberto" : v.OsStatus);
                // Cancelled orders show in red and finished orders in the muted colour, so only
                // open ones keep the normal colour.
                if (v.OsStatus == "Cancelada") _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
                else if (v.OsStatus == "Finalizada") _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Sub;
                // Skips the commercial formatting below, which refers to the Vendedor column that
                // this layout lacks.
                continue;
            }

            // Seven values in column order; the Status cell gets the friendly label, and any
            // unknown status shows as "Aberto".
            var idx = _grid.Rows.Add(
                v.Id, v.Numero, v.Data, v.ClienteNome, v.VendedorNome,
                "R$ " + v.ValorTotal.ToString("N2", PtBr), RotuloStatus(v.Status));
            // In NF-e mode the status comes from the notes of the sale, not from Venda.Status, so
            // it costs one lookup per displayed row, at most 12 per page.
            if (_emiteNf) AplicarCorNfe(_grid.Rows[idx], v.Id);
            else if (v.Status != "ABERTO")
                _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Sub;

            // Pedido do marketplace da Loja Virtual: destaca na lista do
            // faturamento (linha azul) como pedido vindo de venda online.
            if (v.OrigemTipo == "LOJA")
            {
                // Rows with origin LOJA get their own background and selection colour, and their
                // seller cell is replaced by a bold label.
                var rowLoja = _grid.Rows[idx];
                rowLoja.DefaultCellStyle.BackColor = Color.FromArgb(0xEA, 0xF2, 0xFF);
                rowLoja.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0xCD, 0xE0, 0xFF);
                // Looked up by name; this exists only in the non–service-order layout, which is
                // why the OS branch continues earlier.
                var cVend = rowLoja.Cells["Vendedor"];
                cVend.Value = "🌐 Loja Virtual";
                cVend.Style.ForeColor = UiTheme.Primaria;
                cVend.Style.Font = new Font(_grid.Font, FontStyle.Bold);
            }
        }

        // Contagem de registros e faixa exibida no cabeçalho.
        int de = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        // Example: _total = 30 on page 3 gives de = 25 and ate = min(36, 30) = 30; with _total = 0
        // both are 0.
        int ate = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {de}–{ate}";

        // Buttons are disabled at the ends so the click handlers' own checks are only a second
        // guard.
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;

        // The grid was rebuilt, so the action states are recomputed for whatever row is now
        // current.
        AtualizarAcoes();
    }

    /// <summary>
    /// Maps the stored status to the text shown in the Situação column; ABERTO and any unexpected
    /// value both give "Aberto", so a new status needs its own case here.
    /// </summary>
    private static string RotuloStatus(string status) => status switch
    {
        "CONVERTIDO" => "Convertido",
        "FATURADO" => "Faturado",
        "CANCELADO" => "Cancelado",
        _ => "Aberto",
    };

    /// <summary>
    /// Replaces the commercial status with the invoice state: authorized wins over cancelled, and
    /// anything else, including no note, counts as open.
    /// </summary>
    private void AplicarCorNfe(DataGridViewRow row, int vendaId)
    {
        // Only the two flags are used; the note itself and emAberto are not needed for colouring.
        var (nota, autorizada, cancelada, emAberto) = EstadoNf(vendaId);
        string rotulo;
        Color cor;
        if (autorizada) { cor = UiTheme.Acento; rotulo = "NF-e Emitida"; }
        else if (cancelada) { cor = UiTheme.Vermelho; rotulo = "NF-e Cancelada"; }
        else { cor = UiTheme.Laranja; rotulo = "Em Aberto"; }
        row.DefaultCellStyle.ForeColor = cor;
        row.Cells["Status"].Value = rotulo;
        // A new Font object is created for each row's status cell.
        row.Cells["Status"].Style.Font = new Font(_grid.Font, FontStyle.Bold);
    }

    private void EditarSelecionado()
    {
        // Does nothing when no row is current; the value is boxed in the hidden cell, hence
        // Convert.ToInt32.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } id)
            AbrirEdicao?.Invoke(Convert.ToInt32(id));
    }

    /// <summary>Id do faturamento na linha selecionada (ou null se não houver).</summary>
    private int? IdSelecionado()
    {
        // Unlike EditarSelecionado, this tells the user to select a row, because it is only used
        // by the NF-e actions.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } id) return Convert.ToInt32(id);
        MessageBox.Show(this, "Selecione um faturamento na lista.", "NF-e",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    /// <summary>
    /// Builds the NF-e menu; each Item call appends to _menu in call order, so the two separators
    /// land after "Abrir / Editar" and before "Excluir".
    /// </summary>
    private void MontarMenu()
    {
        // _menu must be assigned first because Item dereferences it with the null-forgiving
        // operator.
        _menu = new ContextMenuStrip { Font = UiTheme.Base, ShowImageMargin = true };
        _miAbrir = Item("Abrir / Editar", "editar", "✏️", (_, _) => EditarSelecionado());
        _menu.Items.Add(new ToolStripSeparator());
        // The emit, cancel and correction handlers are async and awaited inside the lambda so
        // their errors reach ExecutarComErro.
        _miEmitir = Item("Emitir NF-e", "nota", "🧾", async (_, _) => await EmitirSelecionado());
        _miDanfe = Item("Gerar DANFE", "imprimir", "🖨️", (_, _) => GerarDanfeSelecionado());
        _miCce = Item("Carta de Correção", "carta", "✉️", async (_, _) => await CartaCorrecaoSelecionado());
        _miImprimirCce = Item("Imprimir Carta de Correção", "imprimir", "🖨️",
            (_, _) => ImprimirCartaCorrecaoSelecionado());
        _miCancelar = Item("Cancelar NF-e", "cancelar", "❌", async (_, _) => await CancelarSelecionado());
        _menu.Items.Add(new ToolStripSeparator());
        _miExcluir = Item("Excluir faturamento", "excluir", "🗑️", (_, _) => ExcluirSelecionado());
    }

    /// <summary>Menu de contexto sem ações de NF-e (documentos comerciais e faturamento no MEI).</summary>
    private void MontarMenuComercial()
    {
        // Same ordering rule as MontarMenu: _menu is created before any ItemC call appends to it.
        _menu = new ContextMenuStrip { Font = UiTheme.Base, ShowImageMargin = true };
        _miAbrirC = ItemC("Abrir / Editar", "editar", "✏️", (_, _) => EditarSelecionado());
        _miImprimirC = ItemC("Imprimir", "imprimir", "🖨️", (_, _) => ImprimirSelecionado());
        // Cancelling an invoicing is offered only on order lists; AtualizarAcoes enables it only
        // for rows shown as "Faturado".
        if (_tipo == "PEDIDO")
            _miCancelarFatC = ItemC("Cancelar Faturamento", "cancelar", "❌",
                (_, _) => CancelarFaturamentoSelecionado());
        _menu.Items.Add(new ToolStripSeparator());
        // The label uses the singular type name in lower case, e.g. "Excluir pedido".
        _miExcluirC = ItemC("Excluir " + TipoVenda.Singular(_tipo).ToLower(), "excluir", "🗑️",
            (_, _) => ExcluirComercialSelecionado());
    }

    /// <summary>Cria um item com ícone no menu de contexto com ações de NF-e.</summary>
    private ToolStripMenuItem Item(string texto, string slug, string emoji, EventHandler onClick)
    {
        // Icones.Obter gets the icon key, a fallback emoji and a size of 18 pixels.
        var item = new ToolStripMenuItem(texto) { Image = Icones.Obter(slug, emoji, 18) };
        item.Click += onClick;
        _menu!.Items.Add(item);
        return item;
    }

    /// <summary>Cria um item com ícone no menu de contexto comercial.</summary>
    private ToolStripMenuItem ItemC(string texto, string slug, string emoji, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(texto) { Image = Icones.Obter(slug, emoji, 18) };
        item.Click += onClick;
        _menu!.Items.Add(item);
        return item;
    }

    /// <summary>Módulo de permissão correspondente ao tipo do documento.</summary>
    private static string ModuloDoTipo(string tipo) => tipo switch
    {
        "ORCAMENTO" => "Orçamentos",
        "FATURAMENTO" => "Faturamento",
        "NOTA_SERVICO" or "ORDEM_SERVICO" => "Nota de Serviço",
        _ => "Pedidos de Venda",
    };

    /// <summary>Imprime o comprovante do documento selecionado.</summary>
    private void ImprimirSelecionado()
    {
        // Silent return when no row is current, unlike the NF-e actions, which show a message.
        if (_grid.CurrentRow?.Cells["Id"].Value is not { } cell) return;
        int id = Convert.ToInt32(cell);
        var venda = VendaRepositorio.Obter(id);
        if (venda is null) return;
        var itens = VendaRepositorio.Itens(id);
        // A document with no items is stopped here with a message, before the print choice opens.
        if (itens.Count == 0)
        {
            MessageBox.Show(this, "Este documento não possui itens para imprimir.",
                "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Lets the user pick the print format for the loaded document and its items.
        ImpressaoVenda.Escolher(this, venda, itens);
    }

    /// <summary>
    /// Cancela o faturamento (pedido → Aberto): devolve estoque, remove as
    /// contas a pagar / receber e os recebimentos à vista do caixa. Serve
    /// tanto para quem errou o faturamento quanto para excluir / alterar o
    /// pedido depois.
    /// </summary>
    private void CancelarFaturamentoSelecionado()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is not { } cell) return;
        int id = Convert.ToInt32(cell);
        var venda = VendaRepositorio.Obter(id);
        if (venda is null) return;
        // Both checks are needed: a status of FATURADO without the Efetivado flag is treated as
        // not invoiced.
        if (venda.Status != "FATURADO" || !venda.Efetivado)
        {
            MessageBox.Show(this, "Este pedido não está faturado.", "Cancelar Faturamento",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Bloqueio: há parcela a receber a prazo já baixada (total/parcial).
        if (VendaRepositorio.TemRecebimentoAPrazoPago(_tipo, id))
        {
            MessageBox.Show(this,
                "Não é possível cancelar o faturamento: há conta a receber a prazo já baixada (paga " +
                "total ou parcialmente).\n\nEstorne esse recebimento no Financeiro antes de cancelar o " +
                "faturamento.", "Cancelar Faturamento", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // PermUi is expected to inform the user itself; here a false result just stops.
        if (!PermUi.PodeEditar(this, ModuloDoTipo(_tipo))) return;
        // The confirmation text appends the cash-register warning for this sale, so the user sees
        // it before agreeing.
        if (MessageBox.Show(FindForm(),
                $"Cancelar o faturamento do pedido nº {venda.Numero}?\n\n" +
                "O estoque será devolvido, as contas a receber serão removidas, os recebimentos à vista " +
                "serão estornados do caixa e o pedido voltará para \"Aberto\"." +
                CaixaSessaoRepositorio.AvisoCaixaFechadoVenda(id),
                "Cancelar Faturamento", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes) return;
        try
        {
            // The stock, receivables and cash reversal is done in the repository; the list is
            // reloaded only if it succeeds.
            VendaRepositorio.EstornarFaturamento(id);
            Recarregar();
            MessageBox.Show(FindForm(), "Faturamento cancelado. Estoque, contas a receber e caixa estornados.",
                "Cancelar Faturamento", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure is shown as a warning with the repository's own message and the list is
            // left as it was.
            MessageBox.Show(this, ex.Message, "Cancelar Faturamento",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ExcluirComercialSelecionado()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is not { } cell) return;
        int id = Convert.ToInt32(cell);
        // The permission module follows the list type, so deleting from a quote list checks
        // "Orçamentos".
        if (!PermUi.PodeExcluir(this, ModuloDoTipo(_tipo))) return;
        if (MessageBox.Show(FindForm(),
                "Excluir este " + TipoVenda.Singular(_tipo).ToLower() + "?" +
                CaixaSessaoRepositorio.AvisoCaixaFechadoVenda(id), "Excluir",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Reloads right after a successful delete; if the deleted row was the last on the page,
        // that page comes back with fewer rows.
        try { VendaRepositorio.Excluir(id); Recarregar(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Excluir",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------------
    //  NF-e / NFC-e (apenas no faturamento, não-MEI)
    // ---------------------------------------------------------------

    /// <summary>Última nota do faturamento e seu estado.</summary>
    private (NotaFiscal? Nota, bool Autorizada, bool Cancelada, bool EmAberto) EstadoNf(int vendaId)
    {
        // Picks one note per sale: the first AUTORIZADA, else the first CANCELADA, else the first
        // of any status, in the order DaVenda returns them.
        var notas = NotaFiscalRepositorio.DaVenda(vendaId);
        var nota = notas.FirstOrDefault(n => n.Status == "AUTORIZADA")
                   ?? notas.FirstOrDefault(n => n.Status == "CANCELADA")
                   ?? notas.FirstOrDefault();
        bool aut = nota?.Status == "AUTORIZADA";
        bool canc = nota?.Status == "CANCELADA";
        // EmAberto is true when there is no note or the chosen note is neither authorized nor
        // cancelled, e.g. a rejected one.
        return (nota, aut, canc, !aut && !canc);
    }

    private void AtualizarAcoes()
    {
        // No current row gives null, which disables every row action below.
        int? id = _grid.CurrentRow?.Cells["Id"].Value is { } v ? Convert.ToInt32(v) : null;
        bool sel = id is not null;

        // Commercial and MEI lists only need a selection, except Cancel Invoicing, which also
        // needs the Faturado label.
        if (!_emiteNf)
        {
            // MEI / comercial: ações conforme a seleção + status.
            if (_miAbrirC is not null) _miAbrirC.Enabled = sel;
            if (_miImprimirC is not null) _miImprimirC.Enabled = sel;
            if (_miExcluirC is not null) _miExcluirC.Enabled = sel;
            if (_miCancelarFatC is not null)
                _miCancelarFatC.Enabled = sel && _grid.CurrentRow?.Cells["Status"].Value?.ToString() == "Faturado";
            return;
        }

        // Without a selection it skips the notes lookup and every flag is false.
        var (nota, autorizada, cancelada, emAberto) = id is null
            ? (null, false, false, false) : EstadoNf(id.Value);
        // Model "55" is the NF-e; the correction letter is only offered for an authorized model-55
        // note.
        bool ehModelo55 = nota?.Modelo == "55";
        bool ehNfe = autorizada && ehModelo55;

        // Botões da barra.
        if (_btnEmitir is not null) _btnEmitir.Enabled = sel && emAberto;
        if (_btnDanfe is not null) _btnDanfe.Enabled = autorizada;
        if (_btnCancelar is not null) _btnCancelar.Enabled = autorizada;
        if (_btnCce is not null) _btnCce.Enabled = ehNfe;

        // Menu de contexto.
        if (_miAbrir is not null) _miAbrir.Enabled = sel;
        if (_miEmitir is not null) _miEmitir.Enabled = sel && emAberto;
        if (_miDanfe is not null) _miDanfe.Enabled = autorizada;
        if (_miCce is not null) _miCce.Enabled = ehNfe;
        // The null-forgiving access is only reached when ehNfe is true, which already means a note
        // was found; this line costs a second lookup for the note's events.
        if (_miImprimirCce is not null) _miImprimirCce.Enabled = ehNfe && CceAutorizada(nota!.Id) is not null;
        if (_miCancelar is not null) _miCancelar.Enabled = autorizada;
        if (_miExcluir is not null) _miExcluir.Enabled = sel;
    }

    /// <summary>Última Carta de Correção autorizada (cStat 135 / 136) de uma nota.</summary>
    private static NotaFiscalEvento? CceAutorizada(int notaId) =>
        NotaFiscalEventoRepositorio.DaNota(notaId)
            .FirstOrDefault(e => e.Tipo == "CCE"
                                 && e.CStat is 135 or 136);

    /// <summary>Reimprime o PDF da Carta de Correção autorizada da nota selecionada.</summary>
    private void ImprimirCartaCorrecaoSelecionado()
    {
        // IdSelecionado shows its own message when nothing is selected.
        if (IdSelecionado() is not { } id) return;
        var (nota, autorizada, _, _) = EstadoNf(id);
        // Silent return here, because AtualizarAcoes already keeps this menu item disabled for
        // such rows.
        if (!autorizada || nota is null) return;
        var evento = CceAutorizada(nota.Id);
        if (evento is null)
        {
            MessageBox.Show(this, "Esta NF-e não possui Carta de Correção autorizada para imprimir.",
                "Carta de Correção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // PDF generation errors are shown as a warning instead of escaping the menu click.
        try { CartaCorrecaoPdf.GerarEAbrir(nota, evento); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Carta de Correção",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task EmitirSelecionado()
    {
        // The sale is reloaded from the repository instead of read from the grid, so the dialog
        // shows the current number.
        if (IdSelecionado() is not { } id) return;
        var venda = VendaRepositorio.Obter(id);
        if (venda is null) return;

        // Aviso de ambiente — homologação emite nota de TESTE (sem valor fiscal).
        var cfgEmit = ConfiguracaoFiscalRepositorio.Atual();
        // The environment is put into the confirmation text so the user knows whether the note
        // will be a real one or a test.
        var ambiente = cfgEmit.Producao
            ? "PRODUÇÃO (valor fiscal real)"
            : "Homologação (teste)";
        // Informa se vai lançar no caixa geral (sem sessão) por falta de caixa aberto.
        var avisoCaixaGeral = "";
        try
        {
            // A payment with a value above zero and no due date counts as paid on the spot; the
            // warning appears only when such a payment exists and no cash session is open.
            bool aVista = VendaRepositorio.Pagamentos(id)
                .Any(pg => pg.Valor > 0 && string.IsNullOrWhiteSpace(pg.Vencimento));
            if (aVista && CaixaSessaoRepositorio.Aberta() is null)
                avisoCaixaGeral = "\n\n⚠ Não há caixa aberto. O recebimento à vista será lançado " +
                                  "no caixa GERAL (sem sessão).";
        }
        catch { /* não bloqueia a emissão */ }

        if (MessageBox.Show(FindForm(),
                $"Emitir NF-e do faturamento nº {venda.Numero}?\n\nAmbiente: {ambiente}{avisoCaixaGeral}",
                "Emitir NF-e", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Bloqueio de lote vencido.
        var itensDaVenda = VendaRepositorio.Itens(id);
        // Only product items (TipoItem "P") are checked for expired lots; a false result from the
        // guard cancels the emission.
        var prodsAvisar = itensDaVenda.Where(i => i.TipoItem == "P")
            .Select(i => (i.RefId, i.VariacaoId, i.Descricao));
        if (!LoteVencidoGuard.Autorizar(FindForm(), prodsAvisar, venda.DepositoId)) return;

        await ExecutarComErro("Emitir NF-e", async () =>
        {
            // The SEFAZ call runs on a worker thread; after the await the code is back on the UI
            // thread for Recarregar and the dialogs.
            var nota = await Task.Run(() => NotaFiscalService.EmitirDaVenda(id));
            // Reloads before the result dialogs so the row already shows its new state.
            Recarregar();
            if (nota.Autorizada)
            {
                var ask = MessageBox.Show(FindForm(),
                    $"NF-e AUTORIZADA! ✔\n\nNº {nota.Numero} · Chave {nota.Chave}\nProtocolo: {nota.Protocolo}\n\nGerar a DANFE agora?",
                    "NF-e autorizada", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ask == DialogResult.Yes)
                    DanfePdf.GerarEAbrir(nota, venda);

                // Runs only after an authorized NF-e, since the NF-e carries the products and the
                // services need a separate NFS-e.
                await OferecerNfseDosServicos(id, venda);
            }
            else
            {
                // Explica em linguagem clara e aponta onde corrigir — quando há
                // uma resposta roteirizada para este cStat.
                string explica = "";
                // A result of 1 or more is a 1-based item number; item 3 with five items shows the
                // description of itensVenda[2].
                int item = RejeicaoFiscal.ItemDaMensagem(nota.Motivo);
                if (item >= 1)
                {
                    var itensVenda = VendaRepositorio.Itens(id);
                    // The upper check keeps an out-of-range number from the message from indexing
                    // past the list.
                    if (item <= itensVenda.Count)
                        explica += $"\n\n📦 Produto: {itensVenda[item - 1].Descricao}";
                }
                // Adds the summary and the place to fix it only when Explicar has a scripted
                // answer for this message.
                var ajuda = RejeicaoFiscal.Explicar(nota.Motivo);
                if (ajuda is not null)
                {
                    explica += $"\n\n❓ O que houve: {ajuda.Resumo}" +
                               $"\n🔧 Onde corrigir: {ajuda.OndeCorrigir}";
                }
                // A rejection is still a normal return, so the user sees the cStat and reason here
                // rather than through ExecutarComErro.
                MessageBox.Show(FindForm(),
                    $"A SEFAZ não autorizou.\n\ncStat {nota.CStat} — {nota.Motivo}{explica}",
                    "NF-e rejeitada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        });
    }

    /// <summary>
    /// Pergunta sobre a NFS-e dos SERVIÇOS da venda, que a NF-e de produtos
    /// NÃO leva. Sem isso o cliente ficaria sem nota dos serviços.
    /// </summary>
    private async Task OferecerNfseDosServicos(int vendaId, Venda venda)
    {
        // Without permission to see the service-note module the offer is skipped entirely.
        if (!Permissoes.Ver("Nota de Serviço")) return; // sem permissão → não emite

        // Sem serviço, não há o que oferecer.
        var itens = VendaRepositorio.Itens(vendaId);
        // Only service items (TipoItem "S") need an NFS-e; a sale of products alone returns here.
        if (!itens.Any(i => i.TipoItem == "S")) return;

        // Emissão automática (opcional, config) — a NFS-e é autorizada sozinha
        // assim que a NF-e de produtos autoriza, sem perguntar nem preencher nada.
        if (ConfiguracaoGeralRepositorio.Atual().NfseAutoFaturamento)
        {
            Core.Fiscal.NfseAutoResultado r;
            try
            {
                // The automatic emission also runs on a worker thread; an exception is reported
                // and ends this step without affecting the NF-e already authorized.
                r = await Task.Run(() =>
                    Core.Fiscal.NfseAutoEmissao.EmitirDosServicos(vendaId));
            }
            catch (Exception ex)
            {
                MessageBox.Show(FindForm(),
                    "Falha ao emitir a NFS-e dos serviços automaticamente:\n\n" + ex.Message,
                    "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collects one paragraph per outcome: notes issued, services skipped for lack of an LC
            // 116 code, and any SEFAZ error.
            var partes = new System.Collections.Generic.List<string>();
            if (r.Emitidas.Count > 0)
                partes.Add($"✔ {r.Emitidas.Count} NFS-e emitida(s) — nº {string.Join(", ", r.Emitidas)}.");
            if (r.SemCodigo.Count > 0)
                partes.Add($"⚠ {r.SemCodigo.Count} serviço(s) sem código LC 116 NÃO foram emitidos. " +
                           "Defina o código no cadastro do serviço, ou um LC 116 padrão em " +
                           "Config → Empresa → Cadastros.");
            if (r.Erro is not null)
                partes.Add("⚠ Erro na SEFAZ: " + r.Erro);

            // No message at all when there is nothing to report; the icon turns to warning if
            // anything was skipped or failed.
            if (partes.Count > 0)
                MessageBox.Show(FindForm(),
                    "NFS-e dos serviços (automático):\n\n" + string.Join("\n\n", partes),
                    "NFS-e", MessageBoxButtons.OK,
                    r.Erro is not null || r.SemCodigo.Count > 0
                        ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Automatic mode never falls through to the assisted prompt below.
            return;
        }

        // Modo assistido (padrão): pergunta e abre a tela já preenchida.
        var ask = MessageBox.Show(FindForm(),
            "Esta venda também tem SERVIÇOS, que não entram na NF-e de produtos.\n\n" +
            "Emitir a NFS-e desses serviços agora?",
            "Serviços nesta venda", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ask != DialogResult.Yes) return;

        // The NFS-e form gets the sale and is disposed when the method ends.
        using var frm = new App.Telas.Fiscal.NovaNfseForm(venda);
        frm.ShowDialog(FindForm());
    }

    private void GerarDanfeSelecionado()
    {
        if (IdSelecionado() is not { } id) return;
        var (nota, autorizada, _, _) = EstadoNf(id);
        // Only an authorized note can be printed; cancelled or rejected notes get this message.
        if (!autorizada || nota is null)
        {
            MessageBox.Show(this, "Este faturamento não tem nota autorizada.",
                "DANFE", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var venda = VendaRepositorio.Obter(id);
        if (venda is null) return;
        // Model "65" goes to the receipt printer with the sale's payments; every other model, such
        // as 55, goes to a PDF DANFE.
        if (nota.Modelo == "65")
            // NFC-e: cupom impresso direto.
            CupomNfcePrinter.Imprimir(nota, venda, VendaRepositorio.Pagamentos(id), 0m, true, false);
        else
            // NF-e modelo 55: DANFE em PDF.
            DanfePdf.GerarEAbrir(nota, venda);
    }

    private async Task CancelarSelecionado()
    {
        if (IdSelecionado() is not { } id) return;
        var (nota, autorizada, _, _) = EstadoNf(id);
        if (!autorizada || nota is null)
        {
            MessageBox.Show(this, "Só é possível cancelar uma NF-e autorizada.",
                "Cancelar NF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Justifications shorter than 15 characters after trimming are refused inside the dialog;
        // null means the user cancelled.
        var just = PedirTexto("Cancelar NF-e", "Justificativa do cancelamento (mín. 15 caracteres):", 15);
        if (just is null) return;
        if (MessageBox.Show(FindForm(), "Confirma o CANCELAMENTO da NF-e junto à SEFAZ? Esta ação é definitiva.",
                "Cancelar NF-e", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        await ExecutarComErro("Cancelar NF-e", async () =>
        {
            // nota and just are captured by the lambda; the cancellation runs off the UI thread
            // and the list reloads whatever the cStat.
            var ev = await Task.Run(() => NotaFiscalService.CancelarNota(nota.Id, just));
            Recarregar();
            // cStat 135, 136 or 155 gets the information icon and any other code a warning; the
            // message text is shown either way.
            var icone = ev.CStat is 135 or 136 or 155
                ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
            MessageBox.Show(FindForm(), $"cStat {ev.CStat} — {ev.Motivo}\nProtocolo: {ev.Protocolo}",
                "Cancelamento", MessageBoxButtons.OK, icone);
        });
    }

    /// <summary>
    /// Carta de Correção eletrônica (CC-e) da NF-e autorizada
    /// selecionada. Corrige campos que NÃO alterem valores calculados nem
    /// impostos — a regra é da SEFAZ, não deste app.
    /// </summary>
    private async Task CartaCorrecaoSelecionado()
    {
        if (IdSelecionado() is not { } id) return;
        var (nota, autorizada, _, _) = EstadoNf(id);
        if (!autorizada || nota is null)
        {
            MessageBox.Show(this, "A carta de correção só vale para NF-e autorizada.",
                "Carta de Correção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Checked after the authorization test so the user gets the more specific reason for model
        // 65.
        if (nota.Modelo != "55")
        {
            MessageBox.Show(this, "NFC-e (modelo 65) não admite Carta de Correção. " +
                "Este recurso existe apenas para a NF-e modelo 55.",
                "Carta de Correção", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Same 15-character minimum as the cancellation justification, counted after trimming.
        var txt = PedirTexto("Carta de Correção",
            "Texto da correção (mín. 15 caracteres).\nNão pode alterar valores, impostos, " +
            "datas ou partes da nota:", 15);
        if (txt is null) return;

        await ExecutarComErro("Carta de Correção", async () =>
        {
            var ev = await Task.Run(() => NotaFiscalService.CartaCorrecao(nota.Id, txt));
            Recarregar();
            // Printing is offered only for cStat 135 or 136, the same codes CceAutorizada accepts.
            bool ok = ev.CStat == 135
                  || ev.CStat == 136;
            var icone = ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
            MessageBox.Show(FindForm(), $"cStat {ev.CStat} — {ev.Motivo}\nProtocolo: {ev.Protocolo}",
                "Carta de Correção", MessageBoxButtons.OK, icone);
            if (ok && MessageBox.Show(FindForm(),
                    "Deseja imprimir a Carta de Correção agora?", "Carta de Correção",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                CartaCorrecaoPdf.GerarEAbrir(nota, ev);
        });
    }

    private void ExcluirSelecionado()
    {
        if (IdSelecionado() is not { } id) return;
        // Checked before the permission prompt; an invoice with an authorized note cannot be
        // deleted from here.
        if (EstadoNf(id).Autorizada)
        {
            MessageBox.Show(this, "Não é possível excluir um faturamento com NF-e autorizada. Cancele a NF-e primeiro.",
                "Excluir", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The module is fixed to "Faturamento" because this menu exists only when _emiteNf is set,
        // which needs a FATURAMENTO list.
        if (!PermUi.PodeExcluir(this, "Faturamento")) return;
        if (MessageBox.Show(FindForm(), "Excluir este faturamento?" +
                CaixaSessaoRepositorio.AvisoCaixaFechadoVenda(id), "Excluir",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Same flow as the commercial delete: reload on success, warning with the repository
        // message on failure.
        try { VendaRepositorio.Excluir(id); Recarregar(); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Excluir",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Executa uma ação assíncrona mostrando erros amigáveis e espera visual.</summary>
    private async Task ExecutarComErro(string titulo, Func<Task> acao)
    {
        try
        {
            // Set inside try so the finally block restores it on success and on every error path.
            Cursor = Cursors.WaitCursor;
            await acao();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown as they are, as a warning.
            MessageBox.Show(FindForm(), ex.Message, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Falha de comunicação (certificado, SEFAZ fora do ar…) — mensagem clara.
            MessageBox.Show(FindForm(),
                "Falha ao comunicar com a SEFAZ.\n\n" + ex.Message +
                "\n\nVerifique o certificado em Configurações → Empresa → Documento Fiscal.",
                titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Diálogo modal simples com campo de texto (ex.: justificativa). null = cancelado.</summary>
    private string? PedirTexto(string titulo, string rotulo, int minChars)
    {
        // Disposed on return; the fixed border and no minimize/maximize keep it a plain modal
        // prompt.
        using var dlg = new Form
        {
            Text = titulo, BackColor = UiTheme.Fundo, Font = UiTheme.Base,
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(520, 260),
        };
        var lbl = new Label
        {
            Text = rotulo, Dock = DockStyle.Top, Height = 56, ForeColor = UiTheme.Sub,
            Padding = new Padding(20, 16, 20, 0),
        };
        var pnl = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 12), BackColor = UiTheme.Fundo };
        var txt = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill,
        };
        pnl.Controls.Add(txt);
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        // Stays null unless Confirmar passes the length check, so closing with the window's X also
        // returns null.
        string? resultado = null;
        var ok = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento);
        var cancel = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) =>
        {
            // The dialog stays open after the warning so the user can finish typing.
            if (txt.Text.Trim().Length < minChars) { MessageBox.Show(dlg, $"Informe pelo menos {minChars} caracteres.", titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Returns the trimmed text, the same value the minimum was checked against.
            resultado = txt.Text.Trim(); dlg.DialogResult = DialogResult.OK; dlg.Close();
        };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
        bar.Controls.Add(UiTheme.BarraDireita(ok, cancel));
        // The Fill panel is added before the Bottom and Top bars so the bars dock first and the
        // text box takes the remaining area.
        dlg.Controls.Add(pnl); dlg.Controls.Add(bar); dlg.Controls.Add(lbl);
        return dlg.ShowDialog(FindForm()) == DialogResult.OK ? resultado : null;
    }

    /// <summary>
    /// Every column is read-only; FillWeight sets the column's share of the width because the grid
    /// uses Fill auto-size mode.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
    };

    /// <summary>Coluna numérica/monetária com valores alinhados à direita.</summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
    };

    /// <summary>Coluna invisível (guarda o Id para abrir a edição).</summary>
    private static DataGridViewTextBoxColumn ColOculta(string nome) => new()
    {
        Name = nome, Visible = false,
    };
}

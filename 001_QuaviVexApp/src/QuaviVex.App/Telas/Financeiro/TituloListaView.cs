/*
 * A WinForms control that lists payable or receivable titles in a paged grid, with a search box, a
 * status filter, summary cards and footer actions. The constructor builds the layout and wires
 * each filter control to Recarregar. Recarregar queries TituloRepositorio with the type, search
 * text, situation, page and _credMode, then refills the grid, the cards, the counter and the
 * paging buttons. Changing the search, the filter or the tab resets _pagina to 1 before reloading.
 * For payables, two tabs switch _credMode between normal accounts and customer credits, and
 * AtualizarModo hides the actions that don't apply. Settlement, payment correction, reversal and
 * XML import run dialogs and repository calls, then reload; editing and creating are raised as
 * events for the host to handle.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Listagem de Contas a Pagar / a Receber (grade + busca + filtro + baixa + opções).</summary>
public sealed class TituloListaView : UserControl
{
    /// <summary>
    /// Raised by the "+ Novo" button. The view opens no form itself, so the button does nothing
    /// unless a host subscribes.
    /// </summary>
    public event Action? AbrirNovo;
    /// <summary>
    /// Raised with the hidden Id of the current row, from a double-click, F2 or the Editar menu
    /// item.
    /// </summary>
    public event Action<int>? AbrirEdicao;
    /// <summary>
    /// Rows per page. It is passed to Buscar and used in the paging math; for example, page 3
    /// covers rows 25 to 36.
    /// </summary>
    private const int TamanhoPagina = 12;
    /// <summary>
    /// Passed unchanged to Buscar and Resumo, and shown through TipoTitulo.Plural in the header.
    /// </summary>
    private readonly string _tipo;          // PAGAR | RECEBER
    /// <summary>
    /// True only when the type is exactly "RECEBER". Any other string is treated as payable, which
    /// brings in the tabs, XML import and the credit statement.
    /// </summary>
    private readonly bool _receber;
    /// <summary>
    /// One-based page number. It is reset to 1 on every filter change, so the user is not left past
    /// the last page of a smaller result.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Row count reported by the last Buscar. Next compares _pagina * TamanhoPagina against it.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboSituacao;
    private readonly DataGridView _grid;
    /// <summary>
    /// Assigned through the out parameter of CabecalhoComInfo. Recarregar writes the count, the
    /// sums and the row range into it.
    /// </summary>
    private Label? _lblContagem;
    private readonly Button _btnAnt, _btnProx;
    private Button? _btnBaixar, _btnNovo;   // referências internas (ocultos na aba Créditos)
    private Button? _tabPagar, _tabCredito; // abas internas para alternar sem mudar de página
    /// <summary>
    /// Its Enabled state is set from two places: the menu's Opening handler and
    /// AtualizarBotaoExtrato.
    /// </summary>
    private ToolStripMenuItem? _miExtrato;  // "Extrato de crédito" (só Crédito)
    private ToolStripMenuItem? _miImportar; // "Importar XML" — só Conta a Pagar
    /// <summary>
    /// Passed to both Buscar and Resumo, so the grid and the cards follow the active tab.
    /// Receivables stay at 0, because only payables get tabs.
    /// </summary>
    private int _credMode; // 0 = tudo, 1 = só normais, 2 = só crédito de cliente (devolução)
    private readonly Label _lblCardAberto, _lblCardVencido, _lblCardRecebido;

    public TituloListaView(string tipo)
    {
        _tipo = tipo;
        _receber = tipo == "RECEBER";
        _credMode = _receber ? 0 : 1; // "Contas a Pagar" abre por padrão na aba de contas normais
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Both the icon and the header key depend on the type; the title comes from the plural of
        // _tipo.
        var cabec = UiTheme.CabecalhoComInfo(_receber ? "receber" : "financeiro", _receber ? "💰" : "💸",
                        TipoTitulo.Plural(_tipo), out _lblContagem);

        // Busca + filtro + ações
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11),
            PlaceholderText = _receber ? "Pesquisar por cliente..." : "Pesquisar por fornecedor..." };
        // Enter restarts the search from page 1. SuppressKeyPress keeps the key from reaching the
        // TextBox. Down jumps into the grid so the keyboard alone can pick a row.
        _txtBusca.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
            {
                _grid.Focus();
                // If the grid has no current row, the first row is marked so the arrow keys have a
                // starting point.
                if (_grid.CurrentRow == null) _grid.Rows[0].Selected = true;
                e.Handled = true;
            }
        };

        // Separador visual entre o campo de busca e o filtro
        var separador = new Panel { BackColor = UiTheme.Borda };

        _cboSituacao = UiTheme.Combo();
        // These texts are passed as-is to Buscar as the situation, so renaming one changes what
        // the repository receives.
        foreach (var s in new[] { "Abertos", "Vencidos", "Vence hoje", "A vencer", "Pagos", "Todos" })
            _cboSituacao.Items.Add(s);
        // Set before the handler is attached. If the handler ran now, Recarregar would use _grid
        // before it is created.
        _cboSituacao.SelectedIndex = 0;
        _cboSituacao.SelectedIndexChanged += (_, _) => { _pagina = 1; Recarregar(); };

        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        // Clearing the theme's minimum size lets the button shrink to 34 px, so it fits inside the
        // 46 px rounded box.
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboSituacao);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // Tudo dentro da caixa arredondada, centralizado e proporcional à largura disponível.
        EventHandler layoutBusca = (_, _) =>
        {
            // The box is at least 400 px wide. The inner controls sit at fixed x offsets and are
            // centred vertically on cy, which is 23 for the 46 px box.
            caixaBusca.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, 520, _txtBusca.Height);
            separador.SetBounds(548, cy - 14, 1, 28);
            _cboSituacao.SetBounds(560, cy - _cboSituacao.Height / 2, 200, _cboSituacao.Height);
            btnBuscar.SetBounds(776, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += layoutBusca;
        // Run once directly so the controls have bounds before the first Resize event.
        layoutBusca(null, EventArgs.Empty);

        // Rodapé com paginação e ações (em faixa arredondada à direita)
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior"); _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        // Previous stops at page 1, so _pagina never drops below 1.
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Next moves on only while rows remain. With 30 rows, page 2 ends at 24 < 30, so page 3
        // opens; page 3 ends at 36, so Next stops there.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var bNovo = UiTheme.BotaoPrimario("+ Novo");
        _btnNovo = bNovo;
        var bBaixa = UiTheme.BotaoPrimario(_receber ? "Receber" : "Pagar", _receber ? UiTheme.Acento : UiTheme.Vermelho);
        _btnBaixar = bBaixa;
        bNovo.Click += (_, _) => AbrirNovo?.Invoke();
        bBaixa.Click += (_, _) => BaixarSelecionado();

        // "Opções" — Editar, Corrigir pagamento, Estornar (e Extrato de crédito, se for créditos).
        var menuOpcoes = new ContextMenuStrip();
        // Items.Add returns a ToolStripItem. It is cast so the Opening handler can enable each
        // item.
        var miEditar = (ToolStripMenuItem)menuOpcoes.Items.Add("Editar", null, (_, _) => EditarSelecionado());
        var miCorrigir = (ToolStripMenuItem)menuOpcoes.Items.Add("Corrigir pagamento (forma/conta)", null, (_, _) => CorrigirPagamentoSelecionado());
        var miEstornar = (ToolStripMenuItem)menuOpcoes.Items.Add("Estornar baixa", null, (_, _) => EstornarSelecionado());
        // "Importar XML (NF-e)" só faz sentido na Conta a Pagar — lança o fornecedor/valor da nota.
        if (!_receber)
        {
            menuOpcoes.Items.Add(new ToolStripSeparator());
            _miImportar = (ToolStripMenuItem)menuOpcoes.Items.Add("Importar XML (NF-e)", null, (_, _) => ImportarXml());
            _miExtrato = (ToolStripMenuItem)menuOpcoes.Items.Add("Extrato de crédito", null, (_, _) => AbrirExtratoCredito());
        }
        // Each time the menu opens, the current title is read again from the repository, so the
        // enabled states follow saved data rather than grid text. Editing needs a title;
        // correcting and reversing need ValorPago > 0; the statement needs DEVOLUCAO origin.
        menuOpcoes.Opening += (_, _) =>
        {
            var idAtual = _grid.CurrentRow?.Cells["Id"].Value;
            var titSel = idAtual != null ? TituloRepositorio.Obter(Convert.ToInt32(idAtual)) : null;
            miEditar.Enabled = titSel != null;
            miCorrigir.Enabled = titSel != null && titSel.ValorPago > 0;
            miEstornar.Enabled = titSel != null && titSel.ValorPago > 0;
            if (_miExtrato != null)
                _miExtrato.Enabled = titSel != null && titSel.OrigemTipo == "DEVOLUCAO";
        };
        var btnOpcoes = UiTheme.BotaoMenu("Opções  ▾", menuOpcoes);

        // Fixed sizes applied after the theme factories create the buttons.
        bBaixa.Size = new Size(140, 40); bNovo.Size = new Size(120, 40); btnOpcoes.Size = new Size(124, 40);
        _btnAnt.Size = new Size(124, 40); _btnProx.Size = new Size(124, 40);

        var barraDir = UiTheme.BarraDireita(new Control[] { bBaixa, bNovo, btnOpcoes, _btnProx, _btnAnt });
        barra.Controls.Add(barraDir);

        // Grade
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Seleção múltipla com Ctrl/Shift+clique, para dar baixa em vários títulos de uma vez.
        _grid.MultiSelect = true;

        // The hidden Id column is read by every action to reload the title. Column order must
        // match the order of values in Rows.Add in Recarregar.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        // Coluna interna, escondida: origem do título, p/ identificar crédito de cliente (devolução).
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Origem", Visible = false });
        // Column names are used as cell keys elsewhere ("Pessoa", "Situacao", "Origem"), so
        // renaming one breaks those lookups.
        _grid.Columns.Add(Coluna("Vencimento", "Vencimento", 12));
        _grid.Columns.Add(Coluna("Pessoa", _receber ? "Cliente" : "Fornecedor", 26));
        _grid.Columns.Add(Coluna("Descricao", "Descrição", 26));
        _grid.Columns.Add(ColDir("Valor", "Valor", 12));
        _grid.Columns.Add(ColDir("Saldo", "Saldo", 12));
        _grid.Columns.Add(Coluna("Situacao", "Situação", 12));

        // RowIndex >= 0 ignores double-clicks on the header row.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        _grid.SelectionChanged += (_, _) => AtualizarBotaoExtrato();
        // Enter settles the selection instead of moving to the next row; SuppressKeyPress blocks
        // the grid's default behaviour. F2 edits the current row.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { BaixarSelecionado(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.F2) { EditarSelecionado(); e.Handled = true; }
        };

        area.Controls.Add(_grid);

        // Faixa de cards de resumo acima da grade (efeito soma automática)
        var cards = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 10) };
        // Each card's value label comes back through out into a readonly field, which Recarregar
        // rewrites on every reload.
        var c1 = CardResumo(_receber ? "A RECEBER" : "A PAGAR", UiTheme.Primaria, out _lblCardAberto);
        var c2 = CardResumo("VENCIDO", UiTheme.Vermelho, out _lblCardVencido);
        var c3 = CardResumo(_receber ? "RECEBIDO" : "PAGO", UiTheme.Verde, out _lblCardRecebido);
        cards.Controls.AddRange(new Control[] { c1, c2, c3 });
        EventHandler layoutCards = (_, _) =>
        {
            // Three equal cards inside 24 px side padding with 12 px gaps. With a width of 1000, w
            // = (1000 - 48 - 24) / 3 = 309, so the cards start at 24, 345 and 666. Their height is
            // 82 - 12 = 70.
            int gap = 12, w = Math.Max(120, (cards.Width - 48 - 2 * gap) / 3), h = cards.Height - 12;
            c1.SetBounds(24, 0, w, h);
            c2.SetBounds(24 + w + gap, 0, w, h);
            c3.SetBounds(24 + 2 * (w + gap), 0, w, h);
        };
        cards.Resize += layoutCards;
        layoutCards(null, EventArgs.Empty);

        // Docked panels are laid out according to the order of these Add calls, so reordering them
        // moves the strips relative to each other.
        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(cards);

        if (!_receber)
        {
            // Faixa de abas compacta (mais baixa), logo abaixo da busca/pesquisa.
            var barraAbas = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
            _tabPagar = TabBotao("Contas a Pagar", 160);
            _tabCredito = TabBotao("Créditos de Clientes", 190);
            // The credit tab starts at 192: the 160 px first tab plus an 8 px gap, after the 24 px
            // left margin.
            _tabPagar.Location = new Point(24, 5); _tabCredito.Location = new Point(192, 5);
            _tabPagar.Click += (_, _) => TrocarAba(1);
            _tabCredito.Click += (_, _) => TrocarAba(2);
            barraAbas.Controls.Add(_tabCredito); barraAbas.Controls.Add(_tabPagar);
            Controls.Add(barraAbas);
        }

        Controls.Add(cabec); // o Dock=Top do cabeçalho fica por último para ficar em cima
        Controls.Add(barra);

        // AtualizarModo runs before the first load so the tab styles and button visibility already
        // match _credMode.
        AtualizarModo();
        Recarregar();
    }

    /// <summary>
    /// Builds a white rounded card with a small caption and a large coloured value. The value label
    /// is handed back through out so the caller can update it.
    /// </summary>
    private static PainelArredondado CardResumo(string titulo, Color cor, out Label valor)
    {
        // 4 cantos arredondados de verdade (corta os cantos retos do painel).
        var c = new PainelArredondado { Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda };
        c.Controls.Add(new Label { Text = titulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 8.5f),
            ForeColor = UiTheme.Sub, Location = new Point(16, 12), BackColor = Color.Transparent });
        valor = new Label { Text = "R$ 0,00", AutoSize = true, Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
            ForeColor = cor, Location = new Point(16, 30), BackColor = Color.Transparent };
        c.Controls.Add(valor);
        return c;
    }

    /// <summary>Abre a janela de extrato de créditos da pessoa da linha selecionada (só p/ créditos).</summary>
    private void AbrirExtratoCredito()
    {
        // Takes the person from the current row. With no usable name, it asks for a customer from
        // those that have credit movements.
        string nome = _grid.CurrentRow?.Cells["Pessoa"].Value?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(nome))
        {
            var clientes = DevolucaoRepositorio.ClientesComCredito();
            if (clientes.Count == 0)
            {
                MessageBox.Show(this, "Ainda não há movimentos de crédito registrados.", "Extrato de Crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Cancelling yields null, which becomes "" and ends the method without opening the
            // statement.
            nome = EscolherClienteCredito(clientes) ?? "";
            if (string.IsNullOrWhiteSpace(nome)) return;
        }
        // The dialog is disposed when the modal window closes.
        using var dlg = new ExtratoCreditoDialog(nome);
        dlg.ShowDialog(FindForm());
    }

    /// <summary>Janela comum (sem design do Designer) p/ escolher o cliente do extrato — fonte/cores consistentes.</summary>
    private string? EscolherClienteCredito(List<string> clientes)
    {
        // A modal picker built in code. It returns the chosen name on OK, or null on Cancel or
        // close.
        using var form = new Form
        {
            Text = "Extrato de crédito",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(360, 140), BackColor = UiTheme.Cartao, Font = UiTheme.Base,
        };

        var lbl = new Label { Text = "Cliente:", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(20, 16) };
        var cbo = new ComboArredondado { Bounds = new Rectangle(20, 38, 320, 34) };
        cbo.Items.AddRange(clientes.ToArray());
        // Safe to select index 0, because the only caller opens this picker only when the list is
        // not empty.
        cbo.SelectedIndex = 0;

        var ok = UiTheme.BotaoPrimario("Abrir", UiTheme.Acento);
        ok.Bounds = new Rectangle(190, 88, 150, 38);
        ok.DialogResult = DialogResult.OK;

        var cancela = UiTheme.BotaoSecundario("Cancelar");
        cancela.Bounds = new Rectangle(20, 88, 120, 38);
        cancela.DialogResult = DialogResult.Cancel;

        form.Controls.AddRange(new Control[] { lbl, cbo, ok, cancela });
        // Enter triggers OK and Esc triggers Cancel through AcceptButton and CancelButton.
        form.AcceptButton = ok;
        form.CancelButton = cancela;

        return form.ShowDialog(FindForm()) == DialogResult.OK ? cbo.SelectedItem?.ToString() : null;
    }

    public void Recarregar()
    {
        // If nothing is selected, the filter falls back to "Abertos".
        string situacao = _cboSituacao.SelectedItem?.ToString() ?? "Abertos";
        var pagina = TituloRepositorio.Buscar(_tipo, _txtBusca.Text, situacao, _pagina, TamanhoPagina, _credMode);
        _total = pagina.Total;
        // Resumo receives only the type and _credMode. The cards therefore ignore the search text
        // and the situation filter, and show totals for the whole tab.
        var resumo = TituloRepositorio.Resumo(_tipo, _credMode);
        _lblCardAberto.Text = "R$ " + resumo.EmAberto.ToString("N2", PtBr);
        _lblCardVencido.Text = "R$ " + resumo.Vencido.ToString("N2", PtBr);
        _lblCardRecebido.Text = "R$ " + resumo.Recebido.ToString("N2", PtBr);

        // Rows are rebuilt from scratch on each reload, so any selection is lost.
        _grid.Rows.Clear();
        foreach (var t in pagina.Itens)
        {
            var (situacaoTxt, cor) = SituacaoVisual(t);
            // Crédito de cliente não tem vencimento — mostra traço, não a data da emissão.
            string vencTxt = t.OrigemTipo == "DEVOLUCAO" ? "—" : t.Vencimento;
            int idx = _grid.Rows.Add(t.Id, t.OrigemTipo, vencTxt, t.PessoaNome, t.Descricao,
                "R$ " + t.Valor.ToString("N2", PtBr), "R$ " + t.Saldo.ToString("N2", PtBr), situacaoTxt);
            // The situation colour applies to the whole row; only the Situação cell is also made
            // bold.
            _grid.Rows[idx].DefaultCellStyle.ForeColor = cor;
            _grid.Rows[idx].Cells["Situacao"].Style.Font = new Font(_grid.Font, FontStyle.Bold);
        }

        // The visible range is shown as "de–ate". With 30 rows on page 3, de = 25 and ate =
        // min(36, 30) = 30. With no rows, it reads 0–0.
        int de = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int ate = Math.Min(_pagina * TamanhoPagina, _total);
        // The null-forgiving operator relies on the constructor's out assignment.
        _lblContagem!.Text = $"{_total} título(s)   ·   Em aberto: R$ {pagina.SomaAberto.ToString("N2", PtBr)}"
                           + $"   ·   Total: R$ {pagina.SomaTotal.ToString("N2", PtBr)}   ·   {de}–{ate}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
        // Called again because clearing and refilling the grid changes the current row.
        AtualizarBotaoExtrato();
    }

    /// <summary>"Extrato de crédito" só faz sentido p/ linha de crédito de cliente (mantém a UI honesta).</summary>
    private void AtualizarBotaoExtrato()
    {
        if (_miExtrato == null) return;
        // Enabled only when the hidden Origem cell of the current row reads DEVOLUCAO.
        _miExtrato.Enabled = _grid.CurrentRow?.Cells["Origem"].Value?.ToString() == "DEVOLUCAO";
    }

    /// <summary>
    /// Clears MinimumSize and AutoSize so the fixed width given by the caller takes effect.
    /// </summary>
    private Button TabBotao(string txt, int largura)
    {
        var b = UiTheme.BotaoSecundario(txt);
        b.MinimumSize = new Size(0, 0);
        b.AutoSize = false;
        b.Size = new Size(largura, 34); // compacto e coerente com os outros botões
        b.FlatStyle = FlatStyle.Flat;
        return b;
    }

    /// <summary>
    /// The active tab gets the primary colour with white bold text; the inactive tab gets white
    /// with regular text.
    /// </summary>
    private static void EstiloTab(Button b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Texto;
        b.Font = new Font("Segoe UI Semibold", 9.75f, ativo ? FontStyle.Bold : FontStyle.Regular);
    }

    /// <summary>
    /// Receives 1 for normal accounts or 2 for customer credits, then restarts at page 1 under the
    /// new mode.
    /// </summary>
    private void TrocarAba(int modo)
    {
        _credMode = modo;
        _pagina = 1;
        AtualizarModo();
        Recarregar();
    }


    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Cursor direto na busca ao abrir — essa é a tela de operação do lojista, não pode exigir clique.
        BeginInvoke(new Action(() => { try { _txtBusca.Focus(); } catch { } }));
    }

    /// <summary>Troca o estado da tela conforme a aba ativa — em Créditos não há o que baixar nem "Novo".</summary>
    private void AtualizarModo()
    {
        // Modes 0 and 1 both count as non-credit. Only mode 2 hides settlement, "+ Novo" and XML
        // import.
        bool credito = _credMode == 2; // aba "Créditos de Clientes"
        // Abas de troca só existem em "Contas a Pagar".
        if (_tabPagar != null) EstiloTab(_tabPagar, !credito);
        if (_tabCredito != null) EstiloTab(_tabCredito, credito);
        if (_btnBaixar != null) _btnBaixar.Visible = !credito;
        if (_btnNovo != null) _btnNovo.Visible = !credito;
        if (_miImportar != null) _miImportar.Visible = !credito;
        AtualizarBotaoExtrato();
    }

    /// <summary>
    /// The order of the checks matters. Credit rows are labelled first; then paid and cancelled
    /// titles. Only then does the due date decide between Vencido (red), Vence hoje and A vencer
    /// (green).
    /// </summary>
    private static (string Texto, Color Cor) SituacaoVisual(Titulo t)
    {
        if (t.OrigemTipo == "DEVOLUCAO")
        {
            // Crédito de cliente: situações próprias (aberto/parcial não se aplicam).
            if (t.Status == "PAGO") return ("Usado", UiTheme.Sub);
            if (t.Status == "CANCELADO") return ("Cancelado", UiTheme.Sub);
            return ("Crédito", UiTheme.Acento);
        }
        if (t.Status == "PAGO") return ("Pago", UiTheme.Sub);
        if (t.Status == "CANCELADO") return ("Cancelado", UiTheme.Sub);
        // The due date is text parsed with pt-BR rules. A partly paid title with a valid date
        // therefore shows a date label; only an unparseable date falls back to RotuloStatus.
        if (DateTime.TryParse(t.Vencimento, PtBr, System.Globalization.DateTimeStyles.None, out var venc))
        {
            var hoje = DateTime.Now.Date;
            if (venc.Date < hoje) return ("Vencido", UiTheme.Vermelho);
            if (venc.Date == hoje) return ("Vence hoje", UiTheme.Primaria);
            return ("A vencer", UiTheme.Verde);
        }
        return (RotuloStatus(t.Status), UiTheme.Texto);
    }

    /// <summary>
    /// Any unknown status, including null, is shown as "Aberto".
    /// </summary>
    private static string RotuloStatus(string status) => status switch
    {
        "PAGO" => "Pago",
        "PARCIAL" => "Parcial",
        "CANCELADO" => "Cancelado",
        _ => "Aberto",
    };

    private void EditarSelecionado()
    {
        if (_grid.CurrentRow == null ) return;
        var id = _grid.CurrentRow.Cells["Id"].Value;
        // Convert.ToInt32 turns the cell value into the id passed to the host.
        if (id != null) AbrirEdicao?.Invoke(Convert.ToInt32(id));
    }

    /// <summary>Importa a nota (XML/NF-e) e lança o(s) título(s) a pagar do fornecedor — sem mexer em estoque.
    /// Usa o mesmo leitor do módulo Fiscal.</summary>
    private void ImportarXml()
    {
        using var dlg = new OpenFileDialog { Filter = "XML de NF-e (*.xml)|*.xml|Todos (*.*)|*.*", Title = "Importar XML — Conta a Pagar" };
        // Cancelling the file dialog ends the import with nothing created.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        QuaviVex.Core.Fiscal.NfeImportada nota;
        // Any read error is shown with its message and stops the import.
        try { nota = QuaviVex.Core.Fiscal.ImportadorNfe.Ler(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível ler o XML:\n\n" + ex.Message, "Importar XML", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // A blank company name becomes "(sem fornecedor)" so the description and person are never
        // empty.
        string fornecedor = string.IsNullOrWhiteSpace(nota.Emitente.RazaoSocial) ? "(sem fornecedor)" : nota.Emitente.RazaoSocial;
        string documento = nota.Emitente.CpfCnpj;
        // Keeps only the text before the first space, dropping any time part. If that is empty,
        // today's date in dd/MM/yyyy is used.
        string emissao = (nota.Emissao ?? "").Split(' ')[0];
        if (string.IsNullOrWhiteSpace(emissao)) emissao = DateTime.Now.ToString("dd/MM/yyyy");
        // Uses "NF <number> - <supplier>" when the note has a number, otherwise "NF-e <supplier>".
        string descBase = string.IsNullOrWhiteSpace(nota.Numero) ? "NF-e " + fornecedor : "NF " + nota.Numero + " - " + fornecedor;

        // Parcelas da fatura; se o XML não trouxer fatura, cria um título único pelo valor da nota.
        var dups = nota.Duplicatas.Where(d => d.Valor > 0).ToList();
        var titulos = new List<Titulo>();
        if (dups.Count > 0)
        {
            // n numbers the instalments. With three duplicates, the descriptions end in (1/3),
            // (2/3) and (3/3); a single duplicate gets no suffix. A blank due date falls back to
            // the issue date.
            int n = 1;
            foreach (var d in dups)
                titulos.Add(new Titulo
                {
                    Tipo = "PAGAR", PessoaNome = fornecedor, Documento = documento,
                    Descricao = dups.Count > 1 ? $"{descBase} ({n}/{dups.Count})" : descBase,
                    Parcela = n++, Emissao = emissao, Vencimento = string.IsNullOrWhiteSpace(d.Vencimento) ? emissao : d.Vencimento,
                    Valor = d.Valor, OrigemTipo = "XML", Status = "ABERTO",
                });
        }
        else
        {
            // Without duplicates, the note total is used, or else the sum of the item totals. If
            // both are zero or less, the import stops.
            decimal total = nota.Totais.ValorNota > 0 ? nota.Totais.ValorNota : nota.Itens.Sum(i => i.ValorTotal);
            if (total <= 0) { MessageBox.Show(this, "Não identifiquei o valor da nota no XML.", "Importar XML", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            titulos.Add(new Titulo
            {
                Tipo = "PAGAR", PessoaNome = fornecedor, Documento = documento, Descricao = descBase,
                Parcela = 1, Emissao = emissao, Vencimento = emissao, Valor = total, OrigemTipo = "XML", Status = "ABERTO",
            });
        }

        // The confirmation shows the count and the summed value before anything is written.
        decimal soma = titulos.Sum(t => t.Valor);
        string aviso = $"Fornecedor: {fornecedor}\nNota: {nota.Numero}\nTítulos a criar: {titulos.Count}\nTotal: R$ {soma.ToString("N2", PtBr)}\n\n"
            + "Isto cria apenas a conta a pagar — NÃO movimenta estoque nem cria nota de entrada.\n\nConfirmar?";
        if (MessageBox.Show(this, aviso, "Importar XML — Conta a Pagar", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        // Titles are saved one by one with no catch here, so an exception from Salvar stops the
        // loop and propagates.
        foreach (var t in titulos) TituloRepositorio.Salvar(t);
        MessageBox.Show(this, $"{titulos.Count} título(s) a pagar criado(s).", "Importar XML", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _pagina = 1;
        Recarregar();
    }

    private void BaixarSelecionado()
    {
        // Settling requires edit permission on the matching module; the check itself handles the
        // denial.
        if (!Ui.PermUi.PodeEditar(this, _receber ? "Contas a Receber" : "Contas a Pagar")) return;

        // Várias linhas marcadas → baixa em lote (mesmo dia/forma/conta); só uma → fluxo normal com desconto/juros.
        var selecionadas = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        // If no whole row is selected, the current row is used as a one-item selection.
        if (selecionadas.Count == 0 && _grid.CurrentRow != null) selecionadas.Add(_grid.CurrentRow);

        var abertos = new List<Titulo>();
        foreach (var r in selecionadas)
        {
            var idVal = r.Cells["Id"].Value;
            if (idVal == null) continue;
            var t = TituloRepositorio.Obter(Convert.ToInt32(idVal));
            // Each row is reloaded from the repository. Titles that are already PAGO or have no
            // balance are skipped, so a mixed selection settles only the open ones.
            if (t != null && t.Status != "PAGO" && t.Saldo > 0) abertos.Add(t);
        }
        if (abertos.Count == 0) { MessageBox.Show(this, "Selecione um ou mais títulos em aberto.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        if (abertos.Count == 1)
        {
            var t = abertos[0];
            using var dlg = new BaixaDialog(_receber, t.Saldo, t.Vencimento);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The amount that actually moves is Valor - Desconto + Acrescimo; for example, 100 - 5
            // + 2 = 97. A null result means the user cancelled. confirmado tells whether the value
            // was already confirmed there.
            var pagar = PagamentoDinheiro.Perguntar(this, !_receber,
                dlg.Valor - dlg.Desconto + dlg.Acrescimo, dlg.Especie, "Pagamento de \"" + t.Descricao + "\"", out bool confirmado, 0m);
            if (pagar == null) return;
            // The extra confirmation appears only when Perguntar did not confirm, and it shows
            // dlg.Valor.
            if (!confirmado && !ConfirmarBaixa(dlg.Valor, t.PessoaNome)) return;
            try { TituloRepositorio.Baixar(t.Id, dlg.Valor, dlg.Desconto, dlg.Acrescimo, dlg.Data, dlg.Especie, dlg.ContaBancariaId, dlg.Taxa, dlg.Operadora, pagar.Value); }
            catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        else
        {
            // A batch pays each title's full balance, with no discount, increase or fee, on one
            // date, form and account.
            decimal soma = abertos.Sum(x => x.Saldo);
            using var dlg = new BaixaLoteDialog(_receber, abertos.Count, soma);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var pagar = PagamentoDinheiro.Perguntar(this, !_receber, soma, dlg.Especie, $"Pagamento de {abertos.Count} título(s)", out bool confirmado, 0m);
            if (pagar == null) return;
            if (!confirmado && !ConfirmarBaixa(soma, $"{abertos.Count} título(s)")) return;

            var falharam = new List<string>();
            foreach (var t in abertos)
            {
                // Each title is settled in its own try block, so one failure does not stop the
                // rest. Only the first line of each error is kept for the summary.
                try { TituloRepositorio.Baixar(t.Id, t.Saldo, 0, 0, dlg.Data, dlg.Especie, dlg.ContaBancariaId, 0, "", pagar.Value); }
                catch (InvalidOperationException ex) { falharam.Add(t.Descricao + ": " + ex.Message.Split('\n')[0]); }
            }
            if (falharam.Count > 0)
                MessageBox.Show(this, "Não foi possível baixar:\n• " + string.Join("\n• ", falharam), "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Reached only after a settlement attempt; every cancel above returns without reloading.
        Recarregar();
    }

    /// <summary>Reconfirma o VALOR na hora de baixar — letra miúda errada aqui vira caixa errado.</summary>
    private bool ConfirmarBaixa(decimal valor, string quem)
    {
        string acao = _receber ? "o RECEBIMENTO" : "o PAGAMENTO";
        string msg = "Confirmar " + acao + " de R$ " + valor.ToString("N2", PtBr) +
                     (string.IsNullOrWhiteSpace(quem) ? "" : "\n" + quem) + "?";
        // Button2 (No) is the default, so pressing Enter does not confirm by accident.
        return MessageBox.Show(this, msg, "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>Estorna a baixa do título selecionado: volta o saldo e remove o lançamento no caixa.</summary>
    private void EstornarSelecionado()
    {
        // Acts only on the current row, even when several rows are selected.
        var idVal = _grid.CurrentRow?.Cells["Id"].Value;
        if (idVal == null) return;
        // Estornar a baixa de um RECEBIMENTO é morder no caixa do Boxeamento — admin pelo cadastro de título,
        // ou "Estorna Recebimento" pelo próprio Boxeamento (fluxo do estorno de venda).
        if (!Permissoes.Editar(_receber ? "Contas a Receber" : "Contas a Pagar")
            && !(_receber && Permissoes.Pdv("Estorna Recebimento")))
        { MessageBox.Show(this, "Você não tem permissão para estornar a baixa deste título.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        int id = Convert.ToInt32(idVal);
        var t = TituloRepositorio.Obter(id);
        if (t == null) return;
        if (t.ValorPago <= 0) { MessageBox.Show(this, "Este título não tem baixa para estornar.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // CaixaSessaoRepositorio.AvisoCaixaFechado appends its own text for this id to the
        // warning.
        if (MessageBox.Show(this, "Estornar a baixa deste título?\n\nO valor volta a ficar em aberto e o lançamento no caixa será removido."
            + CaixaSessaoRepositorio.AvisoCaixaFechado(new[] { id }), "Estornar Baixa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        TituloRepositorio.EstornarBaixa(id);
        Recarregar();
    }

    /// <summary>Troca a forma de pagamento/conta de uma baixa já feita — desfaz o lançamento antigo
    /// da carteira de origem e cria na de destino.</summary>
    private void CorrigirPagamentoSelecionado()
    {
        var idVal = _grid.CurrentRow?.Cells["Id"].Value;
        if (idVal == null) return;
        // Corrigir a forma/conta de um RECEBIMENTO mexe no caixa — fica restrito ao admin
        // (ou a quem tem "Estorna Recebimento" no PDV, que opera essa mesma tela pelo Boxeamento).
        if (!Permissoes.Editar(_receber ? "Contas a Receber" : "Contas a Pagar")
            && !(_receber && Permissoes.Pdv("Estorna Recebimento")))
        { MessageBox.Show(this, "Você não tem permissão para corrigir o pagamento deste título.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        int id = Convert.ToInt32(idVal);
        var t = TituloRepositorio.Obter(id);
        if (t == null) return;
        if (t.ValorPago <= 0) { MessageBox.Show(this, "Este título ainda não foi pago — use o botão de baixar.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // The dialog opens prefilled with the paid value, the form, the discount and the increase
        // of the existing settlement.
        decimal valorAtual = t.ValorPago;
        using var dlg = new BaixaDialog(_receber, valorAtual, t.Vencimento, t.Especie, true,
                                        t.Desconto, t.Acrescimo);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // If the title's cash session is closed, no cash question is asked and false is passed.
        // Otherwise dispAntigo is the cash the old settlement moved: paid 100, discount 5,
        // increase 2 gives 97, or 0 if the old form was not cash.
        bool? pagar = false;
        if (!CaixaSessaoRepositorio.TituloEmCaixaFechado(id))
        {
            var dispAntigo = TituloRepositorio.EhDinheiro(t.Especie) ? t.ValorPago - t.Desconto + t.Acrescimo : 0;
            pagar = PagamentoDinheiro.Perguntar(this, !_receber,
                dlg.Valor - dlg.Desconto + dlg.Acrescimo, dlg.Especie, "Pagamento de \"" + t.Descricao + "\"",
                out _, dispAntigo);
            if (pagar == null) return;
        }
        try { TituloRepositorio.CorrigirPagamento(id, dlg.Valor, dlg.Desconto, dlg.Acrescimo, dlg.Data, dlg.Especie, dlg.ContaBancariaId, dlg.Taxa, dlg.Operadora, pagar.Value); }
        catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Reloads before the success message so the grid already shows the corrected values.
        Recarregar();
        MessageBox.Show(this, "Pagamento corrigido. O lançamento antigo foi desfeito e refeito na forma/conta escolhidas.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Used for "N2" amounts (1234.5 becomes "1.234,50") and for parsing due dates.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Read-only text column; FillWeight sets its share of the width under Fill autosize.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
    };

    /// <summary>
    /// Same as Coluna, with right-aligned cells for the money columns.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
    };
}

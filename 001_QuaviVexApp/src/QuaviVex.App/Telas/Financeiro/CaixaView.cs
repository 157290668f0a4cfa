/*
 * Shows cash-register movements in a WinForms user control, in one of three modes: the open
 * session, a session picked from the history, or loose movements that belong to no session. The
 * constructor builds the screen in bands (header, session bar, summary cards, search box, grid and
 * footer). It then selects the open session, or else the first session from Listar(1), or else
 * loose mode, and calls Recarregar. Recarregar is the single refresh path: it re-reads the data,
 * filters it by the search term and rebuilds the grid, labels, cards and button states only when a
 * signature string changes. An 8-second timer repeats this while the view is visible. Every action
 * checks permissions, shows a dialog, calls the repositories and finally calls Recarregar.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Fluxo de Caixa: barra da sessão (aberta, histórico ou avulsos), cards de resumo
/// e a grade de lançamentos da sessão escolhida.</summary>
public sealed class CaixaView : UserControl
{
    private const string Modulo = "Caixa";
    /// <summary>
    /// Every money value is formatted with "N2" in this culture, so 1234.5m is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly Label _lblEstado, _lblSessao, _lblInfo;
    private readonly Button _btnCaixaAberto, _btnHistorico, _btnAvulsos;
    private readonly TextBox _txtBusca;
    private readonly FlowLayoutPanel _cards;
    private readonly DataGridView _grid;
    private readonly Button _btnAbrir, _btnFechar, _btnSuprimento, _btnSangria, _btnDetalhe;
    /// <summary>
    /// These fields are assigned in the constructor through Item before the first Recarregar call,
    /// because AtualizarBotoes reads them on every refresh.
    /// </summary>
    private ToolStripMenuItem _miEntrada = null!, _miSaida = null!, _miEspecies = null!, _miExcluir = null!, _miImprimir = null!, _miEstornarSS = null!;

    // movimentos da última grade carregada (alinhada à grade) — usada por Espécies/Excluir/Estornar.
    private IReadOnlyList<MovimentoCaixa> _movsAtuais = new List<MovimentoCaixa>();

    // um timer re-lê o caixa e os movimentos a cada poucos segundos pra o caixa aberto
    // refletir na tela; a assinatura evita reconstruir a grade (perde a seleção) à toa.
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 8_000 };
    /// <summary>
    /// A real signature always contains "|" separators, so the empty initial value forces the first
    /// Recarregar to build everything.
    /// </summary>
    private string _assinaturaAnterior = "";

    /// <summary>
    /// Read this field only through SessaoSelecionada. When _avulsos is true, this field is ignored
    /// even if it is not null.
    /// </summary>
    private CaixaSessao? _sessao;     // sessão escolhida; null = avulsos
    private bool _avulsos;
    /// <summary>
    /// This is cached by each Recarregar. It controls whether "Abrir Caixa" is visible and whether
    /// "Caixa aberto" is enabled, no matter which session is being viewed.
    /// </summary>
    private bool _haCaixaAberto;

    public CaixaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // --- cabeçalho ---
        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧮", Modulo));

        // --- barra de estado da sessão ---
        var barraSessao = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 6) };
        _lblEstado = new Label
        {
            AutoSize = false,
            Size = new System.Drawing.Size(96, 26),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font("Segoe UI Semibold", 9f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            Location = new System.Drawing.Point(24, 20),
        };
        _lblSessao = new Label { AutoSize = false, Size = new System.Drawing.Size(560, 22), Location = new System.Drawing.Point(232, 12), Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = System.Drawing.Color.Transparent };
        _lblInfo = new Label { AutoSize = false, Size = new System.Drawing.Size(560, 20), Location = new System.Drawing.Point(232, 34), Font = UiTheme.Base, ForeColor = UiTheme.Sub, BackColor = System.Drawing.Color.Transparent };

        // navegação das sessões: "Caixa aberto" / "Histórico…" / "Avulsos"
        var navBotoes = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, AutoSize = true, BackColor = UiTheme.Fundo, Padding = new Padding(0, 8, 0, 0) };
        _btnCaixaAberto = UiTheme.BotaoSecundario("Caixa aberto"); _btnHistorico = UiTheme.BotaoSecundario("Histórico…"); _btnAvulsos = UiTheme.BotaoSecundario("Avulsos");
        // The panel flows right to left, so the first button added sits on the right. Left to
        // right, the user sees "Caixa aberto", "Histórico…", "Avulsos".
        foreach (var b in new[] { _btnAvulsos, _btnHistorico, _btnCaixaAberto })
        {
            b.Height = 38; b.Margin = new Padding(6, 0, 0, 0);
            navBotoes.Controls.Add(b);
        }
        _btnCaixaAberto.Click += (_, _) => IrParaCaixaAberto();
        _btnHistorico.Click += (_, _) => AbrirHistorico();
        // Clearing _sessao together with setting _avulsos makes Recarregar query Movimentos(0) and
        // skip the PIX query.
        _btnAvulsos.Click += (_, _) => { _avulsos = true; _sessao = null; Recarregar(); };

        barraSessao.Controls.Add(_lblSessao);
        barraSessao.Controls.Add(_lblInfo);
        barraSessao.Controls.Add(_lblEstado);
        barraSessao.Controls.Add(navBotoes);
        // as labels são AutoEllipsis; a largura delas vai até o lado do bloco de navegação.
        void AjustarAreaSessao()
        {
            // Before layout, navBotoes.Left is still 0, so the fallback is the bar width minus its
            // right padding. Example: with navBotoes at x=640, w = max(120, 640 − 232 − 12) = 396.
            int alvo = navBotoes.Left > 0 ? navBotoes.Left : barraSessao.ClientSize.Width - 24;
            int w = Math.Max(120, alvo - _lblSessao.Left - 12);
            _lblSessao.Width = w;
            _lblInfo.Width = w;
        }
        _lblSessao.AutoEllipsis = _lblInfo.AutoEllipsis = true;
        barraSessao.SizeChanged += (_, _) => AjustarAreaSessao();
        // This also runs when the handle is created, so the labels get their width on first
        // display and not only after a resize.
        barraSessao.HandleCreated += (_, _) => AjustarAreaSessao();

        // --- cards de resumo ---
        var conteudo = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 6) };
        _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent, WrapContents = false, AutoScroll = true, Padding = new Padding(0) };
        conteudo.Controls.Add(_cards);

        // --- card de busca ---
        var card = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        var cardLinha = new PainelArredondado
        {
            Dock = DockStyle.Fill, Raio = 10, CorBorda = UiTheme.Borda, BackColor = System.Drawing.Color.White,
            Padding = new Padding(14, 0, 8, 0),
        };
        _txtBusca = new TextBox { Dock = DockStyle.Fill, Font = new System.Drawing.Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.None, PlaceholderText = "Pesquisar lançamentos (descrição, origem)...   [Enter busca · ↓ vai para a lista]" };
        var cardLinhaCaixa = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new Padding(0, 12, 0, 0) };
        cardLinhaCaixa.Controls.Add(_txtBusca);
        cardLinha.Controls.Add(cardLinhaCaixa);
        card.Controls.Add(cardLinha);
        _txtBusca.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter key from reaching the TextBox. The Down arrow moves
            // focus to the grid only when there are rows to land on.
            if (e.KeyCode == Keys.Enter) { Recarregar(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; }
        };

        // --- grade de lançamentos ---
        var gridArea = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        // The grid and the cards are rebuilt on refresh, so double buffering reduces flicker.
        DoubleBuffer(_grid); DoubleBuffer(_cards);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // These hidden columns carry the keys that AtualizarBotoes, MovimentoSelecionado and
        // ExcluirSelecionado read from the current row.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "TituloId", Visible = false });
        _grid.Columns.Add(Coluna("Data", "Data", 16));
        _grid.Columns.Add(Coluna("Tipo", "Tipo", 10));
        _grid.Columns.Add(Coluna("Origem", "Origem", 14));
        _grid.Columns.Add(Coluna("Descricao", "Descrição", 34));
        _grid.Columns.Add(Coluna("Especie", "Espécie", 12));
        _grid.Columns.Add(ColDir("Valor", "Valor", 14));
        // SelectionChanged also fires while Recarregar clears and refills the rows. That is why
        // Recarregar calls AtualizarBotoes again at the end.
        _grid.SelectionChanged += (_, _) => AtualizarBotoes();
        // RowIndex −1 is the header row, so double-clicking the header opens nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalheSelecionado(); };
        gridArea.Controls.Add(_grid);

        // --- rodapé: botões operacionais da sessão aberta ---
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = System.Drawing.Color.White };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAbrir = UiTheme.BotaoPrimario("Abrir Caixa", UiTheme.Acento);
        _btnFechar = UiTheme.BotaoPrimario("Fechar Caixa", UiTheme.Vermelho);
        _btnSuprimento = UiTheme.BotaoSecundario("Suprimento");
        _btnSangria = UiTheme.BotaoSecundario("Sangria");
        _btnDetalhe = UiTheme.BotaoSecundario("Ver detalhes");
        _btnAbrir.Click += (_, _) => AbrirCaixa();
        _btnFechar.Click += (_, _) => FecharCaixa();
        _btnSuprimento.Click += (_, _) => SangriaSuprimento(true);
        _btnSangria.Click += (_, _) => SangriaSuprimento(false);
        _btnDetalhe.Click += (_, _) => VerDetalheSelecionado();

        // The menu items are kept in fields so that AtualizarBotoes can enable or disable them
        // according to the selected session and row.
        var menuCaixa = new ContextMenuStrip { Font = UiTheme.Base }; UiTheme.EstilizarMenu(menuCaixa);
        _miEntrada = Item(menuCaixa, "Entrada manual", "entrada", "➕", (_, _) => Lancar("ENTRADA"));
        _miSaida = Item(menuCaixa, "Saída manual", "saida", "➖", (_, _) => Lancar("SAIDA"));
        menuCaixa.Items.Add(new ToolStripSeparator());
        _miEspecies = Item(menuCaixa, "Por espécie…", "listagem", "💰", (_, _) => AbrirEspecies());
        _miImprimir = Item(menuCaixa, "Imprimir", "imprimir", "🖨️", (_, _) => Imprimir());
        menuCaixa.Items.Add(new ToolStripSeparator());
        _miEstornarSS = Item(menuCaixa, "Estornar sangria/suprimento", "cancelar", "↩️", (_, _) => EstornarSangriaSuprimento());
        _miExcluir = Item(menuCaixa, "Excluir movimento", "cancelar", "🗑️", (_, _) => ExcluirSelecionado());
        var btnMais = UiTheme.BotaoMenu("Opções  ▾", menuCaixa);

        footer.Controls.Add(UiTheme.BarraDireita(_btnAbrir, _btnFechar, _btnSuprimento, _btnSangria, _btnDetalhe, btnMais));

        // WinForms docks the controls added last first. So the footer takes the bottom, the header
        // takes the top, then barraSessao, conteudo and card stack below it, and gridArea fills
        // what is left.
        Controls.Add(gridArea);
        Controls.Add(card);
        Controls.Add(conteudo);
        Controls.Add(barraSessao);
        Controls.Add(header);
        Controls.Add(footer);

        // sessão aberta se houver; senão a mais recente; senão avulsos
        _sessao = CaixaSessaoRepositorio.Aberta() ?? CaixaSessaoRepositorio.Listar(1).FirstOrDefault();
        _avulsos = _sessao is null;
        Recarregar();
    }

    public void SelecionarBusca() { _txtBusca.Focus(); _txtBusca.SelectAll(); }

    // o timer só recarrega se a view está visível e o formulário dela é o ativo.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // seta o foco depois que o WinForms terminar de assentar a visibilidade —
        // do construtor, relayouts posteriores (Docks/Visible) levam o foco embora.
        BeginInvoke(new Action(() => _txtBusca.Focus()));

        // The handler skips the refresh when the view is hidden or when its form is not the active
        // one. This includes while a dialog opened from here is showing, and when ActiveForm is
        // null because the application is not in the foreground.
        _timer.Tick += (_, _) =>
        {
            if (!Visible) return;
            var formPai = FindForm();
            if (formPai is not null && Form.ActiveForm == formPai) Recarregar();
        };
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Becoming visible forces an immediate refresh, which still returns early if nothing
        // changed. The timer only runs while the view is visible.
        if (Visible) { Recarregar(); _timer.Start(); } else _timer.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    private static void DoubleBuffer(Control c)
    {
        // DoubleBuffered is a protected property, so it is set through reflection. Any failure is
        // ignored and only costs the buffering.
        try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(c, true); } catch { }
    }

    // ---------------------------------------------------------------
    // navegação entre sessões
    // ---------------------------------------------------------------

    private void IrParaCaixaAberto()
    {
        var aberta = CaixaSessaoRepositorio.Aberta();
        // If no session is open, the current selection and mode stay as they are.
        if (aberta is null) { Aviso("Não há caixa aberto no momento."); return; }
        _sessao = aberta; _avulsos = false;
        Recarregar();
    }

    private void AbrirHistorico()
    {
        using var dlg = new SeletorCaixaDialog();
        // Cancelling, or confirming without a choice, leaves the view unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Escolhida is null) return;
        _sessao = dlg.Escolhida; _avulsos = false;
        Recarregar();
    }

    // sessão selecionada (null = avulsos).
    private CaixaSessao? SessaoSelecionada() => _avulsos ? null : _sessao;

    // ---------------------------------------------------------------
    // Recarregar(), estado/resumo/botões e as ações de movimento
    // ---------------------------------------------------------------

    private void Recarregar()
    {
        // The selected session is re-read so that a close or a counted value recorded elsewhere
        // shows up. If Obter returns null, the old object is kept.
        if (!_avulsos && _sessao is not null) _sessao = CaixaSessaoRepositorio.Obter(_sessao.Id) ?? _sessao;
        _haCaixaAberto = CaixaSessaoRepositorio.Aberta() is not null;

        var sessao = SessaoSelecionada();
        // Id 0 stands for loose movements. PIX rows are only appended for a real session.
        int sessaoId = sessao?.Id ?? 0;
        var termo = _txtBusca.Text.Trim();

        var movs = CaixaSessaoRepositorio.Movimentos(sessaoId)
            .Concat(sessaoId > 0 ? CaixaSessaoRepositorio.PixDaSessao(sessaoId) : Enumerable.Empty<MovimentoCaixa>())
            .ToList();

        // The search is done in memory over the rows already loaded. It matches description,
        // origin or species without regard to case, and null fields count as empty text.
        if (termo.Length > 0)
            movs = movs.Where(m => (m.Descricao ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase) || (m.Origem ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase) || (m.Especie ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase)).ToList();

        // This is assigned before the signature check, so _movsAtuais always holds the latest read
        // even when the grid is not rebuilt.
        _movsAtuais = movs;

        // a assinatura cobre o cabeçalho do caixa + o id/tipo/valor de cada movimento
        // exibido (suficiente para detectar inclusão/edição/exclusão); sem mudança, nada é refeito.
        var assinatura = $"{sessaoId}|{sessao?.Status}|{sessao?.ValorFechamento}|{_haCaixaAberto}|{termo}|" +
            string.Join(";", movs.Select(m => $"{m.Id}:{m.Tipo}:{m.Valor}"));
        if (assinatura == _assinaturaAnterior)
        {
            return;
        }
        _assinaturaAnterior = assinatura;

        // preserva a linha selecionada e a posição de rolagem entre recarregamentos —
        // o timer de 8s re-executa Recarregar o tempo todo, e sem isso a tela pulava
        // para o topo a cada refresh enquanto o usuário percorria a lista com o teclado.
        object? selId = _grid.CurrentRow?.Cells["Id"].Value;
        int primeiraVisivel = _grid.FirstDisplayedScrollingRowIndex;

        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var m in movs)
        {
            var entrada = m.Tipo == "ENTRADA";
            // The values must follow the column order: Id, TituloId, Data, Tipo, Origem,
            // Descricao, Especie, Valor. Any type other than "ENTRADA" is shown as "Saída" with a
            // minus sign. Example: an entry of 1234.5 becomes "+ R$ 1.234,50" in green.
            int idx = _grid.Rows.Add(m.Id, m.TituloId, m.Data, entrada ? "Entrada" : "Saída", RotuloOrigem(m.Origem), m.Descricao, m.Especie, (entrada ? "+ R$ " : "− R$ ") + m.Valor.ToString("N2", PtBr));
            _grid.Rows[idx].Cells["Valor"].Style.ForeColor = entrada ? UiTheme.Verde : UiTheme.Vermelho;
        }
        _grid.ResumeLayout();
        RestaurarSelecao(selId, primeiraVisivel);

        // Labels, cards and buttons are updated after the selection is restored, so
        // AtualizarBotoes sees the restored current row.
        AtualizarEstado(sessao);
        AtualizarResumo(sessao, movs);
        AtualizarBotoes();
    }

    private void RestaurarSelecao(object? selId, int primeiraVisivel)
    {
        // With no rows, neither the selection nor the scroll position can be restored.
        if (_grid.Rows.Count == 0) return;
        if (selId is not null)
            foreach (DataGridViewRow row in _grid.Rows)
                if (Equals(row.Cells["Id"].Value, selId)) { _grid.CurrentCell = row.Cells["Data"]; break; }

        // depois de selecionar a linha, para a grade não voltar ao topo.
        try { if (primeiraVisivel >= 0 && primeiraVisivel < _grid.Rows.Count) _grid.FirstDisplayedScrollingRowIndex = primeiraVisivel; }
        catch { }
    }

    /// <summary>
    /// Known codes map to labels and an empty string maps to "—". Any other text is shown as is,
    /// and null falls through to the default arm and returns null, which leaves the cell blank.
    /// </summary>
    public static string RotuloOrigem(string? origem) => origem switch
    {
        "SANGRIA" => "Sangria", "SUPRIMENTO" => "Suprimento", "PIX" => "PIX (banco)", "Manual" => "Manual", "" => "—", _ => origem!,
    };

    /// <summary>
    /// There are three states: null shows AVULSOS, an open session shows the operator and the
    /// opening fund, and a closed session shows the period and the counted value.
    /// </summary>
    private void AtualizarEstado(CaixaSessao? sessao)
    {
        if (sessao is null)
        {
            _lblEstado.Text = "AVULSOS";
            _lblEstado.BackColor = UiTheme.Sub;
            _lblSessao.Text = "Lançamentos avulsos";
            _lblInfo.Text = "Movimentos fora de uma sessão de caixa.";
            return;
        }
        _lblSessao.Text = $"Sessão nº {sessao.Id}  ·  Caixa {sessao.Estacao}";
        if (sessao.Aberta)
        {
            _lblEstado.Text = "ABERTO";
            _lblEstado.BackColor = UiTheme.Verde;
            _lblInfo.Text = $"Operador: {(string.IsNullOrWhiteSpace(sessao.Operador) ? "—" : sessao.Operador)}   ·   Abertura: {sessao.AbertoEm}   ·   Fundo: R$ {sessao.ValorAbertura.ToString("N2", PtBr)}";
        }
        else
        {
            _lblEstado.Text = "FECHADO";
            _lblEstado.BackColor = UiTheme.Vermelho;
            _lblInfo.Text = $"{sessao.AbertoEm} → {sessao.FechadoEm}   ·   Operador: {(string.IsNullOrWhiteSpace(sessao.Operador) ? "—" : sessao.Operador)}   ·   Contado: R$ {sessao.ValorFechamento.ToString("N2", PtBr)}";
        }
    }

    private void AtualizarResumo(CaixaSessao? sessao, IReadOnlyList<MovimentoCaixa> movs)
    {
        // Cards with a zero value are skipped, so only the parts that had movement appear. The
        // balance cards are always added.
        void AddSe(string titulo, decimal valor, System.Drawing.Color cor) { if (valor != 0) _cards.Controls.Add(Card(titulo, valor, cor)); }

        _cards.SuspendLayout();
        _cards.Controls.Clear();
        // In loose mode the totals are computed from the filtered list, so they follow the search
        // term. Movements of any type other than ENTRADA or SAIDA count in neither total.
        if (sessao is null)
        {
            // avulsos: sem conceito de saldo/abertura/fechamento — só os movimentos avulsos
            decimal ent = movs.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Valor), sai = movs.Where(m => m.Tipo == "SAIDA").Sum(m => m.Valor);
            _cards.Controls.Add(Card("Entradas", ent, UiTheme.Verde));
            _cards.Controls.Add(Card("Saídas", sai, UiTheme.Vermelho));
            // Example: entries of 500 and exits of 650 give a balance of −150,00 shown in red.
            _cards.Controls.Add(Card("Saldo", ent - sai, ent - sai >= 0 ? UiTheme.Verde : UiTheme.Vermelho, true));
            _cards.ResumeLayout();
            return;
        }

        // In session mode the totals come from Resumo for the whole session, so they ignore the
        // search term.
        var r = CaixaSessaoRepositorio.Resumo(sessao.Id);
        AddSe("Abertura (troco)", r.Abertura, UiTheme.Texto);
        AddSe("Suprimentos", r.Suprimentos, UiTheme.Verde);
        AddSe("Recebido em dinheiro", r.RecebidoDinheiro, UiTheme.Verde);
        AddSe("Cartão", r.RecebidoOutras, UiTheme.Verde);
        AddSe("PIX", r.RecebidoPixBanco, UiTheme.Verde);
        AddSe("Sangrias", r.Sangrias, UiTheme.Vermelho);
        AddSe("Saídas em dinheiro", r.SaidasDinheiro, UiTheme.Vermelho);
        _cards.Controls.Add(Card("Saldo esperado na gaveta", r.SaldoEsperado, UiTheme.Primaria, true));
        if (!sessao.Aberta)
        {
            // The difference is the counted value minus the expected value. Example: counted 980
            // with an expected 1000 gives −20,00 in red. This card only appears for closed
            // sessions.
            var diff = sessao.ValorFechamento - r.SaldoEsperado;
            _cards.Controls.Add(Card("Diferença", diff, diff == 0 ? UiTheme.Verde : UiTheme.Vermelho, true));
        }
        _cards.ResumeLayout();
    }

    // detalhamento por espécie num diálogo — agrupa a lista atual pelo campo que ela já traz.
    private void AbrirEspecies()
    {
        // This uses _movsAtuais, so the breakdown covers only the rows that pass the current
        // search.
        if (_movsAtuais.Count == 0) { Aviso("Não há movimentos para detalhar por espécie."); return; }
        using var dlg = new EspeciesCaixaDialog(_movsAtuais, _lblSessao.Text);
        dlg.ShowDialog(this);
    }

    private static Control Card(string titulo, decimal valor, System.Drawing.Color cor, bool forte = false)
    {
        // "Forte" cards get a tinted background, the primary border color and a larger font for
        // the value.
        var p = new PainelArredondado
        {
            Size = new System.Drawing.Size(148, 74), Margin = new Padding(0, 0, 10, 0),
            Raio = 12, BackColor = forte ? System.Drawing.Color.FromArgb(238, 242, 255) : System.Drawing.Color.White,
            CorBorda = forte ? UiTheme.Primaria : UiTheme.Borda,
            Controls =
            {
                new Label { Text = titulo, AutoSize = false, Size = new System.Drawing.Size(128, 18), Location = new System.Drawing.Point(12, 12), ForeColor = UiTheme.Sub, Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, System.Drawing.FontStyle.Bold), BackColor = System.Drawing.Color.Transparent },
                new Label { Text = "R$ " + valor.ToString("N2", PtBr), AutoSize = false, Size = new System.Drawing.Size(128, 26), Location = new System.Drawing.Point(12, 36), ForeColor = cor, Font = new System.Drawing.Font("Segoe UI", forte ? 14.0f : 12.5f, System.Drawing.FontStyle.Bold), BackColor = System.Drawing.Color.Transparent },
            },
        };
        return p;
    }

    private void AtualizarBotoes()
    {
        var s = SessaoSelecionada();
        bool aberta = s?.Aberta == true;
        _btnAbrir.Visible = !_haCaixaAberto;     // abrir caixa só quando não há nenhum aberto
        _btnFechar.Visible = aberta;
        _btnFechar.Enabled = aberta;
        _btnCaixaAberto.Enabled = _haCaixaAberto;
        _btnSangria.Enabled = aberta;
        _btnSuprimento.Enabled = aberta;
        _miEntrada.Enabled = aberta;
        _miSaida.Enabled = aberta;
        _miEspecies.Enabled = _movsAtuais.Count > 0;
        _miImprimir.Enabled = s is not null;
        // lançamentos de títulos (TituloId > 0) são espelho dos títulos e não podem ser
        // removidos daqui
        bool editavel = _grid.CurrentRow?.Cells["Id"].Value is not null
            && Convert.ToInt32(_grid.CurrentRow.Cells["TituloId"].Value ?? 0) == 0;
        // sangria/suprimento não se exclui: só se estorna, e só com o caixa aberto.
        var movSel = MovimentoSelecionado();
        bool sangriaOuSuprimento = movSel?.Origem is "SANGRIA" or "SUPRIMENTO";
        // Excluding and reversing are mutually exclusive for a selected row, and both require the
        // selected session to be open.
        _miExcluir.Enabled = aberta && editavel && !sangriaOuSuprimento;
        _miEstornarSS.Enabled = aberta && sangriaOuSuprimento;
        _btnDetalhe.Enabled = _grid.CurrentRow?.Cells["Id"].Value is not null;
    }

    private void VerDetalheSelecionado()
    {
        var mov = MovimentoSelecionado();
        if (mov is null) return;
        using var dlg = new CaixaMovimentoDetalheDialog(mov);
        dlg.ShowDialog(FindForm());
    }

    private MovimentoCaixa? MovimentoSelecionado()
    {
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        // Returns null when nothing is selected or when the Id is not in _movsAtuais.
        return id is null ? null : _movsAtuais.FirstOrDefault(m => m.Id == Convert.ToInt32(id));
    }

    private void EstornarSangriaSuprimento()
    {
        var mov = MovimentoSelecionado();
        // The origin is checked again here rather than relying on the menu's enabled state.
        if (mov is null || mov.Origem is not ("SANGRIA" or "SUPRIMENTO")) return;
        // Either edit permission on this module or the PDV permission "Estorna Recebimento" is
        // enough.
        if (!Permissoes.Editar(Modulo) && !Permissoes.Pdv("Estorna Recebimento"))
        {
            MessageBox.Show(this, "Estornar sangria/suprimento exige permissão de supervisor (\"Estorna Recebimento\").", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var rotulo = mov.Origem == "SANGRIA" ? "sangria" : "suprimento";
        // Button2 makes "No" the default answer, so pressing Enter does not reverse the movement.
        if (MessageBox.Show(this, $"Estornar esta {rotulo} de R$ {mov.Valor.ToString("N2", PtBr)}?\n\nO valor volta ao saldo do caixa.", "Estornar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var (ok, erro) = CaixaSessaoRepositorio.EstornarMovimento(mov.Id);
        // On failure the repository's message is shown and the screen is not refreshed.
        if (!ok) { Aviso(erro!); return; }
        Recarregar();
    }

    private void AbrirCaixa()
    {
        if (!App.Ui.PermUi.PodeInserir(this, Modulo)) return;
        // This re-reads the repository rather than trusting the cached _haCaixaAberto, because
        // another station may have opened a session since the last refresh.
        if (CaixaSessaoRepositorio.Aberta() is not null) { Aviso("Já existe um caixa aberto."); return; }
        CaixaSessao? sessao = null;
        // When AberturaConferida.Abrir returns null, the opening dialog is shown again. Cancelling
        // it leaves the method without changes. A blank operator falls back to Sessao.Usuario.
        while (sessao is null)
        {
            using var dlg = new AbrirCaixaDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            sessao = AberturaConferida.Abrir(
                this,
                string.IsNullOrWhiteSpace(dlg.Operador) ? Sessao.Usuario : dlg.Operador,
                dlg.Valor);
        }
        _sessao = sessao;
        _avulsos = false;
        Recarregar();
    }

    private void FecharCaixa()
    {
        var s = SessaoSelecionada();
        if (s is null || !s.Aberta) return;
        if (!App.Ui.PermUi.PodeEditar(this, Modulo)) return;
        var resumo = CaixaSessaoRepositorio.Resumo(s.Id);
        using var dlg = new FechamentoCaixaDialog(resumo, s);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // FechamentoZ closes the session and prints with the session and summary re-read after the
        // close. The other outcome prints a check ("Conferência") using the summary taken before
        // the dialog, without closing and without a refresh.
        if (dlg.Acao == FechamentoCaixaDialog.Resultado.FechamentoZ)
        {
            CaixaSessaoRepositorio.Fechar(s.Id, dlg.ValorContado, dlg.Observacao);
            App.Ui.CupomNfcePrinter.ImprimirFechamento(
                CaixaSessaoRepositorio.Obter(s.Id) ?? s,
                CaixaSessaoRepositorio.Resumo(s.Id),
                dlg.ValorContado,
                fechamento: true,
                incluirCabecalhoNfce: true,
                exibirPerguntasModelo: false,
                movimentosComPix: CaixaSessaoRepositorio.MovimentosComPix(s.Id),
                tituloFallback: "Fechamento de Caixa");
            Recarregar();
        }
        else
        {
            App.Ui.CupomNfcePrinter.ImprimirFechamento(
                s,
                resumo,
                dlg.ValorContado,
                fechamento: false,
                incluirCabecalhoNfce: true,
                exibirPerguntasModelo: false,
                movimentosComPix: CaixaSessaoRepositorio.MovimentosComPix(s.Id),
                tituloFallback: "Conferência de Caixa");
        }
    }

    private void SangriaSuprimento(bool entrada)
    {
        // Only an open, selected session accepts supplies or withdrawals. With entrada true this
        // records a supply, otherwise a withdrawal.
        var s = SessaoSelecionada();
        if (s is null || !s.Aberta) return;
        if (!App.Ui.PermUi.PodeEditar(this, Modulo)) return;
        var titulo = entrada ? "Suprimento (reforço de caixa)" : "Sangria (retirada de caixa)";
        using var dlg = new MovimentoCaixaDialog(entrada ? "ENTRADA" : "SAIDA", titulo);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            if (entrada) CaixaSessaoRepositorio.Suprimento(s.Id, dlg.Valor, dlg.Especie, dlg.Descricao);
            else CaixaSessaoRepositorio.Sangria(s.Id, dlg.Valor, dlg.Especie, dlg.Descricao);
        }
        catch (InvalidOperationException ex) { Aviso(ex.Message); return; }
        Recarregar();
    }

    private void Lancar(string tipo)
    {
        var s = SessaoSelecionada();
        // Manual movements are tied to the selected open session and saved with Origem "Manual".
        // Because they carry no TituloId, they can be excluded later.
        if (s is null || !s.Aberta) { Aviso("Abra um caixa para lançar entradas/saídas."); return; }
        if (!App.Ui.PermUi.PodeInserir(this, Modulo)) return;
        using var dlg = new MovimentoCaixaDialog(tipo, null);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        CaixaRepositorio.Registrar(new MovimentoCaixa
        {
            Data = dlg.Data, Tipo = tipo, Descricao = dlg.Descricao, Origem = "Manual",
            Valor = dlg.Valor, Especie = dlg.Especie, SessaoId = s.Id,
        });
        Recarregar();
    }

    private void ExcluirSelecionado()
    {
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        if (id is null) return;
        // TituloId is re-checked here, and the permission check runs before the confirmation, so
        // the user is only asked once the action is allowed.
        if (Convert.ToInt32(_grid.CurrentRow!.Cells["TituloId"].Value ?? 0) != 0) { Aviso("Este movimento veio de uma venda/baixa e não pode ser excluído aqui."); return; }
        if (!App.Ui.PermUi.PodeExcluir(this, Modulo)) return;
        if (MessageBox.Show(this, "Excluir este lançamento?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try { CaixaRepositorio.Excluir(Convert.ToInt32(id)); }
        catch (InvalidOperationException ex) { Aviso(ex.Message); }
        // The refresh runs even when the exclusion fails, so the grid reflects whatever the
        // repository now holds.
        Recarregar();
    }

    private void Imprimir()
    {
        var s = SessaoSelecionada();
        if (s is null) return;
        var resumo = CaixaSessaoRepositorio.Resumo(s.Id);
        // An open session prints as a report with a counted value of 0. A closed session prints as
        // a closing with its stored counted value.
        App.Ui.CupomNfcePrinter.ImprimirFechamento(
            s,
            resumo,
            s.Aberta ? 0 : s.ValorFechamento,
            fechamento: !s.Aberta,
            incluirCabecalhoNfce: true,
            exibirPerguntasModelo: false,
            movimentosComPix: CaixaSessaoRepositorio.MovimentosComPix(s.Id),
            tituloFallback: s.Aberta ? "Relatório de Caixa" : "Fechamento de Caixa");
    }

    private void Aviso(string msg) => MessageBox.Show(this, msg, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };

    /// <summary>
    /// Each item gets its icon from Icones.Obter using the slug, the emoji and size 16. The item is
    /// returned so that AtualizarBotoes can toggle it.
    /// </summary>
    private ToolStripMenuItem Item(ContextMenuStrip menu, string texto, string slug, string emoji, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(texto) { Image = Icones.Obter(slug, emoji, 16) };
        item.Click += onClick;
        menu.Items.Add(item);
        return item;
    }
}

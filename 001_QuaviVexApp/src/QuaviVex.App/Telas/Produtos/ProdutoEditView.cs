/*
 * Edits a single product record in a WinForms control with four tab pages: Geral, Estoque, Fiscal
 * and Outras. The constructor builds the photo header, the button footer and every page first. It
 * then either loads the requested product or resets to new-product defaults, and only after that
 * wires the cross-field behaviours: margin and price, unit mirroring and subgroup reload. The
 * shared `_id` (0 while unsaved) gates stock movements, lots, grade and cloning, and the photo
 * bytes and characteristic lists are carried along until save. Guardar validates, builds a
 * `Produto` from the pt-BR field texts, writes it and its photo and characteristics through the
 * repositories, and raises Salvo.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Telas.Auxiliares;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Abas: 0 Geral, 1 Estoque, 2 Fiscal, 3 Outras (índices de <see cref="_abas"/>).</summary>
public sealed class ProdutoEditView : UserControl
{
    /// <summary>
    /// Holds 0 while the form shows an unsaved product. Carregar sets it, CarregarNovo and
    /// ClonarAtual reset it, and Guardar replaces it with the id returned by
    /// ProdutoRepositorio.Salvar.
    /// </summary>
    private int _id;

    /// <summary>
    /// `_txtCodigo` is made read-only in MontarForm and shows "Novo" while unsaved. Guardar sends
    /// an empty Codigo when `_id` is 0.
    /// </summary>
    private readonly CaixaArredondada _txtCodigo = new(false), _txtBarras = new(false);
    /// <summary>
    /// Checked by default for new products in CarregarNovo and copied into Produto.Ativo on save.
    /// </summary>
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    private readonly CaixaArredondada _txtNome = new(false), _txtDescricao = new(false);
    /// <summary>
    /// Despite the `_txt` prefix these are combos. Grupo and Coleção are filled from categories
    /// plus existing products, and Subgrupo is refilled from the chosen Grupo by
    /// RecarregarSubgrupos.
    /// </summary>
    private readonly ComboArredondado _txtGrupo = new(), _txtSubgrupo = new(), _txtColecao = new(), _cboClassificacao = new();
    private readonly CaixaArredondada _txtPrecoVenda = new(false), _txtPrecoAtacado = new(false),
        _txtCusto = new(false), _txtCustoMedio = new(false), _txtMargem = new(false);
    /// <summary>
    /// All four unit combos share the Unidades list, whose first entry is the empty string. Index 0
    /// therefore means "no unit", and EspelharUnidades and CarregarNovo rely on that.
    /// </summary>
    private readonly ComboArredondado _cboUnSaida = new(), _cboUnEntrada = new(), _cboUnEstoc = new(), _cboUnTrib = new();
    private readonly CaixaArredondada _txtFator = new(false), _txtSaldo = new(false), _txtBloqueado = new(false),
        _txtSaldoIdeal = new(false), _txtValorProducao = new(false);
    /// <summary>
    /// The NCM and CEST combos display "código - descrição". Guardar stores only the code part,
    /// extracted with SoCodigo.
    /// </summary>
    private readonly ComboArredondado _txtCst = new(), _txtClassFiscal = new(), _txtNcm = new(), _txtCest = new(),
        _txtTribEst = new(), _txtTribFed = new(), _txtNatReceita = new();
    private readonly CaixaArredondada _txtCodAjuste = new(false), _txtCodAnp = new(false), _txtRedIbsCbs = new(false),
        _txtUnEmb = new(false),
        _txtQtdEmb = new(false), _txtReferencia = new(false), _txtLocalizacao = new(false), _txtValidade = new(false);
    /// <summary>
    /// Reentrancy guard for the date mask. Assigning `tb.Text` inside TextChanged raises
    /// TextChanged again, and the flag makes that nested call return at once.
    /// </summary>
    private bool _formatandoData;
    private readonly CaixaArredondada _txtInfoBalanca = new(false), _txtObs = new(true);

    // Características (viram filtro na busca de produtos): coluna Produto -> caixa de seleção múltipla.
    private readonly Dictionary<string, CheckedListBox> _caractListas = new();

    // Imposto Seletivo (IS)
    private readonly CheckBox _chIsSujeito = UiTheme.Checkbox("Sujeito ao Imposto Seletivo (IS)");
    /// <summary>
    /// Enabled only while `_chIsSujeito` is checked; see AtualizarIs.
    /// </summary>
    private readonly ComboArredondado _cboCstIs = new();
    /// <summary>
    /// Alíquota IS, parsed with Dec on save. It is reset to "0,00" for new products.
    /// </summary>
    private readonly CaixaArredondada _txtAliqIs = new(false);

    // Características de venda do produto (ligam funções do PDV e da produção)
    private readonly CheckBox _chPesavel = UiTheme.Checkbox("Pesável"),
        _chFracionado = UiTheme.Checkbox("Vende Fracionado"),
        _chComposicao = UiTheme.Checkbox("Composição"),
        _chGrade = UiTheme.Checkbox("Controla Grade"),
        _chFicha = UiTheme.Checkbox("Imprimir Ficha"),
        _chLote = UiTheme.Checkbox("Controla Lote / Validade"),
        _chPrecoPdv = UiTheme.Checkbox("Pedir preço no PDV"),
        _chMadeira = UiTheme.Checkbox("Calcular preço por metro (venda por peça)");
    /// <summary>
    /// Inputs of the piece-price section, parsed with Dec. Only price per metre and length feed the
    /// preview label; width and thickness are stored as typed.
    /// </summary>
    private readonly CaixaArredondada _txtPrecoM3 = new(false), _txtLargura = new(false), _txtEspessura = new(false), _txtComprimento = new(false);
    /// <summary>
    /// Live preview of price per metre × length, rebuilt by AtualizarPreviaMadeira on every
    /// keystroke in the section's inputs.
    /// </summary>
    private readonly Label _lblMadeiraCalc = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 9F) };

    // ── Painel Estoque ──
    private const int HistTamPagina = 50;
    /// <summary>
    /// `_histPagina` is 1-based and always clamped to the valid page range. `_histTotal` is the
    /// movement count from the last CarregarHistorico.
    /// </summary>
    private int _histPagina = 1, _histTotal;
    /// <summary>
    /// Read-only movement history grid. Its columns are added in MontarEstoque, and the order of
    /// the values passed to Rows.Add must match that column order.
    /// </summary>
    private readonly DataGridView _gridHist = new();
    /// <summary>
    /// Nullable because they are created in MontarEstoque rather than in field initialisers, so the
    /// methods that touch them null-check first.
    /// </summary>
    private BotaoArredondado? _btnMovEntrada, _btnMovSaida, _btnMovAjuste, _btnHistAnt, _btnHistProx;
    private Label? _lblHistInfo;

    // ── Foto (sobreposição no canto do cabeçalho) ──
    private readonly PictureBox _picFoto = new();
    /// <summary>
    /// Red "✕" badge overlaid on the photo's top-right corner. It is visible only while a decodable
    /// image is shown.
    /// </summary>
    private readonly Label _badgeRemoverFoto = new();
    /// <summary>
    /// Bytes last passed to AplicarFoto, which Guardar writes via ProdutoFotoRepositorio.Salvar.
    /// The field is set before decoding, so undecodable bytes are kept here even though the
    /// placeholder is shown.
    /// </summary>
    private byte[]? _fotoBytes;

    /// <summary>
    /// Fill panel that receives the tab bar and the page area built by MontarForm.
    /// </summary>
    private readonly Panel _pnl = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
    private readonly ToolTip _tip = new();
    /// <summary>
    /// Filled by CriarBarraAbas in tab order, so index 0 is always Geral. Guardar and ClonarAtual
    /// use that index to jump back to the first page.
    /// </summary>
    private readonly List<(Label Tab, Panel Page, Panel Indicador)> _abas = new();
    /// <summary>
    /// Read once in the constructor, so toggling the tax-reform setting does not affect a view that
    /// is already open. Layout positions in MontarFiscal also depend on it.
    /// </summary>
    private readonly bool _reforma;
    /// <summary>
    /// Every control added by CampoReforma (labels, asterisks, inputs) plus the IS checkbox.
    /// MontarForm hides them all when `_reforma` is false.
    /// </summary>
    private readonly List<Control> _camposReforma = new();
    /// <summary>
    /// Controls of the piece-price section that follow the `_chMadeira` checkbox. The checkbox
    /// itself stays out of this list so it remains visible.
    /// </summary>
    private readonly List<Control> _camposMadeira = new();

    /// <summary>
    /// Raised after a successful save and also after a delete, so the host can refresh.
    /// </summary>
    public event Action? Salvo;
    /// <summary>
    /// Raised by the Listagem button and by Excluir when the product was never saved.
    /// </summary>
    public event Action? Cancelado;

    /// <summary>
    /// A null or non-positive `produtoId` opens a blank new product. Any positive id is loaded,
    /// falling back to a new product if the record is not found.
    /// </summary>
    public ProdutoEditView(int? produtoId)
    {
        // Must be read before MontarForm, because MontarFiscal places the NCM field and sizes the
        // ANP field based on this flag.
        _reforma = ConfiguracaoFiscalRepositorio.Atual().ReformaTributaria;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel
        {
            Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 14, 24, 0),
        };
        header.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "📦", "Cadastro de Produto"));
        // Adds the photo and its badge to the header and hooks header resizing so the photo stays
        // pinned to the right edge.
        ConfigurarFoto(header);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnClonar = UiTheme.BotaoSecundario("Clonar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnVoltar = UiTheme.BotaoSecundario("Listagem");
        // Guardar is also reachable through Ctrl+S; see ProcessCmdKey.
        btnSalvar.Click += (_, _) => Guardar();
        btnClonar.Click += (_, _) => ClonarAtual();
        btnVoltar.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        rodape.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnClonar, btnNovo, btnExcluir, btnVoltar));

        // Must run before Carregar/CarregarNovo. Loading writes into these controls, and
        // CarregarCaracteristicas walks `_caractListas`, which MontarCaracteristicas fills.
        MontarForm();

        // The fill panel is added first. WinForms docks from the last-added control back, so the
        // header and footer claim their edges before `_pnl` takes what is left.
        Controls.Add(_pnl);
        Controls.Add(header);
        Controls.Add(rodape);

        // Runs before ConfigurarInteligencia. Setting the output unit or the group while loading
        // therefore does not trigger unit mirroring or a second subgroup reload on the first load.
        if (produtoId is > 0) Carregar(produtoId.Value); else CarregarNovo();
        // Wired after the initial load. Later loads through the Novo button do fire these
        // handlers, but CarregarNovo resets the other units to index 0 after setting the output
        // unit.
        ConfigurarInteligencia();
    }

    /// <summary>
    /// Catches the shortcut before the focused child control handles the key, so it works from
    /// inside any text box or combo.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+S salva o formulário do produto de qualquer aba.
        if (keyData == (Keys.Control | Keys.S))
        {
            // Guardar still applies its permission check and validations. Returning true marks the
            // key as handled, so it is not passed on.
            Guardar();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Id do produto em edição (0 = novo, ainda não salvo).</summary>
    public int ProdutoId => _id;

    /// <summary>
    /// Event wiring that links fields together. It only reacts on Leave or selection change, never
    /// on every keystroke, except for the combos' own events.
    /// </summary>
    private void ConfigurarInteligencia()
    {
        // Descrição espelha o Nome enquanto estiver vazia
        _txtNome.Campo.Leave += (_, _) =>
        {
            // Copies the trimmed name only while the description is blank or whitespace, so a
            // description the user typed is never overwritten.
            if (string.IsNullOrWhiteSpace(_txtDescricao.Text))
                _txtDescricao.Text = _txtNome.Text.Trim();
        };
        // Margem de Lucro ↔ Preço de Venda
        _txtCusto.Campo.Leave += (_, _) => RecalcularMargem();
        // Custo and Preço de Venda both recompute the margin when focus leaves them. Margem does
        // the opposite and recomputes the price.
        _txtPrecoVenda.Campo.Leave += (_, _) => RecalcularMargem();
        _txtMargem.Campo.Leave += (_, _) => RecalcularPrecoPelaMargem();
        // Unidades de trabalho: ao escolher a unidade de saída, espelha nas demais vazias
        _cboUnSaida.Combo.SelectedIndexChanged += (_, _) => EspelharUnidades();
        // Subgrupo só lista os subgrupos do Grupo selecionado (recarrega ao trocar o grupo)
        _txtGrupo.Combo.SelectedIndexChanged += (_, _) => RecarregarSubgrupos();
        // Also handled on Leave because typing a group name by hand, without picking from the
        // list, does not raise SelectedIndexChanged.
        _txtGrupo.Combo.Leave += (_, _) => RecarregarSubgrupos();
    }

    /// <summary>Recarrega o combo Subgrupo com os subgrupos do Grupo digitado, preservando o valor atual.</summary>
    private void RecarregarSubgrupos()
    {
        // Trimmed group text is the filter; an empty group asks the repository for subgroups with
        // an empty parent.
        var grupo = _txtGrupo.Combo.Text.Trim();
        // The current subgroup text is saved before Items.Clear and written back afterwards.
        // Subgroup text survives a group change even if it no longer appears in the list.
        var atual = _txtSubgrupo.Combo.Text;
        _txtSubgrupo.Items.Clear();
        foreach (var s in ProdutoCategoriaRepositorio.ListarSubgrupos(grupo))
            _txtSubgrupo.Items.Add(s);
        _txtSubgrupo.Combo.Text = atual;
    }

    /// <summary>Adiciona o subgrupo digitado à base, amarrado ao Grupo selecionado.</summary>
    private void AdicionarSubgrupo()
    {
        var grupo = _txtGrupo.Combo.Text.Trim();
        // A subgroup is stored tied to its group, so without a group nothing is saved and the user
        // is told why.
        if (grupo.Length == 0)
        {
            MessageBox.Show(this, "Escolha primeiro o Grupo para cadastrar o subgrupo.", "Subgrupo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var nome = _txtSubgrupo.Combo.Text.Trim();
        // An empty subgroup name just moves focus back to the combo with no message.
        if (nome.Length == 0) { _txtSubgrupo.Combo.Focus(); return; }

        // Stored as type "SUBGRUPO" with the group as parent, so ListarSubgrupos can return it for
        // that group.
        ProdutoCategoriaRepositorio.Adicionar("SUBGRUPO", nome, grupo);
        // Items.Contains uses exact string equality, so a name differing only in case is added to
        // the list again.
        if (!_txtSubgrupo.Items.Contains(nome)) _txtSubgrupo.Items.Add(nome);
        _txtSubgrupo.Combo.Text = nome;
    }

    /// <summary>
    /// Margin is markup over cost. Example: custo 10,00 and venda 15,00 give ((15 − 10) / 10) × 100
    /// = 50,00. When either value is zero or unparsable, the previous margin is left untouched,
    /// which also avoids dividing by zero.
    /// </summary>
    private void RecalcularMargem()
    {
        var custo = Dec(_txtCusto);
        var venda = Dec(_txtPrecoVenda);
        if (custo > 0 && venda > 0)
            _txtMargem.Text = (((venda - custo) / custo) * 100m).ToString("N2", PtBr);
    }

    /// <summary>
    /// Inverse of RecalcularMargem: custo 10,00 with margem 50 gives 10 × 1,5 = 15,00, rounded to
    /// two places. A blank margin is skipped, while an explicit 0 sets price equal to cost and a
    /// negative margin prices below cost.
    /// </summary>
    private void RecalcularPrecoPelaMargem()
    {
        var custo = Dec(_txtCusto);
        var margem = Dec(_txtMargem);
        if (custo > 0 && !string.IsNullOrWhiteSpace(_txtMargem.Text))
            _txtPrecoVenda.Text = Math.Round(custo * (1 + margem / 100m), 2).ToString("N2", PtBr);
    }

    /// <summary>
    /// Copies the chosen output unit into Entrada, Estocagem and Tributária, but only into those
    /// still empty.
    /// </summary>
    private void EspelharUnidades()
    {
        // The empty first entry of Unidades yields "" and returns here, so choosing "no unit"
        // never clears the others.
        var unidade = _cboUnSaida.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(unidade)) return;
        // SelectedIndex −1 (nothing) and 0 (the empty entry) both count as empty.
        foreach (var c in new[] { _cboUnEntrada, _cboUnEstoc, _cboUnTrib })
            if (c.SelectedIndex <= 0) c.SelectedItem = unidade; // só preenche se ainda vazio
    }

    // ════════════════════════════════════════════════════════════════════ LAYOUT

    private void MontarForm()
    {
        // The code is display-only; the shown value comes from the record, or "Novo".
        _txtCodigo.Campo.ReadOnly = true;
        _txtCodigo.BackColor = Color.FromArgb(245, 247, 250);

        // NovaPagina creates hidden pages; SelecionarAba later shows exactly one.
        var pgGeral = NovaPagina();
        var pgEstoque = NovaPagina();
        var pgFiscal = NovaPagina();
        var pgOutras = NovaPagina();

        MontarGeral(pgGeral);
        MontarEstoque(pgEstoque);
        MontarFiscal(pgFiscal);
        MontarOutras(pgOutras);

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(0, 8, 0, 0) };
        area.Controls.Add(pgGeral);
        area.Controls.Add(pgEstoque);
        area.Controls.Add(pgFiscal);
        area.Controls.Add(pgOutras);

        // The tuple order here defines the `_abas` indexes and the left-to-right order of the
        // tabs.
        var abaBar = CriarBarraAbas(("Geral", pgGeral), ("Estoque", pgEstoque), ("Fiscal", pgFiscal), ("Outras", pgOutras));

        // The Fill area is added before the top-docked tab bar so the bar docks first and the
        // pages fill below it.
        _pnl.Controls.Add(area);
        _pnl.Controls.Add(abaBar);

        // Each of these calls queries the repositories to fill the combo lists. This runs once per
        // view, so values added elsewhere later only appear after reopening.
        ConfigurarComboCategoria(_txtGrupo, "GRUPO", nameof(Produto.Grupo));
        ConfigurarComboCategoria(_txtColecao, "COLECAO", nameof(Produto.Colecao));
        // Subgrupo lista os subgrupos do Grupo; o botão + cadastra um novo subgrupo já amarrado ao grupo.
        _txtSubgrupo.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _txtSubgrupo.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _txtSubgrupo.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        ConfigurarComboComDescricao(_txtNcm, nameof(Produto.Ncm), NcmRepositorio.DescricaoDe);
        ConfigurarComboComDescricao(_txtCest, nameof(Produto.Cest), CestRepositorio.DescricaoDe);
        ConfigurarComboTributacao(_txtTribEst, "TributacaoEstadual", "Estadual");
        ConfigurarComboTributacao(_txtTribFed, "TributacaoFederal", "Federal");
        ConfigurarComboLista(_txtNatReceita, nameof(Produto.NaturezaReceita));

        // Hides the reform-only fields. They still exist and their values are still read and saved
        // by Guardar.
        if (!_reforma)
            foreach (var cRef in _camposReforma) cRef.Visible = false;
        // Geral is the page shown first.
        SelecionarAba(pgGeral);
    }

    // ════════════════════════ GERAL ════════════════════════

    private void MontarGeral(Panel p)
    {
        // Each Campo call puts its label at (x, y) and the input 22 px lower, so buttons beside an
        // input use y + 22.
        Campo(p, "Código", _txtCodigo, 24, 18, 150);
        Campo(p, "Código de Barras", _txtBarras, 190, 18, 214);
        // y 40 is 18 + 22, aligning the button with the barcode input beside it.
        p.Controls.Add(BotaoTexto(412, 40, 80, "Gerar", "Gerar um código de barras interno (uso em PDV/etiqueta; na nota sai como SEM GTIN)", GerarCodigoBarras));
        p.Controls.Add(new Label
        {
            Text = "* Campos obrigatórios para emissão de NF-e / NFC-e",
            AutoSize = true, ForeColor = UiTheme.Vermelho, Font = new Font("Segoe UI", 8.5F, FontStyle.Italic),
            Location = new Point(540, 28),
        });
        _chAtivo.Location = new Point(830, 40);
        p.Controls.Add(_chAtivo);

        CampoObrig(p, "Nome", _txtNome, 24, 86, 960);
        Campo(p, "Descrição", _txtDescricao, 24, 154, 960);

        Campo(p, "Grupo", _txtGrupo, 24, 222, 196);
        // x 226 is the group input's x (24) plus its width (196) plus 6; y 244 is 222 + 22.
        p.Controls.Add(BotaoMais(226, 244, "Cadastrar novo grupo", () => AdicionarCategoria(_txtGrupo, "GRUPO")));
        Campo(p, "Subgrupo", _txtSubgrupo, 276, 222, 196);
        p.Controls.Add(BotaoMais(478, 244, "Cadastrar subgrupo do grupo selecionado", AdicionarSubgrupo));
        Campo(p, "Coleção", _txtColecao, 528, 222, 196);
        p.Controls.Add(BotaoMais(730, 244, "Cadastrar nova coleção", () => AdicionarCategoria(_txtColecao, "COLECAO")));
        // Index 0, "Produto", is the default. Guardar compares the selected text with "Serviço" to
        // skip the fiscal warnings.
        _cboClassificacao.Items.AddRange(["Produto", "Serviço", "Matéria-Prima", "Uso e Consumo", "Embalagem"]);
        Campo(p, "Classificação", _cboClassificacao, 786, 222, 174);

        Secao(p, "Valores", 306);
        CampoObrig(p, "Preço de Venda (R$)", _txtPrecoVenda, 24, 340, 224);
        Campo(p, "Preço Atacado/Revenda (R$)", _txtPrecoAtacado, 268, 340, 224);
        Campo(p, "Custo (R$)", _txtCusto, 512, 340, 224);
        Campo(p, "Custo Médio (R$)", _txtCustoMedio, 756, 340, 224);
        Campo(p, "Margem de Lucro (%)", _txtMargem, 24, 408, 224);

        Secao(p, "Unidades", 484);
        AddUnidades(_cboUnSaida);
        AddUnidades(_cboUnEntrada);
        AddUnidades(_cboUnEstoc);
        AddUnidades(_cboUnTrib);
        CampoObrig(p, "Saída", _cboUnSaida, 24, 518, 224);
        Campo(p, "Entrada", _cboUnEntrada, 268, 518, 224);
        Campo(p, "Estocagem", _cboUnEstoc, 512, 518, 224);
        Campo(p, "Tributária", _cboUnTrib, 756, 518, 224);
        Campo(p, "Fator de Conversão", _txtFator, 24, 586, 224);

        // ── Venda por peça (ex.: bobina / rolo de fita) ──
        var secMad = new Panel { Location = new Point(0, 664), Size = new Size(984, 112), BackColor = UiTheme.Fundo };
        p.Controls.Add(secMad);
        _chMadeira.Font = new Font("Segoe UI Semibold", 10F);
        _chMadeira.Location = new Point(24, 0);
        secMad.Controls.Add(_chMadeira);
        // Only visibility depends on the checkbox. The entered values are kept and saved even when
        // the section is hidden.
        _chMadeira.CheckedChanged += (_, _) => AtualizarVisibilidadeMadeira();

        // Records the control count after the checkbox. Every control added below — preview label,
        // labels and inputs — becomes part of `_camposMadeira` through the loop that follows.
        var iniCampos = secMad.Controls.Count;
        _lblMadeiraCalc.Location = new Point(340, 2); _lblMadeiraCalc.ForeColor = UiTheme.Primaria;
        secMad.Controls.Add(_lblMadeiraCalc);
        Campo(secMad, "Preço por metro (R$)", _txtPrecoM3, 24, 34, 180);
        Campo(secMad, "Largura (cm) — opcional", _txtLargura, 212, 34, 150);
        Campo(secMad, "Espessura (cm) — opcional", _txtEspessura, 378, 34, 150);
        Campo(secMad, "Comprimento padrão (m)", _txtComprimento, 544, 34, 190);
        for (var i = iniCampos; i < secMad.Controls.Count; i++) _camposMadeira.Add(secMad.Controls[i]);
        // Each keystroke in any of the four inputs rebuilds the preview text.
        foreach (var c in new[] { _txtPrecoM3, _txtLargura, _txtEspessura, _txtComprimento })
            c.Campo.TextChanged += (_, _) => AtualizarPreviaMadeira();
        // Sets the initial preview text and hides the section until the checkbox is ticked.
        AtualizarPreviaMadeira();
        AtualizarVisibilidadeMadeira();
    }

    /// <summary>
    /// Shows or hides every control after the checkbox in the piece-price section.
    /// </summary>
    private void AtualizarVisibilidadeMadeira()
    {
        foreach (var c in _camposMadeira) c.Visible = _chMadeira.Checked;
    }

    /// <summary>
    /// Piece price = price per metre × standard length, rounded to two places. Example: 12,50 × 2,5
    /// m = 31,25. Only a price ≤ 0 switches to the hint text, so a zero length shows R$ 0,00.
    /// </summary>
    private void AtualizarPreviaMadeira()
    {
        var pm3 = Dec(_txtPrecoM3);
        var comp = Dec(_txtComprimento);
        var parcial = Math.Round(pm3 * comp, 2);
        _lblMadeiraCalc.Text = pm3 > 0 ? $"Preço da peça = R$ {pm3.ToString("N2", PtBr)} × {comp.ToString("0.##", PtBr)} m = R$ {parcial.ToString("N2", PtBr)}" : "Preencha o preço por metro e o comprimento.";
    }

    // ════════════════════════ ESTOQUE ════════════════════════

    private void MontarEstoque(Panel p)
    {
        // Stock page: balance fields, manual movement buttons, paged history, packaging/location,
        // production value and sales options.
        Secao(p, "Estoque", 18);
        // The balance is read-only here. It changes through the movement dialog or the grade
        // dialog, and Guardar reads it from the movement repository rather than from this text.
        _txtSaldo.Campo.ReadOnly = true;
        _txtSaldo.BackColor = Color.FromArgb(245, 247, 250);
        Campo(p, "Saldo Atual", _txtSaldo, 24, 52, 160);
        Campo(p, "Bloqueado", _txtBloqueado, 200, 52, 160);
        Campo(p, "Saldo Ideal", _txtSaldoIdeal, 376, 52, 160);

        // The type codes "E", "S" and "A" are passed to the movement dialog as its initial type.
        // The buttons stay disabled until the product has an id; see AtualizarEstoqueUi.
        _btnMovEntrada = BotaoMov(p, "Entrada", UiTheme.Acento, 560, 74, () => Movimentar("E"));
        _btnMovSaida = BotaoMov(p, "Saída", UiTheme.Vermelho, 688, 74, () => Movimentar("S"));
        _btnMovAjuste = BotaoMov(p, "Ajuste", UiTheme.Primaria, 816, 74, () => Movimentar("A"));

        Secao(p, "Histórico de Movimentações", 124);
        _gridHist.SetBounds(24, 160, 934, 280);
        _gridHist.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        UiTheme.EstilizarGrade(_gridHist);
        _gridHist.ReadOnly = true;
        _gridHist.AllowUserToAddRows = false;
        _gridHist.RowHeadersVisible = false;
        _gridHist.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Column Names are fixed because CarregarHistorico looks up the "Qtd" cell by name.
        // FillWeight values are relative shares of the grid width.
        _gridHist.Columns.Add(ColHist("Data", "Data", 14));
        _gridHist.Columns.Add(ColHist("Tipo", "Tipo", 10));
        _gridHist.Columns.Add(ColHist("Variacao", "Variação", 15));
        _gridHist.Columns.Add(ColHistNum("Qtd", "Qtd.", 11));
        _gridHist.Columns.Add(ColHistNum("Ant", "Saldo ant.", 13));
        _gridHist.Columns.Add(ColHistNum("Novo", "Saldo novo", 13));
        _gridHist.Columns.Add(ColHist("Origem", "Origem", 15));
        _gridHist.Columns.Add(ColHist("Motivo", "Motivo", 26));
        _gridHist.Columns.Add(ColHist("Usuario", "Usuário", 14));
        _gridHist.Columns.Add(ColHist("Documento", "Documento", 16));
        p.Controls.Add(_gridHist);

        // Previous/next pager buttons. MudarPagina clamps the page, and CarregarHistorico enables
        // each button only when a page exists in that direction.
        _btnHistAnt = BotaoPager(p, "◀ Anterior", 24, 448, () => MudarPagina(-1));
        _btnHistProx = BotaoPager(p, "Próxima ▶", 830, 448, () => MudarPagina(1));
        // Shows "Página x de y" plus the movement count, or a no-movements message.
        _lblHistInfo = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = RotuloFonte,
            ForeColor = UiTheme.Sub, Location = new Point(160, 448), Size = new Size(660, 34),
        };
        p.Controls.Add(_lblHistInfo);

        Secao(p, "Embalagem e Localização", 500);
        Campo(p, "Und. Embalagem", _txtUnEmb, 24, 534, 224);
        Campo(p, "Qtd. Embalagem", _txtQtdEmb, 268, 534, 224);
        Campo(p, "Referência", _txtReferencia, 512, 534, 224);
        Campo(p, "Localização", _txtLocalizacao, 756, 534, 224);
        Campo(p, "Validade (data)", _txtValidade, 24, 602, 180);
        _txtValidade.Campo.PlaceholderText = "dd/mm/aaaa";
        // Keeps the box to digits and inserts the slashes as the user types; see
        // AplicarMascaraData.
        AplicarMascaraData(_txtValidade.Campo);
        // Calendar button beside the date box. It opens a popup anchored below the button through
        // AbrirCalendarioValidade.
        var btnCalVal = UiTheme.BotaoSecundario("");
        btnCalVal.MinimumSize = new Size(0, 0);
        btnCalVal.Image = Icones.Obter("calendario", "📅", 20);
        btnCalVal.IconeCentralizado = true; btnCalVal.TabStop = false;
        btnCalVal.SetBounds(210, 624, 40, 42);
        btnCalVal.Click += (_, _) => AbrirCalendarioValidade(btnCalVal);
        _tip.SetToolTip(btnCalVal, "Escolher no calendário");
        p.Controls.Add(btnCalVal);
        // Built by hand instead of with Campo so the label and the box can be hidden together when
        // the product is not a composition.
        var lblVP = UiTheme.RotuloCampo("Pago por unidade produzida (R$)"); lblVP.Location = new Point(268, 602);
        _txtValorProducao.Location = new Point(268, 620); _txtValorProducao.Size = new Size(224, 40);
        _txtValorProducao.Campo.TextAlign = HorizontalAlignment.Right;
        _tip.SetToolTip(_txtValorProducao.Campo, "Quanto o colaborador recebe por cada unidade deste produto que ele montar (entra na Folha de Pagamento → Produção). Deixe 0 para usar o valor padrão do colaborador.");
        p.Controls.Add(lblVP); p.Controls.Add(_txtValorProducao);
        // Shows the production value only for composition products. When shown, the box is placed
        // 18 px below its label.
        void AtualizarVp()
        {
            // Chained assignment: both the label and the box take the checkbox state.
            lblVP.Visible = _txtValorProducao.Visible = _chComposicao.Checked;
            if (_chComposicao.Checked) _txtValorProducao.Location = new Point(lblVP.Left, lblVP.Top + 18);
        }
        _chComposicao.CheckedChanged += (_, _) => AtualizarVp();
        // Applies the initial state; later loads update it through the CheckedChanged handler
        // above.
        AtualizarVp();

        Secao(p, "Opções", 678);
        _chPesavel.Location = new Point(24, 718);
        _chFracionado.Location = new Point(120, 718);
        _chComposicao.Location = new Point(260, 718);
        _chGrade.Location = new Point(380, 718);
        _chFicha.Location = new Point(520, 718);
        _chLote.Location = new Point(650, 718);
        _chPrecoPdv.Location = new Point(820, 718);
        p.Controls.AddRange([_chPesavel, _chFracionado, _chComposicao, _chGrade, _chFicha, _chLote, _chPrecoPdv]);

        // FlowLayoutPanel so the lots button moves next to the grade button when it becomes
        // visible, and the row collapses when it is hidden.
        var extras = new FlowLayoutPanel
        {
            Location = new Point(24, 748), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0), Padding = new Padding(0),
        };
        var btnGrade = UiTheme.BotaoPrimario("Editar Grade / Variações", UiTheme.Primaria);
        btnGrade.MinimumSize = new Size(0, 0); btnGrade.Raio = 10;
        btnGrade.Size = new Size(264, 40); btnGrade.Margin = new Padding(0, 0, 10, 0);
        btnGrade.Click += (_, _) => AbrirGrade();
        extras.Controls.Add(btnGrade);
        var btnLotes = UiTheme.BotaoSecundario("Lotes / Validade");
        btnLotes.MinimumSize = new Size(0, 0); btnLotes.Raio = 10;
        btnLotes.Size = new Size(200, 40); btnLotes.Margin = new Padding(0);
        // Initial visibility. Loading a product that controls lots flips it through the
        // CheckedChanged handler registered just below.
        btnLotes.Visible = _chLote.Checked; // só faz sentido com o controle de lote ligado
        btnLotes.Click += (_, _) => AbrirLotes();
        _chLote.CheckedChanged += (_, _) => btnLotes.Visible = _chLote.Checked;
        extras.Controls.Add(btnLotes);
        p.Controls.Add(extras);
    }

    /// <summary>
    /// Lots are keyed by the product id, so the dialog only opens for a saved product.
    /// </summary>
    private void AbrirLotes()
    {
        if (_id <= 0)
        {
            MessageBox.Show(this, "Salve o produto primeiro para gerenciar os lotes.", "Lotes / Validade",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new ProdutoLotesDialog(_id, _txtNome.Text.Trim());
        dlg.ShowDialog(FindForm());
    }

    /// <summary>
    /// Grade variations are keyed by the product id, so an unsaved product is refused with a
    /// message.
    /// </summary>
    private void AbrirGrade()
    {
        if (_id <= 0)
        {
            MessageBox.Show(this, "Salve o produto primeiro para editar a grade de variações.",
                "Grade", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new GradeVariacoesDialog(_id, _txtNome.Text.Trim());
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // Reflete no campo Saldo o total agregado pelas variações da grade.
            var atual = ProdutoRepositorio.Obter(_id);
            // After the dialog is confirmed, the product is re-read to show the balance aggregated
            // from its variations. If the record is gone, the field keeps its old value.
            if (atual is not null) _txtSaldo.Text = atual.Saldo.ToString("N2", PtBr);
        }
    }

    /// <summary>
    /// Fixed 128×34 button that is added straight to the page and left out of the tab order.
    /// </summary>
    private BotaoArredondado BotaoPager(Panel p, string texto, int x, int y, Action onClick)
    {
        var b = UiTheme.BotaoSecundario(texto);
        b.MinimumSize = new Size(0, 0);
        b.SetBounds(x, y, 128, 34);
        b.TabStop = false;
        b.Click += (_, _) => onClick();
        p.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Page count is at least 1. Example: 120 movements / 50 per page → ceil(2,4) = 3 pages, so
    /// moving forward from page 3 stays on 3. CarregarHistorico then recounts and clamps again.
    /// </summary>
    private void MudarPagina(int delta)
    {
        var total = Math.Max(1, (int)Math.Ceiling(_histTotal / (double)HistTamPagina));
        _histPagina = Math.Clamp(_histPagina + delta, 1, total);
        CarregarHistorico();
    }

    /// <summary>
    /// Colored 120×42 primary button added to the page. Its click calls the given action.
    /// </summary>
    private BotaoArredondado BotaoMov(Panel p, string texto, Color cor, int x, int y, Action onClick)
    {
        var b = UiTheme.BotaoPrimario(texto, cor);
        b.SetBounds(x, y, 120, 42);
        b.Click += (_, _) => onClick();
        p.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Read-only text column whose Name is used for cell lookup and whose FillWeight sets its width
    /// share.
    /// </summary>
    private static DataGridViewTextBoxColumn ColHist(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Same as ColHist but right-aligned, for the quantity and balance columns.
    /// </summary>
    private static DataGridViewTextBoxColumn ColHistNum(string nome, string titulo, int peso)
    {
        var c = ColHist(nome, titulo, peso);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    /// <summary>Abre o diálogo de movimentação manual de estoque (Entrada, Saída ou Ajuste).</summary>
    private void Movimentar(string tipoInicial)
    {
        // Movements need a product id. Unlike the other guards, this one tests for exactly 0.
        if (_id == 0)
        {
            MessageBox.Show(this, "Salve o produto antes de movimentar o estoque.", "Estoque",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The starting balance comes from the movement repository, not from the text field, so the
        // dialog sees the stored figure.
        var saldoAtual = MovimentacaoEstoqueRepositorio.SaldoAtual(_id);
        // Passes the output unit for display, plus the type chosen by the button that opened the
        // dialog.
        using var dlg = new MovimentacaoEstoqueDialog(_id, _txtNome.Text.Trim(), saldoAtual, Uni(_cboUnSaida), tipoInicial);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // Shows the balance reported by the dialog and reloads history from the first page.
            _txtSaldo.Text = dlg.NovoSaldo.ToString("N2", PtBr);
            _histPagina = 1;
            CarregarHistorico();
        }
    }

    /// <summary>
    /// Rebuilds the history grid for the current page and refreshes the pager label and buttons.
    /// For an unsaved product it shows an empty grid.
    /// </summary>
    private void CarregarHistorico()
    {
        _gridHist.Rows.Clear();
        // Count is 0 without querying when the product is unsaved.
        _histTotal = _id == 0 ? 0 : MovimentacaoEstoqueRepositorio.Contar(_id);
        var totalPaginas = Math.Max(1, (int)Math.Ceiling(_histTotal / (double)HistTamPagina));
        // Re-clamps because the total may have shrunk since the page number was chosen.
        _histPagina = Math.Clamp(_histPagina, 1, totalPaginas);
        if (_id != 0)
        {
            foreach (var m in MovimentacaoEstoqueRepositorio.Pagina(_id, _histPagina, HistTamPagina))
            {
                // "S" gets a minus sign (U+2212), "E" gets "+", and every other type, such as the
                // adjustment "A", gets "±".
                var sinal = m.Tipo == "S" ? "−" : m.Tipo == "E" ? "+" : "±";
                var idx = _gridHist.Rows.Add(
                    m.Data, m.TipoTexto, m.VariacaoDescricao,
                    sinal + m.Quantidade.ToString("N2", PtBr),
                    m.SaldoAnterior.ToString("N2", PtBr), m.SaldoNovo.ToString("N2", PtBr),
                    m.Origem, m.Motivo, m.Usuario, m.Documento);
                // Quantity is red for outgoing movements and the accent color for every other
                // type.
                _gridHist.Rows[idx].Cells["Qtd"].Style.ForeColor =
                    m.Tipo == "S" ? UiTheme.Vermelho : UiTheme.Acento;
            }
        }
        // Example: 120 movements on page 2 shows "Página 2 de 3   •   120 movimento(s)".
        if (_lblHistInfo is not null)
            _lblHistInfo.Text = _histTotal == 0
                ? "Nenhuma movimentação registrada"
                : $"Página {_histPagina} de {totalPaginas}   •   {_histTotal} movimento(s)";
        if (_btnHistAnt is not null) _btnHistAnt.Enabled = _histPagina > 1;
        if (_btnHistProx is not null) _btnHistProx.Enabled = _histPagina < totalPaginas;
    }

    /// <summary>
    /// Called after every load, new, clone and save. It enables movement buttons only for a saved
    /// product and reloads history from page 1.
    /// </summary>
    private void AtualizarEstoqueUi()
    {
        var ativo = _id > 0;
        if (_btnMovEntrada is not null) _btnMovEntrada.Enabled = ativo;
        if (_btnMovSaida is not null) _btnMovSaida.Enabled = ativo;
        if (_btnMovAjuste is not null) _btnMovAjuste.Enabled = ativo;
        _histPagina = 1;
        CarregarHistorico();
    }

    // ════════════════════════ FISCAL ════════════════════════

    private void MontarFiscal(Panel p)
    {
        // Tax page. The reform fields come first, and the NCM position depends on whether they are
        // shown.
        Secao(p, "Tributação", 18);
        // Registered through CampoReforma, so the label, the asterisk and the combo all hide
        // together when reform mode is off.
        CampoReforma(p, "CST IBS CBS", _txtCst, 24, 54, 300, obrig: true);
        CampoReforma(p, "Class. Fiscal IBS CBS (cClassTrib)", _txtClassFiscal, 340, 54, 300, obrig: true);
        // Códigos e descrições oficiais (Reforma Tributária).
        _txtCst.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _txtCst.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.CstIbsCbs));
        _txtClassFiscal.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _txtClassFiscal.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.ClassTribIbsCbs));

        // With reform off, the CST and cClassTrib fields at x 24 and 340 are hidden, so NCM moves
        // left to x 24.
        var x1 = _reforma ? 656 : 24;
        CampoObrig(p, "NCM", _txtNcm, x1, 54, 258);
        // Search button placed 6 px right of the 258 px NCM input.
        p.Controls.Add(BotaoBuscar(x1 + 258 + 6, 76, BuscarNcm));
        Campo(p, "CEST", _txtCest, 24, 130, 258);
        p.Controls.Add(BotaoBuscar(288, 152, BuscarCest));
        Campo(p, "Tributação Estadual", _txtTribEst, 340, 130, 300);
        Campo(p, "Tributação Federal", _txtTribFed, 656, 130, 300);
        Campo(p, "Natureza da Receita", _txtNatReceita, 24, 206, 224);
        Campo(p, "Código de Ajuste", _txtCodAjuste, 268, 206, 300);
        // Without reform the ANP field widens to 372 so it ends at 956, the same right edge as the
        // hidden 170 px reduction field at x 786.
        Campo(p, "Código ANP", _txtCodAnp, 584, 206, _reforma ? 186 : 372);
        CampoReforma(p, "% Redução IBS/CBS", _txtRedIbsCbs, 786, 206, 170);
        // Any CST text change re-decides whether the reduction field is editable.
        _txtCst.Combo.TextChanged += (_, _) => AtualizarReducaoIbs();

        // Only the section heading is conditional. The IS controls are always created and hidden
        // through `_camposReforma`.
        if (_reforma)
            Secao(p, "Imposto Seletivo (IS)", 296);
        _chIsSujeito.Location = new Point(24, 334); _chIsSujeito.AutoSize = true;
        // Added by hand to `_camposReforma` because the checkbox is not placed through
        // CampoReforma.
        p.Controls.Add(_chIsSujeito); _camposReforma.Add(_chIsSujeito);
        CampoReforma(p, "CST IS", _cboCstIs, 24, 366, 300);
        CampoReforma(p, "Alíquota IS (%)", _txtAliqIs, 340, 366, 180);
        _cboCstIs.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _cboCstIs.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.CstIs));
        // Checking or unchecking enables or disables the IS CST and rate fields.
        _chIsSujeito.CheckedChanged += (_, _) => AtualizarIs();
    }

    /// <summary>
    /// Fixed-size text button: equal Min/Max sizes pin it at w×40. Unlike BotaoMais and
    /// BotaoBuscar, it does not add itself to a panel; the caller does.
    /// </summary>
    private Button BotaoTexto(int x, int y, int w, string texto, string dica, Action onClick)
    {
        var b = UiTheme.BotaoSecundario(texto);
        b.Image = null; b.AutoSize = false;
        b.MinimumSize = new Size(w, 40); b.MaximumSize = new Size(w, 40);
        b.TabStop = false;
        b.SetBounds(x, y, w, 40);
        b.Click += (_, _) => onClick();
        _tip.SetToolTip(b, dica);
        return b;
    }

    /// <summary>
    /// Builds an internal barcode from the product id, or from the clock ticks while unsaved. It
    /// tries up to 50 consecutive seeds until one is not used by another product. If all 50
    /// collide, the last generated code is kept.
    /// </summary>
    private void GerarCodigoBarras()
    {
        // Mixing int and long in the conditional makes baseId a long.
        var baseId = _id > 0 ? _id : DateTime.Now.Ticks;
        string cod = "";
        for (var tentativa = 0; tentativa < 50; tentativa++) // evita repetir um código já usado por outro produto
        {
            cod = QuaviVex.Core.Utils.CodigoBarras.GerarInterno(baseId + tentativa);
            var outro = ProdutoRepositorio.ObterPorReferencia(cod);
            // Stops on a free code or on a code already belonging to this same product.
            if (outro is null || outro.Id == _id) break;
        }
        // Only fills the field; nothing is persisted until Guardar.
        _txtBarras.Text = cod;
        MessageBox.Show(this,
            "Gerado um código de barras de uso interno:\n\n" + cod + "\n\n" +
            "Use para bipar no PDV e imprimir etiqueta. Na NFC-e/NF-e ele sai como \"SEM GTIN\" " +
            "(não é um código registrado na GS1) — isso é o correto e NÃO gera rejeição na SEFAZ.",
            "Código de Barras", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// 40×42 icon-only search button. The caller adds it to the page.
    /// </summary>
    private BotaoArredondado BotaoBuscar(int x, int y, Action onClick)
    {
        var b = UiTheme.BotaoSecundario("");
        b.MinimumSize = new Size(0, 0);
        b.Image = Icones.Obter("buscar", "🔍", 18);
        b.IconeCentralizado = true;
        b.TabStop = false;
        b.SetBounds(x, y, 40, 42);
        b.Click += (_, _) => onClick();
        return b;
    }

    // ════════════════════════ OUTRAS ════════════════════════

    private void MontarOutras(Panel p)
    {
        Secao(p, "Informações Adicionais", 18);
        Campo(p, "Informação Extra Balança", _txtInfoBalanca, 24, 52, 500);
        // Notes are multiline (`new(true)`) and 160 px tall, ending at y 302, just above the
        // characteristics at 306.
        Campo(p, "Observações", _txtObs, 24, 120, 960, h: 160);
        MontarCaracteristicas(p, 306);
    }

    /// <summary>
    /// Características do produto: cada CARACTERÍSTICA vira uma caixa de seleção MÚLTIPLA com os
    /// valores cadastrados nas categorias filhas (ex.: Característica "Voltagem" ⇒ 110V, 115V...).
    /// O que o usuário marca vira filtro na busca de produtos.
    /// </summary>
    private void MontarCaracteristicas(Panel p, int y)
    {
        // Scrollable, wrapping panel that anchors to all sides so the blocks reflow when the page
        // is resized.
        Secao(p, "Características (viram filtro na busca de produtos)", y);
        var painel = new FlowLayoutPanel
        {
            Location = new Point(24, y + 34), Size = new Size(980, 300),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            AutoScroll = true, BackColor = UiTheme.Fundo,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
        };
        // Cleared so the dictionary holds only the lists built in this pass.
        _caractListas.Clear();
        // Each characteristic becomes one 212×176 card holding a check-list of its child values.
        foreach (var carac in ProdutoCategoriaRepositorio.Listar("CARACTERISTICA"))
        {
            var valores = ProdutoCategoriaRepositorio.ListarFilhos("CARACT_VALOR", carac);
            if (valores.Count == 0) continue; // sem opções para marcar, a caixa de seleção não faria sentido

            var bloco = new Panel { Size = new Size(212, 176), Margin = new Padding(0, 0, 14, 14), BackColor = UiTheme.Fundo };
            var cartao = new PainelArredondado { Dock = DockStyle.Fill, Raio = 10, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(7, 6, 7, 6) };
            var lista = new CheckedListBox
            {
                Dock = DockStyle.Fill, CheckOnClick = true, Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.None, IntegralHeight = false, BackColor = Color.White,
            };
            // Items are the plain value strings. Those strings are what ColetarCaracteristicas
            // saves and what CarregarCaracteristicas matches against.
            foreach (var v in valores) lista.Items.Add(v);
            cartao.Controls.Add(lista);
            var lbl = new Label
            {
                Text = carac, Dock = DockStyle.Top, Height = 26,
                Font = new Font("Segoe UI Semibold", 10.5F), ForeColor = UiTheme.Texto,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            bloco.Controls.Add(cartao); // dock Fill primeiro, depois o rótulo no topo
            bloco.Controls.Add(lbl);
            // Keyed by characteristic name. A repeated name would overwrite the earlier list in
            // the dictionary while both cards stay on screen.
            _caractListas[carac] = lista;
            painel.Controls.Add(bloco);
        }
        // With no usable characteristic, a hint label is shown instead of the blocks.
        if (_caractListas.Count == 0)
            painel.Controls.Add(new Label
            {
                Text = "Nenhuma característica cadastrada ainda.\nCadastre em \"Grupos, Coleções e Características\".",
                AutoSize = true, ForeColor = UiTheme.Sub, Font = new Font("Segoe UI", 10F),
                Margin = new Padding(2, 6, 0, 0),
            });
        p.Controls.Add(painel);
    }

    /// <summary>
    /// Produces one record per checked value across all lists. The list is empty when nothing is
    /// checked, and Guardar saves it as is.
    /// </summary>
    private List<ProdutoCaracteristica> ColetarCaracteristicas()
    {
        var lista = new List<ProdutoCaracteristica>();
        foreach (var (carac, clb) in _caractListas)
            foreach (var marcado in clb.CheckedItems)
                lista.Add(new ProdutoCaracteristica { Caracteristica = carac, Valor = marcado?.ToString() ?? "" });
        return lista;
    }

    /// <summary>
    /// Id 0 unchecks every item. Otherwise an item is checked when a saved pair matches both its
    /// characteristic and its value, ignoring case.
    /// </summary>
    private void CarregarCaracteristicas(int id)
    {
        var marcados = id > 0
            ? ProdutoCaracteristicaRepositorio.Obter(id)
            : Array.Empty<ProdutoCaracteristica>();
        foreach (var (carac, clb) in _caractListas)
            for (var i = 0; i < clb.Items.Count; i++)
            {
                var val = clb.Items[i]?.ToString() ?? "";
                var marcado = marcados.Any(m => string.Equals(m.Caracteristica, carac, StringComparison.OrdinalIgnoreCase)
                                             && string.Equals(m.Valor, val, StringComparison.OrdinalIgnoreCase));
                clb.SetItemChecked(i, marcado);
            }
    }

    // ════════════════════════════════════════════════════════════════════ ABAS

    private static Panel NovaPagina() => new()
    {
        Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo,
        Visible = false, Padding = new Padding(24, 4, 24, 24),
    };

    /// <summary>
    /// Each tab is a label as wide as its text plus 40 px, with tabs spaced 6 px apart. A 3 px
    /// indicator sits under each tab and is shown only for the active one.
    /// </summary>
    private Panel CriarBarraAbas(params (string, Panel)[] abas)
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        bar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.Borda });
        var x = 24;
        foreach (var (titulo, page) in abas)
        {
            var w = TextRenderer.MeasureText(titulo, AbaFont).Width + 40;
            var tab = new Label
            {
                Text = titulo, Font = AbaFont, ForeColor = UiTheme.Sub,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(x, 0), Size = new Size(w, 45), Cursor = Cursors.Hand,
                BackColor = Color.White,
            };
            var ind = new Panel
            {
                Location = new Point(x, 45), Size = new Size(w, 3),
                BackColor = UiTheme.Acento, Visible = false,
            };
            tab.Click += (_, _) => SelecionarAba(page);
            bar.Controls.Add(tab);
            bar.Controls.Add(ind);
            // The indicator overlaps the 1 px bottom border line of the bar; bringing it forward
            // keeps it drawn over that line.
            ind.BringToFront();
            _abas.Add((tab, page, ind));
            x += w + 6;
        }
        return bar;
    }

    /// <summary>
    /// Compares pages by reference. The matching page is shown, its tab is highlighted and it is
    /// scrolled to the top, while all the others are hidden.
    /// </summary>
    private void SelecionarAba(Panel page)
    {
        foreach (var (tab, pg, ind) in _abas)
        {
            var ativo = pg == page;
            pg.Visible = ativo;
            tab.ForeColor = ativo ? UiTheme.Primaria : UiTheme.Sub;
            ind.Visible = ativo;
            if (ativo) pg.AutoScrollPosition = new Point(0, 0);
        }
    }

    /// <summary>
    /// Scrolls every page back to the top so a newly loaded product does not open mid-page on any
    /// tab.
    /// </summary>
    private void ResetarRolagem()
    {
        foreach (var (_, pg, _) in _abas) pg.AutoScrollPosition = new Point(0, 0);
    }

    // ════════════════════════════════════════════════════════════════════ COMBOS / DADOS

    private static void ConfigurarComboLista(ComboArredondado c, string campo)
    {
        c.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        c.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        c.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        foreach (var v in ProdutoRepositorio.ValoresDistintos(campo)) c.Items.Add(v);
    }

    /// <summary>
    /// Tax-registry descriptions come first, then values found on products. A case-insensitive set
    /// drops blanks and repeats, so "Tributado" and "TRIBUTADO" appear once.
    /// </summary>
    private static void ConfigurarComboTributacao(ComboArredondado c, string campo, string escopo)
    {
        c.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        c.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        c.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        // Fonte de verdade: o cadastro de Tributação. Junta com o que já veio de importação/nota.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in TributacaoRepositorio.Descricoes(escopo))
            if (!string.IsNullOrWhiteSpace(d) && vistos.Add(d)) c.Items.Add(d);
        foreach (var v in ProdutoRepositorio.ValoresDistintos(campo))
            if (!string.IsNullOrWhiteSpace(v) && vistos.Add(v)) c.Items.Add(v);
    }

    /// <summary>
    /// The list shows each stored code as "código - descrição". The dropdown is widened so long
    /// descriptions fit.
    /// </summary>
    private static void ConfigurarComboComDescricao(ComboArredondado c, string campo, Func<string, string> descDe)
    {
        c.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        c.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        c.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        c.Combo.DropDownWidth = 680; // comporta "código - descrição" inteiro
        foreach (var v in ProdutoRepositorio.ValoresDistintos(campo))
            c.Items.Add(ComCodigoDesc(v, descDe));
        // Normaliza o texto: se foi digitado só o código, completa com "código - descrição" (campos livres).
        c.Combo.Leave += (_, _) => c.Combo.Text = ComCodigoDesc(SoCodigo(c.Combo.Text), descDe);
    }

    /// <summary>Combo editável de categoria: lista o que já existe no cadastro de categorias ∪ nos produtos, e deixa cadastrar um novo em seguida (botão «+»).</summary>
    private static void ConfigurarComboCategoria(ComboArredondado c, string tipo, string campo)
    {
        c.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        c.Combo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        c.Combo.AutoCompleteSource = AutoCompleteSource.ListItems;
        foreach (var v in ProdutoCategoriaRepositorio.Listar(tipo).Union(ProdutoRepositorio.ValoresDistintos(campo), StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            c.Items.Add(v);
    }

    /// <summary>Adiciona o texto digitado no combo à base desse tipo (e seleciona na lista) para virar opção nos próximos produtos.</summary>
    private void AdicionarCategoria(ComboArredondado combo, string tipo)
    {
        var nome = combo.Combo.Text.Trim();
        if (nome.Length == 0)
        {
            MessageBox.Show(this, "Digite o nome antes de adicionar à lista.", "Cadastro",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ProdutoCategoriaRepositorio.Adicionar(tipo, nome);
        if (!combo.Items.Contains(nome)) combo.Items.Add(nome);
        combo.Combo.Text = nome;
    }

    /// <summary>
    /// 40×42 "+" icon button with a tooltip. The caller adds it to the page.
    /// </summary>
    private BotaoArredondado BotaoMais(int x, int y, string dica, Action onClick)
    {
        var b = UiTheme.BotaoSecundario("");
        b.MinimumSize = new Size(0, 0);
        b.Image = Icones.Obter("adicionar", "➕", 20);
        b.IconeCentralizado = true;
        b.TabStop = false;
        b.SetBounds(x, y, 40, 42);
        b.Click += (_, _) => onClick();
        _tip.SetToolTip(b, dica);
        return b;
    }

    /// <summary>Máscara de data dd/mm/aaaa com inserção automática das barras.</summary>
    private void AplicarMascaraData(TextBox tb)
    {
        // Ten characters is exactly dd/mm/aaaa.
        tb.MaxLength = 10;
        tb.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        tb.TextChanged += (_, _) =>
        {
            if (_formatandoData) return;
            _formatandoData = true;
            // Keeps at most 8 digits, then inserts slashes: "250320" → "25/03/20", "2503" →
            // "25/03", "25" stays "25".
            var d = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (d.Length > 8) d = d[..8];
            string f = d.Length > 4 ? $"{d[..2]}/{d[2..4]}/{d[4..]}" : d.Length > 2 ? $"{d[..2]}/{d[2..]}" : d;
            tb.Text = f;
            // Rewriting Text moves the caret, so it is put back at the end.
            tb.SelectionStart = tb.Text.Length;
            _formatandoData = false;
        };
    }

    /// <summary>Abre um MonthCalendar num popup colado no botão 📅 e grava a data dd/mm/aaaa.</summary>
    private void AbrirCalendarioValidade(Control ancora)
    {
        var cal = new MonthCalendar { MaxSelectionCount = 1 };
        if (DateTime.TryParseExact(_txtValidade.Text.Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var atual))
            cal.SetDate(atual);
        // AutoClose closes the popup when the user clicks elsewhere.
        var dd = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
        var host = new ToolStripControlHost(cal) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = true };
        dd.Items.Add(host);
        // Writing through Text runs the mask handler, which reformats the same digits into the
        // same string.
        cal.DateSelected += (_, ev) => { _txtValidade.Text = ev.Start.ToString("dd/MM/yyyy", PtBr); dd.Close(); };
        // Opens just below the anchor button.
        dd.Show(ancora, new Point(0, ancora.Height));
    }

    /// <summary>
    /// Opens the CEST search prefilled with the current code. A confirmed non-empty pick is shown
    /// as "código - descrição" and added to the list if missing.
    /// </summary>
    private void BuscarCest()
    {
        using var dlg = new CestBuscaDialog(SoCodigo(_txtCest.Combo.Text));
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.CodigoSelecionado.Length > 0)
        {
            var sel = ComCodigoDesc(dlg.CodigoSelecionado, CestRepositorio.DescricaoDe);
            _txtCest.Combo.Text = sel;
            if (!_txtCest.Items.Contains(sel)) _txtCest.Items.Add(sel);
        }
    }

    /// <summary>
    /// Same flow as BuscarCest, using the NCM dialog and NCM descriptions.
    /// </summary>
    private void BuscarNcm()
    {
        using var dlg = new NcmBuscaDialog(SoCodigo(_txtNcm.Combo.Text));
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.CodigoSelecionado.Length > 0)
        {
            var sel = ComCodigoDesc(dlg.CodigoSelecionado, NcmRepositorio.DescricaoDe);
            _txtNcm.Combo.Text = sel;
            if (!_txtNcm.Items.Contains(sel)) _txtNcm.Items.Add(sel);
        }
    }

    /// <summary>Monta "código - descrição" para exibir no campo de NCM/CEST.</summary>
    private static string ComCodigoDesc(string cod, Func<string, string> descDe)
    {
        var c = (cod ?? "").Trim();
        if (c.Length == 0) return "";
        var d = descDe(c);
        return d.Length > 0 ? c + " - " + d : c;
    }

    /// <summary>Extrai só o código de um campo de código que foi montado como "código - descrição".</summary>
    private static string SoCodigo(string? texto)
    {
        var t = (texto ?? "").Trim();
        int i = t.IndexOf(" - ", StringComparison.Ordinal);
        if (i >= 0) t = t[..i];
        return t.Trim();
    }

    // ════════════════════════════════════════════════════════════════════ FOTO

    private void ConfigurarFoto(Panel header)
    {
        const int Pic = 80;
        _picFoto.Size = new Size(Pic, Pic);
        _picFoto.BorderStyle = BorderStyle.FixedSingle;
        _picFoto.BackColor = Color.White;
        _picFoto.Cursor = Cursors.Hand;
        _picFoto.Click += (_, _) => EscolherFoto();
        _tip.SetToolTip(_picFoto, "Clique para adicionar/trocar a foto do produto");

        _badgeRemoverFoto.Text = "✕"; _badgeRemoverFoto.Size = new Size(20, 20);
        _badgeRemoverFoto.TextAlign = ContentAlignment.MiddleCenter;
        _badgeRemoverFoto.BackColor = UiTheme.Vermelho;
        _badgeRemoverFoto.ForeColor = Color.White;
        _badgeRemoverFoto.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _badgeRemoverFoto.Cursor = Cursors.Hand;
        _badgeRemoverFoto.Visible = false;
        _badgeRemoverFoto.Click += (_, _) => RemoverFoto();
        _tip.SetToolTip(_badgeRemoverFoto, "Remover a foto");

        header.Controls.Add(_picFoto);
        header.Controls.Add(_badgeRemoverFoto);
        // Keeps the photo 24 px from the header's right edge and 8 px from its top, with the badge
        // on the photo's top-right corner and in front of it.
        void Reposicionar(object? s, EventArgs e)
        {
            _picFoto.Location = new Point(header.Width - _picFoto.Width - 24, 8);
            _badgeRemoverFoto.Location = new Point(_picFoto.Right - _badgeRemoverFoto.Width, _picFoto.Top);
            _badgeRemoverFoto.BringToFront();
        }
        header.Resize += Reposicionar;
        // Called once directly because Resize may not fire before the first layout.
        Reposicionar(null, EventArgs.Empty);

        // Starts with the placeholder icon and the badge hidden.
        AplicarFoto(null);
    }

    /// <summary>
    /// Shows the given bytes as the photo, or the placeholder icon when they are null, empty or
    /// cannot be decoded.
    /// </summary>
    private void AplicarFoto(byte[]? bytes)
    {
        _fotoBytes = bytes;
        if (bytes is not null && bytes.Length > 0)
        {
            try
            {
                using var ms = new MemoryStream(bytes);
                using var img = Image.FromStream(ms);
                // Copied into a new Bitmap because an image from Image.FromStream needs its stream
                // alive, and the stream is disposed when this block ends.
                _picFoto.Image = new Bitmap(img);
                _picFoto.SizeMode = PictureBoxSizeMode.Zoom;
                _badgeRemoverFoto.Visible = true;
                return;
            }
            catch { /* bytes corrompidos: cai no placeholder abaixo */ }
        }
        // Placeholder icon, centred without scaling.
        _picFoto.Image = Icones.Obter("foto", "📷", 42);
        _picFoto.SizeMode = PictureBoxSizeMode.CenterImage;
        _badgeRemoverFoto.Visible = false;
    }

    /// <summary>
    /// Any failure while decoding or resizing is reported, and the current photo stays as it was.
    /// </summary>
    private void EscolherFoto()
    {
        using var ofd = new OpenFileDialog
        {
            Title = "Foto do produto",
            Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Todos os arquivos|*.*",
        };
        if (ofd.ShowDialog(FindForm()) != DialogResult.OK) return;
        try
        {
            // The resized JPEG becomes the in-memory photo. It is saved to the database only by
            // Guardar.
            AplicarFoto(RedimensionarParaJpeg(ofd.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível carregar a imagem.\n\n" + ex.Message,
                "Foto do produto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only clears the in-memory photo; Guardar then saves null for this product.
    /// </summary>
    private void RemoverFoto() => AplicarFoto(null);

    /// <summary>Reduz a foto escolhida a no máximo 640px no maior lado e re-encoda como JPEG (qualidade 82).</summary>
    private static byte[] RedimensionarParaJpeg(string caminho, int maxLado = 640, long qualidade = 82)
    {
        // Decode returns null for unreadable or unsupported files, which becomes an exception that
        // EscolherFoto reports.
        using var original = SkiaSharp.SKBitmap.Decode(caminho)
            ?? throw new InvalidOperationException("Formato de imagem não suportado ou arquivo inválido.");

        var escala = Math.Min(1.0, (double)maxLado / Math.Max(original.Width, original.Height));
        // Each side is at least 1 px, so extreme aspect ratios never round to zero.
        var novoW = Math.Max(1, (int)Math.Round(original.Width * escala));
        var novoH = Math.Max(1, (int)Math.Round(original.Height * escala));

        // The resized copy is disposed in finally; the original is disposed by its `using`.
        SkiaSharp.SKBitmap? redimensionado = null;
        try
        {
            if (novoW != original.Width || novoH != original.Height)
                redimensionado = original.Resize(new SkiaSharp.SKImageInfo(novoW, novoH), SkiaSharp.SKFilterQuality.High);

            // Encodes the resized copy when one was made, or the original otherwise.
            using var imagem = SkiaSharp.SKImage.FromBitmap(redimensionado ?? original);
            using var dados = imagem.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, (int)qualidade);
            return dados.ToArray();
        }
        finally { redimensionado?.Dispose(); }
    }

    /// <summary>
    /// Every unit combo receives the same list, including the empty first entry.
    /// </summary>
    private static void AddUnidades(ComboArredondado c) => c.Items.AddRange(Unidades.Cast<object>().ToArray());
    /// <summary>
    /// pt-BR uses a comma for decimals and a dot for thousands: "1.234,56" is read and shown as
    /// 1234.56.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The first entry is the empty string, so index 0 is "no unit".
    /// </summary>
    private static readonly string[] Unidades = ["", "UN", "PC", "CX", "KG", "G", "LT", "ML", "MT", "M2", "M3", "DZ", "FD", "PCT", "SC", "PAR", "KIT", "RL", "JG"];

    private static readonly Font AbaFont = new("Segoe UI Semibold", 11F);
    private static readonly Font CampoFonte = new("Segoe UI", 11F);
    private static readonly Font RotuloFonte = new("Segoe UI", 9.5F);
    /// <summary>
    /// Applies the field font to the inner TextBox or ComboBox of the rounded wrappers; other
    /// controls are left alone.
    /// </summary>
    private static void AplicarFonte(Control ctrl)
    {
        if (ctrl is CaixaArredondada tb) tb.Campo.Font = CampoFonte;
        else if (ctrl is ComboArredondado cb) cb.Combo.Font = CampoFonte;
    }

    /// <summary>
    /// Section title in the primary color with a 1 px rule 26 px below it.
    /// </summary>
    private static void Secao(Panel host, string titulo, int y)
    {
        host.Controls.Add(new Label
        {
            Text = titulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 12.5F, FontStyle.Bold),
            ForeColor = UiTheme.Primaria, Location = new Point(24, y), BackColor = Color.Transparent,
        });
        host.Controls.Add(new Panel { Location = new Point(24, y + 26), Size = new Size(958, 1), BackColor = UiTheme.Borda });
    }

    /// <summary>
    /// Label at (x, y) and control at (x, y + 22), sized w×h with a default height of 42.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 42)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Font = RotuloFonte;
        lbl.Location = new Point(x, y);
        AplicarFonte(ctrl);
        ctrl.Location = new Point(x, y + 22);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>Campo obrigatório — marca o rótulo com "*" em vermelho.</summary>
    private static void CampoObrig(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 42)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Font = RotuloFonte;
        lbl.Location = new Point(x, y);
        AplicarFonte(ctrl);
        ctrl.Location = new Point(x, y + 22);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
        int wRot = TextRenderer.MeasureText(rotulo, lbl.Font).Width;
        host.Controls.Add(new Label
        {
            Text = "*", AutoSize = true, ForeColor = UiTheme.Vermelho, BackColor = Color.Transparent,
            Font = new Font(lbl.Font, FontStyle.Bold),
            Location = new Point(x + wRot, y),
        });
    }

    /// <summary>Campo da Reforma Tributária que só aparece quando o modo está ativado nas configurações.</summary>
    private void CampoReforma(Panel host, string rotulo, Control ctrl, int x, int y, int w, bool obrig = false)
    {
        // Every control added by the Campo/CampoObrig call — label, input and asterisk if any — is
        // recorded so it can be hidden with reform mode off.
        var iniCampos = host.Controls.Count;
        if (obrig) CampoObrig(host, rotulo, ctrl, x, y, w); else Campo(host, rotulo, ctrl, x, y, w);
        for (var i = iniCampos; i < host.Controls.Count; i++) _camposReforma.Add(host.Controls[i]);
    }

    // ════════════════════════════════════════════════════════════════════ CRUD

    private void CarregarNovo()
    {
        _id = 0;
        _txtCodigo.Text = "Novo";
        _chAtivo.Checked = true;
        foreach (var c in new[] { _txtBarras, _txtNome, _txtDescricao, _txtCodAjuste, _txtCodAnp, _txtUnEmb, _txtReferencia, _txtLocalizacao, _txtInfoBalanca, _txtObs }) c.Text = "";
        foreach (var c in new[] { _txtGrupo, _txtSubgrupo, _txtColecao, _txtNcm, _txtCest, _txtTribEst, _txtTribFed })
            c.Combo.Text = "";
        // No group is set, so the subgroup list is emptied.
        _txtSubgrupo.Items.Clear();

        // Reforma: valores padrão dos novos produtos vêm da configuração geral
        var geralPadrao = ConfiguracaoGeralRepositorio.Atual();
        _txtCst.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIbsCbs,
            string.IsNullOrWhiteSpace(geralPadrao.ProdutoCstIbsPadrao) ? "000" : geralPadrao.ProdutoCstIbsPadrao);
        _txtClassFiscal.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.ClassTribIbsCbs,
            string.IsNullOrWhiteSpace(geralPadrao.ProdutoClassTribPadrao) ? "000001" : geralPadrao.ProdutoClassTribPadrao);
        _chIsSujeito.Checked = false;
        _cboCstIs.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIs, "000");
        _txtAliqIs.Text = "0,00";
        // Unchecking IS above does not reliably raise CheckedChanged if it was already off, so the
        // enabled state is refreshed explicitly.
        AtualizarIs();
        _txtRedIbsCbs.Text = "0,00";
        // Refreshes whether the reduction field is editable for the default CST.
        AtualizarReducaoIbs();
        _txtNatReceita.Combo.Text = "000";
        foreach (var c in new[] { _txtPrecoVenda, _txtPrecoAtacado, _txtCusto, _txtCustoMedio, _txtMargem,
                                   _txtSaldo, _txtBloqueado, _txtSaldoIdeal, _txtQtdEmb, _txtValorProducao })
            c.Text = "0,00";
        _txtFator.Text = "1,00";
        _txtValidade.Text = "";
        // Index 0 is "Produto".
        _cboClassificacao.SelectedIndex = 0;
        var unPadrao = string.IsNullOrWhiteSpace(geralPadrao.ProdutoUnidadePadrao) ? "UN" : geralPadrao.ProdutoUnidadePadrao;
        _cboUnSaida.SelectedItem = unPadrao;
        // A configured unit missing from the Unidades list leaves nothing selected, so "UN" is
        // used instead.
        if (_cboUnSaida.SelectedIndex < 0) _cboUnSaida.SelectedItem = "UN";
        // Index 0 is the empty unit, so the other units start blank and can be mirrored from
        // Saída.
        _cboUnEntrada.SelectedIndex = 0; _cboUnEstoc.SelectedIndex = 0; _cboUnTrib.SelectedIndex = 0;
        foreach (var ch in new[] { _chPesavel, _chFracionado, _chComposicao, _chGrade, _chFicha, _chLote, _chPrecoPdv, _chMadeira })
            ch.Checked = false;
        _txtPrecoM3.Text = ""; _txtLargura.Text = ""; _txtEspessura.Text = ""; _txtComprimento.Text = "";
        AtualizarPreviaMadeira();
        AtualizarVisibilidadeMadeira();
        // Scrolls pages to the top, disables movements and clears history, shows the placeholder
        // photo and unchecks every characteristic.
        ResetarRolagem();
        AtualizarEstoqueUi();
        AplicarFoto(null);
        CarregarCaracteristicas(0);
    }

    /// <summary>Clona o produto atualmente aberto num registro novo (sem ID): zera o saldo
    /// e o código de barras, avisa que as variações da grade não são copiadas e deixa o
    /// nome com sufixo "(cópia)" para o usuário ajustar antes de salvar.</summary>
    private void ClonarAtual()
    {
        if (_id == 0)
        {
            MessageBox.Show(this, "Este cadastro ainda não foi salvo — não há o que clonar.\nSalve primeiro ou use \"Novo\".",
                "Clonar produto", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _id = 0;
        _txtCodigo.Text = "Novo";
        _txtBarras.Text = "";
        _txtSaldo.Text = "0,00";
        // The suffix is added only once; a name already ending in "(cópia)" is left as is.
        if (!_txtNome.Text.TrimEnd().EndsWith("(cópia)", StringComparison.OrdinalIgnoreCase))
            _txtNome.Text = _txtNome.Text.Trim() + " (cópia)";
        // With `_id` now 0, this disables movements and empties the history grid.
        AtualizarEstoqueUi();
        SelecionarAba(_abas[0].Page);
        _txtNome.Focus();
        _txtNome.Campo.SelectAll();

        // The warning appears only when the product controls a grade.
        if (_chGrade.Checked)
            MessageBox.Show(this, "Cópia criada! Ajuste o que precisar e clique em Salvar.\n\nObs.: as variações de GRADE não são copiadas — cadastre-as no novo produto depois de salvar.",
                "Clonar produto", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Fills every field from the stored record. A missing record falls back to CarregarNovo.
    /// </summary>
    private void Carregar(int id)
    {
        var r = ProdutoRepositorio.Obter(id);
        if (r is null) { CarregarNovo(); return; }

        _id = r.Id;
        // Shows the numeric id when the record has no code.
        _txtCodigo.Text = string.IsNullOrWhiteSpace(r.Codigo) ? r.Id.ToString() : r.Codigo;
        _txtBarras.Text = r.CodigoBarras;
        _chAtivo.Checked = r.Ativo;
        _txtNome.Text = r.Nome;
        _txtDescricao.Text = r.Descricao;
        _txtGrupo.Combo.Text = r.Grupo;
        _txtColecao.Combo.Text = r.Colecao;
        // The group is set and the list reloaded before the subgroup, because RecarregarSubgrupos
        // restores whatever subgroup text was there before.
        RecarregarSubgrupos();
        _txtSubgrupo.Combo.Text = r.Subgrupo;
        _cboClassificacao.SelectedItem = r.Classificacao;
        // An unknown classification falls back to "Produto".
        if (_cboClassificacao.SelectedIndex < 0) _cboClassificacao.SelectedIndex = 0;
        _txtPrecoVenda.Text = r.PrecoVenda.ToString("N2", PtBr);
        _txtPrecoAtacado.Text = r.PrecoAtacado.ToString("N2", PtBr);
        _txtCusto.Text = r.Custo.ToString("N2", PtBr);
        _txtCustoMedio.Text = r.CustoMedio.ToString("N2", PtBr);
        _txtMargem.Text = r.MargemLucro.ToString("N2", PtBr);
        _cboUnSaida.SelectedItem = r.UnidadeSaida;
        _cboUnEntrada.SelectedItem = r.UnidadeEntrada;
        _cboUnEstoc.SelectedItem = r.UnidadeEstocagem;
        _cboUnTrib.SelectedItem = r.UnidadeTributaria;
        _txtFator.Text = r.FatorConversao.ToString("N2", PtBr);
        _txtSaldo.Text = r.Saldo.ToString("N2", PtBr);
        _txtBloqueado.Text = r.Bloqueado.ToString("N2", PtBr);
        _txtSaldoIdeal.Text = r.SaldoIdeal.ToString("N2", PtBr);
        _txtValorProducao.Text = r.ValorProducao.ToString("N2", PtBr);
        // RotuloDoCodigo turns the stored code into the label form used by the combo list.
        _txtCst.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIbsCbs, r.CstIbsCbs);
        _txtClassFiscal.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.ClassTribIbsCbs, r.ClassFiscalIbsCbs);
        _chIsSujeito.Checked = r.IsSujeito;
        // A blank IS CST is shown as "000".
        _cboCstIs.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIs, string.IsNullOrWhiteSpace(r.CstIs) ? "000" : r.CstIs);
        _txtAliqIs.Text = r.AliqIs.ToString("N2", PtBr);
        AtualizarIs();
        _txtRedIbsCbs.Text = r.ReducaoIbsCbs.ToString("N2", PtBr);
        AtualizarReducaoIbs();
        _txtNcm.Combo.Text = ComCodigoDesc(r.Ncm, NcmRepositorio.DescricaoDe);
        _txtCest.Combo.Text = ComCodigoDesc(r.Cest, CestRepositorio.DescricaoDe);
        _txtTribEst.Combo.Text = r.TributacaoEstadual;
        _txtTribFed.Combo.Text = r.TributacaoFederal;
        _txtNatReceita.Combo.Text = r.NaturezaReceita;
        _txtCodAjuste.Text = r.CodigoAjuste;
        _txtCodAnp.Text = r.CodigoAnp;
        _txtUnEmb.Text = r.UnidadeEmbalagem;
        _txtQtdEmb.Text = r.QtdEmbalagem.ToString("N2", PtBr);
        _txtReferencia.Text = r.Referencia;
        _txtLocalizacao.Text = r.Localizacao;
        _txtValidade.Text = r.ValidadePadrao;
        _txtInfoBalanca.Text = r.InfoExtraBalanca;
        _txtObs.Text = r.Observacoes;
        _chPesavel.Checked = r.Pesavel;
        _chFracionado.Checked = r.VendeFracionado;
        _chComposicao.Checked = r.Composicao;
        _chGrade.Checked = r.ControlaGrade;
        _chFicha.Checked = r.ImprimirFicha;
        _chLote.Checked = r.ControlaLote;
        _chPrecoPdv.Checked = r.PrecoNoPdv;
        _chMadeira.Checked = r.Madeira;
        // Money uses two fixed decimals, while dimensions use up to two significant decimals, so
        // 2,50 shows as "2,5".
        _txtPrecoM3.Text = r.PrecoMetroCubico.ToString("N2", PtBr);
        _txtLargura.Text = r.Largura.ToString("0.##", PtBr);
        _txtEspessura.Text = r.Espessura.ToString("0.##", PtBr);
        _txtComprimento.Text = r.Comprimento.ToString("0.##", PtBr);
        AtualizarPreviaMadeira();
        AtualizarVisibilidadeMadeira();
        ResetarRolagem();
        AtualizarEstoqueUi();
        // Loads the stored photo; null or undecodable bytes show the placeholder.
        AplicarFoto(ProdutoFotoRepositorio.Obter(_id));
        CarregarCaracteristicas(_id);
    }

    /// <summary>
    /// Validates, builds the Produto, saves it together with its photo and characteristics, then
    /// refreshes the stock area and raises Salvo.
    /// </summary>
    private void Guardar()
    {
        // The last argument tells the permission check whether this is an insert.
        if (!PermUi.PodeSalvar(this, "Produtos", _id == 0)) return;
        // The name is the only hard requirement; everything else below is a warning the user can
        // accept.
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome do produto.", "Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SelecionarAba(_abas[0].Page);
            _txtNome.Focus();
            return;
        }

        // Aviso: sem preço de venda, unidade de saída ou NCM, o produto não pode ser vendido.
        if (_cboClassificacao.SelectedItem?.ToString() != "Serviço")
        {
            var faltam = new List<string>();
            if (Dec(_txtPrecoVenda) <= 0) faltam.Add("Preço de Venda");
            if (string.IsNullOrWhiteSpace(_cboUnSaida.SelectedItem?.ToString())) faltam.Add("Unidade de Saída");
            // Counts only the digits of the code part, so "1234.56.78" passes with 8 digits.
            var ncmDig = new string((SoCodigo(_txtNcm.Combo.Text)).Where(char.IsDigit).ToArray());
            if (ncmDig.Length != 8) faltam.Add("NCM (8 dígitos)");
            if (_reforma)
            {
                // CST de venda: precisa ser um código que o sistema saiba emitir.
                var cstCfg = IbsCbsCalculo.ObterCst(ReformaTributariaRef.SoCodigo(_txtCst.Combo.Text));
                if (cstCfg is null) faltam.Add("CST IBS CBS (código da tabela oficial)");
                else if (!cstCfg.Suportado) faltam.Add("CST IBS CBS " + cstCfg.Codigo + " ainda não suportada pelo sistema");
                else if (cstCfg.GrupoReducao && (Dec(_txtRedIbsCbs) <= 0 || Dec(_txtRedIbsCbs) > 100))
                    faltam.Add("% Redução IBS/CBS (CST " + cstCfg.Codigo + " exige, entre 0 e 100)");
                if (string.IsNullOrWhiteSpace(ReformaTributariaRef.SoCodigo(_txtClassFiscal.Combo.Text)))
                    faltam.Add("Class. Fiscal (cClassTrib)");
            }
            if (faltam.Count > 0)
            {
                var resp = MessageBox.Show(this,
                    "Este produto ainda não poderá ser vendido em NF-e / NFC-e. Falta(m):\n\n• " + string.Join("\n• ", faltam) + "\n\nDeseja salvar assim mesmo?",
                    "Campos fiscais incompletos", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Any answer other than Yes aborts the save, leaving the form unchanged.
                if (resp != DialogResult.Yes) return;
            }
        }

        // GTIN/EAN inválido sai como "SEM GTIN" na NF-e/NFC-e; o usuário é avisado antes de salvar.
        var barras = _txtBarras.Text.Trim();
        // An empty barcode is accepted without a warning.
        if (barras.Length > 0 && !QuaviVex.Core.Utils.CodigoBarras.Valido(barras))
        {
            var guardarMesmo = MessageBox.Show(this,
                "O código de barras \"" + barras + "\" não é um GTIN válido (confira o tamanho/dígito verificador).\n\n" +
                "Ele NÃO será usado como GTIN na NF-e/NFC-e (sairá como \"SEM GTIN\").\n\n" +
                "Dica: use o botão \"Gerar\" para criar um código interno válido. Salvar assim mesmo?",
                "Código de barras inválido", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            // Cancelling returns to Geral with the barcode field focused.
            if (guardarMesmo != DialogResult.OK) { SelecionarAba(_abas[0].Page); _txtBarras.Focus(); return; }
        }

        var p = new Produto
        {
            Id = _id,
            Codigo = _id == 0 ? "" : _txtCodigo.Text.Trim(),
            CodigoBarras = _txtBarras.Text.Trim(),
            Ativo = _chAtivo.Checked,
            Nome = _txtNome.Text.Trim(),
            Descricao = _txtDescricao.Text.Trim(),
            Grupo = _txtGrupo.Combo.Text.Trim(),
            Subgrupo = _txtSubgrupo.Combo.Text.Trim(),
            Colecao = _txtColecao.Combo.Text.Trim(),
            Classificacao = _cboClassificacao.SelectedItem?.ToString() ?? "Produto",
            PrecoVenda = Dec(_txtPrecoVenda),
            PrecoAtacado = Dec(_txtPrecoAtacado),
            Custo = Dec(_txtCusto),
            CustoMedio = Dec(_txtCustoMedio),
            MargemLucro = Dec(_txtMargem),
            UnidadeSaida = Uni(_cboUnSaida),
            UnidadeEntrada = Uni(_cboUnEntrada),
            UnidadeEstocagem = Uni(_cboUnEstoc),
            UnidadeTributaria = Uni(_cboUnTrib),
            FatorConversao = Dec(_txtFator),
            Saldo = _id == 0 ? 0 : MovimentacaoEstoqueRepositorio.SaldoAtual(_id),
            Bloqueado = Dec(_txtBloqueado),
            SaldoIdeal = Dec(_txtSaldoIdeal),
            ValorProducao = Dec(_txtValorProducao),
            CstIbsCbs = ReformaTributariaRef.SoCodigo(_txtCst.Combo.Text),
            ClassFiscalIbsCbs = ReformaTributariaRef.SoCodigo(_txtClassFiscal.Combo.Text),
            IsSujeito = _chIsSujeito.Checked,
            CstIs = ReformaTributariaRef.SoCodigo(_cboCstIs.Combo.Text),
            AliqIs = Dec(_txtAliqIs),
            ReducaoIbsCbs = UsaReducaoIbs() ? Dec(_txtRedIbsCbs) : 0m,
            Ncm = SoCodigo(_txtNcm.Combo.Text),
            Cest = SoCodigo(_txtCest.Combo.Text),
            TributacaoEstadual = _txtTribEst.Combo.Text.Trim(),
            TributacaoFederal = _txtTribFed.Combo.Text.Trim(),
            NaturezaReceita = _txtNatReceita.Combo.Text.Trim(),
            CodigoAjuste = _txtCodAjuste.Text.Trim(),
            CodigoAnp = _txtCodAnp.Text.Trim(),
            UnidadeEmbalagem = _txtUnEmb.Text.Trim(),
            QtdEmbalagem = Dec(_txtQtdEmb),
            Referencia = _txtReferencia.Text.Trim(),
            Localizacao = _txtLocalizacao.Text.Trim(),
            ValidadePadrao = DateTime.TryParseExact(_txtValidade.Text.Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var vDate)
                ? vDate.ToString("dd/MM/yyyy", PtBr) : "",
            InfoExtraBalanca = _txtInfoBalanca.Text.Trim(),
            Observacoes = _txtObs.Text.Trim(),
            Pesavel = _chPesavel.Checked,
            VendeFracionado = _chFracionado.Checked,
            Composicao = _chComposicao.Checked,
            ControlaGrade = _chGrade.Checked,
            ImprimirFicha = _chFicha.Checked,
            ControlaLote = _chLote.Checked,
            PrecoNoPdv = _chPrecoPdv.Checked,
            Madeira = _chMadeira.Checked,
            PrecoMetroCubico = Dec(_txtPrecoM3),
            Largura = Dec(_txtLargura),
            Espessura = Dec(_txtEspessura),
            Comprimento = Dec(_txtComprimento),
        };

        // The returned id is stored first because the photo and characteristic saves below are
        // keyed by it.
        _id = ProdutoRepositorio.Salvar(p);
        ProdutoFotoRepositorio.Salvar(_id, _fotoBytes);
        ProdutoCaracteristicaRepositorio.Salvar(_id, ColetarCaracteristicas());
        // With the id now set, the movement buttons are enabled and history is reloaded.
        AtualizarEstoqueUi();
        Salvo?.Invoke();
    }

    /// <summary>
    /// Deletes the open product after a permission check and a Yes/No confirmation.
    /// </summary>
    private void ExcluirAtual()
    {
        // An unsaved product has nothing to delete, so this acts like leaving the screen.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(this, "Excluir este produto?", "Horizon Gestão",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ProdutoRepositorio.Excluir(_id);
        // Salvo is raised after delete too, so the host can refresh its listing.
        Salvo?.Invoke();
    }

    /// <summary>
    /// The IS CST and rate are editable only while the product is marked subject to IS.
    /// </summary>
    private void AtualizarIs()
    {
        _cboCstIs.Enabled = _chIsSujeito.Checked;
        _txtAliqIs.Enabled = _chIsSujeito.Checked;
    }

    /// <summary>O campo de redução da alíquota só vale nos CSTs com grupo de redução;
    /// nos demais fica bloqueado.</summary>
    private bool UsaReducaoIbs() => IbsCbsCalculo.ObterCst(ReformaTributariaRef.SoCodigo(_txtCst.Combo.Text))?.GrupoReducao == true;

    /// <summary>
    /// Locks the reduction field whenever the current CST has no reduction group.
    /// </summary>
    private void AtualizarReducaoIbs() => _txtRedIbsCbs.Enabled = UsaReducaoIbs();


    /// <summary>
    /// Parses with any number style in pt-BR: "R$ 1.234,56" → 1234.56. Empty or unparsable text
    /// gives 0, which the validations treat as missing.
    /// </summary>
    private static decimal Dec(CaixaArredondada c)
        => decimal.TryParse(c.Text, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;

    /// <summary>
    /// Keeps digits only before parsing: "12a3" → 123. Empty text or a value too big for int gives
    /// 0.
    /// </summary>
    private static int Int(CaixaArredondada c)
        => int.TryParse(new string(c.Text.Where(char.IsDigit).ToArray()), out var v) ? v : 0;

    /// <summary>
    /// Selected unit text, or "" when nothing is selected.
    /// </summary>
    private static string Uni(ComboArredondado c) => c.SelectedItem?.ToString() ?? "";
}

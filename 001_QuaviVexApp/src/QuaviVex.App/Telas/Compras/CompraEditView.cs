/*
 * Edits one purchase document in either of two modes picked by the type string: purchase order, or
 * entry invoice, where `_nota` is true. The constructor stacks a header, a mode-specific field
 * block, a pill tab strip over the tab panels, a total strip and an action bar. It then loads a
 * new, saved or cloned record. Items are typed straight into a grid, and a floating suggestion
 * list searches a product catalog held in memory. Every change to a quantity, price or charge
 * flows through `RecalcularLinha` and `AtualizarTotais`. Saving runs through `Guardar`, which
 * resolves pending grade variations and, for invoices, pricing before `CompraRepositorio.Salvar`.
 * A saved invoice is then locked.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Infra;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Compras;

/// <summary>
/// A `UserControl` meant to be docked inside a host. The host learns the outcome only through
/// `Salvo` and `Cancelado`, and this view never closes itself.
/// </summary>
public sealed class CompraEditView : UserControl
{
    /// <summary>
    /// Raised after a successful `Guardar` and after a deletion, so the host can refresh or leave
    /// the screen. `ConverterAtual` depends on `Guardar` raising it before the conversion runs.
    /// </summary>
    public event Action? Salvo;
    /// <summary>
    /// Raised by the Listagem button, by Excluir on a record that was never saved, and after an
    /// order is converted into an invoice.
    /// </summary>
    public event Action? Cancelado;

    /// <summary>
    /// Intercepts keys before the focused control sees them. The checks run in a set order: Ctrl+S
    /// first, then the suggestion keys while the list is open, then Enter inside the grid.
    /// Reordering them would let the grid consume arrows or Enter meant for the list.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // `EndEdit` on both grids commits text still being typed in a cell. Without it,
        // `ColetarItens` and `ColetarParcelas` would read the value from before the edit.
        if (keyData == (Keys.Control | Keys.S)) { _grid.EndEdit(); _grdParcelas.EndEdit(); Guardar(); return true; }
        // While the list is visible, arrows, Esc, Enter and Tab belong to it, so the grid does not
        // move between rows underneath.
        if (_listaSug.Visible)
        {
            switch (keyData)
            {
                case Keys.Down: MoverSugestao(1); return true;
                case Keys.Up: MoverSugestao(-1); return true;
                case Keys.Escape: EsconderSugestoes(); return true;
                // Enter and Tab take the highlighted product. When `EscolherSugestao` returns
                // false, the key falls through to the normal handling below.
                case Keys.Enter:
                case Keys.Tab:
                    if (EscolherSugestao()) return true;
                    break;
            }
        }
        // Inside the grid, Enter is turned into `AvancarCelula` instead of the default move down,
        // which gives the Código → Qtd → next row flow.
        if (keyData == Keys.Enter && FocoNaGrade()) { AvancarCelula(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // A locked (already posted) invoice has nothing to type, so focus is only placed on the
        // blank row when the record is editable.
        if (!_lancada) FocarEntradaRapida();
    }

    // ---- tipo / modo ----
    private readonly string _tipo;       // PEDIDO_COMPRA | NOTA_ENTRADA
    /// <summary>
    /// True only for the exact string `NOTA_ENTRADA`; any other `tipo` value builds the purchase
    /// order layout.
    /// </summary>
    private readonly bool _nota;
    /// <summary>
    /// 0 means not yet stored. The save permission check, the lock, the convert button and
    /// `ExcluirAtual` all branch on this value, and `Guardar` replaces it with the id that `Salvar`
    /// returns.
    /// </summary>
    private int _id;
    /// <summary>
    /// Set only by the supplier picker, XML import, order import or load. `Guardar` refuses to save
    /// while it is 0.
    /// </summary>
    private int _fornecedorId;
    private readonly ComboArredondado _cboDeposito = new();
    /// <summary>
    /// Parallel to the items of `_cboDeposito`: combo index i is the deposit at `_depositos[i]`,
    /// which is how `DepositoSelecionado` maps a selection back to an id.
    /// </summary>
    private readonly List<(int Id, string Nome)> _depositos = new();
    /// <summary>
    /// Filled only by the carrier picker or by `Carregar`. XML import writes the carrier name text
    /// but leaves this id unchanged.
    /// </summary>
    private int _transportadoraId;
    /// <summary>
    /// New and cloned documents start as `ABERTO`. After a save it takes the status of the saved
    /// `Compra`, and it decides whether the convert button is shown.
    /// </summary>
    private string _status = "ABERTO";
    /// <summary>
    /// Together with `_origemTipo`, it is carried from `Carregar` into `MontarCompra` untouched and
    /// reset to empty by `CarregarNovo` and `ClonarDe`.
    /// </summary>
    private int _origemId;
    private string _origemTipo = "";

    // ---- cabeçalho (Pedido) ----
    private readonly CaixaArredondada _txtEmissao = new(false), _txtFornecedor = new(false), _txtDoc = new(false), _txtPrevisao = new(false);
    // ---- cabeçalho (Nota) ----
    private readonly ComboArredondado _cboNatureza = new(), _cboFinalidade = new();
    /// <summary>
    /// Invoice identification fields. Series, number and key are overwritten by XML import and
    /// cleared when a document is cloned.
    /// </summary>
    private readonly CaixaArredondada _txtSerie = new(false), _txtNumeroNota = new(false), _txtModelo = new(false), _txtChave = new(false);
    /// <summary>
    /// Supplier address shown in the collapsible panel. It is filled from the XML emitter or from
    /// the stored record and saved only in invoice mode.
    /// </summary>
    private readonly CaixaArredondada _txtEndereco = new(false), _txtNumeroEnd = new(false), _txtBairro = new(false), _txtTelefone = new(false), _txtMunicipio = new(false), _txtCep = new(false);
    /// <summary>
    /// Created only in invoice mode. In order mode it stays null, so `AlternarDetalhes` returns at
    /// once.
    /// </summary>
    private Panel? _pnlEndereco;
    private BotaoArredondado? _btnDetalhes;

    // ---- grade de itens ----
    private readonly DataGridView _grid = new();

    /// <summary>
    /// Case-insensitive exact lookup from a product's name, code or barcode to its id. When two
    /// products share a key, the first one loaded keeps it.
    /// </summary>
    private readonly Dictionary<string, int> _mapProdutos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The full product list. It feeds the substring search of the suggestion list and the last
    /// fallback of `ResolverProduto`.
    /// </summary>
    private readonly List<Produto> _catalogo = new();

    /// <summary>
    /// Products currently listed, in the same order as the list's placeholder items. Drawing and
    /// choosing both index into this list.
    /// </summary>
    private List<Produto> _sugAtuais = new();
    private readonly ListBox _listaSug = new();
    /// <summary>
    /// The trimmed text that produced the current suggestions. `DesenharSugestao` uses it to bold
    /// the matching part of each name.
    /// </summary>
    private string _sugTermo = "";
    /// <summary>
    /// True only while `EscolherSugestao` ends the cell edit. `Grid_CellEndEdit` then skips
    /// resolving the half-typed text, which could otherwise fill the row with a different product.
    /// </summary>
    private bool _escolhendoSug;

    // ---- totais ----
    private readonly CaixaArredondada _txtCondPagto = new(false), _txtDesconto = new(false), _txtFrete = new(false), _txtSeguro = new(false), _txtOutras = new(false);
    /// <summary>
    /// Invoice tax totals. `_txtIpi`, `_txtIcmsSt`, `_txtFcp` and `_txtFcpSt` trigger a
    /// recalculation when edited, while `AtualizarTotais` adds only IPI, ICMS ST and FCP ST to the
    /// total.
    /// </summary>
    private readonly CaixaArredondada _txtBaseIcms = new(false), _txtIcms = new(false), _txtBaseIcmsSt = new(false), _txtIcmsSt = new(false), _txtBaseIpi = new(false), _txtIpi = new(false), _txtBaseFcp = new(false), _txtFcp = new(false), _txtBaseFcpSt = new(false), _txtFcpSt = new(false);
    /// <summary>
    /// Shows the total as "R$ n". `GerarParcelas` parses this text back to get the amount it splits
    /// into installments.
    /// </summary>
    private readonly Label _lblTotal = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold), ForeColor = UiTheme.Primaria, BackColor = Color.Transparent };

    // ---- parcelamento ----
    private readonly DataGridView _grdParcelas = new();

    // ---- transporte ----
    private readonly CaixaArredondada _txtTransportadora = new(false), _txtPlaca = new(false), _txtAntt = new(false);
    /// <summary>
    /// Its first item is an empty string, the "no UF" choice that new documents select.
    /// </summary>
    private readonly ComboArredondado _cboUfPlaca = new();
    private readonly CaixaArredondada _txtQtdVol = new(false), _txtEspVol = new(false), _txtMarcaVol = new(false), _txtPesoBruto = new(false), _txtPesoLiq = new(false);
    private readonly ComboArredondado _cboFreteConta = new();

    // ---- outros ----
    private readonly CheckBox _chSomaTributos = UiTheme.Checkbox("Soma Tributos ao Custo");
    /// <summary>
    /// Their first items are the defaults chosen by `CarregarNovo` and the fallbacks used by
    /// `Carregar` when a stored value is not in the list.
    /// </summary>
    private readonly ComboArredondado _cboIndicador = new(), _cboPresenca = new();
    private readonly CaixaArredondada _txtObs = new(true);

    // ---- abas ----
    private readonly Panel _corpoAbas = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
    /// <summary>
    /// Each pill button paired with its panel. Index 0 is always Produtos because
    /// `MontarAbaProdutos` runs first in `MontarStrip`.
    /// </summary>
    private readonly List<(BotaoArredondado btn, Panel painel)> _abas = new();


    // ---- lançada: nota de entrada já gravada só pode ser EXCLUÍDA ----
    private readonly Button _btnConverter;
    /// <summary>
    /// Set only in `AplicarBloqueioLancada`, as invoice mode and a stored id. While true, `Guardar`
    /// refuses to save and the editing controls are disabled.
    /// </summary>
    private bool _lancada;
    /// <summary>
    /// Kept so that `AplicarBloqueioLancada` can enable or disable them later. `_btnImportar` stays
    /// null in order mode.
    /// </summary>
    private Control? _btnSalvar, _btnAddProduto, _btnRemItem, _btnImportar;

    /// <summary>
    /// `clonarDeId` wins over `compraId`: when both are positive, the document is cloned, not
    /// opened.
    /// </summary>
    public CompraEditView(string tipo, int? compraId, int? clonarDeId = null)
    {
        _tipo = tipo;
        _nota = tipo == "NOTA_ENTRADA";
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo(_nota ? "notaentrada" : "entradas", _nota ? "🧾" : "🧺",
            _nota ? "Nota de Compra" : "Pedido de Compra"));

        // Built before anything is added to `Controls`, because the stacking below depends on the
        // order in which the panels are added.
        var cabecalho = _nota ? MontarCabecalhoNota() : MontarCabecalhoPedido();
        // Builds every tab panel into `_corpoAbas` as a side effect and returns only the bar of
        // pill buttons.
        var strip = MontarStrip();          // barra de itens + abas
        var actionBar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        actionBar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        _btnSalvar = btnSalvar;
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnLista = UiTheme.BotaoSecundario("Listagem");
        // Placed only in the order mode button bar, and kept hidden until `AtualizarStatus` finds
        // a stored, open order.
        _btnConverter = UiTheme.BotaoPrimario("Gerar Nota de Entrada", UiTheme.Acento); _btnConverter.Visible = false;
        btnSalvar.Click += (_, _) => Guardar();
        btnLista.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        _btnConverter.Click += (_, _) => ConverterAtual();
        Control barraDir;
        if (_nota)
        {
            var btnImportar = UiTheme.BotaoSecundario("Importar");
            _btnImportar = btnImportar;
            var menu = new ContextMenuStrip { Font = UiTheme.Base };
            menu.Items.Add("Pedido de Compra", null, (_, _) => ImportarDePedido());
            menu.Items.Add("Arquivo XML", null, (_, _) => ImportarXml());
            menu.Items.Add("MD-e", null, (_, _) => ImportarDeMde());
            // A negative Y equal to the menu height opens the context menu above the button, not
            // over the bottom edge of the window.
            btnImportar.Click += (_, _) => menu.Show(btnImportar, new Point(0, -menu.Height));
            barraDir = UiTheme.BarraDireita(btnSalvar, btnImportar, btnExcluir, btnNovo, btnLista);
        }
        else
        {
            barraDir = UiTheme.BarraDireita(btnSalvar, _btnConverter, btnExcluir, btnNovo, btnLista);
        }
        actionBar.Controls.Add(barraDir);

        var totalStrip = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTheme.Fundo };
        // The caption text follows the mode. `WrapTotal` places `_lblTotal` to its right using the
        // caption's measured width.
        var capTotal = new Label { Text = _nota ? "Total da Compra:" : "Total do Pedido:", AutoSize = true, Font = new Font("Segoe UI", 13f), ForeColor = UiTheme.Texto, Location = new Point(0, 8), BackColor = Color.Transparent };
        totalStrip.Controls.Add(UiTheme.BarraDireita(WrapTotal(capTotal)));

        // ---- empilhar (Fill primeiro; a barra de ações por último) ----
        Controls.Add(_corpoAbas);
        // Top-docked panels added later sit higher, so this tab strip ends up just above the tab
        // body. The address panel, deposit bar, field block and title header stack above it in
        // reverse order of addition.
        Controls.Add(strip);
        if (_nota)
        {
            _pnlEndereco = MontarEnderecoFornecedor();
            Controls.Add(_pnlEndereco);
        }
        // Null in order mode, and also null when at most one deposit exists. In that case no
        // deposit bar appears and `DepositoSelecionado` returns 0.
        var depStrip = _nota ? CriarBarraDeposito() : null;
        if (depStrip != null) Controls.Add(depStrip);
        Controls.Add(cabecalho);
        Controls.Add(header);
        // Added after the `Fill` body, with the action bar added last, so the action bar is the
        // lowest strip and the total strip sits directly above it.
        Controls.Add(totalStrip);
        Controls.Add(actionBar);

        // Shows Produtos. Until this runs, every tab panel is hidden, because `AddAba` creates
        // them with `Visible` false.
        MostrarAba(0);

        // recalcula totais quando campos numéricos mudam
        foreach (var c in new[] { _txtDesconto, _txtFrete, _txtSeguro, _txtOutras, _txtIpi, _txtIcmsSt, _txtFcp, _txtFcpSt })
            c.Campo.TextChanged += (_, _) => AtualizarTotais();

        // These handlers are attached before loading, so the text writes done by `Carregar` or
        // `CarregarNovo` also refresh the total.
        if (clonarDeId is > 0) ClonarDe(clonarDeId.Value);
        else if (compraId is > 0) Carregar(compraId.Value);
        else CarregarNovo();
    }

    // ---------------- cabeçalho ----------------

    /// <summary>Total no rodapé: rótulo + valor em destaque.</summary>
    private Panel WrapTotal(Label cap)
    {
        // Fixed width: caption width plus 220 px, leaving room for the bold value. Height 40 fits
        // the 15 pt total label.
        var w = new Panel { AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0) };
        cap.Location = new Point(0, 8);
        // The value label starts 10 px after the caption's preferred width and 4 px higher than
        // the caption, so the two lines of text align on the larger font.
        _lblTotal.Location = new Point(cap.PreferredWidth + 10, 4);
        w.Controls.Add(cap);
        w.Controls.Add(_lblTotal);
        w.Width = cap.PreferredWidth + 220;
        w.Height = 40;
        return w;
    }

    /// <summary>
    /// Refills `_depositos` from the repository and fills the combo in the same order, so combo
    /// index and list index match. The first deposit starts selected.
    /// </summary>
    private Panel? CriarBarraDeposito()
    {
        _depositos.Clear();
        foreach (var dep in DepositoRepositorio.Listar(true)) _depositos.Add((dep.Id, dep.Nome));
        // With zero or one deposit, the combo stays empty and no bar is returned.
        if (_depositos.Count <= 1) return null; // só 1 depósito: não exibe (lança no padrão)
        var strip = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var lbl = UiTheme.RotuloCampo("Depósito (entrada do estoque)");
        lbl.Location = new Point(0, 2);
        _cboDeposito.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboDeposito.SetBounds(0, 20, 360, 34);
        _cboDeposito.Items.Clear();
        foreach (var d in _depositos) _cboDeposito.Items.Add(d.Nome);
        _cboDeposito.SelectedIndex = 0;
        strip.Controls.Add(lbl);
        strip.Controls.Add(_cboDeposito);
        return strip;
    }

    /// <summary>
    /// Example: with the combo empty, `SelectedIndex` is -1, so the result is 0. Selecting the
    /// second entry returns `_depositos[1].Id`.
    /// </summary>
    private int DepositoSelecionado()
    {
        var i = _cboDeposito.SelectedIndex;
        return (i < 0 || i >= _depositos.Count) ? 0 : _depositos[i].Id; // 0 = padrão
    }

    /// <summary>
    /// An id not in the list falls back to the first deposit. With an empty combo (single deposit),
    /// nothing is selected at all.
    /// </summary>
    private void SelecionarDeposito(int depId)
    {
        if (_cboDeposito.Items.Count == 0) return;
        var ix = _depositos.FindIndex(d => d.Id == depId);
        _cboDeposito.SelectedIndex = ix >= 0 ? ix : 0;
    }

    /// <summary>
    /// Order header laid out in one row. The supplier and document boxes are read-only, so they
    /// change only through the magnifier picker or an import.
    /// </summary>
    private Panel MontarCabecalhoPedido()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 2) };
        _txtFornecedor.Campo.ReadOnly = true;
        var btnFor = MiniBotao("🔍");
        btnFor.Click += (_, _) => EscolherFornecedor();
        Campo(p, "Fornecedor", _txtFornecedor, 0, 6, 470);
        btnFor.Location = new Point(474, 24);
        p.Controls.Add(btnFor);
        _txtDoc.Campo.ReadOnly = true;
        Campo(p, "CNPJ/CPF", _txtDoc, 524, 6, 220);
        Campo(p, "Emissão", _txtEmissao, 760, 6, 180);
        Campo(p, "Previsão Entrega", _txtPrevisao, 950, 6, 150);
        return p;
    }

    /// <summary>
    /// Invoice header in two rows (y 6 and y 66). The second row adds the supplier, document,
    /// access key and a toggle that shows or hides the supplier address panel.
    /// </summary>
    private Panel MontarCabecalhoNota()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 128, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 2) };
        Campo(p, "Emissão", _txtEmissao, 0, 6, 180);
        // Index 0 of `NaturezasComuns` is the blank entry, which `CarregarNovo` selects for a new
        // invoice.
        _cboNatureza.Items.AddRange(NaturezasComuns.Cast<object>().ToArray());
        Campo(p, "Natureza Operação", _cboNatureza, 196, 6, 360);
        _cboFinalidade.Items.AddRange(new object[] { "NF-e normal", "NF-e complementar", "NF-e de ajuste", "Devolução" });
        Campo(p, "Finalidade", _cboFinalidade, 572, 6, 200);
        Campo(p, "Série", _txtSerie, 788, 6, 70);
        Campo(p, "Número", _txtNumeroNota, 868, 6, 150);
        Campo(p, "Modelo", _txtModelo, 1030, 6, 70);

        _txtFornecedor.Campo.ReadOnly = true;
        var btnFor = MiniBotao("🔍");
        btnFor.Click += (_, _) => EscolherFornecedor();
        Campo(p, "Fornecedor", _txtFornecedor, 0, 66, 470);
        btnFor.Location = new Point(474, 84);
        p.Controls.Add(btnFor);
        _txtDoc.Campo.ReadOnly = true;
        Campo(p, "CNPJ/CPF", _txtDoc, 524, 66, 200);
        Campo(p, "Chave de acesso", _txtChave, 740, 66, 300);
        // The arrow text flips between ▾ and ▴ in `AlternarDetalhes` to show whether the address
        // panel is open.
        _btnDetalhes = MiniBotao("▾"); _btnDetalhes.Location = new Point(1054, 84);
        _btnDetalhes.Click += (_, _) => AlternarDetalhes();
        p.Controls.Add(_btnDetalhes);
        return p;
    }

    /// <summary>Painel recolhível com endereço/telefone/CEP/município do fornecedor.</summary>
    private Panel MontarEnderecoFornecedor()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 2), Visible = false };
        Campo(p, "Endereço", _txtEndereco, 0, 4, 430);
        Campo(p, "Número", _txtNumeroEnd, 440, 4, 110);
        Campo(p, "Bairro", _txtBairro, 560, 4, 240);
        Campo(p, "Telefone", _txtTelefone, 810, 4, 160);
        Campo(p, "Município", _txtMunicipio, 980, 4, 240);
        Campo(p, "CEP", _txtCep, 1230, 4, 120);
        return p;
    }

    /// <summary>
    /// Toggles the address panel and keeps the arrow in step. It is a no-op in order mode, where
    /// the panel was never built.
    /// </summary>
    private void AlternarDetalhes()
    {
        if (_pnlEndereco == null) return;
        _pnlEndereco.Visible = !_pnlEndereco.Visible;
        if (_btnDetalhes != null) _btnDetalhes.Text = _pnlEndereco.Visible ? "▴" : "▾";
    }

    // ---------------- faixa de abas: Produtos + abas específicas do tipo ----------------

    private Panel MontarStrip()
    {
        // Each `MontarAba*` call appends its pill and panel to `_abas` in order. The loop below
        // then lines up the pills left to right, 8 px apart.
        var strip = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };

        MontarAbaProdutos();
        if (_nota)
        {
            MontarAbaTotalizacaoNota();
            MontarAbaParcelamento();
            MontarAbaTransporte();
            MontarAbaOutros();
        }
        else
        {
            MontarAbaPagamentoPedido();
            MontarAbaOutros();
        }

        // ---- pills ----
        int x = 24;
        for (int i = 0; i < _abas.Count; i++)
        {
            var b = _abas[i].btn;
            b.Left = x;
            // Copies the loop index so each click handler keeps its own tab number. Capturing `i`
            // itself would give every pill the final count.
            int idx = i;
            b.Click += (_, _) => MostrarAba(idx);
            strip.Controls.Add(b);
            x = b.Right + 8;
        }
        return strip;
    }

    /// <summary>
    /// Every panel is docked to fill `_corpoAbas` and starts hidden. `MostrarAba` makes exactly the
    /// chosen one visible.
    /// </summary>
    private void AddAba(string titulo, Panel painel)
    {
        painel.Dock = DockStyle.Fill;
        painel.Visible = false;
        _corpoAbas.Controls.Add(painel);
        _abas.Add((TabPill(titulo), painel));
    }

    // Aba Produtos: barra de ações + grade de itens
    private void MontarAbaProdutos()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 4) };

        // ---- barra compacta de ações do grid ----
        var barraItens = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo, Padding = new Padding(0, 6, 0, 6) };
        // `MinimumSize` is reset so the fixed 34 px height and the widths below apply.
        var btnAdd = UiTheme.BotaoPrimario("+ Produto"); btnAdd.MinimumSize = new Size(0, 0); btnAdd.Height = 34; btnAdd.Width = 130;
        var btnRem = UiTheme.BotaoSecundario("Remover item"); btnRem.MinimumSize = new Size(0, 0); btnRem.Height = 34; btnRem.Width = 168;
        _btnAddProduto = btnAdd; _btnRemItem = btnRem;
        btnAdd.Location = new Point(0, 6); btnRem.Location = new Point(140, 6);
        btnAdd.Click += (_, _) => AdicionarProduto();
        // The blank new row cannot be removed. After a removal the items are renumbered and the
        // total recomputed, so the sequence stays 1..n without gaps.
        btnRem.Click += (_, _) =>
        {
            if (_grid.CurrentRow != null && !_grid.CurrentRow.IsNewRow)
            {
                _grid.Rows.Remove(_grid.CurrentRow);
                RenumerarItens();
                AtualizarTotais();
            }
        };
        var hint = new Label { Text = "Digite o código ou o nome direto na grade e escolha na lista (↑ ↓ e Enter).  Enter segue: Código → Qtd → próxima linha.", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(320, 14) };
        barraItens.Controls.AddRange(new Control[] { btnAdd, btnRem, hint });

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // A cell enters edit mode as soon as it becomes current, so typing in Código or Descrição
        // starts the search without a click.
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.AllowUserToAddRows = true;
        // Holds the product id. Empty or 0 means the row has not been resolved to a product, and
        // `Grid_CellEndEdit` uses that to decide whether Descrição should trigger a lookup.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RefId", Visible = false });
        _grid.Columns.Add(Col("Item", "Item", 6, true, DataGridViewContentAlignment.MiddleCenter));
        _grid.Columns.Add(Col("Codigo", "Código", 10, false));
        _grid.Columns.Add(Col("Descricao", "Descrição", 30, false));
        _grid.Columns.Add(Col("Unidade", "UN", 7, true));
        // Values are written as text already formatted with `PtBr` by `RecalcularLinha`, so `Dec`
        // reads them back with the same culture.
        _grid.Columns.Add(ColNum("Qtd", "Qtd", 8));
        _grid.Columns.Add(ColNum("VlrUnit", "Preço", 11));
        _grid.Columns.Add(ColNum("DescPct", "Desc. %", 8, "N2"));
        _grid.Columns.Add(Col("Total", "Total", 11, true, DataGridViewContentAlignment.MiddleRight));
        // The CFOP column exists in both modes but is shown only for invoices. Code reading
        // `Cells["Cfop"]` therefore works whatever the mode.
        var cfop = Col("Cfop", "CFOP", 8, false); cfop.Visible = _nota;
        _grid.Columns.Add(cfop);
        // lote/validade da entrada — alimentam o estoque por lote
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LoteNumero", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LoteFabricacao", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LoteValidade", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ControlaLote", Visible = false });
        // Visible text summary of lot and validity, rebuilt from the hidden columns whenever they
        // change.
        var colLote = Col("LoteInfo", "Lote / Validade", 12, true); colLote.Visible = _nota; _grid.Columns.Add(colLote);
        _grid.CellEndEdit += Grid_CellEndEdit;
        // duplo clique abre o editor de lote/validade da linha
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarLoteLinha(_grid.Rows[e.RowIndex]); };

        // wiring do editor de busca: cancelar os handlers antigos antes de anexar
        _grid.EditingControlShowing += (_, e) =>
        {
            if (e.Control is not TextBox tb) return;
            tb.TextChanged -= EditorSug_TextChanged;
            tb.Leave -= EditorSug_Leave;
            var coluna = _grid.CurrentCell is { } atual ? _grid.Columns[atual.ColumnIndex].Name : "";
            if (coluna is "Codigo" or "Descricao")
            {
                tb.TextChanged += EditorSug_TextChanged;
                tb.Leave += EditorSug_Leave;
            }
            else EsconderSugestoes();
        };

        // The grid is added before the button bar so the bar takes the top and the grid fills what
        // remains.
        pnl.Controls.Add(_grid);
        pnl.Controls.Add(barraItens);
        AddAba("Produtos", pnl);

        // Must run after the grid exists: the list is positioned relative to grid cells, and the
        // catalog is needed for the first keystroke.
        ConfigurarSugestoes();
        CarregarCatalogoProdutos();
    }

    /// <summary>
    /// Order payment tab. It reuses the same discount, freight and other-expense boxes that the
    /// invoice totals tab would use; only one of the two tabs is built per mode.
    /// </summary>
    private void MontarAbaPagamentoPedido()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 4) };
        Campo(pnl, "Condição de Pagamento", _txtCondPagto, 0, 8, 300);
        Campo(pnl, "Desconto (R$)", _txtDesconto, 320, 8, 180);
        Campo(pnl, "Frete (R$)", _txtFrete, 520, 8, 180);
        Campo(pnl, "Outras Despesas (R$)", _txtOutras, 720, 8, 180);
        AddAba("Pagamento e Totalização", pnl);
    }

    private void MontarAbaTotalizacaoNota()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 4), AutoScroll = true };
        int w = 180, gap = 196;
        // Places a box by column and row: x = col × 196, y = 8 + row × 60. Example: column 2, row
        // 1 lands at (392, 68), each box 180 px wide.
        void C(string r, CaixaArredondada c, int col, int lin) => Campo(pnl, r, c, col * gap, 8 + lin * 60, w);
        C("Base ICMS", _txtBaseIcms, 0, 0); C("ICMS", _txtIcms, 1, 0);
        C("Base ICMS ST", _txtBaseIcmsSt, 2, 0); C("ICMS ST", _txtIcmsSt, 3, 0);
        C("Base IPI", _txtBaseIpi, 4, 0); C("IPI", _txtIpi, 5, 0);
        C("Base FCP", _txtBaseFcp, 0, 1); C("FCP", _txtFcp, 1, 1);
        C("Base FCP ST", _txtBaseFcpSt, 2, 1); C("FCP ST", _txtFcpSt, 3, 1);
        C("Frete", _txtFrete, 4, 1); C("Seguro", _txtSeguro, 5, 1);
        C("Outras Despesas", _txtOutras, 0, 2); C("Descontos", _txtDesconto, 1, 2);
        // Third row (y 128) in column 2, under Base FCP ST.
        Campo(pnl, "Condição de Pagamento", _txtCondPagto, 2 * gap, 128, w);
        AddAba("Totalização", pnl);
    }

    /// <summary>
    /// Invoice-only installment tab. The generator bar sits at the bottom and the grid fills the
    /// rest. Rows are free text, read back by `ColetarParcelas`.
    /// </summary>
    private void MontarAbaParcelamento()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 4) };
        // Geração de parcelas: N parcelas com dia fixo de vencimento, a partir da Emissão.
        // O usuário revisa as linhas (vencimento/valor) na própria grade e salva.
        var gerar = new Panel { Dock = DockStyle.Bottom, Height = 78, BackColor = UiTheme.Fundo };
        var lblN = UiTheme.RotuloCampo("Nº Parcelas"); lblN.Location = new Point(0, 8);
        // Default one installment; the day box below defaults to 5.
        var txtN = new CaixaArredondada(false) { Bounds = new Rectangle(0, 26, 90, 32), Text = "1" };
        var lblD = UiTheme.RotuloCampo("Dia Vencimento"); lblD.Location = new Point(110, 8);
        var txtDia = new CaixaArredondada(false) { Bounds = new Rectangle(110, 26, 90, 32), Text = "5" };
        var btnGerar = UiTheme.BotaoPrimario("Gerar Parcelas"); btnGerar.MinimumSize = new Size(0, 0); btnGerar.Height = 32; btnGerar.Width = 150; btnGerar.Location = new Point(220, 26);
        var btnLimpar = UiTheme.BotaoSecundario("Limpar"); btnLimpar.MinimumSize = new Size(0, 0); btnLimpar.Height = 32; btnLimpar.Width = 110; btnLimpar.Location = new Point(btnGerar.Right + 12, 26);
        // `Int` keeps only digits: "3x" gives 3, and an empty box gives 0, which `GerarParcelas`
        // raises to one installment.
        btnGerar.Click += (_, _) => GerarParcelas(Int(txtN.Text), Int(txtDia.Text));
        // Clears every installment at once, without confirmation.
        btnLimpar.Click += (_, _) => _grdParcelas.Rows.Clear();
        gerar.Controls.AddRange(new Control[] { lblN, txtN, lblD, txtDia, btnGerar, btnLimpar });

        _grdParcelas.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdParcelas);
        _grdParcelas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grdParcelas.AllowUserToAddRows = true;
        _grdParcelas.Columns.Add(ColP("Vencimento", "Vencimento", 18));
        _grdParcelas.Columns.Add(ColP("Valor", "Valor", 15));
        _grdParcelas.Columns.Add(ColP("Especie", "Espécie", 18));
        _grdParcelas.Columns.Add(ColP("ContaBancaria", "Conta Bancária", 18));
        _grdParcelas.Columns.Add(ColP("PlanoContas", "Plano de Contas", 16));
        _grdParcelas.Columns.Add(ColP("CentroCusto", "Centro de Custo", 15));
        pnl.Controls.Add(_grdParcelas);
        pnl.Controls.Add(gerar);
        AddAba("Parcelamento", pnl);
    }

    private void MontarAbaTransporte()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 4) };
        // The carrier box is read-only, so `_transportadoraId` and the name change together
        // through the picker.
        _txtTransportadora.Campo.ReadOnly = true;
        var btnT = MiniBotao("🔍");
        btnT.Click += (_, _) => EscolherTransportadora();
        Campo(pnl, "Transportadora", _txtTransportadora, 0, 8, 430);
        btnT.Location = new Point(434, 26);
        pnl.Controls.Add(btnT);
        Campo(pnl, "Placa", _txtPlaca, 484, 8, 150);
        // An empty first entry precedes the UF list, so a plate with no state can be chosen.
        _cboUfPlaca.Items.Add(""); _cboUfPlaca.Items.AddRange(QuaviVex.Core.Constantes.Ufs);
        Campo(pnl, "UF", _cboUfPlaca, 644, 8, 90);
        Campo(pnl, "ANTT", _txtAntt, 744, 8, 160);
        Campo(pnl, "Quant.", _txtQtdVol, 0, 68, 120);
        Campo(pnl, "Espécie", _txtEspVol, 130, 68, 200);
        Campo(pnl, "Marca", _txtMarcaVol, 340, 68, 200);
        Campo(pnl, "Peso Bruto", _txtPesoBruto, 550, 68, 150);
        Campo(pnl, "Peso Líquido", _txtPesoLiq, 710, 68, 150);
        _cboFreteConta.Items.AddRange(new object[] { "Sem Frete", "Emitente", "Destinatário", "Terceiros" });
        Campo(pnl, "Frete por Conta", _cboFreteConta, 870, 68, 200);
        AddAba("Transporte", pnl);
    }

    /// <summary>
    /// Built in both modes. Only the observations box is saved for orders; the checkbox and both
    /// combos are copied into the `Compra` only in invoice mode.
    /// </summary>
    private void MontarAbaOutros()
    {
        var pnl = new Panel { BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 4) };
        _chSomaTributos.Location = new Point(0, 26);
        pnl.Controls.Add(_chSomaTributos);
        _cboIndicador.Items.AddRange(new object[] { "Normal", "Diferido", "Isento" });
        Campo(pnl, "Indicador Operação", _cboIndicador, 360, 8, 220);
        _cboPresenca.Items.AddRange(new object[] { "Operação presencial", "Não presencial (internet)", "Não presencial (teleatendimento)", "Operação presencial fora do estabelecimento" });
        Campo(pnl, "Presença do Comprador", _cboPresenca, 600, 8, 320);
        Campo(pnl, "Observações", _txtObs, 0, 68, 920, 90);
        AddAba("Outros", pnl);
    }

    // ---------------- grade: eventos ----------------

    private void Grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        // Skips header clicks and edits that `EscolherSugestao` is ending. Código always
        // re-resolves the product. Descrição resolves only when the row has no product yet, so
        // renaming a filled row keeps its product.
        if (e.RowIndex < 0 || _escolhendoSug) return;
        var r = _grid.Rows[e.RowIndex];
        var nome = _grid.Columns[e.ColumnIndex].Name;
        if (nome == "Codigo") { PreencherProdutoDaLinha(r, "Codigo"); return; }
        if (nome == "Descricao")
        {
            // An empty or unparseable `RefId` leaves `refE` at 0, which counts as "no product".
            int.TryParse(r.Cells["RefId"].Value?.ToString(), out var refE);
            if (refE == 0) PreencherProdutoDaLinha(r, "Descricao");
        }
        else if (nome is "Qtd" or "VlrUnit" or "DescPct") { RecalcularLinha(r); AtualizarTotais(); }
    }

    // ---------------- ações ----------------
    private void AdicionarProduto()
    {
        // Adds a row from the product picker. A cancelled picker adds nothing.
        var pr = Seletores.EscolherProduto(this);
        if (pr == null) return;
        int varId = 0;
        string varDesc = "";
        decimal grade;
        // nota com grade: a variação é resolvida ao salvar; nos demais casos escolhe aqui
        if (!(_nota && pr.ControlaGrade) && !Produtos.GradeUi.EscolherVariacao(this, pr, out varId, out varDesc, out grade)) return;
        // o nome na linha inclui a variação escolhida
        var nomeLinha = string.IsNullOrWhiteSpace(varDesc) ? pr.Nome : $"{pr.Nome} — {varDesc}";
        // Values follow the column order: product id, blank item number, code (or id when there is
        // no code), name, unit, quantity 1, cost (or sale price when cost is not positive), 0 %
        // discount, zero total, and the default CFOP for invoices.
        var idx = _grid.Rows.Add(pr.Id, "", string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
            nomeLinha, pr.UnidadeSaida, 1.ToString("N3", PtBr),
            (pr.Custo > 0 ? pr.Custo : pr.PrecoVenda).ToString("N2", PtBr), "0,00", "0,00", _nota ? PedidoCfopEntrada : "");
        // The (variation id, description) tuple in `Tag` is read back by pattern in `ColetarItens`
        // and `ResolverGradesPendentes`.
        if (varId > 0) _grid.Rows[idx].Tag = (varId, varDesc);
        _grid.Rows[idx].Cells["ControlaLote"].Value = pr.ControlaLote ? "1" : "0";
        // Pre-fills the product's default validity. In an invoice the lot editor shows it and the
        // user may change it.
        if (!string.IsNullOrWhiteSpace(pr.ValidadePadrao)) _grid.Rows[idx].Cells["LoteValidade"].Value = pr.ValidadePadrao; // sugestão editável na Nota
        // Computes the real total before renumbering and summing; the row was added with a
        // placeholder total.
        RecalcularLinha(_grid.Rows[idx]);
        RenumerarItens();
        AtualizarTotais();
        // item com controle de lote já pede o(s) lote(s) na hora
        if (_nota && pr.ControlaLote) EditarLoteLinha(_grid.Rows[idx]);
    }

    // ---------------- sugestões em lista (sobre a própria tela — sem tela nova) ----------------

    private void EditorSug_TextChanged(object? s, EventArgs e)
    {
        // Every keystroke in Código or Descrição rebuilds the suggestion list from the current
        // editor text.
        if (s is TextBox tb) MostrarSugestoes(tb.Text);
    }

    private void EditorSug_Leave(object? s, EventArgs e)
    {
        // adia para deixar o clique no item da lista (MouseDown) acontecer antes de esconder
        BeginInvoke(new Action(EsconderSugestoes));
    }

    /// <summary>
    /// While a cell is being edited, the editing `TextBox` holds focus and `_grid.Focused` is
    /// false, so both have to be checked.
    /// </summary>
    private bool FocoNaGrade()
    {
        if (_grid.CurrentCell == null) return false;
        if (_grid.Focused) return true;
        var ctrl = _grid.EditingControl;
        return ctrl != null && ctrl.Focused;
    }

    /// <summary>Enter avança célula a célula: Código → Qtd → próxima linha.</summary>
    private void AvancarCelula()
    {
        // Example: Enter on row 2 Código goes to row 2 Qtd. On row 2 Qtd it goes to row 3 Código.
        // In any other column it moves to the same column one row down.
        var atual = _grid.CurrentCell;
        if (atual == null || atual.RowIndex < 0) return;
        // Commits the cell first, so `Grid_CellEndEdit` resolves the product or recomputes the row
        // before the focus moves.
        _grid.EndEdit();
        var linha = atual.RowIndex;
        var coluna = _grid.Columns[atual.ColumnIndex].Name;

        string prox; int linhaProx = linha;
        switch (coluna)
        {
            case "Codigo": prox = "Qtd"; break;              // busca → quantidade
            case "Qtd": prox = "Codigo"; linhaProx = linha + 1; break; // → próxima linha, código
            default: prox = coluna; linhaProx = linha + 1; break;      // em outro lugar → mesma coluna da próxima
        }
        // Past the last row, it targets the blank new row; when adding rows is off, it stays on
        // the last row.
        if (linhaProx >= _grid.RowCount) linhaProx = _grid.NewRowIndex >= 0 ? _grid.NewRowIndex : _grid.RowCount - 1;
        if (linhaProx < 0 || linhaProx >= _grid.RowCount) return;
        // Any exception from changing the current cell is swallowed, so Enter never shows an error
        // and focus stays where it was.
        try { _grid.CurrentCell = _grid.Rows[linhaProx].Cells[prox]; _grid.BeginEdit(true); } catch { }
    }

    /// <summary>Entrada rápida: logo que a tela abre, o cursor já está na linha em branco do grid
    /// (primeira célula de edição) pronto para o usuário digitar o nome/código sem clicar no bloco.
    /// BeginInvoke garante que o layout da aba Produtos já terminou antes de focar (CurrentCell exige colunas).</summary>
    private void FocarEntradaRapida()
    {
        // `BeginInvoke` needs a window handle, and a current cell needs columns, so the method
        // quietly does nothing before both exist.
        if (!IsHandleCreated || _grid.Columns.Count == 0) return;
        BeginInvoke(new Action(() =>
        {
            try
            {
                MostrarAba(0); // Produtos visível mesmo atrás das pills
                // Prefers the blank new row. If there is none, the last row is used, and with no
                // rows at all focusing is skipped.
                var linha = _grid.NewRowIndex >= 0 ? _grid.NewRowIndex : _grid.RowCount - 1;
                if (linha < 0) return;
                _grid.Focus();
                _grid.CurrentCell = _grid.Rows[linha].Cells["Codigo"];
                _grid.BeginEdit(true);
            }
            catch { /* foco não é essencial */ }
        }));
    }

    /// <summary>Sequência "1, 2, 3…" nos itens (exibição/impressão).</summary>
    private void RenumerarItens()
    {
        // Counts only real rows, so the blank row never receives a number.
        int seq = 1;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            r.Cells["Item"].Value = (seq++).ToString();
        }
    }

    /// <summary>
    /// Loads the catalog once per view. Any exception is swallowed, leaving the catalog empty;
    /// suggestions then find nothing, but `ResolverProduto` can still query the repository.
    /// </summary>
    private void CarregarCatalogoProdutos()
    {
        try
        {
            _catalogo.Clear();
            _mapProdutos.Clear();
            // catálogo inteiro (sem limite) para a busca e o auto-preenchimento
            foreach (var p in ProdutoRepositorio.Buscar("", "Todos", 1, 100000).Itens)
            {
                _catalogo.Add(p);
                // Trims and skips empty keys. Because the map ignores case, two products named
                // "Parafuso" and "parafuso" share one key, and the first one loaded keeps it.
                void Registrar(string s) { s = (s ?? "").Trim(); if (s.Length > 0 && !_mapProdutos.ContainsKey(s)) _mapProdutos[s] = p.Id; }
                Registrar(p.Nome); Registrar(p.Codigo); Registrar(p.CodigoBarras);
            }
        }
        catch { }
    }

    /// <summary>Preenche a linha (código/descrição/preço) com o produto dado; foco não sai da grade.</summary>
    private void PreencherProdutoDaLinha(DataGridViewRow r, string campo)
    {
        // Reads the text the user typed in the given column. When nothing resolves, the row is
        // left as typed.
        var texto = r.Cells[campo].Value?.ToString();
        var pr = ResolverProduto(texto);
        if (pr == null) return;
        PreencherProduto(r, pr);
    }

    /// <summary>Preenche a linha com um produto, depois de tudo escolhido (também usado pelo picker).</summary>
    private void PreencherProduto(DataGridViewRow r, Produto pr)
    {
        // Code shown is the product code, else its barcode, else its id. Quantity and price are
        // set only when they read as zero, so a quantity of 5 typed beforehand survives picking
        // the product.
        r.Cells["RefId"].Value = pr.Id;
        r.Cells["Codigo"].Value = !string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Codigo
            : (!string.IsNullOrWhiteSpace(pr.CodigoBarras) ? pr.CodigoBarras : pr.Id.ToString());
        r.Cells["Descricao"].Value = pr.Nome;
        r.Cells["Unidade"].Value = pr.UnidadeSaida;
        if (Dec(r.Cells["Qtd"].Value) == 0) r.Cells["Qtd"].Value = (1m).ToString("N3", PtBr);
        if (Dec(r.Cells["VlrUnit"].Value) == 0) r.Cells["VlrUnit"].Value = (pr.Custo > 0 ? pr.Custo : pr.PrecoVenda).ToString("N2", PtBr);
        if (_nota)
        {
            // An invoice row keeps a CFOP already present, for example one from an import, and
            // receives the default only when the cell is blank.
            var cfopAtual = r.Cells["Cfop"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(cfopAtual)) r.Cells["Cfop"].Value = PedidoCfopEntrada;
        }
        r.Cells["ControlaLote"].Value = pr.ControlaLote ? "1" : "0";
        // The product's default validity is copied only into an empty cell, so a validity already
        // entered for the lot is not replaced.
        if (!string.IsNullOrWhiteSpace(pr.ValidadePadrao) && string.IsNullOrWhiteSpace(r.Cells["LoteValidade"].Value?.ToString()))
            r.Cells["LoteValidade"].Value = pr.ValidadePadrao;
        // Same follow-up as in `AdicionarProduto`: row total, numbering, document total, then the
        // lot editor for invoice items that track lots.
        RecalcularLinha(r);
        RenumerarItens();
        AtualizarTotais();
        // ao confirmar o produto da grade, já abre a tela de lote quando o item pede
        if (_nota && pr.ControlaLote) EditarLoteLinha(r);
    }

    /// <summary>Resolve um texto (código / barras / descrição / "código - descrição") para um produto.</summary>
    private Produto? ResolverProduto(string? texto)
    {
        // Lookups run in this order: exact map key, the code part of "code - description", the
        // repository reference lookup with the whole text, then the first catalog item whose code,
        // barcode or name contains the text.
        var t = (texto ?? "").Trim(); if (t.Length == 0) return null;
        if (_mapProdutos.TryGetValue(t, out var pid)) return ProdutoRepositorio.Obter(pid);
        var idx = t.IndexOf(" - ", StringComparison.Ordinal);
        // Example: "123 - Parafuso" has the separator at index 3, so "123" is tried as a code. A
        // leading " - " (index 0) is not treated as a code.
        if (idx > 0)
        {
            var cod = t[..idx].Trim();
            if (_mapProdutos.TryGetValue(cod, out var pid2)) return ProdutoRepositorio.Obter(pid2);
            var porCod = ProdutoRepositorio.ObterPorReferencia(cod, cod, cod);
            if (porCod != null) return porCod;
        }
        var porRef = ProdutoRepositorio.ObterPorReferencia(t, t, t);
        if (porRef != null) return porRef;
        var termo = t.ToLowerInvariant();
        // A substring match returns the first product in catalog order, so a short text such as
        // "a" resolves to whichever product containing it comes first.
        return _catalogo.FirstOrDefault(p => (p.Codigo ?? "").ToLowerInvariant().Contains(termo)
                                             || (p.CodigoBarras ?? "").ToLowerInvariant().Contains(termo)
                                             || (p.Nome ?? "").ToLowerInvariant().Contains(termo));
    }

    private void ConfigurarSugestoes()
    {
        // Guards against adding the list twice if this is ever called again.
        if (_listaSug.IsHandleCreated || Controls.Contains(_listaSug)) return;
        _listaSug.BorderStyle = BorderStyle.FixedSingle;
        // Items are empty strings; `DesenharSugestao` paints each one from `_sugAtuais` by index,
        // so the two lists have to stay the same length.
        _listaSug.DrawMode = DrawMode.OwnerDrawFixed;
        _listaSug.ItemHeight = 34;
        _listaSug.Font = UiTheme.Base;
        _listaSug.BackColor = Color.White;
        _listaSug.IntegralHeight = false;
        _listaSug.TabStop = false;
        _listaSug.Visible = false;
        _listaSug.DrawItem += DesenharSugestao;
        // `MouseDown` fires before the editor's `Leave`, and `Leave` defers the hide with
        // `BeginInvoke`, so a click still picks the product before the list disappears.
        _listaSug.MouseDown += (_, e) =>
        {
            var idx = _listaSug.IndexFromPoint(e.Location);
            if (idx >= 0) { _listaSug.SelectedIndex = idx; EscolherSugestao(); }
        };
        // The list is a child of this control rather than the grid, so it can extend past the
        // grid's edges. `MostrarSugestoes` therefore converts cell coordinates into this control's
        // client space.
        Controls.Add(_listaSug);
        _listaSug.BringToFront();
    }

    /// <summary>Linha da sugestão: código na cor primária, nome com destaque do termo,
    /// preço à direita.</summary>
    private void DesenharSugestao(object? sender, DrawItemEventArgs e)
    {
        // Windows can request indexes that no longer exist while the list is being rebuilt, so
        // those are ignored.
        if (e.Index < 0 || e.Index >= _sugAtuais.Count) return;
        var p = _sugAtuais[e.Index];
        bool sel = (e.State & DrawItemState.Selected) != 0;
        e.Graphics.FillRectangle(new SolidBrush(sel ? Color.FromArgb(238, 242, 255) : Color.White), e.Bounds);

        var codigo = !string.IsNullOrWhiteSpace(p.Codigo) ? p.Codigo : (!string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras : p.Id.ToString());
        var fl = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        TextRenderer.DrawText(e.Graphics, codigo, new Font("Segoe UI Semibold", 9.5f), new Rectangle(e.Bounds.X + 12, e.Bounds.Y, 110, e.Bounds.Height), UiTheme.Primaria, fl);
        DesenharNomeComDestaque(e.Graphics, p.Nome ?? "", _sugTermo, new Rectangle(e.Bounds.X + 128, e.Bounds.Y, e.Bounds.Width - 128 - 150, e.Bounds.Height), UiTheme.Texto);
        // Shows cost, or the sale price when cost is not positive, matching the price the row will
        // be filled with.
        var custo = p.Custo > 0 ? p.Custo : p.PrecoVenda;
        var preco = "R$ " + custo.ToString("N2", PtBr);
        var flr = TextFormatFlags.Right | TextFormatFlags.VerticalCenter;
        var sz = TextRenderer.MeasureText(preco, _fSugPreco);
        TextRenderer.DrawText(e.Graphics, preco, _fSugPreco, new Rectangle(e.Bounds.Right - 12 - sz.Width, e.Bounds.Y, sz.Width, e.Bounds.Height), UiTheme.Sub, flr);
    }

    private static readonly Font _fSugPreco = new("Segoe UI Semibold", 9.75f, FontStyle.Bold);
    private static readonly Font _fSugNomeBold = new(UiTheme.Base, FontStyle.Bold);

    /// <summary>
    /// Splits the name into the text before the match, the match and the rest, and draws them one
    /// after another with the match in bold. Example: "Parafuso Inox" with the term "inox" gives
    /// `hit` 9, so "Parafuso " is normal and "Inox" bold. With no match, the name is drawn whole.
    /// </summary>
    private static void DesenharNomeComDestaque(Graphics g, string nome, string termo, Rectangle rect, Color cor)
    {
        int hit = string.IsNullOrEmpty(termo) ? -1 : nome.IndexOf(termo, StringComparison.OrdinalIgnoreCase);
        if (hit < 0)
        {
            TextRenderer.DrawText(g, nome, UiTheme.Base, rect, cor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }
        int x = rect.X;
        void Seg(string str, Font f)
        {
            if (string.IsNullOrEmpty(str) || x >= rect.Right) return;
            // Measured with unlimited width to get each segment's natural width. `x` then advances
            // by that width so the next segment starts where this one ends.
            int w = TextRenderer.MeasureText(g, str, f, new Size(int.MaxValue, rect.Height), TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter).Width;
            // Only a segment that would cross the right edge is drawn with an ellipsis. Later
            // segments stop once `x` reaches the edge.
            var fl = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | (x + w > rect.Right ? TextFormatFlags.EndEllipsis : 0);
            TextRenderer.DrawText(g, str, f, new Rectangle(x, rect.Y, rect.Right - x, rect.Height), cor, fl);
            x += w;
        }
        Seg(nome[..hit], UiTheme.Base);
        Seg(nome.Substring(hit, termo.Length), _fSugNomeBold);
        Seg(nome[(hit + termo.Length)..], UiTheme.Base);
    }

    /// <summary>
    /// Takes up to 50 catalog products, in catalog order, whose name, code or barcode contains the
    /// trimmed text, ignoring case. A blank text hides the list.
    /// </summary>
    private void MostrarSugestoes(string? texto)
    {
        var t = (texto ?? "").Trim();
        if (t.Length < 1) { EsconderSugestoes(); return; }
        _sugTermo = t;
        var termo = t.ToLowerInvariant();
        _sugAtuais = _catalogo
            .Where(p => (p.Nome ?? "").ToLowerInvariant().Contains(termo)
                     || (p.Codigo ?? "").ToLowerInvariant().Contains(termo)
                     || (p.CodigoBarras ?? "").ToLowerInvariant().Contains(termo))
            .Take(50).ToList();
        // Nothing to anchor to, or nothing found, hides the list instead of showing an empty box.
        if (_sugAtuais.Count == 0 || _grid.CurrentCell == null) { EsconderSugestoes(); return; }

        _listaSug.BeginUpdate();
        _listaSug.Items.Clear();
        // One placeholder per product, inside `BeginUpdate`/`EndUpdate` so the list repaints once.
        foreach (var _ in _sugAtuais) _listaSug.Items.Add("");
        _listaSug.EndUpdate();
        // The first match starts highlighted, so Enter right after typing takes the top result.
        _listaSug.SelectedIndex = 0;

        var rect = _grid.GetCellDisplayRectangle(_grid.CurrentCell.ColumnIndex, _grid.CurrentCell.RowIndex, false);
        var pt = RectangleToClient(_grid.RectangleToScreen(rect));
        // Shows at most 12 rows: 3 matches give 3 × 34 + 2 = 104 px. Width is at least 780 px (or
        // the cell width when wider) and at most the client width minus 8.
        int alt = Math.Min(_sugAtuais.Count, 12) * _listaSug.ItemHeight + 2;
        int largura = Math.Min(ClientSize.Width - 8, Math.Max(rect.Width, 780));
        int maxX = ClientSize.Width - 4;
        // Keeps the list inside the view. Example: client width 1200 and list width 780 give
        // `maxX` 1196, so a cell starting at x 600 places the list at x 416.
        int x = Math.Min(pt.Left, Math.Max(4, maxX - largura));
        _listaSug.Bounds = new Rectangle(x, pt.Bottom, largura, alt);
        _listaSug.Visible = true;
        _listaSug.BringToFront();
    }

    private void EsconderSugestoes()
    {
        if (_listaSug.Visible) _listaSug.Visible = false;
    }

    /// <summary>
    /// Clamps without wrapping: with 3 items, Down on the last item stays on index 2.
    /// </summary>
    private void MoverSugestao(int delta)
    {
        if (_sugAtuais.Count == 0) return;
        _listaSug.SelectedIndex = Math.Clamp(_listaSug.SelectedIndex + delta, 0, _sugAtuais.Count - 1);
    }

    /// <summary>
    /// Returns false when the list is hidden or nothing valid is highlighted, so `ProcessCmdKey`
    /// lets Enter or Tab work normally.
    /// </summary>
    private bool EscolherSugestao()
    {
        if (!_listaSug.Visible || _listaSug.SelectedIndex < 0 || _listaSug.SelectedIndex >= _sugAtuais.Count) return false;
        var pr = _sugAtuais[_listaSug.SelectedIndex];
        // Hidden before the edit ends, so the `Leave` and `TextChanged` that follow do not reopen
        // or re-pick.
        EsconderSugestoes();
        var atual = _grid.CurrentCell;
        if (atual != null && atual.RowIndex >= 0)
        {
            var r = _grid.Rows[atual.RowIndex];
            _escolhendoSug = true;
            // `finally` clears the flag even if ending the edit throws, otherwise later cell edits
            // would never resolve products.
            try { _grid.EndEdit(); } finally { _escolhendoSug = false; }
            PreencherProduto(r, pr);
            // segue para o campo Qtd (digita a quantidade e Enter grava a linha)
            try { _grid.CurrentCell = r.Cells["Qtd"]; _grid.BeginEdit(true); } catch { }
        }
        return true;
    }

    /// <summary>Edita o lote da linha (nº do lote do fornecedor + validade + fabricação).</summary>
    private void EditarLoteLinha(DataGridViewRow r)
    {
        // Only invoice rows marked `ControlaLote` "1" open the dialog. Cancelling leaves the four
        // lot cells as they were.
        if (r.IsNewRow || !_nota) return;
        if ((r.Cells["ControlaLote"].Value?.ToString() ?? "0") != "1") return;
        using var f = new LoteEntradaDialog(r.Cells["Descricao"].Value?.ToString() ?? "",
            r.Cells["LoteNumero"].Value?.ToString() ?? "",
            r.Cells["LoteFabricacao"].Value?.ToString() ?? "",
            r.Cells["LoteValidade"].Value?.ToString() ?? "");
        if (f.ShowDialog(FindForm()) != DialogResult.OK) return;
        r.Cells["LoteNumero"].Value = f.LoteNumero;
        r.Cells["LoteFabricacao"].Value = f.LoteFabricacao;
        r.Cells["LoteValidade"].Value = f.LoteValidade;
        // Display summary: the lot number, plus the validity after a separator when one was given.
        r.Cells["LoteInfo"].Value = f.LoteNumero + (f.LoteValidade.Length > 0 ? "   ·   val " + f.LoteValidade : "");
    }

    /// <summary>
    /// The arithmetic is left to `CompraItem.Recalcular`. The quantity, price and discount are then
    /// written back in normalized form, so text that does not parse ends up shown as zero.
    /// </summary>
    private void RecalcularLinha(DataGridViewRow r)
    {
        var it = new CompraItem
        {
            Quantidade = Dec(r.Cells["Qtd"].Value),
            ValorUnitario = Dec(r.Cells["VlrUnit"].Value),
            DescontoPct = Dec(r.Cells["DescPct"].Value)
        };
        it.Recalcular();
        r.Cells["Qtd"].Value = it.Quantidade.ToString("N3", PtBr);
        r.Cells["VlrUnit"].Value = it.ValorUnitario.ToString("N2", PtBr);
        r.Cells["DescPct"].Value = it.DescontoPct.ToString("N2", PtBr);
        r.Cells["Total"].Value = it.ValorTotal.ToString("N2", PtBr);
    }

    /// <summary>
    /// Sums the total cells of every real row, then subtracts the discount and adds freight,
    /// insurance, other expenses, IPI, ICMS ST and FCP ST. Example: items 1.000,00, discount 50,
    /// freight 30, IPI 20 give R$ 1.000,00. A negative result shows as 0,00.
    /// </summary>
    private void AtualizarTotais()
    {
        decimal prod = 0;
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow) prod += Dec(r.Cells["Total"].Value);
        var tot = prod - Dec(_txtDesconto.Text) + Dec(_txtFrete.Text) + Dec(_txtSeguro.Text) + Dec(_txtOutras.Text)
                  + Dec(_txtIpi.Text) + Dec(_txtIcmsSt.Text) + Dec(_txtFcpSt.Text);
        if (tot < 0) tot = 0;
        _lblTotal.Text = "R$ " + tot.ToString("N2", PtBr);
    }

    /// <summary>
    /// Splits the shown total into `n` installments due one or more months after the emission date.
    /// Example: total 100,00 in 3 gives 33,33, 33,33 and 33,34.
    /// </summary>
    private void GerarParcelas(int n, int dia)
    {
        if (n < 1) n = 1;
        _grdParcelas.Rows.Clear();
        // Parses the label text back to a number after removing the "R$" prefix, so the split
        // always uses the total currently displayed.
        var total = Dec(_lblTotal.Text.Replace("R$", ""));
        var parcela = Math.Round(total / n, 2);
        // Emission is usually "dd/MM/yyyy HH:mm", which pt-BR parsing accepts. Unparseable text
        // falls back to the current date and time.
        var baseDate = DateTime.TryParse(_txtEmissao.Text, PtBr, DateTimeStyles.None, out var emi) ? emi : DateTime.Now;
        for (int i = 0; i < n; i++)
        {
            var venc = baseDate.AddMonths(i + 1);
            // The day is clamped to the month's length: day 31 in February becomes 28 or 29. A day
            // below 1 becomes 1.
            int d = Math.Min(Math.Max(1, dia), DateTime.DaysInMonth(venc.Year, venc.Month));
            venc = new DateTime(venc.Year, venc.Month, d);
            var valor = i == n - 1 ? total - parcela * (n - 1) : parcela; // a última absorve o arredondamento
            // Only the due date and amount are filled; species, bank account, chart of accounts
            // and cost center are left blank for the user.
            _grdParcelas.Rows.Add(venc.ToString("dd/MM/yyyy"), valor.ToString("N2", PtBr), "", "", "", "");
        }
    }

    // ---------------- importar XML ----------------

    /// <summary>Importa uma NF-e a partir do conteúdo XML.</summary>
    public void ImportarDeXml(string xml)
    {
        // Parses the XML text and fills the form. Any parse or fill error is shown as a warning,
        // and the cursor is restored in `finally` either way.
        try { Cursor = Cursors.WaitCursor; PreencherComNfe(ImportadorNfe.Ler(System.Xml.Linq.XDocument.Parse(xml))); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível ler o XML:\n\n" + ex.Message, "Importar XML — Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void ImportarXml()
    {
        // The file filter offers NF-e XML files first but also allows any file.
        using var d = new OpenFileDialog { Title = "Importar XML de NF-e", Filter = "XML de NF-e (*.xml)|*.xml|Todos os arquivos|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Reads straight from the chosen path; errors go to the same warning as text import.
            var nfe = ImportadorNfe.Ler(d.FileName);
            PreencherComNfe(nfe);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível ler o XML:\n\n" + ex.Message, "Importar XML — Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Preenche o formulário com uma NF-e importada (fornecedor, itens, totais, parcelas, transporte).</summary>
    private void PreencherComNfe(NfeImportada nfe)
    {
        // ---- fornecedor (emitente) ----
        var em = nfe.Emitente;
        // Finds the supplier by the emitter's document. When it is unknown and a document exists,
        // a new supplier is created from the emitter data and saved. With no document, the current
        // supplier selection is kept.
        var forn = FornecedorRepositorio.ObterPorDocumento(em.CpfCnpj);
        if (forn == null && !string.IsNullOrWhiteSpace(em.CpfCnpj))
        {
            // "F" when the document is a CPF, otherwise "J".
            forn = new Fornecedor { TipoPessoa = Formatadores.EhCpf(em.CpfCnpj) ? "F" : "J", CpfCnpj = em.CpfCnpj,
                RazaoSocial = em.RazaoSocial, Fantasia = em.Fantasia, InscricaoEstadual = em.InscricaoEstadual,
                Cep = em.Cep, Logradouro = em.Logradouro, Numero = em.Numero, Complemento = em.Complemento,
                Bairro = em.Bairro, CodMunicipio = em.CodMunicipio, Municipio = em.Municipio, Uf = em.Uf, Telefone = em.Telefone };
            forn.Id = FornecedorRepositorio.Salvar(forn);
        }
        if (forn != null)
        {
            _fornecedorId = forn.Id;
            _txtFornecedor.Text = forn.RazaoSocial;
            _txtDoc.Text = Formatadores.CpfCnpj(forn.CpfCnpj);
        }

        // ---- cabeçalho da nota ----
        if (!string.IsNullOrWhiteSpace(nfe.Emissao)) _txtEmissao.Text = nfe.Emissao;
        // Series, number and access key always take the XML values. Emission and model are
        // replaced only when the XML has them.
        _txtSerie.Text = nfe.Serie;
        _txtNumeroNota.Text = nfe.Numero;
        if (!string.IsNullOrWhiteSpace(nfe.Modelo)) _txtModelo.Text = nfe.Modelo;
        _txtChave.Text = nfe.ChaveAcesso;
        if (!string.IsNullOrWhiteSpace(nfe.NaturezaOperacao))
        {
            // A nature not already offered is added to the combo, so the imported value can be
            // selected.
            if (!_cboNatureza.Items.Contains(nfe.NaturezaOperacao)) _cboNatureza.Items.Add(nfe.NaturezaOperacao);
            _cboNatureza.SelectedItem = nfe.NaturezaOperacao;
        }
        _txtEndereco.Text = em.Logradouro; _txtNumeroEnd.Text = em.Numero;
        _txtBairro.Text = em.Bairro; _txtTelefone.Text = em.Telefone;
        _txtMunicipio.Text = em.Municipio; _txtCep.Text = em.Cep;
        // Opens the address panel so the imported emitter address is visible.
        if (_pnlEndereco != null && !_pnlEndereco.Visible) AlternarDetalhes();

        // Holds the emitter's `CpfCnpj`, which, together with the item's supplier code and
        // barcode, is the key of the supplier-to-product map.
        var ufEmitente = nfe.Emitente.CpfCnpj; // para associar (fornecedor, cód.barras/cód.forn.) → produto

        // ---- itens ----
        _grid.Rows.Clear();
        int seq = 1;
        foreach (var it in nfe.Itens)
        {
            // 1º o vínculo já salvo deste fornecedor; 2º a referência no cadastro (barras/código/descrição).
            Produto? prod = null;
            // A mapping saved for this supplier comes first. The product register lookup by
            // barcode, code and description is the fallback.
            if (FornecedorProdutoMapaRepositorio.Resolver(ufEmitente, it.Codigo, it.CodigoBarras) is { } jaVinculado)
                prod = ProdutoRepositorio.Obter(jaVinculado);
            prod ??= ProdutoRepositorio.ObterPorReferencia(it.CodigoBarras, it.Codigo, it.Descricao);
            // Unknown item: Yes links it to an existing product, No creates a product from the XML
            // item using its unit value as both cost and price, and Cancel skips the item.
            if (prod == null)
            {
                // produto novo na entrada — perguntar o vínculo
                var r = MessageBox.Show(FindForm(),
                    "Este item da nota não está vinculado a nenhum produto seu:\n\n" +
                    "• Descrição (fornecedor): " + it.Descricao + "\n" +
                    "• Cód. do fornecedor: " + (string.IsNullOrWhiteSpace(it.Codigo) ? "—" : it.Codigo) + "\n" +
                    "• Cód. de barras: " + (string.IsNullOrWhiteSpace(it.CodigoBarras) ? "SEM GTIN" : it.CodigoBarras) + "\n\n" +
                    "SIM = vincular a um produto que você já tem\n" +
                    "NÃO = criar um produto novo\n" +
                    "CANCELAR = pular este item",
                    "Vincular produto da nota", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) continue;
                if (r == DialogResult.Yes)
                {
                    prod = Seletores.EscolherProduto(this);
                    if (prod == null) continue; // desistiu do picker
                }
                else
                {
                    prod = new Produto { Codigo = it.Codigo, CodigoBarras = it.CodigoBarras, Nome = it.Descricao,
                        Ncm = it.Ncm, Cest = it.Cest,
                        UnidadeSaida = string.IsNullOrWhiteSpace(it.Unidade) ? "UN" : it.Unidade,
                        Custo = it.ValorUnitario, PrecoVenda = it.ValorUnitario };
                    prod.Id = ProdutoRepositorio.Salvar(prod);
                }
                // The link is saved after both Yes and No, so the next import from the same
                // supplier with the same code or barcode resolves without asking.
                FornecedorProdutoMapaRepositorio.Salvar(ufEmitente, it.Codigo, it.CodigoBarras, prod.Id, it.Descricao);
            }
            // produto com grade: distribui a quantidade nas variações (Azul/3 + Preto/2)
            if (!Produtos.GradeUi.DistribuirVariacoes(this, prod, it.Quantidade, out var dist)) continue;
            // Discount as a percentage of the gross value. Example: unit 10,00, quantity 5 and
            // discount 5,00 give 10 %. A zero gross value gives 0.
            var pctDesc = it.ValorUnitario * it.Quantidade > 0 ? it.ValorDesconto / (it.ValorUnitario * it.Quantidade) * 100 : 0;
            var valorLinha = it.ValorTotal - it.ValorDesconto; // total real da linha
            var cod = string.IsNullOrWhiteSpace(prod.Codigo) ? prod.Id.ToString() : prod.Codigo;
            var un = string.IsNullOrWhiteSpace(it.Unidade) ? "UN" : it.Unidade;
            foreach (var (vId, vDesc, vQtd) in dist)
            {
                var nome = string.IsNullOrWhiteSpace(vDesc) ? it.Descricao : it.Descricao + " — " + vDesc;
                // total PROPORCIONAL à quantidade da linha (a própria linha da nota quando não há variações)
                var valorProp = it.Quantidade > 0 ? Math.Round(valorLinha * vQtd / it.Quantidade, 2) : valorLinha;
                // The total is written directly, not through `RecalcularLinha`, so the row shows
                // the invoice's own value for this item.
                var idx = _grid.Rows.Add(prod.Id, seq++, cod, nome, un, vQtd.ToString("N3", PtBr),
                    it.ValorUnitario.ToString("N2", PtBr), pctDesc.ToString("N2", PtBr), valorProp.ToString("N2", PtBr), it.Cfop);
                if (vId > 0) _grid.Rows[idx].Tag = (vId, vDesc);
            }
        }

        // ---- totais ----
        var t = nfe.Totais;
        // Tax totals are taken from the invoice as given. Changing IPI, ICMS ST and FCP ST here
        // also updates the total through the `TextChanged` handlers.
        _txtBaseIcms.Text = t.BaseIcms.ToString("N2", PtBr);
        _txtIcms.Text = t.ValorIcms.ToString("N2", PtBr);
        _txtBaseIcmsSt.Text = t.BaseIcmsSt.ToString("N2", PtBr);
        _txtIcmsSt.Text = t.ValorIcmsSt.ToString("N2", PtBr);
        _txtIpi.Text = t.ValorIpi.ToString("N2", PtBr);
        _txtFcp.Text = t.ValorFcp.ToString("N2", PtBr);
        _txtFcpSt.Text = t.ValorFcpSt.ToString("N2", PtBr);
        _txtFrete.Text = t.Frete.ToString("N2", PtBr);
        _txtSeguro.Text = t.Seguro.ToString("N2", PtBr);
        _txtOutras.Text = t.OutrasDespesas.ToString("N2", PtBr);
        _txtDesconto.Text = "0,00"; // o desconto fica por linha

        // ---- transporte ----
        if (!string.IsNullOrWhiteSpace(nfe.Transporte.Nome))
        {
            var transp = FornecedorRepositorio.ObterPorDocumento(nfe.Transporte.CpfCnpj); // transportadora de terceiro é Fornecedor
            // Only when the invoice names a carrier. The name goes to the text box, while
            // `_transportadoraId` keeps its previous value.
            _txtTransportadora.Text = nfe.Transporte.Nome;
            _txtPlaca.Text = nfe.Transporte.Placa;
            _txtAntt.Text = nfe.Transporte.Antt;
            // Selects the UF only when the XML has one; a value missing from the combo leaves the
            // selection unchanged.
            if (!string.IsNullOrWhiteSpace(nfe.Transporte.UfPlaca)) _cboUfPlaca.SelectedItem = nfe.Transporte.UfPlaca;
            _txtQtdVol.Text = nfe.Transporte.Quantidade;
            _txtEspVol.Text = nfe.Transporte.Especie;
            _txtMarcaVol.Text = nfe.Transporte.Marca;
            _txtPesoBruto.Text = nfe.Transporte.PesoBruto.ToString("N3", PtBr);
            _txtPesoLiq.Text = nfe.Transporte.PesoLiquido.ToString("N3", PtBr);
        }

        // ---- parcelas (cobrança) ----
        _grdParcelas.Rows.Clear();
        // Invoice duplicates replace any installments already in the grid, keeping only due date
        // and amount.
        foreach (var du in nfe.Duplicatas)
            _grdParcelas.Rows.Add(du.Vencimento, du.Valor.ToString("N2", PtBr), "", "", "", "");

        // Recomputed once after all fields are set. The summary message then reports the
        // series/number and how many items and installments came from the file.
        AtualizarTotais();
        MostrarAba(0);
        MessageBox.Show(this, $"NF-e {nfe.Serie}/{nfe.Numero} importada: {nfe.Itens.Count} item(ns), {nfe.Duplicatas.Count} parcela(s).",
            "Importar XML — Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Importa uma NF-e já baixada com o XML completo em Entradas → MD-e.</summary>
    private void ImportarDeMde()
    {
        // The picker's local search refills `docs` on each query, keeping only documents with
        // stored XML. Rows are numbered from 1 by position, so a picked id of 3 means `docs[2]`
        // from the most recent search.
        var docs = new List<MDeDocumento>();
        IReadOnlyList<(int id, string[] v)> listar(string termo)
        {
            docs = MDeRepositorio.Buscar(termo, 1, 100).Itens.Where(d => d.TemXml).ToList();
            return docs.Select((d, i) => (i + 1, new[] { d.Numero, d.Emissao, d.NomeEmit, "R$ " + d.Valor.ToString("N2", PtBr) })).ToList();
        }
        using var seletor = new PickerDialog("Importar NF-e do MD-e (consulte a SEFAZ em Entradas → MD-e)",
            new[] { ("Número", 14), ("Emissão", 18), ("Emitente", 48), ("Valor", 20) }, listar);
        if (seletor.ShowDialog(this) == DialogResult.OK && seletor.SelectedId > 0) ImportarDeXml(docs[seletor.SelectedId - 1].Xml);
    }

    /// <summary>
    /// Lists only open orders among the first 50 search results. The chosen order's supplier,
    /// payment terms, charges, items and installments are copied into this invoice; the order
    /// itself is not changed here.
    /// </summary>
    private void ImportarDePedido()
    {
        var colunas = new[] { ("Número", 14), ("Emissão", 24), ("Fornecedor", 42), ("Total", 20) };
        IReadOnlyList<(int id, string[] v)> listar(string termo) =>
            CompraRepositorio.Buscar("PEDIDO_COMPRA", termo, "Todos", 1, 50)
                .Itens.Where(p => p.Status == "ABERTO")
                .Select(p => (p.Id, new[] { p.Numero.ToString(), p.Emissao, p.FornecedorNome, "R$ " + p.ValorTotal.ToString("N2", PtBr) })).ToList();
        using var seletor = new PickerDialog("Importar de Pedido de Compra", colunas, listar);
        if (seletor.ShowDialog(this) != DialogResult.OK) return;
        // The picker can close with OK and no valid id, in which case `Obter` finds nothing and
        // the import stops.
        var p = CompraRepositorio.Obter(seletor.SelectedId);
        if (p == null) return;
        _fornecedorId = p.FornecedorId;
        _txtFornecedor.Text = p.FornecedorNome;
        _txtDoc.Text = p.FornecedorDoc;
        _txtCondPagto.Text = p.CondicaoPagamento;
        _txtFrete.Text = p.Frete.ToString("N2", PtBr);
        _txtSeguro.Text = p.Seguro.ToString("N2", PtBr);
        _txtOutras.Text = p.OutrasDespesas.ToString("N2", PtBr);
        _txtDesconto.Text = p.Descontos.ToString("N2", PtBr);
        _grid.Rows.Clear();
        int seq = 1;
        // Item rows are added without a variation tag or lot data. Grade products among them are
        // split by `ResolverGradesPendentes` when the invoice is saved.
        foreach (var it in CompraRepositorio.Itens(p.Id))
            _grid.Rows.Add(it.RefId, seq++, it.Codigo, it.Descricao, it.Unidade, it.Quantidade.ToString("N3", PtBr),
                it.ValorUnitario.ToString("N2", PtBr), it.DescontoPct.ToString("N2", PtBr), it.ValorTotal.ToString("N2", PtBr), it.Cfop);
        _grdParcelas.Rows.Clear();
        foreach (var par in CompraRepositorio.Parcelas(p.Id))
            _grdParcelas.Rows.Add(par.Vencimento, par.Valor.ToString("N2", PtBr), par.Especie, par.ContaBancaria, par.PlanoContas, par.CentroCusto);
        AtualizarTotais();
        MostrarAba(0);
    }

    // ---------------- clonar — variante de Carregar(): mesma carga, salvar = INSERT ----------------
    private void ClonarDe(int id)
    {
        // A missing source document opens a blank one instead.
        if (CompraRepositorio.Obter(id) == null) { CarregarNovo(); return; }
        Carregar(id);
        // `Carregar` has just run `AplicarBloqueioLancada` with the source id, which locks a saved
        // invoice. The id must be 0 before the lock is re-applied at 1095, or the clone would stay
        // read-only.
        _id = 0;                                   // força INSERT ao salvar (nunca UPDATE da nota original)
        _status = "ABERTO";
        _origemId = 0; _origemTipo = "";
        // The clone gets the current date and time as emission; its items, charges and
        // installments stay as loaded.
        _txtEmissao.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        if (_nota)
        {
            _txtNumeroNota.Text = "";              // número/série/chave são da SEFAZ; o usuário os informa
            _txtChave.Text = "";
        }
        AtualizarStatus();                          // reexibe o botão Gerar Nota, se cabível no tipo
        AplicarBloqueioLancada();                   // clone nunca nasce read-only
        AtualizarTotais();
        MostrarAba(0);
        MessageBox.Show(this, "Documento clonado como um NOVO em aberto. Ajuste o número/chave e os dados e salve — a nota original não foi alterada.",
            "Clonar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---------------- seletores ----------------
    private void EscolherFornecedor()
    {
        // A cancelled picker keeps the current supplier.
        var f = Seletores.EscolherFornecedor(this);
        if (f == null) return;
        _fornecedorId = f.Id;
        _txtFornecedor.Text = f.RazaoSocial;
        _txtDoc.Text = Formatadores.CpfCnpj(f.CpfCnpj);
    }

    private void EscolherTransportadora()
    {
        // A cancelled picker keeps the current carrier.
        var t = Seletores.EscolherTransportadora(this);
        if (t == null) return;
        _transportadoraId = t.Id;
        _txtTransportadora.Text = t.RazaoSocial;
    }

    // ---------------- carga / gravação ----------------
    private void CarregarNovo()
    {
        // Resets every piece of state that `MontarCompra` reads, so a save afterwards inserts a
        // brand-new open document.
        _id = 0; _fornecedorId = 0; _transportadoraId = 0;
        _status = "ABERTO"; _origemId = 0; _origemTipo = "";
        _txtEmissao.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        _txtPrevisao.Text = DateTime.Now.AddDays(3).ToString("dd/MM/yyyy");
        _txtFornecedor.Text = "";
        _txtDoc.Text = "";
        _txtCondPagto.Text = "";
        // Writing "0,00" to these boxes fires their `TextChanged` handlers, which recompute the
        // total several times while the form is reset.
        foreach (var c in new[] { _txtDesconto, _txtFrete, _txtSeguro, _txtOutras, _txtBaseIcms, _txtIcms, _txtBaseIcmsSt, _txtIcmsSt, _txtBaseIpi, _txtIpi, _txtBaseFcp, _txtFcp, _txtBaseFcpSt, _txtFcpSt, _txtPesoBruto, _txtPesoLiq }) c.Text = "0,00";
        _grid.Rows.Clear();
        _grdParcelas.Rows.Clear();
        // These combos have items only in invoice mode; selecting index 0 in order mode would fail
        // on an empty combo.
        if (_nota)
        {
            _cboNatureza.SelectedIndex = 0; _cboFinalidade.SelectedIndex = 0;
            _txtSerie.Text = "1"; _txtNumeroNota.Text = "";
            _txtModelo.Text = "55"; _txtChave.Text = "";
            // Index 0 of the UF combo is the empty entry; the other three select their first
            // listed option.
            _cboUfPlaca.SelectedIndex = 0; _cboFreteConta.SelectedIndex = 0;
            _cboIndicador.SelectedIndex = 0; _cboPresenca.SelectedIndex = 0;
            _txtTransportadora.Text = ""; _txtPlaca.Text = ""; _txtAntt.Text = ""; _txtQtdVol.Text = "";
            _txtEspVol.Text = ""; _txtMarcaVol.Text = "";
            _chSomaTributos.Checked = false;
            _txtEndereco.Text = ""; _txtNumeroEnd.Text = ""; _txtBairro.Text = ""; _txtTelefone.Text = ""; _txtMunicipio.Text = ""; _txtCep.Text = "";
            // Collapses the address panel if it was left open by a previous document.
            if (_pnlEndereco != null && _pnlEndereco.Visible) AlternarDetalhes();
        }
        _txtObs.Text = "";
        // Order matters: status before the lock, and the lock before the totals, matching
        // `Carregar`.
        AtualizarStatus();
        AplicarBloqueioLancada();
        AtualizarTotais();
    }

    /// <summary>Nota de entrada já gravada: trava a edição (grades, Salvar, itens, Importar);
    /// para desfazer, usa-se Excluir.</summary>
    private void AplicarBloqueioLancada()
    {
        // Only invoices lock. A saved purchase order stays editable and can still be converted.
        _lancada = _nota && _id > 0;
        _grid.ReadOnly = _lancada;
        _grid.AllowUserToAddRows = !_lancada;
        _grdParcelas.ReadOnly = _lancada;
        _grdParcelas.AllowUserToAddRows = !_lancada;
        if (_btnSalvar != null) _btnSalvar.Enabled = !_lancada;
        if (_btnAddProduto != null) _btnAddProduto.Enabled = !_lancada;
        if (_btnRemItem != null) _btnRemItem.Enabled = !_lancada;
        if (_btnImportar != null) _btnImportar.Enabled = !_lancada;
    }

    /// <summary>
    /// Loads the stored document, or starts a new one when the id is not found. All plain text
    /// fields are copied first, then the items and installments, then status, lock and totals.
    /// </summary>
    private void Carregar(int id)
    {
        var c = CompraRepositorio.Obter(id);
        if (c == null) { CarregarNovo(); return; }
        _id = c.Id;
        _fornecedorId = c.FornecedorId;
        _transportadoraId = c.TransportadoraId;
        _status = c.Status;
        _origemId = c.OrigemId; _origemTipo = c.OrigemTipo;
        // Works only when the deposit bar exists. With a single deposit, the stored id is kept
        // only through whatever `DepositoSelecionado` returns, which is 0.
        SelecionarDeposito(c.DepositoId);
        _txtEmissao.Text = c.Emissao;
        _txtPrevisao.Text = c.PrevisaoEntrega;
        _txtFornecedor.Text = c.FornecedorNome;
        _txtDoc.Text = c.FornecedorDoc;
        _txtCondPagto.Text = c.CondicaoPagamento;
        _txtDesconto.Text = c.Descontos.ToString("N2", PtBr);
        _txtFrete.Text = c.Frete.ToString("N2", PtBr);
        _txtSeguro.Text = c.Seguro.ToString("N2", PtBr);
        _txtOutras.Text = c.OutrasDespesas.ToString("N2", PtBr);
        if (_nota)
        {
            // A stored value that is not in the list leaves `SelectedIndex` at -1, so the first
            // entry is chosen. The same pattern repeats for finality, UF, freight payer, indicator
            // and presence.
            _cboNatureza.SelectedItem = c.NaturezaOperacao;
            if (_cboNatureza.SelectedIndex < 0) _cboNatureza.SelectedIndex = 0;
            _cboFinalidade.SelectedItem = c.Finalidade;
            if (_cboFinalidade.SelectedIndex < 0) _cboFinalidade.SelectedIndex = 0;
            _txtSerie.Text = c.Serie;
            _txtNumeroNota.Text = c.NumeroNota;
            _txtModelo.Text = c.Modelo;
            _txtChave.Text = c.ChaveAcesso;
            _txtBaseIcms.Text = c.BaseIcms.ToString("N2", PtBr);
            _txtIcms.Text = c.ValorIcms.ToString("N2", PtBr);
            _txtBaseIcmsSt.Text = c.BaseIcmsSt.ToString("N2", PtBr);
            _txtIcmsSt.Text = c.ValorIcmsSt.ToString("N2", PtBr);
            _txtBaseIpi.Text = c.BaseIpi.ToString("N2", PtBr);
            _txtIpi.Text = c.ValorIpi.ToString("N2", PtBr);
            _txtBaseFcp.Text = c.BaseFcp.ToString("N2", PtBr);
            _txtFcp.Text = c.ValorFcp.ToString("N2", PtBr);
            _txtBaseFcpSt.Text = c.BaseFcpSt.ToString("N2", PtBr);
            _txtFcpSt.Text = c.ValorFcpSt.ToString("N2", PtBr);
            _txtTransportadora.Text = c.TransportadoraNome;
            _txtPlaca.Text = c.Placa;
            _cboUfPlaca.SelectedItem = c.UfPlaca;
            if (_cboUfPlaca.SelectedIndex < 0) _cboUfPlaca.SelectedIndex = 0;
            _txtAntt.Text = c.Antt;
            _txtQtdVol.Text = c.QuantVolumes;
            _txtEspVol.Text = c.EspecieVolumes;
            _txtMarcaVol.Text = c.MarcaVolumes;
            _txtPesoBruto.Text = c.PesoBruto.ToString("N3", PtBr);
            _txtPesoLiq.Text = c.PesoLiquido.ToString("N3", PtBr);
            _cboFreteConta.SelectedItem = c.FretePorConta;
            if (_cboFreteConta.SelectedIndex < 0) _cboFreteConta.SelectedIndex = 0;
            _chSomaTributos.Checked = c.SomaTributosCusto;
            _cboIndicador.SelectedItem = c.IndicadorOperacao;
            if (_cboIndicador.SelectedIndex < 0) _cboIndicador.SelectedIndex = 0;
            _cboPresenca.SelectedItem = c.PresencaComprador;
            if (_cboPresenca.SelectedIndex < 0) _cboPresenca.SelectedIndex = 0;
            _txtEndereco.Text = c.Endereco;
            _txtNumeroEnd.Text = c.NumeroEnd;
            _txtBairro.Text = c.Bairro;
            _txtTelefone.Text = c.Telefone;
            _txtMunicipio.Text = c.Municipio;
            _txtCep.Text = c.Cep;
            // com endereço gravado, mostra o painel de endereço do fornecedor
            if ((!string.IsNullOrWhiteSpace(c.Endereco) || !string.IsNullOrWhiteSpace(c.Municipio))
                && _pnlEndereco != null && !_pnlEndereco.Visible) AlternarDetalhes();
        }
        _txtObs.Text = c.Observacoes;

        _grid.Rows.Clear();
        int seq = 1;
        foreach (var it in CompraRepositorio.Itens(id))
        {
            var idx = _grid.Rows.Add(it.RefId, seq++, it.Codigo, it.Descricao, it.Unidade, it.Quantidade.ToString("N3", PtBr),
                it.ValorUnitario.ToString("N2", PtBr), it.DescontoPct.ToString("N2", PtBr), it.ValorTotal.ToString("N2", PtBr), it.Cfop);
            // The tag is always set here, even when `VariacaoId` is 0; `ResolverGradesPendentes`
            // treats 0 as "variation not chosen yet".
            _grid.Rows[idx].Tag = (it.VariacaoId, it.VariacaoDescricao);
            var rowL = _grid.Rows[idx];
            rowL.Cells["LoteNumero"].Value = it.LoteNumero;
            rowL.Cells["LoteFabricacao"].Value = it.LoteFabricacao;
            rowL.Cells["LoteValidade"].Value = it.LoteValidade;
            // Lot control on a loaded row comes from whether a lot number was stored, not from the
            // product's current setting.
            rowL.Cells["ControlaLote"].Value = it.LoteNumero.Length > 0 ? "1" : "0";
            rowL.Cells["LoteInfo"].Value = it.LoteNumero + (it.LoteValidade.Length > 0 ? "   ·   val " + it.LoteValidade : "");
        }

        _grdParcelas.Rows.Clear();
        foreach (var par in CompraRepositorio.Parcelas(id))
            _grdParcelas.Rows.Add(par.Vencimento, par.Valor.ToString("N2", PtBr), par.Especie, par.ContaBancaria, par.PlanoContas, par.CentroCusto);

        // Status, lock and totals run last so they see the final `_id`, `_status` and item totals.
        AtualizarStatus();
        AplicarBloqueioLancada();
        AtualizarTotais();
    }

    /// <summary>
    /// Shown only for a stored purchase order whose status is `ABERTO`; hidden for invoices and for
    /// new or converted orders.
    /// </summary>
    private void AtualizarStatus()
    {
        // "Gerar Nota" só vale para Pedido de Compra já gravado e ABERTO
        _btnConverter.Visible = !_nota && _id > 0 && _status == "ABERTO";
    }

    /// <summary>
    /// Copies the form into a new `Compra`. Numeric boxes go through `Dec`, so text that does not
    /// parse is saved as 0. The invoice-only block runs only when `_nota` is true.
    /// </summary>
    private Compra MontarCompra()
    {
        var c = new Compra
        {
            Id = _id, Tipo = _tipo,
            Emissao = _txtEmissao.Text.Trim(), PrevisaoEntrega = _txtPrevisao.Text.Trim(),
            FornecedorId = _fornecedorId, FornecedorNome = _txtFornecedor.Text.Trim(), FornecedorDoc = _txtDoc.Text.Trim(),
            CondicaoPagamento = _txtCondPagto.Text.Trim(),
            Descontos = Dec(_txtDesconto.Text), Frete = Dec(_txtFrete.Text), Seguro = Dec(_txtSeguro.Text), OutrasDespesas = Dec(_txtOutras.Text),
            Observacoes = _txtObs.Text.Trim(),
            Status = _status, OrigemId = _origemId, OrigemTipo = _origemTipo,
            DepositoId = DepositoSelecionado()
        };
        if (_nota)
        {
            // For invoices, the entry date is the emission text itself.
            c.DataEntrada = _txtEmissao.Text.Trim();
            c.NaturezaOperacao = _cboNatureza.SelectedItem?.ToString() ?? "";
            // When a combo has nothing selected, fixed defaults are stored: "NF-e normal" here and
            // "Sem Frete", "Normal" and "Operação presencial" below.
            c.Finalidade = _cboFinalidade.SelectedItem?.ToString() ?? "NF-e normal";
            c.Serie = _txtSerie.Text.Trim(); c.NumeroNota = _txtNumeroNota.Text.Trim(); c.Modelo = _txtModelo.Text.Trim(); c.ChaveAcesso = _txtChave.Text.Trim();
            c.BaseIcms = Dec(_txtBaseIcms.Text); c.ValorIcms = Dec(_txtIcms.Text);
            c.BaseIcmsSt = Dec(_txtBaseIcmsSt.Text); c.ValorIcmsSt = Dec(_txtIcmsSt.Text);
            c.BaseIpi = Dec(_txtBaseIpi.Text); c.ValorIpi = Dec(_txtIpi.Text);
            c.BaseFcp = Dec(_txtBaseFcp.Text); c.ValorFcp = Dec(_txtFcp.Text);
            c.BaseFcpSt = Dec(_txtBaseFcpSt.Text); c.ValorFcpSt = Dec(_txtFcpSt.Text);
            c.TransportadoraId = _transportadoraId;
            c.TransportadoraNome = _txtTransportadora.Text.Trim();
            c.Placa = _txtPlaca.Text.Trim(); c.UfPlaca = _cboUfPlaca.SelectedItem?.ToString() ?? ""; c.Antt = _txtAntt.Text.Trim();
            c.QuantVolumes = _txtQtdVol.Text.Trim(); c.EspecieVolumes = _txtEspVol.Text.Trim(); c.MarcaVolumes = _txtMarcaVol.Text.Trim();
            c.PesoBruto = Dec(_txtPesoBruto.Text); c.PesoLiquido = Dec(_txtPesoLiq.Text);
            c.FretePorConta = _cboFreteConta.SelectedItem?.ToString() ?? "Sem Frete";
            c.SomaTributosCusto = _chSomaTributos.Checked;
            c.IndicadorOperacao = _cboIndicador.SelectedItem?.ToString() ?? "Normal";
            c.PresencaComprador = _cboPresenca.SelectedItem?.ToString() ?? "Operação presencial";
            c.Endereco = _txtEndereco.Text.Trim(); c.NumeroEnd = _txtNumeroEnd.Text.Trim(); c.Bairro = _txtBairro.Text.Trim();
            c.Telefone = _txtTelefone.Text.Trim(); c.Municipio = _txtMunicipio.Text.Trim(); c.Cep = _txtCep.Text.Trim();
        }
        return c;
    }

    /// <summary>
    /// Builds one item per real row that has a description; rows left without a description are
    /// dropped silently. A `RefId` that does not parse becomes 0.
    /// </summary>
    private List<CompraItem> ColetarItens()
    {
        var lista = new List<CompraItem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            var desc = r.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            if (desc.Length == 0) continue;
            int.TryParse(r.Cells["RefId"].Value?.ToString(), out var refId);
            // Only a tag holding an (int, string) tuple counts as a variation. Any other tag, or
            // no tag, stores variation 0 with an empty description.
            var (varId, varDesc) = r.Tag is (int v, string d) ? (v, d) : ((int?)null, (string?)null);
            lista.Add(new CompraItem
            {
                RefId = refId, Codigo = r.Cells["Codigo"].Value?.ToString() ?? "", Descricao = desc,
                Unidade = r.Cells["Unidade"].Value?.ToString() ?? "UN",
                Quantidade = Dec(r.Cells["Qtd"].Value), ValorUnitario = Dec(r.Cells["VlrUnit"].Value),
                DescontoPct = Dec(r.Cells["DescPct"].Value), Cfop = r.Cells["Cfop"].Value?.ToString() ?? "",
                VariacaoId = varId ?? 0, VariacaoDescricao = varDesc ?? "",
                LoteNumero = r.Cells["LoteNumero"].Value?.ToString() ?? "",
                LoteFabricacao = r.Cells["LoteFabricacao"].Value?.ToString() ?? "",
                LoteValidade = r.Cells["LoteValidade"].Value?.ToString() ?? ""
            });
        }
        return lista;
    }

    /// <summary>
    /// Antes de salvar a nota, distribui nas variações as linhas de produto com grade que ainda não têm
    /// variação (por exemplo, vindas de pedido de compra ou de XML). A primeira variação reaproveita a
    /// própria linha e as demais entram como linhas novas, com o total proporcional à quantidade.
    /// </summary>
    /// <returns>False se o operador cancelou no meio de algum produto — o caller deve abortar o salvar.</returns>
    private bool ResolverGradesPendentes()
    {
        if (!_nota) return true; // Pedido de Compra não resolve grade
        // Works on a copy of the original rows because new rows are added during the loop; the
        // added rows already carry a variation and must not be split again.
        List<DataGridViewRow> snapshot = new();
        foreach (DataGridViewRow r in _grid.Rows) if (!r.IsNewRow) snapshot.Add(r);
        foreach (var r in snapshot)
        {
            // Rows without a product, rows that already have a variation, and products without a
            // grade are left as they are.
            if (!int.TryParse(r.Cells["RefId"].Value?.ToString(), out var refId) || refId <= 0) continue;
            var (jaVar, _) = r.Tag is (int v, string d) ? (v, d) : (0, "");
            if (jaVar > 0) continue; // já tem variação resolvida — nada a fazer
            var pr = ProdutoRepositorio.Obter(refId);
            if (pr == null || !pr.ControlaGrade) continue;
            var nomeAtual = r.Cells["Descricao"].Value?.ToString() ?? pr.Nome;
            // Removes a " — variation" suffix so it is not appended twice. Example: "Camiseta —
            // Azul" becomes "Camiseta".
            var idxGrade = nomeAtual.IndexOf(" — ", StringComparison.Ordinal);
            if (idxGrade > 0) nomeAtual = nomeAtual[..idxGrade]; // tira a descrição de grade já presente no nome
            var qtdLinha = Dec(r.Cells["Qtd"].Value);
            // Cancelling stops the whole save. Rows split before the cancel remain split in the
            // grid.
            if (!Produtos.GradeUi.DistribuirVariacoes(this, pr, qtdLinha, out var dist)) return false;
            var totalLinha = Dec(r.Cells["Total"].Value);
            var vlrUnit = r.Cells["VlrUnit"].Value?.ToString() ?? "0,00";
            var pctDesc = r.Cells["DescPct"].Value?.ToString() ?? "0,00";
            var cod = r.Cells["Codigo"].Value?.ToString() ?? "";
            var un = r.Cells["Unidade"].Value?.ToString() ?? "UN";
            var cfop = r.Cells["Cfop"].Value?.ToString() ?? "";
            for (int i = 0; i < dist.Count; i++)
            {
                var (vId, vDesc, vQtd) = dist[i];
                // Share of the row total by quantity. Example: row total 100,00 for 5 units gives
                // 40,00 to a variation with 2 units. A zero quantity gives each variation the
                // whole total.
                var totalProp = qtdLinha > 0 ? Math.Round(totalLinha * vQtd / qtdLinha, 2) : totalLinha;
                var nome = string.IsNullOrWhiteSpace(vDesc) ? nomeAtual : nomeAtual + " — " + vDesc;
                // The first variation reuses the existing row, keeping its lot cells. Each further
                // variation becomes a new row with item number 0, which the renumbering below
                // fixes.
                if (i == 0)
                {
                    r.Cells["Descricao"].Value = nome;
                    r.Cells["Qtd"].Value = vQtd.ToString("N3", PtBr);
                    r.Cells["Total"].Value = totalProp.ToString("N2", PtBr);
                    if (vId > 0) r.Tag = (vId, vDesc);
                }
                else
                {
                    var idx2 = _grid.Rows.Add(refId, 0, cod, nome, un, vQtd.ToString("N3", PtBr),
                        vlrUnit, pctDesc, totalProp.ToString("N2", PtBr), cfop);
                    if (vId > 0) _grid.Rows[idx2].Tag = (vId, vDesc);
                }
            }
        }
        // reconta os itens
        int seq = 1;
        // Renumbers all real rows after the split, then refreshes the document total.
        foreach (DataGridViewRow r2 in _grid.Rows) { if (r2.IsNewRow) continue; r2.Cells["Item"].Value = seq++; }
        AtualizarTotais();
        return true;
    }

    /// <summary>
    /// Skips rows where both due date and value are empty or zero. Purchase orders always return an
    /// empty list.
    /// </summary>
    private List<CompraParcela> ColetarParcelas()
    {
        var lista = new List<CompraParcela>();
        if (!_nota) return lista; // Pedido de Compra não tem aba de parcelas
        foreach (DataGridViewRow r in _grdParcelas.Rows)
        {
            if (r.IsNewRow) continue;
            var venc = r.Cells["Vencimento"].Value?.ToString()?.Trim() ?? "";
            var val = Dec(r.Cells["Valor"].Value);
            if (venc.Length == 0 && val == 0) continue;
            lista.Add(new CompraParcela
            {
                Vencimento = venc, Valor = val,
                Especie = r.Cells["Especie"].Value?.ToString() ?? "",
                ContaBancaria = r.Cells["ContaBancaria"].Value?.ToString() ?? "",
                PlanoContas = r.Cells["PlanoContas"].Value?.ToString() ?? "",
                CentroCusto = r.Cells["CentroCusto"].Value?.ToString() ?? ""
            });
        }
        return lista;
    }

    /// <summary>
    /// Permission module name checked for saving and deleting in the current mode.
    /// </summary>
    private string ModuloPerm() => _nota ? "Notas de Entrada" : "Pedidos de Compra";

    /// <summary>
    /// Save sequence: lock check, permission (insert for a new record, edit otherwise), supplier,
    /// items, grade split, re-collection, invoice pricing, then persistence. Any refusal returns
    /// false, which `ConverterAtual` relies on.
    /// </summary>
    private bool Guardar()
    {
        // Nota de Entrada lançada: fica travada — para desfazer tem que EXCLUIR (botão Excluir).
        if (_lancada)
        {
            MessageBox.Show(this,
                "Esta Nota de Entrada já foi lançada e movimentou o estoque.\n\n" +
                "Para manter o estoque confiável, ela não pode ser editada.\n" +
                "Se precisar corrigir, use EXCLUIR (que estorna o estoque) e lance a nota novamente.",
                "Nota já lançada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // permissões — nova: pode inserir; alterar: pode editar
        if (!PermUi.PodeSalvar(this, ModuloPerm(), _id == 0)) return false;
        if (_fornecedorId == 0) { MessageBox.Show(this, "Selecione o Fornecedor.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        // Commits a cell still being edited, so `ColetarItens` sees the last value typed.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        var itens = ColetarItens();
        if (itens.Count == 0) { MessageBox.Show(this, "Adicione ao menos um item.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        if (!ResolverGradesPendentes()) return false; // operador desistiu de escolher a grade — não salva
        // Collected again because `ResolverGradesPendentes` may have changed rows and added new
        // ones.
        itens = ColetarItens(); // re-coleta após a distribuição: a 1ª variação reaproveita a própria linha e as demais chegam como linhas novas
        var c = MontarCompra();
        // Precificação na entrada (Nota de Entrada): tributos da nota (IPI+ICMS-ST+FCP-ST) são rateados
        // como custo por unidade; o diálogo define o preço de venda e a margem de cada produto.
        if (_nota)
        {
            // Invoice taxes spread over product cost: IPI plus ICMS ST plus FCP ST from the totals
            // tab.
            var tributos = c.ValorIpi + c.ValorIcmsSt + c.ValorFcpSt;
            // The spread base is the gross value (quantity × unit price) of rows linked to a
            // product.
            var baseRateio = itens.Where(i => i.RefId > 0).Sum(i => i.Quantidade * i.ValorUnitario);
            var precItens = itens.Where(i => i.RefId > 0).GroupBy(i => i.RefId)
                .Select(g =>
                {
                    var first = g.First();
                    // preço e custo atuais do produto (antes de atualizar)
                    var prodAtual = ProdutoRepositorio.Obter(first.RefId);
                    var grpBase = g.Sum(x => x.Quantidade * x.ValorUnitario);
                    var grpQtd = g.Sum(x => x.Quantidade);
                    // Per-unit share of taxes for one product. Example: taxes 30,00, base
                    // 1.000,00, product base 400,00 over 20 units: 30 × 0,4 ÷ 20 = 0,60 per unit.
                    // It is 0 when there are no taxes, no base or no quantity.
                    var rateio = tributos > 0 && baseRateio > 0 && grpQtd > 0 ? Math.Round(tributos * (grpBase / baseRateio) / grpQtd, 2) : 0m;
                    // One pricing entry per product, however many rows it spans, carrying the
                    // first row's description and unit price plus the product's current sale price
                    // and cost.
                    return new PrecificacaoDialog.Item(first.RefId, first.Descricao, first.ValorUnitario,
                        prodAtual?.PrecoVenda ?? 0m, rateio, prodAtual?.Custo ?? 0m);
                })
                .ToList();
            if (precItens.Count > 0)
            {
                using var f = new PrecificacaoDialog(precItens);
                // Cancelling pricing cancels the save. When confirmed, the new sale prices are
                // written before the document itself is stored.
                if (f.ShowDialog(FindForm()) != DialogResult.OK) return false; // cancelar = não salva
                foreach (var r in f.Resultados) ProdutoRepositorio.AtualizarPrecoVenda(r.ProdutoId, r.PrecoVenda, r.Margem);
            }
        }
        // The id returned is kept, so later saves of the same view update this record.
        _id = CompraRepositorio.Salvar(c, itens, ColetarParcelas());
        _status = c.Status;
        Salvo?.Invoke();
        return true;
    }

    /// <summary>
    /// Converting creates an invoice, so it checks insert permission on invoices and asks for
    /// confirmation. It saves the order first and stops if that save fails.
    /// </summary>
    private void ConverterAtual()
    {
        // Converter = INSERIR uma Nota a partir do pedido (não é alterar uma nota — é criar uma nova)
        if (!PermUi.PodeInserir(this, "Notas de Entrada")) return;
        if (MessageBox.Show(this, "Gerar Nota de Entrada a partir deste pedido?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Taken before `Guardar`, because `Salvo` may make the host drop this view. The later
        // message boxes need an owner that still exists.
        var dono = FindForm(); // Guardar() avisa "Salvo" e a tela volta à listagem (esta view é descartada)
        if (!Guardar()) return;
        var nota = CompraRepositorio.Converter(_id);
        // 0 from `Converter` means no invoice was created.
        if (nota == 0) { MessageBox.Show(dono, "Não foi possível converter.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        var n = CompraRepositorio.Obter(nota);
        MessageBox.Show(dono, $"Nota de Entrada nº {n?.Numero} gerada com sucesso.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Sends the host back to the list after the conversion message.
        Cancelado?.Invoke(); // volta para a listagem, que atualiza
    }

    private void ExcluirAtual()
    {
        // Nothing is stored yet, so deleting simply discards the form.
        if (_id == 0) { Cancelado?.Invoke(); return; } // nova ainda não gravada: "excluir" = descartar
        if (!PermUi.PodeExcluir(this, ModuloPerm())) return;
        // The question uses the document type's singular name in lower case.
        if (MessageBox.Show(this, $"Excluir este {TipoCompra.Singular(_tipo).ToLower()}?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        CompraRepositorio.Excluir(_id);
        // `Salvo` is raised after deletion too, so the host refreshes its list.
        Salvo?.Invoke();
    }

    // ---------------- abas + helpers UI ----------------

    private void MostrarAba(int idx)
    {
        // Exactly one panel ends up visible, and its pill gets the active style. An index outside
        // the list hides every panel.
        for (int i = 0; i < _abas.Count; i++)
        {
            var ativo = i == idx;
            _abas[i].painel.Visible = ativo;
            EstiloTab(_abas[i].btn, ativo);
            if (ativo) _abas[i].painel.BringToFront();
        }
    }

    /// <summary>Pill ativa: fundo na cor primária com texto branco;
    /// inativa: fundo branco, borda clara e texto secundário.</summary>
    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        b.Invalidate();
    }

    /// <summary>
    /// Pill width is the measured text width plus 34 px, enough for the 16 px padding on each side.
    /// </summary>
    private BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 34, AutoSize = false, Top = 6,
            Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand,
            BackColor = Color.White, ForeColor = UiTheme.Sub, CorBorda = UiTheme.Borda,
            Padding = new Padding(16, 0, 16, 0)
        };
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    private BotaoArredondado MiniBotao(string texto)
    {
        return UiTheme.AplicarLupa(new BotaoArredondado
        {
            Text = texto, Raio = 8, Height = 34, Width = 40, AutoSize = false,
            Font = UiTheme.Negrito, Cursor = Cursors.Hand,
            BackColor = UiTheme.Primaria, ForeColor = Color.White, CorBorda = UiTheme.Primaria
        }, texto);
    }

    /// <summary>
    /// Places a caption at (x, y) and the control 18 px below it, with the given width and height
    /// (34 px by default). Every tab and header uses it, so these offsets set the common vertical
    /// spacing.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Text column with a fill weight. Widths are shared out by weight because the grid uses `Fill`
    /// column sizing.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill, bool ro, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleLeft) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill, ReadOnly = ro, DefaultCellStyle = new DataGridViewCellStyle { Alignment = align } };

    // quantidade/preço/desconto: alinhados à direita, formato padrão com 3 casas
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int fill, string formato = "N3") =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = formato } };

    /// <summary>
    /// Installment column with no format or alignment; its values are plain text read back by
    /// `ColetarParcelas`.
    /// </summary>
    private static DataGridViewTextBoxColumn ColP(string nome, string titulo, int fill) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill };

    private static decimal Dec(object? valor) => Dec(valor?.ToString());

    /// <summary>
    /// Parses with pt-BR rules, so "1.234,56" is 1234.56. `NumberStyles.Any` also allows
    /// surrounding spaces and signs. Anything that does not parse counts as 0.
    /// </summary>
    private static decimal Dec(string? s) =>
        decimal.TryParse(s, NumberStyles.Any, PtBr, out var v) ? v : 0m;

    /// <summary>
    /// Keeps only digit characters before parsing: "12a" gives 12. An empty string, or a digit run
    /// too large for an int, gives 0.
    /// </summary>
    private static int Int(string? s) =>
        int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var v) ? v : 0;

    /// <summary>
    /// pt-BR culture shared by every number format and parse in this view, keeping displayed and
    /// re-parsed values consistent.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Naturezas comuns de compra, na ordem em que aparecem no seletor. A primeira é a opção em branco.
    /// </summary>
    private static readonly string[] NaturezasComuns = new[]
    {
        "", "Compra para Comercialização", "Compra para Uso e Consumo",
        "Devolução de Mercadoria", "Devolução de Venda - Consumidor", "Remessa para Conserto"
    };

    /// <summary>CFOP padrão de entrada em nota de compra (compra para comercialização) quando o item ainda não traz CFOP.</summary>
    private const string PedidoCfopEntrada = "1102";
}

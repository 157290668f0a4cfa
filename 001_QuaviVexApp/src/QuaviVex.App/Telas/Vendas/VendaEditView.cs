/*
 * Builds and runs the editor for one sales document whose kind comes from the type string passed
 * to the constructor. The constructor lays out a header, item grid and totals, or a tabbed fiscal
 * body for a non-MEI FATURAMENTO, then loads a record by id or resets to a new one. Items are
 * typed into a DataGridView, where a floating owner-drawn list suggests products from a catalog
 * cached at construction, and each finished cell edit runs RecalcularLinha and AtualizarTotais so
 * line and document totals stay in step. Prices pass through a PrecoContexto cached per client,
 * and choosing a client offers to reprice product lines already entered. Saving gathers the grid
 * and form into a Venda plus item and payment lists, checks permission, client, items and credit,
 * and hands them to VendaRepositorio; the Salvo and Cancelado events tell the host when to leave
 * the screen.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// Cadastro de Orçamento / Pedido de Venda no padrão visual do Horizon Gestão:
/// cabeçalho Número/Data/Cliente/Vendedor, grade de itens, autocomplete na célula do código
/// e avisos de estoque ao salvar.
/// </summary>
public sealed class VendaEditView : UserControl
{
    /// <summary>
    /// Document type string. It picks the title, the permission module, the fiscal or plain layout,
    /// and what TipoVenda.Proximo offers as the next stage.
    /// </summary>
    private readonly string _tipo;
    /// <summary>
    /// Id of the loaded record. A value of 0 means a new, unsaved document: the status label stays
    /// empty, the convert button stays hidden, and delete just leaves the screen.
    /// </summary>
    private int _id;
    private int _clienteId;
    private int _vendedorId;
    /// <summary>
    /// Origin id and origin type are read by Carregar and written back unchanged by MontarVenda.
    /// Nothing on this screen edits them.
    /// </summary>
    private int _origemId;
    /// <summary>
    /// Kept as a field because AtualizarStatus shows, hides and relabels this button after every
    /// load or reset.
    /// </summary>
    private readonly Button _btnConverter;
    /// <summary>
    /// Set only by the carrier picker or by Carregar, and saved only in the fiscal layout.
    /// </summary>
    private int _transportadoraId;
    /// <summary>
    /// Read once from the current company in the constructor. When true, FATURAMENTO is treated as
    /// a non-fiscal document.
    /// </summary>
    private readonly bool _mei;
    /// <summary>
    /// Price context cached for the client stored in _precoCtxCliente. Always reach it through
    /// PrecoCtx, which rebuilds it when the client changes.
    /// </summary>
    private PrecoContexto? _precoCtx;

    /// <summary>
    /// Salvo fires after a save, a delete or an order being invoiced. Cancelado fires on Listagem,
    /// on delete of an unsaved document and after a plain conversion. The host decides what to show
    /// next.
    /// </summary>
    public event Action? Salvo;
    public event Action? Cancelado;

    /// <summary>
    /// True only for FATURAMENTO when the company is not MEI. Both inputs are readonly, so the
    /// layout and the CFOP/CST columns chosen from it in the constructor stay valid for the life of
    /// the view.
    /// </summary>
    private bool Fiscal => _tipo == "FATURAMENTO" && !_mei;

    /// <summary>
    /// Document status. Only ABERTO lets the convert button appear. The value travels into
    /// MontarVenda and is reassigned from the saved object in Guardar.
    /// </summary>
    private string _status = "ABERTO";
    private string _origemTipo = "";

    /// <summary>
    /// The combo shows deposit names, and _depositos holds the matching ids at the same index. Both
    /// are filled together in CriarBarraDeposito, so an index in one is valid in the other.
    /// </summary>
    private readonly ComboArredondado _cboDeposito = new();
    private readonly List<(int Id, string Nome)> _depositos = new();

    /// <summary>
    /// Header inputs shared by both layouts. Only one of MontarCabecalho or MontarCabecalhoFiscal
    /// runs per view, which matters because a WinForms control can have only one parent.
    /// </summary>
    private readonly CaixaArredondada _txtNumero = new(false);
    private readonly CaixaArredondada _txtData = new(false);
    private readonly CaixaArredondada _txtCliente = new(false);
    private readonly CaixaArredondada _txtDocCliente = new(false);
    private readonly CaixaArredondada _txtVendedor = new(false);
    private readonly CaixaArredondada _txtCondPagto = new(false);
    private readonly ComboArredondado _cboNatureza = new();
    private readonly ComboArredondado _cboFinalidade = new();
    private readonly Label _lblStatus = new()
    {
        AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Acento, BackColor = Color.Transparent
    };
    /// <summary>
    /// Item grid. Its column names (Codigo, Qtd, VlrUnit, DescPct, Total, RefId, TipoItem and
    /// others) are used as string keys throughout, so renaming a column breaks those lookups.
    /// </summary>
    private readonly DataGridView _grid = new();

    /// <summary>
    /// Subtotal label; AtualizarTotais is the only method that writes its text.
    /// </summary>
    private readonly Label _lblSubtotal = ValorLabel();
    /// <summary>
    /// Document-level discount, freight and other charges held as pt-BR text. Dec turns unreadable
    /// text into 0, and each TextChanged reruns AtualizarTotais.
    /// </summary>
    private readonly CaixaArredondada _txtDesconto = new(false);
    private readonly CaixaArredondada _txtFrete = new(false);
    private readonly CaixaArredondada _txtOutros = new(false);
    /// <summary>
    /// Grand total label. MontarCorpoFiscal restyles it as a fixed, right-docked label for the
    /// fiscal total bar.
    /// </summary>
    private readonly Label _lblTotal = new()
    {
        AutoSize = true, Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
        ForeColor = UiTheme.Primaria, BackColor = Color.Transparent
    };
    /// <summary>
    /// Observations box. MontarTotais places it in the plain layout and ConteudoOutros places it in
    /// the fiscal one.
    /// </summary>
    private readonly CaixaArredondada _txtObs = new(true);

    // Ordem de Serviço
    private readonly CaixaArredondada _txtOsTecnico = new(false);
    /// <summary>
    /// Service-order inputs. They are placed, reset, loaded and saved only when _tipo is
    /// ORDEM_SERVICO.
    /// </summary>
    private readonly CaixaArredondada _txtOsTecnicoCpf = new(false);
    private readonly CaixaArredondada _txtOsObjeto = new(false);
    private readonly CaixaArredondada _txtOsAtendimento = new(false);
    /// <summary>
    /// Standard combo filled from OsStatusItens in MontarSecaoOS.
    /// </summary>
    private readonly ComboBox _cboOsStatus = UiTheme.Combo();
    private readonly CaixaArredondada _txtOsPrevisao = new(false);
    private readonly CaixaArredondada _txtOsGarantia = new(false);
    private readonly CaixaArredondada _txtOsProblema = new(true);

    // Fiscal
    private readonly ComboArredondado _cboPresenca = new();
    /// <summary>
    /// Presence and freight combos list "code - label" strings. CodigoSelecionado reads the leading
    /// code back as an int, and SelecionarPorCodigo goes the other way.
    /// </summary>
    private readonly ComboArredondado _cboFrete = new();
    private readonly CheckBox _chkConsumidor = UiTheme.Checkbox("Consumidor final");
    private readonly CaixaArredondada _txtTransp = new(false);
    private readonly CaixaArredondada _txtPlaca = new(false);
    private readonly ComboArredondado _cboUfPlaca = new();
    private readonly CaixaArredondada _txtAntt = new(false);
    private readonly CaixaArredondada _txtQtdVol = new(false);
    private readonly CaixaArredondada _txtEspecie = new(false);
    private readonly CaixaArredondada _txtMarca = new(false);
    private readonly CaixaArredondada _txtPesoB = new(false);
    private readonly CaixaArredondada _txtPesoL = new(false);
    /// <summary>
    /// Text summary of the delivery held in _entrega, rewritten by AtualizarResumoEntrega.
    /// </summary>
    private readonly Label _lblEntrega = new();
    /// <summary>
    /// Payment lines with Meio, Vencimento and Valor columns. A line that has a due date counts
    /// toward the credit amount in APrazoDe.
    /// </summary>
    private readonly DataGridView _grdPag = new();
    /// <summary>
    /// Inputs for GerarParcelas: the number of installments and the first due date in dd/MM/yyyy.
    /// </summary>
    private readonly CaixaArredondada _txtNumParc = new(false);
    private readonly CaixaArredondada _txtPrimVenc = new(false);

    /// <summary>
    /// Builds the whole view in one pass. It reads the MEI flag, caches the product catalog, builds
    /// the title strip and footer buttons, picks the fiscal or plain layout, wires the suggestion
    /// list and finally loads the record. A null or non-positive vendaId starts a new document.
    /// </summary>
    public VendaEditView(string tipo, int? vendaId)
    {
        _tipo = tipo;
        _mei = EmpresaRepositorio.Atual().EhMei;
        CarregarCatalogoProdutos();
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        // Picks the icon slug and emoji for the title. NOTA_SERVICO and ORDEM_SERVICO share one
        // pair, and any type not listed, PEDIDO included, falls to the last arm.
        var (slug, emoji) = _tipo switch
        {
            "ORCAMENTO" => ("orcamento", "📝"),
            "FATURAMENTO" => ("nfe", "🧾"),
            "NOTA_SERVICO" or "ORDEM_SERVICO" => ("servicos", "🛠\uFE0F"),
            _ => ("saidas", "🛒"),
        };
        var titulo = UiTheme.CabecalhoTitulo(slug, emoji, _tipo == "FATURAMENTO" ? "Faturamento (NF-e)" : TipoVenda.Singular(_tipo));
        titulo.Location = new Point(24, 12);
        cabecalho.Controls.Add(titulo);
        _lblStatus.Location = new Point(titulo.Right + 16, 20);
        cabecalho.Controls.Add(_lblStatus);
        // The non-fiscal notice appears only for FATURAMENTO under MEI, which is exactly when
        // Fiscal is false for that type.
        if (_tipo == "FATURAMENTO" && _mei)
        {
            cabecalho.Controls.Add(new Label
            {
                Text = "Documento não fiscal — MEI é dispensado de emitir NF-e   ", AutoSize = false, Dock = DockStyle.Right,
                Width = 420, TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Sub, Font = UiTheme.Base,
                BackColor = Color.Transparent
            });
        }

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnListagem = UiTheme.BotaoSecundario("Listagem");
        _btnConverter = UiTheme.BotaoPrimario("Converter", UiTheme.Acento);
        _btnConverter.Visible = false;
        btnSalvar.Click += (_, _) => Guardar();
        btnListagem.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        _btnConverter.Click += (_, _) => ConverterAtual();
        var btnImprimir = UiTheme.BotaoSecundario("Imprimir");
        btnImprimir.Click += (_, _) => Imprimir();
        // Fiscal documents get an Importar button. Plain ones get Fotos do Objeto, but only for
        // ORDEM_SERVICO. BarraDireita receives the buttons in the order given.
        if (Fiscal)
        {
            var btnImportar = UiTheme.BotaoSecundario("Importar");
            btnImportar.Click += (_, _) => ImportarDocumento();
            rodape.Controls.Add(UiTheme.BarraDireita(new Control[] { btnSalvar, _btnConverter, btnImportar, btnImprimir, btnExcluir, btnNovo, btnListagem }));
        }
        else
        {
            var botoes = new List<Control> { btnSalvar, _btnConverter, btnImprimir };
            if (_tipo == "ORDEM_SERVICO")
            {
                var btnFotos = UiTheme.BotaoSecundario("Fotos do Objeto");
                btnFotos.Click += (_, _) => AbrirFotosOS();
                botoes.Add(btnFotos);
            }
            botoes.AddRange(new Control[] { btnExcluir, btnNovo, btnListagem });
            rodape.Controls.Add(UiTheme.BarraDireita(botoes.ToArray()));
        }

        // Any change in discount, freight or other charges refreshes totals at once. The discount
        // limit is checked only when the discount box loses focus, so partial typing is not
        // rejected midway.
        foreach (var caixa in new[] { _txtDesconto, _txtFrete, _txtOutros })
            caixa.Campo.TextChanged += (_, _) => AtualizarTotais();
        _txtDesconto.Campo.Leave += (_, _) => ValidarDescontoTotal();

        // Built before the layouts so it can be docked between them. It is null when there is one
        // deposit or none.
        var barraDeposito = CriarBarraDeposito();
        // The Fill body is added first and the edge panels after it. WinForms docks the last-added
        // control first, so the footer, totals and header strips claim their space before the body
        // fills what remains. Among the Top panels, the one added later sits higher.
        if (Fiscal)
        {
            var cabFiscal = MontarCabecalhoFiscal();
            var corpo = MontarCorpoFiscal();
            Controls.Add(corpo);
            if (barraDeposito is not null) Controls.Add(barraDeposito);
            Controls.Add(cabFiscal);
            Controls.Add(cabecalho);
            Controls.Add(rodape);
        }
        else
        {
            var cab = MontarCabecalho();
            var corpo = MontarCorpo();
            var totais = MontarTotais();
            Controls.Add(corpo);
            // Added after the body, so the OS section docks above the grid and below the header
            // panels.
            if (_tipo == "ORDEM_SERVICO") Controls.Add(MontarSecaoOS());
            if (barraDeposito is not null) Controls.Add(barraDeposito);
            Controls.Add(cab);
            Controls.Add(cabecalho);
            Controls.Add(totais);
            Controls.Add(rodape);
        }

        // Adds the floating suggestion list as a child of this view, after the layout panels, and
        // brings it to the front so it can overlay the grid.
        ConfigurarSugestoes();
        // Carregar itself falls back to CarregarNovo when the id is not found.
        if (vendaId is int id && id > 0) Carregar(id);
        else CarregarNovo();
    }

    /// <summary>
    /// FocarEntradaRapida needs a window handle, so the calls made during construction do nothing.
    /// This call is the one that takes effect on first show.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        FocarEntradaRapida();
    }

    /// <summary>
    /// Keys are routed in priority order. Ctrl+S saves from anywhere after committing any open cell
    /// edit. While the suggestion list is open, the arrow keys, Esc, Enter and Tab drive it.
    /// Otherwise Enter inside the item grid moves to the next entry cell. Returning true consumes
    /// the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.S))
        {
            // EndEdit commits the text being typed so that ColetarItens and ColetarPagamentos see
            // it. Without it, the cell being edited would be saved with its old value.
            _grid.EndEdit();
            _grdPag.EndEdit();
            Guardar();
            return true;
        }
        if (_listaSug.Visible)
        {
            switch (keyData)
            {
                case Keys.Down: MoverSugestao(1); return true;
                case Keys.Up: MoverSugestao(-1); return true;
                case Keys.Escape: EsconderSugestoes(); return true;
                case Keys.Enter:
                case Keys.Tab:
                    // Enter and Tab fall through to normal handling when no suggestion could be
                    // chosen.
                    if (EscolherSugestao()) return true;
                    break;
            }
        }
        // Consuming Enter here replaces the grid's own Enter movement with the order used by
        // AvancarCelula.
        if (keyData == Keys.Enter && FocoNaGrade())
        {
            AvancarCelula();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Attached only to editors of Codigo and Descricao cells. Each keystroke refilters the
    /// suggestions from the editor's current text.
    /// </summary>
    private void EditorSug_TextChanged(object? s, EventArgs e)
    {
        if (s is TextBox tb) MostrarSugestoes(tb.Text);
    }

    /// <summary>
    /// Hiding is queued with BeginInvoke, so it runs after the current focus change has been
    /// handled rather than during it.
    /// </summary>
    private void EditorSug_Leave(object? s, EventArgs e) => BeginInvoke(new Action(EsconderSugestoes));

    /// <summary>
    /// True when a current cell exists and either the grid or its active editing control has focus.
    /// Used so Enter is redirected only inside the item grid.
    /// </summary>
    private bool FocoNaGrade()
    {
        if (_grid.CurrentCell is null) return false;
        if (_grid.Focused) return true;
        var ed = _grid.EditingControl;
        return ed is not null && ed.Focused;
    }

    /// <summary>Enter na grade: Código → Qtd → Código da próxima linha; nas demais colunas desce na mesma coluna.</summary>
    private void AvancarCelula()
    {
        var cel = _grid.CurrentCell;
        if (cel is null || cel.RowIndex < 0) return;
        // Commits the edit first so that CellEndEdit resolves the typed code before focus moves.
        _grid.EndEdit();
        int linha = cel.RowIndex;
        string col = _grid.Columns[cel.ColumnIndex].Name;
        string proxCol;
        int proxLinha = linha;
        // Example: Enter on Codigo of row 2 goes to Qtd of row 2, from there to Codigo of row 3.
        // From Descricao of row 2 it goes to Descricao of row 3.
        if (col == "Codigo") proxCol = "Qtd";
        else if (col == "Qtd") { proxCol = "Codigo"; proxLinha = linha + 1; }
        else { proxCol = col; proxLinha = linha + 1; }
        // Past the last row, the move falls back to the new-row placeholder, or to the last row
        // when no placeholder exists.
        if (proxLinha >= _grid.RowCount)
            proxLinha = _grid.NewRowIndex >= 0 ? _grid.NewRowIndex : _grid.RowCount - 1;
        if (proxLinha < 0 || proxLinha >= _grid.RowCount) return;
        // Any exception from moving the cell or opening the editor is swallowed, leaving the
        // cursor where it was.
        try
        {
            _grid.CurrentCell = _grid.Rows[proxLinha].Cells[proxCol];
            _grid.BeginEdit(true);
        }
        catch { /* navegação é conveniência, nunca bloqueia */ }
    }

    // =========================================================================================
    // Depósito
    // =========================================================================================
    private Panel? CriarBarraDeposito()
    {
        // Refills _depositos from DepositoRepositorio.Listar(true). With one deposit or none, no
        // bar is built and the combo stays empty, so DepositoSelecionado returns 0.
        _depositos.Clear();
        foreach (var d in DepositoRepositorio.Listar(true))
            _depositos.Add((d.Id, d.Nome));
        if (_depositos.Count <= 1) return null;

        var barra = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var lbl = UiTheme.RotuloCampo("Depósito (saída do estoque)");
        lbl.Location = new Point(0, 2);
        // DropDownList blocks free text, so SelectedIndex always points at an entry of _depositos.
        _cboDeposito.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboDeposito.SetBounds(0, 20, 360, 34);
        _cboDeposito.Items.Clear();
        foreach (var (_, nome) in _depositos)
            _cboDeposito.Items.Add(nome);
        // Defaults to the first deposit; Carregar later moves the selection with
        // SelecionarDeposito.
        _cboDeposito.SelectedIndex = 0;
        barra.Controls.Add(lbl);
        barra.Controls.Add(_cboDeposito);
        return barra;
    }

    private int DepositoSelecionado()
    {
        // Returns 0 when nothing is selected, which is always the case when the bar was not built.
        int i = _cboDeposito.SelectedIndex;
        if (i < 0 || i >= _depositos.Count) return 0;
        return _depositos[i].Id;
    }

    private void SelecionarDeposito(int depId)
    {
        // With no bar there is nothing to select. An id not in the list falls back to the first
        // deposit rather than leaving none chosen.
        if (_cboDeposito.Items.Count == 0) return;
        int i = _depositos.FindIndex(d => d.Id == depId);
        _cboDeposito.SelectedIndex = i >= 0 ? i : 0;
    }

    // =========================================================================================
    // Montagem da tela
    // =========================================================================================
    private Panel MontarCabecalho()
    {
        // Plain header at fixed pixel positions, in two rows 56 pixels apart, with each "..."
        // picker button placed right after its read-only box.
        var painel = new Panel { Dock = DockStyle.Top, Height = 116, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        // The number comes from VendaRepositorio.ProximoNumero or from the loaded record, so the
        // box is read-only and tinted.
        _txtNumero.Campo.ReadOnly = true;
        _txtNumero.BackColor = Color.FromArgb(245, 247, 250);
        Campo(painel, "Número", _txtNumero, 0, 6, 120);
        Campo(painel, "Data", _txtData, 136, 6, 130);

        // Client and seller names change only through the pickers, which also set _clienteId and
        // _vendedorId. Blocking typing keeps each name and its id from drifting apart.
        _txtCliente.Campo.ReadOnly = true;
        var btnCliente = MiniBotao("...");
        btnCliente.Click += (_, _) => EscolherCliente();
        Campo(painel, "Cliente", _txtCliente, 282, 6, 430);
        btnCliente.Location = new Point(716, 24);
        painel.Controls.Add(btnCliente);

        // Payment terms stay free text and are saved trimmed.
        _txtCondPagto.Campo.ReadOnly = false;
        Campo(painel, "Condição de Pagamento", _txtCondPagto, 764, 6, 200);

        _txtVendedor.Campo.ReadOnly = true;
        var btnVendedor = MiniBotao("...");
        btnVendedor.Click += (_, _) => EscolherVendedor();
        Campo(painel, "Vendedor", _txtVendedor, 0, 62, 430);
        btnVendedor.Location = new Point(434, 80);
        painel.Controls.Add(btnVendedor);
        return painel;
    }

    private Panel MontarSecaoOS()
    {
        // Service-order block in three rows. The status combo is filled here with Items.Add, so a
        // second call would list each status twice.
        var painel = new Panel { Dock = DockStyle.Top, Height = 224, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        painel.Controls.Add(new Label
        {
            Text = "Dados da Ordem de Serviço", AutoSize = true, Font = new Font("Segoe UI Semibold", 10f),
            ForeColor = UiTheme.Primaria, Location = new Point(0, 2)
        });
        foreach (var s in OsStatusItens) _cboOsStatus.Items.Add(s);
        // Starts at the first status; Carregar replaces it with the saved one.
        _cboOsStatus.SelectedIndex = 0;
        Campo(painel, "Técnico", _txtOsTecnico, 0, 28, 280);
        Campo(painel, "CPF do Técnico", _txtOsTecnicoCpf, 296, 28, 150);
        Campo(painel, "Status da OS", _cboOsStatus, 462, 28, 160);
        Campo(painel, "Tipo de Atendimento", _txtOsAtendimento, 638, 28, 280);
        Campo(painel, "Objeto / Equipamento", _txtOsObjeto, 0, 84, 446);
        Campo(painel, "Previsão de Conclusão", _txtOsPrevisao, 462, 84, 160);
        Campo(painel, "Garantia até", _txtOsGarantia, 638, 84, 160);
        Campo(painel, "Problema Relatado", _txtOsProblema, 0, 140, 918, 60);
        return painel;
    }

    private Panel MontarCabecalhoFiscal()
    {
        // Fiscal header inside a rounded card. The first row holds number, issue date, purpose and
        // nature of operation; the second holds client, tax id and seller.
        var externo = new Panel { Dock = DockStyle.Top, Height = 172, BackColor = UiTheme.Fundo, Padding = new Padding(20, 8, 20, 8) };
        var cartao = new PainelArredondado
        {
            Dock = DockStyle.Fill, Raio = 16, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(22, 16, 22, 16)
        };
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        _txtNumero.Campo.ReadOnly = true;
        _txtNumero.BackColor = Color.FromArgb(245, 247, 250);
        Campo(host, "Número", _txtNumero, 0, 6, 100);
        Campo(host, "Emissão", _txtData, 112, 6, 120);
        // Purposes are "code - label" strings. MontarVenda stores SelectedIndex + 1 and Carregar
        // selects code - 1, so the array order must follow the codes 1 to 4.
        _cboFinalidade.Items.AddRange(Finalidades.Cast<object>().ToArray());
        Campo(host, "Finalidade", _cboFinalidade, 244, 6, 210);

        // Filled from NaturezaOperacaoRepositorio.Listar(true). SelecionarNatureza may later
        // append an entry that is not in this list.
        foreach (var n in NaturezaOperacaoRepositorio.Listar(true))
            _cboNatureza.Items.Add(n.Descricao);
        // DropDownList means the user can pick only listed natures. A saved value that is missing
        // from the list is appended by SelecionarNatureza.
        _cboNatureza.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        Campo(host, "Natureza da Operação", _cboNatureza, 466, 6, 336);
        var btnNovaNat = new BotaoArredondado
        {
            Text = "+", Raio = 8, Height = 34, Width = 40, AutoSize = false, Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Cursor = Cursors.Hand, BackColor = UiTheme.Primaria, ForeColor = Color.White, CorBorda = UiTheme.Primaria
        };
        // The "+" button opens the nature editor, then reloads the list and selects the nature
        // just saved.
        btnNovaNat.Click += (_, _) => AbrirNovaNatureza();
        btnNovaNat.Location = new Point(806, 24);
        host.Controls.Add(btnNovaNat);

        _txtCliente.Campo.ReadOnly = true;
        var btnCliente = MiniBotao("...");
        btnCliente.Click += (_, _) => EscolherCliente();
        Campo(host, "Cliente", _txtCliente, 0, 66, 420);
        btnCliente.Location = new Point(424, 84);
        host.Controls.Add(btnCliente);

        // Tax id is display only, filled from the chosen client or the loaded record.
        _txtDocCliente.Campo.ReadOnly = true;
        _txtDocCliente.BackColor = Color.FromArgb(245, 247, 250);
        Campo(host, "CNPJ / CPF", _txtDocCliente, 474, 66, 170);

        _txtVendedor.Campo.ReadOnly = true;
        var btnVendedor = MiniBotao("...");
        btnVendedor.Click += (_, _) => EscolherVendedor();
        Campo(host, "Vendedor", _txtVendedor, 656, 66, 260);
        btnVendedor.Location = new Point(920, 84);
        host.Controls.Add(btnVendedor);

        cartao.Controls.Add(host);
        externo.Controls.Add(cartao);
        return externo;
    }

    /// <summary>
    /// Builds the 40×34 picker button, then passes it together with its text through
    /// UiTheme.AplicarLupa before returning it.
    /// </summary>
    private BotaoArredondado MiniBotao(string texto)
        => UiTheme.AplicarLupa(new BotaoArredondado
        {
            Text = texto, Raio = 8, Height = 34, Width = 40, AutoSize = false, Font = UiTheme.Negrito,
            Cursor = Cursors.Hand, BackColor = UiTheme.Primaria, ForeColor = Color.White, CorBorda = UiTheme.Primaria
        }, texto);

    private Panel MontarCorpo()
    {
        // The grid is added before the toolbar, so the Fill grid is docked last and sits under the
        // Top toolbar.
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 4) };
        corpo.Controls.Add(MontarGrade());
        corpo.Controls.Add(MontarToolbarItens());
        return corpo;
    }

    /// <summary>Corpo da NF-e: abas em pílula (Produtos, Totalização, Parcelamento, Transporte, Outros)
    /// e barra com o total da nota.</summary>
    private Control MontarCorpoFiscal()
    {
        // Fiscal body: a card with pill tabs and one stacked page per tab, plus a total bar docked
        // at the bottom with a 10-pixel gap above it.
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 2, 20, 10) };

        var barraTotal = new PainelArredondado
        {
            Dock = DockStyle.Bottom, Height = 56, Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(22, 0, 22, 0)
        };
        var lblTitTotal = new Label
        {
            Text = "TOTAL DA NF-e", Dock = DockStyle.Left, Width = 200, Font = new Font("Segoe UI Semibold", 9.5f),
            ForeColor = UiTheme.Sub, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent
        };
        // _lblTotal was created with AutoSize for the plain layout. Here it becomes a fixed,
        // right-docked, right-aligned label, so the amount hugs the right edge of the bar.
        _lblTotal.AutoSize = false;
        _lblTotal.Dock = DockStyle.Right;
        _lblTotal.Width = 300;
        _lblTotal.Font = new Font("Segoe UI Semibold", 17f, FontStyle.Bold);
        _lblTotal.ForeColor = UiTheme.Primaria;
        _lblTotal.TextAlign = ContentAlignment.MiddleRight;
        _lblTotal.BackColor = Color.Transparent;
        barraTotal.Controls.Add(_lblTotal);
        barraTotal.Controls.Add(lblTitTotal);

        var espaco = new Panel { Dock = DockStyle.Bottom, Height = 10, BackColor = UiTheme.Fundo };

        var cartao = new PainelArredondado
        {
            Dock = DockStyle.Fill, Raio = 16, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(22, 14, 22, 14)
        };
        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        // Each page is built once, and all pages are stacked in one Fill panel and hidden. The
        // pills only toggle which page is visible, so values typed in a hidden tab are kept.
        var paineis = new[] { ConteudoProdutos(), ConteudoTotalizacao(), ConteudoParcelamento(), ConteudoTransporte(), ConteudoOutros() };
        foreach (var p in paineis)
        {
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            conteudo.Controls.Add(p);
        }

        // WrapContents set to false keeps all five pills on one row.
        var abas = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 52, BackColor = Color.White, Padding = new Padding(0, 4, 0, 12), WrapContents = false
        };
        var defs = new (string Texto, string Slug, string Emoji)[]
        {
            ("Produtos", "produtos", "📦"),
            ("Totalização", "financeiro", "🧮"),
            ("Parcelamento", "receber", "💳"),
            ("Transporte", "transportadoras", "🚚"),
            ("Outros", "auxiliares", "🧩"),
        };
        var pills = new List<BotaoArredondado>();
        for (int n = 0; n < defs.Length; n++)
        {
            var pill = PilulaAba(defs[n].Texto, defs[n].Slug, defs[n].Emoji);
            // Copies the loop index before the lambda captures it. A for-loop variable is shared
            // by all iterations, so capturing n would make every pill open index 5.
            int ii = n;
            pill.Click += (_, _) => Mostrar(ii);
            pills.Add(pill);
            abas.Controls.Add(pill);
        }

        cartao.Controls.Add(conteudo);
        cartao.Controls.Add(abas);
        corpo.Controls.Add(cartao);
        corpo.Controls.Add(espaco);
        corpo.Controls.Add(barraTotal);
        // Shows Produtos first. The focus call inside does nothing yet, because the handle does
        // not exist during construction.
        Mostrar(0);
        return corpo;

        // Local tab switcher. It shows only page idx, styles its pill as active and the others as
        // idle, and on Produtos puts the cursor in the grid's Codigo cell.
        void Mostrar(int idx)
        {
            for (int a = 0; a < paineis.Length; a++)
            {
                paineis[a].Visible = a == idx;
                EstiloAba(pills[a], a == idx);
            }
            paineis[idx].BringToFront();
            if (idx == 0) FocarEntradaRapida();
        }
    }

    /// <summary>
    /// Pill button for one tab, holding an 18-pixel icon and the label.
    /// </summary>
    private static BotaoArredondado PilulaAba(string texto, string slug, string emoji)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 36, AutoSize = false, Top = 4, Font = new Font("Segoe UI Semibold", 9.75f),
            Cursor = Cursors.Hand, BackColor = Color.White, ForeColor = UiTheme.Sub, CorBorda = UiTheme.Borda,
            Padding = new Padding(16, 0, 16, 0), Margin = new Padding(0, 0, 8, 0), IconeCentralizado = true
        };
        b.Image = Icones.Obter(slug, emoji, 18);
        // Width is the measured text plus 18 for the icon, plus 8, plus 40. For example, a label
        // that measures 70 pixels gives a 136-pixel pill.
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 18 + 8 + 40;
        return b;
    }

    /// <summary>
    /// Active pills use the primary colour with white text and border; idle pills are white with
    /// muted text. Invalidate asks for a repaint with the new colours.
    /// </summary>
    private static void EstiloAba(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        b.Invalidate();
    }

    private FlowLayoutPanel MontarToolbarItens()
    {
        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo, Padding = new Padding(0, 6, 0, 6),
            WrapContents = false, FlowDirection = FlowDirection.LeftToRight
        };
        var btnServico = UiTheme.BotaoPrimario("+ Serviço");
        // MinimumSize is cleared so the fixed 34-pixel height and the widths below take effect
        // over any minimum the theme factory set.
        btnServico.MinimumSize = new Size(0, 0);
        btnServico.Height = 34;
        btnServico.Width = 120;
        btnServico.Margin = new Padding(0, 0, 8, 0);
        var btnRemover = UiTheme.BotaoSecundario("Remover item");
        btnRemover.MinimumSize = new Size(0, 0);
        btnRemover.Height = 34;
        btnRemover.Width = 150;
        btnRemover.Margin = new Padding(0, 0, 8, 0);
        btnServico.Click += (_, _) => AdicionarServico();
        btnRemover.Click += (_, _) =>
        {
            // The placeholder new row cannot be removed, so it is skipped. Totals are refreshed
            // after a real row goes.
            var r = _grid.CurrentRow;
            if (r is not null && !r.IsNewRow)
            {
                _grid.Rows.Remove(r);
                AtualizarTotais();
            }
        };
        var dica = new Label
        {
            Text = "Digite o código ou o nome na grade e escolha o produto na lista que aparece (↑ ↓ e Enter).  Enter segue: Código → Qtd → próxima linha.",
            AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Margin = new Padding(4, 8, 16, 0)
        };
        barra.Controls.AddRange(new Control[] { btnServico, btnRemover, dica });
        return barra;
    }

    private DataGridView MontarGrade()
    {
        // EditOnEnter opens the cell editor as soon as a cell gets focus, so typing goes straight
        // into the editing TextBox that the suggestion list listens to.
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Keeps a trailing new row that AvancarCelula and FocarEntradaRapida use as the entry
        // point. Every loop over rows skips it through IsNewRow.
        _grid.AllowUserToAddRows = true;

        // Hidden RefId holds the product or service id and hidden TipoItem holds P or S; the
        // visible Tipo column mirrors TipoItem. The row Tag carries the variation id and text as a
        // tuple.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RefId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "TipoItem", Visible = false });
        _grid.Columns.Add(Col("TipoLabel", "Tipo", 9, true));
        _grid.Columns.Add(Col("Codigo", "Código", 11, false));
        _grid.Columns.Add(Col("Descricao", "Descrição", 34, false));
        _grid.Columns.Add(Col("Unidade", "Unid.", 8, true));
        // Cells hold pt-BR strings written by RecalcularLinha and read back through Dec.
        _grid.Columns.Add(ColNum("Qtd", "Qtd.", 8, "N3"));
        _grid.Columns.Add(ColNum("VlrUnit", "Vlr. Unit.", 12, "N3"));
        _grid.Columns.Add(ColNum("DescPct", "Desc. %", 8, "N2"));
        _grid.Columns.Add(Col("Total", "Total", 12, true, DataGridViewContentAlignment.MiddleRight));
        // CFOP and CST columns exist only in the fiscal layout, which is why ColetarItens,
        // ImportarItem and Carregar touch them only under Fiscal.
        if (Fiscal)
        {
            _grid.Columns.Add(Col("Cfop", "CFOP", 7, false));
            _grid.Columns.Add(Col("Cst", "CST/CSOSN", 8, false));
        }
        // Users without price permission cannot edit the unit price or the line discount. Prices
        // then come only from product selection and the price context.
        if (Permissoes.NaoAlterarPreco)
        {
            _grid.Columns["VlrUnit"]!.ReadOnly = true;
            _grid.Columns["DescPct"]!.ReadOnly = true;
        }

        _grid.CellEndEdit += Grid_CellEndEdit;
        // The grid may hand the same editing TextBox out again for other cells. The handlers are
        // therefore removed first and added back only for Codigo and Descricao, which keeps them
        // from stacking up.
        _grid.EditingControlShowing += (_, e) =>
        {
            if (e.Control is not TextBox editor) return;
            editor.TextChanged -= EditorSug_TextChanged;
            editor.Leave -= EditorSug_Leave;
            var cel = _grid.CurrentCell;
            string col = cel is not null ? _grid.Columns[cel.ColumnIndex].Name : "";
            // Only code and description cells get suggestions; moving to any other cell closes the
            // list.
            if (col is "Codigo" or "Descricao")
            {
                editor.TextChanged += EditorSug_TextChanged;
                editor.Leave += EditorSug_Leave;
                return;
            }
            EsconderSugestoes();
        };
        // Double-clicking the read-only Tipo or Unid. cell opens a picker that replaces the whole
        // line with another item of the same kind.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            if (col is "TipoLabel" or "Unidade")
                SubstituirItem(_grid.Rows[e.RowIndex]);
        };
        return _grid;
    }

    private Panel ConteudoProdutos()
    {
        // Fiscal Produtos tab: the same grid and toolbar as the plain body, inside a white panel.
        var p = new Panel { BackColor = Color.White, Padding = new Padding(2) };
        p.Controls.Add(MontarGrade());
        p.Controls.Add(MontarToolbarItens());
        return p;
    }

    /// <summary>
    /// Fiscal totals tab. It uses the same discount, freight and other boxes as the plain totals
    /// strip, so the TextChanged and Leave wiring done in the constructor applies here too.
    /// </summary>
    private Panel ConteudoTotalizacao()
    {
        var p = new Panel { BackColor = Color.White, Padding = new Padding(8), AutoScroll = true };
        var lbl = UiTheme.RotuloCampo("Subtotal (produtos)");
        lbl.Location = new Point(0, 8);
        _lblSubtotal.Location = new Point(0, 26);
        p.Controls.Add(lbl);
        p.Controls.Add(_lblSubtotal);
        Campo(p, "Desconto (R$)", _txtDesconto, 0, 66, 160);
        Campo(p, "Frete (R$)", _txtFrete, 176, 66, 160);
        Campo(p, "Outros (R$)", _txtOutros, 352, 66, 160);
        return p;
    }

    private Panel ConteudoParcelamento()
    {
        var p = new Panel { BackColor = Color.White, Padding = new Padding(8) };
        var topo = new Panel { Dock = DockStyle.Top, Height = 106, BackColor = Color.White };
        topo.Controls.Add(new Label
        {
            Text = "Formas de pagamento — sem vencimento = à vista; com vencimento = parcela/boleto.",
            AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(0, 2)
        });
        var btnLinha = UiTheme.BotaoSecundario("+ Linha");
        btnLinha.SetBounds(0, 52, 104, 40);
        var btnRemover = UiTheme.BotaoSecundario("Remover");
        btnRemover.SetBounds(btnLinha.Right + 8, 52, 112, 40);
        // Adds a cash line with no due date and a zero value. While both stay empty,
        // ColetarPagamentos skips the line.
        btnLinha.Click += (_, _) => _grdPag.Rows.Add("Dinheiro", "", "0,00");
        btnRemover.Click += (_, _) =>
        {
            var r = _grdPag.CurrentRow;
            if (r is not null && !r.IsNewRow) _grdPag.Rows.Remove(r);
        };
        topo.Controls.Add(btnLinha);
        topo.Controls.Add(btnRemover);

        // The installment inputs follow the two buttons, 28 pixels after Remover and 14 pixels
        // apart from each other.
        int x = btnRemover.Right + 28;
        CampoLinha(topo, "Nº parcelas", _txtNumParc, x, 52, 96, 40);
        CampoLinha(topo, "1º vencimento", _txtPrimVenc, x + 96 + 14, 52, 140, 40);
        var btnGerar = UiTheme.BotaoSecundario("Gerar parcelas");
        btnGerar.SetBounds(_txtPrimVenc.Right + 14, 52, 160, 40);
        btnGerar.Click += (_, _) => GerarParcelas();
        topo.Controls.Add(btnGerar);

        _grdPag.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdPag);
        _grdPag.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grdPag.EditMode = DataGridViewEditMode.EditOnEnter;
        // Grid data errors, such as a Meio value that is not in the combo list, are cancelled
        // silently instead of raising a dialog.
        _grdPag.DataError += (_, e) => e.Cancel = true;
        var colMeio = new DataGridViewComboBoxColumn { Name = "Meio", HeaderText = "Meio", FillWeight = 34, FlatStyle = FlatStyle.Flat };
        // Payment means come from MeioPagamentoNfe.Rotulos, and the chosen label string is what
        // gets saved.
        colMeio.Items.AddRange(MeioPagamentoNfe.Rotulos.Cast<object>().ToArray());
        _grdPag.Columns.Add(colMeio);
        _grdPag.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vencimento", HeaderText = "Vencimento (dd/MM/aaaa)", FillWeight = 33 });
        _grdPag.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Valor", HeaderText = "Valor (R$)", FillWeight = 33,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        p.Controls.Add(_grdPag);
        p.Controls.Add(topo);
        return p;
    }

    private Panel ConteudoTransporte()
    {
        var p = new Panel { BackColor = Color.White, Padding = new Padding(8), AutoScroll = true };
        // Freight options are "code - label" strings; MontarVenda saves the leading number through
        // CodigoSelecionado.
        _cboFrete.Items.AddRange(Fretes.Cast<object>().ToArray());
        Campo(p, "Modalidade do Frete", _cboFrete, 0, 6, 370);

        _txtTransp.Campo.ReadOnly = true;
        Campo(p, "Transportadora", _txtTransp, 0, 66, 420);
        var btnTransp = UiTheme.BotaoSecundario("Selecionar...");
        btnTransp.MinimumSize = new Size(0, 0);
        btnTransp.Height = 34;
        btnTransp.Width = 130;
        btnTransp.Location = new Point(428, 84);
        // Choosing a carrier sets its id and name and, when the carrier has a state, preselects it
        // as the plate's UF.
        btnTransp.Click += (_, _) =>
        {
            var t = Ui.Seletores.EscolherTransportadora(this);
            if (t is null) return;
            _transportadoraId = t.Id;
            _txtTransp.Text = t.RazaoSocial;
            if (!string.IsNullOrWhiteSpace(t.Uf)) _cboUfPlaca.SelectedItem = t.Uf;
        };
        p.Controls.Add(btnTransp);

        Campo(p, "Placa do Veículo", _txtPlaca, 0, 126, 160);
        // An empty first entry lets the plate UF stay blank. CarregarNovo and Carregar select it
        // to mean none.
        _cboUfPlaca.Items.Add("");
        _cboUfPlaca.Items.AddRange(Constantes.Ufs);
        Campo(p, "UF", _cboUfPlaca, 176, 126, 90);
        Campo(p, "ANTT / RNTRC", _txtAntt, 282, 126, 180);
        Campo(p, "Qtd. Volumes", _txtQtdVol, 0, 186, 130);
        Campo(p, "Espécie", _txtEspecie, 146, 186, 200);
        Campo(p, "Marca", _txtMarca, 362, 186, 200);
        Campo(p, "Peso Bruto (kg)", _txtPesoB, 0, 246, 160);
        Campo(p, "Peso Líquido (kg)", _txtPesoL, 176, 246, 160);

        p.Controls.Add(new Panel { BackColor = UiTheme.Borda, Location = new Point(0, 300), Size = new Size(600, 1) });
        p.Controls.Add(new Label
        {
            Text = "Entrega / Expedição", Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, AutoSize = true, Location = new Point(0, 314)
        });
        // A maximum width with zero height lets the label wrap at 590 pixels and grow downwards.
        _lblEntrega.AutoSize = true;
        _lblEntrega.MaximumSize = new Size(590, 0);
        _lblEntrega.ForeColor = UiTheme.Sub;
        _lblEntrega.Location = new Point(0, 340);
        p.Controls.Add(_lblEntrega);
        var btnEntrega = UiTheme.BotaoSecundario("Definir entrega…");
        btnEntrega.MinimumSize = new Size(0, 0);
        btnEntrega.Height = 36;
        btnEntrega.Width = 200;
        btnEntrega.Location = new Point(0, 372);
        btnEntrega.Click += (_, _) => AbrirEntrega();
        p.Controls.Add(btnEntrega);
        // Fills the summary once at build time; CopiarEntregaDe and AbrirEntrega keep it current
        // afterwards.
        AtualizarResumoEntrega();
        return p;
    }

    private Panel ConteudoOutros()
    {
        var p = new Panel { BackColor = Color.White, Padding = new Padding(8), AutoScroll = true };
        // Presence options are "code - label" strings read back by CodigoSelecionado.
        _cboPresenca.Items.AddRange(Presencas.Cast<object>().ToArray());
        Campo(p, "Presença do Comprador", _cboPresenca, 0, 6, 340);
        _chkConsumidor.Location = new Point(360, 30);
        p.Controls.Add(_chkConsumidor);
        var lbl = UiTheme.RotuloCampo("Observações");
        lbl.Location = new Point(0, 66);
        _txtObs.SetBounds(0, 84, 700, 90);
        p.Controls.Add(lbl);
        p.Controls.Add(_txtObs);
        return p;
    }

    private Panel MontarTotais()
    {
        // Plain totals strip: observations on the left, then subtotal, three charge boxes in
        // 170-pixel columns, and the total under the subtotal.
        var painel = new Panel { Dock = DockStyle.Bottom, Height = 116, BackColor = Color.White };
        painel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var lblObs = UiTheme.RotuloCampo("Observações");
        lblObs.Location = new Point(24, 12);
        _txtObs.SetBounds(24, 30, 520, 72);
        painel.Controls.Add(lblObs);
        painel.Controls.Add(_txtObs);

        int x = 580;
        LinhaTotal(painel, "Subtotal", _lblSubtotal, x, 14);
        CampoTotal(painel, "Desconto (R$)", _txtDesconto, x + 170, 8);
        CampoTotal(painel, "Frete (R$)", _txtFrete, x + 170, 8, coluna2: true);
        CampoTotal(painel, "Outros (R$)", _txtOutros, x + 170, 8, coluna3: true);

        var lblTotal = new Label
        {
            Text = "TOTAL", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Sub,
            Location = new Point(x, 60), BackColor = Color.Transparent
        };
        _lblTotal.Location = new Point(x, 76);
        painel.Controls.Add(lblTotal);
        painel.Controls.Add(_lblTotal);
        return painel;
    }

    private static void LinhaTotal(Panel host, string rotulo, Label valor, int x, int y)
    {
        // Places a caption at (x, y) and puts the value label 16 pixels below it.
        host.Controls.Add(new Label
        {
            Text = rotulo, AutoSize = true, Font = UiTheme.Rotulo, ForeColor = UiTheme.Sub,
            Location = new Point(x, y), BackColor = Color.Transparent
        });
        valor.Location = new Point(x, y + 16);
        host.Controls.Add(valor);
    }

    private void CampoTotal(Panel host, string rotulo, CaixaArredondada campo, int x, int y, bool coluna2 = false, bool coluna3 = false)
    {
        // Column index comes from the flags, with coluna3 winning over coluna2. With x = 750, the
        // boxes land at 750, 920 and 1090.
        int coluna = coluna3 ? 2 : coluna2 ? 1 : 0;
        int cx = x + coluna * 170;
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(cx, y);
        campo.SetBounds(cx, y + 16, 150, 32);
        host.Controls.Add(lbl);
        host.Controls.Add(campo);
    }

    /// <summary>
    /// Factory for a bold, auto-sized value label; each call returns a new Label.
    /// </summary>
    private static Label ValorLabel() => new()
    {
        AutoSize = true, Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold), ForeColor = UiTheme.Texto, BackColor = Color.Transparent
    };

    // =========================================================================================
    // Edição na grade
    // =========================================================================================
    private void Grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        // Header-row events arrive with RowIndex -1 and are ignored.
        if (e.RowIndex < 0) return;
        var r = _grid.Rows[e.RowIndex];
        string col = _grid.Columns[e.ColumnIndex].Name;
        // A finished code edit always re-resolves the product and refills the row.
        if (col == "Codigo")
        {
            PreencherProdutoDaLinha(r, "Codigo");
            return;
        }
        if (col == "Descricao")
        {
            // A description edit looks up a product only while the row has no RefId, so renaming
            // an item already chosen keeps the typed text.
            if ((int.TryParse(r.Cells["RefId"].Value?.ToString(), out int rid) ? rid : 0) == 0)
                PreencherProdutoDaLinha(r, "Descricao");
            return;
        }
        if (col is "Qtd" or "VlrUnit" or "DescPct")
        {
            // The line discount is checked against the group limit. Example: with a limit of 10
            // and 15 typed, the user is warned, the cell becomes 10,00, and the row is then
            // recalculated with the capped value.
            if (col == "DescPct" && !Permissoes.DescontoPermitido(Dec(r.Cells["DescPct"].Value)))
            {
                MessageBox.Show(this, "Desconto acima do limite do seu grupo (" + Permissoes.DescontoMaximo.ToString("N2", PtBr) + "%).",
                    "Desconto não permitido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                r.Cells["DescPct"].Value = Permissoes.DescontoMaximo.ToString("N2", PtBr);
            }
            RecalcularLinha(r);
            AtualizarTotais();
        }
    }

    private void PreencherProdutoDaLinha(DataGridViewRow r, string campo)
    {
        // Resolves the text in the given cell to a product. When none is found, a non-empty code
        // still marks the row as a product, so it is saved as P with the typed text and RefId
        // unchanged.
        string? texto = r.Cells[campo].Value?.ToString();
        var pr = ResolverProduto(texto);
        if (pr is null)
        {
            if (campo == "Codigo" && !string.IsNullOrWhiteSpace(texto))
            {
                r.Cells["TipoItem"].Value = "P";
                r.Cells["TipoLabel"].Value = "Produto";
            }
            return;
        }
        PreencherProduto(r, pr);
    }

    private void PreencherProduto(DataGridViewRow r, Produto pr)
    {
        // Writes the product into the row. Unit price and quantity are set only when they are
        // zero, so values the user already typed survive. EscolherSugestao zeroes the price first
        // to force the new product's price.
        r.Cells["RefId"].Value = pr.Id;
        r.Cells["TipoItem"].Value = "P";
        r.Cells["TipoLabel"].Value = "Produto";
        // The code falls back from Codigo to CodigoBarras to the numeric id, the same order the
        // suggestion list displays.
        r.Cells["Codigo"].Value = !string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Codigo
            : !string.IsNullOrWhiteSpace(pr.CodigoBarras) ? pr.CodigoBarras : pr.Id.ToString();
        r.Cells["Descricao"].Value = pr.Nome;
        r.Cells["Unidade"].Value = pr.UnidadeSaida;
        if (Dec(r.Cells["VlrUnit"].Value) == 0)
            r.Cells["VlrUnit"].Value = PrecoResolvido(pr, 0, pr.PrecoVenda).ToString("N2", PtBr);
        if (Dec(r.Cells["Qtd"].Value) == 0)
            r.Cells["Qtd"].Value = 1m.ToString("N3", PtBr);
        RecalcularLinha(r);
        AtualizarTotais();
    }

    // =========================================================================================
    // Sugestões flutuantes de produto (digita o código ou o nome na grade e a lista aparece
    // logo abaixo da célula; ↑ ↓ navegam, Enter/Tab escolhem, Esc fecha)
    // =========================================================================================
    private readonly Dictionary<string, int> _mapProdutos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _mapProdutos maps a name, code or barcode, case-insensitively, to a product id; _catalogo
    /// keeps the products for substring matching. The constructor fills both once.
    /// </summary>
    private readonly List<Produto> _catalogo = new();
    /// <summary>
    /// Products now shown, in the same order as the list items. The ListBox items are empty
    /// strings, and DesenharSugestao draws each row from this list by index.
    /// </summary>
    private List<Produto> _sugAtuais = new();
    private readonly ListBox _listaSug = new();
    /// <summary>
    /// Static fonts shared by every owner-drawn row of the list.
    /// </summary>
    private static readonly Font _fSugPreco = new("Segoe UI Semibold", 9.75f, FontStyle.Bold);
    private static readonly Font _fSugRiscado = new("Segoe UI", 8.5f, FontStyle.Strikeout);
    private static readonly Font _fSugNomeBold = new(UiTheme.Base, FontStyle.Bold);
    /// <summary>
    /// Trimmed text as typed; DesenharNomeComDestaque uses it to bold the matching part of each
    /// name.
    /// </summary>
    private string _sugTermo = "";
    /// <summary>
    /// Starts at -1 so the first PrecoCtx call always builds a context, even when no client is
    /// chosen.
    /// </summary>
    private int _precoCtxCliente = -1;

    private void CarregarCatalogoProdutos()
    {
        try
        {
            _catalogo.Clear();
            _mapProdutos.Clear();
            // Requests page 1 with up to 100000 products in one call, so filtering runs in memory
            // as the user types.
            foreach (var p in ProdutoRepositorio.Buscar("", "Todos", 1, 100000, null, null, false).Itens)
            {
                _catalogo.Add(p);
                Mapear(p.Nome);
                Mapear(p.Codigo);
                Mapear(p.CodigoBarras);

                // The first key wins. When two products share a name or code, the map keeps the
                // first one seen, and later ones are reachable only through other keys or the
                // substring search.
                void Mapear(string? s)
                {
                    s = (s ?? "").Trim();
                    if (s.Length > 0 && !_mapProdutos.ContainsKey(s)) _mapProdutos[s] = p.Id;
                }
            }
        }
        catch { /* sem catálogo a grade segue, apenas sem sugestões */ }
    }

    private void ConfigurarSugestoes()
    {
        // Owner-drawn, fixed 34-pixel rows, never a tab stop and hidden until needed. The list is
        // a child of this view rather than of the grid, so it can extend past the grid's bounds.
        _listaSug.BorderStyle = BorderStyle.FixedSingle;
        _listaSug.DrawMode = DrawMode.OwnerDrawFixed;
        _listaSug.ItemHeight = 34;
        _listaSug.Font = UiTheme.Base;
        _listaSug.BackColor = Color.White;
        _listaSug.IntegralHeight = false;
        _listaSug.TabStop = false;
        _listaSug.Visible = false;
        _listaSug.DrawItem += DesenharSugestao;
        // Picks on mouse down: the row under the pointer is selected and chosen in one step.
        _listaSug.MouseDown += (_, e) =>
        {
            int idx = _listaSug.IndexFromPoint(e.Location);
            if (idx >= 0)
            {
                _listaSug.SelectedIndex = idx;
                EscolherSugestao();
            }
        };
        Controls.Add(_listaSug);
        _listaSug.BringToFront();
    }

    private void DesenharSugestao(object? sender, DrawItemEventArgs e)
    {
        // Guards against redraws of indexes that no longer exist after the list shrank.
        if (e.Index < 0 || e.Index >= _sugAtuais.Count) return;
        var pr = _sugAtuais[e.Index];
        var fundo = (e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(238, 242, 255) : Color.White;
        e.Graphics.FillRectangle(new SolidBrush(fundo), e.Bounds);
        var b = e.Bounds;

        // Same code fallback as PreencherProduto: Codigo, then CodigoBarras, then the id.
        string codigo = !string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Codigo
            : !string.IsNullOrWhiteSpace(pr.CodigoBarras) ? pr.CodigoBarras : pr.Id.ToString();
        TextRenderer.DrawText(e.Graphics, codigo, new Font("Segoe UI Semibold", 9.5f),
            new Rectangle(b.X + 12, b.Y, 110, b.Height), UiTheme.Primaria,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        DesenharNomeComDestaque(e.Graphics, pr.Nome ?? "", _sugTermo,
            new Rectangle(b.X + 128, b.Y, b.Width - 128 - 180, b.Height), UiTheme.Texto);

        // Preço já com tabela/promoção do cliente; quando menor, mostra o preço cheio riscado ao lado
        decimal precoBase = pr.PrecoVenda;
        // Resolves the client price without a variation; the two out values are discarded.
        decimal preco = PrecoCtx().Resolver(pr.Id, 0, precoBase, pr.Grupo ?? "", out _, out _);
        const TextFormatFlags flagsPreco = TextFormatFlags.Right | TextFormatFlags.VerticalCenter;
        int direita = b.Right - 12;
        string txtPreco = "R$ " + preco.ToString("N2", PtBr);
        var tamPreco = TextRenderer.MeasureText(txtPreco, _fSugPreco);
        // Example: with a base of 50,00 and a resolved 45,00, "R$ 45,00" is drawn in the accent
        // colour at the right edge and "R$ 50,00" struck through 8 pixels to its left. Equal
        // prices draw a single muted price.
        var corPreco = preco < precoBase ? UiTheme.Acento : UiTheme.Sub;
        TextRenderer.DrawText(e.Graphics, txtPreco, _fSugPreco,
            new Rectangle(direita - tamPreco.Width, b.Y, tamPreco.Width, b.Height), corPreco, flagsPreco);
        if (preco < precoBase)
        {
            string txtCheio = "R$ " + precoBase.ToString("N2", PtBr);
            var tamCheio = TextRenderer.MeasureText(txtCheio, _fSugRiscado);
            TextRenderer.DrawText(e.Graphics, txtCheio, _fSugRiscado,
                new Rectangle(direita - tamPreco.Width - 8 - tamCheio.Width, b.Y, tamCheio.Width, b.Height),
                Color.FromArgb(150, 150, 150), flagsPreco);
        }
    }

    /// <summary>Desenha o nome com o trecho pesquisado em negrito.</summary>
    private static void DesenharNomeComDestaque(Graphics g, string nome, string termo, Rectangle rect, Color cor)
    {
        // Case-insensitive search. With no term or no match, the whole name is drawn plainly and
        // cut with an ellipsis.
        int pos = string.IsNullOrEmpty(termo) ? -1 : nome.IndexOf(termo, StringComparison.OrdinalIgnoreCase);
        if (pos < 0)
        {
            TextRenderer.DrawText(g, nome, UiTheme.Base, rect, cor,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        // Otherwise the name is drawn in three pieces, each starting where the previous one ended.
        // Example: "Parafuso Sextavado" with the term "sext" gives pos 9, so "Parafuso " is
        // regular, "Sext" bold and "avado" regular.
        int x = rect.X;

        // Draws one piece at x and advances x by its measured width. Empty pieces and pieces
        // starting past the right edge are skipped, and a piece that overflows is cut with an
        // ellipsis.
        void Trecho(string s, Font f)
        {
            if (string.IsNullOrEmpty(s) || x >= rect.Right) return;
            int w = TextRenderer.MeasureText(g, s, f, new Size(int.MaxValue, rect.Height),
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter).Width;
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter
                        | (x + w > rect.Right ? TextFormatFlags.EndEllipsis : TextFormatFlags.Default);
            TextRenderer.DrawText(g, s, f, new Rectangle(x, rect.Y, rect.Right - x, rect.Height), cor, flags);
            x += w;
        }

        Trecho(nome.Substring(0, pos), UiTheme.Base);
        // Takes the bold part from the name itself, so its own casing is shown rather than the
        // search term's.
        Trecho(nome.Substring(pos, termo.Length), _fSugNomeBold);
        Trecho(nome.Substring(pos + termo.Length), UiTheme.Base);
    }

    private void MostrarSugestoes(string? texto)
    {
        string t = (texto ?? "").Trim();
        // Blank text hides the list.
        if (t.Length < 1)
        {
            EsconderSugestoes();
            return;
        }
        _sugTermo = t;
        // Lowercase substring match over name, code and barcode, keeping the first 50 hits in
        // catalog order.
        string termo = t.ToLowerInvariant();
        _sugAtuais = _catalogo
            .Where(p => (p.Nome ?? "").ToLowerInvariant().Contains(termo)
                        || (p.Codigo ?? "").ToLowerInvariant().Contains(termo)
                        || (p.CodigoBarras ?? "").ToLowerInvariant().Contains(termo))
            .Take(50)
            .ToList();
        var cel = _grid.CurrentCell;
        // With no hits, or no current cell to anchor to, the list is hidden instead of shown
        // empty.
        if (_sugAtuais.Count == 0 || cel is null)
        {
            EsconderSugestoes();
            return;
        }

        _listaSug.BeginUpdate();
        _listaSug.Items.Clear();
        // Placeholder items only; the text drawn comes from _sugAtuais.
        for (int i = 0; i < _sugAtuais.Count; i++) _listaSug.Items.Add("");
        _listaSug.EndUpdate();
        // The top match is preselected, so Enter or Tab picks it at once.
        _listaSug.SelectedIndex = 0;

        // The cell rectangle is in grid coordinates. Converting through screen coordinates puts it
        // in this view's coordinates, so the list opens right under the cell.
        var rcCelula = _grid.GetCellDisplayRectangle(cel.ColumnIndex, cel.RowIndex, false);
        var rcLocal = RectangleToClient(_grid.RectangleToScreen(rcCelula));
        // At most 12 rows tall. Width is at least 820 pixels or the cell width, capped to the
        // view's width minus 8. Example: view 1000 wide and a cell at left 300 gives width 820 and
        // x = min(300, 176) = 176, pulling the list left so it fits.
        int linhas = Math.Min(_sugAtuais.Count, 12);
        int largura = Math.Min(ClientSize.Width - 8, Math.Max(rcCelula.Width, 820));
        int limite = ClientSize.Width - 4;
        int x = Math.Min(rcLocal.Left, Math.Max(4, limite - largura));
        _listaSug.Bounds = new Rectangle(x, rcLocal.Bottom, largura, linhas * _listaSug.ItemHeight + 2);
        _listaSug.Visible = true;
        _listaSug.BringToFront();
    }

    private void EsconderSugestoes()
    {
        if (_listaSug.Visible) _listaSug.Visible = false;
    }

    private void MoverSugestao(int delta)
    {
        // Example: on the first row, Up stays at index 0; on the last row, Down stays there.
        if (_sugAtuais.Count == 0) return;
        _listaSug.SelectedIndex = Math.Clamp(_listaSug.SelectedIndex + delta, 0, _sugAtuais.Count - 1);
    }

    private bool EscolherSugestao()
    {
        // Returns false when the list is hidden or nothing valid is selected, so the key keeps its
        // normal meaning.
        if (!_listaSug.Visible || _listaSug.SelectedIndex < 0 || _listaSug.SelectedIndex >= _sugAtuais.Count) return false;
        var pr = _sugAtuais[_listaSug.SelectedIndex];
        EsconderSugestoes();
        var cel = _grid.CurrentCell;
        if (cel is not null && cel.RowIndex >= 0)
        {
            var r = _grid.Rows[cel.RowIndex];
            // Commits the open editor before writing the cells, so the typed search text does not
            // overwrite the chosen product.
            _grid.EndEdit();
            // Zeroing the price makes PreencherProduto apply the new product's price instead of
            // keeping the old one.
            r.Cells["VlrUnit"].Value = 0m.ToString("N2", PtBr);
            PreencherProduto(r, pr);
            try
            {
                // Moves on to Qtd in edit mode so the quantity can be typed next.
                _grid.CurrentCell = r.Cells["Qtd"];
                _grid.BeginEdit(true);
            }
            catch { /* foco é conveniência, nunca bloqueia */ }
        }
        return true;
    }

    /// <summary>Encontra o produto pelo texto digitado: chave exata (nome/código/barras), "código - nome",
    /// referência no banco e, por fim, trecho contido no catálogo.</summary>
    private Produto? ResolverProduto(string? texto)
    {
        string t = (texto ?? "").Trim();
        if (t.Length == 0) return null;
        // Lookup order: an exact key in the map, then the part before " - ", then a database
        // reference lookup, then a catalog substring match. The first hit wins.
        if (_mapProdutos.TryGetValue(t, out int id)) return ProdutoRepositorio.Obter(id);

        // Example: for "123 - Parafuso", the key "123" is tried in the map and then as a database
        // reference before the full text is.
        int sep = t.IndexOf(" - ", StringComparison.Ordinal);
        if (sep > 0)
        {
            string chave = t.Substring(0, sep).Trim();
            if (_mapProdutos.TryGetValue(chave, out int id2)) return ProdutoRepositorio.Obter(id2);
            var porChave = ProdutoRepositorio.ObterPorReferencia(chave, chave, chave);
            if (porChave is not null) return porChave;
        }
        var porRef = ProdutoRepositorio.ObterPorReferencia(t, t, t);
        if (porRef is not null) return porRef;

        // Last resort: the first catalog product whose code, barcode or name contains the text, in
        // catalog order.
        string termo = t.ToLowerInvariant();
        return _catalogo.FirstOrDefault(p => (p.Codigo ?? "").ToLowerInvariant().Contains(termo)
                                             || (p.CodigoBarras ?? "").ToLowerInvariant().Contains(termo)
                                             || (p.Nome ?? "").ToLowerInvariant().Contains(termo));
    }

    private PrecoContexto PrecoCtx()
    {
        // Rebuilds the context only when none exists yet or the client id differs from the one it
        // was built for.
        if (_precoCtx is null || _precoCtxCliente != _clienteId)
        {
            // Uses the client's price table id, or 0 when no client is chosen or the client has no
            // table.
            int tabela = _clienteId > 0 ? ClienteRepositorio.Obter(_clienteId)?.TabelaPrecoId ?? 0 : 0;
            // Built with today's date and reused until the client id changes.
            _precoCtx = PrecoService.CriarContexto(tabela, DateTime.Today);
            _precoCtxCliente = _clienteId;
        }
        return _precoCtx!;
    }

    /// <summary>
    /// Client-specific price for a product and variation, computed over the given base price.
    /// </summary>
    private decimal PrecoResolvido(Produto pr, int variacaoId, decimal precoBase)
        => PrecoCtx().Resolver(pr.Id, variacaoId, precoBase, pr.Grupo ?? "", out _, out _);

    private void AdicionarProduto()
    {
        // Cancelling the product picker or the variation choice adds nothing.
        var pr = Ui.Seletores.EscolherProduto(this); if (pr is null) return;
        if (!Telas.Produtos.GradeUi.EscolherVariacao(this, pr, out int vid, out string vdesc, out decimal vp)) return;
        // A chosen variation is appended to the description after an em dash; its id and text ride
        // on the row Tag.
        string desc = string.IsNullOrWhiteSpace(vdesc) ? pr.Nome : $"{pr.Nome} — {vdesc}";
        decimal preco = PrecoResolvido(pr, vid, vp > 0 ? vp : pr.PrecoVenda);   // tabela/promoção sobre o preço (da variação, se houver)
        AdicionarLinha("P", pr.Id, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo, desc, pr.UnidadeSaida, 1, preco, vid, vdesc);
    }

    private void AdicionarServico()
    {
        // Services skip the price context and use their PrecoVenda as is.
        var sv = Ui.Seletores.EscolherServico(this);
        if (sv is null) return;
        AdicionarLinha("S", sv.Id, string.IsNullOrWhiteSpace(sv.Codigo) ? sv.Id.ToString() : sv.Codigo, sv.Nome, sv.UnidadeSaida, 1, sv.PrecoVenda);
    }

    private void ImportarDocumento()
    {
        // Columns of the import picker, with width weights.
        var colunas = new (string Col, int W)[]
        {
            ("Tipo", 18), ("Número", 12), ("Data", 16), ("Cliente", 40), ("Total", 14),
        };
        using var dlg = new PickerDialog("Importar de Orçamento / Pré-Venda / Pedido", colunas, BuscarImportaveis);
        // The dialog is owned by the containing form; anything other than OK cancels the import.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        // The selected id is reloaded as a full record before anything is copied.
        var origem = VendaRepositorio.Obter(dlg.SelectedId);
        if (origem is null) return;

        // Cabeçalho: só completa o que estiver vazio — nunca sobrescreve o que o usuário já digitou.
        if (_clienteId == 0)
        {
            _clienteId = origem.ClienteId;
            _txtCliente.Text = origem.ClienteNome;
            _txtDocCliente.Text = ClienteRepositorio.Obter(origem.ClienteId)?.CpfCnpj ?? "";
        }
        // Seller and payment terms follow the same fill-only-when-empty rule as the client.
        if (_vendedorId == 0) { _vendedorId = origem.VendedorId; _txtVendedor.Text = origem.VendedorNome; }
        if (string.IsNullOrWhiteSpace(_txtCondPagto.Text)) _txtCondPagto.Text = origem.CondicaoPagamento;

        // Itens: recalcula o Total na nota nova (o total da origem pode ter sofrido desconto de cabeçalho).
        foreach (var it in VendaRepositorio.Itens(origem.Id))
            ImportarItem(it);

        // Items are appended after any lines already on the grid, and totals are refreshed once
        // after all of them.
        AtualizarTotais();

        // Row builder for the picker: each importable document becomes its id plus five display
        // strings in column order.
        static IReadOnlyList<(int, string[])> BuscarImportaveis(string termo)
            => VendaRepositorio.BuscarImportaveis(termo)
                .Select(v => (v.Id, new[]
                {
                    TipoVenda.Singular(v.Tipo), v.Numero.ToString(), v.Data, v.ClienteNome,
                    "R$ " + v.ValorTotal.ToString("N2", PtBr),
                }))
                .ToList();
    }

    private void ImportarItem(VendaItem it)
    {
        // Copies quantity, price and line discount but writes the total as 0,00, leaving
        // RecalcularLinha to compute it. ImportarDocumento refreshes the document totals after the
        // loop.
        int i = _grid.Rows.Add(it.RefId, it.TipoItem, it.TipoItem == "S" ? "Serviço" : "Produto",
            it.Codigo, it.Descricao, it.Unidade,
            it.Quantidade.ToString("N3", PtBr),
            it.ValorUnitario.ToString("N2", PtBr),
            it.DescontoPct.ToString("N2", PtBr),
            "0,00");
        // Keeps the source item's variation on the row Tag so ColetarItens saves it.
        _grid.Rows[i].Tag = (it.VariacaoId, it.VariacaoDescricao);
        if (Fiscal)
        {
            _grid.Rows[i].Cells["Cfop"].Value = it.Cfop;
            _grid.Rows[i].Cells["Cst"].Value = it.Cst;
        }
        RecalcularLinha(_grid.Rows[i]);
    }

    private void AdicionarLinha(string tipoItem, int refId, string codigo, string descricao, string unidade, decimal qtd, decimal unit, int variacaoId = 0, string variacaoDesc = "")
    {
        // New lines always start with a line discount of 0,00 and let RecalcularLinha fill the
        // total.
        int i = _grid.Rows.Add(
            refId, tipoItem, tipoItem == "S" ? "Serviço" : "Produto",
            codigo, descricao, unidade,
            qtd.ToString("N3", PtBr), unit.ToString("N2", PtBr), "0,00", "0,00");
        _grid.Rows[i].Tag = (variacaoId, variacaoDesc);
        RecalcularLinha(_grid.Rows[i]);
        AtualizarTotais();
    }

    /// <summary>Leva o foco para a 1ª célula "Código" da primeira linha livre (rodapé) em modo de
    /// edição, para começar a digitar o vendedor sem pegar o mouse. Tolerante a grade vazia.</summary>
    private void FocarEntradaRapida()
    {
        // Without a handle BeginInvoke cannot be used, so early calls exit. The column check
        // covers a grid that has not been built yet.
        if (!IsHandleCreated || _grid.Columns.Count == 0) return;
        // Deferred so it runs after the current layout and events. It prefers the new-row
        // placeholder and otherwise uses the last row.
        BeginInvoke(new Action(() =>
        {
            try
            {
                int linha = _grid.NewRowIndex >= 0 ? _grid.NewRowIndex : _grid.RowCount - 1;
                if (linha < 0) return;
                _grid.Focus();
                _grid.CurrentCell = _grid.Rows[linha].Cells["Codigo"];
                _grid.BeginEdit(true);
            }
            catch { /* foco é conveniência, nunca bloqueia */ }
        }));
    }

    /// <summary>Substitui o conteúdo da linha por outro produto/serviço (via seletor com pesquisa).</summary>
    private void SubstituirItem(DataGridViewRow r)
    {
        // A null TipoItem counts as a product.
        if ((r.Cells["TipoItem"].Value?.ToString() ?? "P") == "S")
        {
            var sv = Ui.Seletores.EscolherServico(this);
            if (sv is not null) PreencherLinha(r, "S", sv.Id, string.IsNullOrWhiteSpace(sv.Codigo) ? sv.Id.ToString() : sv.Codigo, sv.Nome, sv.UnidadeSaida, sv.PrecoVenda);
        }
        else
        {
            var pr = Ui.Seletores.EscolherProduto(this);
            // Products get the client price without a variation; services use their own
            // PrecoVenda.
            if (pr is not null) PreencherLinha(r, "P", pr.Id, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo, pr.Nome, pr.UnidadeSaida, PrecoResolvido(pr, 0, pr.PrecoVenda));
        }
    }

    /// <summary>
    /// Unlike PreencherProduto, this always overwrites the unit price, while quantity and line
    /// discount stay as they were.
    /// </summary>
    private void PreencherLinha(DataGridViewRow r, string tipo, int refId, string codigo, string desc, string unidade, decimal unit)
    {
        r.Cells["RefId"].Value = refId;
        r.Cells["TipoItem"].Value = tipo;
        r.Cells["TipoLabel"].Value = tipo == "S" ? "Serviço" : "Produto";
        r.Cells["Codigo"].Value = codigo;
        r.Cells["Descricao"].Value = desc;
        r.Cells["Unidade"].Value = unidade;
        r.Cells["VlrUnit"].Value = unit.ToString("N2", PtBr);
        RecalcularLinha(r);
        AtualizarTotais();
    }

    private void RecalcularLinha(DataGridViewRow r)
    {
        // Round-trips the row through a VendaItem so the line total follows the model's Recalcular
        // rule. It then writes quantity, price, discount and total back as pt-BR text in N3, N2,
        // N2 and N2.
        var it = new VendaItem
        {
            Quantidade = Dec(r.Cells["Qtd"].Value),
            ValorUnitario = Dec(r.Cells["VlrUnit"].Value),
            DescontoPct = Dec(r.Cells["DescPct"].Value),
        };
        it.Recalcular();
        r.Cells["Qtd"].Value = it.Quantidade.ToString("N3", PtBr);
        r.Cells["VlrUnit"].Value = it.ValorUnitario.ToString("N2", PtBr);
        r.Cells["DescPct"].Value = it.DescontoPct.ToString("N2", PtBr);
        r.Cells["Total"].Value = it.ValorTotal.ToString("N2", PtBr);
    }

    /// <summary>Guarda de desconto no TOTAL: o desconto da venda é convertido em %
    /// sobre o subtotal e comparado ao limite do grupo. Acima do limite, ajusta o desconto para o
    /// valor máximo permitido e avisa — sem bloquear o vendedor.</summary>
    private void ValidarDescontoTotal()
    {
        decimal subTotal = 0;
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow) subTotal += Dec(r.Cells["Total"].Value);
        // With no positive subtotal a percentage cannot be formed, so nothing is checked.
        if (subTotal <= 0) return;

        // Example: subtotal 200,00 with 30,00 discount gives 15%. With a group limit of 10%, the
        // box becomes 20,00 and the user is told.
        decimal descPct = Dec(_txtDesconto.Text) / subTotal * 100;
        if (Permissoes.DescontoPermitido(descPct)) return;

        var maxValor = Math.Round(subTotal * Permissoes.DescontoMaximo / 100, 2);
        MessageBox.Show(this, $"Desconto acima do limite do seu grupo ({Permissoes.DescontoMaximo.ToString("N2", PtBr)}%). Ajustado para R$ {maxValor.ToString("N2", PtBr)}.",
            "Desconto não permitido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        _txtDesconto.Text = maxValor.ToString("N2", PtBr);
        AtualizarTotais();
    }

    private void AtualizarTotais()
    {
        decimal sub = 0;
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow) sub += Dec(r.Cells["Total"].Value);
        decimal desconto = Dec(_txtDesconto.Text);
        decimal frete = Dec(_txtFrete.Text);
        decimal outros = Dec(_txtOutros.Text);
        // Example: subtotal 200,00, discount 20,00, freight 15,00, other 0 and delivery fee 5,00
        // give 200,00. A negative result is shown as zero.
        decimal total = sub - desconto + frete + outros + _entrega.TaxaEntrega;
        if (total < 0) total = 0;
        _lblSubtotal.Text = "R$ " + sub.ToString("N2", PtBr);
        _lblTotal.Text = "R$ " + total.ToString("N2", PtBr);
    }

    /// <summary>Divide o total da nota (após desconto/frete) em N parcelas, arredondando a
    /// última com a diferença para fechar o total exato.</summary>
    private void GerarParcelas()
    {
        // Keeps only the digits of the count, so "3x" reads as 3. Empty or unreadable text and 0
        // all become 1.
        int n = int.TryParse(new string(_txtNumParc.Text.Where(char.IsDigit).ToArray()), out int q) ? Math.Max(1, q) : 1;
        // A missing or badly formed first due date defaults to 30 days from today.
        if (!DateTime.TryParseExact(_txtPrimVenc.Text.Trim(), "dd/MM/yyyy", PtBr, System.Globalization.DateTimeStyles.None, out var venc))
            venc = DateTime.Today.AddDays(30);

        decimal totalNota = TotalAtual();
        // Example: 100,00 in 3 gives 33,33 each. Each pass adds the rounded share to acum, so the
        // last installment is 100,00 - 66,66 = 33,34 and the lines sum to the total exactly.
        decimal baseVal = Math.Round(totalNota / n, 2);
        // Existing payment lines are replaced, not added to.
        _grdPag.Rows.Clear();
        decimal acum = 0;
        for (int i = 0; i < n; i++)
        {
            decimal v = i == n - 1 ? totalNota - acum : baseVal;
            acum += baseVal;
            // Each installment is a Boleto line one month after the previous one. AddMonths clamps
            // to the month's last day, so 31/01 is followed by 28/02 or 29/02.
            _grdPag.Rows.Add("Boleto", venc.AddMonths(i).ToString("dd/MM/yyyy"), v.ToString("N2", PtBr));
        }
    }

    private decimal TotalAtual()
    {
        // Same formula as AtualizarTotais, read straight from the grid and boxes rather than from
        // the label.
        decimal sub = 0;
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow) sub += Dec(r.Cells["Total"].Value);
        return Math.Max(0,
            sub - Dec(_txtDesconto.Text) + Dec(_txtFrete.Text) + Dec(_txtOutros.Text) + _entrega.TaxaEntrega);
    }

    private void EscolherCliente()
    {
        var c = Ui.Seletores.EscolherCliente(this);
        if (c is null) return;
        // Changing _clienteId is what makes PrecoCtx rebuild on its next call.
        _clienteId = c.Id;
        _txtCliente.Text = c.RazaoSocial;
        _txtDocCliente.Text = c.CpfCnpj;
        ReprecificarPelaTabela();
    }

    /// <summary>Ao trocar o cliente, oferece reaplicar a tabela de preço / promoções dele aos produtos já lançados.</summary>
    private void ReprecificarPelaTabela()
    {
        var produtos = new List<DataGridViewRow>();
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow && r.Cells["TipoItem"].Value?.ToString() == "P") produtos.Add(r);
        // With no product lines there is nothing to reprice, so no question is asked.
        if (produtos.Count == 0) return;
        if (MessageBox.Show(this, "Aplicar a tabela de preço / promoções deste cliente aos itens já lançados?",
                "Preços", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // This call happens after the client changed, so it builds the new client's context.
        var ctx = PrecoCtx();
        foreach (var r in produtos)
        {
            // Rows without a valid product id or whose product no longer loads are left as they
            // are.
            if (!int.TryParse(r.Cells["RefId"].Value?.ToString(), out int pid) || pid <= 0) continue;
            var pr = ProdutoRepositorio.Obter(pid); if (pr is null) continue;
            int vid = r.Tag is ValueTuple<int, string> t ? t.Item1 : 0;   // preserva a variação do item
            decimal vp = vid > 0 ? ProdutoVariacaoRepositorio.DoProduto(pr.Id).FirstOrDefault(v => v.Id == vid)?.PrecoVenda ?? 0 : 0;
            var preco = ctx.Resolver(pr.Id, vid, vp > 0 ? vp : pr.PrecoVenda, pr.Grupo ?? "", out _, out _);   // sobre o preço da variação, se houver
            r.Cells["VlrUnit"].Value = preco.ToString("N2", PtBr);
            RecalcularLinha(r);
        }
        AtualizarTotais();
    }

    private void EscolherVendedor()
    {
        var v = Ui.Seletores.EscolherVendedor(this);
        if (v is null) return;
        // Only id and name are kept; the seller plays no part in pricing here.
        _vendedorId = v.Id;
        _txtVendedor.Text = v.Nome;
    }

    /// <summary>Expedição da venda (entrega no endereço do cliente + entregador).</summary>
    private readonly Venda _entrega = new();
    private void AbrirEntrega()
    {
        // The dialog receives the client id and name plus the current delivery. Only OK copies its
        // result back into _entrega, after which the summary and the totals, which include the
        // delivery fee, are refreshed.
        using var dlg = new EntregaDialog(_clienteId, _txtCliente.Text.Trim(), _entrega);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        dlg.AplicarNaVenda(_entrega);
        AtualizarResumoEntrega();
        AtualizarTotais();
    }
    private void AtualizarResumoEntrega()
    {
        // Example: a delivery with a 5,00 fee and a forecast date reads "✔ Entrega para: <summary>
        // · Taxa: R$ 5,00 · Previsão: <date>". A zero fee or empty date drops that part.
        if (_entrega.Entrega)
            _lblEntrega.Text = "✔ Entrega para: " + _entrega.EntregaResumo()
                + (_entrega.TaxaEntrega > 0 ? "   ·   Taxa: R$ " + _entrega.TaxaEntrega.ToString("N2", PtBr) : "")
                + (_entrega.DataEntregaPrevista.Length > 0 ? "   ·   Previsão: " + _entrega.DataEntregaPrevista : "");
        else
            _lblEntrega.Text = "Sem entrega definida — clique em “Definir entrega…” para agendar.";
    }
    private void CopiarEntregaDe(Venda? v)
    {
        // Copies every delivery field from a loaded record, or resets them to false, empty and 0
        // when given null. MontarVenda copies the same fields back, so a new delivery field must
        // be added in both places.
        _entrega.Entrega = v?.Entrega ?? false;
        _entrega.EnderecoEntregaId = v?.EnderecoEntregaId ?? 0;
        _entrega.EntregaDescricao = v?.EntregaDescricao ?? "";
        _entrega.EntregaCep = v?.EntregaCep ?? "";
        _entrega.EntregaLogradouro = v?.EntregaLogradouro ?? "";
        _entrega.EntregaNumero = v?.EntregaNumero ?? "";
        _entrega.EntregaComplemento = v?.EntregaComplemento ?? "";
        _entrega.EntregaBairro = v?.EntregaBairro ?? "";
        _entrega.EntregaMunicipio = v?.EntregaMunicipio ?? "";
        _entrega.EntregaUf = v?.EntregaUf ?? "";
        _entrega.TaxaEntrega = v?.TaxaEntrega ?? 0;
        _entrega.DataEntregaPrevista = v?.DataEntregaPrevista ?? "";
        _entrega.StatusEntrega = v?.StatusEntrega ?? "";
        _entrega.EntregadorId = v?.EntregadorId ?? 0;
        _entrega.EntregadorNome = v?.EntregadorNome ?? "";
        _entrega.EntregueEm = v?.EntregueEm ?? "";
        AtualizarResumoEntrega();
    }

    private void CarregarNovo()
    {
        // Resets the view to a new document and takes the next number for this type from the
        // repository.
        _id = 0;
        _clienteId = 0;
        _vendedorId = 0;
        _status = "ABERTO";
        _origemId = 0;
        _origemTipo = "";
        _transportadoraId = 0;
        _txtNumero.Text = VendaRepositorio.ProximoNumero(_tipo).ToString();
        _txtData.Text = DateTime.Now.ToString("dd/MM/yyyy");
        _txtCliente.Text = "";
        _txtDocCliente.Text = "";
        _txtVendedor.Text = "";
        _txtCondPagto.Text = "";
        _txtDesconto.Text = "0,00";
        _txtFrete.Text = "0,00";
        _txtOutros.Text = "0,00";
        _txtObs.Text = "";
        _grid.Rows.Clear();
        // Fiscal defaults: nature VENDA DE MERCADORIA, the first purpose, presence code 1, freight
        // code 9, final consumer checked, blank carrier data and zero weights.
        if (Fiscal)
        {
            SelecionarNatureza("VENDA DE MERCADORIA");
            _cboFinalidade.SelectedIndex = 0;
            SelecionarPorCodigo(_cboPresenca, Presencas, 1);
            SelecionarPorCodigo(_cboFrete, Fretes, 9);
            _chkConsumidor.Checked = true;
            _txtTransp.Text = "";
            _txtPlaca.Text = "";
            _cboUfPlaca.SelectedItem = "";
            _txtAntt.Text = "";
            _txtQtdVol.Text = "";
            _txtEspecie.Text = "";
            _txtMarca.Text = "";
            _txtPesoB.Text = "0,000";
            _txtPesoL.Text = "0,000";
            _grdPag.Rows.Clear();
        }
        if (_tipo == "ORDEM_SERVICO")
        {
            _txtOsTecnico.Text = ""; _txtOsTecnicoCpf.Text = ""; _txtOsObjeto.Text = ""; _txtOsAtendimento.Text = "";
            _cboOsStatus.SelectedIndex = 0; _txtOsPrevisao.Text = ""; _txtOsGarantia.Text = ""; _txtOsProblema.Text = "";
        }
        // Clears the delivery so no earlier fee leaks into the new document's total.
        CopiarEntregaDe(null);
        AtualizarStatus();
        AtualizarTotais();
    }

    private void Carregar(int id)
    {
        var v = VendaRepositorio.Obter(id);
        // An id that no longer exists opens a new document instead.
        if (v is null) { CarregarNovo(); return; }
        _id = v.Id;
        _clienteId = v.ClienteId;
        _vendedorId = v.VendedorId;
        _status = v.Status;
        _origemId = v.OrigemId;
        _origemTipo = v.OrigemTipo;
        _txtNumero.Text = v.Numero.ToString();
        _txtData.Text = v.Data;
        _txtCliente.Text = v.ClienteNome;
        _txtVendedor.Text = v.VendedorNome;
        _txtCondPagto.Text = v.CondicaoPagamento;
        _txtDesconto.Text = v.DescontoValor.ToString("N2", PtBr);
        _txtFrete.Text = v.Frete.ToString("N2", PtBr);
        _txtOutros.Text = v.Outros.ToString("N2", PtBr);
        _txtObs.Text = v.Observacoes;
        // Restores the saved deposit, or the first one when it is not listed.
        SelecionarDeposito(v.DepositoId);
        _txtDocCliente.Text = ClienteRepositorio.Obter(v.ClienteId)?.CpfCnpj ?? "";
        CopiarEntregaDe(v);
        if (Fiscal)
        {
            SelecionarNatureza(string.IsNullOrWhiteSpace(v.NaturezaOperacao) ? "VENDA DE MERCADORIA" : v.NaturezaOperacao);
            // Purpose codes 1 to 4 map to indexes 0 to 3. Example: 4 selects Devolução, and 0 or
            // any out-of-range code is clamped into range.
            _cboFinalidade.SelectedIndex = Math.Clamp(v.Finalidade - 1, 0, Finalidades.Length - 1);
            SelecionarPorCodigo(_cboPresenca, Presencas, v.IndicadorPresenca);
            SelecionarPorCodigo(_cboFrete, Fretes, v.ModalidadeFrete);
            _chkConsumidor.Checked = v.ConsumidorFinal;
            _transportadoraId = v.TransportadoraId;
            _txtTransp.Text = v.TransportadoraNome;
            _txtPlaca.Text = v.Placa;
            _cboUfPlaca.SelectedItem = string.IsNullOrWhiteSpace(v.UfPlaca) ? "" : v.UfPlaca;
            _txtAntt.Text = v.Antt;
            _txtQtdVol.Text = v.QuantVolumes;
            _txtEspecie.Text = v.EspecieVolumes;
            _txtMarca.Text = v.MarcaVolumes;
            _txtPesoB.Text = v.PesoBruto.ToString("N3", PtBr);
            _txtPesoL.Text = v.PesoLiquido.ToString("N3", PtBr);
            _grdPag.Rows.Clear();
            foreach (var p in VendaRepositorio.Pagamentos(id))
                _grdPag.Rows.Add(p.Meio, p.Vencimento, p.Valor.ToString("N2", PtBr));
        }
        if (_tipo == "ORDEM_SERVICO")
        {
            _txtOsTecnico.Text = v.OsTecnico; _txtOsTecnicoCpf.Text = v.OsTecnicoCpf; _txtOsObjeto.Text = v.OsObjeto;
            // A saved status outside OsStatusItens falls back to "Em Aberto".
            _txtOsAtendimento.Text = v.OsTipoAtendimento; _cboOsStatus.SelectedItem = OsStatusItens.Contains(v.OsStatus) ? v.OsStatus : "Em Aberto";
            if (_cboOsStatus.SelectedIndex < 0) _cboOsStatus.SelectedIndex = 0;
            _txtOsPrevisao.Text = v.OsPrevisaoConclusao; _txtOsGarantia.Text = v.OsGarantiaAte; _txtOsProblema.Text = v.OsProblema;
        }
        // Line totals are taken as saved, not recomputed from quantity and price.
        _grid.Rows.Clear();
        foreach (var it in VendaRepositorio.Itens(id))
        {
            int i = _grid.Rows.Add(it.RefId, it.TipoItem, it.TipoItem == "S" ? "Serviço" : "Produto", it.Codigo, it.Descricao, it.Unidade,
                it.Quantidade.ToString("N3", PtBr), it.ValorUnitario.ToString("N2", PtBr), it.DescontoPct.ToString("N2", PtBr), it.ValorTotal.ToString("N2", PtBr));
            _grid.Rows[i].Tag = (it.VariacaoId, it.VariacaoDescricao);
            if (Fiscal)
            {
                _grid.Rows[i].Cells["Cfop"].Value = it.Cfop;
                _grid.Rows[i].Cells["Cst"].Value = it.Cst;
            }
        }
        AtualizarStatus();
        AtualizarTotais();
    }

    private void AtualizarStatus()
    {
        var proximo = TipoVenda.Proximo(_tipo);
        // New documents show no status text. Statuses other than the three named ones display as
        // open.
        _lblStatus.Text = _id == 0 ? "" : _status switch
        {
            "CONVERTIDO" => "● Convertido em pedido",
            "FATURADO" => "● Faturado",
            "CANCELADO" => "● Cancelado",
            _ => "● Aberto",
        };
        _lblStatus.ForeColor = _status == "ABERTO" ? UiTheme.Acento : UiTheme.Sub;
        // Conversion is offered only for a saved, open document whose type has a next stage; the
        // label reads "Faturar" when that stage is FATURAMENTO.
        _btnConverter.Visible = _id > 0 && _status == "ABERTO" && proximo != null;
        if (_btnConverter.Visible)
            _btnConverter.Text = proximo == "FATURAMENTO" ? "Faturar" : "Converter em Pedido";
    }

    private Venda MontarVenda()
    {
        // Builds a Venda snapshot from the screen without validating it; Guardar does the checks.
        // A number that cannot be parsed becomes 0.
        var v = new Venda
        {
            Id = _id,
            Tipo = _tipo,
            Numero = int.TryParse(_txtNumero.Text, out int n) ? n : 0,
            Data = _txtData.Text.Trim(),
            ClienteId = _clienteId,
            ClienteNome = _txtCliente.Text.Trim(),
            VendedorId = _vendedorId,
            VendedorNome = _txtVendedor.Text.Trim(),
            CondicaoPagamento = _txtCondPagto.Text.Trim(),
            Observacoes = _txtObs.Text.Trim(),
            Status = _status,
            OrigemId = _origemId,
            OrigemTipo = _origemTipo,
            DescontoValor = Dec(_txtDesconto.Text),
            Frete = Dec(_txtFrete.Text),
            Outros = Dec(_txtOutros.Text),
            DepositoId = DepositoSelecionado(),
        };
        if (Fiscal)
        {
            v.NaturezaOperacao = _cboNatureza.SelectedItem?.ToString() ?? "VENDA DE MERCADORIA";
            // Stores the purpose as index + 1, matching the leading code of each Finalidades
            // entry.
            v.Finalidade = _cboFinalidade.SelectedIndex + 1;
            v.IndicadorPresenca = CodigoSelecionado(_cboPresenca);
            v.ConsumidorFinal = _chkConsumidor.Checked;
            v.ModalidadeFrete = CodigoSelecionado(_cboFrete);
            v.TransportadoraId = _transportadoraId;
            v.TransportadoraNome = _txtTransp.Text.Trim();
            v.Placa = _txtPlaca.Text.Trim();
            v.UfPlaca = _cboUfPlaca.SelectedItem?.ToString() ?? "";
            v.Antt = _txtAntt.Text.Trim();
            v.QuantVolumes = _txtQtdVol.Text.Trim();
            v.EspecieVolumes = _txtEspecie.Text.Trim();
            v.MarcaVolumes = _txtMarca.Text.Trim();
            v.PesoBruto = Dec(_txtPesoB.Text);
            v.PesoLiquido = Dec(_txtPesoL.Text);
        }
        if (_tipo == "ORDEM_SERVICO")
        {
            v.OsTecnico = _txtOsTecnico.Text.Trim();
            v.OsTecnicoCpf = _txtOsTecnicoCpf.Text.Trim();
            v.OsObjeto = _txtOsObjeto.Text.Trim();
            v.OsTipoAtendimento = _txtOsAtendimento.Text.Trim();
            // An empty status combo saves as "Em Aberto".
            v.OsStatus = _cboOsStatus.SelectedItem?.ToString() ?? "Em Aberto";
            v.OsPrevisaoConclusao = _txtOsPrevisao.Text.Trim();
            v.OsGarantiaAte = _txtOsGarantia.Text.Trim();
            v.OsProblema = _txtOsProblema.Text.Trim();
        }
        // Entrega/expedição (comum a vendas, pedidos e OS)
        v.Entrega = _entrega.Entrega;
        v.EnderecoEntregaId = _entrega.EnderecoEntregaId;
        v.EntregaDescricao = _entrega.EntregaDescricao;
        v.EntregaCep = _entrega.EntregaCep;
        v.EntregaLogradouro = _entrega.EntregaLogradouro;
        v.EntregaNumero = _entrega.EntregaNumero;
        v.EntregaComplemento = _entrega.EntregaComplemento;
        v.EntregaBairro = _entrega.EntregaBairro;
        v.EntregaMunicipio = _entrega.EntregaMunicipio;
        v.EntregaUf = _entrega.EntregaUf;
        v.TaxaEntrega = _entrega.TaxaEntrega;
        v.DataEntregaPrevista = _entrega.DataEntregaPrevista;
        v.StatusEntrega = _entrega.StatusEntrega;
        v.EntregadorId = _entrega.EntregadorId;
        v.EntregadorNome = _entrega.EntregadorNome;
        v.EntregueEm = _entrega.EntregueEm;
        return v;
    }

    private List<VendaItem> ColetarItens()
    {
        var lista = new List<VendaItem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            string desc = r.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            // Rows with a blank description are dropped, so a half-filled line is not saved.
            if (desc.Length == 0) continue;
            int varId; string varDesc;
            // The variation id and text come from the row Tag when it holds the expected tuple;
            // otherwise they are 0 and empty.
            if (r.Tag is ValueTuple<int, string> t) (varId, varDesc) = (t.Item1, t.Item2);
            else { varId = 0; varDesc = ""; }
            lista.Add(new VendaItem
            {
                TipoItem = r.Cells["TipoItem"].Value?.ToString() ?? "P",
                RefId = int.TryParse(r.Cells["RefId"].Value?.ToString(), out int rid) ? rid : 0,
                Codigo = r.Cells["Codigo"].Value?.ToString() ?? "",
                Descricao = desc,
                Unidade = r.Cells["Unidade"].Value?.ToString() ?? "UN",
                Quantidade = Dec(r.Cells["Qtd"].Value),
                ValorUnitario = Dec(r.Cells["VlrUnit"].Value),
                DescontoPct = Dec(r.Cells["DescPct"].Value),
                Cfop = Fiscal ? r.Cells["Cfop"].Value?.ToString()?.Trim() ?? "" : "",
                Cst = Fiscal ? r.Cells["Cst"].Value?.ToString()?.Trim() ?? "" : "",
                VariacaoId = varId,
                VariacaoDescricao = varDesc,
            });
        }
        return lista;
    }

    private List<VendaPagamento> ColetarPagamentos()
    {
        var lista = new List<VendaPagamento>();
        foreach (DataGridViewRow r in _grdPag.Rows)
        {
            if (r.IsNewRow) continue;
            string meio = r.Cells["Meio"].Value?.ToString() ?? "Dinheiro";
            string venc = r.Cells["Vencimento"].Value?.ToString()?.Trim() ?? "";
            decimal valor = Dec(r.Cells["Valor"].Value);
            // Lines with neither a value nor a due date are skipped; a line with either one is
            // kept.
            if (valor == 0 && venc.Length == 0) continue;
            lista.Add(new VendaPagamento { Meio = meio, Vencimento = venc, Valor = valor });
        }
        return lista;
    }

    private string ModuloPerm() => ModuloDoTipo(_tipo);

    /// <summary>
    /// Maps the type to its permission module name. Both service types share one module, and
    /// unlisted types, PEDIDO included, map to orders.
    /// </summary>
    private static string ModuloDoTipo(string tipo) => tipo switch
    {
        "ORCAMENTO" => "Orçamentos",
        "FATURAMENTO" => "Faturamento",
        "NOTA_SERVICO" or "ORDEM_SERVICO" => "Nota de Serviço",
        _ => "Pedidos de Venda",
    };

    /// <summary>Soma do que vai para Contas a Receber; "A vista" = sem vencimento.</summary>
    private static decimal APrazoDe(IEnumerable<VendaPagamento> pags)
        => pags.Where(p => !string.IsNullOrWhiteSpace(p.Vencimento)).Sum(p => p.Valor);

    /// <summary>Bloqueia a venda a prazo que estoura o limite de crédito do cliente (a vista passa).
    /// Com a área "Contas a Receber" liberada o usuário pode autorizar com aviso; sem permissão, bloqueia.</summary>
    private bool LimiteCreditoOk(decimal aPrazo)
    {
        // Cash-only sales and documents without a client pass without a check.
        if (aPrazo <= 0 || _clienteId <= 0) return true;
        var sit = Core.Servicos.CreditoService.Verificar(_clienteId, aPrazo);
        if (sit.Pode) return true;

        // The message shows limit, open balance, available amount (never below zero) and this
        // sale's credit amount, in pt-BR format.
        string msg = "A venda a prazo excede o limite de crédito do cliente.\n\n" +
                     $"Limite: R$ {sit.Limite.ToString("N2", PtBr)}\n" +
                     $"Já em aberto: R$ {sit.Devedor.ToString("N2", PtBr)}\n" +
                     $"Disponível: R$ {Math.Max(0, sit.Disponivel).ToString("N2", PtBr)}\n" +
                     $"A prazo nesta venda: R$ {aPrazo.ToString("N2", PtBr)}";

        // Administrators and users who can edit receivables may authorize. The prompt defaults to
        // No, so pressing Enter does not approve.
        if (Permissoes.Administrador || Permissoes.Editar("Contas a Receber"))
            return MessageBox.Show(this, msg + "\n\nAutorizar mesmo assim?", "Limite de crédito",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        // Without that permission the sale is refused and the user is told to get authorization.
        MessageBox.Show(this, msg + "\n\nSolicite autorização do financeiro.", "Limite de crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    // =========================================================================================
    // Ações
    // =========================================================================================
    private bool Guardar(bool notificarSalvo = true)
    {
        // Checks run in order: permission (insert when _id is 0, otherwise update), a chosen
        // client, at least one item with a description, then credit for invoices. Each failure
        // shows its own message and returns false without saving.
        if (!PermUi.PodeSalvar(this, ModuloPerm(), _id == 0)) return false;
        if (_clienteId == 0)
        {
            MessageBox.Show(this, "Selecione o Cliente.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var itens = ColetarItens();
        if (itens.Count == 0)
        {
            MessageBox.Show(this, "Adicione ao menos um item.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Nota de produto (SAÍDA) a prazo respeita o limite de crédito do cliente; a vista passa.
        if (_tipo == "FATURAMENTO" && Fiscal && !LimiteCreditoOk(APrazoDe(ColetarPagamentos())))
            return false;

        // Built only after every check has passed.
        var venda = MontarVenda();
        try
        {
            // Returns the record id, so a new document becomes an update on the next save.
            // Payments are passed only in the fiscal layout.
            _id = VendaRepositorio.Salvar(venda, itens, Fiscal ? ColetarPagamentos() : null);
        }
        catch (Core.Servicos.EstoqueInsuficienteException ex)
        {
            // Faturamento bloqueado por falta de estoque: não baixa nem fatura —
            // o usuário tem que resolver (repor/estornar/liberar falha) antes de efetivar.
            MessageBox.Show(FindForm(), ex.Message, "Estoque insuficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Status is reassigned from the object handed to save.
        _status = venda.Status;
        // ConverterAtual passes false so the host is not told to leave before the conversion has
        // run.
        if (notificarSalvo) Salvo?.Invoke();
        return true;
    }

    /// <summary>Converte o documento na etapa seguinte. Pedido com movimentação de estoque/financeiro
    /// é faturado direto: confere estoque, colhe os pagamentos, checa crédito e lotes vencidos e efetiva.</summary>
    private void ConverterAtual()
    {
        // Orders under a configuration where orders move stock and finance are invoiced here
        // directly, instead of being converted to a new document.
        if (_tipo == "PEDIDO" && ConfiguracaoFiscalRepositorio.Atual().PedidoMovimentaEstoqueFinanceiro)
        {
            if (!PermUi.PodeInserir(this, "Faturamento")) return;
            // Saves first without notifying the host, so the stock check and invoicing work on the
            // current lines.
            if (!Guardar(false)) return;
            try
            {
                // Checks stock for the saved order; a shortfall stops here with the repository's
                // message.
                Core.Servicos.EstoqueTrava.GarantirVenda(_id);
            }
            catch (Core.Servicos.EstoqueInsuficienteException ex)
            {
                MessageBox.Show(FindForm(), ex.Message, "Estoque insuficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The dialog starts from the current total and collects the payments.
            using var dlg = new FaturarPedidoDialog(TotalAtual());
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            // Credit is checked on the dialog's payments, not on the payment grid.
            if (!LimiteCreditoOk(APrazoDe(dlg.Pagamentos))) return;
            // Only product lines are passed to the expired-lot check, with the chosen deposit.
            var itensLote = VendaRepositorio.Itens(_id)
                .Where(i => i.TipoItem == "P")
                .Select(i => (i.RefId, i.VariacaoId, i.Descricao));
            if (!LoteVencidoGuard.Autorizar(FindForm(), itensLote, DepositoSelecionado())) return;

            // Payments are stored before the sale is made effective.
            VendaRepositorio.SalvarPagamentos(_id, dlg.Pagamentos);
            try
            {
                // Both flags are passed as true; a stock shortfall here shows the message and
                // stops before the success notice.
                VendaRepositorio.EfetivarVenda(_id, true, true);
            }
            catch (Core.Servicos.EstoqueInsuficienteException ex)
            {
                MessageBox.Show(FindForm(), ex.Message, "Estoque insuficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(this, "Pedido faturado com sucesso.\nEstoque baixado e contas a receber geradas.", "Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Salvo?.Invoke();
            return;
        }

        // Plain conversion: ask, save, convert, then report the new document's number.
        var proximo = TipoVenda.Proximo(_tipo);
        if (proximo is null) return;
        if (!PermUi.PodeInserir(this, ModuloDoTipo(proximo))) return;
        string acao = proximo == "FATURAMENTO" ? "faturar este pedido" : "converter este orçamento em pedido";
        if (MessageBox.Show(this, "Deseja " + acao + "?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        if (!Guardar(false)) return;

        // A returned id of 0 means the conversion failed.
        int novoId = VendaRepositorio.Converter(_id);
        if (novoId == 0)
        {
            MessageBox.Show(this, "Não foi possível converter o documento.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var novo = VendaRepositorio.Obter(novoId);
        MessageBox.Show(this, $"{TipoVenda.Singular(proximo)} nº {novo?.Numero} gerado com sucesso.", "Horizon Gestão",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Raises Cancelado, so the host leaves this screen after the new document is created.
        Cancelado?.Invoke();
    }

    /// <summary>Abre as fotos do objeto da OS. Exige a OS já salva, porque as fotos referenciam o Id.</summary>
    private void AbrirFotosOS()
    {
        // Photos refer to the saved id, so an unsaved order cannot open them.
        if (_id == 0)
        {
            MessageBox.Show(this, "Salve a Ordem de Serviço antes de anexar fotos do objeto.", "Fotos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new OsFotosDialog(_id);
        dlg.ShowDialog(FindForm());
    }

    private void Imprimir()
    {
        // Printing uses the unsaved screen state. It runs the same client and item checks as
        // saving, but no permission or credit check.
        var itens = ColetarItens();
        if (_clienteId == 0)
        {
            MessageBox.Show(this, "Selecione o Cliente antes de imprimir.", "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (itens.Count == 0)
        {
            MessageBox.Show(this, "Adicione ao menos um item para imprimir.", "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Recalcula os totais dos itens e da venda antes de imprimir.
        foreach (var it in itens) it.Recalcular();
        // The venda totals are recomputed from the recalculated items before the print choice
        // opens.
        var venda = MontarVenda();
        venda.Recalcular(itens);
        Ui.ImpressaoVenda.Escolher(this, venda, itens);
    }

    private void ExcluirAtual()
    {
        // An unsaved document has nothing to delete, so the view just closes.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, ModuloPerm())) return;
        if (MessageBox.Show(this, "Excluir este " + TipoVenda.Singular(_tipo).ToLower() + "?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Raising Salvo after deletion lets the host refresh its list.
        VendaRepositorio.Excluir(_id);
        Salvo?.Invoke();
    }

    private void AbrirNovaNatureza()
    {
        using var f = new Telas.Auxiliares.NaturezaEditDialog();
        if (f.ShowDialog(FindForm()) == DialogResult.OK)
        {
            // Reloads the list before selecting, so the new nature is found instead of being
            // appended as a free entry.
            RecarregarNaturezas();
            SelecionarNatureza(f.Salva!.Descricao);
        }
    }

    private void RecarregarNaturezas()
    {
        // Remembers the current selection so it survives the reload.
        string? atual = _cboNatureza.SelectedItem?.ToString();
        _cboNatureza.Items.Clear();
        foreach (var n in NaturezaOperacaoRepositorio.Listar(true))
            _cboNatureza.Items.Add(n.Descricao);
        if (!string.IsNullOrEmpty(atual)) SelecionarNatureza(atual);
    }

    /// <summary>Seleciona uma natureza: a existente, ou a adiciona como nova entrada "livre".</summary>
    private void SelecionarNatureza(string desc)
    {
        desc = (desc ?? "").Trim();
        // An empty description selects the first nature when there is one.
        if (desc.Length == 0) { if (_cboNatureza.Items.Count > 0) _cboNatureza.SelectedIndex = 0; return; }
        // Matching ignores case, so "venda de mercadoria" selects the listed "VENDA DE
        // MERCADORIA".
        for (int i = 0; i < _cboNatureza.Items.Count; i++)
            if (string.Equals(_cboNatureza.Items[i]?.ToString(), desc, StringComparison.OrdinalIgnoreCase))
            { _cboNatureza.SelectedIndex = i; return; }
        // A description not in the list is appended and selected, so a saved nature always shows
        // even after it left the registry.
        _cboNatureza.Items.Add(desc);
        _cboNatureza.SelectedIndex = _cboNatureza.Items.Count - 1;
    }

    private static void SelecionarPorCodigo(ComboArredondado cbo, string[] opcoes, int codigo)
    {
        // Example: code 9 on Fretes selects index 5, "9 - Sem transporte". A code not found
        // selects the first option.
        for (int i = 0; i < opcoes.Length; i++)
            if (CodigoDe(opcoes[i]) == codigo) { cbo.SelectedIndex = i; return; }
        cbo.SelectedIndex = 0;
    }

    /// <summary>
    /// An empty selection reads as "0".
    /// </summary>
    private static int CodigoSelecionado(ComboArredondado cbo) => CodigoDe(cbo.SelectedItem?.ToString() ?? "0");

    private static int CodigoDe(string opcao)
        => int.TryParse(opcao.Split(' ')[0], out int c) ? c : 0;

    // =========================================================================================
    // Widgets
    // =========================================================================================
    private static readonly string[] Finalidades =
    {
        "1 - NF-e normal", "2 - NF-e complementar", "3 - NF-e de ajuste", "4 - Devolução",
    };
    /// <summary>
    /// Each entry begins with its numeric code before " - "; CodigoDe and SelecionarPorCodigo
    /// depend on that shape.
    /// </summary>
    private static readonly string[] Presencas =
    {
        "0 - Não se aplica", "1 - Presencial", "2 - Internet", "3 - Teleatendimento", "4 - Domicílio", "9 - Outros",
    };
    /// <summary>
    /// Freight modes in the same "code - label" shape, with the default code 9 last.
    /// </summary>
    private static readonly string[] Fretes =
    {
        "0 - Por conta do emitente (CIF)", "1 - Por conta do destinatário (FOB)", "2 - Por conta de terceiros",
        "3 - Próprio (rem.)", "4 - Próprio (dest.)", "9 - Sem transporte",
    };

    /// <summary>
    /// Places a caption at (x, y) and the control 18 pixels below it, w wide and 34 pixels high
    /// unless h is given.
    /// </summary>
    private static void Campo(Control host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Puts the caption 22 pixels above the field, for fields placed on a row with buttons.
    /// </summary>
    private static void CampoLinha(Control host, string rotulo, Control ctrl, int x, int yCampo, int w, int h)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x + 2, yCampo - 22);
        ctrl.SetBounds(x, yCampo, w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Compact variant: caption at (x, y), control 16 pixels below, 30 pixels high.
    /// </summary>
    private static void CampoMini(Control host, string rotulo, Control ctrl, int x, int y, int w)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 16);
        ctrl.Size = new Size(w, 30);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Carregar falls back to "Em Aberto" for saved statuses not in this list.
    /// </summary>
    private static readonly string[] OsStatusItens = { "Em Aberto", "Em Andamento", "Finalizada", "Cancelada" };

    /// <summary>
    /// Text column with a fill weight, read-only flag and alignment.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill, bool ro, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleLeft)
    {
        var c = new DataGridViewTextBoxColumn { Name = nome, HeaderText = titulo, FillWeight = fill, ReadOnly = ro };
        c.DefaultCellStyle.Alignment = align;
        return c;
    }

    /// <summary>
    /// Right-aligned numeric column with a display format.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int fill, string formato = "N3")
    {
        var c = new DataGridViewTextBoxColumn { Name = nome, HeaderText = titulo, FillWeight = fill };
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        c.DefaultCellStyle.Format = formato;
        return c;
    }

    /// <summary>
    /// Every amount on this screen is formatted and parsed with pt-BR, which uses a comma for
    /// decimals and a dot for thousands.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Parses any cell value through its text form.
    /// </summary>
    private static decimal Dec(object? valor) => Dec(valor?.ToString());
    /// <summary>
    /// Lenient pt-BR parse. Example: "1.234,56" gives 1234.56, while null, empty or unreadable text
    /// gives 0.
    /// </summary>
    private static decimal Dec(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Any, PtBr, out var d) ? d : 0;
}

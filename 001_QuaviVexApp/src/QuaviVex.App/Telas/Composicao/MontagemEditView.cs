/*
 * A WinForms editor for one assembly record: a composition product, a produced quantity, and a
 * grid of component rows with quantities and unit costs. Every edit to the quantity, the cost
 * source, the assembly cost or a grid cell runs RecalcularLinha and RecalcularTudo, which rewrite
 * the derived cells and the cost boxes. A record loaded with quantity above zero switches into
 * read-only consult mode (_somenteConsulta). In that mode the grid and stored total are only
 * displayed, and saving touches just the complement and producer. Saving or disassembling goes
 * through the repositories, then raises Salvo; the Listagem button raises Cancelado.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Composicao;

/// <summary>Montagem de Composição: consome os componentes do estoque e entra o produto-composição pronto.</summary>
public sealed class MontagemEditView : UserControl
{
    /// <summary>
    /// All numbers in the form are formatted and parsed with this culture, so the decimal separator
    /// is a comma, e.g. "1,50" means 1.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Zero means the record has not been saved yet; Guardar replaces it with the id returned by
    /// the repository, so later saves target the same record.
    /// </summary>
    private int _id;
    /// <summary>
    /// Zero means no composition product chosen, which Guardar rejects.
    /// </summary>
    private int _produtoId;
    /// <summary>
    /// Static, so the last producer saved from any instance is preselected when a new assembly is
    /// started.
    /// </summary>
    private static int _ultimoColaborador;
    private bool _somenteConsulta;   // montagem já produzida = só consulta
    private decimal _valorTotalGravado;   // ValorTotal gravado (fonte do Total em consulta)
    private readonly CaixaArredondada _txtEmissao = new(false), _txtProduto = new(false), _txtQuantidade = new(false),
                            _txtComplemento = new(true), _txtCustoMontagem = new(false), _txtCustoComposicao = new(false), _txtTotal = new(false);
    private readonly ComboArredondado _cboCustoUtil = new(), _cboColaborador = new();
    /// <summary>
    /// Parallel to the collaborator combo items: index i of the combo maps to _colabIds[i], with
    /// index 0 reserved for id 0, meaning "no collaborator".
    /// </summary>
    private readonly List<int> _colabIds = new();
    private readonly BotaoArredondado _btnProd;
    private readonly Button _btnAdd, _btnRem;
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Toggles between typing per-unit quantities and typing the total used for the whole batch;
    /// hidden in consult mode.
    /// </summary>
    private readonly CheckBox _chkTotal = UiTheme.Checkbox("Informar o TOTAL usado de cada peça (kits/sacolas diferentes)");
    /// <summary>
    /// Shares the actions panel with the add/remove buttons and is shown only while they are hidden
    /// in consult mode.
    /// </summary>
    private readonly Label _lblConsulta = new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Visible = false, ForeColor = Color.FromArgb(146, 64, 14), BackColor = Color.FromArgb(254, 243, 199), Padding = new Padding(10, 0, 10, 0), Text = "🔒  Montagem já produzida — só consulta (o custo do que já foi produzido não muda). Para produzir mais use \"Produzir mais\" na listagem; para corrigir, use \"Desmontar\" e lance de novo. Complemento e \"Produzido por\" podem ser alterados." };
    /// <summary>No modo total, as quantidades digitadas são do produto INTEIRO produzido (vários kits/sacolas com peças diferentes);
    /// a quantidade por unidade é derivada (total ÷ produzidos). No modo normal o usuário informa por unidade e o total é calculado.</summary>
    private bool ModoTotal => _chkTotal.Checked && !_somenteConsulta;

    /// <summary>null = nova montagem; id = editar (se já produzida fica em consulta).</summary>
    public MontagemEditView(int? montagemId, bool duplicar = false)
    {
        // WinForms docks controls from the end of the Controls collection backward. The Fill panel
        // is added first so it gets only the space left after the header, cost and footer panels.
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🧩", "Montagem Composição"));

        var head = new Panel { Dock = DockStyle.Top, Height = 196, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        Campo(head, "Emissão", _txtEmissao, 0, 6, 220);
        _txtProduto.Campo.ReadOnly = true;
        var btnProd = MiniBotao("🔍"); btnProd.Click += (_, _) => EscolherProduto(); _btnProd = btnProd;
        Campo(head, "Produto (Composição)", _txtProduto, 240, 6, 800);
        // Places the search button just right of the product box (x 240 plus width 800 plus a
        // 4-pixel gap), level with the box below its label.
        btnProd.Location = new Point(240 + 800 + 4, 24);
        head.Controls.Add(btnProd);
        Campo(head, "Quantidade", _txtQuantidade, 0, 66, 220);
        // Changing the produced quantity rescales every row, because either the total or the
        // per-unit quantity is derived from it.
        _txtQuantidade.Campo.TextChanged += (_, _) => RecalcularTudo();
        Campo(head, "Complemento", _txtComplemento, 240, 66, 844, 96);
        Campo(head, "Produzido por", _cboColaborador, 0, 126, 220);

        var custos = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        Campo(custos, "Custo de Montagem (Unitário)", _txtCustoMontagem, 0, 4, 240);
        _txtCustoMontagem.Campo.TextChanged += (_, _) => RecalcularTudo();
        _cboCustoUtil.Items.AddRange(new object[] { "Custo Médio", "Custo", "Preço de Venda" });
        Campo(custos, "Custo Utilizado", _cboCustoUtil, 240 + 20, 4, 240);
        // Switching the cost source overwrites every row's unit cost from the product's current
        // data.
        _cboCustoUtil.Combo.SelectedIndexChanged += (_, _) => ReprecificarComponentes();
        _txtCustoComposicao.Campo.ReadOnly = true;
        Campo(custos, "Custo Composição (Unitário)", _txtCustoComposicao, 520, 4, 240);
        _txtTotal.Campo.ReadOnly = true;
        Campo(custos, "Total", _txtTotal, 780, 4, 240);

        // Ações ancoradas no rodapé
        var sub = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        sub.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnDesmontar = UiTheme.BotaoSecundario("Desmontar");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnLista = UiTheme.BotaoSecundario("Listagem");
        btnSalvar.Click += (_, _) => Guardar();
        btnLista.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnDesmontar.Click += (_, _) => Desmontar();
        sub.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnDesmontar, btnNovo, btnLista));

        var itens = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 4) };
        var acoes = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Fundo, Padding = new Padding(0, 6, 0, 6) };
        var btnAdd = UiTheme.BotaoPrimario("+ Componente"); btnAdd.MinimumSize = new Size(0, 0); btnAdd.Height = 34; btnAdd.Width = 150;
        var btnRem = UiTheme.BotaoSecundario("Remover"); btnRem.MinimumSize = new Size(0, 0); btnRem.Height = 34; btnRem.Width = 120;
        btnAdd.Location = new Point(0, 6); btnRem.Location = new Point(160, 6);
        btnAdd.Click += (_, _) => AdicionarComponente();
        // Removing a row changes the batch cost, so totals are recomputed right away.
        btnRem.Click += (_, _) => { if (_grid.CurrentRow is { } r) { _grid.Rows.Remove(r); RecalcularTudo(); } };
        _btnAdd = btnAdd; _btnRem = btnRem;
        _chkTotal.AutoSize = true;
        _chkTotal.Location = new Point(300, 12);
        _chkTotal.CheckedChanged += (_, _) => { AjustarColunasEditaveis(); RecalcularTudo(); };
        acoes.Controls.AddRange(new Control[] { btnAdd, btnRem, _chkTotal, _lblConsulta });

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProdutoId", Visible = false });
        _grid.Columns.Add(Col("Codigo", "Código", 10, readOnly: true));
        _grid.Columns.Add(Col("Produto", "Produto", 30, readOnly: true));
        _grid.Columns.Add(ColNum("Estoque", "Estoque", 10, readOnly: true));
        _grid.Columns.Add(ColNum("Possiveis", "Montagens Possíveis", 12, readOnly: true));
        _grid.Columns.Add(ColNum("QtdUn", "Quantidade (UN)", 11, readOnly: false));
        // Read-only here; AjustarColunasEditaveis makes it the editable quantity column when total
        // mode is on.
        _grid.Columns.Add(ColNum("QtdTotal", "Quantidade (Total)", 11, readOnly: true));   // editável só no modo total
        _grid.Columns.Add(ColNum("CustoUn", "Preço Custo (UN)", 11, "N2", readOnly: false));   // também editável (vira o custo usado na montagem)
        _grid.Columns.Add(ColNum("CustoTotal", "Preço Custo (Total)", 11, "N2", readOnly: true));
        // Only the three user-editable columns trigger a recomputation; the other columns are
        // written by code.
        _grid.CellEndEdit += (_, e) =>
        {
            var col = _grid.Columns[e.ColumnIndex].Name;
            if (col is "QtdUn" or "QtdTotal" or "CustoUn") { RecalcularLinha(_grid.Rows[e.RowIndex]); RecalcularTudo(); }
        };
        itens.Controls.Add(_grid);
        itens.Controls.Add(acoes);

        Controls.Add(itens);
        Controls.Add(custos);
        Controls.Add(head);
        Controls.Add(topo);
        Controls.Add(sub);

        // A null, zero or negative id opens a blank form; a positive id loads that record, or
        // copies it when duplicar is true.
        if (montagemId is > 0) { if (duplicar) CarregarComoDuplicata(montagemId.Value); else Carregar(montagemId.Value); }
        else CarregarNovo();
    }

    /// <summary>Duplica: copia dados/itens/custos para uma NOVA montagem (id zerado), com qtd 1 para o usuário ajustar.</summary>
    private void CarregarComoDuplicata(int id)
    {
        // Carregar may have switched to consult mode. Clearing the id and forcing edit mode makes
        // the copy fully editable and saved as a new record.
        Carregar(id);
        _id = 0;                                  // → salvará como nova
        AplicarModo(false);
        _txtEmissao.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        // Keeps the original quantity unless it is zero or less, as with a template record, in
        // which case 1,00 is used.
        if (Dec(_txtQuantidade.Text) <= 0) _txtQuantidade.Text = "1,00";
        RecalcularTudo();
    }

    // ---------------- Colaborador da produção ----------------

    private void CarregarColaboradores(int selecionarId)
    {
        // Rebuilds the combo and the id list together so their indexes stay aligned.
        _cboColaborador.Items.Clear();
        _colabIds.Clear();
        _cboColaborador.Items.Add("— sem colaborador —"); _colabIds.Add(0);
        // The true argument is passed to the repository's list call; its meaning is not shown
        // here.
        foreach (var col in ColaboradorRepositorio.Listar(true))
        {
            _cboColaborador.Items.Add(col.Nome);
            _colabIds.Add(col.Id);
        }
        int idx = _colabIds.IndexOf(selecionarId);
        // An id not found in the list, such as an inactive or deleted collaborator, falls back to
        // "no collaborator".
        _cboColaborador.SelectedIndex = idx >= 0 ? idx : 0;
    }

    /// <summary>
    /// Returns 0 when nothing is selected or the index has no matching id.
    /// </summary>
    private int ColaboradorSelecionado =>
        _cboColaborador.SelectedIndex >= 0 && _cboColaborador.SelectedIndex < _colabIds.Count
            ? _colabIds[_cboColaborador.SelectedIndex] : 0;

    // ---------------- Produto / componentes ----------------

    private void EscolherProduto()
    {
        // The picker is filtered to products flagged as compositions; cancelling leaves the
        // current product unchanged.
        var p = Seletores.EscolherProduto(this, x => x.Composicao, "Selecionar Produto de Composição");
        if (p == null) return;
        _produtoId = p.Id;
        _txtProduto.Text = p.Nome;
    }

    private void AdicionarComponente()
    {
        // Passes the selected cost-source name and the CustoDe delegate so the dialog can show
        // prices the same way as the grid.
        string origem = _cboCustoUtil.SelectedItem?.ToString() ?? "Custo";
        using var f = new SelecionarComponentesDialog(CustoDe, origem);
        if (f.ShowDialog(FindForm()) != DialogResult.OK) return;

        foreach (var (pr, qtd) in f.Resultado)
        {
            // já existe na grade? acumula a quantidade
            DataGridViewRow? existente = null;
            // A product already in the grid is merged instead of duplicated. The picked quantity
            // is added to whichever quantity column is currently editable.
            foreach (DataGridViewRow r in _grid.Rows)
                if (int.TryParse(r.Cells["ProdutoId"].Value?.ToString(), out var pid) && pid == pr.Id) { existente = r; break; }
            if (existente is not null)
            {
                string celAcum = ModoTotal ? "QtdTotal" : "QtdUn";
                // Example: a row with 2,000 in QtdUn and 1,5 picked becomes 3,500.
                existente.Cells[celAcum].Value = (Dec(existente.Cells[celAcum].Value) + qtd).ToString("N3", PtBr);
                RecalcularLinha(existente);
                continue;
            }
            decimal custo = CustoDe(pr);
            // The values follow the column order: hidden id, code (or the id when the code is
            // blank), name, stock, a placeholder for possible assemblies, per-unit quantity, total
            // quantity, unit cost and total cost. The picked quantity lands in the column the
            // current mode edits.
            int ri = _grid.Rows.Add(pr.Id, string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo,
                pr.Nome, pr.Saldo.ToString("N2", PtBr), "0", ModoTotal ? "0,000" : qtd.ToString("N3", PtBr),
                ModoTotal ? qtd.ToString("N3", PtBr) : "0,000", custo.ToString("N2", PtBr), "0,00");
            RecalcularLinha(_grid.Rows[ri]);
        }
        RecalcularTudo();
    }

    /// <summary>Preço de custo do componente conforme o "Custo Utilizado" escolhido
    /// (Custo Médio · Custo · Preço de Venda). Se o Custo Médio estiver vazio, usa o custo.</summary>
    private decimal CustoDe(Produto pr) => _cboCustoUtil.SelectedItem?.ToString() switch
    {
        "Custo" => pr.Custo,
        "Preço de Venda" => pr.PrecoVenda,
        _ => pr.CustoMedio > 0 ? pr.CustoMedio : pr.Custo
    };

    /// <summary>
    /// Reloads each product and overwrites CustoUn, so any unit cost typed by hand in the grid is
    /// replaced.
    /// </summary>
    private void ReprecificarComponentes()
    {
        // In consult mode the stored costs of what was produced are kept.
        if (_somenteConsulta) return;           // custo do que já foi montado NÃO muda (consulta)
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            // Rows without a parsable product id are skipped.
            if (!int.TryParse(r.Cells["ProdutoId"].Value?.ToString(), out var pid)) continue;
            if (ProdutoRepositorio.Obter(pid) is { } pr)
            {
                r.Cells["CustoUn"].Value = CustoDe(pr).ToString("N2", PtBr);
                RecalcularLinha(r);
            }
        }
        RecalcularTudo();
    }

    /// <summary>
    /// Derives one row from the produced quantity, treating zero or invalid as 1. The editable
    /// quantity column drives the other; cost total and possible assemblies follow.
    /// </summary>
    private void RecalcularLinha(DataGridViewRow r)
    {
        decimal qtdMont = Dec(_txtQuantidade.Text);
        if (qtdMont <= 0) qtdMont = 1;
        decimal custo = Dec(r.Cells["CustoUn"].Value);
        decimal estoque = Dec(r.Cells["Estoque"].Value);
        decimal un, total;
        if (ModoTotal)
        {
            total = Dec(r.Cells["QtdTotal"].Value);
            // Example: total 10 with 4 produced gives 2,500 per unit.
            un = total / qtdMont;                 // por unidade = total ÷ produzidos
            r.Cells["QtdUn"].Value = un.ToString("N3", PtBr);
        }
        else
        {
            un = Dec(r.Cells["QtdUn"].Value);
            // Example: 3 per unit with 4 produced gives a total of 12,000; at unit cost 1,50 the
            // row cost becomes 18,00.
            total = un * qtdMont;                 // total = por unidade × produzidos
            r.Cells["QtdTotal"].Value = total.ToString("N3", PtBr);
        }
        r.Cells["CustoTotal"].Value = (total * custo).ToString("N2", PtBr);
        // Counts how many whole units the current stock can build, e.g. stock 12 with 2,5 per unit
        // gives 4; a zero per-unit quantity shows 0.
        r.Cells["Possiveis"].Value = un > 0 ? Math.Floor(estoque / un).ToString("N0", PtBr) : "0";
    }

    private void RecalcularTudo()
    {
        // Consult mode sums the stored row costs without recomputing rows, so stored quantities
        // and costs stay as saved. Only the possible-assemblies count is refreshed from current
        // stock.
        if (_somenteConsulta)
        {
            decimal totalC = 0;
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                decimal un = Dec(r.Cells["QtdUn"].Value), est = Dec(r.Cells["Estoque"].Value);
                r.Cells["Possiveis"].Value = un > 0 ? Math.Floor(est / un).ToString("N0", PtBr) : "0";   // recalcula com o produto já montado
                totalC += Dec(r.Cells["CustoTotal"].Value);
            }
            decimal qm = Dec(_txtQuantidade.Text);
            if (qm <= 0) qm = 1;
            // Example: stored row costs totalling 18,00 for 4 produced show 4,50 per unit.
            _txtCustoComposicao.Text = (totalC / qm).ToString("N2", PtBr);
            _txtTotal.Text = _valorTotalGravado.ToString("N2", PtBr);   // gravado — nunca é reescrito
            return;
        }
        decimal total = 0;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            // Each row is recomputed first so its CustoTotal reflects the current quantity and
            // mode before being summed.
            RecalcularLinha(r);
            total += Dec(r.Cells["CustoTotal"].Value);
        }
        decimal qtd = Dec(_txtQuantidade.Text);
        if (qtd <= 0) qtd = 1;
        // The per-unit composition cost covers components only; the assembly cost is added only to
        // the overall total.
        decimal porUn = total / qtd;
        _txtCustoComposicao.Text = porUn.ToString("N2", PtBr);
        // Example: components 18,00 plus assembly cost 2,00 times 4 produced gives 26,00.
        decimal tot = total + Dec(_txtCustoMontagem.Text) * qtd;
        _txtTotal.Text = tot.ToString("N2", PtBr);
    }

    /// <summary>Bloqueia (como consulta) os campos que alteram os componentes/estoque quando a montagem já foi produzida.</summary>
    private void AplicarModo(bool consulta)
    {
        // Set first so handlers fired by later steps, such as the combo or checkbox, see the new
        // mode.
        _somenteConsulta = consulta;
        _txtEmissao.Campo.ReadOnly = consulta;
        _txtQuantidade.Campo.ReadOnly = consulta;
        _txtCustoMontagem.Campo.ReadOnly = consulta;
        _cboCustoUtil.Enabled = !consulta;
        _btnProd.Enabled = !consulta;
        // Hiding the add/remove buttons and the checkbox in consult mode leaves the lock notice as
        // the only content of the actions panel.
        _btnAdd.Visible = _btnRem.Visible = !consulta;
        _lblConsulta.Visible = consulta;
        _chkTotal.Visible = !consulta;
        _grid.ReadOnly = consulta;
        // In consult mode the whole grid is read-only, so per-column flags only matter when
        // editing.
        if (!consulta) AjustarColunasEditaveis();
    }

    /// <summary>Modo normal: edita-se a coluna "Quantidade (UN)". Modo total: a coluna "Quantidade (Total)" e "Média por UN" é calculada.</summary>
    private void AjustarColunasEditaveis()
    {
        // Column editability is left alone in consult mode.
        if (_somenteConsulta) return;
        string edit = ModoTotal ? "QtdTotal" : "QtdUn";
        foreach (DataGridViewColumn c in _grid.Columns)
            c.ReadOnly = c.Name != edit && c.Name != "CustoUn";
        _grid.Columns["QtdTotal"].HeaderText = ModoTotal ? "Quantidade (Total) ✎" : "Quantidade (Total)";
        _grid.Columns["QtdUn"].HeaderText = ModoTotal ? "Média por UN" : "Quantidade (UN)";
    }

    // ---------------- carregar / salvar ----------------

    private void CarregarNovo()
    {
        // Unchecking fires CheckedChanged, which reapplies column editability and recomputes
        // before the fields below are reset.
        _chkTotal.Checked = false;      // cada nova montagem começa no modo "por unidade"
        AplicarModo(false);
        _id = 0; _produtoId = 0;
        _txtEmissao.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        _txtProduto.Text = ""; _txtQuantidade.Text = "1,00"; _txtComplemento.Text = ""; _txtCustoMontagem.Text = "0,00";
        // Setting the cost source fires ReprecificarComponentes on whatever rows are still in the
        // grid; they are cleared just after.
        _cboCustoUtil.SelectedIndex = 0;
        CarregarColaboradores(_ultimoColaborador);
        _grid.Rows.Clear();
        RecalcularTudo();
    }

    private void Carregar(int id)
    {
        var m = MontagemRepositorio.Obter(id);
        if (m is null) { CarregarNovo(); return; }
        _valorTotalGravado = m.ValorTotal;
        // Unchecked before loading, so stored rows are always shown with per-unit quantities as
        // the editable column.
        _chkTotal.Checked = false;   // sempre exibe por unidade: independe de como foi digitado no lançamento
        // Only records that produced something (quantity above zero) are locked. A zero-quantity
        // record stays fully editable.
        AplicarModo(m.Quantidade > 0);
        _id = m.Id; _produtoId = m.ProdutoId;
        _txtEmissao.Text = m.Emissao;
        _txtProduto.Text = m.ProdutoNome;
        _txtQuantidade.Text = m.Quantidade.ToString("N2", PtBr);
        _txtComplemento.Text = m.Complemento;
        _txtCustoMontagem.Text = m.CustoMontagem.ToString("N2", PtBr);
        _cboCustoUtil.SelectedItem = m.CustoUtilizado;
        // A stored cost source that is not one of the three options falls back to the first,
        // "Custo Médio".
        if (_cboCustoUtil.SelectedIndex < 0) _cboCustoUtil.SelectedIndex = 0;
        CarregarColaboradores(m.ColaboradorId);

        _grid.Rows.Clear();
        foreach (var it in MontagemRepositorio.Itens(id))
        {
            // Shows the component's current balance, or 0 if the product no longer exists, not the
            // balance at the time of assembly.
            decimal estoque = ProdutoRepositorio.Obter(it.ProdutoId)?.Saldo ?? 0;   // saldo ATUAL do componente (depois da produção, vê o que sobrou)
            _grid.Rows.Add(it.ProdutoId, it.Codigo, it.Descricao, estoque.ToString("N2", PtBr), "0",
                it.QuantidadeUn.ToString("N3", PtBr), it.QuantidadeTotal.ToString("N3", PtBr),
                it.CustoUn.ToString("N2", PtBr), it.CustoTotal.ToString("N2", PtBr));
        }
        // Fills the possible-assemblies placeholders and the cost boxes from the loaded rows.
        RecalcularTudo();
    }

    private void Guardar()
    {
        // The last argument tells the permission check whether this is an insert (no id yet) or an
        // update.
        if (!PermUi.PodeSalvar(this, "Montagem Composição", _id == 0)) return;
        // For a locked record only the complement and producer are saved; nothing that affects
        // stock or cost is resent.
        if (_somenteConsulta && _id != 0) { GuardarDados(); return; }   // produzida: só complemento + quem produziu

        if (_produtoId == 0) { MessageBox.Show(this, "Selecione o produto de composição.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var itens = ColetarItens();
        if (itens.Count == 0) { MessageBox.Show(this, "Adicione ao menos um componente.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        var prod = ProdutoRepositorio.Obter(_produtoId);
        int colabId = ColaboradorSelecionado;
        // The producer is required only when the system setting demands it and the quantity is
        // above zero, so zero-quantity records can be saved without one.
        if (colabId <= 0 && Dec(_txtQuantidade.Text) > 0 && ConfiguracaoGeralRepositorio.Atual().ExigirColaboradorProducao)
        { MessageBox.Show(this, "Escolha o colaborador que produziu (campo \"Produzido por\").\n\nA configuração do sistema exige informar o colaborador na produção.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var m = new Montagem
        {
            Id = _id,
            Emissao = _txtEmissao.Text.Trim(),
            ProdutoId = _produtoId,
            ProdutoCodigo = prod is null ? "" : (string.IsNullOrWhiteSpace(prod.Codigo) ? prod.Id.ToString() : prod.Codigo),
            ProdutoNome = _txtProduto.Text.Trim(),
            Quantidade = Dec(_txtQuantidade.Text),
            Complemento = _txtComplemento.Text.Trim(),
            CustoMontagem = Dec(_txtCustoMontagem.Text),
            CustoUtilizado = _cboCustoUtil.SelectedItem?.ToString() ?? "Custo Médio",
            ColaboradorId = colabId
        };
        // On an InvalidOperationException from the repository the message is shown and nothing
        // after it runs, so _id, the remembered producer and the production record are unchanged.
        try { _id = MontagemRepositorio.Salvar(m, itens); }
        catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Montagem Composição", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        _ultimoColaborador = colabId;
        // The producer's production is registered only once per assembly; saving again after a
        // record already exists adds nothing.
        if (colabId > 0 && m.Quantidade > 0 && !ProducaoColaboradorRepositorio.ExisteParaMontagem(_id))
            ProducaoColaboradorRepositorio.RegistrarProducao(colabId, _id, m.ProdutoId, m.ProdutoNome, m.Quantidade);
        // Whether to print the production sheet follows the product's own flag.
        if (prod is not null && prod.ImprimirFicha) FichaProducaoImpressao.MostrarComEscolha(this, m, itens, prod);
        Salvo?.Invoke();
    }

    /// <summary>Montagem já produzida: só o complemento (e o colaborador, se não tinha sido lançado) podem ser alterados.</summary>
    private void GuardarDados()
    {
        int colabId = ColaboradorSelecionado;
        // The produced-quantity condition from Guardar is absent because a locked record always
        // has quantity above zero.
        if (colabId <= 0 && ConfiguracaoGeralRepositorio.Atual().ExigirColaboradorProducao)
        { MessageBox.Show(this, "Escolha o colaborador que produziu (campo \"Produzido por\").\n\nA configuração do sistema exige informar o colaborador na produção.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        MontagemRepositorio.AtualizarDados(_id, _txtComplemento.Text, colabId);
        _ultimoColaborador = colabId;
        if (colabId > 0)
        {
            // Product and quantity are reread from the stored record, since the form fields are
            // only a read-only copy in this mode.
            var gravada = MontagemRepositorio.Obter(_id);
            if (gravada is not null && !ProducaoColaboradorRepositorio.ExisteParaMontagem(_id))
                ProducaoColaboradorRepositorio.RegistrarProducao(colabId, _id, gravada.ProdutoId, gravada.ProdutoNome, gravada.Quantidade);
        }
        Salvo?.Invoke();
    }

    private List<MontagemItem> ColetarItens()
    {
        var lista = new List<MontagemItem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            string desc = r.Cells["Produto"].Value?.ToString()?.Trim() ?? "";
            // Rows with an empty product name are not saved.
            if (desc.Length == 0) continue;
            // An unparsable id leaves pid at 0 and the row is still collected.
            int.TryParse(r.Cells["ProdutoId"].Value?.ToString(), out var pid);
            lista.Add(new MontagemItem
            {
                ProdutoId = pid,
                Codigo = r.Cells["Codigo"].Value?.ToString() ?? "",
                Descricao = desc,
                QuantidadeUn = ModoTotal ? Math.Round(Dec(r.Cells["QtdTotal"].Value) / QtdMontada(), 6) : Dec(r.Cells["QtdUn"].Value),
                QuantidadeTotal = Dec(r.Cells["QtdTotal"].Value),
                CustoUn = Dec(r.Cells["CustoUn"].Value),   // pode ter sido editado na grade
                CustoTotal = Dec(r.Cells["CustoTotal"].Value)
            });
        }
        return lista;
    }

    private decimal QtdMontada()
    {
        // Mirrors the zero-to-one fallback used when dividing by the produced quantity elsewhere.
        decimal q = Dec(_txtQuantidade.Text);
        return q > 0 ? q : 1;
    }

    /// <summary>Desfaz a montagem: devolve ao estoque os componentes consumidos e apaga o registro.</summary>
    private void Desmontar()
    {
        // For an unsaved assembly there is nothing to undo, so the button just leaves the screen.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, "Montagem Composição")) return;
        // The repository decides whether this assembly may be undone and supplies the reason shown
        // when it may not.
        var (pode, motivo) = MontagemRepositorio.PodeDesmontar(_id);
        if (!pode) { MessageBox.Show(this, motivo, "Desmontar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var m = MontagemRepositorio.Obter(_id);
        // The record was already gone; Salvo still fires so the caller refreshes.
        if (m is null) { Salvo?.Invoke(); return; }   // sumiu: só atualiza a tela
        var itens = MontagemRepositorio.Itens(_id);
        // Quantity already settled with the collaborator; it is only reported in the warning and
        // is not reversed here.
        decimal pago = ProducaoColaboradorRepositorio.QuantidadeApurada(_id);

        var linhas = new List<string>();
        if (m.Quantidade > 0)
        {
            linhas.Add($"SAI do estoque:\n   • {m.ProdutoNome}: {m.Quantidade.ToString("N2", PtBr)} (toda a produção desta montagem, todos os lotes)");
            linhas.Add("VOLTAM ao estoque:");
            // Only the first eight components are listed, with a count of the rest, to keep the
            // confirmation box readable.
            foreach (var it in itens.Take(8)) linhas.Add("   • " + it.Descricao + ": " + it.QuantidadeTotal.ToString("N3", PtBr));
            if (itens.Count > 8) linhas.Add($"   • … e mais {itens.Count - 8} componente(s)");
        }
        else linhas.Add("Esta montagem não tem produção (ficha-modelo): o estoque não muda.");
        if (pago > 0) linhas.Add("\n⚠ " + pago.ToString("N2", PtBr) + " un. desta produção JÁ foram pagas ao colaborador — esse pagamento NÃO é desfeito.");

        // The default button is No, so pressing Enter does not disassemble.
        if (MessageBox.Show(this, $"DESMONTAR a montagem nº {_id}?\n\n" + string.Join("\n", linhas) +
                                  "\n\nO registro da montagem será APAGADO e isso não pode ser desfeito.\n(Para corrigir, depois lance a montagem de novo com a quantidade certa.)\n\nConfirma?",
                "Desmontar composição", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // If deletion throws, the production record and audit entry below are left untouched.
        try { MontagemRepositorio.Excluir(_id); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Desmontar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // Runs only after the assembly was deleted, removing its collaborator production so it
        // cannot be settled later.
        ProducaoColaboradorRepositorio.RemoverPorMontagem(_id);
        // The audit detail lists every component with total quantity and unit cost, plus the
        // stored total value.
        AuditoriaRepositorio.Registrar("Montagem Composição", "EXCLUIR", "Montagem", _id,
            $"Desmontou a montagem nº {_id} — {m.ProdutoNome} ({m.Quantidade.ToString("N2", PtBr)})",
            string.Join("; ", itens.Select(i => $"{i.Descricao}: {i.QuantidadeTotal.ToString("N3", PtBr)} @ {i.CustoUn.ToString("N2", PtBr)}")) +
            $"; ValorTotal {m.ValorTotal.ToString("N2", PtBr)}");
        Salvo?.Invoke();
    }

    // ---------------- UI helpers ----------------

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        // The label sits at the given point and the control 18 pixels below it, sized w by h.
        var lb = UiTheme.RotuloCampo(rotulo); lb.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lb); host.Controls.Add(ctrl);
    }

    private BotaoArredondado MiniBotao(string texto) => UiTheme.AplicarLupa(new BotaoArredondado { Text = texto, Raio = 8, Height = 34, Width = 40, AutoSize = false, Font = UiTheme.Negrito, Cursor = Cursors.Hand, BackColor = UiTheme.Primaria, ForeColor = Color.White, CorBorda = UiTheme.Primaria }, texto);

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill, bool readOnly) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill, ReadOnly = readOnly };

    /// <summary>
    /// Numeric columns are right-aligned; the format defaults to three decimals unless a different
    /// one is passed.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int fill, string formato = "N3", bool readOnly = false) =>
        new()
        {
            Name = nome,
            HeaderText = titulo,
            FillWeight = fill,
            ReadOnly = readOnly,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = formato }
        };

    /// <summary>
    /// Converts any cell value through its text; null gives 0.
    /// </summary>
    private static decimal Dec(object? valor) => Dec(valor?.ToString());

    /// <summary>
    /// Lenient pt-BR parse that returns 0 on failure, e.g. "1.234,50" gives 1234.5 and "abc" gives
    /// 0.
    /// </summary>
    private static decimal Dec(string? s) => decimal.TryParse(s, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0;

    // ---------------- API pública ----------------

    /// <summary>Disparado ao salvar/excluir com sucesso.</summary>
    public event Action? Salvo;
    /// <summary>Disparado ao cancelar (sem alterações).</summary>
    public event Action? Cancelado;
}

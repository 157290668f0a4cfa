/*
 * Edits a promotion: its name, period, active flag, type (per-item discount or a "bag" deal) and
 * the grid of items it applies to. The constructor builds the layout and then calls Carregar,
 * which fills the fields from PromocaoRepositorio or sets defaults for a new record. Each grid row
 * stores its target code and product id in Row.Tag; AddLinha writes them and Salvar reads them
 * back. Salvar checks the header fields first and then each row, keeping only the first error.
 * Only when no error is found does it save the promotion and then its items under the id that was
 * returned.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Precos;

/// <summary>
/// Cadastro de promoção: nome, período, ativa, tipo (desconto por produto/grupo, ou sacola
/// "N itens por R$ X") e os itens a que ela se aplica (<see cref="PromocaoRepositorio"/>).
/// </summary>
public sealed class PromocaoEditDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Code/label pairs. Rows show the label, and the code is what gets stored; AddLinha and Salvar
    /// convert between them.
    /// </summary>
    private static readonly (string Codigo, string Rotulo)[] Alvos = { ("PRODUTO", "Produto"), ("GRUPO", "Grupo"), ("TODOS", "Todos os produtos") };
    private static readonly (string Codigo, string Rotulo)[] TiposDesc = { ("PCT", "% de desconto"), ("FIXO", "Preço fixo (R$)") };

    private readonly int _id;
    /// <summary>
    /// Free-text boxes; numeric and date values are parsed only on save, through Dec and DataOk.
    /// </summary>
    private readonly CaixaArredondada _txtNome = new(), _txtInicio = new(), _txtFim = new(), _txtQtd = new(), _txtPreco = new(), _txtMax = new();
    private readonly ComboBox _cboTipo = UiTheme.Combo(), _cboModo = UiTheme.Combo();
    private readonly CheckBox _chAtiva = UiTheme.Checkbox("Ativa");
    private readonly Panel _sacola = new() { BackColor = UiTheme.Fundo };
    private readonly DataGridView _grid = new();

    /// <summary>
    /// An id of 0 means a new promotion. This changes the title, and Carregar then finds no record
    /// to load.
    /// </summary>
    public PromocaoEditDialog(int id) : base(id == 0 ? "Nova promoção" : "Editar promoção", 760, 640, 680, 560)
    {
        _id = id;
        var topo = new Panel { Dock = DockStyle.Top, Height = 200, BackColor = UiTheme.Fundo };
        _cboTipo.Items.AddRange(new object[] { "Desconto (produto / grupo)", "Sacola (N itens por R$ X)" });
        // Combo indexes follow SacolaCalculo.Modos order, which lets Carregar and Salvar map by
        // index.
        foreach (var m in SacolaCalculo.Modos) _cboModo.Items.Add(m.Rotulo);
        Campo(topo, "Nome da promoção", _txtNome, 0, 8, 360);
        Campo(topo, "Início (dd/MM/aaaa)", _txtInicio, 376, 8, 140); Campo(topo, "Fim (dd/MM/aaaa)", _txtFim, 532, 8, 140);
        Campo(topo, "Tipo", _cboTipo, 0, 68, 260);
        _chAtiva.Location = new Point(300, 94); topo.Controls.Add(_chAtiva);
        _sacola.SetBounds(0, 124, 720, 70); topo.Controls.Add(_sacola);
        Campo(_sacola, "Qtd. na sacola", _txtQtd, 0, 0, 110); Campo(_sacola, "Preço da sacola (R$)", _txtPreco, 126, 0, 150);
        Campo(_sacola, "Máx. iguais (0 = livre)", _txtMax, 292, 0, 150); Campo(_sacola, "Quando não fecha a sacola", _cboModo, 458, 0, 230);
        // Switching type shows or hides the bag fields and the discount columns straight away.
        _cboTipo.SelectedIndexChanged += (_, _) => AjustarTipo();

        var acoes = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Fundo };
        var btnProd = UiTheme.BotaoPrimario("+ Produto"); btnProd.SetBounds(24, 6, 130, 36);
        var btnGrupo = UiTheme.BotaoSecundario("+ Grupo"); btnGrupo.SetBounds(162, 6, 110, 36);
        var btnTodos = UiTheme.BotaoSecundario("+ Todos"); btnTodos.SetBounds(280, 6, 110, 36);
        var btnDel = UiTheme.BotaoSecundario("Remover"); btnDel.SetBounds(398, 6, 110, 36);
        // The product picker returns null on cancel, so no row is added.
        btnProd.Click += (_, _) => { var p = Seletores.EscolherProduto(this); if (p != null) AddLinha("PRODUTO", p.Id, p.Nome, "PCT", 0); };
        // A group row starts with an empty name; AddLinha puts it into edit mode so the user can
        // type the group name.
        btnGrupo.Click += (_, _) => AddLinha("GRUPO", 0, "", "PCT", 0);
        // This row is accepted only for bag promotions; Salvar rejects it in discount mode.
        btnTodos.Click += (_, _) => AddLinha("TODOS", 0, "Todos os produtos", "PCT", 0);
        btnDel.Click += (_, _) => { if (_grid.CurrentRow != null) _grid.Rows.Remove(_grid.CurrentRow); };
        acoes.Controls.AddRange(new Control[] { btnProd, btnGrupo, btnTodos, btnDel });

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Cancelling swallows cell format and parse errors, such as a combo value missing from its
        // item list, instead of showing the grid's default error dialog.
        _grid.DataError += (_, e) => e.Cancel = true;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Alvo", HeaderText = "Aplica a", FillWeight = 18, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Produto / grupo", FillWeight = 42 });
        var colTipo = new DataGridViewComboBoxColumn { Name = "TipoDesc", HeaderText = "Desconto", FillWeight = 22, FlatStyle = FlatStyle.Flat };
        colTipo.Items.AddRange(TiposDesc.Select(t => (object)t.Rotulo).ToArray());
        _grid.Columns.Add(colTipo);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor", HeaderText = "Valor", FillWeight = 18,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        corpo.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var ok = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento);
        var cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => Salvar();
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        // Fill panel is added first, so the docked top and bottom panels take their edges before
        // it fills the space that is left.
        Controls.Add(corpo); Controls.Add(acoes); Controls.Add(topo); Controls.Add(rodape); Controls.Add(Cabecalho);
        CancelButton = cancelar;
        // Must run after the grid columns exist, because AddLinha addresses cells by column name.
        Carregar();
    }

    private static void Campo(Control pai, string rotulo, Control c, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(24 + x, y);
        // Combos keep their own height; other controls get 38. The 24-pixel offset lines the field
        // up with its label.
        c.SetBounds(24 + x, y + 18, w, c is ComboBox ? c.Height : 38);
        pai.Controls.Add(l); pai.Controls.Add(c);
    }

    /// <summary>
    /// Index 1 is the second _cboTipo item, the bag option.
    /// </summary>
    private bool Sacola => _cboTipo.SelectedIndex == 1;

    private void AjustarTipo()
    {
        _sacola.Visible = Sacola;
        // Chained assignment: both discount columns are hidden together in bag mode, since bag
        // items carry no per-item discount.
        _grid.Columns["TipoDesc"]!.Visible = _grid.Columns["Valor"]!.Visible = !Sacola;
    }

    private void AddLinha(string alvo, int produtoId, string nome, string tipoDesc, decimal valor)
    {
        // alvo must be one of the Alvos codes, otherwise First throws. An unknown tipoDesc gives
        // the default tuple with a null Rotulo, so the label falls back to "% de desconto".
        int i = _grid.Rows.Add(Alvos.First(a => a.Codigo == alvo).Rotulo, nome,
            TiposDesc.FirstOrDefault(t => t.Codigo == tipoDesc).Rotulo ?? TiposDesc[0].Rotulo, valor.ToString("N2", PtBr));
        _grid.Rows[i].Tag = (alvo, produtoId);
        // Only group names are typed by hand; product and "all" names come from the picker or a
        // fixed text.
        _grid.Rows[i].Cells["Nome"].ReadOnly = alvo != "GRUPO";
        if (alvo == "GRUPO") { _grid.CurrentCell = _grid.Rows[i].Cells["Nome"]; _grid.BeginEdit(true); }
    }

    private void Carregar()
    {
        // Defaults are set first; they stay in place when there is no record to load.
        _chAtiva.Checked = true; _txtQtd.Text = "0"; _txtPreco.Text = "0,00"; _txtMax.Text = "0";
        _txtInicio.Text = DateTime.Today.ToString("dd/MM/yyyy");
        var p = PromocaoRepositorio.Obter(_id);
        _cboTipo.SelectedIndex = p?.EhSacola == true ? 1 : 0;
        // FindIndex returns -1 when the stored mode isn't in Modos; Math.Max turns that into 0.
        _cboModo.SelectedIndex = Math.Max(0, Array.FindIndex(SacolaCalculo.Modos, m => m.Valor == (p?.SacolaModo ?? SacolaCalculo.ModoNormal)));
        AjustarTipo();
        // A null p means nothing was loaded for _id, so the defaults above remain.
        if (p is null) return;
        _txtNome.Text = p.Nome; _txtInicio.Text = p.DataInicio; _txtFim.Text = p.DataFim; _chAtiva.Checked = p.Ativa;
        _txtQtd.Text = p.SacolaQtd.ToString(); _txtPreco.Text = p.SacolaPreco.ToString("N2", PtBr); _txtMax.Text = p.SacolaMaxPorProduto.ToString();
        foreach (var it in PromocaoRepositorio.Itens(_id))
        {
            // A product that can't be found is shown as "#" plus its id, for example "#42", so the
            // row isn't lost.
            var nome = it.Alvo == "PRODUTO" ? ProdutoRepositorio.Obter(it.ProdutoId)?.Nome ?? $"#{it.ProdutoId}"
                     : it.Alvo == "GRUPO" ? it.Grupo : "Todos os produtos";
            AddLinha(it.Alvo, it.ProdutoId, nome, it.TipoDesconto, it.Valor);
        }
    }

    /// <summary>
    /// Strips "R$" and parses with pt-BR rules, so "R$ 1.234,50" gives 1234.50. Null or unparseable
    /// text gives 0.
    /// </summary>
    private static decimal Dec(string? s) => decimal.TryParse((s ?? "").Replace("R$", "").Trim(), NumberStyles.Any, PtBr, out var v) ? v : 0;

    /// <summary>
    /// An empty date counts as valid, meaning the period is open-ended.
    /// </summary>
    private static bool DataOk(string s) => s.Length == 0 || DateTime.TryParseExact(s, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out _);

    private void Salvar()
    {
        // Commits the cell being typed in, so the loop below reads its value.
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        string ini = _txtInicio.Text.Trim(), fim = _txtFim.Text.Trim();
        // Checks run in order and the first that fails sets erro. ParseExact is reached only after
        // both dates passed DataOk and neither is empty.
        string? erro = string.IsNullOrWhiteSpace(_txtNome.Text) ? "Informe o nome da promoção."
            : !DataOk(ini) || !DataOk(fim) ? "Data inválida. Use dd/MM/aaaa."
            : ini.Length > 0 && fim.Length > 0 && DateTime.ParseExact(fim, "dd/MM/yyyy", PtBr) < DateTime.ParseExact(ini, "dd/MM/yyyy", PtBr) ? "O fim da promoção é antes do início."
            : _grid.Rows.Count == 0 ? "Inclua ao menos um produto ou grupo na promoção."
            : Sacola && (Dec(_txtQtd.Text) < 2 || Dec(_txtPreco.Text) <= 0) ? "Na sacola, informe a quantidade (2 ou mais) e o preço."
            : null;
        var itens = new List<PromocaoItem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            // Tag was set by AddLinha as a (string, int) tuple.
            var (alvo, produtoId) = ((string, int))r.Tag!;
            // Maps the displayed label back to its code; an empty or unknown cell falls back to
            // "PCT".
            var tipo = TiposDesc.FirstOrDefault(t => t.Rotulo == r.Cells["TipoDesc"].Value?.ToString()).Codigo ?? "PCT";
            var valor = Dec(r.Cells["Valor"].Value?.ToString());
            var grupo = alvo == "GRUPO" ? r.Cells["Nome"].Value?.ToString()?.Trim() ?? "" : "";
            // The erro == null guards keep the first message, so header errors take priority over
            // row errors.
            if (erro == null && alvo == "GRUPO" && grupo.Length == 0) erro = "Informe o nome do grupo.";
            if (erro == null && !Sacola && alvo == "TODOS") erro = "“Todos os produtos” vale só para a sacola; no desconto escolha produtos ou grupos.";
            // A percentage must be greater than 0 and less than 100, so 100 is rejected. A fixed
            // price only needs to be greater than 0. Bag rows skip this check.
            if (erro == null && !Sacola && (valor <= 0 || tipo == "PCT" && valor >= 100)) erro = "Valor do desconto inválido em: " + r.Cells["Nome"].Value;
            itens.Add(new PromocaoItem { Alvo = alvo, ProdutoId = produtoId, Grupo = grupo, TipoDesconto = tipo, Valor = valor });
        }
        if (erro != null) { AvisoDialog.Atencao(this, "Promoção", erro); return; }

        // Bag numbers are truncated by the int cast, so "3,7" becomes 3. The mode is stored even
        // for discount promotions. The returned id is used for the items, which also covers a new
        // record where _id is 0.
        var id = PromocaoRepositorio.Salvar(new Promocao
        {
            Id = _id, Nome = _txtNome.Text.Trim(), Ativa = _chAtiva.Checked, DataInicio = ini, DataFim = fim,
            Tipo = Sacola ? Promocao.TipoSacola : Promocao.TipoDesconto,
            SacolaQtd = Sacola ? (int)Dec(_txtQtd.Text) : 0, SacolaPreco = Sacola ? Dec(_txtPreco.Text) : 0,
            SacolaModo = SacolaCalculo.Modos[Math.Max(0, _cboModo.SelectedIndex)].Valor, SacolaMaxPorProduto = Sacola ? (int)Dec(_txtMax.Text) : 0,
        });
        PromocaoRepositorio.SalvarItens(id, itens);
        DialogResult = DialogResult.OK;
    }
}

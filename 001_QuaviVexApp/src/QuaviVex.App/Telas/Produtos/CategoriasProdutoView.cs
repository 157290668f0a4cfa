/*
 * Provides one WinForms screen for editing product groups with their subgroups, collections,
 * characteristics and characteristic values, all stored through ProdutoCategoriaRepositorio under
 * a kind key (GRUPO, SUBGRUPO, COLECAO, CARACTERISTICA, CARACT_VALOR). Two lists act as parents:
 * the selected group name is the parent key for subgroups, and the selected characteristic name is
 * the parent key for values. Changing either selection reloads the child list and its title. Every
 * add or remove first asks PermUi for permission, then writes through the repository and reloads
 * the affected list from it instead of editing list items in place. Card builds each editing panel
 * and wires its buttons and the Enter key to the actions passed in.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Tela única de Grupos (com subgrupos embaixo de cada um), Coleções e Características.</summary>
public sealed class CategoriasProdutoView : UserControl
{
    /// <summary>
    /// Items are plain strings, so with no selection this yields "" and callers test Length == 0
    /// before writing a subgroup.
    /// </summary>
    private string GrupoSel => _lstGrupos.SelectedItem as string ?? "";
    private readonly ListBox _lstGrupos = NovaLista();
    private readonly ListBox _lstSubgrupos = NovaLista();
    private readonly ListBox _lstColecoes = NovaLista();
    private readonly ListBox _lstCaract = NovaLista();
    private readonly ListBox _lstValores = NovaLista();
    private readonly CaixaArredondada _txtGrupo = NovoTexto();
    private readonly CaixaArredondada _txtSubgrupo = NovoTexto();
    private readonly CaixaArredondada _txtColecao = NovoTexto();
    private readonly CaixaArredondada _txtCaract = NovoTexto();
    private readonly CaixaArredondada _txtValor = NovoTexto();
    /// <summary>
    /// These two titles are kept as fields because their text is rewritten to name the currently
    /// selected parent.
    /// </summary>
    private readonly Label _lblSubTitulo = NovoTitulo("Subgrupos");
    private readonly Label _lblValTitulo = NovoTitulo("Valores");
    private string CaractSel => _lstCaract.SelectedItem as string ?? "";

    public CategoriasProdutoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 14, 24, 0)
        };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("produtos", "🏷️", "Grupos, Coleções e Características"));

        var grade = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(16, 8, 16, 16)
        };
        // Three equal columns and two equal rows give six cells: five editing cards plus the help
        // card in the last one.
        for (int i = 0; i < 3; i++)
            grade.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        grade.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grade.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grade.Controls.Add(Card(NovoTitulo("Grupos"), _lstGrupos, _txtGrupo, AddGrupo, RemGrupo), 0, 0);
        grade.Controls.Add(Card(_lblSubTitulo, _lstSubgrupos, _txtSubgrupo, AddSubgrupo, RemSubgrupo), 1, 0);
        grade.Controls.Add(Card(NovoTitulo("Coleções"), _lstColecoes, _txtColecao, AddColecao, RemColecao), 2, 0);
        grade.Controls.Add(Card(NovoTitulo("Características"), _lstCaract, _txtCaract, AddCaract, RemCaract), 0, 1);
        grade.Controls.Add(Card(_lblValTitulo, _lstValores, _txtValor, AddValor, RemValor), 1, 1);
        grade.Controls.Add(CardAjuda(), 2, 1);

        // Selecting a parent reloads its child list, which keeps the child list and title matched
        // to the current selection.
        _lstGrupos.SelectedIndexChanged += (_, _) => CarregarSubgrupos();
        _lstCaract.SelectedIndexChanged += (_, _) => CarregarValores();

        // The Fill grid is added before the Top header so the header keeps its 56-pixel strip and
        // the grid takes the rest; docking depends on this add order.
        Controls.Add(grade);
        Controls.Add(topo);

        // CarregarGrupos and CarregarCaracteristicas also load their child lists, so both titles
        // start in the "selecione" state.
        CarregarGrupos();
        CarregarColecoes();
        CarregarCaracteristicas();
    }

    private void CarregarGrupos()
    {
        _lstGrupos.Items.Clear();
        foreach (var g in ProdutoCategoriaRepositorio.Listar("GRUPO")) _lstGrupos.Items.Add(g);
        // After Clear and refill no group is selected, so this resets the subgroup list and title
        // to the no-group state.
        CarregarSubgrupos();
    }

    private void CarregarSubgrupos()
    {
        // For example, with "Camisas" selected the title reads Subgrupos de "Camisas"; with
        // nothing selected it asks for a selection.
        _lblSubTitulo.Text = GrupoSel.Length == 0 ? "Subgrupos (selecione um grupo)" : $"Subgrupos de \"{GrupoSel}\"";
        _lstSubgrupos.Items.Clear();
        foreach (var s in ProdutoCategoriaRepositorio.ListarSubgrupos(GrupoSel)) _lstSubgrupos.Items.Add(s);
    }

    private void CarregarColecoes()
    {
        _lstColecoes.Items.Clear();
        foreach (var c in ProdutoCategoriaRepositorio.Listar("COLECAO")) _lstColecoes.Items.Add(c);
    }

    // ---- Grupos ----
    private void AddGrupo()
    {
        // Permission is checked before the text is read; a blank or whitespace-only name then just
        // refocuses the box without a message.
        if (!PermUi.PodeInserir(this, "Produtos")) return;
        var n = _txtGrupo.Text.Trim();
        if (n.Length == 0) { _txtGrupo.Focus(); return; }
        // Top-level kinds pass "" as the parent; only SUBGRUPO and CARACT_VALOR pass a parent
        // name.
        ProdutoCategoriaRepositorio.Adicionar("GRUPO", n, "");
        _txtGrupo.Text = "";
        // The full reload also clears the group selection, so the subgroup pane resets.
        CarregarGrupos();
    }

    private void RemGrupo()
    {
        // With nothing selected the method does nothing, before any permission check or prompt.
        if (_lstGrupos.SelectedItem is not string n) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(FindForm(), $"Remover o grupo \"{n}\"?\nOs subgrupos dele também serão removidos.",
                "Remover", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The group is removed by name with an empty parent, mirroring how AddGrupo stored it.
        ProdutoCategoriaRepositorio.Excluir("GRUPO", n, "");
        CarregarGrupos();
    }

    // ---- Subgrupos ----
    private void AddSubgrupo()
    {
        if (!PermUi.PodeInserir(this, "Produtos")) return;
        // A subgroup needs a parent, so without a selected group the user is told instead of the
        // add failing silently.
        if (GrupoSel.Length == 0)
        {
            MessageBox.Show(FindForm(), "Selecione um grupo à esquerda primeiro.", "Subgrupo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var n = _txtSubgrupo.Text.Trim();
        if (n.Length == 0) { _txtSubgrupo.Focus(); return; }
        // The parent is the group name selected at the moment of the click.
        ProdutoCategoriaRepositorio.Adicionar("SUBGRUPO", n, GrupoSel);
        _txtSubgrupo.Text = "";
        CarregarSubgrupos();
    }

    private void RemSubgrupo()
    {
        if (_lstSubgrupos.SelectedItem is not string n) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(FindForm(), $"Remover o subgrupo \"{n}\"?", "Remover",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The subgroup is identified by its name together with the currently selected group name.
        ProdutoCategoriaRepositorio.Excluir("SUBGRUPO", n, GrupoSel);
        CarregarSubgrupos();
    }

    // ---- Coleções ----
    private void AddColecao()
    {
        if (!PermUi.PodeInserir(this, "Produtos")) return;
        var n = _txtColecao.Text.Trim();
        if (n.Length == 0) { _txtColecao.Focus(); return; }
        ProdutoCategoriaRepositorio.Adicionar("COLECAO", n, "");
        _txtColecao.Text = "";
        CarregarColecoes();
    }

    private void RemColecao()
    {
        if (_lstColecoes.SelectedItem is not string n) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(FindForm(), $"Remover a coleção \"{n}\"?", "Remover",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ProdutoCategoriaRepositorio.Excluir("COLECAO", n, "");
        CarregarColecoes();
    }

    // ---- Características & valores ----
    private void CarregarCaracteristicas()
    {
        _lstCaract.Items.Clear();
        foreach (var c in ProdutoCategoriaRepositorio.Listar("CARACTERISTICA"))
            _lstCaract.Items.Add(c);
        // As with groups, the refill leaves no characteristic selected, so the values pane resets
        // to its prompt.
        CarregarValores();
    }

    private void CarregarValores()
    {
        _lblValTitulo.Text = CaractSel.Length == 0
            ? "Valores (selecione uma característica)"
            : $"Valores de \"{CaractSel}\"";
        _lstValores.Items.Clear();
        // Values are read with ListarFilhos keyed by the characteristic name; with nothing
        // selected the key is "".
        foreach (var v in ProdutoCategoriaRepositorio.ListarFilhos("CARACT_VALOR", CaractSel))
            _lstValores.Items.Add(v);
    }

    private void AddCaract()
    {
        if (!PermUi.PodeInserir(this, "Produtos")) return;
        var n = _txtCaract.Text.Trim();
        if (n.Length == 0) { _txtCaract.Focus(); return; }
        ProdutoCategoriaRepositorio.Adicionar("CARACTERISTICA", n, "");
        _txtCaract.Text = "";
        CarregarCaracteristicas();
    }

    private void RemCaract()
    {
        if (_lstCaract.SelectedItem is not string n) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(FindForm(), $"Remover a característica \"{n}\"?\nOs valores dela também serão removidos.",
                "Remover", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        ProdutoCategoriaRepositorio.Excluir("CARACTERISTICA", n, "");
        CarregarCaracteristicas();
    }

    private void AddValor()
    {
        if (!PermUi.PodeInserir(this, "Produtos")) return;
        // Same rule as subgroups: a value can only be added under a selected characteristic.
        if (CaractSel.Length == 0)
        {
            MessageBox.Show(FindForm(), "Selecione uma característica à esquerda primeiro.", "Valor",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var n = _txtValor.Text.Trim();
        if (n.Length == 0) { _txtValor.Focus(); return; }
        ProdutoCategoriaRepositorio.Adicionar("CARACT_VALOR", n, CaractSel);
        _txtValor.Text = "";
        CarregarValores();
    }

    private void RemValor()
    {
        if (_lstValores.SelectedItem is not string n) return;
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(FindForm(), $"Remover o valor \"{n}\"?", "Remover",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The value is matched by its name plus the currently selected characteristic.
        ProdutoCategoriaRepositorio.Excluir("CARACT_VALOR", n, CaractSel);
        CarregarValores();
    }

    /// <summary>
    /// The help label is added before its title so the Top-docked title sits above the Fill text.
    /// </summary>
    private static Control CardAjuda() => new PainelArredondado
    {
        Dock = DockStyle.Fill,
        Raio = 14,
        BackColor = Color.White,
        CorBorda = UiTheme.Borda,
        Margin = new Padding(8),
        Padding = new Padding(18),
        Controls =
        {
            new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = UiTheme.Sub,
                Text = "Coleção = agrupamento / temporada (ex.: Verão 2026), uma por produto.\n\n" +
                       "Característica = filtro do produto. Crie o tipo (ex.: Cor, Tamanho, Marca) e, com " +
                       "ele selecionado, adicione os valores (Azul, Vermelho / P, M, G).\n\n" +
                       "No cadastro do produto você marca as características dele — e elas viram filtro " +
                       "na busca de produtos."
            },
            NovoTitulo("Como funciona")
        }
    };

    /// <summary>
    /// Builds one rounded card (title, text box, Adicionar/Remover buttons, list) and binds the
    /// buttons and Enter to the given actions; the passed controls are the view's own fields and
    /// are placed only once.
    /// </summary>
    private static Control Card(Label titulo, ListBox lst, CaixaArredondada txt, Action add, Action rem)
    {
        // Card children are added Fill list first, then the middle panel, then the title, so Top
        // docking stacks title above inputs above the list.
        var card = new PainelArredondado { Dock = DockStyle.Fill, Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda, Margin = new Padding(8), Padding = new Padding(16) };

        // 108 pixels fits the 40-pixel box and 44-pixel button row plus 12 and 6 of padding (102),
        // leaving 6 pixels spare.
        var meio = new Panel { Dock = DockStyle.Top, Height = 108, BackColor = Color.White, Padding = new Padding(0, 12, 0, 6) };
        // The shared text box is resized and re-docked here, so its layout is set by the card
        // rather than at creation.
        txt.Dock = DockStyle.Top;
        txt.Height = 40;
        var botoes = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        var btnAdd = UiTheme.BotaoPrimario("Adicionar", UiTheme.Acento);
        btnAdd.Dock = DockStyle.Left;
        btnAdd.Width = 124;
        var btnRem = UiTheme.BotaoSecundario("Remover");
        btnRem.Dock = DockStyle.Right;
        btnRem.Width = 116;
        btnAdd.Click += (_, _) => add();
        btnRem.Click += (_, _) => rem();
        // Enter inside the inner field runs the same add action as the button; SuppressKeyPress
        // keeps the key from being passed on to the field.
        txt.Campo.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                add();
                e.SuppressKeyPress = true;
            }
        };
        // Inside meio the buttons row is added before the text box so the box docks above the
        // buttons.
        botoes.Controls.Add(btnRem);
        botoes.Controls.Add(btnAdd);
        meio.Controls.Add(botoes);
        meio.Controls.Add(txt);

        var listaBox = new PainelArredondado { Dock = DockStyle.Fill, Raio = 10, BackColor = Color.White, CorBorda = UiTheme.Borda, Padding = new Padding(6) };
        lst.Dock = DockStyle.Fill;
        listaBox.Controls.Add(lst);

        card.Controls.Add(listaBox);
        card.Controls.Add(meio);
        card.Controls.Add(titulo);
        return card;
    }

    /// <summary>
    /// IntegralHeight false lets the list fill its rounded panel exactly instead of shrinking to
    /// whole rows.
    /// </summary>
    private static ListBox NovaLista() => new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 10.5F),
        ForeColor = UiTheme.Texto,
        IntegralHeight = false
    };

    private static CaixaArredondada NovoTexto() => new(false);

    private static Label NovoTitulo(string t) => new()
    {
        Text = t,
        Dock = DockStyle.Top,
        Height = 34,
        Font = new Font("Segoe UI Semibold", 12F),
        ForeColor = UiTheme.Primaria,
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent
    };
}

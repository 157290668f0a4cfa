/*
 * Shows the rental catalogue in a grid, filtered by the search text, with value, stock, rented and
 * available columns. Recarregar is the single refresh path: it runs at construction, on Enter or
 * Buscar, after a delete, and when the host calls it. New and Edit only raise events, with the id
 * read from the hidden Id column of the current row. Deletion happens here after a confirmation.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Lista do catálogo de itens locáveis (equipamentos, serviços...).</summary>
public sealed class EquipamentoListaView : UserControl
{
    private readonly EquipamentoRepositorio _repo = new();
    private readonly TextBox _txtBusca = new() { Font = new Font("Segoe UI", 11f) };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// CabecalhoComInfo assigns this label through its out parameter in the constructor, before
    /// Recarregar first uses it.
    /// </summary>
    private Label _lblContagem = null!;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    public EquipamentoListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = UiTheme.CabecalhoComInfo("Itens Locados (Catálogo)", out _lblContagem);

        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(40, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.PlaceholderText = "Pesquisar por descrição, marca ou identificação...";
        _txtBusca.BorderStyle = BorderStyle.None;
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // Lays out the search box by hand. Its width is the bar width minus 80, but never below
        // 400. The text box ends 150 px before the right edge, and the 110 px button starts 124 px
        // from it; both are centred vertically. For a 1000 px bar this gives a 920 px box, a 770
        // px text box and the button at x = 796.
        EventHandler ajustarBusca = (_, _) =>
        {
            caixaBusca.SetBounds(40, 6, Math.Max(400, barraBusca.Width - 80), 46);
            var my = caixaBusca.Height / 2;
            _txtBusca.SetBounds(16, my - _txtBusca.Height / 2, caixaBusca.Width - 150, _txtBusca.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 124, my - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += ajustarBusca;
        // Runs the layout once so the controls are placed before the first Resize.
        ajustarBusca(null, EventArgs.Empty);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNovo.Click    += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click  += (_, _) => EditarSelecionado();
        btnExcluir.Click += (_, _) => ExcluirSelecionado();
        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, btnExcluir));

        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(40, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        // In Fill mode the FillWeight values set relative widths. The total weight is 104, so
        // Description takes 28/104 of the width.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is what EditarSelecionado and ExcluirSelecionado read from
        // CurrentRow.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Descricao", "Descrição", 28));
        _grid.Columns.Add(Coluna("Marca", "Marca", 14));
        _grid.Columns.Add(Coluna("Identificacao", "Identificação", 14));
        _grid.Columns.Add(Coluna("Unidade", "Unid.", 8));
        _grid.Columns.Add(ColNum("Valor", "Valor"));
        _grid.Columns.Add(ColNum("Estoque", "Estoque"));
        _grid.Columns.Add(ColNum("Locado", "Locado"));
        _grid.Columns.Add(ColNum("Disponivel", "Disponível"));
        // A RowIndex of -1 is the header row, so double-clicking a column title does not open an
        // edit.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        host.Controls.Add(_grid);

        // Docking processes later-added controls first. The footer docks to the bottom, then the
        // header to the top, then the search bar below it, and the grid host fills the rest.
        Controls.Add(host);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(rodape);

        Recarregar();
    }

    public void Recarregar()
    {
        var itens = _repo.Listar(_txtBusca.Text);
        _grid.Rows.Clear();
        foreach (var e in itens)
        {
            // Values go in column order, starting with the hidden Id. The numeric columns receive
            // pre-formatted strings.
            int i = _grid.Rows.Add(e.Id, e.Descricao, e.Marca, e.Identificacao, e.Unidade, e.ValorFormatado,
                e.EstoqueFormatado, Formatadores.Quantidade(e.Locado), e.DisponivelFormatado);
            // Items with zero or negative availability are shown in red in the Disponível column.
            if (e.Disponivel <= 0) _grid.Rows[i].Cells["Disponivel"].Style.ForeColor = UiTheme.Vermelho;
        }
        _lblContagem.Text = $"{itens.Count} item(ns) no catálogo";
    }

    private void EditarSelecionado()
    {
        // CurrentRow is null when the grid is empty, so nothing opens.
        var val = _grid.CurrentRow?.Cells["Id"].Value;
        if (val is not null) AbrirEdicao?.Invoke(Convert.ToInt32(val));
    }

    private void ExcluirSelecionado()
    {
        var val = _grid.CurrentRow?.Cells["Id"].Value;
        if (val is null) return;
        if (MessageBox.Show(this, "Excluir este item do catálogo?", "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _repo.Excluir(Convert.ToInt32(val));
        Recarregar();
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso)
        => new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };
    /// <summary>
    /// Numeric columns share a weight of 10 and are right-aligned.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo)
    {
        var c = Coluna(nome, titulo, 10);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }
    private static DataGridViewTextBoxColumn ColOculta(string nome) => new() { Name = nome, Visible = false };
}

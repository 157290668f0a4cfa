/*
 * Shows the rental contracts in a grid that can be searched and filtered by status, with footer
 * actions on the selected row. Recarregar reads the search text and filter, asks the repository
 * for summaries and refills the grid. Footer buttons act on the current row through IdSelecionado.
 * New, edit and clone only raise events for the host to handle, while movement, invoice, close and
 * delete run here and then reload. The combo index is used as an index into Filtros, so the combo
 * items must stay in the same order as that array.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Lista dos contratos de locação com busca, filtro de status e ações de movimentação.</summary>
public sealed class ContratoListaView : UserControl
{
    private static readonly (string Valor, string Rotulo)[] Filtros =
    {
        ("Ativo", "Ativos"), ("EmAberto", "Em aberto"), ("", "Todos"),
        ("Encerrado", "Encerrados"), ("Cancelado", "Cancelados"),
    };

    private readonly ContratoRepositorio _repo = new();
    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboStatus;
    private readonly DataGridView _grid;
    /// <summary>
    /// Set through the out parameter of UiTheme.CabecalhoComInfo in the constructor; null! only
    /// silences the nullable warning until then.
    /// </summary>
    private Label _lblContagem = null!;

    /// <summary>
    /// These events carry no UI of their own: the edit and clone events pass the Id of the current
    /// row and the host decides what to open.
    /// </summary>
    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;
    public event Action<int>? AbrirClone;

    public ContratoListaView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.None };
        _cboStatus = UiTheme.Combo();
        _grid = new DataGridView();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabeçalho com título e total de contratos.
        var cabecalho = UiTheme.CabecalhoComInfo("Contratos de Locação", out _lblContagem);

        // Barra de busca e filtros.
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(40, 6, 24, 6) };
        var caixaBusca = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.PlaceholderText = "Pesquisar por número, cliente ou obra...";
        // Only Enter in the search box reloads; typing alone does not query the repository.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        foreach (var f in Filtros) _cboStatus.Items.Add(f.Rotulo);
        // The index is set before SelectedIndexChanged is subscribed, so this does not trigger a
        // reload; the first load happens once at the end of the constructor.
        _cboStatus.SelectedIndex = 0;
        _cboStatus.SelectedIndexChanged += (_, _) => Recarregar();
        var sep = new Panel { BackColor = UiTheme.Borda };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0); btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixaBusca.Controls.Add(_txtBusca); caixaBusca.Controls.Add(sep);
        caixaBusca.Controls.Add(_cboStatus); caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        // Lays out the search box by hand. The box is the bar width minus 80, but never under 500,
        // and the text field gets the box width minus 360. For example, a bar of 1000 gives a box
        // of 920 and a text field of 560. The separator then sits at 588, the 180-wide combo at
        // 600, and the 110-wide button at 796.
        void Posicionar(object? s, EventArgs e)
        {
            caixaBusca.SetBounds(40, 6, Math.Max(500, barraBusca.Width - 80), 46);
            int meio = caixaBusca.Height / 2;
            int larguraBusca = caixaBusca.Width - 360;
            _txtBusca.SetBounds(16, meio - _txtBusca.Height / 2, larguraBusca, _txtBusca.Height);
            sep.SetBounds(28 + larguraBusca, meio - 14, 1, 28);
            _cboStatus.SetBounds(40 + larguraBusca, meio - _cboStatus.Height / 2, 180, _cboStatus.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 124, meio - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += Posicionar;
        // Runs once directly so the controls have bounds before any Resize fires.
        Posicionar(null, EventArgs.Empty);

        // Rodapé com as ações sobre a linha selecionada.
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnClonar = UiTheme.BotaoSecundario("Clonar");
        var btnMov = UiTheme.BotaoSecundario("Movimentação");
        var btnFatura = UiTheme.BotaoSecundario("Gerar Fatura");
        var btnEncerrar = UiTheme.BotaoSecundario("Encerrar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnClonar.Click += (_, _) => ClonarSelecionado();
        btnMov.Click += (_, _) => Movimentar();
        btnFatura.Click += (_, _) => GerarFatura();
        btnEncerrar.Click += (_, _) => Encerrar();
        btnExcluir.Click += (_, _) => ExcluirSelecionado();
        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnEditar, btnClonar, btnMov, btnFatura, btnEncerrar, btnExcluir));

        // Grade dos contratos.
        var alturaGrade = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(40, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column holds the key read by IdSelecionado. Rows.Add in Recarregar passes
        // values by position, so this column order must match that argument order.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Numero", "Número", 10));
        _grid.Columns.Add(Coluna("Cliente", "Cliente", 26));
        _grid.Columns.Add(Coluna("Obra", "Obra", 18));
        _grid.Columns.Add(Coluna("Cobranca", "Cobrança", 10));
        _grid.Columns.Add(Coluna("Vigencia", "Vigência", 16));
        _grid.Columns.Add(Coluna("Mov", "Itens", 8));
        _grid.Columns.Add(ColNum("Valor", "Valor/ciclo"));
        _grid.Columns.Add(Coluna("Status", "Status", 9));
        // RowIndex is -1 for the header row, so double-clicking a header does not open an edit.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        alturaGrade.Controls.Add(_grid);

        // The Fill panel is added first and the edge panels after it, so the header, search bar
        // and footer are docked before the grid takes the remaining space.
        Controls.Add(alturaGrade);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(rodape);

        Recarregar();
    }

    /// <summary>Recarrega a lista e aplica a cor do status em cada linha.</summary>
    public void Recarregar()
    {
        // SelectedIndex is -1 when nothing is selected, and Math.Max then falls back to the first
        // filter, Ativo.
        string status = Filtros[Math.Max(0, _cboStatus.SelectedIndex)].Valor;
        var itens = _repo.ListarResumo(_txtBusca.Text, string.IsNullOrEmpty(status) ? null : status);

        // The grid is cleared and rebuilt on every call, so the current row is not kept across
        // reloads.
        _grid.Rows.Clear();
        foreach (var c in itens)
        {
            int idx = _grid.Rows.Add(c.Id, c.Numero, c.DestNome, c.Obra, c.TipoCobrancaBr, c.Vigencia, c.MovimentacaoResumo, c.ValorFormatado, c.Status);
            // Encerrado rows are grey and Cancelado rows are red. Any other status only colours
            // its Status cell green.
            if (c.Status == "Encerrado")
                _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Sub;
            else if (c.Status == "Cancelado")
                _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            else
                _grid.Rows[idx].Cells["Status"].Style.ForeColor = UiTheme.Verde;
        }
        _lblContagem.Text = $"{itens.Count} contrato(s)";
    }

    private int? IdSelecionado()
    {
        // CurrentRow is null when the grid is empty, which gives null here, and every action then
        // does nothing.
        var v = _grid.CurrentRow?.Cells["Id"].Value;
        return v is null ? null : Convert.ToInt32(v);
    }

    private void EditarSelecionado()
    {
        if (IdSelecionado() is int id) AbrirEdicao?.Invoke(id);
    }

    private void ClonarSelecionado()
    {
        if (IdSelecionado() is int id) AbrirClone?.Invoke(id);
    }

    private void Movimentar()
    {
        if (IdSelecionado() is not int id) return;
        // The contract is read again from the repository. If it no longer exists, the action stops
        // silently.
        var contrato = _repo.ObterPorId(id);
        if (contrato is null) return;
        using var dlg = new MovimentacaoDialog(contrato);
        if (dlg.ShowDialog(this) == DialogResult.OK) Recarregar();
    }

    private void GerarFatura()
    {
        if (IdSelecionado() is not int id) return;
        var contrato = _repo.ObterPorId(id);
        if (contrato is null) return;

        // Only contracts in the Ativo status can be invoiced; any other status gets an information
        // message and nothing else happens.
        if (contrato.Status != "Ativo")
        {
            MessageBox.Show(this, "Só é possível gerar fatura de um contrato ativo.",
                "Locação", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Número sequencial da fatura do contrato (próxima disponível).
        int proximo = new FaturaRepositorio().ContarPorContrato(contrato.Id) + 1;
        // The draft is built for today's date and handed to FaturaEditDialog; the list reloads
        // only when the dialog returns OK.
        var rascunho = FaturamentoService.GerarDeContrato(contrato, DateTime.Today, proximo);
        using var dlg = new FaturaEditDialog(rascunho);
        if (dlg.ShowDialog(this) == DialogResult.OK) Recarregar();
    }

    private void Encerrar()
    {
        if (IdSelecionado() is not int id) return;
        var contrato = _repo.ObterPorId(id);
        // Unlike GerarFatura, a contract that is not Ativo is skipped here without any message.
        if (contrato is null || contrato.Status != "Ativo") return;
        var r = MessageBox.Show(this, $"Encerrar o contrato {contrato.Numero}? Os itens voltam a ficar disponíveis no catálogo.",
            "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        // The closing date is today's date written as a yyyy-MM-dd string.
        _repo.AtualizarStatus(contrato.Id, "Encerrado", DateTime.Today.ToString("yyyy-MM-dd"));
        Recarregar();
    }

    private void ExcluirSelecionado()
    {
        // The delete works from the grid Id alone, without reading the contract again or checking
        // its status.
        if (IdSelecionado() is not int id) return;
        var r = MessageBox.Show(this, "Excluir este contrato e seus itens?", "Locação",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;
        _repo.Excluir(id);
        Recarregar();
    }

    // ---------------- colunas ----------------

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true,
    };

    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo)
    {
        // A numeric column is a normal read-only column with weight 11 whose cells are
        // right-aligned.
        var c = Coluna(nome, titulo, 11);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    /// <summary>
    /// The hidden column has no header text or fill weight, since it only carries the Id value.
    /// </summary>
    private static DataGridViewTextBoxColumn ColOculta(string nome) => new()
    {
        Name = nome,
        Visible = false,
    };
}

/*
 * Lists rental invoices from FaturaRepositorio in a grid, filtered by the search text, and runs
 * actions on the selected row. Each action reads the hidden Id of the current row and reloads the
 * full invoice from the repository. Then it either raises an event so the host opens an editor
 * (new, edit, duplicate) or acts directly: it writes and opens a PDF, issues a receivable title,
 * or deletes the invoice. Recarregar is the one refresh path, called on construction, on search,
 * and after issuing or deleting.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Lista de faturas de Serviços de Locação com busca e ações
/// (nova, editar, duplicar, gerar PDF, emitir e excluir).
/// </summary>
public sealed class FaturaListaView : UserControl
{
    private readonly FaturaRepositorio _repo = new();
    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;
    /// <summary>
    /// Assigned through the out parameter of CabecalhoComInfo in the constructor; the null! only
    /// silences the nullable warning until then.
    /// </summary>
    private Label _lblContagem = null!;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;
    /// <summary>
    /// Carries an unsaved copy built by Duplicar, for the host to open as a new invoice.
    /// </summary>
    public event Action<Fatura>? AbrirPrebuilt;

    public FaturaListaView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.None };
        _grid = new DataGridView();

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = UiTheme.CabecalhoComInfo("Faturas de Locação", out _lblContagem);

        // Barra de busca
        var barraBusca = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(40, 6, 24, 6)
        };
        var caixaBusca = new PainelArredondado
        {
            Height = 46,
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White
        };
        _txtBusca.PlaceholderText = "Pesquisar por número, cliente ou obra...";
        // Pressing Enter in the box searches the same way as the Buscar button.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        void ReposicionarBusca(object? s, EventArgs e)
        {
            // The box is never narrower than 400; otherwise it is the bar width minus 80 (40 on
            // each side), so a 1000-wide bar gives 920.
            caixaBusca.SetBounds(40, 6, Math.Max(400, barraBusca.Width - 80), 46);
            int centro = caixaBusca.Height / 2;
            // The text box takes the box width minus 150, and the 110-wide button sits 124 from
            // the right edge, leaving a 14-pixel right margin.
            _txtBusca.SetBounds(16, centro - _txtBusca.Height / 2, caixaBusca.Width - 150, _txtBusca.Height);
            btnBuscar.SetBounds(caixaBusca.Width - 124, centro - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += ReposicionarBusca;
        // Called once so the layout is right before the first Resize event.
        ReposicionarBusca(null, EventArgs.Empty);

        // Barra de ações
        var barraAcoes = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 62,
            BackColor = Color.White
        };
        barraAcoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnNovo = UiTheme.BotaoPrimario("+ Nova");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnDup = UiTheme.BotaoSecundario("Duplicar");
        var btnPdf = UiTheme.BotaoSecundario("Gerar PDF");
        var btnEmitir = UiTheme.BotaoSecundario("Emitir");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnDup.Click += (_, _) => Duplicar();
        btnPdf.Click += (_, _) => GerarPdf();
        btnEmitir.Click += (_, _) => Emitir();
        btnExcluir.Click += (_, _) => ExcluirSelecionado();
        barraAcoes.Controls.Add(UiTheme.BarraDireita(new Control[] { btnNovo, btnEditar, btnDup, btnPdf, btnEmitir, btnExcluir }));

        // Grade
        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(40, 4, 24, 4) };

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column is what IdSelecionado reads to find the selected invoice.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Numero", "Número", 10));
        _grid.Columns.Add(Coluna("Emissao", "Emissão", 11));
        _grid.Columns.Add(Coluna("Cliente", "Cliente", 28));
        _grid.Columns.Add(Coluna("Obra", "Obra", 18));
        _grid.Columns.Add(Coluna("Vencimento", "Vencimento", 11));
        _grid.Columns.Add(ColNum("Valor", "Valor"));
        _grid.Columns.Add(Coluna("Situacao", "Situação", 10));
        // RowIndex is -1 for a header double-click, which must not open the editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        conteudo.Controls.Add(_grid);

        // WinForms docks the last-added control first. So the bottom action bar is placed first,
        // then the header at the top, then the search bar below it, and the fill panel takes what
        // remains.
        Controls.Add(conteudo);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(barraAcoes);

        Recarregar();
    }

    public void Recarregar()
    {
        // The repository applies the search text; the view only displays what it returns.
        var lista = _repo.ListarResumo(_txtBusca.Text);
        _grid.Rows.Clear();
        foreach (var f in lista)
        {
            int i = _grid.Rows.Add(f.Id, f.Numero, f.DataEmissaoBr, f.DestNome, f.Obra, f.VencimentoBr,
                f.ValorFormatado, f.Emitida ? "Emitida" : "Rascunho");
            // Issued invoices show their status in green and drafts in orange.
            _grid.Rows[i].Cells["Situacao"].Style.ForeColor = f.Emitida ? UiTheme.Verde : UiTheme.Laranja;
        }
        _lblContagem.Text = $"{lista.Count} fatura(s)";
    }

    private int? IdSelecionado()
    {
        // CurrentRow is null when the grid is empty, so every action quietly does nothing.
        var v = _grid.CurrentRow?.Cells["Id"].Value;
        return v == null ? null : Convert.ToInt32(v);
    }

    private void EditarSelecionado()
    {
        if (IdSelecionado() is int id) AbrirEdicao?.Invoke(id);
    }

    private void Duplicar()
    {
        if (IdSelecionado() is not int id) return;
        var f = _repo.ObterPorId(id);
        if (f == null) return;
        // If the invoice has a contract, the next measurement number is that contract's invoice
        // count plus one, so 3 existing invoices give 4. Otherwise it is the invoice's own
        // MedicaoNumero plus one.
        int prox = f.ContratoId > 0 ? _repo.ContarPorContrato(f.ContratoId) + 1 : f.MedicaoNumero + 1;

        // The loaded invoice is reused as the copy. Its ids, receivable title, number and sequence
        // are cleared and the date is reset to today, so nothing links back to the original.
        f.Id = 0;
        f.TituloId = 0;
        f.Situacao = "Rascunho";
        f.Numero = "";
        f.Sequencial = 0;
        f.DataEmissao = DateTime.Today.ToString("yyyy-MM-dd");
        f.Ano = DateTime.Today.Year;
        // The measurement label is only rewritten when the computed number is positive.
        if (prox > 0) f.Medicao = $"{prox}ª Medição";
        // Item ids and their parent id are cleared too, so the copied items hold no link to the
        // original's rows.
        foreach (var it in f.Itens) { it.Id = 0; it.FaturaId = 0; }

        AbrirPrebuilt?.Invoke(f);
    }

    private void GerarPdf()
    {
        if (IdSelecionado() is not int id) return;
        var fatura = _repo.ObterPorId(id);
        if (fatura == null) return;
        // Uses the company whose Id matches the invoice's EmpresaId, falling back to Atual() when
        // none matches.
        var empresa = EmpresaRepositorio.Listar().FirstOrDefault(e => e.Id == fatura.EmpresaId)
                      ?? EmpresaRepositorio.Atual();
        try
        {
            // Slashes in the number become hyphens because they would act as path separators. The
            // GUID makes each file name unique, so repeated generation never overwrites an earlier
            // file.
            string caminho = Path.Combine(Path.GetTempPath(),
                $"FaturaLocacao_{fatura.Numero.Replace("/", "-")}_{Guid.NewGuid():N}.pdf");
            FaturaPdf.Salvar(fatura, empresa, caminho);
            // UseShellExecute opens the file with the system's default PDF handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível gerar o PDF: " + ex.Message, "Locação",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Emitir()
    {
        if (IdSelecionado() is not int id) return;
        var f = _repo.ObterPorId(id);
        if (f == null) return;
        // An already issued invoice is never issued twice, so no second title is created.
        if (f.Emitida)
        {
            MessageBox.Show(this, "Esta fatura já está emitida.", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this,
                "Emitir esta fatura? Será gerado um Título a Receber em Contas a Receber (financeiro).",
                "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The status is set in memory first. Only after EmitirTitulo returns is the title id
        // stored and the invoice saved, so if issuing throws, nothing is saved.
        f.Situacao = "Emitida";
        int titulo = LocacaoFinanceiro.EmitirTitulo(f);
        f.TituloId = titulo;
        _repo.Salvar(f);
        Recarregar();
        MessageBox.Show(this, "Fatura emitida e lançada em Contas a Receber.", "Locação",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ExcluirSelecionado()
    {
        if (IdSelecionado() is not int id) return;
        var f = _repo.ObterPorId(id);
        if (f == null) return;
        if (MessageBox.Show(this, "Excluir esta fatura de locação?", "Locação",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // When the title cannot be removed, the user is told it was kept, but the invoice is still
        // deleted.
        if (!LocacaoFinanceiro.RemoverTitulo(id))
            MessageBox.Show(this, "O título em Contas a Receber já possui baixa e foi mantido. Ajuste-o no financeiro, se necessário.",
                "Locação", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _repo.Excluir(id);
        Recarregar();
    }

    /// <summary>
    /// FillWeight is a relative share under Fill sizing. The column weights add up to 100, so
    /// Cliente gets about 28% of the width.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true
    };

    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo)
    {
        // The value column uses weight 12 and right alignment so amounts line up.
        var col = Coluna(nome, titulo, 12);
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return col;
    }

    private static DataGridViewTextBoxColumn ColOculta(string nome) => new() { Name = nome, Visible = false };
}

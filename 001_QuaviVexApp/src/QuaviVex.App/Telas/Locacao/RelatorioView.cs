/*
 * Shows invoices for a date range, optionally narrowed by issuer and site text, in a read-only
 * grid with a count and total, and offers CSV export and batch PDF generation for that result.
 * Consultar is the only method that queries FaturaRepositorio, and it replaces _ultimos. Both
 * export actions read _ultimos rather than the grid or the filters. The constructor builds the
 * layout, presets the range and runs a first query, so the screen opens already filled.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Relatório de faturamento por período: consulta com filtro por emitente e obra, total,
/// exportação para CSV e geração de PDFs em lote.
/// </summary>
public sealed class RelatorioView : UserControl
{
    private readonly FaturaRepositorio _repo = new();
    private readonly DateTimePicker _de = LocUi.Data(120);
    private readonly DateTimePicker _ate = LocUi.Data(120);
    private readonly ComboBox _cboEmitente = UiTheme.Combo();
    private readonly CaixaArredondada _txtObra = new(false);
    private readonly DataGridView _grid = new();
    private readonly Label _lblTotal = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold), ForeColor = UiTheme.Texto };
    /// <summary>
    /// Holds the rows from the latest Consultar run. Changing the filters without pressing
    /// Consultar leaves exports on the previous query.
    /// </summary>
    private List<FaturaResumo> _ultimos = new();

    public RelatorioView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        Panel top = new() { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(40, 14, 24, 0) };
        Label titulo = UiTheme.TituloTela("Relatório de Faturamento");
        titulo.Location = new Point(40, 14);
        top.Controls.Add(titulo);

        Panel filtros = new() { Dock = DockStyle.Top, Height = 74, BackColor = UiTheme.Fundo, Padding = new Padding(40, 6, 24, 6) };
        Label lDe = Rot("De", 40); _de.Location = new Point(40, 28);
        Label lAte = Rot("Até", 172); _ate.Location = new Point(172, 28);
        Label lEmi = Rot("Emitente", 306); _cboEmitente.SetBounds(306, 28, 260, 28);
        // The first item carries Id 0, the same value Consultar falls back to when nothing is
        // selected.
        _cboEmitente.Items.Add(new LocUi.ComboItem(0, "(Todos os emitentes)"));
        foreach (var e in Core.Data.EmpresaRepositorio.Listar())
            _cboEmitente.Items.Add(new LocUi.ComboItem(e.Id, e.NomeFantasia?.Length > 0 ? e.NomeFantasia : e.RazaoSocial));
        _cboEmitente.SelectedIndex = 0;
        Label lObra = Rot("Obra", 582); _txtObra.SetBounds(582, 26, 220, 32);
        Button b = UiTheme.BotaoPrimario("Consultar");
        b.Height = 34; b.Top = 26; b.Left = 822; b.MinimumSize = new Size(0, 0); b.Width = 120;
        b.Click += (_, _) => Consultar();
        filtros.Controls.AddRange(new Control[] { lDe, _de, lAte, _ate, lEmi, _cboEmitente, lObra, _txtObra, b });

        Panel corpo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(40, 2, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Número", FillWeight = 10, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Emissao", HeaderText = "Emissão", FillWeight = 11, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Emitente", HeaderText = "Emitente", FillWeight = 24, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", FillWeight = 26, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Obra", HeaderText = "Obra", FillWeight = 16, ReadOnly = true });
        DataGridViewTextBoxColumn cVal = new() { Name = "Valor", HeaderText = "Valor", FillWeight = 13, ReadOnly = true };
        cVal.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns.Add(cVal);
        corpo.Controls.Add(_grid);

        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotal.Location = new Point(40, 18);
        Button bExp = UiTheme.BotaoSecundario("Exportar CSV");
        Button bLote = UiTheme.BotaoSecundario("Gerar PDFs em lote");
        bExp.Click += (_, _) => ExportarCsv();
        bLote.Click += (_, _) => GerarPdfsLote();
        rodape.Controls.Add(UiTheme.BarraDireita(bExp, bLote));
        rodape.Controls.Add(_lblTotal);

        // Docked controls are laid out from the last added back to the first. So rodape and top
        // claim their edges, filtros sits under top, and corpo fills the rest.
        Controls.Add(corpo);
        Controls.Add(filtros);
        Controls.Add(top);
        Controls.Add(rodape);

        // The range defaults to the first of the current month through today. For example, on the
        // 17th it covers the 1st to the 17th.
        _de.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _ate.Value = DateTime.Today;
        Consultar();
    }

    private static Label Rot(string t, int x)
        => new() { Text = t, AutoSize = true, Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub, Location = new Point(x, 8) };

    private void Consultar()
    {
        int emi = (_cboEmitente.SelectedItem as LocUi.ComboItem)?.Id ?? 0;
        // Empty or whitespace text becomes null rather than an empty string, and other text is
        // trimmed before it reaches ListarPeriodo.
        string obra = string.IsNullOrWhiteSpace(_txtObra.Text) ? null : _txtObra.Text.Trim();
        _ultimos = _repo.ListarPeriodo(LocUi.DataParaIso(_de.Value), LocUi.DataParaIso(_ate.Value), emi, 0, obra).ToList();
        _grid.Rows.Clear();
        // The total sums the raw ValorTotal values, not the formatted grid text. Rows of 10.50 and
        // 4.50 give 15.
        double total = 0;
        foreach (FaturaResumo f in _ultimos)
        {
            _grid.Rows.Add(f.Numero, f.DataEmissaoBr, f.EmitenteNome, f.DestNome, f.Obra, f.ValorFormatado);
            total += f.ValorTotal;
        }
        _lblTotal.Text = $"{_ultimos.Count} fatura(s)   ·   Total: {Formatadores.MoedaRs(total)}";
    }

    private void ExportarCsv()
    {
        // An empty last result stops here, before any dialog opens.
        if (_ultimos.Count == 0) { Avisar("Nada para exportar. Consulte primeiro."); return; }
        using SaveFileDialog sfd = new() { Filter = "CSV (*.csv)|*.csv", FileName = "faturamento-locacao.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Numero;Emissao;Emitente;Cliente;Obra;Valor;Situacao");
        double total = 0;
        foreach (FaturaResumo f in _ultimos)
        {
            // Only the three free-text fields pass through Csv. Valor is written with two fixed
            // decimals using Formatadores.PtBr instead of the grid's ValorFormatado.
            sb.AppendLine(string.Join(";", f.Numero, f.DataEmissaoBr, Csv(f.EmitenteNome), Csv(f.DestNome), Csv(f.Obra), f.ValorTotal.ToString("0.00", Formatadores.PtBr), f.Emitida ? "Emitida" : "Rascunho"));
            total += f.ValorTotal;
        }
        // Five empty separators put the total under the sixth column, Valor. The trailing
        // separator leaves Situacao empty.
        sb.AppendLine("TOTAL;;;;;" + total.ToString("0.00", Formatadores.PtBr) + ";");
        // UTF8Encoding(true) writes a byte-order mark, and an existing file is overwritten.
        System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        Avisar("CSV exportado com sucesso.");
    }

    /// <summary>Gera os PDFs de todas as faturas da lista em uma pasta escolhida pelo usuário.</summary>
    private void GerarPdfsLote()
    {
        if (_ultimos.Count == 0) { Avisar("Nada para gerar. Consulte primeiro."); return; }
        using FolderBrowserDialog dlg = new() { Description = "Escolha a pasta para salvar os PDFs" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Companies are loaded once per batch. Atual() supplies the issuer when an invoice's
        // EmpresaId matches none of them.
        List<Core.Models.Empresa> empresas = Core.Data.EmpresaRepositorio.Listar().ToList();
        Core.Models.Empresa atual = Core.Data.EmpresaRepositorio.Atual();
        int ok = 0;
        foreach (FaturaResumo r in _ultimos)
        {
            // Each summary is reloaded as a full Fatura by Id. An Id that returns null is skipped
            // without being counted.
            Fatura f = _repo.ObterPorId(r.Id);
            if (f == null) continue;
            var emitente = empresas.FirstOrDefault(e => e.Id == f.EmpresaId) ?? atual;
            // Slashes become hyphens so the number stays a valid file name: 7/1 gives
            // Fatura_7-1.pdf.
            string nome = "Fatura_" + f.Numero.Replace("/", "-") + ".pdf";
            // A failing Salvar is swallowed and the loop continues. The reported count covers only
            // files written, so it can be lower than the list size.
            try
            {
                FaturaPdf.Salvar(f, emitente, Path.Combine(dlg.SelectedPath, nome));
                ok++;
            }
            catch { /* segue para o próximo */ }
        }
        Avisar($"{ok} PDF(s) gerados em:\n{dlg.SelectedPath}");
    }

    private void Avisar(string msg) => MessageBox.Show(this, msg, "Relatório de Locação", MessageBoxButtons.OK, MessageBoxIcon.Information);
    /// <summary>
    /// Semicolons become commas and line breaks become spaces, so a value cannot shift columns or
    /// start a row. Null becomes an empty field.
    /// </summary>
    private static string Csv(string s) => (s ?? "").Replace(";", ",").Replace("\n", " ").Replace("\r", " ");
}

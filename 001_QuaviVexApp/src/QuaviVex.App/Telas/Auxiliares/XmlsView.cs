/*
 * Builds a screen that loads NF-e XML files, either picked one by one or gathered from a folder
 * and all its subfolders, and lists each parsed note in a read-only grid with a total below it.
 * Every file is read with ImportadorNfe.Ler. Each accepted file's path is appended to _caminhos,
 * and its grid row stores that position in Tag, which is how AbrirSelecionado finds the file again
 * to show its raw text in XmlViewerDialog. Imports add to what is already listed. After each load,
 * the summary is recomputed from the grid's displayed values.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Fiscal;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>
/// Auxiliares → Download de XMLs. Importador em lote de notas (NF-e) em local escolhido pelo
/// usuário: mostra uma grade com total de notas e valor, e abre o XML no visualizador.
/// </summary>
public sealed class XmlsView : UserControl
{
    private readonly DataGridView _grid = new();
    private readonly Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub };
    /// <summary>
    /// Append-only list whose positions match the row Tags. Importing the same file twice adds a
    /// second entry and a second row.
    /// </summary>
    private readonly List<string> _caminhos = [];
    /// <summary>
    /// Used both to format the Valor column and to parse it back in Carregar, so the text
    /// round-trips. For example, 1234.5 is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public XmlsView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabec = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        cabec.Controls.Add(UiTheme.CabecalhoTitulo("auxiliares", "📥", "Download / Gerenciador de XMLs"));

        var barra = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        var btnImportar = UiTheme.BotaoPrimario("Importar XMLs");
        btnImportar.MinimumSize = new Size(0, 0);
        btnImportar.Height = 38; btnImportar.Width = 180; btnImportar.Location = new Point(0, 6);
        btnImportar.Click += (_, _) => ImportarArquivos();
        var btnPasta = UiTheme.BotaoSecundario("Importar Pasta");
        btnPasta.MinimumSize = new Size(0, 0);
        btnPasta.Height = 38; btnPasta.Width = 180; btnPasta.Location = new Point(192, 6);
        btnPasta.Click += (_, _) => ImportarPasta();
        var btnAbrir = UiTheme.BotaoSecundario("Abrir XML");
        btnAbrir.MinimumSize = new Size(0, 0);
        btnAbrir.Height = 38; btnAbrir.Width = 150; btnAbrir.Location = new Point(384, 6);
        btnAbrir.Click += (_, _) => AbrirSelecionado();
        barra.Controls.AddRange([btnImportar, btnPasta, btnAbrir]);

        var resumo = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.White };
        resumo.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumo.Location = new Point(24, 14);
        resumo.Controls.Add(_lblResumo);

        var meio = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Arquivo", HeaderText = "Arquivo", FillWeight = 20, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Nº", FillWeight = 8, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Emitente", HeaderText = "Emitente", FillWeight = 28, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Chave", HeaderText = "Chave de Acesso", FillWeight = 30, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Valor", HeaderText = "Valor", FillWeight = 14, ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });
        // Header double-clicks report RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AbrirSelecionado(); };
        meio.Controls.Add(_grid);

        // Docking is laid out from the last-added control backwards. So resumo and cabec claim
        // their edges first, barra sits under cabec, and meio, added first, fills the space left
        // over.
        Controls.Add(meio);
        Controls.Add(barra);
        Controls.Add(cabec);
        Controls.Add(resumo);
        // Starts the label at "0 XML(s)" with a total of R$ 0,00.
        AtualizarResumo(0m);
    }

    private void ImportarArquivos()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Importar XMLs de NF-e",
            Filter = "XML (*.xml)|*.xml",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) Carregar(dlg.FileNames);
    }

    private void ImportarPasta()
    {
        using var dlg = new FolderBrowserDialog { Description = "Selecione a pasta com os XMLs de NF-e" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // GetFiles returns the whole recursive listing before Carregar runs. If listing fails, for
        // example on an unreadable subfolder, only the warning is shown and no file is loaded.
        try { Carregar(Directory.GetFiles(dlg.SelectedPath, "*.xml", SearchOption.AllDirectories)); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void Carregar(IEnumerable<string> arquivos)
    {
        Cursor = Cursors.WaitCursor;
        foreach (var caminho in arquivos)
        {
            try
            {
                var nfe = ImportadorNfe.Ler(caminho);
                // A parse that yields an empty access key adds no row and no path.
                if (nfe.ChaveAcesso.Length == 0) continue; // não é uma NF-e válida
                // The path is stored before the row is added, so Count - 1 is the index of this
                // path for the Tag.
                _caminhos.Add(caminho);
                int linha = _grid.Rows.Add(Path.GetFileName(caminho), nfe.Numero, nfe.Emitente.RazaoSocial,
                    nfe.ChaveAcesso, "R$ " + nfe.Totais.ValorNota.ToString("N2", PtBr));
                _grid.Rows[linha].Tag = _caminhos.Count - 1;
            }
            catch { /* arquivo fora do padrão NF-e */ }
        }
        Cursor = Cursors.Default;
        decimal acc = 0m;
        // Sums every row, including earlier imports, by reading back the displayed text. "R$
        // 1.234,50" loses "R$" and becomes " 1.234,50". NumberStyles.Any accepts the leading space
        // and the thousands dot under pt-BR, giving 1234.50. Text that fails to parse adds
        // nothing.
        foreach (DataGridViewRow r in _grid.Rows) { if (decimal.TryParse((r.Cells["Valor"].Value?.ToString() ?? "").Replace("R$", ""), NumberStyles.Any, PtBr, out var v)) acc += v; }
        AtualizarResumo(acc);
    }

    private void AbrirSelecionado()
    {
        // With no current row, or a Tag that is not an int, i becomes -1 and the method returns.
        int i = _grid.CurrentRow?.Tag is int t ? t : -1;
        if (i < 0 || i >= _caminhos.Count) return;
        try
        {
            // The file is read again from disk when opened. If it was moved or deleted after
            // import, the exception is shown in the warning below.
            var conteudo = File.ReadAllText(_caminhos[i]);
            using var viewer = new XmlViewerDialog(conteudo, Path.GetFileName(_caminhos[i]), true);
            viewer.ShowDialog(FindForm());
        }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível abrir o XML:\n\n" + ex.Message, "XMLs — Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// The count comes from the grid's rows, while the total is passed in by the caller.
    /// </summary>
    private void AtualizarResumo(decimal total) =>
        _lblResumo.Text = $"{_grid.Rows.Count} XML(s) importado(s)   ·   Valor total: R$ {total.ToString("N2", PtBr)}";
}

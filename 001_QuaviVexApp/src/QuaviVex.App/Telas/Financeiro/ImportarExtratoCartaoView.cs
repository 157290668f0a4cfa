/*
 * Loads an acquirer sales report, lets the user map its columns to fields, previews the parsed
 * lines matched against pending sales, and saves them as receivables. ImportarArquivo reads the
 * file, fills the seven mapping combos with auto-detected columns and calls Reprocessar.
 * Reprocessar rebuilds _extrato from the loaded rows using the current mapping, matches it against
 * pending sales of the selected modality, and refills the grid. AtualizarTotais sums only the
 * checked matched rows. SalvarRecebiveis sends those checked rows plus every unmatched row to the
 * repository, then reprocesses.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Importação do relatório de vendas da adquirente (Cartão Crédito / Débito / PIX).
/// Preview → conferência (somatórios) → grava os recebíveis, casando com as vendas
/// pendentes. A conciliação com o extrato bancário continua no Painel de Conciliação.
/// </summary>
public sealed class ImportarExtratoCartaoView : UserControl
{
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The order must match the combo items added in CarregarCombos, because ModalidadeSel uses the
    /// combo's SelectedIndex directly as an index into this array.
    /// </summary>
    private static readonly (string Cod, string Nome)[] Modalidades =
    {
        ("CREDITO", "Cartão Crédito"),
        ("DEBITO", "Cartão Débito"),
        ("PIX", "PIX"),
    };

    private readonly Panel _painelMapa;
    /// <summary>
    /// Position matters: ImportarArquivo fills and Reprocessar reads these combos by index 0..6 as
    /// Data, Bruto, Líquido, Taxa, Parcelas, Bandeira, NSU.
    /// </summary>
    private readonly (string Campo, ComboArredondado Combo)[] _mapa;
    private readonly ComboArredondado _cboOperadora = new();
    private readonly ComboArredondado _cboModalidade = new();
    private readonly ComboArredondado _cboConta = new();
    private readonly CaixaArredondada _txtDeposito = new(false);
    private readonly Label _lblArquivo = new()
    {
        AutoSize = true,
        Font = UiTheme.Rotulo,
        ForeColor = UiTheme.Sub,
        BackColor = Color.Transparent,
    };
    private readonly DataGridView _grid = new();
    private readonly Label _lblTotais = new()
    {
        AutoSize = true,
        Font = UiTheme.Negrito,
        ForeColor = UiTheme.Texto,
        BackColor = Color.Transparent,
    };
    /// <summary>
    /// Kept parallel to the _cboConta items, so a combo index points to the same account here.
    /// </summary>
    private readonly List<ContaBancaria> _contas = new();
    private List<string> _colunas = new();
    /// <summary>
    /// Raw rows of the loaded file. While this is empty, Reprocessar returns at once, so mapping
    /// and modality changes do nothing before an import.
    /// </summary>
    private List<string[]> _linhasArquivo = new();
    /// <summary>
    /// Parsed lines currently shown. Each grid row's Tag references one of these objects.
    /// </summary>
    private List<LinhaExtrato> _extrato = new();

    public ImportarExtratoCartaoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Topo
        var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        top.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "📥", "Importar Extrato de Cartão"));

        var filtros = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            BackColor = UiTheme.Fundo,
        };
        // Each x offset is the previous field's width plus a 12 px gap. For example, 24 + 212
        // places the second field after a 200 px field.
        Campo(filtros, "Operadora", _cboOperadora, 24, 6, 200);
        Campo(filtros, "Modalidade", _cboModalidade, 24 + 212, 6, 180);
        Campo(filtros, "Conta do depósito", _cboConta, 24 + 212 + 192, 6, 280);
        Campo(filtros, "Data do depósito", _txtDeposito, 24 + 212 + 192 + 292, 6, 150);
        // The deposit date is typed free-form. On save it fills DataPagamento only for lines that
        // have none.
        _txtDeposito.Text = DateTime.Now.ToString("dd/MM/yyyy");

        var btnImportar = UiTheme.BotaoPrimario("Importar arquivo");
        btnImportar.SetBounds(24 + 212 + 192 + 292 + 162, 30, 180, 40);
        btnImportar.Click += (_, _) => ImportarArquivo();
        filtros.Controls.Add(btnImportar);

        _lblArquivo.Location = new Point(24, 68);
        _lblArquivo.Text = "Nenhum arquivo importado. Aceita CSV/TXT (Cielo, Stone, Rede…).";
        filtros.Controls.Add(_lblArquivo);

        // Mapeamento de colunas (aparece após importar)
        var painelMapa = new Panel
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = UiTheme.Fundo,
            Visible = false,
        };
        _painelMapa = painelMapa;

        var campos = new[] { "Data", "Bruto", "Líquido", "Taxa", "Parcelas", "Bandeira", "NSU" };
        _mapa = new (string Campo, ComboArredondado Combo)[campos.Length];
        int mx = 24;
        for (int i = 0; i < campos.Length; i++)
        {
            var cb = new ComboArredondado();
            cb.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            // This also fires while ImportarArquivo refills the combos, when the mapping is still
            // partial. The explicit Reprocessar at the end of that loop runs with the complete
            // mapping.
            cb.Combo.SelectedIndexChanged += (_, _) => Reprocessar();
            Campo(painelMapa, campos[i], cb, mx, 4, 138);
            _mapa[i] = (campos[i], cb);
            mx += 150;
        }

        // Rodapé
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Color.White };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotais.Location = new Point(24, 20);
        footer.Controls.Add(_lblTotais);
        var btnConciliar = UiTheme.BotaoPrimario("Salvar recebíveis do arquivo", UiTheme.Acento);
        btnConciliar.SetBounds(0, 0, 320, 44);
        btnConciliar.Click += (_, _) => SalvarRecebiveis();
        // Keeps the save button 24 px from the footer's right edge. It is also called once at the
        // end of the constructor, because Resize may not fire before the first layout.
        void PosicionarConciliar() => btnConciliar.Location =
            new Point(footer.Width - 24 - btnConciliar.Width, 20);
        footer.Resize += (_, _) => PosicionarConciliar();
        footer.Controls.Add(btnConciliar);

        // Grid
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The checkbox is column 0, which is why the CellValueChanged handler below tests
        // ColumnIndex == 0.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "", FillWeight = 5 });
        _grid.Columns.Add(Col("Data", "Data venda", 12));
        _grid.Columns.Add(ColDir("Bruto", "Bruto", 12));
        _grid.Columns.Add(ColDir("Taxa", "Taxa", 11));
        _grid.Columns.Add(ColDir("Liquido", "Líquido", 12));
        _grid.Columns.Add(Col("Parcelas", "Parc.", 7));
        _grid.Columns.Add(Col("Bandeira", "Bandeira", 12));
        _grid.Columns.Add(Col("Casada", "Venda casada", 16));
        // A checkbox edit stays uncommitted until the cell loses focus. Committing on the dirty
        // state makes CellValueChanged fire on the click, so the totals update immediately.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => { if (e.ColumnIndex == 0) AtualizarTotais(); };
        corpo.Controls.Add(_grid);

        // Docking is laid out from the last added control backwards. The footer docks bottom
        // first, then top, filters and mapping stack downward, and corpo, added first, fills what
        // remains.
        Controls.Add(corpo);
        Controls.Add(_painelMapa);
        Controls.Add(filtros);
        Controls.Add(top);
        Controls.Add(footer);

        CarregarCombos();
        PosicionarConciliar();
    }

    /// <summary>
    /// Math.Max turns a -1 selection into 0, so with no selection the first modality (CREDITO) is
    /// used.
    /// </summary>
    private string ModalidadeSel => Modalidades[Math.Max(0, _cboModalidade.SelectedIndex)].Cod;
    /// <summary>
    /// Yields "" when no operator is selected; SalvarRecebiveis refuses to save in that case.
    /// </summary>
    private string OperadoraSel => _cboOperadora.SelectedItem?.ToString() ?? "";

    private void CarregarCombos()
    {
        _cboModalidade.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboOperadora.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboConta.Combo.DropDownStyle = ComboBoxStyle.DropDownList;

        foreach (var (_, nome) in Modalidades) _cboModalidade.Items.Add(nome);
        _cboModalidade.SelectedIndex = 0;
        // The handler is attached after the initial selection so setting index 0 does not trigger
        // it. A modality change reloads that modality's operators and re-matches the file against
        // its pending sales.
        _cboModalidade.Combo.SelectedIndexChanged += (_, _) => { CarregarOperadoras(); Reprocessar(); };
        CarregarOperadoras();

        foreach (var c in ContaBancariaRepositorio.Listar(true))
        {
            _contas.Add(c);
            _cboConta.Items.Add(c.Rotulo);
        }
        if (_contas.Count > 0) _cboConta.SelectedIndex = 0;
    }

    private void CarregarOperadoras()
    {
        _cboOperadora.Items.Clear();
        foreach (var o in TaxaRecebimentoRepositorio.OperadorasDe(ModalidadeSel))
            _cboOperadora.Items.Add(o);
        // If the modality has no operators, the combo stays empty and OperadoraSel returns "".
        if (_cboOperadora.Items.Count > 0) _cboOperadora.SelectedIndex = 0;
    }

    private void ImportarArquivo()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Importar extrato da adquirente",
            Filter = "Extrato (*.csv;*.txt)|*.csv;*.txt|Todos (*.*)|*.*",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        try
        {
            var (cols, linhas, sep) = ExtratoCartaoImportador.Ler(dlg.FileName);
            // With no columns the previous file, mapping and grid are left untouched.
            if (cols.Count == 0) { MessageBox.Show(this, "Arquivo vazio ou ilegível.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            _colunas = cols;
            _linhasArquivo = linhas;
            _lblArquivo.Text = $"{Path.GetFileName(dlg.FileName)}  ·  {linhas.Count} linha(s)  ·  delimitador '{(sep == '\t' ? "tab" : sep.ToString())}'";

            // Preenche os combos de mapeamento e tenta auto-mapear
            var auto = ExtratoCartaoImportador.AutoMapear(cols);
            int[] indices = { auto.Data, auto.Bruto, auto.Liquido, auto.Taxa, auto.Parcelas, auto.Bandeira, auto.Nsu };

            for (int i = 0; i < _mapa.Length; i++)
            {
                var cb = _mapa[i].Combo;
                cb.Items.Clear();
                cb.Items.Add("(nenhum)");
                foreach (var c in cols) cb.Items.Add(c);
                // Item 0 is "(nenhum)", so file column k sits at item k + 1. An auto index of 3
                // selects item 4; a negative index (column not found) selects "(nenhum)".
                cb.SelectedIndex = indices[i] >= 0 ? indices[i] + 1 : 0;
            }
            _painelMapa.Visible = true;
            Reprocessar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Importar", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Reprocessar()
    {
        if (_linhasArquivo.Count == 0) return;
        // This reverses the +1 offset: "(nenhum)" at item 0 becomes -1, and item 4 becomes column
        // 3.
        var m = new MapaColunasExtrato
        {
            Data = _mapa[0].Combo.SelectedIndex - 1,
            Bruto = _mapa[1].Combo.SelectedIndex - 1,
            Liquido = _mapa[2].Combo.SelectedIndex - 1,
            Taxa = _mapa[3].Combo.SelectedIndex - 1,
            Parcelas = _mapa[4].Combo.SelectedIndex - 1,
            Bandeira = _mapa[5].Combo.SelectedIndex - 1,
            Nsu = _mapa[6].Combo.SelectedIndex - 1,
        };

        _extrato = ExtratoCartaoImportador.Parsear(_linhasArquivo, m);
        var pendentes = ConciliacaoCartaoRepositorio.Pendentes(ModalidadeSel, null, null);
        // Casar marks the lines in place. The grid below reads Casado and VendaNumero from the
        // same objects.
        ExtratoCartaoImportador.Casar(_extrato, pendentes);

        _grid.Rows.Clear();
        foreach (var e in _extrato)
        {
            // Values follow the column order defined in the constructor. The checkbox starts
            // checked exactly for matched lines.
            int r = _grid.Rows.Add(
                e.Casado,
                e.DataVenda,
                e.Bruto.ToString("N2", PtBr),
                e.Taxa.ToString("N2", PtBr),
                e.Liquido.ToString("N2", PtBr),
                e.Parcelas + "x",
                e.Bandeira,
                e.Casado ? $"Venda {e.VendaNumero}" : "— sem correspondência —");
            // The Tag lets Selecionadas and the totals recover the parsed line behind each row.
            _grid.Rows[r].Tag = e;
            if (!e.Casado)
            {
                _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
                // Unmatched rows are shown red and cannot be checked. They are still included by
                // SalvarRecebiveis regardless of the checkbox.
                _grid.Rows[r].Cells["Sel"].ReadOnly = true;
            }
        }
        AtualizarTotais();
    }

    private IEnumerable<LinhaExtrato> Selecionadas()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not LinhaExtrato l || !l.Casado) continue;
            var v = row.Cells["Sel"].Value;
            // The cell value may be null or not a bool, so only an explicit true counts as
            // selected.
            if (v is bool b && b) yield return l;
        }
    }

    private void AtualizarTotais()
    {
        var sel = Selecionadas().ToList();
        // Line counts cover the whole file, while the money sums cover only selected rows. For
        // example, 10 lines with 7 matched, of which 4 are checked, shows casadas 7, sem
        // correspondência 3, Selecionadas 4.
        int casadas = _extrato.Count(e => e.Casado);
        int semCasa = _extrato.Count(e => !e.Casado);
        decimal bruto = sel.Sum(e => e.Bruto);
        decimal taxa = sel.Sum(e => e.Taxa);
        decimal liq = sel.Sum(e => e.Liquido);

        _lblTotais.Text =
            $"Linhas: {_extrato.Count}  ·  casadas: {casadas}  ·  sem correspondência: {semCasa}    |    " +
            $"Selecionadas: {sel.Count}  ·  Bruto: R$ {bruto.ToString("N2", PtBr)}  ·  " +
            $"Taxa: R$ {taxa.ToString("N2", PtBr)}  ·  Líquido: R$ {liq.ToString("N2", PtBr)}";
        // Green only when the selected net total is positive; zero or negative uses the muted
        // color.
        _lblTotais.ForeColor = liq > 0 ? UiTheme.Verde : UiTheme.Sub;
    }

    private void SalvarRecebiveis()
    {
        if (!PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        if (_extrato.Count == 0)
        { MessageBox.Show(this, "Importe um arquivo primeiro.", "Recebíveis", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (OperadoraSel.Length == 0)
        { MessageBox.Show(this, "Escolha a operadora.", "Recebíveis", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        try
        {
            // Vai o que está marcado e o repasse sem venda (que não tem marca); sem data de crédito no arquivo, vale a do depósito.
            var sel = Selecionadas().ToList();
            // Unmatched lines always go, matched ones only if checked. For example, 7 matched with
            // 5 checked plus 3 unmatched sends 8 lines.
            var linhas = _extrato.Where(e => !e.Casado || sel.Contains(e)).ToList();
            // This mutates the objects in _extrato. The deposit text is trimmed but not validated
            // here.
            foreach (var l in linhas.Where(l => l.DataPagamento.Length == 0)) l.DataPagamento = _txtDeposito.Text.Trim();
            // The message reports the repository's returned count n, which can differ from
            // linhas.Count; casadas and semCasa are counted from the list that was sent.
            int n = RecebivelCartaoRepositorio.SalvarDoExtrato(OperadoraSel, ModalidadeSel, linhas);
            int casadas = linhas.Count(e => e.Casado);
            int semCasa = linhas.Count(e => !e.Casado);

            MessageBox.Show(this,
                $"{n} recebível(is) importado(s) de {OperadoraSel}.\n\n" +
                $"Casados com venda: {casadas}\nSem correspondência (repasse sem venda): {semCasa}\n\n" +
                "Agora importe o extrato bancário no Painel de Conciliação para confirmar o recebimento.",
                "Recebíveis importados", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Re-parsing from the raw rows creates new line objects and resets the checkboxes,
            // discarding the deposit-date fallback applied above.
            Reprocessar();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Recebíveis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Places the caption at (x, y) and the control 18 px below it, sized w by h, with h defaulting
    /// to 40.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Same as Col but right-aligned, used for the monetary columns.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight },
    };
}

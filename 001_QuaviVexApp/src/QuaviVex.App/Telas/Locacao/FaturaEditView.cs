/*
 * Provides a WinForms screen for creating and editing rental measurement invoices. One constructor
 * path loads the form: a new blank invoice, one read from the repository by id, or a prebuilt
 * Fatura object. The item grid is the source for every total, and the header fields hold the rest
 * of the data. Saving, emitting and PDF generation all go through Montar, which validates the form
 * and builds a Fatura. Saving reserves a number only for unsaved invoices, stores the id it gets
 * back, and when the invoice is emitted it posts a receivable title and records that title's id.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Edição/criação da fatura de medição de locação.</summary>
public sealed class FaturaEditView : UserControl
{
    /// <summary>Ctrl+S salva o rascunho.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Checks for the exact Ctrl+S combination, so Ctrl+Shift+S does not match and goes to the
        // base class.
        if (keyData == (Keys.S | Keys.Control))
        {
            Guardar(false);
            // Returning true marks the key as handled, so the focused control never receives it.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    /// <summary>
    /// The pt-BR culture gives comma decimals and dot thousands, so 1234.5 formats as "1.234,50"
    /// with N2.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Raised after every successful save or emission. Montar failures and a declined emission
    /// prompt do not raise it.
    /// </summary>
    public event Action? Salvo;
    /// <summary>
    /// Raised only by the "Listagem" button. It does not save or check for unsaved changes.
    /// </summary>
    public event Action? Cancelado;

    private readonly FaturaRepositorio _repo = new();
    /// <summary>
    /// An _id of zero means the invoice has not been saved yet, and Guardar and GerarPdf reserve a
    /// number only in that case. _tituloId holds the receivable title linked after emission.
    /// </summary>
    private int _id, _clienteId, _sequencial, _ano, _contratoId, _tituloId;
    /// <summary>
    /// Snapshot of the recipient's data, filled from the chosen client or the loaded invoice.
    /// Montar copies every field of it into the Fatura.
    /// </summary>
    private Destino _dest = new("", "", "", "", "", "", "", "", "");
    private string _numero = "", _situacao = "Rascunho";
    /// <summary>
    /// Holds the transport, volume and legal-text values for the invoice. Montar copies them from
    /// here, not from any header control.
    /// </summary>
    private readonly Fatura _trab = new();   // transporte/volumes/texto legal trabalhados na edição

    // ---- Cabeçalho ----
    private readonly ComboBox _cboEmitente = LocUi.EmitenteCombo();
    private readonly Label _lblNumero = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Primaria };
    private readonly Label _lblSituacao = new() { AutoSize = true, Font = UiTheme.Base };
    private readonly DateTimePicker _dtEmissao = LocUi.Data(), _dtVenc = LocUi.Data();
    private readonly CheckBox _chSemVenc = UiTheme.Checkbox("Sem vencimento");
    private readonly CaixaArredondada _txtCliente = new();
    private readonly CaixaArredondada _txtObra = new(), _txtNatureza = new(), _txtMedicao = new();
    private readonly DateTimePicker _dtPerIni = LocUi.Data(), _dtPerFim = LocUi.Data();
    private readonly CheckBox _chSemPeriodo = UiTheme.Checkbox("Sem período");
    private readonly CaixaArredondada _txtInfo = new(multiline: true);

    // ---- Itens ----
    private readonly DataGridView _grid = new();
    private readonly Label _lblTotal = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold), ForeColor = UiTheme.Texto };

    /// <summary>
    /// A null id, or one of zero or less, opens a blank invoice. A positive id loads from the
    /// repository.
    /// </summary>
    public FaturaEditView(int? id) { MontarUi(); if (id is > 0) Carregar(id.Value); else CarregarNovo(); }

    /// <summary>Pré-carrega uma fatura já montada (ex.: gerada a partir de um contrato).</summary>
    public FaturaEditView(Fatura prebuilt) { MontarUi(); CarregarDe(prebuilt); }

    private void MontarUi()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;

        var top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        var t = UiTheme.TituloTela("Fatura de Locação (Medição)");
        t.Location = new Point(24, 14);
        top.Controls.Add(t);

        var dados = new Panel { Dock = DockStyle.Top, Height = 300, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 2) };
        MontarDados(dados);

        // Títulos + botões da grade no topo
        var secao = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        var lblT = new Label { Text = "Itens da locação", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(24, 18) };
        var b1 = UiTheme.BotaoPrimario("Do catálogo"); b1.MinimumSize = new Size(0, 0); b1.Height = 32;
        var b2 = UiTheme.BotaoSecundario("+ Item"); b2.MinimumSize = new Size(0, 0); b2.Height = 32;
        var b3 = UiTheme.BotaoSecundario("Remover"); b3.MinimumSize = new Size(0, 0); b3.Height = 32;
        var b4 = UiTheme.BotaoSecundario("Transporte/Volumes"); b4.MinimumSize = new Size(0, 0); b4.Height = 32;
        b1.Click += (_, _) => AdicionarDoCatalogo();
        b2.Click += (_, _) => AdicionarAvulso();
        b3.Click += (_, _) => RemoverItem();
        b4.Click += (_, _) => EditarTransporte();
        secao.Controls.Add(UiTheme.BarraDireita(b1, b2, b3, b4));
        secao.Controls.Add(lblT);

        // Grade ocupa o meio (Fill)
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 4) };
        MontarGrade();
        corpo.Controls.Add(_grid);

        // Rodapé
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotal.Location = new Point(24, 20);
        var r1 = UiTheme.BotaoSecundario("Salvar rascunho");
        var r2 = UiTheme.BotaoPrimario("Emitir");
        var r3 = UiTheme.BotaoSecundario("Gerar PDF");
        var r4 = UiTheme.BotaoSecundario("Listagem");
        r1.Click += (_, _) => Guardar(false);
        r2.Click += (_, _) => Guardar(true);
        r3.Click += (_, _) => GerarPdf();
        r4.Click += (_, _) => Cancelado?.Invoke();
        rodape.Controls.Add(UiTheme.BarraDireita(r2, r1, r3, r4));
        rodape.Controls.Add(_lblTotal);

        // The Fill panel is added first, so it is docked last and takes only the space left over.
        // The footer is docked at the bottom, and the top-docked panels stack as title, then data,
        // then item section.
        Controls.Add(corpo); Controls.Add(secao); Controls.Add(dados); Controls.Add(top); Controls.Add(rodape);
    }

    private void MontarDados(Panel p)
    {
        Campo(p, "Emitente (locadora)", _cboEmitente, 24, 8, 340, 40);
        var lblN = UiTheme.RotuloCampo("Número"); lblN.Location = new Point(384, 8);
        _lblNumero.Location = new Point(384, 30); p.Controls.Add(lblN); p.Controls.Add(_lblNumero);
        _lblSituacao.Location = new Point(384, 52); p.Controls.Add(_lblSituacao);

        var lblEmi = UiTheme.RotuloCampo("Emissão"); lblEmi.Location = new Point(560, 8);
        _dtEmissao.Location = new Point(560, 26); p.Controls.Add(lblEmi); p.Controls.Add(_dtEmissao);
        var lblVen = UiTheme.RotuloCampo("Vencimento"); lblVen.Location = new Point(726, 8);
        _dtVenc.Location = new Point(726, 26); p.Controls.Add(lblVen); p.Controls.Add(_dtVenc);
        _chSemVenc.Location = new Point(726, 58);
        // Ticking "Sem vencimento" disables the picker, and Montar then saves an empty due date.
        _chSemVenc.CheckedChanged += (_, _) => _dtVenc.Enabled = !_chSemVenc.Checked;
        p.Controls.Add(_chSemVenc);

        var lblC = UiTheme.RotuloCampo("Cliente (locatário)"); lblC.Location = new Point(24, 70);
        _txtCliente.SetBounds(24, 88, 600, 40); _txtCliente.Campo.ReadOnly = true;
        var btnC = UiTheme.BotaoSecundario("Selecionar cliente"); btnC.Height = 40; btnC.Top = 88; btnC.Left = 636; btnC.Width = 170; btnC.Click += (_, _) => EscolherCliente();
        p.Controls.Add(lblC); p.Controls.Add(_txtCliente); p.Controls.Add(btnC);

        Campo(p, "Obra / local", _txtObra, 24, 146, 360, 40);
        Campo(p, "Natureza da operação", _txtNatureza, 400, 146, 230, 40);
        Campo(p, "Medição (ex.: 3ª Medição)", _txtMedicao, 646, 146, 200, 40);

        var lblPI = UiTheme.RotuloCampo("Período - início"); lblPI.Location = new Point(24, 218);
        _dtPerIni.Location = new Point(24, 236); p.Controls.Add(lblPI); p.Controls.Add(_dtPerIni);
        var lblPF = UiTheme.RotuloCampo("Período - fim"); lblPF.Location = new Point(190, 218);
        _dtPerFim.Location = new Point(190, 236); p.Controls.Add(lblPF); p.Controls.Add(_dtPerFim);
        _chSemPeriodo.Location = new Point(356, 238);
        // One checkbox disables both period pickers, and Montar then saves both period dates as
        // empty strings.
        _chSemPeriodo.CheckedChanged += (_, _) => { _dtPerIni.Enabled = _dtPerFim.Enabled = !_chSemPeriodo.Checked; };
        p.Controls.Add(_chSemPeriodo);

        var lblInfo = UiTheme.RotuloCampo("Informações complementares"); lblInfo.Location = new Point(560, 218);
        _txtInfo.SetBounds(560, 236, 380, 50);
        p.Controls.Add(lblInfo); p.Controls.Add(_txtInfo);
    }

    private void MontarGrade()
    {
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Mono: Rows.Add entra em edição antes de gravar os valores; sem isto a célula atual volta vazia.
        _grid.CellValueChanged += (_, e) => { if (_grid.IsCurrentCellInEditMode && _grid.CurrentCell is { } c && c.RowIndex == e.RowIndex && c.ColumnIndex == e.ColumnIndex) _grid.RefreshEdit(); };
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 46 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unidade", HeaderText = "Unid.", FillWeight = 10 });
        _grid.Columns.Add(ColNum("Quantidade", "Quant.", 12));
        _grid.Columns.Add(ColNum("ValorUnitario", "Valor unit.", 16));
        // The total column is display-only. RecalcularLinha fills it, and Montar and TotalAtual
        // recompute from quantity and unit price instead of reading it.
        var colTotal = ColNum("ValorTotal", "Total", 18); colTotal.ReadOnly = true; colTotal.DefaultCellStyle.ForeColor = UiTheme.Sub; _grid.Columns.Add(colTotal);
        // After any cell edit, the row total and the footer total are refreshed. The RowIndex
        // guard skips header cells.
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) { RecalcularLinha(e.RowIndex); AtualizarTotal(); } };
    }

    /// <summary>
    /// Places the caption at (x, y) and the control 18 px below it, with width w and height h.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo); lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }

    // ---------- Ações ----------
    private void EscolherCliente()
    {
        // Cancelling the picker leaves the current client and recipient data unchanged.
        var c = LocUi.SelecionarCliente(this); if (c == null) return;
        _clienteId = c.Id; _dest = Destino.De(c);
        _txtCliente.Text = _dest.Nome;
    }

    private void AdicionarDoCatalogo()
    {
        var eq = LocUi.SelecionarEquipamento(this); if (eq == null) return;
        // The unit price is written with the pt-BR culture, so 150.5 becomes "150,50". The total
        // cell starts empty and RecalcularLinha fills it.
        int i = _grid.Rows.Add(eq.Resumo, eq.Unidade, "1", eq.ValorUnitario.ToString("0.00", Pt), "");
        RecalcularLinha(i); AtualizarTotal();
    }

    private void AdicionarAvulso()
    {
        // A free-form row starts as one DIÁRIA at 0,00 with an empty total cell. Making the
        // description the current cell opens it for typing, because the grid uses EditOnEnter.
        int i = _grid.Rows.Add("", "DIÁRIA", "1", "0,00", "");
        _grid.CurrentCell = _grid.Rows[i].Cells["Descricao"];
        AtualizarTotal();
    }

    private void RemoverItem()
    {
        var r = _grid.CurrentRow;
        // With no current row nothing is removed, but the footer total is still refreshed.
        if (r != null && !r.IsNewRow) _grid.Rows.Remove(r);
        AtualizarTotal();
    }

    /// <summary>
    /// Passes the shared _trab object to the dialog and ignores the dialog result. Whatever state
    /// _trab is left in is what Montar later saves.
    /// </summary>
    private void EditarTransporte() { using var d = new TransporteDialog(_trab); d.ShowDialog(this); }

    private void RecalcularLinha(int i)
    {
        var row = _grid.Rows[i];
        double qtd = EquipamentoEditView.Num(row.Cells["Quantidade"].Value?.ToString());
        double unit = EquipamentoEditView.Num(row.Cells["ValorUnitario"].Value?.ToString());
        // If Num yields 2 and 150.5, the cell shows "301,00". Missing cell values reach Num as
        // null.
        row.Cells["ValorTotal"].Value = (qtd * unit).ToString("N2", Pt);
    }

    private double TotalAtual()
    {
        double t = 0;
        // Sums the unrounded quantity × price of every row, including rows with a blank
        // description, which Montar later drops.
        foreach (DataGridViewRow row in _grid.Rows)
            if (!row.IsNewRow) t += EquipamentoEditView.Num(row.Cells["Quantidade"].Value?.ToString()) * EquipamentoEditView.Num(row.Cells["ValorUnitario"].Value?.ToString());
        return t;
    }

    private void AtualizarTotal() => _lblTotal.Text = "Total:  " + Formatadores.MoedaRs(TotalAtual());

    // ---------- Carregar / Salvar ----------
    private void CarregarNovo()
    {
        // Resets all identity and numbering state, so the next save is treated as a new invoice
        // for the current year.
        _id = 0; _clienteId = 0; _contratoId = 0; _tituloId = 0; _situacao = "Rascunho";
        _dest = new Destino("", "", "", "", "", "", "", "", "");
        _numero = ""; _sequencial = 0; _ano = DateTime.Today.Year;
        _lblNumero.Text = "(automático)"; AtualizarSituacaoLabel();
        // Enabled is set explicitly because assigning Checked = true when it is already true
        // raises no CheckedChanged event.
        _dtEmissao.Value = DateTime.Today; _dtVenc.Value = DateTime.Today; _chSemVenc.Checked = true; _dtVenc.Enabled = false;
        _txtCliente.Text = ""; _txtObra.Text = ""; _txtNatureza.Text = "LOCAÇÃO"; _txtMedicao.Text = "";
        // Same explicit disabling as for the due date, for the two period pickers.
        _chSemPeriodo.Checked = true; _dtPerIni.Value = _dtPerFim.Value = DateTime.Today; _dtPerIni.Enabled = _dtPerFim.Enabled = false;
        _txtInfo.Text = "";
        _trab.MostrarTransporte = false;
        // Default legal text for new invoices. CarregarDe and Montar fall back to this same text
        // whenever the stored or edited text is blank.
        _trab.TextoLegal = "Demonstrativo de locação, conforme Lei 8.846 de 21/01/1994, artigo 1º parágrafo II. Operação não sujeita à emissão de Nota Fiscal de Serviços, vedada a cobrança do ISS.";
        _grid.Rows.Clear(); AtualizarTotal();
    }

    private void Carregar(int id)
    {
        var f = _repo.ObterPorId(id);
        // An id that no longer exists silently opens a blank invoice instead of showing an error.
        if (f == null) { CarregarNovo(); return; }
        CarregarDe(f);
    }

    private void CarregarDe(Fatura f)
    {
        _id = f.Id; _clienteId = f.ClienteId; _contratoId = f.ContratoId; _tituloId = f.TituloId; _situacao = f.Situacao;
        _dest = new Destino(f.DestNome, f.DestCpfCnpj, f.DestInscricaoEstadual, f.DestEndereco, f.DestBairro, f.DestMunicipio, f.DestUf, f.DestCep, f.DestTelefone);
        // A stored year of zero is replaced by the current year, so numbering always has a year to
        // use.
        _numero = f.Numero; _sequencial = f.Sequencial; _ano = f.Ano == 0 ? DateTime.Today.Year : f.Ano;
        _lblNumero.Text = string.IsNullOrWhiteSpace(f.Numero) ? "(automático)" : f.Numero;
        AtualizarSituacaoLabel();

        LocUi.SelecionarEmitente(_cboEmitente, f.EmpresaId);
        _dtEmissao.Value = LocUi.IsoParaData(f.DataEmissao);
        // The pickers are enabled directly from the invoice flags for the same reason as in
        // CarregarNovo: setting Checked may not raise CheckedChanged.
        _chSemVenc.Checked = !f.TemVencimento; _dtVenc.Enabled = f.TemVencimento;
        _dtVenc.Value = LocUi.IsoParaData(f.Vencimento);
        _txtCliente.Text = f.DestNome;
        _txtObra.Text = f.Obra; _txtNatureza.Text = string.IsNullOrWhiteSpace(f.NaturezaOperacao) ? "LOCAÇÃO" : f.NaturezaOperacao; _txtMedicao.Text = f.Medicao;
        _chSemPeriodo.Checked = !f.TemPeriodo; _dtPerIni.Enabled = _dtPerFim.Enabled = f.TemPeriodo;
        _dtPerIni.Value = LocUi.IsoParaData(f.PeriodoInicio); _dtPerFim.Value = LocUi.IsoParaData(f.PeriodoFim);
        _txtInfo.Text = f.InformacoesComplementares;

        _trab.MostrarTransporte = f.MostrarTransporte;
        _trab.TranspNome = f.TranspNome; _trab.TranspCnpj = f.TranspCnpj; _trab.TranspPlaca = f.TranspPlaca;
        _trab.TranspUf = f.TranspUf; _trab.TranspMunicipio = f.TranspMunicipio; _trab.FretePorConta = f.FretePorConta;
        _trab.VolQuantidade = f.VolQuantidade; _trab.VolEspecie = f.VolEspecie; _trab.VolPesoBruto = f.VolPesoBruto;
        _trab.TextoLegal = string.IsNullOrWhiteSpace(f.TextoLegal) ? "Demonstrativo de locação, conforme Lei 8.846 de 21/01/1994, artigo 1º parágrafo II. Operação não sujeita à emissão de Nota Fiscal de Serviços, vedada a cobrança do ISS." : f.TextoLegal;

        _grid.Rows.Clear();
        // Rows show the stored ValorTotal as-is. A row's total is recalculated only after one of
        // its cells is edited.
        foreach (var it in f.Itens) _grid.Rows.Add(it.Descricao, it.Unidade, Formatadores.Quantidade(it.Quantidade), it.ValorUnitario.ToString("0.00", Pt), it.ValorTotal.ToString("N2", Pt));
        AtualizarTotal();
    }

    private void AtualizarSituacaoLabel()
    {
        // Only the exact status "Emitida" shows green. Any other value is labelled Rascunho, while
        // _situacao keeps its real value.
        bool em = _situacao == "Emitida";
        _lblSituacao.Text = em ? "● Emitida" : "● Rascunho";
        _lblSituacao.ForeColor = em ? UiTheme.Verde : UiTheme.Laranja;
    }

    /// <summary>Monta o objeto <see cref="Fatura"/> a partir da tela (com validações).</summary>
    private Fatura? Montar()
    {
        // Validation checks only the displayed client name, not _clienteId. A prebuilt invoice
        // that has DestNome but no chosen client therefore passes.
        if (string.IsNullOrWhiteSpace(_txtCliente.Text))
        { MessageBox.Show(this, "Selecione o cliente (locatário).", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }

        // The issuing company id is taken from the combo box and later passed to ProximoNumero to
        // number a new invoice.
        int empId = LocUi.EmitenteId(_cboEmitente);
        var f = new Fatura
        {
            Id = _id, EmpresaId = empId, ClienteId = _clienteId, ContratoId = _contratoId, TituloId = _tituloId,
            Situacao = _situacao,
            DataEmissao = LocUi.DataParaIso(_dtEmissao.Value),
            Vencimento = _chSemVenc.Checked ? "" : LocUi.DataParaIso(_dtVenc.Value),
            NaturezaOperacao = string.IsNullOrWhiteSpace(_txtNatureza.Text) ? "LOCAÇÃO" : _txtNatureza.Text.Trim(),
            Obra = _txtObra.Text.Trim(), Medicao = _txtMedicao.Text.Trim(),
            PeriodoInicio = _chSemPeriodo.Checked ? "" : LocUi.DataParaIso(_dtPerIni.Value),
            PeriodoFim = _chSemPeriodo.Checked ? "" : LocUi.DataParaIso(_dtPerFim.Value),
            InformacoesComplementares = _txtInfo.Text.Trim(),
            DestNome = _dest.Nome, DestCpfCnpj = _dest.CpfCnpj, DestInscricaoEstadual = _dest.InscricaoEstadual,
            DestEndereco = _dest.Endereco, DestBairro = _dest.Bairro, DestMunicipio = _dest.Municipio,
            DestUf = _dest.Uf, DestCep = _dest.Cep, DestTelefone = _dest.Telefone,
            MostrarTransporte = _trab.MostrarTransporte, TranspNome = _trab.TranspNome, TranspCnpj = _trab.TranspCnpj,
            TranspPlaca = _trab.TranspPlaca, TranspUf = _trab.TranspUf, TranspMunicipio = _trab.TranspMunicipio,
            FretePorConta = _trab.FretePorConta, VolQuantidade = _trab.VolQuantidade, VolEspecie = _trab.VolEspecie, VolPesoBruto = _trab.VolPesoBruto,
            TextoLegal = string.IsNullOrWhiteSpace(_trab.TextoLegal) ? "Demonstrativo de locação, conforme Lei 8.846 de 21/01/1994, artigo 1º parágrafo II. Operação não sujeita à emissão de Nota Fiscal de Serviços, vedada a cobrança do ISS." : _trab.TextoLegal,
            Ano = _id == 0 ? DateTime.Today.Year : _ano,
            Sequencial = _sequencial, Numero = _numero,
        };

        // Only rows with a non-blank trimmed description become items. Blank rows are dropped
        // without warning, even if they have a quantity and price.
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            string desc = row.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            if (desc.Length == 0) continue;
            f.Itens.Add(new FaturaItem
            {
                Descricao = desc,
                Unidade = row.Cells["Unidade"].Value?.ToString()?.Trim() ?? "",
                Quantidade = EquipamentoEditView.Num(row.Cells["Quantidade"].Value?.ToString()),
                ValorUnitario = EquipamentoEditView.Num(row.Cells["ValorUnitario"].Value?.ToString()),
            });
        }
        // Fails when every row was dropped, so an invoice is never saved without items.
        if (f.Itens.Count == 0)
        { MessageBox.Show(this, "Adicione ao menos um item à fatura.", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }

        // Each product is rounded to cents before summing, so 3 × 0.333 counts as 1.00. The footer
        // label adds the unrounded 0.999 instead.
        f.ValorTotal = f.Itens.Sum(i => Math.Round(i.Quantidade * i.ValorUnitario, 2));
        // The amount in words is derived from the rounded total, so it matches ValorTotal.
        f.ValorPorExtenso = ValorPorExtenso.ComPrefixo(f.ValorTotal);
        return f;
    }

    private void Guardar(bool emitir)
    {
        var f = Montar(); if (f == null) return;

        // Asks for confirmation only when the invoice is not yet emitted. Answering No cancels the
        // whole save, including draft changes.
        if (emitir && f.Situacao != "Emitida")
        {
            if (MessageBox.Show(this, "Emitir esta fatura? Será gerado um Título a Receber em Contas a Receber (financeiro).",
                    "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            f.Situacao = "Emitida";
        }
        // A number is requested only for unsaved invoices, and only after validation and
        // confirmation have passed.
        if (_id == 0) { var (s, n) = _repo.ProximoNumero(f.EmpresaId, f.Ano); f.Sequencial = s; f.Numero = n; }

        // Keeping the returned id means later saves skip numbering. The other fields are synced so
        // the next Montar reuses the same number and year.
        _id = _repo.Salvar(f);
        f.Id = _id; _situacao = f.Situacao; _numero = f.Numero; _sequencial = f.Sequencial; _ano = f.Ano;

        // Runs on every save of an emitted invoice, including Ctrl+S. The title id is stored and
        // persisted only when it is positive and different from the current one.
        if (f.Situacao == "Emitida")
        {
            int titId = LocacaoFinanceiro.EmitirTitulo(f);
            if (titId > 0 && titId != f.TituloId) { f.TituloId = titId; _tituloId = titId; _repo.DefinirTitulo(_id, titId); }
        }

        AtualizarSituacaoLabel();
        _lblNumero.Text = f.Numero;
        if (emitir) MessageBox.Show(this, "Fatura emitida e lançada em Contas a Receber.", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Raised after the message box closes, so listeners run only once the user has dismissed
        // the confirmation.
        Salvo?.Invoke();
    }

    private void GerarPdf()
    {
        // Generating a PDF saves the invoice first, numbering it if new, so the document always
        // has a real number. Unlike Guardar, it does not raise Salvo.
        var f = Montar(); if (f == null) return;
        if (_id == 0) { var (s, n) = _repo.ProximoNumero(f.EmpresaId, f.Ano); f.Sequencial = s; f.Numero = n; }
        _id = _repo.Salvar(f);
        f.Id = _id; _numero = f.Numero; _sequencial = f.Sequencial; _ano = f.Ano;
        _lblNumero.Text = f.Numero;

        var empresas = QuaviVex.Core.Data.EmpresaRepositorio.Listar();
        // Falls back to the current company when the issuing company is not in the list.
        var empresa = empresas.FirstOrDefault(e => e.Id == f.EmpresaId) ?? QuaviVex.Core.Data.EmpresaRepositorio.Atual();
        try
        {
            // Slashes in the number are replaced because they would act as path separators. The
            // GUID keeps each file name unique in the temp folder.
            string caminho = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"FaturaLocacao_{f.Numero.Replace("/", "-")}_{Guid.NewGuid():N}.pdf");
            FaturaPdf.Salvar(f, empresa, caminho);
            // UseShellExecute opens the PDF with the system's default viewer. Any failure here or
            // in FaturaPdf.Salvar is shown as an error message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível gerar o PDF: " + ex.Message, "Locação", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Builds the right-aligned text columns used for quantity, unit price and total, with the
    /// given fill weight.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } };
}

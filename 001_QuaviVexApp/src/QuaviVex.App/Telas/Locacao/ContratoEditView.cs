/*
 * A WinForms control for creating, editing or cloning a rental contract and its grid of equipment
 * items. The constructor stacks docked panels for the header, the data fields, the item actions,
 * the grid and the footer. It then loads a blank form, an existing contract or a copy, depending
 * on id and clonar. The private fields hold state that no control shows: the id, client id,
 * recipient snapshot, number, sequence and year. Guardar builds a Contrato from that state and the
 * control values, asks the repository for a number only when the id is zero, saves, and raises
 * Salvo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Cadastro de contrato de locação, com itens (equipamentos).</summary>
public sealed class ContratoEditView : UserControl
{
    /// <summary>
    /// pt-BR uses a comma as the decimal separator and a dot for thousands, so 1234.5 formatted
    /// with "N2" shows as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Pt =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// One repository instance serves loading, numbering and saving.
    /// </summary>
    private readonly ContratoRepositorio _repo = new();
    /// <summary>
    /// Zero means the contract is not saved yet. Guardar uses this to decide whether to request a
    /// new number.
    /// </summary>
    private int _id;
    private int _clienteId;
    /// <summary>
    /// A snapshot of the recipient's data, copied into the Dest* fields on save. It is replaced
    /// only when a client is selected or a contract is loaded.
    /// </summary>
    private Destino _dest = new("", "", "", "", "", "", "", "", "");
    /// <summary>
    /// Number, sequence and year come from the loaded contract and are sent back unchanged on
    /// update.
    /// </summary>
    private string _numero = "";
    private int _sequencial;
    private int _ano;

    private readonly ComboBox _cboEmitente = LocUi.EmitenteCombo();
    private readonly Label _lblNumero = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Primaria };
    /// <summary>
    /// Made read-only in MontarDados, so its text changes only through client selection or loading.
    /// Guardar validates on this text.
    /// </summary>
    private readonly CaixaArredondada _txtCliente = new(somenteLeitura: false);
    private readonly CaixaArredondada _txtObra = new(somenteLeitura: false);
    private readonly ComboArredondado _cboCobranca = new();
    private readonly CaixaArredondada _txtDiaVenc = new(somenteLeitura: false);
    private readonly DateTimePicker _dtInicio = LocUi.Data(150);
    private readonly DateTimePicker _dtFim = LocUi.Data(150);
    private readonly CheckBox _chIndeterminado = UiTheme.Checkbox("Prazo indeterminado");
    private readonly ComboArredondado _cboStatus = new();
    private readonly CaixaArredondada _txtObs = new(multilinha: true);
    /// <summary>
    /// Cells hold display strings, which are parsed back to numbers whenever totals or items are
    /// built.
    /// </summary>
    private readonly DataGridView _grid = new();
    private readonly Label _lblTotal = new()
    {
        AutoSize = true, Font = new Font("Segoe UI Semibold", 13f, FontStyle.Bold), ForeColor = UiTheme.Texto,
    };

    /// <summary>
    /// Salvo fires only after a successful save. Cancelado fires when the Listagem button is
    /// clicked.
    /// </summary>
    public event Action? Salvo;
    public event Action? Cancelado;

    /// <summary>Guardar com Ctrl+S (atalho de guardar do sistema).</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // EndEdit commits the cell being typed so Guardar reads its value. Returning true consumes
        // the key.
        if (keyData == (Keys.Control | Keys.S)) { _grid.EndEdit(); Guardar(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public ContratoEditView(int? id, bool clonar = false)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 12, 24, 0) };
        var titulo = UiTheme.TituloTela(clonar ? "Contrato de Locação (cópia)" : "Contrato de Locação");
        titulo.Location = new Point(24, 14);
        topo.Controls.Add(titulo);

        var dados = new Panel { Dock = DockStyle.Top, Height = 300, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 2, 24, 2) };
        MontarDados(dados);

        var acoesItens = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 4, 24, 4) };
        var lblItens = new Label { Text = "Itens do contrato", AutoSize = true, Font = UiTheme.Negrito,
            ForeColor = UiTheme.Texto, Location = new Point(24, 18) };
        var bCatalogo = UiTheme.BotaoPrimario("Do catálogo"); bCatalogo.MinimumSize = new Size(0, 0); bCatalogo.Height = 32;
        var bAvulso = UiTheme.BotaoSecundario("+ Item avulso"); bAvulso.MinimumSize = new Size(0, 0); bAvulso.Height = 32;
        var bRemover = UiTheme.BotaoSecundario("Remover"); bRemover.MinimumSize = new Size(0, 0); bRemover.Height = 32;
        bCatalogo.Click += (_, _) => AdicionarDoCatalogo();
        bAvulso.Click += (_, _) => AdicionarAvulso();
        bRemover.Click += (_, _) => RemoverItem();
        acoesItens.Controls.Add(UiTheme.BarraDireita(bCatalogo, bAvulso, bRemover));
        acoesItens.Controls.Add(lblItens);

        var grid = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 0, 24, 4) };
        MontarGrade();
        grid.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotal.Location = new Point(24, 20);
        var bSalvar = UiTheme.BotaoPrimario("Salvar"); bSalvar.Click += (_, _) => Guardar();
        var bNovo = UiTheme.BotaoSecundario("Novo"); bNovo.Click += (_, _) => CarregarNovo();
        var bVoltar = UiTheme.BotaoSecundario("Listagem"); bVoltar.Click += (_, _) => Cancelado?.Invoke();
        rodape.Controls.Add(UiTheme.BarraDireita(bSalvar, bNovo, bVoltar));
        rodape.Controls.Add(_lblTotal);

        // In WinForms the control added last is docked first. Adding the footer last and the grid
        // first keeps the footer at the bottom, stacks top, data and actions downward, and lets
        // the grid fill what is left.
        Controls.Add(grid);
        Controls.Add(acoesItens);
        Controls.Add(dados);
        Controls.Add(topo);
        Controls.Add(rodape);

        // The pattern "is > 0" matches only a non-null positive id. A null, zero or negative id
        // opens a blank form.
        if (id is > 0) { if (clonar) CarregarClone(id.Value); else Carregar(id.Value); }
        else CarregarNovo();
    }

    // ------------------- layout -------------------
    private void MontarDados(Panel p)
    {
        // Campo puts the label at y and the control 18 pixels below it.
        Campo(p, "Emitente (locadora)", _cboEmitente, 24, 8, 360);
        var lblNum = UiTheme.RotuloCampo("Número do contrato"); lblNum.Location = new Point(404, 8);
        _lblNumero.Location = new Point(404, 30);
        p.Controls.Add(lblNum); p.Controls.Add(_lblNumero);

        // Carregar and CarregarClone select these exact strings, so changing them breaks matching
        // with stored statuses.
        var lblSit = UiTheme.RotuloCampo("Situação"); _cboStatus.Items.AddRange(new object[] { "Ativo", "Encerrado", "Cancelado" });
        lblSit.Location = new Point(760, 8); _cboStatus.SetBounds(760, 26, 180, 40);
        p.Controls.Add(lblSit); p.Controls.Add(_cboStatus);

        var lblCli = UiTheme.RotuloCampo("Cliente (locatário)"); lblCli.Location = new Point(24, 70);
        _txtCliente.SetBounds(24, 88, 640, 40); _txtCliente.Campo.ReadOnly = true;
        var bCli = UiTheme.BotaoSecundario("Selecionar cliente"); bCli.Height = 40; bCli.Top = 88;
        bCli.Left = 676; bCli.Width = 170; bCli.Click += (_, _) => EscolherCliente();
        p.Controls.Add(lblCli); p.Controls.Add(_txtCliente); p.Controls.Add(bCli);

        Campo(p, "Obra / local", _txtObra, 24, 146, 400);

        // AdicionarAvulso maps these values to an item unit, so the strings must stay as they are.
        _cboCobranca.Items.AddRange(new object[] { "MENSAL", "SEMANAL", "DIARIA" });
        _cboCobranca.Combo.SelectedIndexChanged += (_, _) => { };
        Campo(p, "Cobrança", _cboCobranca, 440, 146, 160);
        Campo(p, "Dia vencimento", _txtDiaVenc, 616, 146, 110);

        var lblIni = UiTheme.RotuloCampo("Início"); lblIni.Location = new Point(24, 218);
        _dtInicio.Location = new Point(24, 236);
        p.Controls.Add(lblIni); p.Controls.Add(_dtInicio);

        var lblFim = UiTheme.RotuloCampo("Fim previsto"); lblFim.Location = new Point(190, 218);
        _dtFim.Location = new Point(190, 236);
        p.Controls.Add(lblFim); p.Controls.Add(_dtFim);

        _chIndeterminado.Location = new Point(356, 238);
        // When indefinite is checked the end date is disabled, and Guardar then saves an empty end
        // date.
        _chIndeterminado.CheckedChanged += (_, _) => _dtFim.Enabled = !_chIndeterminado.Checked;
        p.Controls.Add(_chIndeterminado);

        var lblObs = UiTheme.RotuloCampo("Observações"); lblObs.Location = new Point(560, 218);
        _txtObs.SetBounds(560, 236, 380, 50);
        p.Controls.Add(lblObs); p.Controls.Add(_txtObs);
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
        // The hidden column stores the catalog equipment id, which is 0 for loose items. Column
        // names are used as keys by every cell lookup below.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EquipamentoId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 44 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unidade", HeaderText = "Unid.", FillWeight = 10 });
        _grid.Columns.Add(ColNum("Quantidade", "Quant.", 12));
        _grid.Columns.Add(ColNum("ValorUnitario", "Valor unit.", 16));
        // Read-only because RecalcularLinha fills it from quantity times unit price.
        var cTot = ColNum("ValorTotal", "Total", 18); cTot.ReadOnly = true;
        cTot.DefaultCellStyle.ForeColor = UiTheme.Sub;
        _grid.Columns.Add(cTot);
        // A row index of -1 (the header) is ignored. Otherwise the edited row and the footer total
        // are recomputed.
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex < 0) return; RecalcularLinha(e.RowIndex); AtualizarTotal(); };
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(l); host.Controls.Add(ctrl);
    }

    // ------------------- ações -------------------
    private void EscolherCliente()
    {
        // A null result means nothing was chosen, and the previous client is kept.
        var c = LocUi.SelecionarCliente(this);
        if (c == null) return;
        _clienteId = c.Id;
        _dest = Destino.De(c);
        _txtCliente.Text = _dest.Nome;
    }

    private void AdicionarDoCatalogo()
    {
        var eq = LocUi.SelecionarEquipamento(this);
        if (eq == null) return;
        // Values go in column order, with quantity starting at "1". A unit price of 12.5 shows as
        // "12,50", and the total is left blank for RecalcularLinha to fill.
        var i = _grid.Rows.Add(eq.Id, eq.Resumo, eq.Unidade, "1", eq.ValorUnitario.ToString("0.00", Pt), "");
        RecalcularLinha(i);
        AtualizarTotal();
    }

    private void AdicionarAvulso()
    {
        // DIARIA gives "DIÁRIA" and SEMANAL gives "SEMANA". MENSAL, or no selection, gives "MÊS".
        var unid = _cboCobranca.SelectedItem?.ToString() == "DIARIA" ? "DIÁRIA"
            : _cboCobranca.SelectedItem?.ToString() == "SEMANAL" ? "SEMANA" : "MÊS";
        // A loose item starts with equipment id 0 and an empty description. Rows still blank at
        // save time are dropped.
        var i = _grid.Rows.Add(0, "", unid, "1", "0,00", "");
        // Moving to the description cell opens it for typing straight away, because EditOnEnter is
        // set.
        _grid.CurrentCell = _grid.Rows[i].Cells["Descricao"];
        AtualizarTotal();
    }

    private void RemoverItem()
    {
        var row = _grid.CurrentRow;
        // The new-row check guards against the placeholder row. The total is refreshed in every
        // case.
        if (row != null && !row.IsNewRow) _grid.Rows.Remove(row);
        AtualizarTotal();
    }

    private void RecalcularLinha(int i)
    {
        var r = _grid.Rows[i];
        // If Num reads "2" and "150,00" as 2 and 150, the total cell shows "300,00".
        double q = EquipamentoEditView.Num(r.Cells["Quantidade"].Value?.ToString());
        double v = EquipamentoEditView.Num(r.Cells["ValorUnitario"].Value?.ToString());
        r.Cells["ValorTotal"].Value = (q * v).ToString("N2", Pt);
    }

    private void AtualizarTotal()
    {
        // The footer sums quantity times unit price from the raw cells rather than the total
        // column, so it is right even for rows whose total cell is still blank.
        double total = 0;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            double q = EquipamentoEditView.Num(r.Cells["Quantidade"].Value?.ToString());
            double v = EquipamentoEditView.Num(r.Cells["ValorUnitario"].Value?.ToString());
            total += q * v;
        }
        _lblTotal.Text = "Total por ciclo:  " + Formatadores.MoedaRs(total);
    }

    // ------------------- dados -------------------
    private void CarregarNovo()
    {
        // Resets the whole state to an unsaved contract for the current year.
        _id = 0; _clienteId = 0;
        _dest = new Destino("", "", "", "", "", "", "", "", "");
        _numero = ""; _sequencial = 0; _ano = DateTime.Today.Year;
        _lblNumero.Text = "(automático)";
        _txtCliente.Text = ""; _txtObra.Text = ""; _txtDiaVenc.Text = "";
        // Index 0 selects MENSAL and Ativo.
        _cboCobranca.SelectedIndex = 0; _cboStatus.SelectedIndex = 0;
        _dtInicio.Value = DateTime.Today; _dtFim.Value = DateTime.Today;
        _dtFim.Enabled = true; _chIndeterminado.Checked = false;
        _txtObs.Text = ""; _grid.Rows.Clear();
        AtualizarTotal();
    }

    private void Carregar(int id)
    {
        var c = _repo.ObterPorId(id);
        // An id that is not found falls back to a blank form.
        if (c == null) { CarregarNovo(); return; }
        _id = c.Id; _clienteId = c.ClienteId;
        _dest = new Destino(c.DestNome, c.DestCpfCnpj, c.DestInscricaoEstadual, c.DestEndereco,
            c.DestBairro, c.DestMunicipio, c.DestUf, c.DestCep, c.DestTelefone);
        // A stored year of 0 is replaced by the current year.
        _numero = c.Numero; _sequencial = c.Sequencial; _ano = c.Ano == 0 ? DateTime.Today.Year : c.Ano;
        _lblNumero.Text = string.IsNullOrWhiteSpace(c.Numero) ? "(automático)" : c.Numero;
        LocUi.SelecionarEmitente(_cboEmitente, c.EmpresaId);

        _txtCliente.Text = c.DestNome; _txtObra.Text = c.Obra;
        _txtDiaVenc.Text = c.DiaVencimento > 0 ? c.DiaVencimento.ToString() : "";
        // A stored value that is not among the options leaves the index at -1, so the first option
        // is used instead.
        _cboCobranca.SelectedItem = c.TipoCobranca; if (_cboCobranca.SelectedIndex < 0) _cboCobranca.SelectedIndex = 0;
        _cboStatus.SelectedItem = c.Status; if (_cboStatus.SelectedIndex < 0) _cboStatus.SelectedIndex = 0;
        _dtInicio.Value = LocUi.IsoParaData(c.DataInicio);
        _chIndeterminado.Checked = string.IsNullOrWhiteSpace(c.DataFimPrevista);
        // Set explicitly because CheckedChanged does not fire when the checked state stays the
        // same.
        _dtFim.Enabled = !_chIndeterminado.Checked;
        _dtFim.Value = LocUi.IsoParaData(c.DataFimPrevista);
        _txtObs.Text = c.Observacoes;

        _grid.Rows.Clear();
        // Stored totals are shown as they are and are recomputed only when a row is edited.
        foreach (var it in c.Itens)
            _grid.Rows.Add(it.EquipamentoId, it.Descricao, it.Unidade, Formatadores.Quantidade(it.Quantidade),
                it.ValorUnitario.ToString("0.00", Pt), it.ValorTotal.ToString("N2", Pt));
        AtualizarTotal();
    }

    /// <summary>Copia um contrato existente como base de um novo (sem id/número; data = hoje, situação Ativo).</summary>
    private void CarregarClone(int id)
    {
        // Carregar fills everything, then the identity is cleared so Guardar treats the copy as
        // new and gives it its own number.
        Carregar(id);
        _id = 0; _numero = ""; _sequencial = 0; _ano = DateTime.Today.Year;
        _lblNumero.Text = "(novo — cópia)";
        _cboStatus.SelectedItem = "Ativo"; if (_cboStatus.SelectedIndex < 0) _cboStatus.SelectedIndex = 0;
        _dtInicio.Value = DateTime.Today;
        // The end date is reset only when the contract is not indefinite.
        if (_dtFim.Enabled) _dtFim.Value = DateTime.Today;
    }

    private void Guardar()
    {
        if (string.IsNullOrWhiteSpace(_txtCliente.Text))
        {
            MessageBox.Show(this, "Selecione o cliente (locatário).", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // This only catches an empty grid. Rows with blank descriptions are filtered further down.
        if (_grid.Rows.Count == 0)
        {
            MessageBox.Show(this, "Adicione ao menos um item ao contrato.", "Locação",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        int empresaId = LocUi.EmitenteId(_cboEmitente);
        var c = new Contrato
        {
            Id = _id, EmpresaId = empresaId, ClienteId = _clienteId,
            DestNome = _dest.Nome, DestCpfCnpj = _dest.CpfCnpj,
            DestInscricaoEstadual = _dest.InscricaoEstadual, DestEndereco = _dest.Endereco,
            DestBairro = _dest.Bairro, DestMunicipio = _dest.Municipio, DestUf = _dest.Uf,
            DestCep = _dest.Cep, DestTelefone = _dest.Telefone,
            Obra = _txtObra.Text.Trim(),
            TipoCobranca = _cboCobranca.SelectedItem?.ToString() ?? "MENSAL",
            DiaVencimento = int.TryParse(_txtDiaVenc.Text.Trim(), out var dv) ? dv : 0,
            DataInicio = LocUi.DataParaIso(_dtInicio.Value),
            DataFimPrevista = _chIndeterminado.Checked ? "" : LocUi.DataParaIso(_dtFim.Value),
            Status = _cboStatus.SelectedItem?.ToString() ?? "Ativo",
            Observacoes = _txtObs.Text.Trim()
        };
        // A new contract gets its sequence and number from the repository for the chosen issuer
        // and the current year, only at save time. An existing one keeps its stored values.
        if (_id == 0)
        {
            c.Ano = DateTime.Today.Year;
            var (seq, num) = _repo.ProximoNumero(empresaId, c.Ano);
            c.Sequencial = seq; c.Numero = num;
        }
        else
        {
            c.Ano = _ano; c.Sequencial = _sequencial; c.Numero = _numero;
        }
        // Rows without a description are skipped. The item total is not copied from the grid.
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            string desc = r.Cells["Descricao"].Value?.ToString()?.Trim() ?? "";
            if (desc.Length == 0) continue;
            c.Itens.Add(new ContratoItem
            {
                EquipamentoId = int.TryParse(r.Cells["EquipamentoId"].Value?.ToString(), out var eid) ? eid : 0,
                Descricao = desc,
                Unidade = r.Cells["Unidade"].Value?.ToString()?.Trim() ?? "",
                Quantidade = EquipamentoEditView.Num(r.Cells["Quantidade"].Value?.ToString()),
                ValorUnitario = EquipamentoEditView.Num(r.Cells["ValorUnitario"].Value?.ToString())
            });
        }
        // Reached when every row had a blank description.
        if (c.Itens.Count == 0)
        {
            MessageBox.Show(this, "Informe a descrição dos itens.", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Keeping the returned id means a second save, including one by Ctrl+S, takes the update
        // branch instead of requesting a new number.
        _id = _repo.Salvar(c);
        Salvo?.Invoke();
    }

    /// <summary>
    /// Builds a numeric text column, right-aligned, with the given fill weight.
    /// </summary>
    private static DataGridViewTextBoxColumn ColNum(string nome, string titulo, int peso)
    {
        var col = new DataGridViewTextBoxColumn { Name = nome, HeaderText = titulo, FillWeight = peso };
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return col;
    }
}

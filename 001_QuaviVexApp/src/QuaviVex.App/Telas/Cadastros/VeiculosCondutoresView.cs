/*
 * Shows vehicles and drivers as two grids, switched by two pill-shaped tab buttons, each grid with
 * a footer of New, Edit and Delete buttons. Editing checks permission through PermUi, loads the
 * record or starts an empty one, and opens a modal dialog that copies the fields into the same
 * object only when validation passes. On OK the record goes to its repository, and the returned id
 * keys the photo saved in FotoCadastroRepositorio; then the grid is rebuilt. Deleting reads the
 * hidden Id cell of the current row, checks permission, asks for confirmation, deletes and
 * reloads. The static helpers So, Cod and IntOu turn dialog text into digits, codes and integers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Cadastros;

/// <summary>Veículos / Condutores (tabelas arredondadas, abas-pílula).</summary>
public sealed class VeiculosCondutoresView : UserControl
{
    /// <summary>
    /// Each grid sits in its padded panel, and that panel sits in a wrapper together with its
    /// footer; Mostrar only toggles the wrappers.
    /// </summary>
    private readonly DataGridView _grdVeic = new(), _grdCond = new();
    private readonly Panel _pnlVeic = new(), _pnlCond = new();
    /// <summary>
    /// The tab buttons are created in the constructor and repainted by EstiloTab whenever the
    /// active tab changes.
    /// </summary>
    private readonly BotaoArredondado _tabVeic, _tabCond;
    private readonly Panel _wrapVeic, _wrapCond;

    public VeiculosCondutoresView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        _pnlVeic.Dock = DockStyle.Fill; _pnlVeic.BackColor = UiTheme.Fundo; _pnlVeic.Padding = new Padding(24, 4, 24, 4);
        _pnlCond.Dock = DockStyle.Fill; _pnlCond.BackColor = UiTheme.Fundo; _pnlCond.Padding = new Padding(24, 4, 24, 4);

        var titulo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        titulo.Controls.Add(UiTheme.CabecalhoTitulo("transportadoras", "🚚", "Veículos e Condutores"));

        // abas-pílula
        var abas = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        _tabVeic = TabPill("Veículos");
        _tabCond = TabPill("Condutores");
        // The tabs panel does no layout of its own, so positions are set by hand; the second tab
        // starts 8 px after the first one's right edge, which depends on the width TabPill
        // measured.
        _tabVeic.Left = 24; _tabCond.Left = _tabVeic.Right + 8;
        _tabVeic.Click += (_, _) => Mostrar(0);
        _tabCond.Click += (_, _) => Mostrar(1);
        abas.Controls.AddRange(new Control[] { _tabVeic, _tabCond });

        // aba 1 — veículos: BARRA DE BOTÕES no RODAPÉ (à direita), como nos demais cadastros
        var barraV = Rodape(out var nV, out var eV, out var xV);
        nV.Click += (_, _) => EditarVeiculo(null);
        // When the grid has no current row the click does nothing; otherwise the hidden Id cell
        // picks the record to edit.
        eV.Click += (_, _) =>
        { var id0 = _grdVeic.CurrentRow?.Cells["Id"].Value; if (id0 != null) EditarVeiculo(Convert.ToInt32(id0)); };
        xV.Click += (_, _) => ExcluirVeiculo();
        UiTheme.EstilizarGrade(_grdVeic);
        _grdVeic.Dock = DockStyle.Fill;
        _grdVeic.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden column must be named "Id" because every edit and delete handler reads
        // Cells["Id"].
        _grdVeic.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        // FillWeight values are relative shares of the width; the vehicle weights
        // 12+7+12+12+16+14+27 add up to 100.
        _grdVeic.Columns.Add(ColV("Placa", "Placa", 12));
        _grdVeic.Columns.Add(ColV("Uf", "UF", 7));
        _grdVeic.Columns.Add(ColV("Tara", "Tara (kg)", 12));
        _grdVeic.Columns.Add(ColV("Cap", "Cap. (kg)", 12));
        _grdVeic.Columns.Add(ColV("Rodado", "Rodado", 16));
        _grdVeic.Columns.Add(ColV("Rntrc", "RNTRC", 14));
        _grdVeic.Columns.Add(ColV("Descricao", "Descrição", 27));
        // RowIndex is -1 for a header double-click, so only data rows open the editor.
        _grdVeic.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0) { var id = _grdVeic.CurrentRow?.Cells["Id"].Value; if (id != null) EditarVeiculo(Convert.ToInt32(id)); } };
        _pnlVeic.Controls.Add(_grdVeic);

        // aba 2 — condutores: BARRA DE BOTÕES no RODAPÉ (à direita)
        var barraC = Rodape(out var nC, out var eC, out var xC);
        nC.Click += (_, _) => EditarCondutor(null);
        eC.Click += (_, _) =>
        { var id0 = _grdCond.CurrentRow?.Cells["Id"].Value; if (id0 != null) EditarCondutor(Convert.ToInt32(id0)); };
        xC.Click += (_, _) => ExcluirCondutor();
        UiTheme.EstilizarGrade(_grdCond);
        _grdCond.Dock = DockStyle.Fill;
        _grdCond.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grdCond.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        // Driver weights 50+25+25 also add up to 100, so the name takes half the width.
        _grdCond.Columns.Add(ColV("Nome", "Nome", 50));
        _grdCond.Columns.Add(ColV("Cpf", "CPF", 25));
        _grdCond.Columns.Add(ColV("Telefone", "Telefone", 25));
        _grdCond.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0) { var id = _grdCond.CurrentRow?.Cells["Id"].Value; if (id != null) EditarCondutor(Convert.ToInt32(id)); } };
        _pnlCond.Controls.Add(_grdCond);

        // wrappers de cada aba: tabela (Fill) + barra no rodapé (como os outros cadastros)
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // Docking handles the control added last first, so the footer claims the bottom strip and
        // the grid panel fills what remains.
        _wrapVeic = new Panel { Dock = DockStyle.Fill };
        _wrapVeic.Controls.Add(_pnlVeic);
        _wrapVeic.Controls.Add(barraV);
        // The driver wrapper starts hidden; Mostrar(0) below sets the same state and styles the
        // tabs.
        _wrapCond = new Panel { Dock = DockStyle.Fill, Visible = false };
        _wrapCond.Controls.Add(_pnlCond);
        _wrapCond.Controls.Add(barraC);
        corpo.Controls.Add(_wrapVeic); corpo.Controls.Add(_wrapCond);

        // Added in reverse order because the last-added control docks first: title on top, tabs
        // below it, body filling the rest.
        Controls.Add(corpo);
        Controls.Add(abas);
        Controls.Add(titulo);

        // Both grids load during construction, so each repository is queried as soon as the view
        // is created.
        Mostrar(0);
        RecarregarVeic();
        RecarregarCond();
    }

    private void Mostrar(int idx)
    {
        // Only 0 and 1 are meaningful; any other index hides both wrappers and leaves both tabs
        // inactive.
        _wrapVeic.Visible = idx == 0; _wrapCond.Visible = idx == 1;
        EstiloTab(_tabVeic, idx == 0); EstiloTab(_tabCond, idx == 1);
        // o wrapper visível fica por cima
        if (idx == 0) _wrapVeic.BringToFront(); else _wrapCond.BringToFront();
    }

    /// <summary>
    /// Rebuilds the vehicle grid from scratch, so the current selection is lost after each save or
    /// delete.
    /// </summary>
    private void RecarregarVeic()
    {
        _grdVeic.Rows.Clear();
        foreach (var v in VeiculoRepositorio.Listar())
            _grdVeic.Rows.Add(v.Id, v.Placa, v.Uf, v.Tara, v.CapacidadeKg,
                Veiculo.RodadoOpcoes.GetValueOrDefault(v.TipoRodado, v.TipoRodado), v.Rntrc, v.Descricao);
    }

    private void RecarregarCond()
    {
        _grdCond.Rows.Clear();
        foreach (var m in MotoristaRepositorio.Listar())
            _grdCond.Rows.Add(m.Id, m.Nome, Formatadores.CpfCnpj(m.Cpf), m.Telefone);
    }

    private void EditarVeiculo(int? id)
    {
        // The flag tells the permission check whether this is an insert (id null) or an update;
        // when the check returns false nothing opens.
        if (!PermUi.PodeSalvar(this, "Configurações", id == null)) return;
        // When Obter finds nothing, an empty Veiculo with Id 0 is used, so the dialog titles
        // itself as a new vehicle.
        var v = id == null ? new Veiculo() : VeiculoRepositorio.Obter(id.Value) ?? new Veiculo();
        using var dlg = new VeiculoDialog(v);
        // Cancel leaves the object unsaved and nothing reaches the repository or the photo store.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The id returned by Salvar keys the photo, which is how a newly inserted vehicle gets its
        // photo linked.
        var novoId = VeiculoRepositorio.Salvar(dlg.Veiculo);
        // The type key "Veiculo" must match the key VeiculoDialog uses to read the photo back.
        FotoCadastroRepositorio.Salvar("Veiculo", novoId, dlg.FotoBase64);
        RecarregarVeic();
    }

    private void ExcluirVeiculo()
    {
        // The value is null when the grid is empty or has no current row, and then nothing
        // happens.
        var id = _grdVeic.CurrentRow?.Cells["Id"].Value;
        if (id == null) return;
        // Permission is checked before confirmation, so a user without rights never sees the
        // question.
        if (!PermUi.PodeExcluir(this, "Configurações")) return;
        if (MessageBox.Show(this, "Excluir este veículo?", "Veículos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        VeiculoRepositorio.Excluir(Convert.ToInt32(id)); RecarregarVeic();
    }

    private void EditarCondutor(int? id)
    {
        if (!PermUi.PodeSalvar(this, "Configurações", id == null)) return;
        var m = id == null ? new Motorista() : MotoristaRepositorio.Obter(id.Value) ?? new Motorista();
        using var dlg = new MotoristaDialog(m);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        var novoId = MotoristaRepositorio.Salvar(dlg.Motorista);
        // Photos of drivers are keyed "Condutor", matching the read in MotoristaDialog.
        FotoCadastroRepositorio.Salvar("Condutor", novoId, dlg.FotoBase64);
        RecarregarCond();
    }

    private void ExcluirCondutor()
    {
        var id = _grdCond.CurrentRow?.Cells["Id"].Value;
        if (id == null) return;
        if (!PermUi.PodeExcluir(this, "Configurações")) return;
        if (MessageBox.Show(this, "Excluir este condutor?", "Condutores", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        MotoristaRepositorio.Excluir(Convert.ToInt32(id)); RecarregarCond();
    }

    // ================= helpers de UI =================

    /// <summary>Rodapé de botões (à direita), no padrão dos outros cadastros.</summary>
    private static Panel Rodape(out Button novo, out Button editar, out Button excluir)
    {
        // White footer 62 px high; the 1 px panel docked on top draws the separator line.
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        // The buttons go back through out parameters so the caller can attach handlers specific to
        // each tab.
        novo = UiTheme.BotaoPrimario("+ Novo");
        editar = UiTheme.BotaoSecundario("Editar");
        excluir = UiTheme.BotaoSecundario("Excluir");
        barra.Controls.Add(UiTheme.BarraDireita(novo, editar, excluir));
        return barra;
    }

    /// <summary>
    /// n is the column Name used as a key, t the header text, w the fill weight; every such column
    /// is read-only.
    /// </summary>
    private static DataGridViewTextBoxColumn ColV(string n, string t, int w) => new()
    { Name = n, HeaderText = t, FillWeight = w, ReadOnly = true };

    /// <summary>Pílula de aba (Veículos / Condutores).</summary>
    private static BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 34, AutoSize = false, Font = new Font("Segoe UI Semibold", 9.5F),
            Cursor = Cursors.Hand, BackColor = Color.White, ForeColor = UiTheme.Sub,
            CorBorda = UiTheme.Borda, Top = 6, Padding = new Padding(16, 0, 16, 0),
        };
        // Width is the measured text plus 34 px, covering the 16 px left and right padding with 2
        // px to spare.
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        // Active tab: primary fill, white text and primary border; inactive: white fill, secondary
        // text, normal border.
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        // Invalidate forces a repaint so the new colours appear at once.
        b.Invalidate();
    }

    /// <summary>
    /// Keeps only digit characters: "123.456.789-09" becomes "12345678909", and null becomes "".
    /// </summary>
    private static string So(string? s) => new(((s ?? "")).Where(char.IsDigit).ToArray());
    /// <summary>
    /// Returns the text before the first space, so an item "07 Example" yields "07" and null or ""
    /// yields "".
    /// </summary>
    private static string Cod(string? o) => (o ?? "").Split(' ').FirstOrDefault() ?? "01";
    /// <summary>
    /// Parses only the digits: "1.500 kg" gives 1500, "-5" gives 5, and empty text or a digit run
    /// too long for int gives 0.
    /// </summary>
    private static int IntOu(string? s) => int.TryParse(So(s), out var n) ? n : 0;

    private static Label Rotulo(Panel host, string texto, int x, int y)
    {
        var l = new Label
        {
            Text = texto, AutoSize = true, Font = UiTheme.RotuloCampoFonte,
            ForeColor = UiTheme.Sub, Location = new Point(x, y),
        };
        host.Controls.Add(l); return l;
    }
    /// <summary>
    /// The label goes 24 px right of x at y and the control 22 px below it with height 40, which is
    /// why the dialogs step rows by 80.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control c, int x, int y, int w)
    {
        Rotulo(host, rotulo, x + 24, y); c.SetBounds(x + 24, y + 22, w, 40); host.Controls.Add(c);
    }

    // ---------------------- Editor de veículo -------------------
    private sealed class VeiculoDialog : Form
    {
        /// <summary>
        /// The same instance that was passed in; Salvar writes into it, and the caller then hands
        /// it to the repository.
        /// </summary>
        public Veiculo Veiculo { get; }
        /// <summary>
        /// Read after the dialog closes so the caller can store whatever photo the user picked.
        /// </summary>
        public string FotoBase64 => _foto.Base64;
        private readonly CaixaArredondada _placa = new(), _renavam = new(), _tara = new(), _cap = new(), _rntrc = new(), _desc = new();
        private readonly ComboArredondado _uf = new(), _rodado = new(), _carroceria = new();
        private readonly FotoCadastroBox _foto = new("Foto do veículo", "transportadoras", "🚚");

        public VeiculoDialog(Veiculo v)
        {
            // Id 0 marks a new vehicle and picks the title, which the header label below also
            // shows.
            Veiculo = v; Text = v.Id == 0 ? "Novo Veículo" : "Editar Veículo";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Font = UiTheme.Base; StartPosition = FormStartPosition.CenterParent; BackColor = UiTheme.Fundo;
            ClientSize = new Size(880, 410);
            // If loading the icon throws, the dialog simply opens without one.
            try { Icon = UiTheme.IconeApp(); } catch { }

            var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Primaria, Padding = new Padding(24, 0, 0, 0) };
            topo.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12.5F), TextAlign = ContentAlignment.MiddleLeft });
            var barra = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var ok = UiTheme.BotaoPrimario("Salvar"); ok.Width = 140;
            var no = UiTheme.BotaoSecundario("Cancelar"); no.Width = 120;
            ok.Click += (_, _) => Salvar();
            no.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(ok, no));

            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 8) };
            // An empty first item lets UF stay blank; a vehicle with Uf "" selects it on load.
            _uf.Items.Add(""); _uf.Items.AddRange(Constantes.Ufs);
            // The combos hold display texts, and Cod recovers the code from the first word; the
            // round trip only works if each text starts with its key followed by a space.
            _rodado.Items.AddRange(Veiculo.RodadoOpcoes.Values.ToArray());
            _carroceria.Items.AddRange(Veiculo.CarroceriaOpcoes.Values.ToArray());
            // Three rows of fields at y 8, 88 and 168; the photo box sits at x 698, right of the
            // widest row.
            int yy = 8;
            Campo(p, "Placa", _placa, 0, yy, 150);
            Campo(p, "UF", _uf, 164, yy, 96);
            Campo(p, "Descrição / Apelido", _desc, 274, yy, 378);
            yy += 80;
            Campo(p, "Tara (kg)", _tara, 0, yy, 150);
            Campo(p, "Cap. (kg)", _cap, 164, yy, 150);
            Campo(p, "Renavam", _renavam, 328, yy, 160);
            Campo(p, "RNTRC", _rntrc, 502, yy, 150);
            yy += 80;
            Campo(p, "Tipo de Rodado", _rodado, 0, yy, 314);
            Campo(p, "Tipo de Carroceria", _carroceria, 328, yy, 324);
            _foto.Location = new Point(698, 16); p.Controls.Add(_foto);
            // Only a saved vehicle (Id above 0) has a photo to load.
            _foto.Base64 = v.Id > 0 ? FotoCadastroRepositorio.Obter("Veiculo", v.Id) : "";

            _placa.Text = v.Placa; _uf.SelectedItem = v.Uf; _desc.Text = v.Descricao;
            _tara.Text = v.Tara.ToString(); _cap.Text = v.CapacidadeKg.ToString();
            _renavam.Text = v.Renavam; _rntrc.Text = v.Rntrc;
            // An unknown code gives null, nothing is selected, and the check below falls back to
            // the first item.
            _rodado.SelectedItem = Veiculo.RodadoOpcoes.GetValueOrDefault(v.TipoRodado);
            if (_rodado.SelectedIndex < 0) _rodado.SelectedIndex = 0;
            _carroceria.SelectedItem = Veiculo.CarroceriaOpcoes.GetValueOrDefault(v.TipoCarroceria);
            if (_carroceria.SelectedIndex < 0) _carroceria.SelectedIndex = 0;

            Controls.Add(p); Controls.Add(barra); Controls.Add(topo);
            AcceptButton = ok; CancelButton = no;
            UiTheme.Blindar(this);
        }
        private void Salvar()
        {
            // The plate is the only required field; the dialog stays open after the warning.
            if (string.IsNullOrWhiteSpace(_placa.Text)) { MessageBox.Show(this, "Informe a placa.", "Veículo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The plate is trimmed and upper-cased before it is stored.
            Veiculo.Placa = _placa.Text.Trim().ToUpperInvariant();
            Veiculo.Uf = _uf.SelectedItem?.ToString() ?? "";
            Veiculo.Descricao = _desc.Text.Trim();
            Veiculo.Tara = IntOu(_tara.Text); Veiculo.CapacidadeKg = IntOu(_cap.Text);
            // Renavam keeps digits only, while RNTRC is just trimmed.
            Veiculo.Renavam = So(_renavam.Text); Veiculo.Rntrc = _rntrc.Text.Trim();
            Veiculo.TipoRodado = Cod(_rodado.SelectedItem?.ToString());
            Veiculo.TipoCarroceria = Cod(_carroceria.SelectedItem?.ToString());
            // Setting DialogResult to OK makes ShowDialog in EditarVeiculo return OK, which
            // triggers the save.
            DialogResult = DialogResult.OK; Close();
        }
    }

    // ---------------------- Editor de condutor ------------------
    private sealed class MotoristaDialog : Form
    {
        public Motorista Motorista { get; }
        public string FotoBase64 => _foto.Base64;
        private readonly CaixaArredondada _nome = new(), _cpf = new(), _tel = new();
        private readonly FotoCadastroBox _foto = new("Foto do condutor", "usuario", "👤");

        public MotoristaDialog(Motorista m)
        {
            // Same pattern as VeiculoDialog: Id 0 means a new driver.
            Motorista = m; Text = m.Id == 0 ? "Novo Condutor" : "Editar Condutor";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            Font = UiTheme.Base; StartPosition = FormStartPosition.CenterParent; BackColor = UiTheme.Fundo;
            ClientSize = new Size(720, 320);
            try { Icon = UiTheme.IconeApp(); } catch { }

            var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Primaria, Padding = new Padding(24, 0, 0, 0) };
            topo.Controls.Add(new Label { Text = Text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 12.5F), TextAlign = ContentAlignment.MiddleLeft });
            var barra = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
            barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var ok = UiTheme.BotaoPrimario("Salvar"); ok.Width = 140;
            var no = UiTheme.BotaoSecundario("Cancelar"); no.Width = 120;
            ok.Click += (_, _) => Salvar();
            no.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(ok, no));

            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 8) };
            int yy = 8;
            Campo(p, "Nome do Condutor", _nome, 0, yy, 492);
            yy += 80;
            Campo(p, "CPF", _cpf, 0, yy, 230);
            Campo(p, "Telefone", _tel, 246, yy, 246);
            // The CPF appears as stored, digits only, without the formatting the grid uses.
            _nome.Text = m.Nome; _cpf.Text = m.Cpf; _tel.Text = m.Telefone;
            _foto.Location = new Point(540, 12); p.Controls.Add(_foto);
            // The photo is loaded only for an existing driver, under the same "Condutor" key that
            // EditarCondutor writes.
            _foto.Base64 = m.Id > 0 ? FotoCadastroRepositorio.Obter("Condutor", m.Id) : "";
            Controls.Add(p); Controls.Add(barra); Controls.Add(topo);
            AcceptButton = ok; CancelButton = no;
            UiTheme.Blindar(this);
        }
        private void Salvar()
        {
            // The name must be non-blank and the CPF must have exactly 11 digits after stripping,
            // so "123.456.789-09" passes; the check digits are not verified.
            if (string.IsNullOrWhiteSpace(_nome.Text) || So(_cpf.Text).Length != 11)
            { MessageBox.Show(this, "Informe o nome e o CPF (11 dígitos).", "Condutor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The CPF is stored digits-only; the phone is only trimmed.
            Motorista.Nome = _nome.Text.Trim(); Motorista.Cpf = So(_cpf.Text); Motorista.Telefone = _tel.Text.Trim();
            DialogResult = DialogResult.OK; Close();
        }
    }
}

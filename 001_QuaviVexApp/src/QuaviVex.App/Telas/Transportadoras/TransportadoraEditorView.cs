/*
 * Edits one carrier record on two tabs: a main-data form and a vehicles grid. The constructor
 * builds every control, then loads an existing record by id or opens a blank form. When focus
 * leaves the document field holding 14 digits, a CNPJ lookup fills the name and address fields.
 * Saving writes the record, then its photo and its vehicle list, all keyed by the id that the
 * first write returns, and then raises Salvo. _id tells a new record (0) from a stored one.
 * _ultimoCnpjConsultado stops the same document from being looked up twice.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Transportadoras;

/// <summary>Cadastro simplificado de transportadoras (Principal + Veículos).</summary>
public sealed class TransportadoraEditView : UserControl
{
    /// <summary>
    /// Zero means the record is not stored yet; Guardar replaces it with the id returned by the
    /// repository, so later saves on this screen update the same record.
    /// </summary>
    private int _id;
    private readonly RadioButton _rbF, _rbJ, _rbE;
    private readonly CheckBox _chAtivo;
    private readonly Label _lblDoc, _lblRg;
    private readonly CaixaArredondada _txtDoc, _txtNome, _txtFantasia, _txtRg, _txtIe, _txtContato;
    private readonly CaixaArredondada _txtTel, _txtCel, _txtEmail, _txtCep, _txtLogr, _txtNum;
    private readonly CaixaArredondada _txtBairro, _txtCompl, _txtMunic, _txtObs;
    private readonly ComboArredondado _cboUf;
    private readonly FotoCadastroBox _foto;
    /// <summary>
    /// Holds the digits-only document that was last looked up or loaded; reset to empty for a blank
    /// form.
    /// </summary>
    private string _ultimoCnpjConsultado = "";
    private readonly DataGridView _grdVeic;
    private readonly Panel _pnlPrincipal, _pnlVeiculos;
    private readonly BotaoArredondado _tabPrincipal, _tabVeiculos;

    /// <summary>
    /// Raised after a save or a delete so the host can react; Cancelado is raised by Listagem and
    /// by Excluir on a record that was never saved.
    /// </summary>
    public event Action? Salvo;
    public event Action? Cancelado;

    // Ctrl+S salva o registro sem sair da tela
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // EndEdit commits the grid cell being edited so its typed value is included in the save;
        // returning true keeps the key from reaching the focused control.
        if (keyData == (Keys.Control | Keys.S)) { _grdVeic.EndEdit(); Guardar(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// A null, zero or negative id opens a blank form.
    /// </summary>
    public TransportadoraEditView(int? transportadoraId)
    {
        _rbF = Radio("Física");
        _rbJ = Radio("Jurídica");
        _rbE = Radio("Estrangeiro");
        _chAtivo = UiTheme.Checkbox("Ativo");
        _lblDoc = UiTheme.RotuloCampo("CNPJ");
        _foto = new FotoCadastroBox("Foto / logo", "transportadoras", "🚚");
        _lblRg = UiTheme.RotuloCampo("RG - Registro Geral");

        _txtDoc = new CaixaArredondada();
        _txtNome = new CaixaArredondada();
        _txtFantasia = new CaixaArredondada();
        _txtRg = new CaixaArredondada();
        _txtIe = new CaixaArredondada();
        _txtContato = new CaixaArredondada();
        _txtTel = new CaixaArredondada();
        _txtCel = new CaixaArredondada();
        _txtEmail = new CaixaArredondada();
        _txtCep = new CaixaArredondada();
        _txtLogr = new CaixaArredondada();
        _txtNum = new CaixaArredondada();
        _txtBairro = new CaixaArredondada();
        _txtCompl = new CaixaArredondada();
        _cboUf = new ComboArredondado();
        _txtMunic = new CaixaArredondada();
        _txtObs = new CaixaArredondada(multiline: true);

        _grdVeic = new DataGridView();

        // Both panels fill the same middle area; MostrarAba decides which one is visible and on
        // top.
        _pnlPrincipal = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
        _pnlVeiculos = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24) };

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var head = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("transportadoras", "🚚", "Cadastro de Transportadora"));

        // Abas como pills: Principal e Veículos
        var tabs = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        _tabPrincipal = TabPill("Principal");
        _tabVeiculos = TabPill("Veículos");
        _tabPrincipal.Left = 24;
        // Width is fixed inside TabPill, so Right is already known here and the second pill starts
        // 8 pixels after the first.
        _tabVeiculos.Left = _tabPrincipal.Right + 8;
        _tabPrincipal.Click += (_, _) => MostrarAba(0);
        _tabVeiculos.Click += (_, _) => MostrarAba(1);
        tabs.Controls.AddRange(new Control[] { _tabPrincipal, _tabVeiculos });

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnLista = UiTheme.BotaoSecundario("Listagem");
        btnSalvar.Click += (_, _) => Guardar();
        btnLista.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        rodape.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnExcluir, btnNovo, btnLista));

        var miolo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        miolo.Controls.Add(_pnlPrincipal);
        miolo.Controls.Add(_pnlVeiculos);

        // These must run before Carregar or CarregarNovo, because they fill the UF combo items
        // that SelectedIndex = 0 depends on.
        MontarPrincipal();
        MontarVeiculos();

        // The Fill panel is added first so it is docked last; the header, tab bar and footer claim
        // their edges first, and the middle panel takes the space that remains.
        Controls.Add(miolo);
        Controls.Add(tabs);
        Controls.Add(head);
        Controls.Add(rodape);

        foreach (var r in new[] { _rbF, _rbJ, _rbE })
        {
            // CheckedChanged fires on the radio being unchecked as well as on the one being
            // checked, so the label is refreshed more than once per change; the result is the
            // same.
            r.CheckedChanged += (_, _) => AtualizarRotuloDoc();
        }
        // The lookup runs when focus leaves the inner text box of the document field.
        _txtDoc.Campo.Leave += (_, _) => TalvezConsultarCnpj();

        if (transportadoraId.HasValue && transportadoraId.Value > 0) Carregar(transportadoraId.Value);
        else CarregarNovo();
        MostrarAba(0);
    }

    /// <summary>Aba Principal.</summary>
    private void MontarPrincipal()
    {
        var host = _pnlPrincipal;
        // Fixed pixel layout: the right column starts at colEsq + larg + 16 = 24 + 764 + 16 = 804.
        const int colEsq = 24, larg = 764, colDir = 804;

        _rbF.Location = new Point(colEsq, 16);
        _rbJ.Location = new Point(colEsq + 90, 16);
        _rbE.Location = new Point(colEsq + 192, 16);
        _chAtivo.Location = new Point(842, 16);
        host.Controls.AddRange(new Control[] { _rbF, _rbJ, _rbE, _chAtivo });

        // CNPJ (a foto fica à direita)
        _lblDoc.Location = new Point(colEsq, 52);
        _txtDoc.SetBounds(colEsq, 70, 300, 34);
        host.Controls.Add(_lblDoc);
        host.Controls.Add(_txtDoc);
        _foto.Location = new Point(colDir, 52);
        host.Controls.Add(_foto);

        Campo(host, "Nome Completo / Razão Social", _txtNome, colEsq, 112, larg);
        Campo(host, "Fantasia", _txtFantasia, colEsq, 170, larg);
        // RG (Física) | IE | Contato — 3 colunas na mesma linha
        _lblRg.Location = new Point(colEsq, 228);
        _txtRg.SetBounds(colEsq, 246, 300, 40);
        host.Controls.Add(_lblRg);
        host.Controls.Add(_txtRg);
        Campo(host, "IE - Inscrição Estadual", _txtIe, 340, 228, 300);
        Campo(host, "Contato", _txtContato, 656, 228, 306);
        Campo(host, "Telefone", _txtTel, colEsq, 290, 240);
        Campo(host, "Celular", _txtCel, 280, 290, 240);
        Campo(host, "E-mail", _txtEmail, 536, 290, 426);
        Campo(host, "CEP", _txtCep, colEsq, 352, 150);
        Campo(host, "Logradouro", _txtLogr, 190, 352, 430);
        Campo(host, "Número", _txtNum, 636, 352, 120);
        Campo(host, "Bairro", _txtBairro, 772, 352, 190);
        Campo(host, "Complemento", _txtCompl, colEsq, 414, 430);
        // The empty first item stands for no UF; CarregarNovo and Carregar fall back to index 0.
        _cboUf.Items.Add("");
        _cboUf.Items.AddRange(Constantes.Ufs.Cast<object>().ToArray());
        Campo(host, "UF", _cboUf, 470, 414, 90);
        Campo(host, "Município", _txtMunic, 576, 414, 386);
        Campo(host, "Observações", _txtObs, colEsq, 476, 938, 74);
    }

    private void MontarVeiculos()
    {
        var lbl = new Label
        {
            Text = "Veículos da transportadora",
            Dock = DockStyle.Top,
            Height = 30,
            Font = UiTheme.Negrito,
            ForeColor = UiTheme.Texto
        };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = UiTheme.Fundo };
        var btnRem = UiTheme.BotaoSecundario("Remover selecionado");
        btnRem.SetBounds(0, 8, 200, 38);
        btnRem.Click += (_, _) =>
        {
            // The grid's trailing placeholder row cannot be removed, so it is excluded.
            if (_grdVeic.CurrentRow is { IsNewRow: false } r) _grdVeic.Rows.Remove(r);
        };
        bar.Controls.Add(btnRem);

        _grdVeic.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdVeic);
        _grdVeic.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Users add vehicles by typing into the trailing blank row; ColetarVeiculos skips it.
        _grdVeic.AllowUserToAddRows = true;
        // Column names are the keys ColetarVeiculos reads. The column order must match the value
        // order passed to Rows.Add in Carregar. The fill weights add up to 100, so each weight is
        // a percentage of the width.
        _grdVeic.Columns.Add(Col("Placa", "Placa", 16));
        _grdVeic.Columns.Add(Col("Uf", "UF", 8));
        _grdVeic.Columns.Add(Col("Rntc", "RNTC / ANTT", 18));
        _grdVeic.Columns.Add(Col("MarcaModelo", "Marca / Modelo", 34));
        _grdVeic.Columns.Add(Col("Renavam", "RENAVAM", 24));

        _pnlVeiculos.Controls.Add(_grdVeic);
        _pnlVeiculos.Controls.Add(bar);
        _pnlVeiculos.Controls.Add(lbl);
    }

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill };

    private static RadioButton Radio(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Font = UiTheme.Base,
        ForeColor = UiTheme.Texto,
        Cursor = Cursors.Hand,
        BackColor = Color.Transparent
    };

    /// <summary>Label + campo usando as Locations do código — o controle nunca sobrepõe o rótulo.</summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>Aba em formato de pill (o ativo em azul sólido).</summary>
    private BotaoArredondado TabPill(string texto)
    {
        // The text is measured in the same font the pill uses, and 34 is added: 32 for the left
        // and right padding of 16 each, plus a small margin.
        var largura = System.Windows.Forms.TextRenderer.MeasureText(texto, new Font("Segoe UI Semibold", 9.5f)).Width + 34;
        var b = new BotaoArredondado
        {
            Text = texto,
            Raio = 18,
            Height = 34,
            // Largura fixa calculada pelo texto
            AutoSize = false,
            Width = largura,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand,
            BackColor = Color.White,
            ForeColor = UiTheme.Sub,
            CorBorda = UiTheme.Borda,
            Top = 6,
            Padding = new Padding(16, 0, 16, 0)
        };
        return b;
    }

    /// <summary>
    /// Only 0 (Principal) and 1 (Veículos) are passed in; the matching pill gets the active
    /// colours.
    /// </summary>
    private void MostrarAba(int idx)
    {
        _pnlPrincipal.Visible = idx == 0;
        _pnlVeiculos.Visible = idx == 1;
        EstiloTab(_tabPrincipal, idx == 0);
        EstiloTab(_tabVeiculos, idx == 1);
        // Both panels are docked Fill in the same parent, so bringing the chosen one to the front
        // keeps it on top.
        if (idx == 0) _pnlPrincipal.BringToFront(); else _pnlVeiculos.BringToFront();
    }

    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        // Forces a repaint so the new colours show at once.
        b.Invalidate();
    }

    private void AtualizarRotuloDoc()
    {
        var juridica = _rbJ.Checked;
        // Jurídica shows CNPJ, Estrangeiro shows Documento, and Física shows CPF.
        _lblDoc.Text = juridica ? "CNPJ" : (_rbE.Checked ? "Documento" : "CPF");
        // RG só aparece quando não é Pessoa Jurídica
        _lblRg.Visible = !juridica;
        _txtRg.Visible = !juridica;
    }

    /// <summary>
    /// Runs as an event handler, so the lookup and any error are handled here and the caller does
    /// not wait.
    /// </summary>
    private async void TalvezConsultarCnpj()
    {
        var doc = Formatadores.LimparDocumento(_txtDoc.Text);
        // Only a 14-digit document (the length of a CNPJ) triggers the lookup, so an 11-digit CPF
        // never does. The value is recorded before the await, so leaving the field again with the
        // same digits does nothing, even if the lookup failed.
        if (doc.Length != 14 || doc == _ultimoCnpjConsultado) return;
        _ultimoCnpjConsultado = doc;
        // Marking Jurídica fires CheckedChanged, which relabels the field as CNPJ and hides RG.
        _rbJ.Checked = true;
        try
        {
            Cursor = Cursors.WaitCursor;
            var d = await ConsultaCnpj.BuscarAsync(doc);
            _txtNome.Text = d.RazaoSocial;
            // Name and address are always overwritten; Fantasia and UF change only when the lookup
            // returns them; phone and e-mail are filled only when the user left them empty.
            if (!string.IsNullOrWhiteSpace(d.NomeFantasia)) _txtFantasia.Text = d.NomeFantasia;
            _txtCep.Text = d.Cep;
            _txtLogr.Text = d.Logradouro;
            _txtNum.Text = d.Numero;
            _txtCompl.Text = d.Complemento;
            _txtBairro.Text = d.Bairro;
            _txtMunic.Text = d.Municipio;
            if (!string.IsNullOrWhiteSpace(d.Uf)) _cboUf.SelectedItem = d.Uf;
            if (string.IsNullOrWhiteSpace(_txtTel.Text)) _txtTel.Text = d.Telefone;
            if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Text = d.Email;
        }
        catch (Exception ex)
        {
            // Lookup failures are shown as information and leave the fields as they were.
            MessageBox.Show(this, ex.Message, "Consulta de CNPJ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Resets the screen to a blank record.
    /// </summary>
    private void CarregarNovo()
    {
        _id = 0;
        _ultimoCnpjConsultado = "";
        _foto.Base64 = "";
        // A blank form defaults to Jurídica, which hides the RG field through AtualizarRotuloDoc
        // below.
        _rbJ.Checked = true; // padrão jurídica (mais comum para transportadoras)
        _chAtivo.Checked = true;
        foreach (var t in new[] { _txtDoc, _txtNome, _txtFantasia, _txtRg, _txtIe, _txtContato, _txtTel,
            _txtCel, _txtEmail, _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtObs })
        {
            t.Text = "";
        }
        _cboUf.SelectedIndex = 0;
        _grdVeic.Rows.Clear();
        AtualizarRotuloDoc();
        MostrarAba(0);
    }

    /// <summary>
    /// If the id is not found, the screen falls back to a blank form.
    /// </summary>
    private void Carregar(int id)
    {
        var t = TransportadoraRepositorio.Obter(id);
        if (t is null)
        {
            CarregarNovo();
            return;
        }
        _foto.Base64 = FotoCadastroRepositorio.Obter("Transportadora", t.Id);
        _id = t.Id;
        // Storing the loaded document means leaving its field unchanged does not query it again.
        _ultimoCnpjConsultado = Formatadores.LimparDocumento(t.CpfCnpj);
        _rbF.Checked = t.TipoPessoa == "F";
        _rbJ.Checked = t.TipoPessoa == "J";
        _rbE.Checked = t.TipoPessoa == "E";
        // A stored type other than F, J or E leaves every radio unchecked, so Jurídica is chosen.
        if (!_rbF.Checked && !_rbJ.Checked && !_rbE.Checked) _rbJ.Checked = true;
        _chAtivo.Checked = t.Ativo;
        _txtDoc.Text = t.CpfCnpj;
        _txtNome.Text = t.RazaoSocial;
        _txtFantasia.Text = t.Fantasia;
        _txtRg.Text = t.Rg;
        _txtIe.Text = t.InscricaoEstadual;
        _txtContato.Text = t.Contato;
        _txtTel.Text = t.Telefone;
        _txtCel.Text = t.Celular;
        _txtEmail.Text = t.Email;
        _txtCep.Text = t.Cep;
        _txtLogr.Text = t.Logradouro;
        _txtNum.Text = t.Numero;
        _txtBairro.Text = t.Bairro;
        _txtCompl.Text = t.Complemento;
        _txtMunic.Text = t.Municipio;
        _cboUf.SelectedItem = t.Uf;
        // A stored UF that is not in the list leaves the index at -1, so the blank item is
        // selected instead.
        if (_cboUf.SelectedIndex < 0) _cboUf.SelectedIndex = 0;
        _txtObs.Text = t.Observacoes;

        _grdVeic.Rows.Clear();
        foreach (var v in TransportadoraRepositorio.Veiculos(t.Id))
        {
            _grdVeic.Rows.Add(v.Placa, v.Uf, v.Rntc, v.MarcaModelo, v.Renavam);
        }
        // The tab is not reset here; the constructor calls MostrarAba(0) afterwards.
        AtualizarRotuloDoc();
    }

    /// <summary>
    /// Checks the save permission, requires a name, builds the record from the fields, then
    /// persists it.
    /// </summary>
    private void Guardar()
    {
        // The third argument marks whether this is an insert (_id is 0) or an update.
        if (!PermUi.PodeSalvar(this, "Transportadoras", _id == 0)) return;

        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome / Razão Social.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            MostrarAba(0);
            _txtNome.Focus();
            return;
        }
        var t = new Transportadora
        {
            Id = _id,
            TipoPessoa = _rbJ.Checked ? "J" : (_rbE.Checked ? "E" : "F"),
            Ativo = _chAtivo.Checked,
            CpfCnpj = _txtDoc.Text.Trim(),
            Rg = _txtRg.Text.Trim(),
            InscricaoEstadual = _txtIe.Text.Trim(),
            RazaoSocial = _txtNome.Text.Trim(),
            Fantasia = _txtFantasia.Text.Trim(),
            Contato = _txtContato.Text.Trim(),
            Telefone = _txtTel.Text.Trim(),
            Celular = _txtCel.Text.Trim(),
            Email = _txtEmail.Text.Trim(),
            Cep = _txtCep.Text.Trim(),
            Logradouro = _txtLogr.Text.Trim(),
            Numero = _txtNum.Text.Trim(),
            Complemento = _txtCompl.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(),
            Municipio = _txtMunic.Text.Trim(),
            Uf = _cboUf.SelectedItem?.ToString() ?? "",
            Observacoes = _txtObs.Text.Trim()
        };
        // The returned id is needed first, because the photo and the vehicles below are stored
        // under it; for a new record, _id is still 0 before this call.
        _id = TransportadoraRepositorio.Salvar(t);
        FotoCadastroRepositorio.Salvar("Transportadora", _id, _foto.Base64);
        // ColetarVeiculos is an iterator, so the grid is read only when the repository enumerates
        // it.
        TransportadoraRepositorio.SalvarVeiculos(_id, ColetarVeiculos());
        Salvo?.Invoke();
    }

    /// <summary>
    /// Turns the grid rows into vehicles and trims every cell, so an empty cell becomes an empty
    /// string.
    /// </summary>
    private IEnumerable<TransportadoraVeiculo> ColetarVeiculos()
    {
        foreach (DataGridViewRow r in _grdVeic.Rows)
        {
            if (r.IsNewRow) continue;
            string V(string col) => r.Cells[col].Value?.ToString()?.Trim() ?? "";
            var placa = V("Placa");
            var modelo = V("MarcaModelo");
            // A row is kept only if it has a plate or a make/model; for example, a row holding
            // just a RENAVAM is dropped.
            if (placa.Length == 0 && modelo.Length == 0) continue;
            yield return new TransportadoraVeiculo
            {
                Placa = placa,
                Uf = V("Uf"),
                Rntc = V("Rntc"),
                MarcaModelo = modelo,
                Renavam = V("Renavam")
            };
        }
    }

    private void ExcluirAtual()
    {
        // A record that was never saved has nothing to delete, so the screen is simply left.
        if (_id == 0)
        {
            Cancelado?.Invoke();
            return;
        }
        if (!PermUi.PodeExcluir(this, "Transportadoras")) return;
        if (MessageBox.Show(this, "Excluir esta transportadora?", "Horizon Gestão",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TransportadoraRepositorio.Excluir(_id);
        // Salvo is raised after a delete as well, so the host handles it the same way as a save.
        Salvo?.Invoke();
    }
}

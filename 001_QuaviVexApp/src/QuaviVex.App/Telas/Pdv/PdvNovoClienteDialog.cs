/*
 * A modal form for registering a customer quickly from the point of sale. The constructor stacks
 * labelled rounded inputs down a scrolling panel, using a running vertical coordinate. When focus
 * leaves the document box with a 14-digit number, a CNPJ lookup fills only the empty fields. The
 * magnifier button opens an IBGE municipality search. Both of these can set the stored
 * municipality code in _codMunicipio, and Salvar accepts that code only if it still matches the
 * typed municipality and UF. On success, Salvar exposes NovoId and NovoNome and closes the form
 * with DialogResult.OK.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>Modal de cadastro rápido de cliente dentro do PDV (tela 05e da maquete).</summary>
public sealed class PdvNovoClienteDialog : Form
{
    private readonly ComboArredondado _cboTipo;
    private readonly CaixaArredondada _txtNome, _txtDoc, _txtFone, _txtLogradouro, _txtCep, _txtNumero,
        _txtBairro, _txtMunicipio, _txtUf, _txtEmail;
    /// <summary>
    /// IBGE code picked by the municipality search or by the CNPJ lookup. Salvar uses it only while
    /// its name and UF still equal the typed fields.
    /// </summary>
    private string? _codMunicipio;
    /// <summary>
    /// Digits of the last CNPJ looked up, so leaving the box again with the same number does not
    /// repeat the query.
    /// </summary>
    private string? _ultimoCnpjConsultado;

    /// <summary>Id e nome do cliente recém cadastrado (para o PDV selecionar).</summary>
    public int NovoId { get; private set; }
    /// <summary>
    /// Stays empty until a save succeeds or an existing customer is chosen.
    /// </summary>
    public string NovoNome { get; private set; } = "";

    /// <summary>
    /// nomeInicial, when given, prefills the name box.
    /// </summary>
    public PdvNovoClienteDialog(string? nomeInicial = null)
    {
        Text = "Cadastrar Cliente";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = MaximizeBox = false;
        if (UiTheme.IconeApp() is { } ic) { Icon = ic; ShowIcon = true; }
        ClientSize = new Size(470, 600);

        // formulário em rolagem
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true };
        // Running top coordinate. Rot reads it, and Campo and the inline rows advance it, so the
        // order of the calls below is the on-screen order.
        int y = 14;
        void Rot(string texto, int x)
        {
            corpo.Controls.Add(new Label
            { Text = texto, AutoSize = true, Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub, Location = new Point(x, y) });
        }
        static void Est(CaixaArredondada c)
        { c.Raio = 10; c.CorBorda = UiTheme.Borda; c.BackColor = Color.White; }
        // Places a label at y, moves down 20, places the control at height h, then leaves a 10 px
        // gap. For example, Tipo starts at y=14: label at 14, combo at 34 with height 36, and the
        // next y is 80.
        void Campo(string rotulo, Control c, int h = 38, int w = 422)
        {
            Rot(rotulo, 24);
            y += 20;
            if (c is PainelArredondado pa)
            { pa.Raio = 10; pa.CorBorda = UiTheme.Borda; pa.BackColor = Color.White; }
            c.SetBounds(24, y, w, h);
            corpo.Controls.Add(c);
            y += h + 10;
        }

        _cboTipo = new ComboArredondado();
        _cboTipo.Items.AddRange(new object[] { "Pessoa Física", "Pessoa Jurídica" });
        _cboTipo.SelectedIndex = 0;
        Campo("Tipo", _cboTipo, 36);

        _txtNome = new CaixaArredondada { Text = nomeInicial ?? "" };
        Campo("Nome / Razão Social *", _txtNome);

        // CPF/CNPJ e Telefone — mesma linha
        Rot("CPF / CNPJ", 24);
        Rot("Telefone / Celular", 234);
        y += 20;
        _txtDoc = new CaixaArredondada(); Est(_txtDoc);
        _txtFone = new CaixaArredondada(); Est(_txtFone);
        _txtDoc.SetBounds(24, y, 200, 38);
        _txtFone.SetBounds(234, y, 212, 38);
        // Hooked on the inner text field's Leave event, so the lookup runs when the user tabs or
        // clicks away.
        _txtDoc.Campo.Leave += (_, _) => TalvezConsultarCnpj();
        corpo.Controls.Add(_txtDoc); corpo.Controls.Add(_txtFone);
        y += 38 + 10;

        _txtLogradouro = new CaixaArredondada();
        Campo("Logradouro (Rua / Av.)", _txtLogradouro);

        // CEP, Número, Bairro — mesma linha
        Rot("CEP", 24);
        Rot("Número", 142);
        Rot("Bairro", 242);
        y += 20;
        _txtCep = new CaixaArredondada(); Est(_txtCep);
        _txtNumero = new CaixaArredondada(); Est(_txtNumero);
        _txtBairro = new CaixaArredondada(); Est(_txtBairro);
        _txtCep.SetBounds(24, y, 110, 38);
        _txtNumero.SetBounds(142, y, 90, 38);
        _txtBairro.SetBounds(242, y, 204, 38);
        corpo.Controls.Add(_txtCep); corpo.Controls.Add(_txtNumero); corpo.Controls.Add(_txtBairro);
        y += 38 + 10;

        // Município + botão de busca + UF
        Rot("Município", 24); Rot("UF", 350);
        y += 20;
        _txtMunicipio = new CaixaArredondada(); Est(_txtMunicipio);
        _txtUf = new CaixaArredondada(); Est(_txtUf);
        _txtMunicipio.SetBounds(24, y, 258, 38);
        var btnMun = UiTheme.BotaoSecundario("🔍");
        btnMun.AutoSize = false; btnMun.AutoSizeMode = AutoSizeMode.GrowAndShrink; btnMun.MinimumSize = new Size(0, 0);
        btnMun.Margin = new Padding(0); btnMun.Padding = new Padding(0); // ícone dentro do meio-círculo
        btnMun.SetBounds(288, y, 40, 38);
        btnMun.Click += (_, _) => BuscarCidade();
        _txtUf.SetBounds(350, y, 96, 38);
        // UF holds a two-letter state abbreviation, which Salvar upper-cases.
        _txtUf.Campo.MaxLength = 2;
        corpo.Controls.Add(_txtMunicipio); corpo.Controls.Add(btnMun); corpo.Controls.Add(_txtUf);
        y += 38 + 10;

        _txtEmail = new CaixaArredondada();
        Campo("E-mail", _txtEmail);

        // ===== rodapé (fundo branco fixo, botão alinhado à direita) =====
        corpo.Controls.Add(new Panel { Bounds = new Rectangle(24, y + 8, 10, 8), BackColor = Color.Transparent });
        // Footer docked at the bottom, with a 1 px border line docked on its top edge.
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar cliente", UiTheme.Acento); btnSalvar.Size = new Size(170, 42);
        var btnCancel = UiTheme.BotaoSecundario("Cancelar"); btnCancel.Size = new Size(120, 42);
        btnSalvar.Click += (_, _) => Salvar();
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnCancel));

        var faixa = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo };
        // The fill panel is added first so the bottom footer and top band, added after it, take
        // their space before the panel fills the rest.
        Controls.Add(corpo);
        Controls.Add(rodape);
        Controls.Add(faixa);
        PdvModal.Cabecalho(this, "Cadastrar Cliente", "👤", UiTheme.Primaria);

        // Enter triggers Salvar and Esc triggers Cancelar.
        AcceptButton = btnSalvar;
        CancelButton = btnCancel;
        // Name gets focus once the form is visible, since Focus has no effect before then.
        Shown += (_, _) => _txtNome.Focus();
    }

    /// <summary>Busca cidade via IBGE (com botão Cadastrar) e preenche Município + UF.</summary>
    private void BuscarCidade()
    {
        // Para cidade usamos o catálogo IBGE (não o banco de cidades).
        using var busca = new PdvBuscaDialog("Buscar Município (IBGE)",
            termo => MunicipioIbge.Buscar(termo, _txtUf.Text, 80)
                .Select(m => (int.Parse(m.Codigo), m.Nome, m.Uf)).ToList(),
            "UF", null, "+ Cadastrar", "");
        // The search passes the current UF text and a limit of 80. Each row carries the IBGE code
        // parsed to int as its Id, so Id > 0 means a row was picked, and Id.ToString() recovers
        // the code.
        if (busca.ShowDialog(this) == DialogResult.OK && busca.Id > 0)
        {
            _txtMunicipio.Text = busca.Nome;
            var m = MunicipioIbge.PorCodigo(busca.Id.ToString());
            // If the code no longer resolves, only the name is filled and the previous code stays.
            if (m is not null) { _txtUf.Text = m.Uf; _codMunicipio = m.Codigo; }
        }
    }

    /// <summary>
    /// async void because it is driven by an event. Every exception is caught inside, and the wait
    /// cursor is reset in finally.
    /// </summary>
    private async void TalvezConsultarCnpj()
    {
        string doc = Formatadores.LimparDocumento(_txtDoc.Text);
        // Only a full 14-digit CNPJ is looked up. 11-digit CPFs and partial input return silently.
        if (doc.Length != 14) return;          // só CNPJ completo
        if (doc == _ultimoCnpjConsultado) return;
        // Recorded before the await, so a failed lookup is not retried for the same number unless
        // a different one is typed in between.
        _ultimoCnpjConsultado = doc;
        // A CNPJ implies a legal entity, so the type switches even if the lookup then fails.
        _cboTipo.SelectedIndex = 1;            // Pessoa Jurídica
        try
        {
            Cursor = Cursors.WaitCursor;
            // After the await the code continues on the form's UI thread. The name is overwritten
            // when it is blank or still equals the returned trade name, so the legal name wins
            // over it.
            var d = await ConsultaCnpj.BuscarAsync(doc);
            // preenche somente os campos ainda vazios
            if (string.IsNullOrWhiteSpace(_txtNome.Text) || _txtNome.Text == d.NomeFantasia)
                _txtNome.Text = d.RazaoSocial;
            if (string.IsNullOrWhiteSpace(_txtFone.Text)) _txtFone.Text = d.Telefone;
            if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Text = d.Email;
            if (string.IsNullOrWhiteSpace(_txtLogradouro.Text)) _txtLogradouro.Text = d.Logradouro;
            if (string.IsNullOrWhiteSpace(_txtNumero.Text)) _txtNumero.Text = d.Numero;
            if (string.IsNullOrWhiteSpace(_txtBairro.Text)) _txtBairro.Text = d.Bairro;
            if (string.IsNullOrWhiteSpace(_txtCep.Text)) _txtCep.Text = d.Cep;
            // Captured before the box is filled, so the code below is adopted only when the
            // municipality text itself came from this lookup.
            bool municipioVazio = string.IsNullOrWhiteSpace(_txtMunicipio.Text);
            if (municipioVazio) _txtMunicipio.Text = d.Municipio;
            if (string.IsNullOrWhiteSpace(_txtUf.Text) && !string.IsNullOrWhiteSpace(d.Uf)) _txtUf.Text = d.Uf;
            string? cod = MunicipioIbge.CodigoPorNome(d.Municipio, d.Uf);
            if (municipioVazio && !string.IsNullOrWhiteSpace(cod)) _codMunicipio = cod;
        }
        catch (Exception ex)
        {
            // Shown as information only; the form stays open with whatever the user typed.
            MessageBox.Show(this, ex.Message, "Consulta de CNPJ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void Salvar()
    {
        string nome = _txtNome.Text.Trim();
        // Names shorter than 2 characters after trimming are rejected.
        if (nome.Length < 2)
        {
            MessageBox.Show(this, "Informe o nome / razão social do cliente.", "Cadastrar Cliente",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtNome.Focus(); return;
        }
        string doc = Formatadores.LimparDocumento(_txtDoc.Text);
        // The duplicate check runs only for CPF (11) or CNPJ (14) lengths. Other lengths are saved
        // as cleaned without checking.
        if (doc.Length is 11 or 14)
        {
            var existente = ClienteRepositorio.ObterPorDocumento(doc);
            if (existente is not null)
            {
                if (MessageBox.Show(this, $"Já existe um cliente com este CPF/CNPJ:\n\n{existente.Nome}\n\nUsar o cliente existente?",
                        "Cliente já cadastrado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                { NovoId = existente.Id; NovoNome = existente.Nome; DialogResult = DialogResult.OK; Close(); }
                // Returns on both answers. No leaves the dialog open so the user can change the
                // document.
                return;
            }
        }

        // Either the combo or a 14-digit document makes the customer a legal entity ("J").
        bool pj = _cboTipo.SelectedIndex == 1 || doc.Length == 14;
        string municipio = _txtMunicipio.Text.Trim();
        string uf = _txtUf.Text.Trim().ToUpperInvariant();
        var munCod = string.IsNullOrWhiteSpace(_codMunicipio) ? null : MunicipioIbge.PorCodigo(_codMunicipio);
        // The stored code is kept only if its name and UF still match, ignoring case. For example,
        // after the search picks a city in SP, changing UF to RJ makes the match fail, and the
        // code is looked up again by name. If nothing is found, the field is saved as an empty
        // string.
        string codm = munCod is not null
                && string.Equals(munCod.Nome, municipio, StringComparison.OrdinalIgnoreCase)
                && string.Equals(munCod.Uf, uf, StringComparison.OrdinalIgnoreCase)
            ? munCod.Codigo
            : MunicipioIbge.CodigoPorNome(municipio, uf) ?? "";

        // The single phone box fills both Telefone and Celular.
        var c = new Cliente
        {
            TipoPessoa = pj ? "J" : "F",
            RazaoSocial = nome,
            CpfCnpj = doc,
            Telefone = _txtFone.Text.Trim(),
            Celular = _txtFone.Text.Trim(),
            Email = _txtEmail.Text.Trim(),
            Cep = _txtCep.Text.Trim(),
            Logradouro = _txtLogradouro.Text.Trim(),
            Numero = _txtNumero.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(),
            Municipio = municipio,
            Uf = uf,
            CodMunicipio = codm,
            Ativo = true,
        };
        try
        {
            // The repository's return value becomes NovoId, which the caller uses to select the
            // customer.
            NovoId = ClienteRepositorio.Salvar(c);
            NovoNome = c.Nome;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with all fields intact so the user can retry.
            MessageBox.Show(this, "Não foi possível salvar o cliente:\n\n" + ex.Message,
                "Cadastrar Cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

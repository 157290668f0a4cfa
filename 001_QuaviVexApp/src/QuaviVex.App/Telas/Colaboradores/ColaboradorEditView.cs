/*
 * Builds and runs a WinForms screen that edits one collaborator record, with a Principal panel and
 * a Remuneração panel switched by two pill buttons. The constructor builds the header, tab bar,
 * toolbar and both panels, then fills the fields from ColaboradorRepositorio.Obter or resets them
 * for a new record. Guardar reads every field back into a new Colaborador, saves it and keeps the
 * returned id in _id. ExcluirAtual deletes the record. Salvo and Cancelado let the hosting screen
 * react to a save, a delete or leaving. MostrarFoto swaps the picture and frees the previous
 * image, but never frees the placeholder icon.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Infra;
using QuaviVex.App.Telas.Clientes;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Colaboradores;

/// <summary>Cadastro de colaborador: abas Principal e Remuneração.</summary>
public sealed class ColaboradorEditView : UserControl
{
    /// <summary>
    /// Used both to format money with "N2" in Carregar and to parse it back in Dec, so a value such
    /// as "1.234,56" round-trips as 1234.56.
    /// </summary>
    static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Zero marks a record not yet saved. Guardar tells the permission check it is an insert, and
    /// ExcluirAtual skips deletion.
    /// </summary>
    int _id;
    readonly Label _lblCadastro = new() { AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
    /// <summary>
    /// Stored as the record's FotoPath. The file itself is only read for display here.
    /// </summary>
    string _fotoPath = "";
    readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    readonly PictureBox _picFoto = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(138, 108), Location = new Point(10, 32), BackColor = Color.Transparent,
    };

    /// <summary>
    /// CarregarNovo clears these boxes through one explicit array, so any new text field must be
    /// added there as well.
    /// </summary>
    readonly CaixaArredondada _txtCpf = new(), _txtNome = new(), _txtApelido = new(), _txtCargo = new(), _txtRg = new(),
        _txtContato = new(), _txtTel = new(), _txtCel = new(), _txtEmail = new(), _txtCep = new(), _txtLogr = new(),
        _txtNum = new(), _txtBairro = new(), _txtCompl = new(), _txtMunic = new();
    readonly ComboArredondado _cboUf = new();
    readonly CaixaArredondada _txtObs = new(multilinha: true);
    readonly CaixaArredondada _txtAdmissao = new(), _txtDemissao = new();

    // Remuneração
    readonly CheckBox _chFixo = UiTheme.Checkbox("Recebe salário fixo");
    readonly CaixaArredondada _txtValorFixo = new();
    readonly ComboArredondado _cboPeriodicidade = new();
    readonly CheckBox _chProducao = UiTheme.Checkbox("Recebe por produção");
    readonly CaixaArredondada _txtValorProducao = new();
    readonly CheckBox _chClt = UiTheme.Checkbox("Carteira assinada (CLT)");
    readonly CaixaArredondada _txtCbo = new(), _txtDependentes = new();

    readonly Panel _pnlPrincipal = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
    readonly Panel _pnlRemun = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24) };
    /// <summary>
    /// Created in the constructor by TabPill, which sets each button's width before the two are
    /// positioned.
    /// </summary>
    readonly BotaoArredondado _tabPrincipal, _tabRemun;

    /// <summary>
    /// Salvo fires after both a save and a delete. Cancelado fires for Listagem and for Excluir on
    /// an unsaved record.
    /// </summary>
    public event Action? Salvo, Cancelado;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+S takes the same path as the Salvar button. Returning true stops further handling
        // of the key.
        if (keyData == (Keys.S | Keys.Control)) { Guardar(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public ColaboradorEditView(int? colaboradorId)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabeçalho
        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("colaboradores", "🧑‍🔧", "Cadastro de Colaborador"));
        var tabBar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        _tabPrincipal = TabPill("Principal");
        _tabRemun = TabPill("Remuneração");
        _tabPrincipal.Left = 24;
        // Depends on TabPill having already set Width, so Right gives the first pill's real edge
        // plus an 8 px gap.
        _tabRemun.Left = _tabPrincipal.Right + 8;
        _tabPrincipal.Click += (_, _) => MostrarAba(0);
        _tabRemun.Click += (_, _) => MostrarAba(1);
        tabBar.Controls.AddRange(new Control[] { _tabPrincipal, _tabRemun });

        // Botões de ação
        var toolbar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        // A 1 px line docked at the top acts as the toolbar's upper border.
        toolbar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnLista = UiTheme.BotaoSecundario("Listagem");
        btnSalvar.Click += (_, _) => Guardar();
        btnLista.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        toolbar.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnExcluir, btnNovo, btnLista));

        // Shows the record's creation text in the toolbar. It is left empty for new records.
        _lblCadastro.Location = new Point(24, 24);
        toolbar.Controls.Add(_lblCadastro);

        // Conteúdo
        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // Both panels fill the same parent. MostrarAba hides one and brings the other to the
        // front.
        conteudo.Controls.Add(_pnlPrincipal);
        conteudo.Controls.Add(_pnlRemun);

        // Must run before loading, because the combos only get their items here, and setting
        // SelectedIndex = 0 on an empty combo would throw.
        MontarPrincipal();
        MontarRemuneracao();

        // The Fill panel is added first so it is docked last and takes whatever space the header,
        // tab bar and toolbar leave.
        Controls.Add(conteudo);
        Controls.Add(tabBar);
        Controls.Add(header);
        Controls.Add(toolbar);

        // The pattern rejects both null and non-positive ids, and those open a blank form.
        if (colaboradorId is > 0) Carregar(colaboradorId.Value);
        else CarregarNovo();
        // Carregar does not select a tab itself, so this makes a loaded record open on Principal
        // too.
        MostrarAba(0);
    }

    // ---------------------------------------------------------------- Principal
    void MontarPrincipal()
    {
        var host = _pnlPrincipal;

        // Foto (caixa à esquerda com 'Ativo' ao lado)
        var foto = new PainelArredondado
        {
            Location = new Point(24, 16), Size = new Size(158, 196), Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda,
        };
        foto.Controls.Add(new Label
        {
            Text = "Foto", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo,
            Location = new Point(12, 8), BackColor = Color.Transparent,
        });
        foto.Controls.Add(_picFoto);
        var btnFoto = UiTheme.BotaoSecundario("Escolher");
        btnFoto.Image = Icones.Obter("foto", "📷", 22);
        // Centring and width recalculation apply only when the secondary button really is a
        // BotaoArredondado. SetBounds then fixes the final size either way.
        if (btnFoto is BotaoArredondado bf) { bf.IconeCentralizado = true; bf.RecalcularLargura(); }
        // Placed just under the picture box, which spans y 32 to 140 inside the 158 × 196 frame.
        btnFoto.SetBounds(10, 146, 138, 40);
        btnFoto.Click += (_, _) => EscolherFoto();
        foto.Controls.Add(btnFoto);
        host.Controls.Add(foto);

        // Ativo (alinhado ao topo da caixa de foto para dar espaço aos campos)
        _chAtivo.Location = new Point(842, 16);
        host.Controls.Add(_chAtivo);

        // Each Campo row puts its label at y and its box 18 px lower. Rows are about 62 px apart.
        Campo(host, "CPF", _txtCpf, 206, 52, 260);
        Campo(host, "Cargo / Função", _txtCargo, 480, 52, 482);

        Campo(host, "Nome Completo", _txtNome, 206, 114, 756);
        Campo(host, "Apelido", _txtApelido, 206, 172, 756);

        Campo(host, "RG - Registro Geral", _txtRg, 24, 234, 440);
        Campo(host, "Contato", _txtContato, 500, 234, 462);

        Campo(host, "Telefone", _txtTel, 24, 296, 240);
        Campo(host, "Celular", _txtCel, 280, 296, 240);
        Campo(host, "E-mail", _txtEmail, 536, 296, 426);

        Campo(host, "CEP", _txtCep, 24, 358, 150);
        Campo(host, "Logradouro", _txtLogr, 190, 358, 430);
        Campo(host, "Número", _txtNum, 636, 358, 120);
        Campo(host, "Bairro", _txtBairro, 772, 358, 190);

        Campo(host, "Complemento", _txtCompl, 24, 420, 430);

        // The leading empty item allows a blank UF. Carregar falls back to it for unknown values,
        // and Guardar then saves "".
        _cboUf.Items.Add("");
        _cboUf.Items.AddRange(Constantes.Ufs);
        Campo(host, "UF", _cboUf, 470, 420, 90);
        Campo(host, "Município", _txtMunic, 576, 420, 386);

        // The only field taller than the default 40 px, for the multiline notes box.
        Campo(host, "Observações", _txtObs, 24, 482, 938, 74);
    }

    // ---------------------------------------------------------------- Remuneração
    void MontarRemuneracao()
    {
        // An inner panel inside _pnlRemun, so that panel's 24 px padding offsets every child
        // placed here at x = 0.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };

        Campo(host, "Data de Admissão", _txtAdmissao, 0, 10, 200);
        Campo(host, "Data de Demissão (se saiu)", _txtDemissao, 224, 10, 220);

        // ④ FIXO
        _chFixo.Location = new Point(0, 84);
        // Each of the three checkboxes reruns AtualizarHabilitacao, so its dependent fields follow
        // the box as it is ticked.
        _chFixo.CheckedChanged += (_, _) => AtualizarHabilitacao();
        host.Controls.Add(_chFixo);
        Campo(host, "Valor (R$)", _txtValorFixo, 0, 118, 200);
        _txtValorFixo.Campo.TextAlign = HorizontalAlignment.Right;
        // CarregarNovo selects index 0, "Mensal", which is also Guardar's fallback when nothing is
        // selected.
        _cboPeriodicidade.Items.AddRange(new object[] { "Mensal", "Quinzenal", "Semanal", "Diária" });
        Campo(host, "Periodicidade", _cboPeriodicidade, 224, 118, 200);

        // ⑤ PRODUÇÃO
        _chProducao.Location = new Point(0, 196);
        _chProducao.CheckedChanged += (_, _) => AtualizarHabilitacao();
        host.Controls.Add(_chProducao);
        Campo(host, "Valor padrão por unidade produzida (R$)", _txtValorProducao, 0, 230, 320);
        _txtValorProducao.Campo.TextAlign = HorizontalAlignment.Right;
        var p5 = new Label
        {
            AutoSize = false, Location = new Point(0, 288), Size = new Size(820, 56), ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo,
            Text = "Se o PRODUTO tiver um \"valor de produção\" próprio (no cadastro do produto), ele é usado; senão vale este valor padrão. A produção é lançada automaticamente ao montar/produzir (campo \"Produzido por\" na Montagem), e some na Folha de Pagamento.",
        };
        host.Controls.Add(p5);

        // ⑥ CLT
        var sepR = new Panel { Location = new Point(0, 350), Size = new Size(820, 1), BackColor = UiTheme.Borda };
        host.Controls.Add(sepR);
        _chClt.Location = new Point(0, 366);
        host.Controls.Add(_chClt);
        var nota = new Label
        {
            AutoSize = false, Location = new Point(190, 368), Size = new Size(640, 20), ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo,
            Text = "→ o botão Holerite gera no modelo formal de Recibo de Pagamento (INSS/FGTS/IRRF).",
        };
        host.Controls.Add(nota);
        Campo(host, "CBO", _txtCbo, 0, 400, 200);
        Campo(host, "Dependentes (p/ IRRF)", _txtDependentes, 224, 400, 180);
        _txtDependentes.Campo.TextAlign = HorizontalAlignment.Right;
        _chClt.CheckedChanged += (_, _) => AtualizarHabilitacao();

        _pnlRemun.Controls.Add(host);
    }

    /// <summary>
    /// Called explicitly after loading, because assigning Checked the value it already has raises
    /// no CheckedChanged, which would leave the enabled states stale.
    /// </summary>
    void AtualizarHabilitacao()
    {
        _txtValorFixo.Enabled = _cboPeriodicidade.Enabled = _chFixo.Checked;
        _txtValorProducao.Enabled = _chProducao.Checked;
        _txtCbo.Enabled = _txtDependentes.Enabled = _chClt.Checked;
    }

    // ================================================================
    void EscolherFoto()
    {
        // The using declaration disposes the dialog when the method returns.
        using var ofd = new OpenFileDialog { Title = "Selecionar foto do colaborador", Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Todos os arquivos|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // Only the chosen path is kept. It reaches the database when Guardar runs.
        _fotoPath = ofd.FileName;
        MostrarFoto();
    }

    /// <summary>Mostra a foto o maior possível dentro da caixa (zoom), sem distorcer;
    /// sem foto válida, mostra um ícone no lugar.</summary>
    void MostrarFoto()
    {
        // The old image is captured before the swap so it can be freed after the PictureBox
        // already shows the new one.
        var antiga = _picFoto.Image;
        // Checked before _placeholder is reassigned below, so the icon is recognised and not
        // disposed.
        var oldPh = ReferenceEquals(antiga, _placeholder);
        Image? img = ImagemUtil.TentarCarregarArquivo(_fotoPath);
        if (img is null)
        {
            // With no image, a 72 px user icon is shown unscaled in the centre and remembered in
            // _placeholder.
            _picFoto.Image = _placeholder = Icones.Obter("usuario", "👤", 72);
            _picFoto.SizeMode = PictureBoxSizeMode.CenterImage;
        }
        else
        {
            _picFoto.Image = img;
            _picFoto.SizeMode = PictureBoxSizeMode.Zoom;   // maior possível dentro da caixa, sem distorcer
        }
        // Frees only file-loaded images. The placeholder icon is left alone.
        if (!oldPh) antiga?.Dispose();   // libera a imagem anterior
    }

    Image? _placeholder;

    /// <summary>
    /// Places a caption at (x, y) and the control 18 px below it, sized w × h. For example, the CPF
    /// call (206, 52, 260) puts the box at (206, 70) with size 260 × 40.
    /// </summary>
    static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto,
            Raio = 18,
            Height = 34,
            AutoSize = false,
            Font = new Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand,
            BackColor = Color.White,
            ForeColor = UiTheme.Sub,
            CorBorda = UiTheme.Borda,
            Top = 6,
            Padding = new Padding(16, 0, 16, 0),
        };
        // Fits the measured text plus 34 px, so a caption 80 px wide gives a 114 px pill.
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    /// <summary>
    /// 0 shows Principal and 1 shows Remuneração, hiding the other panel and restyling both pills
    /// to match.
    /// </summary>
    void MostrarAba(int idx)
    {
        _pnlPrincipal.Visible = idx == 0;
        _pnlRemun.Visible = idx == 1;
        EstiloTab(_tabPrincipal, idx == 0);
        EstiloTab(_tabRemun, idx == 1);
        if (idx == 0) _pnlPrincipal.BringToFront();
        else _pnlRemun.BringToFront();
    }
    static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        // The active pill is filled with the primary colour and white text. The inactive pill is
        // white with muted text and border.
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        b.Invalidate();   // o BotaoArredondado não herda BackColor/ForeColor do pai
    }

    // ================================================================
    void CarregarNovo()
    {
        // Resetting _id makes the next Guardar an insert and makes Excluir just leave.
        _id = 0;
        _fotoPath = "";
        _lblCadastro.Text = "";
        _chAtivo.Checked = true;
        foreach (var c in new[] { _txtCpf, _txtNome, _txtApelido, _txtCargo, _txtRg, _txtContato, _txtTel, _txtCel, _txtEmail, _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtObs, _txtAdmissao, _txtDemissao })
            c.Text = "";
        // Money boxes restart at "0,00", a form Dec parses as zero.
        _chFixo.Checked = false; _txtValorFixo.Text = "0,00"; _cboPeriodicidade.SelectedIndex = 0;
        _chProducao.Checked = false; _txtValorProducao.Text = "0,00";
        _chClt.Checked = false; _txtCbo.Text = ""; _txtDependentes.Text = "0";
        _cboUf.SelectedIndex = 0;
        AtualizarHabilitacao();
        // _fotoPath was just cleared, so the photo box shows the placeholder icon.
        MostrarFoto();
        MostrarAba(0);
    }

    /// <summary>
    /// Fills every control from the stored record. An id that is no longer found falls back to a
    /// blank form.
    /// </summary>
    void Carregar(int id)
    {
        var c = ColaboradorRepositorio.Obter(id);
        if (c is null) { CarregarNovo(); return; }
        _id = c.Id;
        _fotoPath = c.FotoPath;
        // The creation date is formatted by the shared helper on ClienteEditView.
        _lblCadastro.Text = ClienteEditView.FormatarCadastro(c.CriadoEm);
        _chAtivo.Checked = c.Ativo;
        _txtCpf.Text = c.Cpf; _txtNome.Text = c.Nome; _txtApelido.Text = c.Apelido; _txtCargo.Text = c.Cargo; _txtRg.Text = c.Rg;
        _txtContato.Text = c.Contato; _txtTel.Text = c.Telefone; _txtCel.Text = c.Celular; _txtEmail.Text = c.Email;
        _txtCep.Text = c.Cep; _txtLogr.Text = c.Logradouro; _txtNum.Text = c.Numero; _txtBairro.Text = c.Bairro; _txtCompl.Text = c.Complemento; _txtMunic.Text = c.Municipio;
        // Assigning a value absent from Items leaves SelectedIndex at -1, so the code falls back
        // to the blank entry.
        _cboUf.SelectedItem = c.Uf; if (_cboUf.SelectedIndex < 0) _cboUf.SelectedIndex = 0;
        _txtObs.Text = c.Observacoes; _txtAdmissao.Text = c.DataAdmissao; _txtDemissao.Text = c.DataDemissao;
        // Money is formatted with pt-BR "N2", so 1234.5 shows as "1.234,50". An unknown
        // periodicity falls back to the first option.
        _chFixo.Checked = c.RemuneracaoFixa; _txtValorFixo.Text = c.ValorFixo.ToString("N2", PtBr); _cboPeriodicidade.SelectedItem = c.PeriodicidadeFixa; if (_cboPeriodicidade.SelectedIndex < 0) _cboPeriodicidade.SelectedIndex = 0;
        _chProducao.Checked = c.RemuneracaoProducao; _txtValorProducao.Text = c.ValorProducaoPadrao.ToString("N2", PtBr);
        _chClt.Checked = c.Clt; _txtCbo.Text = c.Cbo; _txtDependentes.Text = c.Dependentes.ToString();
        AtualizarHabilitacao();
        MostrarFoto();
    }

    /// <summary>
    /// Checks permission, requires a name, copies the trimmed field values into a new Colaborador,
    /// saves it, then raises Salvo.
    /// </summary>
    void Guardar()
    {
        // _id == 0 tells the check whether this is a creation or an edit.
        if (!QuaviVex.App.Ui.PermUi.PodeSalvar(this, "Colaboradores", _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome do colaborador.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Switches to Principal before focusing, since the name box may sit on the hidden
            // panel.
            MostrarAba(0);
            _txtNome.Focus();
            return;
        }
        // Values typed into disabled remuneration fields are saved as they stand. Only the
        // checkboxes say whether they apply.
        var c = new Colaborador
        {
            Id = _id,
            Ativo = _chAtivo.Checked,
            Cpf = _txtCpf.Text.Trim(), Rg = _txtRg.Text.Trim(), Nome = _txtNome.Text.Trim(), Apelido = _txtApelido.Text.Trim(),
            Contato = _txtContato.Text.Trim(), Telefone = _txtTel.Text.Trim(), Celular = _txtCel.Text.Trim(), Email = _txtEmail.Text.Trim(),
            Cep = _txtCep.Text.Trim(), Logradouro = _txtLogr.Text.Trim(), Numero = _txtNum.Text.Trim(), Complemento = _txtCompl.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(), Municipio = _txtMunic.Text.Trim(), Uf = _cboUf.SelectedItem?.ToString() ?? "",
            FotoPath = _fotoPath, Cargo = _txtCargo.Text.Trim(), DataAdmissao = _txtAdmissao.Text.Trim(), DataDemissao = _txtDemissao.Text.Trim(),
            RemuneracaoFixa = _chFixo.Checked, ValorFixo = Dec(_txtValorFixo), PeriodicidadeFixa = _cboPeriodicidade.SelectedItem?.ToString() ?? "Mensal",
            RemuneracaoProducao = _chProducao.Checked, ValorProducaoPadrao = Dec(_txtValorProducao),
            Clt = _chClt.Checked, Cbo = _txtCbo.Text.Trim(), Dependentes = int.TryParse(_txtDependentes.Text.Trim(), out var dep) ? dep : 0,
            Observacoes = _txtObs.Text.Trim(),
        };
        // Keeping the returned id means a second save or a delete works on this record.
        _id = ColaboradorRepositorio.Salvar(c);
        Salvo?.Invoke();
    }

    /// <summary>
    /// An unsaved form just raises Cancelado. Otherwise it checks permission and asks for
    /// confirmation before deleting.
    /// </summary>
    void ExcluirAtual()
    {
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!QuaviVex.App.Ui.PermUi.PodeExcluir(this, "Colaboradores")) return;
        if (MessageBox.Show(this, "Excluir este colaborador?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ColaboradorRepositorio.Excluir(_id);
        // Raises Salvo, not Cancelado, after the delete, the same event Guardar raises after a
        // save.
        Salvo?.Invoke();
    }

    /// <summary>
    /// Parses with NumberStyles.Any in pt-BR, so "R$ 1.234,56" becomes 1234.56. Empty or invalid
    /// text becomes 0.
    /// </summary>
    static decimal Dec(CaixaArredondada c) => decimal.TryParse(c.Text, System.Globalization.NumberStyles.Any, PtBr, out var d) ? d : 0m;
}

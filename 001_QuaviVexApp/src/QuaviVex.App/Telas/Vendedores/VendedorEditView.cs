/*
 * Edit screen for a single salesperson record, with two tabs sharing one content area and a fixed
 * footer holding Save, Delete, New and List buttons. The constructor builds every control once. It
 * then fills them from VendedorRepositorio, or with blank defaults for a new record. _id carries
 * the record identity across calls: 0 marks an unsaved record, which changes the permission check
 * on save and makes Delete act like cancel. Save and delete raise Salvo and List raises Cancelado,
 * so the hosting view decides what to show next. Ctrl+S takes the same save path as the button.
 */
using System.Globalization;
using QuaviVex.App.Infra;
using QuaviVex.App.Telas.Clientes;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendedores;

public sealed class VendedorEditView : UserControl
{
    /// <summary>
    /// Display and parsing share this culture, so decimals round-trip: Carregar writes 1234.5 as
    /// "1.234,50" and Dec reads that text back as 1234.5.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Identity of the record being edited. 0 means not yet stored; Guardar replaces it with the id
    /// the repository returns.
    /// </summary>
    private int _id = 0;
    private readonly Label _lblCadastro = new() { AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
    /// <summary>
    /// Path of the chosen photo file, empty when none is set. MostrarFoto shows the placeholder
    /// whenever this path yields no image.
    /// </summary>
    private string _fotoPath = "";
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    private readonly PictureBox _picFoto = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(138, 108), Location = new Point(10, 32),
        BackColor = Color.Transparent
    };
    private readonly CaixaArredondada _txtCpf = new(), _txtNome = new(), _txtApelido = new(), _txtRg = new(),
                                     _txtContato = new(), _txtTel = new(), _txtCel = new(), _txtEmail = new(),
                                     _txtCep = new(), _txtLogr = new(), _txtNum = new(), _txtBairro = new(),
                                     _txtCompl = new(), _txtMunic = new(), _txtObs = new(true),
                                     _txtComissao = new(), _txtMeta = new(), _txtAdmissao = new();
    private readonly ComboArredondado _cboUf = new();
    private readonly Panel _pnlPrincipal = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
    private readonly Panel _pnlOutras = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24) };
    private readonly BotaoArredondado _tabPrincipal, _tabOutras;
    /// <summary>
    /// Holds the last placeholder icon shown, so MostrarFoto can tell it apart from a loaded photo
    /// and leave it undisposed.
    /// </summary>
    private Image? _placeholder;

    /// <summary>Gravado/excluído — o pai volta para a listagem.</summary>
    public event Action? Salvo;
    /// <summary>Cancelou — volta para a listagem sem gravar.</summary>
    public event Action? Cancelado;

    /// <summary>
    /// Catches Ctrl+S anywhere in the view and saves. Returning true keeps the key from reaching
    /// the focused control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.S | Keys.Control))
        {
            Guardar();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public VendedorEditView(int? vendedorId)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel
        {
            Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0)
        };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("vendedores", "🧑‍💼", "Cadastro de Vendedor"));

        // ---- Abas "pill"
        var abas = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        _tabPrincipal = TabPill("Principal");
        _tabOutras = TabPill("Outras Informações");
        _tabPrincipal.Left = 24;
        // Places the second tab 8 px to the right of the first, whose width TabPill has already
        // set from its text.
        _tabOutras.Left = _tabPrincipal.Right + 8;
        _tabPrincipal.Click += (_, _) => MostrarAba(0);
        _tabOutras.Click += (_, _) => MostrarAba(1);
        abas.Controls.AddRange(new Control[] { _tabPrincipal, _tabOutras });

        // ---- Rodapé fixo (Salvar / Excluir / Novo / Listagem)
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
        _lblCadastro.Location = new Point(24, 24);
        rodape.Controls.Add(_lblCadastro);

        // ---- Conteúdo (as duas abas empilham no mesmo lugar)
        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // Both tab panels are Fill-docked in this one parent; MostrarAba decides which is visible
        // and in front.
        conteudo.Controls.Add(_pnlPrincipal);
        conteudo.Controls.Add(_pnlOutras);

        MontarPrincipal();
        MontarOutras();

        // The Fill content is added first so it is docked last and takes only the space the top
        // and bottom panels leave.
        Controls.Add(conteudo);
        Controls.Add(abas);
        Controls.Add(topo);
        Controls.Add(rodape);   // Dock.Bottom, por último — fica fixo

        // A null, zero or negative id opens a blank record and a positive id loads it. Carregar
        // itself falls back to blank when the id is not found.
        if (vendedorId is > 0)
            Carregar(vendedorId.Value);
        else
            CarregarNovo();
        // Forces the Principal tab on both paths, since Carregar does not switch tabs itself.
        MostrarAba(0);
    }

    private void MontarPrincipal()
    {
        var host = _pnlPrincipal;

        var boxFoto = new PainelArredondado { Location = new Point(24, 16), Size = new Size(158, 196), Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda };
        boxFoto.Controls.Add(new Label { Text = "Foto", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(12, 8), BackColor = Color.Transparent });
        boxFoto.Controls.Add(_picFoto);
        var btnEscolher = UiTheme.BotaoSecundario("Escolher");
        btnEscolher.Image = Icones.Obter("foto", "📷", 22);
        // The centred-icon layout and width recalculation apply only when the factory returned a
        // BotaoArredondado.
        if (btnEscolher is BotaoArredondado be) { be.IconeCentralizado = true; be.RecalcularLargura(); }
        btnEscolher.SetBounds(10, 146, 138, 40);
        btnEscolher.Click += (_, _) => EscolherFoto();
        boxFoto.Controls.Add(btnEscolher);
        host.Controls.Add(boxFoto);

        // The person type is fixed: the radio is checked and disabled, so it only displays the
        // value.
        var radio = new RadioButton { Text = "Física", AutoSize = true, Checked = true, Enabled = false, Font = UiTheme.Base, ForeColor = UiTheme.Texto, BackColor = Color.Transparent, Location = new Point(206, 18) };
        host.Controls.Add(radio);
        _chAtivo.Location = new Point(842, 16);
        host.Controls.Add(_chAtivo);

        // Campo puts each label at the given point and its control 18 px below it. Rows are 58 to
        // 62 px apart, so CPF's 40 px box spans y 70 to 110 before Nome's label at 114.
        Campo(host, "CPF", _txtCpf, 206, 52, 260);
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
        // An empty first item lets index 0 mean no state. Carregar and CarregarNovo fall back to
        // it, and Guardar stores it as an empty string.
        _cboUf.Items.Add("");
        _cboUf.Items.AddRange(Constantes.Ufs);
        Campo(host, "UF", _cboUf, 470, 420, 90);
        Campo(host, "Município", _txtMunic, 576, 420, 386);
        // Observations is the only field given a taller box (74 px).
        Campo(host, "Observações", _txtObs, 24, 482, 938, 74);
    }

    private void MontarOutras()
    {
        // Fields start at x 0 because _pnlOutras already supplies 24 px of padding around this
        // panel.
        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        Campo(host, "Comissão (%)", _txtComissao, 0, 10, 200);
        Campo(host, "Meta de Venda (R$)", _txtMeta, 224, 10, 240);
        Campo(host, "Data de Admissão", _txtAdmissao, 488, 10, 200);
        _pnlOutras.Controls.Add(host);
    }

    private void EscolherFoto()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Selecionar foto do vendedor",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Todos os arquivos|*.*"
        };
        // Cancelling the dialog leaves the current path and picture unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _fotoPath = dlg.FileName;
        MostrarFoto();
    }

    private void MostrarFoto()
    {
        // The old image is captured before the swap and disposed only afterwards, so the
        // PictureBox never holds a disposed image. The current placeholder is excluded from
        // disposal.
        var antiga = _picFoto.Image;
        bool descartar = antiga != null && !ReferenceEquals(antiga, _placeholder);

        if (ImagemUtil.TentarCarregarArquivo(_fotoPath) is { } img)
        {
            _picFoto.Image = img;                         // foto real — adapta ao quadro (Zoom)
            _picFoto.SizeMode = PictureBoxSizeMode.Zoom;
        }
        else
        {
            // With no loadable image, shows the user icon centred at its own size rather than
            // zoomed.
            _picFoto.Image = _placeholder = Icones.Obter("usuario", "👤", 72);   // sem foto: mostra o ícone
            _picFoto.SizeMode = PictureBoxSizeMode.CenterImage;
        }
        if (descartar) antiga!.Dispose();
    }

    /// <summary>
    /// The default height of 40 fits single-line boxes; only Observations passes a larger one.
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

    /// <summary>Aba estilo "pill" (selecionada na cor primária / inativa branca com borda).</summary>
    private BotaoArredondado TabPill(string texto)
    {
        var tab = new BotaoArredondado
        {
            Text = texto,
            Raio = 18,
            Height = 34,
            AutoSize = false,
            Font = new Font("Segoe UI Semibold", 9.5F),
            Cursor = Cursors.Hand,
            BackColor = Color.White,
            ForeColor = UiTheme.Sub,
            CorBorda = UiTheme.Borda,
            Top = 6,
            Padding = new Padding(16, 0, 16, 0)
        };
        // Width is the text width plus 34 px of horizontal room, so a text measuring 60 px gives a
        // 94 px tab.
        tab.Width = TextRenderer.MeasureText(texto, tab.Font).Width + 34;
        return tab;
    }

    private void MostrarAba(int idx)
    {
        _pnlPrincipal.Visible = idx == 0;
        _pnlOutras.Visible = idx == 1;
        EstiloTab(_tabPrincipal, idx == 0);
        EstiloTab(_tabOutras, idx == 1);
        // Besides toggling visibility, brings the chosen panel in front of its sibling, since both
        // occupy the same area.
        if (idx == 0) _pnlPrincipal.BringToFront();
        else _pnlOutras.BringToFront();
    }

    private static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        // Forces a repaint so the new colours appear at once.
        b.Invalidate();
    }

    private void CarregarNovo()
    {
        // Resetting _id makes the next save an insert and makes Delete fall back to cancel.
        _id = 0;
        _fotoPath = "";
        _lblCadastro.Text = "";
        _chAtivo.Checked = true;
        foreach (var t in new[] { _txtCpf, _txtNome, _txtApelido, _txtRg, _txtContato, _txtTel, _txtCel, _txtEmail,
                                  _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtObs, _txtAdmissao })
            t.Text = "";
        // Money fields start at zero, in the pt-BR format that Dec parses.
        _txtComissao.Text = "0,00";
        _txtMeta.Text = "0,00";
        _cboUf.SelectedIndex = 0;
        // With the path cleared, this shows the placeholder and disposes any photo left from the
        // previous record.
        MostrarFoto();
        MostrarAba(0);
    }

    private void Carregar(int id)
    {
        var v = VendedorRepositorio.Obter(id);
        // A record that no longer exists opens as a new blank one instead of failing.
        if (v == null) { CarregarNovo(); return; }
        _id = v.Id;
        _fotoPath = v.FotoPath;
        _lblCadastro.Text = ClienteEditView.FormatarCadastro(v.CriadoEm);
        _chAtivo.Checked = v.Ativo;
        _txtCpf.Text = v.Cpf;
        _txtNome.Text = v.Nome;
        _txtApelido.Text = v.Apelido;
        _txtRg.Text = v.Rg;
        _txtContato.Text = v.Contato;
        _txtTel.Text = v.Telefone;
        _txtCel.Text = v.Celular;
        _txtEmail.Text = v.Email;
        _txtCep.Text = v.Cep;
        _txtLogr.Text = v.Logradouro;
        _txtNum.Text = v.Numero;
        _txtBairro.Text = v.Bairro;
        _txtCompl.Text = v.Complemento;
        _txtMunic.Text = v.Municipio;
        _cboUf.SelectedItem = v.Uf;
        // A stored state that is not in the list leaves no selection, so it is reset to the empty
        // first item.
        if (_cboUf.SelectedIndex < 0) _cboUf.SelectedIndex = 0;
        _txtObs.Text = v.Observacoes;
        _txtComissao.Text = v.Comissao.ToString("N2", PtBr);
        _txtMeta.Text = v.MetaVenda.ToString("N2", PtBr);
        _txtAdmissao.Text = v.DataAdmissao;
        MostrarFoto();
    }

    private void Guardar()
    {
        // The third argument tells the permission check whether this is an insert (_id 0) or an
        // update.
        if (!PermUi.PodeSalvar(this, "Vendedores", _id == 0)) return;   // sem permissão → não grava
        // Name is the only required field. The form returns to the Principal tab first because the
        // name box lives there.
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome do vendedor.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            MostrarAba(0);
            _txtNome.Focus();
            return;
        }

        var v = new Vendedor
        {
            Id = _id, Ativo = _chAtivo.Checked,
            Cpf = _txtCpf.Text.Trim(), Rg = _txtRg.Text.Trim(), Nome = _txtNome.Text.Trim(),
            Apelido = _txtApelido.Text.Trim(), Contato = _txtContato.Text.Trim(), Telefone = _txtTel.Text.Trim(),
            Celular = _txtCel.Text.Trim(), Email = _txtEmail.Text.Trim(), Cep = _txtCep.Text.Trim(),
            Logradouro = _txtLogr.Text.Trim(), Numero = _txtNum.Text.Trim(), Complemento = _txtCompl.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(), Municipio = _txtMunic.Text.Trim(), Uf = _cboUf.SelectedItem?.ToString() ?? "",
            FotoPath = _fotoPath, Comissao = Dec(_txtComissao), MetaVenda = Dec(_txtMeta),
            DataAdmissao = _txtAdmissao.Text.Trim(), Observacoes = _txtObs.Text.Trim()
        };
        // Keeps the id the repository assigns before raising Salvo, which in VendedoresView
        // removes and disposes this view.
        _id = VendedorRepositorio.Salvar(v);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // An unsaved record has nothing to delete, so Delete just leaves the way List does.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, "Vendedores")) return;
        if (MessageBox.Show(this, "Excluir este vendedor?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // After deleting, raises Salvo so the host view returns to the list and reloads it.
        VendedorRepositorio.Excluir(_id);
        Salvo?.Invoke();
    }

    /// <summary>
    /// Accepts any number style in pt-BR, so "1.234,56" reads as 1234.56. Empty or unparseable text
    /// yields 0 rather than an error.
    /// </summary>
    private static decimal Dec(CaixaArredondada c) =>
        decimal.TryParse(c.Text, NumberStyles.Any, PtBr, out var d) ? d : 0m;
}

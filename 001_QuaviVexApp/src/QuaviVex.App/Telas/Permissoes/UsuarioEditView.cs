/*
 * Provides a WinForms screen for editing a user account. It builds a scrollable form at fixed
 * coordinates and fills it either blank or from a stored user. It then validates the input and
 * writes the user, any personal permissions and the photo through the repositories. The group
 * combo and _gruposIds are filled together, so a combo index maps straight to a group id. The
 * _carregando flag stops the group-copy handler from running while fields are set from code, and
 * hosts learn the outcome through Salvo (after a save or delete) or Cancelado (listing, or
 * deleting an unsaved record).
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Permissoes;

public sealed class UsuarioEditView : UserControl
{
    /// <summary>
    /// Zero means a new, unsaved user; Guardar replaces it with the id returned by Salvar, so a
    /// second click on Salvar updates the same record instead of inserting again.
    /// </summary>
    private int _id;
    private readonly FotoCadastroBox _foto = new("Foto do usuário", "usuario", "👤");
    /// <summary>
    /// The loaded user's hash is kept when both password fields are left blank; the loaded login
    /// serves as the login fallback and blocks deleting "admin".
    /// </summary>
    private string _senhaHashAtual = "", _loginAtual = "";
    /// <summary>
    /// Stays parallel to _cboGrupo.Items: both receive the no-group entry first and then each group
    /// in the same order, so any SelectedIndex is a valid index here.
    /// </summary>
    private readonly List<int> _gruposIds = new(); // índice → id (0 = sem grupo)

    private readonly CaixaArredondada _txtCpf = new(false);
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    private readonly CheckBox _chDashboard = UiTheme.Checkbox("Exibe Dashboard");
    private readonly CheckBox _chAdmin = UiTheme.Checkbox("Administrador");
    private readonly CaixaArredondada _txtNome = new(false), _txtLogin = new(false), _txtEmail = new(false),
        _txtCelular = new(false), _txtSenha = new(false), _txtConfirma = new(false);
    private readonly ComboArredondado _cboGrupo = new();
    private readonly CheckBox _chPersonalizar = UiTheme.Checkbox("Personalizar permissões deste usuário (não seguir o grupo)");
    private readonly EditorPermissoes _editor = new();
    /// <summary>
    /// True while Carregar or CarregarNovo set _chPersonalizar, so its CheckedChanged handler does
    /// not overwrite the editor with group permissions before the stored ones are loaded.
    /// </summary>
    private bool _carregando;
    private readonly Panel _pnl = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        BackColor = UiTheme.Fundo
    };

    public event Action? Salvo, Cancelado;

    public UsuarioEditView(int? usuarioId)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        Panel cab = new()
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 14, 24, 0)
        };
        cab.Controls.Add(UiTheme.CabecalhoTitulo("usuario", "👤", "Cadastro de Usuário"));

        Panel rod = new() { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rod.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button bSal = UiTheme.BotaoPrimario("Salvar");
        Button bExc = UiTheme.BotaoSecundario("Excluir");
        Button bNov = UiTheme.BotaoSecundario("Novo");
        Button bLst = UiTheme.BotaoSecundario("Listagem");
        bSal.Click += (_, _) => Guardar();
        bLst.Click += (_, _) => Cancelado?.Invoke();
        bNov.Click += (_, _) => CarregarNovo();
        bExc.Click += (_, _) => ExcluirAtual();
        rod.Controls.Add(UiTheme.BarraDireita(bSal, bExc, bNov, bLst));

        // Must run before Carregar or CarregarNovo, which set the combo's SelectedIndex and search
        // _gruposIds, both filled here.
        MontarForm();
        _txtSenha.Campo.UseSystemPasswordChar = true;
        _txtConfirma.Campo.UseSystemPasswordChar = true;

        // The fill panel is added first, so the header and footer added after it claim the top and
        // bottom edges and the panel takes the space left between them.
        Controls.Add(_pnl);
        Controls.Add(cab);
        Controls.Add(rod);

        // The pattern is false for null, zero and negative ids, so all of those open a blank form.
        if (usuarioId is > 0) Carregar(usuarioId.Value);
        else CarregarNovo();
    }

    private void MontarForm()
    {
        Panel p = _pnl;
        // Campo puts the label at y and the control 18 pixels lower, and rows step by 62 pixels
        // (12, 74, 136, 198, 260).
        Campo(p, "CPF", _txtCpf, 24, 12, 300);
        _chAtivo.Location = new Point(360, 30);
        _chDashboard.Location = new Point(470, 30);
        p.Controls.Add(_chAtivo);
        p.Controls.Add(_chDashboard);

        _foto.Location = new Point(804, 12);
        p.Controls.Add(_foto);

        Campo(p, "Nome Completo", _txtNome, 24, 74, 760);
        Campo(p, "Login (usuário)", _txtLogin, 24, 136, 240);
        Campo(p, "E-mail", _txtEmail, 280, 136, 280);
        Campo(p, "Celular", _txtCelular, 576, 136, 208);
        Campo(p, "Senha", _txtSenha, 24, 198, 300);
        Campo(p, "Confirme a Senha", _txtConfirma, 340, 198, 300);

        _cboGrupo.Items.Add("(sem grupo)");
        _gruposIds.Add(0);
        foreach (Grupo g in GrupoRepositorio.Listar())
        {
            _cboGrupo.Items.Add(g.Descricao);
            _gruposIds.Add(g.Id);
        }
        Campo(p, "Grupo de Permissões", _cboGrupo, 24, 260, 460);
        _chAdmin.Location = new Point(500, 278);
        p.Controls.Add(_chAdmin);
        // Administrator overrides personal permissions, so toggling it must re-evaluate whether
        // the editor is shown.
        _chAdmin.CheckedChanged += (_, _) => AplicarVisibilidadeEditor();

        _chPersonalizar.AutoSize = false;
        _chPersonalizar.Size = new Size(560, 22);
        _chPersonalizar.Location = new Point(24, 320);
        _chPersonalizar.CheckedChanged += (_, _) =>
        {
            AplicarVisibilidadeEditor();
            // A manual check seeds the editor with the selected group's permissions as a starting
            // point; during loading the stored values are used instead.
            if (!_carregando && _chPersonalizar.Checked) PreencherDoGrupo();
        };
        p.Controls.Add(_chPersonalizar);

        _editor.Location = new Point(24, 352);
        p.Controls.Add(_editor);
    }

    /// <summary>
    /// For example, with Administrador checked the editor stays hidden even when Personalizar is
    /// checked.
    /// </summary>
    private void AplicarVisibilidadeEditor() => _editor.Visible = _chPersonalizar.Checked && !_chAdmin.Checked;

    private void PreencherDoGrupo()
    {
        // SelectedIndex -1 (nothing selected) is treated like the no-group entry.
        int gid = _cboGrupo.SelectedIndex >= 0 ? _gruposIds[_cboGrupo.SelectedIndex] : 0;
        if (gid > 0)
        {
            Grupo? g = GrupoRepositorio.Obter(gid);
            if (g != null)
            {
                _editor.Carregar(GrupoRepositorio.Permissoes(gid), g.PdvPermissoes, g.DescontoMaximo,
                    g.NaoAlterarPreco, g.VerTodosPedidos, g.AlterarLimiteCredito);
                return;
            }
        }
        // Reached with no group selected or when Obter returns null, leaving the editor empty with
        // zero discount.
        _editor.Carregar(new List<GrupoPermissao>(), "", 0, false, false, false);
    }

    private void CarregarNovo()
    {
        _id = 0; _senhaHashAtual = ""; _loginAtual = "";
        _txtCpf.Text = ""; _txtNome.Text = ""; _txtLogin.Text = "";
        _txtEmail.Text = ""; _txtCelular.Text = ""; _txtSenha.Text = ""; _txtConfirma.Text = "";
        _foto.Base64 = "";
        _chAtivo.Checked = true; _chDashboard.Checked = true; _chAdmin.Checked = false;
        // Index 0 is the "(sem grupo)" entry added first in MontarForm.
        _cboGrupo.SelectedIndex = 0;
        _txtSenha.Campo.Enabled = true; _txtConfirma.Campo.Enabled = true;
        _carregando = true;
        _chPersonalizar.Checked = false;
        _editor.Carregar(new List<GrupoPermissao>(), "", 0, false, false, false);
        _carregando = false;
        AplicarVisibilidadeEditor();
    }

    private void Carregar(int id)
    {
        Usuario? u = UsuarioRepositorio.Obter(id);
        // An id with no stored user falls back to a blank form, so _id stays 0 and a save creates
        // a new user.
        if (u == null) { CarregarNovo(); return; }
        _id = u.Id; _senhaHashAtual = u.SenhaHash; _loginAtual = u.Login;
        _txtCpf.Text = u.Cpf;
        _txtNome.Text = u.Nome;
        _txtLogin.Text = u.Login;
        _txtEmail.Text = u.Email;
        _txtCelular.Text = u.Celular;
        _txtSenha.Text = ""; _txtConfirma.Text = "";
        _foto.Base64 = FotoCadastroRepositorio.Obter("Usuario", u.Id);
        _chAtivo.Checked = u.Ativo;
        _chDashboard.Checked = u.ExibeDashboard;
        _chAdmin.Checked = u.Administrador;
        // An id absent from _gruposIds, including 0, selects the no-group entry.
        int gi = _gruposIds.IndexOf(u.GrupoId);
        _cboGrupo.SelectedIndex = gi >= 0 ? gi : 0;
        _carregando = true;
        _chPersonalizar.Checked = u.PermissoesProprias;
        if (u.PermissoesProprias)
            _editor.Carregar(UsuarioRepositorio.PermissoesDoUsuario(u.Id), u.PdvPermissoes, u.DescontoMaximo,
                u.NaoAlterarPreco, u.VerTodosPedidos, u.AlterarLimiteCredito);
        else
            _editor.Carregar(new List<GrupoPermissao>(), "", 0, false, false, false);
        _carregando = false;
        AplicarVisibilidadeEditor();
    }

    private void Guardar()
    {
        // The last argument tells the permission check whether this is an insert (_id is 0) or an
        // update.
        if (!Ui.PermUi.PodeSalvar(this, "Usuários", _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtNome.Text)) { Aviso("Informe o Nome Completo."); _txtNome.Focus(); return; }

        string senha = _txtSenha.Text, conf = _txtConfirma.Text;
        // A password is required only for new users; for an existing user, blank fields keep the
        // stored hash.
        if (_id == 0 && string.IsNullOrWhiteSpace(senha)) { Aviso("Informe a senha do novo usuário."); return; }
        if (!string.IsNullOrWhiteSpace(senha) && senha != conf) { Aviso("A senha e a confirmação não conferem."); return; }

        string email = _txtEmail.Text.Trim();
        // Keeps digits only, e.g. "123.456.789-00" becomes "12345678900".
        string cpfDig = new string(_txtCpf.Text.Where(char.IsDigit).ToArray());
        string login = _txtLogin.Text.Trim();
        // A blank login falls back to the loaded login, then the e-mail, then the CPF digits; a
        // new user with no login or e-mail and CPF "123.456.789-00" gets login "12345678900".
        if (login.Length == 0) login = _loginAtual.Length > 0 ? _loginAtual : (email.Length > 0 ? email : cpfDig);
        if (string.IsNullOrWhiteSpace(login))
        { Aviso("Informe o Login (ou um E-mail/CPF, que também servem para entrar)."); _txtLogin.Focus(); return; }
        // The comparison ignores case and skips the record being edited, so "Admin" clashes with
        // an existing "admin" but a user keeps its own login.
        if (UsuarioRepositorio.Listar().Any(x => x.Id != _id && string.Equals(x.Login, login, StringComparison.OrdinalIgnoreCase)))
        { Aviso($"Já existe um usuário com o login \"{login}\". Escolha outro."); _txtLogin.Focus(); return; }
        // The discount is validated only when the editor's values will actually be saved.
        if (_chPersonalizar.Checked && !_chAdmin.Checked && !_editor.DescontoValido) { Aviso("Informe um desconto máximo válido."); return; }

        // A blank password keeps _senhaHashAtual; for a new user a blank password was already
        // rejected above.
        Usuario u = new()
        {
            Id = _id,
            Nome = _txtNome.Text.Trim(),
            Login = login,
            SenhaHash = string.IsNullOrWhiteSpace(senha) ? _senhaHashAtual : Seguranca.Hash(senha),
            Administrador = _chAdmin.Checked,
            Ativo = _chAtivo.Checked,
            Cpf = _txtCpf.Text.Trim(),
            Email = email,
            Celular = _txtCelular.Text.Trim(),
            ExibeDashboard = _chDashboard.Checked,
            GrupoId = _cboGrupo.SelectedIndex >= 0 ? _gruposIds[_cboGrupo.SelectedIndex] : 0,
        };
        // Same condition as the editor's visibility, so an administrator is saved without personal
        // permissions even if Personalizar is checked.
        u.PermissoesProprias = _chPersonalizar.Checked && !_chAdmin.Checked;
        if (u.PermissoesProprias)
        {
            _editor.Coletar(out List<GrupoPermissao> perms, out string pdv, out decimal desc, out bool naoAlt, out bool verTodos, out bool alterarLib);
            u.PdvPermissoes = pdv; u.DescontoMaximo = desc; u.NaoAlterarPreco = naoAlt; u.VerTodosPedidos = verTodos; u.AlterarLimiteCredito = alterarLib;
            _id = UsuarioRepositorio.Salvar(u, perms);
        }
        else _id = UsuarioRepositorio.Salvar(u);

        // Saved after the user so that, for a new record, _id already holds the id returned by
        // Salvar.
        FotoCadastroRepositorio.Salvar("Usuario", _id, _foto.Base64);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // An unsaved record has nothing to delete, so the button just returns to the listing.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!Ui.PermUi.PodeExcluir(this, "Usuários")) return;
        // Exact, case-sensitive match on the login as it was loaded, not on the text box.
        if (_loginAtual == "admin") { Aviso("O usuário administrador padrão não pode ser excluído."); return; }
        if (MessageBox.Show(this, "Excluir este usuário?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        UsuarioRepositorio.Excluir(_id);
        // Salvo is raised after a delete as well, so the host handles both outcomes the same way.
        Salvo?.Invoke();
    }

    private void Aviso(string msg) => MessageBox.Show(this, msg, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Height defaults to 34 pixels, and the label sits 18 pixels above the control at the same x.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        Label lb = UiTheme.RotuloCampo(rotulo);
        lb.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lb);
        host.Controls.Add(ctrl);
    }
}

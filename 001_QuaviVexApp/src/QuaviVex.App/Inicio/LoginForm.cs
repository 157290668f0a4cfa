/*
 * Handles sign-in before the main window opens. The static Autenticar does the whole login without
 * the form: it checks the input, asks UsuarioRepositorio, sets Sessao.Usuario, loads permissions
 * and writes the login audit entry. Entrar sits behind the button and Enter. It shows the error
 * and clears the password on failure, and closes with OK on success.
 */
using QuaviVex.App.Infra;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Inicio;

/// <summary>Login: usuário (ou e-mail/CPF) e senha. Com sucesso, abre a sessão e carrega as permissões.</summary>
public sealed class LoginForm : Form
{
    private readonly CaixaArredondada _txtLogin = new(false), _txtSenha = new(false);

    public LoginForm()
    {
        Text = "QuaviVex - Entrar";
        Icon = UiTheme.IconeApp();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        Size = new Size(400, 360);
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;

        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(28, 16, 28, 8) };
        var logo = new PictureBox
        {
            Image = LogoEmpresa.Obter() ?? UiTheme.LogoMarca(), SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(0, 0), Size = new Size(328, 70), BackColor = Color.Transparent,
        };
        host.Controls.Add(logo);
        Campo(host, "Usuário", _txtLogin, 0, 84);
        Campo(host, "Senha", _txtSenha, 0, 144);
        _txtSenha.Campo.UseSystemPasswordChar = true;
        Controls.Add(host);

        var btnOk = UiTheme.BotaoPrimario("Entrar", UiTheme.Acento);
        var btnCan = UiTheme.BotaoSecundario("Sair");
        btnOk.Click += (_, _) => Entrar();
        btnCan.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(UiTheme.BarraDireita(btnOk, btnCan));
        Controls.Add(barra);
        AcceptButton = btnOk;
        CancelButton = btnCan;
        // Focus is set on Shown, after the window is visible, so it lands in the login box.
        Shown += (_, _) => _txtLogin.Focus();
        UiTheme.Blindar(this);
    }

    /// <summary>Autentica e abre a sessão; devolve a mensagem de erro, ou null quando entrou.</summary>
    public static string? Autenticar(string login, string senha)
    {
        // A blank or whitespace-only login is rejected. A password is rejected only when empty, so
        // spaces can be part of it.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(senha))
            return "Informe o usuário e a senha.";
        var u = UsuarioRepositorio.Autenticar(login.Trim(), senha);
        if (u is null) return "Usuário ou senha inválidos.";
        // The session user is set before permissions load and before the audit entry is written.
        Sessao.Usuario = u.Login;
        Permissoes.Carregar(u);
        AuditoriaRepositorio.Registrar("Sistema", AuditoriaRepositorio.Acoes.Login, "Usuário", u.Id, "Entrou no sistema");
        return null;
    }

    private void Entrar()
    {
        var erro = Autenticar(_txtLogin.Text, _txtSenha.Text);
        if (erro != null)
        {
            MessageBox.Show(this, erro, "Login", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Keeps the login and clears only the password, ready for a retry.
            _txtSenha.Text = "";
            _txtSenha.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(328, 34);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}

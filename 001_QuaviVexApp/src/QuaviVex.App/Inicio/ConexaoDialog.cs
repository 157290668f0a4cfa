/*
 * Lets the user edit a PostgreSQL connection in place on the ConexaoConfig passed in. Testar,
 * Listar and Salvar each first call LerCampos, which copies the text boxes into that same object,
 * so every action uses what is typed now. Because of this, the caller's config also holds the
 * typed values after Testar or Listar, even if the dialog is then cancelled. Only Salvar writes
 * the file and closes with OK. Sair closes with Cancel.
 */
using QuaviVex.App.Infra;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Inicio;

/// <summary>Conexão com o PostgreSQL (servidor, porta, banco, usuário e senha), mostrada
/// quando o banco não responde. Testa, lista os bancos do servidor e salva no conexao.json.</summary>
public sealed class ConexaoDialog : Form
{
    private readonly ConexaoConfig _cfg;
    private readonly CaixaArredondada _txtHost = new(false), _txtPorta = new(false), _txtUsuario = new(false), _txtSenha = new(false);
    private readonly ComboBox _cboBanco = new() { DropDownStyle = ComboBoxStyle.DropDown };
    /// <summary>
    /// A fixed two-line label, so long driver errors wrap instead of widening the dialog.
    /// </summary>
    private readonly Label _lblStatus = new() { AutoSize = false, Size = new Size(380, 44) };

    public ConexaoDialog(ConexaoConfig cfg, string? erro)
    {
        _cfg = cfg;
        Text = "Conexão com o banco de dados";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        Size = new Size(440, 340);
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;

        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 8) };
        // Rows are 60px apart. Campo puts each label at y and its control 18px below it.
        Campo(host, "Servidor", _txtHost, 0, 0, 270);
        Campo(host, "Porta", _txtPorta, 280, 0, 100);
        Campo(host, "Banco de dados", _cboBanco, 0, 60, 270);
        var btnListar = UiTheme.BotaoSecundario("Listar");
        btnListar.Location = new Point(280, 76);
        host.Controls.Add(btnListar);
        Campo(host, "Usuário", _txtUsuario, 0, 120, 185);
        Campo(host, "Senha", _txtSenha, 195, 120, 185);
        _txtSenha.Campo.UseSystemPasswordChar = true;
        _lblStatus.Location = new Point(0, 186);
        _lblStatus.ForeColor = UiTheme.Vermelho;
        // Shows at once the error that made the caller open this dialog.
        _lblStatus.Text = erro ?? "";
        host.Controls.Add(_lblStatus);
        Controls.Add(host);

        _txtHost.Text = cfg.Host;
        _txtPorta.Text = cfg.Porta.ToString();
        _cboBanco.Text = cfg.Database;
        _txtUsuario.Text = cfg.Usuario;
        _txtSenha.Text = cfg.Senha;

        var btnTestar = UiTheme.BotaoSecundario("Testar");
        var btnOk = UiTheme.BotaoPrimario("Salvar e conectar", UiTheme.Acento);
        var btnCan = UiTheme.BotaoSecundario("Sair");
        btnListar.Click += (_, _) => Listar();
        btnTestar.Click += (_, _) => Testar();
        btnOk.Click += (_, _) => Salvar();
        btnCan.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(UiTheme.BarraDireita(btnTestar, btnOk, btnCan));
        Controls.Add(barra);
        // Enter runs Salvar and Esc runs Sair.
        AcceptButton = btnOk;
        CancelButton = btnCan;
        UiTheme.Blindar(this);
    }

    private void LerCampos()
    {
        _cfg.Host = _txtHost.Text.Trim();
        // An empty or non-numeric port falls back to 5432, so "abc" becomes 5432.
        _cfg.Porta = int.TryParse(_txtPorta.Text.Trim(), out var p) ? p : 5432;
        _cfg.Database = _cboBanco.Text.Trim();
        _cfg.Usuario = _txtUsuario.Text.Trim();
        // The password is not trimmed, because leading or trailing spaces may belong to it.
        _cfg.Senha = _txtSenha.Text;
    }

    private void Status(bool ok, string msg)
    {
        _lblStatus.ForeColor = ok ? UiTheme.Verde : UiTheme.Vermelho;
        _lblStatus.Text = msg;
    }

    private void Testar()
    {
        LerCampos();
        var (ok, msg) = Db.TestarConexaoPostgres(_cfg.MontarConnString());
        Status(ok, ok ? "Conectado: " + msg : msg);
    }

    private void Listar()
    {
        LerCampos();
        // Connects to the "postgres" database instead of the typed one, so listing works even when
        // the typed name does not exist. If the string has no "Database=<name>;" exactly as built,
        // it is used unchanged.
        var (ok, msg, bancos) = Db.ListarBancos(_cfg.MontarConnString().Replace($"Database={_cfg.Database};", "Database=postgres;"));
        if (!ok) { Status(false, msg); return; }
        // Only the list is replaced. The typed text in the combo stays.
        _cboBanco.Items.Clear();
        foreach (var b in bancos) _cboBanco.Items.Add(b);
        Status(true, $"{bancos.Count} banco(s) no servidor.");
    }

    private void Salvar()
    {
        LerCampos();
        // If the check fails, the dialog stays open and shows the message.
        if (!_cfg.EstaConfigurado) { Status(false, "Informe servidor, banco e usuário."); return; }
        // A write error is shown in the status label, and the dialog stays open for another try.
        try { _cfg.Salvar(); }
        catch (Exception ex) { Status(false, ex.Message); return; }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}

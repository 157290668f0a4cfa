/*
 * Edits the bank API charging settings of a ContaBancaria in place. The constructor builds the
 * form, and Carregar copies the account's values into the controls. Aplicar copies the controls
 * back into the account, both when OK is pressed and at the start of Testar. Testar copies the
 * settings into a new ContaBancaria with the API forced on. It asks BancoPixFactory for a bank
 * client for that copy and reports the result of TestarConexao in message boxes. Because Testar
 * runs Aplicar, a test writes the form values into the account even if the dialog is then
 * cancelled.
 */
using QuaviVex.Core.Cobrancas.Bancos;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Cobranca;

/// <summary>
/// Configuração da API do banco para geração automática do QR Pix (cobv) e
/// confirmação por webhook.
/// </summary>
public sealed class ApiCobrancaDialog : Form
{
    /// <summary>
    /// The caller's account object; Aplicar writes straight into it, so the caller sees the changes
    /// once the dialog closes.
    /// </summary>
    private readonly ContaBancaria _c;

    private readonly CheckBox _chHabilitar = UiTheme.Checkbox("Habilitar confirmação automática por API do banco");
    private readonly ComboArredondado _cboBanco = new();
    private readonly ComboArredondado _cboAmbiente = new();
    private readonly CaixaArredondada _txtClientId = new(multilinha: false);
    private readonly CaixaArredondada _txtClientSecret = new(multilinha: false);
    private readonly CaixaArredondada _txtAppKey = new(multilinha: false);
    private readonly CaixaArredondada _txtCert = new(multilinha: false);
    private readonly CaixaArredondada _txtKey = new(multilinha: false);
    private readonly CaixaArredondada _txtSenha = new(multilinha: false);
    private readonly CaixaArredondada _txtBaseUrl = new(multilinha: false);

    // Códigos padrão bancários dos bancos integrados.
    private static readonly (string Cod, string Nome)[] Bancos =
    {
        ("077", "Banco Inter"), ("237", "Bradesco"), ("001", "Banco do Brasil"),
    };

    public ApiCobrancaDialog(ContaBancaria conta)
    {
        _c = conta;
        Text = "API de Cobrança do Banco — Pix automático";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 620, 640, 560, 560);

        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(0, 16, 0, 8) };
        _chHabilitar.Location = new Point(24, 8); _chHabilitar.AutoSize = true;
        body.Controls.Add(_chHabilitar);

        // Combo positions follow the order of Bancos, so Carregar and Aplicar convert between the
        // selected index and the bank code by position.
        foreach (var b in Bancos) _cboBanco.Items.Add(b.Nome);
        _cboBanco.SelectedIndex = 0;
        // The x values are relative; Campo adds a 24-pixel left margin to each one.
        Campo(body, "Banco", _cboBanco, x: 0, y: 44, w: 280);
        _cboAmbiente.Items.AddRange(new object[] { "PRODUCAO", "HOMOLOGACAO" });
        _cboAmbiente.SelectedIndex = 0;
        Campo(body, "Ambiente", _cboAmbiente, x: 296, y: 44, w: 260);
        Campo(body, "Client ID", _txtClientId, x: 0, y: 108, w: 556);
        Campo(body, "Client Secret", _txtClientSecret, x: 0, y: 172, w: 556);
        Campo(body, "App Key (gw-app-key — apenas Banco do Brasil)", _txtAppKey, x: 0, y: 236, w: 556);
        Campo(body, "Certificado (.pfx ou .pem/.crt)", _txtCert, x: 0, y: 300, w: 452);
        // The y is 18 below the field's row (300 + 18), which lines the button up with the input
        // box rather than with its label.
        Procurar(body, 460, 318, _txtCert, "Certificados|*.pfx;*.p12;*.pem;*.crt|Todos|*.*");
        Campo(body, "Chave privada (.key/.pem — quando o certificado for PEM separado)", _txtKey, x: 0, y: 364, w: 452);
        Procurar(body, 460, 382, _txtKey, "Chaves|*.key;*.pem|Todos|*.*");
        Campo(body, "Senha do certificado (se .pfx)", _txtSenha, x: 0, y: 428, w: 280);
        Campo(body, "URL base (deixe vazio para o padrão do banco)", _txtBaseUrl, x: 296, y: 428, w: 260);
        // Only the password is masked; the client secret is shown as plain text.
        _txtSenha.Campo.UseSystemPasswordChar = true;
        Controls.Add(body);

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnTeste = UiTheme.BotaoSecundario("Testar conexão");
        var btnOk = UiTheme.BotaoPrimario("OK");
        var btnCancel = UiTheme.BotaoSecundario("Cancelar");
        btnTeste.Click += (_, _) => Testar();
        // Aplicar runs before the dialog closes, so the caller finds the account already updated
        // when ShowDialog returns OK.
        btnOk.Click += (_, _) => { Aplicar(); DialogResult = DialogResult.OK; Close(); };
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(UiTheme.BarraDireita(btnOk, btnCancel, btnTeste));
        Controls.Add(bar);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Runs last, after both combos have their items, so the selections made here can find
        // their entries.
        Carregar();
    }

    private void Carregar()
    {
        _chHabilitar.Checked = _c.CobrancaApiHabilitada;
        var idx = Array.FindIndex(Bancos, b => b.Cod == _c.BancoCodigo);
        // An unknown or empty bank code falls back to the first entry (Banco Inter), and pressing
        // OK would then save "077".
        _cboBanco.SelectedIndex = idx >= 0 ? idx : 0;
        _cboAmbiente.SelectedItem = string.IsNullOrWhiteSpace(_c.ApiAmbiente) ? "PRODUCAO" : _c.ApiAmbiente;
        // If the stored environment matches neither item, no item is selected and this falls back
        // to PRODUCAO.
        if (_cboAmbiente.SelectedIndex < 0) _cboAmbiente.SelectedIndex = 0;
        _txtClientId.Text = _c.ApiClientId;
        _txtClientSecret.Text = _c.ApiClientSecret;
        _txtAppKey.Text = _c.ApiChaveApp;
        _txtCert.Text = _c.ApiCertificadoPath;
        _txtKey.Text = _c.ApiKeyPath;
        _txtSenha.Text = _c.ApiCertificadoSenha;
        _txtBaseUrl.Text = _c.ApiBaseUrl;
    }

    private void Aplicar()
    {
        _c.CobrancaApiHabilitada = _chHabilitar.Checked;
        // Math.Max keeps a -1 selection from indexing outside Bancos.
        _c.BancoCodigo = Bancos[Math.Max(0, _cboBanco.SelectedIndex)].Cod;
        _c.ApiAmbiente = _cboAmbiente.SelectedItem?.ToString() ?? "PRODUCAO";
        _c.ApiClientId = _txtClientId.Text.Trim();
        _c.ApiClientSecret = _txtClientSecret.Text.Trim();
        _c.ApiChaveApp = _txtAppKey.Text.Trim();
        _c.ApiCertificadoPath = _txtCert.Text.Trim();
        _c.ApiKeyPath = _txtKey.Text.Trim();
        // The password is saved untrimmed, because leading or trailing spaces may be part of it.
        _c.ApiCertificadoSenha = _txtSenha.Text;
        _c.ApiBaseUrl = _txtBaseUrl.Text.Trim();
    }

    /// <summary>Tenta autenticar no banco com as credenciais informadas
    /// (aplicadas ao objeto em memória antes do salvamento real).</summary>
    private void Testar()
    {
        // Copies the current form values into _c so the test uses what is on screen.
        Aplicar();
        // The copy sets CobrancaApiHabilitada to true, so the connection can be tested even while
        // the checkbox is unchecked, without turning it on in _c.
        var banco = BancoPixFactory.Para(new ContaBancaria
        {
            Id = _c.Id,
            CobrancaApiHabilitada = true,
            BancoCodigo = _c.BancoCodigo,
            ApiAmbiente = _c.ApiAmbiente,
            ApiClientId = _c.ApiClientId,
            ApiClientSecret = _c.ApiClientSecret,
            ApiChaveApp = _c.ApiChaveApp,
            ApiCertificadoPath = _c.ApiCertificadoPath,
            ApiKeyPath = _c.ApiKeyPath,
            ApiCertificadoSenha = _c.ApiCertificadoSenha,
            ApiBaseUrl = _c.ApiBaseUrl,
            ChavePix = _c.ChavePix,
        });
        // A null result is reported as an unsupported bank or a disabled API.
        if (banco is null)
        {
            MessageBox.Show(this, "Banco não suportado ou API não habilitada.", "Testar conexão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Cursor = Cursors.WaitCursor;
        try
        {
            banco.TestarConexao();
            MessageBox.Show(this, $"Conexão com {banco.Nome} OK — autenticação e certificado válidos.",
                "Testar conexão", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any exception from TestarConexao is caught, and only its message is shown to the
            // user.
            MessageBox.Show(this, "Falha ao conectar:\n\n" + ex.Message, "Testar conexão", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Adds a file-picker button that writes the chosen path into the given text box; the box keeps
    /// its text if the picker is cancelled.
    /// </summary>
    private void Procurar(Panel host, int x, int y, CaixaArredondada destino, string filtro)
    {
        var b = UiTheme.BotaoSecundario("Procurar…");
        b.Location = new Point(x + 24, y); b.Size = new Size(120, 40);
        b.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Filter = filtro };
            if (dlg.ShowDialog(this) == DialogResult.OK) destino.Text = dlg.FileName;
        };
        host.Controls.Add(b);
    }

    /// <summary>
    /// Places the label at (x + 24, y) and the control 18 pixels below it, with a default height of
    /// 40.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x + 24, y);
        ctrl.Location = new Point(x + 24, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}

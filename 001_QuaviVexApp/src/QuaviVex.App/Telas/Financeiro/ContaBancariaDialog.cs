/*
 * Edits one bank account record in a modal form. The constructor builds labelled fields on a
 * scrolling panel and, for a nonzero id, Carregar copies the stored record into them. Salvar
 * requires a name or a bank, copies every field back onto the same _conta object, hands it to the
 * repository and closes with OK so the caller can tell a save from a cancel. _id and _conta are
 * the shared state: Carregar may reset _id to 0 and replace _conta, and Salvar writes _id into the
 * record it saves.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

using System.Globalization;
namespace QuaviVex.App.Telas.Financeiro;

public sealed class ContaBancariaDialog : Form
{
    /// <summary>
    /// Used to format the opening balance in Carregar and to parse it in Salvar, so 1234.5 shows as
    /// "1.234,50" and reads back as 1234.50.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Zero means a new record; Salvar copies it onto _conta.Id, and Carregar sets it back to 0
    /// when the stored record is gone.
    /// </summary>
    private int _id;
    /// <summary>
    /// Holds the record being edited; properties the form doesn't show keep whatever Carregar
    /// loaded, because Salvar overwrites only the listed ones.
    /// </summary>
    private ContaBancaria _conta = new();

    private readonly CaixaArredondada _txtNome       = new();
    private readonly CaixaArredondada _txtBanco      = new();
    private readonly CaixaArredondada _txtAgencia    = new();
    private readonly CaixaArredondada _txtConta      = new();
    private readonly ComboArredondado _cboTipo       = new();
    private readonly CaixaArredondada _txtSaldoInicial = new();
    private readonly CheckBox _chAtivo               = UiTheme.Checkbox("Ativa");
    private readonly CheckBox _chRecebePix           = UiTheme.Checkbox("Receber os PIX do PDV automaticamente nesta conta");
    private readonly CaixaArredondada _txtObs        = new(multiline: true);
    private readonly CaixaArredondada _txtChavePix   = new();
    private readonly ComboArredondado _cboPixTipo    = new();

    public ContaBancariaDialog(int id)
    {
        _id = id;
        Text = id == 0 ? "Nova Conta Bancária" : "Editar Conta Bancária";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 560, 690, 500, 560);

        // Conteúdo
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new Padding(0, 18, 0, 8) };
        // Rows sit 64 px apart, since Campo puts the caption at y and the 40 px control 18 px
        // below it; paired fields start at x 0 and 256 with width 240.
        Campo(host, "Nome / Apelido da conta", _txtNome,        0, 6, 496);
        Campo(host, "Banco",                   _txtBanco,      0, 70, 496);
        Campo(host, "Agência",                 _txtAgencia,    0, 134, 240);
        Campo(host, "Conta",                   _txtConta,      256, 134, 240);

        _cboTipo.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboTipo.Items.AddRange(new object[] { "CORRENTE", "POUPANCA", "CAIXA", "OUTRA" });
        // Preselects CORRENTE so a new account always has a type.
        _cboTipo.SelectedIndex = 0;
        Campo(host, "Tipo", _cboTipo, 0, 198, 240);
        Campo(host, "Saldo inicial (R$)", _txtSaldoInicial, 256, 198, 240);
        _txtSaldoInicial.Text = "0,00";

        _chAtivo.Location = new Point(24, 268);
        _chAtivo.Checked = true;
        host.Controls.Add(_chAtivo);

        Campo(host, "Observações", _txtObs, 0, 300, 496, 70);

        var lblPix = new Label { Text = "Cobrança — Pix", Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, AutoSize = true, Location = new Point(24, 384) };
        host.Controls.Add(lblPix);
        // The first, blank entry is selected by default and is saved as-is when no key type is
        // chosen.
        _cboPixTipo.Items.AddRange(new object[] { "", "CPF", "CNPJ", "EMAIL", "TELEFONE", "ALEATORIA" });
        _cboPixTipo.SelectedIndex = 0;
        Campo(host, "Tipo da chave", _cboPixTipo, 0, 408, 200);
        Campo(host, "Chave Pix (para gerar o QR de recebimento)", _txtChavePix, 0, 472, 496);

        _chRecebePix.Location = new Point(24, 540);
        _chRecebePix.AutoSize = true;
        host.Controls.Add(_chRecebePix);

        var btnApi = UiTheme.BotaoSecundario("Configurar API do banco (Pix automático)…");
        btnApi.Location = new Point(24, 578);
        btnApi.Size = new Size(400, 42);
        // The API dialog receives the _conta object itself, not the form fields, so values typed
        // here but not yet saved are not passed to it.
        btnApi.Click += (_, _) => { using var dApi = new QuaviVex.App.Telas.Cobranca.ApiCobrancaDialog(_conta); dApi.ShowDialog(this); };
        host.Controls.Add(btnApi);
        // Adding the Fill panel before the Bottom footer keeps it first in the z-order, so
        // WinForms docks the footer first and the scrolling content takes only the space left.
        Controls.Add(host);

        // Rodapé
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar   = UiTheme.BotaoPrimario("Salvar");
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnSalvar.Click   += (_, _) => Salvar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        footer.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnCancelar));
        Controls.Add(footer);

        // Enter runs Salvar and Esc cancels.
        AcceptButton = btnSalvar;
        CancelButton = btnCancelar;

        // Loading runs after the combos have their items, so SelectedItem can match the stored
        // values.
        if (id != 0) Carregar(id);
    }

    private void Carregar(int id)
    {
        var existente = ContaBancariaRepositorio.Obter(id);
        if (existente == null) { _id = 0; return; }   // não existe mais → vira novo
        _conta = existente;
        _txtNome.Text      = _conta.Nome;
        _txtBanco.Text     = _conta.Banco;
        _txtAgencia.Text   = _conta.Agencia;
        _txtConta.Text     = _conta.Conta;
        // A stored type that isn't in the list leaves no selection, and the next line falls back
        // to CORRENTE.
        _cboTipo.SelectedItem = _conta.Tipo;
        if (_cboTipo.SelectedIndex < 0) _cboTipo.SelectedIndex = 0;
        _txtSaldoInicial.Text = _conta.SaldoInicial.ToString("N2", PtBr);
        _chAtivo.Checked      = _conta.Ativo;
        _txtObs.Text          = _conta.Observacoes;
        _txtChavePix.Text     = _conta.ChavePix;
        _chRecebePix.Checked  = _conta.RecebePix;
        _cboPixTipo.SelectedItem = _conta.PixTipoChave;
        if (_cboPixTipo.SelectedIndex < 0) _cboPixTipo.SelectedIndex = 0;
    }

    private void Salvar()
    {
        // Rejected only when both are blank; a bank with no nickname is accepted.
        if (_txtNome.Text.Trim().Length == 0 && _txtBanco.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Informe ao menos o nome ou o banco da conta.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _conta.Id            = _id;
        _conta.Nome          = _txtNome.Text.Trim();
        _conta.Banco         = _txtBanco.Text.Trim();
        _conta.Agencia       = _txtAgencia.Text.Trim();
        _conta.Conta         = _txtConta.Text.Trim();
        _conta.Tipo          = _cboTipo.SelectedItem?.ToString() ?? "CORRENTE";
        // Parsed with NumberStyles.Any in pt-BR, so "1.234,50" gives 1234.50; text that doesn't
        // parse, such as "abc", is saved as 0 instead of being rejected.
        _conta.SaldoInicial  = decimal.TryParse(_txtSaldoInicial.Text, NumberStyles.Any, PtBr, out var si) ? si : 0;
        _conta.Ativo         = _chAtivo.Checked;
        _conta.Observacoes    = _txtObs.Text.Trim();
        _conta.ChavePix       = _txtChavePix.Text.Trim();
        _conta.RecebePix      = _chRecebePix.Checked;
        _conta.PixTipoChave   = _cboPixTipo.SelectedItem?.ToString() ?? "";

        // DialogResult becomes OK only after the repository call returns, and ContasBancariasView
        // waits for that result before reloading its grid.
        ContaBancariaRepositorio.Salvar(_conta);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Adds a caption and its control to host, both shifted 24 px right, with the control 18 px
    /// below the caption at the given width and height.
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

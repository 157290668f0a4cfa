/*
 * Shows the service invoices of the configured fiscal environment in a grid, and from there opens
 * the DANFSE viewer, cancels the selected note or swaps the list for an embedded emission screen.
 * The list panel and the emission view share the control. Only one is visible at a time, and the
 * emission view is disposed on return. Each action re-reads the selected note from the repository
 * by the hidden Id column, so it sees current status and keys. NovaNfseForm hosts the same
 * emission view in its own maximized window and turns its Salvo and Cancelado events into OK or
 * Cancel results.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Fiscal;

/// <summary>
/// Notas Fiscais de Serviço (NFS-e): listagem, emissão, DANFSE (PDF) e
/// cancelamento no Ambiente Nacional.
/// </summary>
public sealed class NfseView : UserControl
{
    /// <summary>
    /// Each row's hidden "Id" cell is the only link back to the stored note, and Selecionada relies
    /// on it.
    /// </summary>
    private readonly DataGridView _grid;
    private readonly Label _lblStatus = new() { AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(24, 22) };
    private readonly Panel _painelLista;
    /// <summary>
    /// Non-null only while the emission screen is on display; VoltarDaEmissao removes it, disposes
    /// it and clears this field.
    /// </summary>
    private NovaNfseView? _emissao;

    public NfseView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("nfse", "🧾", "NFS-e — Notas Fiscais de Serviço"));

        var barraAcoes = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 6) };
        var btnNova = UiTheme.BotaoPrimario("Nova NFS-e", UiTheme.Acento);
        btnNova.Width = 170;
        btnNova.Click += (_, _) => Nova();
        var acoes = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        acoes.Controls.Add(btnNova);
        barraAcoes.Controls.Add(acoes);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnPdf = UiTheme.BotaoPrimario("DANFSE / Imprimir") ; btnPdf.Width = 190;
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar NFS-e"); btnCancelar.Width = 160;
        var btnAtualizar = UiTheme.BotaoSecundario("Atualizar"); btnAtualizar.Width = 120;
        btnPdf.Click += (_, _) => VerPdf();
        btnCancelar.Click += (_, _) => Cancelar();
        btnAtualizar.Click += (_, _) => Recarregar();
        rodape.Controls.Add(UiTheme.BarraDireita(btnPdf, btnCancelar, btnAtualizar));
        rodape.Controls.Add(_lblStatus);

        var conteudo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column must keep the name "Id" because Selecionada looks the cell up by
        // that name.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Col("Numero", "Número", 8));
        _grid.Columns.Add(Col("Serie", "Série", 5));
        _grid.Columns.Add(Col("Data", "Emissão", 14));
        _grid.Columns.Add(Col("Tomador", "Tomador", 24));
        _grid.Columns.Add(Col("Codigo", "LC 116", 8));
        _grid.Columns.Add(ColDir("Valor", "Valor", 11));
        _grid.Columns.Add(ColDir("Iss", "ISS", 10));
        _grid.Columns.Add(Col("Situacao", "Situação", 10));
        // A RowIndex of -1 means the header was double-clicked, which is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerPdf(); };
        conteudo.Controls.Add(_grid);

        _painelLista = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _painelLista.Controls.Add(conteudo);
        _painelLista.Controls.Add(barraAcoes);
        _painelLista.Controls.Add(topo);
        // The Fill panel was added first, so the top bars and footer claim their edges before the
        // grid takes the remaining space.
        _painelLista.Controls.Add(rodape);
        Controls.Add(_painelLista);

        Recarregar();
    }

    /// <summary>
    /// Read from the fiscal configuration on every access. A value of 1 is shown as production, and
    /// any other value as homologation.
    /// </summary>
    private int Ambiente => ConfiguracaoFiscalRepositorio.Atual().Ambiente;
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private void Recarregar()
    {
        var lista = NfseRepositorio.Listar(Ambiente);
        _grid.Rows.Clear();
        foreach (var n in lista)
        {
            // Notes without an authority number show their DPS number. Any status other than
            // "CANCELADA" is displayed as "Autorizada". Amounts are pre-formatted for pt-BR, so
            // 1234.5 becomes "1.234,50".
            var i = _grid.Rows.Add(n.Id,
                string.IsNullOrWhiteSpace(n.NumeroNfse) ? n.NumeroDps.ToString() : n.NumeroNfse,
                n.Serie, n.DataEmissao, string.IsNullOrWhiteSpace(n.TomadorNome) ? "—" : n.TomadorNome,
                n.CodTribNacional, n.ValorServico.ToString("N2", PtBr), n.ValorIss.ToString("N2", PtBr),
                n.Status == "CANCELADA" ? "Cancelada" : "Autorizada");
            if (n.Status == "CANCELADA") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
        }
        _lblStatus.Text = $"{lista.Count} NFS-e   ·   ambiente: {(Ambiente == 1 ? "Produção" : "Homologação")}";
    }

    private NotaServico? Selecionada()
    {
        // With no current row this yields null. Otherwise the note is reloaded by Id rather than
        // rebuilt from the grid cells.
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        return id is null ? null : NfseRepositorio.Obter(Convert.ToInt32(id));
    }

    private void Nova()
    {
        _emissao = new NovaNfseView(null) { Dock = DockStyle.Fill };
        _emissao.Cancelado += VoltarDaEmissao;
        // Emitida is captured before VoltarDaEmissao disposes the view and nulls _emissao, because
        // afterwards it could no longer be read.
        _emissao.Salvo += () =>
        {
            var emitida = _emissao?.Emitida;
            VoltarDaEmissao();
            Recarregar();
            if (emitida is not null)
            {
                var num = string.IsNullOrWhiteSpace(emitida.NumeroNfse) ? emitida.NumeroDps.ToString() : emitida.NumeroNfse;
                if (MessageBox.Show(this, $"NFS-e nº {num} emitida com sucesso. Deseja ver / imprimir o DANFSE agora?",
                    "NFS-e", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    AbrirPdf(emitida);
            }
        };
        Controls.Add(_emissao);
        _emissao.BringToFront();
        // Hiding the list keeps it from showing behind or through the emission view.
        _painelLista.Visible = false;
    }

    private void VoltarDaEmissao()
    {
        if (_emissao is not null)
        {
            Controls.Remove(_emissao);
            _emissao.Dispose();
            _emissao = null;
        }
        _painelLista.Visible = true;
        _painelLista.BringToFront();
    }

    private void VerPdf()
    {
        var n = Selecionada();
        if (n is null) { Avisar("Selecione uma NFS-e."); return; }
        AbrirPdf(n);
    }

    /// <summary>
    /// Any failure while building the PDF or showing the viewer becomes a warning box instead of
    /// propagating to the button handler.
    /// </summary>
    private void AbrirPdf(NotaServico n)
    {
        try
        {
            var doc = DanfsePdf.Montar(n, EmpresaRepositorio.Atual());
            // The file name falls back to the DPS number; for example, an empty NumeroNfse and DPS
            // 42 give "NFSe-42".
            var nome = "NFSe-" + (string.IsNullOrWhiteSpace(n.NumeroNfse) ? n.NumeroDps.ToString() : n.NumeroNfse);
            using var visor = new DanfeViewerDialog(doc, n.XmlNfse, nome, n.ChaveAcesso, rotuloDoc: "DANFSE");
            visor.ShowDialog(FindForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível gerar o DANFSE:\n\n" + ex.Message, "NFS-e",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Cancelar()
    {
        var n = Selecionada();
        if (n is null) { Avisar("Selecione uma NFS-e."); return; }
        // The guards run in a set order: selection, then status, then access key. The remote call
        // needs the key, and a note that is already cancelled must not be sent again.
        if (n.Status == "CANCELADA") { Avisar("Esta NFS-e já está cancelada."); return; }
        if (string.IsNullOrWhiteSpace(n.ChaveAcesso))
        { Avisar("Esta NFS-e não tem chave de acesso (não foi autorizada)."); return; }
        // Prompt returns null on cancel and already trims its text. The 15-character minimum is
        // checked here before any service call.
        var motivo = Prompt("Cancelamento da NFS-e", "Justificativa (mínimo 15 caracteres):");
        if (motivo is null) return;
        if (motivo.Trim().Length < 15)
        { Avisar("A justificativa deve ter pelo menos 15 caracteres."); return; }
        try
        {
            // The cursor is restored on both the normal path and the exception path.
            Cursor = Cursors.WaitCursor;
            var empresa = EmpresaRepositorio.Atual();
            var config = ConfiguracaoFiscalRepositorio.Atual();
            // The cancellation always uses reason code 1 and never forces production, so the
            // configuration decides the target environment.
            var r = new NfseCancelamentoService(empresa, config.ParaMotor(empresa.Uf, forcarProducao: false))
                .Cancelar(n.ChaveAcesso!, codigoMotivo: 1, justificativa: motivo.Trim());
            Cursor = Cursors.Default;
            if (r.Ok)
            {
                // The note is marked cancelled locally only after the service reports success; a
                // refusal leaves the local record untouched.
                NfseRepositorio.MarcarCancelada(n.Id, motivo.Trim());
                Recarregar();
                MessageBox.Show(this, $"NFS-e cancelada no Ambiente Nacional.\n\n{r.Motivo}", "NFS-e",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show(this,
                    $"O Ambiente Nacional não registrou o cancelamento.\n\n{r.Motivo}", "NFS-e",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            MessageBox.Show(this, "Falha ao cancelar a NFS-e:\n\n" + ex.Message, "NFS-e",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds a throwaway modal dialog. It returns the trimmed text on Confirm or Enter, and null
    /// on Cancel, Escape or closing the window.
    /// </summary>
    private static string? Prompt(string titulo, string rotulo)
    {
        using var f = new Form
        {
            Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(480, 170), MaximizeBox = false, MinimizeBox = false, BackColor = Color.White,
        };
        // A missing or unloadable icon is ignored so the prompt still opens.
        try { f.Icon = UiTheme.IconeApp(); } catch { }
        f.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(20, 18), Font = UiTheme.Base });
        var t = new TextBox { Location = new Point(20, 44), Width = 440, Font = new Font("Segoe UI", 11), BorderStyle = BorderStyle.FixedSingle, Multiline = true, Height = 56 };
        f.Controls.Add(t);
        var ok = UiTheme.BotaoPrimario("Confirmar", null); ok.MinimumSize = new Size(0, 0); ok.SetBounds(320, 118, 140, 36);
        var cancel = UiTheme.BotaoSecundario("Cancelar"); cancel.MinimumSize = new Size(0, 0); cancel.SetBounds(200, 118, 110, 36);
        ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.Controls.Add(ok); f.Controls.Add(cancel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? t.Text.Trim() : null;
    }

    private void Avisar(string msg) => MessageBox.Show(this, msg, "NFS-e — Horizon Gestão",
        MessageBoxButtons.OK, MessageBoxIcon.Information);

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Right alignment is used for the monetary columns, Valor and ISS.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
    {
        var c = Col(nome, titulo, peso);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    /// <summary>
    /// This hidden column has no header or fill weight because it is never shown.
    /// </summary>
    private static DataGridViewTextBoxColumn ColOculta(string nome) => new() { Name = nome, Visible = false };
}

/// <summary>
/// Janela de emissão de NFS-e — abertura maximizada.
/// </summary>
public sealed class NovaNfseForm : Form
{
    /// <summary>
    /// Forwards the view's result, which is null until an emission completes; callers should read
    /// it after a DialogResult of OK.
    /// </summary>
    public NotaServico? Emitida => _view.Emitida;
    private readonly NovaNfseView _view;

    /// <summary>
    /// The optional sale is passed to the emission view unchanged, and null starts a blank note.
    /// </summary>
    public NovaNfseForm(Venda? vendaOrigem = null)
    {
        Text = "Nova NFS-e — Nota Fiscal de Serviço";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        ClientSize = new Size(1040, 720);
        MinimumSize = new Size(900, 600);
        // The window opens maximized, so ClientSize and MinimumSize only apply once the user
        // restores it.
        WindowState = FormWindowState.Maximized;
        try { Icon = UiTheme.IconeApp(); } catch { }
        _view = new NovaNfseView(vendaOrigem) { Dock = DockStyle.Fill };
        // Saving closes the window with OK, so ShowDialog callers can check the result and then
        // read Emitida.
        _view.Salvo += () => { DialogResult = DialogResult.OK; Close(); };
        _view.Cancelado += () => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(_view);
    }
}

/*
 * Lists the stored MDF-e manifests for the configured fiscal environment and runs the actions
 * available on each one. Recarregar queries the repository with the search text and the
 * environment, then fills the grid. Each action first calls Selecionado, which reloads the full
 * record through the hidden Id column. It then checks Situacao and Encerrado before doing
 * anything. Closing, cancelling and adding a driver all go through Evento, which builds a
 * MdfeEventoService from the current company and fiscal settings, runs the given call and applies
 * the local change only on success. Viewing renders the stored XML, and deletion only touches the
 * repository.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>Lista de MDF-e: emissão, consulta do DAMDFE, encerramento, cancelamento,
/// inclusão de condutor e exclusão.</summary>
public sealed class MdfeListaView : UserControl
{
    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;
    private readonly Label _lblStatus;

    /// <summary>
    /// Read from the fiscal configuration on every access, so each reload follows the current
    /// setting. A value of 1 is shown as Produção and any other value as Homologação.
    /// </summary>
    private int Ambiente => ConfiguracaoFiscalRepositorio.Atual().Ambiente;

    public MdfeListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        _txtBusca = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), PlaceholderText = "Pesquisar por número, placa, chave ou condutor" };
        _grid = new DataGridView();
        _lblStatus = new Label { AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(24, 22) };

        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("faturamento", "🚚", "MDF-e — Manifesto de Documentos Fiscais"));

        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixa = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        // Pressing Enter in the search box runs the same reload as the Buscar button.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        var btnNovo = UiTheme.BotaoPrimario("Novo MDF-e", UiTheme.Acento);
        btnNovo.MinimumSize = new Size(0, 0);
        btnNovo.Height = 34;
        btnNovo.Click += (_, _) => Novo();
        caixa.Controls.Add(_txtBusca);
        caixa.Controls.Add(btnBuscar);
        caixa.Controls.Add(btnNovo);
        barraBusca.Controls.Add(caixa);
        // Lays out the rounded search box by hand. The text box gets the box width minus 320,
        // which leaves room for the two buttons. For example, a bar 1000 wide gives a box 952 wide
        // and a text box 632 wide. Buscar then spans 656 to 764 and Novo spans 772 to 934.
        EventHandler ajustarBusca = (_, _) =>
        {
            caixa.SetBounds(24, 6, Math.Max(460, barraBusca.Width - 48), 46);
            int y = caixa.Height / 2;
            _txtBusca.SetBounds(16, y - _txtBusca.Height / 2, Math.Max(160, caixa.Width - 320), _txtBusca.Height);
            btnBuscar.SetBounds(caixa.Width - 296, y - 17, 108, 34);
            btnNovo.SetBounds(caixa.Width - 180, y - 17, 162, 34);
        };
        barraBusca.Resize += ajustarBusca;
        // Runs once right away so the layout is correct before the first Resize fires.
        ajustarBusca(null, EventArgs.Empty);

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        var btnDamdfe = UiTheme.BotaoPrimario("DAMDFE");
        btnDamdfe.Width = 130;
        var btnEncerrar = UiTheme.BotaoSecundario("Encerrar");
        btnEncerrar.Width = 130;
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnCancelar.Width = 130;
        var btnCondutor = UiTheme.BotaoSecundario("Incluir Condutor");
        btnCondutor.Width = 176;
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnExcluir.Width = 120;

        btnDamdfe.Click += (_, _) => VerDamdfe();
        btnEncerrar.Click += (_, _) => Encerrar();
        btnCancelar.Click += (_, _) => Cancelar();
        btnCondutor.Click += (_, _) => IncluirCondutor();
        btnExcluir.Click += (_, _) => Excluir();

        barra.Controls.Add(UiTheme.BarraDireita(btnDamdfe, btnEncerrar, btnCancelar, btnCondutor, btnExcluir));
        barra.Controls.Add(_lblStatus);

        var miolo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // This hidden column is how Selecionado finds the record. The column order here must match
        // the value order passed to Rows.Add in Recarregar.
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Col("Numero", "Número", 8));
        _grid.Columns.Add(Col("Serie", "Série", 6));
        _grid.Columns.Add(Col("Data", "Emissão", 14));
        _grid.Columns.Add(Col("Percurso", "Percurso", 12));
        _grid.Columns.Add(Col("Placa", "Placa", 10));
        _grid.Columns.Add(Col("Condutor", "Condutor", 20));
        _grid.Columns.Add(Col("QtdNfe", "NF-e", 6));
        _grid.Columns.Add(ColDir("Valor", "Valor Carga", 12));
        _grid.Columns.Add(Col("Situacao", "Situação", 12));
        // Header clicks report RowIndex -1, so they are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDamdfe(); };
        miolo.Controls.Add(_grid);

        // WinForms docks controls in reverse order of addition. The top and bottom bars are placed
        // first, and the Fill panel takes only the space left between them.
        Controls.Add(miolo);
        Controls.Add(barraBusca);
        Controls.Add(topo);
        Controls.Add(barra);

        Recarregar();
    }

    private void Recarregar()
    {
        var lista = MdfeRepositorio.Listar(_txtBusca.Text, Ambiente);
        _grid.Rows.Clear();
        foreach (var m in lista)
        {
            // The value is formatted with the fixed pt-BR culture. The Situação cell shows
            // "Encerrado" whenever the flag is set, whatever Situacao holds.
            int i = _grid.Rows.Add(m.Id, m.Numero, m.Serie, m.DataEmissao, m.Percurso, m.Placa, m.Condutor, m.QtdNfe,
                m.ValorCarga.ToString("N2", PtBr), m.Encerrado ? "Encerrado" : m.Situacao);
            // Red for a cancelled manifest wins over grey for a closed one.
            if (m.Situacao == "Cancelado") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            else if (m.Encerrado) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
        _lblStatus.Text = $"{lista.Count} MDF-e   ·   ambiente: {(Ambiente == 1 ? "Produção" : "Homologação")}";
        _lblStatus.ForeColor = UiTheme.Sub;
    }

    /// <summary>O MDF-e selecionado, carregado por completo.</summary>
    private MdfeArmazenado? Selecionado()
    {
        // CurrentRow is null when the grid is empty, so this returns null and every caller stops
        // with a warning.
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        if (id == null) return null;
        // Reloads the record from the repository by Id instead of trusting the grid cells.
        return MdfeRepositorio.ObterCompleto(Convert.ToInt32(id));
    }

    private void Novo()
    {
        using var f = new MdfeEditForm();
        // The list is refreshed only when the edit form closes with OK.
        if (f.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void VerDamdfe()
    {
        var m = Selecionado();
        if (m == null) { Avisar("Selecione um MDF-e."); return; }
        // The authorized XML is preferred, and the signed XML is the fallback. If neither exists,
        // nothing is rendered.
        string xml = string.IsNullOrWhiteSpace(m.XmlAutorizado) ? m.XmlAssinado : m.XmlAutorizado;
        if (string.IsNullOrWhiteSpace(xml)) { Avisar("Este MDF-e ainda não tem XML (não foi autorizado)."); return; }
        try
        {
            // Errors from building the PDF document or opening the viewer land in the catch below
            // as a warning.
            using var dlg = new DanfeViewerDialog(DamdfePdf.MontarDocumento(xml), xml,
                $"MDF-e {m.Numero}", m.Chave, "DAMDFE");
            dlg.ShowDialog(FindForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível gerar o DAMDFE:\n\n" + ex.Message, "MDF-e",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Encerrar()
    {
        var m = Selecionado();
        if (m == null) { Avisar("Selecione um MDF-e."); return; }
        // Only an authorized manifest whose closing flag is not yet set can be closed. The same
        // gate guards cancelling and adding a driver.
        if (m.Situacao != "Autorizado" || m.Encerrado)
        { Avisar("Só é possível encerrar um MDF-e autorizado e ainda aberto."); return; }
        if (MessageBox.Show(this, $"Encerrar o MDF-e nº {m.Numero}?\n\nO encerramento indica o fim da viagem e é obrigatório após a entrega.",
            "Encerrar MDF-e", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Sends the key, the protocol, the current local time, and the company's UF and
        // municipality code as the closing event.
        Evento(svc => svc.Encerrar(m.Chave, m.Protocolo, DateTime.Now,
                    EmpresaRepositorio.Atual().Uf, EmpresaRepositorio.Atual().CodMunicipio),
               res => { m.Situacao = "Encerrado"; m.Encerrado = true; MdfeRepositorio.Atualizar(m); }, m, "encerrar");
    }

    private void Cancelar()
    {
        var m = Selecionado();
        if (m == null) { Avisar("Selecione um MDF-e."); return; }
        if (m.Situacao != "Autorizado" || m.Encerrado)
        { Avisar("Só é possível cancelar um MDF-e autorizado e não encerrado."); return; }
        // Prompt returns null when the user cancels. Otherwise it returns the trimmed text, which
        // may be empty.
        string? just = Prompt("Cancelamento do MDF-e", "Justificativa (mínimo 15 caracteres):");
        if (just == null) return;

        // On success only Situacao changes to "Cancelado". After that the row turns red and can be
        // deleted.
        Evento(svc => svc.Cancelar(m.Chave, m.Protocolo, just),
               _ => { m.Situacao = "Cancelado"; MdfeRepositorio.Atualizar(m); }, m, "cancelar");
    }

    private void IncluirCondutor()
    {
        var m = Selecionado();
        if (m == null) { Avisar("Selecione um MDF-e."); return; }
        if (m.Situacao != "Autorizado" || m.Encerrado) { Avisar("MDF-e precisa estar autorizado e aberto."); return; }
        string? nome = Prompt("Incluir Condutor", "Nome do condutor:");
        if (nome == null) return;
        string? cpf = Prompt("Incluir Condutor", "CPF do condutor (11 dígitos):");
        if (cpf == null) return;

        // No local field changes on success, so the empty callback leaves the record as it is.
        Evento(svc => svc.IncluirCondutor(m.Chave, nome, cpf, 1), _ => { }, m, "incluir condutor");
    }

    /// <summary>
    /// Shared path for every event. It creates the service, runs the action, and on success applies
    /// onOk, reloads the grid and shows cStat, the reason and the protocol. A rejected event shows
    /// cStat and the reason as a warning. An exception shows the "Falha ao &lt;oque&gt;" error. The
    /// oque argument is a verb phrase placed into both messages.
    /// </summary>
    private void Evento(Func<MdfeEventoService, MdfeEventoResultado> acao, Action<MdfeEventoResultado> onOk,
        MdfeArmazenado m, string oque)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            var emp = EmpresaRepositorio.Atual();
            var cfg = ConfiguracaoFiscalRepositorio.Atual();
            var svc = new MdfeEventoService(emp, cfg.ParaMotor(emp.Uf, false));
            var res = acao(svc);
            // The cursor is restored before any message box, and the catch restores it too when
            // the call throws.
            Cursor = Cursors.Default;

            if (res.Sucesso)
            {
                // The local update comes before Recarregar, so the grid shows the saved state.
                onOk(res);
                Recarregar();
                MessageBox.Show(this, $"Evento registrado na SEFAZ.\n\ncStat {res.CStat} — {res.Motivo}\nProtocolo: {res.Protocolo}",
                    "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(this, $"A SEFAZ não registrou o evento ({oque}).\n\ncStat {res.CStat} — {res.Motivo}",
                    "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            MessageBox.Show(this, "Falha ao " + oque + " o MDF-e:\n\n" + ex.Message, "MDF-e",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Excluir()
    {
        var m = Selecionado();
        if (m == null) { Avisar("Selecione um MDF-e."); return; }
        // Records in any other state, such as cancelled ones, can be deleted. They are removed
        // only from the repository.
        if (m.Situacao == "Autorizado" || m.Situacao == "Encerrado")
        { Avisar("Não é possível excluir um MDF-e autorizado/encerrado. Cancele-o na SEFAZ."); return; }
        if (MessageBox.Show(this, $"Excluir o MDF-e nº {m.Numero}?", "Excluir", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes) return;
        MdfeRepositorio.Excluir(m.Id);
        Recarregar();
    }

    /// <summary>Caixa de texto simples para capturar a justificativa ou um dado do condutor.</summary>
    private static string? Prompt(string titulo, string rotulo)
    {
        // A fresh modal form is built on each call and disposed by the using declaration.
        using var f = new Form
        {
            Text = titulo, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 150), MaximizeBox = false, MinimizeBox = false, BackColor = Color.White
        };
        // A failure to load the icon is ignored so the prompt still opens.
        try { f.Icon = UiTheme.IconeApp(); } catch { }
        f.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(20, 18), Font = UiTheme.Base });
        var t = new TextBox { Location = new Point(20, 44), Width = 420, Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(t);
        var ok = UiTheme.BotaoPrimario("Confirmar");
        ok.MinimumSize = new Size(0, 0);
        ok.SetBounds(300, 96, 140, 36);
        var cancel = UiTheme.BotaoSecundario("Cancelar");
        cancel.MinimumSize = new Size(0, 0);
        cancel.SetBounds(180, 96, 110, 36);
        ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.Controls.Add(ok);
        f.Controls.Add(cancel);
        // Enter confirms and Esc cancels, just like the two buttons.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // The result is null only when the user cancels. Confirming blank input returns an empty
        // string.
        return f.ShowDialog() == DialogResult.OK ? t.Text.Trim() : null;
    }

    private void Avisar(string msg) => MessageBox.Show(this, msg, "MDF-e — Horizon Gestão",
        MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Fixed pt-BR formatting, so 1234.5 with "N2" becomes "1.234,50" on any machine.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The fill weights of the visible columns add up to 100, so each weight is roughly its
    /// percentage of the grid width. Condutor, at 20, gets about a fifth.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
    { var c = Col(nome, titulo, peso); c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; return c; }

    private static DataGridViewTextBoxColumn ColOculta(string nome) { return new DataGridViewTextBoxColumn { Name = nome, Visible = false }; }
}

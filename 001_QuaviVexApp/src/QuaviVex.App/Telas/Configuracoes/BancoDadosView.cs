/*
 * Gathers database administration on one scrolling screen made of three cards. The backup card
 * mirrors the static settings of BackupService: CarregarBackup reads them into the controls and
 * Guardar writes them back. The manual backup saves first and runs BackupService.Executar off the
 * UI thread. The connection card shows the saved server details with a live connection test and
 * the table list, and opens dialogs for the connection and the workstation. The SQL card lets
 * non-administrators run only statements that BancoDadosAdminRepositorio.EhSomenteLeitura accepts,
 * binds the result to a grid and writes an audit entry.
 */
using QuaviVex.App.Infra;
using QuaviVex.App.Inicio;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Gerenciador de Banco de Dados: backup diário (pg_dump) com pasta e retenção, "Fazer backup agora",
/// cópia externa e na nuvem (<see cref="BackupService"/>), a conexão em uso ("Localizar banco…"), a estação /
/// caixa deste PC e as tabelas do banco com uma consulta SQL (comandos só para o administrador).</summary>
public sealed class BancoDadosView : UserControl
{
    private readonly CheckBox _chAuto = UiTheme.Checkbox("Backup automático (1× por dia, após o login)"),
        _chExterna = UiTheme.Checkbox("2ª cópia em outra pasta (rede, pendrive, SSD)"),
        _chNuvem = UiTheme.Checkbox("Cópia na nuvem (clientes com assinatura ativa)");
    private readonly CaixaArredondada _txtPasta = new(), _txtPastaExterna = new(), _txtSql = new(multiline: true);
    /// <summary>
    /// Retention is limited to 1–3650 days, and CarregarBackup clamps the stored value to the same
    /// range.
    /// </summary>
    private readonly NumericUpDown _numDias = new() { Minimum = 1, Maximum = 3650 };
    private readonly Label _lblUltimo = new() { AutoSize = false, ForeColor = UiTheme.Sub },
        _lblConexao = new() { AutoSize = false, ForeColor = UiTheme.Sub };
    private readonly DataGridView _gridTabelas = new() { ReadOnly = true }, _gridSql = new() { ReadOnly = true };

    public BancoDadosView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("bancodados", "🗄️", "Gerenciador de Banco de Dados"));
        var corpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };

        // ── Backup ───────────────────────────────────────────
        var bk = Cartao(corpo, "Backup", 24, 8, 560, 500);
        _chAuto.SetBounds(20, 48, 500, 24); bk.Controls.Add(_chAuto);
        Campo(bk, "Pasta dos backups", _txtPasta, 20, 80, 420);
        var escolher = UiTheme.BotaoSecundario("…"); escolher.SetBounds(450, 102, 50, 38);
        escolher.Click += (_, _) => EscolherPasta(_txtPasta);
        bk.Controls.Add(escolher);
        bk.Controls.Add(new Label { Text = "Manter por (dias)", AutoSize = true, Location = new Point(20, 148), ForeColor = UiTheme.Sub });
        _numDias.SetBounds(20, 170, 90, 28); bk.Controls.Add(_numDias);
        _chExterna.SetBounds(20, 212, 500, 24); bk.Controls.Add(_chExterna);
        Campo(bk, "Pasta da 2ª cópia", _txtPastaExterna, 20, 240, 420);
        var escolher2 = UiTheme.BotaoSecundario("…"); escolher2.SetBounds(450, 262, 50, 38);
        escolher2.Click += (_, _) => EscolherPasta(_txtPastaExterna);
        bk.Controls.Add(escolher2);
        _chNuvem.SetBounds(20, 312, 500, 24); bk.Controls.Add(_chNuvem);
        _lblUltimo.SetBounds(20, 342, 520, 70); bk.Controls.Add(_lblUltimo);
        var salvar = UiTheme.BotaoSecundario("Salvar"); salvar.SetBounds(20, 430, 110, 42);
        // Salvar only writes the settings; no backup is run.
        salvar.Click += (_, _) => { Guardar(); AvisoDialog.Mostrar(FindForm(), "Backup", "Configuração do backup salva.", "✅", UiTheme.Verde, true); };
        var agora = UiTheme.BotaoPrimario("Fazer backup agora", UiTheme.Acento); agora.SetBounds(140, 430, 190, 42);
        // The button is handed to FazerBackupAgora so it can disable it while the backup runs.
        agora.Click += async (_, _) => await FazerBackupAgora(agora);
        var nuvem = UiTheme.BotaoSecundario("Enviar último à nuvem"); nuvem.SetBounds(340, 430, 200, 42);
        nuvem.Click += (_, _) =>
        {
            // The message from the upload is shown whether it succeeds or fails, then the card is
            // reloaded to show the new cloud result.
            var ok = BackupService.EnviarUltimoParaNuvem(out var msg);
            if (ok) AvisoDialog.Mostrar(FindForm(), "Nuvem", msg, "☁️", UiTheme.Verde, true); else AvisoDialog.Atencao(FindForm(), "Nuvem", msg);
            CarregarBackup();
        };
        bk.Controls.AddRange(new Control[] { salvar, agora, nuvem });

        // ── Banco em uso ─────────────────────────────────────
        var db = Cartao(corpo, "Banco de dados em uso", 600, 8, 620, 500);
        _lblConexao.SetBounds(20, 44, 580, 60); db.Controls.Add(_lblConexao);
        var localizar = UiTheme.BotaoSecundario("Localizar banco…"); localizar.SetBounds(20, 108, 170, 38);
        localizar.Click += (_, _) => LocalizarBanco();
        var estacao = UiTheme.BotaoSecundario("Estação / Caixa…"); estacao.SetBounds(200, 108, 170, 38);
        // The workstation dialog is disposed by using once it closes.
        estacao.Click += (_, _) => { using var d = new EstacaoConfigDialog(); d.ShowDialog(FindForm()); };
        db.Controls.Add(localizar); db.Controls.Add(estacao);
        UiTheme.EstilizarGrade(_gridTabelas);
        _gridTabelas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Two columns, table name and approximate row count, filled by CarregarBanco.
        _gridTabelas.Columns.Add("Nome", "Tabela"); _gridTabelas.Columns.Add("Linhas", "Linhas (aprox.)");
        _gridTabelas.SetBounds(20, 158, 580, 320); db.Controls.Add(_gridTabelas);

        // ── Consulta SQL ─────────────────────────────────────
        var sql = Cartao(corpo, "Consulta SQL" + (Core.Permissoes.Administrador ? "" : " (somente leitura)"), 24, 524, 1196, 380);
        _txtSql.SetBounds(20, 44, 1030, 80); sql.Controls.Add(_txtSql);
        var executar = UiTheme.BotaoPrimario("Executar"); executar.SetBounds(1060, 44, 116, 42);
        executar.Click += (_, _) => ExecutarSql();
        sql.Controls.Add(executar);
        UiTheme.EstilizarGrade(_gridSql);
        _gridSql.SetBounds(20, 134, 1156, 226); sql.Controls.Add(_gridSql);

        Controls.Add(corpo); Controls.Add(topo);
        CarregarBackup();
        CarregarBanco();
    }

    private static PainelArredondado Cartao(Control dono, string titulo, int x, int y, int w, int h)
    {
        // Rounded white card with a bold title at (20,16); it adds itself to dono and is returned
        // for its contents.
        var p = new PainelArredondado { Bounds = new Rectangle(x, y, w, h), Raio = 12, CorBorda = UiTheme.Borda, BackColor = Color.White };
        p.Controls.Add(new Label { Text = titulo, AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(20, 16) });
        dono.Controls.Add(p);
        return p;
    }

    private static void Campo(Control dono, string rotulo, Control c, int x, int y, int w)
    {
        dono.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.Sub });
        // The label sits at y, and the 38-pixel control sits 22 pixels below it.
        c.SetBounds(x, y + 22, w, 38);
        dono.Controls.Add(c);
    }

    private void EscolherPasta(CaixaArredondada campo)
    {
        // The folder dialog starts at the folder already typed; the box changes only on OK.
        using var dlg = new FolderBrowserDialog { SelectedPath = campo.Text };
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) campo.Text = dlg.SelectedPath;
    }

    private void CarregarBackup()
    {
        try
        {
            _chAuto.Checked = BackupService.Habilitado;
            _txtPasta.Text = BackupService.Pasta;
            // The stored value is clamped because NumericUpDown.Value throws when set outside
            // Minimum–Maximum.
            _numDias.Value = Math.Clamp(BackupService.ManterDias, 1, 3650);
            _chExterna.Checked = BackupService.CopiaExterna;
            _txtPastaExterna.Text = BackupService.PastaExterna;
            _chNuvem.Checked = BackupService.CopiaNuvem;
            // The property pattern fails on null and on "", so both show "nenhum".
            _lblUltimo.Text = $"Último backup: {(BackupService.UltimoBackup is { Length: > 0 } u ? u : "nenhum")}\n"
                + $"Resultado: {BackupService.UltimoResultado}\nNuvem: {BackupService.NuvemResultado}";
        }
        catch (Exception ex) { _lblUltimo.Text = ex.Message; }
    }

    /// <summary>Grava as opções de backup (parâmetros do banco).</summary>
    public void Guardar()
    {
        // Writes the on-screen options straight to BackupService, trimming both folder paths.
        // Salvar calls it, and so does FazerBackupAgora before running a backup.
        BackupService.Habilitado = _chAuto.Checked;
        BackupService.Pasta = _txtPasta.Text.Trim();
        BackupService.ManterDias = (int)_numDias.Value;
        BackupService.CopiaExterna = _chExterna.Checked;
        BackupService.PastaExterna = _txtPastaExterna.Text.Trim();
        BackupService.CopiaNuvem = _chNuvem.Checked;
    }

    private async Task FazerBackupAgora(Control botao)
    {
        // Saving first makes the backup use the folders and options shown on screen.
        Guardar();
        // Disabling the button blocks a second click from starting another run while this one is
        // in progress.
        botao.Enabled = false; Cursor = Cursors.WaitCursor;
        // The tuple is evaluated left to right, so Executar assigns m before m is read into the
        // second slot.
        var (ok, msg) = await Task.Run(() => (BackupService.Executar(out var m), m));
        // After the await the code resumes on the UI thread, where the button and the cursor can
        // be reset.
        botao.Enabled = true; Cursor = Cursors.Default;
        CarregarBackup();
        if (ok) AvisoDialog.Mostrar(FindForm(), "Backup", msg, "✅", UiTheme.Verde, true); else AvisoDialog.Erro(FindForm(), "Backup", msg);
    }

    private void CarregarBanco()
    {
        var c = ConexaoConfig.Carregar();
        // The connection string already in use is preferred, and one is built from the saved
        // config only when that is null. The text above always shows the saved host, port,
        // database and user.
        var (ok, versao) = Db.TestarConexaoPostgres(Db.PostgresConnString ?? c.MontarConnString());
        _lblConexao.Text = $"Servidor {c.Host}:{c.Porta} · banco {c.Database} · usuário {c.Usuario}\n"
            + (ok ? versao : "Sem conexão: " + versao);
        _gridTabelas.Rows.Clear();
        // Errors while listing tables are ignored and leave the grid empty.
        try { foreach (var t in BancoDadosAdminRepositorio.ListarTabelas()) _gridTabelas.Rows.Add(t.Nome, t.Linhas); } catch { }
    }

    private void LocalizarBanco()
    {
        using var dlg = new ConexaoDialog(ConexaoConfig.Carregar(), null);
        // The dialog stores the connection. This view neither reconnects nor reloads, which is why
        // the message says it applies on the next start.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        AvisoDialog.Mostrar(FindForm(), "Banco de dados", "Conexão salva. Ela vale a partir da próxima vez que o sistema abrir.", "🗄️", UiTheme.Primaria, true);
    }

    private void ExecutarSql()
    {
        var sql = _txtSql.Text.Trim();
        // Blank input does nothing.
        if (sql.Length == 0) return;
        // Non-administrators are limited to statements that EhSomenteLeitura accepts; anything
        // else is refused before it runs.
        if (!Core.Permissoes.Administrador && !BancoDadosAdminRepositorio.EhSomenteLeitura(sql))
        {
            AvisoDialog.Bloqueio(FindForm(), "Consulta SQL", "Só o administrador pode executar comandos que alteram o banco.");
            return;
        }
        try
        {
            var r = BancoDadosAdminRepositorio.Executar(sql);
            // The grid is bound to r.Tabela for both queries and commands.
            _gridSql.DataSource = r.Tabela;
            if (!r.Consulta) AvisoDialog.Mostrar(FindForm(), "Consulta SQL", $"{r.Afetados} linha(s) afetada(s) em {r.Ms} ms.", "✅", UiTheme.Verde, true);
            // After a command, the table list and row counts are reloaded.
            if (!r.Consulta) CarregarBanco();
            // The audit entry keeps at most the first 200 characters of the SQL. An audit failure
            // is ignored, so it never hides the result already shown.
            try { AuditoriaRepositorio.Registrar("Configurações", r.Consulta ? "CONSULTA SQL" : "COMANDO SQL", "Banco", 0, sql.Length > 200 ? sql[..200] : sql); } catch { }
        }
        catch (Exception ex) { AvisoDialog.Erro(FindForm(), "Consulta SQL", ex.Message); }
    }
}

using System.Diagnostics;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Infra;

// Backup automático + manual do banco (pg_dump -Fc). Binário escolhido na instalação.
public static class BackupService
{
    /// <summary>
    /// These are keys in the parameter table. Renaming one makes its saved setting be read as
    /// missing.
    /// </summary>
    private const string KHabilitado = "backup.habilitado";
    private const string KPasta = "backup.pasta";
    private const string KManterDias = "backup.manterdias";
    private const string KUltimo = "backup.ultimo";
    private const string KResultado = "backup.resultado";
    private const string KPgBin = "pg.bin";
    private const string KCopia2 = "backup.copia2";
    private const string KPasta2 = "backup.pasta2";
    private const string KNuvem = "backup.nuvem";
    private const string KNuvemUltimo = "backup.nuvem.ultimo";
    private const string KNuvemResultado = "backup.nuvem.resultado";

    public static bool Habilitado
    {
        // A missing key means enabled, while the external and cloud copies default to off.
        get => (ParametroRepositorio.Obter(KHabilitado) ?? "1") == "1";
        set => ParametroRepositorio.Salvar(KHabilitado, value ? "1" : "0");
    }
    public static string Pasta
    {
        get
        {
            var p = ParametroRepositorio.Obter(KPasta);
            return string.IsNullOrWhiteSpace(p) ? PastaPadrao() : p!;
        }
        set => ParametroRepositorio.Salvar(KPasta, value);
    }
    public static int ManterDias
    {
        // A missing, non-numeric, zero or negative value falls back to 30 days.
        get { int.TryParse(ParametroRepositorio.Obter(KManterDias), out var d); return d <= 0 ? 30 : d; }
        set => ParametroRepositorio.Salvar(KManterDias, value.ToString());
    }
    public static string UltimoBackup => ParametroRepositorio.Obter(KUltimo) ?? "";
    public static string UltimoResultado => ParametroRepositorio.Obter(KResultado) ?? "";

    // Cópia automática para um segundo local (pendrive/nuvem/SSD de segurança)
    public static bool CopiaExterna
    {
        get => (ParametroRepositorio.Obter(KCopia2) ?? "0") == "1";
        set => ParametroRepositorio.Salvar(KCopia2, value ? "1" : "0");
    }
    public static string PastaExterna
    {
        get => ParametroRepositorio.Obter(KPasta2) ?? "";
        set => ParametroRepositorio.Salvar(KPasta2, value);
    }

    // Cópia automática para a nuvem (painel web, gerenciada pelo suporte)
    public static bool CopiaNuvem
    {
        get => (ParametroRepositorio.Obter(KNuvem) ?? "0") == "1";
        set => ParametroRepositorio.Salvar(KNuvem, value ? "1" : "0");
    }
    public static string NuvemUltimo => ParametroRepositorio.Obter(KNuvemUltimo) ?? "";
    public static string NuvemResultado => ParametroRepositorio.Obter(KNuvemResultado) ?? "";

    private static string PastaPadrao() => Path.Combine(Db.RaizDados, "Backups");

    // Backup automático: roda no máximo 1x por dia (na primeira vez do dia que o sistema abre).
    private static bool FeitoHoje()
    {
        // Compares the date part of "yyyy-MM-dd HH:mm" with today. Only a successful backup writes
        // this key, so a failed run retries on the next launch.
        var u = ParametroRepositorio.Obter(KUltimo);
        return !string.IsNullOrWhiteSpace(u) && u.Length >= 10 &&
               u[..10] == DateTime.Now.ToString("yyyy-MM-dd");
    }

    // Dispara o backup em segundo plano se ainda não foi feito hoje (chamado ao abrir o sistema).
    public static void RodarSeNecessario()
    {
        if (!Habilitado || FeitoHoje()) return;
        // A background thread never keeps the process alive. A backup still running when the app
        // exits is cut off.
        new Thread(() =>
        {
            try { Executar(out _); } catch { }
        })
        { IsBackground = true }.Start();
    }

    // Executa o backup. Retorna true se OK; mensagem descreve o resultado.
    public static bool Executar(out string mensagem)
    {
        mensagem = "";
        var exe = AcharPgDump();
        if (exe == null)
        {
            mensagem = "pg_dump não encontrado. Configure o PostgreSQL no Gerenciador de Banco.";
            RegistrarResultado(mensagem);
            return false;
        }
        var c = ConexaoConfig.Carregar();
        try
        {
            Directory.CreateDirectory(Pasta);
            // The name must keep matching "quavivex_*.backup", which cleanup and the cloud resend
            // search for. Two runs in the same second produce the same name.
            var arquivo = Path.Combine(Pasta, $"quavivex_{DateTime.Now:yyyy-MM-dd_HHmmss}.backup");
            var args = new List<string>
            {
                "-h", c.Host, "-p", c.Porta.ToString(), "-U", c.Usuario,
                "-d", c.Database, "-F", "c", "-f", arquivo
            };
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // Each argument is quoted so paths with spaces stay a single argument.
            psi.Arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
            // pg_dump reads PGPASSWORD, so it does not wait on a password prompt in the hidden
            // console.
            psi.EnvironmentVariables["PGPASSWORD"] = c.Senha;

            using var p = Process.Start(psi)!;
            // Stderr is read to the end before waiting, so a full stderr pipe cannot stall the
            // child.
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Success needs both exit code 0 and the file on disk.
            if (p.ExitCode == 0 && File.Exists(arquivo))
            {
                // The date is saved before cleanup and copies, so their failures do not trigger
                // another run the same day.
                ParametroRepositorio.Salvar(KUltimo, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                var kb = new FileInfo(arquivo).Length / 1024.0;
                // Cleanup runs after the new file exists, so the newest-is-kept rule protects this
                // backup.
                LimparAntigos();
                // The copy results only add text. A failed copy never turns this into false.
                mensagem = $"OK · {Path.GetFileName(arquivo)} ({kb:N0} KB)" + CopiarParaExterna(arquivo)
                    + CopiarParaNuvem(arquivo);
                RegistrarResultado(mensagem);
                try { AuditoriaRepositorio.Registrar("Configurações", "BACKUP", "Backup", 0, "Backup automático do banco", mensagem); } catch { }
                return true;
            }
            // Trim drops the trailing space when stderr is empty.
            mensagem = $"Falha (código {p.ExitCode}). {err}".Trim();
            RegistrarResultado(mensagem);
            return false;
        }
        catch (Exception ex)
        {
            mensagem = "Erro: " + ex.Message;
            RegistrarResultado(mensagem);
            return false;
        }
    }

    private static void RegistrarResultado(string msg)
        => ParametroRepositorio.Salvar(KResultado, $"{DateTime.Now:dd/MM/yyyy HH:mm} · {msg}");

    // Copia o backup para a pasta externa configurada (ex: pendrive/nuvem) e aplica a
    // mesma regra de retenção por dias nessa pasta. Retorna um sufixo para a mensagem.
    private static string CopiarParaExterna(string arquivoLocal)
    {
        if (!CopiaExterna) return "";
        var destino = PastaExterna.Trim();
        if (destino.Length == 0) return "  ·  cópia externa: pasta não configurada";
        try
        {
            Directory.CreateDirectory(destino);
            var nome = Path.GetFileName(arquivoLocal);
            // overwrite lets a resend of the same file replace the earlier copy.
            File.Copy(arquivoLocal, Path.Combine(destino, nome), overwrite: true);
            LimparAntigosEm(destino);
            return "  ·  cópia externa OK";
        }
        catch (Exception ex)
        {
            return "  ·  cópia externa FALHOU: " + ex.Message;
        }
    }

    // Copia o backup para a nuvem (painel do suporte), registrando o resultado separado.
    // Falha nunca atrapalha o backup local.
    private static string CopiarParaNuvem(string arquivoLocal)
    {
        if (!CopiaNuvem) return "";
        // ManterDias goes to the server as "manter", so the cloud applies the same day count.
        var (ok, msg) = BackupNuvem.Enviar(arquivoLocal, ManterDias);
        ParametroRepositorio.Salvar(KNuvemResultado, $"{DateTime.Now:dd/MM/yyyy HH:mm} · {(ok ? "OK" : "FALHOU")} · {msg}");
        if (ok) ParametroRepositorio.Salvar(KNuvemUltimo, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        return ok ? "  ·  nuvem OK" : "  ·  nuvem FALHOU: " + msg;
    }

    // Botão manual "Enviar último backup para a nuvem": reenvia o backup mais recente da
    // pasta principal para a nuvem (útil para testar ou recuperar de uma falha). Nunca lança.
    public static bool EnviarUltimoParaNuvem(out string mensagem)
    {
        string? mais = null;
        try
        {
            // "Newest" is decided by CreationTime, not by the timestamp in the name.
            if (Directory.Exists(Pasta))
                mais = Directory.GetFiles(Pasta, "quavivex_*.backup")
                    .OrderByDescending(f => new FileInfo(f).CreationTime).FirstOrDefault();
        }
        catch { }
        if (mais == null) { mensagem = "Não há backup local para enviar. Faça um backup primeiro."; return false; }

        var (ok, msg) = BackupNuvem.Enviar(mais, ManterDias);
        ParametroRepositorio.Salvar(KNuvemResultado, $"{DateTime.Now:dd/MM/yyyy HH:mm} · {(ok ? "OK" : "FALHOU")} · {msg}");
        if (ok) ParametroRepositorio.Salvar(KNuvemUltimo, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        mensagem = (ok ? "Enviado para a nuvem: " : "Falhou: ") + msg;
        return ok;
    }

    private static void LimparAntigos() => LimparAntigosEm(Pasta);

    // Apaga backups além do limite de dias na pasta indicada (usa CreationTime).
    private static void LimparAntigosEm(string pasta)
    {
        try
        {
            // Sorted newest first so Skip(1) always spares one file. Example: with 30 days and
            // every file 40 days old, only the newest remains. A file created 31 days ago is
            // deleted.
            var arquivos = Directory.GetFiles(pasta, "quavivex_*.backup")
                .Select(f => new FileInfo(f)).OrderByDescending(f => f.CreationTime).ToList();
            var limite = DateTime.Now.AddDays(-ManterDias);
            // mantém SEMPRE o backup mais recente, apagando apenas os anteriores vencidos
            foreach (var f in arquivos.Skip(1))
                if (f.CreationTime < limite) try { f.Delete(); } catch { }
        }
        catch { }
    }

    // Localiza pg_dump: binário salvo, depois Program Files (várias versões).
    public static string? AcharPgDump()
    {
        // The saved value is the bin folder, not the executable path.
        var salvo = ParametroRepositorio.Obter(KPgBin);
        if (!string.IsNullOrWhiteSpace(salvo) && File.Exists(Path.Combine(salvo, "pg_dump.exe")))
            return Path.Combine(salvo, "pg_dump.exe");
        // Newer versions are checked first, so the highest installed one wins. For each version
        // the Windows path is tried before the Linux one.
        string[] versoes = { "18", "17", "16", "15", "14", "13", "12" };
        foreach (var v in versoes)
        {
            var candidato = $@"C:\Program Files\PostgreSQL\{v}\bin\pg_dump.exe";
            if (File.Exists(candidato)) return candidato;
            if (File.Exists(candidato = $"/usr/lib/postgresql/{v}/bin/pg_dump")) return candidato; // Linux (Debian)
        }
        return null;
    }
}

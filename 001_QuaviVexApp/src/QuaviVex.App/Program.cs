using QuaviVex.App.Infra;
using QuaviVex.App.Inicio;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App;

/// <summary>Partida do programa: log de erros, máscaras, conexão com o banco, login e janela principal.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogErros.Mostrar(e.Exception, "ThreadException");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) LogErros.Registrar(ex, "UnhandledException");
        };
        MascarasAuto.Instalar();

        // Sem banco alcançável: pede a conexão e tenta de novo.
        var cfg = ConexaoConfig.Carregar();
        while (true)
        {
            cfg.Aplicar();
            try { Db.Inicializar(); break; }
            catch (Exception ex)
            {
                LogErros.Registrar(ex, "Db.Inicializar");
                using var dlg = new ConexaoDialog(cfg, ex.Message);
                if (dlg.ShowDialog() != DialogResult.OK) return;
            }
        }

        using (var login = new LoginForm())
            if (login.ShowDialog() != DialogResult.OK) return;
        // Contas recorrentes: gera os títulos do mês ao abrir o sistema (idempotente).
        try { ContaRecorrenteRepositorio.Gerar(); } catch (Exception ex) { LogErros.Registrar(ex, "ContaRecorrenteRepositorio.Gerar"); }

        Application.Run(new MainForm());
    }
}

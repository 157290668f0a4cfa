using System.Diagnostics;
using QuaviVex.App.Ui;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Infra;

/// <summary>Menu "Verificar Atualização": consulta o arquivo de versão e, havendo versão nova, baixa e aplica
/// o pacote (<see cref="Atualizador"/>) ou abre o link de download.</summary>
public static class VerificacaoAtualizacao
{
    /// <summary>Endereço do versao.json: QUAVIVEX_ATUALIZACAO_URL (ex.: o substituto local) ou o padrão do serviço.</summary>
    public static string Url => Environment.GetEnvironmentVariable("QUAVIVEX_ATUALIZACAO_URL") is { Length: > 0 } u ? u : AtualizacaoService.UrlPadrao;

    public static async void Executar(IWin32Window? dono)
    {
        try
        {
            var info = await AtualizacaoService.VerificarAsync(Url);
            if (info is null)
            {
                AvisoDialog.Mostrar(dono, "Atualização", $"Você já está na versão mais recente ({AtualizacaoService.VersaoAtual}).", "✅", UiTheme.Verde, true);
                return;
            }
            var pergunta = $"Nova versão {info.VersaoTexto} disponível (atual: {AtualizacaoService.VersaoAtual}).\n\n{info.Notas}\n\nBaixar e instalar agora? O sistema será fechado e reaberto.";
            if (MessageBox.Show(dono, pergunta.Replace("\n\n\n", "\n\n"), "Atualização", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (Atualizador.EhPacoteAutomatico(info.Url)) await Atualizador.BaixarEAplicarAsync(info.Url);
            else if (info.Url.Length > 0) Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AvisoDialog.Atencao(dono, "Atualização", "Não foi possível concluir a atualização:\n" + ex.Message);
        }
    }
}

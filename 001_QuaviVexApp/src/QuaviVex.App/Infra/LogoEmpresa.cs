using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Infra;

/// <summary>
/// Cache da logo global da empresa para telas de login e janela principal.
/// A mesma imagem alimenta o ícone da barra e a marca centralizada.
/// </summary>
public static class LogoEmpresa
{
    private static System.Drawing.Bitmap? _fonte;
    // Começa com um valor que nunca bate, para a PRIMEIRA chamada já carregar
    // a imagem; depois daí, o cache só invalida quando o valor muda de verdade.
    private static string _de = "\0";

    public static bool Existe => Garantir() != null;

    public static System.Drawing.Bitmap? Obter()
    {
        var f = Garantir();
        // This returns a copy that the caller owns and may dispose without touching the cache.
        return f is null ? null : new System.Drawing.Bitmap(f);
    }

    public static void Recarregar() => _de = "\0";

    private static System.Drawing.Bitmap? Garantir()
    {
        // A chave do cache combina o tamanho da imagem do banco (LogoImagem)
        // com o caminho do arquivo (LogoPath): muda qualquer um, recarrega.
        Empresa atual;
        // A repository failure acts as an empty company, which gives the key "0|" and no logo.
        try { atual = EmpresaRepositorio.Atual(); }
        catch { atual = new Empresa(); }

        var de = (atual.LogoImagem?.Length ?? 0).ToString() + "|" + atual.LogoPath;
        if (de != _de)
        {
            _de = de;
            // The previous bitmap is disposed before it is replaced. Copies already returned by
            // Obter are unaffected.
            _fonte?.Dispose();
            _fonte = null;
            _fonte = ImagemUtil.LogoBitmap(atual);
        }
        return _fonte;
    }
}

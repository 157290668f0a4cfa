/*
 * Exposes an on/off flag stored through ParametroRepositorio as the text "1" or "0"; any other
 * stored value reads as false.
 */
using QuaviVex.Core.Data;
namespace QuaviVex.Core;

/// <summary>
/// Liga/desliga módulos opcionais do sistema.
/// </summary>
public static class ModulosConfig
{
    private const string ChaveLocacao = "modulo.locacao";

    public static bool LocacaoAtivo
    {
        get => ParametroRepositorio.Obter(ChaveLocacao) == "1";
        set => ParametroRepositorio.Salvar(ChaveLocacao, value ? "1" : "0");
    }
}

using System.Windows.Forms;
using QuaviVex.Core;

namespace QuaviVex.App.Ui;

/// <summary>
/// Checagem de permissão na interface: toda ação de Incluir / Editar / Excluir passa
/// pelo perfil do usuário logado. Sem a permissão, mostra o aviso de bloqueio e
/// devolve false.
/// </summary>
public static class PermUi
{
    public static bool PodeInserir(Control? origem, string modulo) => Exige(origem, Permissoes.Inserir(modulo), modulo, "incluir");
    public static bool PodeEditar(Control? origem, string modulo) => Exige(origem, Permissoes.Editar(modulo), modulo, "editar");
    public static bool PodeExcluir(Control? origem, string modulo) => Exige(origem, Permissoes.Excluir(modulo), modulo, "excluir");

    /// <summary>Passa no "Salvar": edita se já existe, inclui se está criando.
    /// Equivalente a escolher PodeEditar (existente) ou PodeInserir (novo).</summary>
    public static bool PodeSalvar(Control? origem, string modulo, bool novo) =>
        novo ? PodeInserir(origem, modulo) : PodeEditar(origem, modulo);

    /// <summary>
    /// The permission is already evaluated by the caller. This only turns a denial into the
    /// blocking notice and a false result.
    /// </summary>
    static bool Exige(Control? origem, bool permitido, string modulo, string acao)
    {
        if (permitido) return true;
        // With no origin control, or one not yet placed on a form, the notice opens with no owner
        // form.
        AvisoDialog.Bloqueio(origem?.FindForm(), "Permissão negada",
            $"Seu perfil não tem permissão para {acao} em “{modulo}”.\n\nSolicite a um administrador.");
        return false;
    }
}

/*
 * Holds the logged-in user's access rights in static state. Carregar resets that state and refills
 * it from either the user's own permissions or the group's, and the Ver, Inserir, Editar, Excluir
 * and Pdv checks then read it. Administrador makes every check true. PdvDe and DescontoMaximoDe
 * answer the same questions for another user by reading that user or group directly, leaving the
 * loaded state untouched. Until Carregar runs, the checks see only empty sets and false flags.
 */
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core;

/// <summary>
/// Permissões do usuário logado (carregadas do grupo no login).
/// Administrador tem acesso total.
/// </summary>
public static class Permissoes
{
    public static bool Administrador { get; private set; }
    public static int GrupoId { get; private set; }
    public static decimal DescontoMaximo { get; private set; }
    public static bool NaoAlterarPreco { get; private set; }
    public static bool VerTodosPedidos { get; private set; }
    public static bool PodeAlterarLimiteCredito { get; private set; }

    /// <summary>
    /// Clears the previous session first, so switching users leaves no stale grants. A non-admin
    /// with neither own permissions nor a group ends with false flags and a zero discount cap,
    /// which DescontoPermitido treats as unlimited.
    /// </summary>
    public static void Carregar(Usuario u)
    {
        _modulos.Clear();
        _pdv.Clear();
        Administrador       = u.Administrador;
        GrupoId             = u.GrupoId;
        DescontoMaximo      = 0m;
        NaoAlterarPreco     = false;
        VerTodosPedidos     = u.Administrador;
        PodeAlterarLimiteCredito = u.Administrador;
        if (u.Administrador) return;

        if (u.PermissoesProprias)
        {
            // A later row for the same module, compared case-insensitively, overwrites an earlier
            // one.
            foreach (var p in UsuarioRepositorio.PermissoesDoUsuario(u.Id)) _modulos[p.Modulo] = p;
            foreach (var x in Itens(u.PdvPermissoes)) _pdv.Add(x);
            DescontoMaximo  = u.DescontoMaximo;
            NaoAlterarPreco = u.NaoAlterarPreco;
            VerTodosPedidos = u.VerTodosPedidos;
            PodeAlterarLimiteCredito = u.AlterarLimiteCredito;
            return;
        }

        if (u.GrupoId <= 0) return;
        foreach (var p in GrupoRepositorio.Permissoes(u.GrupoId)) _modulos[p.Modulo] = p;
        var g = GrupoRepositorio.Obter(u.GrupoId);
        if (g != null)
        {
            foreach (var x in Itens(g.PdvPermissoes)) _pdv.Add(x);
            DescontoMaximo  = g.DescontoMaximo;
            NaoAlterarPreco = g.NaoAlterarPreco;
            VerTodosPedidos = g.VerTodosPedidos;
            PodeAlterarLimiteCredito = g.AlterarLimiteCredito;
        }
    }

    /// <summary>
    /// Splits a semicolon list, trimming entries and dropping blank ones; null yields nothing, so "
    /// a; ;b" gives a and b.
    /// </summary>
    private static IEnumerable<string> Itens(string? lista)
        => (lista ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>true se o percentual de desconto respeita o teto do usuário logado.
    /// Teto 0 = sem limite. Pequena tolerância para arredondamento de pontos flutuantes.</summary>
    public static bool DescontoPermitido(decimal percentual)
        => Administrador || DescontoMaximo <= 0m || percentual <= DescontoMaximo + 0.001m;

    private static readonly Dictionary<string, GrupoPermissao> _modulos =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _pdv = new(StringComparer.OrdinalIgnoreCase);

    public static bool Ver(string modulo)    => Administrador || (_modulos.TryGetValue(modulo, out var p) && p.Visualizar);
    public static bool Inserir(string modulo)=> Administrador || (_modulos.TryGetValue(modulo, out var p) && p.Inserir);
    public static bool Editar(string modulo) => Administrador || (_modulos.TryGetValue(modulo, out var p) && p.Editar);
    public static bool Excluir(string modulo)=> Administrador || (_modulos.TryGetValue(modulo, out var p) && p.Excluir);

    public static bool Pdv(string permissao) => Administrador || _pdv.Contains(permissao);

    /// <summary>Permissões de um usuário-alvo (ex.: autorizar gaveta no login), sem mudar a sessão.</summary>
    public static bool PdvDe(Usuario u, string permissao)
    {
        if (u.Administrador) return true;
        // Own permissions win over the group. A missing group or a GrupoId of zero or less gives a
        // null list, which Itens turns into no entries.
        var lista = u.PermissoesProprias ? u.PdvPermissoes
            : u.GrupoId > 0 ? GrupoRepositorio.Obter(u.GrupoId)?.PdvPermissoes : null;
        return Itens(lista).Contains(permissao, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Teto de desconto (%) do usuário-alvo; 0 = sem limite.</summary>
    public static decimal DescontoMaximoDe(Usuario u)
    {
        // Administrators get 0, which means no cap, matching DescontoPermitido.
        if (u.Administrador)     return 0m;
        if (u.PermissoesProprias) return u.DescontoMaximo;
        if (u.GrupoId <= 0)      return 0m;
        return GrupoRepositorio.Obter(u.GrupoId)?.DescontoMaximo ?? 0m;
    }
}

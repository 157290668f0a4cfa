using System.Collections.Generic;

namespace QuaviVex.Core.Models;

/// <summary>
/// Page of groups, with Total carried separately from the items on the page.
/// </summary>
public sealed record PaginaGrupos(IReadOnlyList<Grupo> Itens, int Total);

/// <summary>Grupo de usuários e de permissões do PDV.</summary>
public sealed class Grupo
{
    public int Id { get; set; }
    public string Descricao { get; set; } = "";
    public decimal DescontoMaximo { get; set; }     // 0–100
    public bool NaoAlterarPreco { get; set; }
    public bool VerTodosPedidos { get; set; }
    public bool AlterarLimiteCredito { get; set; }
    /// <summary>
    /// New groups start active.
    /// </summary>
    public bool Ativo { get; set; } = true;
    /// <summary>Nomes das permissões do PDV.</summary>
    public string PdvPermissoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

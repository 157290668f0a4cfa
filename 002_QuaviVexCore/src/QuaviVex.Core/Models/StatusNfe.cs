using System.Diagnostics.CodeAnalysis;

namespace QuaviVex.Core.Models;

/// <summary>
/// Status de uma NFe.
/// </summary>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Em higiene posterior; renomear quebraria compat com bases gravadas.")]
public static class StatusNfe
{
    /// <summary>
    /// These are plain uppercase strings, not an enum, so nothing limits a value to these four.
    /// Compare against these constants, not retyped literals.
    /// </summary>
    public const string Autorizada = "AUTORIZADA";
    public const string Rejeitada = "REJEITADA";
    public const string Cancelada = "CANCELADA";
    public const string Denegada = "DENEGADA";
}

/// <summary>
/// Tipo de evento fiscal associado a uma NFe.
/// </summary>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Em higiene posterior; renomear quebraria compat com bases gravadas.")]
public static class TipoEventoNfe
{
    /// <summary>Cancelamento da NFe.</summary>
    public const string Cancelamento = "CANCELAMENTO";
    /// <summary>Carta de correção eletrônica.</summary>
    public const string CartaCorrecao = "CCE";
}

using System.Diagnostics.CodeAnalysis;

namespace QuaviVex.Core.Models;

/// <summary>
/// Status da sessão de caixa PDV.
/// </summary>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Em higiene posterior; renomear quebraria compat com bases gravadas.")]
public static class StatusCaixa
{
    /// <summary>
    /// Const text is compiled into each caller; changing it requires rebuilding them.
    /// </summary>
    public const string Aberto = "ABERTO";
    public const string Fechado = "FECHADO";
}

/*
 * Holds the text codes for sale status and title status as constants, so code compares and stores
 * these exact strings; changing a value would stop it matching rows already saved with the old
 * text.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuaviVex.Core.Models;

/// <summary>
/// Status de uma Venda:
/// Aberto, Convertido, Faturado ou Cancelado.
/// </summary>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Em higiene posterior; renomear quebraria compat com bases gravadas.")]
public static class StatusVenda
{
    public const string Aberto = "ABERTO";
    public const string Convertido = "CONVERTIDO";
    public const string Faturado = "FATURADO";
    public const string Cancelado = "CANCELADO";
}

/// <summary>
/// Title status codes; Aberto and Cancelado have the same text as the sale codes.
/// </summary>
[SuppressMessage("Naming", "CA1724:Type names should not match namespaces",
    Justification = "Em higiene posterior; renomear quebraria compat com bases gravadas.")]
public static class StatusTitulo
{
    public const string Aberto = "ABERTO";
    public const string Pago = "PAGO";
    public const string Parcial = "PARCIAL";
    public const string Cancelado = "CANCELADO";
}

/*
 * Defines an immutable result type carrying generated text, counts and totals.
 */
namespace QuaviVex.Core.Fiscal;

/// <summary>
/// As a positional record, equality compares all five values.
/// </summary>
public sealed record SpedResultado(
    string Texto,
    int    QtdNotas,
    decimal ValorTotal,
    decimal DebitoIcms,
    string  Resumo);

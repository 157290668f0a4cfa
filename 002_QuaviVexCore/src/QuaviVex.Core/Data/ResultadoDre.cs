/*
 * Immutable positional record that holds six decimal result figures.
 */
namespace QuaviVex.Core.Data;

public sealed record ResultadoDre(decimal Receita, decimal Cmv, decimal LucroBruto, decimal Despesas, decimal Resultado, decimal MargemPct);

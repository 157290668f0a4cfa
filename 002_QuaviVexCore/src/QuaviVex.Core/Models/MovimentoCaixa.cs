/*
 * Models cash-register data: single cash movements, the register session they point to through
 * SessaoId, and a computed session summary. ResumoCaixa also exposes its totals under alternate
 * names and derives sales and expected receipts from its per-species list.
 */
namespace QuaviVex.Core.Models;

public sealed class MovimentoCaixa
{
    public int Id { get; set; }
    public string Data { get; set; } = "";
    /// <summary>
    /// A movement built without setting Tipo counts as "ENTRADA".
    /// </summary>
    public string Tipo { get; set; } = "ENTRADA";
    public decimal Valor { get; set; }
    public string Descricao { get; set; } = "";
    public string Origem { get; set; } = "";
    public string Especie { get; set; } = "";
    public int TituloId { get; set; }
    public int SessaoId { get; set; }             // sessão de caixa da estação
    public string CriadoEm { get; set; } = "";
}

public sealed class CaixaSessao
{
    public int    Id              { get; set; }
    public string Operador        { get; set; } = "";
    public decimal ValorAbertura  { get; set; }
    public string AbertoEm        { get; set; } = "";
    public string FechadoEm       { get; set; } = "";
    public string Status          { get; set; } = "ABERTO";
    public decimal ValorFechamento { get; set; }
    public decimal ValorEsperado  { get; set; }
    public string Observacao      { get; set; } = "";
    public int    Estacao         { get; set; } = 1;
    public string ResumoJson      { get; set; } = "";

    /// <summary>
    /// Only the exact, case-sensitive "ABERTO" counts as open; any other status, including empty,
    /// reads as closed.
    /// </summary>
    public bool Aberta => Status == "ABERTO";
}

/// <summary>
/// The four trailing amounts default to zero, so callers may omit them.
/// </summary>
public sealed record ResumoCaixa(
    decimal Abertura,
    decimal Suprimentos,
    decimal Sangrias,
    decimal Recebimentos,
    decimal OutrasSaidas,
    decimal SaldoEsperado,
    IReadOnlyList<(string Especie, decimal Total)> PorEspecie,
    decimal RecebidoDinheiro = 0,
    decimal RecebidoOutras = 0,
    decimal SaidasDinheiro = 0,
    decimal RecebidoPixBanco = 0)
{
    // Nomes usados pelo fechamento do caixa (tela): mesmos valores.
    public decimal FundoAbertura => Abertura;
    /// <summary>
    /// Entradas and Saidas mirror only Suprimentos and Sangrias, not receipts or other exits.
    /// </summary>
    public decimal Entradas => Suprimentos;
    public decimal Saidas => Sangrias;
    /// <summary>
    /// Sums every per-species total, so an empty list gives zero; with sales 100, Suprimentos 20
    /// and Sangrias 30, TotalRecebidoEsperado is 90, and Abertura is not part of it.
    /// </summary>
    public decimal TotalVendas => PorEspecie.Sum(e => e.Total);
    /// <summary>Σ vendas + suprimentos − sangrias.</summary>
    public decimal TotalRecebidoEsperado => TotalVendas + Suprimentos - Sangrias;
}

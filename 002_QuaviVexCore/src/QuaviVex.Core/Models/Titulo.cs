/*
 * Models receivable and payable titles: TipoTitulo holds the two type codes and their labels, and
 * Titulo derives its outstanding balance from value and amount paid.
 */
namespace QuaviVex.Core.Models;

public static class TipoTitulo
{
    public const string Receber = "RECEBER";
    public const string Pagar   = "PAGAR";

    /// <summary>
    /// Any value other than "PAGAR", including unknown or empty codes, gets the receivable label.
    /// </summary>
    public static string Singular(string tipo) =>
        tipo == Pagar ? "Conta a Pagar" : "Conta a Receber";

    public static string Plural(string tipo) =>
        tipo == Pagar ? "Contas a Pagar" : "Contas a Receber";
}

public sealed class Titulo
{
    public int    Id           { get; set; }
    public string Tipo         { get; set; } = TipoTitulo.Receber;
    public string Descricao    { get; set; } = "";
    public decimal Valor       { get; set; }
    public decimal ValorPago   { get; set; }
    public decimal Desconto    { get; set; }
    public decimal Acrescimo   { get; set; }
    /// <summary>
    /// Saldo ignores Desconto and Acrescimo and is clamped at zero: Valor 100 with ValorPago 40
    /// gives 60, and with ValorPago 120 gives 0.
    /// </summary>
    public decimal Saldo       => Math.Max(0, Valor - ValorPago);
    public string OrigemTipo   { get; set; } = "MANUAL";
    public int    OrigemId     { get; set; }
    public int    Parcela      { get; set; } = 1;
    public string PessoaNome   { get; set; } = "";
    public string Documento    { get; set; } = "";
    public string Emissao      { get; set; } = "";
    public string Vencimento   { get; set; } = "";
    public string Especie      { get; set; } = "";
    public string Status       { get; set; } = "ABERTO";
    public string DataPagamento { get; set; } = "";
    public string Observacoes  { get; set; } = "";
    public string CriadoEm     { get; set; } = "";
}

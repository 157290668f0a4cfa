namespace QuaviVex.Core.Models;

/// <summary>
/// Ajuste aplicado a uma semana de vendas ("*" = default).
/// </summary>
public sealed class AjusteSemana
{
    public int      Id        { get; set; }
    /// <summary>
    /// "*" is the default week marker, so a fresh instance is the default adjustment.
    /// </summary>
    public string   Semana    { get; set; } = "*";
    public string   Tipo      { get; set; } = "DESPESA";
    public string   Descricao { get; set; } = "";
    public decimal  Valor     { get; set; }
    public string   Base      { get; set; } = "PACOTE";
    public decimal  Fator     { get; set; }
    public int      Ordem     { get; set; }
}

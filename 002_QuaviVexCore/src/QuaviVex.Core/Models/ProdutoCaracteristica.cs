namespace QuaviVex.Core.Models;

/// <summary>
/// Característica (texto livre) e Valor (texto livre) de um produto.
/// </summary>
public sealed class ProdutoCaracteristica
{
    /// <summary>
    /// Both values default to an empty string, so a new instance never holds null.
    /// </summary>
    public string Caracteristica { get; set; } = "";
    public string Valor          { get; set; } = "";
}

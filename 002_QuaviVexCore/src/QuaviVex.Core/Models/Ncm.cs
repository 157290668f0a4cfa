/*
 * Pairs an NCM code with its description; length is unchecked here.
 */
namespace QuaviVex.Core.Models;

public sealed class Ncm
{
    public string Codigo { get; set; } = "";     // 8 dígitos
    public string Descricao { get; set; } = "";
}

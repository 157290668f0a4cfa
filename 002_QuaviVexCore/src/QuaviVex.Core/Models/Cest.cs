/*
 * Holds a code and its description, both defaulting to empty strings.
 */
namespace QuaviVex.Core.Models;

public sealed class Cest
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
}

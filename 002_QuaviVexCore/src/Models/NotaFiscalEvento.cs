/*
 * Holds one event recorded against a fiscal note, linked by NotaFiscalId, and derives a display
 * label from its type code.
 */
namespace QuaviVex.Core.Models;

public sealed class NotaFiscalEvento
{
    public int    Id              { get; set; }
    public int    NotaFiscalId    { get; set; }
    public string Tipo            { get; set; } = "";
    public int    SeqEvento       { get; set; } = 1;
    public int    CStat           { get; set; }
    public string Motivo          { get; set; } = "";
    public string Protocolo       { get; set; } = "";
    public string DataHora        { get; set; } = "";
    public string Descricao       { get; set; } = "";
    public string XmlProc         { get; set; } = "";
    public string CriadoEm        { get; set; } = "";

    /// <summary>
    /// Only "CANCELAMENTO" and "CCE" get friendly labels; any other code, including an empty one,
    /// is shown raw.
    /// </summary>
    public string TipoRotulo => Tipo switch
    {
        "CANCELAMENTO" => "Cancelamento",
        "CCE"          => "Carta de Correção",
        _              => Tipo
    };
}

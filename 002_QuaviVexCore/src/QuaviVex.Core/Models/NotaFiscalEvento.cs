namespace QuaviVex.Core.Models;

/// <summary>
/// Evento fiscal vinculado a uma NF de saída (cancelamento, CC-e).
/// </summary>
public class NotaFiscalEvento
{
    public int Id { get; set; }
    public int NotaFiscalId { get; set; }
    /// <summary>
    /// ProximaSequenciaCce counts only rows whose Tipo is exactly "CCE"; any other spelling is
    /// skipped.
    /// </summary>
    public string Tipo { get; set; } = "";
    public int? SeqEvento { get; set; }
    public int CStat { get; set; }
    public string? Motivo { get; set; }
    public string? Protocolo { get; set; }
    public DateTime DataHora { get; set; }
    public string? Descricao { get; set; }
    public string? XmlProc { get; set; }
}

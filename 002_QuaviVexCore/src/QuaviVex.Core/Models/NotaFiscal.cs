/*
 * Stores an issued fiscal note linked to a sale by VendaId, keeping its status fields beside the
 * signed and authorized XML.
 */
namespace QuaviVex.Core.Models;

public sealed class NotaFiscal
{
    public int    Id          { get; set; }
    public int    VendaId     { get; set; }
    public string Modelo      { get; set; } = "55";
    public int    Serie       { get; set; } = 1;
    public int    Numero      { get; set; }
    public string Chave       { get; set; } = "";
    public string Protocolo   { get; set; } = "";
    /// <summary>
    /// A new note starts as "REJEITADA", so Autorizada stays false until Status becomes exactly
    /// "AUTORIZADA"; the comparison is case-sensitive.
    /// </summary>
    public string Status      { get; set; } = "REJEITADA";
    public int    CStat       { get; set; }
    public string Motivo      { get; set; } = "";
    public int    Ambiente    { get; set; } = 2;
    public string DataEmissao { get; set; } = "";
    public decimal ValorTotal { get; set; }
    public string XmlAssinado  { get; set; } = "";
    public string XmlAutorizado { get; set; } = "";
    public int    Estacao     { get; set; }
    public string CriadoEm    { get; set; } = "";

    public bool Autorizada => Status == "AUTORIZADA";
}

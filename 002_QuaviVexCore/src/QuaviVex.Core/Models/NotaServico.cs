/*
 * Holds a service note record: tomador data, amounts and rates, tax code, and the DPS and NFS-e
 * XML, with no derived members.
 */
namespace QuaviVex.Core.Models;

public sealed class NotaServico
{
    public int Id { get; set; }
    public int NumeroDps { get; set; }
    public string Serie { get; set; } = "1";
    public string ChaveAcesso { get; set; } = "";
    public string NumeroNfse { get; set; } = "";
    public int CStat { get; set; }
    /// <summary>
    /// Unlike NotaFiscal, Status defaults to "AUTORIZADA", so a fresh record reads as authorized.
    /// </summary>
    public string Status { get; set; } = "AUTORIZADA";
    public string Motivo { get; set; } = "";
    public int Ambiente { get; set; } = 2;
    public string DataEmissao { get; set; } = "";
    public string Competencia { get; set; } = "";
    public string TomadorNome { get; set; } = "";
    public string TomadorDoc { get; set; } = "";
    /// <summary>
    /// These amounts are double while the other models use decimal, so combining them needs
    /// explicit conversions.
    /// </summary>
    public double ValorServico { get; set; }
    public double Aliquota { get; set; }
    public double ValorIss { get; set; }
    public double ValorLiquido { get; set; }
    public string CodTribNacional { get; set; } = "";
    public string Discriminacao { get; set; } = "";
    public string XmlDps { get; set; } = "";
    public string XmlNfse { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

using System.Collections.Generic;

namespace QuaviVex.Core.Models;

/// <summary>
/// Page of captured documents, with Total kept apart from Itens.
/// </summary>
public sealed record PaginaMDe(IReadOnlyList<MDeDocumento> Itens, int Total);

/// <summary>
/// Um documento capturado da SEFAZ pela Manifestação do Destinatário (DF-e). `TipoDoc` diz se é o
/// <c>resNFe</c> (resumo, sem itens) ou uma NF-e completa. `StatusManifesto` guarda a última
/// manifestação feita pelo operador neste documento (vazio = ainda não manifestou).
/// </summary>
public sealed class MDeDocumento
{
    public string Chave { get; set; } = "";
    /// <summary>
    /// Kept as text so leading zeros survive. Numeric ordering needs conversion.
    /// </summary>
    public string Nsu { get; set; } = "";
    /// <summary>Série da NF-e.</summary>
    public string Serie { get; set; } = "";
    public string Numero { get; set; } = "";
    public decimal Valor { get; set; }
    public string Emissao { get; set; } = "";       // yyyy-MM-dd
    /// <summary>CNPJ do emitente.</summary>
    public string CnpjEmit { get; set; } = "";
    public string NomeEmit { get; set; } = "";
    /// <summary>Situação vinda da SEFAZ: "Autorizada", "Cancelada", "Denegada"…</summary>
    public string Situacao { get; set; } = "";
    /// <summary>"resumo" (resNFe) ou "completa" (procNFe/nfeProc).</summary>
    public string TipoDoc { get; set; } = "resumo";
    /// <summary>Última manifestação: "" = ainda não manifestou.</summary>
    public string StatusManifesto { get; set; } = "";
    /// <summary>XML completo do documento.</summary>
    public string Xml { get; set; } = "";
    /// <summary>
    /// Whitespace-only XML counts as absent.
    /// </summary>
    public bool TemXml => !string.IsNullOrWhiteSpace(Xml);
    public string CriadoEm { get; set; } = "";
}

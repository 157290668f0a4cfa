/*
 * Holds the data for printing an NFC-e receipt: document, issuer, consumer, items, payments,
 * totals and authorization, all filled in by the caller through plain setters. Every string
 * property starts as an empty string rather than null. The item and payment lists are read-only
 * references created with the object, so callers add to them instead of replacing them. Only
 * TemConsumidor and QtdItens are computed, and both read the current values on each access.
 */
namespace QuaviVex.Core.Fiscal;

/// <summary>
/// View do DANFE NFC-e (cupom) - dados montados a partir do XML autorizado.
/// Esta classe so carrega os dados; o layout fica no gerador do DANFE.
/// </summary>
public sealed class NfceDanfe
{
    public bool Homologacao { get; set; }

    // ---- documento
    public string Numero { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Modelo { get; set; } = "";
    public string NaturezaOperacao { get; set; } = "";
    public string DataEmissao { get; set; } = "";

    // ---- emitente (cabecalho do cupom)
    public string EmitNome { get; set; } = "";
    public string EmitFantasia { get; set; } = "";
    public string EmitCnpj { get; set; } = "";
    public string EmitIe { get; set; } = "";
    public string EmitIm { get; set; } = "";
    public string EmitLogradouro { get; set; } = "";
    public string EmitNumero { get; set; } = "";
    public string EmitComplemento { get; set; } = "";
    public string EmitBairro { get; set; } = "";
    public string EmitMunicipio { get; set; } = "";
    public string EmitUf { get; set; } = "";
    public string EmitCep { get; set; } = "";
    public string EmitFone { get; set; } = "";

    // ---- consumidor
    public string DestDoc { get; set; } = "";
    /// <summary>
    /// DestDoc and DestNome together drive TemConsumidor. A value of only spaces counts as absent,
    /// so DestDoc "  " with an empty DestNome gives false.
    /// </summary>
    public string DestNome { get; set; } = "";
    public string DestLogradouro { get; set; } = "";
    public string DestNumero { get; set; } = "";
    public string DestBairro { get; set; } = "";
    public string DestMunicipio { get; set; } = "";
    public string DestUf { get; set; } = "";
    public string DestCep { get; set; } = "";

    /// <summary>Itens do cupom.</summary>
    public System.Collections.Generic.List<NfceItem> Itens { get; } = new();

    /// <summary>Formas de pagamento do cupom.</summary>
    public System.Collections.Generic.List<NfcePag> Pagamentos { get; } = new();

    // ---- informacoes complementares (rodape do cupom, quando houver).
    public string InfComplementar { get; set; } = "";
    public string InfFisco { get; set; } = "";

    // ---- totais
    public decimal VProd { get; set; }
    public decimal VDesc { get; set; }
    public decimal VOutro { get; set; }
    public decimal VFrete { get; set; }
    public decimal VSeg { get; set; }
    /// <summary>
    /// VNF and the other totals are stored as given; nothing here sums VProd, VDesc or the item
    /// values to derive or check them.
    /// </summary>
    public decimal VNF { get; set; }
    public decimal VTotTrib { get; set; }
    public decimal Troco { get; set; }

    // ---- autorizacao
    public string Chave { get; set; } = "";
    public string Protocolo { get; set; } = "";
    public string DataAutorizacao { get; set; } = "";
    public string CStatProtocolo { get; set; } = "";
    public string MotivoProtocolo { get; set; } = "";
    public string QrCodeUrl { get; set; } = "";
    public string UrlConsulta { get; set; } = "";

    /// <summary>True se ha documento ou nome do consumidor.</summary>
    public bool TemConsumidor => !string.IsNullOrWhiteSpace(DestDoc) || !string.IsNullOrWhiteSpace(DestNome);

    /// <summary>
    /// Reads Itens.Count on each access, so it follows adds and removals without separate
    /// bookkeeping.
    /// </summary>
    public int QtdItens => Itens.Count;
}

public sealed class NfceItem
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Ncm { get; set; } = "";
    public string Cfop { get; set; } = "";
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    /// <summary>
    /// ValorTotal is kept as given, not derived from Quantidade times ValorUnitario, so whoever
    /// fills the item sets it directly.
    /// </summary>
    public decimal ValorTotal { get; set; }
    public decimal Desconto { get; set; }
    public decimal Outro { get; set; }
}

public sealed class NfcePag
{
    /// <summary>
    /// Rotulo is the label text shown for a payment, paired with its Valor; this class applies no
    /// format or range to either.
    /// </summary>
    public string Rotulo { get; set; } = "";
    public decimal Valor { get; set; }
}

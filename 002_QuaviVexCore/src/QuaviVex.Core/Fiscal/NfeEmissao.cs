using QuaviVex.Core.Models;
using System;
using System.Collections.Generic;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Documento a emitir: uma venda + destinatario.
/// </summary>
public sealed class NfeEmissao
{
    /// <summary>Numero do documento (nNF).</summary>
    public int Numero { get; set; }
    public int Serie { get; set; } = 1;
    /// <summary>
    /// The time is taken in local time when the object is built, not when the document is sent. Set
    /// it again if the document waits before emission.
    /// </summary>
    public DateTime DataEmissao { get; set; } = DateTime.Now;
    public string NaturezaOperacao { get; set; } = "VENDA DE MERCADORIA";
    /// <summary>1=Normal.</summary>
    public int Finalidade { get; set; } = 1;
    /// <summary>0=Nao se aplica, 1=Presencial, 2=Internet, 4=Entrega, 9=Outros.</summary>
    public int IndicadorPresenca { get; set; } = 1;
    /// <summary>True para emitir NFC-e.</summary>
    public bool Nfce { get; set; }
    /// <summary>indFinal: true = consumidor final.</summary>
    public bool ConsumidorFinal { get; set; } = true;

    /// <summary>
    /// This starts as an empty Cliente rather than null, so a missing recipient shows up as empty
    /// fields.
    /// </summary>
    public Cliente Destinatario { get; set; } = new();
    /// <summary>
    /// indIEDest do destinatario (1 = contribuinte, 2 = isento, 9 = nao contribuinte).
    /// </summary>
    public int IndicadorIeDestinatario { get; set; } = 9;

    /// <summary>
    /// The list is settable, so callers may replace it. It starts empty, and nothing here rejects a
    /// document without items.
    /// </summary>
    public List<NfeItem> Itens { get; set; } = new();

    /// <summary>0=CIF (emitente), 1=FOB (destinatario), 2=terceiros, 9=sem frete.</summary>
    public int ModalidadeFrete { get; set; } = 9;

    // ---------------------------------------------------------------
    // Transportador (opcional)
    // ---------------------------------------------------------------
    /// <summary>Razao social ou nome do transportador.</summary>
    public string TransportadoraNome { get; set; } = "";
    /// <summary>CNPJ ou CPF do transportador.</summary>
    public string TransportadoraDoc { get; set; } = "";
    /// <summary>Inscricao estadual do transportador.</summary>
    public string TransportadoraIe { get; set; } = "";
    /// <summary>UF do transportador.</summary>
    public string TransportadoraUf { get; set; } = "";

    // ---------------------------------------------------------------
    // Volumes (opcional)
    // ---------------------------------------------------------------
    public string VolumesQtd { get; set; } = "";
    public string VolumesEspecie { get; set; } = "";
    public string VolumesMarca { get; set; } = "";
    /// <summary>
    /// Weights default to 0, while the volume fields are text that defaults to empty.
    /// </summary>
    public decimal PesoBruto { get; set; }
    public decimal PesoLiquido { get; set; }

    // ---------------------------------------------------------------
    // Local de entrega (opcional)
    // ---------------------------------------------------------------
    public bool TemEntrega { get; set; }
    /// <summary>
    /// This is only a flag. The Entrega fields keep their values whatever it is set to.
    /// </summary>
    public string EntregaDoc { get; set; } = "";
    public string EntregaLogradouro { get; set; } = "";
    public string EntregaNumero { get; set; } = "";
    public string EntregaComplemento { get; set; } = "";
    public string EntregaBairro { get; set; } = "";
    public string EntregaMunicipio { get; set; } = "";
    /// <summary>
    /// The municipality code is kept apart from the name in EntregaMunicipio, and each is filled
    /// independently.
    /// </summary>
    public string EntregaCodMunicipio { get; set; } = "";
    public string EntregaUf { get; set; } = "";
    public string EntregaCep { get; set; } = "";

    // ---------------------------------------------------------------
    // Valores da NF (opcional)
    // ---------------------------------------------------------------
    public decimal ValorFrete { get; set; }
    public decimal ValorSeguro { get; set; }
    public decimal ValorOutrasDespesas { get; set; }
    /// <summary>
    /// This document discount is separate from each item's Desconto. Nothing here spreads it across
    /// Itens or checks it against their sum.
    /// </summary>
    public decimal ValorDesconto { get; set; }

    // ---------------------------------------------------------------
    // Pagamento (opcional)
    // ---------------------------------------------------------------
    public List<NfePagamento> Pagamentos { get; set; } = new();

    // ---------------------------------------------------------------
    // Referenciada
    // ---------------------------------------------------------------
    /// <summary>Chave de acesso da nota referenciada (opcional).</summary>
    public string? ChaveReferenciada { get; set; }

    // ---------------------------------------------------------------
    // Reforma tributaria
    // ---------------------------------------------------------------
    /// <summary>
    /// true quando a emissao deve levar os grupos da reforma tributaria (IBS/CBS/IS).
    /// </summary>
    public bool ReformaTributaria { get; set; }

    // ---------------------------------------------------------------
    // Informacoes complementares (opcional)
    // ---------------------------------------------------------------
    public string InformacoesComplementares { get; set; } = "";
    public string InformacoesFisco { get; set; } = "";
}

/// <summary>Uma linha de item da NF-e, ja com impostos conforme o regime.</summary>
public sealed class NfeItem
{
    public string Codigo { get; set; } = "";
    /// <summary>cEAN/cEANTrib do item.</summary>
    public string CodigoBarras { get; set; } = "";
    public string Descricao { get; set; } = "";
    public string Ncm { get; set; } = "";
    public string Cest { get; set; } = "";
    /// <summary>
    /// This default applies to every item whose Cfop is not set explicitly.
    /// </summary>
    public string Cfop { get; set; } = "5102";
    public string Unidade { get; set; } = "UN";
    /// <summary>
    /// The default is 1, so an item built without a quantity still counts as one unit.
    /// </summary>
    public decimal Quantidade { get; set; } = 1m;
    public decimal ValorUnitario { get; set; }
    public decimal Desconto { get; set; }
    /// <summary>
    /// The total is stored as given, not derived here. For example, 3 units at 2.50 give 7.50 only
    /// if the caller sets it so.
    /// </summary>
    public decimal ValorTotal { get; set; }

    /// <summary>Origem da mercadoria (0=nacional).</summary>
    public int Origem { get; set; } = 0;

    // Simples Nacional
    /// <summary>CSOSN (Simples Nacional).</summary>
    public string Csosn { get; set; } = "102";
    /// <summary>CST do ICMS (regime normal).</summary>
    public string CstIcms { get; set; } = "00";
    /// <summary>
    /// Csosn and CstIcms both always carry a default, so the regime must decide which one applies,
    /// not which one is empty. The ICMS figures are stored, not computed, and IcmsValor is not
    /// derived from IcmsBaseCalculo and IcmsAliquota.
    /// </summary>
    public decimal IcmsBaseCalculo { get; set; }
    public decimal IcmsAliquota { get; set; }
    public decimal IcmsValor { get; set; }
    /// <summary>% de reducao da BC do ICMS.</summary>
    public decimal IcmsReducaoBc { get; set; }

    // PIS/COFINS
    public string CstPis { get; set; } = "07";
    public decimal PisAliquota { get; set; }
    public string CstCofins { get; set; } = "07";
    public decimal CofinsAliquota { get; set; }

    // IBS/CBS
    public string CstIbsCbs { get; set; } = "000";
    public string ClassTribIbsCbs { get; set; } = "000001";
    // Imposto Seletivo
    public bool IsSujeito { get; set; }
    public decimal AliqIs { get; set; }
    public string CstIs { get; set; } = "000";
    /// <summary>
    /// This defaults to empty, unlike the other classification codes, so an item marked IsSujeito
    /// without it carries an empty code.
    /// </summary>
    public string ClassTribIs { get; set; } = "";
    /// <summary>
    /// The rates default to 0. Nothing here checks them against CstIbsCbs or ReformaTributaria.
    /// </summary>
    public decimal AliqIbsUf { get; set; }
    public decimal AliqIbsMun { get; set; }
    public decimal AliqCbs { get; set; }
    /// <summary>% de reducao de IBS/CBS.</summary>
    public decimal ReducaoIbsCbs { get; set; }
}

/// <summary>Forma de pagamento (pag/detPag).</summary>
public sealed class NfePagamento
{
    /// <summary>tPag: 01=Dinheiro, 03=Cartao credito, 04=Cartao debito, 17=PIX...</summary>
    public string Meio { get; set; } = "01";
    /// <summary>xPag - descricao livre. Opcional.</summary>
    public string Descricao { get; set; } = "";
    /// <summary>
    /// Nothing here checks the sum of Pagamentos against the note total.
    /// </summary>
    public decimal Valor { get; set; }
    /// <summary>Vencimento (opcional).</summary>
    public string Vencimento { get; set; } = "";
}

/// <summary>Resultado enxuto devolvido pelo emissor.</summary>
public sealed record NfeEmissaoResultado(
    bool Autorizado,
    int CStat,
    string Motivo,
    string Chave,
    string Protocolo,
    string XmlAutorizado,
    string XmlAssinado,
    bool FalhaComunicacao = false);

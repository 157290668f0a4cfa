namespace QuaviVex.Core.Models;

/// <summary>
/// Perfil de tributação — catálogo de alíquotas/CST/CFOP/CSOSN. Se vinculado ao Produto,
/// fornece a tributação na emissão da NF-e; se vinculado à Transportadora, fornece a do CT-e.
/// Editável no módulo de Tributação (espelho do GestãoDemandas).
/// </summary>
public sealed class Tributacao
{
    public int Id { get; set; }
    public string Descricao { get; set; } = "";
    public bool Ativo { get; set; } = true;

    /// <summary>Estadual (padrão) ou Interestadual — seleciona o perfil certo na emissão da NF-e.</summary>
    public string Escopo { get; set; } = "Estadual";

    /// <summary>ICMS normal — CST (2 dígitos).</summary>
    public string Cst { get; set; } = "";
    /// <summary>ICMS normal — CSOSN (3 dígitos, Simples Nacional).</summary>
    public string Csosn { get; set; } = "";
    /// <summary>Origem da mercadoria (0=nacional...).</summary>
    public string Origem { get; set; } = "0";

    /// <summary>
    /// Cst and Csosn are both stored, and no field here says which tax regime applies. A profile
    /// may carry either or both, and the issuing code has to choose.
    /// </summary>
    public decimal AliquotaIcms { get; set; }
    public decimal ReducaoBc { get; set; }
    /// <summary>MVA/IVA-ST (%) — usado em ICMS-ST (CST 10).</summary>
    public decimal Mva { get; set; }
    /// <summary>CFOP padrão (interestadual: 6xxx; estadual: 5xxx).</summary>
    public string Cfop { get; set; } = "";
    public string Observacoes { get; set; } = "";

    /// <summary>
    /// The PIS, COFINS and IPI rates do not vary with Escopo. Each profile holds one value for each
    /// of them.
    /// </summary>
    public decimal AliquotaPis { get; set; }
    public decimal AliquotaCofins { get; set; }
    public decimal AliquotaIpi { get; set; }
    public string CriadoEm { get; set; } = "";
}

public sealed record PaginaTributacoes(IReadOnlyList<Tributacao> Itens, int Total);

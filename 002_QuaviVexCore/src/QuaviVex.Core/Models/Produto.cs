namespace QuaviVex.Core.Models;

public sealed class Produto
{
    public int Id { get; set; }
    public string Codigo { get; set; } = "";
    public string CodigoBarras { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public string Nome { get; set; } = "";
    /// <summary>Descrição/observações do produto.</summary>
    public string Descricao { get; set; } = "";
    public string Grupo { get; set; } = "";
    public string Subgrupo { get; set; } = "";
    public string Colecao { get; set; } = "";
    public string Classificacao { get; set; } = "Produto";
    public string UnidadeSaida { get; set; } = "UN";
    public string UnidadeEntrada { get; set; } = "";
    public string UnidadeEstocagem { get; set; } = "";
    public string UnidadeTributaria { get; set; } = "";
    public decimal FatorConversao { get; set; } = 1;
    // IBS/CBS (RTC).
    public string CstIbsCbs { get; set; } = "";
    public string ClassFiscalIbsCbs { get; set; } = "";
    public decimal ReducaoIbsCbs { get; set; }
    // Imposto Seletivo: CST + classificação tributária. CST 000 = não sujeito ao IS.
    public bool IsSujeito { get; set; }
    /// <summary>
    /// Defaults to "000" and IsSujeito starts false, so a new product starts as not subject to the
    /// Imposto Seletivo.
    /// </summary>
    public string CstIs { get; set; } = "000";
    public string ClassTribIs { get; set; } = "";
    public decimal AliqIs { get; set; }
    // Tributação estadual.
    public string Ncm { get; set; } = "";
    public string Cest { get; set; } = "";
    public string TributacaoEstadual { get; set; } = "";
    public string TributacaoFederal { get; set; } = "";
    public string NaturezaReceita { get; set; } = "000";
    public string CodigoAjuste { get; set; } = "";
    public string CodigoAnp { get; set; } = "";
    // Valores.
    public decimal PrecoVenda { get; set; }
    public decimal PrecoAtacado { get; set; }
    public decimal Custo { get; set; }
    public decimal CustoMedio { get; set; }
    public decimal MargemLucro { get; set; }
    public decimal Saldo { get; set; }
    public decimal Bloqueado { get; set; }
    public decimal SaldoIdeal { get; set; }
    public decimal QtdEmbalagem { get; set; }
    public string UnidadeEmbalagem { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string Localizacao { get; set; } = "";
    public string ValidadePadrao { get; set; } = "";
    public bool Pesavel { get; set; }
    public bool VendeFracionado { get; set; }
    public bool Composicao { get; set; }
    public bool ControlaGrade { get; set; }
    public bool ImprimirFicha { get; set; }
    public decimal ValorProducao { get; set; }
    public bool ControlaLote { get; set; }
    public bool PrecoNoPdv { get; set; }
    public string InfoExtraBalanca { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";

    // ═══ Venda de Madeira (Horizon Gestão) — só quando Madeira = true. Tudo opcional. ═══
    public bool Madeira { get; set; }
    /// <summary>Preço em reais por metro cúbico (m³). Unidade base de venda de madeira.</summary>
    public decimal PrecoMetroCubico { get; set; }
    public decimal Largura { get; set; }
    public decimal Espessura { get; set; }
    /// <summary>
    /// PrecoPeca uses this when no length is passed. Width and thickness don't enter the formula.
    /// Example: 250.00 per m³ × 2.5 gives 625.00. An explicit 0 is used as given and gives 0; only
    /// null falls back here.
    /// </summary>
    public decimal Comprimento { get; set; }

    /// <summary>Alias de PrecoMetroCubico — a unidade de venda da madeira é o m³.</summary>
    public decimal PrecoPorMetro => PrecoMetroCubico;

    /// <summary>Preço de uma peça: preço/m³ × comprimento, arredondado a 2 casas. O comprimento
    /// é o informado (se houver), senão o nominal do produto.</summary>
    public decimal PrecoPeca(decimal? comprimento = null)
        => Math.Round(PrecoMetroCubico * (comprimento ?? Comprimento), 2);
}

/// <summary>
/// Total is carried apart from Itens, so it need not equal Itens.Count.
/// </summary>
public sealed record PaginaProdutos(IReadOnlyList<Produto> Itens, int Total);

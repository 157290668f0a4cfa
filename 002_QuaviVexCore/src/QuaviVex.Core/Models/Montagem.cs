/*
 * Models an assembly header, its component lines and a page wrapper for listings. Quantidade
 * defaults to 1 and CustoUtilizado defaults to the text "Custo Médio". The header's totals are not
 * kept in step on their own: Recalcular must be called with the current item list after items or
 * header costs change.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core.Models;

public sealed class Montagem
{
    public int Id { get; set; }
    public string Emissao { get; set; } = "";
    public int ProdutoId { get; set; }
    public string ProdutoCodigo { get; set; } = "";
    public string ProdutoNome { get; set; } = "";
    public decimal Quantidade { get; set; } = 1;
    public decimal CustoMontagem { get; set; }
    public decimal CustoComposicao { get; set; }
    public decimal ValorTotal { get; set; }
    public string Complemento { get; set; } = "";
    public int ColaboradorId { get; set; }
    public string CustoUtilizado { get; set; } = "Custo Médio";
    public string Usuario { get; set; } = "";
    public string CriadoEm { get; set; } = "";

    /// <summary>
    /// Sums each item's CustoTotal as given, without recomputing it from the item's quantity and
    /// unit cost. For example, items of 30 and 20 with CustoMontagem 5 and Quantidade 2 give
    /// CustoComposicao 50 and ValorTotal 60. An empty sequence leaves only CustoMontagem times
    /// Quantidade.
    /// </summary>
    public void Recalcular(IEnumerable<MontagemItem> itens)
    {
        CustoComposicao = itens.Sum(i => i.CustoTotal);
        ValorTotal = CustoComposicao + (CustoMontagem * Quantidade);
    }
}

public sealed class MontagemItem
{
    public int Id { get; set; }
    public int MontagemId { get; set; }
    public int Ordem { get; set; }
    public int ProdutoId { get; set; }
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public decimal QuantidadeUn { get; set; }
    public decimal QuantidadeTotal { get; set; }
    public decimal CustoUn { get; set; }
    public decimal CustoTotal { get; set; }
}

public sealed record PaginaMontagens(IReadOnlyList<Montagem> Itens, int Total);

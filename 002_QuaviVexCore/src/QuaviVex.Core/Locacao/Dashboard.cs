/*
 * Plain data holders for the rental dashboard, filled by DashboardRepositorio.Resumo with monthly
 * totals, open and overdue balances, the active contract count and up to five most rented item
 * descriptions.
 */
using System.Collections.Generic;

namespace QuaviVex.Core.Locacao;

/// <summary>Resumo executivo da locação para o dashboard.</summary>
public sealed class DashboardResumo
{
    public string MesReferencia { get; set; } = "";
    public double FaturamentoMes { get; set; }
    public double RecebidoMes { get; set; }
    public double AReceber { get; set; }
    public double Vencido { get; set; }
    public int ContratosAtivos { get; set; }
    public int FaturasMes { get; set; }
    public List<ItemRanking> TopItens { get; set; } = new();
}

public sealed class ItemRanking
{
    public string Descricao { get; set; } = "";
    public double Quantidade { get; set; }
}

namespace QuaviVex.Core.Services;

using System.Text.Json;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
/// <summary>Uma linha do relatorio de Volume, por produto.</summary>
public sealed record VolumeItem(int ProdutoId, string Nome, decimal Qtd, decimal CustoInsumo,
                                decimal Receita, decimal Lucro, bool TemFicha);

/// <summary>Uma despesa do relatorio de Volume.</summary>
public sealed record VolumeDespesa(string Descricao, decimal Valor);

/// <summary>Resumo completo do relatorio de Volume.</summary>
public sealed record VolumeResumo(
    IReadOnlyList<VolumeItem> Itens,
    IReadOnlyList<string> ProdutosSemFicha,
    decimal Receita, decimal CustoInsumo, decimal LucroBruto,
    decimal TaxaEntrega, int QtdEntregas, decimal QtdPacotes,
    IReadOnlyList<VolumeDespesa> DespesasSistema, decimal DespesasSistemaTotal,
    decimal FolhaSistema,
    IReadOnlyList<VolumeDespesa> Recorrentes, decimal RecorrentesTotal);

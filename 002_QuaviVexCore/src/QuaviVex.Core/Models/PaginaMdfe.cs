namespace QuaviVex.Core.Models;

/// <summary>Página de MDF-es — os itens da página e o total (para a paginação).</summary>
/// <param name="Itens">MDF-es desta página.</param>
/// <param name="Total">Número total de MDF-es (para calcular as páginas).</param>
public sealed record PaginaMdfe(IReadOnlyList<MdfeArmazenado> Itens, int Total);

namespace QuaviVex.Core.Models;

/// <summary>Página de colaboradores (listagem paginada): itens da página e total de registros.</summary>
public sealed record PaginaColaboradores(IReadOnlyList<Colaborador> Itens, int Total);

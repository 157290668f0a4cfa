namespace QuaviVex.App.Ajuda;

/// <summary>
/// Categoria da central de ajuda: agrupa varios artigos sob um nome e um icone.
/// </summary>
public sealed record AjudaCategoria(
    string Nome,
    string Icone,
    AjudaArtigo[] Artigos);

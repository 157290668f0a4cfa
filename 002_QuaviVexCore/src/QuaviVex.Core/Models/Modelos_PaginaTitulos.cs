namespace QuaviVex.Core.Models;

/// <summary>Resultado paginado da consulta de títulos — pequeno o bastante para virar JSON para a WebView2.</summary>
public sealed record PaginaTitulos(IReadOnlyList<Titulo> Itens, int Total, decimal SomaAberto, decimal SomaTotal);

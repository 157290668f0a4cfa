namespace QuaviVex.Core.Models;

/// <summary>Resultado paginado da consulta de transportadoras — pequeno o bastante para virar JSON para a WebView2.</summary>
public sealed record PaginaTransportadoras(IReadOnlyList<Transportadora> Itens, int Total);

namespace QuaviVex.App.Ajuda;

/// <summary>
/// Artigo da central de ajuda: Id (âncora, ex.: "cfg-licenca"), título, texto com marcação
/// leve (**negrito**, "## " subtítulo, "• " item, "@img arquivo.png | legenda") e palavras-chave da busca.
/// </summary>
public sealed record AjudaArtigo(
    string Id,
    string Titulo,
    string Conteudo,
    string[] PalavrasChave);

/*
 * Immutable records describing top-level menus and the items under them.
 */
namespace QuaviVex.App.Ui;

public sealed record MenuItem(string Chave, string Titulo, string Emoji = "");

public sealed record MenuTopo(string Slug, string Emoji, string Titulo, IReadOnlyList<MenuItem> Itens);

using System.Globalization;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Monta o <see cref="PrecoContexto"/> (tabela de preços + promoções vigentes naquela data).
///
/// Serve pra DOIS fluxos, cada um com a data do documento:
///   - AGENDAMENTOS:  <see cref="CriarContexto(DateTime)"/>  (padrão, sem pedido — contexto "Padrão").
///   - MONTAGEM:      <see cref="CriarContexto(int, DateTime)"/> — se o pedido tem uma tabela vinculada,
///     usa ela; senão cai na padrão. A data de referência é a DataMontagem (pode ser antiga/futura →
///     promoções que valiam naquela época, ex: um chopp extra de graça).
/// </summary>
public static class PrecoService
{
    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Monta o contexto a partir da tabela escolhida no pedido (<paramref name="tabelaId"/> > 0) ou, se não
    /// houver, da tabela PADRÃO.
    /// </summary>
    public static PrecoContexto CriarContexto(int tabelaId, DateTime dataRef)
    {
        // 1) Tabela em vigor: a do pedido, senão a padrão.
        var tabela = tabelaId > 0 ? TabelaPrecoRepositorio.Obter(tabelaId) : TabelaPrecoRepositorio.Padrao();
        // A missing or inactive table gives an empty default context with no prices loaded, but
        // the promotions below are still applied to it.
        var ctx = tabela != null && tabela.Ativa
            ? new PrecoContexto { TabelaId = tabela.Id, TabelaNome = tabela.Nome }
            : new PrecoContexto();
        if (tabela != null && tabela.Ativa) ctx.CarregarTabela(tabela);

        // 2) Promoções ativas e vigentes na data → aplica em cima da tabela.
        //    Preço por produto/grupo vira sobrescrita "dentro" e o desconto geral vira promoção.
        var vigentes = PromocaoRepositorio.Ativas().Where(p => VigenteEm(p, dataRef)).ToList();
        // With no promotion in force, the items query is skipped and the context keeps only the
        // table prices.
        if (vigentes.Count == 0) return ctx;

        var itens = PromocaoRepositorio.ItensDe(vigentes.Select(p => p.Id));
        // Only non-bag promotions feed per-product and per-group discounts, so bag promotion items
        // never reach AdicionarPromo.
        var idsDesconto = vigentes.Where(p => !p.EhSacola).Select(p => p.Id).ToHashSet();

        // Desconto no produto / desconto em grupo (os itens da promo de sacola ficam de fora)
        foreach (var it in itens.Where(i => idsDesconto.Contains(i.PromocaoId)))
            ctx.AdicionarPromo(it.ProdutoId, it.Grupo, it.TipoDesconto, it.Valor);

        // Regras de SACOLA (ex.: "6 chopps → R$ 54,90")
        foreach (var p in vigentes.Where(p => p.EhSacola && p.SacolaQtd > 0).OrderBy(p => p.Id))
        {
            var its = itens.Where(i => i.PromocaoId == p.Id).ToList();
            // Group names are trimmed and lowercased, and blank ones are dropped. Product targets
            // need ProdutoId > 0. Bag promotions with SacolaQtd of zero or less are skipped, and
            // the rest are added in Id order.
            var regra = new SacolaCalculo.Regra(
                p.Id, p.Nome, p.SacolaQtd, p.SacolaPreco, p.SacolaModo,
                Todos:        its.Any(i => i.Alvo == "TODOS"),
                Produtos:     its.Where(i => i.Alvo == "PRODUTO" && i.ProdutoId > 0).Select(i => i.ProdutoId).ToHashSet(),
                Grupos:       its.Where(i => i.Alvo == "GRUPO").Select(i => (i.Grupo ?? "").Trim().ToLowerInvariant())
                                  .Where(g => g.Length > 0).ToHashSet(),
                MaxPorProduto: p.SacolaMaxPorProduto);
            ctx.AdicionarSacola(regra);
        }

        return ctx;
    }

    /// <summary>Atalho "sem pedido" (padrão) — usado pelos AGENDAMENTOS.</summary>
    public static PrecoContexto CriarContexto(DateTime dataRef) => CriarContexto(0, dataRef);

    static bool VigenteEm(Promocao p, DateTime data)
    {
        // Only the date part is compared, so a promotion ending today still counts for the whole
        // day. An empty or unparseable start or end leaves that side open.
        var d = data.Date;
        var ini = Data(p.DataInicio); if (ini != null && d < ini) return false;
        var fim = Data(p.DataFim);    if (fim != null && d > fim)  return false;
        return true;
    }

    /// <summary>
    /// Data da coluna texto (interpretada em pt-BR). Texto vazio ou inválido → sem data.
    /// </summary>
    static DateTime? Data(string? s)
        => DateTime.TryParse((s ?? "").Trim(), PtBr, DateTimeStyles.None, out var d) ? d.Date : null;
}

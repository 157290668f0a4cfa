namespace QuaviVex.Core.Data;

/// <summary>
/// Cálculo escalonado de promoções "entre itens" (pague X leve Y / preço combinado por N unidades).
/// Função pura, sem banco nem UDP: recebe os itens vendáveis da venda e as regras ativas e
/// devolve o desconto de cada linha mais o ganho das sacolas formadas.
/// </summary>
/// <remarks>
/// Regra: as unidades qualificadas de cada regra, da mais cara para a mais barata, são agrupadas em
/// sacolas de `quantidade` unidades; com `maxPorProduto` (0 = sem limite) cada produto entra com no
/// máximo esse número de unidades por vez, espalhando a sacola entre vários produtos.
/// Cada sacola cobra o alvo da regra (completa: o preço da regra; incompleta: NORMAL/MENOR/PROPORCIONAL),
/// e o que ela poupa é rateado entre as linhas que a formaram na proporção dos valores normais.
/// Cada linha entra em uma só regra; o resultado é determinístico e só depende dos dados de entrada.
/// </remarks>
public static class SacolaCalculo
{
    public const string ModoNormal = "NORMAL";
    public const string ModoMenor = "MENOR";
    public const string ModoProporcional = "PROPORCIONAL";

    /// <summary>Os três modos para a tela de cadastro (valor, rótulo).</summary>
    public static readonly (string Valor, string Rotulo)[] Modos =
    {
        (ModoNormal,       "Preço normal dos itens"),
        (ModoMenor,        "O menor: soma normal ou preço da sacola"),
        (ModoProporcional, "Proporcional (preço ÷ itens da sacola × itens)"),
    };

    /// <summary>Regra compilada para o cálculo (não confundir com a promoção inteira / o escopo de hoje).</summary>
    public sealed record Regra(
        int PromocaoId,
        string Nome,
        int Quantidade,
        decimal Preco,
        string Modo,
        bool Todos,
        HashSet<int> Produtos,
        HashSet<string> Grupos,
        int MaxPorProduto = 0)
    {
        public bool Casa(int produtoId, string? grupo)
        {
            if (Todos) return true;
            // Only the item's group is normalised here, so keys in Grupos must already be trimmed
            // and lowercase.
            return Produtos.Contains(produtoId) || Grupos.Contains((grupo ?? "").Trim().ToLowerInvariant());
        }
    }

    /// <summary>Item vendável da venda: produto, grupo, quantidade, valor unitário e o teto do desconto
    /// da linha.</summary>
    public sealed record Item(int ProdutoId, string? Grupo, decimal Quantidade, decimal ValorUnitario, decimal Teto);

    /// <summary>Sacola formada por uma promoção: quantos itens, o valor normal e o valor cobrado.</summary>
    public sealed record Sacola(string Promocao, int Itens, decimal Normal, decimal Cobrado)
    {
        public decimal Economia => Normal - Cobrado;
    }

    /// <summary>Resultado do escalonado: desconto por linha (paralelo a <c>itens</c>, já limitado ao teto)
    /// e um resumo das sacolas que cada promoção formou.</summary>
    public sealed record Resultado(decimal[] Descontos, string[] Promocoes, IReadOnlyList<Sacola> Sacolas, int[] Unidades)
    {
        public decimal Economia => Descontos.Sum();
    }

    public static Resultado Calcular(IReadOnlyList<Item> itens, IReadOnlyList<Regra> regras)
    {
        var desc = new decimal[itens.Count];
        var promos = new string[itens.Count];
        for (int i = 0; i < promos.Length; i++) promos[i] = "";
        var sacolas = new List<Sacola>();
        var usado = new bool[itens.Count];
        var unid = new int[itens.Count];

        foreach (var r in regras)
        {
            // Invalid rules are skipped before claiming any line, so those lines stay free for
            // later rules.
            if (r.Quantidade <= 0 || r.Preco < 0) continue;
            // Expande cada item qualificado em UMA ENTRADA POR UNIDADE — a sacola é feita de unidades,
            // não de linhas. Cada linha entra em uma só regra (`usado`).
            var unidades = new List<(int Linha, decimal Valor)>();
            for (var li = 0; li < itens.Count; li++)
            {
                var it = itens[li];
                if (usado[li] || it.ValorUnitario <= 0 || it.Quantidade <= 0 || it.Quantidade != decimal.Truncate(it.Quantidade) || !r.Casa(it.ProdutoId, it.Grupo)) continue;
                // The line is claimed by the first rule in `regras` that matches, even if its bag
                // later saves nothing, so rule order decides which promotion a line can get.
                usado[li] = true; // uma linha contribui uma vez (promoções NÃO se acumulam na mesma unidade)
                for (var n = 0; n < (int)it.Quantidade; n++) unidades.Add((li, it.ValorUnitario));
            }
            if (unidades.Count == 0) continue;
            foreach (var qualificados in MontarSacolas(r, unidades, itens))
            {
                var normal = qualificados.Sum(q => q.Valor);
                var alvo = PrecoAlvo(r, qualificados.Count, normal);
                var desconto = normal - alvo;
                // A bag with no saving records nothing (no Sacola, name or unit count), but its
                // lines stay claimed.
                if (desconto <= 0) continue;
                sacolas.Add(new Sacola(r.Nome, qualificados.Count, normal, alvo));
                // o que a sacola poupa volta às linhas que a formaram, rateado na base dos valores
                Ratear(qualificados.Select(q => (q.Linha, q.Valor)).ToList(), normal, desconto, desc);
                foreach (var q in qualificados) { promos[q.Linha] = r.Nome; unid[q.Linha]++; }
            }
        }

        for (var li = 0; li < desc.Length; li++)
        {
            // Clamping happens after the rateio, so the Sacola.Economia values can add up to more
            // than Resultado.Economia. A negative Teto yields 0.
            desc[li] = Math.Max(0, Math.Min(desc[li], itens[li].Teto));
            if (desc[li] == 0) { promos[li] = ""; unid[li] = 0; } // linha sem desconto após o teto: não há promo
        }
        return new Resultado(desc, promos, sacolas, unid);
    }

    /// <summary>Monta as sacolas de uma regra. Sem limite por produto é o escalonado clássico; com
    /// limite (sacola mista) cada produto puxa até o máximo por vez, espalhando entre vários produtos
    /// antes de fechar uma sacola com frutas repetidas.</summary>
    private static List<List<(int Linha, decimal Valor)>> MontarSacolas(Regra r, List<(int Linha, decimal Valor)> unidades, IReadOnlyList<Item> itens)
    {
        // Ord keeps ties in input order, which makes the bags deterministic.
        var ordenadas = unidades.Select((u, ord) => (u.Linha, u.Valor, Ord: ord))
                                .OrderByDescending(u => u.Valor).ThenBy(u => u.Ord).ToList();
        var sacolasFila = new List<List<(int Linha, decimal Valor)>>();
        if (r.MaxPorProduto <= 0)
        {
            // Consecutive slices of the descending list, where only the last may be short.
            // Example: Quantidade 3 with values 10, 8, 5, 4 gives [10, 8, 5] and [4].
            for (var i = 0; i < ordenadas.Count; i += r.Quantidade)
                sacolasFila.Add(ordenadas.Skip(i).Take(r.Quantidade).Select(u => (u.Linha, u.Valor)).ToList());
            return sacolasFila;
        }

        var restantes = ordenadas.GroupBy(u => itens[u.Linha].ProdutoId)
                                 .Select(g => new Queue<(int Linha, decimal Valor, int Ord)>(g)).ToList();
        while (true)
        {
            // Products with the most units left go first, then the pricier head, then input order,
            // so repeated units spread over several bags. Example: Quantidade 3, MaxPorProduto 1,
            // product A with 3 units and B with 1: the first bag takes one A and one B, is
            // incomplete, and the loop stops.
            var ordem = restantes.Where(p => p.Count > 0)
                                 .OrderByDescending(p => p.Count)
                                 .ThenByDescending(p => p.Peek().Valor)
                                 .ThenBy(p => p.Peek().Ord)
                                 .ToList();
            if (ordem.Count == 0) break;
            var sacola = new List<(int Linha, decimal Valor)>();
            foreach (var fila in ordem)
            {
                for (var k = 0; k < r.MaxPorProduto && fila.Count > 0 && sacola.Count < r.Quantidade; k++)
                {
                    var u = fila.Dequeue();
                    sacola.Add((u.Linha, u.Valor));
                }
            }
            // Re-sorted from most to least expensive so the first entry, which takes Ratear's
            // rounding remainder, is the costliest unit. The classic path already keeps this
            // order.
            sacolasFila.Add(sacola.OrderByDescending(u => u.Valor).ToList());
            // Units still queued after an incomplete bag go into no bag. Every round dequeues at
            // least one unit, so the loop always ends.
            if (sacola.Count < r.Quantidade) break; // o resto não fecha mais sacola cheia
        }
        return sacolasFila;
    }

    /// <summary>Alvo da sacola pela regra: NORMAL (= sem promo), MENOR (o menor entre o normal e o preço
    /// cheio da regra), PROPORCIONAL (preço ÷ qualificados da regra × qualificados da sacola).
    /// Sacola COMPLETA sempre cobra o preço da regra. As mesmas escolhas da tela de cadastro.</summary>
    public static decimal PrecoAlvo(Regra r, int qtd, decimal normal)
    {
        decimal alvo;
        if (qtd >= r.Quantidade) alvo = r.Preco;
        else alvo = r.Modo switch
        {
            ModoMenor => r.Preco,
            ModoProporcional => Math.Round(r.Preco / r.Quantidade * qtd, 2, MidpointRounding.AwayFromZero),
            _ => normal, // NORMAL (e defensivo: modo desconhecido) ⇒ alvo = normal ⇒ 0 de desconto
        };
        // With this cap, a complete bag whose normal sum is below Preco gives no discount and is
        // dropped by the caller.
        return Math.Min(normal, alvo); // a promoção nunca cobra mais que o normal
    }

    /// <summary>Rateia o desconto <paramref name="d"/> na base dos valores normais do grupo (maior → menor,
    /// sobra de arredondamento na primeira linha do grupo). Acumula em <paramref name="desc"/>.</summary>
    private static void Ratear(List<(int Linha, decimal Valor)> grupo, decimal normal, decimal d, decimal[] desc)
    {
        decimal usado = 0;
        for (var i = grupo.Count - 1; i >= 1; i--) // do menor para o maior: a mais cara leva a sobra
        {
            // normal is positive here because the caller only reaches Ratear when desconto > 0.
            // Example: d 1.00 over three units of 1.00 gives 0.33 and 0.33, and 0.34 on the first.
            var parcela = Math.Round(d * grupo[i].Valor / normal, 2, MidpointRounding.AwayFromZero);
            desc[grupo[i].Linha] += parcela;
            usado += parcela;
        }
        desc[grupo[0].Linha] += d - usado;
    }
}

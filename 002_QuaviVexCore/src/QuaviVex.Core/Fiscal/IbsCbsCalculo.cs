using System;
using System.Linq;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Cálculo do IBS e da CBS dos itens da NF-e (Reforma Tributária — Lei Complementar 214/2025).
/// Puro: recebe o que já foi apurado (base e alíquotas) e devolve base, redução,
/// alíquotas efetivas e valores. Sem I/O, Dapper nem banco.
/// </summary>
public static class IbsCbsCalculo
{
    /// <summary>Último ano em que o ICMS é excluído da base.</summary>
    public const int UltimoAnoExclusaoIcms = 2032;

    /// <summary>Ano em que o PIS/COFINS é excluído da base.</summary>
    public const int AnoExclusaoPisCofins = 2026;

    // CSTs do IBS/CBS: código, descrição, se gera o grupo IBS/CBS, se exige redução e se o cálculo suporta.
    public static readonly CstIbsCbs[] Csts =
    {
        new("000", "Tributação integral", true, false, true),
        new("010", "Tributação com alíquotas uniformes", true, false, true),
        new("011", "Tributação com alíquotas uniformes reduzidas", true, true, true),
        new("200", "Alíquota reduzida", true, true, true),
        new("220", "Alíquota fixa", true, false, false),
        new("221", "Alíquota fixa proporcional", true, false, false),
        new("222", "Redução de base de cálculo", true, false, false),
        new("400", "Isenção", false, false, true),
        new("410", "Imunidade e não incidência", false, false, true),
        new("510", "Diferimento", true, false, false),
        new("515", "Diferimento com redução de alíquota", true, true, false),
        new("550", "Suspensão", true, false, false),
        new("620", "Tributação monofásica", false, false, false),
        new("800", "Transferência de crédito", false, false, false),
        new("810", "Ajustes", false, false, false),
        new("811", "Ajustes de IBS na ZFM", false, false, false),
        new("820", "Tributação em documento específico", false, false, true),
        new("830", "Exclusão de base de cálculo", true, false, false),
    };

    public static CstIbsCbs? ObterCst(string? codigo)
    {
        // Leading and trailing spaces are ignored. A code not in the table yields null, which
        // Calcular turns into an error.
        var c = (codigo ?? "").Trim();
        return Csts.FirstOrDefault(x => x.Codigo == c);
    }

    /// <summary>
    /// Base de cálculo do IBS/CBS por item: produtos + frete + seguro + outras − desconto.
    /// No regime normal, exclui o ICMS até 2032 e o PIS/COFINS em 2026; fora dele, nada é excluído.
    /// Base negativa vira zero.
    /// </summary>
    public static decimal BaseCalculo(Entrada e)
    {
        var baseC = e.VProd + e.VFrete + e.VSeg + e.VOutro - e.VDesc;
        if (e.RegimeNormal)
        {
            // ICMS is excluded every year up to and including 2032, but PIS/COFINS only in 2026.
            // Outside the normal regime nothing is excluded.
            if (e.Ano <= UltimoAnoExclusaoIcms) baseC -= e.VIcms;
            if (e.Ano == AnoExclusaoPisCofins) baseC -= e.VPis + e.VCofins;
        }
        // Clamping happens after all exclusions, so large discounts or taxes yield a zero base and
        // zero values, never negative ones.
        return baseC < 0 ? 0m : baseC;
    }

    /// <summary>Alíquota efetiva após o percentual de redução (alíquota × (1 − perc/100)).</summary>
    public static decimal AliquotaEfetiva(decimal aliquota, decimal percReducao)
        => Math.Round(aliquota * (1 - percReducao / 100m), 4, MidpointRounding.ToEven);

    /// <summary>Calcula o IBS e a CBS do item. CST desconhecida ou não suportada = erro.</summary>
    public static Resultado Calcular(Entrada e)
    {
        var cst = ObterCst(e.Cst)
            ?? throw new InvalidOperationException(
                $"CST do IBS/CBS \"{e.Cst}\" não existe na tabela oficial. Corrija o cadastro do produto (aba Fiscal).");
        // The support check runs before the group check, so an unsupported CST without the group
        // (such as 620) throws instead of returning an empty result.
        if (!cst.Suportado)
            throw new InvalidOperationException(
                $"CST do IBS/CBS {cst.Codigo} ({cst.Descricao}) ainda não é suportada pelo sistema. " +
                $"Use 000, 010, 011, 200, 400, 410 ou 820 no cadastro do produto (aba Fiscal), ou fale com o suporte.");
        // Only TemGrupo is set here; every base, rate and value stays at its default of zero.
        if (!cst.GrupoIbsCbs) return new Resultado { TemGrupo = false };

        var baseC = BaseCalculo(e);
        // PercReducao from the input is ignored unless the CST requires a reduction, so the result
        // reports 0.
        decimal r = 0;
        if (cst.GrupoReducao)
        {
            // Reduction CSTs accept only a percentage above 0 and up to 100; at 100 every
            // effective rate becomes zero.
            if (e.PercReducao <= 0 || e.PercReducao > 100)
                throw new InvalidOperationException(
                    $"CST do IBS/CBS {cst.Codigo} ({cst.Descricao}) exige o percentual de redução (entre 0 e 100). " +
                    $"Informe \"% Redução IBS/CBS\" no cadastro do produto (aba Fiscal), conforme o cClassTrib.");
            r = e.PercReducao;
        }

        // Rates are only reduced for CSTs with GrupoReducao. For example, 8.8% with a 60%
        // reduction gives 8.8 × 0.4 = 3.52%, rounded to 4 places.
        var aufEf = cst.GrupoReducao ? AliquotaEfetiva(e.AliqIbsUf, r) : e.AliqIbsUf;
        var amunEf = cst.GrupoReducao ? AliquotaEfetiva(e.AliqIbsMun, r) : e.AliqIbsMun;
        var aCbsEf = cst.GrupoReducao ? AliquotaEfetiva(e.AliqCbs, r) : e.AliqCbs;

        return new Resultado
        {
            TemGrupo = true,
            TemReducao = cst.GrupoReducao,
            VBC = baseC,
            PercReducao = r,
            AliqEfetIbsUf = aufEf,
            AliqEfetIbsMun = amunEf,
            AliqEfetCbs = aCbsEf,
            VIbsUf = Valor(baseC, aufEf),
            VIbsMun = Valor(baseC, amunEf),
            VCbs = Valor(baseC, aCbsEf),
        };
    }

    /// <summary>
    /// Rounds to cents with banker's rounding. For example, base 1.25 at 10% gives 0.125, which
    /// rounds to 0.12, not 0.13.
    /// </summary>
    private static decimal Valor(decimal vbc, decimal aliqPct) => Math.Round(vbc * aliqPct / 100m, 2, MidpointRounding.ToEven);

    public sealed record CstIbsCbs(string Codigo, string Descricao, bool GrupoIbsCbs, bool GrupoReducao, bool Suportado);

    public sealed record Entrada
    {
        public decimal VProd { get; init; }
        public decimal VDesc { get; init; }
        public decimal VFrete { get; init; }
        public decimal VSeg { get; init; }
        public decimal VOutro { get; init; }
        public decimal VIcms { get; init; }
        public decimal VPis { get; init; }
        public decimal VCofins { get; init; }
        public bool RegimeNormal { get; init; }
        public int Ano { get; init; }
        public string Cst { get; init; } = "000";
        public decimal PercReducao { get; init; }
        public decimal AliqIbsUf { get; init; }
        public decimal AliqIbsMun { get; init; }
        public decimal AliqCbs { get; init; }
    }

    public sealed record Resultado
    {
        public bool TemGrupo { get; init; }
        public bool TemReducao { get; init; }
        public decimal VBC { get; init; }
        public decimal PercReducao { get; init; }
        public decimal AliqEfetIbsUf { get; init; }
        public decimal AliqEfetIbsMun { get; init; }
        public decimal AliqEfetCbs { get; init; }
        public decimal VIbsUf { get; init; }
        public decimal VIbsMun { get; init; }
        public decimal VCbs { get; init; }
        /// <summary>
        /// VIbs is the sum of the two values after each has been rounded separately.
        /// </summary>
        public decimal VIbs => VIbsUf + VIbsMun;
    }
}

/*
 * Computes monthly payroll amounts from a gross total and a dependant count. INSS is progressive
 * over brackets on the gross capped at TetoInss, FGTS is 8% of the whole gross, and IRRF applies
 * to what remains after INSS and the per-dependant deductions. All of it is returned together in
 * Resultado.
 */
namespace QuaviVex.Core;

public static class FolhaClt
{
    public const decimal DeducaoPorDependente = 189.59m;
    public const decimal TetoInss = 8157.41m;

    public readonly record struct Resultado(
        decimal BaseInss,
        decimal Inss,
        decimal AliqInssPct,
        decimal BaseFgts,
        decimal Fgts,
        decimal BaseIrrf,
        decimal Irrf,
        decimal AliqIrrfPct);

    private static readonly (decimal Ate, decimal Aliq)[] FaixasInss =
    {
        (1518.00m, 0.075m),
        (2793.88m, 0.090m),
        (4190.83m, 0.120m),
        (TetoInss, 0.140m),
    };

    private static readonly (decimal Ate, decimal Aliq, decimal Parcela)[] FaixasIrrf =
    {
        (2259.20m, 0m,      0m),
        (2826.65m, 0.075m,  169.44m),
        (3751.05m, 0.150m,  381.44m),
        (4664.68m, 0.225m,  662.77m),
        (decimal.MaxValue, 0.275m, 896.00m),
    };

    public static Resultado Calcular(decimal totalVencimentos, int dependentes)
    {
        if (totalVencimentos < 0) totalVencimentos = 0;

        var bInss = Math.Min(totalVencimentos, TetoInss);
        decimal inss = 0, anterior = 0;
        // Each bracket taxes only the slice between the previous limit and its own: base 3000
        // gives 1518×7.5% + 1275.88×9% + 206.12×12% = 113.85 + 114.83 + 24.73 = 253.41.
        foreach (var (ate, aliq) in FaixasInss)
        {
            if (bInss <= anterior) break;
            var trecho = Math.Min(bInss, ate) - anterior;
            inss += trecho * aliq;
            anterior = ate;
        }
        inss = Math.Round(inss, 2);
        var aliqInss = bInss > 0 ? Math.Round(inss / bInss * 100m, 2) : 0;

        var baseFgts = totalVencimentos;
        var fgts = Math.Round(baseFgts * 0.08m, 2);

        var baseIrrf = Math.Max(0, totalVencimentos - inss - dependentes * DeducaoPorDependente);
        decimal irrf = 0, aliqIrrf = 0;
        // Picks the first band whose limit covers the base and takes rate times base minus the
        // fixed parcela. The last limit is decimal.MaxValue, so a band is always found.
        foreach (var (ate, aliq, parcela) in FaixasIrrf)
        {
            if (baseIrrf <= ate)
            {
                irrf = Math.Max(0, Math.Round(baseIrrf * aliq - parcela, 2));
                aliqIrrf = aliq * 100m;
                break;
            }
        }

        return new Resultado(bInss, inss, aliqInss, baseFgts, fgts, baseIrrf, irrf, aliqIrrf);
    }
}

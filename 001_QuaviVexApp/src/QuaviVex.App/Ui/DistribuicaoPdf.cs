/*
 * Builds the weekly value-distribution report as an A4 PDF with QuestPDF, saves it to a uniquely
 * named file in the temp folder and can open it in the system's default viewer. Gerar computes the
 * totals once: available is gross profit plus delivery fees, distributed is rateios plus expenses
 * plus payroll, and the leftover is their difference. It reuses these totals in the footer, the
 * summary blocks, the tables and the final banner. The private helpers draw repeated blocks, and
 * Moeda, N and Pct format every figure with pt-BR separators.
 */
namespace QuaviVex.App.Ui;

using System.Globalization;
using QuaviVex.Core.Data;
using QuaviVex.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

/// <summary>
/// PDF da Distribuição de Valores: ganhou com os pacotes, como foi dividido
/// (rateios), quanto sobrou.
/// </summary>
public static class DistribuicaoPdf
{
    /// <summary>
    /// Shared culture for all formatting, so Moeda(1234.5m) yields "1.234,50" regardless of the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Hex colour strings handed straight to QuestPDF's FontColor, BorderColor and Background
    /// calls.
    /// </summary>
    private const string Tinta = "#0F172A", Cinza = "#475569", Claro = "#94A3B8",
                         Borda = "#E2E8F0", Indigo = "#4F46E5", Verde = "#047857",
                         Vermelho = "#B91C1C", FaixaBg = "#F1F5FF";

    /// <summary>
    /// One row of the rateio table. Valor is summed into the distributed total and shown as a share
    /// of the available amount. Base is printed as given, and Fator is shown with up to four
    /// decimals.
    /// </summary>
    public sealed record LinhaRateio(string Descricao, string Base, decimal Fator, decimal Valor);

    public static void GerarEAbrir(DateTime de, DateTime ate, VolumeResumo r,
                                    IReadOnlyList<LinhaRateio> rateios)
    {
        // Generation runs outside the try, so errors while building or writing the PDF reach the
        // caller. Only a failure to launch a viewer is swallowed.
        var caminho = Gerar(de, ate, r, rateios);
        // UseShellExecute = true makes the OS open the .pdf path with its associated application
        // instead of trying to run it as a program.
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true }); }
        catch { /* só gera */ }
    }

    public static string Gerar(DateTime de, DateTime ate, VolumeResumo r,
                               IReadOnlyList<LinhaRateio> rateios)
    {
        var empresa = EmpresaRepositorio.Atual();
        var logo = RelatorioPdf.CarregarLogo(empresa);

        // Lucro + taxa de entrega → rateios, despesas e folha → sobra.
        var despesas = r.DespesasSistemaTotal + r.RecorrentesTotal;
        // Sum over an empty rateio list is 0, so the distributed total then holds only expenses
        // and payroll.
        var rateiosTot = rateios.Sum(x => x.Valor);
        var distribuido = rateiosTot + despesas + r.FolhaSistema;
        var disponivel = r.LucroBruto + r.TaxaEntrega;
        // Example: gross profit 1000 + delivery 200 = 1200 available; rateios 500 + expenses 300 +
        // payroll 250 = 1050 distributed; leftover 150. A negative result switches labels and
        // colours to red further down.
        var sobra = disponivel - distribuido;

        // The lambdas only describe the layout. QuestPDF runs them when GeneratePdf is called,
        // capturing the totals computed above.
        var doc = QuestPDF.Fluent.Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(28);
            page.DefaultTextStyle(x => x.FontSize(9).FontColor(Tinta));

            page.Header().Element(h => RelatorioPdf.Cabecalho(h, empresa, logo,
                "Distribuição de Valores", $"Semana: {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}"));
            // The footer repeats the leftover on every page, along with the package count and the
            // number of product rows.
            page.Footer().Element(f => RelatorioPdf.Rodape(f,
                $"Sobra da semana: R$ {Moeda(sobra)}", $"{r.QtdPacotes:N0} pacote(s) · {r.Itens.Count} produto(s)"));

            page.Content().PaddingVertical(8).Column(col =>
            {
                col.Spacing(14);

                Titulo(col, "Resumo da semana");
                col.Item().Row(row =>
                {
                    // Each summary block receives five rows. The right block pads with two empty
                    // pairs so both blocks have the same height and their total lines sit side by
                    // side.
                    row.RelativeItem().Element(e => Bloco(e, "GANHOU (disponível)", new[]
                        {
                            ("Pacotes vendidos", r.QtdPacotes.ToString("N0", PtBr)),
                            ("Receita de produtos", "R$ " + Moeda(r.Receita)),
                            ("(−) Custo de insumo (ficha)", "R$ " + Moeda(r.CustoInsumo)),
                            ("= Lucro bruto", "R$ " + Moeda(r.LucroBruto)),
                            ($"(+) Entregas ({r.QtdEntregas})", "R$ " + Moeda(r.TaxaEntrega)),
                        }, "= DISPONÍVEL", "R$ " + Moeda(disponivel), Verde));
                    row.ConstantItem(16);
                    row.RelativeItem().Element(e => Bloco(e, "DISTRIBUÍDO", new[]
                        {
                            ("Rateios do lucro", "R$ " + Moeda(rateiosTot)),
                            ("Despesas do período", "R$ " + Moeda(despesas)),
                            ("Folha do período", "R$ " + Moeda(r.FolhaSistema)),
                            ("", ""), ("", ""),
                        }, sobra < 0 ? "SOBRA (negativa!)" : "= SOBRA", "R$ " + Moeda(sobra),
                        sobra < 0 ? Vermelho : Verde));
                });

                Titulo(col, "Vendas por produto");
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        // Six relative widths, matching the six header titles and the six values
                        // passed to every Linha call in this table.
                        c.RelativeColumn(4); c.RelativeColumn(1.4f); c.RelativeColumn(1.6f);
                        c.RelativeColumn(1.6f); c.RelativeColumn(1.6f); c.RelativeColumn(1.2f);
                    });
                    CabTabela(t, "Produto", "Qtd", "Custo insumo", "Receita", "Lucro bruto", "% lucro");
                    // Each product's profit is shown as a share of the week's gross profit. If
                    // gross profit is 0, Pct prints a dash instead. The TOTAL row's "100%" is a
                    // fixed string.
                    foreach (var it in r.Itens)
                        Linha(t, false, it.Nome, N(it.Qtd), "R$ " + Moeda(it.CustoInsumo),
                            "R$ " + Moeda(it.Receita), "R$ " + Moeda(it.Lucro), Pct(it.Lucro, r.LucroBruto));
                    Linha(t, true, "TOTAL", N(r.QtdPacotes), "R$ " + Moeda(r.CustoInsumo),
                        "R$ " + Moeda(r.Receita), "R$ " + Moeda(r.LucroBruto), "100%");
                });

                Titulo(col, "Distribuição do lucro (rateios)");
                // With no rateios configured, an italic hint replaces the table.
                if (rateios.Count == 0)
                    col.Item().Text("Nenhum rateio configurado. Configure em Financeiro → Distribuição de Valores.")
                        .Italic().FontColor(Cinza);
                else
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(3.2f); c.RelativeColumn(2.2f); c.RelativeColumn(1.4f);
                            c.RelativeColumn(1.8f); c.RelativeColumn(1.6f);
                        });
                        CabTabela(t, "Para onde vai", "Base", "Fator", "Valor", "% do disp.");
                        // Here Pct divides by the available amount, not by gross profit, so
                        // delivery fees are part of the base for these percentages.
                        foreach (var a in rateios)
                            Linha(t, false, a.Descricao, a.Base,
                                a.Fator.ToString("0.####", PtBr),
                                "R$ " + Moeda(a.Valor), Pct(a.Valor, disponivel));
                        Linha(t, true, "TOTAL DISTRIBUÍDO (rateios)", "", "", "R$ " + Moeda(rateiosTot),
                            Pct(rateiosTot, disponivel));
                    });

                Titulo(col, "Despesas e folha do período (lançadas no sistema)");
                // Merges system expenses and recurring items into one list. Payroll is appended
                // only when positive, so a zero payroll adds no row.
                var desp = new List<(string, decimal)>();
                desp.AddRange(r.DespesasSistema.Select(d => (d.Descricao, d.Valor)));
                desp.AddRange(r.Recorrentes.Select(d => (d.Descricao, d.Valor)));
                if (r.FolhaSistema > 0) desp.Add(("Folha de Pagamento (período)", r.FolhaSistema));
                if (desp.Count == 0)
                    col.Item().Text("Nenhuma despesa/folha lançada neste período.").Italic().FontColor(Cinza);
                else
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c => { c.RelativeColumn(5); c.RelativeColumn(2); });
                        CabTabela(t, "Item", "Valor");
                        foreach (var (d, v) in desp)
                            Linha(t, false, d, "R$ " + Moeda(v));
                        // The TOTAL row sums the merged list itself, so it matches expenses plus
                        // payroll whenever payroll is positive.
                        Linha(t, true, "TOTAL", "R$ " + Moeda(desp.Sum(x => x.Item2)));
                    });

                // Resultado final destacado
                col.Item().PaddingTop(4).Background(FaixaBg).Border(0.5f).BorderColor(Claro).Padding(10).Column(cc =>
                {
                    cc.Item().Text("Resultado da distribuição").Bold().FontSize(11).FontColor(Indigo);
                    cc.Item().PaddingTop(2).Text(
                        $"Disponível R$ {Moeda(disponivel)}  −  Distribuído R$ {Moeda(distribuido)}  =  Sobra R$ {Moeda(sobra)}")
                        .Bold().FontSize(10.5f).FontColor(sobra < 0 ? Vermelho : Verde);
                    if (sobra < 0)
                        cc.Item().PaddingTop(2).Text(
                            "A sobra ficou negativa: você está distribuindo mais do que o lucro disponível. Reduza os fatores dos rateios.")
                            .FontSize(8.5f).FontColor(Vermelho);
                    // At most twelve product names are listed, which keeps the warning short when
                    // many products lack a recipe.
                    if (r.ProdutosSemFicha.Count > 0)
                        cc.Item().PaddingTop(2).Text(
                            "⚠ Produtos sem ficha técnica (custo = 0, lucro inflado): " +
                            string.Join(", ", r.ProdutosSemFicha.Take(12)) + ". Cadastre a Composição.")
                            .FontSize(8.5f).FontColor(Vermelho);
                });
            });
        }));

        // A fresh GUID per run keeps reports from overwriting each other, including a file still
        // open in a viewer.
        var caminho = Path.Combine(Path.GetTempPath(),
            $"QuaviVex_Distribuicao_{Guid.NewGuid():N}.pdf");
        doc.GeneratePdf(caminho);
        return caminho;
    }

    private static void Titulo(ColumnDescriptor col, string texto)
        => col.Item().BorderBottom(1).BorderColor(Indigo).PaddingBottom(2)
             .Text(texto).Bold().FontSize(11.5f).FontColor(Indigo);

    private static void Bloco(QuestPDF.Infrastructure.IContainer e, string titulo,
        (string, string)[] linhas, string totRot, string totVal, string cor)
    {
        e.Border(0.75f).BorderColor(Borda).Padding(10).Column(c =>
        {
            c.Item().Text(titulo).Bold().FontSize(9.5f).FontColor(Cinza);
            foreach (var (k, v) in linhas)
            {
                // A pair with both parts empty becomes a 12-point blank spacer instead of a text
                // row.
                if (string.IsNullOrEmpty(k) && string.IsNullOrEmpty(v)) { c.Item().Height(12); continue; }
                c.Item().PaddingTop(2).Row(r =>
                {
                    r.RelativeItem().Text(k).FontSize(9).FontColor(Tinta);
                    // Values are right-aligned in a fixed 90-point column so amounts line up
                    // vertically.
                    r.ConstantItem(90).AlignRight().Text(v).FontSize(9).FontColor(Tinta);
                });
            }
            c.Item().PaddingTop(5).BorderTop(0.75f).BorderColor(Borda).PaddingTop(4).Row(r =>
            {
                r.RelativeItem().Text(totRot).Bold().FontSize(10).FontColor(cor);
                r.ConstantItem(100).AlignRight().Text(totVal).Bold().FontSize(11).FontColor(cor);
            });
        });
    }

    private static void CabTabela(TableDescriptor t, params string[] titulos)
    {
        t.Header(h =>
        {
            for (int i = 0; i < titulos.Length; i++)
            {
                var cel = h.Cell().Background(Indigo).Padding(4);
                // The first column stays left-aligned and all others are right-aligned. Linha
                // applies the same rule, so headers sit above their numbers.
                var cont = i == 0 ? cel : cel.AlignRight();
                cont.Text(titulos[i]).Bold().FontSize(8.5f).FontColor("#FFFFFF");
            }
        });
    }

    /// <summary>
    /// Adds one cell per value, and the table fills cells row by row. The value count must equal
    /// the table's column count, or later rows shift out of place.
    /// </summary>
    private static void Linha(TableDescriptor t, bool total, params string[] valores)
    {
        for (int i = 0; i < valores.Length; i++)
        {
            var cel = t.Cell().BorderBottom(0.5f).BorderColor(Borda)
                .Background(total ? "#F3F4F6" : "#FFFFFF").Padding(4);
            var cont = i == 0 ? cel : cel.AlignRight();
            var txt = cont.Text(valores[i]).FontSize(8.5f).FontColor(Tinta);
            if (total) txt.Bold();
        }
    }

    private static string Moeda(decimal v) => v.ToString("N2", PtBr);
    /// <summary>
    /// Formats with no decimals, so a fractional quantity is displayed rounded.
    /// </summary>
    private static string N(decimal v) => v.ToString("N0", PtBr);
    /// <summary>
    /// Example: parte 250, total 1000 gives "25,0%". A zero total returns a dash and avoids a
    /// DivideByZeroException.
    /// </summary>
    private static string Pct(decimal parte, decimal total)
        => total == 0 ? "—" : (parte / total * 100m).ToString("N1", PtBr) + "%";
}

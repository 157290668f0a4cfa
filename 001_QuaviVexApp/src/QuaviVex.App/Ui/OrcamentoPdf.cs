/*
 * Builds an A4 quote PDF for a sale with QuestPDF, saves it in the temp folder and can open it in
 * the system's default viewer. Gerar lays out three parts: a header with the company logo and
 * details, a content area with the customer, one table row per item, the totals and a validity
 * note, and a footer with page numbering. GerarEAbrir calls Gerar and then launches the returned
 * path. Cel and Linha are shared helpers for table cells and label/amount rows, and every amount
 * is formatted with the culture held in Ptbr.
 */
using System.Diagnostics;
using QuaviVex.App.Infra;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>Gera o PDF de orçamento (modelo fixo, com a logo da empresa).</summary>
public static class OrcamentoPdf
{
    private const string Azul = "#4F46E5";
    private const string Tinta = "#0F172A";
    private const string Cinza = "#64748B";
    private const string Borda = "#E2E8F0";

    /// <summary>
    /// Any exception from launching the viewer is caught and discarded, so the method returns
    /// normally once the file has been written.
    /// </summary>
    public static void GerarEAbrir(Venda venda, IReadOnlyList<VendaItem> itens, Empresa empresa, int validadeDias = 7)
    {
        var caminho = Gerar(venda, itens, empresa, validadeDias);
        // UseShellExecute lets the operating system open the file with the application associated
        // with .pdf instead of trying to run it directly.
        try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true }); } catch { }
    }

    public static string Gerar(Venda venda, IReadOnlyList<VendaItem> itens, Empresa empresa, int validadeDias = 7)
    {
        byte[]? logo = null;
        // If reading the logo throws, logo stays null and the header is laid out with no image
        // column.
        try { logo = ImagemUtil.LogoBytesDocumento(empresa); } catch { /* sem logo */ }
        // Read once before layout, so every page header shows the same issue time.
        var emitido = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1E293B"));

                // ---------------- cabeçalho ----------------
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // A zero-length array counts as no logo, and the same test on the next
                        // item removes the left padding so the text starts at the edge.
                        if (logo is not null && logo.Length > 0)
                            row.ConstantItem(70).Height(52).AlignMiddle().Image(logo).FitArea();
                        row.RelativeItem().PaddingLeft(logo is not null && logo.Length > 0 ? 12 : 0).Column(c =>
                        {
                            // A blank company name is replaced by a fixed fallback name.
                            c.Item().Text(string.IsNullOrWhiteSpace(empresa.RazaoSocial)
                                    ? "Horizon Gestão" : empresa.RazaoSocial)
                                .Bold().FontSize(14).FontColor(Tinta);
                            // CNPJ and phone share one line, and only the non-blank ones are
                            // included. If both are blank, the line is omitted.
                            var compl = new List<string>();
                            if (!string.IsNullOrWhiteSpace(empresa.Cnpj)) compl.Add("CNPJ " + empresa.Cnpj);
                            if (!string.IsNullOrWhiteSpace(empresa.Telefone)) compl.Add("Tel " + empresa.Telefone);
                            if (compl.Count > 0)
                                c.Item().Text(string.Join("   ·   ", compl)).FontSize(8).FontColor(Cinza);
                            var end = new List<string>();
                            // Only Logradouro and Municipio decide whether each address part is
                            // added. Numero, Bairro and Uf are interpolated as they are.
                            if (!string.IsNullOrWhiteSpace(empresa.Logradouro))
                                end.Add($"{empresa.Logradouro}, {empresa.Numero}");
                            if (!string.IsNullOrWhiteSpace(empresa.Municipio))
                                end.Add($"{empresa.Bairro} — {empresa.Municipio}/{empresa.Uf}");
                            if (end.Count > 0)
                                c.Item().Text(string.Join("   ·   ", end)).FontSize(8).FontColor(Cinza);
                        });
                        row.ConstantItem(170).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text("ORÇAMENTO").Bold().FontSize(16).FontColor(Azul);
                            c.Item().AlignRight().Text($"Nº {venda.Numero}").FontSize(10);
                            c.Item().AlignRight().Text("Emitido em " + emitido).FontSize(8).FontColor(Cinza);
                        });
                    });
                    col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Borda);
                });

                // ---------------- conteúdo ----------------
                page.Content().PaddingVertical(8).Column(col =>
                {
                    col.Item().PaddingBottom(6).Column(c =>
                    {
                        c.Item().Text("CLIENTE").FontSize(8).FontColor(Cinza).Bold();
                        // A blank customer name prints as "Consumidor".
                        c.Item().Text(string.IsNullOrWhiteSpace(venda.ClienteNome) ? "Consumidor"
                                : venda.ClienteNome)
                            .FontSize(11).Bold();
                        if (!string.IsNullOrWhiteSpace(venda.VendedorNome))
                            c.Item().Text("Vendedor: " + venda.VendedorNome).FontSize(8).FontColor(Cinza);
                    });

                    col.Item().Table(t =>
                    {
                        // Defines five columns in order: row number, description (which takes all
                        // remaining width), quantity, unit price and line total. Cells added below
                        // fill them left to right, so each item must add exactly five cells.
                        t.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(28);
                            cd.RelativeColumn();
                            cd.ConstantColumn(44);
                            cd.ConstantColumn(80);
                            cd.ConstantColumn(86);
                        });
                        t.Header(h =>
                        {
                            // Adds one styled header cell. The numeric columns pass right = true
                            // so their titles line up with the values.
                            void agt(string s, bool right = false)
                            {
                                var c = h.Cell().Background("#EEF2FF").PaddingVertical(5).PaddingHorizontal(6);
                                (right ? c.AlignRight() : c.AlignLeft()).Text(s).Bold().FontSize(8).FontColor("#3730A3");
                            }
                            agt("#"); agt("Produto");
                            agt("Qtd", true); agt("Unitário", true); agt("Total", true);
                        });
                        // Row numbers start at 1 and follow the order of itens.
                        var n = 1;
                        foreach (var it in itens)
                        {
                            // A variation is appended in parentheses, e.g. "Camiseta" with
                            // variation "P" becomes "Camiseta  (P)".
                            var desc = it.Descricao + (string.IsNullOrWhiteSpace(it.VariacaoDescricao)
                                ? "" : "  (" + it.VariacaoDescricao + ")");
                            Cel(t, (n++).ToString());
                            Cel(t, desc);
                            // "0.###" keeps at most three decimals and drops trailing zeros. With
                            // pt-BR, 2 prints as "2" and 1.5 as "1,5".
                            Cel(t, it.Quantidade.ToString("0.###", Ptbr), true);
                            // N2 with pt-BR gives two decimals and dot thousands separators, e.g.
                            // 1234.5 becomes "1.234,50".
                            Cel(t, it.ValorUnitario.ToString("N2", Ptbr), true);
                            Cel(t, it.ValorTotal.ToString("N2", Ptbr), true);
                        }
                    });

                    // totalizadores
                    col.Item().PaddingTop(10).Row(r =>
                    {
                        // This empty flexible item takes the free width and pushes the 240-point
                        // totals block to the right edge.
                        r.RelativeItem();
                        r.ConstantItem(240).Column(c =>
                        {
                            // Subtotal and discount lines appear only when there is a positive
                            // discount; otherwise only TOTAL is shown. The discount is passed
                            // negated so it prints with a minus sign.
                            if (venda.DescontoValor > 0)
                            {
                                Linha(c, "Subtotal", venda.ValorProdutos);
                                Linha(c, "Desconto", -venda.DescontoValor);
                            }
                            // ValorTotal is printed as stored on the sale, not recomputed from the
                            // subtotal and discount.
                            c.Item().PaddingTop(4).BorderTop(1).BorderColor(Borda).PaddingTop(4).Row(x =>
                            {
                                x.RelativeItem().Text("TOTAL").Bold().FontSize(12);
                                x.RelativeItem().AlignRight().Text("R$ " + venda.ValorTotal.ToString("N2", Ptbr))
                                    .Bold().FontSize(14).FontColor(Azul);
                            });
                        });
                    });

                    // validadeDias appears only in this sentence; no expiry date is calculated
                    // from it.
                    col.Item().PaddingTop(16).Background("#F8FAFC").Padding(8).Text(
                        $"Validade deste orçamento: {validadeDias} dias a partir da emissão. "
                      + "Valores sujeitos a alteração e disponibilidade de estoque.")
                        .FontSize(8).FontColor(Cinza);

                    if (!string.IsNullOrWhiteSpace(venda.Observacoes))
                        col.Item().PaddingTop(8).Text("Observações: " + venda.Observacoes)
                            .FontSize(8).FontColor(Cinza);
                });

                // ---------------- rodapé ----------------
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("Orçamento — Horizon Gestão").FontSize(8).FontColor(Cinza);
                    row.RelativeItem().AlignRight().Text(x =>
                    {
                        x.Span("Página ").FontSize(8).FontColor(Cinza);
                        // QuestPDF fills in the current and total page numbers at render time,
                        // producing e.g. "Página 2 de 3".
                        x.CurrentPageNumber().FontSize(8).FontColor(Cinza);
                        x.Span(" de ").FontSize(8).FontColor(Cinza);
                        x.TotalPages().FontSize(8).FontColor(Cinza);
                    });
                });
            });
        });

        // The "N" GUID format adds 32 hex digits without hyphens. Repeated quotes for the same
        // sale number therefore get distinct file names and never collide with a file still open
        // in a viewer.
        var dir = Path.Combine(Path.GetTempPath(), $"QuaviVex_Orcamento_{venda.Numero}_{Guid.NewGuid():N}.pdf");
        // Writes the file at the temp path, which is returned so GerarEAbrir can open it.
        doc.GeneratePdf(dir);
        return dir;
    }

    /// <summary>
    /// Each call fills the table's next free column and wraps to a new row after the fifth. Numeric
    /// texts are right-aligned.
    /// </summary>
    private static void Cel(TableDescriptor t, string texto, bool right = false)
    {
        var c = t.Cell().BorderBottom(0.5f).BorderColor(Borda).PaddingVertical(4).PaddingHorizontal(6);
        var txt = right ? c.AlignRight() : c.AlignLeft();
        txt.Text(texto).FontSize(9);
    }

    /// <summary>
    /// Adds a row that splits the width evenly, with the label on the left and the "R$" amount on
    /// the right.
    /// </summary>
    private static void Linha(ColumnDescriptor c, string rot, decimal valor)
    {
        c.Item().Row(x =>
        {
            x.RelativeItem().Text(rot).FontSize(9).FontColor(Cinza);
            x.RelativeItem().AlignRight().Text("R$ " + valor.ToString("N2", Ptbr)).FontSize(9);
        });
    }

    /// <summary>
    /// A fixed pt-BR culture keeps the decimal comma and thousands dot the same whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ptbr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

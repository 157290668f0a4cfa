/*
 * Builds A4 PDF reports from string rows with QuestPDF, writes each to a uniquely named file in
 * the temp folder and can open it with the system's default viewer. Gerar lays out a flat
 * zebra-striped table, while GerarAgrupado splits the table into titled groups, each with a
 * subtotal band. Both load the current company record and logo first, then share Cabecalho for the
 * company and title header, CabecalhoTabela for the column titles and Rodape for counts and page
 * numbers. The column list sets both the width proportions and how many cells each row produces,
 * so every row is padded or cut to fit it.
 */
using QuaviVex.App.Infra;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Diagnostics;

namespace QuaviVex.App.Ui;

/// <summary>
/// Gerador universal de PDFs das listas com cabeçalho da empresa
/// (logo + nome/CNPJ/IE/endereço + título do relatório).
/// </summary>
public static class RelatorioPdf
{
    /// <summary>
    /// Colour strings shared by the header, table and footer, so both report kinds look the same.
    /// </summary>
    private const string Azul = "#4F46E5";
    private const string AzulEsc = "#3730A3";
    private const string Tinta = "#0F172A";
    private const string Cinza = "#64748B";
    private const string CinzaClaro = "#94A3B8";
    private const string BordaCor = "#E2E8F0";
    private const string CabBg = "#F1F5F9";
    private const string TituloBg = "#F5F6FF";
    private const string ZebraBg = "#FAFBFD";

    /// <summary>
    /// Coluna da tabela. <paramref name="Peso"/> é proporcional (ex.: 3f, 1.2f, 0.8f).
    /// <paramref name="Direita"/> alinha valores à direita.
    /// </summary>
    public readonly record struct Col(string Titulo, float Peso, bool Direita = false);

    /// <summary>Gera o PDF e abre no visualizador padrão.</summary>
    public static void GerarEAbrir(string titulo, string subtitulo,
        IReadOnlyList<Col> colunas, IEnumerable<string[]> linhas, string? resumo = null)
    {
        // The file is built first and only the launch is guarded: exceptions from Gerar reach the
        // caller, while a failed launch is ignored and the file stays in the temp folder.
        var doc = Gerar(titulo, subtitulo, colunas, linhas, resumo);
        try
        {
            // UseShellExecute lets the operating system pick the application registered for .pdf
            // files instead of starting the path as a program.
            Process.Start(new ProcessStartInfo(doc) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Mesmo que o de lista, com as colunas uma a uma (4 ou 7).</summary>
    public static void GerarEAbrir(string titulo, string subtitulo, Col c1, Col c2, Col c3, Col c4,
        IEnumerable<string[]> linhas, string? resumo = null)
        => GerarEAbrir(titulo, subtitulo, new[] { c1, c2, c3, c4 }, linhas, resumo);

    /// <summary>
    /// Seven-column counterpart of the four-column overload; both wrap the columns in an array and
    /// delegate to the list version.
    /// </summary>
    public static void GerarEAbrir(string titulo, string subtitulo, Col c1, Col c2, Col c3, Col c4, Col c5, Col c6, Col c7,
        IEnumerable<string[]> linhas, string? resumo = null)
        => GerarEAbrir(titulo, subtitulo, new[] { c1, c2, c3, c4, c5, c6, c7 }, linhas, resumo);

    /// <summary>PDF agrupado: grupos com subtotal (ex.: "Perdas por motivo · total").</summary>
    public static void GerarAgrupadoEAbrir(string titulo, string subtitulo,
        IReadOnlyList<Col> colunas, IReadOnlyList<Grupo> grupos, string? resumo = null)
    {
        // Same flow as the flat version: generate the file, then try to open it and ignore any
        // launch error.
        var doc = GerarAgrupado(titulo, subtitulo, colunas, grupos, resumo);
        try { Process.Start(new ProcessStartInfo(doc) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Returns the path of the written PDF. Each row gives exactly colunas.Count cells in order,
    /// and the table fills them left to right. With three columns, row {"A"} becomes "A", "", "",
    /// and row {"A","B","C","D"} becomes A, B, C, with "D" dropped.
    /// </summary>
    public static string Gerar(string titulo, string subtitulo,
        IReadOnlyList<Col> colunas, IEnumerable<string[]> linhas, string? resumo)
    {
        // Company data and logo are loaded before the layout, so the header lambda captures ready
        // values.
        var empresa = EmpresaRepositorio.Atual();
        var logo = CarregarLogo(empresa);

        // Reads the rows into a list once, so the enumerable is walked a single time and its count
        // can feed the footer.
        var dados = linhas.ToList();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1E293B"));

                page.Header().Element(h => Cabecalho(h, empresa, logo, titulo, subtitulo));

                // There is one page definition; the table flows over as many A4 pages as it needs,
                // with the page header and footer on each.
                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        // Weights are relative: 3, 1.2 and 0.8 give the columns 3/5, 1.2/5 and
                        // 0.8/5 of the usable width.
                        foreach (var c in colunas)
                            cd.RelativeColumn(c.Peso);
                    });

                    CabecalhoTabela(table, colunas);

                    // par is flipped before it is read, so row 1 is white, row 2 ZebraBg, row 3
                    // white again.
                    var par = false;
                    foreach (var l in dados)
                    {
                        var bg = (par = !par) ? "#FFFFFF" : ZebraBg;
                        for (var i = 0; i < colunas.Count; i++)
                        {
                            var cel = table.Cell()
                                .Background(bg)
                                .BorderBottom(0.5f).BorderColor(BordaCor)
                                .PaddingVertical(4).PaddingHorizontal(6);
                            // Missing trailing values become empty cells; values beyond the column
                            // count are not read.
                            var txt = i < l.Length ? l[i] : "";
                            var t = cel.Text(txt).FontSize(8.5f);
                            // Right alignment applies to the value text only, to match the column
                            // title set in CabecalhoTabela.
                            if (colunas[i].Direita) t.AlignRight();
                        }
                    }
                });

                // The count comes from the list built above, so it matches the rows drawn.
                page.Footer().Element(f => Rodape(f, resumo, $"{dados.Count} registro(s)"));
            });
        });

        // A new GUID in format N (32 hex digits, no hyphens) gives each report its own name, so a
        // new run does not overwrite a file still open in a viewer.
        var path = Path.Combine(Path.GetTempPath(),
            $"QuaviVex_Relatorio_{Guid.NewGuid():N}.pdf");
        document.GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Lista agrupada — ex.: Perdas por motivo, com subtotal (valor) por grupo.
    /// Honra a identidade visual da empresa (cabeçalho com logo).
    /// </summary>
    public static string GerarAgrupado(string titulo, string subtitulo,
        IReadOnlyList<Col> colunas, IReadOnlyList<Grupo> grupos, string? resumo)
    {
        var empresa = EmpresaRepositorio.Atual();
        var logo = CarregarLogo(empresa);
        // Sums rows over all groups for the footer; groups of 3 and 5 rows give "2 grupo(s) · 8
        // registro(s)".
        var totalLinhas = grupos.Sum(g => g.Linhas.Count);

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1E293B"));
                page.Header().Element(h => Cabecalho(h, empresa, logo, titulo, subtitulo));

                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        foreach (var c in colunas) cd.RelativeColumn(c.Peso);
                    });
                    CabecalhoTabela(table, colunas);

                    // Each group adds one full-width band cell and then its rows; groups and rows
                    // keep the order given.
                    foreach (var g in grupos)
                    {
                        // linha-grupo: faixa azul clara com o título e o subtotal
                        table.Cell().ColumnSpan((uint)colunas.Count)
                            .Background("#EEF2FF")
                            .BorderLeft(3).BorderColor(Azul)
                            .PaddingVertical(5).PaddingHorizontal(8)
                            .Row(r =>
                            {
                                // The title takes the remaining width while the subtotal gets a
                                // fixed 160-point slot on the right, so a long title wraps instead
                                // of pushing the total aside.
                                r.RelativeItem(1).Text(g.Titulo).FontSize(9.5f).Bold().FontColor(AzulEsc);
                                r.ConstantItem(160).AlignRight()
                                    .Text(g.Total).FontSize(9.5f).Bold().FontColor(AzulEsc);
                            });

                        // Striping restarts for each group, so the first row under every band is
                        // white.
                        var par = false;
                        foreach (var l in g.Linhas)
                        {
                            var bg = (par = !par) ? "#FFFFFF" : ZebraBg;
                            for (var i = 0; i < colunas.Count; i++)
                            {
                                var cel = table.Cell()
                                    .Background(bg)
                                    .BorderBottom(0.5f).BorderColor(BordaCor)
                                    .PaddingVertical(4).PaddingHorizontal(6);
                                var txt = i < l.Length ? l[i] : "";
                                var t = cel.Text(txt).FontSize(8.5f);
                                if (colunas[i].Direita) t.AlignRight();
                            }
                        }
                    }
                });

                page.Footer().Element(f => Rodape(f, resumo, $"{grupos.Count} grupo(s) · {totalLinhas} registro(s)"));
            });
        });

        var path = Path.Combine(Path.GetTempPath(),
            $"QuaviVex_Relatorio_{Guid.NewGuid():N}.pdf");
        document.GeneratePdf(path);
        return path;
    }

    /// <summary>Um grupo lógico da lista agrupada + subtotal apresentado na faixa.</summary>
    public sealed record Grupo(string Titulo, string Total, IReadOnlyList<string[]> Linhas);

    /// <summary>
    /// Any exception while reading the logo yields null, and the header is then drawn without an
    /// image instead of stopping the report.
    /// </summary>
    internal static byte[]? CarregarLogo(Empresa? emp)
    {
        try { return ImagemUtil.LogoBytesDocumento(emp); }
        catch { return null; }
    }

    /// <summary>Cabeçalho do documento: logo + dados fiscais + título. Reutilizável.</summary>
    internal static void Cabecalho(IContainer container, Empresa emp, byte[]? logo,
        string titulo, string? subtitulo)
    {
        // Null and zero-length bytes both mean no logo, and the text column then drops its left
        // padding.
        var temLogo = logo != null && logo.Length > 0;
        // A blank legal name falls back to a fixed product name.
        var nome = string.IsNullOrWhiteSpace(emp.RazaoSocial) ? "Horizon Gestão" : emp.RazaoSocial;

        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                if (temLogo)
                {
                    row.ConstantItem(62).Height(50).AlignMiddle()
                       .Image(logo!).FitArea();
                }
                row.RelativeItem(1).PaddingLeft(temLogo ? 12 : 0)
                   .Column(c =>
                   {
                       c.Item().Text(nome).FontSize(14).Bold().FontColor(Tinta);
                       // The trade name prints only when it is present and differs from the legal
                       // name ignoring case, so the same name is not shown twice.
                       if (!string.IsNullOrWhiteSpace(emp.NomeFantasia)
                           && !string.Equals(emp.NomeFantasia, emp.RazaoSocial, StringComparison.OrdinalIgnoreCase))
                           c.Item().Text(emp.NomeFantasia).FontSize(8.5f).FontColor(Cinza);
                       // Only non-blank identifiers are joined, so with just a CNPJ no separator
                       // appears; with neither, the line is left out.
                       var ids = new List<string>();
                       if (!string.IsNullOrWhiteSpace(emp.Cnpj)) ids.Add("CNPJ " + emp.Cnpj);
                       if (!string.IsNullOrWhiteSpace(emp.InscricaoEstadual)) ids.Add("IE " + emp.InscricaoEstadual);
                       if (ids.Count > 0)
                           c.Item().PaddingTop(2).Text(string.Join("   ·   ", ids)).FontSize(8)
                               .FontColor(Cinza);
                       var end = MontarEndereco(emp);
                       if (!string.IsNullOrWhiteSpace(end))
                           c.Item().Text(end).FontSize(8).FontColor(CinzaClaro);
                       var contato = new List<string>();
                       if (!string.IsNullOrWhiteSpace(emp.Telefone)) contato.Add(emp.Telefone);
                       if (!string.IsNullOrWhiteSpace(emp.Email)) contato.Add(emp.Email);
                       if (contato.Count > 0)
                           c.Item().Text(string.Join("   ·   ", contato)).FontSize(8)
                               .FontColor(CinzaClaro);
                   });
                // A fixed 150-point right column shows the issue date and time from the local
                // clock when the header is laid out.
                row.ConstantItem(150).AlignRight()
                    .Column(meta =>
                    {
                        meta.Item().AlignRight().Text("EMITIDO EM").FontSize(7).FontColor(CinzaClaro)
                            .LetterSpacing(0.3f);
                        meta.Item().AlignRight().Text($"{DateTime.Now:dd/MM/yyyy}").Bold().FontSize(10.5f).FontColor(Tinta);
                        meta.Item().AlignRight().Text($"às {DateTime.Now:HH:mm}").FontSize(8).FontColor(Cinza);
                    });
            });

            // faixa colorida + título do relatório
            col.Item().PaddingTop(8).LineHorizontal(2).LineColor(Azul);
            // The title bar is a 4-point solid stripe on the left plus a tinted block holding the
            // title and the optional subtitle.
            col.Item().PaddingTop(10).Row(r =>
            {
                r.ConstantItem(4).Background(Azul);
                r.RelativeItem(1).Background(TituloBg).PaddingVertical(7).PaddingHorizontal(11)
                    .Column(tc =>
                    {
                        tc.Item().Text(titulo).FontSize(15).Bold().FontColor(Azul);
                        if (!string.IsNullOrWhiteSpace(subtitulo))
                            tc.Item().PaddingTop(1).Text(subtitulo).FontSize(8.5f).FontColor(Cinza);
                    });
            });
        });
    }

    /// <summary>
    /// Builds one address line from the non-blank parts. With Logradouro "Rua A", Numero "10",
    /// Bairro "Centro", Municipio "X", Uf "SP" and a blank Complemento and Cep, the result is "Rua
    /// A 10 · Centro · X/SP". Trim removes the stray space when the street or number is missing. If
    /// every field is blank, the result is an empty string, which Cabecalho skips.
    /// </summary>
    private static string MontarEndereco(Empresa emp)
    {
        var rua = (emp.Logradouro + " " + emp.Numero).Trim();
        if (!string.IsNullOrWhiteSpace(emp.Complemento)) rua = (rua + " " + emp.Complemento).Trim();
        var cidade = string.Join("/", new[] { emp.Municipio, emp.Uf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var partes = new[] { rua, emp.Bairro, cidade, emp.Cep }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(" · ", partes);
    }

    /// <summary>Linha de cabeçalho da tabela com estilo unificado.</summary>
    private static void CabecalhoTabela(TableDescriptor table, IReadOnlyList<Col> colunas)
    {
        // Titles placed in Header repeat at the top of the table on each page it spans.
        table.Header(header =>
        {
            foreach (var c in colunas)
            {
                var celulaTitulo = header.Cell()
                    .Background(CabBg)
                    .BorderBottom(1).BorderColor(BordaCor)
                    .PaddingVertical(5).PaddingHorizontal(6)
                    .Text(c.Titulo).FontSize(8.5f).Bold().FontColor(Cinza);
                // Alignment follows the column's Direita flag, so titles line up with their
                // values.
                if (c.Direita) celulaTitulo.AlignRight();
            }
        });
    }

    /// <summary>Rodapé reutilizável: total em destaque + numeração Página X de N.</summary>
    internal static void Rodape(IContainer container, string? resumo, string contagem)
    {
        container.Column(col =>
        {
            // The summary appears above the rule only when it is not blank.
            if (!string.IsNullOrWhiteSpace(resumo))
            {
                col.Item().AlignRight().PaddingBottom(4)
                    .Text(resumo).FontSize(10).Bold().FontColor(Tinta);
            }
            col.Item().LineHorizontal(0.5f).LineColor(BordaCor);
            col.Item().PaddingTop(3).Row(row =>
            {
                row.RelativeItem(1).Text(x =>
                {
                    x.Span(contagem).FontSize(8).FontColor(Cinza);
                    // The fixed product name follows the record count on every page.
                    x.Span("   ·   Horizon Gestão").FontSize(8).FontColor(CinzaClaro);
                });
                row.RelativeItem(1).AlignRight().Text(x =>
                {
                    x.Span("Página ").FontSize(8).FontColor(Cinza);
                    // QuestPDF fills in the page number and total pages when it renders, giving
                    // text such as "Página 2 de 5".
                    x.CurrentPageNumber().FontSize(8).FontColor(Cinza);
                    x.Span(" de ").FontSize(8).FontColor(Cinza);
                    x.TotalPages().FontSize(8).FontColor(Cinza);
                });
            });
        });
    }
}

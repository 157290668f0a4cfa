/*
 * Builds a payslip PDF for one employee with QuestPDF and shows it in a modal viewer. Mostrar
 * passes the lists to Documento, which reads the current company once and computes the totals
 * before any layout runs. It then lays out the page: header (Cabecalho), employee block, earnings
 * table and optional deductions table (Tabela, with rows drawn by Cel), net amount, receipt text,
 * signature lines and footer (Rodape). All money is formatted through the pt-BR culture in PtBr,
 * and the colour constants are shared by every section.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>
/// Monta o documento HOLERITE (visualização/impressão pelo viewer de PDF do app).
/// A empresa corrente vem de <see cref="QuaviVex.Core.Data.EmpresaRepositorio.Atual"/>.
/// </summary>
public static class HoleriteImpressao
{
    /// <summary>
    /// A fixed culture keeps "N2" output independent of the machine's settings, e.g. 1234.5 renders
    /// as "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// One table row: Descricao fills the left column, Referencia is shown grey in the middle, and
    /// Valor is summed into the section total.
    /// </summary>
    public sealed record Linha(string Descricao, string Referencia, decimal Valor);

    // ---- Paleta ----
    private const string Azul = "#4F46E5";    // indigo-600
    private const string AzulEsc = "#3730A3"; // indigo-800
    private const string Tinta = "#0F172A";   // slate-900
    private const string Cinza = "#64748B";   // slate-500
    private const string Borda = "#E2E8F0";   // slate-200
    private const string FundoSuave = "#EEF2FF"; // indigo-50
    /// <summary>
    /// Used for the earnings total; the deductions heading and total use inline red tones instead
    /// of a palette constant.
    /// </summary>
    private const string Verde = "#047857";   // emerald-700
    #region QuestPDF — documento
    /// <summary>
    /// Entry point: builds the document and blocks until the user closes the viewer.
    /// </summary>
    public static void Mostrar(System.Windows.Forms.IWin32Window? owner, QuaviVex.Core.Models.Colaborador c, string competencia,
        System.Collections.Generic.IReadOnlyList<Linha> proventos, System.Collections.Generic.IReadOnlyList<Linha>? descontos = null)
    {
        // A null deductions list becomes an empty array, so Documento can call Count and Sum
        // without null checks. The using disposes the dialog after ShowDialog returns.
        using var v = new DanfeViewerDialog(Documento(c, competencia, proventos, descontos ?? System.Array.Empty<Linha>()),
            "", "Holerite", "Holerite", "Holerite");
        v.ShowDialog(owner);
    }

    private static QuestPDF.Infrastructure.IDocument Documento(QuaviVex.Core.Models.Colaborador c, string competencia,
        System.Collections.Generic.IReadOnlyList<Linha> proventos, System.Collections.Generic.IReadOnlyList<Linha> descontos)
    {
        // Read once and shared by the header and the receipt sentence.
        var empresa = QuaviVex.Core.Data.EmpresaRepositorio.Atual();
        var logo = LogoBytes(empresa);
        // Local time taken when the document is built, so the stamp does not change between layout
        // passes.
        var emitido = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        decimal totProv = System.Linq.Enumerable.Sum(proventos, p => p.Valor);
        decimal totDesc = System.Linq.Enumerable.Sum(descontos, d => d.Valor);
        // Example: earnings 3000 and 200 with a deduction of 350 give 3200 − 350 = 2850, printed
        // as "R$ 2.850,00". If deductions exceed earnings, the printed net is negative.
        decimal liquido = totProv - totDesc;

        return QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1E293B"));

                page.Header().Element(e => Cabecalho(e, empresa, logo, "HOLERITE — DEMONSTRATIVO DE PAGAMENTO", "Competência: " + competencia, emitido));

                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Bloco do colaborador.
                    col.Item().Border(0.8f).BorderColor(Borda).Padding(10).Column(c2 =>
                    {
                        c2.Item().Text(t =>
                        {
                            t.Span("COLABORADOR  ").FontSize(7.5f).Bold().FontColor(Cinza);
                            // A blank name shows an em dash rather than leaving the title empty.
                            t.Span(string.IsNullOrWhiteSpace(c.Nome) ? "—" : c.Nome).FontSize(14).Bold().FontColor(Tinta);
                        });
                        c2.Item().PaddingTop(4).Row(r =>
                        {
                            r.RelativeItem().Text(InfoPar("Cargo", string.IsNullOrWhiteSpace(c.Cargo) ? "—" : c.Cargo));
                            // The CPF goes through the shared formatter only when present; blanks
                            // fall back to the dash like the other fields.
                            r.RelativeItem().Text(InfoPar("CPF", string.IsNullOrWhiteSpace(c.Cpf) ? "—" : QuaviVex.Core.Models.Formatadores.CpfCnpj(c.Cpf)));
                            r.RelativeItem().Text(InfoPar("Admissão", string.IsNullOrWhiteSpace(c.DataAdmissao) ? "—" : c.DataAdmissao));
                        });
                    });

                    // Proventos.
                    col.Item().PaddingTop(12).Text("PROVENTOS").FontSize(10).Bold().FontColor(AzulEsc);
                    // The earnings table is always drawn; with no rows, Tabela prints a
                    // placeholder line and a zero total.
                    col.Item().PaddingTop(3).Element(e => Tabela(e, proventos, "Total de proventos", totProv, Verde));

                    // Descontos (se houver).
                    if (descontos.Count > 0)
                    {
                        // Deductions appear only when at least one entry exists; the net still
                        // subtracts totDesc, which is then zero.
                        col.Item().PaddingTop(12).Text("DESCONTOS").FontSize(10).Bold().FontColor("#9A3412");
                        col.Item().PaddingTop(3).Element(e => Tabela(e, descontos, "Total de descontos", totDesc, "#B91C1C"));
                    }

                    // Líquido.
                    col.Item().PaddingTop(16).Background(FundoSuave).Border(1).BorderColor(Azul).Padding(14).Row(r =>
                    {
                        r.RelativeItem().AlignMiddle().Text("LÍQUIDO A RECEBER").FontSize(13).Bold().FontColor(AzulEsc);
                        // The fixed 220-point width keeps large amounts at 20 pt from squeezing
                        // the label.
                        r.ConstantItem(220).AlignRight().AlignMiddle().Text("R$ " + liquido.ToString("N2", PtBr)).FontSize(20).Bold().FontColor(AzulEsc);
                    });

                    // Recibo + assinatura.
                    col.Item().PaddingTop(22).Text($"Recebi de {(string.IsNullOrWhiteSpace(empresa.RazaoSocial) ? "Horizon Gestão" : empresa.RazaoSocial)} " +
                        $"a importância líquida de R$ {liquido.ToString("N2", PtBr)} discriminada neste demonstrativo, " +
                        "referente à competência acima, dando plena quitação.").FontSize(9).FontColor(Cinza);

                    // Signature row: a flexible employee column, a 40-point gap and a 200-point
                    // date column.
                    col.Item().PaddingTop(28).Row(r =>
                    {
                        r.RelativeItem().Column(a =>
                        {
                            a.Item().LineHorizontal(0.6f).LineColor("#94A3B8");
                            // When the name is blank, the generic label is printed both here and
                            // on the line below.
                            a.Item().AlignCenter().Text(string.IsNullOrWhiteSpace(c.Nome) ? "Assinatura do colaborador" : c.Nome).FontSize(8).FontColor(Cinza);
                            a.Item().AlignCenter().Text("Assinatura do colaborador").FontSize(7.5f).FontColor(Cinza);
                        });
                        r.ConstantItem(40);
                        r.ConstantItem(200).Column(a =>
                        {
                            a.Item().LineHorizontal(0.6f).LineColor("#94A3B8");
                            a.Item().AlignCenter().Text("Data").FontSize(8).FontColor(Cinza);
                        });
                    });
                });

                page.Footer().Element(Rodape);
            });
        });
    }

    /// <summary>
    /// Example: ("Cargo", "—") becomes "CARGO: —"; only the label is upper-cased.
    /// </summary>
    private static string InfoPar(string rot, string val) => rot.ToUpperInvariant() + ": " + val;

    private static void Tabela(QuestPDF.Infrastructure.IContainer container,
        System.Collections.Generic.IReadOnlyList<Linha> linhas, string rotTotal, decimal total, string corTotal)
    {
        container.Table(t =>
        {
            t.ColumnsDefinition(cd =>
            {
                // Description and reference split the remaining width 5:3 after the fixed
                // 110-point value column.
                cd.RelativeColumn(5);
                cd.RelativeColumn(3);
                cd.ConstantColumn(110);
            });
            t.Header(h =>
            {
                agg("Descrição"); agg("Referência"); agg("Valor (R$)", right: true);

                // Local helper so the three header cells share one style; only the value header is
                // right-aligned.
                void agg(string s, bool right = false)
                {
                    var cel = h.Cell().Background("#E0E7FF").PaddingVertical(4).PaddingHorizontal(6);
                    (right ? cel.AlignRight() : cel.AlignLeft()).Text(s).FontSize(8).Bold().FontColor(AzulEsc);
                }
            });

            int i = 0;
            // The placeholder spans all three columns so it fills a complete row before the
            // totals.
            if (linhas.Count == 0)
                t.Cell().ColumnSpan(3).PaddingVertical(6).PaddingHorizontal(6).Text("(sem lançamentos)").FontSize(9).Italic().FontColor(Cinza);

            foreach (var l in linhas)
            {
                // The counter alternates row shading, starting with the light tint on the first
                // row.
                bool par = i++ % 2 == 0;
                Cel(t, l.Descricao, bold: false, par: par);
                Cel(t, l.Referencia, bold: false, par: par, cor: Cinza);
                Cel(t, l.Valor.ToString("N2", PtBr), right: true, bold: true, par: par);
            }

            // The label spans two columns and the amount takes the third, so the totals row is
            // exactly three cells wide.
            t.Cell().ColumnSpan(2).Background(FundoSuave).PaddingVertical(5).PaddingHorizontal(6).Text(rotTotal).FontSize(9).Bold().FontColor(Tinta);
            t.Cell().Background(FundoSuave).PaddingVertical(5).PaddingHorizontal(6).AlignRight()
                .Text("R$ " + total.ToString("N2", PtBr)).FontSize(10).Bold().FontColor(corTotal);
        });
    }

    /// <summary>
    /// Draws one body cell; null text prints as an empty string and the default colour is Tinta.
    /// </summary>
    private static void Cel(QuestPDF.Fluent.TableDescriptor t, string texto, bool right = false, bool bold = false, bool par = false, string? cor = null)
    {
        var cel = t.Cell().Background(par ? "#F8FAFC" : "#FFFFFF").BorderBottom(0.4f).BorderColor(Borda).PaddingVertical(3).PaddingHorizontal(6);
        var tb = (right ? cel.AlignRight() : cel.AlignLeft()).Text(texto ?? "").FontSize(9).FontColor(cor ?? Tinta);
        // Bold is applied to the already-styled text descriptor only when requested.
        if (bold) tb.Bold();
    }

    private static void Cabecalho(QuestPDF.Infrastructure.IContainer container, QuaviVex.Core.Models.Empresa empresa, byte[]? logo,
        string titulo, string subtitulo, string emitido)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                // The logo column exists only for non-empty bytes; otherwise the company block
                // takes its width.
                if (logo != null && logo.Length > 0)
                    row.ConstantItem(70).Height(52).AlignMiddle().Image(logo).FitArea();

                // The left padding is needed only when a logo sits beside the text.
                row.RelativeItem().PaddingLeft(logo != null && logo.Length > 0 ? 12 : 0).Column(c =>
                {
                    c.Item().Text(string.IsNullOrWhiteSpace(empresa.RazaoSocial) ? "Horizon Gestão" : empresa.RazaoSocial).FontSize(14).Bold().FontColor(Tinta);

                    var l1 = new System.Collections.Generic.List<string>();
                    // Each contact part is added only when filled in, and the line is skipped when
                    // both are blank.
                    if (!string.IsNullOrWhiteSpace(empresa.Cnpj)) l1.Add("CNPJ " + empresa.Cnpj);
                    if (!string.IsNullOrWhiteSpace(empresa.Telefone)) l1.Add("Tel " + empresa.Telefone);
                    if (l1.Count > 0) c.Item().Text(string.Join("   ·   ", l1)).FontSize(8).FontColor(Cinza);

                    var l2 = new System.Collections.Generic.List<string>();
                    // The street decides whether the address part appears; Numero is appended as
                    // is. Likewise Municipio gates the neighbourhood/city/state part.
                    if (!string.IsNullOrWhiteSpace(empresa.Logradouro)) l2.Add(empresa.Logradouro + ", " + empresa.Numero);
                    if (!string.IsNullOrWhiteSpace(empresa.Municipio)) l2.Add($"{empresa.Bairro} — {empresa.Municipio}/{empresa.Uf}");
                    if (l2.Count > 0) c.Item().Text(string.Join("   ·   ", l2)).FontSize(8).FontColor(Cinza);
                });

                // The fixed 170-point right column keeps the issue stamp aligned regardless of
                // company text length.
                row.ConstantItem(170).AlignRight().Text("Emitido em " + emitido).FontSize(8).FontColor(Cinza);
            });

            col.Item().PaddingTop(10).Row(r =>
            {
                // A 6-point coloured bar followed by an 8-point spacer sits before the title text.
                r.ConstantItem(6).Background(Azul);
                r.ConstantItem(8);
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text(titulo).FontSize(15).Bold().FontColor(Azul);
                    c.Item().Text(subtitulo).FontSize(9).FontColor(Cinza);
                });
            });

            col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Borda);
        });
    }

    /// <summary>
    /// Static footer text under a thin rule, repeated on every page QuestPDF generates.
    /// </summary>
    private static void Rodape(QuestPDF.Infrastructure.IContainer container)
    {
        container.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(Borda);
            col.Item().PaddingTop(3).Text("Holerite / Demonstrativo de pagamento — documento sem valor fiscal · Horizon Gestão")
                .FontSize(8).FontColor(Cinza);
        });
    }

    private static byte[]? LogoBytes(QuaviVex.Core.Models.Empresa empresa)
    {
        // Any exception while loading the logo yields null, so the header renders without an image
        // instead of failing the whole document.
        try { return Infra.ImagemUtil.LogoBytesDocumento(empresa); } catch { return null; }
    }
    #endregion
}

/*
 * Renders a service invoice (NotaServico) and its issuing company (Empresa) as a one-page A4 PDF
 * using QuestPDF, with a QR code built by QRCoder. Montar assembles the document: a header with
 * title, number, provider data and QR image, a body with access key, dates, customer, description
 * and amounts, and a footer whose label depends on the environment. Gerar turns that document into
 * bytes and Salvar writes those bytes to a file. The QR image is built once in Montar, before
 * layout, and passed to the header. Small private helpers turn blank values into placeholders and
 * format digit-only strings.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace QuaviVex.App.Ui;

public static class DanfsePdf
{
    /// <summary>
    /// Shared pt-BR culture for all money and rate text, so 1234.5 formatted with "C2" comes out as
    /// "R$ 1.234,50" rather than using the machine's current culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");

    /// <summary>
    /// Builds the layout through Montar and renders it to PDF bytes in memory.
    /// </summary>
    public static byte[] Gerar(Core.Models.NotaServico n, Core.Models.Empresa prestador)
        => Montar(n, prestador).GeneratePdf();

    /// <summary>
    /// Returns the unrendered document, so a caller can render it to bytes, a file or another
    /// output.
    /// </summary>
    public static IDocument Montar(Core.Models.NotaServico n, Core.Models.Empresa prestador)
    {
        // Built once, before layout; an empty array means no QR image is drawn.
        var qr = GerarQrCode(n.ChaveAcesso);
        // The base-of-calculation figure is taken from ValorServico, so the body shows the same
        // amount under both labels.
        double baseCalc = n.ValorServico;
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(9).FontColor("#212529"));

                page.Header().Element(e => Cabecalho(e, n, prestador, qr));
                page.Content().PaddingTop(8).Element(e => Corpo(e, n, baseCalc));
                page.Footer().AlignCenter().PaddingTop(6).Text(t =>
                {
                    t.Span("Documento emitido pelo Horizon Gestão — ").FontSize(7).FontColor("#6c757d");
                    // Only Ambiente 2 gets the red homologation warning; any other value gets the
                    // plain grey label.
                    t.Span(n.Ambiente == 2 ? "AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL" : "NFS-e Nacional")
                        .FontSize(7).FontColor(n.Ambiente == 2 ? "#c83737" : "#6c757d").Bold();
                });
            });
        });
    }

    /// <summary>
    /// Overwrites any existing file at caminho with the rendered bytes.
    /// </summary>
    public static void Salvar(Core.Models.NotaServico n, Core.Models.Empresa prestador, string caminho)
        => File.WriteAllBytes(caminho, Gerar(n, prestador));

    // ---- Cabeçalho: barra verde, título, prestador e QR ----

    private static void Cabecalho(IContainer container, Core.Models.NotaServico n, Core.Models.Empresa p, byte[] qr)
    {
        container.Column(col =>
        {
            col.Item().BorderBottom(2).BorderColor("#00785a").PaddingBottom(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("NOTA FISCAL DE SERVIÇO ELETRÔNICA — NFS-e")
                        .Bold().FontSize(12).FontColor("#00785a");
                    c.Item().Text("Padrão Nacional (ADN)").FontSize(8).FontColor("#6c757d");
                });
                row.ConstantItem(120).AlignRight().Column(c =>
                {
                    // When the NFS-e number is blank, the DPS number is shown instead.
                    c.Item().AlignRight().Text("Nº " + Nz(n.NumeroNfse, n.NumeroDps.ToString())).Bold().FontSize(11);
                    c.Item().AlignRight().Text("Série " + n.Serie).FontSize(8).FontColor("#6c757d");
                });
            });

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("PRESTADOR DE SERVIÇO").Bold().FontSize(8).FontColor("#6c757d");
                    c.Item().Text(p.RazaoSocial).Bold();
                    // A missing municipal registration shows as a dash rather than an empty field.
                    c.Item().Text("CNPJ: " + FmtDoc(p.Cnpj) + "    IM: " + Nz(p.InscricaoMunicipal, "—")).FontSize(8);
                    c.Item().Text($"{p.Logradouro}, {Nz(p.Numero, "S/N")} — {p.Bairro}").FontSize(8);
                    c.Item().Text($"{p.Municipio}/{p.Uf}   CEP {FmtCep(p.Cep)}").FontSize(8);
                });

                row.ConstantItem(96).AlignRight().Column(c =>
                {
                    // The image is skipped when the key was blank or QR generation failed, but the
                    // caption below it is still drawn.
                    if (qr.Length > 0)
                        c.Item().AlignRight().Width(84).Image(qr);
                    c.Item().AlignRight().Text("Consulte pela chave").FontSize(6).FontColor("#6c757d");
                });
            });
        });
    }

    // ---- Corpo ----

    private static void Corpo(IContainer container, Core.Models.NotaServico n, double baseCalc)
    {
        container.Column(col =>
        {
            col.Spacing(6);

            col.Item().Background("#f5f7f8").Padding(6).Column(c =>
            {
                c.Item().Text("CHAVE DE ACESSO DA NFS-e").Bold().FontSize(7).FontColor("#6c757d");
                // Monospaced font so the long access key reads digit by digit.
                c.Item().Text(string.IsNullOrWhiteSpace(n.ChaveAcesso) ? "—" : n.ChaveAcesso)
                    .FontSize(9).FontFamily("Consolas");
            });

            col.Item().Row(row =>
            {
                row.RelativeItem().Element(e => Info(e, "Emissão", n.DataEmissao));
                row.RelativeItem().Element(e => Info(e, "Competência", n.Competencia));
                row.RelativeItem().Element(e => Info(e, "Situação", n.Status));
            });

            col.Item().Border(1).BorderColor("#dee2e6").Padding(6).Column(c =>
            {
                c.Item().Text("TOMADOR DO SERVIÇO").Bold().FontSize(7).FontColor("#6c757d");
                c.Item().Text(string.IsNullOrWhiteSpace(n.TomadorNome) ? "Não identificado" : n.TomadorNome).Bold();
                // The document line is left out entirely when the customer has no CPF/CNPJ.
                if (!string.IsNullOrWhiteSpace(n.TomadorDoc))
                    c.Item().Text("CNPJ/CPF: " + FmtDoc(n.TomadorDoc)).FontSize(8);
            });

            col.Item().Border(1).BorderColor("#dee2e6").Padding(6).Column(c =>
            {
                c.Item().Text("DISCRIMINAÇÃO DO SERVIÇO").Bold().FontSize(7).FontColor("#6c757d");
                c.Item().PaddingTop(2).Text(n.Discriminacao);
                c.Item().PaddingTop(4).Text("Código de tributação nacional (LC 116): " + Nz(n.CodTribNacional, "—"))
                    .FontSize(8).FontColor("#6c757d");
            });

            col.Item().Border(1).BorderColor("#dee2e6").Padding(6).Column(c =>
            {
                c.Item().Text("VALORES").Bold().FontSize(7).FontColor("#6c757d");
                c.Item().PaddingTop(2).Row(r =>
                {
                    r.RelativeItem().Element(e => Valor(e, "Valor do serviço", n.ValorServico));
                    r.RelativeItem().Element(e => Valor(e, "Base de cálculo", baseCalc));
                    // The rate goes into the label with two decimals in pt-BR, so 2.5 reads
                    // "Alíquota (2,50%) — ISS".
                    r.RelativeItem().Element(e => Valor(e, $"Alíquota ({n.Aliquota.ToString("0.00", PtBr)}%) — ISS", n.ValorIss));
                });
                c.Item().PaddingTop(6).BorderTop(1).BorderColor("#dee2e6").PaddingTop(4).Row(r =>
                {
                    r.RelativeItem();
                    r.ConstantItem(200).Column(v =>
                    {
                        v.Item().AlignRight().Text("VALOR LÍQUIDO DA NFS-e").Bold().FontSize(8).FontColor("#6c757d");
                        // The net amount is drawn larger and in the header's green as the
                        // document's total.
                        v.Item().AlignRight().Text(n.ValorLiquido.ToString("C2", PtBr)).Bold().FontSize(14).FontColor("#00785a");
                    });
                });
            });
        });
    }

    /// <summary>
    /// Label/value pair for the dates and status row; a blank value becomes a dash.
    /// </summary>
    private static void Info(IContainer c, string rot, string val)
    {
        c.Column(col =>
        {
            col.Item().Text(rot).FontSize(7).FontColor("#6c757d");
            col.Item().Text(string.IsNullOrWhiteSpace(val) ? "—" : val).Bold().FontSize(9);
        });
    }

    /// <summary>
    /// Label/amount pair; unlike Info there is no blank case, since a double always formats, so 0
    /// shows as "R$ 0,00".
    /// </summary>
    private static void Valor(IContainer c, string rot, double val)
    {
        c.Column(col =>
        {
            col.Item().Text(rot).FontSize(7).FontColor("#6c757d");
            col.Item().Text(val.ToString("C2", PtBr)).FontSize(9);
        });
    }

    // ---- QR Code com a URL de consulta pública da NFS-e ----

    private static byte[] GerarQrCode(string chave)
    {
        // With no key there is nothing to look up, so no image is produced.
        if (string.IsNullOrWhiteSpace(chave)) return Array.Empty<byte>();
        try
        {
            // The key is appended to the public NFS-e consultation address, which the code reads
            // as the QR payload.
            var url = "https://www.nfse.gov.br/consultapublica?tpc=1&chave=" + chave;
            using var gen = new QRCodeGenerator();
            // ECC level Q lets roughly a quarter of the code be damaged and still decode.
            using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            var qr = new PngByteQRCode(data);
            // Eight pixels per module, returned as PNG bytes that QuestPDF can embed directly.
            return qr.GetGraphic(8);
        }
        catch { return Array.Empty<byte>(); }
    }

    // ---- Helpers de formatação ----

    private static string Nz(string? s, string fallback) => string.IsNullOrWhiteSpace(s) ? fallback : s!;

    /// <summary>
    /// Keeps only digits, then applies the CPF mask for 11 or the CNPJ mask for 14:
    /// "12345678000190" becomes "12.345.678/0001-90" and "12345678901" becomes "123.456.789-01".
    /// Any other length returns the input unchanged, or a dash when it is blank or null.
    /// </summary>
    private static string FmtDoc(string doc)
    {
        var d = new string((doc ?? "").Where(char.IsDigit).ToArray());
        return d.Length switch
        {
            11 => $"{d[..3]}.{d.Substring(3, 3)}.{d.Substring(6, 3)}-{d.Substring(9, 2)}",
            14 => $"{d[..2]}.{d.Substring(2, 3)}.{d.Substring(5, 3)}/{d.Substring(8, 4)}-{d.Substring(12, 2)}",
            _ => Nz(doc, "—")
        };
    }

    /// <summary>
    /// Eight digits get the postal-code mask, so "01310100" becomes "01310-100"; anything else
    /// returns the input unchanged, or a dash when it is blank.
    /// </summary>
    private static string FmtCep(string cep)
    {
        var d = new string((cep ?? "").Where(char.IsDigit).ToArray());
        return d.Length == 8 ? d[..5] + "-" + d.Substring(5, 3) : Nz(cep, "—");
    }
}

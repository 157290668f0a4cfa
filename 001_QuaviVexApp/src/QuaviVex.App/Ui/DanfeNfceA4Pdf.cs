/*
 * Builds an A4 PDF rendering of an authorized NFC-e (model 65) from its XML, using QuestPDF for
 * layout and QRCoder for the QR image. Documento parses the XML through NfceXml.Ler, turns the QR
 * URL into PNG bytes, and composes one page template whose header, body and footer are filled by
 * Cabecalho, Corpo and Rodape. Those helpers share the colour constants and the pt-BR culture used
 * for every money and quantity string. Gerar writes the document to a uniquely named file in the
 * temp folder and returns its path, and GerarEAbrir then hands that file to the operating system
 * shell. The optional seal image is looked up on first use, and the outcome, including a miss, is
 * kept in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaviVex.Core.Fiscal;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QrColor = QRCoder.QRCodeGenerator.ECCLevel;

namespace QuaviVex.App.Ui;

/// <summary>
/// DANFE — Documento Auxiliar da Nota Fiscal Eletrônica de Consumidor (NFC-e,
/// modelo 65) em formato A4, para entrega por e-mail ou impressão em papel que
/// não seja térmico.
///
/// O XML envolvido é de NFC-e autorizada (mod 65), e o QR é o da NFC-e.
/// O XML não é alterado.
/// </summary>
public static class DanfeNfceA4Pdf
{
    private const string Preto = "#111111";
    private const string Rot = "#555555";   // rótulos pequenos
    private const string Grade = "#8A8A8A";
    private const string CabTab = "#ECECEC";
    /// <summary>
    /// Every "N2" value in the layout is formatted with this culture, so 1234.5m renders as
    /// "1.234,50", with a dot for thousands and a comma for decimals.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The separate "tried" flag lets a missing seal file be remembered as a null cache, so later
    /// renders don't probe the disk again.
    /// </summary>
    private static byte[]? _seloCache;
    private static bool _seloTentado;

    /// <summary>
    /// Parses the XML and builds the QR bytes up front, then returns the composed document without
    /// writing it anywhere. Callers choose the output, as Gerar does with GeneratePdf.
    /// </summary>
    public static IDocument Documento(string xmlAutorizado, bool cancelada = false)
    {
        var nf = NfceXml.Ler(xmlAutorizado);
        var qr = GerarQr(nf.QrCodeUrl);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(22);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Preto));

                // The watermark is drawn in the page foreground, over the content. When the note
                // is both a homologation note and cancelled, the cancellation text and its reddish
                // tint win.
                if (nf.Homologacao || cancelada)
                    page.Foreground().AlignCenter().AlignMiddle().Rotate(-35)
                        .Text(cancelada ? "NFC-e CANCELADA" : "SEM VALOR FISCAL")
                        .FontSize(52).Bold().FontColor(cancelada ? "#F0C9C9" : "#EDEDED");

                page.Header().Element(e => Cabecalho(e, nf, qr));
                page.Content().PaddingTop(4).Element(e => Corpo(e, nf, cancelada));
                page.Footer().Element(Rodape);
            });
        });
    }

    /// <summary>
    /// Parses the XML a second time only to pick the file name; Documento parses it again for
    /// rendering. A 44-character key is used as is; otherwise Numero "123" gives "NFCe-123", and an
    /// empty number gives "NFCe".
    /// </summary>
    public static string Gerar(string xmlAutorizado, bool cancelada = false)
    {
        var nf = NfceXml.Ler(xmlAutorizado);
        var nomeBase = nf.Chave.Length == 44 ? nf.Chave
            : string.IsNullOrWhiteSpace(nf.Numero) ? "NFCe" : $"NFCe-{nf.Numero}";
        // The "N" GUID suffix (32 hex digits) keeps repeated calls for the same note from
        // overwriting each other's file.
        var destino = Path.Combine(Path.GetTempPath(),
            $"QuaviVex_DANFE_NFCe_{nomeBase}_{Guid.NewGuid():N}.pdf");
        Documento(xmlAutorizado, cancelada).GeneratePdf(destino);
        return destino;
    }

    /// <summary>
    /// Errors while generating the file propagate from Gerar; only the attempt to open it is
    /// silenced, and the file stays in the temp folder.
    /// </summary>
    public static void GerarEAbrir(string xmlAutorizado, bool cancelada = false)
    {
        var caminho = Gerar(xmlAutorizado, cancelada);
        // UseShellExecute makes the shell open the .pdf path with its associated viewer instead of
        // trying to run it as an executable.
        try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true }); }
        catch { /* arquivo gerado; quem chama decide o que exibir */ }
    }

    // ------------------------------------------------------------------ Cabeçalho
    private static void Cabecalho(IContainer c, NfceDanfe nf, byte[] qr)
    {
        // The stacked boxes after the first set BorderTop(0), so adjacent boxes share a single
        // grid line instead of drawing a doubled border.
        c.Column(col =>
        {
            col.Item().Border(0.6f).BorderColor(Grade).Row(row =>
            {
                // Emitente
                row.RelativeItem(2).Padding(6).Column(e =>
                {
                    e.Item().Text("IDENTIFICAÇÃO DO EMITENTE").FontSize(5.5f).FontColor(Rot);
                    e.Item().Text(string.IsNullOrWhiteSpace(nf.EmitNome) ? "—" : nf.EmitNome)
                        .Bold().FontSize(11);
                    if (!string.IsNullOrWhiteSpace(nf.EmitFantasia) && nf.EmitFantasia != nf.EmitNome)
                        e.Item().Text(nf.EmitFantasia).FontSize(7.5f).FontColor(Rot);

                    // Trim(' ', ',') drops the separator when one part is blank: "Rua A" with an
                    // empty number becomes "Rua A", and two blanks become "" so the line is
                    // skipped.
                    var end = $"{nf.EmitLogradouro}, {nf.EmitNumero}".Trim(' ', ',');
                    if (!string.IsNullOrWhiteSpace(nf.EmitComplemento)) end += $" - {nf.EmitComplemento}";
                    if (!string.IsNullOrWhiteSpace(end))
                        e.Item().PaddingTop(2).Text(end).FontSize(7.5f);

                    // Trim('/') turns an empty municipality and state into "", which the Where
                    // filter drops. The result is "Centro - Recife/PE", or just one of those
                    // parts, and the CEP is appended after three spaces.
                    var cid = string.Join(" - ", new[] { nf.EmitBairro, $"{nf.EmitMunicipio}/{nf.EmitUf}".Trim('/') }
                        .Where(s => s.Trim().Length > 0));
                    if (!string.IsNullOrWhiteSpace(cid) || !string.IsNullOrWhiteSpace(nf.EmitCep))
                        e.Item().Text((cid + (string.IsNullOrWhiteSpace(nf.EmitCep) ? "" : $"   CEP {nf.EmitCep}")).Trim()).FontSize(7.5f);

                    if (!string.IsNullOrWhiteSpace(nf.EmitFone))
                        e.Item().Text($"Fone: {nf.EmitFone}").FontSize(7.5f);
                });

                // Identificação + logo de autoridade
                row.ConstantItem(196).BorderLeft(0.6f).BorderColor(Grade).Padding(6).Column(d =>
                {
                    // When no seal bytes are available, the identification box shows only the text
                    // lines.
                    var logo = LogoNfce();
                    if (logo is { Length: > 0 })
                        d.Item().PaddingBottom(2).AlignCenter().Height(38).Image(logo).FitHeight();
                    d.Item().AlignCenter().Text("DANFE NFC-e").FontSize(13).Bold();
                    d.Item().AlignCenter().Text("Documento Auxiliar da Nota Fiscal de").FontSize(6.5f).FontColor(Rot);
                    d.Item().AlignCenter().Text("Consumidor Eletrônica").FontSize(6.5f).FontColor(Rot);
                    d.Item().PaddingTop(5).Row(r =>
                    {
                        // Blank model falls back to "65", and blank series or number to a dash.
                        // The number gets the wider cell and a 10-pt font.
                        CampoMini(r.RelativeItem(1), "MODELO", string.IsNullOrWhiteSpace(nf.Modelo) ? "65" : nf.Modelo);
                        CampoMini(r.RelativeItem(1), "SÉRIE", string.IsNullOrWhiteSpace(nf.Serie) ? "—" : nf.Serie);
                        CampoMini(r.RelativeItem(2), "NÚMERO", string.IsNullOrWhiteSpace(nf.Numero) ? "—" : nf.Numero, 10);
                    });
                });
            });

            // Linha de registro estadual
            col.Item().Border(0.6f).BorderColor(Grade).BorderTop(0).Row(row =>
            {
                Campo(row.RelativeItem(2), "CNPJ", nf.EmitCnpj);
                Campo(row.RelativeItem(1), "INSCRIÇÃO ESTADUAL", nf.EmitIe);
                Campo(row.RelativeItem(1), "INSCRIÇÃO MUNICIPAL", nf.EmitIm);
                Campo(row.RelativeItem(1), "DATA/HORA EMISSÃO", nf.DataEmissao);
            });

            // Chave de acesso + protocolo + QR (à direita, como no DANFE NFC-e)
            col.Item().Border(0.6f).BorderColor(Grade).BorderTop(0).Row(row =>
            {
                row.RelativeItem(1).Padding(6).Column(a =>
                {
                    a.Item().Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(Rot);
                    // A monospaced font keeps the four-digit groups from FormatarChave aligned.
                    a.Item().Text(FormatarChave(nf.Chave)).Bold().FontSize(10).FontFamily("Consolas");
                    a.Item().PaddingTop(4).Text("Consulte pela chave de acesso em:").FontSize(6.5f).FontColor(Rot);
                    a.Item().Text(string.IsNullOrWhiteSpace(nf.UrlConsulta)
                        ? "www.nfce.fazenda.gov.br" : nf.UrlConsulta).FontSize(7);
                    var prot = new List<string>();
                    if (!string.IsNullOrWhiteSpace(nf.Protocolo)) prot.Add("Protocolo: " + nf.Protocolo);
                    if (!string.IsNullOrWhiteSpace(nf.DataAutorizacao)) prot.Add(nf.DataAutorizacao);
                    if (prot.Count > 0)
                        a.Item().PaddingTop(3).Text(string.Join("   ", prot)).FontSize(7);
                });
                // An empty array from GerarQr means no QR column at all, so the key column takes
                // the full row width.
                if (qr.Length > 0)
                    row.ConstantItem(118).BorderLeft(0.6f).BorderColor(Grade).Padding(5)
                        .AlignMiddle().AlignCenter().Width(104).Image(qr);
            });

            // A blank nature of operation is shown as "VENDA AO CONSUMIDOR".
            col.Item().Border(0.6f).BorderColor(Grade).BorderTop(0).Element(x => Campo(x, "NATUREZA DA OPERAÇÃO",
                string.IsNullOrWhiteSpace(nf.NaturezaOperacao) ? "VENDA AO CONSUMIDOR" : nf.NaturezaOperacao));
        });
    }

    // ------------------------------------------------------------------ Corpo
    private static void Corpo(IContainer c, NfceDanfe nf, bool cancelada)
    {
        // Sections are added top to bottom: optional cancellation banner, items table, totals,
        // payment next to consumer, and complementary information only when there is any.
        c.Column(col =>
        {
            col.Spacing(0);

            if (cancelada)
            {
                col.Item().PaddingBottom(4).Background("#FBE3E3").Border(0.6f).BorderColor("#D98A8A")
                    .Padding(5).AlignCenter()
                    .Text("NFC-e CANCELADA").Bold().FontSize(10).FontColor("#8A1C1C");
            }

            // ITENS
            col.Item().PaddingTop(4).Element(x => FaixaTitulo(x, "DADOS DOS PRODUTOS / SERVIÇOS"));
            // Six fixed-width columns and one relative column, so the description absorbs whatever
            // width is left on the A4 page.
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.ConstantColumn(22);   // item
                    cd.ConstantColumn(52);   // código
                    cd.RelativeColumn();     // descrição
                    cd.ConstantColumn(30);   // un
                    cd.ConstantColumn(50);   // qtd
                    cd.ConstantColumn(66);   // vl unit
                    cd.ConstantColumn(70);   // vl total
                });

                // Cab appends one header cell per call, so the seven calls must match the seven
                // column definitions in order.
                t.Header(h =>
                {
                    void Cab(string s, bool right = false)
                    {
                        var cx = h.Cell().Background(CabTab).Border(0.5f).BorderColor(Grade)
                            .PaddingVertical(3).PaddingHorizontal(4);
                        (right ? cx.AlignRight() : cx.AlignLeft())
                            .Text(s).Bold().FontSize(6.5f).FontColor(Preto);
                    }
                    Cab("#");
                    Cab("Código");
                    Cab("Descrição");
                    Cab("Un", true);
                    Cab("Qtd", true);
                    Cab("Vl. Unit.", true);
                    Cab("Vl. Total", true);
                });

                // Items are numbered from 1 in list order, not from any number carried in the XML.
                var n = 1;
                // QuestPDF fills table cells left to right, so each item must emit exactly seven
                // Cl calls or every following row shifts.
                foreach (var it in nf.Itens)
                {
                    Cl(t, n.ToString(), right: true);
                    Cl(t, it.Codigo);
                    // A positive item discount is appended to the description, for example "
                    // (desc. R$ 1,50)", because the table has no discount column.
                    Cl(t, it.Descricao + (it.Desconto > 0 ? $"  (desc. R$ {it.Desconto.ToString("N2", PtBr)})" : ""));
                    Cl(t, it.Unidade, right: true);
                    // "0.####" shows up to four decimals without trailing zeros: 2.5 prints "2,5"
                    // and 3 prints "3".
                    Cl(t, it.Quantidade.ToString("0.####", PtBr), right: true);
                    Cl(t, it.ValorUnitario.ToString("N2", PtBr), right: true);
                    Cl(t, it.ValorTotal.ToString("N2", PtBr), right: true, bold: true);
                    n++;
                }
            });

            // TOTAIS
            col.Item().PaddingTop(4).Element(x => FaixaTitulo(x, "CÁLCULO DO VALOR TOTAL"));
            col.Item().Border(0.6f).BorderColor(Grade).Row(row =>
            {
                // The item count shown comes from the parsed QtdItens value, not from counting the
                // table rows.
                Campo(row.RelativeItem(), "QTD. ITENS", nf.QtdItens.ToString(), right: true);
                Campo(row.RelativeItem(), "VALOR DOS PRODUTOS", $"R$ {nf.VProd.ToString("N2", PtBr)}", right: true);
                Campo(row.RelativeItem(), "DESCONTO", $"R$ {nf.VDesc.ToString("N2", PtBr)}", right: true);
                Campo(row.RelativeItem(), "ACRÉSCIMOS", $"R$ {nf.VOutro.ToString("N2", PtBr)}", right: true);
                Campo(row.RelativeItem(), "VALOR A PAGAR", $"R$ {nf.VNF.ToString("N2", PtBr)}", fval: 11f, bold: true, right: true);
            });

            // PAGAMENTO + CONSUMIDOR
            col.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Column(pg =>
                {
                    pg.Item().Element(x => FaixaTitulo(x, "FORMA DE PAGAMENTO"));
                    pg.Item().Border(0.6f).BorderColor(Grade).Padding(5).Column(p =>
                    {
                        // With no payment entries a dash is shown. Change (troco) is added as a
                        // last line only when it is positive.
                        if (nf.Pagamentos.Count == 0) p.Item().Text("—").FontSize(8);
                        foreach (var pag in nf.Pagamentos)
                            LinhaVal(p, pag.Rotulo, $"R$ {pag.Valor.ToString("N2", PtBr)}");
                        if (nf.Troco > 0) LinhaVal(p, "Troco", $"R$ {nf.Troco.ToString("N2", PtBr)}");
                    });
                });

                row.ConstantItem(8);

                row.RelativeItem().Column(cons =>
                {
                    cons.Item().Element(x => FaixaTitulo(x, "CONSUMIDOR"));
                    cons.Item().Border(0.6f).BorderColor(Grade).Padding(5).Column(d =>
                    {
                        // Without an identified consumer only the fixed sentence appears.
                        // Otherwise name and document share one bold line, and the address parts
                        // that are present follow joined by " - ".
                        if (!nf.TemConsumidor)
                            d.Item().Text("Consumidor não identificado").FontSize(8.5f);
                        else
                        {
                            var partes = new List<string>();
                            if (!string.IsNullOrWhiteSpace(nf.DestNome)) partes.Add(nf.DestNome);
                            if (!string.IsNullOrWhiteSpace(nf.DestDoc)) partes.Add("CPF/CNPJ: " + nf.DestDoc);
                            d.Item().Text(string.Join("   ·   ", partes)).FontSize(8.5f).Bold();

                            var logr = new List<string>();
                            var end = $"{nf.DestLogradouro}, {nf.DestNumero}".Trim(' ', ',');
                            if (!string.IsNullOrWhiteSpace(end)) logr.Add(end);
                            if (!string.IsNullOrWhiteSpace(nf.DestBairro)) logr.Add(nf.DestBairro);
                            // As in the issuer block, Trim('/') leaves "" when both municipality
                            // and state are blank, so that part is skipped.
                            var mun = $"{nf.DestMunicipio}/{nf.DestUf}".Trim('/');
                            if (mun.Length > 0) logr.Add(mun);
                            if (!string.IsNullOrWhiteSpace(nf.DestCep)) logr.Add("CEP " + nf.DestCep);
                            if (logr.Count > 0)
                                d.Item().Text(string.Join(" - ", logr)).FontSize(7.5f).FontColor(Rot);
                        }
                    });
                });
            });

            // INFORMAÇÕES COMPLEMENTARES
            var info = new List<string>();
            // Each present entry becomes its own line in the box; when none exist, neither the
            // title strip nor the box is drawn.
            if (nf.VTotTrib > 0) info.Add("Tributos totais incidentes (Lei 12.741/2012): R$ " + nf.VTotTrib.ToString("N2", PtBr));
            if (!string.IsNullOrWhiteSpace(nf.InfComplementar)) info.Add(nf.InfComplementar);
            if (!string.IsNullOrWhiteSpace(nf.InfFisco)) info.Add("Fisco: " + nf.InfFisco);
            if (info.Count > 0)
            {
                col.Item().PaddingTop(4).Element(x => FaixaTitulo(x, "INFORMAÇÕES COMPLEMENTARES"));
                col.Item().Border(0.6f).BorderColor(Grade).Padding(5)
                    .Text(string.Join("\n", info)).FontSize(7.5f);
            }
        });
    }

    // ------------------------------------------------------------------ Helpers de desenho

    private static void FaixaTitulo(IContainer c, string texto)
        => c.Text(texto).FontSize(7).Bold().FontColor(Rot);

    /// <summary>
    /// Labelled box used across the header and totals rows. fval sets the value font size, bold and
    /// right change the value's weight and alignment.
    /// </summary>
    private static void Campo(IContainer c, string label, string valor, float fval = 8f,
        bool bold = false, bool right = false)
    {
        c.Border(0.5f).BorderColor(Grade).Padding(3).Column(col =>
        {
            col.Item().Text(label).FontSize(5.5f).FontColor(Rot);
            var item = right ? col.Item().AlignRight() : col.Item();
            // A blank value is swapped for a single space, so an empty field still renders a value
            // line under its label.
            var t = item.Text(string.IsNullOrWhiteSpace(valor) ? " " : valor).FontSize(fval);
            if (bold) t.Bold();
        });
    }

    private static void CampoMini(IContainer c, string label, string valor, float fval = 8f)
    {
        c.Border(0.5f).BorderColor(Grade).Padding(2).Column(col =>
        {
            col.Item().AlignCenter().Text(label).FontSize(5).FontColor(Rot);
            col.Item().AlignCenter().Text(valor).FontSize(fval).Bold();
        });
    }

    /// <summary>
    /// Appends one bordered cell to the items table, with a null text drawn as an empty cell.
    /// </summary>
    private static void Cl(TableDescriptor t, string texto, bool right = false, bool bold = false)
    {
        var cx = t.Cell().Border(0.5f).BorderColor(Grade).PaddingVertical(2.5f).PaddingHorizontal(4);
        var tx = (right ? cx.AlignRight() : cx.AlignLeft()).Text(texto ?? "").FontSize(7.5f);
        if (bold) tx.Bold();
    }

    /// <summary>
    /// The label takes the remaining width and the amount a 110-pt right-aligned slot, so amounts
    /// line up under each other.
    /// </summary>
    private static void LinhaVal(ColumnDescriptor col, string rotulo, string valor)
    {
        col.Item().Row(r =>
        {
            r.RelativeItem().Text(rotulo).FontSize(8);
            r.ConstantItem(110).AlignRight().Text(valor).FontSize(8).Bold();
        });
    }

    /// <summary>
    /// Footer line with the fixed caption on the left and "Página X de Y" on the right, filled from
    /// QuestPDF's page counters.
    /// </summary>
    private static void Rodape(IContainer c)
    {
        c.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(Grade);
            col.Item().PaddingTop(3).Row(r =>
            {
                r.RelativeItem().Text("DANFE NFC-e (modelo 65) — representação do XML autorizado · Horizon Gestão")
                    .FontSize(6.5f).FontColor(Rot);
                r.RelativeItem().AlignRight().Text(x =>
                {
                    x.Span("Página ").FontSize(6.5f).FontColor(Rot);
                    x.CurrentPageNumber().FontSize(6.5f).FontColor(Rot);
                    x.Span(" de ").FontSize(6.5f).FontColor(Rot);
                    x.TotalPages().FontSize(6.5f).FontColor(Rot);
                });
            });
        });
    }

    /// <summary>
    /// Only the digits are kept, so a key with separators but 44 digits is still regrouped into
    /// eleven blocks of four. Any other length returns the input unchanged, or a dash when it is
    /// blank.
    /// </summary>
    private static string FormatarChave(string chave)
    {
        // 44 dígitos em blocos de 4.
        var so = new string((chave ?? "").Where(char.IsDigit).ToArray());
        if (so.Length != 44) return string.IsNullOrWhiteSpace(chave) ? "—" : chave;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < 44; i += 4)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(so.Substring(i, Math.Min(4, 44 - i)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads Recursos/nfce-logo.png under the application base directory. The flag is set before
    /// reading, so a missing file or a failed read leaves a null cache that is never retried.
    /// </summary>
    private static byte[]? LogoNfce()
    {
        if (_seloTentado) return _seloCache;
        _seloTentado = true;
        try
        {
            var caminho = Path.Combine(AppContext.BaseDirectory, "Recursos", "nfce-logo.png");
            if (File.Exists(caminho)) _seloCache = File.ReadAllBytes(caminho);
        }
        catch { }
        return _seloCache;
    }

    /// <summary>
    /// Returns an empty array when there is no content or when encoding throws. Callers treat
    /// Length 0 as "no QR".
    /// </summary>
    private static byte[] GerarQr(string conteudo)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return Array.Empty<byte>();
        try
        {
            using var gerador = new QRCoder.QRCodeGenerator();
            // Medium error-correction level, passed through the QrColor alias.
            using var dados = gerador.CreateQrCode(conteudo, QrColor.M);
            var png = new QRCoder.PngByteQRCode(dados);
            // 10 pixels per module, with the quiet-zone border included in the PNG.
            return png.GetGraphic(10, drawQuietZones: true);
        }
        catch { return Array.Empty<byte>(); }
    }
}

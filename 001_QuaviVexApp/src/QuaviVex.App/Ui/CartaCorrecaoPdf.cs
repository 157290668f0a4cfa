/*
 * Builds a correction-letter (CC-e) PDF for an NF-e event with QuestPDF and writes it to disk.
 * Gerar reads the party and key data from the note's stored XML through DanfeXml. If that fails it
 * falls back to a blank DanfeNota and to the digits of the note's own key. It then lays out one A4
 * page and hands the document to SalvarPdf, which picks a writable file name in the "Danfe" folder
 * under Db.RaizDados. GerarEAbrir calls Gerar and asks the shell to open the result, while the
 * small helpers format cells, the access key, the CEP and the registration timestamp.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>
/// Carta de Correção Eletrônica (CC-e) em PDF, montada a partir dos dados do evento
/// e do XML da NF-e (para reaproveitar os dados cadastrais do emitente/destinatário).
///
/// Contém cabeçalho, identificação da NF-e de origem, número sequencial do evento, texto
/// de correção e as condições de uso com as vedações legais.
/// O arquivo é salvo na pasta "Danfe" dentro da raiz de dados.
/// </summary>
public static class CartaCorrecaoPdf
{
    /// <summary>
    /// Default text color for the whole page, applied through DefaultTextStyle.
    /// </summary>
    private const string Preto = "#000000";
    /// <summary>
    /// Gray for small field captions and the footer line.
    /// </summary>
    private const string Rot = "#555555";

    /// <summary>Gera o PDF da carta de correção e abre no visualizador padrão.</summary>
    public static void GerarEAbrir(NotaFiscal nota, NotaFiscalEvento evento)
    {
        // The PDF is already on disk before the open attempt, so a failure to launch a viewer
        // loses nothing.
        var caminho = Gerar(nota, evento);
        // UseShellExecute makes the operating system open the file with its associated program
        // instead of trying to run the PDF path as an executable.
        try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true }); }
        catch { /* sem aplicativo de PDF associado — o arquivo fica salvo na pasta de dados */ }
    }

    /// <summary>
    /// Returns the full path of the written PDF; SalvarPdf's IOException propagates when none of
    /// the candidate names can be written.
    /// </summary>
    public static string Gerar(NotaFiscal nota, NotaFiscalEvento evento)
    {
        DanfeNota nf;
        // Prefers the authorized XML, then the signed one; with neither, an empty string goes to
        // the parser.
        var xml = !string.IsNullOrWhiteSpace(nota.XmlAutorizado) ? nota.XmlAutorizado
            : !string.IsNullOrWhiteSpace(nota.XmlAssinado) ? nota.XmlAssinado : "";
        // Any exception from the parser yields a blank DanfeNota, so the layout still renders with
        // empty party fields.
        try { nf = DanfeXml.Ler(xml); }
        catch { nf = new DanfeNota(); }

        // A key read from the XML wins; otherwise only the digits of nota.Chave are kept, dropping
        // spaces, letters or punctuation.
        var chave = !string.IsNullOrWhiteSpace(nf.ChaveAcesso)
            ? nf.ChaveAcesso
            : new string((nota.Chave ?? "").Where(char.IsDigit).ToArray());
        // Ambiente 2 is treated as homologation: it adds the watermark and makes the environment
        // cell read "2 - Homologação".
        var homolog = nota.Ambiente == 2;

        var documento = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(18);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Times New Roman").FontColor(Preto));

                if (homolog)
                {
                    // Foreground is drawn above the content, so the rotated warning overlays the
                    // whole page.
                    page.Foreground().AlignCenter().AlignMiddle().Rotate(-35)
                        .Text("SEM VALOR FISCAL").FontSize(58).Bold().FontColor("#F0D0D0");
                }

                page.Content().Column(col =>
                {
                    // ── Cabeçalho: título + chave de acesso ─────────────────────
                    col.Item().Border(0.8f).Padding(6).Column(c =>
                    {
                        c.Item().AlignCenter().Text("CARTA DE CORREÇÃO ELETRÔNICA").FontSize(13).Bold();
                        c.Item().AlignCenter().Text("CC-e — Documento Auxiliar do Evento").FontSize(8).FontColor(Rot);
                    });
                    col.Item().Height(6);

                    col.Item().Border(0.5f).Padding(5).Text(
                        "De acordo com as determinações legais vigentes, comunicamos que a Nota Fiscal " +
                        "Eletrônica abaixo referenciada contém irregularidades, cujas correções encontram-se " +
                        "descritas neste documento. Solicitamos que sejam consideradas ao executar seus " +
                        "lançamentos fiscais.")
                        .FontSize(7.5f).Italic();

                    col.Item().Height(6);
                    col.Item().Border(0.5f).Padding(6).Column(c =>
                    {
                        c.Item().Text("CHAVE DE ACESSO DA NF-e").FontSize(6).FontColor(Rot);
                        try
                        {
                            // If barcode generation throws or returns no bytes, the image is
                            // skipped and only the formatted key below is printed.
                            var png = Code128.GerarPng(chave, 42, 1);
                            if (png.Length > 0)
                                c.Item().PaddingVertical(3).Height(40).AlignCenter().Image(png).FitHeight();
                        }
                        catch { }
                        c.Item().AlignCenter().Text(FmtChave(chave)).FontSize(9.5f).Bold();
                    });

                    col.Item().Height(6);

                    // ── Emitente + destinatário ─────────────────────────────────
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Border(0.5f).Padding(5).Column(c =>
                        {
                            c.Item().Text("EMITENTE").FontSize(6).FontColor(Rot);
                            c.Item().Text(nf.Emitente.Nome).Bold().FontSize(9);
                            c.Item().Text($"CNPJ: {FmtDoc(nf.Emitente.CpfCnpj)}    IE: {Ou(nf.Emitente.InscricaoEstadual, "—")}").FontSize(8);
                            c.Item().Text(nf.Emitente.EnderecoCompleto).FontSize(8);
                            c.Item().Text($"{nf.Emitente.Bairro} — {nf.Emitente.Municipio}/{nf.Emitente.Uf}  CEP {FmtCep(nf.Emitente.Cep)}").FontSize(8);
                        });
                        // Fixed 6-point gutter between the two equal-width party boxes.
                        row.ConstantItem(6);
                        row.RelativeItem().Border(0.5f).Padding(5).Column(c =>
                        {
                            c.Item().Text("DESTINATÁRIO").FontSize(6).FontColor(Rot);
                            c.Item().Text(nf.Destinatario.Nome).Bold().FontSize(9);
                            c.Item().Text($"CNPJ/CPF: {FmtDoc(nf.Destinatario.CpfCnpj)}    IE: {Ou(nf.Destinatario.InscricaoEstadual, "—")}").FontSize(8);
                            c.Item().Text(nf.Destinatario.EnderecoCompleto).FontSize(8);
                            c.Item().Text($"{nf.Destinatario.Bairro} — {nf.Destinatario.Municipio}/{nf.Destinatario.Uf}  CEP {FmtCep(nf.Destinatario.Cep)}").FontSize(8);
                        });
                    });

                    col.Item().Height(6);

                    // ── Identificação da NF-e + evento ──────────────────────────
                    col.Item().Border(0.5f).Table(t =>
                    {
                        // Four equal columns; each Celula call fills one, giving rows of
                        // model/series/number/environment, then event/sequence/organ/status, then
                        // protocol plus a date cell spanning three columns to close the last row.
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn();
                            c.RelativeColumn();
                            c.RelativeColumn();
                            c.RelativeColumn();
                        });

                        // A blank model is printed as 55.
                        Celula(t, "MODELO", Ou(nota.Modelo, "55"));
                        Celula(t, "SÉRIE", nota.Serie.ToString());
                        Celula(t, "NÚMERO DA NF-e", nota.Numero.ToString());
                        Celula(t, "AMBIENTE", homolog ? "2 - Homologação" : "1 - Produção");

                        Celula(t, "EVENTO", "Carta de Correção");
                        Celula(t, "Nº SEQ. DO EVENTO", evento.SeqEvento.ToString());
                        // The emitter's UF comes from the XML; when the XML could not be read it
                        // is empty and Celula shows a dash.
                        Celula(t, "ÓRGÃO", Ou(nf.Emitente.Uf, ""));
                        Celula(t, "SITUAÇÃO", $"{evento.CStat} - {evento.Motivo}");

                        Celula(t, "PROTOCOLO", Ou(evento.Protocolo, "—"));
                        Celula(t, "DATA/HORA DO REGISTRO", FmtDataHora(evento.DataHora), 3);
                    });

                    col.Item().Height(6);

                    // ── Texto da correção (área principal da CC-e) ──────────────
                    col.Item().Border(0.8f).Column(c =>
                    {
                        c.Item().Background("#EEEEEE").Padding(4).Text("CORREÇÃO").Bold().FontSize(9);
                        // MinHeight keeps the correction area a visible size even when the text is
                        // a single short line.
                        c.Item().Padding(8).MinHeight(60)
                            .Text(Ou(evento.Descricao, "(sem texto)")).FontSize(11);
                    });

                    col.Item().Height(8);

                    // ── Condições de uso (obrigatório — vedações legais) ────────
                    col.Item().Text("CONDIÇÕES DE USO").Bold().FontSize(7).FontColor(Rot);
                    col.Item().Text(
                        "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, " +
                        "de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na " +
                        "emissao de documento fiscal, desde que o erro nao esteja relacionado com: " +
                        "I - as variaveis que determinam o valor do imposto tais como: base de calculo, " +
                        "aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; " +
                        "II - a correcao de dados cadastrais que implique mudanca do remetente ou do " +
                        "destinatario; III - a data de emissao ou de saida.")
                        .FontSize(7).Italic();
                });

                page.Footer().PaddingTop(4).AlignCenter().Text(t =>
                {
                    t.Span("Documento gerado pelo HorizonGestão. Consulte a autenticidade em " +
                           "www.nfe.fazenda.gov.br/portal").FontSize(6.5f).FontColor(Rot);
                });
            });
        });

        // Pasta "Danfe" dentro da raiz de dados.
        var pasta = Path.Combine(Db.RaizDados, "Danfe");
        // CreateDirectory does nothing when the folder already exists, so this is repeatable.
        Directory.CreateDirectory(pasta);
        // Example: sequence 2 with key digits K yields base name "CCe_K_seq2"; with no key the
        // note number takes the key's place.
        var nome = string.IsNullOrWhiteSpace(chave) ? nota.Numero.ToString() : chave;
        return SalvarPdf(documento, pasta, $"CCe_{nome}_seq{evento.SeqEvento}");
    }

    /// <summary>Salva o PDF, desambiguando o nome (" (2)", " (3)"...) caso o anterior esteja
    /// aberto em outro programa. Falha só se nem o último slot estiver livre.</summary>
    private static string SalvarPdf(Document doc, string pasta, string baseNome)
    {
        // Thirty attempts: i=0 writes "base.pdf", i=1 "base (2).pdf", up to i=29 "base (30).pdf".
        for (var i = 0; i < 30; i++)
        {
            var caminho = Path.Combine(pasta, i == 0 ? baseNome + ".pdf" : $"{baseNome} ({i + 1}).pdf");
            // Only IOException moves on to the next name; any other exception from generation
            // propagates at once.
            try { doc.GeneratePdf(caminho); return caminho; }
            catch (IOException) { /* em uso — tenta o próximo slot */ }
        }
        // Reached only after every one of the thirty names failed with IOException.
        throw new IOException("Não foi possível salvar o PDF: o arquivo está aberto em outro programa. " +
                              "Feche o visualizador de PDF e tente novamente.");
    }

    /// <summary>
    /// The span is cast to uint for QuestPDF; callers here pass 1 or 3, and a blank value is shown
    /// as a dash.
    /// </summary>
    private static void Celula(TableDescriptor t, string rotulo, string valor, int colSpan = 1)
    {
        t.Cell().ColumnSpan((uint)colSpan).Border(0.5f).Padding(4).Column(c =>
        {
            c.Item().Text(rotulo).FontSize(6).FontColor(Rot);
            c.Item().Text(Ou(valor, "—")).FontSize(9);
        });
    }

    /// <summary>
    /// Whitespace-only input counts as missing; otherwise the value is returned trimmed.
    /// </summary>
    private static string Ou(string? s, string alt) => string.IsNullOrWhiteSpace(s) ? alt : s.Trim();

    private static string FmtChave(string chave)
    {
        var d = new string((chave ?? "").Where(char.IsDigit).ToArray());
        // Any digit count other than 44 returns the input unchanged, with null turned into an
        // empty string.
        if (d.Length != 44) return chave ?? "";
        var grupos = new System.Collections.Generic.List<string>();
        // 44 digits become 11 groups of four joined by spaces, e.g. the first group is digits 0–3,
        // the last digits 40–43.
        for (var i = 0; i < 44; i += 4) grupos.Add(d.Substring(i, 4));
        return string.Join(" ", grupos);
    }

    /// <summary>
    /// Document formatting is delegated to Formatadores.CpfCnpj for both parties.
    /// </summary>
    private static string FmtDoc(string? doc) => Formatadores.CpfCnpj(doc);

    private static string FmtCep(string? cep)
    {
        var d = new string((cep ?? "").Where(char.IsDigit).ToArray());
        // Eight digits are split 5+3, so "01310100" becomes "01310-100"; anything else comes back
        // as given.
        return d.Length == 8 ? d.Substring(0, 5) + "-" + d.Substring(5) : cep ?? "";
    }

    /// <summary>
    /// Culture is created once and reused for both parsing and output.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static string FmtDataHora(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "—";
        // Parsing with pt-BR accepts day-first text as well as ISO timestamps; the result is
        // shifted to the machine's local zone, and unparseable text is shown trimmed as received.
        if (DateTimeOffset.TryParse(valor, PtBr, DateTimeStyles.None, out var dt))
            return dt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", PtBr);
        return valor.Trim();
    }
}

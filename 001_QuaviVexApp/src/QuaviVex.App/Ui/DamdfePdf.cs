/*
 * Turns an authorized MDF-e XML string into a one-page A4 portrait QuestPDF document, the DAMDFE.
 * MontarDocumento first reads everything it needs from the XML into locals: access keys,
 * municipalities, the UF route, drivers and insurance. The page-building lambda then reads those
 * locals to draw bordered rows of labelled cells through Cel. Small helpers do the rest: Valor
 * reads a child element or returns empty, Moeda, Data and Unid reformat a value they recognise and
 * otherwise return it unchanged, Chave groups digits, and QrPng and Code128 produce the images.
 * Gerar only renders that document to PDF bytes.
 */
using System.Globalization;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Formatadores = QuaviVex.Core.Models.Formatadores;

namespace QuaviVex.App.Ui;

/// <summary>
/// Gera o DAMDFE (Documento Auxiliar do MDF-e) em PDF a partir do XML autorizado — layout
/// retrato A4.
/// </summary>
public static class DamdfePdf
{
    /// <summary>
    /// Every lookup prefixes this namespace, so elements in any other namespace are not found and
    /// end up as empty strings.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/mdfe";

    /// <summary>
    /// Builds and renders in one step; MontarDocumento can be called alone when the IDocument
    /// itself is wanted.
    /// </summary>
    public static byte[] Gerar(string xmlMdfe) => MontarDocumento(xmlMdfe).GeneratePdf();

    public static IDocument MontarDocumento(string xmlMdfe)
    {
        // Malformed XML makes Parse throw, and nothing here catches it, so the caller receives the
        // exception.
        var doc = XDocument.Parse(xmlMdfe);
        // Only the first infMDFe is used and its absence throws; missing children such as ide,
        // emit or tot stay null, and Valor turns their fields into empty strings.
        var infMdfe = doc.Descendants(Ns + "infMDFe").FirstOrDefault() ?? throw new System.InvalidOperationException("XML não contém um MDF-e válido.");
        var ide = infMdfe.Element(Ns + "ide");
        var emit = infMdfe.Element(Ns + "emit");
        // rodo may sit at any depth under infMDFe; without veicTracao, veic is null and the
        // vehicle cells print blank.
        var rodo = infMdfe.Descendants(Ns + "rodo").FirstOrDefault();
        var veic = rodo?.Element(Ns + "veicTracao");
        var tot = infMdfe.Element(Ns + "tot");
        // Searched from the document root rather than inside infMDFe; when absent, the protocol
        // lines in block 1 are skipped.
        var infProt = doc.Descendants(Ns + "infProt").FirstOrDefault();
        // Every "MDFe" occurrence is removed from the Id, e.g. "MDFe" followed by 44 digits leaves
        // just the 44 digits.
        string chave = (infMdfe.Attribute("Id")?.Value ?? "").Replace("MDFe", "");

        // Entries with a missing or empty key are dropped; repeated keys are kept and printed
        // twice.
        var ctes = infMdfe.Descendants(Ns + "infCTe").Select(x => x.Element(Ns + "chCTe")?.Value ?? "").Where(s => s.Length > 0).ToList();
        var nfes = infMdfe.Descendants(Ns + "infNFe").Select(x => x.Element(Ns + "chNFe")?.Value ?? "").Where(s => s.Length > 0).ToList();
        // Each driver becomes "name (formatted CPF)"; with no rodo the list is empty and the cell
        // is blank.
        var condutores = rodo?.Descendants(Ns + "condutor").Select(c => Valor(c, "xNome") + " (" + Doc(Valor(c, "CPF")) + ")").ToList() ?? new List<string>();
        string qrCod = doc.Descendants(Ns + "infMDFeSupl").FirstOrDefault()?.Element(Ns + "qrCodMDFe")?.Value ?? "";
        var munCarr = infMdfe.Descendants(Ns + "infMunCarrega").Select(m => Valor(m, "xMunCarrega")).Where(s => s.Length > 0).ToList();
        // Only unloading municipalities go through Distinct; loading municipalities keep repeats.
        var munDesc = infMdfe.Descendants(Ns + "infMunDescarga").Select(m => Valor(m, "xMunDescarga")).Where(s => s.Length > 0).Distinct().ToList();
        var percurso = infMdfe.Descendants(Ns + "infPercurso").Select(p => Valor(p, "UFPer")).Where(s => s.Length > 0).ToList();
        // Empty parts are filtered before joining, e.g. UFIni SP, percurso MG and GO, and UFFim MT
        // give "SP › MG › GO › MT", while a missing UFIni leaves no leading separator.
        string rota = string.Join(" › ", new[] { Valor(ide, "UFIni") }.Concat(percurso).Append(Valor(ide, "UFFim")).Where(s => s.Length > 0));
        string prodPred = infMdfe.Descendants(Ns + "prodPred").FirstOrDefault()?.Element(Ns + "xProd")?.Value ?? "";
        // tpAmb "2" marks the homologation environment and switches on the warning banner.
        bool homolog = Valor(ide, "tpAmb") == "2";

        var seg = infMdfe.Descendants(Ns + "seg").FirstOrDefault();
        // respSeg 1 and 2 map to a label; any other code, or a missing element, yields an empty
        // string.
        string segResp = seg?.Element(Ns + "infResp")?.Element(Ns + "respSeg")?.Value switch { "1" => "Emitente", "2" => "Contratante", _ => "" };
        string segNome = seg?.Element(Ns + "infSeg")?.Element(Ns + "xSeg")?.Value ?? "";
        string segApol = seg?.Element(Ns + "nApol")?.Value ?? "";

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(14);
                // This size and colour apply to every text below that does not set its own.
                page.DefaultTextStyle(t => t.FontSize(7.5f).FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    if (homolog)
                    {
                        col.Item().PaddingBottom(4).Background(Colors.Red.Lighten4).Border(1).BorderColor(Colors.Red.Medium)
                           .PaddingVertical(4).AlignCenter().Text("AMBIENTE DE HOMOLOGAÇÃO — DAMDFE SEM VALOR FISCAL").FontSize(11).Bold().FontColor(Colors.Red.Darken2);
                    }

                    // ===== Bloco 1 — Emitente + DAMDFE + Protocolo =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        // The 4:5 relative weights split the row between the issuer data and the
                        // DAMDFE title box.
                        r.RelativeItem(4).Border(.5f).Padding(5).Column(c =>
                        {
                            c.Item().Text(Valor(emit, "xNome")).FontSize(10).Bold();
                            var en = emit?.Element(Ns + "enderEmit");
                            c.Item().Text($"{Valor(en, "xLgr")}, {Valor(en, "nro")} - {Valor(en, "xBairro")}");
                            c.Item().Text($"{Valor(en, "xMun")}/{Valor(en, "UF")}  CEP {Valor(en, "CEP")}");
                            c.Item().Text($"CNPJ: {Doc(Valor(emit, "CNPJ"))}   IE: {Valor(emit, "IE")}");
                        });
                        r.RelativeItem(5).Border(.5f).Padding(5).Column(c =>
                        {
                            c.Item().AlignCenter().Text("DAMDFE").FontSize(14).Bold();
                            c.Item().AlignCenter().Text("Documento Auxiliar do MDF-e").FontSize(6);
                            if (infProt is not null)
                            {
                                c.Item().PaddingTop(6).AlignCenter().Text("PROTOCOLO DE AUTORIZAÇÃO").FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                                c.Item().AlignCenter().Text(Valor(infProt, "nProt")).FontSize(9).Bold();
                                c.Item().AlignCenter().Text(Data(Valor(infProt, "dhRecbto"))).FontSize(6.5f);
                            }
                        });
                    });

                    // ===== Chave de acesso + QR Code =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        r.RelativeItem(1).Padding(4).Column(c =>
                        {
                            c.Item().AlignCenter().Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                            // The barcode is drawn only for a key of at least 44 characters, while
                            // the grouped key text is always printed, even when empty.
                            if (chave.Length >= 44) c.Item().PaddingVertical(3).Image(Code128.GerarPng(chave, 46, 1)).FitWidth();
                            c.Item().AlignCenter().Text(Chave(chave)).FontSize(8).Bold();
                        });
                        // The fixed 92-point QR column is added only when qrCodMDFe exists;
                        // otherwise the key column fills the whole row.
                        if (qrCod.Length > 0)
                            r.ConstantItem(92).BorderLeft(.5f).Padding(5).Image(QrPng(qrCod)).FitArea();
                    });

                    // ===== Bloco 2 — Identificação do MDF-e =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "MODELO", Valor(ide, "mod"));
                        Cel(r.RelativeItem(1), "SÉRIE", Valor(ide, "serie"));
                        Cel(r.RelativeItem(1), "NÚMERO", Valor(ide, "nMDF"));
                        // The modal is fixed text and is not read from the XML.
                        Cel(r.RelativeItem(1), "MODAL", "Rodoviário");
                        Cel(r.RelativeItem(2), "EMISSÃO", Data(Valor(ide, "dhEmi")));
                        Cel(r.RelativeItem(1), "UF INÍCIO", Valor(ide, "UFIni"));
                        Cel(r.RelativeItem(1), "UF FIM", Valor(ide, "UFFim"));
                    });

                    // ===== Bloco 3 — Carregamento / Descarregamento / Percurso =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(2), "MUNICÍPIO(S) DE CARREGAMENTO", string.Join(", ", munCarr));
                        Cel(r.RelativeItem(2), "MUNICÍPIO(S) DE DESCARREGAMENTO", string.Join(", ", munDesc));
                        Cel(r.RelativeItem(3), "PERCURSO (UF)", rota);
                    });

                    // ===== Bloco 4 — Veículo / Condutor =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "PLACA", Valor(veic, "placa"));
                        Cel(r.RelativeItem(1), "RENAVAM", Valor(veic, "RENAVAM"));
                        Cel(r.RelativeItem(1), "TARA (kg)", Valor(veic, "tara"));
                        Cel(r.RelativeItem(1), "CAP. (kg)", Valor(veic, "capKG"));
                        // Takes the first RNTRC found anywhere under rodo, or blank when there is
                        // none.
                        Cel(r.RelativeItem(1), "RNTRC", rodo?.Descendants(Ns + "RNTRC").FirstOrDefault()?.Value ?? "");
                        Cel(r.RelativeItem(3), "CONDUTOR(ES)", string.Join(", ", condutores));
                    });

                    // ===== Bloco 5 — Carga / Seguro =====
                    col.Item().Border(.6f).Row(r =>
                    {
                        Cel(r.RelativeItem(1), "QTD. CT-e", Valor(tot, "qCTe"));
                        Cel(r.RelativeItem(1), "QTD. NF-e", Valor(tot, "qNFe"));
                        Cel(r.RelativeItem(2), "PRODUTO PREDOMINANTE", prodPred);
                        // Moeda returns the raw value when it cannot parse it, so a missing vCarga
                        // prints just "R$ ".
                        Cel(r.RelativeItem(2), "VALOR TOTAL DA CARGA", "R$ " + Moeda(Valor(tot, "vCarga")));
                        Cel(r.RelativeItem(2), "PESO TOTAL", Moeda(Valor(tot, "qCarga")) + " " + Unid(Valor(tot, "cUnid")));
                    });
                    // The insurance row is drawn only when a seg element exists; otherwise no
                    // empty row appears.
                    if (seg is not null)
                        col.Item().Border(.6f).Row(r =>
                        {
                            Cel(r.RelativeItem(1), "RESP. PELO SEGURO", segResp);
                            Cel(r.RelativeItem(2), "SEGURADORA", segNome);
                            Cel(r.RelativeItem(2), "APÓLICE", segApol);
                        });

                    // ===== Bloco 6 — Chaves CT-e / NF-e vinculadas =====
                    col.Item().Border(.6f).Padding(4).Column(c =>
                    {
                        c.Item().Text("DOCUMENTOS FISCAIS VINCULADOS").FontSize(5.5f).Bold().FontColor(Colors.Grey.Darken2);
                        foreach (var ch in ctes) c.Item().Text("CT-e: " + Chave(ch)).FontSize(6.5f);
                        foreach (var ch in nfes) c.Item().Text("NF-e: " + Chave(ch)).FontSize(6.5f);
                        // A dash keeps the section from looking truncated when no CT-e or NF-e
                        // keys were found.
                        if (ctes.Count == 0 && nfes.Count == 0) c.Item().Text("—");
                    });
                });
            });
        });
    }

    /// <summary>
    /// Returns "" when the parent is null or the child is missing, so callers never deal with null.
    /// </summary>
    internal static string Valor(XElement? p, string n) => p?.Element(Ns + n)?.Value ?? "";

    private static void Cel(IContainer c, string label, string valor)
        => c.Border(.5f).PaddingHorizontal(3).PaddingVertical(1).Column(col =>
        {
            col.Item().Text(label).FontSize(5.5f).FontColor(Colors.Grey.Darken2);
            col.Item().Text(valor ?? "");
        });

    /// <summary>
    /// Parses with the invariant culture (dot decimal) and prints N2 in the current culture, so
    /// "1234.5" becomes "1.234,50" under pt-BR; unparseable input comes back unchanged.
    /// </summary>
    private static string Moeda(string v)
        => decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d.ToString("N2") : v;

    /// <summary>
    /// Codes 01 and 02 become KG and TON, the literal units pass through, and anything else is
    /// shown as given.
    /// </summary>
    private static string Unid(string c) => c switch { "01" => "KG", "02" => "TON", "KG" => "KG", "TON" => "TON", _ => c };

    /// <summary>
    /// Unparseable text is returned as is; a string that carries a UTC offset is converted to local
    /// time before formatting, so the printed hour follows the machine's time zone.
    /// </summary>
    private static string Data(string s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy HH:mm") : s;

    private static string Doc(string s) => Formatadores.CpfCnpj(s);

    private static string Chave(string ch)
    {
        // Keeps digits only, so spaces or prefixes are dropped; null becomes an empty string.
        ch = new string((ch ?? "").Where(char.IsDigit).ToArray());
        // (length + 3) / 4 rounds up the group count, so 10 digits give 3 groups, "1234 5678 90",
        // and 44 digits give 11 groups; an empty key gives "".
        return string.Join(" ", Enumerable.Range(0, (ch.Length + 3) / 4).Select(i => ch.Substring(i * 4, Math.Min(4, ch.Length - i * 4))));
    }

    private static byte[] QrPng(string texto)
    {
        // Uses error correction level M and 6 pixels per module; the generator and the QR data are
        // disposed when the method returns.
        using var gen = new QRCoder.QRCodeGenerator();
        using var data = gen.CreateQrCode(texto, QRCoder.QRCodeGenerator.ECCLevel.M);
        return new QRCoder.PngByteQRCode(data).GetGraphic(6);
    }
}

/*
 * Renders an NF-e DANFE as an A4 PDF with QuestPDF, either from a stored note and its sale or
 * straight from an XML string. The data is first gathered into a DanfeNota. It comes from
 * DanfeXml.Ler on the authorized or signed XML, or, when neither is present or parsing throws, it
 * is rebuilt from repository records. MontarDocumento then lays out the page blocks in a fixed
 * order, and SalvarPdf writes the file under a Danfe folder inside Db.RaizDados. The GerarEAbrir
 * variants finally pass the saved path to the shell, and an environment flag of 2 adds a rotated
 * watermark over each page.
 */
using System.Diagnostics;
using System.Xml.Linq;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>
/// DANFE em PDF (QuestPDF), A4 retrato, fonte Times New Roman. Código de barras Code 128
/// inserido como imagem. Dados lidos do XML autorizado via <see cref="DanfeXml"/>.
/// </summary>
public static class DanfePdf
{
    const string Preto = "#000000";
    /// <summary>
    /// Gray used for the small captions drawn above values, so labels read lighter than the data
    /// under them.
    /// </summary>
    const string Rot = "#555555";

    /// <summary>
    /// Builds and saves the PDF, then lets the shell open the path with the default PDF handler
    /// (UseShellExecute). Any failure to launch a viewer is swallowed, so the saved file remains
    /// even when nothing opens.
    /// </summary>
    public static void GerarEAbrir(NotaFiscal nota, Venda venda)
    {
        var pdf = Gerar(nota, venda);
        try { Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true }); } catch { }
    }

    public static string Gerar(NotaFiscal nota, Venda venda)
    {
        var d = MontarNota(nota, venda);
        // Ambiente 2 turns on the watermark. The note number is only the file-name fallback, used
        // when the DanfeNota carries no access key.
        return GerarDoc(d, nota.Ambiente == 2, nota.Numero.ToString());
    }

    /// <summary>DANFE diretamente de um XML autorizado (retransmissão/outros).</summary>
    public static string GerarDeXml(string xml)
    {
        // Exceptions from DanfeXml.Ler are not caught here, so malformed XML reaches the caller
        // without producing a file.
        var d = DanfeXml.Ler(xml);
        var homolog = false;
        // Searches every element by local name, so namespaces do not matter. If the XML cannot be
        // parsed or tpAmb is absent, the flag stays false and no watermark is drawn.
        try { homolog = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "tpAmb")?.Value == "2"; }
        catch { }
        // With a blank key the note number names the file, e.g. number "123" gives DANFE_123.pdf.
        var chave = !string.IsNullOrWhiteSpace(d.ChaveAcesso) ? d.ChaveAcesso : d.Numero;
        return GerarDoc(d, homolog, chave);
    }

    public static void GerarEAbrirXml(string xml)
    {
        // Same flow as GerarEAbrir but starting from raw XML; launch errors are ignored while save
        // errors still propagate.
        var pdf = GerarDeXml(xml);
        try { Process.Start(new ProcessStartInfo(pdf) { UseShellExecute = true }); } catch { }
    }

    static string GerarDoc(DanfeNota nf, bool homolog, string nomeFallback)
        => SalvarPdf(MontarDocumento(nf, homolog), string.IsNullOrWhiteSpace(nf.ChaveAcesso) ? nomeFallback : nf.ChaveAcesso);

    /// <summary>Monta o documento do DANFE sem salvar (pra visualização/impressão no Visualizador).</summary>
    public static IDocument DocumentoDeXml(string xml)
    {
        // Same parsing and environment detection as GerarDeXml, but it returns the unsaved
        // document so a viewer can render or print it directly.
        var d = DanfeXml.Ler(xml);
        var homolog = false;
        try { homolog = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "tpAmb")?.Value == "2"; }
        catch { }
        return MontarDocumento(d, homolog);
    }

    /// <summary>
    /// Tries up to 30 file names. Attempt 0 writes DANFE_&lt;nome&gt;.pdf, and attempt 1 writes
    /// DANFE_&lt;nome&gt; (2).pdf, up to (30). Only an IOException, such as the file being held
    /// open by a reader, moves on to the next name; any other exception escapes at once.
    /// </summary>
    public static string SalvarPdf(IDocument doc, string nome)
    {
        var dir = Path.Combine(Db.RaizDados, "Danfe");
        // Creating the folder on every call is harmless when it already exists, and it guarantees
        // the write target.
        Directory.CreateDirectory(dir);
        if (string.IsNullOrWhiteSpace(nome)) nome = "DANFE";
        for (var tentativa = 0; tentativa < 30; tentativa++)
        {
            var caminho = Path.Combine(dir, tentativa == 0 ? "DANFE_" + nome + ".pdf" : $"DANFE_{nome} ({tentativa + 1}).pdf");
            try { doc.GeneratePdf(caminho); return caminho; }
            catch (IOException) { /* em uso (aberto no leitor) — tenta outro nome */ }
        }
        // Reached only after all 30 names failed with IOException.
        throw new IOException("Não foi possível salvar a DANFE: o arquivo está aberto em outro programa.");
    }

    public static IDocument MontarDocumento(DanfeNota nf, bool homolog)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(14);
                // Every block inherits Times New Roman 8pt black unless it overrides size or
                // color.
                page.DefaultTextStyle(x => x.FontFamily("Times New Roman").FontSize(8).FontColor(Preto));

                if (homolog)
                    page.Foreground().AlignCenter().AlignMiddle().Rotate(-35).Text("SEM VALOR FISCAL")
                        .FontSize(58).Bold().FontColor("#F0D0D0");

                page.Header().Column(h =>
                {
                    // ShowOnce keeps the receipt stub to the first page only, while Cabecalho,
                    // added next in the same header column, repeats on every page.
                    h.Item().ShowOnce().Column(c => { Canhoto(c, nf); c.Item().Height(6); });
                    Cabecalho(h, nf);
                });
                // Blocks are stacked in this order with 5-point spacers. Duplicatas and Issqn may
                // add nothing at all, in which case their neighbors sit directly together.
                page.Content().Column(col =>
                {
                    NaturezaProtocolo(col, nf);
                    Inscricoes(col, nf);
                    col.Item().Height(5);
                    Destinatario(col, nf);
                    Duplicatas(col, nf);
                    col.Item().Height(5);
                    CalculoImposto(col, nf);
                    col.Item().Height(5);
                    Transportador(col, nf);
                    col.Item().Height(5);
                    Produtos(col, nf);
                    Issqn(col, nf);
                });
                // The footer repeats on each page, so the additional information is printed on
                // every sheet.
                page.Footer().PaddingTop(4).Column(c => DadosAdicionais(c, nf));
            });
        });
    }

    // ---------- BLOCOS ----------

    static void Canhoto(ColumnDescriptor col, DanfeNota nf)
    {
        // Left part: recipient statement plus date and signature boxes. Right part: a fixed
        // 96-point column with model, formatted number and series.
        col.Item().Border(0.5f).Row(row =>
        {
            row.RelativeItem(1).Padding(4).Column(c =>
            {
                c.Item().Text("RECEBEMOS DE " + nf.Emitente.Nome.ToUpperInvariant() + " OS PRODUTOS / SERVIÇOS CONSTANTES DA NOTA FISCAL ELETRÔNICA INDICADA AO LADO").FontSize(6);
                c.Item().PaddingTop(6).Row(r =>
                {
                    r.ConstantItem(130).Column(cc => { cc.Item().Text("DATA DE RECEBIMENTO").FontSize(5.5f).FontColor(Rot); cc.Item().Border(0.5f).Height(14); });
                    r.RelativeItem(1).PaddingLeft(4).Column(cc => { cc.Item().Text("IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR").FontSize(5.5f).FontColor(Rot); cc.Item().Border(0.5f).Height(14); });
                });
            });
            row.ConstantItem(96).BorderLeft(0.5f).Padding(4).AlignCenter().Column(c =>
            {
                c.Item().AlignCenter().Text("NF-e").Bold().FontSize(12);
                c.Item().AlignCenter().Text("Nº " + FmtNum(nf.Numero)).FontSize(8);
                c.Item().AlignCenter().Text("SÉRIE " + nf.Serie).FontSize(8);
            });
        });
    }

    static void Cabecalho(ColumnDescriptor col, DanfeNota nf)
    {
        // Three columns in a 22:10:22 proportion: issuer identification, the DANFE title box, and
        // the barcode with its access key.
        col.Item().Border(0.5f).Row(row =>
        {
            row.RelativeItem(22).BorderRight(0.5f).Padding(6).AlignMiddle().Column(c =>
            {
                c.Item().Text(nf.Emitente.Nome).Bold().FontSize(11);
                c.Item().PaddingTop(3).Text(nf.Emitente.EnderecoCompleto).FontSize(8);
                c.Item().Text($"{nf.Emitente.Bairro} - {nf.Emitente.Municipio}/{nf.Emitente.Uf} - CEP: {nf.Emitente.Cep}").FontSize(8);
                if (!string.IsNullOrWhiteSpace(nf.Emitente.Telefone)) c.Item().Text("Fone: " + nf.Emitente.Telefone).FontSize(8);
            });
            row.RelativeItem(10).BorderRight(0.5f).Padding(4).AlignCenter().Column(c =>
            {
                c.Item().AlignCenter().Text("DANFE").Bold().FontSize(13);
                c.Item().AlignCenter().Text("Documento Auxiliar da Nota Fiscal Eletrônica").FontSize(6);
                c.Item().PaddingVertical(3).Row(r =>
                {
                    r.RelativeItem().AlignRight().PaddingRight(4).Column(cc =>
                    {
                        cc.Item().Text("0 - ENTRADA").FontSize(6);
                        cc.Item().Text("1 - SAÍDA").FontSize(6);
                    });
                    // Any TipoOperacao other than "0", including an empty value, is printed as 1.
                    r.ConstantItem(16).AlignMiddle().Border(0.8f).AlignCenter().Text(nf.TipoOperacao == "0" ? "0" : "1").Bold();
                });
                c.Item().AlignCenter().Text("Nº " + FmtNum(nf.Numero)).Bold().FontSize(9);
                c.Item().AlignCenter().Text("SÉRIE " + nf.Serie).FontSize(8);
                c.Item().AlignCenter().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7));
                    // Page number and total use QuestPDF placeholders that are resolved at
                    // generation time, e.g. FOLHA 1/2.
                    t.Span("FOLHA "); t.CurrentPageNumber(); t.Span("/"); t.TotalPages();
                });
            });
            row.RelativeItem(22).Padding(6).AlignMiddle().Column(c =>
            {
                var bc = Code128.GerarPng(nf.ChaveAcesso, 46, 1);
                // The barcode image is added only when bytes come back. Otherwise only the caption
                // and the formatted key appear.
                if (bc.Length > 0) c.Item().Height(42).Image(bc).FitWidth();
                c.Item().PaddingTop(3).Text("CHAVE DE ACESSO").FontSize(5.5f).FontColor(Rot);
                c.Item().Border(0.5f).Padding(2).AlignCenter().Text(ChaveFormatada(nf.ChaveAcesso)).FontSize(8.5f);
                c.Item().PaddingTop(3).Text("Consulta de autenticidade no portal nacional da NF-e www.nfe.fazenda.gov.br/portal ou no site da Sefaz autorizadora").FontSize(6);
            });
        });
    }

    static void NaturezaProtocolo(ColumnDescriptor col, DanfeNota nf)
    {
        // The top border is dropped because the header row just above already draws that line,
        // which avoids a doubled rule.
        col.Item().Border(0.5f).BorderTop(0).Row(row =>
        {
            row.RelativeItem(2).Element(c => Campo(c, "NATUREZA DA OPERAÇÃO", nf.NaturezaOperacao));
            row.RelativeItem(1.5f).BorderLeft(0.5f).Element(c => Campo(c, "PROTOCOLO DE AUTORIZAÇÃO DE USO", nf.ProtocoloAutorizacao));
        });
    }

    static void Inscricoes(ColumnDescriptor col, DanfeNota nf)
    {
        col.Item().Border(0.5f).BorderTop(0).Row(row =>
        {
            row.RelativeItem(1).Element(c => Campo(c, "INSCRIÇÃO ESTADUAL", nf.Emitente.InscricaoEstadual));
            row.RelativeItem(1).BorderLeft(0.5f).Element(c => Campo(c, "INSCR. ESTADUAL DO SUBST. TRIB.", nf.Emitente.InscricaoEstadualST));
            row.RelativeItem(1).BorderLeft(0.5f).Element(c => Campo(c, "CNPJ / CPF", nf.Emitente.CpfCnpj));
        });
    }

    static void Destinatario(ColumnDescriptor col, DanfeNota nf)
    {
        var d = nf.Destinatario;
        col.Item().Text("DESTINATÁRIO / REMETENTE").Bold().FontSize(8);
        col.Item().Border(0.5f).Column(c =>
        {
            c.Item().Row(row =>
            {
                row.RelativeItem(3).Element(x => Campo(x, "NOME / RAZÃO SOCIAL", d.Nome));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "CNPJ / CPF", d.CpfCnpj));
                // Emission date is cut to its date part by DataSo, while the exit/entry date and
                // exit hour are shown as stored.
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "DATA DA EMISSÃO", DataSo(nf.DataEmissao)));
            });
            c.Item().BorderTop(0.5f).Row(row =>
            {
                row.RelativeItem(3).Element(x => Campo(x, "ENDEREÇO", d.EnderecoCompleto));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "BAIRRO", d.Bairro));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "DATA DA SAÍDA/ENTRADA", nf.DataSaidaEntrada));
            });
            c.Item().BorderTop(0.5f).Row(row =>
            {
                row.RelativeItem(2).Element(x => Campo(x, "MUNICÍPIO", d.Municipio));
                row.RelativeItem(0.6f).BorderLeft(0.5f).Element(x => Campo(x, "UF", d.Uf));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "CEP", d.Cep));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "INSCRIÇÃO ESTADUAL", d.InscricaoEstadual));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "HORA DE SAÍDA", nf.HoraSaida));
            });
        });
    }

    static void Duplicatas(ColumnDescriptor col, DanfeNota nf)
    {
        // With no installments the whole FATURA block, heading included, is omitted.
        if (nf.Duplicatas.Count == 0) return;
        col.Item().PaddingTop(5).Text("FATURA / DUPLICATAS").Bold().FontSize(8);
        col.Item().Border(0.5f).Padding(2).Row(row =>
        {
            // Each installment becomes an auto-sized boxed card laid side by side in one row. A
            // value of 1234.5 prints as 1.234,50.
            foreach (var d in nf.Duplicatas)
                row.AutoItem().PaddingRight(4).PaddingBottom(4).Border(0.5f).PaddingHorizontal(6).PaddingVertical(2).Column(c =>
                {
                    c.Item().Text(d.Numero).Bold().FontSize(8);
                    c.Item().Text("VENCIMENTO").FontSize(5.5f).FontColor(Rot);
                    c.Item().Text(d.Vencimento).FontSize(8);
                    c.Item().Text("VALOR (R$)").FontSize(5.5f).FontColor(Rot);
                    c.Item().AlignRight().Text(d.Valor.ToString("N2", PtBr)).Bold().FontSize(8);
                });
        });
    }

    static void CalculoImposto(ColumnDescriptor col, DanfeNota nf)
    {
        var t = nf.Totais;
        col.Item().Text("CÁLCULO DO IMPOSTO").Bold().FontSize(8);
        col.Item().Border(0.5f).Column(c =>
        {
            c.Item().Row(row =>
            {
                // M blanks zero amounts, so unused tax fields appear empty instead of showing
                // 0,00.
                row.RelativeItem(1).Element(x => Campo(x, "BASE DE CÁLCULO DO ICMS", M(t.BaseIcms), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR DO ICMS", M(t.ValorIcms), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "BASE CÁLCULO ICMS ST", M(t.BaseIcmsST), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR DO ICMS ST", M(t.ValorIcmsST), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR TOTAL DOS PRODUTOS", M(t.ValorProdutos), right: true, bold: true));
            });
            c.Item().BorderTop(0.5f).Row(row =>
            {
                row.RelativeItem(1).Element(x => Campo(x, "VALOR DO FRETE", M(t.ValorFrete), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR DO SEGURO", M(t.ValorSeguro), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "DESCONTO", M(t.Desconto), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "OUTRAS DESPESAS", M(t.OutrasDespesas), right: true));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR DO IPI", M(t.ValorIpi), right: true));
                // The note total is the only value enlarged to 10pt and, together with the
                // products total, set in bold.
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR TOTAL DA NOTA", M(t.ValorNota), right: true, bold: true, valSize: 10));
            });
        });
    }

    static void Transportador(ColumnDescriptor col, DanfeNota nf)
    {
        var tr = nf.Transporte;
        col.Item().Text("TRANSPORTADOR / VOLUMES TRANSPORTADOS").Bold().FontSize(8);
        col.Item().Border(0.5f).Column(c =>
        {
            c.Item().Row(row =>
            {
                row.RelativeItem(2.2f).Element(x => Campo(x, "NOME / RAZÃO SOCIAL", tr.Nome));
                // Transport fields are printed verbatim. Null values become empty text inside
                // Campo.
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "FRETE POR CONTA", tr.FretePorConta));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "CÓDIGO ANTT", tr.CodigoAntt));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "PLACA DO VEÍCULO", tr.Placa));
                row.RelativeItem(0.5f).BorderLeft(0.5f).Element(x => Campo(x, "UF", tr.UfPlaca));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "CNPJ / CPF", tr.CpfCnpj));
            });
            c.Item().BorderTop(0.5f).Row(row =>
            {
                row.RelativeItem(2.6f).Element(x => Campo(x, "ENDEREÇO", tr.Endereco));
                row.RelativeItem(1.5f).BorderLeft(0.5f).Element(x => Campo(x, "MUNICÍPIO", tr.Municipio));
                row.RelativeItem(0.5f).BorderLeft(0.5f).Element(x => Campo(x, "UF", tr.Uf));
                row.RelativeItem(1.3f).BorderLeft(0.5f).Element(x => Campo(x, "INSCRIÇÃO ESTADUAL", tr.InscricaoEstadual));
            });
            c.Item().BorderTop(0.5f).Row(row =>
            {
                row.RelativeItem(1).Element(x => Campo(x, "QUANTIDADE", tr.Quantidade));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "ESPÉCIE", tr.Especie));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "MARCA", tr.Marca));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "NUMERAÇÃO", tr.Numeracao));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "PESO BRUTO", tr.PesoBruto));
                row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "PESO LÍQUIDO", tr.PesoLiquido));
            });
        });
    }

    static void Produtos(ColumnDescriptor col, DanfeNota nf)
    {
        col.Item().Text("DADOS DOS PRODUTOS / SERVIÇOS").Bold().FontSize(8);
        col.Item().Table(t =>
        {
            // Fourteen relative widths. They must stay in step with the fourteen header cells and
            // the fourteen C calls per product, because table cells fill columns in call order.
            t.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn(0.9f); cd.RelativeColumn(2.6f); cd.RelativeColumn(0.8f);
                cd.RelativeColumn(0.5f); cd.RelativeColumn(0.6f); cd.RelativeColumn(0.5f);
                cd.RelativeColumn(0.8f); cd.RelativeColumn(0.9f); cd.RelativeColumn(0.85f);
                cd.RelativeColumn(0.85f); cd.RelativeColumn(0.8f); cd.RelativeColumn(0.75f);
                cd.RelativeColumn(0.6f); cd.RelativeColumn(0.6f);
            });
            // Table headers in QuestPDF repeat when the table breaks across pages, so each page of
            // items keeps its column titles.
            t.Header(h =>
            {
                static void hc(string s, TableCellDescriptor h) => h.Cell().Background("#EEEEEE").Border(0.5f).BorderColor("#999999").Padding(2).AlignCenter().Text(s).Bold().FontSize(5.5f);
                hc("CÓDIGO", h); hc("DESCRIÇÃO DO PRODUTO / SERVIÇO", h); hc("NCM/SH", h);
                hc("CST", h); hc("CFOP", h); hc("UN", h); hc("QTD", h); hc("VL. UNIT.", h); hc("VL. TOTAL", h);
                hc("B.CÁLC ICMS", h); hc("VL. ICMS", h); hc("VL. IPI", h); hc("ALÍQ ICMS", h); hc("ALÍQ IPI", h);
            });
            foreach (var p in nf.Produtos)
            {
                // Numeric cells are right-aligned and text cells left-aligned, all at 7pt with a
                // gray grid.
                static void C(string s, bool right, bool wrap, TableDescriptor t)
                {
                    var cell = t.Cell().Border(0.5f).BorderColor("#999999").PaddingHorizontal(3).PaddingVertical(1).AlignMiddle();
                    (right ? cell.AlignRight() : cell.AlignLeft()).Text(s).FontSize(7);
                }
                C(p.Codigo, false, false, t);
                C(p.Descricao, false, true, t);
                C(p.Ncm, false, false, t);
                C(p.Cst, false, false, t); C(p.Cfop, false, false, t); C(p.Unidade, false, false, t);
                // Quantity and unit price use four decimals, e.g. 2 prints as 2,0000. The other
                // columns use two decimals and, unlike M, show zero as 0,00.
                C(p.Quantidade.ToString("N4", PtBr), true, false, t);
                C(p.ValorUnitario.ToString("N4", PtBr), true, false, t);
                C(p.ValorTotal.ToString("N2", PtBr), true, false, t);
                C(p.BaseIcms.ToString("N2", PtBr), true, false, t);
                C(p.ValorIcms.ToString("N2", PtBr), true, false, t);
                C(p.ValorIpi.ToString("N2", PtBr), true, false, t);
                C(p.AliquotaIcms.ToString("N2", PtBr), true, false, t);
                C(p.AliquotaIpi.ToString("N2", PtBr), true, false, t);
            }
        });
    }

    static void Issqn(ColumnDescriptor col, DanfeNota nf)
    {
        // The block appears only when total services or the ISSQN value is positive. Zero or
        // negative values in both hide it.
        if (nf.TotalServicos <= 0 && nf.ValorIssqn <= 0) return;
        col.Item().PaddingTop(5).Text("CÁLCULO DO ISSQN").Bold().FontSize(8);
        col.Item().Border(0.5f).Row(row =>
        {
            row.RelativeItem(1).Element(x => Campo(x, "INSCRIÇÃO MUNICIPAL", nf.InscricaoMunicipal));
            row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR TOTAL DOS SERVIÇOS", M(nf.TotalServicos), right: true));
            row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "BASE DE CÁLCULO DO ISSQN", M(nf.BaseIssqn), right: true));
            row.RelativeItem(1).BorderLeft(0.5f).Element(x => Campo(x, "VALOR DO ISSQN", M(nf.ValorIssqn), right: true));
        });
    }

    static void DadosAdicionais(ColumnDescriptor col, DanfeNota nf)
    {
        col.Item().Text("DADOS ADICIONAIS").Bold().FontSize(8);
        // MinHeight reserves at least 56 points for the box even when both texts are blank.
        col.Item().Border(0.5f).MinHeight(56).Padding(4).Column(c =>
        {
            c.Item().Text("INFORMAÇÕES COMPLEMENTARES").FontSize(5.5f).FontColor(Rot);
            if (!string.IsNullOrWhiteSpace(nf.InformacoesAdicionais))
                c.Item().Text(nf.InformacoesAdicionais).FontSize(7);
            // Tax-authority notes follow the complementary text in a darker gray, each line added
            // only when non-blank.
            if (!string.IsNullOrWhiteSpace(nf.InformacoesFisco))
                c.Item().Text(nf.InformacoesFisco).FontSize(7).FontColor("#444444");
        });
    }

    // ---------- HELPERS ----------

    static void Campo(IContainer c, string rotulo, string valor, bool right = false, bool bold = false, float valSize = 8)
    {
        // Draws a gray 5.5pt caption with the value below it. An optional right alignment, bold
        // and size apply only to the value, and a null value prints as empty.
        c.PaddingHorizontal(3).PaddingVertical(1).Column(col =>
        {
            col.Item().Text(rotulo).FontSize(5.5f).FontColor(Rot);
            var t = (right ? col.Item().AlignRight() : col.Item()).Text(valor ?? "").FontSize(valSize);
            if (bold) t.Bold();
        });
    }

    /// <summary>
    /// Zero maps to empty text, and other values use pt-BR grouping, e.g. 1500 gives 1.500,00.
    /// </summary>
    static string M(decimal v) => v == 0 ? "" : v.ToString("N2", PtBr);

    static string DataSo(string dataHora)
    {
        // "dd/MM/yyyy HH:mm:ss" → "dd/MM/yyyy"
        return (dataHora ?? "").Split(' ')[0];
    }

    static string FmtNum(string numero)
    {
        // Strips non-digits and left-pads to 9 digits, which also makes the Substring calls safe.
        // For example "1234" becomes 000001234 and prints as 000.001.234. Longer inputs put the
        // surplus in the last group, so "1234567890" becomes 123.456.7890.
        var s = new string((numero ?? "").Where(char.IsDigit).ToArray()).PadLeft(9, '0');
        return $"{s.Substring(0, 3)}.{s.Substring(3, 3)}.{s[6..]}";
    }

    static string ChaveFormatada(string chave)
    {
        var s = new string((chave ?? "").Where(char.IsDigit).ToArray());
        // Only a 44-digit key is grouped, into eleven blocks of four separated by spaces. Any
        // other length is returned as bare digits.
        if (s.Length != 44) return s;
        var g = new List<string>();
        for (int i = 0; i < 44; i += 4) g.Add(s.Substring(i, 4));
        return string.Join(" ", g);
    }

    // ---------- DADOS DO BANCO ----------

    static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    static DanfeNota MontarNota(NotaFiscal nota, Venda venda)
    {
        // PRIORIDADE: lê do XML AUTORIZADO (popula todos os campos).
        var xml = !string.IsNullOrWhiteSpace(nota.XmlAutorizado) ? nota.XmlAutorizado
                : !string.IsNullOrWhiteSpace(nota.XmlAssinado) ? nota.XmlAssinado : "";
        // When there is no XML, or when DanfeXml.Ler throws, the DANFE is rebuilt from database
        // records instead, so a malformed XML still yields a document.
        if (!string.IsNullOrWhiteSpace(xml))
        {
            try { return DanfeXml.Ler(xml); }
            catch { /* cai pro fallback */ }
        }
        return Fallback(nota, venda);
    }

    static DanfeNota Fallback(NotaFiscal nota, Venda venda)
    {
        var emp = EmpresaRepositorio.Atual();
        // When the client record is not found, a stub carrying only the sale's client name stands
        // in for it, so the fields below read from an object that exists.
        var dest = ClienteRepositorio.Obter(venda.ClienteId) ?? new Cliente { RazaoSocial = venda.ClienteNome };

        var d = new DanfeNota
        {
            ChaveAcesso = nota.Chave ?? "", NaturezaOperacao = string.IsNullOrWhiteSpace(venda.NaturezaOperacao) ? "VENDA" : venda.NaturezaOperacao,
            Numero = nota.Numero.ToString(), Serie = nota.Serie.ToString(), Modelo = nota.Modelo, TipoOperacao = "1",
            DataEmissao = nota.DataEmissao,
            ProtocoloAutorizacao = nota.Protocolo ?? ""
        };
        // Issuer data comes from the current company record, not from the note, so it reflects the
        // company as registered at print time.
        d.Emitente = new DanfeEmpresa
        {
            Nome = emp.RazaoSocial, CpfCnpj = emp.Cnpj, InscricaoEstadual = emp.InscricaoEstadual,
            Logradouro = emp.Logradouro, Numero = emp.Numero, Bairro = emp.Bairro, Municipio = emp.Municipio,
            Uf = emp.Uf, Cep = emp.Cep, Telefone = emp.Telefone
        };
        d.Destinatario = new DanfeEmpresa
        {
            Nome = string.IsNullOrWhiteSpace(dest.RazaoSocial) ? venda.ClienteNome : dest.RazaoSocial,
            CpfCnpj = dest.CpfCnpj, InscricaoEstadual = dest.InscricaoEstadual,
            Logradouro = dest.Logradouro, Numero = dest.Numero, Bairro = dest.Bairro,
            Municipio = dest.Municipio, Uf = dest.Uf, Cep = dest.Cep
        };
        // Only product, freight, discount, other expenses and note totals are set here. ICMS and
        // IPI amounts are not assigned, so they print blank through M when left at zero.
        d.Totais = new DanfeTotais
        {
            ValorProdutos = venda.ValorProdutos, ValorFrete = venda.Frete,
            Desconto = venda.DescontoValor, OutrasDespesas = venda.Outros, ValorNota = venda.ValorTotal
        };

        var itens = VendaRepositorio.Itens(venda.Id);
        // Only items of type "P" are listed. The code prefers the item's own code, then the
        // product record's code, and the NCM comes solely from the product record looked up when
        // RefId is positive.
        foreach (var it in itens.Where(i => i.TipoItem == "P"))
        {
            var prod = it.RefId > 0 ? ProdutoRepositorio.Obter(it.RefId) : null;
            d.Produtos.Add(new DanfeProduto
            {
                Codigo = !string.IsNullOrWhiteSpace(it.Codigo) ? it.Codigo : prod?.Codigo ?? "",
                Descricao = it.Descricao, Ncm = prod?.Ncm ?? "", Cfop = it.Cfop, Unidade = it.Unidade,
                Quantidade = it.Quantidade, ValorUnitario = it.ValorUnitario, ValorTotal = it.ValorTotal
            });
        }
        // Sale observations become the complementary information, and null becomes empty so the
        // footer simply skips it.
        d.InformacoesAdicionais = venda.Observacoes ?? "";
        return d;
    }
}

/*
 * Checks each PDF generator by feeding it data built in the test and searching the extracted text
 * for that data. PDFs are turned into text by the external pdftotext tool in layout mode and split
 * into one string per page on form feeds, so values and page counts can be checked per page.
 * NfeProc builds a minimal authorized fiscal XML. EmpresaTeste rewrites and saves the current
 * company so generators that read it show known fields. Private document builders are reached
 * through reflection, and one test rasterizes a multi-page document to PNG and checks the image
 * sizes.
 */
using System.Diagnostics;
using System.Reflection;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuaviVex.Tests;

/// <summary>Documentos em PDF: cada gerador monta o seu documento com dados feitos aqui, e o texto do PDF
/// (pdftotext -layout, uma página por '\f') traz esses dados; tabela longa em duas páginas; páginas em PNG.</summary>
[Collection("Banco")]
public class PdfTests
{
    /// <summary>
    /// Shared access key used in the NF-e fixtures, the carta de correção note and the MDF-e
    /// document list; NfeProc splices the model code into it.
    /// </summary>
    const string Chave = "35250311222333000181550010000001231000001230";

    public PdfTests() => BancoTeste.Garantir();

    /// <summary>Texto de cada página do PDF.</summary>
    static string[] Paginas(byte[] pdf)
    {
        // Fails early if the bytes are not a PDF, before the external tool runs.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        var arq = Path.GetTempFileName();
        File.WriteAllBytes(arq, pdf);
        // pdftotext writes to standard output ('-'). With -layout the columns keep their
        // positions, and pages are separated by form feed characters.
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{arq}\" -")
            { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = System.Text.Encoding.UTF8 })!;
        // Output is read to the end before waiting, so a full pipe cannot block the child process.
        var txt = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        File.Delete(arq);
        // The trailing form feed and newline are trimmed so the last page break does not add an
        // empty page; a two-page PDF yields two strings.
        return txt.TrimEnd('\f', '\n').Split('\f');
    }

    /// <summary>
    /// Pages are joined with newlines, for checks that don't care which page holds a value.
    /// </summary>
    internal static string Texto(byte[] pdf) => string.Join("\n", Paginas(pdf));
    /// <summary>
    /// For generators that return the path of a written file instead of bytes.
    /// </summary>
    static string Texto(string caminho) => Texto(File.ReadAllBytes(caminho));

    /// <summary>
    /// Asserts that each expected value appears somewhere in the text; the first missing one fails
    /// the test.
    /// </summary>
    static void Contem(string texto, params string[] campos)
    {
        foreach (var c in campos) Assert.Contains(c, texto);
    }

    /// <summary>nfeProc mínimo (NF-e 55 ou NFC-e 65) com <paramref name="itens"/> produtos, como o autorizado pela SEFAZ.</summary>
    static string NfeProc(string mod, int itens = 2)
    {
        // Replaces the two characters at index 20 and 21 of Chave with mod. This way the Id, chNFe
        // and QR code all carry a key that matches the <mod> tag.
        var chave = Chave.Substring(0, 20) + mod + Chave.Substring(22);
        // Every item is 2 × 10.50 = 21.00 with the same ICMS block, so only the code and name
        // differ by item number.
        var dets = string.Concat(Enumerable.Range(1, itens).Select(i =>
            $"<det nItem=\"{i}\"><prod><cProd>P{i:000}</cProd><xProd>PRODUTO TESTE {i:000}</xProd><NCM>73181500</NCM><CFOP>5102</CFOP>" +
            "<uCom>UN</uCom><qCom>2.0000</qCom><vUnCom>10.50</vUnCom><vProd>21.00</vProd></prod>" +
            "<imposto><ICMS><ICMS00><orig>0</orig><CST>00</CST><vBC>21.00</vBC><pICMS>18.00</pICMS><vICMS>3.78</vICMS></ICMS00></ICMS></imposto></det>"));
        // Invariant culture keeps the dot the XML needs. With 2 items the total is 42.00, which
        // the PDFs print as 42,00.
        var total = (21m * itens).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The infNFeSupl block with QR code and consultation URL is added only for model 65.
        // protNFe holds the protocol number the DANFE tests look for.
        return "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\">" +
            $"<ide><cUF>35</cUF><natOp>VENDA DE MERCADORIA</natOp><mod>{mod}</mod><serie>1</serie><nNF>123</nNF>" +
            "<dhEmi>2025-03-10T10:00:00-03:00</dhEmi><tpNF>1</tpNF><tpAmb>2</tpAmb></ide>" +
            "<emit><CNPJ>11222333000181</CNPJ><xNome>EMPRESA TESTE LTDA</xNome><xFant>LOJA TESTE</xFant><enderEmit><xLgr>Rua das Flores</xLgr>" +
            "<nro>10</nro><xBairro>Centro</xBairro><cMun>3550308</cMun><xMun>São Paulo</xMun><UF>SP</UF><CEP>01001000</CEP></enderEmit><IE>111222333444</IE></emit>" +
            "<dest><CPF>52998224725</CPF><xNome>MARIA DESTINATARIA</xNome><enderDest><xLgr>Av. Brasil</xLgr><nro>500</nro><xBairro>Jardim</xBairro>" +
            "<xMun>Campinas</xMun><UF>SP</UF><CEP>13010000</CEP></enderDest></dest>" + dets +
            $"<total><ICMSTot><vBC>{total}</vBC><vICMS>0.00</vICMS><vProd>{total}</vProd><vNF>{total}</vNF></ICMSTot></total>" +
            "<transp><modFrete>9</modFrete></transp><pag><detPag><tPag>01</tPag><vPag>" + total + "</vPag></detPag></pag>" +
            "<infAdic><infCpl>OBSERVACAO DO TESTE</infCpl></infAdic></infNFe>" +
            (mod == "65" ? "<infNFeSupl><qrCode>https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p=" + chave + "|2|2|1|ABC</qrCode>" +
                           "<urlChave>https://www.homologacao.nfce.fazenda.sp.gov.br/consulta</urlChave></infNFeSupl>" : "") +
            "</NFe><protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><chNFe>" + chave + "</chNFe><dhRecbto>2025-03-10T10:00:05-03:00</dhRecbto>" +
            "<nProt>135250000000001</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";
    }

    static Empresa EmpresaTeste()
    {
        // Overwrites the current company and saves it, so generators that read the company from
        // the repository rather than from a parameter also print EMPRESA TESTE LTDA. Several tests
        // call it only for that side effect.
        var e = EmpresaRepositorio.Atual();
        e.RazaoSocial = "EMPRESA TESTE LTDA"; e.Cnpj = "11222333000181"; e.Logradouro = "Rua das Flores"; e.Numero = "10";
        e.Bairro = "Centro"; e.Municipio = "São Paulo"; e.Uf = "SP"; e.InscricaoMunicipal = "12345";
        EmpresaRepositorio.Salvar(e);
        return e;
    }

    static (Venda, List<VendaItem>) VendaTeste(int itens = 2)
    {
        // Each item is 2 × 10.5 = 21, and the sale totals are 21 × itens, which is 42 with the
        // default two items.
        var v = new Venda { Numero = 4321, Tipo = TipoVenda.Orcamento, Data = "2025-03-10", ClienteNome = "JOÃO COMPRADOR",
            VendedorNome = "ANA VENDEDORA", CondicaoPagamento = "PIX", Observacoes = "Entrega na obra", ValorProdutos = 21m * itens, ValorTotal = 21m * itens };
        var l = Enumerable.Range(1, itens).Select(i => new VendaItem { Ordem = i, Codigo = $"P{i:000}", Descricao = $"CIMENTO CP-II {i:000}",
            Unidade = "SC", Quantidade = 2, ValorUnitario = 10.5m, ValorTotal = 21m }).ToList();
        return (v, l);
    }

    [Fact]
    public void DanfeNfe_DoXmlAutorizado()
    {
        // The key is checked by its first twenty digits, printed in groups of four.
        var t = Texto(DanfePdf.DocumentoDeXml(NfeProc("55")).GeneratePdf());
        Contem(t, "EMPRESA TESTE LTDA", "MARIA DESTINATARIA", "PRODUTO TESTE 001", "PRODUTO TESTE 002", "VENDA DE MERCADORIA",
            "135250000000001", "OBSERVACAO DO TESTE", "3525 0311 2223 3300 0181", "42,00");
    }

    [Fact]
    public void DanfeNfceA4_DoXmlAutorizado()
    {
        var t = Texto(DanfeNfceA4Pdf.Documento(NfeProc("65")).GeneratePdf());
        // Two items fit on one page, so the footer reads Página 1 de 1.
        Contem(t, "EMPRESA TESTE LTDA", "PRODUTO TESTE 001", "PRODUTO TESTE 002", "135250000000001", "42,00", "Página 1 de 1");
    }

    [Fact]
    public void Danfse_DaNotaDeServico()
    {
        // A service of 1500 at a 2% rate gives ISS 30 and a net value of 1470. Only the gross
        // value is checked, as 1.500,00.
        var n = new NotaServico { NumeroNfse = "777", ChaveAcesso = "3550308211222333000181000000000077725030000000001", DataEmissao = "2025-03-10",
            Competencia = "2025-03", TomadorNome = "CLIENTE SERVICO SA", TomadorDoc = "11444777000161", ValorServico = 1500,
            Aliquota = 2, ValorIss = 30, ValorLiquido = 1470, CodTribNacional = "010101", Discriminacao = "Manutenção de computadores" };
        var t = Texto(DanfsePdf.Gerar(n, EmpresaTeste()));
        Contem(t, "777", "CLIENTE SERVICO SA", "Manutenção de computadores", "1.500,00", "EMPRESA TESTE LTDA", "HOMOLOGAÇÃO");
    }

    [Fact]
    public void Damdfe_DoXmlDoMdfe()
    {
        const string ch = "35250311222333000181580010000000451000000451";
        // The route in the expected text comes from UFIni, then the UFPer of infPercurso, then
        // UFFim, in that order.
        var xml = "<mdfeProc xmlns=\"http://www.portalfiscal.inf.br/mdfe\"><MDFe><infMDFe Id=\"MDFe" + ch + "\">" +
            "<ide><tpAmb>2</tpAmb><mod>58</mod><serie>1</serie><nMDF>45</nMDF><dhEmi>2025-03-10T08:00:00-03:00</dhEmi><UFIni>SP</UFIni><UFFim>MG</UFFim>" +
            "<infMunCarrega><xMunCarrega>Campinas</xMunCarrega></infMunCarrega><infPercurso><UFPer>RJ</UFPer></infPercurso></ide>" +
            "<emit><CNPJ>11222333000181</CNPJ><IE>111222333444</IE><xNome>TRANSPORTES TESTE LTDA</xNome><enderEmit><xLgr>Rua A</xLgr><nro>1</nro>" +
            "<xBairro>Centro</xBairro><xMun>Campinas</xMun><CEP>13010000</CEP><UF>SP</UF></enderEmit></emit>" +
            "<infModal><rodo><veicTracao><placa>ABC1D23</placa><RENAVAM>123456789</RENAVAM><tara>8000</tara><capKG>20000</capKG>" +
            "<condutor><xNome>CARLOS MOTORISTA</xNome><CPF>52998224725</CPF></condutor></veicTracao></rodo></infModal>" +
            "<infDoc><infMunDescarga><xMunDescarga>Belo Horizonte</xMunDescarga><infNFe><chNFe>" + Chave + "</chNFe></infNFe></infMunDescarga></infDoc>" +
            "<tot><qNFe>1</qNFe><vCarga>42.00</vCarga><cUnid>01</cUnid><qCarga>150.0000</qCarga></tot></infMDFe></MDFe>" +
            "<protMDFe><infProt><nProt>958250000000009</nProt><dhRecbto>2025-03-10T08:00:03-03:00</dhRecbto></infProt></protMDFe></mdfeProc>";
        // DamdfePdf builds from the raw XML string alone, with no company argument.
        var t = Texto(DamdfePdf.Gerar(xml));
        Contem(t, "DAMDFE", "TRANSPORTES TESTE LTDA", "ABC1D23", "CARLOS MOTORISTA", "Campinas", "Belo Horizonte", "958250000000009", "SP › RJ › MG");
    }

    [Fact]
    public void CartaCorrecao_DaNotaEDoEvento()
    {
        // The note carries NfeProc's XML, from which the letter is expected to take the emitter
        // and recipient names. The event holds the protocol and the correction text.
        var nota = new NotaFiscal { Modelo = "55", Serie = 1, Numero = 123, Chave = Chave, Ambiente = 2, XmlAutorizado = NfeProc("55") };
        var ev = new NotaFiscalEvento { Tipo = "CCE", SeqEvento = 2, CStat = 135, Motivo = "Evento registrado", Protocolo = "135250000000077",
            DataHora = "2025-03-11T09:00:00-03:00", Descricao = "Corrige o CFOP do item 1 para 5405" };
        var t = Texto(CartaCorrecaoPdf.Gerar(nota, ev));
        Contem(t, "CARTA DE CORREÇÃO ELETRÔNICA", "Corrige o CFOP do item 1 para 5405", "135250000000077", "EMPRESA TESTE LTDA", "MARIA DESTINATARIA");
    }

    [Fact]
    public void Distribuicao_DoResumoDaSemana()
    {
        EmpresaTeste();
        // Positional summary values with a single expense line, plus one distribution line of 0.1
        // and 60. The test checks the printed period and some amounts, including 1.000,00 and
        // 650,00.
        var r = new VolumeResumo(new List<VolumeItem>(), new List<string>(), 1000m, 400m, 600m, 50m, 5, 120m,
            new List<VolumeDespesa> { new("Aluguel", 100m) }, 100m, 80m, new List<VolumeDespesa>(), 0m);
        var t = Texto(DistribuicaoPdf.Gerar(new DateTime(2025, 3, 3), new DateTime(2025, 3, 9), r,
            new[] { new DistribuicaoPdf.LinhaRateio("Fundo de reserva", "Lucro", 0.1m, 60m) }));
        Contem(t, "Distribuição de Valores", "03/03/2025 a 09/03/2025", "Fundo de reserva", "1.000,00", "650,00", "EMPRESA TESTE LTDA");
    }

    [Fact]
    public void Etiquetas_LivreEFolhaEmGrade()
    {
        // The second label has an empty barcode; both free-layout labels must still show name and
        // price in reais.
        var e = new[] { new EtiquetaPdf.Etiqueta("MARTELO UNHA", "1001", "7891234567895", 39.9m), new EtiquetaPdf.Etiqueta("SERROTE", "1002", "", 59.5m) };
        Contem(Texto(EtiquetaPdf.Gerar(e, 2, true, true)), "MARTELO UNHA", "SERROTE", "7891234567895", "R$ 39,90", "R$ 59,50", "Cód: 1002");
        // A 1 × 1 grid holds one label per sheet. GerarGrade returns a file path, which is read
        // back so the pages can be split.
        var grade = new EtiquetaPdf.GradeEtiqueta(Colunas: 1, Linhas: 1, LarguraMm: 60, AlturaMm: 20, MargemTopoMm: 10, MargemEsqMm: 8, EspHorizMm: 2, EspVertMm: 0);
        var paginas = Paginas(File.ReadAllBytes(EtiquetaPdf.GerarGrade(e, grade, true, true)));
        Assert.Equal(2, paginas.Length); // uma linha por folha → a 2ª etiqueta vai para a 2ª página
        Contem(paginas[0], "MARTELO UNHA", "R$ 39,90");
        Contem(paginas[1], "SERROTE", "R$ 59,50");
    }

    [Fact]
    public void Orcamento_DaVenda()
    {
        var (v, itens) = VendaTeste();
        var t = Texto(OrcamentoPdf.Gerar(v, itens, EmpresaTeste(), 10));
        Contem(t, "EMPRESA TESTE LTDA", "4321", "JOÃO COMPRADOR", "CIMENTO CP-II 001", "CIMENTO CP-II 002", "42,00", "Página 1 de 1");
    }

    [Fact]
    public void VendaDocumento_DaVenda()
    {
        EmpresaTeste();
        var (v, itens) = VendaTeste();
        var t = Texto(VendaDocumentoPdf.Gerar(v, itens));
        Contem(t, "ORÇAMENTO", "4321", "JOÃO COMPRADOR", "ANA VENDEDORA", "CIMENTO CP-II 001", "Entrega na obra", "42,00", "Página 1 de 1");
    }

    [Fact]
    public void Relatorio_ListaEAgrupado()
    {
        EmpresaTeste();
        var cols = new[] { new RelatorioPdf.Col("Produto", 3), new RelatorioPdf.Col("Valor", 1, true) };
        Contem(Texto(RelatorioPdf.Gerar("Vendas do dia", "10/03/2025", cols, new[] { new[] { "TINTA ACRILICA", "89,90" } }, "Total R$ 89,90")),
            "Vendas do dia", "TINTA ACRILICA", "89,90", "Total R$ 89,90", "1 registro(s)");
        var grupos = new[] { new RelatorioPdf.Grupo("Vencido", "R$ 12,00", new[] { new[] { "LEITE", "12,00" } }) };
        Contem(Texto(RelatorioPdf.GerarAgrupado("Perdas por motivo", "Março", cols, grupos, null)), "Perdas por motivo", "Vencido", "LEITE", "R$ 12,00");
    }

    [Fact]
    public void TabelaLonga_VaiParaSegundaPaginaComCabecalhoRepetido()
    {
        EmpresaTeste();
        var cols = new[] { new RelatorioPdf.Col("Produto", 3), new RelatorioPdf.Col("Quantidade", 1, true) };
        // Fifty rows are more than one page holds, so the table must continue on a second page.
        var linhas = Enumerable.Range(1, 50).Select(i => new[] { $"ITEM {i:000}", i.ToString() });
        var paginas = Paginas(File.ReadAllBytes(RelatorioPdf.Gerar("Estoque", "Todos", cols, linhas, null)));
        Assert.Equal(2, paginas.Length);
        // Both pages must repeat the column headers and show their own page footer.
        Contem(paginas[0], "Produto", "Quantidade", "ITEM 001", "Página 1 de 2");
        Contem(paginas[1], "Produto", "Quantidade", "ITEM 050", "Página 2 de 2");
        // The last row must appear only on the second page.
        Assert.DoesNotContain("ITEM 050", paginas[0]);
    }

    /// <summary>
    /// Calls a type's non-public static Documento method through reflection. The args must match
    /// its parameters in order, and a missing method ends in a NullReferenceException.
    /// </summary>
    static IDocument Privado(Type t, params object[] args)
        => (IDocument)t.GetMethod("Documento", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void Holerite_DoColaborador()
    {
        EmpresaTeste();
        var c = new Colaborador { Nome = "PEDRO FUNCIONARIO", Cargo = "Vendedor", Cpf = "52998224725", DataAdmissao = "01/02/2024" };
        // Earnings of 2500 + 300 = 2800 and a deduction of 252 give the net R$ 2.548,00 checked
        // below.
        var prov = new List<HoleriteImpressao.Linha> { new("Salário base", "30 dias", 2500m), new("Comissão", "5%", 300m) };
        var desc = new List<HoleriteImpressao.Linha> { new("INSS", "9%", 252m) };
        var t = Texto(Privado(typeof(HoleriteImpressao), c, "03/2025", prov, desc).GeneratePdf());
        Contem(t, "HOLERITE", "03/2025", "PEDRO FUNCIONARIO", "Comissão", "INSS", "2.800,00", "R$ 2.548,00");
    }

    [Fact]
    public void ReciboClt_DuasVias()
    {
        EmpresaTeste();
        var d = new ReciboCltImpressao.Dados { Colaborador = new Colaborador { Nome = "PEDRO FUNCIONARIO", Cargo = "Vendedor" }, Competencia = "03/2025",
            SalarioBase = 2500m };
        // Salary 2500 minus INSS 225 gives the 2.275,00 expected on the receipt.
        d.Eventos.Add(new ReciboCltImpressao.Evento { Codigo = "001", Descricao = "SALARIO", Referencia = "30", Vencimento = 2500m });
        d.Eventos.Add(new ReciboCltImpressao.Evento { Codigo = "310", Descricao = "INSS", Referencia = "9", Desconto = 225m });
        var t = Texto(Privado(typeof(ReciboCltImpressao), d).GeneratePdf());
        Contem(t, "1ª via", "2ª via", "PEDRO FUNCIONARIO", "SALARIO", "2.275,00", "✂");
        // Splitting on the name and subtracting one counts its occurrences: exactly two, one for
        // each copy.
        Assert.Equal(2, t.Split(new[] { "PEDRO FUNCIONARIO" }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void GenerateImages_UmPngPorPagina()
    {
        // Sixty items push the NFC-e A4 document past one page.
        var doc = DanfeNfceA4Pdf.Documento(NfeProc("65", 60));
        var imagens = doc.GenerateImages(new ImageGenerationSettings { RasterDpi = 160, ImageFormat = ImageFormat.Png }).ToList();
        Assert.True(imagens.Count > 1);
        // The image count must equal the PDF page count of the same document.
        Assert.Equal(Paginas(doc.GeneratePdf()).Length, imagens.Count);
        foreach (var png in imagens)
            using (var bmp = new System.Drawing.Bitmap(new MemoryStream(png)))
            {
                // First four bytes of the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                // An A4 page at 160 dpi is about 1323 × 1871 pixels; the ranges allow for
                // rounding.
                Assert.InRange(bmp.Width, 1315, 1330);
                Assert.InRange(bmp.Height, 1865, 1880);
            }
    }
}

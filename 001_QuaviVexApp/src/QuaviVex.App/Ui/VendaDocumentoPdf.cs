/*
 * Builds a PDF with QuestPDF for a sale-type record, saves it under the data root's Documentos
 * folder and can open it with the shell. Gerar loads the company and, when the record has a
 * positive client id, the client. It then fills the page header, content and footer through
 * private section builders, each of which appends items to a QuestPDF column. The content runs in
 * this order: recipient, then the service-order block (only when Tipo is ORDEM_SERVICO), then the
 * item table, then the totals. The formatting helpers share one pt-BR culture and the color
 * constants, and saving retries under numbered names when the target file cannot be written.
 */
using QuaviVex.App.Infra;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Diagnostics;
using System.Globalization;

namespace QuaviVex.App.Ui;

/// <summary>
/// Gerador de PDF (QuestPDF) para Pedido, Orçamento, Venda e Ordem de Serviço.
/// Cabeçalho com logo e dados da empresa; destinatário; itens (com a miniatura do produto quando
/// cadastrada); totais; e, na O.S., os dados de abertura (técnico, status, objeto, atendimento,
/// previsão, garantia, problema relatado). Salva em Documentos e abre no visualizador.
/// </summary>
public static class VendaDocumentoPdf
{
    /// <summary>
    /// Hex color strings shared by every section for accents, muted labels, borders and header
    /// backgrounds; changing one restyles every place that uses it.
    /// </summary>
    private const string Azul = "#4F46E5", Cinza = "#64748B", Borda = "#E2E8F0", CabBg = "#F1F5F9", Escuro = "#0F172A";

    /// <summary>Gera o PDF e abre.</summary>
    public static void GerarEAbrir(Venda venda, IReadOnlyList<VendaItem> itens)
    {
        // Gerar throws IOException when all 30 file names fail, and the exception propagates from
        // here, so no viewer is launched in that case.
        var path = Gerar(venda, itens);
        // UseShellExecute hands the .pdf path to the operating system so it opens in the
        // associated viewer; any launch failure is swallowed and the saved file stays in place.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    public static string Gerar(Venda venda, IReadOnlyList<VendaItem> itens)
    {
        var emp = EmpresaRepositorio.Atual();
        // A ClienteId of zero or less means no registered client, so Destinatario falls back to
        // the free-text ClienteNome and prints no document, phone or address lines.
        Cliente? cli = venda.ClienteId > 0 ? ClienteRepositorio.Obter(venda.ClienteId) : null;
        // The upper-cased title is used both in the header box and as the base of the file name.
        string titulo = TipoVenda.Singular(venda.Tipo).ToUpperInvariant();

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(26);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1E293B"));

                page.Header().Column(col =>
                {
                    Cabecalho(col, emp, titulo, venda);
                });

                page.Content().PaddingVertical(8).Column(col =>
                {
                    Destinatario(col, cli, venda);
                    // Only service orders get the extra block, and it brings its own spacer so the
                    // gaps between sections stay even.
                    if (venda.Tipo == "ORDEM_SERVICO") { col.Item().Height(8); DadosOS(col, venda); }
                    col.Item().Height(8);
                    Itens(col, itens);
                    col.Item().Height(8);
                    TotaisEObs(col, venda);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Borda);
                    col.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().Text("Documento sem valor fiscal.").FontSize(7.5f).FontColor(Cinza);
                        row.RelativeItem().AlignRight().Text(txt =>
                        {
                            txt.Span("Página ").FontSize(8).FontColor(Cinza);
                            // QuestPDF fills CurrentPageNumber and TotalPages at render time, so
                            // the footer is right on each page when a long item list spans several
                            // pages.
                            txt.CurrentPageNumber().FontSize(8).FontColor(Cinza);
                            txt.Span(" de ").FontSize(8).FontColor(Cinza);
                            txt.TotalPages().FontSize(8).FontColor(Cinza);
                        });
                    });
                });
            });
        });

        // Directory.CreateDirectory does nothing when the folder already exists, so this is safe
        // to call on every generation.
        string dir = Path.Combine(Db.RaizDados, "Documentos");
        Directory.CreateDirectory(dir);
        // Slashes are replaced because they would be read as path separators; for example, a title
        // "A/B" with Numero 15 gives "A-B_15".
        string baseNome = $"{titulo.Replace('/', '-')}_{venda.Numero}";
        for (int i = 0; i < 30; i++)
        {
            // The first attempt uses the plain name and later attempts append " (2)" up to "
            // (30)", e.g. "A-B_15 (2).pdf".
            string name = i == 0 ? baseNome + ".pdf" : $"{baseNome} ({i + 1}).pdf";
            string path = Path.Combine(dir, name);
            try
            {
                // Only IOException moves the loop on to the next name; any other exception type
                // leaves Gerar at once.
                doc.GeneratePdf(path);
                return path;
            }
            catch (IOException)
            {
                // Se o usuário salvar de novo com o arquivo anterior aberto, não quebra a emissão.
            }
        }
        // This line is reached only after all 30 candidate names have thrown IOException.
        throw new IOException("Não foi possível salvar o PDF: o arquivo está aberto em outro programa.");
    }

    /// <summary>
    /// Lays out the company block on the left and a fixed 190-point box on the right with the
    /// title, number, date, optional validity and seller, then draws a rule. Because it sits in
    /// page.Header, it repeats on every page.
    /// </summary>
    private static void Cabecalho(ColumnDescriptor col, Empresa emp, string titulo, Venda venda)
    {
        col.Item().Row(row =>
        {
            // Bloco da empresa: logo + dados.
            var logo = CarregarLogo(emp);
            // The logo slot is added only when logo bytes exist, and the text padding drops to 0
            // so the company text starts at the left edge.
            if (logo != null)
                row.ConstantItem(70).Height(56).AlignMiddle().Image(logo).FitArea();

            row.RelativeItem().PaddingLeft(logo != null ? 10 : 0).Column(c =>
            {
                // A fixed fallback name keeps the header from starting with an empty line when
                // RazaoSocial is blank.
                c.Item().Text(string.IsNullOrWhiteSpace(emp.RazaoSocial) ? "Horizon Gestão" : emp.RazaoSocial)
                    .Bold().FontSize(13).FontColor(Escuro);
                if (!string.IsNullOrWhiteSpace(emp.NomeFantasia))
                    c.Item().Text(emp.NomeFantasia).FontSize(8.5f).FontColor(Cinza);
                // The IE is printed only on the CNPJ line; a blank IE shows a dash.
                if (!string.IsNullOrWhiteSpace(emp.Cnpj))
                    c.Item().Text("CNPJ: " + emp.Cnpj + "    IE: " + Ou(emp.InscricaoEstadual, "—")).FontSize(8).FontColor(Cinza);
                string end = Endereco(emp.Logradouro, emp.Numero, emp.Bairro, emp.Municipio, emp.Uf, emp.Cep);
                if (end.Length > 0) c.Item().Text(end).FontSize(8).FontColor(Cinza);
                if (!string.IsNullOrWhiteSpace(emp.Telefone))
                    c.Item().Text("Fone: " + emp.Telefone).FontSize(8).FontColor(Cinza);
            });

            // Título do documento + número.
            row.ConstantItem(190).Border(0.8f).BorderColor(Borda).Padding(8).Column(c =>
            {
                c.Item().AlignCenter().Text(titulo).Bold().FontSize(13).FontColor(Azul);
                // The number is padded to four digits, so 7 prints as "Nº 0007", while 12345 stays
                // "Nº 12345".
                c.Item().PaddingTop(4).Text($"Nº {venda.Numero:0000}").Bold().FontSize(10);
                // A blank Data prints today's date in dd/MM/yyyy.
                c.Item().Text("Data: " + Ou(venda.Data, DateTime.Now.ToString("dd/MM/yyyy", PtBr))).FontSize(9);
                // Orçamento: impresso com a data-limite de validade, calculada pelo padrão da empresa.
                if (venda.Tipo == "ORCAMENTO")
                {
                    int dias = ConfiguracaoGeralRepositorio.Atual().OrcamentoValidadeDias;
                    // Only the text before the first space of Data is parsed, so a trailing time
                    // is ignored. With 30 days configured, the printed date is the emission date
                    // plus 30 days. The line is omitted when the setting is zero or negative or
                    // when the date is not in dd/MM/yyyy.
                    if (dias > 0 && DateTime.TryParseExact((venda.Data ?? "").Trim().Split(' ')[0], "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var emissao))
                        c.Item().Text($"Válido até: {emissao.AddDays(dias):dd/MM/yyyy}").Bold().FontSize(9).FontColor(Azul);
                }
                if (!string.IsNullOrWhiteSpace(venda.VendedorNome))
                    c.Item().Text("Vendedor: " + venda.VendedorNome).FontSize(9);
            });
        });
        col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Borda);
    }

    private static void Destinatario(ColumnDescriptor col, Cliente? cli, Venda venda)
    {
        // Builds the client box: the name in bold, then an optional line with document, IE and
        // phone, then an optional address line.
        col.Item().PaddingTop(6).Text("CLIENTE").FontSize(8).Bold().FontColor(Cinza);
        col.Item().Border(0.8f).BorderColor(Borda).Padding(8).Column(c =>
        {
            // Prefers the registered client's RazaoSocial and otherwise uses the name stored on
            // the record.
            c.Item().Text(Ou(cli?.RazaoSocial, venda.ClienteNome)).FontSize(10).Bold();
            string doc = FmtDoc(cli?.CpfCnpj);
            var linhas = new List<string>();
            if (doc.Length > 0) linhas.Add("CNPJ/CPF: " + doc);
            // The null-conditional test has already passed here, so cli is non-null when it is
            // dereferenced.
            if (!string.IsNullOrWhiteSpace(cli?.InscricaoEstadual)) linhas.Add("IE: " + cli!.InscricaoEstadual);
            // The mobile number is preferred over the landline; when only one of them is filled,
            // that one is shown.
            if (!string.IsNullOrWhiteSpace(cli?.Telefone) || !string.IsNullOrWhiteSpace(cli?.Celular)) linhas.Add("Fone: " + Ou(cli!.Celular, cli.Telefone ?? ""));
            // Document, IE and phone share one line, separated by four spaces.
            if (linhas.Count > 0) c.Item().Text(string.Join("    ", linhas)).FontSize(8.5f).FontColor(Cinza);
            string end = Endereco(cli?.Logradouro, cli?.Numero, cli?.Bairro, cli?.Municipio, cli?.Uf, cli?.Cep);
            if (end.Length > 0) c.Item().Text(end).FontSize(8.5f).FontColor(Cinza);
        });
    }

    /// <summary>Bloco de dados da Ordem de serviço.</summary>
    private static void DadosOS(ColumnDescriptor col, Venda v)
    {
        // The field takes a fixed width when largura is given and otherwise shares the row's
        // remaining width; the label is semibold and the value follows in the same text block.
        static void Campo(RowDescriptor r, string rotulo, string valor, int? largura = null)
        {
            var slot = largura.HasValue ? r.ConstantItem(largura.Value) : r.RelativeItem();
            slot.Text(t => { t.DefaultTextStyle(x => x.FontSize(9)); t.Span(rotulo).SemiBold(); t.Span(valor); });
        }

        col.Item().Text("ORDEM DE SERVIÇO").FontSize(8).Bold().FontColor(Cinza);
        col.Item().Border(0.8f).BorderColor(Borda).Padding(8).Column(c =>
        {
            c.Item().Row(r =>
            {
                // The technician row is always printed, with dashes for blank values; the CPF is
                // appended in parentheses only when it is present.
                Campo(r, "Técnico: ", Ou(v.OsTecnico, "—") + (string.IsNullOrWhiteSpace(v.OsTecnicoCpf) ? "" : "  (CPF " + v.OsTecnicoCpf + ")"));
                Campo(r, "Status: ", Ou(v.OsStatus, "—"), 170);
            });
            // Each optional row appears when either of its two fields is filled, and the empty one
            // shows a dash so both columns stay aligned.
            if (!string.IsNullOrWhiteSpace(v.OsObjeto) || !string.IsNullOrWhiteSpace(v.OsTipoAtendimento))
                c.Item().Row(r =>
                {
                    Campo(r, "Objeto: ", Ou(v.OsObjeto, "—"));
                    Campo(r, "Atendimento: ", Ou(v.OsTipoAtendimento, "—"), 240);
                });
            if (!string.IsNullOrWhiteSpace(v.OsPrevisaoConclusao) || !string.IsNullOrWhiteSpace(v.OsGarantiaAte))
                c.Item().Row(r =>
                {
                    Campo(r, "Previsão de conclusão: ", Ou(v.OsPrevisaoConclusao, "—"));
                    Campo(r, "Garantia até: ", Ou(v.OsGarantiaAte, "—"), 240);
                });
            if (!string.IsNullOrWhiteSpace(v.OsProblema))
            {
                c.Item().PaddingTop(4).Text("Problema relatado:").SemiBold().FontSize(9);
                c.Item().Text(v.OsProblema).FontSize(9);
            }
        });
    }

    private static void Itens(ColumnDescriptor col, IReadOnlyList<VendaItem> itens)
    {
        // Photos for all items with a positive RefId are fetched in one call instead of one lookup
        // per row; the result is looked up by RefId below.
        var fotos = ProdutoFotoRepositorio.ObterVarias(itens.Where(x => x.RefId > 0).Select(x => x.RefId));
        col.Item().Table(table =>
        {
            table.ColumnsDefinition(cd =>
            {
                // Two fixed columns (index and photo) are followed by six relative columns that
                // split the remaining width 12:44:8:12:16:16, so the description gets 44/108 of
                // it.
                cd.ConstantColumn(24); cd.ConstantColumn(36); cd.RelativeColumn(12); cd.RelativeColumn(44); cd.RelativeColumn(8); cd.RelativeColumn(12); cd.RelativeColumn(16); cd.RelativeColumn(16);
            });
            // QuestPDF repeats the table header on each page when the table breaks across pages.
            table.Header(h =>
            {
                Th(h.Cell(), "#");            // número do item (1, 2, 3…)
                Th(h.Cell(), "");             // foto
                Th(h.Cell(), "Código");
                Th(h.Cell(), "Descrição");
                Th(h.Cell(), "Un");
                Th(h.Cell(), "Qtd", true);
                Th(h.Cell(), "Vlr. Unit.", true);
                Th(h.Cell(), "Total", true);
            });
            int n = 1;
            foreach (var it in itens)
            {
                // n gives both the printed index and the stripe: even rows get a light tint and
                // odd rows stay white.
                string bg = (n % 2 == 0) ? "#FAFBFD" : "#FFFFFF";
                Td(table.Cell(), n.ToString(), bg);
                var cellImg = table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(Borda)
                                .Padding(3);
                // A missing, unknown or zero-length photo still produces an empty cell; skipping
                // the cell would shift every later cell in the eight-column grid.
                if (it.RefId > 0 && fotos.TryGetValue(it.RefId, out var bytes) && bytes.Length > 0)
                    cellImg.Height(28).AlignCenter().AlignMiddle().Image(bytes).FitArea();
                else
                    cellImg.Text("");
                Td(table.Cell(), it.Codigo, bg);
                Td(table.Cell(), it.Descricao, bg);
                Td(table.Cell(), it.Unidade, bg);
                // Até 4 casas decimais, sem zeros à direita. Ex.: "0,3333".
                Td(table.Cell(), it.Quantidade.ToString("0.####", PtBr), bg, true);
                // N2 in pt-BR uses dots for thousands and a comma for decimals, so 1234.5 prints
                // as "1.234,50".
                Td(table.Cell(), it.ValorUnitario.ToString("N2", PtBr), bg, true);
                Td(table.Cell(), it.ValorTotal.ToString("N2", PtBr), bg, true);
                n++;
            }
        });
    }

    private static void TotaisEObs(ColumnDescriptor col, Venda venda)
    {
        // Uses a two-part row: payment terms and notes fill the flexible left side, and a fixed
        // 230-point totals box sits on the right.
        col.Item().Row(row =>
        {
            // Esquerda: condição de pagamento e observações.
            row.RelativeItem().PaddingRight(12).Column(c =>
            {
                if (!string.IsNullOrWhiteSpace(venda.CondicaoPagamento))
                {
                    c.Item().Text("CONDIÇÃO DE PAGAMENTO").Bold().FontSize(8).FontColor(Cinza);
                    c.Item().PaddingBottom(6).Text(venda.CondicaoPagamento).FontSize(9);
                }
                if (!string.IsNullOrWhiteSpace(venda.Observacoes))
                {
                    c.Item().Text("OBSERVAÇÕES").Bold().FontSize(8).FontColor(Cinza);
                    c.Item().Text(venda.Observacoes).FontSize(9);
                }
            });

            // Direita: totais
            row.ConstantItem(230).Border(0.8f).BorderColor(Borda).Padding(8).Column(c =>
            {
                // Produtos is always listed, while discount, freight and other charges appear only
                // when positive.
                Linha(c, "Produtos", venda.ValorProdutos);
                // The discount is negated so it prints with a minus sign; a discount of 10 shows
                // as "R$ -10,00".
                if (venda.DescontoValor > 0) Linha(c, "Desconto", -venda.DescontoValor);
                if (venda.Frete > 0) Linha(c, "Frete", venda.Frete);
                if (venda.Outros > 0) Linha(c, "Outros", venda.Outros);
                c.Item().PaddingTop(4).LineHorizontal(0.8f).LineColor(Borda);
                c.Item().PaddingTop(4).Row(r =>
                {
                    r.RelativeItem().Text("TOTAL").FontSize(12).Bold().FontColor(Escuro);
                    // ValorTotal is printed as stored on the record and is not recomputed from the
                    // lines above.
                    r.RelativeItem().AlignRight().Text("R$ " + venda.ValorTotal.ToString("N2", PtBr)).FontSize(12).Bold().FontColor(Azul);
                });
            });
        });
    }

    /// <summary>
    /// Prints a label on the left and a right-aligned "R$" amount in pt-BR format on the right.
    /// </summary>
    private static void Linha(ColumnDescriptor c, string rotulo, decimal valor)
    {
        c.Item().Row(r =>
        {
            r.RelativeItem().Text(rotulo).FontSize(9).FontColor(Cinza);
            r.RelativeItem().AlignRight().Text("R$ " + valor.ToString("N2", PtBr)).FontSize(9);
        });
    }

    private static byte[]? CarregarLogo(Empresa emp)
        => ImagemUtil.LogoBytesDocumento(emp);

    /// <summary>
    /// Returns alt for null, empty or whitespace-only input and otherwise returns the trimmed text.
    /// </summary>
    private static string Ou(string? s, string alt) => string.IsNullOrWhiteSpace(s) ? alt : s.Trim();

    /// <summary>
    /// Joins street and number with ", ", city and state with "/", and the parts with " — ". For
    /// example, "Rua A", "10", "Centro", "Cidade", "SP", "12.345-678" gives "Rua A, 10 — Centro —
    /// Cidade/SP — CEP 12345-678". A CEP without exactly eight digits is dropped, and if every part
    /// is blank the result is empty, which callers skip.
    /// </summary>
    private static string Endereco(string? logr, string? num, string? bairro, string? mun, string? uf, string? cep)
    {
        var parts = new List<string>();
        string rua = string.Join(", ", new[] { logr, num }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (rua.Length > 0) parts.Add(rua);
        if (!string.IsNullOrWhiteSpace(bairro)) parts.Add(bairro!);
        string cid = string.Join("/", new[] { mun, uf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (cid.Length > 0) parts.Add(cid);
        string c8 = new string((cep ?? "").Where(char.IsDigit).ToArray());
        if (c8.Length == 8) parts.Add($"CEP {c8.Substring(0, 5)}-{c8[5..]}");
        return string.Join(" — ", parts);
    }

    /// <summary>
    /// A single pt-BR culture is reused for every number and date format and for date parsing in
    /// this class.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Formats a header cell; dir right-aligns the numeric columns so they line up with their
    /// values.
    /// </summary>
    private static void Th(IContainer cell, string t, bool dir = false)
    {
        var te = cell.Background(CabBg).PaddingVertical(5).PaddingHorizontal(5)
                     .Text(t).Bold().FontSize(8.5f).FontColor(Cinza);
        if (dir) te.AlignRight();
    }

    /// <summary>
    /// Formats a body cell with the row's stripe color and a bottom border; dir right-aligns
    /// numbers.
    /// </summary>
    private static void Td(IContainer cell, string t, string bg, bool dir = false)
    {
        var te = cell.Background(bg).BorderBottom(0.5f).BorderColor(Borda)
                     .PaddingVertical(4).PaddingHorizontal(5).Text(t).FontSize(8.5f);
        if (dir) te.AlignRight();
    }

    /// <summary>CPF/CNPJ formatado.</summary>
    private static string FmtDoc(string? doc) => Formatadores.CpfCnpj(doc);
}

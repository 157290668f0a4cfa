/*
 * Renders a rental invoice ("Fatura") for the issuing company as a single A4 PDF with QuestPDF.
 * Gerar returns the PDF as bytes and Salvar writes it to a path, and both rebuild the document
 * through Montar. Montar registers the QuestPDF community license on its first call, then stacks
 * the section builders into the page. The content area holds the header, obra bar, operation
 * nature, recipient, amount-in-words and the items table. The footer holds the total, an optional
 * transporter block, additional data, the receipt and a closing line. The sections share the
 * colour constants and the Celula, CabTab and LinTab helpers, so their bordered cells line up into
 * one grid.
 */
using System;
using System.IO;
using System.Linq;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.Core.Locacao;

/// <summary>
/// Fatura / Romaneio de Locação em PDF, no layout da operação. É um documento
/// de CONTROLE interno — <b>não é Nota Fiscal Eletrônica</b> e não tem valor fiscal.
/// </summary>
public static class FaturaPdf
{
    /// <summary>
    /// Starts false and is set by Montar after it assigns Settings.License, so that assignment runs
    /// only on the first document built in the process.
    /// </summary>
    private static bool _licenca;

    private static readonly string Cinza = Colors.Grey.Darken2;   // rótulos dos campos
    private static readonly string CinzaBox = Colors.Grey.Lighten3; // VALOR POR EXTENSO
    private static readonly string Azul = "#D9E1F2";              // cabeçalhos / BAIRRO / nome do destinatário
    private static readonly string AzulForte = "#B8CCE4";         // caixa "TOTAL"
    /// <summary>
    /// Used for the outer border of each section block, while the cells inside use 0.5, so section
    /// edges stand out from the inner grid.
    /// </summary>
    private const float Traco = 0.8f; // espessura das bordas principais

    /// <summary>
    /// Builds the document afresh and returns the whole PDF in memory; nothing is cached between
    /// calls.
    /// </summary>
    public static byte[] Gerar(Fatura f, Empresa emitente)
    {
        var doc = Montar(f, emitente);
        return doc.GeneratePdf();
    }

    /// <summary>
    /// Same document as Gerar, but QuestPDF writes it straight to the given file path.
    /// </summary>
    public static void Salvar(Fatura f, Empresa emitente, string caminho)
    {
        var doc = Montar(f, emitente);
        doc.GeneratePdf(caminho);
    }

    /// <summary>
    /// Prefers the trade name and falls back to RazaoSocial when NomeFantasia is null, empty or
    /// whitespace. It is used for the logo fallback and the "Emitido por" footer.
    /// </summary>
    private static string NomeExibicao(Empresa e) =>
        !string.IsNullOrWhiteSpace(e.NomeFantasia) ? e.NomeFantasia : e.RazaoSocial;

    /// <summary>
    /// Only non-blank parts are joined, so missing fields leave no stray separators: "Rua A", "10",
    /// "", "Centro" gives "Rua A, 10, Centro", and all blank gives "".
    /// </summary>
    private static string EnderecoLinha(Empresa e) =>
        string.Join(", ", new[] { e.Logradouro, e.Numero, e.Complemento, e.Bairro }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Municipio "Campinas" with Uf "SP" gives "Campinas/SP"; with a blank Uf only the municipality
    /// is returned.
    /// </summary>
    private static string CidadeUf(Empresa e) =>
        !string.IsNullOrWhiteSpace(e.Uf) ? $"{e.Municipio}/{e.Uf}" : e.Municipio;

    /// <summary>
    /// The embedded base64 LogoImagem takes precedence over LogoPath, and the path is read only
    /// when the file exists. Any exception, such as malformed base64 or an IO error, is swallowed
    /// and yields null, which makes the header print the company name instead.
    /// </summary>
    private static byte[]? Logo(Empresa e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(e.LogoImagem))
                return Convert.FromBase64String(e.LogoImagem);
            if (!string.IsNullOrWhiteSpace(e.LogoPath) && File.Exists(e.LogoPath))
                return File.ReadAllBytes(e.LogoPath);
        }
        catch
        { /* sem logo -> só o nome */ }
        return null;
    }

    private static IDocument Montar(Fatura f, Empresa e)
    {
        // Runs before Document.Create so the license is in place before any document is generated.
        if (!_licenca) { Settings.License = LicenseType.Community; _licenca = true; }

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(16);
                page.DefaultTextStyle(t => t.FontSize(7).FontColor(Colors.Black).FontFamily("Segoe UI", "Arial"));

                // Sections are stacked top to bottom in this order. The items table is wrapped in
                // Extend so it takes all height left between the upper blocks and the footer.
                page.Content().Column(col =>
                {
                    col.Item().Element(x => Cabecalho(x, f, e));
                    col.Item().Element(x => BarraObra(x, f));
                    col.Item().Element(x => Natureza(x, f));
                    col.Item().Element(x => TituloSecao(x, "DESTINATÁRIO / REMETENTE"));
                    col.Item().Element(x => Destinatario(x, f));
                    col.Item().Element(x => TituloSecao(x, "FATURA"));
                    col.Item().Element(x => ValorExtenso(x, f));
                    col.Item().Element(x => TituloSecao(x, "DADOS DO EQUIPAMENTO LOCADO"));
                    col.Item().Extend().Element(x => TabelaItens(x, f));
                });

                // The footer sits at the bottom of the page. Its height is taken from the content
                // area, which is why the items table is the part that shrinks or stretches.
                page.Footer().Column(col =>
                {
                    col.Item().Element(x => TotalRodape(x, f));
                    // The transporter title and block are both skipped when MostrarTransporte is
                    // false, and the following sections move up.
                    if (f.MostrarTransporte)
                    {
                        col.Item().Element(x => TituloSecao(x, "TRANSPORTADOR / VOLUMES TRANSPORTADOS"));
                        col.Item().Element(x => Transportador(x, f));
                    }
                    col.Item().Element(x => TituloSecao(x, "DADOS ADICIONAIS"));
                    col.Item().Element(x => DadosAdicionais(x, f, e));
                    col.Item().PaddingTop(4).Element(x => Recibo(x, f, e));
                    col.Item().PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().AlignLeft().Text("Documento de controle — sem valor fiscal.").FontSize(5.5f).FontColor(Cinza);
                        // The same display name as the logo fallback, so trade name first and
                        // RazaoSocial otherwise.
                        r.RelativeItem().AlignRight().Text($"Emitido por {NomeExibicao(e)}").FontSize(5.5f).FontColor(Cinza);
                    });
                });
            });
        });
    }

    // ----- Cabeçalho: EMITENTE | dados | Nº + folha -----
    private static void Cabecalho(IContainer c, Fatura f, Empresa e)
    {
        // Three header blocks with weights 2.3 : 5 : 2.5 (sum 9.8), giving roughly 23%, 51% and
        // 26% of the width.
        c.Border(Traco).Row(r =>
        {
            // Bloco do emitente (logo + nome) — coluna esquerda
            r.RelativeItem(2.3f).Border(0.5f).Padding(4).Column(col =>
            {
                col.Item().AlignCenter().Text("EMITENTE").FontSize(5).FontColor(Cinza);
                // The fixed height of 46 keeps the header the same size whether an image or the
                // red name text is shown. FitArea scales the image to fit that box.
                col.Item().PaddingTop(3).Height(46).AlignMiddle().AlignCenter().Element(logo =>
                {
                    var bytes = Logo(e);
                    if (bytes is not null)
                        logo.MaxHeight(46).Image(bytes).FitArea();
                    else
                        logo.Text(NomeExibicao(e)).Bold().FontSize(11).FontColor("#B91C1C");
                });
            });

            // Bloco central (razão social + endereço + CNPJ)
            r.RelativeItem(5f).Border(0.5f).Padding(6).Column(col =>
            {
                col.Item().AlignCenter().Text(e.RazaoSocial).FontSize(11).Bold();
                col.Item().PaddingTop(4).Text("Endereço: " + EnderecoLinha(e));
                col.Item().Text("Cidade: " + CidadeUf(e) + "    CEP: " + Formatadores.Cep(e.Cep));
                col.Item().Text("CNPJ: " + Formatadores.CpfCnpj(e.Cnpj));
                // Blank contacts become "" and are then filtered out, so only filled ones are
                // joined with four spaces. The whole line is omitted when none is filled.
                var contatos = new[]
                {
                    string.IsNullOrWhiteSpace(e.Telefone) ? "" : "Fone: " + e.Telefone,
                    string.IsNullOrWhiteSpace(e.InscricaoEstadual) ? "" : "IE: " + e.InscricaoEstadual,
                    string.IsNullOrWhiteSpace(e.Email) ? "" : e.Email,
                }.Where(s => s.Length > 0);
                var linha = string.Join("    ", contatos);
                if (linha.Length > 0) col.Item().Text(linha);
            });

            // Bloco direito (FATURA + Nº + folha)
            r.RelativeItem(2.5f).Border(0.5f).Column(col =>
            {
                col.Item().Border(0.5f).PaddingVertical(6).PaddingHorizontal(4).AlignCenter().Column(cc =>
                {
                    cc.Item().AlignCenter().Text("FATURA DE LOCAÇÃO").FontSize(11).Bold();
                    cc.Item().AlignCenter().Text("Documento de controle — não fiscal").FontSize(5.5f).FontColor(Cinza);
                });
                col.Item().Row(rr =>
                {
                    rr.RelativeItem().Border(0.5f).PaddingVertical(4).AlignCenter().Column(cc =>
                    {
                        cc.Item().AlignCenter().Text("Nº").FontSize(6).FontColor(Cinza);
                        cc.Item().AlignCenter().Text(f.Numero).FontSize(14).Bold();
                    });
                    rr.ConstantItem(54).Border(0.5f).PaddingVertical(4).AlignCenter().Column(cc =>
                    {
                        cc.Item().AlignCenter().Text("FOLHA").FontSize(6).FontColor(Cinza);
                        // The sheet number is fixed text; it is not computed from the actual page
                        // count.
                        cc.Item().AlignCenter().Text("1 / 1").FontSize(9);
                    });
                });
            });
        });
    }

    // ----- Barra centralizada "OBRA: X" -----
    private static void BarraObra(IContainer c, Fatura f)
    {
        c.Border(Traco).Background(Azul).PaddingVertical(3)
            .AlignCenter().Text("OBRA: " + f.Obra).Bold().FontSize(9);
    }

    // ----- Natureza da Operação -----
    private static void Natureza(IContainer c, Fatura f)
    {
        // A single labelled cell spanning the full width, with the value at font size 8.
        Celula(c.Border(Traco), "NATUREZA DA OPERAÇÃO", f.NaturezaOperacao, 8);
    }

    // ----- Bloco do Destinatário -----
    private static void Destinatario(IContainer c, Fatura f)
    {
        // Three rows of labelled cells. Because Celula adds no outer padding, the cell borders
        // touch and form a form-like grid inside the Traco border.
        c.Border(Traco).Column(col =>
        {
            col.Item().Row(r =>
            {
                // Only the recipient name is bold and slightly larger, at 8.5.
                Celula(r.RelativeItem(5f), "NOME / RAZÃO SOCIAL", f.DestNome, 8.5f, negrito: true);
                Celula(r.RelativeItem(2f), "CNPJ / CPF", Formatadores.CpfCnpj(f.DestCpfCnpj));
                Celula(r.RelativeItem(2f), "DATA DA EMISSÃO", f.DataEmissaoBr, centralizado: true);
            });
            col.Item().Row(r =>
            {
                Celula(r.RelativeItem(5f), "ENDEREÇO", f.DestEndereco);
                Celula(r.RelativeItem(2f), "BAIRRO / DISTRITO", f.DestBairro);
                Celula(r.RelativeItem(1.4f), "CEP", Formatadores.Cep(f.DestCep));
                Celula(r.RelativeItem(1.6f), "DATA SAÍDA/ENTRADA", Formatadores.DataBr(f.DataSaida), centralizado: true);
            });
            col.Item().Row(r =>
            {
                Celula(r.RelativeItem(3f), "MUNICÍPIO", f.DestMunicipio);
                Celula(r.RelativeItem(2.5f), "FONE / FAX", f.DestTelefone);
                Celula(r.RelativeItem(0.8f), "UF", f.DestUf, centralizado: true);
                Celula(r.RelativeItem(2f), "INSC. ESTADUAL", f.DestInscricaoEstadual);
                Celula(r.RelativeItem(1.6f), "HORA DA SAÍDA", f.HoraSaida, centralizado: true);
            });
        });
    }

    // ----- VALOR POR EXTENSO + VENCIMENTO -----
    private static void ValorExtenso(IContainer c, Fatura f)
    {
        c.Border(Traco).Row(r =>
        {
            // A fixed 70pt grey label box; the amount in words takes whatever width is left.
            r.ConstantItem(70).Border(0.5f).Background(CinzaBox).PaddingVertical(4).PaddingHorizontal(3)
                .AlignMiddle().Text("VALOR POR\nEXTENSO").Bold().FontSize(6.5f).FontColor(Cinza);
            r.RelativeItem().Border(0.5f).PaddingVertical(6).PaddingHorizontal(6)
                .AlignMiddle().Text(f.ValorPorExtenso).Bold().FontSize(9.5f);
            // The 150pt due-date box is added only when TemVencimento is true; otherwise the
            // amount-in-words box widens to fill the row.
            if (f.TemVencimento)
            {
                r.ConstantItem(150).Border(0.5f).Background(Azul).PaddingVertical(4).PaddingHorizontal(6)
                    .AlignMiddle().Column(col =>
                    {
                        col.Item().Text("VENCIMENTO").FontSize(6).FontColor(Cinza);
                        col.Item().Text(f.VencimentoBr).Bold().FontSize(11);
                    });
            }
        });
    }

    // ----- Tabela de itens (cresce e "estica" entre o bloco do destinatário
    //       acima e o rodapé) -----
    private static void TabelaItens(IContainer c, Fatura f)
    {
        c.Border(Traco).Column(col =>
        {
            col.Item().Background(Azul).Row(r =>
            {
                // Column weights 6 : 1 : 1.2 : 1.8 : 1.8 are repeated in the item rows and the
                // filler row, so the vertical lines stay aligned down the table.
                CabTab(r.RelativeItem(6f), "D E S C R I Ç Ã O", esquerda: true);
                CabTab(r.RelativeItem(1f), "UNID.");
                CabTab(r.RelativeItem(1.2f), "QUANT.");
                CabTab(r.RelativeItem(1.8f), "VALOR UNITÁRIO");
                CabTab(r.RelativeItem(1.8f), "VALOR TOTAL");
            });
            // Adds one row per item in list order. An empty Itens list leaves just the header and
            // the filler row.
            foreach (var it in f.Itens)
            {
                col.Item().Row(r =>
                {
                    LinTab(r.RelativeItem(6f), it.Descricao, esquerda: true);
                    LinTab(r.RelativeItem(1f), it.Unidade, centralizado: true);
                    LinTab(r.RelativeItem(1.2f), Formatadores.Quantidade(it.Quantidade), direita: true);
                    LinTab(r.RelativeItem(1.8f), Formatadores.Moeda(it.ValorUnitario), direita: true);
                    LinTab(r.RelativeItem(1.8f), Formatadores.Moeda(it.ValorTotal), direita: true);
                });
            }
            // The Extend filler row draws empty bordered cells from the last item down to the
            // footer, so the column lines continue to the bottom of the page.
            col.Item().Extend().Row(r =>
            {
                r.RelativeItem(6f).Border(0.5f);
                r.RelativeItem(1f).Border(0.5f);
                r.RelativeItem(1.2f).Border(0.5f);
                r.RelativeItem(1.8f).Border(0.5f);
                r.RelativeItem(1.8f).Border(0.5f);
            });
        });
    }

    private static void CabTab(IContainer c, string t, bool esquerda = false)
    {
        var box = c.Border(0.5f).PaddingVertical(3).PaddingHorizontal(3);
        // Header text is centred unless esquerda is set, which applies only to the description
        // column.
        var txt = (esquerda ? box.AlignLeft() : box.AlignCenter()).Text(t);
        txt.FontSize(7).Bold();
    }

    private static void LinTab(IContainer c, string t, bool esquerda = false, bool centralizado = false, bool direita = false)
    {
        var box = c.Border(0.5f).PaddingVertical(3).PaddingHorizontal(4);
        // direita takes precedence over centralizado. With neither flag the box is used as is and
        // the text keeps its default left alignment.
        var txt = (direita ? box.AlignRight() : centralizado ? box.AlignCenter() : (IContainer)box).Text(t);
        txt.FontSize(8);
    }

    // ----- Rodapé: legenda + TOTAL -----
    private static void TotalRodape(IContainer c, Fatura f)
    {
        c.Border(Traco).Row(r =>
        {
            // The legal text takes 5 of 8.3 weight units; the TOTAL label and the amount share the
            // rest.
            r.RelativeItem(5f).Border(0.5f).Padding(5).AlignMiddle()
                .Text(f.TextoLegal).FontSize(6.5f).Italic();
            r.RelativeItem(1.3f).Border(0.5f).Background(AzulForte).PaddingVertical(8).AlignCenter()
                .AlignMiddle().Text("TOTAL").Bold().FontSize(13);
            r.RelativeItem(2f).Border(0.5f).PaddingHorizontal(6)
                .AlignMiddle().AlignRight().Text(Formatadores.MoedaRs(f.ValorTotal))
                .Bold().FontSize(13);
        });
    }

    // ----- Bloco do Transportador + volumes -----
    private static void Transportador(IContainer c, Fatura f)
    {
        // Compared case-insensitively with "DESTINATÁRIO". Any other value, including the same
        // word without the accent, prints "1 - EMITENTE".
        var frete = f.FretePorConta.Equals("DESTINATÁRIO", System.StringComparison.OrdinalIgnoreCase)
            ? "2 - DESTINATÁRIO" : "1 - EMITENTE";
        c.Border(Traco).Column(col =>
        {
            col.Item().Row(r =>
            {
                // minAltura 24 is set on the first cell of each transporter row to give that row a
                // minimum height.
                Celula(r.RelativeItem(4f), "NOME / RAZÃO SOCIAL", f.TranspNome, 8, minAltura: 24);
                Celula(r.RelativeItem(2f), "FRETE POR CONTA", frete, 7.5f);
                Celula(r.RelativeItem(2f), "PLACA DO VEÍCULO", f.TranspPlaca);
                Celula(r.RelativeItem(0.8f), "UF", f.TranspUf, 8, centralizado: true);
                Celula(r.RelativeItem(2f), "CNPJ / CPF", Formatadores.CpfCnpj(f.TranspCnpj));
            });
            col.Item().Row(r =>
            {
                // Fields with no source in Fatura are passed "" so their labelled boxes still
                // appear, blank, in the grid.
                Celula(r.RelativeItem(5f), "ENDEREÇO", "", minAltura: 24);
                Celula(r.RelativeItem(2f), "MUNICÍPIO", f.TranspMunicipio);
                Celula(r.RelativeItem(0.8f), "UF", "");
                Celula(r.RelativeItem(2f), "INSCRIÇÃO ESTADUAL", "");
            });
            col.Item().Row(r =>
            {
                Celula(r.RelativeItem(1.5f), "QUANTIDADE", f.VolQuantidade, minAltura: 24);
                Celula(r.RelativeItem(2f), "ESPÉCIE", f.VolEspecie);
                Celula(r.RelativeItem(2f), "MARCA", "");
                Celula(r.RelativeItem(2f), "NÚMERO", "");
                Celula(r.RelativeItem(1.5f), "PESO BRUTO", f.VolPesoBruto);
                Celula(r.RelativeItem(1.5f), "PESO LÍQUIDO", "");
            });
        });
    }

    // ----- Dados adicionais + Nº de controle -----
    private static void DadosAdicionais(IContainer c, Fatura f, Empresa e)
    {
        c.Border(Traco).Row(r =>
        {
            // MinHeight 62 keeps the box from collapsing when nothing is filled. The measurement
            // summary, payment line and free text are each shown only when non-blank, in that
            // order.
            r.RelativeItem(5f).Border(0.5f).MinHeight(62).Padding(5).Column(col =>
            {
                col.Item().Text("INFORMAÇÕES COMPLEMENTARES").FontSize(5).FontColor(Cinza);
                if (!string.IsNullOrWhiteSpace(f.ResumoMedicao))
                    col.Item().PaddingTop(3).Text(f.ResumoMedicao).Bold().FontSize(8.5f).FontColor("#1E3A5F");
                // An empty string from MontarPagamento means the company has neither a PIX key nor
                // bank details, so no payment line is drawn.
                var pagto = MontarPagamento(e);
                if (pagto.Length > 0)
                    col.Item().PaddingTop(3).Text(pagto).Bold().FontSize(8).FontColor("#0F5132");
                if (!string.IsNullOrWhiteSpace(f.InformacoesComplementares))
                    col.Item().PaddingTop(3).Text(f.InformacoesComplementares).FontSize(8);
            });
            r.RelativeItem(2f).Border(0.5f).Background(Azul).Padding(5).Column(col =>
            {
                col.Item().AlignCenter().Text("Nº DE CONTROLE").FontSize(6).FontColor(Cinza);
                // Repeats the invoice number from the header in the control box beside the notes.
                col.Item().PaddingTop(12).AlignCenter().Text(f.Numero).FontSize(14).Bold();
            });
        });
    }

    // ----- Recibo -----
    private static void Recibo(IContainer c, Fatura f, Empresa e)
    {
        c.Border(Traco).Column(col =>
        {
            // The receipt sentence combines the legal company name, the invoice number and the
            // total formatted the same way as the TOTAL box.
            col.Item().Background(CinzaBox).PaddingVertical(3).PaddingHorizontal(5)
                .Text($"RECEBEMOS DE {e.RazaoSocial} A FATURA DE LOCAÇÃO Nº {f.Numero} " +
                      $"NO VALOR DE {Formatadores.MoedaRs(f.ValorTotal)}.").FontSize(7).Bold();
            col.Item().Row(r =>
            {
                // Empty cells with minAltura 36 leave room for a handwritten receipt date and
                // signature, in a 1 : 3 width ratio.
                Celula(r.RelativeItem(1.0f), "DATA DO RECEBIMENTO", "", 8, minAltura: 36);
                Celula(r.RelativeItem(3f), "IDENTIFICAÇÃO E ASSINATURA DO RECEBEDOR", "", 8, minAltura: 36);
            });
        });
    }

    /// <summary>
    /// Blank fields are skipped. PIX "abc" plus bank details "Banco X" gives "Pagamento — PIX: abc
    /// |   Banco X", and neither gives "".
    /// </summary>
    private static string MontarPagamento(Empresa e)
    {
        var partes = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(e.ChavePix)) partes.Add("PIX: " + e.ChavePix);
        if (!string.IsNullOrWhiteSpace(e.DadosBancarios)) partes.Add(e.DadosBancarios);
        return partes.Count == 0 ? "" : "Pagamento — " + string.Join("   |   ", partes);
    }

    // ----- Títulos de seção (faixa azul) -----
    private static void TituloSecao(IContainer c, string titulo) =>
        c.Border(Traco).Background(Azul).PaddingVertical(1.8f).PaddingHorizontal(5)
            .Text(titulo).FontSize(6.5f).Bold().FontColor(Cinza);

    // ----- Célula com rótulo (zero padding externo para as bordas encostarem) -----
    private static void Celula(IContainer c, string rotulo, string valor,
        float fonte = 8, bool centralizado = false, bool negrito = false, float minAltura = 0)
    {
        // The border is applied first, then the optional minimum height, then the inner padding,
        // so the border sits on the container edge and neighbouring cells share their edges.
        var box = c.Border(0.5f);
        if (minAltura > 0) box = box.MinHeight(minAltura);
        box = box.PaddingVertical(1.8f).PaddingHorizontal(3);
        box.Column(col =>
        {
            col.Item().Text(rotulo).FontSize(5).FontColor(Cinza);
            // The 5pt grey label always stays left-aligned; centralizado and negrito affect only
            // the value text.
            var t = (centralizado ? col.Item().AlignCenter() : col.Item()).Text(valor);
            t.FontSize(fonte);
            if (negrito) t.Bold();
        });
    }
}

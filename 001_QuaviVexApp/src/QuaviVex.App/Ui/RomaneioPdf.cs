/*
 * Builds a delivery manifest from a list of sales in one of two outputs that the user picks in
 * AbrirComEscolha: an A4 PDF composed with QuestPDF and opened through the shell, or plain text
 * lines printed on the receipt roll via a PrintDocument with preview. Both outputs share Endereco
 * for the address and the pt-BR currency format. Gerar saves the PDF in the Documentos folder
 * under the data root and retries with numbered names when the file cannot be written.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuaviVex.App.Ui;

/// <summary>
/// Romaneio de entregas (a rota do entregador): uma linha por venda com cliente, telefone, endereço,
/// entregador, previsão, valor a cobrar e espaço para a assinatura de quem recebe. Em folha A4 (PDF)
/// ou na bobina do cupom.
/// </summary>
public static class RomaneioPdf
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Hex colours in the form QuestPDF takes: muted text, thin rules and the header cell
    /// background.
    /// </summary>
    private const string Cinza = "#64748B", Borda = "#E2E8F0", CabBg = "#F1F5F9";

    /// <summary>Pergunta o formato (A4 ou bobina) e gera/imprime.</summary>
    public static void AbrirComEscolha(IWin32Window dono, List<Venda> vendas)
    {
        using var dlg = new EscolhaFormatoDialog();
        // Cancelling the format dialog produces nothing.
        if (dlg.ShowDialog(dono) != DialogResult.OK) return;
        if (dlg.Escolha == EscolhaFormatoDialog.Formato.Termico) { ImprimirBobina(vendas); return; }
        var path = Gerar(vendas);
        // A failure to launch a PDF viewer is ignored; the file is already on disk.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The delivery summary, followed by the delivery description in parentheses only when one is
    /// set.
    /// </summary>
    private static string Endereco(Venda v) => v.EntregaResumo()
        + (string.IsNullOrWhiteSpace(v.EntregaDescricao) ? "" : " (" + v.EntregaDescricao + ")");

    /// <summary>Gera o PDF do romaneio em Documentos e devolve o caminho.</summary>
    public static string Gerar(IReadOnlyList<Venda> vendas)
    {
        // Company data for the header; a blank company name falls back to a fixed label.
        var emp = EmpresaRepositorio.Atual();
        var doc = Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(22);
            page.DefaultTextStyle(x => x.FontSize(8.5f).FontColor("#1E293B"));
            page.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Text(string.IsNullOrWhiteSpace(emp.RazaoSocial) ? "Horizon Gestão" : emp.RazaoSocial).Bold().FontSize(12);
                    row.RelativeItem().AlignRight().Text("ROMANEIO DE ENTREGAS").Bold().FontSize(13).FontColor("#4F46E5");
                });
                col.Item().Text($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm}  ·  {vendas.Count} entrega(s)").FontSize(8).FontColor(Cinza);
                col.Item().PaddingTop(4).LineHorizontal(1).LineColor(Borda);
            });
            page.Content().PaddingVertical(8).Column(col =>
            {
                col.Item().Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        // Eight columns, matching the eight header labels: fixed widths for row
                        // number, sale number, forecast and amount, relative shares for the rest.
                        c.ConstantColumn(20); c.ConstantColumn(40); c.RelativeColumn(22); c.RelativeColumn(34);
                        c.RelativeColumn(14); c.ConstantColumn(56); c.ConstantColumn(60); c.RelativeColumn(18);
                    });
                    t.Header(h =>
                    {
                        foreach (var s in new[] { "#", "Venda", "Cliente / telefone", "Endereço", "Entregador", "Previsão", "Cobrar", "Recebido por" })
                            h.Cell().Background(CabBg).BorderBottom(0.8f).BorderColor(Borda).Padding(3).Text(s).Bold().FontSize(8);
                    });
                    // Row numbers count from 1 in list order and are independent of the sale
                    // numbers.
                    int n = 1;
                    foreach (var v in vendas)
                    {
                        // Each Td call fills the next table cell, so the eight calls per sale must
                        // stay in the header's order.
                        void Td(string s) => t.Cell().BorderBottom(0.5f).BorderColor(Borda).Padding(3).Text(s);
                        Td(n++.ToString()); Td(v.Numero.ToString());
                        // The phone goes on a second line of the client cell only when it is
                        // present.
                        Td(v.ClienteNome + (string.IsNullOrWhiteSpace(v.EntregaTelefone) ? "" : "\n" + v.EntregaTelefone));
                        Td(Endereco(v)); Td(v.EntregadorNome); Td(v.DataEntregaPrevista);
                        // Two blank lines above the underline leave room for the recipient's
                        // signature.
                        Td("R$ " + v.ValorTotal.ToString("N2", PtBr)); Td("\n\n_______________");
                    }
                });
                // Both totals are sums over the same list: ValorTotal for the amount to collect
                // and TaxaEntrega for the delivery fees.
                col.Item().PaddingTop(8).AlignRight().Text($"Total a cobrar: R$ {vendas.Sum(v => v.ValorTotal).ToString("N2", PtBr)}   ·   Taxas de entrega: R$ {vendas.Sum(v => v.TaxaEntrega).ToString("N2", PtBr)}").Bold();
            });
            page.Footer().AlignRight().Text(txt =>
            {
                txt.Span("Página ").FontSize(8).FontColor(Cinza);
                txt.CurrentPageNumber().FontSize(8).FontColor(Cinza);
                txt.Span(" de ").FontSize(8).FontColor(Cinza);
                txt.TotalPages().FontSize(8).FontColor(Cinza);
            });
        }));

        // CreateDirectory does nothing when the folder already exists.
        string dir = Path.Combine(Db.RaizDados, "Documentos");
        Directory.CreateDirectory(dir);
        // Up to 30 attempts: the first name carries only the minute timestamp and later ones add
        // (2), (3) and so on, so a PDF still open in a viewer is skipped rather than overwritten.
        for (int i = 0; i < 30; i++)
        {
            string path = Path.Combine(dir, $"ROMANEIO_{DateTime.Now:yyyyMMdd_HHmm}" + (i == 0 ? "" : $" ({i + 1})") + ".pdf");
            try { doc.GeneratePdf(path); return path; }
            catch (IOException) { /* arquivo anterior aberto: tenta outro nome */ }
        }
        // Reached only after all 30 names failed with an IOException; any other exception escapes
        // on the first attempt.
        throw new IOException("Não foi possível salvar o PDF: o arquivo está aberto em outro programa.");
    }

    /// <summary>Romaneio na bobina do cupom (mesma impressora da NFC-e), com pré-visualização.</summary>
    private static void ImprimirBobina(IReadOnlyList<Venda> vendas)
    {
        var cfg = ConfiguracaoFiscalRepositorio.AtualParaImpressao();
        // Printable width in hundredths of an inch: 48 mm for a 58 mm roll, 72 mm for any other
        // width. Example: 72 / 25.4 * 100 = 283.46, rounded to 283; 48 mm gives 189.
        int largura = (int)Math.Round((cfg.CupomLarguraMm == 58 ? 48 : 72) / 25.4 * 100);
        // Title, emission time and a blank line, then for each sale a dashed separator and its
        // details.
        var linhas = new List<string> { "ROMANEIO DE ENTREGAS", DateTime.Now.ToString("dd/MM/yyyy HH:mm"), "" };
        foreach (var v in vendas)
            linhas.AddRange(new[] { new string('-', 40), $"Venda {v.Numero}  R$ {v.ValorTotal.ToString("N2", PtBr)}", v.ClienteNome,
                v.EntregaTelefone, Endereco(v), "Entregador: " + v.EntregadorNome, "Previsão: " + v.DataEntregaPrevista, "", "Recebido: ______________" });
        using var fonte = new Font("Consolas", 8f);
        using var doc = new PrintDocument { DocumentName = "Romaneio" };
        // With no receipt printer configured, the PrintDocument keeps the default printer.
        if (!string.IsNullOrWhiteSpace(cfg.CupomImpressora)) doc.PrinterSettings.PrinterName = cfg.CupomImpressora;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Shared by the measuring pass and the printing pass so both arrive at the same height:
        // each line is measured wrapped at the width minus 16 and drawn only when medir is false.
        float Desenhar(Graphics g, bool medir)
        {
            float y = 10;
            // Null entries in the list are skipped, neither measured nor printed.
            foreach (var l in linhas.Where(l => l != null))
            {
                var tam = g.MeasureString(l, fonte, largura - 16);
                if (!medir) g.DrawString(l, fonte, Brushes.Black, new RectangleF(8, y, largura - 16, tam.Height));
                y += tam.Height;
            }
            return y;
        }
        // The page height is the measured content plus 20, so the single page is just as tall as
        // the manifest.
        int altura = (int)Math.Ceiling(Desenhar(doc.PrinterSettings.GraficosDeMedida(), true)) + 20;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina", largura, altura);
        // The handler draws every line on one page and never sets HasMorePages, so the whole
        // manifest prints as a single page.
        doc.PrintPage += (_, e) => Desenhar(e.Graphics!, false);
        PreviewImpressao.Mostrar(doc, "Romaneio de entregas");
    }
}

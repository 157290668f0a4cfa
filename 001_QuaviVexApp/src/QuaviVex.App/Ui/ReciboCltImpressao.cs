/*
 * Builds a two-copy payslip as a QuestPDF document and shows it in a modal viewer dialog. Mostrar
 * passes the result of Documento to DanfeViewerDialog. Documento reads the current company once
 * and lays out an A4 page. On that page it calls Via twice with the same Dados, with a dashed cut
 * line between, and the only difference is the copy label. Via draws each copy as a bordered
 * column: company header, employee details, an event table padded to eight rows, totals beside a
 * signature area, and a strip of calculation bases. All amounts are formatted with the pt-BR
 * culture.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Impressão do Recibo de Pagamento (CLT): 2 vias (Empresa + Funcionário) em uma
/// página A4, cada uma com cabeçalho da empresa, dados do funcionário, tabela de eventos
/// e assinatura.</summary>
public static class ReciboCltImpressao
{
    /// <summary>
    /// Cached pt-BR culture so that N2 formatting uses comma decimals and dot grouping whatever the
    /// machine culture is, e.g. 1234.5m becomes "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Hex colors: Preto for text and borders, Cinza for labels, Linha for the cut and signature
    /// lines, FundoCab for header and net-value backgrounds.
    /// </summary>
    private const string Preto = "#111827", Cinza = "#64748B", Linha = "#9CA3AF", FundoCab = "#F1F5F9";

    /// <summary>Evento do recibo: Vencimento (coluna 4) ou Desconto (coluna 5).</summary>
    public sealed class Evento
    {
        /// <summary>
        /// Default to empty strings, and the table prints them as given, with Referencia
        /// right-aligned.
        /// </summary>
        public string Codigo = "", Descricao = "", Referencia = "";
        /// <summary>
        /// A zero in either field prints as an empty cell rather than "0,00", so an event usually
        /// fills just one of the two columns.
        /// </summary>
        public decimal Vencimento, Desconto;
    }

    /// <summary>Dados do recibo do colaborador.</summary>
    public sealed class Dados
    {
        public Colaborador Colaborador = new();
        public string Competencia = "";
        public List<Evento> Eventos = new();
        /// <summary>
        /// Totals are recomputed from Eventos on every read, so they follow later edits to the
        /// list. Example: vencimentos 3000 and 200 and a desconto of 330 give 3200, 330 and a
        /// Liquido of 2870.
        /// </summary>
        public decimal TotalVencimentos => Eventos.Sum(e => e.Vencimento);
        public decimal TotalDescontos => Eventos.Sum(e => e.Desconto);
        public decimal Liquido => TotalVencimentos - TotalDescontos;
        /// <summary>
        /// Plain values that appear only in the bottom bases strip and are not derived from Eventos
        /// here. FaixaIrrfPct is printed with a "%" suffix.
        /// </summary>
        public decimal SalarioBase, BaseInss, BaseFgts, Fgts, BaseIrrf, FaixaIrrfPct;
    }

    /// <summary>
    /// Blocks until the dialog closes, and the using block disposes the dialog afterwards.
    /// </summary>
    public static void Mostrar(IWin32Window owner, Dados d)
    {
        using (var dlg = new DanfeViewerDialog(Documento(d), "", "Recibo de Pagamento (CLT)", "Recibo", "Recibo"))
            dlg.ShowDialog(owner);
    }

    private static IDocument Documento(Dados d)
    {
        // Read once and shared by both copies, so the two copies always show the same company
        // data.
        var emp = EmpresaRepositorio.Atual();
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(22); page.DefaultTextStyle(x => x.FontSize(8).FontColor(Preto).FontFamily("Consolas"));
                page.Content().Column(col =>
                {
                    col.Item().Element(e => Via(e, d, emp, "1ª via — Empresa"));
                    // Cut line made of 80 repeats of "- ", drawn between the company copy and the
                    // employee copy.
                    col.Item().PaddingVertical(8).Text("✂  " + string.Concat(Enumerable.Repeat("- ", 80))).FontSize(8).FontColor(Linha);
                    col.Item().Element(e => Via(e, d, emp, "2ª via — Funcionário"));
                });
            });
        });
    }

    private static void Via(IContainer container, Dados d, Empresa emp, string rotuloVia)
    {
        var c = d.Colaborador;
        container.Border(1).BorderColor(Preto).Column(col =>
        {
            // Cabeçalho da empresa
            col.Item().Padding(6).Row(r =>
            {
                r.RelativeItem(2).Column(e =>
                {
                    // Falls back to a fixed name when RazaoSocial is blank. When Cnpj is blank,
                    // its line is left out entirely instead of being shown with a placeholder.
                    e.Item().Text(string.IsNullOrWhiteSpace(emp.RazaoSocial) ? "Horizon Gestão" : emp.RazaoSocial).FontSize(9).Bold();
                    if (!string.IsNullOrWhiteSpace(emp.Cnpj)) e.Item().Text("CNPJ: " + emp.Cnpj);
                });
                r.RelativeItem(1).AlignRight().Column(e =>
                {
                    e.Item().AlignRight().Text("Folha Mensal").Bold();
                    e.Item().AlignRight().Text(d.Competencia);
                    e.Item().AlignRight().Text(rotuloVia).FontSize(7).FontColor(Cinza);
                });
            });
            col.Item().LineHorizontal(0.8f).LineColor(Preto);

            // Dados do funcionário em 3 colunas
            col.Item().Padding(6).Row(r =>
            {
                // Relative weights 4:3:3 split the row into 40%, 30% and 30% of the width.
                r.RelativeItem(4).Column(e =>
                {
                    e.Item().Text(t => { t.Span("Nome: ").FontColor(Cinza); t.Span(c.Nome).Bold(); });
                    // Blank optional fields print an em dash placeholder so the label is never
                    // left dangling.
                    e.Item().Text(t => { t.Span("Função: ").FontColor(Cinza); t.Span(string.IsNullOrWhiteSpace(c.Cargo) ? "—" : c.Cargo); });
                });
                r.RelativeItem(3).Column(e =>
                {
                    e.Item().Text("CBO: " + (string.IsNullOrWhiteSpace(c.Cbo) ? "—" : c.Cbo));
                    // The CPF goes through Formatadores.CpfCnpj only when it is present, so the
                    // formatter never receives a blank value.
                    e.Item().Text("CPF: " + (string.IsNullOrWhiteSpace(c.Cpf) ? "—" : Formatadores.CpfCnpj(c.Cpf)));
                });
                r.RelativeItem(3).AlignRight().Column(e =>
                {
                    e.Item().AlignRight().Text("Admissão: " + (string.IsNullOrWhiteSpace(c.DataAdmissao) ? "—" : c.DataAdmissao));
                    e.Item().AlignRight().Text("Dependentes: " + c.Dependentes);
                });
            });
            col.Item().LineHorizontal(0.8f).LineColor(Preto);

            // Tabela de eventos
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    // Five columns: a fixed code width, a flexible description, a fixed reference
                    // width and two equal 90pt amount columns.
                    cd.ConstantColumn(44); cd.RelativeColumn(); cd.ConstantColumn(72); cd.ConstantColumn(90); cd.ConstantColumn(90);
                });
                // QuestPDF fills table cells left to right, row by row, so every helper call must
                // stay in column order or values shift into the wrong columns.
                static void Cab(TableDescriptor tb, string txt, bool right = false)
                {
                    var cell = tb.Cell().Background(FundoCab).BorderBottom(0.8f).BorderColor(Preto).PaddingVertical(3).PaddingHorizontal(5);
                    (right ? cell.AlignRight() : cell).Text(txt).FontSize(7.5f).Bold();
                }
                Cab(t, "Cód."); Cab(t, "Descrição"); Cab(t, "Referência", true);
                Cab(t, "Vencimentos", true); Cab(t, "Descontos", true);

                static void Cel(TableDescriptor tb, string texto, bool right = false)
                {
                    var cell = tb.Cell().BorderBottom(0.3f).BorderColor("#E5E7EB").PaddingVertical(2).PaddingHorizontal(5);
                    (right ? cell.AlignRight() : cell.AlignLeft()).Text(texto ?? "").FontSize(8);
                }
                // Each event adds exactly five cells, one per column, which keeps every later row
                // aligned to the grid.
                foreach (var e in d.Eventos)
                {
                    Cel(t, e.Codigo); Cel(t, e.Descricao); Cel(t, e.Referencia, true);
                    Cel(t, e.Vencimento != 0 ? e.Vencimento.ToString("N2", PtBr) : "", true);
                    Cel(t, e.Desconto != 0 ? e.Desconto.ToString("N2", PtBr) : "", true);
                }
                // Pads the table to at least eight rows so both copies keep a similar height. For
                // example, 3 events add 5 blank rows, and 10 events add none.
                int vazios = Math.Max(0, 8 - d.Eventos.Count);
                for (int i = 0; i < vazios; i++) { Cel(t, ""); Cel(t, ""); Cel(t, ""); Cel(t, ""); Cel(t, ""); }
            });
            col.Item().LineHorizontal(0.8f).LineColor(Preto);

            // Rodapé: totais e declaração + assinatura
            col.Item().Padding(6).Row(r =>
            {
                r.RelativeItem(1).Column(e =>
                {
                    e.Item().Text("Declaro ter recebido a importância líquida discriminada neste recibo.").FontSize(7).FontColor(Cinza);
                    e.Item().PaddingTop(18).LineHorizontal(0.6f).LineColor(Linha);
                    e.Item().Text("Assinatura do Funcionário       Data: ___/___/______").FontSize(7).FontColor(Cinza);
                });
                // A fixed 16pt gap separates the signature block from the totals box.
                r.ConstantItem(16);
                // The totals box is fixed at 260pt wide, and the declaration column takes whatever
                // width is left.
                r.ConstantItem(260).Column(e =>
                {
                    static void TotalLinha(ColumnDescriptor c, string rot, decimal val)
                    {
                        c.Item().Row(x => { x.RelativeItem().Text(rot).FontSize(7.5f).FontColor(Cinza); x.ConstantItem(96).AlignRight().Text("R$ " + val.ToString("N2", PtBr)).Bold(); });
                    }
                    TotalLinha(e, "Total de Vencimentos", d.TotalVencimentos);
                    TotalLinha(e, "Total de Descontos", d.TotalDescontos);
                    e.Item().PaddingTop(2).Background(FundoCab).Border(0.8f).BorderColor(Preto).Padding(4).Row(x =>
                    {
                        x.RelativeItem().Text("VALOR LÍQUIDO →").FontSize(9).Bold();
                        x.ConstantItem(96).AlignRight().Text("R$ " + d.Liquido.ToString("N2", PtBr)).FontSize(11).Bold();
                    });
                });
            });

            // Bases: Salário / INSS / FGTS / IRRF / Faixa
            col.Item().LineHorizontal(0.8f).LineColor(Preto);
            col.Item().Padding(5).Row(r =>
            {
                // Each call adds one equal-width item, so the six calls below give six equal
                // columns. When suf is set, it is appended after the formatted number, e.g. 27.5
                // with "%" gives "27,50%".
                static void Hf(RowDescriptor row, string rot, decimal val, string? suf = null)
                    => row.RelativeItem().Column(e =>
                    {
                        e.Item().AlignCenter().Text(rot).FontSize(6.5f).FontColor(Cinza);
                        e.Item().AlignCenter().Text(suf == null ? val.ToString("N2", PtBr) : val.ToString("N2", PtBr) + suf).FontSize(8).Bold();
                    });
                Hf(r, "Salário Base", d.SalarioBase);
                Hf(r, "Sal. Contr. INSS", d.BaseInss);
                Hf(r, "Base Cálc. FGTS", d.BaseFgts);
                Hf(r, "F.G.T.S do Mês", d.Fgts);
                Hf(r, "Base Cálc. IRRF", d.BaseIrrf);
                Hf(r, "Faixa IRRF", d.FaixaIrrfPct, "%");
            });
        });
    }
}

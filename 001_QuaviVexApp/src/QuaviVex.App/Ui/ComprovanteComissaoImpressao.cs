/*
 * Builds a printable summary of salesperson commissions for a date range and shows it in a print
 * preview, in either an A4 layout or a narrow roll layout. Perguntar asks for the format, loads
 * the company record, builds one PrintDocument and hands it to the preview. Each builder keeps a
 * row index and a header flag inside its PrintPage handler, so rows continue across pages.
 * BeginPrint resets both, so a print after the preview starts again from the first row. The header
 * is drawn only on the first page, and the total and footer only on the last.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Impressão/prévia do panorama de comissões do período, com escolha A4/80mm.</summary>
public static class ComprovanteComissaoImpressao
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static void Perguntar(IWin32Window? owner, DateTime de, DateTime ate, IReadOnlyList<ComissaoApuracao> itens)
    {
        // A null result means the user cancelled, so nothing is built.
        var fmt = FichaFormatoDialog.Escolher(owner); // reaproveita o seletor A4/80mm
        if (fmt is null) return;
        Empresa emp = SafeEmpresa();
        // Any value other than "A4" selects the roll layout.
        PrintDocument doc = fmt == "A4" ? MontarA4(de, ate, itens, emp) : Montar80(de, ate, itens, emp);
        // Errors from the preview are swallowed, so with no printer available the call simply
        // returns.
        try { PreviewImpressao.Mostrar(doc, "Comissões"); }
        catch { /* sem impressora/preview indisponível */ }
    }

    /// <summary>
    /// A failing repository read yields a blank Empresa, so the printout still gets a name through
    /// NomeEmp's fallback.
    /// </summary>
    private static Empresa SafeEmpresa() { try { return EmpresaRepositorio.Atual(); } catch { return new Empresa(); } }
    /// <summary>
    /// Prefers the trade name, then the legal name, then a fixed default when both are blank or
    /// whitespace.
    /// </summary>
    private static string NomeEmp(Empresa e) => string.IsNullOrWhiteSpace(e.NomeFantasia) ? (string.IsNullOrWhiteSpace(e.RazaoSocial) ? "Horizon Gestão" : e.RazaoSocial) : e.NomeFantasia;

    // ==================== A4 ====================
    private static PrintDocument MontarA4(DateTime de, DateTime ate, IReadOnlyList<ComissaoApuracao> itens, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = "Comissões" };
        // PaperSize dimensions are in hundredths of an inch; if setting the size fails, the
        // printer default stays.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }
        // This state is shared by every PrintPage call of this document because it lives in the
        // closure, not in a single page.
        int idx = 0; bool topo = false;
        // Without this reset, a print after the preview would resume past the last row and print
        // only the total.
        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var mb = e.MarginBounds;
            float x = mb.Left, y = mb.Top, w = mb.Width;

            using var sub = new SolidBrush(Color.FromArgb(107, 114, 128));
            using var pen = new Pen(Color.FromArgb(210, 214, 222));
            using var hTitulo = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            using var hSub = new Font("Segoe UI", 8.5f);
            using var hProtocolo = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            using var hMeta = new Font("Segoe UI", 8f);
            using var hMetaBold = new Font("Segoe UI Semibold", 10f);
            // The header block is drawn only on the first page; later pages start straight with
            // rows at the top margin.
            if (!topo)
            {
                var logo = CarregarLogo(emp); float tx = x;
                // The text shifts right by 66 units only when a logo exists, and the image is
                // disposed right after drawing.
                if (logo is not null) { g.DrawImage(logo, x, y, 54, 54); tx = x + 66; logo.Dispose(); }
                g.DrawString(NomeEmp(emp), hTitulo, Brushes.Black, tx, y);
                float yy = y + 20;
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) { g.DrawString("CNPJ: " + emp.Cnpj, hSub, sub, tx, yy); yy += 13; }
                // This moves below the logo area or below the text, whichever is lower. With a
                // CNPJ line, yy ends at y+33, so y+60 wins.
                y = Math.Max(y + 60, yy + 6);

                var faixa = new RectangleF(x, y, w, 30);
                using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(faixa, Color.FromArgb(79, 70, 229), Color.FromArgb(67, 56, 202), 0f)) g.FillRectangle(lb, faixa);
                g.DrawString("COMISSÕES DE VENDEDORES", hProtocolo, Brushes.White, x + 10, y + 6);
                y += 40;

                g.DrawString($"Período: {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}", hMetaBold, Brushes.Black, x, y); y += 24;
                using (var cab = new SolidBrush(Color.FromArgb(238, 240, 248))) g.FillRectangle(cab, x, y, w, 20);
                g.DrawString("Vendedor", hMeta, Brushes.Black, x + 6, y + 4);
                // Column headers are right-aligned to the same right edges as the row values, so
                // the numbers line up under them.
                DireitaAte(g, "Vendas", hMeta, x + w - 320, y + 4);
                DireitaAte(g, "Base", hMeta, x + w - 210, y + 4);
                DireitaAte(g, "%", hMeta, x + w - 120, y + 4);
                DireitaAte(g, "Comissão", hMeta, x + w - 6, y + 4);
                y += 22;
                topo = true;
            }

            while (idx < itens.Count)
            {
                // Stops with 60 units left above the bottom margin and asks for another page. idx
                // stays on the undrawn row, so the next call resumes there.
                if (y > mb.Bottom - 60) { e.HasMorePages = true; return; }
                var it = itens[idx];
                g.DrawString(Truncar(it.VendedorNome, 46), hMeta, Brushes.Black, x + 6, y);
                DireitaAte(g, it.QtdVendas.ToString(), hMeta, x + w - 320, y);
                DireitaAte(g, it.Base.ToString("N2", PtBr), hMeta, x + w - 210, y);
                DireitaAte(g, it.Percentual.ToString("N2", PtBr), hMeta, x + w - 120, y);
                DireitaAte(g, it.Valor.ToString("N2", PtBr), hMeta, x + w - 6, y);
                y += 16;
                idx++;
            }

            // This is reached only when all rows fit, so the total goes on this same page under
            // the last row.
            e.HasMorePages = false;
            y += 4; g.DrawLine(pen, x, y, x + w, y); y += 10;
            using var totLabel = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            g.DrawString("TOTAL DE COMISSÕES", hMetaBold, Brushes.Black, x + 6, y);
            // The sum covers every item, not only those on this page; an empty list prints 0,00.
            DireitaAte(g, "R$ " + itens.Sum(i => i.Valor).ToString("N2", PtBr), totLabel, x + w - 6, y);
            using var rodape = new Font("Segoe UI", 7.5f);
            // The footer is anchored to the bottom margin, independent of where the rows ended.
            g.DrawString($"Horizon Gestão · emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", rodape, sub, x, mb.Bottom - 14);
        };
        return doc;
    }

    /// <summary>
    /// Right-aligns by measuring the string and starting it that far to the left of the given edge.
    /// </summary>
    private static void DireitaAte(Graphics g, string s, Font f, float right, float y)
    {
        var sz = g.MeasureString(s, f);
        g.DrawString(s, f, Brushes.Black, right - sz.Width, y);
    }

    // ==================== Bobina 80mm ====================
    private static PrintDocument Montar80(DateTime de, DateTime ate, IReadOnlyList<ComissaoApuracao> itens, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = "Comissões" };
        // Sets a narrow roll page with small margins; if the printer rejects the size, its
        // defaults remain.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina80", 315, 1600); doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8); } catch { }
        int idx = 0; bool topo = false;
        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var mb = e.MarginBounds;
            float x = mb.Left, y = mb.Top, w = mb.Width, right = x + w;

            using var fNome = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            using var fTitulo = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            using var fMeta = new Font("Segoe UI", 8f);
            using var fMono = new Font("Consolas", 8f);
            using var trac = new Pen(Color.Gray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };

            if (!topo)
            {
                Center(g, NomeEmp(emp), fNome, x, w, ref y);
                y += 2;
                Center(g, "COMISSÕES", fTitulo, x, w, ref y);
                Center(g, $"{de:dd/MM/yyyy} a {ate:dd/MM/yyyy}", fMeta, x, w, ref y);
                Trac(g, trac, x, right, ref y);
                topo = true;
            }
            while (idx < itens.Count)
            {
                // Uses the same 60-unit page-break check as the A4 layout; each item takes two
                // lines, the name and then its counts and value.
                if (y > e.MarginBounds.Bottom - 60) { e.HasMorePages = true; return; }
                var it = itens[idx];
                LeftFrag(g, Truncar(it.VendedorNome, 34), fMeta, x, ref y);
                // Shows the sales count with a "v" suffix and the percentage to one decimal,
                // unlike the two decimals of the A4 layout.
                LeftRight(g, $"  {it.QtdVendas}v · {it.Percentual.ToString("N1", PtBr)}%", "R$ " + it.Valor.ToString("N2", PtBr), fMono, x, right, ref y);
                idx++;
            }
            e.HasMorePages = false;
            Trac(g, trac, x, right, ref y);
            LeftRight(g, "TOTAL", "R$ " + itens.Sum(i => i.Valor).ToString("N2", PtBr), fTitulo, x, right, ref y);
            Trac(g, trac, x, right, ref y);
            Center(g, $"emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", fMeta, x, w, ref y);
        };
        return doc;
    }

    private static Image? CarregarLogo(Empresa emp) => QuaviVex.App.Infra.ImagemUtil.LogoBitmap(emp) ?? UiTheme.LogoMarca();
    /// <summary>
    /// Cuts the text to max characters and appends an ellipsis, so a 50-character name with max 46
    /// becomes 46 characters plus "…". A null value becomes an empty string.
    /// </summary>
    private static string Truncar(string? s, int max) => (!string.IsNullOrEmpty(s) && s!.Length > max) ? s[..max] + "…" : (s ?? "");

    // ===== helpers de linha (80mm) =====
    private static void Center(Graphics g, string s, Font f, float x, float w, ref float y) { var sz = g.MeasureString(s, f); g.DrawString(s, f, Brushes.Black, x + (w - sz.Width) / 2f, y); y += sz.Height + 1f; }
    /// <summary>
    /// Advances y by the measured text height so the next line stacks below; the other roll helpers
    /// follow the same ref-y pattern.
    /// </summary>
    private static void LeftFrag(Graphics g, string s, Font f, float x, ref float y) { g.DrawString(s, f, Brushes.Black, x, y); y += g.MeasureString(s, f).Height; }
    /// <summary>
    /// Draws the label on the left and the value right-aligned at the right edge; y advances by the
    /// value's height only.
    /// </summary>
    private static void LeftRight(Graphics g, string r, string v, Font f, float x, float right, ref float y) { g.DrawString(r, f, Brushes.Black, x, y); var sz = g.MeasureString(v, f); g.DrawString(v, f, Brushes.Black, right - sz.Width, y); y += sz.Height; }
    /// <summary>
    /// Draws the dashed rule 2 units below y and reserves 8 units for it.
    /// </summary>
    private static void Trac(Graphics g, Pen p, float x, float right, ref float y) { g.DrawLine(p, x, y + 2, right, y + 2); y += 8; }
}

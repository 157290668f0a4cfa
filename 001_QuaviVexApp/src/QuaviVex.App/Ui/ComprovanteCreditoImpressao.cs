/*
 * Builds a printable credit receipt for a product return and shows it in a print preview, in
 * either an A4 layout or an 80mm receipt-roll layout. MostrarComEscolha asks for the format, loads
 * the company record with a blank fallback, and builds a PrintDocument with MontarA4 or Montar80.
 * Each builder keeps an item index and a header-printed flag that its PrintPage handler shares
 * across pages; BeginPrint resets both so every new rendering starts again at the first item. The
 * header prints once, items fill pages until a bottom reserve is reached, and the credit total,
 * note and signature follow the last item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using QuaviVex.App.Infra;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Impressão do comprovante/crédito de devolução (A4 e cupom 80mm), com logo e empresa.</summary>
public static class ComprovanteCreditoImpressao
{
    public static void MostrarComEscolha(IWin32Window owner, Devolucao d, IReadOnlyList<DevolucaoItem> itens)
    {
        // A null result means the dialog was cancelled, so nothing is built; only the exact string
        // "A4" selects the A4 layout, and any other value gets the 80mm layout.
        var fmt = FichaFormatoDialog.Escolher(owner);
        if (fmt == null) return;

        var emp = SafeEmpresa();
        var doc = fmt == "A4" ? MontarA4(d, itens, emp) : Montar80(d, itens, emp);
        // Exceptions thrown while showing the preview are swallowed, so the caller gets no error
        // if previewing fails.
        try { PreviewImpressao.Mostrar(doc, "Comprovante de Crédito"); } catch { }
    }

    private static Empresa SafeEmpresa()
    {
        // Any exception from the repository yields an empty Empresa, which makes the header fall
        // back to the default name and skip the CNPJ and phone lines.
        try { return EmpresaRepositorio.Atual(); } catch { return new Empresa(); }
    }
    /// <summary>
    /// The trade name is preferred, then the legal name, then a fixed product name; with a blank
    /// trade name and a legal name "X", the header shows "X".
    /// </summary>
    private static string NomeEmp(Empresa e) =>
        string.IsNullOrWhiteSpace(e.NomeFantasia) ? (string.IsNullOrWhiteSpace(e.RazaoSocial) ? "Horizon Gestão" : e.RazaoSocial) : e.NomeFantasia;

    private static PrintDocument MontarA4(Devolucao d, IReadOnlyList<DevolucaoItem> itens, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = "Comprovante de Crédito" };
        // Sizes are in hundredths of an inch, so 827 x 1169 is about 210 x 297 mm; if the printer
        // rejects it, the default paper is kept.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }

        int idx = 0;
        bool topo = false;

        // idx and topo live outside the handler so that successive PrintPage calls resume where
        // the previous page stopped.
        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var b = e.MarginBounds;
            float x0 = b.Left;
            float y = b.Top;
            float w = b.Width;
            using var cinza = new SolidBrush(Color.FromArgb(107, 114, 128));
            using var trac = new Pen(Color.FromArgb(210, 214, 222));

            using var fEmp = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            using var fPad = new Font("Segoe UI", 8.5f);
            using var fTitulo = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            using var fLbl = new Font("Segoe UI", 8f);
            using var fVal = new Font("Segoe UI Semibold", 10f);

            // Draws the label with its value 13 units below at the current y, without advancing y;
            // the caller adds 34 after the row of fields.
            void campo(string r, string v, float cx, float cw)
            {
                g.DrawString(r, fLbl, cinza, cx, y);
                g.DrawString(v, fVal, Brushes.Black, cx, y + 13);
            }

            // Only the first page gets the company header, title band, fields and column headings;
            // later pages start their items at the top margin.
            if (!topo)
            {
                // Cabeçalho da empresa com logo
                var logo = CarregarLogo(emp);
                // The text column moves 66 units right when a 54x54 logo is drawn, and the logo is
                // disposed straight after drawing it.
                float tx = x0;
                if (logo != null)
                {
                    g.DrawImage(logo, x0, y, 54, 54);
                    tx = x0 + 66;
                    logo.Dispose();
                }
                g.DrawString(NomeEmp(emp), fEmp, Brushes.Black, tx, y);
                float linha = y + 20;
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) { g.DrawString("CNPJ: " + emp.Cnpj, fPad, cinza, tx, linha); linha += 13; }
                if (!string.IsNullOrWhiteSpace(emp.Telefone)) { g.DrawString("Tel: " + emp.Telefone, fPad, cinza, tx, linha); linha += 13; }
                // The header takes at least 60 units. For example, with y=100 and both CNPJ and
                // phone present, linha ends at 146, giving max(160, 152) = 160.
                y = Math.Max(y + 60, linha + 6);

                // Faixa do documento (verde — indica crédito/devolução)
                var faixa = new RectangleF(x0, y, w, 30);
                using (var lgb = new System.Drawing.Drawing2D.LinearGradientBrush(faixa, Color.FromArgb(5, 150, 105), Color.FromArgb(4, 120, 87), 0f))
                    g.FillRectangle(lgb, faixa);
                g.DrawString("COMPROVANTE DE CRÉDITO", fTitulo, Brushes.White, x0 + 10, y + 6);
                g.DrawString($"nº {d.Id}", fVal, Brushes.White, x0 + w - 80, y + 7);
                y += 42;

                campo("CLIENTE", d.ClienteNome, x0, w * 0.6f);
                campo("DATA", d.Data, x0 + w * 0.6f, w * 0.2f);
                campo("VENDA ORIGEM", d.VendaNumero > 0 ? $"nº {d.VendaNumero}" : "—", x0 + w * 0.8f, w * 0.2f);
                y += 34;
                if (!string.IsNullOrWhiteSpace(d.Motivo))
                {
                    g.DrawString("Motivo: " + d.Motivo, fPad, cinza, x0, y);
                    y += 18;
                }

                y += 4;
                g.DrawString("Itens devolvidos", fVal, Brushes.Black, x0, y);
                y += 20;
                using (var faixaCor = new SolidBrush(Color.FromArgb(238, 240, 248)))
                    g.FillRectangle(faixaCor, x0, y, w, 20);
                g.DrawString("Descrição", fLbl, Brushes.Black, x0 + 6, y + 4);
                // Column headings are right-aligned to the same right edges (200, 110 and 6 units
                // from the margin edge) that the item values use below.
                DireitaAte(g, "Qtd", fLbl, x0 + w - 200, y + 4);
                DireitaAte(g, "Unit", fLbl, x0 + w - 110, y + 4);
                DireitaAte(g, "Total", fLbl, x0 + w - 6, y + 4);
                y += 22;
                topo = true;
            }

            while (idx < itens.Count)
            {
                // Stops once y passes 160 units above the bottom margin, keeping room for the
                // credit box and signature; idx is not advanced, so the next page starts with this
                // item.
                if (y > b.Bottom - 160) { e.HasMorePages = true; return; }
                var it = itens[idx];
                g.DrawString(Truncar(it.Descricao, 52), fLbl, Brushes.Black, x0 + 6, y);
                DireitaAte(g, it.Quantidade.ToString("N2", PtBr), fLbl, x0 + w - 200, y);
                DireitaAte(g, it.ValorUnitario.ToString("N2", PtBr), fLbl, x0 + w - 110, y);
                DireitaAte(g, it.ValorTotal.ToString("N2", PtBr), fLbl, x0 + w - 6, y);
                y += 17;
                idx++;
            }
            // Reached only after every item is drawn, so the total block appears on the last page
            // only; with no items, it follows the header on a single page.
            e.HasMorePages = false;

            y += 6;
            g.DrawLine(trac, x0, y, x0 + w, y);
            y += 14;

            // Crédito em destaque
            var cred = new RectangleF(x0, y, w, 56);
            using (var fundo = new SolidBrush(Color.FromArgb(236, 253, 245)))
                g.FillRectangle(fundo, cred);
            using (var borda = new Pen(Color.FromArgb(5, 150, 105)))
                g.DrawRectangle(borda, x0, y, w, 56);
            g.DrawString("VALOR DO CRÉDITO", fLbl, cinza, x0 + 14, y + 8);
            using var verde = new SolidBrush(Color.FromArgb(4, 120, 87));
            using var fValor = new Font("Segoe UI Semibold", 20f, FontStyle.Bold);
            // pt-BR N2 formatting turns 1234.5 into "1.234,50".
            g.DrawString("R$ " + d.ValorTotal.ToString("N2", PtBr), fValor, verde, x0 + 14, y + 22);
            y += 70;

            g.DrawString("Crédito referente à devolução acima. Válido para abatimento em compras futuras ou troca de mercadoria nesta loja.", fPad, cinza,
                new RectangleF(x0, y, w, 30));
            y += 40;
            g.DrawLine(trac, x0 + w - 320, y + 24, x0 + w - 20, y + 24);
            g.DrawString("Assinatura do responsável", fPad, cinza, x0 + w - 300, y + 28);

            using var fRod = new Font("Segoe UI", 7.5f);
            // The footer sits 14 units above the bottom margin, with the local time at which this
            // page was rendered.
            g.DrawString($"Horizon Gestão · emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", fRod, cinza, x0, b.Bottom - 14);
        };
        return doc;
    }

    /// <summary>
    /// Right-aligns s so that its measured width ends exactly at the given x coordinate.
    /// </summary>
    private static void DireitaAte(Graphics g, string s, Font f, float right, float y)
    {
        var sz = g.MeasureString(s, f);
        g.DrawString(s, f, Brushes.Black, right - sz.Width, y);
    }

    private static PrintDocument Montar80(Devolucao d, IReadOnlyList<DevolucaoItem> itens, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = "Comprovante de Crédito" };
        try
        {
            // 315 hundredths of an inch is about 80 mm wide; the margins are also reduced to 8 so
            // that the narrow roll keeps usable width.
            doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina80", 315, 1100);
            doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
        }
        catch { }

        int idx = 0;
        bool topo = false;

        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float w = e.MarginBounds.Width;
            float right = x + w;

            using var fEmp = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            using var fTit = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            using var fCred = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            using var fPad = new Font("Segoe UI", 8f);
            using var fVal = new Font("Consolas", 8f);
            using var trac = new Pen(Color.Gray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };

            // Centres the text across the margin width and moves y down by its measured height
            // plus 1.
            void centro(string s, Font f)
            {
                var sz = g.MeasureString(s, f);
                g.DrawString(s, f, Brushes.Black, x + (w - sz.Width) / 2, y);
                y += sz.Height + 1;
            }
            void lin(string s, Font f)
            {
                g.DrawString(s, f, Brushes.Black, x, y);
                y += g.MeasureString(s, f).Height;
            }
            // Draws the label at the left and the value right-aligned on the same line, then
            // advances y by the value's height.
            void parCampo(string r, string v, Font f)
            {
                g.DrawString(r, f, Brushes.Black, x, y);
                var szv = g.MeasureString(v, f);
                g.DrawString(v, f, Brushes.Black, right - szv.Width, y);
                y += szv.Height;
            }
            // Draws a dotted rule 2 units below y and moves y down 8 units.
            void tra()
            {
                g.DrawLine(trac, x, y + 2, right, y + 2);
                y += 8;
            }

            if (!topo)
            {
                centro(NomeEmp(emp), fEmp);
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) centro("CNPJ " + emp.Cnpj, fPad);
                y += 2;
                centro("COMPROVANTE DE CRÉDITO", fTit);
                centro($"nº {d.Id} · {d.Data}", fPad);
                tra();
                lin("Cliente: " + d.ClienteNome, fPad);
                if (d.VendaNumero > 0) lin("Venda origem: nº " + d.VendaNumero, fPad);
                if (!string.IsNullOrWhiteSpace(d.Motivo)) lin("Motivo: " + d.Motivo, fPad);
                tra();
                lin("ITENS DEVOLVIDOS", fPad);
                topo = true;
            }

            while (idx < itens.Count)
            {
                // Uses the same 160-unit bottom reserve and resume-at-idx rule as the A4 layout.
                if (y > e.MarginBounds.Bottom - 160) { e.HasMorePages = true; return; }
                var it = itens[idx];
                lin(Truncar(it.Descricao, 40), fPad);
                // The indented "quantity x unit price" text sits on the left and the line total on
                // the right, in a monospaced font so the digits line up.
                parCampo("  " + it.Quantidade.ToString("N2", PtBr) + " x " + it.ValorUnitario.ToString("N2", PtBr), it.ValorTotal.ToString("N2", PtBr), fVal);
                idx++;
            }
            e.HasMorePages = false;

            tra();
            parCampo("CRÉDITO:", "R$ " + d.ValorTotal.ToString("N2", PtBr), fCred);
            tra();
            // The note wraps inside a fixed 30-unit-high box, so y is moved past it by a fixed 34
            // plus a 10-unit gap before the signature line.
            g.DrawString("Válido para abatimento em compras\nfuturas ou troca nesta loja.", fPad, Brushes.Black,
                new RectangleF(x, y, w, 30));
            y += 34;
            y += 10;
            centro("____________________________", fPad);
            centro("Assinatura", fPad);
        };
        return doc;
    }

    /// <summary>
    /// Falls back to the theme's brand mark when the company has no logo; a null from both means
    /// the header is drawn without an image.
    /// </summary>
    private static Image? CarregarLogo(Empresa emp) => ImagemUtil.LogoBitmap(emp) ?? UiTheme.LogoMarca();

    /// <summary>
    /// Null counts as empty. Text longer than max is cut to max characters plus an ellipsis, so a
    /// 45-character description with max 40 becomes 41 characters.
    /// </summary>
    private static string Truncar(string? s, int max) => (s ?? "").Length <= max ? (s ?? "") : (s ?? "").Substring(0, max) + "…";

    /// <summary>
    /// A single pt-BR culture shared by every number format in both layouts.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

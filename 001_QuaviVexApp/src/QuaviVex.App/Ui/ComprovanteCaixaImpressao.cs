/*
 * Builds and previews a printed receipt for a cash session's opening or closing, on A4 or on an
 * 80mm roll. Perguntar asks for the format, loads the company record and hands the result of
 * MontarA4 or Montar80 to the preview. Each builder's PrintPage handler shares two captured
 * variables: an index into the movements and a flag for whether the header block was drawn.
 * BeginPrint resets both. The header and summary therefore print once, movements continue across
 * pages, and the footer appears only after the last movement. Amounts use the pt-BR culture, so
 * 1234.5 becomes "1.234,50".
 */
using System.Drawing;
using System.Drawing.Printing;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>Impressão do comprovante de SESSÃO de caixa (abertura / fechamento) em A4 ou bobina 80mm.
/// Em A4 traz o cabeçalho padrão da empresa (logo, nome, CNPJ, telefone). Mostra resumo por espécie, totais e movimentos.</summary>
public static class ComprovanteCaixaImpressao
{
    /// <summary>Pergunta o formato (A4 ou bobina) e mostra a prévia do comprovante do caixa.</summary>
    public static void Perguntar(IWin32Window owner, CaixaSessao sessao, ResumoCaixa r,
        IReadOnlyList<MovimentoCaixa> movs, decimal? contado, string tipo)
    {
        var formato = FichaFormatoDialog.Escolher(owner); // "A4" ou bobina; null se cancelado
        if (formato == null) return;
        // If the repository throws, an empty Empresa is used, so the header falls back to the
        // default name and omits CNPJ and phone.
        var emp = SafeEmpresa();
        // Any returned value other than "A4" selects the roll layout.
        PrintDocument doc = formato == "A4" ? MontarA4(sessao, r, movs, contado, tipo, emp)
                                            : Montar80(sessao, r, movs, contado, tipo, emp);
        // Exceptions from the preview are swallowed, so a failure just shows nothing.
        try { PreviewImpressao.Mostrar(doc, $"Caixa nº {sessao.Id} — {tipo}"); } catch { /* sem janela/preview */ }
    }

    private static Empresa SafeEmpresa() { try { return EmpresaRepositorio.Atual(); } catch { return new Empresa(); } }
    /// <summary>
    /// Uses the trade name, then the corporate name, then the fixed fallback text, skipping blank
    /// values.
    /// </summary>
    private static string NomeEmp(Empresa e) => string.IsNullOrWhiteSpace(e.NomeFantasia)
        ? (string.IsNullOrWhiteSpace(e.RazaoSocial) ? "Horizon Gestão" : e.RazaoSocial) : e.NomeFantasia;

    // ---------- A4 ----------
    private static PrintDocument MontarA4(CaixaSessao s, ResumoCaixa r, IReadOnlyList<MovimentoCaixa> movs,
        decimal? contado, string tipo, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = $"Caixa {s.Id}" };
        // PaperSize is in hundredths of an inch, so 827 x 1169 is about 210 x 297 mm. If setting
        // it fails, the printer's default paper is kept.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }
        int idx = 0;
        bool topo = false;
        // The reset matters because the same document can be rendered more than once, for example
        // preview then print. Without it, a second run would start with idx already at the end and
        // the header marked as done.
        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var bd = e.MarginBounds;
            float x = bd.Left, y = bd.Top, w = bd.Width;
            // Brushes, pens and fonts are created per page and disposed when the handler returns,
            // including on the early page-break return.
            using var cinza = new SolidBrush(Color.FromArgb(107, 114, 128));
            using var traceLn = new Pen(Color.FromArgb(210, 214, 222));
            using var fTit = new Font("Segoe UI Semibold", 12, FontStyle.Bold);
            using var fSm = new Font("Segoe UI", 8.5f);
            using var fBand = new Font("Segoe UI Semibold", 13, FontStyle.Bold);   // faixa do tipo
            using var fLbl = new Font("Segoe UI", 8);    // rótulo de campo
            using var fVal = new Font("Segoe UI Semibold", 10);   // valor de campo

            // Only the first page gets the company header, session band, summary and table header.
            // Later pages start straight with movements at the top margin.
            if (!topo)
            {
                // Cabeçalho padrão da empresa (logo à esquerda, nome e CNPJ ao lado).
                using var logo = CarregarLogo(emp);
                float tx = x;
                // The logo is drawn at 54 x 54 and pushes the company text 66 units to the right.
                // Without a logo the text starts at the margin.
                if (logo != null) { g.DrawImage(logo, x, y, 54, 54); tx = x + 66; }
                g.DrawString(NomeEmp(emp), fTit, Brushes.Black, tx, y);
                float ly2 = y + 20;
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) { g.DrawString("CNPJ: " + emp.Cnpj, fSm, cinza, tx, ly2); ly2 += 13; }
                if (!string.IsNullOrWhiteSpace(emp.Telefone)) { g.DrawString("Tel: " + emp.Telefone, fSm, cinza, tx, ly2); ly2 += 13; }
                // The block ends at least 60 below its top, clearing the logo. With both CNPJ and
                // phone, ly2 + 6 is y + 52, so y + 60 wins.
                y = Math.Max(y + 60, ly2 + 6);

                // Faixa do tipo da sessão em azul, nº à direita.
                var faixa = new RectangleF(x, y, w, 30);
                using (var gb = new System.Drawing.Drawing2D.LinearGradientBrush(faixa,
                           Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), 0f))
                    g.FillRectangle(gb, faixa);
                g.DrawString($"CAIXA — {tipo.ToUpper()}", fBand, Brushes.White, x + 10, y + 6);
                // The number is placed a fixed 80 units from the right edge without measuring, so
                // a long id can overrun the band.
                g.DrawString($"nº {s.Id}", fVal, Brushes.White, x + w - 80, y + 7);
                y += 42;

                // Campos: Operador / Abertura / Fechamento.
                float[] cols = { x, x + w * 0.4f, x + w * 0.7f };
                float[] cwz = { w * 0.4f, w * 0.3f, w * 0.3f };
                Campo("OPERADOR", string.IsNullOrWhiteSpace(s.Operador) ? "—" : s.Operador, cols[0], cwz[0]);
                Campo("ABERTURA", s.AbertoEm, cols[1], cwz[1]);
                Campo("FECHAMENTO", string.IsNullOrWhiteSpace(s.FechadoEm) ? "— (aberto)" : s.FechadoEm, cols[2], cwz[2]);
                // Each field draws its label at y and its value 13 below, so the row takes 36
                // units.
                y += 36;

                void Campo(string rt, string v, float cx, float cw)
                {
                    g.DrawString(rt, fLbl, cinza, cx, y);
                    g.DrawString(v, fVal, Brushes.Black, cx, y + 13);
                }

                // Draws a grey label at the left and the amount right-aligned 6 units inside the
                // right edge, by measuring its width, then moves down 20.
                void Linha(string rt, decimal v, Color? cor = null)
                {
                    g.DrawString(rt, fVal, cinza, x + 6, y);
                    string sv = $"R$ {v.ToString("N2", PtBr)}";
                    var sz = g.MeasureString(sv, fVal);
                    using var pincel = new SolidBrush(cor ?? Color.Black);
                    g.DrawString(sv, fVal, pincel, x + w - 6 - sz.Width, y);
                    y += 20;
                }

                // Resumo (despesas em vermelho, recebimentos/entradas em verde escuro).
                Linha("(+) Abertura / fundo de troco", r.Abertura, null);
                Linha("(+) Suprimentos", r.Suprimentos, Color.FromArgb(4, 120, 87));
                Linha("(+) Recebimentos", r.Recebimentos, Color.FromArgb(4, 120, 87));
                Linha("(−) Sangrias", r.Sangrias, Color.FromArgb(185, 28, 28));
                // Other outflows appear only when positive, while the other four lines always
                // print, even at zero.
                if (r.OutrasSaidas > 0) Linha("(−) Outras saídas", r.OutrasSaidas, Color.FromArgb(185, 28, 28));
                g.DrawLine(traceLn, x, y, x + w, y); y += 6;
                Linha("= Saldo esperado (dinheiro)", r.SaldoEsperado, Color.FromArgb(29, 78, 216));
                // The difference is counted minus expected, and only exactly zero is green.
                // Counted 150 against expected 148.50 prints R$ 1,50 in red, as does any shortage.
                if (contado is { } c) { Linha("Valor contado", c, null); Linha("Diferença", c - r.SaldoEsperado, c - r.SaldoEsperado == 0 ? Color.FromArgb(4, 120, 87) : Color.FromArgb(185, 28, 28)); }
                y += 6;

                if (r.PorEspecie.Count > 0)
                {
                    g.DrawString("Por espécie", fVal, Brushes.Black, x, y); y += 18;
                    // Each species entry is unpacked as a name and an amount, with the amount
                    // right-aligned.
                    foreach (var (s2, v) in r.PorEspecie) { g.DrawString(s2, fLbl, Brushes.Black, x + 6, y); DireitaAte(g, $"R$ {v.ToString("N2", PtBr)}", fLbl, x + w - 6, y); y += 15; }
                    y += 6;
                }

                g.DrawString("Movimentos", fVal, Brushes.Black, x, y); y += 20;
                // cabeçalho da tabela de movimentos
                using (var fundoTab = new SolidBrush(Color.FromArgb(238, 240, 248)))
                    g.FillRectangle(fundoTab, x, y, w, 20);
                g.DrawString("Data / Descrição", fLbl, Brushes.Black, x + 6, y + 4);
                // The Espécie column is right-aligned to 120 units before the right edge, leaving
                // the last strip for the value.
                DireitaAte(g, "Espécie", fLbl, x + w - 120, y + 4);
                DireitaAte(g, "Valor", fLbl, x + w - 6, y + 4);
                y += 22;
                topo = true;
            }

            // ---- movimentos ----
            while (idx < movs.Count)
            {
                // When the cursor passes 40 units above the bottom margin, the page ends without
                // advancing idx. The same movement then opens the next page, and the footer is not
                // drawn here.
                if (y > bd.Bottom - 40) { e.HasMorePages = true; return; }
                // Only Tipo "ENTRADA" counts as an inflow, shown green with "+". Every other type
                // is shown red with "−".
                var m = movs[idx]; bool ent = m.Tipo == "ENTRADA";
                // Date plus description is cut at 64 characters to stay left of the species
                // column.
                g.DrawString(Truncar($"{m.Data}  {m.Descricao}", 64), fLbl, Brushes.Black, x + 6, y);
                DireitaAte(g, m.Especie, fLbl, x + w - 120, y);
                using (var bg = new SolidBrush(ent ? Color.FromArgb(4, 120, 87) : Color.FromArgb(185, 28, 28)))
                {
                    string sg = (ent ? "+ " : "− ") + m.Valor.ToString("N2", PtBr);
                    var szg = g.MeasureString(sg, fLbl);
                    g.DrawString(sg, fLbl, bg, x + w - 6 - szg.Width, y);
                    y += 16;
                }
                idx++;
            }
            // Reached only once every movement fits, so the footer lands 14 above the bottom
            // margin of the last page.
            e.HasMorePages = false;
            using var fRod = new Font("Segoe UI", 7.5f);
            g.DrawString($"Horizon Gestão · emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", fRod, cinza,
                x, bd.Bottom - 14);
        };
        return doc;
    }

    /// <summary>
    /// Draws black text whose right end sits at the given x, by subtracting the measured width.
    /// </summary>
    private static void DireitaAte(Graphics g, string s, Font f, float right, float y)
    { var sz = g.MeasureString(s, f); g.DrawString(s, f, Brushes.Black, right - sz.Width, y); }

    // ---------- Bobina 80mm (texto) ----------
    private static PrintDocument Montar80(CaixaSessao s, ResumoCaixa r, IReadOnlyList<MovimentoCaixa> movs,
        decimal? contado, string tipo, Empresa emp)
    {
        var doc = new PrintDocument { DocumentName = $"Caixa {s.Id}" };
        // A width of 315 hundredths of an inch is about 80 mm. The 1600-unit height is one long
        // page, so short receipts need no page break. Margins are reduced to 8.
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina80", 315, 1600); doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8); } catch { }
        int idx = 0; bool topo = false;
        // Same reset as the A4 builder, for the same repeated-render reason.
        doc.BeginPrint += (_, _) => { idx = 0; topo = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            float x = e.MarginBounds.Left, y = e.MarginBounds.Top, w = e.MarginBounds.Width, right = x + w;
            using var fTit = new Font("Segoe UI Semibold", 10, FontStyle.Bold);
            using var fTit2 = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            using var fL = new Font("Segoe UI", 8);
            using var fM = new Font("Consolas", 8);
            using var trac = new Pen(Color.Gray) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };

            if (!topo)
            {
                // Empresa (nome + CNPJ) no topo, centralizado.
                Txt(NomeEmp(emp), fTit);
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) Txt("CNPJ " + emp.Cnpj, fL);
                y += 2;
                Txt($"CAIXA nº {s.Id} — {tipo.ToUpper()}", fTit2); Linha();
                Esq("Operador: " + (string.IsNullOrWhiteSpace(s.Operador) ? "—" : s.Operador), fL);
                Esq("Abertura: " + s.AbertoEm, fL);
                // Unlike A4, an open session gets no closing line at all.
                if (!string.IsNullOrWhiteSpace(s.FechadoEm)) Esq("Fechamento: " + s.FechadoEm, fL);
                Linha();
                L("(+) Abertura", $"R$ {r.Abertura.ToString("N2", PtBr)}");
                L("(+) Suprimentos", $"R$ {r.Suprimentos.ToString("N2", PtBr)}");
                L("(+) Recebimentos", $"R$ {r.Recebimentos.ToString("N2", PtBr)}");
                L("(−) Sangrias", $"R$ {r.Sangrias.ToString("N2", PtBr)}");
                if (r.OutrasSaidas > 0) L("(−) Outras saídas", $"R$ {r.OutrasSaidas.ToString("N2", PtBr)}");
                Linha();
                L("SALDO ESPERADO", $"R$ {r.SaldoEsperado.ToString("N2", PtBr)}", fTit2);
                // The difference here has no colour and prints with a minus sign when the count
                // falls short.
                if (contado is { } c) { L("Contado", $"R$ {c.ToString("N2", PtBr)}"); L("Diferença", $"R$ {(c - r.SaldoEsperado).ToString("N2", PtBr)}"); }
                Linha();
                if (r.PorEspecie.Count > 0)
                {
                    Esq("POR ESPÉCIE", fL);
                    foreach (var (es, v) in r.PorEspecie) L(es, $"R$ {v.ToString("N2", PtBr)}", fM);
                    Linha();
                }
                Esq("MOVIMENTOS", fL);
                topo = true;
            }
            while (idx < movs.Count)
            {
                // Same break rule as A4: stop 40 above the bottom, keep idx and continue on the
                // next page.
                if (y > e.MarginBounds.Bottom - 40) { e.HasMorePages = true; return; }
                var m = movs[idx]; bool ent = m.Tipo == "ENTRADA";
                Esq(Truncar(m.Data + " " + m.Descricao, 40), fL);
                // Each movement takes two rows: truncated date and description, then species (or
                // "-" when blank) with a signed amount at the right.
                L("  " + (string.IsNullOrWhiteSpace(m.Especie) ? "-" : m.Especie), (ent ? "+ " : "− ") + m.Valor.ToString("N2", PtBr), fM);
                idx++;
            }
            // The dashed line and issue time come after the last movement only.
            e.HasMorePages = false; Linha(); Txt($"emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", fL);

            // All local helpers draw at the shared y and advance it. This one draws a dashed rule
            // 2 below y and moves down 8.
            void Linha() { g.DrawLine(trac, x, y + 2, right, y + 2); y += 8; }
            // Centres the text within the margin width and advances by its measured height plus 1.
            void Txt(string str, Font f) { var sz = g.MeasureString(str, f); g.DrawString(str, f, Brushes.Black, x + (w - sz.Width) / 2, y); y += sz.Height + 1; }
            void Esq(string str, Font f) { g.DrawString(str, f, Brushes.Black, x, y); y += g.MeasureString(str, f).Height; }
            // Label at the left, value right-aligned to the margin, both in fL unless a font is
            // given. The row advances by the value's measured height.
            void L(string rt, string v, Font? f = null)
            {
                f ??= fL;
                g.DrawString(rt, f, Brushes.Black, x, y); var sz = g.MeasureString(v, f); g.DrawString(v, f, Brushes.Black, right - sz.Width, y); y += sz.Height;
            }
        };
        return doc;
    }
    /// <summary>
    /// Prefers the company's own logo and falls back to the theme's mark, which may also be null.
    /// </summary>
    private static Image? CarregarLogo(Empresa emp)
        => QuaviVex.App.Infra.ImagemUtil.LogoBitmap(emp) ?? UiTheme.LogoMarca();

    /// <summary>
    /// Null becomes an empty string. Longer text keeps its first max characters plus an ellipsis,
    /// so 70 characters with max 64 give 65.
    /// </summary>
    private static string Truncar(string s, int max) => s != null && s.Length > max ? s[..max] + "…" : s ?? "";

    /// <summary>
    /// One pt-BR culture shared by every N2 format, giving a dot for thousands and a comma for
    /// decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

/*
 * Builds and previews a printed production sheet for one assembly record, its component lines and
 * the produced item, after the user picks A4 or 80mm roll paper in a small modal dialog. Each
 * layout returns a PrintDocument whose PrintPage handler draws the company header, the assembly
 * details, the component rows and a cost summary. Each handler keeps a row index and a
 * header-drawn flag across pages, and BeginPrint resets them so the document can be rendered
 * again. The company data is loaded once per call, and a blank Empresa is used if loading throws.
 */
using QuaviVex.App.Infra;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;

namespace QuaviVex.App.Ui;

/// <summary>
/// Impressão da Ficha de Produção (composição). Mesmas duas opções do pedido de venda:
/// A4 (A4 começa na ALTURA) e Bobina 80mm. Dados vêm da montagem + itens da composição.
/// </summary>
public static class FichaProducaoImpressao
{
    /// <summary>
    /// Every number printed in both layouts is formatted with this culture, so "N2" and "N3" use a
    /// comma as the decimal separator and a dot between thousands.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The dialog returns "A4", "80" or null. Null (cancel or close) ends the call without
    /// printing, and any value other than "A4" selects the roll layout. Exceptions from the preview
    /// are swallowed, so a preview failure leaves the caller running.
    /// </summary>
    public static void MostrarComEscolha(IWin32Window owner, Montagem m, IReadOnlyList<MontagemItem> itens, Produto pr)
    {
        var escolha = FichaFormatoDialog.Escolher(owner);
        if (escolha == null) return;
        // If the repository throws, an empty Empresa is used, so the header falls back to the
        // fixed name and skips the CNPJ, address and phone lines.
        var emp = SafeEmpresa();
        PrintDocument doc = escolha == "A4" ? MontarA4(m, itens, pr, emp) : Montar80(m, itens, pr, emp);
        try { PreviewImpressao.Mostrar(doc, "Ficha de Produção"); } catch { }
    }

    private static Empresa SafeEmpresa()
    {
        try { return EmpresaRepositorio.Atual(); } catch { return new Empresa(); }
    }

    /// <summary>
    /// Unit cost is total value divided by quantity, rounded to 2 places. For example, 100 / 3
    /// gives 33.33, shown as "33,33". A zero quantity prints "0,00" instead of dividing by zero.
    /// </summary>
    private static string CustoUnit(Montagem m)
        => (m.Quantidade != 0 ? Math.Round(m.ValorTotal / m.Quantidade, 2) : 0m).ToString("N2", PtBr);

    // ════════════════════════ A4 ════════════════════════
    private static PrintDocument MontarA4(Montagem m, IReadOnlyList<MontagemItem> itens, Produto pr, Empresa emp)
    {
        // PaperSize is in hundredths of an inch, so 827 x 1169 is the A4 sheet. Any exception from
        // setting it is ignored and the printer default is kept.
        var doc = new PrintDocument { DocumentName = "Ficha de Produção" };
        try { doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169); } catch { }
        // These are captured by the PrintPage lambda and survive between pages. idx is the next
        // component to draw, and the flag stops the header from being repeated on continuation
        // pages.
        int idx = 0; bool cabecalhoFeito = false;

        // Preview and actual printing each raise BeginPrint. Without this reset, a second render
        // would start past the last item and with no header.
        doc.BeginPrint += (_, _) => { idx = 0; cabecalhoFeito = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Everything is placed inside the printer's margin rectangle. y is the running
            // vertical cursor that each block advances.
            var b = e.MarginBounds;
            float x = b.Left, y = b.Top, w = b.Width;
            var roxo = Color.FromArgb(99, 91, 240);
            var roxo2 = Color.FromArgb(67, 56, 202);
            using var cinza = new SolidBrush(Color.FromArgb(107, 114, 128));
            using var pen = new Pen(Color.FromArgb(210, 214, 222));
            using var fTitulo = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            using var fBody = new Font("Segoe UI", 8.5f);
            using var fSub = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
            using var fLbl = new Font("Segoe UI", 8f);
            using var fVal = new Font("Segoe UI Semibold", 10f);
            using var fCab = new Font("Segoe UI Semibold", 8.5f);
            using var fItem = new Font("Segoe UI", 9f);

            // Caixinha de informação (rótulo cinza pequeno + valor em negrito)
            void Box(string rot, string val, float cx, float cw)
            {
                // Box is a local function that reads the current y when it is called, so
                // consecutive Box calls share one row until y is advanced. The value sits 13 units
                // below its label and is cut to the box width minus 8.
                g.DrawString(rot, fLbl, cinza, cx, y);
                g.DrawString(TruncarLargura(g, val, fVal, cw - 8f), fVal, Brushes.Black, cx, y + 13);
            }

            if (!cabecalhoFeito)
            {
                // Logo + empresa (lado esquerdo, abaixo do topo)
                float textX = x;
                // The logo is disposed right after drawing. When there is one, the text shifts 66
                // units right of the 54-unit image.
                using (var logo = CarregarLogo(emp))
                    if (logo != null)
                    {
                        g.DrawImage(logo, x, y, 54, 54);
                        textX = x + 66;
                    }
                // The trade name is used first, then the legal name, then a fixed default.
                var nome = !string.IsNullOrWhiteSpace(emp.NomeFantasia) ? emp.NomeFantasia
                           : !string.IsNullOrWhiteSpace(emp.RazaoSocial) ? emp.RazaoSocial : "Horizon Gestão";
                g.DrawString(nome, fTitulo, Brushes.Black, textX, y);
                float ey = y + 20;
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) { g.DrawString("CNPJ: " + emp.Cnpj, fBody, cinza, textX, ey); ey += 13; }
                var end = MontarEndereco(emp);
                if (end.Length > 0) { g.DrawString(end, fBody, cinza, textX, ey); ey += 13; }
                if (!string.IsNullOrWhiteSpace(emp.Telefone)) { g.DrawString("Tel: " + emp.Telefone, fBody, cinza, textX, ey); ey += 13; }
                // The header must clear both the 54-high logo and the text lines. With CNPJ,
                // address and phone, ey reaches y+59, so y+65 wins over y+60.
                y = Math.Max(y + 60, ey + 6);

                // Faixa de título com gradiente (roxo do app)
                var faixa = new RectangleF(x, y, w, 30);
                using (var br = new LinearGradientBrush(faixa, roxo, roxo2, 0f)) g.FillRectangle(br, faixa);
                g.DrawString("FICHA DE PRODUÇÃO", fSub, Brushes.White, x + 10, y + 6);
                // The number is right-aligned inside the band by measuring it and placing it 10
                // units from the right edge.
                string numero = $"Nº {m.Id}";
                var szN = g.MeasureString(numero, fVal);
                g.DrawString(numero, fVal, Brushes.White, x + w - szN.Width - 10, y + 7);
                y += 42;

                // Caixas de informação em uma linha
                Box("PRODUTO", pr.Nome, x, w * 0.54f);
                // Quantity is shown with 3 decimals followed by the product's output unit.
                Box("QUANTIDADE", m.Quantidade.ToString("N3", PtBr) + " " + pr.UnidadeSaida, x + w * 0.56f, w * 0.20f);
                Box("EMISSÃO", m.Emissao, x + w * 0.78f, w * 0.22f);
                y += 36;
                // The product id stands in when the product code is blank.
                var codigoRef = string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo;
                Box("CÓDIGO", codigoRef, x, w * 0.30f);
                // The observation box is only drawn when a complement exists, and it fills the
                // rest of the row.
                if (!string.IsNullOrWhiteSpace(m.Complemento)) Box("OBSERVAÇÃO", m.Complemento, x + w * 0.32f, w * 0.68f);
                y += 36;

                // Cabeçalho da tabela
                using (var hb = new SolidBrush(Color.FromArgb(238, 240, 248)))
                    g.FillRectangle(hb, x, y, w, 22);
                // The column header is drawn only on the first page. Continuation pages start
                // straight with item rows.
                DesenharLinhaA4(g, x, y + 4, w, "CÓD.", "COMPONENTE", "QTD", "CUSTO UN", "CUSTO TOTAL", fCab, Brushes.Black);
                y += 22;
                cabecalhoFeito = true;
            }

            // Itens (zebra)
            while (idx < itens.Count)
            {
                // A new page is requested while more than 120 units remain unused above the bottom
                // margin. idx is kept, so the next PrintPage call resumes at the same item.
                if (y > b.Bottom - 120) { e.HasMorePages = true; return; }
                var it = itens[idx];
                // Odd rows get a light background, so shading alternates from the second item on.
                if (idx % 2 == 1)
                    using (var zb = new SolidBrush(Color.FromArgb(249, 250, 252))) g.FillRectangle(zb, x, y, w, 20);
                DesenharLinhaA4(g, x, y + 3, w, it.Codigo, it.Descricao, it.QuantidadeTotal.ToString("N3", PtBr),
                    it.CustoUn.ToString("N2", PtBr), it.CustoTotal.ToString("N2", PtBr), fItem, Brushes.Black);
                y += 20;
                idx++;
            }

            // This point is only reached once every item is drawn, so the totals and footer appear
            // on the last page only.
            e.HasMorePages = false;
            g.DrawLine(pen, x, y, x + w, y); y += 12;

            // Totais (painel à direita)
            float pw = 250, px = x + w - pw;
            // The totals panel is a fixed 250 x 92 box aligned to the right margin.
            using (var pp = new Pen(Color.FromArgb(210, 214, 222)))
                g.DrawRectangle(pp, px, y, pw, 92);
            // TotalLinha advances ty, not y: 18 units for regular lines and 22 for bold ones. Four
            // lines total 80 units, which fit in the 92-unit box after the 8-unit top offset.
            float ty = y + 8;
            void TotalLinha(string rot, string val, bool forte)
            {
                using var f = new Font("Segoe UI", forte ? 10.5f : 9f, forte ? FontStyle.Bold : FontStyle.Regular);
                g.DrawString(rot, f, forte ? Brushes.Black : cinza, px + 10, ty);
                var s = g.MeasureString(val, f);
                g.DrawString(val, f, Brushes.Black, px + pw - s.Width - 10, ty);
                ty += forte ? 22 : 18;
            }
            TotalLinha("Custo da composição", "R$ " + m.CustoComposicao.ToString("N2", PtBr), false);
            TotalLinha("Custo de montagem", "R$ " + m.CustoMontagem.ToString("N2", PtBr), false);
            TotalLinha("CUSTO TOTAL", "R$ " + m.ValorTotal.ToString("N2", PtBr), true);
            // Uses the same rounding and zero-quantity rule as the roll layout.
            TotalLinha("Custo unitário", "R$ " + CustoUnit(m), true);

            using var fRod = new Font("Segoe UI", 7.5f);
            // The footer is pinned 14 units above the bottom margin rather than following y.
            g.DrawString("Horizon Gestão  ·  ficha gerada em " + m.Emissao, fRod, cinza, x, b.Bottom - 14);
        };

        return doc;
    }

    /// <summary>Linha da tabela A4 (cód / componente / qtd / custo un / total), truncando textos longos.</summary>
    private static void DesenharLinhaA4(Graphics g, float x, float y, float w, string c1, string c2,
        string c3, string c4, string c5, Font f, Brush b)
    {
        // Columns are measured back from the right edge: total ends 6 units in, unit cost ends 118
        // units in, and quantity ends 212 units in.
        float right = x + w - 6, colTotalR = x + w - 118, colCustoR = x + w - 212;
        float compX = x + 56, compMax = colCustoR - 78;
        g.DrawString(c1, f, b, x + 4, y);
        // The description gets w − 346 units of width, 78 units short of the quantity column. With
        // w = 650 that is 304.
        g.DrawString(TruncarLargura(g, c2, f, compMax - compX), f, b, compX, y);
        DireitaAte(g, c3, f, b, colCustoR, y);
        DireitaAte(g, c4, f, b, colTotalR, y);
        DireitaAte(g, c5, f, b, right, y);
    }

    private static void DireitaAte(Graphics g, string s, Font f, Brush b, float right, float y)
    {
        // Right alignment works by subtracting the measured string width from the target right
        // edge.
        var sz = g.MeasureString(s, f);
        g.DrawString(s, f, b, right - sz.Width, y);
    }

    /// <summary>Encurta o texto com "…" até caber na largura dada (nunca passa por cima do custo).</summary>
    private static string TruncarLargura(Graphics g, string s, Font f, float maxW)
    {
        // A null input is treated as empty text.
        if (s == null) s = "";
        // A non-positive width or text that already fits is returned as it is, with no ellipsis.
        if (maxW <= 0 || g.MeasureString(s, f).Width <= maxW) return s;
        // One character is removed at a time until text plus "…" fits. At least one character is
        // kept, so a very narrow column can still overflow.
        while (s.Length > 1 && g.MeasureString(s + "…", f).Width > maxW)
            s = s[..^1];
        return s + "…";
    }

    // ════════════════════ Bobina 80mm ════════════════════
    private static PrintDocument Montar80(Montagem m, IReadOnlyList<MontagemItem> itens, Produto pr, Empresa emp)
    {
        // 315 hundredths of an inch is about 80mm. The 1200 height sets where the page break check
        // falls.
        var doc = new PrintDocument { DocumentName = "Ficha de Produção" };
        try
        {
            // 80mm útil ≈ 302px; margem folgada para impressoras não cortarem a direita
            doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina80", 315, 1200);
            doc.DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
        }
        catch { }

        // Same resumable state as the A4 layout: the item index and a flag so the top block is
        // drawn once.
        int idx = 0; bool topoFeito = false;
        doc.BeginPrint += (_, _) => { idx = 0; topoFeito = false; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var bounds = e.MarginBounds;
            float x = bounds.Left, y = bounds.Top, w = bounds.Width, right = x + w;
            using var fNorm = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
            using var fTitulo = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
            using var fBody = new Font("Segoe UI", 8f);
            using var fBold = new Font("Segoe UI Semibold", 8.5f);
            using var fItem = new Font("Consolas", 8f);
            using var pen = new Pen(Color.Gray) { DashStyle = DashStyle.Dash };

            // The local helpers are declared below but capture x, y, w and right. Each one draws
            // at the current y and then moves y down.
            if (!topoFeito)
            {
                Centro(!string.IsNullOrWhiteSpace(emp.NomeFantasia) ? emp.NomeFantasia
                       : !string.IsNullOrWhiteSpace(emp.RazaoSocial) ? emp.RazaoSocial : "Horizon Gestão", fNorm);
                if (!string.IsNullOrWhiteSpace(emp.Cnpj)) Centro("CNPJ " + emp.Cnpj, fBody);
                y += 2;
                Centro("FICHA DE PRODUÇÃO", fTitulo);
                Centro($"Nº {m.Id}  ·  {m.Emissao}", fBody);
                Linha();
                Lin("Produto: " + pr.Nome, fBold);
                Lin("Cód.: " + (string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo), fBody);
                Par("Quantidade:", m.Quantidade.ToString("N3", PtBr) + " " + pr.UnidadeSaida, fBody);
                if (!string.IsNullOrWhiteSpace(m.Complemento)) Lin("Obs.: " + m.Complemento, fBody);
                Linha();
                Lin("COMPONENTES", fBold);
                topoFeito = true;
            }

            while (idx < itens.Count)
            {
                // This is the same page-break rule as A4. A component's name and value lines are
                // never split, because both are drawn before the next check.
                if (y > bounds.Bottom - 120) { e.HasMorePages = true; return; }
                var it = itens[idx];
                // The roll has no width-based truncation. Names are cut to 40 characters plus an
                // ellipsis.
                Lin(Truncar(it.Descricao, 40), fBody);
                // The left side reads "quantity x unit cost" in a monospaced font, and the line
                // total is right-aligned.
                Par("  " + it.QuantidadeTotal.ToString("N3", PtBr) + " x " + it.CustoUn.ToString("N2", PtBr),
                    it.CustoTotal.ToString("N2", PtBr), fItem);
                idx++;
            }

            // The totals block is reached only after the last component, on the final page.
            e.HasMorePages = false;
            Linha();
            Par("Custo composição:", "R$ " + m.CustoComposicao.ToString("N2", PtBr), fBody);
            Par("Custo montagem:", "R$ " + m.CustoMontagem.ToString("N2", PtBr), fBody);
            Par("CUSTO TOTAL:", "R$ " + m.ValorTotal.ToString("N2", PtBr), fBold);
            Par("Custo unitário:", "R$ " + CustoUnit(m), fBold);
            Linha();
            y += 4;
            Centro("Horizon Gestão", fBody);

            // ── helpers locais ──
            void Centro(string s, Font f)
            {
                // Centers the text by splitting the leftover width, then advances by its height
                // plus 1.
                var sz = g.MeasureString(s, f);
                g.DrawString(s, f, Brushes.Black, x + (w - sz.Width) / 2f, y);
                y += sz.Height + 1;
            }
            void Lin(string s, Font f)
            {
                // Advances by the measured height of the same string, so wrapped or tall fonts
                // still stack correctly.
                g.DrawString(s, f, Brushes.Black, x, y);
                y += g.MeasureString(s, f).Height;
            }
            // Draws a dashed rule 2 units below the cursor and reserves 8 units for it.
            void Linha() { g.DrawLine(pen, x, y + 2, right, y + 2); y += 8; }
            void Par(string rot, string val, Font f)
            {
                // The label sits at the left margin and the value is right-aligned to the margin
                // edge, on the same baseline.
                g.DrawString(rot, f, Brushes.Black, x, y);
                var sz = g.MeasureString(val, f);
                g.DrawString(val, f, Brushes.Black, right - sz.Width, y);
                y += sz.Height;
            }
        };

        return doc;
    }

    // ════════════════════ auxiliares ════════════════════
    private static Image CarregarLogo(Empresa emp) =>
        ImagemUtil.LogoBitmap(emp) ?? UiTheme.LogoMarca();

    private static string MontarEndereco(Empresa e)
    {
        // Blank parts are dropped before joining. For example, street "S", number "10", an empty
        // district, city "C" and state "UF" give "S, 10  ·  C - UF". If everything is blank the
        // result is empty, and the A4 header skips the line.
        string linha = string.Join(", ", new[] { e.Logradouro, e.Numero, e.Bairro }.Where(s => !string.IsNullOrWhiteSpace(s)));
        string cidade = string.Join(" - ", new[] { e.Municipio, e.Uf }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return string.Join("  ·  ", new[] { linha, cidade }.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Null or empty returns "". Longer text is cut to max characters and "…" is appended.
    /// </summary>
    private static string Truncar(string? s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] + "…" : s);
}

/// <summary>Diálogo simples "Folha A4 / Bobina 80mm" (mesmo padrão do pedido de venda).</summary>
internal sealed class FichaFormatoDialog : Form
{
    /// <summary>
    /// Holds "A4" or "80" after a format button is clicked. It is read only when the dialog
    /// returned OK.
    /// </summary>
    private string? _escolha;

    public static string? Escolher(IWin32Window owner)
    {
        using var d = new FichaFormatoDialog();
        // The dialog is disposed on return. Closing it by the title bar or Cancel yields null.
        return d.ShowDialog(owner) == DialogResult.OK ? d._escolha : null;
    }

    private FichaFormatoDialog()
    {
        Text = "Imprimir Ficha";
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = UiTheme.Cartao;
        Font = UiTheme.Base;
        ClientSize = new Size(380, 190);
        var ico = UiTheme.IconeApp();
        if (ico != null) { Icon = ico; ShowIcon = true; }

        var lbl = new Label
        {
            Text = "Como deseja imprimir a Ficha de Produção?",
            AutoSize = false, Size = new Size(340, 40), Location = new Point(20, 18),
            Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = UiTheme.Texto
        };
        Controls.Add(lbl);

        var btnA4 = new BotaoArredondado
        {
            Text = "📄  Folha A4", Raio = 12, Width = 165, Height = 64, Location = new Point(20, 72),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = Color.White, BackColor = UiTheme.Primaria, CorBorda = UiTheme.Primaria
        };
        // Setting DialogResult before Close makes ShowDialog return OK, which Escolher needs to
        // hand back the choice.
        btnA4.Click += (_, _) => { _escolha = "A4"; DialogResult = DialogResult.OK; Close(); };

        var btn80 = new BotaoArredondado
        {
            Text = "🧾  Bobina 80mm", Raio = 12, Width = 165, Height = 64, Location = new Point(195, 72),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 11f),
            ForeColor = Color.White, BackColor = UiTheme.Acento, CorBorda = UiTheme.Acento
        };
        btn80.Click += (_, _) => { _escolha = "80"; DialogResult = DialogResult.OK; Close(); };

        var btnCancelar = new BotaoArredondado
        {
            Text = "Cancelar", Raio = 10, Width = 110, Height = 34, Location = new Point(250, 148),
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f),
            ForeColor = UiTheme.Texto, BackColor = UiTheme.Cartao, CorBorda = UiTheme.BordaForte,
            DialogResult = DialogResult.Cancel
        };

        Controls.Add(btnA4);
        Controls.Add(btn80);
        Controls.Add(btnCancelar);
        // Esc triggers the Cancel button, which returns DialogResult.Cancel and so null from
        // Escolher.
        CancelButton = btnCancelar;
    }
}

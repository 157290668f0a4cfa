/*
 * Lays out and prints Brazilian-format receipts with System.Drawing: the NFC-e sale receipt, the
 * non-fiscal sale, the quote, the cash-register closing or count, and the sales-by-period report.
 * Each public entry point reads printer and company settings, converts the paper width to
 * hundredths of an inch, and runs its render method twice. The first pass uses measuring mode to
 * get the content height without drawing. The second pass draws inside the PrintPage handler.
 * Depending on the settings and the force flags, the document then goes straight to the printer or
 * to a preview window.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QRCoder;

namespace QuaviVex.App.Ui;

/// <summary>
/// Impressão de cupons (NFC-e, venda não-fiscal, orçamento, fechamento de caixa
/// e vendas do período) em papel térmico 58/80 mm ou A4, com fonte Consolas.
/// Imprime direto quando configurado (ou forçado); senão abre a pré-visualização.
/// </summary>
public static class CupomNfcePrinter
{
    /// <summary>
    /// Culture used for every money and quantity format, so N2 yields a dot for thousands and a
    /// comma for decimals, e.g. 1234.5 becomes "1.234,56"-style "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Drawing cursor shared by the layout helpers. Because it is a struct, every helper takes it
    /// by ref; passing a copy would lose the advance of y and the next line would overwrite the
    /// previous one.
    /// </summary>
    private struct Ctx
    {
        public Graphics g;
        public Font fnt;
        public StringFormat fmt;
        /// <summary>
        /// Usable text width, in the Graphics' units: the paper width minus 8 on each side.
        /// </summary>
        public int w;
        /// <summary>
        /// When true, helpers only advance y so the caller can learn the total height; nothing is
        /// drawn.
        /// </summary>
        public bool medir;
        public int x;
        /// <summary>
        /// Vertical cursor. It grows by one line height per Txt call and is returned by Render as
        /// the content height.
        /// </summary>
        public float y;
        public float esc;   // escala do texto (≠ 1 só na página impressa pelo Mono, ver EscalaTexto)
    }
    /// <summary>Largura média de um caractere na fonte.</summary>
    private static float ColW(Font f, ref Ctx a)
        => a.g.MeasureString("00000000", f, 10000, a.fmt).Width / 8f;

    /// <summary>Colunas visíveis do cupom na fonte atual.</summary>
    private static int Cols(Font f, ref Ctx a)
        => Math.Max(10, (int)(a.w / ColW(f, ref a)));

    /// <summary>Altura de uma linha na fonte.</summary>
    private static float LnH(Font f, ref Ctx a)
        => f.GetHeight(a.g) + 1.5f;

    /// <summary>Linha de texto alinhada à esquerda.</summary>
    private static void Txt(string txt, Font f, ref Ctx a) => Txt(txt, f, StringAlignment.Near, ref a);

    /// <summary>Linha de texto com alinhamento (empresa e rodapé do cupom).</summary>
    private static void Txt(string txt, Font f, StringAlignment al, ref Ctx a)
    {
        // In measuring mode drawing is skipped, but y still advances below, so the measured height
        // equals the drawn height.
        if (!a.medir)
        {
            // NoClip: no Mono (libgdiplus) o recorte do retângulo fica preso na página impressa e some com as linhas seguintes.
            using var fmt = new StringFormat(a.fmt) { Alignment = al, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip,
                                                      Trimming = StringTrimming.EllipsisCharacter };
            // Saving and restoring the graphics state keeps the text scale from piling up across
            // calls. Lines and images drawn outside Txt stay unscaled.
            var st = a.g.Save();
            if (a.esc > 0) a.g.ScaleTransform(a.esc, a.esc);
            a.g.DrawString(txt, f, Brushes.Black, new RectangleF(a.x, a.y, a.w, LnH(f, ref a)), fmt);
            a.g.Restore(st);
        }
        a.y += LnH(f, ref a);
    }

    /// <summary>Uma linha: esquerda |separação dinâmica| direita, cortando a esquerda se não couber.</summary>
    private static void Par(string esq, string dir, Font f, ref Ctx a)
    {
        // Worked case: with c = 20, esq of 16 chars and dir "10,00" (5), 16+5+1 = 22 > 20, so esq
        // is cut to 20-5-1 = 14 chars and padded to 15, and the line ends up exactly 20 columns
        // wide with dir flush right.
        int c = Cols(f, ref a);
        esq ??= ""; dir ??= "";
        if (esq.Length + dir.Length + 1 > c)
            esq = (c - dir.Length - 1) > 0 ? esq[..Math.Min(esq.Length, c - dir.Length - 1)] : "";
        Txt(esq.PadRight(Math.Max(0, c - dir.Length)) + dir, f, ref a);
    }

    /// <summary>Traço que sempre cabe na largura do papel.</summary>
    private static void Sep(ref Ctx a) => Txt(new string('-', Cols(a.fnt, ref a)), a.fnt, ref a);

    /// <summary>Avança o cursor vertical.</summary>
    private static void Gap(float h, ref Ctx a) => a.y += h;

    /// <summary>Número no formato brasileiro (0,00).</summary>
    internal static string Br(decimal v) => v.ToString("N2", PtBr);

    /// <summary>Quebra o texto em linhas de até <paramref name="cols"/> caracteres.</summary>
    internal static IEnumerable<string> QuebrarTexto(string texto, int cols)
    {
        foreach (var linha in (texto ?? "").Replace("\r", " ").Split('\n'))
        {
            string atual = "";
            foreach (var p in linha.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (atual.Length == 0) atual = p;
                else if (atual.Length + 1 + p.Length <= cols) atual += " " + p;
                else { yield return atual; atual = p; }
            }
            // Flushes the last partial line; an empty or blank paragraph yields nothing.
            if (atual.Length > 0) yield return atual;
        }
    }

    /// <summary>
    /// Fiscal receipt: takes the number and series from the note and turns on the QR code and
    /// access-key section.
    /// </summary>
    public static void Imprimir(NotaFiscal nota, Venda venda,
                                 IReadOnlyList<VendaPagamento> pagamentos, decimal troco,
                                 bool forcarPreview = false, bool forcarImpressao = false)
        => ImprimirInterno(nota, venda, pagamentos, troco, true, nota.Numero, nota.Serie, forcarPreview, forcarImpressao);

    /// <summary>Cupom DNF (venda não-fiscal NUMERADA). Sem QR/SEFAZ — só o cabeçalho de venda.</summary>
    public static void ImprimirDnf(Venda venda, IReadOnlyList<VendaPagamento> pagamentos,
                                    decimal troco, int numero,
                                    bool forcarPreview = false, bool forcarImpressao = false)
        => ImprimirInterno(null, venda, pagamentos, troco, false, numero, 0, forcarPreview, forcarImpressao);

    /// <summary>Cupom não-fiscal de ORÇAMENTO (sem numeração fiscal; não mexe no NFC-e nem no DNF).</summary>
    public static void ImprimirOrcamento(Venda venda, int numero,
                                          bool forcarPreview = false, bool forcarImpressao = false)
        => ImprimirInterno(null, venda, new List<VendaPagamento>(), 0, false, numero, 0,
                           forcarPreview, forcarImpressao, orcamento: true);

    /// <summary>fiscal=true: NFC-e completa com QR; false: cupom DNF (sem QR/SEFAZ, só dados). orcamento=true: cupom de orçamento numerado.</summary>
    private static void ImprimirInterno(NotaFiscal? nota, Venda venda,
                                 IReadOnlyList<VendaPagamento> pagamentos, decimal troco,
                                 bool fiscal, int numero, int serie,
                                 bool forcarPreview, bool forcarImpressao, bool orcamento = false)
    {
        string qrConteudo;
        string chave;
        var cfg = ConfiguracaoFiscalRepositorio.AtualParaImpressao();
        var emit = EmpresaRepositorio.Atual();
        // Only items with TipoItem "P" go on the receipt, so counts and totals in Render cover
        // just these rows.
        var itens = VendaRepositorio.Itens(venda.Id).Where(i => i.TipoItem == "P").ToList();
        if (fiscal && nota != null)
        {
            (qrConteudo, chave) = ExtrairQr(nota);
        }
        else
        {
            qrConteudo = ""; chave = "";
        }
        // papel térmico: área útil de 72 mm (bobina 80) ou 48 mm (bobina 58);
        // em A4 usa a largura configurada
        var largMm = cfg.CupomLarguraMm is 58 or 80 ? cfg.CupomLarguraMm : 80;
        var termalMm = cfg.CupomPapelA4 ? largMm :
                       largMm == 80 ? 72 : largMm == 58 ? 48 : largMm;
        var larguraCentesimos = (int)Math.Round(termalMm / 25.4 * 100);
        // The QR falls back to the access key when the XML has no qrCode element. GerarQr returns
        // null for a blank input, and then no QR is drawn.
        Bitmap? qr = fiscal ? GerarQr(string.IsNullOrWhiteSpace(qrConteudo) ? chave : qrConteudo) : null;

        using var doc = new PrintDocument();
        doc.DocumentName = fiscal ? $"NFC-e {numero}" : orcamento ? $"Orcamento {numero}" : $"Venda {numero}";
        if (!string.IsNullOrWhiteSpace(cfg.CupomImpressora))
            doc.PrinterSettings.PrinterName = cfg.CupomImpressora;
        // With zero margins, the coordinates in Render are measured from the paper edge, so Render
        // adds its own 8-unit side margin and 10-unit top.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // First pass in measuring mode: the returned y is the content height used for the
        // roll-paper length below.
        float alturaCent = Render(doc.PrinterSettings.GraficosDeMedida(),
                                  larguraCentesimos, emit, venda, nota, cfg, itens,
                                  pagamentos, troco, chave, qr, fiscal, numero, serie,
                                  medir: true, orcamento: orcamento);
        if (cfg.CupomPapelA4)
        {
            doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        }
        else
        {
            // Roll paper gets a custom page exactly as tall as the measured content plus 12, so
            // the printer feeds no blank length. A4 keeps a fixed 827×1169 page.
            doc.DefaultPageSettings.PaperSize = new PaperSize("Cupom", larguraCentesimos,
                                  (int)Math.Ceiling(alturaCent) + 12);
        }
        doc.PrintPage += (_, e) =>
        {
            if (cfg.CupomPapelA4)
            {
                // On A4 the receipt column is shifted 60 right and 40 down from the page corner.
                e.Graphics.TranslateTransform(60, 40);
            }
            Render(e.Graphics, larguraCentesimos, emit, venda, nota, cfg, itens,
                   pagamentos, troco, chave, qr, fiscal, numero, serie, medir: false, orcamento: orcamento, escTexto: EscalaTexto(doc));
        };
        // Prints directly only when the configured printer is valid and either printing is forced
        // or automatic printing is on and preview is not forced. Every other case opens the
        // preview.
        if (doc.PrinterSettings.IsValid && (forcarImpressao || (cfg.CupomImprimirAuto && !forcarPreview)))
            doc.Print();
        else
            PreviewImpressao.Mostrar(doc, fiscal ? "Horizon Gestão — Cupom NFC-e" : "Horizon Gestão — Cupom");
        // The PrintPage handler draws this bitmap, so it is released only after the print or
        // preview call has returned.
        qr?.Dispose();
    }

    /// <summary>Monta um cupom de exemplo com layout/dados ATUAIS (não precisa ter venda).</summary>
    public static Bitmap PreviewCupom(ConfiguracaoFiscal cfg, bool fiscal)
    {
        var emit = EmpresaRepositorio.Atual();
        var largMm = cfg.CupomLarguraMm is 58 or 80 ? cfg.CupomLarguraMm : 80;
        var termalMm = largMm == 80 ? 72 : largMm == 58 ? 48 : largMm;
        int larg = (int)Math.Round(termalMm / 25.4 * 100);
        var venda = new Venda { Numero = 123, Data = DateTime.Today.ToString("dd/MM/yyyy"),
            ClienteId = 0, ClienteNome = "Consumidor", DescontoValor = 0, TaxaEntrega = 0 };
        var itens = new List<VendaItem> {
            new() { TipoItem = "P", Descricao = "ITEM DE EXEMPLO", Quantidade = 1, ValorUnitario = 10m, ValorTotal = 10m },
            new() { TipoItem = "P", Descricao = "OUTRO ITEM DE EXEMPLO", Quantidade = 2, ValorUnitario = 5m, ValorTotal = 10m } };
        var pgtos = new List<VendaPagamento> { new() { Meio = "DINHEIRO", Valor = 20m } };
        float alt;
        // A 1×1 bitmap at 100 DPI gives a Graphics whose units match hundredths of an inch, so the
        // measuring pass agrees with the final bitmap size.
        using (var bmpM = new Bitmap(1, 1))
        {
            bmpM.SetResolution(100F, 100F);
            using var gm = Graphics.FromImage(bmpM);
            alt = Render(gm, larg, emit, venda, null, cfg, itens, pgtos, 0m, "", null, fiscal, 123, 1, medir: true);
        }
        // Bitmap height is the measured content plus 12, matching the padding used for roll paper.
        var bmp = new Bitmap(larg, (int)Math.Ceiling(alt) + 12);
        bmp.SetResolution(100F, 100F);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            Render(g, larg, emit, venda, null, cfg, itens, pgtos, 0m, "", null, fiscal, 123, 1, medir: false);
        }
        return bmp;
    }

    /// <summary>Logo do emitente convertida para tons de cinza. null se não houver.</summary>
    internal static Bitmap? LogoCupomCinza(Empresa emit)
    {
        Bitmap? src = null;
        try { src = QuaviVex.App.Infra.ImagemUtil.LogoBitmap(emit); } catch { }
        if (src is null) return null;
        try
        {
            // The copy is cleared to white first, so transparent areas of the source print as
            // white rather than black.
            var cinza = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(cinza);
            g.Clear(Color.White);
            // Each output channel gets the same weighted sum 0.299 R + 0.587 G + 0.114 B, the
            // usual luminance weights, which produces gray. Alpha passes through unchanged.
            var cm = new ColorMatrix(new[]
            {
                new[]{0.299f, 0.299f, 0.299f, 0, 0},
                new[]{0.587f, 0.587f, 0.587f, 0, 0},
                new[]{0.114f, 0.114f, 0.114f, 0, 0},
                new[]{0f, 0f, 0f, 1, 0},
                new[]{0f, 0f, 0f, 0, 1}
            });
            using var attr = new ImageAttributes();
            attr.SetColorMatrix(cm);
            g.DrawImage(src, new Rectangle(0, 0, cinza.Width, cinza.Height),
                        0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attr);
            return cinza;
        }
        catch { return null; }
        finally { src.Dispose(); }
    }

    /// <summary>
    /// Lays out the whole sale receipt from top to bottom and returns the final y. With medir true,
    /// it only computes that height. The caller must pass the same arguments in both passes, or the
    /// paper size will not match the drawn content.
    /// </summary>
    private static float Render(Graphics g, int largura, Empresa emit, Venda venda,
                               NotaFiscal? nota, ConfiguracaoFiscal cfg,
                               IReadOnlyList<VendaItem> itens,
                               IReadOnlyList<VendaPagamento> pagamentos, decimal troco,
                               string chave, Bitmap? qr, bool fiscal, int numero, int serie,
                               bool medir, bool orcamento = false, float escTexto = 1f)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Bare amount formatter with no currency prefix, used in item and total columns.
        string M(decimal kv) => kv.ToString("N2", PtBr);
        using var fnt = new Font("Consolas", 8f);
        using var bold = new Font("Consolas", 8f, FontStyle.Bold);
        using var big = new Font("Consolas", 11f, FontStyle.Bold);
        using var huge = new Font("Consolas", 12f, FontStyle.Bold);
        using var small = new Font("Consolas", 7f);
        // margem esquerda de 8 e direita de 8; topo em 10
        var a = new Ctx { g = g, fnt = fnt, fmt = StringFormat.GenericTypographic, esc = escTexto,
                          w = largura - 16, medir = medir, x = 8, y = 10 };

        // True when the settings are not in production. It drives the homologation warning in the
        // fiscal block.
        bool prod = !cfg.Producao;

        var impCfg = QuaviVex.Core.Data.ConfiguracaoPdvRepositorio.Atual();

        // ---------------- Cabeçalho do emitente ----------------
        // logo do emitente (acima da razão social) em tons de cinza
        if (cfg.CupomImprimirLogo)
        using (var logo = LogoCupomCinza(emit))
        if (logo != null)
        {
            // Logo height is 16 mm on 58 mm paper and 20 mm otherwise: 20/25.4*100 ≈ 78.7 units. A
            // 400×100 logo would then be 315 wide. If that is wider than w (e.g. 267), the width
            // is clamped to 267 and the height rescaled to 66.75, keeping the aspect ratio.
            float alt = (float)((cfg.CupomLarguraMm == 58 ? 16f : 20f) / 25.4 * 100);   // ~16/20 mm
            float larg = alt * logo.Width / logo.Height;
            if (larg > a.w) { larg = a.w; alt = larg * logo.Height / logo.Width; }
            if (!a.medir) a.g.DrawImage(logo, a.x + (a.w - larg) / 2f, a.y, larg, alt);
            a.y += alt + 4;
        }
        // Seções do cupom: cada campo imprime só se marcado para o tipo de cupom;
        // mais de um campo aparece empilhado.
        bool doFant = cfg.CupomMostra("fantasia", fiscal) && !string.IsNullOrWhiteSpace(emit.NomeFantasia);
        // The legal name is skipped when it equals the trade name, ignoring case and surrounding
        // spaces, so the same name is not printed twice. When both are shown, the legal name uses
        // the small font.
        bool doRazao = cfg.CupomMostra("razao", fiscal) && !string.IsNullOrWhiteSpace(emit.RazaoSocial)
                       && !(doFant && string.Equals(emit.RazaoSocial.Trim(),
                                                    emit.NomeFantasia.Trim(), StringComparison.OrdinalIgnoreCase));
        if (doFant) Txt(emit.NomeFantasia, big, StringAlignment.Center, ref a);
        if (doRazao) Txt(emit.RazaoSocial, doFant ? small : big, StringAlignment.Center, ref a);
        var linhasDoc = new List<string>();
        if (cfg.CupomMostra("cnpj", fiscal) && !string.IsNullOrWhiteSpace(emit.Cnpj))
            linhasDoc.Add($"CNPJ {emit.Cnpj}");
        if (cfg.CupomMostra("ie", fiscal) && !string.IsNullOrWhiteSpace(emit.InscricaoEstadual))
            linhasDoc.Add($"IE {emit.InscricaoEstadual}");
        if (linhasDoc.Count > 0)
            Txt(string.Join("  ", linhasDoc), small, StringAlignment.Center, ref a);
        if (cfg.CupomMostra("endereco", fiscal))
        {
            // Printed whenever the address section is enabled, even if some fields are empty; only
            // the contact line checks its fields.
            Txt($"{emit.Logradouro}, {emit.Numero} - {emit.Bairro}", small, StringAlignment.Center, ref a);
            Txt($"{emit.Municipio} - {emit.Uf}", small, StringAlignment.Center, ref a);
        }
        if (cfg.CupomMostra("contato", fiscal))
        {
            var contato = new List<string>();
            if (!string.IsNullOrWhiteSpace(emit.Telefone)) contato.Add($"Fone: {emit.Telefone}");
            if (!string.IsNullOrWhiteSpace(emit.Email)) contato.Add(emit.Email);
            if (contato.Count > 0) Txt(string.Join("  ", contato), small, StringAlignment.Center, ref a);
        }

        Sep(ref a);
        if (fiscal)
        {
            Txt("DANFE NFC-e - Documento Auxiliar da", small, StringAlignment.Center, ref a);
            Txt("Nota Fiscal de Consumidor Eletronica", small, StringAlignment.Center, ref a);
        }
        else if (orcamento)
        {
            Txt("ORCAMENTO", big, StringAlignment.Center, ref a);
            Txt("Nao e documento fiscal", small, StringAlignment.Center, ref a);
        }
        else
        {
            Txt("COMPROVANTE DE VENDA", bold, StringAlignment.Center, ref a);
            Txt("DOCUMENTO NAO FISCAL", small, StringAlignment.Center, ref a);
        }
        Sep(ref a);
        Par("ITEM DESCRICAO", "VL TOTAL", bold, ref a);
        Sep(ref a);
        int n = 0;
        foreach (var it in itens)
        {
            n++;
            // The description is cut to three columns short of the line, leaving room for the
            // two-digit counter and a space.
            Txt($"{n:00} {Trunc(it.Descricao, Cols(fnt, ref a) - 3)}", fnt, ref a);
            // Linha de qtd×unitário e total: SEMPRE preço de lista × qtd; se houve
            // promoção, uma linha extra mostra o abatimento (economia) logo abaixo.
            decimal listaTotal = Math.Round(it.Quantidade * it.ValorUnitario, 2);
            // Clamped at zero, so an item charged above list price shows its charged total and no
            // reduction lines.
            decimal abatimento = Math.Max(0m, listaTotal - it.ValorTotal);
            Par($"     {it.Quantidade.ToString("0.##", PtBr)} x {M(it.ValorUnitario)}",
                M(abatimento > 0 ? listaTotal : it.ValorTotal), fnt, ref a);
            if (abatimento > 0)
            {
                // Promotion discount is capped by the actual reduction; whatever is left is shown
                // as a plain discount.
                decimal promo = Math.Min(abatimento, it.DescontoPromocao);
                if (promo > 0)
                {
                    // The promotion name gets the line width minus 25 columns, but never fewer
                    // than 4, leaving room for the indent, label and amount.
                    Par($"     PROMOCAO {Trunc(it.Promocao.ToUpperInvariant(), Math.Max(4, Cols(fnt, ref a) - 25))}",
                        "-" + M(promo), fnt, ref a);
                    // The promo/normal split line appears only when just part of the quantity had
                    // the promotion.
                    if (it.QtdPromocao > 0 && it.QtdPromocao < it.Quantidade)
                        Txt($"     {it.QtdPromocao.ToString("0.##", PtBr)} UN PROMO, {(it.Quantidade - it.QtdPromocao).ToString("0.##", PtBr)} UN NORMAL", fnt, ref a);
                }
                var outros = abatimento - promo;
                if (outros > 0) Par("     DESCONTO", "-" + M(outros), fnt, ref a);
            }
        }

        Sep(ref a);
        // Totais: subtotal pelo preço de lista, abatimentos de promoção/desconto
        // e taxa de entrega, fechando no total cobrado
        decimal tProd = itens.Sum(i => i.ValorTotal);
        decimal tListaCupom = itens.Sum(i => Math.Round(i.Quantidade * i.ValorUnitario, 2));
        decimal tDescAuto = Math.Max(0, tListaCupom - tProd);
        decimal promoCupom = Math.Min(tDescAuto, itens.Sum(i => i.DescontoPromocao));
        decimal desc = venda.DescontoValor;
        decimal taxa = venda.TaxaEntrega;
        decimal totalF = tProd - desc + taxa;
        Par("QTD. ITENS", n.ToString(), fnt, ref a);
        // The breakdown block appears only when something separates the subtotal from the total.
        // Otherwise only the item count and the total are printed.
        if (desc > 0 || taxa > 0 || tDescAuto > 0)
        {
            Par("SUBTOTAL R$", M(tDescAuto > 0 ? tListaCupom : tProd), fnt, ref a);
            // Promotion lines are grouped by promotion name and summed, so two items under the
            // same promotion give a single line.
            foreach (var gp in itens.Where(i => i.DescontoPromocao > 0 && i.Promocao.Length > 0)
                                    .GroupBy(i => i.Promocao))
                Par($"PROMOCAO {gp.Key.ToUpperInvariant()}", "-" + M(gp.Sum(i => i.DescontoPromocao)), fnt, ref a);
            if (tDescAuto - promoCupom > 0) Par("DESCONTO ITENS R$", "-" + M(tDescAuto - promoCupom), fnt, ref a);
            if (desc > 0) Par("DESCONTO R$", "-" + M(desc), fnt, ref a);
            if (taxa > 0) Par("TAXA ENTREGA R$", "+" + M(taxa), fnt, ref a);
        }
        Gap(2, ref a);
        Par("TOTAL R$", M(totalF), huge, ref a);
        // The savings line adds item reductions and the sale-level discount; delivery fees do not
        // offset it.
        if (tDescAuto + desc > 0)
            Txt($"VOCE ECONOMIZOU R$ {M(tDescAuto + desc)}", bold, StringAlignment.Center, ref a);
        Sep(ref a);

        // Quotes have no payments, so the payment and change block is left out.
        if (!orcamento)
        {
            Txt("FORMA DE PAGAMENTO", bold, StringAlignment.Near, ref a);
            foreach (var p in pagamentos)
                Par($"  {p.Meio}", $"R$ {M(p.Valor)}", fnt, ref a);
            if (troco > 0)
                Par("  TROCO", $"R$ {M(troco)}", fnt, ref a);
            Sep(ref a);
        }
        // The registered customer's name and document take priority. The sale's own document is
        // used only when the registered one does not clean to 11 or 14 digits (CPF or CNPJ
        // length).
        var cliVenda = venda.ClienteId > 0 ? ClienteRepositorio.Obter(venda.ClienteId) : null;
        var nomeCli = (cliVenda?.Nome ?? venda.ClienteNome ?? "").Trim();
        string cpfCli = Formatadores.LimparDocumento(cliVenda?.CpfCnpj);
        if (cpfCli.Length != 11 && cpfCli.Length != 14)
            cpfCli = Formatadores.LimparDocumento(venda.ClienteDoc);
        // "Consumidor" genérico é tratado como não identificado
        bool identificou = nomeCli.Length > 0 &&
                           !nomeCli.Equals("Consumidor", StringComparison.OrdinalIgnoreCase);
        // With a valid document, the line always starts with CONSUMIDOR and adds the name only
        // when the customer was identified. A name without a document prints as CLIENTE.
        if (cpfCli.Length == 11 || cpfCli.Length == 14)
            Txt(identificou
                ? $"CONSUMIDOR: {nomeCli} - {Formatadores.CpfCnpj(cpfCli)}"
                : $"CONSUMIDOR: CPF/CNPJ {Formatadores.CpfCnpj(cpfCli)}", fnt, StringAlignment.Near, ref a);
        else if (identificou)
            Txt($"CLIENTE: {nomeCli}", fnt, StringAlignment.Near, ref a);
        else
            Txt("CONSUMIDOR NAO IDENTIFICADO", fnt, StringAlignment.Near, ref a);
        Sep(ref a);
        // Entrega (pedido delivery): mostra onde entregar com nome, endereço e fone.
        if (venda.Entrega && impCfg.MostrarEnderecoEntregaCupom)
        {
            Txt("ENTREGAR EM:", bold, StringAlignment.Near, ref a);
            if (!string.IsNullOrWhiteSpace(venda.EntregaNome))
                Txt(venda.EntregaNome, fnt, StringAlignment.Near, ref a);
            // The delivery address is wrapped to the current column count, so long addresses
            // continue on the next lines instead of being cut off by the ellipsis.
            foreach (var linha in QuebrarTexto(venda.EntregaResumo(), Cols(fnt, ref a)))
                Txt(linha, fnt, StringAlignment.Near, ref a);
            if (!string.IsNullOrWhiteSpace(venda.EntregaTelefone))
                Txt("Fone: " + venda.EntregaTelefone, fnt, StringAlignment.Near, ref a);
            Sep(ref a);
        }
        if (fiscal && nota != null)
        {
            // Any status other than AUTORIZADA is shown in brackets before the number, so an
            // unauthorized note is visibly marked.
            var titSit = nota.Status == "AUTORIZADA" ? "" : $"[{nota.Status.ToString().ToUpper()}] ";
            Txt($"{titSit}NFC-e No {numero}  Serie {serie}", fnt, StringAlignment.Center, ref a);
            Txt($"Emissao: {nota.DataEmissao}", small, StringAlignment.Center, ref a);
            if (prod)
            {
                Sep(ref a);
                Txt("EMITIDA EM AMBIENTE DE HOMOLOGACAO", bold, StringAlignment.Center, ref a);
                Txt("SEM VALOR FISCAL", bold, StringAlignment.Center, ref a);
            }
            if (!string.IsNullOrWhiteSpace(nota.Protocolo))
                Txt($"Protocolo: {nota.Protocolo}", small, StringAlignment.Center, ref a);
            if (!string.IsNullOrWhiteSpace(chave))
            {
                Sep(ref a);
                Txt("Consulte pela Chave de Acesso em", small, StringAlignment.Center, ref a);
                Txt("www.nfce.fazenda.gov.br", small, StringAlignment.Center, ref a);
                // The key is shown in groups of four digits and wrapped to the line width.
                foreach (var l in QuebrarTexto(FormatarChave(chave), Cols(fnt, ref a))) Txt(l, fnt, StringAlignment.Center, ref a);
            }
            if (qr != null)
            {
                a.y += 4;
                // The QR is drawn as a square at most 120 units wide, centered. y moves past it
                // plus 4, so the measuring pass reserves the same space.
                int tam = Math.Min(a.w, 120);
                if (!a.medir) a.g.DrawImage(qr, a.x + (a.w - tam) / 2, a.y, tam, tam);
                a.y += tam + 4;
            }
        }
        else if (orcamento)
        {
            Txt($"ORCAMENTO No {numero}", fnt, StringAlignment.Center, ref a);
            Txt($"Emissao: {venda.Data}", small, StringAlignment.Center, ref a);
            Sep(ref a);
            Txt("VALIDADE: 7 DIAS", bold, StringAlignment.Center, ref a);
            Txt("Valores sujeitos a alteracao e", small, StringAlignment.Center, ref a);
            Txt("disponibilidade de estoque.", small, StringAlignment.Center, ref a);
        }
        else
        {
            Txt($"VENDA No {numero}", fnt, StringAlignment.Center, ref a);
            // Non-fiscal and quote receipts take the emission text from the sale's stored date
            // string, as is.
            Txt($"Emissao: {venda.Data}", small, StringAlignment.Center, ref a);
            Sep(ref a);
            Txt("*** SEM VALOR FISCAL ***", bold, StringAlignment.Center, ref a);
            Txt("Documento nao fiscal (MEI)", small, StringAlignment.Center, ref a);
        }
        Sep(ref a);
        // Observations print only on non-fiscal and quote receipts.
        if (!fiscal && !string.IsNullOrWhiteSpace(venda.Observacoes))
        {
            Txt("OBSERVACAO", bold, StringAlignment.Near, ref a);
            foreach (var ln in QuebrarTexto(venda.Observacoes, Cols(fnt, ref a)))
                Txt(ln, fnt, StringAlignment.Near, ref a);
            Sep(ref a);
        }
        var msgCupom = impCfg.MensagemCupom;
        if (!string.IsNullOrWhiteSpace(msgCupom)) Txt(msgCupom, small, StringAlignment.Center, ref a);
        Txt("QuaviVex - PDV", small, StringAlignment.Center, ref a);
        a.y += 8;
        // The final y includes the 8-unit bottom padding. Callers add 12 more when sizing roll
        // paper.
        return a.y;   // altura final do conteúdo
    }

    /// <summary>
    /// Encodes the text as a QR with medium error correction at 8 pixels per module. It returns
    /// null on blank input or any encoding failure.
    /// </summary>
    private static Bitmap? GerarQr(string conteudo)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return null;
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(conteudo, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data);
            byte[] bytes = png.GetGraphic(8);
            using var ms = new System.IO.MemoryStream(bytes);
            using var tmp = new Bitmap(ms);
            // A GDI+ bitmap loaded from a stream needs that stream while it lives, so an
            // independent copy is returned and the stream and temporary bitmap can be disposed.
            return new Bitmap(tmp);
        }
        catch { return null; }
    }

    /// <summary>(QR Code da URL, Chave NF-e) do XML autorizado (ou assinado).</summary>
    private static (string qr, string chave) ExtrairQr(NotaFiscal nota)
    {
        var xml = !string.IsNullOrWhiteSpace(nota.XmlAutorizado) ? nota.XmlAutorizado : nota.XmlAssinado;
        string chave = nota.Chave ?? "";
        string qr = "";
        try
        {
            if (!string.IsNullOrWhiteSpace(xml))
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                qr = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "qrCode")?.Value?.Trim() ?? "";
                // The note's stored key wins. Only when it is blank is the key read from the
                // infNFe Id attribute, with the "NFe" prefix removed.
                if (string.IsNullOrWhiteSpace(chave))
                    chave = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")
                                ?.Attribute("Id")?.Value?.Replace("NFe", "").Trim() ?? "";
            }
        }
        catch { }
        return (qr, chave);
    }

    /// <summary>
    /// Cupom de fechamento (ou conferência) de caixa: abertura, suprimentos,
    /// sangrias, recebido em dinheiro, saldo, valor contado e diferença,
    /// totais por espécie e movimentos.
    /// </summary>
    public static void ImprimirFechamento(CaixaSessao sessao, ResumoCaixa r, decimal valorContado,
                                          bool ehZ, bool forcarPreview = false, bool forcarImpressao = false,
                                          IReadOnlyList<MovimentoCaixa>? movimentos = null,
                                          string? cabecalho = null)
    {
        var cfg = ConfiguracaoFiscalRepositorio.AtualParaImpressao();
        var emit = EmpresaRepositorio.Atual();
        var largMm = cfg.CupomLarguraMm is 58 or 80 ? cfg.CupomLarguraMm : 80;
        var termalMm = cfg.CupomPapelA4 ? largMm :
                       largMm == 80 ? 72 : largMm == 58 ? 48 : largMm;
        var larguraCentesimos = (int)Math.Round(termalMm / 25.4 * 100);

        using var doc = new PrintDocument();
        doc.DocumentName = $"Fechamento Caixa {sessao.Id}";
        if (!string.IsNullOrWhiteSpace(cfg.CupomImpressora))
            doc.PrinterSettings.PrinterName = cfg.CupomImpressora;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        float alt = RenderFechamento(doc.PrinterSettings.GraficosDeMedida(),
                                     larguraCentesimos, emit, sessao, r, valorContado, ehZ, true, movimentos, cabecalho);
        if (cfg.CupomPapelA4)
        {
            doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        }
        else
        {
            doc.DefaultPageSettings.PaperSize = new PaperSize("Fechamento", larguraCentesimos,
                                  (int)Math.Ceiling(alt) + 12);
        }
        doc.PrintPage += (_, e) =>
        {
            if (cfg.CupomPapelA4)
            {
                e.Graphics.TranslateTransform(60, 40);
            }
            RenderFechamento(e.Graphics, larguraCentesimos, emit, sessao, r, valorContado, ehZ, false, movimentos, cabecalho, EscalaTexto(doc));
        };
        if (doc.PrinterSettings.IsValid && (forcarImpressao || (cfg.CupomImprimirAuto && !forcarPreview)))
            doc.Print();
        else
            PreviewImpressao.Mostrar(doc, "Horizon Gestão — " + (cabecalho ?? (ehZ ? "Fechamento de Caixa" : "Conferência de Caixa")));
    }

    /// <summary>Fechamento/conferência pela tela de Caixa (parâmetros nomeados): com os movimentos (inclui os PIX do banco)
    /// e o título dado. O cabeçalho da empresa sai sempre; este cupom não tem perguntas de modelo.</summary>
    public static void ImprimirFechamento(CaixaSessao sessao, ResumoCaixa r, decimal valorContado, bool fechamento,
        bool incluirCabecalhoNfce, bool exibirPerguntasModelo, string? tituloFallback, IReadOnlyList<MovimentoCaixa>? movimentosComPix)
        => ImprimirFechamento(sessao, r, valorContado, fechamento, movimentos: movimentosComPix, cabecalho: tituloFallback);

    /// <summary>
    /// Closing-receipt layout. Its local functions mirror the Ctx helpers but capture x, y and w as
    /// closure variables, so calls do not need a cursor argument. Returns the content height plus
    /// 16.
    /// </summary>
    private static float RenderFechamento(Graphics g, int largura, Empresa emit, CaixaSessao sessao,
                                          ResumoCaixa r, decimal valorContado, bool ehZ, bool medir,
                                          IReadOnlyList<MovimentoCaixa>? movs = null,
                                          string? cabecalho = null, float escTexto = 1f)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int x = 8, w = largura - 16;
        float y = 10;
        // Unlike Render's formatter, this one includes the "R$ " prefix.
        string M(decimal v) => "R$ " + v.ToString("N2", PtBr);
        using var fnt = new Font("Consolas", 8f);
        using var bold = new Font("Consolas", 8f, FontStyle.Bold);
        using var big = new Font("Consolas", 11f, FontStyle.Bold);
        var fmt = StringFormat.GenericTypographic;

        void Txt(string txt, Font f, StringAlignment al = StringAlignment.Near)
        {
            if (!medir)
            {
                using var sf = new StringFormat(fmt) { Alignment = al, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip, Trimming = StringTrimming.EllipsisCharacter };
                var st = g.Save();
                // Scale is applied on every line, including when it is 1. Save and Restore keep it
                // from building up.
                g.ScaleTransform(escTexto, escTexto);
                g.DrawString(txt, f, Brushes.Black, new RectangleF(x, y, w, LnH(f)), sf);
                g.Restore(st);
            }
            y += LnH(f);
        }
        float LnH(Font f) => f.GetHeight(g) + 1.5f;
        float ColW(Font f) => g.MeasureString("00000000", f, 10000, fmt).Width / 8f;
        int Cols(Font f) => Math.Max(10, (int)(w / ColW(f)));
        void Par(string esq, string dir, Font f)
        {
            int c = Cols(f); esq ??= ""; dir ??= "";
            if (esq.Length + dir.Length + 1 > c)
                esq = (c - dir.Length - 1) > 0 ? esq[..Math.Min(esq.Length, c - dir.Length - 1)] : "";
            Txt(esq.PadRight(Math.Max(0, c - dir.Length)) + dir, f);
        }
        void Sep() => Txt(new string('-', Cols(fnt)), fnt);

        // Trade name, falling back to the legal name when the trade name is blank, cut to 40
        // characters.
        Txt(Trunc(string.IsNullOrWhiteSpace(emit.NomeFantasia) ? emit.RazaoSocial : emit.NomeFantasia, 40), bold, StringAlignment.Center);
        Txt((cabecalho ?? (ehZ ? "FECHAMENTO DE CAIXA" : "CONFERÊNCIA DE CAIXA")).ToUpperInvariant(), big, StringAlignment.Center);
        Sep();
        Par("Caixa nº", sessao.Id.ToString(), fnt);
        Par("Operador", Trunc(sessao.Operador, 20), fnt);
        Par("Abertura", sessao.AbertoEm, fnt);
        Txt("Emissão: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fnt);
        Sep();
        Par("(+) Abertura", M(r.Abertura), fnt);
        Par("(+) Suprimentos", M(r.Suprimentos), fnt);
        Par("(+) Receb. dinheiro", M(r.RecebidoDinheiro), fnt);
        Par("(-) Sangrias", M(r.Sangrias), fnt);
        if (r.SaidasDinheiro > 0)
            Par("(-) Saidas dinheiro", M(r.SaidasDinheiro), fnt);
        Sep();
        Par("= SALDO NA GAVETA", M(r.SaldoEsperado), bold);
        // Only the closing (Z) receipt shows the counted cash and the difference. Example: counted
        // 100,00 against an expected 95,00 gives +5,00 labeled SOBRA; a negative difference is
        // labeled FALTA.
        if (ehZ)
        {
            Par("  Valor contado", M(valorContado), fnt);
            decimal dif = valorContado - r.SaldoEsperado;
            Par(dif == 0 ? "  Diferença" : dif > 0 ? "  Diferença (SOBRA)" : "  Diferença (FALTA)", M(dif), bold);
        }
        Sep();
        Txt("POR FORMA DE PAGAMENTO", bold);
        if (r.PorEspecie.Count == 0) Txt("  (sem movimento)", fnt);
        // Each payment type is listed as it comes in r.PorEspecie, with its name cut to 22
        // characters.
        foreach (var (esp, val) in r.PorEspecie)
            Par($"  {Trunc(esp, 22)}", M(val), fnt);

        if (movs != null && movs.Count > 0)
        {
            Sep();
            Txt("MOVIMENTOS", bold);
            foreach (var mv in movs)
            {
                // Any movement type other than "ENTRADA" is shown with a minus sign.
                bool entrada = mv.Tipo == "ENTRADA";
                Txt($"{Trunc(mv.Data + "  " + mv.Descricao, 38)}", fnt);
                Par($"  {Trunc(string.IsNullOrWhiteSpace(mv.Especie) ? "-" : mv.Especie, 18)}",
                    (entrada ? "+ " : "- ") + mv.Valor.ToString("N2", PtBr), fnt);
            }
        }

        Sep();
        Txt(ehZ ? "*** CAIXA FECHADO ***" : "*** CONFERÊNCIA - CAIXA ABERTO ***", fnt, StringAlignment.Center);
        Txt("Documento sem valor fiscal", fnt, StringAlignment.Center);
        y += 16;
        return y;
    }

    /// <summary>Cupom do Relatório de Vendas (período × totais), impresso termal (mesma largura configurada).</summary>
    public static void ImprimirVendasPeriodo(DateTime de, DateTime ate, IReadOnlyList<Venda> vendas,
                                             bool forcarPreview = false, bool forcarImpressao = false)
    {
        var cfg = ConfiguracaoFiscalRepositorio.AtualParaImpressao();
        var emit = EmpresaRepositorio.Atual();
        var largMm = cfg.CupomLarguraMm is 58 or 80 ? cfg.CupomLarguraMm : 80;
        var termalMm = cfg.CupomPapelA4 ? largMm :
                       largMm == 80 ? 72 : largMm == 58 ? 48 : largMm;
        var larguraCentesimos = (int)Math.Round(termalMm / 25.4 * 100);

        using var doc = new PrintDocument();
        doc.DocumentName = "Vendas do Período";
        if (!string.IsNullOrWhiteSpace(cfg.CupomImpressora))
            doc.PrinterSettings.PrinterName = cfg.CupomImpressora;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        float alt = RenderVendasPeriodo(doc.PrinterSettings.GraficosDeMedida(),
                                         larguraCentesimos, emit, de, ate, vendas, medir: true);
        if (cfg.CupomPapelA4)
        {
            doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
        }
        else
        {
            doc.DefaultPageSettings.PaperSize = new PaperSize("Vendas", larguraCentesimos,
                                  (int)Math.Ceiling(alt) + 12);
        }
        doc.PrintPage += (_, e) =>
        {
            if (cfg.CupomPapelA4) e.Graphics.TranslateTransform(60, 40);
            RenderVendasPeriodo(e.Graphics, larguraCentesimos, emit, de, ate, vendas, medir: false, EscalaTexto(doc));
        };
        if (doc.PrinterSettings.IsValid && (forcarImpressao || (cfg.CupomImprimirAuto && !forcarPreview)))
            doc.Print();
        else
            PreviewImpressao.Mostrar(doc, "Horizon Gestão — Relatório de Vendas");
    }

    /// <summary>
    /// Lays out the period report: a header, one line per day with count and total, then overall
    /// count, average ticket and total. Returns the height plus 16.
    /// </summary>
    private static float RenderVendasPeriodo(Graphics g, int largura, Empresa emit, DateTime de,
                                             DateTime ate, IReadOnlyList<Venda> vendas, bool medir, float escTexto = 1f)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int x = 8, w = largura - 16;
        float y = 10;
        string M(decimal v) => "R$ " + v.ToString("N2", PtBr);
        using var fnt = new Font("Consolas", 8f);
        using var bold = new Font("Consolas", 8f, FontStyle.Bold);
        using var big = new Font("Consolas", 11f, FontStyle.Bold);
        var fmt = StringFormat.GenericTypographic;

        void Txt(string txt, Font f, StringAlignment al = StringAlignment.Near)
        {
            if (!medir)
            {
                using var sf = new StringFormat(fmt) { Alignment = al, FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip, Trimming = StringTrimming.EllipsisCharacter };
                var st = g.Save();
                g.ScaleTransform(escTexto, escTexto);
                g.DrawString(txt, f, Brushes.Black, new RectangleF(x, y, w, LnH(f)), sf);
                g.Restore(st);
            }
            y += LnH(f);
        }
        float LnH(Font f) => f.GetHeight(g) + 1.5f;
        float ColW(Font f) => g.MeasureString("00000000", f, 10000, fmt).Width / 8f;
        int Cols(Font f) => Math.Max(10, (int)(w / ColW(f)));
        void Par(string esq, string dir, Font f)
        {
            int c = Cols(f); esq ??= ""; dir ??= "";
            if (esq.Length + dir.Length + 1 > c)
                esq = (c - dir.Length - 1) > 0 ? esq[..Math.Min(esq.Length, c - dir.Length - 1)] : "";
            Txt(esq.PadRight(Math.Max(0, c - dir.Length)) + dir, f);
        }
        void Sep() => Txt(new string('-', Cols(fnt)), fnt);

        Txt(Trunc(string.IsNullOrWhiteSpace(emit.NomeFantasia) ? emit.RazaoSocial : emit.NomeFantasia, 40), bold, StringAlignment.Center);
        Txt("VENDAS DO PERIODO", big, StringAlignment.Center);
        Sep();
        Par("Periodo", de.ToString("dd/MM/yyyy") + " a " + ate.ToString("dd/MM/yyyy"), fnt);
        Txt("Emissao: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fnt);
        Sep();

        // Agrupado por dia, em ordem cronológica.
        var porDia = (from gr in vendas.GroupBy(v => Dia(v))
                      select new { Dia = gr.Key, Qtd = gr.Count(), Total = gr.Sum(z => z.ValorTotal) })
                     .OrderBy(z => DateTime.TryParseExact(z.Dia, "dd/MM/yyyy", PtBr,
                                                         System.Globalization.DateTimeStyles.None, out var dt) ? dt : DateTime.MinValue)
                     .ToList();
        Txt("POR DIA", bold);
        if (porDia.Count == 0) Txt("  (sem vendas no periodo)", fnt);
        foreach (var d in porDia)
            Par($"  {d.Dia} ({d.Qtd})", M(d.Total), fnt);

        Sep();
        decimal totalGeral = vendas.Sum(v => v.ValorTotal);
        int qtdTotal = vendas.Count;
        Par("Qtd. de vendas", qtdTotal.ToString(), fnt);
        // The average is rounded to cents and is zero with no sales, which avoids a division by
        // zero. Example: 100,00 over 3 sales gives 33,33.
        Par("Ticket medio", M(qtdTotal > 0 ? Math.Round(totalGeral / qtdTotal, 2) : 0m), fnt);
        Par("= TOTAL VENDIDO", M(totalGeral), bold);
        Sep();
        Txt("Documento sem valor fiscal", fnt, StringAlignment.Center);
        y += 16;
        return y;
    }

    /// <summary>
    /// Takes a stored date such as "dd/MM/yyyy HH:mm" and keeps the first 10 characters. Shorter
    /// strings are returned trimmed and whole, and null becomes empty.
    /// </summary>
    private static string Dia(Venda v)   // Data no formato dd/MM/yyyy (10 chars) → só o dia
    {
        var d = (v.Data ?? "").Trim();
        return d.Length >= 10 ? d[..10] : d;
    }

    /// <summary>O Mono (libgdiplus) desenha o texto da página impressa (PostScript) em pontos no lugar de centésimos
    /// de polegada: 100/72 maior e deslocado em relação às linhas e imagens. Na impressão real no Mono o texto
    /// é reduzido por 72/100; na pré-visualização (bitmap) e no Windows fica como está.</summary>
    private static float EscalaTexto(PrintDocument doc)
        => Type.GetType("Mono.Runtime") != null && doc.PrintController is not PreviewPrintController ? 0.72f : 1f;

    /// <summary>
    /// Keeps only digits. With exactly 44, it returns 11 space-separated groups of four. Any other
    /// count returns the input unchanged, and null becomes empty.
    /// </summary>
    private static string FormatarChave(string chave)
    {
        var dig = new string(chave?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
        if (dig.Length != 44) return chave ?? "";
        var grupos = new List<string>();
        for (int i = 0; i < 44; i += 4)
            grupos.Add(dig.Substring(i, Math.Min(4, 44 - i)));
        return string.Join(" ", grupos);
    }

    /// <summary>
    /// Trims, then cuts to max characters with no ellipsis; null becomes empty.
    /// </summary>
    private static string Trunc(string s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }
}

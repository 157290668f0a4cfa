using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>
/// Documento de venda/orçamento/pedido/OS em cupom térmico (58 ou 80 mm) — "comprovante/documento de
/// venda" da loja, SEM valor fiscal (igual à NFC-e, reusa a mesma configuração de impressora do cupom).
/// Imprime direto na impressora do cupom selecionada em Configuração Fiscal (ou na padrão do Windows).
/// </summary>
public static class VendaDocumentoTermico
{
    /// <summary>
    /// Lays the document out twice: first only measuring, to size the roll page, then drawing in
    /// PrintPage with the same arguments so the content matches the measured height.
    /// </summary>
    public static void Imprimir(Venda venda, IReadOnlyList<VendaItem> itens, bool forcarPreview = false, bool forcarImpressao = false)
    {
        // Canvas no tamanho útil do papel (72mm para bobina de 80mm, 48mm para 58mm), em centésimos de polegada.
        var cfg = ConfiguracaoFiscalRepositorio.AtualParaImpressao();
        var emit = EmpresaRepositorio.Atual();
        var cli = venda.ClienteId > 0 ? ClienteRepositorio.Obter(venda.ClienteId) : null;

        // Only 58 and 80 are accepted; any other configured width prints as 80 mm.
        var largura = cfg.CupomLarguraMm is 58 or 80 ? cfg.CupomLarguraMm : 80;
        var canvasMm = largura == 80 ? 72 : largura == 58 ? 48 : largura;
        // Converts mm to hundredths of an inch, the PaperSize unit: 72 mm gives 283, 48 mm gives
        // 189.
        int larguraCentesimos = (int)Math.Round(canvasMm / 25.4 * 100);

        using var doc = new PrintDocument();
        doc.DocumentName = $"{TipoVenda.Singular(venda.Tipo)} {venda.Numero}";
        if (!string.IsNullOrWhiteSpace(cfg.CupomImpressora)) doc.PrinterSettings.PrinterName = cfg.CupomImpressora;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0); // sem margem do papel
        // The page is exactly as tall as the measured content plus 12 of slack, so the roll is not
        // fed past the last line.
        var alturaCentesimos = (int)System.Math.Ceiling(Render(doc.PrinterSettings.GraficosDeMedida(),
            larguraCentesimos, emit, venda, cli, itens, cfg, medir: true)) + 12;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Bobina", larguraCentesimos, alturaCentesimos);
        doc.PrintPage += (_, e) => Render(e.Graphics, larguraCentesimos, emit, venda, cli, itens, cfg, medir: false);

        // Imprimir (forcarImpressao) → dispara direto. Com "imprimir ao concluir" ligado e sem pedido de
        // visualização → imprime direto na impressora do cupom. Nos demais casos abre o preview.
        if (doc.PrinterSettings.IsValid && (forcarImpressao || (cfg.CupomImprimirAuto && !forcarPreview)))
            doc.Print();
        else
            PreviewImpressao.Mostrar(doc, "Horizon Gestão — Documento de Venda");
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    // Área útil: recuo de 8px de cada lado, compartilhada pelo texto e pela logomarca.
    private static float Render(Graphics g, int largura, Empresa emit, Venda venda, Cliente? cli,
        IReadOnlyList<VendaItem> itens, ConfiguracaoFiscal cfg, bool medir)
    {
        // pt-BR money format: 1234.5 becomes "1.234,50".
        string M(decimal v) => v.ToString("N2", PtBr);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // These are in the same units as largura; the 16 removed is the 8 on each side.
        int x = 8, w = largura - 16;   // área útil: 8px de recuo em cada lateral
        float y = 10f;                 // 10px de recuo do topo
        var fnt = new Font("Consolas", 8f);

        // Mede a largura de 1 caractere (mono) para ajustar quantas colunas cabem;
        // o StringFormat tipográfico reduz o padding lateral do GDI+ a quase zero
        var fmt = StringFormat.GenericTypographic;
        // Mede 8 caracteres e divide por 8 para obter a largura real de um caractere mono.
        float ChW(Font f) => g.MeasureString("00000000", f, 10000, fmt).Width / 8f;
        // At least 10 columns, even if the font is wider than the usable area.
        int Cols(Font f) => Math.Max(10, (int)(w / ChW(f)));
        // Logomarca do cupom (a mesma do cupom de NFC-e), centralizada na área útil.
        void renderLogo()
        {
            if (!cfg.CupomImprimirLogo) return;
            using var logo = CupomNfcePrinter.LogoCupomCinza(emit);
            if (logo == null) return;
            // The logo is 16 mm tall on 58 mm paper and 20 mm otherwise (20 mm is about 78.7),
            // with width following the aspect ratio.
            float th = (float)((cfg.CupomLarguraMm == 58 ? 16f : 20f) / 25.4 * 100), tw = th * logo.Width / logo.Height;
            if (tw > w) { tw = w; th = tw * logo.Height / logo.Width; }   // cabe na área útil
            // y advances in both passes so the measured height includes the logo.
            if (!medir) g.DrawImage(logo, x + (w - tw) / 2f, y, tw, th);
            y += th + 4;      // margem fixa entre a logomarca e o emissor
        }
        void Centro(string txt, Font f, StringAlignment al = StringAlignment.Center)
        {
            if (!medir)
            {
                using var sf = new StringFormat(fmt);
                sf.Alignment = al;
                // NoWrap plus ellipsis keeps every call to exactly one row. Wrapping would make
                // the printed height differ from the measured one.
                sf.FormatFlags = StringFormatFlags.NoWrap;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(txt, f, Brushes.Black, new RectangleF(x, y, w, f.GetHeight(g) + 1.5f), sf);
            }
            // Each row takes the font height plus 1.5, in both passes.
            y += f.GetHeight(g) + 1.5f;
        }
        // linha de 2 colunas alinhadas nas mesmas margens do restante do cupom
        void LinhaKV(string esq, string dir, Font? f = null)
        {
            f ??= fnt;
            int c = Cols(f);
            esq ??= ""; dir ??= "";
            // The left text is cut so the right value stays whole. With 32 columns and "1.234,50",
            // the left keeps at most 23 characters; if the right side fills the row, the left is
            // dropped.
            if (esq.Length + dir.Length + 1 > c) esq = c - dir.Length - 1 > 0 ? esq[..Math.Min(esq.Length, c - dir.Length - 1)] : "";
            // Padding pushes the right value to end at the last column.
            Centro(esq.PadRight(Math.Max(0, c - dir.Length)) + dir, f, StringAlignment.Near);
        }
        void Linha() => Centro(new string('-', Cols(fnt)), fnt, StringAlignment.Near);
        // margem em branco entre blocos do cupom
        void Espaco(float h = 12) { y += h; }

        try
        {
            using var tituloFont = new Font("Consolas", 8f, FontStyle.Bold);
            using var empresaFont = new Font("Consolas", 11f, FontStyle.Bold);
            using var totalFont = new Font("Consolas", 12f, FontStyle.Bold);
            using var descFont = new Font("Consolas", 7f);

            if (cfg.CupomImprimirLogo) renderLogo();
            Centro(string.IsNullOrWhiteSpace(emit.NomeFantasia) ? emit.RazaoSocial : emit.NomeFantasia, empresaFont);
            if (!string.IsNullOrWhiteSpace(emit.RazaoSocial)) Centro(emit.RazaoSocial, descFont);
            if (!string.IsNullOrWhiteSpace(emit.Cnpj)) Centro("CNPJ " + emit.Cnpj, descFont);
            if (!string.IsNullOrWhiteSpace(emit.Logradouro))
                Centro($"{emit.Logradouro}, {emit.Numero} - {emit.Bairro}", descFont);
            if (!string.IsNullOrWhiteSpace(emit.Municipio)) Centro(emit.Municipio + " - " + emit.Uf, descFont);
            if (!string.IsNullOrWhiteSpace(emit.Telefone)) Centro("Fone: " + emit.Telefone, descFont);
            Linha();
            Centro(TipoVenda.Singular(venda.Tipo).ToUpperInvariant(), empresaFont);
            // The number is padded to 4 digits: 7 prints as "No 0007".
            LinhaKV($"No {venda.Numero:0000}", venda.Data, tituloFont);
            if (!string.IsNullOrWhiteSpace(venda.VendedorNome))
                Centro("Vendedor: " + venda.VendedorNome, descFont, StringAlignment.Near);
            Linha();
            Centro("CLIENTE", tituloFont, StringAlignment.Near);
            // The registered client's name wins; otherwise the name stored on the sale is used.
            Centro(string.IsNullOrWhiteSpace(cli?.RazaoSocial) ? venda.ClienteNome : cli!.RazaoSocial, fnt, StringAlignment.Near);
            var docCli = new string((cli?.CpfCnpj ?? "").Where(char.IsDigit).ToArray());
            // The document prints only when it has 11 or 14 digits once punctuation is removed,
            // and it prints as stored. A non-empty docCli implies cli is not null.
            if (docCli.Length is 11 or 14) Centro("CNPJ/CPF: " + cli!.CpfCnpj, descFont, StringAlignment.Near);
            if (!string.IsNullOrWhiteSpace(cli?.Telefone) || !string.IsNullOrWhiteSpace(cli?.Celular))
                Centro("Fone: " + (!string.IsNullOrWhiteSpace(cli?.Celular) ? cli?.Celular : cli?.Telefone), descFont, StringAlignment.Near);
            Linha();

            // Ordem de Serviço — dados técnicos/do atendimento, na mesma hierarquia do cabeçalho
            // (label 8pt em negrito + valor 7pt), só p/ venda.Tipo="ORDEM_SERVICO".
            if (venda.Tipo == "ORDEM_SERVICO")
            {
                Centro("ORDEM DE SERVICO", tituloFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsTecnico)) Centro("Tecnico: " + venda.OsTecnico, descFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsObjeto)) Centro("Objeto: " + venda.OsObjeto, descFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsTipoAtendimento)) Centro("Atendimento: " + venda.OsTipoAtendimento, descFont, StringAlignment.Near);
                Centro("Status: " + (string.IsNullOrWhiteSpace(venda.OsStatus) ? "Em Aberto" : venda.OsStatus), descFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsPrevisaoConclusao)) Centro("Prev. conclusao: " + venda.OsPrevisaoConclusao, descFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsGarantiaAte)) Centro("Garantia ate: " + venda.OsGarantiaAte, descFont, StringAlignment.Near);
                if (!string.IsNullOrWhiteSpace(venda.OsProblema))
                {
                    Centro("Problema relatado:", descFont, StringAlignment.Near);
                    foreach (var ln in QuebrarTexto(venda.OsProblema, Cols(fnt))) Centro(ln, descFont, StringAlignment.Near);
                }
                Linha();
            }

            // itens em 2 linhas (descrição largura total / qtd x unit à esquerda + subtotal à direita)
            // — frete/desconto aparecem só nos totais abaixo, não como linha de item.
            LinhaKV("ITEM DESCRICAO", "VL TOTAL", tituloFont);
            Linha();
            int nItens = 0;
            // Only P and S rows count as items and are numbered. Other rows reach the document
            // only through the totals.
            foreach (var i in itens.Where(i => i.TipoItem is "P" or "S"))
            {
                nItens++;
                // 3 columns are reserved for the "NN " prefix.
                Centro($"{nItens:00} {Truncar(i.Descricao, Cols(fnt) - 3)}", fnt, StringAlignment.Near);
                // A quantity of 3 prints as "3" and 2.5 as "2,5".
                LinhaKV($"     {i.Quantidade.ToString("0.###", PtBr)} x {M(i.ValorUnitario)}", M(i.ValorTotal));
            }
            Linha();
            LinhaKV("QTD. ITENS", nItens.ToString());

            // Totais — desconto, frete e outros aparecem aqui, só nos totais.
            if (venda.DescontoValor > 0) { LinhaKV("SUBTOTAL R$", M(venda.ValorProdutos)); LinhaKV("DESCONTO R$", "-" + M(venda.DescontoValor)); }
            if (venda.Frete > 0) LinhaKV("FRETE R$", M(venda.Frete));
            if (venda.Outros > 0) LinhaKV("OUTROS R$", M(venda.Outros));
            Espaco(2);
            LinhaKV("TOTAL R$", M(venda.ValorTotal), totalFont);
            Linha();

            if (!string.IsNullOrWhiteSpace(venda.CondicaoPagamento))
            {
                Centro("COND. PAGAMENTO", tituloFont, StringAlignment.Near);
                Centro(venda.CondicaoPagamento, fnt, StringAlignment.Near);
                Linha();
            }
            if (!string.IsNullOrWhiteSpace(venda.Observacoes))
            {
                Centro("OBSERVACOES", tituloFont, StringAlignment.Near);
                foreach (var ln in QuebrarTexto(venda.Observacoes, Cols(fnt))) Centro(ln, descFont, StringAlignment.Near);
                Linha();
            }
            Espaco(4);
            Centro("DOCUMENTO SEM VALOR FISCAL", descFont);
            Centro($"Emitido em {System.DateTime.Now:dd/MM/yyyy HH:mm}", descFont);
            Espaco(10);
            // The final y is the content height Imprimir uses for the page.
            return y;
        }
        finally { fnt.Dispose(); }
    }

    /// <summary>
    /// Null becomes empty, and a negative max gives an empty string.
    /// </summary>
    private static string Truncar(string s, int max) { s ??= ""; return s.Length > max ? s[..Math.Max(0, max)] : s; }

    /// <summary>
    /// Splits on line breaks, then wraps each line at the last space within cols. Example: cols 10
    /// and "abc defghijkl" give "abc" and "defghijkl". Empty lines come back as empty strings.
    /// </summary>
    private static IEnumerable<string> QuebrarTexto(string texto, int cols)
    {
        foreach (var orig in texto.Replace("\r", "").Split('\n'))
        {
            var linha = orig;
            while (linha.Length > cols)
            {
                int corte = linha.LastIndexOf(' ', Math.Min(cols, linha.Length - 1));
                // With no usable space, the line is cut hard at cols, so each pass shortens it.
                if (corte <= 0) corte = cols;
                yield return linha[..corte];
                linha = linha[corte..].TrimStart();
            }
            yield return linha;
        }
    }
}

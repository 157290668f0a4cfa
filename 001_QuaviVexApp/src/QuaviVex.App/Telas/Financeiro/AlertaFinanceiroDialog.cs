/*
 * Builds and shows a modal daily summary of payables and receivables that are overdue or due
 * today. MostrarSePreciso asks TituloRepositorio for up to four counts and open totals, depending
 * on the caller's permissions. It opens the dialog only when at least one count is positive. The
 * private constructor turns those numbers into colored rows, sizes the window from the row count,
 * and builds header, body and footer panels with buttons. The button clicked is stored in Acao,
 * which MostrarSePreciso returns after the dialog closes so the caller can navigate.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>
/// Resumo modal do que precisa de atenção hoje (contas a pagar/receber vencidas ou do dia).
/// Só aparece quando há algo relevante — não incomoda o operador sem motivo.
/// </summary>
public sealed class AlertaFinanceiroDialog : Form
{
    /// <summary>Dados do resumo (carregados antes de abrir a janela).</summary>
    private readonly record struct Dados(int PagarVencQtd, decimal PagarVenc, int PagarHojeQtd, decimal PagarHoje,
                                         int ReceberVencQtd, decimal ReceberVenc, int ReceberHojeQtd, decimal ReceberHoje);

    /// <summary>
    /// Set only by the click handlers of the Pagar and Receber buttons. Fechar, or closing the
    /// window, leaves it at its initial value.
    /// </summary>
    public AlertaAcao Acao { get; private set; }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Formats money with two decimals in pt-BR. For example, 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static string M(decimal v) => "R$ " + v.ToString("N2", PtBr);

    private AlertaFinanceiroDialog(Dados d)
    {
        // Each row carries a label, a formatted amount and an accent color. A row is added only
        // when its count is positive, so an empty category produces no card.
        var linhasPagar = new List<(string rotulo, string valor, Color cor)>();
        if (d.PagarVencQtd > 0) linhasPagar.Add(($"{d.PagarVencQtd} conta(s) vencida(s)", M(d.PagarVenc), UiTheme.Vermelho));
        if (d.PagarHojeQtd > 0) linhasPagar.Add(($"{d.PagarHojeQtd} vencendo hoje", M(d.PagarHoje), UiTheme.Primaria));

        var linhasReceber = new List<(string rotulo, string valor, Color cor)>();
        if (d.ReceberVencQtd > 0) linhasReceber.Add(($"{d.ReceberVencQtd} em atraso", M(d.ReceberVenc), UiTheme.Laranja));
        if (d.ReceberHojeQtd > 0) linhasReceber.Add(($"{d.ReceberHojeQtd} a receber hoje", M(d.ReceberHoje), UiTheme.Verde));

        bool temPagar = linhasPagar.Count > 0, temReceber = linhasReceber.Count > 0;
        // The header color follows urgency: red if any payable is overdue, orange if payables are
        // only due today, otherwise the primary color (receivables only).
        var corTopo = d.PagarVencQtd > 0 ? UiTheme.Vermelho : (d.PagarHojeQtd > 0 ? UiTheme.Laranja : UiTheme.Primaria);
        Color corTopoEsc = ControlPaint.Dark(corTopo, 0.1f);

        Text = "Resumo Financeiro do Dia";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = UiTheme.Cartao;
        Font = UiTheme.Base;
        var icone = UiTheme.IconeApp();
        if (icone != null) { Icon = icone; ShowIcon = true; }

        // conteúdo / layout
        const int cw = 468;
        int secoes = (temPagar ? 1 : 0) + (temReceber ? 1 : 0);
        int linhas = linhasPagar.Count + linhasReceber.Count;
        // Mirrors AdicionarSecao, which uses 26 px per section title and 58 px per card, plus
        // margins. For example, one section with two rows gives 12+26+116+6 = 160, so the client
        // height is 104+160+70 = 334.
        int alturaConteudo = 12 + secoes * 26 + linhas * 58 + 6;
        ClientSize = new Size(520, 104 + alturaConteudo + 70);

        var header = new Panel { Dock = DockStyle.Top, Height = 104 };
        string subtitulo = temPagar ? "Contas que precisam da sua atenção hoje" : "Recebimentos do dia";
        // Painting the header directly lets the gradient fill the whole panel. The fonts and brush
        // are created and disposed on every paint, and the date is read at paint time.
        header.Paint += (_, e) =>
        {
            using var fundo = new System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle, corTopo, corTopoEsc, 90f);
            e.Graphics.FillRectangle(fundo, header.ClientRectangle);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var fEmoji = new Font("Segoe UI Emoji", 26f);
            using var fTit = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
            using var fSub = new Font("Segoe UI", 9.5f);
            using var bSub = new SolidBrush(Color.FromArgb(235, 238, 255));
            e.Graphics.DrawString("📊", fEmoji, Brushes.White, 22f, 20f);
            e.Graphics.DrawString("Resumo Financeiro do Dia", fTit, Brushes.White, 70f, 24f);
            e.Graphics.DrawString($"{subtitulo}  ·  {DateTime.Now:dd/MM/yyyy}", fSub, bSub, 71f, 54f);
        };

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Cartao };
        // Running vertical position shared with the AdicionarSecao local function, which the calls
        // below advance. It must be declared before those calls.
        int y = 12;
        AdicionarSecao("A Pagar", "💸", linhasPagar);
        AdicionarSecao("A Receber", "💰", linhasReceber);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = UiTheme.Fundo };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        // NovoBotao fills this list as each button is created, so the list follows the creation
        // order below, and that is the order the buttons are added to the footer.
        var botoes = new List<BotaoArredondado>();
        BotaoArredondado btnFechar = NovoBotao("Fechar", UiTheme.Cartao, UiTheme.Texto, UiTheme.BordaForte, AlertaAcao.Nenhuma, false);
        BotaoArredondado? btnReceber = temReceber ? NovoBotao("Ver Contas a Receber", UiTheme.Cartao, UiTheme.Verde, UiTheme.Verde, AlertaAcao.Receber, false) : null;
        BotaoArredondado? btnPagar = temPagar ? NovoBotao("Ver Contas a Pagar", UiTheme.Acento, Color.White, null, AlertaAcao.Pagar, true) : null;
        foreach (var b in botoes) rodape.Controls.Add(b);
        // The buttons are right-aligned, so they are repositioned whenever the footer is resized.
        // This first call places them using the footer's current width.
        rodape.Resize += (_, _) => PosicionarBotoes();
        PosicionarBotoes();

        // In WinForms docking, controls added later dock first. The header and footer therefore
        // claim their edges, and the Fill body gets the space left between them.
        Controls.Add(corpo);
        Controls.Add(rodape);
        Controls.Add(header);
        // Enter triggers the most relevant action available: payables first, then receivables,
        // then Fechar. Esc always maps to Fechar.
        AcceptButton = btnPagar ?? btnReceber ?? btnFechar;
        CancelButton = btnFechar;

        void AdicionarSecao(string titulo, string emoji, List<(string rotulo, string valor, Color cor)> linhas)
        {
            // An empty section adds nothing and leaves y unchanged, which matches its zero
            // contribution in the height calculation.
            if (linhas.Count == 0) return;
            corpo.Controls.Add(new Label
            {
                Text = emoji + "  " + titulo, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                ForeColor = UiTheme.Sub, Location = new Point(26, y), BackColor = Color.Transparent
            });
            y += 26;
            foreach (var l in linhas)
            {
                var card = new PainelArredondado { Raio = 12, BackColor = UiTheme.Fundo, CorBorda = UiTheme.Borda,
                    Location = new Point(26, y), Size = new Size(cw, 50) };
                card.Controls.Add(new Panel { BackColor = l.cor, Size = new Size(5, 28), Location = new Point(12, 11) });
                card.Controls.Add(new Label
                {
                    Text = l.rotulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                    ForeColor = l.cor, Location = new Point(30, 8), BackColor = Color.Transparent
                });
                var lblV = new Label
                {
                    Text = l.valor, AutoSize = true, Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                    ForeColor = UiTheme.Texto, BackColor = Color.Transparent
                };
                card.Controls.Add(lblV);
                // Keeps the amount right-aligned 16 px from the card's edge if the card is
                // resized. The next line sets the initial position from cw and the label's
                // preferred width, because this handler does not run until a resize happens.
                card.Resize += (_, _) => lblV.Location = new Point(card.Width - 16 - lblV.Width, 14);
                lblV.Location = new Point(cw - 16 - lblV.PreferredWidth, 14);
                corpo.Controls.Add(card);
                y += 58;
            }
            y += 2;
        }

        BotaoArredondado NovoBotao(string txt, Color fundo, Color texto, Color? borda, AlertaAcao acao, bool primario)
        {
            var b = new BotaoArredondado
            {
                Text = txt, Raio = 12, Height = 42, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", primario ? 10f : 9.75f),
                BackColor = fundo, ForeColor = texto,
                Width = TextRenderer.MeasureText(txt, new Font("Segoe UI Semibold", 10f)).Width + 44
            };
            if (borda.HasValue) b.CorBorda = borda.Value;
            // Fechar relies on DialogResult.Cancel to close the modal dialog without touching
            // Acao. The other buttons store their action, set OK and close explicitly.
            if (acao == AlertaAcao.Nenhuma) b.DialogResult = DialogResult.Cancel;
            else b.Click += (_, _) => { Acao = acao; DialogResult = DialogResult.OK; Close(); };
            botoes!.Add(b);
            return b;
        }

        void PosicionarBotoes()
        {
            // Lays the buttons out right to left with a 26 px right margin and 8 px gaps, skipping
            // any not created. Pagar ends up rightmost, then Receber, then Fechar.
            int x = rodape.Width - 26;
            foreach (var b in new[] { btnPagar, btnReceber, btnFechar })
            {
                if (b == null) continue;
                x -= b.Width;
                b.Location = new Point(x, 14);
                x -= 8;
            }
        }
    }

    /// <summary>
    /// Mostra o resumo se houver algo relevante para o operador (o que ele pode ver).
    /// Retorna a ação escolhida para navegar, ou <see cref="AlertaAcao.Nenhuma"/>.
    /// </summary>
    public static AlertaAcao MostrarSePreciso(IWin32Window? owner, bool podePagar, bool podeReceber)
    {
        // Any exception while querying or showing the dialog is swallowed and reported as
        // AlertaAcao.Nenhuma, so a failure here never reaches the caller.
        try
        {
            // All counts start at zero. A section the operator has no permission for stays at zero
            // and therefore produces no rows.
            var d = new Dados();
            if (podePagar)
            {
                // Only Total and SomaAberto of each result are read, giving the count and the open
                // amount for the category.
                var venc = TituloRepositorio.Buscar("PAGAR", "", "Vencidos", 1, 1, 0);
                var hoje = TituloRepositorio.Buscar("PAGAR", "", "Vence hoje", 1, 1, 0);
                d = d with { PagarVencQtd = venc.Total, PagarVenc = venc.SomaAberto, PagarHojeQtd = hoje.Total, PagarHoje = hoje.SomaAberto };
            }
            if (podeReceber)
            {
                var venc = TituloRepositorio.Buscar("RECEBER", "", "Vencidos", 1, 1, 0);
                var hoje = TituloRepositorio.Buscar("RECEBER", "", "Vence hoje", 1, 1, 0);
                d = d with { ReceberVencQtd = venc.Total, ReceberVenc = venc.SomaAberto, ReceberHojeQtd = hoje.Total, ReceberHoje = hoje.SomaAberto };
            }
            // No dialog is shown when nothing is overdue or due today.
            if (d.PagarVencQtd <= 0 && d.PagarHojeQtd <= 0 && d.ReceberVencQtd <= 0 && d.ReceberHojeQtd <= 0)
                return AlertaAcao.Nenhuma;

            // The using disposes the form after the method returns, so Acao is read while the form
            // is still alive.
            using var dlg = new AlertaFinanceiroDialog(d);
            dlg.ShowDialog(owner);
            return dlg.Acao;
        }
        catch { return AlertaAcao.Nenhuma; }
    }
}

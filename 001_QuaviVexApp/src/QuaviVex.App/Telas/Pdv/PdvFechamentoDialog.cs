/*
 * Closes a cash register session in a dialog. It lists the amounts received per payment type and
 * the drawer calculation (opening float, top-ups and withdrawals leading to the expected cash),
 * then takes the counted drawer amount and updates the expected-versus-counted difference on every
 * keystroke. Two permission checks decide what is shown: without the totals permission the session
 * runs blind and hides the expected value and the difference. The caller reads Acao and
 * ValorContado after the dialog closes; only the Z closing refuses to proceed without a readable
 * count.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.App.Telas.Financeiro;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Diálogo de fechamento do caixa: totais recebidos + contagem da gaveta → diferença esperado x contado.</summary>
public sealed class PdvFechamentoDialog : Form
{
    public enum Resultado { Cancelado, LeituraX, FechamentoZ }
    /// <summary>
    /// Stays Cancelado unless Confirmar runs, so closing the window any other way leaves the caller
    /// with Cancelado.
    /// </summary>
    public Resultado Acao { get; private set; } = Resultado.Cancelado;
    /// <summary>
    /// Set only in Confirmar; for a Conferência with an empty or unreadable field it ends up 0.
    /// </summary>
    public decimal ValorContado { get; private set; }
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private readonly ResumoCaixa _r;
    private readonly CaixaArredondada _txtContado = new(false);
    private readonly Label _lblDif = new() { AutoSize = false, Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Amount returned by AlertaForaDoCaixa.Criar, kept so AtualizarDif can pass it to
    /// AlertaForaDoCaixa.Dica on every recalculation.
    /// </summary>
    private readonly decimal _foraDinheiro;

    public PdvFechamentoDialog(int caixaId, ResumoCaixa resumo)
    {
        _r = resumo;
        Text = "Fechamento de Caixa";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var ic = UiTheme.IconeApp(); if (ic != null) { Icon = ic; ShowIcon = true; }
        MinimizeBox = MaximizeBox = false;

        bool verTotais = Permissoes.Pdv("Visualizar Totais");
        bool verRecebimento = Permissoes.Pdv("Visualizar Totais Recebimento");
        // Either permission is enough to list receipts, but an empty PorEspecie falls back to the
        // no-permission message; a user with only the receipts permission sees the list but not
        // the expected cash.
        bool mostrarRecebimento = (verTotais || verRecebimento) && _r.PorEspecie.Count > 0;
        var sessao = CaixaSessaoRepositorio.Obter(caixaId); // abertura do caixa (operador/hora)
        int linhasRec = mostrarRecebimento ? _r.PorEspecie.Count : 1;
        // Body height grows with the list but never drops below 250: four entries give 40 + 120 +
        // 34 = 194, so 250; eight give 40 + 240 + 34 = 314.
        int recAltura = Math.Max(250, 40 + linhasRec * 30 + 34);

        // Alerta de dinheiro fora do caixa (ex.: sangria para o cofre, sem suprimento) — com o
        // valor sangrado, pra diferença de caixa ficar explicada aqui mesmo.
        var (alerta, foraDinheiro) = AlertaForaDoCaixa.Criar(caixaId);
        _foraDinheiro = foraDinheiro;
        // Header 78 + body + 24 + button bar 64, plus 46 for the alert strip; with a 250 body and
        // an alert that is 462.
        ClientSize = new Size(720, 78 + recAltura + 24 + 64 + (alerta == null ? 0 : 46));

        var icoHdr = Icones.Obter("financeiro", "🔒", 30);
        var header = new Panel { Dock = DockStyle.Top, Height = 78 };
        // Repainted from scratch each time, creating and disposing its fonts and brush per paint;
        // sessao and caixaId are captured from the constructor.
        header.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 15f);
            g.FillRectangle(grad, header.ClientRectangle);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(icoHdr, 22, 20, 30, 30);
            using var bigF = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
            using var subF = new Font("Segoe UI", 9.5f);
            using var subBrush = new SolidBrush(Color.FromArgb(222, 226, 255));
            g.DrawString($"Fechamento de Caixa nº {caixaId}", bigF, Brushes.White, 60, 14);
            // With no session record the subtitle is empty; a blank operator name is shown as a
            // dash.
            string info = sessao == null ? "" :
                "Operador: " + (string.IsNullOrWhiteSpace(sessao.Operador) ? "—" : sessao.Operador) +
                "   ·   Aberto " + sessao.AbertoEm;
            g.DrawString(info, subF, subBrush, 60, 46);
        };

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 8), BackColor = UiTheme.Fundo };
        corpo.Controls.Add(new Label { Text = "RECEBIDO POR FORMA", AutoSize = true, ForeColor = UiTheme.Sub, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), Location = new Point(0, 4) });
        int y = 30;
        if (mostrarRecebimento)
        {
            // PorEspecie holds (name, amount) pairs; each pair takes a 30-pixel row, which matches
            // the 30 used in the height formula above.
            foreach (var (esp, v) in _r.PorEspecie)
            {
                corpo.Controls.Add(new Label { Text = IconeEspecie(esp) + "  " + esp, AutoSize = false, Size = new Size(220, 24), ForeColor = UiTheme.Texto, Font = UiTheme.Base, Location = new Point(0, y) });
                corpo.Controls.Add(new Label { Text = "R$ " + v.ToString("N2", PtBr), AutoSize = false, Size = new Size(110, 24), TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Texto, Font = UiTheme.Negrito, Location = new Point(220, y) });
                y += 30;
            }
            corpo.Controls.Add(new Panel { Location = new Point(0, y + 2), Size = new Size(330, 1), BackColor = UiTheme.Borda });
            y += 12;
            // The total is only the sum of the listed amounts, not a separate figure from
            // ResumoCaixa.
            var tot = _r.PorEspecie.Sum(p => p.Item2);
            corpo.Controls.Add(new Label { Text = "Total recebido", AutoSize = false, Size = new Size(200, 26), ForeColor = UiTheme.Sub, Font = UiTheme.Negrito, Location = new Point(0, y) });
            corpo.Controls.Add(new Label { Text = "R$ " + tot.ToString("N2", PtBr), AutoSize = false, Size = new Size(130, 26), TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Primaria, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold), Location = new Point(200, y) });
        }
        else
        {
            // Sem permissão para ver valores do caixa: caixa cego, conta só a gaveta.
            corpo.Controls.Add(new Label { Text = "Sem permissão para ver os totais.", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(0, y) });
        }
        // The divider height follows recAltura, so it spans the body whether or not the receipts
        // list is shown.
        corpo.Controls.Add(new Panel { Location = new Point(348, 0), Size = new Size(1, recAltura - 8), BackColor = UiTheme.Borda });
        corpo.Controls.Add(new Label { Text = "CONTAGEM DA GAVETA", AutoSize = true, ForeColor = UiTheme.Sub, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), Location = new Point(372, 4) });
        int yR = 30;
        // Only the full totals permission reveals the drawer breakdown; the receipts-only
        // permission still counts blind.
        if (verTotais)
        {
            // FLinha moves yR down 24 per row, so the count box lands at 140 here (30 + 3×24 + 10
            // + 24 + 4) versus 60 in the blind branch.
            FLinha("Abertura (troco)", _r.Abertura);
            FLinha("(+) Suprimentos", _r.Suprimentos, UiTheme.Verde);
            FLinha("(−) Sangrias", _r.Sangrias, UiTheme.Vermelho);
            corpo.Controls.Add(new Panel { Location = new Point(372, yR + 2), Size = new Size(300, 1), BackColor = UiTheme.Borda });
            yR += 10;
            FLinha("Esperado (dinheiro)", _r.SaldoEsperado, UiTheme.Primaria, true);
            yR += 4;
        }
        else
        {
            // Caixa cego: não mostra o valor esperado; o operador só conta a gaveta.
            corpo.Controls.Add(new Label { Text = "Conte o dinheiro da gaveta", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Location = new Point(372, yR) });
            yR += 30;
        }
        _txtContado.SetBounds(372, yR, 300, 52);
        _txtContado.Campo.Font = new Font("Segoe UI", 19f, FontStyle.Bold);
        _txtContado.Campo.TextAlign = HorizontalAlignment.Right;
        // The field starts empty, so AtualizarDif shows the prompt and a Z closing is blocked
        // until something is typed.
        _txtContado.Campo.Text = ""; // começa vazio — o operador conta; não chuta o valor esperado
        _txtContado.Campo.TextChanged += (_, _) => AtualizarDif();
        _txtContado.Campo.GotFocus += (_, _) => _txtContado.Campo.SelectAll();
        corpo.Controls.Add(_txtContado);
        _lblDif.SetBounds(372, yR + 60, 300, 34);
        // Hidden in blind mode, yet AtualizarDif still computes the difference against
        // SaldoEsperado on every change.
        _lblDif.Visible = verTotais; // com caixa cego não há esperado pra comparar
        corpo.Controls.Add(_lblDif);

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bClose = UiTheme.BotaoPrimario("Fechar Caixa  (F12)", UiTheme.Vermelho);
        bClose.Size = new Size(190, 44);
        bClose.Click += (_, _) => Confirmar(Resultado.FechamentoZ);
        var bX = UiTheme.BotaoPrimario("Conferência  (F5)", UiTheme.Primaria);
        bX.Size = new Size(170, 44);
        bX.Click += (_, _) => Confirmar(Resultado.LeituraX);
        var bCancel = UiTheme.BotaoSecundario("Cancelar");
        // Registered as CancelButton below, so Esc goes through this same handler.
        bCancel.Click += (_, _) => { Acao = Resultado.Cancelado; DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(UiTheme.BarraDireita(bClose, bX, bCancel));

        // Added in this order so WinForms docking puts the header, added last, at the very top,
        // the optional alert right under it, the bar at the bottom, and the body fills the rest.
        Controls.Add(corpo); Controls.Add(bar);
        if (alerta != null) Controls.Add(alerta);
        Controls.Add(header);
        CancelButton = bCancel;
        // Runs once up front so the label shows the prompt before any typing.
        AtualizarDif();
        // Focus is set on Shown because the field cannot take focus before the form is visible.
        Shown += (_, _) => { _txtContado.Campo.Focus(); _txtContado.Campo.SelectAll(); };
        return;

        void FLinha(string rot, decimal v, Color? cor = null, bool forte = false)
        {
            corpo.Controls.Add(new Label { Text = rot, AutoSize = false, Size = new Size(190, 22), ForeColor = UiTheme.Sub, Font = forte ? UiTheme.Negrito : UiTheme.Base, Location = new Point(372, yR + 1) });
            corpo.Controls.Add(new Label { Text = "R$ " + v.ToString("N2", PtBr), AutoSize = false, Size = new Size(110, 22), TextAlign = ContentAlignment.MiddleRight, ForeColor = cor ?? UiTheme.Texto, Font = forte ? new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold) : UiTheme.Base, Location = new Point(562, yR) });
            yR += 24;
        }
    }

    // ícone por método de pagamento (mesma sinalização visual do PDV)
    private static string IconeEspecie(string esp)
    {
        // Substring match on the lowercased name, first hit wins: "Cartão de Crédito" matches
        // "cart" and gets the card icon; null becomes an empty string and gets the bullet.
        string e = (esp ?? "").ToLowerInvariant();
        if (e.Contains("dinheiro")) return "💵";
        if (e.Contains("pix")) return "⚡";
        if (e.Contains("cart") || e.Contains("débito") || e.Contains("debito") ||
            e.Contains("crédito") || e.Contains("credito")) return "💳";
        if (e.Contains("cheque")) return "🧾";
        return "•";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled at form level, so F5 and F12 work even while the count field has focus.
        if (keyData == Keys.F5) { Confirmar(Resultado.LeituraX); return true; }
        if (keyData == Keys.F12) { Confirmar(Resultado.FechamentoZ); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private bool ContadoVazio => string.IsNullOrWhiteSpace(_txtContado.Campo.Text);

    private void Confirmar(Resultado acao)
    {
        // O operador tem que informar o que CONTOU na gaveta (não pode aceitar o chute)
        if (acao == Resultado.FechamentoZ && (ContadoVazio || !TentarLerContado(out _)))
        {
            MessageBox.Show(this, "Conte o dinheiro da gaveta e digite o valor contado.\n\n(Se a gaveta estiver vazia, digite 0.)",
                "Fechar Caixa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtContado.Campo.Focus();
            return;
        }
        Acao = acao;
        // A Conferência skips the check above, so empty or unparseable text is recorded as 0 here.
        ValorContado = LerContado();
        DialogResult = DialogResult.OK;
        Close();
    }

    private decimal LerContado()
    {
        return TentarLerContado(out var v) ? v : 0m;
    }

    private bool TentarLerContado(out decimal v)
    {
        string t = _txtContado.Campo.Text.Trim();
        // With no comma, a dot is treated as the decimal mark: "150.50" becomes "150,50", which is
        // 150.50 in pt-BR; "1.500,00" already has a comma and parses as 1500.
        if (!t.Contains(',')) t = t.Replace('.', ',');
        // NumberStyles.Any also lets through the pt-BR currency symbol and thousands separators,
        // so "R$ 1.500,00" is read as 1500.
        return decimal.TryParse(t, System.Globalization.NumberStyles.Any, PtBr, out v);
    }

    private void AtualizarDif()
    {
        if (ContadoVazio) // ainda não contou — não há diferença pra calcular
        {
            _lblDif.ForeColor = UiTheme.Laranja;
            _lblDif.Text = "Conte a gaveta e digite o valor";
            return;
        }
        // Unparseable non-empty text counts as 0 here, so it shows a shortfall equal to the whole
        // expected amount.
        var dif = LerContado() - _r.SaldoEsperado;
        // Exact match is green, surplus orange, shortfall red: expected 200 with 180 counted gives
        // −20, shown in red as "Falta  R$ 20,00" plus any hint.
        _lblDif.ForeColor = dif == 0 ? UiTheme.Verde : dif > 0 ? UiTheme.Laranja : UiTheme.Vermelho;
        // A dica (sangria para o cofre) deve aparecer mesmo com o caixa em Sobra,
        // que é justamente quando um cofre sangrado faz o dinheiro da gaveta parecer a mais.
        _lblDif.Text = dif == 0 ? "Confere ✓" : ((dif > 0 ? "Sobra  R$ " : "Falta  R$ ") + Math.Abs(dif).ToString("N2", PtBr) + AlertaForaDoCaixa.Dica(dif, _foraDinheiro));
    }
}

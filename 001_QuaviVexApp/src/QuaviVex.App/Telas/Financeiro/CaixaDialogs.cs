/*
 * Two modal cash-register dialogs that only gather and check input and hand results back through
 * read-only properties. The closing dialog lays out the session figures from a `ResumoCaixa` as
 * label rows. It recomputes the counted-minus-expected difference on every keystroke, and on
 * confirm it stores the action (X reading, Z closing or cancel), the counted amount and the note
 * for the caller. The movement dialog collects date, amount, description and payment type for a
 * supply or withdrawal. It closes with OK only when the amount is above zero and a description is
 * given.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using QuaviVex.Core.Models;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Financeiro
{
    /// <summary>Fechamento de caixa cego no padrão das telas de Venda/Cadastro (centralizado, laranja).</summary>
    public sealed class FechamentoCaixaDialog : Form
    {
        public enum Resultado { Cancelado, LeituraX, FechamentoZ }

        /// <summary>
        /// Starts as `Cancelado`; the caller should read it together with `DialogResult`, because a
        /// rejected Z attempt has already set it to `FechamentoZ` while the dialog stays open.
        /// </summary>
        public Resultado Acao { get; private set; } = Resultado.Cancelado;
        public decimal ValorContado { get; private set; }
        public string? Observacao { get; private set; }

        private readonly ResumoCaixa _r;
        private readonly CaixaArredondada _txtContado;
        private readonly CaixaArredondada _txtObs;
        private readonly Label _lblDif;
        private readonly decimal _foraDinheiro;

        /// <summary>Atalhos do fechamento:
        /// Enter = Fechar caixa (definido no Accept), F5 = Leitura X, F12 = Fechar caixa, Esc = Cancelar.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 and F12 are handled here, before any focused control sees them, and returning
            // true consumes the key. Enter and Esc fall through to the base, which fires
            // `AcceptButton` (Z closing) and `CancelButton`.
            switch (keyData)
            {
                case Keys.F5:
                    Acao = Resultado.LeituraX; Finalizar(); return true;
                case Keys.F12:
                    Acao = Resultado.FechamentoZ; Finalizar(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// `r` supplies every amount shown and the expected balance, `sessao` feeds only the
        /// painted header, and `foraDinheiro` is passed on to the difference hint.
        /// </summary>
        public FechamentoCaixaDialog(ResumoCaixa r, CaixaSessao sessao, decimal foraDinheiro = 0m)
        {
            _r = r;
            _foraDinheiro = foraDinheiro;
            Text = "Fechamento de Caixa";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(760, 780);
            BackColor = UiTheme.Fundo;
            Font = UiTheme.Base;
            DoubleBuffered = true;

            var header = UiTheme.Cabecalho(Text, null);
            var icoHdr = Icones.Obter("fechamento", "🧮", 30);
            // The header is painted by hand on each repaint: a gradient background, the icon, the
            // session number and a subtitle with operator ("—" when blank) and opening time. The
            // fonts and brush are created per paint and disposed by `using`.
            header.Paint += (_, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (var bg = new LinearGradientBrush(header.ClientRectangle, UiTheme.PrimariaClr, UiTheme.PrimariaEsc, 15f))
                    g.FillRectangle(bg, header.ClientRectangle);
                // Ícone oficial de fechamento — texto 100% branco em cima do degradê escuro (contraste máximo).
                g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(icoHdr, 22, 20, 30, 30);
                using var f1 = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
                using var f2 = new Font("Segoe UI", 9.5f);
                using var sub = new SolidBrush(Color.FromArgb(222, 226, 255));
                g.DrawString($"Fechamento de Caixa nº {sessao.Id}", f1, Brushes.White, 60, 14);
                var det = "Operador: " + (string.IsNullOrWhiteSpace(sessao.Operador) ? "—" : sessao.Operador) +
                          "   ·   Aberto " + sessao.AbertoEm;
                g.DrawString(det, f2, sub, 60, 46);
            };

            var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 22, 24, 16) };
            int yR = 0;
            // Local helper that shares the captured `yR` cursor: it puts the caption at x=372 and
            // the right-aligned amount at x=562, then moves down 24 pixels, so rows appear in call
            // order.
            void Row(string rot, decimal v, Color? cor = null, bool forte = false)
            {
                corpo.Controls.Add(new Label { Text = rot, AutoSize = false, Size = new Size(190, 22), ForeColor = UiTheme.Sub,
                    Font = forte ? UiTheme.Negrito : UiTheme.Base, Location = new Point(372, yR + 1) });
                corpo.Controls.Add(new Label { Text = "R$ " + v.ToString("N2", PtBr), AutoSize = false, Size = new Size(110, 22),
                    TextAlign = ContentAlignment.MiddleRight, ForeColor = cor ?? UiTheme.Texto,
                    Font = forte ? new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold) : UiTheme.Base, Location = new Point(562, yR) });
                yR += 24;
            }

            // — Sessão —
            corpo.Controls.Add(new Label { Text = "SESSÃO", AutoSize = false, Size = new Size(700, 16), ForeColor = UiTheme.Azul, Font = UiTheme.Caption, Location = new Point(24, yR) });
            yR += 18;
            Row("Fundo de abertura (troco inicial)", r.FundoAbertura);
            Row("( + ) Suprimentos (entradas)", r.Entradas);
            Row("( − ) Sangrias (saídas)", r.Saidas);

            // — Vendas por forma —
            yR += 10;
            corpo.Controls.Add(new Label { Text = "VENDAS POR FORMA DE PAGAMENTO", AutoSize = false, Size = new Size(700, 16), ForeColor = UiTheme.Azul, Font = UiTheme.Caption, Location = new Point(24, yR) });
            yR += 18;
            // With no sales a single placeholder row of R$ 0,00 keeps the section from being
            // empty.
            if (r.PorEspecie.Count == 0)
                Row("(nenhuma venda nesta sessão)", 0);
            else
                foreach (var (esp, val) in r.PorEspecie)
                    Row(IconeEspecie(esp) + "  " + esp, val);
            Row("Total em vendas", r.TotalVendas, null, true);
            // Taken as computed by `ResumoCaixa`; the row caption describes it, but this dialog
            // does no arithmetic on it.
            var totRec = r.TotalRecebidoEsperado;
            Row("Σ Vendas + Suprimentos − Sangrias", totRec, UiTheme.Azul, true);

            // — Contagem cega —
            yR += 10;
            corpo.Controls.Add(new Label { Text = "CONTAGEM  (o sistema ainda não mostra o esperado)", AutoSize = false, Size = new Size(700, 16), ForeColor = UiTheme.Azul, Font = UiTheme.Caption, Location = new Point(24, yR) });
            yR += 18;

            _txtContado = UiTheme.CampoArredondado("Conte a gaveta e digite o valor em dinheiro:", 760);
            _txtContado.SetBounds(24, yR, 700, 40);
            corpo.Controls.Add(_txtContado);
            yR += 62;

            _lblDif = new Label { Text = "Aguardando contagem…", AutoSize = false, Size = new Size(700, 32), ForeColor = UiTheme.Sub, Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold), Location = new Point(24, yR), TextAlign = ContentAlignment.MiddleLeft };
            corpo.Controls.Add(_lblDif);
            yR += 38;

            _txtObs = UiTheme.CampoArredondado("Observação (opcional — ex.: justificativa de diferença):", 640);
            _txtObs.Location = new Point(24, yR);
            corpo.Controls.Add(_txtObs);
            yR += 58;

            // — Ações: Leitura X, Fechar caixa e cancelar —
            var botoesOp = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Anchor = AnchorStyles.None, Left = 24, Top = yR };
            var btnX = UiTheme.BotaoPrimario("Leitura X (F5)", Color.FromArgb(82, 196, 124));
            btnX.Width = 178; btnX.Height = 50; btnX.Margin = new Padding(0, 0, 12, 0);
            var btnZ = UiTheme.BotaoPrimario("Fechar Caixa (F12)");
            btnZ.Width = 240; btnZ.Height = 50; btnZ.Margin = new Padding(0, 0, 12, 0);
            btnX.Click += (_, _) => { Acao = Resultado.LeituraX; Finalizar(); };
            btnZ.Click += (_, _) => { Acao = Resultado.FechamentoZ; Finalizar(); };
            var btnCan = UiTheme.BotaoSecundario("Cancelar (Esc)");
            btnCan.Width = 180; btnCan.Height = 50; btnCan.Padding = new Padding(0);
            btnCan.Click += (_, _) => { Acao = Resultado.Cancelado; DialogResult = DialogResult.Cancel; Close(); };
            botoesOp.Controls.AddRange(new Control[] { btnX, btnZ, btnCan });
            var hintF = new Label { Text = "F5 = Leitura X (só exibe, não fecha)   ·   F12 = Fechar caixa   ·   Esc = Cancelar", AutoSize = false, Size = new Size(700, 16), ForeColor = UiTheme.Sub, Font = UiTheme.Pequena, Location = new Point(0, yR + 57) };
            corpo.Controls.Add(botoesOp);
            corpo.Controls.Add(hintF);
            // Recentres the button strip in the 780-pixel width whenever the body resizes, never
            // closer than 24 pixels to the left edge; e.g. a strip 622 wide starts at (780-622)/2
            // = 79.
            corpo.Resize += (_, _) => botoesOp.Left = Math.Max(24, (780 - botoesOp.Width) / 2);
            botoesOp.Left = Math.Max(24, (780 - botoesOp.Width) / 2);
            botoesOp.Anchor = AnchorStyles.Top;

            // Docking runs in reverse order of adding, so the header, added last, takes the top
            // and the body fills what remains.
            Controls.Add(corpo);
            Controls.Add(header);
            // Enter triggers Z closing through the button click, so it passes the same count check
            // as F12.
            AcceptButton = btnZ;
            CancelButton = btnCan;

            // Keeps the difference label live while the user types the count.
            _txtContado.Campo.TextChanged += (_, _) => AtualizarDif();
            // Focus and select-all on show let the operator type the count immediately over any
            // existing text.
            Shown += (_, _) => { _txtContado.Campo.Focus(); _txtContado.Campo.SelectAll(); };
            UiTheme.Blindar(this);
        }

        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        private decimal LerContado() => TentarLerContado(out var v) ? v : 0m;

        /// <summary>
        /// With no comma in the text, dots become decimal commas, so "150.50" reads as 150,50. With
        /// a comma present, dots stay group separators, so "1.234,56" reads as 1234,56.
        /// </summary>
        private bool TentarLerContado(out decimal v)
        {
            var t = _txtContado.Campo.Text.Trim();
            if (!t.Contains(',')) t = t.Replace('.', ',');
            return decimal.TryParse(t, System.Globalization.NumberStyles.Any, PtBr, out v);
        }

        private bool ContadoVazio => string.IsNullOrWhiteSpace(_txtContado.Campo.Text);

        /// <summary>
        /// The difference is counted minus `SaldoEsperado`. For example, counted 100 against
        /// expected 120 gives c = -20, shown in red as "Falta R$ 20,00" followed by the hint from
        /// `AlertaForaDoCaixa.Dica`. Zero shows green "Confere ✓" and a surplus shows orange
        /// "Sobra".
        /// </summary>
        private void AtualizarDif()
        {
            if (ContadoVazio) { _lblDif.ForeColor = UiTheme.Laranja; _lblDif.Text = "Conte a gaveta e digite o valor"; return; }
            var c = LerContado() - _r.SaldoEsperado;
            _lblDif.ForeColor = c == 0 ? UiTheme.Verde : (c > 0 ? UiTheme.Laranja : UiTheme.Vermelho);
            _lblDif.Text = c == 0 ? "Confere ✓"
                : (c > 0 ? "Sobra  R$ " : "Falta  R$ ") + Math.Abs(c).ToString("N2", PtBr) + AlertaForaDoCaixa.Dica(c, _foraDinheiro);
        }

        /// <summary>Ícone por espécie de pagamento.</summary>
        private static string IconeEspecie(string esp)
        {
            // Null is treated as empty, and matching is by lower-case substring in this order. So
            // "Cartão de Débito" gets the card icon, and any unmatched name gets a bullet.
            var e = (esp ?? "").ToLowerInvariant();
            if (e.Contains("dinheiro")) return "💵";
            if (e.Contains("pix")) return "⚡";
            if (e.Contains("cart") || e.Contains("débito") || e.Contains("debito") || e.Contains("crédito") || e.Contains("credito")) return "💳";
            if (e.Contains("cheque")) return "🧾";
            return "•";
        }

        /// <summary>
        /// Only Z closing demands a non-empty, parseable count; an X reading passes with an empty
        /// field and reports 0.
        /// </summary>
        private void Finalizar()
        {
            // Z cego exige a CONTAGEM informada. Vazio não vira 0 silencioso.
            if (Acao == Resultado.FechamentoZ && (ContadoVazio || !TentarLerContado(out _)))
            {
                MessageBox.Show(this, "Conte o dinheiro da gaveta e digite o valor contado.\n\n(Se a gaveta estiver vazia, digite 0.)",
                    "Fechamento de Caixa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _txtContado.Campo.Focus();
                return;
            }
            // An empty or unparseable field yields 0 here, which can only happen on the X path.
            ValorContado = LerContado();
            Observacao = _txtObs.Text.Trim();
            // X and Z both close with OK, so the caller tells them apart through `Acao`.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>Sangria/Suprimento: data, descrição, valor e espécie do movimento.</summary>
    public sealed class MovimentoCaixaDialog : Form
    {
        private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        public decimal Valor { get; private set; }
        public string Data { get; private set; } = "";
        public string Descricao { get; private set; } = "";
        public string Especie { get; private set; } = "";

        // Campos no padrão de caixa arredondada (mesmo do Cadastro de cliente/produto — sem TextBox quadrado).
        private readonly CaixaArredondada _txtData = new(false), _txtDescricao = new(false), _txtValor = new(false);
        private readonly ComboArredondado _cboEspecie = new ComboArredondado();

        /// <summary>
        /// `tipo` "ENTRADA" titles the form "Nova Entrada", and any other value gives "Nova Saída";
        /// a non-null `titulo` overrides both.
        /// </summary>
        public MovimentoCaixaDialog(string tipo, string? titulo = null)
        {
            Text = titulo ?? (tipo == "ENTRADA" ? "Nova Entrada" : "Nova Saída");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            Size = new Size(460, 300); BackColor = UiTheme.Fundo; Font = UiTheme.Base;

            var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 18, 24, 8) };

            // Campos arredondados (mesma caixa dos cadastros) — texto digitado nítido, sem TextBox quadrado.
            Campo(corpo, "Data", _txtData, 0, 6, 180, 34);
            // Pre-filled with today; `Data` later returns this text as typed, only trimmed, with
            // no date parsing.
            _txtData.Text = DateTime.Now.ToString("dd/MM/yyyy");
            Campo(corpo, "Valor (R$)", _txtValor, 200, 6, 180, 34);
            _txtValor.Text = "0,00";
            _txtValor.Campo.TextAlign = HorizontalAlignment.Right;
            Campo(corpo, "Descrição", _txtDescricao, 0, 66, 380, 34);
            // Espécie do movimento (Dinheiro = padrão).
            _cboEspecie.Items.AddRange(new object[] { "Dinheiro", "PIX", "Cartão", "Boleto", "Transferência", "Cheque" });
            // Index 0 makes "Dinheiro" the default payment type.
            _cboEspecie.SelectedIndex = 0;   // Dinheiro
            Campo(corpo, "Espécie", _cboEspecie, 0, 126, 380, 34);
            Controls.Add(corpo);

            var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var btnOk = UiTheme.BotaoPrimario("Salvar");
            var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
            btnOk.Click += (_, _) => Confirmar();
            btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            rodape.Controls.Add(UiTheme.BarraDireita(new Control[] { btnOk, btnCancelar }));

            Controls.Add(rodape);
            AcceptButton = btnOk; CancelButton = btnCancelar;
            // Foco no valor ao abrir.
            Shown += (_, _) => { _txtValor.Campo.Focus(); _txtValor.Campo.SelectAll(); };
            UiTheme.Blindar(this);
        }

        private void Confirmar()
        {
            // Parsed with the pt-BR culture, and unparseable text becomes 0, which the check below
            // rejects. The pre-filled "0,00" also fails, so a positive amount must be typed.
            Valor = decimal.TryParse(_txtValor.Text, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0;
            // On failure the dialog stays open, although `Valor` has already been overwritten with
            // the parsed number.
            if (Valor <= 0 || string.IsNullOrWhiteSpace(_txtDescricao.Text))
            {
                MessageBox.Show(this, "Informe a descrição e um valor válido.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Data = _txtData.Text.Trim();
            Descricao = _txtDescricao.Text.Trim();
            // Falls back to an empty string when nothing is selected.
            Especie = _cboEspecie.SelectedItem?.ToString() ?? "";
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>Rótulo acima do controle, ambos posicionados e adicionados ao painel.</summary>
        private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
        {
            // Places the caption at (x, y) and the control 18 pixels below it, sized w × h, then
            // adds both to the host.
            var rot = UiTheme.RotuloCampo(rotulo);
            rot.Location = new Point(x, y);
            ctrl.Location = new Point(x, y + 18);
            ctrl.Size = new Size(w, h);
            host.Controls.Add(rot);
            host.Controls.Add(ctrl);
        }
    }
}

/*
 * Builds a Windows Forms screen that collects the data of a service invoice (NFS-e), shows live
 * tax totals, sends each emission to NfseEmissaoService and saves the authorized result through
 * NfseRepositorio. The constructor creates the inputs and lays out five rounded cards through
 * MontarCards, which registers positioning actions in _reflow that Relayout replays on every
 * resize. It then fills defaults from the fiscal and general configuration or from a source sale.
 * Field edits drive RecalcularTotais, and hand edits of the code, description or value empty
 * _grupos unless _carregando is set during a programmatic load. Importing a document groups its
 * service items by LC 116 code; Emitir then emits one note from the screen fields or, if the user
 * agrees, one note per group via EmitirVarias, reporting back through Salvo, Cancelado and
 * Emitida.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Fiscal
{
    /// <summary>
    /// Formulário de emissão de NFS-e (Nota Fiscal de Serviço), em cards arredondados, com os
    /// campos do serviço prestado: tomador, código da atividade, alíquota, base de cálculo e ISS.
    /// </summary>
    public sealed class NovaNfseView : UserControl
    {
        /// <summary>
        /// Shared pt-BR culture used to parse dd/MM/yyyy dates and comma decimals and to format
        /// currency with C2, independent of the machine's own culture setting.
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Issuer company and fiscal configuration, read once in the constructor and not re-read
        /// here; _emit supplies the default municipality and the Uf for the tax engine, and _cfg
        /// supplies the series, environment and engine settings.
        /// </summary>
        private readonly Empresa _emit;
        private readonly ConfiguracaoFiscal _cfg;

        /// <summary>
        /// Rounded inputs; TextChanged handlers are attached to each one's inner Campo control,
        /// while values are read through Text.
        /// </summary>
        private readonly CaixaArredondada _serie, _competencia, _codLc116, _codMun,
            _discriminacao, _valorServico, _deducoes, _desconto, _aliquota;
        private readonly CheckBox _issRetido;
        private readonly ComboArredondado _exigibilidade;
        private readonly Label _lblTomador, _vBase, _vIss, _vLiq;
        /// <summary>
        /// Selected service taker; null means the note goes out without one, which EmitirUma passes
        /// on as a null Tomador and empty name and document.
        /// </summary>
        private Cliente _tomador;
        // Código de tributação MUNICIPAL (até 6 dígitos) — dado do cadastro, sem campo na tela.
        private string _codTribMun = "";

        // Grupos de serviço quando o documento de origem tem mais de um código LC 116.
        // Cada grupo vira uma NFS-e: (código, discriminação, valor, alíquota, código municipal).
        // Permite emitir UMA nota por serviço em vez de misturar tudo numa nota só.
        private readonly List<(string Codigo, string Discriminacao, double Valor, double Aliquota, string CodMun)> _grupos = new();

        // Quando carrega um documento em lote, desliga o "limpar grupos" dos TextChanged
        // para não apagar o que acabou de ser montado.
        private bool _carregando;

        /// <summary>
        /// _scroll fills the space between header and action bar and scrolls; _container inside it
        /// holds the cards, getting its width from Ajustar and its height from Relayout.
        /// </summary>
        private readonly Panel _scroll, _container;
        /// <summary>
        /// Assigned in MontarCards; Relayout dereferences all five, so it must not run before
        /// MontarCards.
        /// </summary>
        private PainelArredondado _cId, _cToma, _cServ, _cVal, _cTot;
        private const int Margem = 24, GapCol = 20;
        private Button _btnLc, _btnSel, _btnLimpa, _btnCad, _btnDoc;

        /// <summary>
        /// Salvo fires after a successful single emission or after a multi-note run that emitted at
        /// least one note; Cancelado fires from the Listagem button.
        /// </summary>
        public event Action Salvo;
        public event Action Cancelado;
        /// <summary>
        /// Note from the last single emission; EmitirVarias sets it per note but resets it to null
        /// before raising Salvo.
        /// </summary>
        public NotaServico Emitida { get; private set; }

        /// <summary>
        /// When vendaOrigem is given, its service items are preloaded silently; otherwise the
        /// general configuration's default LC 116 code, ISS rate and municipal code are applied.
        /// </summary>
        public NovaNfseView(Venda vendaOrigem = null)
        {
            _emit = EmpresaRepositorio.Atual();
            _cfg = ConfiguracaoFiscalRepositorio.Atual();

            _serie = new CaixaArredondada();
            _competencia = new CaixaArredondada();
            _codLc116 = new CaixaArredondada();           // código de tributação nacional (LC 116/2003)
            _codMun = new CaixaArredondada();              // IBGE do município onde o serviço foi prestado
            _discriminacao = new CaixaArredondada(true);
            _valorServico = new CaixaArredondada();
            _deducoes = new CaixaArredondada();
            _desconto = new CaixaArredondada();
            _aliquota = new CaixaArredondada();
            _issRetido = new CheckBox
            {
                Text = "ISS retido pelo tomador",
                Font = UiTheme.Base,
                AutoSize = true,
                BackColor = Color.White
            };
            _exigibilidade = new ComboArredondado();
            _lblTomador = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = UiTheme.Texto
            };
            _vBase = ValorLbl();
            _vIss = ValorLbl();
            _vLiq = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold),
                ForeColor = UiTheme.Acento
            };

            _scroll = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true };
            _container = new Panel { BackColor = UiTheme.Fundo };
            // Must exist before MontarCards, because every Campo call and card setup appends a
            // layout action to this list.
            _reflow = new List<Action>();

            Dock = DockStyle.Fill;
            BackColor = UiTheme.Fundo;

            // --- topo: título + ações ---
            var cab = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo,
                Padding = new Padding(Margem, 14, Margem, 0) };
            cab.Controls.Add(UiTheme.CabecalhoTitulo("nfse", "🧾", "Emitir NFS-e — Nota Fiscal de Serviço"));

            var barra = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
            barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            var b = UiTheme.BotaoPrimario("Emitir NFS-e", UiTheme.Acento); b.Width = 170;
            var bC = UiTheme.BotaoSecundario("Listagem"); bC.Width = 120;
            b.Click += (_, _) => Emitir();
            bC.Click += (_, _) => Cancelado?.Invoke();
            barra.Controls.Add(UiTheme.BarraDireita(b, bC));

            // Order matters: MontarCards creates the cards and fills _reflow, then Ajustar sizes
            // the container and runs those actions; the other way round would touch null cards.
            MontarCards();
            _scroll.Controls.Add(_container);
            _scroll.Resize += (_, _) => Ajustar();
            Ajustar();
            // The fill panel is added first: WinForms docks from the last-added control backward,
            // so the bar and header claim their edges before _scroll takes what remains.
            Controls.Add(_scroll);
            Controls.Add(cab);
            Controls.Add(barra);

            // --- defaults ---
            _serie.Text = _cfg.Serie.ToString();
            // Defaults to today in dd/MM/yyyy, the exact format Emitir and EmitirVarias require
            // when parsing it.
            _competencia.Text = DateTime.Today.ToString("dd/MM/yyyy");
            _codMun.Text = _emit.CodMunicipio;           // serviço prestado na própria cidade
            // Index 0 is "1 - Exigível"; the items are added in MontarCards, so this must follow
            // it, and EmitirUma sends SelectedIndex + 1 as the code.
            _exigibilidade.SelectedIndex = 0;            // Exigível
            AtualizarTomador();
            // Attached after the series and date defaults, so only value, deductions, discount,
            // rate and the retention box trigger a recalculation.
            foreach (var c in new[] { _valorServico, _deducoes, _desconto, _aliquota })
                c.Campo.TextChanged += (_, _) => RecalcularTotais();
            _issRetido.CheckedChanged += (_, _) => RecalcularTotais();
            // Digitar à mão desfaz o multi-serviço e volta a ser uma nota só.
            foreach (var c in new[] { _codLc116, _discriminacao, _valorServico })
                c.Campo.TextChanged += (_, _) => { if (!_carregando) _grupos.Clear(); };
            // Initial pass so the totals card shows zero currency values (every empty field parses
            // to 0) instead of blank labels.
            RecalcularTotais();

            // Puxado de um documento (quando se emite NFS-e a partir dele).
            if (vendaOrigem != null)
                AplicarServicosDaVenda(vendaOrigem, avisarSeVazio: false);
            else
            {
                var cg = ConfiguracaoGeralRepositorio.Atual();
                // Raised so writing the default code does not run the handler that clears _grupos;
                // RecalcularTotais runs after it drops because the rate may have changed.
                _carregando = true;
                if (!string.IsNullOrWhiteSpace(cg.ServicoLc116Padrao))
                    _codLc116.Text = cg.ServicoLc116Padrao;
                if (cg.ServicoAliquotaIssPadrao > 0m)
                    _aliquota.Text = cg.ServicoAliquotaIssPadrao.ToString("0.00", PtBr);
                if (!string.IsNullOrWhiteSpace(cg.ServicoCodTribMunPadrao))
                    _codTribMun = cg.ServicoCodTribMunPadrao;
                _carregando = false;
                RecalcularTotais();
            }
        }

        // Reposiciona cards e rótulos quando a tela é redimensionada.
        private readonly List<Action> _reflow;

        /// <summary>
        /// Fits the container to the client width minus both margins, with a floor of 720 pixels: a
        /// 1000-pixel client gives 1000 - 48 = 952, while 600 gives 720 and AutoScroll shows a
        /// horizontal bar.
        /// </summary>
        private void Ajustar()
        {
            int w = Math.Max(720, _scroll.ClientSize.Width - Margem * 2);
            _container.SetBounds(Margem, 8, w, _container.Height);
            Relayout();
        }

        private void Relayout()
        {
            // Two equal columns with a 20-pixel gap: a 952-pixel container gives cw = (952 - 20) /
            // 2 = 466 and a right column starting at 486; identification, taker and service go
            // left, values and totals right.
            int cw = (_container.Width - GapCol) / 2;
            int col2 = cw + GapCol;

            _cId.SetBounds(0, 0, cw, 118);
            _cToma.SetBounds(0, 138, cw, 150);
            _cServ.SetBounds(0, 308, cw, 320);
            _cVal.SetBounds(col2, 0, cw, 300);
            _cTot.SetBounds(col2, 320, cw, 170);

            // Height covers the taller column: the left one ends at 308 + 320 = 628 and the right
            // at 320 + 170 = 490, so the container gets 628 + 8 = 636 pixels.
            _container.Height = Math.Max(628, 320 + 170) + 8;
            // Runs after the cards have their new sizes, because the registered actions read card
            // widths.
            foreach (var act in _reflow) act();
        }

        // ---------------- montagem ----------------

        private void MontarCards()
        {
            // ----- Identificação -----
            _cId = NovoCard("Identificação");
            // Each position lambda receives the card at reflow time, so sizes based on c.Width
            // follow resizing; the competence box starts at x = 160 and stops 20 pixels before the
            // card's right edge.
            Campo(_cId, "Série", _serie, c => (GapCol, 46, 120, 40));
            Campo(_cId, "Competência (mês/ano)", _competencia, c => (160, 46, c.Width - 160 - GapCol, 40));

            // ----- Tomador -----
            _cToma = NovoCard("Tomador (cliente)");
            _cToma.Controls.Add(_lblTomador);
            _btnSel = UiTheme.BotaoSecundario("Selecionar cliente"); _btnSel.MinimumSize = new Size(0, 0);
            _btnLimpa = UiTheme.BotaoSecundario("Sem tomador"); _btnLimpa.MinimumSize = new Size(0, 0);
            // Only an OK result with a selected client replaces the taker; cancelling keeps the
            // current one.
            _btnSel.Click += (_, _) =>
            {
                using var dlg = new ClienteSeletorDialog();
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.Selecionado != null)
                {
                    _tomador = dlg.Selecionado;
                    AtualizarTomador();
                }
            };
            // Clears the taker; a later document import may then fill it from the document's
            // client.
            _btnLimpa.Click += (_, _) => { _tomador = null; AtualizarTomador(); };
            _cToma.Controls.Add(_btnSel);
            _cToma.Controls.Add(_btnLimpa);
            _reflow.Add(() =>
            {
                _lblTomador.SetBounds(GapCol, 46, _cToma.Width - GapCol * 2, 26);
                _btnSel.SetBounds(GapCol, 90, 180, 38);
                _btnLimpa.SetBounds(210, 90, 150, 38);
            });

            // ----- Serviço prestado -----
            _cServ = NovoCard("Serviço");
            _btnCad = UiTheme.BotaoSecundario("Do cadastro…"); _btnCad.MinimumSize = new Size(0, 0); _btnCad.Height = 30;
            _btnDoc = UiTheme.BotaoSecundario("De documento…"); _btnDoc.MinimumSize = new Size(0, 0); _btnDoc.Height = 30;
            _btnLc = UiTheme.BotaoSecundario("Buscar…");
            _btnLc.MinimumSize = new Size(0, 0);
            _btnCad.Click += (_, _) => ImportarDoCadastro();
            _btnDoc.Click += (_, _) => ImportarDeDocumento();
            _btnLc.Click += (_, _) => BuscarLc116();
            _cServ.Controls.Add(_btnCad);
            _cServ.Controls.Add(_btnDoc);
            _cServ.Controls.Add(_btnLc);
            Campo(_cServ, "Item de serviço — LC 116 (cód. tributação nacional)", _codLc116,
                c => (GapCol, 62, c.Width - GapCol - 120, 40));
            Campo(_cServ, "Município da prestação (cód. IBGE)", _codMun, c => (GapCol, 132, 220, 40));
            Campo(_cServ, "Discriminação do serviço", _discriminacao, c => (GapCol, 202, c.Width - GapCol * 2, 96));
            _reflow.Add(() =>
            {
                // Right-aligned from the card edge: De documento sits at the right margin and Do
                // cadastro 10 pixels to its left, each with its current width; Buscar lines up
                // beside the LC 116 box, which is sized to leave 120 pixels for it.
                _btnDoc.SetBounds(_cServ.Width - GapCol - _btnDoc.Width, 12, _btnDoc.Width, 30);
                _btnCad.SetBounds(_btnDoc.Left - 10 - _btnCad.Width, 12, _btnCad.Width, 30);
                _btnLc.SetBounds(_cServ.Width - GapCol - _btnLc.Width, 80, _btnLc.Width, 40);
            });

            // ----- Valores e totais -----
            _cVal = NovoCard("Valores");
            // Item position defines the code sent: entry i becomes exigibility code i + 1 in
            // EmitirUma, so reordering or removing entries changes what is emitted.
            _exigibilidade.Items.AddRange(new object[]
            {
                "1 - Exigível",
                "2 - Não incidência",
                "3 - Isenção",
                "4 - Exportação",
                "5 - Imunidade",
                "6 - Exigib. suspensa (judicial)",
                "7 - Exigib. suspensa (administrativa)"
            });
            // Two inputs per row with three 20-pixel gaps; the right input starts at 40 plus one
            // half width.
            Campo(_cVal, "Valor do serviço (R$)", _valorServico, c => (GapCol, 46, MetadeW(c), 40));
            Campo(_cVal, "Deduções (R$)", _deducoes, c => (GapCol * 2 + MetadeW(c), 46, MetadeW(c), 40));
            Campo(_cVal, "Desconto incondicionado (R$)", _desconto, c => (GapCol, 110, MetadeW(c), 40));
            Campo(_cVal, "Alíquota ISS (%)", _aliquota, c => (GapCol * 2 + MetadeW(c), 110, MetadeW(c), 40));
            Campo(_cVal, "Exigibilidade do ISS", _exigibilidade, c => (GapCol, 174, c.Width - GapCol * 2, 40));
            _cVal.Controls.Add(_issRetido);
            _reflow.Add(() => _issRetido.Location = new Point(GapCol, 256));

            _cTot = NovoCard("Totais");
            // Três linhas crescendo de cima para baixo para nunca cortar nem sobrepor.
            var lblBase = Rot("Base de cálculo");
            var lblIss = Rot("ISS");
            var divisor = new Panel { BackColor = UiTheme.Borda };
            var lblLiq = new Label { Text = "Valor líquido", AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.Texto, BackColor = Color.Transparent };
            _cTot.Controls.Add(lblBase);
            _cTot.Controls.Add(_vBase);
            _cTot.Controls.Add(lblIss);
            _cTot.Controls.Add(_vIss);
            _cTot.Controls.Add(divisor);
            _cTot.Controls.Add(lblLiq);
            _cTot.Controls.Add(_vLiq);
            _reflow.Add(() =>
            {
                // Captions on the left, values right-aligned in the right half; rows at 50 and 86,
                // divider at 120 and the larger net value at 128 keep the net total below the
                // line.
                int meio = _cTot.Width / 2;
                lblBase.Location = new Point(GapCol, 53);
                _vBase.SetBounds(meio, 50, meio - GapCol, 26);
                lblIss.Location = new Point(GapCol, 89);
                _vIss.SetBounds(meio, 86, meio - GapCol, 26);
                divisor.SetBounds(GapCol, 120, _cTot.Width - GapCol * 2, 1);
                lblLiq.Location = new Point(GapCol, 134);
                _vLiq.SetBounds(meio, 128, meio - GapCol, 32);
            });
        }

        /// <summary>
        /// Creates a white card with radius 14 and a bold title at (20, 14) and adds it to
        /// _container immediately, so later fields can be placed inside it.
        /// </summary>
        private PainelArredondado NovoCard(string titulo)
        {
            var card = new PainelArredondado { Raio = 14, CorBorda = UiTheme.Borda, BackColor = Color.White };
            card.Controls.Add(new Label
            {
                Text = titulo,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                ForeColor = UiTheme.Primaria,
                Location = new Point(GapCol, 14),
                BackColor = Color.Transparent
            });
            _container.Controls.Add(card);
            return card;
        }

        private static Label Rot(string t) =>
            new Label
            {
                Text = t,
                AutoSize = true,
                Font = UiTheme.Base,
                ForeColor = UiTheme.Sub,
                BackColor = Color.Transparent
            };

        /// <summary>
        /// Adds a caption and its control to a card and registers a reflow action; pos is evaluated
        /// on every reflow so the rectangle tracks the card's current size, with the control placed
        /// 18 pixels below the caption.
        /// </summary>
        private void Campo(PainelArredondado card, string rotulo, Control ctrl,
            Func<PainelArredondado, (int x, int y, int w, int h)> pos)
        {
            var lbl = new Label
            {
                Text = rotulo,
                AutoSize = true,
                Font = UiTheme.RotuloCampoFonte,
                ForeColor = UiTheme.Sub,
                BackColor = Color.Transparent
            };

            // Controls that are a PainelArredondado get the field look (radius 10, border colour,
            // white); any other control is added unchanged.
            if (ctrl is PainelArredondado p)
            {
                p.Raio = 10;
                p.CorBorda = UiTheme.Borda;
                p.BackColor = Color.White;
            }

            card.Controls.Add(lbl);
            card.Controls.Add(ctrl);

            _reflow.Add(() =>
            {
                var (x, y, w, h) = pos(card);
                lbl.Location = new Point(x, y);
                ctrl.SetBounds(x, y + 18, w, h);
            });
        }

        private static Label ValorLbl() =>
            new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 11f),
                ForeColor = UiTheme.Texto
            };

        /// <summary>
        /// For a 466-pixel card this gives (466 - 60) / 2 = 203 pixels per input.
        /// </summary>
        private static int MetadeW(PainelArredondado c) =>
            (c.Width - GapCol * 3) / 2;

        /// <summary>
        /// Called after every change of _tomador; the muted colour marks the no-taker state.
        /// </summary>
        private void AtualizarTomador()
        {
            if (_tomador == null)
            {
                _lblTomador.Text = "Sem tomador (consumidor não identificado)";
                _lblTomador.ForeColor = UiTheme.Sub;
            }
            else
            {
                _lblTomador.Text = $"{_tomador.Nome}   ·   {_tomador.CpfCnpj}";
                _lblTomador.ForeColor = UiTheme.Texto;
            }
        }

        // ---------------- cálculo ----------------

        private void RecalcularTotais()
        {
            double serv = Num(_valorServico);
            double ded = Num(_deducoes);
            double desc = Num(_desconto);
            double aliq = Num(_aliquota);

            // Base is service minus deductions minus discount, floored at zero: 1000 - 100 - 50 =
            // 850.
            double baseCalc = Math.Max(0, serv - ded - desc);
            // ISS is rounded to cents: 850 × 5 / 100 = 42.50.
            double iss = Math.Round(baseCalc * aliq / 100.0, 2);
            // Net subtracts the ISS only when it is withheld by the taker: 850 unchecked, 807.50
            // checked, and never below zero.
            double liquido = Math.Max(0, serv - ded - desc - (_issRetido.Checked ? iss : 0));

            _vBase.Text = baseCalc.ToString("C2", PtBr);
            _vIss.Text = iss.ToString("C2", PtBr);
            _vLiq.Text = liquido.ToString("C2", PtBr);
        }

        // ---------------- emissão ----------------

        private void Emitir()
        {
            // With more than one LC 116 group loaded from a document, Yes emits one note per
            // group, No falls through to a single note from the screen fields, and Cancel stops.
            if (_grupos.Count > 1)
            {
                var quer = MessageBox.Show(FindForm(),
                    $"Este documento tem {_grupos.Count} serviços com códigos LC 116 diferentes.\n\n" +
                    $"Deseja emitir UMA NFS-e para CADA serviço? (recomendado — a NFS-e tem um código por nota)\n\n" +
                    $"Sim = emite {_grupos.Count} notas, uma por serviço\n" +
                    $"Não = emite uma única nota com o código que está na tela",
                    "NFS-e", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (quer == DialogResult.Cancel) return;
                if (quer == DialogResult.Yes) { EmitirVarias(); return; }
                // Não = segue com uma nota só, como já estava na tela.
            }

            // Checks run in this order and stop at the first failure with an information box;
            // nothing is sent until all pass.
            if (Num(_valorServico) <= 0) { Avisar("Informe o valor do serviço."); return; }

            // LC 116: sem código de tributação nacional, toda NFS-e é rejeitada.
            if (SoDigitos(_codLc116).Length == 0)
            { Avisar("Informe o código de tributação nacional (item da LC 116)."); return; }

            if (string.IsNullOrWhiteSpace(_discriminacao.Text))
            { Avisar("Informe a discriminação do serviço."); return; }

            // Exact pt-BR parse; any text not in dd/MM/yyyy form is rejected.
            if (!DateTime.TryParseExact(_competencia.Text.Trim(), "dd/MM/yyyy", PtBr,
                    DateTimeStyles.None, out DateTime compet))
            { Avisar("Competência inválida. Use o formato dd/MM/aaaa."); return; }

            // A blank series falls back to "1"; EmitirUma uses it both to reserve the next DPS
            // number and on the saved note.
            string serie = string.IsNullOrWhiteSpace(_serie.Text) ? "1" : _serie.Text.Trim();

            try
            {
                // The cursor is restored on both the normal and the exception path.
                Cursor = Cursors.WaitCursor;
                var nota = EmitirUma(serie, compet, SoDigitos(_codLc116), _codTribMun,
                    _discriminacao.Text.Trim(), Num(_valorServico), Num(_deducoes), Num(_desconto),
                    Num(_aliquota), out string motivo);
                Cursor = Cursors.Default;

                // A null note means the service did not authorize; the reason from EmitirUma is
                // shown and the form keeps its values for correction.
                if (nota == null)
                {
                    MessageBox.Show(FindForm(), motivo, "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Set before Salvo so the event's handlers can read the new note.
                Emitida = nota;

                Salvo?.Invoke();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(FindForm(), "Falha ao emitir a NFS-e:\n\n" + ex.Message,
                    "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Emite uma NFS-e com a série informada, usando os dados de tela como base
        /// (tomador, município, ISS retido, exigibilidade). Salva a nota e a devolve, ou devolve
        /// null com o motivo da rejeição em <paramref name="motivo"/>.</summary>
        private NotaServico EmitirUma(string serie, DateTime compet,
            string lc, string codMun, string disc,
            double valor, double deducoes, double desconto, double aliq,
            out string motivo)
        {
            // Stays empty unless the note is rejected.
            motivo = "";

            // The DPS number is reserved from the repository for this series before the call; the
            // municipality falls back to 0 when its field has no parsable digits, and IBS/CBS
            // follows the fiscal configuration's ReformaTributaria.
            var emissao = new NfseEmissao
            {
                NumeroDps = NfseRepositorio.ProximoNumeroDps(serie),
                Serie = serie,
                DataEmissao = DateTime.Now,
                Competencia = compet,
                Tomador = _tomador == null ? null : MapearTomador(_tomador),
                CodTribNacional = lc,
                CodTribMunicipal = codMun,
                CodMunicipioPrestacao = int.TryParse(SoDigitos(_codMun), out int cm) ? cm : 0,
                Discriminacao = disc,
                ValorServico = valor,
                ValorDeducoes = deducoes,
                DescontoIncondicionado = desconto,
                Aliquota = aliq,
                IssRetido = _issRetido.Checked,
                Exigibilidade = _exigibilidade.SelectedIndex + 1,
                AplicarIbsCbs = _cfg.ReformaTributaria,
                ConsumidorFinal = true
            };

            // The engine receives the issuer and the configuration's ParaMotor result for the
            // issuer's Uf; exceptions it throws reach the catch blocks of Emitir or EmitirVarias.
            var res = new NfseEmissaoService(_emit, _cfg.ParaMotor(_emit.Uf)).Emitir(emissao);
            if (!res.Autorizado)
            {
                // Rejections with a positive status code get that code as a prefix; otherwise only
                // the engine's message is returned.
                motivo = (res.CStat > 0 ? $"NFS-e rejeitada (código {res.CStat}).\n\n" : "") + res.Motivo;
                return null;
            }

            // Built only for authorized results; ISS and net are read back from emissao after the
            // call, and dates are stored as text, emission with time and competence as MM/yyyy.
            var nota = new NotaServico
            {
                NumeroDps = emissao.NumeroDps,
                Serie = serie,
                ChaveAcesso = res.ChaveAcesso,
                NumeroNfse = res.NumeroNfse,
                Status = "AUTORIZADA",
                CStat = res.CStat,
                Motivo = res.Motivo,
                Ambiente = _cfg.Ambiente,
                DataEmissao = emissao.DataEmissao.ToString("dd/MM/yyyy HH:mm"),
                Competencia = compet.ToString("MM/yyyy"),
                TomadorNome = _tomador?.Nome ?? "",
                TomadorDoc = _tomador?.CpfCnpj ?? "",
                CodTribNacional = emissao.CodTribNacional,
                Discriminacao = emissao.Discriminacao,
                ValorServico = emissao.ValorServico,
                Aliquota = emissao.Aliquota,
                ValorIss = emissao.ValorIss,
                ValorLiquido = emissao.ValorLiquido,
                XmlDps = res.XmlDpsAssinada,
                XmlNfse = res.XmlNfse,
                CriadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // The repository's return value becomes the note's Id before it is handed back.
            nota.Id = NfseRepositorio.Salvar(nota);
            return nota;
        }

        /// <summary>Uma NFS-e para cada serviço do documento, mesma série e da mesma
        /// competência, com o mesmo tomador.</summary>
        private void EmitirVarias()
        {
            // Every check runs before the first emission: competence format, a code of at least 4
            // digits in each group (the empty-key group of items without a code fails here), and a
            // value above zero in each group.
            if (!DateTime.TryParseExact(_competencia.Text.Trim(), "dd/MM/yyyy", PtBr,
                    DateTimeStyles.None, out DateTime compet))
            { Avisar("Competência inválida. Use o formato dd/MM/aaaa."); return; }

            if (_grupos.Any(g => g.Codigo.Length < 4))
            {
                Avisar("Um dos serviços não tem código LC 116 no cadastro. " +
                       "Preencha o item LC 116 em Cadastros → Serviços para poder emitir uma nota por serviço.");
                return;
            }

            if (_grupos.Any(g => g.Valor <= 0))
            {
                Avisar("Há um serviço com valor zero. Corrija no documento antes de emitir.");
                return;
            }

            string serie = string.IsNullOrWhiteSpace(_serie.Text) ? "1" : _serie.Text.Trim();
            var numeros = new List<string>();
            string falha = null;

            try
            {
                Cursor = Cursors.WaitCursor;
                // Groups go out in order, each with its own code, municipal code, description,
                // value and rate and no deductions or discounts, while taker, retention and
                // exigibility come from the screen.
                foreach (var g in _grupos)
                {
                    var nota = EmitirUma(serie, compet, g.Codigo, g.CodMun, g.Discriminacao,
                        g.Valor, 0, 0, g.Aliquota, out string motivo);
                    // Stops at the first rejection; notes already authorized remain stored, since
                    // EmitirUma saves each before returning.
                    if (nota == null) { falha = motivo; break; }
                    // Lists the NFS-e number when one was returned, otherwise the DPS number.
                    numeros.Add(string.IsNullOrWhiteSpace(nota.NumeroNfse)
                        ? nota.NumeroDps.ToString() : nota.NumeroNfse);
                    Emitida = nota;   // a última emitida, se alguma foi
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop like a rejection, and the count of notes emitted so
                // far is still reported.
                falha = ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (falha != null)
                MessageBox.Show(FindForm(),
                    $"{numeros.Count} NFS-e emitida(s), mas a próxima falhou:\n\n{falha}\n\n" +
                    "As já emitidas estão na listagem.", "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else if (numeros.Count > 0)
                MessageBox.Show(FindForm(),
                    $"{numeros.Count} NFS-e emitidas — uma para cada serviço.\nNúmeros: {string.Join(", ", numeros)}",
                    "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Volta à listagem mesmo com falha parcial: as que saíram precisam aparecer lá.
            if (numeros.Count > 0) { Emitida = null; Salvo?.Invoke(); }
        }

        /// <summary>Preenche discriminação, código da atividade, alíquota e valor a partir de um
        /// serviço do cadastro — evita redigitar o que já está cadastrado.</summary>
        private void ImportarDoCadastro()
        {
            using var dlg = new ServicoSeletorDialog();
            // Returns when the dialog is cancelled or the selection is not a Servico; the writes
            // below run with _carregando off, so they clear _grupos and bring the form back to a
            // single note.
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Selecionado is not Servico s) return;

            // Descreve o serviço — é isso que vai na nota.
            _discriminacao.Text = string.IsNullOrWhiteSpace(s.Descricao)
                ? s.Nome : s.Nome + " — " + s.Descricao;

            // Item LC 116 vem do campo próprio; `Atividade` só serve de reserva quando ele
            // não estiver cadastrado.
            var item = new string((s.CodTribNacional ?? "").Where(char.IsDigit).ToArray());
            // A code stored as "01.07" becomes "0107"; fewer than 4 digits leaves the current LC
            // 116 field as it is.
            if (item.Length == 0) item = new string((s.Atividade ?? "").Where(char.IsDigit).ToArray());
            if (item.Length >= 4) _codLc116.Text = item;

            if (s.AliquotaIss > 0) _aliquota.Text = s.AliquotaIss.ToString("0.00", PtBr);
            // The municipal code is always replaced, even by an empty string, whereas rate and
            // price overwrite only when positive.
            _codTribMun = (s.CodTribMunicipal ?? "").Trim();
            if (s.PrecoVenda > 0) _valorServico.Text = s.PrecoVenda.ToString("0.00", PtBr);
            RecalcularTotais();
        }

        /// <summary>Escolhe o item LC 116 com descrição em vez de decorar o número.</summary>
        private void BuscarLc116()
        {
            using var dlg = new ServicoLC116SeletorDialog();
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            if (dlg.Selecionado is not ServicosLC116.Item item) return;

            // Writing the code fires the handler that clears _grupos, so a searched code drops any
            // multi-service split.
            _codLc116.Text = item.Codigo;
            // Não apaga o que já foi digitado: só preenche a discriminação se estiver vazia.
            if (string.IsNullOrWhiteSpace(_discriminacao.Text))
                _discriminacao.Text = item.Descricao;
        }

        /// <summary>Abre o seletor de documentos e preenche o formulário com os serviços.</summary>
        private void ImportarDeDocumento()
        {
            // A new menu is built on each click, one entry per document type; the type string is
            // handed to SeletorVenda.Escolher through PuxarDocumento.
            var menu = new ContextMenuStrip { Font = UiTheme.Base };
            void Item(string rotulo, string tipo) =>
                menu.Items.Add(rotulo, null, (_, _) => PuxarDocumento(tipo));
            Item("Orçamento", "ORCAMENTO");
            Item("Pré-Venda", "PRE_VENDA");
            Item("Pedido de Venda", "PEDIDO");
            Item("Ordem de Serviço", "ORDEM_SERVICO");
            Item("Faturamento", "FATURAMENTO");
            // Shown at the mouse position in screen coordinates.
            menu.Show(Cursor.Position);
        }

        private void PuxarDocumento(string tipo)
        {
            // A null result, with no document chosen, leaves the form untouched.
            var v = SeletorVenda.Escolher(FindForm(), tipo);
            if (v == null) return;
            AplicarServicosDaVenda(v, avisarSeVazio: true);
        }

        /// <summary>Preenche o formulário com os itens de serviço de um documento e monta os
        /// grupos por código LC 116.</summary>
        private bool AplicarServicosDaVenda(Venda v, bool avisarSeVazio)
        {
            // Only items with TipoItem "S" count as services; a document with products alone
            // changes nothing and returns false.
            var servicos = VendaRepositorio.Itens(v.Id).Where(i => i.TipoItem == "S").ToList();
            if (servicos.Count == 0)
            {
                if (avisarSeVazio)
                    Avisar("Este documento não tem itens de serviço (apenas produtos). " +
                           "Os produtos vão na NF-e, não na NFS-e.");
                return false;
            }

            // O tomador do documento vira o tomador da nota.
            if (_tomador == null && v.ClienteId > 0)
            {
                // The document's client becomes the taker only when none was chosen yet; a taker
                // picked on screen is kept.
                _tomador = ClienteRepositorio.Obter(v.ClienteId);
                AtualizarTomador();
            }

            // O código vem do cadastro do serviço referenciado pelo item da venda.
            // Quantidade acima de 1 vai na discriminação, com o valor unitário.
            static string Descr(VendaItem i)
                => i.Quantidade > 1
                    ? $"{i.Descricao} ({i.Quantidade.ToString("0.##", PtBr)} × {i.ValorUnitario.ToString("N2", PtBr)})"
                    : i.Descricao;

            // Each service item becomes a tuple; quantity 3 at 50 gives the description suffix "(3
            // × 50,00)" and the line total as value.
            var linhas = servicos.Select(i =>
            {
                string lc = "";
                string codMun = "";
                double aliq = 0, valor = (double)i.ValorTotal;   // total da linha, não o unitário
                if (i.RefId > 0)
                {
                    var cadastro = ServicoRepositorio.Obter(i.RefId);
                    if (cadastro != null)
                    {
                        // Same resolution as ImportarDoCadastro: digits of CodTribNacional, else
                        // of Atividade, with fewer than 4 digits counting as no code; items
                        // without a catalog reference keep an empty code and rate 0.
                        lc = new string((cadastro.CodTribNacional ?? "").Where(char.IsDigit).ToArray());
                        if (lc.Length == 0)
                            lc = new string((cadastro.Atividade ?? "").Where(char.IsDigit).ToArray());
                        if (lc.Length < 4) lc = "";
                        aliq = (double)cadastro.AliquotaIss;
                        codMun = (cadastro.CodTribMunicipal ?? "").Trim();
                    }
                }
                return (Lc: lc, Desc: Descr(i), Valor: valor, Aliq: aliq, Mun: codMun);
            }).ToList();

            // Um documento pode misturar serviços com códigos diferentes, e na NFS-e o código
            // de tributação é da nota toda. Agrupa pelo código para poder emitir uma nota por
            // grupo.
            _grupos.Clear();
            foreach (var g in linhas.GroupBy(d => d.Lc))
            {
                // A group's rate is the first positive rate among its items (0 if none), and its
                // municipal code the first non-blank one.
                _grupos.Add((
                    g.Key,
                    string.Join("\r\n", g.Select(x => x.Desc)),
                    g.Sum(x => x.Valor),
                    g.Select(x => x.Aliq).FirstOrDefault(a => a > 0),
                    g.Select(x => x.Mun).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? ""
                ));
            }

            // Raised so the TextChanged handlers keep the groups just built while description and
            // value are rewritten with all service lines and their total.
            _carregando = true;
            _discriminacao.Text = string.Join("\r\n", linhas.Select(l => l.Desc));
            _valorServico.Text = linhas.Sum(l => l.Valor).ToString("0.00", PtBr);

            // Preenche o formulário com o primeiro código válido, para o caso de o usuário
            // querer uma nota só.
            var primeiro = _grupos.FirstOrDefault(g => g.Codigo.Length >= 4);
            // With no valid code in any group, primeiro is the default tuple with a null Codigo,
            // hence the null-conditional test; code, rate and municipal code are filled only where
            // the screen has none yet.
            if (SoDigitos(_codLc116).Length == 0 && primeiro.Codigo?.Length >= 4)
                _codLc116.Text = primeiro.Codigo;
            if (Num(_aliquota) <= 0 && primeiro.Aliquota > 0)
                _aliquota.Text = primeiro.Aliquota.ToString("0.00", PtBr);
            if (string.IsNullOrWhiteSpace(_codTribMun) && !string.IsNullOrWhiteSpace(primeiro.CodMun))
                _codTribMun = primeiro.CodMun;

            _carregando = false;
            RecalcularTotais();

            // Shown only for imports made from the button; a screen built from a sale gets the
            // choice at emission time.
            if (avisarSeVazio && _grupos.Count > 1)
                Avisar($"Este documento tem {_grupos.Count} serviços com códigos LC 116 diferentes.\n\n" +
                       "Ao clicar em Emitir NFS-e, o sistema vai perguntar se você quer emitir UMA nota " +
                       "para cada serviço (o correto) ou uma nota só.");
            return true;
        }

        /// <summary>
        /// Any TipoPessoa other than "J" is sent as "F", and the mobile number is preferred over
        /// the landline when present.
        /// </summary>
        private static NfseTomador MapearTomador(Cliente c)
        {
            return new NfseTomador
            {
                TipoPessoa = c.TipoPessoa == "J" ? "J" : "F",
                CpfCnpj = c.CpfCnpj,
                RazaoSocial = c.RazaoSocial,
                Logradouro = c.Logradouro,
                Numero = c.Numero,
                Complemento = c.Complemento,
                Bairro = c.Bairro,
                CodMunicipio = c.CodMunicipio,
                Cep = c.Cep,
                Telefone = string.IsNullOrWhiteSpace(c.Celular) ? c.Telefone : c.Celular,
                Email = c.Email
            };
        }

        /// <summary>
        /// Strips "R$" and spaces, then parses: a dot with no comma is read invariantly ("12.5"
        /// gives 12.5), otherwise pt-BR ("1.234,56" gives 1234.56) with an invariant retry;
        /// unparsable text yields 0, which the checks treat as no value.
        /// </summary>
        private double Num(CaixaArredondada c)
        {
            string s = (c.Text ?? "").Trim().Replace("R$", "").Replace(" ", "");
            if (s.Contains('.') && !s.Contains(',') && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double p)) return p;
            if (double.TryParse(s, NumberStyles.Any, PtBr, out double v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return 0;
        }

        /// <summary>
        /// Keeps only digit characters, e.g. "01.07" becomes "0107"; used for the LC 116 and
        /// municipality fields.
        /// </summary>
        private static string SoDigitos(Control c) =>
            new string((c.Text ?? "").Where(char.IsDigit).ToArray());

        /// <summary>
        /// Information box owned by the parent form, used for every validation and grouping notice.
        /// </summary>
        private void Avisar(string msg) =>
            MessageBox.Show(FindForm(), msg, "NFS-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

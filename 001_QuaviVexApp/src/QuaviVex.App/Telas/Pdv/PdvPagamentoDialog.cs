/*
 * Runs the point-of-sale payment window, where the operator splits a fixed sale total across
 * payment forms until it is covered. Each launch goes through LancarSelecionada, which picks a
 * path by the form's cash/deferred flag and NFe code: card terminal, operator with fee, Pix QR,
 * installments, or a plain line. Every path ends in AdicionarLinha and then Atualizar, which
 * recomputes paid, missing and change from the _pagos list. _pagos and the grid rows are kept
 * index-aligned, and store credit is tracked apart in _creditoUsado so removals can give it back.
 * The dialog closes with OK once fully paid, Cancel, or Retry when the caller must apply a general
 * discount and reopen it.
 */
using System.Globalization;
using System.Media;
using QuaviVex.App.Ui;
using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Cobrancas.Bancos;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Tef;
using TefTipoCartao = QuaviVex.Core.Tef.TefTipoCartao;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>
/// Janela de pagamento do PDV: lista de formas na esquerda — escolha a forma,
/// digite o valor e pressione Enter para lançar; a seleção avança sozinha para
/// a próxima forma. Formas a prazo abrem o diálogo de parcelas; se o cliente
/// não estiver identificado, a tela pergunta o cliente antes de gerar os títulos.
/// </summary>
public sealed class PdvPagamentoDialog : Form
{
    /// <summary>
    /// All amounts are parsed and shown with this culture, so N2 turns 1234.5 into "1.234,50" and
    /// typed text uses a comma as the decimal mark.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The fixed sale total; Pago, Falta, Troco and the finish check all derive from it.
    /// </summary>
    private readonly decimal _total;
    /// <summary>
    /// Becomes true once a client is chosen through the callback, which unlocks deferred forms and
    /// disables the client and CPF menu items.
    /// </summary>
    private bool _temCliente;
    private readonly Func<IWin32Window, bool>? _escolherCliente;
    /// <summary>
    /// Same order as the list box items, so a list index maps straight to a form here.
    /// </summary>
    private readonly List<FormaPagamento> _formas;
    private readonly ITefProvider? _tef;
    /// <summary>
    /// A non-empty name triggers the credit lookup in the constructor and hides the menu's "use a
    /// client's credit" item.
    /// </summary>
    private readonly string _clienteNome = "";
    /// <summary>
    /// Kept index-aligned with _grid rows: every add and remove touches both at the same position.
    /// </summary>
    private readonly List<PdvPagamento> _pagos = new();
    /// <summary>
    /// Credit available for _creditNome; the amount still usable is this minus _creditoUsado.
    /// </summary>
    private decimal _creditoDisp;
    private decimal _creditoUsado;
    private string _creditoNome = "";
    /// <summary>
    /// Created only when credit exists at construction, so later code checks it for null.
    /// </summary>
    private Button? _btnCredito;

    /// <summary>
    /// Empty unless some credit was consumed, so the caller can tell whether a client's balance
    /// must be debited and whose.
    /// </summary>
    public string CreditoClienteNome => _creditoUsado > 0 ? _creditoNome : "";

    private readonly ListBox _lista = new();
    private readonly CaixaArredondada _txtValor = new(false);
    private readonly DataGridView _grid = new();
    private readonly Label _lblForma = new();
    private readonly Label _lblPago = new();
    private readonly Label _lblFalta = new();
    private readonly Label _lblTroco = new();
    private readonly Label _lblTotalBig = new();
    private readonly Button _btnFinalizar;
    private readonly Action<string>? _statusCliente;
    private readonly Action? _editarObservacao;
    private readonly Func<IWin32Window, bool>? _informarCpfNota;

    /// <summary>
    /// Only total is required; every callback is optional and the matching feature is simply absent
    /// when null.
    /// </summary>
    public PdvPagamentoDialog(decimal total, bool temCliente = true,
        Func<IWin32Window, bool>? escolherCliente = null,
        ITefProvider? tef = null,
        string clienteNome = "",
        Action<string>? statusCliente = null,
        Action? editarObservacao = null,
        Func<IWin32Window, bool>? informarCpfNota = null)
    {
        _total = total;
        _temCliente = temCliente;
        _escolherCliente = escolherCliente;
        _editarObservacao = editarObservacao;
        _informarCpfNota = informarCpfNota;
        _tef = tef;
        _statusCliente = statusCliente;
        _clienteNome = clienteNome ?? "";
        _creditoNome = _clienteNome;
        // Credit is looked up only for a named client; with no name it stays 0 and the direct
        // credit button is not created.
        _creditoDisp = _clienteNome.Length > 0
            ? DevolucaoRepositorio.CreditoDisponivel(_clienteNome) : 0;
        _formas = FormaPagamentoRepositorio.Listar(true).ToList();

        Text = "Formas de Pagamento";
        AutoScaleMode = AutoScaleMode.Dpi;

        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 760, 560, 700, 520);

        // ---------------- LISTA DE FORMAS (à esquerda) ----------------
        Panel host = new() { Dock = DockStyle.Left, Width = 236, BackColor = Color.White,
            Padding = new Padding(10) };
        _lista.Dock = DockStyle.Fill;
        _lista.BorderStyle = BorderStyle.None;
        _lista.Font = new Font("Segoe UI Semibold", 12f);
        _lista.IntegralHeight = false;
        _lista.ItemHeight = 34;
        // Items are added in _formas order so SelectedIndex stays a valid index into _formas for
        // FormaSel.
        foreach (FormaPagamento f in _formas)
            _lista.Items.Add("  " + f.Nome);
        // Preselects the first form so Enter launches something right away.
        if (_formas.Count > 0) _lista.SelectedIndex = 0;
        _lista.SelectedIndexChanged += (_, _) => AtualizarFormaSel();
        host.Controls.Add(_lista);
        Panel divI = new() { Dock = DockStyle.Right, Width = 1, BackColor = UiTheme.Borda };
        host.Controls.Add(divI);

        // ---------------- ÁREA PRINCIPAL ----------------
        Panel principal = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(18, 12, 18, 8) };

        // forma selecionada + seletor + crédito do cliente
        Panel barraForma = new() { Dock = DockStyle.Top, Height = 40, BackColor = UiTheme.Fundo };
        _lblForma.Dock = DockStyle.Fill;
        _lblForma.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
        _lblForma.ForeColor = UiTheme.Primaria;
        _lblForma.TextAlign = ContentAlignment.MiddleLeft;
        barraForma.Controls.Add(_lblForma);

        // Menu de opções agrupando as ações auxiliares. Mantém o crédito direto
        // por ser rápido.
        ContextMenuStrip menuOpcoes = ConstruirMenuOpcoes();
        Button btnMenu = UiTheme.BotaoSecundario("☰");
        btnMenu.Font = new Font("Segoe UI", 13f);
        btnMenu.Dock = DockStyle.Right;
        btnMenu.Width = 46;
        btnMenu.Height = 36;
        btnMenu.Margin = new Padding(0);
        // Opens the menu below and to the left of the button so it stays inside the window.
        btnMenu.Click += (_, _) => menuOpcoes.Show(btnMenu, new Point(btnMenu.Width, btnMenu.Height + 6),
            ToolStripDropDownDirection.BelowLeft);
        ToolTip ttMenu = new();
        ttMenu.SetToolTip(btnMenu, "Mais opções (cliente, desconto, crédito, observação…)");

        // Shown only when the client already had credit at construction; credit chosen later
        // through the menu has no button.
        if (_creditoDisp > 0)
        {
            _btnCredito = UiTheme.BotaoPrimario("Usar crédito (R$ " + _creditoDisp.ToString("N2", PtBr) + ")",
                UiTheme.Primaria);
            _btnCredito.Dock = DockStyle.Right;
            _btnCredito.Width = 230;
            _btnCredito.Height = 36;
            _btnCredito.Margin = new Padding(0, 0, 8, 0);
            _btnCredito.Click += (_, _) => UsarCredito();
            barraForma.Controls.Add(_btnCredito);
        }
        barraForma.Controls.Add(btnMenu);

        // valor + métricas permanentes
        Panel metricas = new() { Dock = DockStyle.Bottom, Height = 128, BackColor = UiTheme.Fundo };
        // Value field at the top of the metrics strip; the three totals labels sit below it at x
        // 0, 180 and 360.
        CampoR(metricas, "Valor  ·  ↑↓ escolhem a forma  ·  Enter lança e vai para a próxima", _txtValor, 0, 4, 360, 40);
        _txtValor.Campo.Font = new Font("Segoe UI", 14f);
        _lblPago.Location = new Point(0, 78);
        _lblFalta.Location = new Point(180, 78);
        _lblTroco.Location = new Point(360, 78);
        foreach (Label l in new[] { _lblPago, _lblFalta, _lblTroco })
        {
            l.AutoSize = true;
            l.Font = UiTheme.Negrito;
            l.BackColor = Color.Transparent;
            metricas.Controls.Add(l);
        }

        // lançamentos
        Panel miolo = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(0, 8, 0, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Forma", FillWeight = 44, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Vencimento", FillWeight = 32, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor", FillWeight = 24, ReadOnly = true });
        foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) RemoverSelecionado(); };
        // RowIndex is -1 for the header row, so double-clicking the header removes nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) RemoverSelecionado(); };
        miolo.Controls.Add(_grid);

        // WinForms lays out docked controls from the last added to the first, so the Fill grid
        // added first receives the space left between the top bar and the bottom metrics.
        principal.Controls.Add(miolo);
        principal.Controls.Add(metricas);
        principal.Controls.Add(barraForma);

        // ---------------- RODAPÉ ÚNICO: total + ações ----------------
        // Fica fixo na parte de baixo da janela.
        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblTotalBig.Dock = DockStyle.Fill;
        _lblTotalBig.TextAlign = ContentAlignment.MiddleRight;
        _lblTotalBig.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
        _lblTotalBig.ForeColor = UiTheme.Verde;
        _lblTotalBig.Padding = new Padding(0, 0, 20, 0);
        rodape.Controls.Add(_lblTotalBig);

        FlowLayoutPanel esq = new() { Dock = DockStyle.Left, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Padding = new Padding(16, 12, 0, 0), AutoSize = true };
        _btnFinalizar = UiTheme.BotaoPrimario("F5 · Finalizar", UiTheme.Acento);
        Button btnFechar = UiTheme.BotaoSecundario("F6 · Cancelar");
        _btnFinalizar.Size = new Size(190, 44);
        btnFechar.Size = new Size(190, 44);
        _btnFinalizar.Click += (_, _) => Finalizar();
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        esq.Controls.AddRange([_btnFinalizar, btnFechar]);

        rodape.Controls.Add(esq);

        // Same docking order rule: the footer and the left list are placed first and the main area
        // fills what remains.
        Controls.Add(principal);
        Controls.Add(host);
        Controls.Add(rodape);

        // Esc acts like the cancel button.
        CancelButton = btnFechar;
        // Painel arredondado padrão (mesmo do financeiro/orçamento).
        PdvModal.Cabecalho(this, "Formas de Pagamento", "💳", UiTheme.Acento);
        // Focus and selection only take effect once the window is visible, hence the Shown
        // handler.
        Shown += (_, _) => PrepararValor();
        // Fills the form label and totals before the first paint.
        AtualizarFormaSel(); Atualizar();
    }

    /// <summary>
    /// Prefills the remaining amount and selects it, so Enter accepts the rest while typing
    /// replaces it.
    /// </summary>
    private void PrepararValor()
    {
        _txtValor.Text = Falta.ToString("N2", PtBr);
        _txtValor.Campo.Focus();
        _txtValor.Campo.SelectAll();
    }

    private void AtualizarFormaSel()
    {
        FormaPagamento? f = FormaSel;
        bool prazo = f is not null && !f.AVista;
        // Example: a cash form named "Dinheiro" shows "À VISTA — DINHEIRO"; a deferred one gets
        // the "A PRAZO · " prefix and the orange color.
        _lblForma.Text = f is null ? "" : (f.AVista ? "À VISTA — " : "A PRAZO · ") + f.Nome.ToUpper();
        _lblForma.ForeColor = prazo ? UiTheme.Laranja : UiTheme.Primaria;
    }

    /// <summary>
    /// An empty, unparseable, zero or negative entry falls back to Falta; "50,00" parses to 50 with
    /// the pt-BR culture.
    /// </summary>
    private decimal ValorDoCampo()
    {
        decimal.TryParse(_txtValor.Text, NumberStyles.Any, PtBr, out decimal v);
        return v > 0 ? v : Falta;
    }

    /// <summary>Lança a forma selecionada (valor do campo ou o que falta) e
    /// avança a seleção para a próxima forma.</summary>
    private void LancarSelecionada()
    {
        // Nothing selected means nothing to launch.
        FormaPagamento? f = FormaSel;
        if (f is null) return;
        decimal valor = ValorDoCampo();
        // Only reached when the field is empty and nothing is missing, because Falta is then 0.
        if (valor <= 0) { SystemSounds.Beep.Play(); return; }

        if (f.AVista)
        {
            // A forma de TEF vem do CADASTRO (CodigoNfe 03/04/17) — não de
            // adivinhar pelo nome.
            decimal falta = Math.Max(0, _total - Pago);
            // Every cash form except code "01" is capped at what is missing, so only that code can
            // exceed the total and produce change. Example: total 100, paid 70, typed 50 gives a
            // line of 30.
            if (f.CodigoNfe != "01" && falta > 0) valor = Math.Min(valor, falta);
            if (valor <= 0) return;

            // Codes 03, 04 and 17 map to credit, debit and Pix; any other code skips the card and
            // Pix handling.
            string modalidade = ModalidadeDoTPag(f.CodigoNfe);
            string operadora = "";
            int parcelas = 1;

            // Card terminal flow runs only when a provider was given; without one, card forms fall
            // through to the operator choice below.
            if (_tef is not null && (modalidade == "CREDITO" || modalidade == "DEBITO"))
            {
                // TEF automático: a forma escolhida define o tipo do cartão e
                // a maquininha conduz a venda; a linha só entra com a APROVAÇÃO.
                TefTipoCartao tipo = modalidade == "DEBITO"
                    ? TefTipoCartao.Debito : TefTipoCartao.Credito;
                _statusCliente?.Invoke(f.Nome + " — siga no pinpad…");
                using var tefForm = new PdvTefDialog(_tef, tipo, valor);
                // Cancel, no result or a refused transaction leave the payments untouched.
                if (tefForm.ShowDialog(this) != DialogResult.OK || tefForm.Resultado is null
                    || !tefForm.Resultado.Aprovada) return;
                TefResultado r = tefForm.Resultado;
                // Brand is passed as operadora so the grid suffix shows it along with the
                // installment count, and the line is marked confirmed.
                AdicionarLinha(f.Nome, valor, false, "à vista", r.Bandeira, r.Parcelas, true,
                    r.Nsu, r.Autorizacao, r.Bandeira);
                Atualizar();
                // This path returns early, so it repeats the refresh and auto-advance of the
                // common tail.
                if (Falta > 0 && _lista.SelectedIndex < _formas.Count - 1)
                    _lista.SelectedIndex++;
                PrepararValor();
                return;
            }

            if (modalidade.Length > 0)
            {
                // Havendo operadoras com taxa cadastrada para a modalidade, o
                // operador escolhe a operadora e as parcelas; sem elas, o valor
                // segue integral.
                IReadOnlyList<string> operadoras = TaxaRecebimentoRepositorio.OperadorasDe(modalidade);
                // With no operators registered, the line keeps operadora empty and one
                // installment.
                if (operadoras.Count > 0)
                {
                    using PdvOperadoraDialog dlgOp = new(modalidade, valor, operadoras);
                    if (dlgOp.ShowDialog(this) != DialogResult.OK) return;
                    operadora = dlgOp.Operadora;
                    parcelas = dlgOp.Parcelas;
                }
            }

            bool pixConfirmado = false;
            // Pix is added only after ConfirmarPix returns true; pixConfirmado decides whether the
            // row shows the confirmed mark.
            if (modalidade == "PIX" && !ConfirmarPix(valor, out pixConfirmado)) return;

            AdicionarLinha(f.Nome, valor, false, "à vista", operadora, parcelas, pixConfirmado);
        }
        else
        {
            // Deferred forms need an identified client; if the chooser is missing or declined,
            // nothing is launched.
            if (!_temCliente)
            {
                if (_escolherCliente is null || !_escolherCliente(this)) return;
                _temCliente = true;
                // Refreshes the form label after the client state changed.
                AtualizarFormaSel();
            }
            using PdvParcelasDialog dlg = new(f.Nome, valor);
            // An empty installment list counts as a cancel.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Parcelas.Count == 0) return;
            // Each installment becomes its own line with its due date, so one launch can add
            // several rows.
            foreach ((decimal v, string venc) in dlg.Parcelas)
                AdicionarLinha(f.Nome, v, true, venc);
        }

        Atualizar();
        // Advances to the next form only while something is still missing and the last form is not
        // yet selected.
        if (Falta > 0 && _lista.SelectedIndex < _formas.Count - 1) _lista.SelectedIndex++;
        PrepararValor();
    }

    /// <summary>Registra a linha do pagamento na lista e na grade.</summary>
    private void AdicionarLinha(string meio, decimal valor, bool prazo, string vencimento,
        string operadora = "", int parcelas = 1, bool confirmado = false,
        string nsu = "", string autorizacao = "", string bandeira = "")
    {
        // The due date is stored only for deferred lines; cash lines keep the text in the grid but
        // store an empty date.
        _pagos.Add(new PdvPagamento(meio, valor, prazo, prazo ? vencimento : "",
            operadora, parcelas, nsu, autorizacao, bandeira));
        // Example: operadora "Op" with 3 installments appends "  (Op 3x)"; a single installment
        // appends "  (Op)".
        string sufixo = operadora.Length > 0 ? "  (" + operadora
            + (parcelas > 1 ? $" {parcelas}x" : "") + ")" : "";
        int idx = _grid.Rows.Add(meio + sufixo, vencimento, "R$ " + valor.ToString("N2", PtBr));
        // A confirmed line replaces the due-date cell with a bold check mark.
        if (confirmado)
        {
            var cel = _grid.Rows[idx].Cells[1];
            cel.Value = "✓ Confirmado";
            cel.Style.ForeColor = UiTheme.Acento;
            cel.Style.Font = new Font(_grid.Font, FontStyle.Bold);
        }
    }

    /// <summary>QR Pix no PDV: gera o Pix da conta receptora, mostra o QR e
    /// confirma — automaticamente pela API do banco quando há credenciais, ou
    /// manualmente quando foi confirmado que o valor caiu. Toda confirmação grava
    /// a baixa em Cobrancas. Sem conta com chave Pix, avisa e lança o Pix sem QR
    /// (o operador confirma a chegada manualmente). Devolve false quando o
    /// cliente desistiu.</summary>
    private bool ConfirmarPix(decimal valor, out bool confirmado)
    {
        confirmado = false;
        // Only accounts with a non-blank Pix key qualify.
        List<ContaBancaria> contas = ContaBancariaRepositorio.Listar(true)
            .Where(c => !string.IsNullOrWhiteSpace(c.ChavePix)).ToList();
        // conta com API de Pix tem prioridade: só ela confirma automaticamente
        ContaBancaria? conta = contas.FirstOrDefault(BancoPixFactory.TemApi) ?? contas.FirstOrDefault();
        if (conta is null)
        {
            MessageBox.Show(this, "Nenhuma conta tem chave Pix cadastrada — o Pix será lançado sem QR.\n"
                + "Cadastre a chave em Financeiro › Contas Bancárias para exibir o QR no PDV.", "Pix",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns true with confirmado still false, so the caller adds the Pix line without
            // the confirmed mark.
            return true;
        }
        // Reference is built from the clock to the second, so two charges generated in the same
        // second get the same id.
        string idRef = "PDV" + DateTime.Now.ToString("yyMMddHHmmss");
        IProvedorCobranca provedor = ProvedorCobrancaFactory.Para(conta);
        CobrancaResultado res = provedor.GerarPix(conta, valor, idRef, "", "Venda PDV");
        // A generation failure is shown as a warning but still returns true, so the line goes in
        // unconfirmed.
        if (!res.Ok)
        {
            MessageBox.Show(this, res.Mensagem, "Pix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
        // Start time passed to the check so that only payments after the QR was generated can
        // match.
        DateTime inicio = DateTime.Now;
        bool jaRegistrou = false;
        // verificação automática pela API do banco: o QR fica aberto e
        // confirma sozinho quando o pagamento do valor exato entrar na conta
        Cobranca.PixQrDialog.VerificadorPago? verificador = null;
        // Without an API the dialog gets no verifier and relies on the operator confirming by
        // hand.
        if (BancoPixFactory.TemApi(conta))
            verificador = () =>
            {
                PixRecebido? rec = BancoPixFactory.VerificarPagamento(conta, valor, inicio);
                if (rec is null) return false;
                // Saves the paid charge with the payer data from the bank and marks it, so the
                // manual save below does not record it twice.
                CobrancaRepositorio.Salvar(new QuaviVex.Core.Models.Cobranca
                {
                    Tipo = "PIX", ContaId = conta.Id, Origem = "PDV", Valor = valor, Status = "PAGO",
                    Txid = res.Txid, PixCopiaCola = res.CopiaCola, E2eId = rec.E2eId,
                    PagadorNome = rec.PagadorNome, PagoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                });
                jaRegistrou = true;
                return true;
            };
        using Cobranca.PixQrDialog dlg = new("Pix — Recebimento", valor, res.CopiaCola, verificador);
        // Closing or not confirming returns false, and the caller then adds no line.
        if (dlg.ShowDialog(this) != DialogResult.OK || !dlg.Confirmado) return false;
        // Manual confirmation saves the charge without payer or end-to-end data, which only the
        // bank check provides.
        if (!jaRegistrou)
            CobrancaRepositorio.Salvar(new QuaviVex.Core.Models.Cobranca
            {
                Tipo = "PIX", ContaId = conta.Id, Origem = "PDV", Valor = valor, Status = "PAGO",
                Txid = res.Txid, PixCopiaCola = res.CopiaCola,
                PagoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm")
            });
        confirmado = true;
        return true;
    }

    /// <summary>Código NFe do TPag da forma cadastrada → modalidade TEF.</summary>
    private static string ModalidadeDoTPag(string codigoNfe) => codigoNfe switch
    {
        "03" => "CREDITO",
        "04" => "DEBITO",
        "17" => "PIX",
        _ => "",
    };

    private void UsarCredito()
    {
        // When no client credit is known, the operator picks a client with a balance first; a
        // cancelled pick changes nothing.
        if (string.IsNullOrWhiteSpace(_creditoNome) || _creditoDisp <= 0)
        {
            // Crédito ainda não identificado: escolhe o cliente antes (só quem
            // tem saldo a receber).
            var sel = EscolherCreditoPorNome(this);
            if (sel is null) return;
            _creditoNome = sel.Value.nome;
            _creditoDisp = sel.Value.credito;
        }
        decimal disp = _creditoDisp - _creditoUsado;
        if (disp <= 0) { SystemSounds.Beep.Play(); return; }
        // Uses the smaller of remaining credit and missing amount. Example: credit 50, already
        // used 0, missing 30 gives a 30 line and the button then reads R$ 20,00.
        decimal usar = Math.Min(disp, Falta);
        if (usar <= 0)
        {
            MessageBox.Show(this, "Não há valor pendente para abater com crédito.",
                "Crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The used total must grow together with the added line; removals subtract it back.
        _creditoUsado += usar;
        AdicionarLinha("Crédito da loja", usar, false, "à vista", "", 1, true);
        Atualizar();
        AtualizarBotaoCredito();
    }

    /// <summary>
    /// Keeps the button text and state in line with what credit is left; disabled when none
    /// remains.
    /// </summary>
    private void AtualizarBotaoCredito()
    {
        if (_btnCredito is null) return;
        decimal restante = _creditoDisp - _creditoUsado;
        _btnCredito.Text = restante > 0
            ? "Usar crédito (R$ " + restante.ToString("N2", PtBr) + ")"
            : "Crédito usado";
        _btnCredito.Enabled = restante > 0;
    }

    /// <summary>
    /// Diálogo mínimo para escolher, pelo nome, um cliente com SALDO a receber
    /// (crédito): busca por texto, lista de nomes e o crédito de cada um.
    /// </summary>
    private static (string nome, decimal credito)? EscolherCreditoPorNome(IWin32Window owner)
    {
        // Lists every client with credit, queries each balance one by one, drops zero balances and
        // sorts by name.
        var comSaldo = DevolucaoRepositorio.ClientesComCredito()
            .Select(n => (nome: n, credito: DevolucaoRepositorio.CreditoDisponivel(n)))
            .Where(x => x.credito > 0).OrderBy(x => x.nome).ToList();
        if (comSaldo.Count == 0)
        {
            MessageBox.Show(owner, "Não há crédito disponível para usar.", "Crédito",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        using Form f = new()
        {
            Text = "Usar crédito",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(500, 480),
            BackColor = UiTheme.Fundo,
            Font = UiTheme.Base,
        };
        if (UiTheme.IconeApp() is { } ico) { f.Icon = ico; f.ShowIcon = true; }

        Panel topo = new() { Dock = DockStyle.Top, Height = 104, BackColor = UiTheme.Fundo };
        Label lblTitulo = new()
        {
            Text = "Usar crédito",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            ForeColor = UiTheme.Primaria,
            Location = new Point(20, 16)
        };
        Label lblSub = new()
        {
            Text = "Escolha de quem é o crédito a usar nesta venda:",
            AutoSize = true,
            ForeColor = UiTheme.Sub,
            Location = new Point(20, 44)
        };
        CaixaArredondada busca = new(false);
        busca.SetBounds(20, 66, 460, 34);
        busca.Campo.PlaceholderText = "Buscar por nome…";
        topo.Controls.AddRange(new Control[] { lblTitulo, lblSub, busca });

        // ---- central: lista com rolagem -----------------------------------------
        Panel centro = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(20, 4, 20, 8)
        };
        ListBox lista = new()
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11.5f),
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            ItemHeight = 30
        };
        centro.Controls.Add(lista);

        // Rebuilds the list for a case-insensitive substring filter; an empty term shows everyone
        // and the first match is preselected.
        void Preencher(string termo)
        {
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (var x in comSaldo.Where(x => termo.Length == 0
                     || x.nome.ToLowerInvariant().Contains(termo.ToLowerInvariant())))
                lista.Items.Add(x.nome + "   —   R$ " + x.credito.ToString("N2", PtBr));
            if (lista.Items.Count > 0) lista.SelectedIndex = 0;
            lista.EndUpdate();
        }
        Preencher("");
        busca.Campo.TextChanged += (_, _) => Preencher(busca.Text.Trim());

        // ---- rodapé: ações fixas (Usar crédito/Cancelar) -------------------------
        Panel rodape = new()
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            BackColor = Color.White
        };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        Button ok = UiTheme.BotaoPrimario("Usar crédito", UiTheme.Acento);
        Button cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        cancelar.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        // Double-click confirms only when an item is selected.
        lista.DoubleClick += (_, _) => { if (lista.SelectedIndex >= 0) { f.DialogResult = DialogResult.OK; f.Close(); } };
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));

        f.Controls.Add(centro);
        f.Controls.Add(rodape);
        f.Controls.Add(topo);
        f.AcceptButton = ok; f.CancelButton = cancelar;
        f.Shown += (_, _) => busca.Campo.Focus();

        // Cancel or an empty filtered list yields null.
        if (f.ShowDialog(owner) != DialogResult.OK || lista.SelectedIndex < 0) return null;
        // o item é "NOME   —   R$ ..." → recupera o nome pelo prefixo do texto
        string texto = lista.SelectedItem?.ToString() ?? "";
        // Matches on the name plus the separator, not the bare name, so a name that starts another
        // name does not match it.
        var pick = comSaldo.FirstOrDefault(x => texto.StartsWith(x.nome + "   —"));
        // FirstOrDefault on a tuple list gives a default tuple with a null name when nothing
        // matched, which maps to null here.
        return string.IsNullOrEmpty(pick.nome) ? null : pick;
    }

    /// <summary>
    /// Removes the grid's current row, or the last payment when there is no current row or its
    /// index is out of range.
    /// </summary>
    private void RemoverSelecionado()
    {
        if (_pagos.Count == 0) return;
        int i = _grid.CurrentRow?.Index ?? _pagos.Count - 1;
        if (i < 0 || i >= _pagos.Count) i = _pagos.Count - 1;
        // Credit lines give their amount back to _creditoUsado so the credit can be reused.
        if (_pagos[i].Meio == "Crédito da loja")
        {
            _creditoUsado -= _pagos[i].Valor;
            AtualizarBotaoCredito();
        }
        _pagos.RemoveAt(i);
        // Same index in both collections, relying on the alignment kept by AdicionarLinha.
        _grid.Rows.RemoveAt(i);
        Atualizar(); PrepararValor();
    }

    /// <summary>
    /// Same as RemoverSelecionado but always takes the last payment; used by the menu and by Delete
    /// outside the grid.
    /// </summary>
    private void RemoverUltimo()
    {
        if (_pagos.Count == 0) return;
        int i = _pagos.Count - 1;
        if (_pagos[i].Meio == "Crédito da loja")
        {
            _creditoUsado -= _pagos[i].Valor;
            AtualizarBotaoCredito();
        }
        _pagos.RemoveAt(i);
        _grid.Rows.RemoveAt(i);
        Atualizar(); PrepararValor();
    }

    private void LimparPagamentos()
    {
        if (_pagos.Count == 0) return;
        _pagos.Clear();
        _grid.Rows.Clear();
        // Clearing everything resets used credit to zero, since every credit line is gone.
        _creditoUsado = 0m;
        AtualizarBotaoCredito();
        Atualizar(); PrepararValor();
    }

    /// <summary>Menu recolhido ao lado da forma selecionada agrupando as ações
    /// auxiliares do diálogo. O crédito segue com botão próprio por atalho
    /// rápido de uso.</summary>
    private ContextMenuStrip ConstruirMenuOpcoes()
    {
        ContextMenuStrip menu = new() { Font = UiTheme.Base, MinimumSize = new Size(260, 0) };
        ToolStripMenuItem cab = new("Opções") { Enabled = false,
            Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter };
        menu.Items.Add(cab);
        menu.Items.Add(new ToolStripSeparator());

        ToolStripMenuItem miCliente = new("Identificar cliente (cadastro)", null, (_, _) =>
        {
            if (_escolherCliente is not null && _escolherCliente(this)) _temCliente = true;
        });
        menu.Items.Add(miCliente);

        // Cupons sem cliente cadastrado: CPF na NFC-e entra via PDV.
        ToolStripMenuItem? miCpfNota = null;
        if (_informarCpfNota is not null)
        {
            miCpfNota = new("CPF/CNPJ na nota (sem cadastro)", null, (_, _) =>
                _informarCpfNota.Invoke(this));
            menu.Items.Add(miCpfNota);
        }

        ToolStripMenuItem miDesconto = new("Aplicar desconto geral", null, (_, _) => AplicarDescontoPeloMenu());
        menu.Items.Add(miDesconto);

        // Added only when no client name was passed in, since with a name the credit button
        // already covers it.
        ToolStripMenuItem? miUsarCredito = null;   // só faz sentido sem cliente identificado
        if (_clienteNome.Length == 0)
        {
            miUsarCredito = new("Usar crédito de um cliente…", null, (_, _) => UsarCredito());
            menu.Items.Add(miUsarCredito);
        }

        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem miRemover = new("Remover último pagamento", null, (_, _) => RemoverUltimo());
        ToolStripMenuItem miLimpar = new("Limpar pagamentos", null, (_, _) => LimparPagamentos());
        menu.Items.Add(miRemover);
        menu.Items.Add(miLimpar);

        if (_editarObservacao is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Observação da venda", null, (_, _) => _editarObservacao()));
        }

        UiTheme.EstilizarMenu(menu);

        // Refreshes availability on every opening because the client and payment state change
        // while the dialog is open.
        menu.Opening += (_, _) =>
        {
            cab.TextAlign = ContentAlignment.MiddleCenter;
            cab.Padding = new Padding(10, 8, 10, 4);
            miCliente.Enabled = _escolherCliente is not null && !_temCliente;
            if (miCpfNota is not null) miCpfNota.Enabled = !_temCliente;
            // Discount is only offered before any payment, matching the check in
            // AplicarDescontoPeloMenu.
            miDesconto.Enabled = _pagos.Count == 0;
            miRemover.Enabled = _pagos.Count > 0;
            miLimpar.Enabled = _pagos.Count > 0;
        };

        return menu;
    }

    /// <summary>Fecha este diálogo aplicando desconto geral (reduz o Total no
    /// PDV como um todo, não desconto por item). Bloqueia se já existirem
    /// pagamentos lançados — o cálculo do saldo precisaria ser refeito.</summary>
    private void AplicarDescontoPeloMenu()
    {
        // The missing and change figures are tied to the current total, so a new total with
        // existing payments is refused.
        if (_pagos.Count > 0)
        {
            MessageBox.Show(this, "Remova os pagamentos já lançados antes de aplicar um desconto geral.",
                "Desconto", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        PediuDesconto = true;
        DialogResult = DialogResult.Retry;
        Close();
    }

    public IReadOnlyList<PdvPagamento> Pagamentos => _pagos;
    /// <summary>
    /// Sum of every line, credit lines included.
    /// </summary>
    public decimal Pago => _pagos.Sum(p => p.Valor);
    /// <summary>
    /// Clamped at zero: total 100 and paid 120 gives Falta 0 and Troco 20.
    /// </summary>
    public decimal Falta => Math.Max(0, _total - Pago);
    public decimal Troco => Math.Max(0, Pago - _total);

    /// <summary>True quando o usuário quer aplicar desconto geral — o PDV
    /// reabre o diálogo após ajustar o Total (DialogResult.Retry).</summary>
    public bool PediuDesconto { get; private set; }

    /// <summary>
    /// Null when nothing is selected or the index falls outside _formas.
    /// </summary>
    private FormaPagamento? FormaSel =>
        _lista.SelectedIndex < 0 || _lista.SelectedIndex >= _formas.Count
            ? null : _formas[_lista.SelectedIndex];

    /// <summary>
    /// Requires a positive total and full coverage; otherwise it only beeps and the dialog stays
    /// open.
    /// </summary>
    private void Finalizar()
    {
        if (Pago >= _total && _total > 0)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        else SystemSounds.Beep.Play();
    }

    /// <summary>
    /// Recomputes every label from _pagos, so it must run after each add or remove.
    /// </summary>
    private void Atualizar()
    {
        _lblPago.Text = "Pago: R$ " + Pago.ToString("N2", PtBr);
        _lblPago.ForeColor = UiTheme.Verde;
        _lblFalta.Text = "Falta: R$ " + Falta.ToString("N2", PtBr);
        _lblFalta.ForeColor = Falta > 0 ? UiTheme.Vermelho : UiTheme.Sub;
        _lblTroco.Text = "Troco: R$ " + Troco.ToString("N2", PtBr);
        _lblTroco.ForeColor = Troco > 0 ? UiTheme.Laranja : UiTheme.Sub;
        _lblTotalBig.Text = "Total:  R$ " + _total.ToString("N2", PtBr);
        _btnFinalizar.Enabled = Pago >= _total && _total > 0;
        // The placeholder shows the remaining amount when the field is cleared, the same value
        // ValorDoCampo falls back to.
        _txtValor.Campo.PlaceholderText = Falta.ToString("N2", PtBr);

        // Cliente vê o andamento destes pagamentos.
        if (Pago <= 0) _statusCliente?.Invoke("Aguardando pagamento…");
        else if (Falta > 0) _statusCliente?.Invoke("Pago R$ " + Pago.ToString("N2", PtBr)
            + "   ·   Falta R$ " + Falta.ToString("N2", PtBr));
        else _statusCliente?.Invoke(Troco > 0
            ? "Recebido — Troco R$ " + Troco.ToString("N2", PtBr) : "Pagamento completo ✓");
    }

    /// <summary>
    /// Handles the keyboard at the form level so the arrows move the form list even while the value
    /// field has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Up:
                if (_lista.SelectedIndex > 0) _lista.SelectedIndex--;
                _txtValor.Campo.SelectAll();
                return true;
            case Keys.Down:
                if (_lista.SelectedIndex < _formas.Count - 1) _lista.SelectedIndex++;
                _txtValor.Campo.SelectAll();
                return true;
            case Keys.Enter:
                // Enter finishes once everything is covered and some payment exists; otherwise it
                // launches the selected form.
                if (Falta <= 0 && _pagos.Count > 0) Finalizar();
                else LancarSelecionada();
                return true;
            case Keys.F5:
                Finalizar();
                return true;
            case Keys.F6:
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            case Keys.Delete:
                // Delete removes the highlighted row when the grid has focus and the last payment
                // otherwise.
                if (_grid.Focused) RemoverSelecionado();
                else RemoverUltimo();
                return true;
            case Keys.Subtract:
            case Keys.OemMinus:
                // Minus asks for a discount only while no payment exists; after that it falls
                // through to default handling.
                if (_pagos.Count == 0)
                {
                    // Desconto geral é aplicado no PDV ANTES de qualquer
                    // pagamento — já aqui, sem nenhum pagamento lançado.
                    PediuDesconto = true;
                    DialogResult = DialogResult.Retry;
                    Close();
                    return true;
                }
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Places a caption label at (x, y) and the control 18 pixels below it with the given size.
    /// </summary>
    private static void CampoR(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        Label l = UiTheme.RotuloCampo(rotulo);
        l.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(l);
        host.Controls.Add(ctrl);
    }
}

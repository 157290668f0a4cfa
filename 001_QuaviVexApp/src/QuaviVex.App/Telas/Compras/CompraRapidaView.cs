/*
 * Records a quick purchase of one product that is paid at once. The user picks an optional
 * supplier and a product through the Seletores dialogs, then types quantity, unit cost and date
 * and chooses depot, payment form and bank account. _fornecedor and _produto hold the picked
 * entities, while the read-only boxes only show their names. The total label is recomputed on
 * every keystroke in quantity or cost. Registrar checks permission and input, calls
 * CompraRapidaRepositorio.RegistrarEPagar, reports the number and total, and resets the form with
 * Limpar.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Compras;

/// <summary>Compra Rápida: compra avulsa (sem nota) de um produto que já entra no estoque e nasce paga
/// (CompraRapidaRepositorio.RegistrarEPagar). Fornecedor opcional — vazio = avulso.</summary>
public sealed class CompraRapidaView : UserControl
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The chosen text is sent as the payment form and is also checked with
    /// TituloRepositorio.EhDinheiro to decide whether a bank account is required.
    /// </summary>
    private static readonly string[] Formas = { "Dinheiro", "PIX", "Cartão", "Transferência", "Boleto", "Cheque" };

    /// <summary>
    /// Supplier and product boxes are read-only; their text changes only through the pickers or
    /// Limpar, keeping it in step with _fornecedor and _produto.
    /// </summary>
    private readonly CaixaArredondada _txtFornecedor = new(somenteLeitura: true), _txtProduto = new(somenteLeitura: true),
        _txtQtd = new(), _txtCusto = new(), _txtData = new(), _txtObs = new();
    private readonly ComboArredondado _cboDeposito = new(), _cboForma = new(), _cboConta = new();
    private readonly Label _lblTotal = new() { AutoSize = false, Font = UiTheme.TituloFonte, ForeColor = UiTheme.Texto, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Ids in the same order as the depot and account combo items, so a combo index maps to an id.
    /// </summary>
    private readonly List<int> _depIds = new(), _contaIds = new();
    private Fornecedor? _fornecedor;
    private Produto? _produto;

    public CompraRapidaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("entradas", "⚡", "Compra Rápida"));

        var cartao = new PainelArredondado { Bounds = new Rectangle(24, 8, 800, 420), Raio = 14, BackColor = Color.White, CorBorda = UiTheme.Borda };
        Campo(cartao, "Fornecedor (opcional — vazio = avulso)", _txtFornecedor, 20, 14, 560);
        // A cancelled picker returns null and leaves the current supplier as it was.
        Mini(cartao, "🔍", 586, 32, () => { var f = Seletores.EscolherFornecedor(FindForm()!); if (f != null) { _fornecedor = f; _txtFornecedor.Text = f.RazaoSocial; } });
        Mini(cartao, "Limpar", 632, 32, () => { _fornecedor = null; _txtFornecedor.Text = ""; });
        Campo(cartao, "Produto", _txtProduto, 20, 74, 560);
        Mini(cartao, "🔍", 586, 92, EscolherProduto);
        Campo(cartao, "Quantidade", _txtQtd, 20, 134, 160);
        Campo(cartao, "Custo unitário (R$)", _txtCusto, 200, 134, 160);
        Campo(cartao, "Data", _txtData, 380, 134, 160);
        Campo(cartao, "Depósito", _cboDeposito, 560, 134, 180);
        Campo(cartao, "Forma de pagamento", _cboForma, 20, 194, 240);
        Campo(cartao, "Conta bancária (se não for dinheiro)", _cboConta, 280, 194, 460);
        Campo(cartao, "Observações", _txtObs, 20, 254, 720);
        _lblTotal.SetBounds(380, 316, 360, 36);
        var btn = UiTheme.BotaoPrimario("Registrar e pagar", UiTheme.Acento);
        btn.SetBounds(540, 362, 200, 42);
        btn.Click += (_, _) => Registrar();
        cartao.Controls.Add(_lblTotal); cartao.Controls.Add(btn);

        _txtQtd.Campo.TextAlign = _txtCusto.Campo.TextAlign = HorizontalAlignment.Right;
        _txtQtd.Campo.TextChanged += (_, _) => AtualizarTotal();
        _txtCusto.Campo.TextChanged += (_, _) => AtualizarTotal();
        foreach (var d in DepositoRepositorio.Listar(true)) { _cboDeposito.Items.Add(d.Nome); _depIds.Add(d.Id); }
        // The default depot is preselected; if its id is not in the list, the first depot is used.
        _cboDeposito.SelectedIndex = Math.Max(0, _depIds.IndexOf(DepositoRepositorio.PadraoId()));
        _cboForma.Items.AddRange(Formas); _cboForma.SelectedIndex = 0;
        // The "none" entry has id 0, which Registrar treats as no account.
        _cboConta.Items.Add("— nenhuma —"); _contaIds.Add(0);
        foreach (var c in ContaBancariaRepositorio.Listar(true)) { _cboConta.Items.Add(c.Rotulo); _contaIds.Add(c.Id); }
        _cboConta.SelectedIndex = 0;
        foreach (var cb in new[] { _cboDeposito, _cboForma, _cboConta }) cb.Combo.DropDownStyle = ComboBoxStyle.DropDownList;

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true };
        corpo.Controls.Add(cartao);
        Controls.Add(corpo);
        Controls.Add(topo);
        Limpar();
    }

    private void EscolherProduto()
    {
        var p = Seletores.EscolherProduto(FindForm()!);
        if (p == null) return;
        _produto = p;
        _txtProduto.Text = p.Nome;
        // Choosing a product prefills its registered cost, which the user may still change.
        _txtCusto.Text = p.Custo.ToString("N2", PtBr);
    }

    private void Limpar()
    {
        _fornecedor = null; _produto = null;
        _txtFornecedor.Text = _txtProduto.Text = _txtObs.Text = "";
        _txtQtd.Text = "1"; _txtCusto.Text = "0,00";
        // The date uses dd/MM/yyyy, the exact format Registrar parses.
        _txtData.Text = DateTime.Today.ToString("dd/MM/yyyy");
        AtualizarTotal();
    }

    private static decimal Dec(string s) => decimal.TryParse(s, NumberStyles.Any, PtBr, out var d) ? d : 0m;

    /// <summary>
    /// Total is qty × cost rounded to two places with decimal's default banker's rounding. For
    /// example, "3" × "2,50" gives "Total: R$ 7,50", and 0,125 would round to 0,12.
    /// </summary>
    private void AtualizarTotal() => _lblTotal.Text = "Total: R$ " + Math.Round(Dec(_txtQtd.Text) * Dec(_txtCusto.Text), 2).ToString("N2", PtBr);

    private void Registrar()
    {
        // The permission is checked under "Notas de Entrada" before anything else runs.
        if (!PermUi.PodeInserir(this, "Notas de Entrada")) return;
        string forma = _cboForma.SelectedItem?.ToString() ?? "";
        int conta = _contaIds[Math.Max(0, _cboConta.SelectedIndex)];
        decimal qtd = Dec(_txtQtd.Text), custo = Dec(_txtCusto.Text);
        // Checks run in order and the first failure is the message shown: product, quantity, cost,
        // date format, then account. Cash is the only form that may go without an account.
        string? erro = _produto == null ? "Selecione o produto."
            : qtd <= 0 ? "Informe a quantidade."
            : custo <= 0 ? "Informe o custo unitário."
            : !DateTime.TryParseExact(_txtData.Text.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out _) ? "Informe a data (dd/mm/aaaa)."
            : !TituloRepositorio.EhDinheiro(forma) && conta == 0 ? "Escolha a conta bancária de onde sai o pagamento." : null;
        if (erro != null) { MessageBox.Show(this, erro, "Compra Rápida", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try
        {
            // With no supplier, id 0 and an empty name are sent. With no depots, depot 0 is sent.
            // The date goes as the trimmed text, not as a parsed DateTime.
            var r = CompraRapidaRepositorio.RegistrarEPagar(_fornecedor?.Id ?? 0, _fornecedor?.RazaoSocial ?? "",
                _produto!.Id, _produto.Codigo, _produto.Nome, _produto.UnidadeEntrada, qtd, custo,
                _depIds.Count > 0 ? _depIds[Math.Max(0, _cboDeposito.SelectedIndex)] : 0, _txtData.Text.Trim(), forma, conta, _txtObs.Text);
            MessageBox.Show(this, $"Compra rápida nº {r.Numero} registrada e paga (R$ {r.Total.ToString("N2", PtBr)}).\nO estoque de \"{_produto.Nome}\" foi atualizado.",
                "Compra Rápida", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The form is reset only on success; on an exception the fields stay filled for
            // another try.
            Limpar();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Compra Rápida", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Places a 16-pixel label at y and the 36-pixel control 18 pixels below it, both with width w.
    /// </summary>
    private static void Campo(Control pai, string rotulo, Control c, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.SetBounds(x, y, w, 16);
        c.SetBounds(x, y + 18, w, 36);
        pai.Controls.Add(l); pai.Controls.Add(c);
    }

    private static void Mini(Control pai, string texto, int x, int y, Action acao)
    {
        // Width is 80 for text longer than two UTF-16 chars and 40 otherwise. "Limpar" gives 80,
        // while "🔍" is a surrogate pair of length 2 and gives 40.
        var b = UiTheme.BotaoSecundario(texto); b.MinimumSize = new Size(0, 0); b.SetBounds(x, y, texto.Length > 2 ? 80 : 40, 36);
        b.Click += (_, _) => acao();
        pai.Controls.Add(b);
    }
}

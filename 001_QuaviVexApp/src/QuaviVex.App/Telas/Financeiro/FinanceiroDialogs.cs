/*
 * Financial dialogs and their shared helpers. ModalidadeRotuloFin maps a payment kind typed on a
 * settlement to a fee modality code and label. PagamentoDinheiro asks whether a cash payment
 * leaves the open cash drawer. DialogoFin supplies window setup, labelled fields, read-only grids,
 * a footer, and pt-BR money and date parsing. Every dialog calls Montar first, adds its content,
 * and ends with Rodape. Input dialogs fill their result properties inside Confirmar, and a false
 * return keeps them open. Read-only dialogs pass null to Rodape and get only a Fechar button.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Modalidades das taxas de recebimento (TaxasRecebimento.Modalidade) e seus rótulos.
/// A primeira (crédito) é a única com faixa de parcelas.</summary>
public static class ModalidadeRotuloFin
{
    /// <summary>
    /// These codes are the values DaEspecie returns and Rotulo looks up.
    /// </summary>
    public static (string Codigo, string Rotulo)[] Todas { get; } =
        { ("CREDITO", "Cartão Crédito"), ("DEBITO", "Cartão Débito"), ("PIX", "PIX"), ("BOLETO", "Boleto") };

    /// <summary>Modalidade da taxa pela espécie escolhida na baixa ("" = espécie sem taxa: dinheiro, cheque...).</summary>
    public static string DaEspecie(string especie)
    {
        // A null input is treated as "". Lowercasing lets "Cartão Débito" and "cartão débito"
        // match the same tests.
        var e = (especie ?? "").ToLowerInvariant();
        // This test runs before the card test on purpose. "Cartão Débito" also contains "cartão",
        // but it returns DEBITO because it is checked here first.
        if (e.Contains("débito") || e.Contains("debito")) return "DEBITO";
        if (e.Contains("crédito") || e.Contains("credito") || e.Contains("cartão") || e.Contains("cartao")) return "CREDITO";
        if (e.Contains("pix")) return "PIX";
        // Anything unmatched, such as "Dinheiro", returns "" (no fee modality).
        return e.Contains("boleto") ? "BOLETO" : "";
    }

    /// <summary>
    /// For an unknown code, FirstOrDefault returns the default tuple with a null Rotulo, so ??
    /// falls back to the code: Rotulo("XYZ") gives "XYZ".
    /// </summary>
    public static string Rotulo(string codigo) => Todas.FirstOrDefault(m => m.Codigo == codigo).Rotulo ?? codigo;
}

/// <summary>Pergunta de onde sai o dinheiro de um PAGAMENTO em dinheiro: da gaveta do caixa aberto ou de fora dele.
/// Retorna o "fora do caixa" da baixa (null = cancelou); <c>confirmado</c> = o valor já foi confirmado aqui.</summary>
public static class PagamentoDinheiro
{
    /// <summary>
    /// A fixed culture makes N2 use pt-BR separators whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <param name="disponivelExtra">Dinheiro que volta à gaveta antes deste pagamento (ex.: a baixa antiga que será desfeita).</param>
    public static bool? Perguntar(IWin32Window dono, bool pagar, decimal valor, string especie, string descricao,
        out bool confirmado, decimal disponivelExtra)
    {
        confirmado = false;
        // Because of the short-circuit, Aberta() is only queried for a payment with a positive
        // value in cash. In every other case caixa is null.
        var caixa = pagar && valor > 0 && TituloRepositorio.EhDinheiro(especie) ? CaixaSessaoRepositorio.Aberta() : null;
        // Returns false with confirmado still false, so the caller knows nothing was asked.
        if (caixa is null) return false;   // recebimento, outra forma ou sem caixa aberto: nada a perguntar

        // Example: drawer 80 plus disponivelExtra 30 (a settlement being undone) gives 110
        // available.
        decimal naGaveta = CaixaSessaoRepositorio.SaldoGaveta(caixa.Id) + disponivelExtra;
        // The half-cent tolerance absorbs rounding. A value of 100.00 against 99.996 in the drawer
        // still fits, because 99.996 + 0.005 ≥ 100.
        bool cabe = valor <= naGaveta + 0.005m;
        using var f = new Form { Text = "Pagamento em dinheiro", Font = UiTheme.Base, BackColor = UiTheme.Fundo };
        UiTheme.TornarResponsivo(f, 500, 250, 460, 230);
        f.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 0), ForeColor = UiTheme.Texto,
            Text = $"{descricao}\n\nValor: R$ {valor.ToString("N2", PtBr)}\nNa gaveta do caixa nº {caixa.Id}: R$ {Math.Max(0, naGaveta).ToString("N2", PtBr)}"
                + (cabe ? "\n\nDe onde sai o dinheiro?" : "\n\nA gaveta não tem dinheiro para este pagamento."),
        });
        var bGaveta = UiTheme.BotaoPrimario("Da gaveta do caixa");
        var bFora = UiTheme.BotaoSecundario("De fora do caixa");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        // When the amount does not fit, the user can only pick "De fora do caixa" or cancel.
        bGaveta.Enabled = cabe;
        bGaveta.DialogResult = DialogResult.Yes; bFora.DialogResult = DialogResult.No; bCancelar.DialogResult = DialogResult.Cancel;
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(UiTheme.BarraDireita(bGaveta, bFora, bCancelar));
        f.Controls.Add(rodape);
        f.CancelButton = bCancelar;
        var r = f.ShowDialog(dono);
        // Both results mean no choice was made. The method returns null and confirmado stays
        // false.
        if (r == DialogResult.Cancel || r == DialogResult.None) return null;
        confirmado = true;
        // The result is true for "De fora do caixa" (No) and false for "Da gaveta" (Yes). In both
        // cases confirmado is true.
        return r == DialogResult.No;
    }
}

/// <summary>Peças comuns dos diálogos do Financeiro: janela, campo com rótulo, grade e rodapé.</summary>
internal static class DialogoFin
{
    internal static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    internal static void Montar(Form f, string titulo, int w, int h)
    {
        f.Text = titulo; f.BackColor = UiTheme.Fundo; f.Font = UiTheme.Base;
        // The last two arguments are capped at 420 and 260, and fall to w or h when the window
        // itself is smaller.
        UiTheme.TornarResponsivo(f, w, h, Math.Min(w, 420), Math.Min(h, 260));
    }

    /// <summary>
    /// Adds a 24 px left margin, puts the label at y and the control 18 px below. It returns the
    /// control so callers can chain .Text.
    /// </summary>
    internal static T Campo<T>(Control host, string rotulo, T ctrl, int x, int y, int w, int h = 34) where T : Control
    {
        var l = UiTheme.RotuloCampo(rotulo);
        l.Location = new Point(x + 24, y);
        ctrl.SetBounds(x + 24, y + 18, w, h);
        host.Controls.Add(l); host.Controls.Add(ctrl);
        return ctrl;
    }

    /// <summary>Rodapé com "OK" (valida com <paramref name="confirmar"/>: true fecha com OK) e Cancelar/Fechar.</summary>
    internal static void Rodape(Form f, string ok, Func<bool>? confirmar, params Control[] extras)
    {
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        // A 1 px line along the footer's top edge separates it from the content.
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bCancelar = UiTheme.BotaoSecundario(confirmar is null ? "Fechar" : "Cancelar");
        bCancelar.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        // With confirmar null, the footer has only a "Fechar" button, which closes with Cancel.
        if (confirmar is null) rodape.Controls.Add(UiTheme.BarraDireita(bCancelar));
        else
        {
            var bOk = UiTheme.BotaoPrimario(ok, UiTheme.Acento);
            // The dialog closes with OK only when confirmar returns true. On false it stays open
            // with the typed values intact.
            bOk.Click += (_, _) => { if (confirmar()) { f.DialogResult = DialogResult.OK; f.Close(); } };
            // Buttons are ordered OK, then any extras, then Cancelar.
            rodape.Controls.Add(UiTheme.BarraDireita(new Control[] { bOk }.Concat(extras).Append(bCancelar).ToArray()));
            // Enter triggers the same click, so it goes through the same validation.
            f.AcceptButton = bOk;
        }
        f.Controls.Add(rodape);
        // Esc cancels in both modes.
        f.CancelButton = bCancelar;
    }

    /// <summary>
    /// Each tuple is one read-only column. Peso becomes FillWeight and Direita right-aligns it. The
    /// grid sits in a padded Fill panel added to host.
    /// </summary>
    internal static DataGridView Grade(Control host, params (string Nome, string Titulo, int Peso, bool Direita)[] cols)
    {
        var g = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(g);
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var c in cols)
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = c.Nome, HeaderText = c.Titulo, FillWeight = c.Peso, ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = c.Direita ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft },
            });
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 8) };
        area.Controls.Add(g);
        host.Controls.Add(area);
        return g;
    }

    /// <summary>
    /// Example: 1234.5 gives "R$ 1.234,50".
    /// </summary>
    internal static string Rs(decimal v) => "R$ " + v.ToString("N2", PtBr);
    /// <summary>
    /// Parses with pt-BR separators, so "1.234,56" gives 1234.56. Text that fails to parse becomes
    /// 0, and the dialogs reject it through their Valor &lt;= 0 check.
    /// </summary>
    internal static decimal Dec(string? s) => decimal.TryParse(s, NumberStyles.Any, PtBr, out var v) ? v : 0m;

    /// <summary>Data digitada (dd/MM/yyyy, ddMMyyyy...) ou null.</summary>
    internal static DateTime? Data(string? s)
        => DateTime.TryParseExact((s ?? "").Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "ddMMyyyy", "ddMMyy" }, PtBr, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Uses the owning form's title when f is a Control, and "Financeiro" otherwise.
    /// </summary>
    internal static void Aviso(IWin32Window f, string msg) => MessageBox.Show(f, msg, (f as Control)?.FindForm()?.Text ?? "Financeiro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}

/// <summary>Movimentos do caixa agrupados por espécie: entradas, saídas e saldo de cada uma.</summary>
public sealed class EspeciesCaixaDialog : Form
{
    public EspeciesCaixaDialog(IReadOnlyList<MovimentoCaixa> movimentos, string sessao)
    {
        DialogoFin.Montar(this, "Por espécie · " + sessao, 640, 420);
        var g = DialogoFin.Grade(this, ("Especie", "Espécie", 34, false), ("Qtd", "Lançamentos", 14, true),
            ("Entradas", "Entradas", 18, true), ("Saidas", "Saídas", 18, true), ("Saldo", "Saldo", 18, true));
        // One row per kind of payment, in the order Agrupar sorts them.
        foreach (var (esp, ent, sai, qtd) in Agrupar(movimentos))
            g.Rows.Add(esp, qtd, DialogoFin.Rs(ent), DialogoFin.Rs(sai), DialogoFin.Rs(ent - sai));
        // Any type other than "ENTRADA" counts as an outflow, the same rule Agrupar uses, so the
        // TOTAL row matches the sum of the rows above it.
        decimal te = movimentos.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Valor), ts = movimentos.Where(m => m.Tipo != "ENTRADA").Sum(m => m.Valor);
        // Rows.Add returns the new row's index, which is used to bold the total.
        int i = g.Rows.Add("TOTAL", movimentos.Count, DialogoFin.Rs(te), DialogoFin.Rs(ts), DialogoFin.Rs(te - ts));
        g.Rows[i].DefaultCellStyle.Font = UiTheme.Negrito;
        DialogoFin.Rodape(this, "", null);
    }

    /// <summary>Espécie (vazia = Dinheiro), entradas, saídas e quantidade de lançamentos.</summary>
    public static IEnumerable<(string Especie, decimal Entradas, decimal Saidas, int Qtd)> Agrupar(IEnumerable<MovimentoCaixa> movs)
        => movs.GroupBy(m => string.IsNullOrWhiteSpace(m.Especie) ? "Dinheiro" : m.Especie.Trim())
               .OrderBy(x => x.Key)
               .Select(x => (x.Key, x.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Valor), x.Where(m => m.Tipo != "ENTRADA").Sum(m => m.Valor), x.Count()));
}

/// <summary>Extrato do crédito do cliente (devoluções geradas, usos e estornos) com saldo corrente.</summary>
public sealed class ExtratoCreditoDialog : Form
{
    public ExtratoCreditoDialog(string clienteNome)
    {
        DialogoFin.Montar(this, "Extrato de crédito · " + clienteNome, 820, 480);
        var g = DialogoFin.Grade(this, ("Data", "Data", 12, false), ("Tipo", "Movimento", 12, false), ("Documento", "Documento", 30, false),
            ("Itens", "Itens", 22, false), ("Valor", "Valor", 12, true), ("Saldo", "Saldo", 12, true));
        // The running balance starts at zero and accumulates in the order ExtratoDoCliente returns
        // the movements.
        decimal saldo = 0;
        foreach (var m in DevolucaoRepositorio.ExtratoDoCliente(clienteNome))
        {
            // Only TipoUsado subtracts, and every other type adds. Example: +50 generated, then
            // −20 used, gives a running balance of 30.
            decimal v = m.Tipo == CreditoMovimento.TipoUsado ? -m.Valor : m.Valor;
            saldo += v;
            // The value column shows a sign and the absolute amount: "− R$ 20,00" or "+ R$ 50,00".
            int i = g.Rows.Add(m.Data, m.Tipo, m.Documento, m.Itens, (v < 0 ? "− " : "+ ") + DialogoFin.Rs(Math.Abs(v)), DialogoFin.Rs(saldo));
            g.Rows[i].Cells["Valor"].Style.ForeColor = v < 0 ? UiTheme.Vermelho : UiTheme.Verde;
        }
        // The available credit comes from a separate repository call, not from the grid's last
        // running balance.
        Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 36, Padding = new Padding(24, 12, 0, 0), Font = UiTheme.Negrito, ForeColor = UiTheme.Texto,
            Text = "Crédito disponível: " + DialogoFin.Rs(DevolucaoRepositorio.CreditoDisponivel(clienteNome)),
        });
        DialogoFin.Rodape(this, "", null);
    }
}

/// <summary>Lançamento rápido de despesa (título a pagar ou conta recorrente mensal).</summary>
public sealed class LancarDespesaDialog : Form
{
    private readonly CaixaArredondada _txtDescricao = new(false), _txtValor = new(false), _txtVenc = new(false);
    private readonly CheckBox _chRecorrente = UiTheme.Checkbox("Recorrente (todo mês, neste dia)");

    /// <summary>
    /// The four result properties are filled only by Confirmar. Read them only after the dialog
    /// returns OK.
    /// </summary>
    public string Descricao { get; private set; } = "";
    public decimal Valor { get; private set; }
    public DateTime Vencimento { get; private set; }
    public bool Recorrente { get; private set; }

    public LancarDespesaDialog(DateTime vencimento)
    {
        DialogoFin.Montar(this, "Lançar despesa", 480, 300);
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        DialogoFin.Campo(c, "Descrição", _txtDescricao, 0, 16, 420);
        // Campo returns the control, so the initial text is set on the same line.
        DialogoFin.Campo(c, "Valor (R$)", _txtValor, 0, 76, 200).Text = "0,00";
        DialogoFin.Campo(c, "Vencimento", _txtVenc, 220, 76, 200).Text = vencimento.ToString("dd/MM/yyyy");
        _chRecorrente.Location = new Point(24, 140);
        c.Controls.Add(_chRecorrente);
        Controls.Add(c);
        DialogoFin.Rodape(this, "Lançar", Confirmar);
    }

    private bool Confirmar()
    {
        var venc = DialogoFin.Data(_txtVenc.Text);
        // Valor is assigned before validation, so after a rejected attempt it holds the parsed
        // (possibly zero) value.
        Valor = DialogoFin.Dec(_txtValor.Text);
        // Rejects a blank description, a value of zero or less (including unparseable text), or a
        // date that matches none of Data's formats.
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text) || Valor <= 0 || venc is null)
        { DialogoFin.Aviso(this, "Informe a descrição, um valor maior que zero e o vencimento (dd/mm/aaaa)."); return false; }
        Descricao = _txtDescricao.Text.Trim(); Vencimento = venc.Value; Recorrente = _chRecorrente.Checked;
        return true;
    }
}

/// <summary>Crédito ou débito manual numa conta bancária.</summary>
public sealed class MovimentoBancarioDialog : Form
{
    /// <summary>
    /// Index-aligned with the combo items, which are added in the same order.
    /// </summary>
    private readonly List<ContaBancaria> _contas;
    private readonly ComboArredondado _cboConta = new();
    private readonly CaixaArredondada _txtData = new(false), _txtValor = new(false), _txtDescricao = new(false);

    public int ContaId { get; private set; }
    public string ContaNome { get; private set; } = "";
    public string Data { get; private set; } = "";
    public string Descricao { get; private set; } = "";
    public decimal Valor { get; private set; }

    public MovimentoBancarioDialog(string tipo, List<ContaBancaria> contas, int contaSelecionadaId)
    {
        _contas = contas;
        DialogoFin.Montar(this, tipo == "ENTRADA" ? "Novo crédito" : "Novo débito", 480, 330);
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        _cboConta.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (var cb in contas) _cboConta.Items.Add(cb.Rotulo);
        // When no account has contaSelecionadaId, FindIndex returns -1 and Math.Max selects the
        // first account.
        _cboConta.SelectedIndex = Math.Max(0, contas.FindIndex(x => x.Id == contaSelecionadaId));
        DialogoFin.Campo(c, "Conta", _cboConta, 0, 16, 420);
        DialogoFin.Campo(c, "Data", _txtData, 0, 76, 200).Text = DateTime.Today.ToString("dd/MM/yyyy");
        DialogoFin.Campo(c, "Valor (R$)", _txtValor, 220, 76, 200).Text = "0,00";
        DialogoFin.Campo(c, "Descrição", _txtDescricao, 0, 136, 420);
        Controls.Add(c);
        DialogoFin.Rodape(this, "Lançar", Confirmar);
    }

    private bool Confirmar()
    {
        var d = DialogoFin.Data(_txtData.Text);
        Valor = DialogoFin.Dec(_txtValor.Text);
        if (_cboConta.SelectedIndex < 0 || Valor <= 0 || d is null || string.IsNullOrWhiteSpace(_txtDescricao.Text))
        { DialogoFin.Aviso(this, "Informe a conta, a data (dd/mm/aaaa), um valor maior que zero e a descrição."); return false; }
        var conta = _contas[_cboConta.SelectedIndex];
        // The date is re-emitted as dd/MM/yyyy whichever accepted format was typed. For example,
        // eight digits typed without separators come back with slashes.
        ContaId = conta.Id; ContaNome = conta.Rotulo; Data = d.Value.ToString("dd/MM/yyyy"); Descricao = _txtDescricao.Text.Trim();
        return true;
    }
}

/// <summary>Transferência entre duas contas bancárias (a regra fica em BancoRepositorio.Transferir).</summary>
public sealed class TransferenciaBancariaDialog : Form
{
    private readonly List<ContaBancaria> _contas;
    private readonly ComboArredondado _cboDe = new(), _cboPara = new();
    private readonly CaixaArredondada _txtData = new(false), _txtValor = new(false), _txtDescricao = new(false);

    public int DeContaId { get; private set; }
    public int ParaContaId { get; private set; }
    public string Data { get; private set; } = "";
    public string Descricao { get; private set; } = "";
    public decimal Valor { get; private set; }

    public TransferenciaBancariaDialog(List<ContaBancaria> contas)
    {
        _contas = contas;
        DialogoFin.Montar(this, "Transferência entre contas", 480, 390);
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        foreach (var cb in new[] { _cboDe, _cboPara })
        {
            cb.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var conta in contas) cb.Items.Add(conta.Rotulo);
        }
        // With a single account, both combos select it.
        _cboDe.SelectedIndex = 0; _cboPara.SelectedIndex = contas.Count > 1 ? 1 : 0;
        DialogoFin.Campo(c, "Da conta (sai)", _cboDe, 0, 16, 420);
        DialogoFin.Campo(c, "Para a conta (entra)", _cboPara, 0, 76, 420);
        DialogoFin.Campo(c, "Data", _txtData, 0, 136, 200).Text = DateTime.Today.ToString("dd/MM/yyyy");
        DialogoFin.Campo(c, "Valor (R$)", _txtValor, 220, 136, 200).Text = "0,00";
        DialogoFin.Campo(c, "Descrição (opcional)", _txtDescricao, 0, 196, 420);
        Controls.Add(c);
        DialogoFin.Rodape(this, "Transferir", Confirmar);
    }

    private bool Confirmar()
    {
        var d = DialogoFin.Data(_txtData.Text);
        Valor = DialogoFin.Dec(_txtValor.Text);
        // Only the date and value are checked here. The same account on both sides is not rejected
        // by this dialog.
        if (d is null || Valor <= 0) { DialogoFin.Aviso(this, "Informe a data (dd/mm/aaaa) e um valor maior que zero."); return false; }
        DeContaId = _contas[_cboDe.SelectedIndex].Id; ParaContaId = _contas[_cboPara.SelectedIndex].Id;
        // The description is optional and may be returned empty.
        Data = d.Value.ToString("dd/MM/yyyy"); Descricao = _txtDescricao.Text.Trim();
        return true;
    }
}

/// <summary>Todos os campos de um lançamento bancário, só para ver.</summary>
public sealed class MovimentoBancarioDetalheDialog : Form
{
    public MovimentoBancarioDetalheDialog(MovimentoBancario mov)
    {
        DialogoFin.Montar(this, "Detalhe do lançamento bancário", 520, 470);
        // The linked title is looked up only when TituloId is positive. Otherwise no "Título" row
        // is added.
        var titulo = mov.TituloId > 0 ? TituloRepositorio.Obter(mov.TituloId) : null;
        var linhas = new List<(string, string)>
        {
            ("Data", mov.Data), ("Conta", mov.Banco), ("Tipo", mov.Tipo == "ENTRADA" ? "Crédito" : "Débito"),
            ("Descrição", mov.Descricao), ("Origem", string.IsNullOrWhiteSpace(mov.Origem) ? "Manual" : mov.Origem),
            ("Valor", DialogoFin.Rs(mov.Valor)),
        };
        // Each optional row below appears only when its field has a value.
        if (mov.ValorBruto > 0) linhas.Add(("Valor bruto", DialogoFin.Rs(mov.ValorBruto)));
        if (mov.Taxa > 0) linhas.Add(("Taxa", DialogoFin.Rs(mov.Taxa) + (string.IsNullOrWhiteSpace(mov.Operadora) ? "" : " · " + mov.Operadora)));
        if (titulo is not null) linhas.Add(("Título", $"{titulo.Descricao} · {titulo.PessoaNome} · venc. {titulo.Vencimento}"));
        if (mov.RefTransferencia > 0) linhas.Add(("Transferência", "nº " + mov.RefTransferencia));
        if (!string.IsNullOrWhiteSpace(mov.CriadoEm)) linhas.Add(("Lançado em", mov.CriadoEm));
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true };
        int y = 16;
        // Rows step 30 px, with labels in a 120 px column and values from x = 150. Long values are
        // cut with an ellipsis, and AutoScroll handles many rows.
        foreach (var (rot, val) in linhas)
        {
            c.Controls.Add(new Label { Text = rot, AutoSize = false, Location = new Point(24, y), Size = new Size(120, 22), ForeColor = UiTheme.Sub });
            c.Controls.Add(new Label { Text = val, AutoSize = false, Location = new Point(150, y), Size = new Size(340, 22), AutoEllipsis = true, ForeColor = UiTheme.Texto, Font = UiTheme.Negrito });
            y += 30;
        }
        Controls.Add(c);
        DialogoFin.Rodape(this, "", null);
    }
}

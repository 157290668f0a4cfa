/*
 * Lists the stored charges in a grid and lets the user create a Pix charge, show its QR code or
 * copy-paste code, and mark a charge as received. Every action that changes a charge writes
 * through CobrancaRepositorio and then calls Recarregar, which rebuilds the grid from the
 * repository. The grid keeps only a hidden Id per row, and actions re-read the charge by that Id.
 * Creating a Pix opens GerarPixDialog for account, amount and payer, asks the account's provider
 * to generate the charge, saves it as PENDENTE, then opens PixQrDialog.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Cobranca;

/// <summary>
/// "Gerenciador de Boletos e Pix" (Menu da Tela Inicial). Gera cobranças Pix pelo provedor da conta
/// e lista as cobranças registradas, permitindo exibir o QR Pix e confirmar o recebimento.
/// </summary>
public sealed class CobrancasView : UserControl
{
    private readonly DataGridView _grid = new();

    public CobrancasView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        cabecalho.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🧾", "Gerenciador de Boletos e Pix"));

        var acoes = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        acoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bGerar = UiTheme.BotaoPrimario("+ Gerar Pix");
        var bVer = UiTheme.BotaoSecundario("Ver QR / Copiar");
        var bConfirmar = UiTheme.BotaoSecundario("Confirmar recebimento");
        var bDisplay = UiTheme.BotaoSecundario("Pré-visualizar display do cliente");
        var bAtualizar = UiTheme.BotaoSecundario("Atualizar");
        bGerar.Click += (_, _) => GerarPix();
        bVer.Click += (_, _) => VerSelecionada();
        bConfirmar.Click += (_, _) => ConfirmarSelecionada();
        bDisplay.Click += (_, _) => CustomerDisplay.Preview();
        bAtualizar.Click += (_, _) => Recarregar();
        acoes.Controls.Add(UiTheme.BarraDireita(bGerar, bVer, bConfirmar, bDisplay, bAtualizar));

        var cgHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column must stay at index 0, because Recarregar passes the row values by
        // position and Selecionada reads this cell by name to look the charge up again.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Col("Tipo", "Tipo", 10));
        _grid.Columns.Add(Col("Pagador", "Pagador", 26));
        _grid.Columns.Add(ColDir("Valor", "Valor", 14));
        _grid.Columns.Add(Col("Vencimento", "Vencimento", 14));
        _grid.Columns.Add(Col("Status", "Status", 14));
        _grid.Columns.Add(Col("Criado", "Criado em", 18));
        // RowIndex is -1 for a header double-click, and that case is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerSelecionada(); };
        cgHost.Controls.Add(_grid);

        // The fill panel is added first so that WinForms docks the bottom and top panels before
        // it, and the grid gets only the space left between them.
        Controls.Add(cgHost);
        Controls.Add(cabecalho);
        Controls.Add(acoes);

        Recarregar();
    }

    // ---------------- grade ----------------

    private void Recarregar()
    {
        // Rows are rebuilt from scratch on each reload, so cell colours set here never carry over
        // from a previous status.
        _grid.Rows.Clear();
        foreach (var c in CobrancaRepositorio.Listar())
        {
            // The values must follow the column order: Id, Tipo, Pagador, Valor, Vencimento,
            // Status, Criado. For example, 1234.5 is shown as "1.234,50", and a blank payer or due
            // date is shown as "—".
            int i = _grid.Rows.Add(c.Id, c.EhPix ? "Pix" : "Boleto", string.IsNullOrWhiteSpace(c.PagadorNome) ? "—" : c.PagadorNome,
                c.Valor.ToString("N2", PtBr), string.IsNullOrWhiteSpace(c.Vencimento) ? "—" : c.Vencimento, StatusRotulo(c.Status), c.CriadoEm);
            // Paid charges use the accent colour, and CANCELADO or ERRO use red. Any other status
            // keeps the grid's default colour.
            if (c.Pago) _grid.Rows[i].Cells["Status"].Style.ForeColor = UiTheme.Acento;
            else if (c.Status == "CANCELADO" || c.Status == "ERRO") _grid.Rows[i].Cells["Status"].Style.ForeColor = UiTheme.Vermelho;
        }
    }

    /// <summary>
    /// Maps the stored status codes to display labels. An unknown code is shown unchanged.
    /// </summary>
    private static string StatusRotulo(string s) => s switch
    {
        "PENDENTE" => "Pendente",
        "REGISTRADO" => "Registrado",
        "PAGO" => "Pago",
        "CANCELADO" => "Cancelado",
        "ERRO" => "Erro",
        _ => s
    };

    // ---------------- ações ----------------

    private void GerarPix()
    {
        // Without insert permission the method stops here, before any account lookup or dialog.
        if (!Ui.PermUi.PodeInserir(this, "Configurações")) return;

        // Contas com chave Pix cadastrada.
        var contasPix = ContaBancariaRepositorio.Listar(somenteAtivas: true).Where(c => !string.IsNullOrWhiteSpace(c.ChavePix)).ToList();
        // GerarPixDialog needs at least one account, because it preselects index 0, so this check
        // must run before the dialog is built.
        if (contasPix.Count == 0)
        {
            MessageBox.Show(this,
                "Nenhuma conta bancária tem chave Pix cadastrada.\n\nCadastre a chave Pix em Financeiro › Contas Bancárias (seção \"Cobrança — Pix\").",
                "Gerar Pix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dlg = new GerarPixDialog(contasPix);
        // A cancelled dialog or a dialog closed without a result creates nothing.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Resultado is null) return;
        var (conta, valor, pagador) = dlg.Resultado.Value;

        // The reference is "PIX" followed by a two-digit year, month, day, hour, minute and
        // second. It is also used in the charge description sent to the provider.
        var seuNumero = "PIX" + DateTime.Now.ToString("yyMMddHHmmss");
        var r = ProvedorCobrancaFactory.Para(conta).GerarPix(conta, valor, seuNumero, pagador, "Cobranca " + seuNumero);
        // If the provider reports failure, only its message is shown and no charge is saved.
        if (!r.Ok)
        {
            MessageBox.Show(this, r.Mensagem, "Gerar Pix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The charge is saved before the QR dialog opens, so it stays recorded as PENDENTE even if
        // the user closes the QR without confirming.
        int id = CobrancaRepositorio.Salvar(new Core.Models.Cobranca
        {
            Tipo = "PIX", ContaId = conta.Id, Origem = "MANUAL", PagadorNome = pagador, Valor = valor,
            Status = "PENDENTE", Txid = r.Txid, PixCopiaCola = r.CopiaCola
        });
        Recarregar();

        using var qr = new PixQrDialog("Pix — " + pagador, valor, r.CopiaCola);
        // Payment is marked only when the dialog returns OK and the user confirmed in it. Either
        // way the grid is reloaded afterwards.
        if (qr.ShowDialog(FindForm()) == DialogResult.OK && qr.Confirmado)
            CobrancaRepositorio.MarcarPaga(id);
        Recarregar();
    }

    private Core.Models.Cobranca? Selecionada()
    {
        var idObj = _grid.CurrentRow?.Cells["Id"].Value;
        // The charge is fetched again from the repository instead of being built from grid cells,
        // so the checks below use the stored status. With no current row, it returns null.
        return idObj is null ? null : CobrancaRepositorio.Obter(Convert.ToInt32(idObj));
    }

    private void VerSelecionada()
    {
        var c = Selecionada();
        if (c is null) return;
        // Boletos, and Pix charges without a stored copy-paste code, have nothing to render.
        if (!c.EhPix || string.IsNullOrWhiteSpace(c.PixCopiaCola))
        {
            MessageBox.Show(this, "Esta cobrança não tem QR Pix para exibir.", "Ver QR", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var qr = new PixQrDialog("Pix — " + c.PagadorNome, c.Valor, c.PixCopiaCola);
        // The !c.Pago test keeps an already paid charge from being marked again when its QR is
        // reopened and confirmed.
        if (qr.ShowDialog(FindForm()) == DialogResult.OK && qr.Confirmado && !c.Pago)
        {
            CobrancaRepositorio.MarcarPaga(c.Id);
            Recarregar();
        }
    }

    private void ConfirmarSelecionada()
    {
        var c = Selecionada();
        if (c is null) return;
        if (c.Pago) { MessageBox.Show(this, "Esta cobrança já está paga.", "Confirmar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The prompt formats the amount the same way as the grid, for example "R$ 1.234,50". Any
        // answer other than Yes leaves the charge unchanged.
        if (MessageBox.Show(this, $"Confirmar o recebimento de R$ {c.Valor.ToString("N2", PtBr)}?",
                "Confirmar recebimento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        CobrancaRepositorio.MarcarPaga(c.Id);
        Recarregar();
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true
    };

    /// <summary>
    /// Same as Col, but right-aligns the cells. The grid uses it for the amount column.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso)
    {
        var c = Col(nome, titulo, peso);
        c.DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight };
        return c;
    }
}

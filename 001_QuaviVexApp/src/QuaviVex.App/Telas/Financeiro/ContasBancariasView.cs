/*
 * Lists every bank account, active or not, in a read-only grid and opens ContaBancariaDialog to
 * add or edit one, or deletes the selected account after confirmation. Each action first checks
 * the matching permission on "Movimentação Bancária". Recarregar refills the grid after a dialog
 * returns OK or a delete completes, and the hidden Id column ties each row back to its record.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

using System.Globalization;
namespace QuaviVex.App.Telas.Financeiro;

public sealed class ContasBancariasView : UserControl
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly DataGridView _grid = new();

    public ContasBancariasView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabeçalho
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "🏦", "Contas Bancárias"));

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnNova    = UiTheme.BotaoPrimario("+ Nova Conta");
        var btnEditar  = UiTheme.BotaoSecundario("Editar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNova.Click    += (_, _) => Editar(0);
        btnEditar.Click  += (_, _) => EditarSelecionada();
        btnExcluir.Click += (_, _) => ExcluirSelecionada();
        barra.Controls.Add(UiTheme.BarraDireita(btnNova, btnEditar, btnExcluir));

        // Grade
        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        // In Fill mode the FillWeight values are relative; the seven visible columns total 112, so
        // Nome gets about 24/112 of the width.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Holds the record id that EditarSelecionada and ExcluirSelecionada read back.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Col("Nome", "Nome", 24));
        _grid.Columns.Add(Col("Banco", "Banco", 20));
        _grid.Columns.Add(Col("AgConta", "Agência / Conta", 20));
        _grid.Columns.Add(Col("Tipo", "Tipo", 12));
        _grid.Columns.Add(ColDir("SaldoInicial", "Saldo inicial", 14));
        _grid.Columns.Add(ColDir("SaldoAtual", "Saldo atual", 14));
        _grid.Columns.Add(Col("Ativo", "Ativa", 8));
        // RowIndex is -1 for a header double-click, which is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionada(); };
        host.Controls.Add(_grid);

        // Adding the Fill host first means it is docked last, so the header and the bottom bar
        // keep their heights.
        Controls.Add(host);
        Controls.Add(topo);
        Controls.Add(barra);

        Recarregar();
    }

    private void Recarregar()
    {
        // Rows are rebuilt from scratch, so the previous selection is not kept.
        _grid.Rows.Clear();
        foreach (var c in ContaBancariaRepositorio.Listar(somenteAtivas: false))
        {
            // Blank parts are dropped: agency "0001" with no account shows "0001", both give "0001
            // / 12345", and neither gives an empty cell.
            var cta = string.Join(" / ", new[] { c.Agencia, c.Conta }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Values follow the column order, starting with the hidden Id; the current balance
            // costs one repository call per account.
            var idx = _grid.Rows.Add(c.Id,
                c.Nome,
                c.Banco,
                cta,
                c.Tipo,
                c.SaldoInicial.ToString("N2", PtBr),
                ContaBancariaRepositorio.SaldoAtual(c.Id).ToString("N2", PtBr),
                c.Ativo ? "Sim" : "Não");
            // Inactive accounts stay listed but in the muted text color.
            if (!c.Ativo) _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
    }

    private void EditarSelecionada()
    {
        // CurrentRow is null on an empty grid, so nothing opens.
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        if (id != null) Editar(Convert.ToInt32(id));
    }

    private void Editar(int id)
    {
        // A new account needs insert permission and an existing one needs edit permission.
        if (id == 0 && !PermUi.PodeInserir(this, "Movimentação Bancária")) return;
        if (id != 0 && !PermUi.PodeEditar(this, "Movimentação Bancária")) return;

        using var dlg = new ContaBancariaDialog(id);
        // The list is refreshed only on OK, which ContaBancariaDialog sets after saving.
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void ExcluirSelecionada()
    {
        var id = _grid.CurrentRow?.Cells["Id"].Value;
        if (id == null) return;
        if (!PermUi.PodeExcluir(this, "Movimentação Bancária")) return;

        var idInt = Convert.ToInt32(id);
        // A nonzero balance adds a warning before the usual confirmation, so deleting such an
        // account takes two Yes answers; No on either one stops it.
        if (ContaBancariaRepositorio.SaldoAtual(idInt) != 0m
            && MessageBox.Show(this,
                   "Esta conta tem saldo diferente de zero. Excluir mesmo assim?\n(As movimentações não são apagadas.)",
                   "Excluir conta", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        if (MessageBox.Show(this, "Excluir esta conta bancária?", "Horizon Gestão",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        ContaBancariaRepositorio.Excluir(idInt);
        Recarregar();
    }

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true
    };

    /// <summary>
    /// Same as Col but right-aligned, used for the two balance columns.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
    };
}

/*
 * Lists the card-fee rules from TaxaRecebimentoRepositorio in a grid with a hidden Id column. It
 * offers new, edit and delete, each gated by PermUi checks on the "Movimentação Bancária" module.
 * New and edit both open TaxaRecebimentoDialog, with id 0 for a new rule, and rebuild the grid
 * only when the dialog returns OK. Delete asks for confirmation first and then reloads.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Aba "Taxas de Cartão" da Central de Conciliação: as regras de taxa por operadora/modalidade/parcelas
/// (usadas na baixa, no PDV e na conciliação), com Nova/Editar pelo TaxaRecebimentoDialog e Excluir.</summary>
public sealed class TaxasRecebimentoView : UserControl
{
    /// <summary>
    /// Module name passed to every PermUi permission check on this screen.
    /// </summary>
    private const string Modulo = "Movimentação Bancária";
    private readonly DataGridView _grid;

    public TaxasRecebimentoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("financeiro", "💳", "Taxas de Cartão"));
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bNova = UiTheme.BotaoPrimario("+ Nova taxa");
        var bEditar = UiTheme.BotaoSecundario("Editar");
        var bExcluir = UiTheme.BotaoSecundario("Excluir");
        // Id 0 asks TaxaRecebimentoDialog for a new rule.
        bNova.Click += (_, _) => { if (PermUi.PodeInserir(this, Modulo)) Editar(0); };
        // The edit permission is checked only after a row with an Id is selected.
        bEditar.Click += (_, _) => { if (IdSelecionado() is int id && PermUi.PodeEditar(this, Modulo)) Editar(id); };
        bExcluir.Click += (_, _) => Excluir();
        rodape.Controls.Add(UiTheme.BarraDireita(bNova, bEditar, bExcluir));

        var corpo = new Panel { Dock = DockStyle.Fill };
        _grid = DialogoFin.Grade(corpo, ("Id", "Id", 1, false), ("Operadora", "Operadora", 22, false), ("Modalidade", "Modalidade", 16, false),
            ("Parcelas", "Parcelas", 10, false), ("Percentual", "Taxa (%)", 10, true), ("Fixa", "Taxa fixa", 11, true),
            ("Prazo", "Prazo (dias)", 10, true), ("Conta", "Conta de crédito", 20, false), ("Ativa", "Ativa", 8, false));
        _grid.Columns["Id"].Visible = false;
        // A RowIndex of -1 is the header row, so double-clicking the header does not open the
        // editor.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && IdSelecionado() is int id && PermUi.PodeEditar(this, Modulo)) Editar(id); };
        // The Fill panel is added before the top and bottom panels, so it takes only the space
        // they leave.
        Controls.Add(corpo);
        Controls.Add(head);
        Controls.Add(rodape);
        Recarregar();
    }

    public void Recarregar()
    {
        // Accounts are loaded once per reload to turn ContaBancariaId into its label. A rule whose
        // account is not in this list shows "—".
        var contas = ContaBancariaRepositorio.Listar(true).ToDictionary(c => c.Id, c => c.Rotulo);
        _grid.Rows.Clear();
        foreach (var t in TaxaRecebimentoRepositorio.Listar())
            _grid.Rows.Add(t.Id, t.Operadora, ModalidadeRotuloFin.Rotulo(t.Modalidade), t.FaixaParcelas,
                t.Percentual.ToString("0.####", DialogoFin.PtBr), DialogoFin.Rs(t.TaxaFixa), t.PrazoDias,
                contas.TryGetValue(t.ContaBancariaId, out var c) ? c : "—", t.Ativo ? "Sim" : "Não");
    }

    /// <summary>
    /// Returns null when there is no current row or its Id cell is null, and the buttons then do
    /// nothing.
    /// </summary>
    private int? IdSelecionado() => _grid.CurrentRow?.Cells["Id"].Value is object v ? Convert.ToInt32(v) : null;

    private void Editar(int id)
    {
        using var dlg = new TaxaRecebimentoDialog(id);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        if (IdSelecionado() is not int id || !PermUi.PodeExcluir(this, Modulo)) return;
        // Button2 makes "No" the default answer.
        if (MessageBox.Show(this, "Excluir esta taxa?", "Taxas de Cartão", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        TaxaRecebimentoRepositorio.Excluir(id);
        Recarregar();
    }
}

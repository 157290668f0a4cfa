/*
 * Lists every operation nature from NaturezaOperacaoRepositorio in a grid, inactive ones included,
 * and lets the user create, edit or delete them. Each action first checks a PermUi permission for
 * "Configurações". It then either opens NaturezaEditDialog or deletes through the repository.
 * After a confirmed dialog or a delete, Recarregar rebuilds the grid and the count label. _itens
 * keeps the list from the last load, and Editar finds the selected record in it by Id.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Catálogo de naturezas de operação.</summary>
public sealed class NaturezasView : UserControl
{
    /// <summary>
    /// Holds the list from the last Recarregar. Editar looks records up here, so it sees the
    /// repository as it was at that reload.
    /// </summary>
    private IReadOnlyList<NaturezaOperacao> _itens = new List<NaturezaOperacao>();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Set through the out parameter of CabecalhoComInfo in the constructor. That must happen
    /// before the first Recarregar writes to it.
    /// </summary>
    private Label _lblContagem = null!;

    public NaturezasView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = UiTheme.CabecalhoComInfo("auxiliares", "🧩", "Naturezas de Operação", out _lblContagem);
        var barra = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        var btnNova = UiTheme.BotaoPrimario("+ Nova");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        btnNova.Click += (_, _) => Nova();
        btnEditar.Click += (_, _) => Editar();
        btnExcluir.Click += (_, _) => Excluir();
        barra.Controls.Add(UiTheme.BarraDireita(btnNova, btnEditar, btnExcluir));

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // IdSelecionado reads this hidden column by name, so renaming or removing it breaks
        // selection, editing and deletion.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 84, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ativa", HeaderText = "Ativa", FillWeight = 16, ReadOnly = true });
        // Double-clicking the header gives a RowIndex of -1, which is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
        area.Controls.Add(_grid);

        // The grid area is added before the top panels so that its Fill docking takes only the
        // space they leave.
        Controls.Add(area);
        Controls.Add(topo);
        Controls.Add(barra);

        Recarregar();
    }

    private void Recarregar()
    {
        // somenteAtivas: false also loads inactive records, which the third column shows as "Não".
        _itens = NaturezaOperacaoRepositorio.Listar(somenteAtivas: false);
        _grid.Rows.Clear();
        foreach (var item in _itens)
            _grid.Rows.Add(item.Id, item.Descricao, item.Ativo ? "Sim" : "Não");
        // The count includes inactive records, because it is taken from the full loaded list.
        _lblContagem.Text = $"{_itens.Count} natureza(s) cadastrada(s)";
    }

    private int? IdSelecionado()
    {
        // CurrentRow is null when the grid is empty. The ?. operator then yields null, and the
        // user gets the prompt below.
        var valor = _grid.CurrentRow?.Cells["Id"].Value;
        if (valor == null)
        {
            MessageBox.Show(this, "Selecione uma natureza na lista.", "Horizon Gestão",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // Cell values are stored as object by Rows.Add, so the value is converted back to int.
        return Convert.ToInt32(valor);
    }

    private void Nova()
    {
        if (!PermUi.PodeInserir(this, "Configurações")) return;
        using var dlg = new NaturezaEditDialog();
        if (dlg.ShowDialog(FindForm()!) == DialogResult.OK) Recarregar();
    }

    private void Editar()
    {
        // Selection is checked before permission. With nothing selected, the user sees only the
        // selection prompt.
        if (IdSelecionado() is not { } id) return;
        if (!PermUi.PodeEditar(this, "Configurações")) return;
        // If the Id is not in the snapshot, the method returns without any message.
        var atual = _itens.FirstOrDefault(n => n.Id == id);
        if (atual == null) return;

        // The dialog gets a new copy of the record, so edits it makes never touch the item held in
        // _itens.
        using var dlg = new NaturezaEditDialog(new NaturezaOperacao
        {
            Id = atual.Id,
            Descricao = atual.Descricao,
            Ativo = atual.Ativo,
        });
        if (dlg.ShowDialog(FindForm()!) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        if (IdSelecionado() is not { } id) return;
        if (!PermUi.PodeExcluir(this, "Configurações")) return;
        if (MessageBox.Show(this, "Excluir esta natureza de operação?", "Horizon Gestão",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The record is deleted by Id only after the Yes answer, then the grid is reloaded to drop
        // the row.
        NaturezaOperacaoRepositorio.Excluir(id);
        Recarregar();
    }
}

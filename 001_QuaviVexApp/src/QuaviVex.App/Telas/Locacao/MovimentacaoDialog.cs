/*
 * Shows each item of one contract in a grid and lets the operator stamp the picker's date as
 * departure or return on the target rows, or clear both dates. Each row's Tag holds its
 * ContratoItem, so the buttons edit the items in memory and then rebuild the grid. Nothing reaches
 * the repository until Salvar, which writes the whole contract. When every item is returned and
 * the status is "Ativo", Salvar also offers to mark the contract "Encerrado" with today's date.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Registra as datas de SAÍDA e de DEVOLUÇÃO de cada item do contrato. O operador
/// seleciona o item e informa a data de saída daquele item. Funciona para qualquer
/// contrato, retroativo ou futuro — a data é a que o operador informar, nunca implícita.
/// </summary>
public sealed class MovimentacaoDialog : Form
{
    private readonly Contrato _contrato;
    private readonly ContratoRepositorio _repo = new();
    /// <summary>
    /// A DateTimePicker starts on the current date, so today's date is applied unless the operator
    /// picks another.
    /// </summary>
    private readonly DateTimePicker _dtData = LocUi.Data();
    private readonly DataGridView _grid = new();

    public MovimentacaoDialog(Contrato contrato)
    {
        _contrato = contrato;
        Text = "Movimentação — Contrato " + contrato.Numero;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        ClientSize = new Size(820, 520);
        MinimumSize = new Size(700, 440);

        var cabecalho = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(20, 12, 20, 0) };
        var titulo = UiTheme.TituloTela("Movimentação — " + contrato.DestNome);
        titulo.Location = new Point(20, 12);
        cabecalho.Controls.Add(titulo);

        var barra = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(20, 8, 20, 8) };
        var rotulo = new Label { Text = "Data do movimento:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Texto, Location = new Point(20, 18) };
        _dtData.Location = new Point(150, 14);
        var btnSaida = UiTheme.BotaoPrimario("Marcar saída");
        btnSaida.MinimumSize = new Size(0, 0); btnSaida.Height = 34;
        var btnDevol = UiTheme.BotaoSecundario("Marcar devolução");
        btnDevol.MinimumSize = new Size(0, 0); btnDevol.Height = 34;
        var btnLimpar = UiTheme.BotaoSecundario("Limpar linha");
        btnLimpar.MinimumSize = new Size(0, 0); btnLimpar.Height = 34;
        btnSaida.Click += (_, __) => Marcar(true);
        btnDevol.Click += (_, __) => Marcar(false);
        btnLimpar.Click += (_, __) => Limpar();
        barra.Controls.Add(UiTheme.BarraDireita(btnSaida, btnDevol, btnLimpar));
        barra.Controls.Add(_dtData);
        barra.Controls.Add(rotulo);

        var gradeHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(20, 0, 20, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.MultiSelect = true;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Item", FillWeight = 44, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Situacao", HeaderText = "Situação", FillWeight = 22, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Saida", HeaderText = "Saída", FillWeight = 17, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Devolucao", HeaderText = "Devolução", FillWeight = 17, ReadOnly = true });
        gradeHost.Controls.Add(_grid);

        var rodapeLista = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodapeLista.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnSalvar.Click += (_, __) => Salvar();
        btnFechar.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
        rodapeLista.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnFechar));

        // Controls docked later are laid out first, so the Fill host is added first to get only
        // the leftover space. The header is added after the action bar so it sits above it.
        Controls.Add(gradeHost);
        Controls.Add(barra);
        Controls.Add(cabecalho);
        Controls.Add(rodapeLista);

        Preencher();
    }

    /// <summary>
    /// Rebuilds every row from scratch in the order of _contrato.Itens, which clears the selection.
    /// Marcar and Limpar rely on row index i matching item i.
    /// </summary>
    private void Preencher()
    {
        _grid.Rows.Clear();
        foreach (var it in _contrato.Itens)
            _grid.Rows[_grid.Rows.Add(it.Descricao, it.SituacaoMovimentacao, it.DataSaidaBr, it.DataDevolucaoBr)].Tag = it;
    }

    /// <summary>Indices das linhas alvo da ação: as selecionadas, ou a atual.</summary>
    private IEnumerable<int> LinhasSelecionadas()
    {
        // In CellSelect mode SelectedRows is normally empty, so the row indices of the selected
        // cells are merged in as well. The set collapses duplicates, so cells selected in rows 2,
        // 2 and 4 give {2, 4} and each item is touched once.
        var idx = new System.Collections.Generic.HashSet<int>();
        foreach (DataGridViewRow r in _grid.SelectedRows) idx.Add(r.Index);
        foreach (DataGridViewCell c in _grid.SelectedCells) idx.Add(c.RowIndex);
        // With nothing selected, the row under the cursor becomes the only target.
        if (idx.Count == 0 && _grid.CurrentRow is { } cur) idx.Add(cur.Index);
        return idx;
    }

    private void Marcar(bool saida)
    {
        // Converts once, so every target item gets the same yyyy-MM-dd string.
        string data = LocUi.DataParaIso(_dtData.Value);
        foreach (int i in LinhasSelecionadas())
        {
            // Skips indices outside the item list, such as a row index that has no matching item.
            if (i < 0 || i >= _contrato.Itens.Count) continue;
            var item = (ContratoItem)_grid.Rows[i].Tag;
            // Marking departure leaves any existing return date untouched.
            if (saida) item.DataSaida = data;
            else
            {
                // devolver um item que ainda não saiu: registra a saída na mesma data,
                // já que o equipamento não pode voltar sem ter ido antes
                if (!item.Saiu) item.DataSaida = data;
                // Overwrites any earlier return date with the picker's date.
                item.DataDevolucao = data;
            }
        }
        Preencher();
    }

    private void Limpar()
    {
        foreach (int i in LinhasSelecionadas())
            if (i >= 0 && i < _contrato.Itens.Count)
            {
                var item = (ContratoItem)_grid.Rows[i].Tag;
                // Empty strings clear both dates of every target row.
                item.DataSaida = "";
                item.DataDevolucao = "";
            }
        Preencher();
    }

    /// <summary>
    /// Se todos os itens foram devolvidos, o contrato se encerra sozinho — desde que
    /// confirmado pelo operador, já que há casos em que a devolução é parcial de propósito.
    /// </summary>
    private void Salvar()
    {
        // The contract is saved before the closing question, so answering No still keeps the
        // edited dates.
        _repo.Salvar(_contrato);
        // The count check matters because All over an empty list is true. Without it, a contract
        // with no items would count as fully returned.
        bool todosDevolvidos = _contrato.Itens.Count > 0
            && _contrato.Itens.All(i => i.Devolvido);
        // Because of short-circuit evaluation, the question only appears for an "Ativo" contract
        // whose items are all returned.
        if (todosDevolvidos && _contrato.Status == "Ativo"
            && MessageBox.Show(this, "Todos os itens foram devolvidos. Encerrar o contrato?",
                "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            _repo.AtualizarStatus(_contrato.Id, "Encerrado", DateTime.Today.ToString("yyyy-MM-dd"));
        // Returns OK whether or not the contract was closed.
        DialogResult = DialogResult.OK;
        Close();
    }
}

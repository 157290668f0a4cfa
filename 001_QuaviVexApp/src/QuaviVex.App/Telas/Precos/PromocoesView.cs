/*
 * Lists the registered promotions in a read-only grid and opens the edit dialog for creating or
 * changing one. Recarregar rebuilds every row from the repository and works out each status by
 * comparing today's date with the start and end dates, which are parsed in pt-BR. The selected
 * row's hidden Id drives editing and deletion. The grid reloads only after a dialog closes with OK
 * or after a deletion is confirmed.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Precos;

/// <summary>
/// Gestão de promoções. O cadastro em si vive no <see cref="PromocaoEditDialog"/>; aqui a lista
/// mostra a situação (vigente/agendada/encerrada) e o resumo de cada uma.
/// </summary>
public sealed class PromocoesView : UserControl
{
    /// <summary>
    /// Holds one row per promotion, with a hidden Id column that SelId reads back.
    /// </summary>
    private readonly DataGridView _grid = new();

    public PromocoesView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("saidas", "🎯", "Promoções"));

        var acoes = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 10, 24, 8) };
        var btNovo = UiTheme.BotaoPrimario("+ Nova promoção");
        btNovo.Height = 36; btNovo.Width = 165;
        var btEditar = UiTheme.BotaoSecundario("Editar"); btEditar.Height = 36; btEditar.Width = 110;
        var btExcluir = UiTheme.BotaoSecundario("Excluir"); btExcluir.Height = 36; btExcluir.Width = 110;
        btNovo.Click += (_, _) => Editar(0);
        btEditar.Click += (_, _) => Editar(SelId());
        btExcluir.Click += (_, _) => Excluir();
        acoes.Controls.AddRange([btNovo, btEditar, btExcluir]);
        int x = 24;
        // Buttons are placed left to right with a 14px gap, so with widths 165, 110 and 110 they
        // start at x = 24, 203 and 327.
        foreach (var b in new Button[] { btNovo, btEditar, btExcluir }) { b.Location = new Point(x, 10); x += b.Width + 14; }

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 16) };

        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nome", HeaderText = "Promoção", FillWeight = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tipo", HeaderText = "Tipo", FillWeight = 26 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Periodo", HeaderText = "Período", FillWeight = 32, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Situacao", HeaderText = "Situação", FillWeight = 28, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(SelId()); };

        corpo.Controls.Add(_grid);
        // Docked controls added later claim their edge first, so topo (added last) sits at the
        // top, acoes sits below it, and corpo fills what remains.
        Controls.Add(corpo);
        Controls.Add(acoes);
        Controls.Add(topo);

        Recarregar();
    }

    private int SelId()
    {
        var row = _grid.CurrentRow;
        // Returns 0 when there is no current row or the Id does not parse; Editar treats 0 as a
        // new promotion and Excluir treats it as nothing selected.
        return row != null && int.TryParse(row.Cells["Id"].Value?.ToString(), out var i) ? i : 0;
    }

    private void Recarregar()
    {
        _grid.Rows.Clear();
        var hoje = DateTime.Today;
        foreach (var m in PromocaoRepositorio.Listar())
        {
            var periodo = (string.IsNullOrWhiteSpace(m.DataInicio) ? "…" : m.DataInicio) + "  a  " + (string.IsNullOrWhiteSpace(m.DataFim) ? "…" : m.DataFim);
            string situ; System.Drawing.Color cor;
            // The checks run in priority order: an inactive promotion is always "Inativa" whatever
            // its dates; otherwise it is current, then scheduled if its start is still ahead, and
            // anything left over (an end date already past) is "Encerrada".
            if (!m.Ativa) { situ = "Inativa"; cor = UiTheme.Sub; }
            else if (Vigente(m, hoje)) { situ = "● Vigente"; cor = UiTheme.Acento; }
            else if (Data(m.DataInicio) is { } ini && hoje < ini) { situ = "Agendada"; cor = UiTheme.Laranja; }
            else { situ = "Encerrada"; cor = UiTheme.Vermelho; }
            // For bag promotions, a per-product limit of 1 adds "1 de cada produto", a limit above
            // 1 shows the maximum of identical items, and 0 or less adds nothing.
            var tipo = m.EhSacola
                ? $"🛍 Sacola: até {m.SacolaQtd} por R$ {m.SacolaPreco.ToString("N2", PtBr)}" + (m.SacolaMaxPorProduto == 1 ? " · 1 de cada produto" : m.SacolaMaxPorProduto > 1 ? $" · máx. {m.SacolaMaxPorProduto} iguais" : "")
                : "Desconto";
            var i = _grid.Rows.Add(m.Id, m.Nome, tipo, periodo, situ);
            _grid.Rows[i].Cells["Situacao"].Style.ForeColor = cor;
        }
    }

    /// <summary>
    /// A missing or unparsable date counts as an open end. Both bounds are inclusive, so a
    /// promotion whose end date is today is still current.
    /// </summary>
    private static bool Vigente(Core.Models.Promocao p, DateTime hoje)
    {
        if (Data(p.DataInicio) is { } ini && hoje < ini) return false;
        if (Data(p.DataFim) is { } fim && hoje > fim) return false;
        return true;
    }

    /// <summary>
    /// Treats null as empty, parses with the pt-BR culture and drops the time part; anything that
    /// does not parse yields null.
    /// </summary>
    private static DateTime? Data(string s) => DateTime.TryParse((s ?? "").Trim(), PtBr, System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;

    private void Editar(int id)
    {
        // The permission check passes whether this is a new record (id 0) or an edit of an
        // existing one.
        if (!PermUi.PodeSalvar(this, "Produtos", id == 0)) return;
        using var dlg = new PromocaoEditDialog(id);
        // The list is rebuilt only when the dialog reports OK, so a cancel leaves the grid
        // unchanged.
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Recarregar();
    }

    private void Excluir()
    {
        var id = SelId();
        if (id == 0) return;
        // The selection is checked first, then the permission, then the user's confirmation, so
        // nothing is asked when no row is selected.
        if (!PermUi.PodeExcluir(this, "Produtos")) return;
        if (MessageBox.Show(this, "Excluir esta promoção?", "Promoções",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        PromocaoRepositorio.Excluir(id);
        Recarregar();
    }

    /// <summary>
    /// Shared by date parsing and by the N2 price formatting.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

/*
 * Builds the CLT payslip for one collaborator and competence in an editable grid. The grid starts
 * with a base-salary row and keeps INSS and IRRF rows filled from FolhaClt, calculated over the
 * sum of the earnings that are not tax rows. Editing an ordinary row triggers a full
 * recalculation. Editing a tax row only refreshes the totals, so a manual tax adjustment lasts
 * until the next recalculation. Confirmar turns the rows that have a description and a nonzero
 * value into events, recalculates FolhaClt on their earnings to get the bases and FGTS, and places
 * everything in Resultado.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Recibo de pagamento CLT da competência: eventos (salário e outros vencimentos/descontos, editáveis)
/// e INSS/IRRF calculados pela FolhaClt (ajustáveis antes de gerar). Resultado = dados do ReciboCltImpressao.</summary>
public sealed class ReciboCltDialog : Form
{
    /// <summary>
    /// Tax rows are recognised only by these values in the Codigo cell, so any row whose code the
    /// user types as 901 or 902 is treated as a tax row.
    /// </summary>
    private const string CodInss = "901", CodIrrf = "902";
    private readonly Colaborador _c;
    private readonly string _competencia;
    private readonly DataGridView _grid;
    private readonly Label _lblTotais = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(24, 10, 0, 0), Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };

    public ReciboCltImpressao.Dados? Resultado { get; private set; }

    public ReciboCltDialog(Colaborador c, string competencia)
    {
        _c = c; _competencia = competencia;
        DialogoFin.Montar(this, $"Recibo de Pagamento (CLT) · {c.Nome} · {competencia}", 760, 480);
        _grid = DialogoFin.Grade(this, ("Codigo", "Cód.", 10, false), ("Descricao", "Descrição", 44, false), ("Referencia", "Referência", 16, true),
            ("Vencimento", "Vencimentos", 15, true), ("Desconto", "Descontos", 15, true));
        // Every column is opened for editing, including codes and the tax rows, so the user can
        // adjust anything before generating.
        foreach (DataGridViewColumn col in _grid.Columns) col.ReadOnly = false;
        _grid.AllowUserToAddRows = true;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _grid.Rows.Add("001", "Salário base", "30 dias", c.ValorFixo.ToString("N2", DialogoFin.PtBr), "");
        // A tax row only re-totals here, because a recalculation would overwrite the value the
        // user just typed.
        _grid.CellEndEdit += (_, e) => { if (!EhImposto(_grid.Rows[e.RowIndex])) Recalcular(); else Totais(); };
        Controls.Add(_lblTotais);
        var bRecalc = UiTheme.BotaoSecundario("Recalcular impostos");
        bRecalc.Click += (_, _) => Recalcular();
        DialogoFin.Rodape(this, "Gerar recibo", Confirmar, bRecalc);
        Recalcular();
    }

    private static bool EhImposto(DataGridViewRow r) => r.Cells["Codigo"].Value?.ToString() is CodInss or CodIrrf;
    private static decimal Valor(DataGridViewRow r, string col) => DialogoFin.Dec(r.Cells[col].Value?.ToString());
    private IEnumerable<DataGridViewRow> Linhas => _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow);

    /// <summary>INSS e IRRF sobre os vencimentos (FolhaClt), nas linhas de imposto (sem remover linhas da grade).</summary>
    private void Recalcular()
    {
        // Example: a salary of 3.000,00 plus an extra earning of 500,00 calls Calcular(3500,
        // dependents). Earnings typed on tax rows are left out of this base.
        var res = FolhaClt.Calcular(Linhas.Where(r => !EhImposto(r)).Sum(r => Valor(r, "Vencimento")), _c.Dependentes);
        Imposto(CodInss, "INSS", res.AliqInssPct, res.Inss);
        Imposto(CodIrrf, "IRRF", res.AliqIrrfPct, res.Irrf);
        Totais();
    }

    private void Imposto(string cod, string descricao, decimal pct, decimal valor)
    {
        // Rows.Add returns the new row's index, so a tax row the user deleted is appended again
        // instead of being skipped.
        var r = Linhas.FirstOrDefault(x => x.Cells["Codigo"].Value?.ToString() == cod) ?? _grid.Rows[_grid.Rows.Add(cod, descricao)];
        r.Cells["Referencia"].Value = pct.ToString("N2", DialogoFin.PtBr) + "%";
        r.Cells["Desconto"].Value = valor.ToString("N2", DialogoFin.PtBr);
    }

    private void Totais()
    {
        // The totals include the tax rows. Example: earnings of 3.500,00 and deductions of 300,00
        // + 50,00 show a Líquido of 3.150,00.
        decimal v = Linhas.Sum(r => Valor(r, "Vencimento")), d = Linhas.Sum(r => Valor(r, "Desconto"));
        _lblTotais.Text = $"Vencimentos {DialogoFin.Rs(v)}   ·   Descontos {DialogoFin.Rs(d)}   ·   Líquido {DialogoFin.Rs(v - d)}";
    }

    private bool Confirmar()
    {
        // Commits the cell still being edited so that its value is read below.
        _grid.EndEdit();
        var eventos = Linhas.Where(r => !string.IsNullOrWhiteSpace(r.Cells["Descricao"].Value?.ToString()) && (Valor(r, "Vencimento") != 0 || Valor(r, "Desconto") != 0))
            .Select(r => new ReciboCltImpressao.Evento
            {
                Codigo = r.Cells["Codigo"].Value?.ToString() ?? "", Descricao = r.Cells["Descricao"].Value?.ToString() ?? "",
                Referencia = r.Cells["Referencia"].Value?.ToString() ?? "", Vencimento = Valor(r, "Vencimento"), Desconto = Valor(r, "Desconto"),
            }).ToList();
        decimal venc = eventos.Sum(e => e.Vencimento);
        // Returning false reports that nothing was generated when no event carries a positive
        // earning.
        if (venc <= 0) { DialogoFin.Aviso(this, "Informe ao menos um vencimento (salário)."); return false; }
        // This is recalculated from the final earnings, so the bases, FGTS and IRRF bracket follow
        // the events even when the displayed tax values were edited by hand. The tax amounts
        // themselves come from the events.
        var res = FolhaClt.Calcular(venc, _c.Dependentes);
        Resultado = new ReciboCltImpressao.Dados
        {
            Colaborador = _c, Competencia = _competencia, Eventos = eventos, SalarioBase = _c.ValorFixo,
            BaseInss = res.BaseInss, BaseFgts = res.BaseFgts, Fgts = res.Fgts, BaseIrrf = res.BaseIrrf, FaixaIrrfPct = res.AliqIrrfPct,
        };
        return true;
    }
}

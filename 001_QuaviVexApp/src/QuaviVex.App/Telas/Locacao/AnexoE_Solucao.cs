/*
 * Lists the active contracts for a chosen month and issues invoices in bulk for the ticked ones.
 * Recarregar fills the grid and pre-ticks each contract whose latest issue date does not start
 * with that month's "yyyy-MM". Gerar collects the ticked ids and asks for confirmation. For each
 * contract it re-reads the record, builds the invoice through FaturamentoService, numbers it,
 * saves it as "Emitida" and posts a receivable title. The dialog then closes with OK.
 */
using System;
using System.Collections.Generic;
using Dapper;
using QuaviVex.App.Ui;
using QuaviVex.Core.Database;
using QuaviVex.Core.Locacao;
using QuaviVex.Core.Models;
using WinForms = System.Windows.Forms;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Gera o faturamento do ciclo para todos os contratos ativos de uma competência.</summary>
public sealed class FaturamentoLoteDialog : WinForms.Form
{
    private readonly ContratoRepositorio _contratos = new();
    private readonly FaturaRepositorio _faturas = new();
    /// <summary>
    /// Month and year only, set with a spinner; Competencia discards the day.
    /// </summary>
    private readonly WinForms.DateTimePicker _dtComp = new()
    {
        Format = WinForms.DateTimePickerFormat.Custom, CustomFormat = "MM/yyyy", ShowUpDown = true, Width = 120, Font = UiTheme.CampoFonte
    };
    private readonly WinForms.DataGridView _grid = new();
    private readonly WinForms.Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub };

    public FaturamentoLoteDialog()
    {
        Text = "Gerar Faturamento (lote)";
        StartPosition = WinForms.FormStartPosition.CenterParent;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        ClientSize = new System.Drawing.Size(940, 560);
        MinimumSize = new System.Drawing.Size(820, 480);

        var topo = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new WinForms.Padding(20, 12, 20, 0) };
        var ti = UiTheme.TituloTela("Gerar Faturamento em Lote");
        ti.Location = new System.Drawing.Point(20, 12);
        topo.Controls.Add(ti);

        var barra = new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new WinForms.Padding(20, 8, 20, 8) };
        var lblComp = new WinForms.Label { Text = "Competência:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Texto, Location = new System.Drawing.Point(20, 18) };
        _dtComp.Location = new System.Drawing.Point(110, 14);
        // Every change of month rebuilds the grid and the summary.
        _dtComp.ValueChanged += (_, _) => Recarregar();
        var btnMarcar = UiTheme.BotaoSecundario("Marcar todos");
        btnMarcar.MinimumSize = new System.Drawing.Size(0, 0); btnMarcar.Height = 34;
        var btnDesmarcar = UiTheme.BotaoSecundario("Desmarcar");
        btnDesmarcar.MinimumSize = new System.Drawing.Size(0, 0); btnDesmarcar.Height = 34;
        btnMarcar.Click += (_, _) => Marcar(true);
        btnDesmarcar.Click += (_, _) => Marcar(false);
        barra.Controls.Add(UiTheme.BarraDireita(btnMarcar, btnDesmarcar));
        barra.Controls.Add(_dtComp);
        barra.Controls.Add(lblComp);

        var pnlGrade = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new WinForms.Padding(20, 0, 20, 4) };
        _grid.Dock = WinForms.DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = WinForms.DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new WinForms.DataGridViewCheckBoxColumn { Name = "Gerar", HeaderText = "Gerar", FillWeight = 7 });
        // The hidden Id column carries the contract id that Gerar reads back.
        _grid.Columns.Add(new WinForms.DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Col("Numero", "Contrato", 12));
        _grid.Columns.Add(Col("Cliente", "Cliente", 30));
        _grid.Columns.Add(Col("Cobranca", "Cobrança", 11));
        _grid.Columns.Add(ColNum("Valor", "Valor/ciclo", 13));
        _grid.Columns.Add(Col("Ultima", "Última fatura", 14));
        _grid.Columns.Add(Col("Medicao", "Próx. medição", 13));
        pnlGrade.Controls.Add(_grid);

        var pnlRodape = new WinForms.Panel { Dock = WinForms.DockStyle.Bottom, Height = 60, BackColor = System.Drawing.Color.White };
        pnlRodape.Controls.Add(new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblResumo.Location = new System.Drawing.Point(20, 22);
        var btnGerar = UiTheme.BotaoPrimario("Gerar selecionados");
        var btnFechar = UiTheme.BotaoSecundario("Fechar");
        btnGerar.Click += (_, _) => Gerar();
        btnFechar.Click += (_, _) => { DialogResult = WinForms.DialogResult.Cancel; Close(); };
        pnlRodape.Controls.Add(UiTheme.BarraDireita(btnGerar, btnFechar));
        pnlRodape.Controls.Add(_lblResumo);

        // Controls added later are docked first, so the footer takes the bottom, topo sits above
        // barra, and the grid panel, added first, fills what remains.
        Controls.Add(pnlGrade);
        Controls.Add(barra);
        Controls.Add(topo);
        Controls.Add(pnlRodape);

        _dtComp.Value = DateTime.Today;
        Recarregar();
    }

    /// <summary>
    /// Any day in the picked month maps to day 1 of that month, which becomes the billing period
    /// passed to the service.
    /// </summary>
    private DateTime Competencia() => new(_dtComp.Value.Year, _dtComp.Value.Month, 1);

    private void Recarregar()
    {
        var comp = Competencia();
        // A contract counts as already billed when its last issue text begins with this prefix of
        // the selected month.
        var emDia = comp.ToString("yyyy-MM");
        var ativos = _contratos.ListarResumo(null, "Ativo");
        _grid.Rows.Clear();
        var ja = 0;
        foreach (var c in ativos)
        {
            // Each row costs two queries per contract: the last issue date and the invoice count.
            var ultima = _faturas.UltimaEmissaoContrato(c.Id);
            var faturadoNoCiclo = !string.IsNullOrWhiteSpace(ultima) && ultima!.StartsWith(emDia);
            if (faturadoNoCiclo) ja++;
            // The column shows the next cycle ordinal, for example "4ª" for a contract that
            // already has 3 invoices.
            var idx = _faturas.ContarPorContrato(c.Id) + 1;
            // The values follow the column order; the leading bool pre-ticks only contracts not
            // yet billed in this month.
            var linha = _grid.Rows.Add(!faturadoNoCiclo, c.Id, c.Numero, c.DestNome, c.TipoCobrancaBr,
                c.ValorFormatado, string.IsNullOrWhiteSpace(ultima) ? "—" : QuaviVex.Core.Locacao.Formatadores.DataBr(ultima), $"{idx}ª");
            // Billed rows are only greyed out, so they can still be ticked by hand and billed
            // again.
            if (faturadoNoCiclo)
                _grid.Rows[linha].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }
        _lblResumo.Text = $"{ativos.Count} contrato(s) ativo(s)   ·   {ja} já faturado(s) nesta competência";
    }

    private void Marcar(bool valor)
    {
        foreach (WinForms.DataGridViewRow row in _grid.Rows)
            if (!row.IsNewRow) row.Cells["Gerar"].Value = valor;
    }

    private void Gerar()
    {
        var comp = Competencia();
        var selecionados = new List<int>();
        foreach (WinForms.DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            // A row counts only when its checkbox cell holds true and its Id cell is non-null;
            // cells never set may hold null.
            if (row.Cells["Gerar"].Value is bool b && b && row.Cells["Id"].Value is { } id)
                selecionados.Add(Convert.ToInt32(id));
        }
        if (selecionados.Count == 0)
        {
            WinForms.MessageBox.Show(this, "Marque ao menos um contrato para faturar.", "Locação", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
            return;
        }
        var conf = WinForms.MessageBox.Show(this,
            $"Gerar e emitir {selecionados.Count} fatura(s) na competência {comp:MM/yyyy}?\n" +
            "Cada fatura será lançada em Contas a Receber.",
            "Locação", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question);
        if (conf != WinForms.DialogResult.Yes) return;

        var geradas = 0;
        foreach (var cid in selecionados)
        {
            // The contract is re-read, so one removed or no longer "Ativo" since the grid loaded
            // is skipped silently and left out of geradas.
            var c = _contratos.ObterPorId(cid);
            if (c is null || c.Status != "Ativo") continue;
            // The cycle index is recomputed from the current count rather than taken from the grid
            // text.
            var idx = _faturas.ContarPorContrato(c.Id) + 1;
            var fatura = FaturamentoService.GerarDeContrato(c, comp, idx);
            // The number is reserved per company and invoice year before saving, and both the
            // sequence and the formatted number are stored on the invoice.
            var (seq, num) = _faturas.ProximoNumero(fatura.EmpresaId, fatura.Ano);
            fatura.Sequencial = seq;
            fatura.Numero = num;
            fatura.Situacao = "Emitida";
            // Salvar returns the new id, which DefinirTitulo needs to link the receivable.
            fatura.Id = _faturas.Salvar(fatura);
            var titulo = LocacaoFinanceiro.EmitirTitulo(fatura);
            // The title is linked only when EmitirTitulo returns a positive id; otherwise the
            // invoice stays emitted without a link but is still counted.
            if (titulo > 0) _faturas.DefinirTitulo(fatura.Id, titulo);
            geradas++;
        }
        WinForms.MessageBox.Show(this, $"{geradas} fatura(s) geradas e lançadas em Contas a Receber.", "Locação", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
        DialogResult = WinForms.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Builds a read-only text column whose FillWeight sets its share of the width under Fill
    /// autosizing.
    /// </summary>
    private static WinForms.DataGridViewTextBoxColumn Col(string nome, string titulo, int peso) => new()
    {
        Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true
    };

    private static WinForms.DataGridViewTextBoxColumn ColNum(string nome, string titulo, int peso)
    {
        var c = Col(nome, titulo, peso);
        c.DefaultCellStyle.Alignment = WinForms.DataGridViewContentAlignment.MiddleRight;
        return c;
    }
}

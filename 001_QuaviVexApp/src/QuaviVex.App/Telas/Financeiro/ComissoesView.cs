using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Comissões de vendedores: período → Apurar (base × % de cada vendedor) → ver as vendas →
/// Gerar comissão (um título a pagar por vendedor) → imprimir → cancelar uma geração ainda não paga.</summary>
public sealed class ComissoesView : UserControl
{
    /// <summary>
    /// Permission checks for generating and cancelling use the payables module, because each
    /// generated commission becomes a payable title.
    /// </summary>
    private const string Modulo = "Contas a Pagar";
    private readonly DateTimePicker _dtDe = new() { Format = DateTimePickerFormat.Short }, _dtAte = new() { Format = DateTimePickerFormat.Short };
    private readonly DataGridView _grid;
    private readonly Label _lblResumo = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new Point(530, 32) };
    private IReadOnlyList<ComissaoApuracao> _itens = new List<ComissaoApuracao>();
    /// <summary>
    /// Period of the last valid Apurar. Gerar, VerVendas and printing use these values, not the
    /// pickers, so editing the dates without re-running Apurar still acts on the list on screen.
    /// </summary>
    private DateTime _de, _ate;

    public ComissoesView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        head.Controls.Add(UiTheme.CabecalhoTitulo("comissoes", "🤝", "Comissões"));

        var filtros = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = UiTheme.Fundo };
        var hoje = DateTime.Today;
        _dtDe.Value = new DateTime(hoje.Year, hoje.Month, 1);
        // Last day of the current month: the 1st plus one month minus one day, e.g. 1 Feb → 1 Mar
        // → 28 or 29 Feb.
        _dtAte.Value = _dtDe.Value.AddMonths(1).AddDays(-1);
        DialogoFin.Campo(filtros, "De", _dtDe, 0, 6, 150, 30);
        DialogoFin.Campo(filtros, "Até", _dtAte, 166, 6, 150, 30);
        var bApurar = UiTheme.BotaoPrimario("Apurar");
        bApurar.SetBounds(362, 22, 130, 38);
        bApurar.Click += (_, _) => Apurar();
        filtros.Controls.Add(bApurar);
        filtros.Controls.Add(_lblResumo);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bGerar = UiTheme.BotaoPrimario("Gerar comissão", UiTheme.Acento);
        var bVendas = UiTheme.BotaoSecundario("Ver vendas");
        var bImprimir = UiTheme.BotaoSecundario("Imprimir");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar geração");
        bGerar.Click += (_, _) => Gerar();
        bVendas.Click += (_, _) => VerVendas();
        bImprimir.Click += (_, _) => { if (_itens.Count > 0) ComprovanteComissaoImpressao.Perguntar(FindForm(), _de, _ate, _itens); };
        bCancelar.Click += (_, _) => CancelarGeracao();
        rodape.Controls.Add(UiTheme.BarraDireita(bGerar, bVendas, bImprimir, bCancelar));

        var corpo = new Panel { Dock = DockStyle.Fill };
        _grid = DialogoFin.Grade(corpo, ("Vendedor", "Vendedor", 34, false), ("Qtd", "Vendas", 10, true), ("Base", "Base (mercadoria)", 16, true),
            ("Pct", "%", 8, true), ("Valor", "Comissão", 16, true), ("Situacao", "Situação", 16, false));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerVendas(); };
        Controls.Add(corpo); Controls.Add(filtros); Controls.Add(head); Controls.Add(rodape);
        Apurar();
    }

    public void Apurar()
    {
        var de = _dtDe.Value.Date; var ate = _dtAte.Value.Date;
        // A reversed period keeps the previous _de/_ate and rows untouched.
        if (ate < de) { DialogoFin.Aviso(this, "A data final não pode ser antes da inicial."); return; }
        _de = de; _ate = ate;
        _itens = ComissaoRepositorio.Apurar(_de, _ate);
        _grid.Rows.Clear();
        // Each row's Tag holds its ComissaoApuracao so Selecionado can read it back. "Paga" is
        // tested before GeradaId, so a paid generation never shows as "a pagar".
        foreach (var a in _itens)
            _grid.Rows[_grid.Rows.Add(a.VendedorNome, a.QtdVendas, DialogoFin.Rs(a.Base), a.Percentual.ToString("N2", DialogoFin.PtBr), DialogoFin.Rs(a.Valor),
                a.Pago ? "Paga" : a.GeradaId > 0 ? "Gerada (a pagar)" : "Não gerada")].Tag = a;
        _lblResumo.Text = $"{_itens.Count} vendedor(es)    ·    Total de comissões: {DialogoFin.Rs(_itens.Sum(i => i.Valor))}";
    }

    private ComissaoApuracao? Selecionado()
    {
        return _grid.CurrentRow?.Tag as ComissaoApuracao;
    }

    private void VerVendas()
    {
        if (Selecionado() is not { } a) return;
        using var dlg = new ComissaoVendasDialog(a.VendedorNome, ComissaoRepositorio.VendasDoPeriodo(_de, _ate, a.VendedorId));
        dlg.ShowDialog(FindForm());
    }

    private void Gerar()
    {
        // Only sellers not yet generated and with a positive commission; a zero value never
        // creates a title.
        var pendentes = _itens.Where(a => a.GeradaId == 0 && a.Valor > 0).ToList();
        if (pendentes.Count == 0) { DialogoFin.Aviso(this, "Não há comissão a gerar no período (apure primeiro)."); return; }
        if (!PermUi.PodeInserir(this, Modulo)) return;
        using var dlg = new GerarFolhaDialog($"Comissões · {pendentes.Count} vendedor(es)", pendentes.Sum(a => a.Valor));
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // One payable per seller, all with the same due date. Apurar then refreshes GeradaId, so a
        // second click does not generate them again.
        foreach (var a in pendentes) ComissaoRepositorio.Gerar(a, _de, _ate, dlg.Vencimento, Sessao.Usuario);
        Apurar();
        MessageBox.Show(this, $"{pendentes.Count} título(s) a pagar gerado(s). O pagamento é feito no Contas a Pagar.", "Comissões", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void CancelarGeracao()
    {
        if (Selecionado() is not { GeradaId: > 0 } a) { DialogoFin.Aviso(this, "Selecione um vendedor com a comissão gerada."); return; }
        if (!PermUi.PodeExcluir(this, Modulo)) return;
        if (MessageBox.Show(this, $"Cancelar a comissão gerada de {a.VendedorNome}? O título a pagar será excluído.", "Comissões",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // False means the title already has a payment; the grid is refreshed either way.
        if (!ComissaoRepositorio.CancelarGeracao(a.GeradaId))
            DialogoFin.Aviso(this, "Esta comissão já foi paga (total ou parcialmente): estorne o pagamento no Contas a Pagar antes de cancelar.");
        Apurar();
    }
}

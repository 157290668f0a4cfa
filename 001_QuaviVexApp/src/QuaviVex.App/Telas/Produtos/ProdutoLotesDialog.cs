/*
 * Manages the lots of one product. A grid lists each lot with its dates, balance and status, and a
 * label shows the stock not yet assigned to any lot. Every action goes through LoteRepositorio and
 * then calls Recarregar, which rebuilds the grid and the label from scratch. New lots and date
 * changes are collected by the nested LoteDialog and written by the static Gravar, which checks
 * the date format. Deleting a lot is only offered when the repository analysis allows it;
 * otherwise the lot can be closed instead.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>Lotes / validade de um produto: lista com saldo, novo lote (classifica o estoque sem lote),
/// datas, excluir (sem uso) ou encerrar, e reativar.</summary>
public sealed class ProdutoLotesDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly int _produtoId;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly Label _lblSemLote = new() { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.Sub };
    /// <summary>
    /// Replaced on each Recarregar.
    /// </summary>
    private List<Lote> _lotes = new();

    public ProdutoLotesDialog(int produtoId, string produtoNome)
        : base("Lotes / Validade — " + produtoNome, 820, 520, 640, 400)
    {
        _produtoId = produtoId;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (t, w) in new[] { ("Lote", 26), ("Fabricação", 18), ("Validade", 18), ("Saldo", 18), ("Situação", 20) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = t, FillWeight = w, ReadOnly = true });
        // Header double-clicks have RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(Atual()); };
        var area = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 8, 22, 4) };
        area.Controls.Add(_grid); area.Controls.Add(_lblSemLote);

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bNovo = UiTheme.BotaoPrimario("+ Novo lote");
        var bEditar = UiTheme.BotaoSecundario("Datas");
        var bExcluir = UiTheme.BotaoSecundario("Excluir / Encerrar");
        var bReativar = UiTheme.BotaoSecundario("Reativar");
        var bFechar = UiTheme.BotaoSecundario("Fechar");
        bNovo.Click += (_, _) => Editar(null);
        bEditar.Click += (_, _) => { if (Atual() is Lote l) Editar(l); };
        bExcluir.Click += (_, _) => Excluir();
        // Reactivates only closed lots; clicking on an active lot does nothing.
        bReativar.Click += (_, _) => { if (Atual() is Lote l && !l.Ativo) { LoteRepositorio.Reativar(l.Id); Recarregar(); } };
        bFechar.Click += (_, _) => Close();
        barra.Controls.Add(UiTheme.BarraDireita(bNovo, bEditar, bExcluir, bReativar, bFechar));
        Controls.Add(area); Controls.Add(Cabecalho); Controls.Add(barra);
        CancelButton = bFechar;
        Recarregar();
    }

    /// <summary>
    /// Each row's Tag holds its Lote, set in Recarregar.
    /// </summary>
    private Lote? Atual() => _grid.CurrentRow?.Tag as Lote;

    private void Recarregar()
    {
        _lotes = LoteRepositorio.Listar(_produtoId).ToList();
        // Cleared before re-adding, so rows are never duplicated after an action.
        _grid.Rows.Clear();
        // Rows.Add returns the new row's index, which is used to attach the Lote as its Tag.
        foreach (var l in _lotes)
            _grid.Rows[_grid.Rows.Add(l.Numero, l.Fabricacao, l.Validade, l.Saldo.ToString("N2", PtBr), l.Ativo ? "Ativo" : "Encerrado")].Tag = l;
        _lblSemLote.Text = "Estoque ainda sem lote (depósito padrão): " + LoteRepositorio.SaldoSemLote(_produtoId, 0, 0).ToString("N2", PtBr);
    }

    private void Editar(Lote? lote)
    {
        // The current unlotted balance becomes the suggested quantity for a new lot.
        using var dlg = new LoteDialog(lote, LoteRepositorio.SaldoSemLote(_produtoId, 0, 0));
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A null lote maps to id 0, which makes Gravar create a lot. Validation messages are
        // shown, and the grid reloads either way.
        try { Gravar(_produtoId, lote?.Id ?? 0, dlg.Numero, dlg.Fabricacao, dlg.Validade, dlg.Quantidade); }
        catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Lotes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        Recarregar();
    }

    /// <summary>Novo lote (loteId 0: cria e classifica nele até 'quantidade' do estoque sem lote) ou novas datas.</summary>
    public static int Gravar(int produtoId, int loteId, string numero, string fabricacao, string validade, decimal quantidade)
    {
        // Empty dates are allowed; a non-empty date must match dd/MM/yyyy exactly after trimming.
        foreach (var d in new[] { fabricacao, validade })
            if (d.Trim().Length > 0 && !DateTime.TryParseExact(d.Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out _))
                throw new InvalidOperationException("Informe as datas no formato DD/MM/AAAA.");
        // For an existing lot only the dates change; numero and quantidade are ignored.
        if (loteId > 0) { LoteRepositorio.AtualizarDatas(loteId, fabricacao, validade); return loteId; }
        if (string.IsNullOrWhiteSpace(numero)) throw new InvalidOperationException("Informe o número do lote.");
        // Creates the lot, or gets an existing one, and then moves up to quantidade of the
        // unlotted stock into it.
        loteId = LoteRepositorio.ObterOuCriar(produtoId, 0, numero, fabricacao, validade);
        LoteRepositorio.ClassificarSaldoEmLote(loteId, produtoId, 0, 0, quantidade);
        return loteId;
    }

    private void Excluir()
    {
        // Does nothing when no row is selected.
        if (Atual() is not Lote l) return;
        var a = LoteRepositorio.Analisar(l.Id);
        try
        {
            // A lot can be deleted only when the repository analysis allows it. A used lot can
            // only be closed, and only while it is still active; a used lot that is already closed
            // gets no prompt.
            if (a.PodeExcluir)
            {
                if (MessageBox.Show(this, $"Excluir o lote {a.Numero}? O saldo dele volta para \"sem lote\".", "Lotes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    LoteRepositorio.ExcluirSemUso(l.Id);
            }
            else if (a.Ativo && MessageBox.Show(this, $"O lote {a.Numero} já foi usado ({string.Join(", ", a.Usos)}) e não pode ser excluído.\nEncerrar o lote? O saldo volta para \"sem lote\".",
                         "Lotes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                LoteRepositorio.Encerrar(l.Id);
        }
        catch (InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Lotes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        // Reloads even after a "No" answer or a failure, so the grid matches the repository.
        Recarregar();
    }

    private sealed class LoteDialog : CartaoForm
    {
        private readonly CaixaArredondada _num = new(), _fab = new(), _val = new(), _qtd = new();
        public string Numero => _num.Text.Trim();
        public string Fabricacao => _fab.Text.Trim();
        public string Validade => _val.Text.Trim();
        /// <summary>
        /// Unparseable text gives 0.
        /// </summary>
        public decimal Quantidade => decimal.TryParse(_qtd.Text.Trim(), NumberStyles.Number, PtBr, out var q) ? q : 0m;

        public LoteDialog(Lote? lote, decimal semLote) : base(lote == null ? "Novo lote" : "Datas do lote " + lote.Numero, 520, 330, 460, 300)
        {
            var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            void Campo(string rotulo, CaixaArredondada c, int x, int y, int w)
            {
                var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(22 + x, 12 + y);
                c.SetBounds(22 + x, 32 + y, w, 36); corpo.Controls.Add(l); corpo.Controls.Add(c);
            }
            Campo("Número do lote", _num, 0, 4, 180);
            Campo("Fabricação", _fab, 196, 4, 140);
            Campo("Validade", _val, 352, 4, 140);
            _fab.Campo.PlaceholderText = _val.Campo.PlaceholderText = "dd/mm/aaaa";
            // The lot number is fixed once created; only new lots accept one.
            _num.Text = lote?.Numero ?? ""; _num.Enabled = lote == null;
            _fab.Text = lote?.Fabricacao ?? ""; _val.Text = lote?.Validade ?? "";
            // The quantity field exists only for a new lot and starts at the full unlotted
            // balance.
            if (lote == null)
            {
                Campo($"Quantidade do estoque sem lote (disponível {semLote.ToString("N2", PtBr)})", _qtd, 0, 72, 200);
                _qtd.Text = semLote.ToString("N2", PtBr);
            }
            var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            var bOk = UiTheme.BotaoPrimario("Salvar");
            var bCancelar = UiTheme.BotaoSecundario("Cancelar");
            bOk.Click += (_, _) =>
            {
                // Same check as in Gravar, done here so the dialog stays open until a number is
                // given.
                if (lote == null && Numero.Length == 0)
                { MessageBox.Show(this, "Informe o número do lote.", "Lotes", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                DialogResult = DialogResult.OK; Close();
            };
            bCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            barra.Controls.Add(UiTheme.BarraDireita(bOk, bCancelar));
            Controls.Add(corpo); Controls.Add(Cabecalho); Controls.Add(barra);
            AcceptButton = bOk; CancelButton = bCancelar;
        }
    }
}

/*
 * Lists product batches that have an expiry date, shows how many days each has left, and can
 * produce a PDF report. Recarregar fetches every batch from LoteRepositorio, turns each expiry
 * text into a day count relative to today and keeps the result in _todos. It then calls Aplicar,
 * which filters by the selected situation and the search text, sorts the matches into _dados,
 * rebuilds the grid and updates the count label. Each grid row carries its Linha in Tag, so
 * double-click and the open button can reach the product id. After the modal product editor
 * closes, the list is loaded again.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using QuaviVex.App.Telas.Relatorios;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Produtos;

/// <summary>
/// Central de validade: lista os lotes com data de vencimento, ordenados por vencimento mais próximo,
/// com destaque de cor. Gera o PDF do mesmo escopo. A UI fica em português (pt-BR).
/// </summary>
public sealed class VencimentosView : UserControl
{
    /// <summary>
    /// Used both to parse expiry text in dd/MM/yyyy form and to format the balance with pt-BR
    /// separators.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Row backgrounds for three cases: expired, expiring today, and within 30 days; only the first
    /// two also get a text colour.
    /// </summary>
    private static readonly Color FundoVencido = Color.FromArgb(253, 232, 232);
    private static readonly Color FundoHoje = Color.FromArgb(255, 224, 178);
    private static readonly Color FundoAtencao = Color.FromArgb(255, 248, 219);
    private static readonly Color TextoVencido = Color.FromArgb(176, 42, 42);
    private static readonly Color TextoHoje = Color.FromArgb(180, 95, 6);

    private readonly ComboBox _cboSituacao = UiTheme.Combo();
    private readonly CaixaArredondada _txtBusca = new(false);
    private readonly DataGridView _grid = new();
    private Label? _lblContagem;
    /// <summary>
    /// _todos is the full loaded set; _dados is the filtered, sorted subset whose order matches the
    /// grid rows, which is why row indexes are checked against _dados.Count.
    /// </summary>
    private List<Linha> _todos = [];
    private List<Linha> _dados = [];

    public VencimentosView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var cabecalho = UiTheme.CabecalhoComInfo("produtos", "⏰", "Validade / Vencimentos", out _lblContagem);

        // ----- barra superior: filtro por situação, busca e ações -----
        var superior = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };

        var lblMostrar = new Label { Text = "Mostrar:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(24, 16) };
        _cboSituacao.Location = new Point(90, 12);
        _cboSituacao.Width = 240;
        // Aplicar and GerarPdf both refer to these items by index (0 to 5), so reordering them
        // changes both the filtering and the report.
        _cboSituacao.Items.AddRange(["Atenção (vencidos + 30 dias)", "Vencidos", "Vencendo em 30 dias", "Vencendo em 60 dias", "Vencendo em 90 dias", "Todos com validade"]);
        _cboSituacao.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // call Aplicar before the grid columns exist.
        _cboSituacao.SelectedIndexChanged += (_, _) => Aplicar();

        var lblBusca = new Label { Text = "Buscar:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(352, 16) };
        _txtBusca.SetBounds(414, 10, 240, 36);
        _txtBusca.Campo.PlaceholderText = "produto ou lote…";
        _txtBusca.Campo.TextChanged += (_, _) => Aplicar();

        var btnAtualizar = UiTheme.BotaoSecundario("Atualizar");
        btnAtualizar.MinimumSize = new Size(0, 0);
        btnAtualizar.SetBounds(672, 11, 110, 34);
        btnAtualizar.Click += (_, _) => Recarregar();

        var btnPdf = UiTheme.BotaoSecundario("Gerar PDF");
        btnPdf.MinimumSize = new Size(0, 0);
        btnPdf.Height = 34;
        btnPdf.Width = 120;
        // Positioned from the refresh button's right edge: 672 + 110 + 12 puts it at x = 794.
        btnPdf.Location = new Point(btnAtualizar.Right + 12, 11);
        btnPdf.Click += (_, _) => GerarPdf();

        superior.Controls.AddRange([lblMostrar, _cboSituacao, lblBusca, _txtBusca, btnAtualizar, btnPdf]);

        // ----- grade em card arredondado -----
        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(Col("Produto", "Produto", 34));
        _grid.Columns.Add(Col("Lote", "Lote", 16));
        _grid.Columns.Add(Col("Validade", "Validade", 14));
        _grid.Columns.Add(ColDir("Dias", "Dias", 12));
        _grid.Columns.Add(ColDir("Saldo", "Saldo", 12));
        _grid.Columns.Add(Col("Situacao", "Situação", 22));
        _grid.CellDoubleClick += (_, e) =>
        {
            // A header double-click gives RowIndex -1, and the Tag pattern ensures a Linha is
            // present before the product is opened.
            if (e.RowIndex >= 0 && e.RowIndex < _dados.Count && _grid.Rows[e.RowIndex].Tag is Linha l) AbrirProduto(l.ProdutoId);
        };
        area.Controls.Add(_grid);

        // ----- rodapé -----
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 8, 0) };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnAbrir = UiTheme.BotaoPrimario("Abrir produto", UiTheme.Acento);
        btnAbrir.MinimumSize = new Size(0, 0);
        btnAbrir.SetBounds(0, 0, 160, 38);
        btnAbrir.Click += (_, _) => { var l = Selecionada(); if (l != null) AbrirProduto(l.ProdutoId); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnAbrir));

        // The fill area is added first, so it takes whatever space is left after the header, top
        // bar and footer dock to their edges.
        Controls.Add(area);
        Controls.Add(rodape);
        Controls.Add(superior);
        Controls.Add(cabecalho);

        Recarregar();
    }

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int fill)
    {
        var col = Col(nome, titulo, fill);
        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return col;
    }

    private void Recarregar()
    {
        var hoje = DateTime.Now.Date;
        try
        {
            _todos = [.. LoteRepositorio.TodosComValidade().Select(l =>
            {
                var dias = DateTime.TryParseExact(l.Validade, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var dt)
                    ? (dt.Date - hoje).Days : int.MaxValue;
                return new Linha(l.ProdutoId, l.ProdutoNome, l.Numero, l.Validade, dias, l.Saldo);
            })];
        }
        catch (Exception ex)
        {
            // On failure the list is emptied but Aplicar still runs, so the grid clears and the
            // label shows zeros.
            AvisoDialog.Erro(FindForm(), "Vencimentos", "Erro ao carregar:\n\n" + ex.Message);
            _todos = [];
        }
        Aplicar();
    }

    private void Aplicar()
    {
        var termo = _txtBusca.Text.Trim();
        // Index 0 keeps every expired batch plus those due within 30 days. Indexes 2 to 4 exclude
        // expired ones. Index 5, or no selection, keeps everything.
        IEnumerable<Linha> query = _cboSituacao.SelectedIndex switch
        {
            0 => _todos.Where(l => l.Dias <= 30),
            1 => _todos.Where(l => l.Dias < 0),
            2 => _todos.Where(l => l.Dias >= 0 && l.Dias <= 30),
            3 => _todos.Where(l => l.Dias >= 0 && l.Dias <= 60),
            4 => _todos.Where(l => l.Dias >= 0 && l.Dias <= 90),
            _ => _todos
        };
        // The search narrows the situation filter and matches product name or batch number,
        // ignoring case.
        if (termo.Length > 0)
            query = query.Where(l => l.Produto.Contains(termo, StringComparison.OrdinalIgnoreCase)
                                     || l.Lote.Contains(termo, StringComparison.OrdinalIgnoreCase));
        // Ordering by days puts the most overdue first, followed by the batches due soonest.
        _dados = [.. query.OrderBy(l => l.Dias)];

        // The grid is rebuilt from scratch each time, so row Tags and colours always match _dados.
        _grid.Rows.Clear();
        foreach (var l in _dados)
        {
            // A blank batch number is only displayed as a placeholder; the search still uses the
            // raw value. A balance of 1234.5 shows as 1.234,50.
            var i = _grid.Rows.Add(l.Produto, string.IsNullOrWhiteSpace(l.Lote) ? "— sem lote" : l.Lote,
                                   l.Validade, l.Dias.ToString(), l.Saldo.ToString("N2", PtBr), Situacao(l.Dias));
            var row = _grid.Rows[i];
            row.Tag = l;
            // For example, -3 gets the expired colours, 0 gets the today colours, 1 to 30 get the
            // attention background, and anything above 30 keeps the default style.
            if (l.Dias < 0) { row.DefaultCellStyle.BackColor = FundoVencido; row.DefaultCellStyle.ForeColor = TextoVencido; }
            else if (l.Dias == 0) { row.DefaultCellStyle.BackColor = FundoHoje; row.DefaultCellStyle.ForeColor = TextoHoje; }
            else if (l.Dias <= 30) row.DefaultCellStyle.BackColor = FundoAtencao;
        }

        // These counts come from _dados, so they reflect the current filter and search. Under
        // "Vencidos" the 30-day count is always 0.
        var vencidos = _dados.Count(l => l.Dias < 0);
        var a30 = _dados.Count(l => l.Dias >= 0 && l.Dias <= 30);
        if (_lblContagem != null)
            _lblContagem.Text = $"{_dados.Count} item(ns)  ·  {vencidos} vencido(s)  ·  {a30} vencendo em 30 dias";
    }

    /// <summary>
    /// -5 becomes "Vencido há 5 dia(s)" and 12 becomes "Faltam 12 dia(s)".
    /// </summary>
    private static string Situacao(int dias) => dias switch
    {
        < 0 => $"Vencido há {-dias} dia(s)",
        0 => "Vence hoje",
        _ => $"Faltam {dias} dia(s)"
    };

    private Linha? Selecionada()
    {
        // An empty grid has no current row, which yields -1 and therefore null.
        var i = _grid.CurrentRow?.Index ?? -1;
        return i >= 0 && i < _dados.Count ? _grid.Rows[i].Tag as Linha : null;
    }

    private void GerarPdf()
    {
        var busca = _txtBusca.Text.Trim();
        try
        {
            // Only the "Vencidos" option passes the search text. Options 3 and 4 request 60 and 90
            // days, and every other index falls to the 30-day report.
            switch (_cboSituacao.SelectedIndex)
            {
                case 1: LoteRelatorio.Vencidos(busca); break;
                case 3: LoteRelatorio.AVencer(60); break;
                case 4: LoteRelatorio.AVencer(90); break;
                default: LoteRelatorio.AVencer(30); break;
            }
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(FindForm(), "Vencimentos", "Erro ao gerar PDF:\n\n" + ex.Message);
        }
    }

    private void AbrirProduto(int produtoId)
    {
        // Non-positive ids are ignored, so rows without a product open nothing.
        if (produtoId <= 0) return;
        var edicao = new ProdutoEditView(produtoId) { Dock = DockStyle.Fill };
        var frm = new Form
        {
            Text = "Produto",
            ClientSize = new Size(1040, 860),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            BackColor = UiTheme.Fundo,
            Font = UiTheme.Base
        };
        if (UiTheme.IconeApp() is { } ico) frm.Icon = ico;
        // Either outcome closes the modal form, which ends the blocking ShowDialog call below.
        edicao.Salvo += () => frm.Close();
        edicao.Cancelado += () => frm.Close();
        frm.Controls.Add(edicao);
        frm.ShowDialog(FindForm());
        // The list reloads whether the edit was saved or cancelled.
        Recarregar(); // o produto pode ter ganho lote
    }

    /// <summary>
    /// Dias is the number of days from today to expiry: negative once past, and int.MaxValue when
    /// the text could not be parsed.
    /// </summary>
    private sealed record Linha(int ProdutoId, string Produto, string Lote, string Validade, int Dias, decimal Saldo);
}

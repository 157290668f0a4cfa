/*
 * Shows one type of purchase document as a searchable, server-paged grid. The constructor builds
 * the header, the search bar, the grid and the footer, then loads page 1. `Recarregar` sends the
 * search text, the selected field, the selected situation and the current page to
 * `CompraRepositorio.Buscar`. It then rebuilds the rows, the count label and the pager buttons
 * from the result. `_pagina` and `_total` carry the paging state between calls, and every filter
 * action sets `_pagina` back to 1 before reloading. The control does not open documents itself; it
 * raises `AbrirNovo`, `AbrirEdicao` or `Clonar` with the selected row's Id for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Compras;

/// <summary>Lista de Entrada de Mercadoria ou Nota de Entrada, com filtros e paginação no servidor.</summary>
public sealed class CompraListaView : UserControl
{
    /// <summary>
    /// Used for the money format, so 1234.5 with "N2" becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The same size is sent to the repository and used in every pager calculation, so the two
    /// always agree.
    /// </summary>
    private const int TamanhoPagina = 12;

    /// <summary>
    /// Combo items are added in array order, so a selected index maps straight back to this array;
    /// `Id` goes to the query and `Rotulo` is what the user sees.
    /// </summary>
    private static readonly (string Id, string Rotulo)[] Campos =
    {
        ("Todos", "Todos"), ("Numero", "Número"), ("Fornecedor", "Fornecedor"),
    };

    /// <summary>
    /// The empty `Id` of the first entry is what gets sent as the situation filter when "all
    /// situations" is chosen.
    /// </summary>
    private static readonly (string Id, string Rotulo)[] Situacoes =
    {
        ("", "Todas as situações"), ("ABERTO", "Aberto"), ("CONVERTIDO", "Convertido"), ("CANCELADO", "Cancelado"),
    };

    private readonly string _tipo;
    /// <summary>
    /// Decides whether the Série column exists; the constructor and `Recarregar` both check it so
    /// that row values line up with the columns.
    /// </summary>
    private readonly bool _nota;
    private int _pagina = 1;
    /// <summary>
    /// Record count from the last query; the Next button and the count label depend on it.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca;
    private readonly ComboBox _cboCampo = UiTheme.Combo();
    private readonly ComboBox _cboSituacao = UiTheme.Combo();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Assigned through the out parameter of the header builder.
    /// </summary>
    private Label _lblContagem;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public event Action? AbrirNovo;
    /// <summary>Devolve o Id do documento a abrir em edição.</summary>
    public event Action<int>? AbrirEdicao;
    /// <summary>Devolve o Id do documento a clonar (entradas genéricas).</summary>
    public event Action<int>? Clonar;

    public CompraListaView(string tipo)
    {
        _tipo = tipo;
        _nota = tipo == "NOTA_ENTRADA";
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // Cabeçalho: ícone circular + título, à direita a contagem de registros
        Panel cabecalho = UiTheme.CabecalhoComInfo(
            _nota ? "notaentrada" : "entradas", _nota ? "🧾" : "🧺",
            "Listagem de " + TipoCompra.Plural(_tipo), out _lblContagem);

        // Barra de busca (caixa arredondada branca sobre fundo cinza claro)
        Panel barraBusca = new() { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new(24, 6, 24, 6) };
        PainelArredondado caixaBusca = new() { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None };
        _txtBusca.PlaceholderText = "Pesquisar por...";
        // Starting a new search on page 1 keeps it from landing on a page past the end of the new
        // result.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };

        foreach (var campo in Campos) _cboCampo.Items.Add(campo.Rotulo);
        _cboCampo.SelectedIndex = 0;
        foreach (var situacao in Situacoes) _cboSituacao.Items.Add(situacao.Rotulo);
        _cboSituacao.SelectedIndex = 0;
        _cboSituacao.SelectedIndexChanged += (_, _) => { _pagina = 1; Recarregar(); };

        Button btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };

        Panel separador = new() { BackColor = UiTheme.Borda };
        caixaBusca.Controls.Add(_txtBusca);
        caixaBusca.Controls.Add(separador);
        caixaBusca.Controls.Add(_cboCampo);
        caixaBusca.Controls.Add(_cboSituacao);
        caixaBusca.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixaBusca);
        EventHandler posicionar = (_, _) =>
        {
            // Layout runs right to left with 12 px gaps, and the box is never narrower than 560.
            // For a bar 900 wide, the box is 852, Buscar starts at 730, Situação at 518, Campo at
            // 356 and the separator at 344, which leaves the text box 316 wide (minimum 120).
            caixaBusca.SetBounds(24, 6, Math.Max(560, barraBusca.Width - 48), 46);
            int caixaLargura = caixaBusca.Width;
            int meio = caixaBusca.Height / 2;
            int bBuscar = caixaLargura - 12 - 110;
            int bSituacao = bBuscar - 12 - 200;
            int bCampo = bSituacao - 12 - 150;
            int bSeparador = bCampo - 12;
            btnBuscar.SetBounds(bBuscar, meio - btnBuscar.Height / 2, 110, btnBuscar.Height);
            _cboSituacao.SetBounds(bSituacao, meio - _cboSituacao.Height / 2, 200, _cboSituacao.Height);
            _cboCampo.SetBounds(bCampo, meio - _cboCampo.Height / 2, 150, _cboCampo.Height);
            separador.SetBounds(bSeparador, meio - 14, 1, 28);
            _txtBusca.SetBounds(16, meio - _txtBusca.Height / 2, Math.Max(120, bSeparador - 12 - 16), _txtBusca.Height);
        };
        // The handler is also called once directly below, so the controls are placed before any
        // resize happens.
        barraBusca.Resize += posicionar;
        // Posicionamento inicial
        posicionar(null, EventArgs.Empty);

        // Barra inferior: paginação + ações
        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        // These guards repeat the Enabled rules set in `Recarregar`.
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // With a total of 25 on page 2, 24 < 25 holds, so the control moves to page 3.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        Button btnNovo = UiTheme.BotaoPrimario("+ Novo");
        Button btnEditar = UiTheme.BotaoSecundario("Editar");
        Button btnClonar = UiTheme.BotaoSecundario("Clonar");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnClonar.Click += (_, _) => ClonarSelecionado();

        rodape.Controls.Add(UiTheme.BarraDireita([btnNovo, btnClonar, btnEditar, _btnProx, _btnAnt]));

        // Grade
        Panel painelGrade = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column comes first because each row array starts with the Id, and edit and
        // clone read it by the name "Id".
        _grid.Columns.Add(ColOculta("Id"));
        _grid.Columns.Add(Coluna("Numero", "Número", 9));
        // The Série column is only added for notes; `Recarregar` adds the series value at the same
        // position under the same condition.
        if (_nota) _grid.Columns.Add(Coluna("Serie", "Série", 7));
        _grid.Columns.Add(Coluna("Emissao", "Emissão", 14));
        _grid.Columns.Add(Coluna("Fornecedor", "Fornecedor", 32));
        _grid.Columns.Add(Coluna("Doc", "CNPJ/CPF", 16));
        _grid.Columns.Add(ColDir("Total", "Total", 12));
        _grid.Columns.Add(Coluna("Situacao", "Situação", 12));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        painelGrade.Controls.Add(_grid);

        // Ordem de empilhamento (última adicionada fica no topo de Fill)
        Controls.Add(painelGrade);
        Controls.Add(barraBusca);
        Controls.Add(cabecalho);
        Controls.Add(rodape);

        // The first page is loaded as soon as the control is built.
        Recarregar();
    }

    public void Recarregar()
    {
        // `Math.Max` turns an index of -1 (no selection) into the first entry.
        string campo = Campos[Math.Max(0, _cboCampo.SelectedIndex)].Id;
        string situacao = Situacoes[Math.Max(0, _cboSituacao.SelectedIndex)].Id;
        PaginaCompras pagina = CompraRepositorio.Buscar(_tipo, _txtBusca.Text, campo, _pagina, TamanhoPagina, situacao);
        _total = pagina.Total;

        // The grid only ever holds the current page, so the old rows are removed before the new
        // ones are added.
        _grid.Rows.Clear();
        foreach (var c in pagina.Itens)
        {
            // The order of the values must match the order of the columns added in the
            // constructor.
            var linha = new List<object?> { c.Id, c.Numero };
            if (_nota) linha.Add(c.Serie);
            linha.Add(c.Emissao);
            linha.Add(c.FornecedorNome);
            linha.Add(c.FornecedorDoc);
            linha.Add("R$ " + c.ValorTotal.ToString("N2", PtBr));
            linha.Add(RotuloStatus(c.Status));
            int i = _grid.Rows.Add(linha.ToArray());
            // Documents that are not open are shown in the muted text color.
            if (c.Status != "ABERTO")
                _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // With a total of 25 on page 3, `primeiro` is 25 and `ultimo` is min(36, 25) = 25, shown
        // as "25–25"; a total of 0 gives "0–0".
        int primeiro = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int ultimo = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} registro(s) encontrado(s)   ·   {primeiro}–{ultimo}";
        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    /// <summary>
    /// Any status other than the two listed, including an unknown one, is shown as "Aberto".
    /// </summary>
    private static string RotuloStatus(string status) => status switch
    {
        "CONVERTIDO" => "Convertido",
        "CANCELADO" => "Cancelado",
        _ => "Aberto",
    };

    /// <summary>
    /// Used by the Editar button and by a double click; with no current row or a null Id it does
    /// nothing and shows no message.
    /// </summary>
    private void EditarSelecionado()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is { } id)
            AbrirEdicao?.Invoke(Convert.ToInt32(id));
    }

    /// <summary>
    /// Unlike edit, clone tells the user to select a document when none is selected.
    /// </summary>
    private void ClonarSelecionado()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is { } id)
        {
            Clonar?.Invoke(Convert.ToInt32(id));
            return;
        }
        MessageBox.Show(this, "Selecione um documento para clonar.", "Clonar", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// With the grid's Fill mode, `FillWeight` gives each column's share of the width relative to
    /// the others.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = peso, ReadOnly = true };

    /// <summary>
    /// Same as `Coluna` but right-aligned, used for the money column.
    /// </summary>
    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) =>
        new()
        {
            Name = nome,
            HeaderText = titulo,
            FillWeight = peso,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        };

    /// <summary>
    /// Holds the key that edit and clone read without showing it.
    /// </summary>
    private static DataGridViewTextBoxColumn ColOculta(string nome) =>
        new() { Name = nome, Visible = false };
}

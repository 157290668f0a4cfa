/*
 * Opens modal pickers that let the user search one register (clients, sellers, suppliers,
 * carriers, products, services or sales) and return the chosen record, or null on cancel.
 * Seletores hands PickerDialog a title, columns as (header, relative width) pairs and a search
 * delegate that turns the typed term into rows of (Id, cell texts). The dialog's SelectedId then
 * goes to the matching repository's Obter, so the caller gets the full entity rather than the
 * preview row. SeletorVenda builds its window by hand, reloading up to 100 sales on each keystroke
 * and fetching the sale again only after an OK close with an Id recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Ui;

/// <summary>
/// Seletores de cadastros com pré-visualização em grade enquanto digita — o equivalente ao
/// pesquisador (lupa) usado para clientes, fornecedores, produtos etc., pensado para quem tem
/// pouca familiaridade com sistemas.
/// </summary>
public static class Seletores
{
    /// <summary>
    /// Prices are formatted with "N2" in this culture, so 1234.5 shows as "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Page size passed to every repository search, so the preview shows at most the first 50
    /// matches of page 1.
    /// </summary>
    private const int Limite = 50;

    public static Cliente? EscolherCliente(IWin32Window owner)
    {
        using var dlg = new PickerDialog(
            titulo: "Selecionar Cliente",
            colunas: new[] { ("Documento", 22), ("Nome / Razão Social", 48), ("Município", 30) },
            buscar: termo => ClienteRepositorio.Buscar(termo, "Todos", 1, Limite).Itens
                .Select(c => (c.Id, new[] { Formatadores.CpfCnpj(c.CpfCnpj), c.RazaoSocial, c.Municipio })).ToList());
        // The entity is read again by Id, so the result reflects the stored record and not the
        // preview row; any close other than OK yields null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? ClienteRepositorio.Obter(dlg.SelectedId) : null;
    }

    public static Vendedor? EscolherVendedor(IWin32Window owner)
    {
        using var dlg = new PickerDialog(
            titulo: "Selecionar Vendedor",
            colunas: new[] { ("CPF", 24), ("Nome", 46), ("Apelido", 30) },
            buscar: termo => VendedorRepositorio.Buscar(termo, "Todos", 1, Limite).Itens
                .Select(v => (v.Id, new[] { Formatadores.CpfCnpj(v.Cpf), v.Nome, v.Apelido })).ToList());
        // Same pattern as the client picker: reload by the selected Id only on OK.
        return dlg.ShowDialog(owner) == DialogResult.OK ? VendedorRepositorio.Obter(dlg.SelectedId) : null;
    }

    public static Fornecedor? EscolherFornecedor(IWin32Window owner)
    {
        using var dlg = new PickerDialog(
            titulo: "Selecionar Fornecedor",
            colunas: new[] { ("Documento", 22), ("Nome / Razão Social", 48), ("Município", 30) },
            buscar: termo => FornecedorRepositorio.Buscar(termo, "Todos", 1, Limite).Itens
                .Select(f => (f.Id, new[] { Formatadores.CpfCnpj(f.CpfCnpj), f.RazaoSocial, f.Municipio })).ToList());
        return dlg.ShowDialog(owner) == DialogResult.OK ? FornecedorRepositorio.Obter(dlg.SelectedId) : null;
    }

    public static Transportadora? EscolherTransportadora(IWin32Window owner)
    {
        using var dlg = new PickerDialog(
            titulo: "Selecionar Transportadora",
            colunas: new[] { ("Documento", 22), ("Nome / Razão Social", 48), ("Município", 30) },
            buscar: termo => TransportadoraRepositorio.Buscar(termo, "Todos", 1, Limite).Itens
                .Select(t => (t.Id, new[] { Formatadores.CpfCnpj(t.CpfCnpj), t.RazaoSocial, t.Municipio })).ToList());
        return dlg.ShowDialog(owner) == DialogResult.OK ? TransportadoraRepositorio.Obter(dlg.SelectedId) : null;
    }

    /// <summary>Inclui inativos apenas por opção explícita do usuário — produto deixa de ser vendável ao ser inativado.</summary>
    public static Produto? EscolherProduto(IWin32Window owner)
        => EscolherProduto(owner, filtro: null);

    /// <summary>
    /// Igual a EscolherProduto, mas aceita um filtro aplicado aos resultados da busca e um
    /// título próprio. O filtro vale na pré-visualização enquanto se digita.
    /// </summary>
    public static Produto? EscolherProduto(IWin32Window owner, Func<Produto, bool>? filtro, string titulo = "Selecionar Produto")
    {
        // Only this picker uses the two-argument search, whose flag comes from the checkbox
        // labelled by filtroTexto; when it is off the status is "Ativos". The optional filter runs
        // after the 50 rows are fetched, so fewer than 50 rows can show even when more matches
        // exist. A blank Codigo falls back to the Id in the code column.
        using var dlg = new PickerDialog(
            titulo: titulo,
            colunas: new[] { ("Código", 16), ("Nome", 52), ("Unid.", 12), ("Preço", 20) },
            buscar: (termo, incluirInativos) => ProdutoRepositorio.Buscar(termo, incluirInativos ? "Todos" : "Ativos", 1, Limite)
                .Itens.Where(pr => filtro == null || filtro(pr))
                .Select(pr => (pr.Id, new[] { string.IsNullOrWhiteSpace(pr.Codigo) ? pr.Id.ToString() : pr.Codigo, pr.Nome, pr.UnidadeSaida, pr.PrecoVenda.ToString("N2", PtBr) })).ToList(),
            filtroTexto: "Mostrar inativos");
        return dlg.ShowDialog(owner) == DialogResult.OK ? ProdutoRepositorio.Obter(dlg.SelectedId) : null;
    }

    public static Servico? EscolherServico(IWin32Window owner)
    {
        using var dlg = new PickerDialog(
            titulo: "Selecionar Serviço",
            colunas: new[] { ("Código", 16), ("Nome", 52), ("Unid.", 12), ("Preço", 20) },
            buscar: termo => ServicoRepositorio.Buscar(termo, "Todos", 1, Limite).Itens
                .Select(s => (s.Id, new[] { string.IsNullOrWhiteSpace(s.Codigo) ? s.Id.ToString() : s.Codigo, s.Nome, s.UnidadeSaida, s.PrecoVenda.ToString("N2", PtBr) }))
                .ToList());
        return dlg.ShowDialog(owner) == DialogResult.OK ? ServicoRepositorio.Obter(dlg.SelectedId) : null;
    }
}

/// <summary>
/// Busca de venda concluída — diferente dos outros seletores daqui, cada tela que precisa
/// escolher uma venda abre a mesma janela de escolha pelo mesmo ponto.
/// </summary>
public static class SeletorVenda
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// <paramref name="tipo"/> filtra pelo tipo do movimento de venda (padrão "FATURAMENTO").
    /// <paramref name="apenasComSaldoDevolucao"/>, quando verdadeiro, mostra só vendas das quais
    /// ainda resta algo para devolver — filtra por <i>saldo</i>, não pela simples existência de
    /// itens, porque uma venda com todos os itens já devolvidos não serve mais a nenhuma
    /// devolução seguinte.
    /// </summary>
    public static Venda? Escolher(IWin32Window owner, string? tipo = "FATURAMENTO", bool apenasComSaldoDevolucao = false)
    {
        // No using here; the form is disposed in the finally block below, after the chosen sale
        // has been read.
        var dlg = new Form
        {
            Text = "Selecionar venda",
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new System.Drawing.Size(640, 460),
            MinimumSize = new System.Drawing.Size(520, 360),
            BackColor = UiTheme.Cartao,
            Font = UiTheme.Base,
        };
        try
        {
            var icone = UiTheme.IconeApp();
            // The icon is applied only when UiTheme provides one.
            if (icone != null) { dlg.Icon = icone; dlg.ShowIcon = true; }

            // Events are wired to busca.Campo, the inner text box, not to the rounded container
            // itself.
            var busca = new CaixaArredondada(multiline: false) { Dock = DockStyle.Top, Height = 40 };

            var grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstilizarGrade(grid);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            // The hidden Id column holds the key that Selecionar reads back from the current row.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Nº", FillWeight = 14 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", FillWeight = 24 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", FillWeight = 42 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", FillWeight = 20, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });

            // Clears the grid and refills it from the trimmed search text, at most 100 sales; it
            // runs on every text change and once when the window is shown.
            void Recarregar()
            {
                grid.Rows.Clear();
                IReadOnlyList<Venda> itens = apenasComSaldoDevolucao
                    ? VendaRepositorio.BuscarParaDevolucao(busca.Text.Trim(), 100)
                    : VendaRepositorio.Buscar(tipo, busca.Text.Trim(), "Todos", 1, 100, null, false, null).Itens;
                // Availability is checked in one call for the whole batch of Ids; if 100 sales
                // come back and 3 still have a balance, the grid shows 3.
                if (apenasComSaldoDevolucao)
                {
                    // Mantém só as vendas que ainda têm saldo a devolver.
                    var comSaldo = DevolucaoRepositorio.ComSaldoParaDevolver(itens.Select(v => v.Id));
                    itens = itens.Where(v => comSaldo.Contains(v.Id)).ToList();
                }
                // Each row is added in column order, with the total prefixed by "R$ ".
                foreach (var v in itens)
                    grid.Rows.Add(v.Id, v.Numero, v.Data, v.ClienteNome, "R$ " + v.ValorTotal.ToString("N2", PtBr));
            }
            busca.Campo.TextChanged += (_, __) => Recarregar();

            // Captured by the local functions; it stays null unless the current row's Id parses as
            // an int.
            int? escolhido = null;
            void Selecionar()
            {
                // With no current row, such as an empty grid, Enter and the Select button do
                // nothing.
                if (grid.CurrentRow == null) return;
                if (int.TryParse(grid.CurrentRow.Cells["Id"].Value?.ToString(), out var id))
                {
                    escolhido = id;
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                }
            }
            // RowIndex -1 is the header row, so double-clicking a column header does not select.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Selecionar(); };
            busca.Campo.KeyDown += (_, e) =>
            {
                // Down moves focus to the grid only when it has rows; Enter selects the current
                // row straight from the search box, so the user can pick the first match without
                // using the mouse.
                if (e.KeyCode == Keys.Down && grid.Rows.Count > 0) { grid.Focus(); e.Handled = true; }
                else if (e.KeyCode == Keys.Enter) { Selecionar(); e.Handled = true; }
            };
            grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Selecionar(); e.Handled = true; } };

            var botoes = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
            var btnSelecionar = UiTheme.BotaoPrimario("Selecionar", UiTheme.Acento);
            var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
            btnSelecionar.Click += (_, __) => Selecionar();
            // Cancel sets the result explicitly, so the method returns null.
            btnCancelar.Click += (_, __) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
            botoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
            botoes.Controls.Add(UiTheme.BarraDireita(btnSelecionar, btnCancelar));

            var conteudo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8), BackColor = UiTheme.Cartao };
            // The Fill grid is added before the Top spacer and search box, so in WinForms docking
            // it takes the space left below them.
            conteudo.Controls.Add(grid);
            conteudo.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            conteudo.Controls.Add(busca);

            dlg.Controls.Add(conteudo);
            dlg.Controls.Add(botoes);
            // Loading on Shown fills the grid with the results for an empty term before anything
            // is typed, and then puts the cursor in the search box.
            dlg.Shown += (_, __) => { Recarregar(); busca.Campo.Focus(); };

            // A sale is returned only when the dialog closed with OK and an Id was recorded; it is
            // read again through Obter.
            return dlg.ShowDialog(owner) == DialogResult.OK && escolhido.HasValue
                ? VendaRepositorio.Obter(escolhido.Value)
                : null;
        }
        finally
        {
            // Disposes the form and its child controls on both the return path and the exception
            // path.
            dlg.Dispose();
        }
    }
}

/*
 * Shows a searchable, paged catalog of tax profiles and swaps it for an edit screen when one is
 * opened. TributacoesView hosts a TributacaoListaView and listens to its AbrirNovo and AbrirEdicao
 * events; each of them creates a new TributacaoEditView on top and hides the list. When the editor
 * raises Cancelado or Salvo, it is removed and disposed, and the list is shown again and reloaded.
 * The list keeps the current page and the total match count as state. It fetches each page through
 * TributacaoRepositorio.Buscar and uses those two values to set the counter label and enable or
 * disable the navigation buttons.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>
/// Catálogo de TRIBUTAÇÕES — um perfil nomeado (CST/CSOSN, alíquotas...) que o usuário escolhe
/// no cadastro de produto. Alterna entre a lista e a tela de edição.
/// </summary>
public sealed class TributacoesView : UserControl
{
    private readonly TributacaoListaView _lista = new();

    public TributacoesView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;
        // Opening a new profile passes null so the editor starts with no record, while editing
        // passes the id of the selected row.
        _lista.AbrirNovo += () => AbrirEdicao(null);
        _lista.AbrirEdicao += id => AbrirEdicao(id);
        Controls.Add(_lista);
    }

    private void AbrirEdicao(int? id)
    {
        var edit = new TributacaoEditView(id) { Dock = DockStyle.Fill };
        // Cancel and save both go back to the list the same way, so the list reloads even when
        // nothing was saved.
        edit.Cancelado += () => Voltar(edit);
        edit.Salvo += () => Voltar(edit);
        Controls.Add(edit);
        edit.BringToFront();
        _lista.Visible = false;
    }

    private void Voltar(Control edit)
    {
        // The editor is removed from Controls before Dispose, and a new one is built for every
        // opening. The list reloads afterwards so a saved change appears in the grid.
        Controls.Remove(edit);
        edit.Dispose();
        _lista.Visible = true;
        _lista.BringToFront();
        _lista.Recarregar();
    }
}

/// <summary>
/// Lista de TRIBUTAÇÕES — perfis fiscais reutilizáveis (estaduais/ICMS e federais/PIS/COFINS)
/// com busca, paginação e importação de modelos padrão.
/// </summary>
public sealed class TributacaoListaView : UserControl
{
    /// <summary>
    /// Rows per page, used both in the repository query and in the page arithmetic for the buttons
    /// and the counter.
    /// </summary>
    private const int TamanhoPagina = 12;

    public event Action? AbrirNovo;
    public event Action<int>? AbrirEdicao;

    /// <summary>
    /// The page index starts at 1. Each new search or import resets it to 1, so a smaller result
    /// set cannot leave the view on a page past the end.
    /// </summary>
    private int _pagina = 1;
    /// <summary>
    /// Total matches reported by the last Buscar call; Próximo compares against it to decide
    /// whether another page exists.
    /// </summary>
    private int _total;

    private readonly TextBox _txtBusca = new() { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11) };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Assigned through the out parameter of CabecalhoComInfo inside the constructor.
    /// </summary>
    private Label _lblContagem = null!;
    private readonly Button _btnAnt;
    private readonly Button _btnProx;

    public TributacaoListaView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // ---------- cabeçalho (mesmo padrão de Clientes/Produtos) ----------
        var cabecalho = UiTheme.CabecalhoComInfo("auxiliares", "🧾", "Tributações", out _lblContagem);

        // ---------- barra de busca ----------
        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo, Padding = new Padding(24, 6, 24, 6) };
        var caixa = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        _txtBusca.PlaceholderText = "Pesquisar por descrição ou CST...";
        // Pressing Enter behaves like the Buscar button: it goes back to page 1 and reloads.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { _pagina = 1; Recarregar(); } };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => { _pagina = 1; Recarregar(); };
        caixa.Controls.Add(_txtBusca);
        caixa.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixa);
        EventHandler posicionar = (_, _) =>
        {
            // The box is at least 400 wide, and the text box leaves 160 px on its right for the
            // button. For example, an 800 px bar gives a 752 px box, a 592 px text box and the
            // button at x 622.
            caixa.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixa.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, Math.Max(200, caixa.Width - 160), _txtBusca.Height);
            btnBuscar.SetBounds(caixa.Width - 130, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        };
        barraBusca.Resize += posicionar;
        // Run once immediately so the controls are placed before the first Resize fires.
        posicionar(null, EventArgs.Empty);

        // ---------- rodapé: paginação + ações ----------
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        _btnAnt = UiTheme.BotaoSecundario("‹ Anterior");
        _btnProx = UiTheme.BotaoSecundario("Próximo ›");
        _btnAnt.Click += (_, _) => { if (_pagina > 1) { _pagina--; Recarregar(); } };
        // Moves forward only while items remain after the current page. With 25 items, page 2
        // gives 24 < 25 and advances to 3, but page 3 gives 36, so it stops.
        _btnProx.Click += (_, _) => { if (_pagina * TamanhoPagina < _total) { _pagina++; Recarregar(); } };

        var btnNovo = UiTheme.BotaoPrimario("+ Novo");
        var btnEditar = UiTheme.BotaoSecundario("Editar");
        var btnImportar = UiTheme.BotaoSecundario("Importar modelos");
        btnNovo.Click += (_, _) => AbrirNovo?.Invoke();
        btnEditar.Click += (_, _) => EditarSelecionado();
        btnImportar.Click += (_, _) =>
        {
            // Returns how many models were newly added; zero selects the "already registered"
            // message.
            int novas = TributacaoRepositorio.ImportarModelos();
            MessageBox.Show(this,
                novas > 0
                    ? $"{novas} tributação(ões) padrão importada(s) — Simples e Regime Normal (ICMS) + perfis Federais (PIS/COFINS).\n\n" +
                      "Agora é só atribuir a cada produto em Cadastros → Produtos, aba Fiscal: o campo \"Tributação Estadual\" lista os perfis de ICMS e o \"Tributação Federal\" os de PIS/COFINS. Ajuste as de ST e as alíquotas conforme seus itens."
                    : "Os modelos padrão já estavam cadastrados — nada novo a importar.",
                "Importar modelos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _pagina = 1;
            Recarregar();
        };

        rodape.Controls.Add(UiTheme.BarraDireita(btnNovo, btnImportar, btnEditar, _btnProx, _btnAnt));

        // ---------- grade ----------
        var centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The hidden Id column holds the key that EditarSelecionado reads.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(Coluna("Descricao", "Descrição", 36));
        _grid.Columns.Add(Coluna("Escopo", "Aparece em", 16));
        _grid.Columns.Add(Coluna("Cst", "CST", 12));
        _grid.Columns.Add(Coluna("Csosn", "CSOSN", 12));
        _grid.Columns.Add(ColDir("Icms", "Alíq. ICMS", 16));
        _grid.Columns.Add(Coluna("Ativo", "Ativo", 10));
        // A RowIndex of -1 is the header row, so double-clicking it is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditarSelecionado(); };
        centro.Controls.Add(_grid);

        // ---------- ordem de docking ----------
        Controls.Add(centro);          // Fill vai por último
        Controls.Add(barraBusca);      // Top logo abaixo do cabeçalho
        Controls.Add(cabecalho);       // Top (cabeçalho da pasta)
        Controls.Add(rodape);          // Bottom
        Recarregar();
    }

    public void Recarregar()
    {
        // The search text is passed exactly as typed, together with the 1-based page and the page
        // size.
        var pagina = TributacaoRepositorio.Buscar(_txtBusca.Text, _pagina, TamanhoPagina);
        _total = pagina.Total;

        _grid.Rows.Clear();
        foreach (var t in pagina.Itens)
        {
            // A "área" do registro fica explícita na coluna — estadual (ICMS) ou federal (PIS/COFINS).
            string area = string.Equals(t.Escopo, "Federal", StringComparison.OrdinalIgnoreCase)
                ? "Federal" : "Estadual";
            // Values go in the order of the grid columns. The rate uses pt-BR with two decimals,
            // so 18 becomes "18,00 %".
            int linha = _grid.Rows.Add(t.Id, t.Descricao, area, t.Cst, t.Csosn,
                t.AliquotaIcms.ToString("N2", PtBr) + " %", t.Ativo ? "Sim" : "Não");
            // Inactive profiles stay listed but are drawn in the muted color.
            if (!t.Ativo)
                _grid.Rows[linha].DefaultCellStyle.ForeColor = UiTheme.Sub;
        }

        // Range shown in the counter. With 25 matches on page 3, ini is 25 and fim is min(36, 25)
        // = 25; with no matches it reads 0–0.
        int ini = _total == 0 ? 0 : (_pagina - 1) * TamanhoPagina + 1;
        int fim = Math.Min(_pagina * TamanhoPagina, _total);
        _lblContagem.Text = $"{_total} tributação(ões)   ·   {ini}–{fim}";

        _btnAnt.Enabled = _pagina > 1;
        _btnProx.Enabled = _pagina * TamanhoPagina < _total;
    }

    private void EditarSelecionado()
    {
        // Opens the editor only when there is a current row and its Id cell has a value.
        if (_grid.CurrentRow?.Cells["Id"].Value is { } v)
            AbrirEdicao?.Invoke(Convert.ToInt32(v));
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int peso) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true
    };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int peso) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
    };

    /// <summary>
    /// A fixed culture keeps the comma decimal format in the ICMS column whatever the machine's
    /// locale is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}

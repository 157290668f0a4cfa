/*
 * Builds a read-only lookup screen for the CEST table with a search bar, a two-column grid and a
 * footer button that re-runs the import. Recarregar queries CestRepositorio with the search text,
 * refills the grid with formatted codes and rewrites the header label with the table total and
 * last-update text. It runs once at construction, on Enter and on Buscar. Atualizar calls
 * CestService.Importar and then Recarregar, so the grid already shows the new data when the result
 * message appears.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>
/// Consulta da relação CEST (Convênio ICMS 142/18).
/// </summary>
public sealed class CestsView : UserControl
{
    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;
    /// <summary>
    /// The constructor assigns this through the out parameter of UiTheme.CabecalhoComInfo, and that
    /// happens before the first Recarregar writes to it.
    /// </summary>
    private Label _lblInfo = null!;
    private Button _btnAtualizar = null!;

    public CestsView()
    {
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None };
        _grid = new DataGridView();
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = UiTheme.CabecalhoComInfo("auxiliares", "🧩", "Relação CEST", out _lblInfo);

        var barraBusca = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 6, 24, 6)
        };
        var caixa = new PainelArredondado
        {
            Height = 46,
            Raio = 10,
            CorBorda = UiTheme.Borda,
            BackColor = Color.White
        };
        _txtBusca.PlaceholderText = "Buscar por código ou descrição...";
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixa.Controls.Add(_txtBusca);
        caixa.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixa);

        void Reposicionar()
        {
            // Keeps the rounded box inside the bar's 24-pixel side padding but never narrower than
            // 400. The text box fills the left part, and the button sits 16 pixels from the right
            // edge, both centered on cy. For a bar 800 wide the box is 752 wide, the text box is
            // 602 wide and the button starts at x 626.
            caixa.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            int cy = caixa.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, Math.Max(240, caixa.Width - 150), _txtBusca.Height);
            btnBuscar.SetBounds(caixa.Width - 126, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        // Layout is done by hand, so it has to be redone on every resize of the bar, and once now
        // for the initial size.
        barraBusca.Resize += (_, _) => Reposicionar();
        Reposicionar();

        var barraRodape = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.White };
        barraRodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAtualizar = UiTheme.BotaoPrimario("Reimportar tabela CEST", UiTheme.Acento);
        _btnAtualizar.Width = 230;
        _btnAtualizar.Click += (_, _) => Atualizar();
        barraRodape.Controls.Add(UiTheme.BarraDireita(_btnAtualizar));

        var centro = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CEST", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 84, ReadOnly = true });
        centro.Controls.Add(_grid);

        // WinForms docks controls in reverse order of addition. The footer and header take their
        // edges first, the search bar stacks below the header, and the grid fills whatever space
        // is left.
        Controls.Add(centro);
        Controls.Add(barraBusca);
        Controls.Add(header);
        Controls.Add(barraRodape);

        Recarregar();
    }

    private void Recarregar()
    {
        // Passes 300 as the limit argument. The label below reports itens.Count as the number of
        // rows shown, which is separate from the table total.
        var itens = CestRepositorio.Buscar(_txtBusca.Text, 300);
        _grid.Rows.Clear();
        foreach (var c in itens)
            _grid.Rows.Add(Formatar(c.Codigo), c.Descricao);

        int total = CestRepositorio.Contar();
        var atualizado = CestRepositorio.UltimaAtualizacao();
        // A zero total is treated as a table that has not been imported yet. Otherwise the
        // last-update text is appended only when it is not blank.
        _lblInfo.Text = total == 0
            ? "Tabela CEST ainda não importada. Clique em \"Reimportar tabela CEST\"."
            : $"{total:N0} CESTs" + (string.IsNullOrWhiteSpace(atualizado) ? "" : "  ·  " + atualizado) + $"  ·  exibindo {itens.Count}";
    }

    private void Atualizar()
    {
        if (_btnAtualizar is null) return;
        // Disabling the button for the duration keeps a second click from starting another import.
        // The finally block re-enables it even when Importar throws.
        _btnAtualizar.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            // A count of zero is read as the source file being absent and is reported as a warning
            // rather than a success.
            int qtd = CestService.Importar();
            Recarregar();
            MessageBox.Show(FindForm(),
                qtd > 0 ? $"Tabela CEST importada com sucesso.\n\n{qtd:N0} registros (Convênio ICMS 142/18)."
                        : "Arquivo da tabela CEST não encontrado na pasta do sistema.",
                "Relação CEST", MessageBoxButtons.OK,
                qtd > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Any exception from the import or the reload ends up here and is shown with its
            // message.
            MessageBox.Show(FindForm(), "Não foi possível importar a tabela CEST.\n\n" + ex.Message,
                "Relação CEST", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            Cursor = Cursors.Default;
            _btnAtualizar.Enabled = true;
        }
    }

    /// <summary>
    /// Groups a seven-character code as 2.3.2, so "0100100" becomes "01.001.00". Codes of any other
    /// length are shown unchanged.
    /// </summary>
    private static string Formatar(string cod)
        => cod.Length == 7 ? $"{cod.Substring(0, 2)}.{cod.Substring(2, 3)}.{cod.Substring(5, 2)}" : cod;
}

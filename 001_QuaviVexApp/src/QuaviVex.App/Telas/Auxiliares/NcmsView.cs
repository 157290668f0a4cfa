/*
 * Browses the local NCM table and refreshes it from the official source. Recarregar searches up to
 * 300 matches for the search text. It then rebuilds the header label from the table total, the
 * last update from NcmRepositorio.UltimaAtualizacao and the number of rows shown. Atualizar
 * downloads the table with NcmService.BaixarAsync and swaps in the new rows with
 * NcmRepositorio.SubstituirTodos on a worker thread, then reloads. The refresh button stays
 * disabled until that work finishes. Rows carry no record and nothing can be picked here, unlike
 * NcmBuscaDialog.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>
/// Tela de consulta da tabela NCM da Receita Federal.
/// Baixa a tabela oficial (SISCOMEX) e a guarda no banco local.
/// </summary>
public sealed class NcmsView : UserControl
{
    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;
    /// <summary>
    /// Both fields are assigned in the constructor before Recarregar or Atualizar can use them.
    /// </summary>
    private Label _lblInfo = null!;
    private Button _btnAtualizar = null!;

    public NcmsView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = UiTheme.CabecalhoComInfo("auxiliares", "🧩", "Relação NCM", out _lblInfo);

        var barraBusca = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = UiTheme.Fundo,
                                     Padding = new Padding(24, 6, 24, 6) };
        _txtBusca = new TextBox { Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.None };
        _txtBusca.PlaceholderText = "Buscar por código ou descrição...";
        // A UserControl has no AcceptButton, so Enter is handled here to trigger the search.
        _txtBusca.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Recarregar(); };
        var caixa = new PainelArredondado { Height = 46, Raio = 10, CorBorda = UiTheme.Borda, BackColor = Color.White };
        var btnBuscar = UiTheme.BotaoPrimario("Buscar");
        btnBuscar.MinimumSize = new Size(0, 0);
        btnBuscar.Height = 34;
        btnBuscar.Click += (_, _) => Recarregar();
        caixa.Controls.Add(_txtBusca);
        caixa.Controls.Add(btnBuscar);
        barraBusca.Controls.Add(caixa);
        // The same layout as in NcmBuscaDialog: box at least 400 wide, text box at least 240, and
        // the 110-wide button placed 126 from the box's right edge.
        void AjustarBusca(object? s, EventArgs e)
        {
            caixa.SetBounds(24, 6, Math.Max(400, barraBusca.Width - 48), 46);
            var cy = caixa.Height / 2;
            _txtBusca.SetBounds(16, cy - _txtBusca.Height / 2, Math.Max(240, caixa.Width - 150), _txtBusca.Height);
            btnBuscar.SetBounds(caixa.Width - 126, cy - btnBuscar.Height / 2, 110, btnBuscar.Height);
        }
        barraBusca.Resize += AjustarBusca;
        // Runs once immediately, so the layout is right even before the first Resize event.
        AjustarBusca(null, EventArgs.Empty);

        var barraAcoes = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White };
        barraAcoes.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _btnAtualizar = UiTheme.BotaoPrimario("Atualizar da Receita", UiTheme.Acento);
        _btnAtualizar.Width = 210;
        // Errors are caught inside Atualizar, so none escape this async event handler.
        _btnAtualizar.Click += async (_, _) => await Atualizar();
        barraAcoes.Controls.Add(UiTheme.BarraDireita(_btnAtualizar));

        var area = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Código", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Descrição", FillWeight = 84, ReadOnly = true });
        area.Controls.Add(_grid);

        Controls.Add(area);
        Controls.Add(barraBusca);
        Controls.Add(topo);
        Controls.Add(barraAcoes);

        Recarregar();
    }

    private void Recarregar()
    {
        var itens = NcmRepositorio.Buscar(_txtBusca.Text, 300);
        _grid.Rows.Clear();
        foreach (var n in itens)
            _grid.Rows.Add(Formatar(n.Codigo), n.Descricao);

        // The total is counted separately from the search, so the label shows the table size next
        // to the displayed count, which is at most 300.
        var total = NcmRepositorio.Contar();
        var quando = NcmRepositorio.UltimaAtualizacao();
        // Example: total 10000 with no recorded date gives "10,000 NCMs  ·  exibindo 300". The
        // group separator comes from the current culture, and the date part is added only when
        // UltimaAtualizacao returns text.
        _lblInfo.Text = total == 0
            ? "Tabela NCM ainda não importada. Clique em \"Atualizar da Receita\"."
            : $"{total:N0} NCMs" +
              (string.IsNullOrWhiteSpace(quando) ? "" : $"  ·  atualizado em {quando}") +
              $"  ·  exibindo {itens.Count}";
    }

    private async Task Atualizar()
    {
        if (_btnAtualizar is null) return;
        _btnAtualizar.Enabled = false;
        // Saved so that a failed download can put the previous summary back.
        var textoAntes = _lblInfo.Text;
        _lblInfo.Text = "Baixando a tabela NCM da Receita (SISCOMEX)...";
        Cursor = Cursors.WaitCursor;
        try
        {
            var (data, itens) = await NcmService.BaixarAsync();
            // The bulk replace runs off the UI thread to keep the screen responsive. Execution
            // resumes on the UI context after the await, so Recarregar can touch the controls.
            await Task.Run(() => NcmRepositorio.SubstituirTodos(itens, data));
            Recarregar();
            MessageBox.Show(FindForm(),
                $"Tabela NCM atualizada com sucesso.\n\n{itens.Count:N0} registros importados.\nData oficial: {data}",
                "Relação NCM", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // On any failure the stored table is left as the repository has it, and only the label
            // and a warning are shown.
            _lblInfo.Text = textoAntes;
            MessageBox.Show(FindForm(),
                "Não foi possível atualizar a tabela NCM.\nVerifique a conexão com a internet e tente novamente.\n\n" + ex.Message,
                "Relação NCM", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on success and on failure, so the cursor and the button are always restored.
            Cursor = Cursors.Default;
            _btnAtualizar.Enabled = true;
        }
    }

    /// <summary>Formata 6/8 dígitos no estilo da Receita (ex.: 0101.21.00).</summary>
    private static string Formatar(string cod) => cod.Length switch
    {
        6 => cod.Substring(0, 4) + "." + cod.Substring(4, 2),
        8 => $"{cod.Substring(0, 4)}.{cod.Substring(4, 2)}.{cod.Substring(6, 2)}",
        _ => cod
    };
}

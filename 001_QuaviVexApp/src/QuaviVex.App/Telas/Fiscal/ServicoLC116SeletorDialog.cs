/*
 * Shows every item of the static LC 116 service list in a two-column grid, narrows it as the user
 * types in the search box, and returns the chosen item through Selecionado. The constructor builds
 * the layout and fills the grid once. Each change to the text reruns Preencher, which rebuilds all
 * rows from ServicosLC116.Itens. Double-click, the Selecionar button and Enter all go through
 * Confirmar, which sets DialogResult to OK only when a row is current. Cancelar or Escape close
 * the dialog with Selecionado left null.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Fiscal;
using static QuaviVex.App.Ui.UiTheme;

namespace QuaviVex.App.Telas.Fiscal;

/// <summary>
/// Lista os itens da Lista Nacional de Serviços (LC 116/2003) para escolher o
/// código do serviço prestado ao emitir a NFS-e.
/// </summary>
public sealed class ServicoLC116SeletorDialog : Form
{
    private readonly TextBox _txtBusca;
    private readonly DataGridView _grid;

    public ServicosLC116.Item? Selecionado { get; private set; }

    public ServicoLC116SeletorDialog()
    {
        Text = "Itens de serviço — LC 116";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Fundo;
        Font = UiTheme.Base;
        ClientSize = new Size(720, 520);
        MinimumSize = new Size(600, 400);

        var topo = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Fundo, Padding = new Padding(20, 12, 20, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("sai.nfse", "📑", "Escolha o item de serviço (LC 116)"));

        var busca = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Fundo, Padding = new Padding(20, 8, 20, 8) };
        var caixa = new PainelArredondado { Dock = DockStyle.Fill, Height = 42, Raio = 10, CorBorda = Borda, BackColor = Color.White, Padding = new Padding(12, 6, 10, 6) };
        _txtBusca = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), PlaceholderText = "Filtrar por descrição ou código…" };
        _txtBusca.TextChanged += (_, _) => Preencher();
        caixa.Controls.Add(_txtBusca);
        busca.Controls.Add(caixa);

        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = Fundo, Padding = new Padding(20, 0, 20, 4) };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", FillWeight = 18, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descricao", HeaderText = "Descrição", FillWeight = 82, ReadOnly = true });
        // RowIndex is -1 for the header row, so double-clicking a column header does not confirm.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Confirmar(); };
        corpo.Controls.Add(_grid);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Borda });
        var btnSel = UiTheme.BotaoPrimario("Selecionar");
        var btnCancelar = UiTheme.BotaoSecundario("Cancelar");
        btnSel.Click += (_, _) => Confirmar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        rodape.Controls.Add(UiTheme.BarraDireita(btnSel, btnCancelar));

        // Docked controls are laid out from the last added to the first, so rodape and topo take
        // their edges before busca, and corpo, added first, fills whatever space remains.
        Controls.Add(corpo);
        Controls.Add(busca);
        Controls.Add(topo);
        Controls.Add(rodape);
        AcceptButton = btnSel;
        CancelButton = btnCancelar;

        Preencher();
    }

    private void Preencher()
    {
        // The term is trimmed and lowercased once. Codes are compared as stored and descriptions
        // in lowercase, and an empty term keeps every item.
        var termo = _txtBusca.Text.Trim().ToLowerInvariant();
        _grid.Rows.Clear();
        foreach (var item in ServicosLC116.Itens)
        {
            if (termo.Length == 0
                || item.Codigo.Contains(termo)
                || item.Descricao.ToLowerInvariant().Contains(termo))
            {
                _grid.Rows.Add(item.Codigo, item.Descricao);
            }
        }
    }

    private void Confirmar()
    {
        // With no current row or a null Codigo cell, the method returns and the dialog stays open
        // with nothing selected.
        var codigo = _grid.CurrentRow?.Cells["Codigo"].Value?.ToString();
        if (codigo is null) { return; }
        // The item is looked up again by code instead of being rebuilt from the cells; if no code
        // matches, Selecionado is null even though the result is OK.
        Selecionado = ServicosLC116.Itens.FirstOrDefault(i => i.Codigo == codigo);
        DialogResult = DialogResult.OK;
        Close();
    }
}

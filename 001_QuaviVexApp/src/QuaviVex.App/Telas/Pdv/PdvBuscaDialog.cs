using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Pdv;

/// <summary>Diálogo de busca por nome ou código (clientes, transportadoras) no estilo do PDV:
/// cabeçalho slate com ícone, campo grande com foco, grade (duplo clique ou Enter escolhe) e
/// rodapé com "Cancelar" (esquerda) + ação primária (direita, destaque slate).</summary>
public sealed class PdvBuscaDialog : Form
{
    private readonly Func<string, List<(int Id, string Nome, string Extra)>> _buscar;
    private readonly CaixaArredondada _txt;
    private readonly DataGridView _grid;
    private List<(int Id, string Nome, string Extra)> _dados = new();
    private readonly string _col2Header;

    public int Id { get; private set; }
    public string Nome { get; private set; } = "";

    public PdvBuscaDialog(string titulo, Func<string, List<(int Id, string Nome, string Extra)>> buscar,
        string col2Header = "CPF/CNPJ", Func<(int Id, string Nome)?>? onNovo = null, string novoRotulo = "+ Cadastrar",
        string termoInicial = "")
    {
        _col2Header = col2Header;
        _buscar = buscar;
        Text = titulo;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Padrão do app: abre centralizada sobre a janela pai, fora da barra de tarefas; ícone = aba do sistema.
        BackColor = UiTheme.Fundo; Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        var ico = UiTheme.IconeApp();
        if (ico != null) { Icon = ico; ShowIcon = true; }
        MinimizeBox = MaximizeBox = false; ClientSize = new Size(620, 524);

        // busca: faixa clara com borda inferior + caixa pílula
        var searchBar = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(16, 12, 16, 10), BackColor = UiTheme.Fundo };
        _txt = UiTheme.Entrada(null, "Digite para pesquisar…");
        _txt.Dock = DockStyle.Fill;
        _txt.Campo.Font = new Font("Segoe UI", 12F);
        _txt.Campo.PlaceholderText = "Digite para pesquisar…";
        _txt.Campo.TextChanged += (_, _) => Recarregar();
        _txt.Campo.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); _grid.CurrentCell = _grid.Rows[0].Cells[0]; e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { Escolher(0); e.Handled = e.SuppressKeyPress = true; }
        };
        searchBar.Controls.Add(_txt);

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nome", FillWeight = 65, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = _col2Header, FillWeight = 35, ReadOnly = true });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Escolher(e.RowIndex); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && _grid.CurrentRow != null) { Escolher(_grid.CurrentRow.Index); e.Handled = true; } };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.White };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSel = UiTheme.BotaoPrimario("Selecionar", UiTheme.Acento); btnSel.Size = new Size(150, 40);
        btnSel.Click += (_, _) => Escolher(_grid.CurrentRow?.Index ?? 0);
        var btnCancel = UiTheme.BotaoSecundario("Cancelar");
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        if (onNovo != null)
        {
            var btnNovo = UiTheme.BotaoPrimario(novoRotulo, UiTheme.Primaria);
            btnNovo.Size = new Size(160, 40);
            btnNovo.Click += (_, _) =>
            {
                var criado = onNovo();
                if (criado != null && criado.Value.Id > 0) { Id = criado.Value.Id; Nome = criado.Value.Nome; DialogResult = DialogResult.OK; Close(); return; }
                Recarregar();
            };
            footer.Controls.Add(UiTheme.BarraDireita(btnSel, btnNovo, btnCancel));
        }
        else footer.Controls.Add(UiTheme.BarraDireita(btnSel, btnCancel));

        var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 4), BackColor = UiTheme.Fundo };
        center.Controls.Add(_grid);

        Controls.Add(center); Controls.Add(footer); Controls.Add(searchBar);
        CancelButton = btnCancel;
        PdvModal.Cabecalho(this, titulo, "🔎", UiTheme.Primaria);

        // Termo inicial (ex.: veio de um aviso com o CNPJ) já filtra e foca a grade.
        if (!string.IsNullOrWhiteSpace(termoInicial)) _txt.Campo.Text = termoInicial;
        Recarregar();
        if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
        var prefiltrado = !string.IsNullOrWhiteSpace(termoInicial) && _grid.Rows.Count > 0;
        Shown += (_, _) => { if (prefiltrado) _grid.Focus(); else _txt.Focus(); };
    }

    private void Recarregar()
    {
        try { _dados = _buscar(_txt.Text.Trim()); } catch { _dados = new(); }
        _grid.Rows.Clear();
        foreach (var d in _dados) _grid.Rows[_grid.Rows.Add(d.Nome, d.Extra)].Tag = d;
    }

    private void Escolher(int index)
    {
        if (index < 0 || index >= _dados.Count) { if (_dados.Count == 0) return; index = 0; }
        var d = ((int Id, string Nome, string Extra))_grid.Rows[index].Tag;
        Id = d.Id; Nome = d.Nome;
        DialogResult = DialogResult.OK;
        Close();
    }
}

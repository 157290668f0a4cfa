/*
 * Maintains the delivery-driver register: a read-only grid lists the records from
 * EntregadorRepositorio, clicking a row loads it into the edit fields on the right, and the footer
 * buttons clear, save or delete. The field _id ties the two halves together: 0 means the fields
 * hold a new record, and any other value is the record being edited, so Salvar sends it as the key
 * and Excluir acts on it. After a save or a delete the grid is rebuilt from the repository, so it
 * shows stored data rather than what is typed in the fields.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>Cadastro de entregadores (lista à esquerda, edição à direita): novo, salvar, excluir.</summary>
public sealed class EntregadorDialog : CartaoForm
{
    /// <summary>
    /// Formats the commission with "N2" and parses it back, so the comma is the decimal separator:
    /// 12.5 shows as "12,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly DataGridView _grid = new();
    private readonly CaixaArredondada _txtNome = new(), _txtTelefone = new(), _txtVeiculo = new(), _txtPlaca = new(), _txtComissao = new();
    private readonly ComboBox _cboTipo = UiTheme.Combo();
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo"), _chPadrao = UiTheme.Checkbox("Entregador padrão");
    private int _id;

    public EntregadorDialog() : base("Entregadores", 860, 520, 760, 460)
    {
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(16, 12, 16, 8) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nome", FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Veículo", FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", FillWeight = 20 });
        // Clicks on the header have RowIndex -1 and are ignored. The hidden Id column carries the
        // key, and the pattern loads the record only when that cell holds an int.
        _grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Cells["Id"].Value is int id) Carregar(id); };

        var edicao = new Panel { Dock = DockStyle.Right, Width = 380, BackColor = UiTheme.Fundo };
        _cboTipo.Items.AddRange(new object[] { "% da taxa de entrega", "R$ fixo por entrega" });
        Campo(edicao, "Nome", _txtNome, 0, 0, 340);
        Campo(edicao, "Telefone", _txtTelefone, 0, 60, 160); Campo(edicao, "Placa", _txtPlaca, 180, 60, 160);
        Campo(edicao, "Veículo", _txtVeiculo, 0, 120, 340);
        Campo(edicao, "Comissão", _cboTipo, 0, 180, 200); Campo(edicao, "Valor", _txtComissao, 220, 180, 120);
        _chAtivo.Location = new Point(20, 246); _chPadrao.Location = new Point(120, 246);
        edicao.Controls.Add(_chAtivo); edicao.Controls.Add(_chPadrao);

        corpo.Controls.Add(_grid); corpo.Controls.Add(edicao);
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var novo = UiTheme.BotaoSecundario("+ Novo"); var salvar = UiTheme.BotaoPrimario("Salvar", UiTheme.Acento);
        var excluir = UiTheme.BotaoSecundario("Excluir"); var fechar = UiTheme.BotaoSecundario("Fechar");
        novo.Click += (_, _) => Limpar();
        salvar.Click += (_, _) => Salvar();
        excluir.Click += (_, _) => Excluir();
        fechar.Click += (_, _) => DialogResult = DialogResult.OK;
        rodape.Controls.Add(UiTheme.BarraDireita(fechar, salvar, excluir, novo));
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
        CancelButton = fechar;
        // Limpar runs before Recarregar so the dialog opens ready for a new record: Ativo is
        // checked, the commission is "0,00" and the percent type is selected.
        Limpar();
        Recarregar();
    }

    private static void Campo(Control pai, string rotulo, Control c, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(20 + x, y);
        // The control sits 18 px below its label, and both get the 20 px left margin. Combo boxes
        // keep their own height, and every other control gets 38 px.
        c.SetBounds(20 + x, y + 18, w, c is ComboBox ? c.Height : 38);
        pai.Controls.Add(l); pai.Controls.Add(c);
    }

    private void Recarregar()
    {
        _grid.Rows.Clear();
        foreach (var e in EntregadorRepositorio.Listar())
            _grid.Rows.Add(e.Id, e.Nome + (e.Padrao ? "  ★" : ""), e.Veiculo, e.Ativo ? "Ativo" : "Inativo");
    }

    private void Limpar()
    {
        _id = 0; _txtNome.Text = _txtTelefone.Text = _txtVeiculo.Text = _txtPlaca.Text = "";
        _txtComissao.Text = "0,00"; _cboTipo.SelectedIndex = 0; _chAtivo.Checked = true; _chPadrao.Checked = false;
        _txtNome.Focus();
    }

    private void Carregar(int id)
    {
        // If the record no longer exists, the method returns without touching the fields, so the
        // previous content and _id stay as they were.
        var e = EntregadorRepositorio.Obter(id); if (e is null) return;
        _id = e.Id; _txtNome.Text = e.Nome; _txtTelefone.Text = e.Telefone; _txtVeiculo.Text = e.Veiculo; _txtPlaca.Text = e.Placa;
        // Any TipoComissao other than "FIXO" shows as the percent option (index 0).
        _cboTipo.SelectedIndex = e.TipoComissao == "FIXO" ? 1 : 0; _txtComissao.Text = e.ValorComissao.ToString("N2", PtBr);
        _chAtivo.Checked = e.Ativo; _chPadrao.Checked = e.Padrao;
    }

    private void Salvar()
    {
        if (string.IsNullOrWhiteSpace(_txtNome.Text)) { AvisoDialog.Atencao(this, "Entregadores", "Informe o nome do entregador."); return; }
        // NumberStyles.Any with pt-BR reads "1.234,56" as 1234.56. If parsing fails, valor stays 0
        // and the record is saved with a commission of 0.
        decimal.TryParse(_txtComissao.Text.Trim(), NumberStyles.Any, PtBr, out var valor);
        if (valor < 0) { AvisoDialog.Atencao(this, "Entregadores", "A comissão não pode ser negativa."); return; }
        // The stored record is fetched only to keep its CriadoEm. A new record (_id 0) is sent
        // with an empty string.
        var ant = _id > 0 ? EntregadorRepositorio.Obter(_id) : null;
        // Keeps the id that the repository returns, so the next Salvar updates the same record
        // instead of inserting another, and Excluir can target it.
        _id = EntregadorRepositorio.Salvar(new Entregador
        {
            Id = _id, Nome = _txtNome.Text.Trim(), Telefone = _txtTelefone.Text.Trim(), Veiculo = _txtVeiculo.Text.Trim(),
            Placa = _txtPlaca.Text.Trim().ToUpperInvariant(), Ativo = _chAtivo.Checked, Padrao = _chPadrao.Checked,
            TipoComissao = _cboTipo.SelectedIndex == 1 ? "FIXO" : "PERCENT", ValorComissao = valor, CriadoEm = ant?.CriadoEm ?? "",
        });
        Recarregar();
    }

    private void Excluir()
    {
        // With no record loaded, nothing is deleted and no question is asked.
        if (_id == 0) return;
        if (MessageBox.Show(this, "Excluir o entregador " + _txtNome.Text.Trim() + "?", "Entregadores",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        EntregadorRepositorio.Excluir(_id);
        // After a delete, the fields return to the new-record state and the grid is rebuilt
        // without the deleted row.
        Limpar(); Recarregar();
    }
}

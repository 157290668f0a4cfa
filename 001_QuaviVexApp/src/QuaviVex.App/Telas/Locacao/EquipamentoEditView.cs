/*
 * Builds the form that creates or edits one rental catalogue item. The constructor lays out a
 * header, a scrollable field panel and a footer button bar, then fills the fields either from the
 * stored item with the given id or with blank defaults. _id is the state shared by all actions:
 * zero means an unsaved item, Carregar and CarregarNovo set it, and Guardar replaces it with the
 * id that Salvar returns. The view only reports outcomes through the Salvo and Cancelado events,
 * so the host decides what to show next.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Locacao;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>Cadastro/edição de item locável do catálogo (equipamento, serviço, acessório...).</summary>
public sealed class EquipamentoEditView : UserControl
{
    private readonly EquipamentoRepositorio _repo = new();
    /// <summary>
    /// Zero marks an unsaved item. Guardar sends it to Salvar, and ExcluirAtual treats zero as
    /// nothing to delete.
    /// </summary>
    private int _id;

    private readonly CaixaArredondada _txtDescricao = new(false), _txtValor = new(false), _txtEstoque = new(false),
        _txtMarca = new(false), _txtIdent = new(false), _txtObs = new(true);
    private readonly ComboArredondado _cboUnidade = new();
    private readonly Panel _pnl = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };

    /// <summary>
    /// Salvo fires after a save or a confirmed delete. Cancelado fires on Listagem, and also on
    /// Excluir when the item was never saved.
    /// </summary>
    public event Action? Salvo;
    public event Action? Cancelado;

    public EquipamentoEditView(int? id)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        var titulo = UiTheme.TituloTela("Cadastro de Item Locável");
        titulo.Location = new Point(24, 14);
        header.Controls.Add(titulo);

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnSalvar = UiTheme.BotaoPrimario("Salvar"); var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo"); var btnLista = UiTheme.BotaoSecundario("Listagem");
        btnSalvar.Click += (_, _) => Guardar();
        btnLista.Click  += (_, _) => Cancelado?.Invoke();
        btnNovo.Click   += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        rodape.Controls.Add(UiTheme.BarraDireita(btnSalvar, btnExcluir, btnNovo, btnLista));

        // These are the fixed charge units. Carregar appends a stored unit that is not in this
        // list, so older values still display.
        _cboUnidade.Items.AddRange(new object[] { "DIÁRIA", "SEMANA", "MÊS", "HORA", "UN" });

        // Rows are 62 px apart. Campo puts the label at y and the control 18 px lower with a
        // default height of 40, which leaves a 4 px gap before the next label.
        int y = 16;
        Campo(_pnl, "Descrição do item",        _txtDescricao,  24,  y, 700); Campo(_pnl, "Unidade de cobrança", _cboUnidade, 740, y, 200);
        y += 62; Campo(_pnl, "Valor unitário (R$)", _txtValor, 24, y, 200); Campo(_pnl, "Quantidade em estoque", _txtEstoque, 240, y, 200);
        Campo(_pnl, "Marca / modelo", _txtMarca, 456, y, 240); Campo(_pnl, "Placa / patrimônio / identificação", _txtIdent, 712, y, 228);
        y += 62; Campo(_pnl, "Observações", _txtObs, 24, y, 916, 80);

        // The Fill panel is added first so that it takes only the space left after the header and
        // footer dock. WinForms docks later-added controls first.
        Controls.Add(_pnl);
        Controls.Add(header);
        Controls.Add(rodape);

        // `id is > 0` sends null, zero and negative ids to the blank-item path.
        if (id is > 0) Carregar(id.Value);
        else CarregarNovo();
    }

    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Ctrl+S saves from any focused child control. Returning true stops the key from being
    /// processed further.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.S)) { Guardar(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void CarregarNovo()
    {
        _id = 0;
        _txtDescricao.Text = ""; _txtValor.Text = "0,00"; _txtEstoque.Text = "1";
        _txtMarca.Text = ""; _txtIdent.Text = ""; _txtObs.Text = "";
        _cboUnidade.SelectedIndex = 0;
        _txtDescricao.Focus();
    }

    private void Carregar(int id)
    {
        var e = _repo.ObterPorId(id);
        // An id that no longer exists falls back to a blank new item instead of failing.
        if (e is null) { CarregarNovo(); return; }
        _id = e.Id;
        _txtDescricao.Text = e.Descricao;
        _cboUnidade.SelectedItem = e.Unidade;
        // If the stored unit is not among the items, for example "QUINZENA", SelectedIndex stays
        // -1. The unit is then appended and selected.
        if (_cboUnidade.SelectedIndex < 0) { _cboUnidade.Items.Add(e.Unidade); _cboUnidade.SelectedItem = e.Unidade; }
        // pt-BR formatting renders 1234.5 as "1234,50". The stock format drops trailing zeros, so
        // 3 becomes "3" and 2.5 becomes "2,5".
        _txtValor.Text   = e.ValorUnitario.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
        _txtEstoque.Text = e.QuantidadeEstoque.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
        _txtMarca.Text = e.Marca; _txtIdent.Text = e.Identificacao; _txtObs.Text = e.Observacao;
    }

    private void Guardar()
    {
        // Description is the only required field. Value and stock fall back to 0 through Num when
        // blank or unreadable.
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text))
        { MessageBox.Show(this, "Informe a descrição do item.", "Locação", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtDescricao.Focus(); return; }
        var e = new Equipamento
        {
            Id = _id, Descricao = _txtDescricao.Text.Trim(), Unidade = _cboUnidade.SelectedItem?.ToString() ?? "DIÁRIA",
            ValorUnitario = Num(_txtValor.Text), QuantidadeEstoque = Num(_txtEstoque.Text),
            Marca = _txtMarca.Text.Trim(), Identificacao = _txtIdent.Text.Trim(), Observacao = _txtObs.Text.Trim()
        };
        // Salvar's returned id replaces _id, so a later Excluir targets the record that was just
        // saved.
        _id = _repo.Salvar(e);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // An unsaved item has nothing to delete, so the view just leaves.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (MessageBox.Show(this, "Excluir este item do catálogo?", "Locação", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _repo.Excluir(_id);
        Salvo?.Invoke();
    }

    /// <summary>
    /// Num parses user-typed numbers in either notation and returns 0 for empty or unreadable text.
    /// Text with a dot and no comma is tried as invariant first, so "12.5" gives 12.5; pt-BR would
    /// treat the dot as a group separator and give 125. Next, "1.234,56" parses as pt-BR to
    /// 1234.56. The invariant culture is the last attempt.
    /// </summary>
    public static double Num(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return 0;
        if (s.Contains('.') && !s.Contains(',') && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) return p;
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out var d)) return d;
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
        return 0;
    }
}

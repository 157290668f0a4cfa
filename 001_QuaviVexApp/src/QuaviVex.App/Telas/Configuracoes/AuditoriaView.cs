using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Auditoria: quem fez o quê e quando. Filtros Usuário / Módulo / Ação / De / Até / texto → Buscar;
/// grade só de consulta com os registros mais recentes (<see cref="AuditoriaRepositorio.Buscar"/>).</summary>
public sealed class AuditoriaView : UserControl
{
    private const string Todos = "(todos)";
    private readonly ComboArredondado _cboUsuario = new(), _cboModulo = new(), _cboAcao = new();
    /// <summary>
    /// Date pickers start unchecked, so by default neither date limits the search.
    /// </summary>
    private readonly DateTimePicker _dtDe = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 130 };
    private readonly DateTimePicker _dtAte = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 130 };
    private readonly CaixaArredondada _txtTermo = UiTheme.Entrada(null, "Texto na descrição…");
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly Label _lblContagem;

    public AuditoriaView()
    {
        Dock = DockStyle.Fill; BackColor = UiTheme.Fundo;
        var cab = UiTheme.CabecalhoComInfo("auditoria", "🕵️", "Auditoria", out _lblContagem);

        var filtros = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 6) };
        // Wraps a label and its control in a fixed 66-pixel-high panel; date pickers are 28 pixels
        // tall, other inputs 40.
        Control Campo(string rotulo, Control c, int largura)
        {
            var p = new Panel { Size = new Size(largura, 66), Margin = new Padding(0, 0, 12, 0) };
            p.Controls.Add(new Label { Text = rotulo, AutoSize = true, Location = new Point(0, 0), ForeColor = UiTheme.Sub });
            c.SetBounds(0, 22, largura, c is DateTimePicker ? 28 : 40);
            p.Controls.Add(c);
            return p;
        }
        _cboUsuario.Items.Add(Todos); _cboModulo.Items.Add(Todos); _cboAcao.Items.Add(Todos);
        try
        {
            foreach (var u in AuditoriaRepositorio.Usuarios()) _cboUsuario.Items.Add(u);
            foreach (var m in AuditoriaRepositorio.Modulos()) _cboModulo.Items.Add(m);
        }
        catch { }
        // Each public field of Acoes is read with GetValue(null), which takes its static value as
        // a combo item.
        foreach (var f in typeof(AuditoriaRepositorio.Acoes).GetFields()) _cboAcao.Items.Add(f.GetValue(null)!);
        foreach (var c in new[] { _cboUsuario, _cboModulo, _cboAcao }) { c.Combo.DropDownStyle = ComboBoxStyle.DropDownList; c.SelectedIndex = 0; }
        var buscar = UiTheme.BotaoPrimario("Buscar");
        buscar.Click += (_, _) => Buscar();
        // Enter in the text box runs the same search as the button.
        _txtTermo.Campo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Buscar(); };
        filtros.Controls.AddRange(new[]
        {
            Campo("Usuário", _cboUsuario, 150), Campo("Módulo", _cboModulo, 160), Campo("Ação", _cboAcao, 150),
            Campo("De", _dtDe, 130), Campo("Até", _dtAte, 130), Campo("Texto", _txtTermo, 200),
        });
        // The 22-pixel top margin aligns the button with the inputs that sit below their labels.
        buscar.Margin = new Padding(0, 22, 0, 0);
        filtros.Controls.Add(buscar);

        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (nome, titulo, peso) in new[] { ("DataHora", "Data/Hora", 90), ("Usuario", "Usuário", 70), ("Modulo", "Módulo", 80),
                     ("Acao", "Ação", 70), ("Entidade", "Entidade", 70), ("Descricao", "Descrição", 220), ("Detalhes", "Detalhes", 160) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nome, HeaderText = titulo, FillWeight = peso });
        var gradeHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 4, 24, 16), BackColor = UiTheme.Fundo };
        gradeHost.Controls.Add(_grid);

        Controls.Add(gradeHost); Controls.Add(filtros); Controls.Add(cab);
        Buscar();
    }

    private static string? Filtro(ComboArredondado c) => c.SelectedIndex <= 0 ? null : c.SelectedItem?.ToString();

    /// <summary>Aplica os filtros e recarrega a grade (até 500 registros, os mais recentes primeiro).</summary>
    public void Buscar()
    {
        _grid.Rows.Clear();
        try
        {
            // Dates are sent only when their box is ticked, and .Date drops the time of day. The
            // text is trimmed, so blank text is sent as "".
            var lista = AuditoriaRepositorio.Buscar(Filtro(_cboUsuario), Filtro(_cboModulo), Filtro(_cboAcao),
                _dtDe.Checked ? _dtDe.Value.Date : null, _dtAte.Checked ? _dtAte.Value.Date : null, _txtTermo.Text.Trim());
            foreach (var r in lista)
                _grid.Rows.Add(r.DataHora, r.Usuario, r.Modulo, r.Acao, r.Entidade, r.Descricao, r.Detalhes);
            // A count of exactly 500 is read as having hit the limit, so the label says the list
            // holds the most recent records.
            _lblContagem.Text = lista.Count == 500 ? "500 registros (os mais recentes)" : $"{lista.Count} registro(s)";
        }
        catch (Exception ex) { _lblContagem.Text = "Erro: " + ex.Message; }
    }
}

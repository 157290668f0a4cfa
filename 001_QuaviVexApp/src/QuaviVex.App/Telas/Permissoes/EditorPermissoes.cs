/*
 * Builds a fixed-layout control for editing one group's permissions. It has a grid with one row
 * per catalog module and four checkbox columns, a block of PDV checkboxes, and the
 * special-permission fields. Carregar pushes stored values into the controls, and Coletar reads
 * them back out in the same shape. Both methods only walk the rows and checkboxes the constructor
 * created, matching stored data by module name and by each PDV checkbox's Tag. Decimal text is
 * formatted and parsed with the pt-BR culture.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Permissoes;

/// <summary>
/// Editor reutilizável das permissões por módulo + PDV de um grupo.
/// </summary>
public sealed class EditorPermissoes : UserControl
{
    private readonly DataGridView _grid = new();
    private readonly List<CheckBox> _pdvChecks = [];
    private readonly CaixaArredondada _txtDescontoMax = new();
    private readonly CheckBox _chNaoAlterarPreco = UiTheme.Checkbox("Não permitir alterar preço de venda");
    private readonly CheckBox _chVerTodosPedidos = UiTheme.Checkbox("Ver todos os pedidos de venda");
    private readonly CheckBox _chAlterarLimite = UiTheme.Checkbox("Pode alterar limite de crédito do cliente");

    public EditorPermissoes()
    {
        BackColor = UiTheme.Fundo;
        Size = new Size(1180, 740);

        Secao("Permissões por Módulo", 0);
        _grid.SetBounds(0, 28, 1160, 340);
        UiTheme.EstilizarGrade(_grid);
        _grid.AllowUserToAddRows = false;
        _grid.RowTemplate.Height = 32;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Modulo", HeaderText = "Descrição", Width = 500, ReadOnly = true });
        _grid.Columns.Add(ColCheck("Visualizar"));
        _grid.Columns.Add(ColCheck("Inserir"));
        _grid.Columns.Add(ColCheck("Editar"));
        _grid.Columns.Add(ColCheck("Excluir"));
        foreach (var m in PermissoesCatalogo.Modulos)
            _grid.Rows.Add(m, false, false, false, false);
        Controls.Add(_grid);

        Secao("Permissões PDV", 380);
        // PDV checkboxes flow four per row, 290 px apart across and 30 px down. For example, the
        // sixth item (index 5) has cx=1 and cy=1, so it lands at (290, 438).
        int y = 408, cx = 0, cy = 0;
        foreach (var p in PermissoesCatalogo.Pdv)
        {
            var c = UiTheme.Checkbox(p);
            c.Location = new Point(cx * 290, y + cy * 30);
            c.Tag = p;
            _pdvChecks.Add(c);
            Controls.Add(c);
            if (++cx == 4) { cx = 0; cy++; }
        }

        // At this point cy counts the completed rows of four, and any partial row sits at row cy.
        // Adding 2 leaves a blank 30 px row before the next section. With 5 items, cy=1, so the
        // section starts at 408+90=498.
        int y2 = y + (cy + 2) * 30;
        Secao("Permissões Especiais", y2);
        int ySp = y2 + 28;
        var lblDesc = UiTheme.RotuloCampo("Desconto máximo (%) — 0 = sem limite");
        lblDesc.Location = new Point(0, ySp);
        _txtDescontoMax.SetBounds(0, ySp + 18, 220, 34);
        _chNaoAlterarPreco.Location = new Point(280, ySp + 24);
        _chVerTodosPedidos.Location = new Point(640, ySp + 24);
        _chAlterarLimite.Location = new Point(280, ySp + 52);
        Controls.AddRange([lblDesc, _txtDescontoMax, _chNaoAlterarPreco, _chVerTodosPedidos, _chAlterarLimite]);
    }

    public void Carregar(IEnumerable<GrupoPermissao> modulos, string pdv, decimal descMax, bool naoPreco, bool verTodos, bool alterarLimite)
    {
        // ToDictionary throws on a repeated Modulo. Stored modules that are not in the catalog are
        // ignored, because only the existing grid rows are walked.
        var dic = modulos.ToDictionary(x => x.Modulo, x => x);
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var m = r.Cells["Modulo"].Value?.ToString() ?? "";
            if (dic.TryGetValue(m, out var gp))
            {
                r.Cells["Visualizar"].Value = gp.Visualizar;
                r.Cells["Inserir"].Value = gp.Inserir;
                r.Cells["Editar"].Value = gp.Editar;
                r.Cells["Excluir"].Value = gp.Excluir;
            }
            else
                for (int i = 1; i <= 4; i++) r.Cells[i].Value = false;
        }
        // pdv is a semicolon-separated list of PDV names, and null counts as empty. Entries are
        // trimmed and blanks are dropped, so "A; B;;" checks A and B.
        var marcados = (pdv ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        foreach (var c in _pdvChecks)
            c.Checked = marcados.Contains(c.Tag?.ToString() ?? "");
        // The "0.##" format keeps at most two decimals and drops trailing zeros. For example, 12.5
        // shows as "12,5" and 0 shows as "0".
        _txtDescontoMax.Text = descMax.ToString("0.##", PtBr);
        _chNaoAlterarPreco.Checked = naoPreco;
        _chVerTodosPedidos.Checked = verTodos;
        _chAlterarLimite.Checked = alterarLimite;
    }

    public void Coletar(out List<GrupoPermissao> modulos, out string pdv, out decimal descMax, out bool naoPreco, out bool verTodos, out bool alterarLimite)
    {
        // Commits a checkbox cell that is still being edited, so the last click is reflected in
        // its Value.
        _grid.EndEdit();
        modulos = new List<GrupoPermissao>();
        foreach (DataGridViewRow r in _grid.Rows)
            modulos.Add(new GrupoPermissao
            {
                Modulo = r.Cells["Modulo"].Value?.ToString() ?? "",
                Visualizar = Bool(r.Cells["Visualizar"].Value),
                Inserir = Bool(r.Cells["Inserir"].Value),
                Editar = Bool(r.Cells["Editar"].Value),
                Excluir = Bool(r.Cells["Excluir"].Value),
            });
        pdv = string.Join(';', _pdvChecks.Where(c => c.Checked).Select(c => c.Tag?.ToString() ?? ""));
        // If parsing fails, d stays 0, so invalid text is collected as 0 (no limit). Negative
        // values are clamped to 0. DescontoValido runs the same parse, so callers can tell real
        // input apart from this fallback.
        decimal.TryParse(_txtDescontoMax.Text.Trim(), System.Globalization.NumberStyles.Any, PtBr, out var d);
        descMax = Math.Max(0, d);
        naoPreco = _chNaoAlterarPreco.Checked;
        verTodos = _chVerTodosPedidos.Checked;
        alterarLimite = _chAlterarLimite.Checked;
    }

    public bool DescontoValido => decimal.TryParse(_txtDescontoMax.Text.Trim(), System.Globalization.NumberStyles.Any, PtBr, out _);

    /// <summary>
    /// Null or non-bool cell values count as false.
    /// </summary>
    private static bool Bool(object? v) => v is bool b && b;

    private static DataGridViewCheckBoxColumn ColCheck(string nome) => new()
    {
        Name = nome,
        HeaderText = nome,
        Width = 150,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
    };

    private void Secao(string titulo, int y) => Controls.Add(new Label
    {
        Text = titulo,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
        ForeColor = UiTheme.Primaria,
        Location = new Point(0, y),
        BackColor = Color.Transparent,
    });

    /// <summary>
    /// pt-BR uses a comma as the decimal separator, so "12,5" parses to 12.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

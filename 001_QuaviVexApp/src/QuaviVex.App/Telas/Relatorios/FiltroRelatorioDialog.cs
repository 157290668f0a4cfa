using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Relatorios;

/// <summary>Filtro de um card de relatório: mostra só os campos do <see cref="FiltroSpec"/> e devolve o
/// <see cref="RelatorioFiltro"/> em <see cref="Resultado"/> ao gerar.</summary>
public sealed class FiltroRelatorioDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Combo entry meaning "no restriction"; Montar turns it into "".
    /// </summary>
    private const string Todos = "(Todos)";
    private readonly FiltroSpec _spec;
    private readonly DateTimePicker _de = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" },
        _ate = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy" };
    private readonly CaixaArredondada _texto = new(), _pessoa = new(), _vMin = new(), _vMax = new();
    private readonly ComboArredondado _vendedor = new(), _grupo = new(), _situacao = new(), _forma = new(), _deposito = new(), _ordenar = new();
    private readonly RadioButton _analitico = new() { Text = "Analítico (linha a linha)", AutoSize = true, Checked = true };
    private readonly RadioButton _sintetico = new() { Text = "Resumido", AutoSize = true };
    /// <summary>
    /// Running vertical offset of the next row, shared by Linha and the mode radios. If it is still
    /// 0 at the end, no field was shown.
    /// </summary>
    private int _y;

    public RelatorioFiltro? Resultado { get; private set; }

    public FiltroRelatorioDialog(string titulo, FiltroSpec spec, DateTime de, DateTime ate)
        : base("Filtros · " + titulo, 560, 640, 460, 300)
    {
        _spec = spec;
        var corpo = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(22, 12, 22, 8) };
        // True when the flag is set in spec.Campos.
        bool tem(CampoFiltro c) => (spec.Campos & c) != 0;

        if (tem(CampoFiltro.Periodo))
        {
            // MinValue and MaxValue mean "no limit"; the pickers show today's date instead.
            _de.Value = de == DateTime.MinValue ? DateTime.Today : de;
            _ate.Value = ate == DateTime.MaxValue ? DateTime.Today : ate;
            Linha(corpo, ("De", _de, 200), ("Até", _ate, 200));
        }
        if (tem(CampoFiltro.Texto)) Linha(corpo, ("Contém o texto", _texto, 480));
        if (tem(CampoFiltro.Pessoa)) Linha(corpo, (spec.RotuloPessoa, _pessoa, 480));
        if (tem(CampoFiltro.Vendedor))
            Linha(corpo, ("Vendedor", Opcoes(_vendedor, VendedorRepositorio.Buscar("", null, 1, 100000).Itens.Select(v => v.Nome), true), 480));
        if (tem(CampoFiltro.Grupo))
            Linha(corpo, ("Grupo", Opcoes(_grupo, ProdutoCategoriaRepositorio.Listar(ProdutoCategoriaRepositorio.Grupo), true), 480));
        if (tem(CampoFiltro.Situacao) && spec.Situacoes.Length > 0) Linha(corpo, ("Situação", Opcoes(_situacao, spec.Situacoes, false), 480));
        if (tem(CampoFiltro.FormaPagamento))
            Linha(corpo, ("Forma de pagamento", Opcoes(_forma, FormaPagamentoRepositorio.Listar().Select(f => f.Nome), true), 480));
        if (tem(CampoFiltro.Deposito))
            Linha(corpo, ("Depósito", Opcoes(_deposito, DepositoRepositorio.Listar().Select(d => d.Nome), true), 480));
        if (tem(CampoFiltro.Valor)) Linha(corpo, ("Valor mínimo (R$)", _vMin, 230), ("Valor máximo (R$)", _vMax, 230));
        if (tem(CampoFiltro.Ordenar) && spec.Ordenacoes.Length > 0) Linha(corpo, ("Ordenar por", Opcoes(_ordenar, spec.Ordenacoes, false), 480));
        if (tem(CampoFiltro.Modo))
        {
            if (spec.AgrupaPor.Length > 0) _sintetico.Text = "Resumido por " + spec.AgrupaPor;
            _analitico.Location = new Point(22, _y + 18); _sintetico.Location = new Point(252, _y + 18);
            corpo.Controls.Add(_analitico); corpo.Controls.Add(_sintetico);
            _y += 40;
        }
        // Shown only when no row or radio was added.
        if (_y == 0) corpo.Controls.Add(new Label { Text = "Este relatório não tem filtros.", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(22, 16) });

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bGerar = UiTheme.BotaoPrimario("Gerar PDF");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        // A null result from Montar means invalid input; the dialog stays open and the earlier
        // Resultado is kept.
        bGerar.Click += (_, _) => { if (Montar() is { } r) { Resultado = r; DialogResult = DialogResult.OK; Close(); } };
        bCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.Add(UiTheme.BarraDireita(bGerar, bCancelar));

        Controls.Add(corpo);
        Controls.Add(Cabecalho);
        Controls.Add(barra);
        AcceptButton = bGerar; CancelButton = bCancelar;
        // Shrinks the window to its content but never grows it. Two rows give _y = 132, so the
        // height becomes the smaller of the current height and 290.
        ClientSize = new Size(ClientSize.Width, Math.Min(ClientSize.Height, _y + 58 + 60 + 40));
        Resultado = Montar();   // o filtro padrão já vale (gerar sem mexer em nada)
    }

    /// <summary>Lê os campos num <see cref="RelatorioFiltro"/>; null (com aviso) se um valor não for número.</summary>
    private RelatorioFiltro? Montar()
    {
        bool tem(CampoFiltro c) => (_spec.Campos & c) != 0;
        // Parses with pt-BR rules, so "150,00" gives 150. Empty or unparseable text gives null.
        decimal? valor(CaixaArredondada c) => decimal.TryParse(c.Text, NumberStyles.Any, PtBr, out var v) ? v : null;
        // Only non-empty boxes that fail to parse are errors; empty ones mean no limit. At
        // construction both boxes are empty, so the call from the constructor can't show this
        // warning.
        if (tem(CampoFiltro.Valor) && ((_vMin.Text.Trim().Length > 0 && valor(_vMin) is null) || (_vMax.Text.Trim().Length > 0 && valor(_vMax) is null)))
        { MessageBox.Show(this, "Informe os valores em reais (ex.: 150,00).", "Filtros", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
        string escolha(ComboArredondado c) => c.SelectedItem?.ToString() is { } s && s != Todos ? s : "";
        var dep = escolha(_deposito);
        return new RelatorioFiltro
        {
            De = tem(CampoFiltro.Periodo) ? _de.Value.Date : DateTime.MinValue,
            Ate = tem(CampoFiltro.Periodo) ? _ate.Value.Date : DateTime.MaxValue,
            Texto = _texto.Text.Trim(), Pessoa = _pessoa.Text.Trim(),
            Vendedor = escolha(_vendedor), Grupo = escolha(_grupo), Situacao = escolha(_situacao),
            FormaPagamento = escolha(_forma), DepositoNome = dep,
            DepositoId = dep.Length == 0 ? 0 : DepositoRepositorio.Listar().FirstOrDefault(d => d.Nome == dep)?.Id ?? 0,
            ValorMin = valor(_vMin), ValorMax = valor(_vMax),
            Ordenar = escolha(_ordenar), Sintetico = _sintetico.Checked,
        };
    }

    private static ComboArredondado Opcoes(ComboArredondado c, IEnumerable<string> itens, bool comTodos)
    {
        // DropDownList restricts the choice to the listed items.
        c.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        if (comTodos) c.Items.Add(Todos);
        // Blank entries are dropped and duplicates removed, so ["A", "", "A", "B"] adds A and B.
        foreach (var i in itens.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct()) c.Items.Add(i);
        if (c.Items.Count > 0) c.SelectedIndex = 0;
        return c;
    }

    private void Linha(Panel host, params (string rotulo, Control ctrl, int w)[] campos)
    {
        // Fields in one row run left to right, each advancing by its width plus 20. With the 22
        // padding and a 200-wide "De", "Até" starts at 242.
        int x = host.Padding.Left;
        foreach (var (rotulo, ctrl, w) in campos)
        {
            var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(x, host.Padding.Top + _y);
            ctrl.Location = new Point(x, host.Padding.Top + _y + 20); ctrl.Size = new Size(w, 36);
            host.Controls.Add(l); host.Controls.Add(ctrl);
            x += w + 20;
        }
        // Every row takes 66 pixels: the label, then the 36-pixel control 20 pixels below it, plus
        // a gap.
        _y += 66;
    }
}

/*
 * WinForms user control for editing one tax-rule record. The constructor builds a header, a
 * scrollable form panel and a bottom button bar, then either loads a stored record or fills in
 * defaults. Carregar turns the stored values into text, with rates shown to two decimals in pt-BR
 * format. Guardar reads the text back, parsing numbers leniently and using zero on failure, and
 * passes a new Tributacao to the repository. _id tracks the record on screen. The Salvo and
 * Cancelado events let the host leave the screen after a save, a delete or a return to the
 * listing.
 */
using System.Drawing;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using Button = System.Windows.Forms.Button;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;

namespace QuaviVex.App.Telas.Auxiliares;

/// <summary>Tela própria de Tributação (CST/CSOSN + alíquotas), na identidade das demais telas — em página
/// dedicada, não em pop-up.</summary>
public sealed class TributacaoEditView : UserControl
{
    private readonly CaixaArredondada _txtDescricao = new();
    private readonly ComboArredondado _cboEscopo = new();
    private readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo");
    private readonly CaixaArredondada _txtCst = new(), _txtCsosn = new();
    private readonly ComboArredondado _cboOrigem = new();
    private readonly CaixaArredondada _txtCfop = new();
    private readonly CaixaArredondada _txtIcms = new(), _txtReducao = new(), _txtMva = new(),
        _txtPis = new(), _txtCofins = new(), _txtIpi = new();
    private readonly CaixaArredondada _txtObs = new(multilinha: true);
    /// <summary>
    /// Used both to format and to parse the rate boxes, so the comma is the decimal separator and
    /// "12,5" is read as 12.5.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Zero marks a record not yet saved. Guardar and the permission check both read it, and after
    /// a save it holds the id the repository returned.
    /// </summary>
    private int _id;
    private readonly Panel _pnl = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };

    public event Action? Salvo;
    public event Action? Cancelado;

    /// <summary>id == null → nova tributação.</summary>
    public TributacaoEditView(int? id)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var topo = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("auxiliares", "🧾", "Cadastro de Tributação"));

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = System.Drawing.Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar"); bSalvar.Click += (_, _) => Guardar();
        // Salvar · Excluir · Novo · Listagem (Listagem à direita).
        var bListagem = UiTheme.BotaoSecundario("Listagem"); bListagem.Click += (_, _) => Cancelado?.Invoke();
        var bNovo = UiTheme.BotaoSecundario("Novo"); bNovo.Click += (_, _) => CarregarNovo();
        var bExcluir = UiTheme.BotaoSecundario("Excluir"); bExcluir.Click += (_, _) => ExcluirAtual();
        barra.Controls.Add(UiTheme.BarraDireita(bSalvar, bExcluir, bNovo, bListagem));

        MontarForm();
        // Docking is laid out from the last-added control backwards. Adding the Fill panel first
        // lets the header and button bar take their edges before the panel fills the space left
        // over.
        Controls.Add(_pnl);
        Controls.Add(topo);
        Controls.Add(barra);

        // Both null and non-positive ids open a blank form.
        if (id is > 0)
            Carregar(id.Value);
        else
            CarregarNovo();
    }

    private void MontarForm()
    {
        var host = _pnl;
        // Linha 1
        Campo(host, "Descrição", _txtDescricao, 24, 12, 470, 34);
        _cboEscopo.Items.AddRange(new object[] { "Estadual (ICMS)", "Federal (PIS/COFINS)" });
        Campo(host, "Aparece em", _cboEscopo, 510, 12, 170, 34);
        // y = 30 lines the checkbox up with the boxes that Campo placed 18 pixels below the row's
        // y = 12.
        _chAtivo.Location = new Point(700, 30);
        host.Controls.Add(_chAtivo);

        // Classificação fiscal
        Campo(host, "CST", _txtCst, 24, 74, 200, 34);
        Campo(host, "CSOSN", _txtCsosn, 240, 74, 200, 34);
        _cboOrigem.Items.AddRange(new object[] { "0 - Nacional", "1 - Estrangeira (importação direta)",
            "2 - Estrangeira (mercado interno)", "3 - Nacional (>40% importação)" });
        Campo(host, "Origem", _cboOrigem, 456, 74, 320, 34);
        Campo(host, "CFOP padrão", _txtCfop, 24, 136, 200, 34);

        // Alíquotas
        Secao(host, "Alíquotas (%)", 200);
        Campo(host, "ICMS", _txtIcms, 24, 232, 180, 34);
        Campo(host, "Redução BC", _txtReducao, 220, 232, 180, 34);
        Campo(host, "MVA (ST)", _txtMva, 416, 232, 180, 34);
        Campo(host, "IPI", _txtIpi, 612, 232, 180, 34);
        Campo(host, "PIS", _txtPis, 24, 294, 180, 34);
        Campo(host, "COFINS", _txtCofins, 220, 294, 180, 34);

        Campo(host, "Observações", _txtObs, 24, 356, 768, 74);
    }

    private void CarregarNovo()
    {
        _id = 0;
        // Rates start as "0,00", which Dec reads back as zero.
        _txtDescricao.Text = ""; _txtCst.Text = ""; _txtCsosn.Text = ""; _txtCfop.Text = ""; _txtObs.Text = "";
        foreach (var c in new[] { _txtIcms, _txtReducao, _txtMva, _txtPis, _txtCofins, _txtIpi })
            c.Text = "0,00";
        _chAtivo.Checked = true;
        _cboOrigem.SelectedIndex = 0;
        _cboEscopo.SelectedIndex = 0;
    }

    private void Carregar(int id)
    {
        var t = TributacaoRepositorio.Obter(id);
        // If the id is not found, the form falls back to a blank new record and _id stays zero.
        if (t == null) { CarregarNovo(); return; }
        _id = t.Id;
        _txtDescricao.Text = t.Descricao;
        _chAtivo.Checked = t.Ativo;
        // Any scope other than "Federal" (ignoring case) selects "Estadual", index 0.
        _cboEscopo.SelectedIndex = string.Equals(t.Escopo, "Federal", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _txtCst.Text = t.Cst;
        _txtCsosn.Text = t.Csosn;
        _txtCfop.Text = t.Cfop;
        // Finds the item whose text starts with the stored code. For example, Origem "2" selects
        // "2 - Estrangeira (mercado interno)". If nothing matches, the next line selects index 0.
        var idx = _cboOrigem.Items.Cast<object>().ToList().FindIndex(o => o.ToString()!.StartsWith(t.Origem));
        _cboOrigem.SelectedIndex = idx >= 0 ? idx : 0;
        _txtIcms.Text = t.AliquotaIcms.ToString("N2", PtBr);
        _txtReducao.Text = t.ReducaoBc.ToString("N2", PtBr);
        _txtMva.Text = t.Mva.ToString("N2", PtBr);
        _txtIpi.Text = t.AliquotaIpi.ToString("N2", PtBr);
        _txtPis.Text = t.AliquotaPis.ToString("N2", PtBr);
        _txtCofins.Text = t.AliquotaCofins.ToString("N2", PtBr);
        _txtObs.Text = t.Observacoes;
    }

    private void Guardar()
    {
        // The last argument tells the permission check whether this is an insert (_id zero) or an
        // update.
        if (!PermUi.PodeSalvar(this, "Configurações", _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text)) { MessageBox.Show(this, "Informe a descrição.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtDescricao.Focus(); return; }
        // Keeps only the code before the first space, so "3 - Nacional (>40% importação)" becomes
        // "3". With nothing selected it defaults to "0".
        var origem = (_cboOrigem.SelectedItem?.ToString() ?? "0").Split(' ')[0];
        var t = new Tributacao
        {
            Id = _id,
            Descricao = _txtDescricao.Text.Trim(),
            Ativo = _chAtivo.Checked,
            Escopo = _cboEscopo.SelectedIndex == 1 ? "Federal" : "Estadual",
            Cst = _txtCst.Text.Trim(), Csosn = _txtCsosn.Text.Trim(), Origem = origem,
            Cfop = _txtCfop.Text.Trim(),
            AliquotaIcms = Dec(_txtIcms), ReducaoBc = Dec(_txtReducao), Mva = Dec(_txtMva),
            AliquotaPis = Dec(_txtPis), AliquotaCofins = Dec(_txtCofins), AliquotaIpi = Dec(_txtIpi),
            Observacoes = _txtObs.Text.Trim(),
        };
        // Keeping the returned id means a later Excluir on this screen acts on the record just
        // saved.
        _id = TributacaoRepositorio.Salvar(t);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // A record never saved has nothing to delete, so Excluir behaves like leaving to the
        // listing.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, "Configurações")) return;
        if (MessageBox.Show(this, "Excluir esta tributação?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TributacaoRepositorio.Excluir(_id);
        // A delete raises Salvo, the same event as a save, not Cancelado.
        Salvo?.Invoke();
    }

    /// <summary>
    /// NumberStyles.Any with pt-BR accepts thousands separators and currency symbols, so "1.234,56"
    /// parses as 1234.56. Text that cannot be parsed becomes 0 rather than an error.
    /// </summary>
    private static decimal Dec(CaixaArredondada c) => decimal.TryParse(c.Text, System.Globalization.NumberStyles.Any, PtBr, out var v) ? v : 0m;

    private static void Secao(Panel host, string titulo, int y)
    {
        host.Controls.Add(new Label { Text = titulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold), ForeColor = UiTheme.Primaria, Location = new Point(24, y), BackColor = Color.Transparent });
        // The divider sits 24 pixels below the title and is 768 wide, matching the width of the
        // Observações box.
        host.Controls.Add(new Panel { Location = new Point(24, y + 24), Size = new Size(768, 1), BackColor = UiTheme.Borda });
    }

    /// <summary>Coloca um rótulo acima e o controle abaixo, como nas demais telas.</summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        // The label goes at (x, y) and the control at (x, y + 18) with size w×h. Both are added to
        // host in that order.
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }
}

/*
 * A WinForms editor for one service record, including its tax and service-invoice fields. The
 * constructor builds the controls, lays them out at fixed coordinates through MontarForm, and then
 * fills them either from the repository (Carregar) or with defaults (CarregarNovo). Guardar reads
 * every control back into a Servico and saves it, and ExcluirAtual deletes it; both then raise
 * Salvo. _id is the shared state that separates a new record (0) from an existing one, and it
 * decides how saving, deleting and permission checks behave. Amounts are shown and parsed with the
 * pt-BR culture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Telas.Fiscal;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Servicos;

/// <summary>
/// Cadastro de serviços com campos fiscais NFS-e (LC 116, ISS, CST/CClassTrib).
/// </summary>
public sealed class ServicoEditView : UserControl
{
    /// <summary>
    /// The pt-BR culture is used both to format amounts with N2 (1234.5 → "1.234,50") and to parse
    /// them back in Dec, so the two directions stay consistent.
    /// </summary>
    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// The leading empty entry is the fallback selection whenever a unit is not in this list.
    /// </summary>
    static readonly string[] Unidades = { "", "UN", "HR", "SV", "DIA", "MES", "M2", "M3", "KM", "VB" };

    /// <summary>
    /// Zero means an unsaved record. Guardar replaces it with the id returned by the repository, so
    /// a second save updates the record instead of inserting again.
    /// </summary>
    int _id;
    readonly CaixaArredondada _txtCodigo, _txtNome, _txtDescricao, _txtGrupo, _txtAtividade;
    readonly CaixaArredondada _txtCusto, _txtPrecoVenda, _txtPrecoRevenda;
    readonly CaixaArredondada _txtTribMun, _txtTribFed, _txtLc116, _txtAliqIss, _txtCodTribMun, _txtObs;
    readonly ComboArredondado _cboUnidade;
    readonly ComboArredondado _txtCst, _txtCct;
    readonly CheckBox _chAtivo;
    readonly Panel _pnl;

    public event Action? Salvo;
    public event Action? Cancelado;

    /// <summary>
    /// Ctrl+S triggers the same save as the button, wherever focus is inside the view. Returning
    /// true stops further handling of the key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.S))
        {
            Guardar();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// A null, zero or negative id opens a blank record.
    /// </summary>
    public ServicoEditView(int? servicoId)
    {
        _txtCodigo = new CaixaArredondada();
        _chAtivo = UiTheme.Checkbox("Ativo");
        _txtNome = new CaixaArredondada();
        _txtDescricao = new CaixaArredondada();
        _cboUnidade = new ComboArredondado();
        _txtGrupo = new CaixaArredondada();
        _txtAtividade = new CaixaArredondada();
        _txtCusto = new CaixaArredondada();
        _txtPrecoVenda = new CaixaArredondada();
        _txtPrecoRevenda = new CaixaArredondada();
        _txtCst = new ComboArredondado();
        _txtCct = new ComboArredondado();
        _txtTribMun = new CaixaArredondada();
        _txtTribFed = new CaixaArredondada();
        _txtLc116 = new CaixaArredondada();
        _txtAliqIss = new CaixaArredondada();
        _txtCodTribMun = new CaixaArredondada();
        _txtObs = new CaixaArredondada(multilinha: true);

        _pnl = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo("servicos", "\U0001F6E0️", "Cadastro de Serviço"));

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = System.Drawing.Color.White };
        bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar");
        var bExcluir = UiTheme.BotaoSecundario("Excluir");
        var bNovo = UiTheme.BotaoSecundario("Novo");
        var bList = UiTheme.BotaoSecundario("Listagem");
        bSalvar.Click += (_, _) => Guardar();
        bList.Click += (_, _) => Cancelado?.Invoke();
        bNovo.Click += (_, _) => CarregarNovo();
        bExcluir.Click += (_, _) => ExcluirAtual();
        bar.Controls.Add(UiTheme.BarraDireita(bSalvar, bExcluir, bNovo, bList));

        // The scroll panel is filled before it is added. It is added ahead of the header and the
        // bar because WinForms docks later-added controls first. The edge panels then claim the
        // top and bottom, and the fill panel takes only the space between them.
        MontarForm();
        Controls.Add(_pnl);
        Controls.Add(header);
        Controls.Add(bar);

        if (servicoId is int id && id > 0)
            Carregar(id);
        else
            CarregarNovo();
    }

    /// <summary>
    /// Every position is an absolute pixel value inside the auto-scrolling panel. Moving one field
    /// can therefore overlap its neighbours.
    /// </summary>
    void MontarForm()
    {
        var host = _pnl;
        // The code is display-only. New records show "Novo", and Guardar never sends that text as
        // the code.
        _txtCodigo.Campo.ReadOnly = true;
        _txtCodigo.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
        Campo(host, "Código", _txtCodigo, 24, 12, 200);
        // Places the checkbox on the same row as the code field, at its right edge.
        _chAtivo.Location = new Point(842, 30);
        host.Controls.Add(_chAtivo);
        Campo(host, "Nome", _txtNome, 24, 74, 938);
        Campo(host, "Descrição", _txtDescricao, 24, 136, 938);

        _cboUnidade.Items.AddRange(Unidades.Cast<object>().ToArray());
        Campo(host, "Und. Saída", _cboUnidade, 24, 198, 200);
        Campo(host, "Grupo", _txtGrupo, 240, 198, 340);
        Campo(host, "Atividade", _txtAtividade, 596, 198, 366);

        Campo(host, "Custo (R$)", _txtCusto, 24, 260, 300);
        Campo(host, "Preço de Venda (R$)", _txtPrecoVenda, 340, 260, 300);
        Campo(host, "Preço Revenda (R$)", _txtPrecoRevenda, 656, 260, 306);

        Secao(host, "Tributação (Reforma Tributária)", 330);
        Campo(host, "CST IBS/CBS", _txtCst, 24, 362, 460);
        Campo(host, "CCT IBS/CBS (cClassTrib)", _txtCct, 502, 362, 460);
        // DropDownList restricts both combos to the listed labels. Guardar later reduces the
        // chosen label back to its code with SoCodigo.
        _txtCst.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _txtCst.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.CstIbsCbs).Cast<object>().ToArray());
        _txtCct.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _txtCct.Items.AddRange(ReformaTributariaRef.ParaCombo(ReformaTributariaRef.ClassTribIbsCbs).Cast<object>().ToArray());
        Campo(host, "Tributação Municipal", _txtTribMun, 24, 424, 460);
        Campo(host, "Tributação Federal", _txtTribFed, 502, 424, 460);

        Secao(host, "NFS-e (Nota de Serviço)", 492);
        Campo(host, "Item de serviço — LC 116 (cód. tributação nacional)", _txtLc116, 24, 524, 280);
        var bBuscarLc = UiTheme.BotaoSecundario("Buscar…");
        bBuscarLc.MinimumSize = new Size(0, 0);
        bBuscarLc.Height = 40;
        bBuscarLc.Width = 110;
        bBuscarLc.Location = new Point(312, 542);
        bBuscarLc.Click += (_, _) => BuscarLc116();
        host.Controls.Add(bBuscarLc);
        Campo(host, "Alíquota ISS (%)", _txtAliqIss, 440, 524, 160);
        Campo(host, "Cód. tributação municipal (opcional)", _txtCodTribMun, 620, 524, 320);
        Campo(host, "Observações", _txtObs, 24, 596, 938, 74);

        // This invisible spacer ends at y 710, below the observations box (596 + 18 + 74 = 688).
        // AutoScroll therefore leaves a small bottom margin when scrolled to the end.
        host.Controls.Add(new Panel { Location = new Point(24, 690), Size = new Size(10, 20), BackColor = System.Drawing.Color.Transparent });
    }

    static void Secao(Panel host, string titulo, int y)
    {
        host.Controls.Add(new Label
        {
            Text = titulo, AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
            ForeColor = UiTheme.Primaria,
            Location = new Point(24, y), BackColor = System.Drawing.Color.Transparent,
        });
        host.Controls.Add(new Panel { Location = new Point(24, y + 24), Size = new Size(938, 1), BackColor = UiTheme.Borda });
    }

    /// <summary>
    /// The label sits at (x, y) and the control 18 pixels below it. The default control height is
    /// 40, so one row of fields spans about 58 pixels before the next row's y.
    /// </summary>
    static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Resets every control for a fresh record and keeps the rest of the view in place, so the
    /// "Novo" button can reuse the same view.
    /// </summary>
    void CarregarNovo()
    {
        _id = 0;
        _txtCodigo.Text = "Novo";
        _chAtivo.Checked = true;
        _txtCst.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIbsCbs, "000");
        _txtCct.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.ClassTribIbsCbs, "000001");
        foreach (var c in new[] { _txtNome, _txtDescricao, _txtGrupo, _txtAtividade, _txtTribMun, _txtTribFed, _txtLc116, _txtCodTribMun, _txtObs })
            c.Text = "";
        _txtCusto.Text = "0,00";
        _txtPrecoVenda.Text = "0,00";
        _txtPrecoRevenda.Text = "0,00";
        _txtAliqIss.Text = "0,00";
        // If "UN" is not among the items, the selection falls back to index 0, the empty unit.
        _cboUnidade.SelectedItem = "UN";
        if (_cboUnidade.SelectedIndex < 0) _cboUnidade.SelectedIndex = 0;

        // defaults do fiscal (preenche automaticamente, mas pode editar depois)
        var cg = ConfiguracaoGeralRepositorio.Atual();
        if (!string.IsNullOrWhiteSpace(cg.ServicoLc116Padrao))
            _txtLc116.Text = cg.ServicoLc116Padrao;
        if (cg.ServicoAliquotaIssPadrao > 0m)
            _txtAliqIss.Text = cg.ServicoAliquotaIssPadrao.ToString("N2", PtBr);
        if (!string.IsNullOrWhiteSpace(cg.ServicoCodTribMunPadrao))
            _txtCodTribMun.Text = cg.ServicoCodTribMunPadrao;
        _pnl.AutoScrollPosition = new Point(0, 0);
    }

    /// <summary>
    /// An id that the repository does not return is treated as a new record, not as an error.
    /// </summary>
    void Carregar(int id)
    {
        var s = ServicoRepositorio.Obter(id);
        if (s is null)
        {
            CarregarNovo();
            return;
        }
        _id = s.Id;
        // When the stored code is blank, the numeric id is shown in its place.
        _txtCodigo.Text = string.IsNullOrWhiteSpace(s.Codigo) ? s.Id.ToString() : s.Codigo;
        _chAtivo.Checked = s.Ativo;
        _txtNome.Text = s.Nome;
        _txtDescricao.Text = s.Descricao;
        // A stored unit missing from Unidades selects the empty item. On save that stores "", not
        // "UN".
        _cboUnidade.SelectedItem = s.UnidadeSaida;
        if (_cboUnidade.SelectedIndex < 0) _cboUnidade.SelectedIndex = 0;
        _txtGrupo.Text = s.Grupo;
        _txtAtividade.Text = s.Atividade;
        _txtCusto.Text = s.Custo.ToString("N2", PtBr);
        _txtPrecoVenda.Text = s.PrecoVenda.ToString("N2", PtBr);
        _txtPrecoRevenda.Text = s.PrecoRevenda.ToString("N2", PtBr);
        _txtCst.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.CstIbsCbs, s.CstIbsCbs);
        _txtCct.Combo.Text = ReformaTributariaRef.RotuloDoCodigo(ReformaTributariaRef.ClassTribIbsCbs, s.CctIbsCbs);
        _txtTribMun.Text = s.TributacaoMunicipal;
        _txtTribFed.Text = s.TributacaoFederal;
        _txtLc116.Text = s.CodTribNacional;
        _txtAliqIss.Text = s.AliquotaIss.ToString("N2", PtBr);
        _txtCodTribMun.Text = s.CodTribMunicipal;
        _txtObs.Text = s.Observacoes;
        _pnl.AutoScrollPosition = new Point(0, 0);
    }

    void Guardar()
    {
        // The permission check receives whether this is an insert (_id == 0), so creating and
        // editing can be allowed separately. A refusal simply aborts the save.
        if (!Ui.PermUi.PodeSalvar(this, "Serviços", _id == 0))
            return;
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome do serviço.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtNome.Focus();
            return;
        }
        // Text fields are trimmed. The amounts go through Dec, so text that cannot be parsed is
        // saved as 0.
        var s = new Servico
        {
            Id = _id,
            Codigo = _id == 0 ? "" : _txtCodigo.Text.Trim(),
            Ativo = _chAtivo.Checked,
            Nome = _txtNome.Text.Trim(),
            Descricao = _txtDescricao.Text.Trim(),
            UnidadeSaida = _cboUnidade.SelectedItem?.ToString() ?? "UN",
            Grupo = _txtGrupo.Text.Trim(),
            Atividade = _txtAtividade.Text.Trim(),
            Custo = Dec(_txtCusto),
            PrecoVenda = Dec(_txtPrecoVenda),
            PrecoRevenda = Dec(_txtPrecoRevenda),
            CstIbsCbs = ReformaTributariaRef.SoCodigo(_txtCst.Combo.Text),
            CctIbsCbs = ReformaTributariaRef.SoCodigo(_txtCct.Combo.Text),
            TributacaoMunicipal = _txtTribMun.Text.Trim(),
            TributacaoFederal = _txtTribFed.Text.Trim(),
            CodTribNacional = new string(_txtLc116.Text.Where(char.IsDigit).ToArray()),
            AliquotaIss = Dec(_txtAliqIss),
            CodTribMunicipal = _txtCodTribMun.Text.Trim(),
            Observacoes = _txtObs.Text.Trim(),
        };
        // The Salvo event fires only after the repository call returns, and it carries no data;
        // listeners must reload on their own.
        _id = ServicoRepositorio.Salvar(s);
        Salvo?.Invoke();
    }

    /// <summary>
    /// The dialog is owned by the containing form. Cancelling, or an OK with no selection, leaves
    /// every field unchanged.
    /// </summary>
    void BuscarLc116()
    {
        using var dlg = new ServicoLC116SeletorDialog();
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        var item = dlg.Selecionado;
        if (item is null)
            return;
        _txtLc116.Text = item.Codigo;
        // The item description fills Nome and Atividade only when they are blank, so text the user
        // typed is never overwritten.
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
            _txtNome.Text = item.Descricao;
        if (string.IsNullOrWhiteSpace(_txtAtividade.Text))
            _txtAtividade.Text = item.Descricao;
    }

    /// <summary>
    /// Deleting a record that was never saved just leaves the view through Cancelado. A saved
    /// record needs permission and a Yes answer. After deleting, the view raises Salvo, the same
    /// event as a save, so listeners refresh.
    /// </summary>
    void ExcluirAtual()
    {
        if (_id == 0)
        {
            Cancelado?.Invoke();
            return;
        }
        if (!Ui.PermUi.PodeExcluir(this, "Serviços"))
            return;
        if (MessageBox.Show(this, "Excluir este serviço?", "Horizon Gestão",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        ServicoRepositorio.Excluir(_id);
        Salvo?.Invoke();
    }

    /// <summary>
    /// Any NumberStyles with pt-BR accepts thousands dots, a decimal comma and the culture's
    /// currency symbol: "R$ 1.234,56" gives 1234.56. Empty or invalid text gives 0.
    /// </summary>
    static decimal Dec(CaixaArredondada c) =>
        decimal.TryParse(c.Text, NumberStyles.Any, PtBr, out var v) ? v : 0m;
}

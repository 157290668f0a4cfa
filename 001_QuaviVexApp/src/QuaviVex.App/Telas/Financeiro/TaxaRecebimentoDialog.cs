/*
 * Edits or creates one card-receivable fee rule in a modal form. The constructor lays out labeled
 * fields on a scrolling panel. It fills the modality combo from ModalidadeRotuloFin.Todas and the
 * account combo from ContaBancariaRepositorio with a leading "(não vincular)" item. It then either
 * loads an existing rule or applies the installment rule. Salvar reads the fields back, maps combo
 * indexes to modality codes and account ids, saves through TaxaRecebimentoRepositorio and closes
 * with OK.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using WinForms = System.Windows.Forms;

namespace QuaviVex.App.Telas.Financeiro;

/// <summary>Cadastro de uma regra de taxa para conferência de recebíveis de cartão.</summary>
public sealed class TaxaRecebimentoDialog : WinForms.Form
{
    /// <summary>
    /// Zero means a new rule. Carregar resets it to zero when the id is not found, so Salvar then
    /// creates a record instead of updating one.
    /// </summary>
    private int _id;
    private readonly CaixaArredondada _txtOperadora = new(false);
    private readonly ComboArredondado _cboModalidade = new();
    private readonly CaixaArredondada _txtParcDe = new(false), _txtParcAte = new(false);
    private readonly CaixaArredondada _txtPercentual = new(false), _txtTaxaFixa = new(false), _txtPrazo = new(false);
    private readonly ComboArredondado _cboConta = new();
    private readonly WinForms.CheckBox _chAtivo = UiTheme.Checkbox("Ativa");
    /// <summary>
    /// Kept in the same order as the account combo items from index 1, so combo index i maps to
    /// _contas[i - 1].
    /// </summary>
    private readonly List<ContaBancaria> _contas = new();

    public TaxaRecebimentoDialog(int id)
    {
        _id = id;
        Text = id == 0 ? "Nova Taxa de Recebimento" : "Editar Taxa de Recebimento";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        UiTheme.TornarResponsivo(this, 560, 470, 500, 440);

        var host = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo, Padding = new WinForms.Padding(0, 18, 0, 8) };
        Campo(host, "Operadora (ex.: Cielo, Stone, PIX Itaú)", _txtOperadora, 0, 6, 496);
        _cboModalidade.Combo.DropDownStyle = WinForms.ComboBoxStyle.DropDownList;
        foreach (var (_, rot) in ModalidadeRotuloFin.Todas) _cboModalidade.Items.Add(rot);
        _cboModalidade.SelectedIndex = 0;
        // Wired after the initial SelectedIndex is set, so construction does not fire it; the end
        // of the constructor calls AtualizarParcelas directly instead.
        _cboModalidade.Combo.SelectedIndexChanged += (_, _) => AtualizarParcelas();
        Campo(host, "Modalidade", _cboModalidade, 0, 70, 240);
        Campo(host, "Prazo p/ receber (dias)", _txtPrazo, 256, 70, 240);
        _txtPrazo.Text = "0";
        Campo(host, "Parcelas de", _txtParcDe, 0, 134, 116);
        _txtParcDe.Text = "1";
        Campo(host, "Parcelas até", _txtParcAte, 132, 134, 116);
        _txtParcAte.Text = "1";
        Campo(host, "Taxa (%)", _txtPercentual, 264, 134, 100);
        _txtPercentual.Text = "0,00";
        Campo(host, "Taxa fixa (R$)", _txtTaxaFixa, 380, 134, 116);
        _txtTaxaFixa.Text = "0,00";
        _cboConta.Combo.DropDownStyle = WinForms.ComboBoxStyle.DropDownList;
        _cboConta.Items.Add("(não vincular)");
        _contas.AddRange(ContaBancariaRepositorio.Listar(true));
        foreach (var c in _contas) _cboConta.Items.Add(c.Rotulo);
        _cboConta.SelectedIndex = 0;
        Campo(host, "Conta de crédito (opcional)", _cboConta, 0, 198, 496);
        _chAtivo.Location = new System.Drawing.Point(24, 268);
        _chAtivo.Checked = true;
        host.Controls.Add(_chAtivo);
        Controls.Add(host);

        var botoes = new WinForms.Panel { Dock = WinForms.DockStyle.Bottom, Height = 60, BackColor = System.Drawing.Color.White };
        botoes.Controls.Add(new WinForms.Panel { Dock = WinForms.DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var bSalvar = UiTheme.BotaoPrimario("Salvar");
        var bCancelar = UiTheme.BotaoSecundario("Cancelar");
        bSalvar.Click += (_, _) => Salvar();
        bCancelar.Click += (_, _) => { DialogResult = WinForms.DialogResult.Cancel; Close(); };
        botoes.Controls.Add(UiTheme.BarraDireita(bSalvar, bCancelar));
        Controls.Add(botoes);
        AcceptButton = bSalvar;
        CancelButton = bCancelar;

        if (id != 0) Carregar(id);
        else AtualizarParcelas();
    }

    private void AtualizarParcelas()
    {
        // Only the first modality allows an installment range. Any other modality disables both
        // boxes and forces them to 1 to 1.
        bool catalogo = _cboModalidade.SelectedIndex == 0;
        _txtParcDe.Enabled = _txtParcAte.Enabled = catalogo;
        if (!catalogo) { _txtParcDe.Text = "1"; _txtParcAte.Text = "1"; }
    }

    private void Carregar(int id)
    {
        var t = TaxaRecebimentoRepositorio.Obter(id);
        if (t is null) { _id = 0; return; }
        _txtOperadora.Text = t.Operadora;
        int i = System.Array.FindIndex(ModalidadeRotuloFin.Todas, x => x.Item1 == t.Modalidade);
        _cboModalidade.SelectedIndex = i >= 0 ? i : 0;
        _txtParcDe.Text = t.ParcelasDe.ToString();
        _txtParcAte.Text = t.ParcelasAte.ToString();
        // Shows up to four decimals with a comma and no trailing zeros, e.g. 2.5 becomes "2,5".
        _txtPercentual.Text = t.Percentual.ToString("0.####", PtBr);
        _txtTaxaFixa.Text = t.TaxaFixa.ToString("N2", PtBr);
        _txtPrazo.Text = t.PrazoDias.ToString();
        int ic = _contas.FindIndex(c => c.Id == t.ContaBancariaId);
        // Adds one to skip the "(não vincular)" item. An account id not in the list selects that
        // first item.
        _cboConta.SelectedIndex = ic >= 0 ? ic + 1 : 0;
        _chAtivo.Checked = t.Ativo;
        AtualizarParcelas();
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Text that does not parse becomes 0 without any warning.
    /// </summary>
    private int Int(string s) => int.TryParse(s, out int v) ? v : 0;
    /// <summary>
    /// Parses with pt-BR rules and NumberStyles.Any, so "1.234,56" gives 1234.56; text that does
    /// not parse gives 0.
    /// </summary>
    private decimal Dec(string s) => decimal.TryParse(s, NumberStyles.Any, PtBr, out decimal v) ? v : 0m;

    private void Salvar()
    {
        if (string.IsNullOrWhiteSpace(_txtOperadora.Text))
        {
            WinForms.MessageBox.Show(this, "Informe a operadora.", "Horizon Gestão", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
            return;
        }
        // Keeps 1 ≤ de ≤ ate. For example, "0" and "3" give 1 and 3, while "5" and "2" give 5 and
        // 5.
        int de = System.Math.Max(1, Int(_txtParcDe.Text));
        int ate = System.Math.Max(de, Int(_txtParcAte.Text));
        // Max(0, …) guards a SelectedIndex of -1. A ContaBancariaId of 0 stands for no linked
        // account, chosen when index 0 is selected or the index falls outside _contas.
        var t = new TaxaRecebimento
        {
            Id = _id,
            Operadora = _txtOperadora.Text.Trim(),
            Modalidade = ModalidadeRotuloFin.Todas[System.Math.Max(0, _cboModalidade.SelectedIndex)].Item1,
            ParcelasDe = de,
            ParcelasAte = ate,
            Percentual = Dec(_txtPercentual.Text),
            TaxaFixa = Dec(_txtTaxaFixa.Text),
            PrazoDias = Int(_txtPrazo.Text),
            ContaBancariaId = _cboConta.SelectedIndex > 0 && _cboConta.SelectedIndex - 1 < _contas.Count ? _contas[_cboConta.SelectedIndex - 1].Id : 0,
            Ativo = _chAtivo.Checked
        };
        // If this call throws, the lines below never run, so the dialog stays open without an OK
        // result.
        TaxaRecebimentoRepositorio.Salvar(t);
        DialogResult = WinForms.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Places the label at a 24-pixel left margin and the control 18 pixels below it. Callers space
    /// rows 64 pixels apart (6, 70, 134, 198) so a 40-pixel control fits.
    /// </summary>
    private static void Campo(WinForms.Panel host, string rotulo, WinForms.Control ctrl, int x, int y, int w, int h = 40)
    {
        var l = UiTheme.RotuloCampo(rotulo);
        l.Location = new System.Drawing.Point(x + 24, y);
        ctrl.Location = new System.Drawing.Point(x + 24, y + 18);
        ctrl.Size = new System.Drawing.Size(w, h);
        host.Controls.Add(l);
        host.Controls.Add(ctrl);
    }
}

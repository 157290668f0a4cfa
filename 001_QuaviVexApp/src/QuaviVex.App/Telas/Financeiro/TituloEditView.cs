/*
 * Edits one payable or receivable title in a docked panel. The constructor builds a header, a
 * scrolling field panel and a bottom button bar, then loads either a stored record by id or blank
 * defaults. The fields _id, _valorPago and _status hold the loaded record's state, and
 * AtualizarBotoesBaixa uses them to enable buttons after every load. Saving and deleting go
 * through TituloRepositorio and raise Salvo; paying and reversing reload the record instead, and
 * Listagem raises Cancelado. Dates typed as text are normalized to dd/MM/yyyy, and amounts are
 * read and written with pt-BR culture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Models;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Telas.Financeiro;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>Lançamento de título a pagar/receber direto na rail da janela Financeiro.</summary>
public sealed class TituloEditView : UserControl
{
    /// <summary>
    /// _tipo is copied into Titulo.Tipo on save. _receber is true only for exactly "RECEBER", and
    /// it switches labels, the permission module and the payment direction.
    /// </summary>
    private readonly string _tipo;
    private readonly bool _receber;
    /// <summary>
    /// Zero means an unsaved title; Guardar replaces it with the id returned by
    /// TituloRepositorio.Salvar.
    /// </summary>
    private int _id;
    /// <summary>
    /// Origin, paid amount and status have no input field. They are carried from the loaded record
    /// into the Titulo built on save, so saving keeps them unchanged.
    /// </summary>
    private string _origemTipo = "MANUAL";
    private int _origemId;
    private decimal _valorPago;
    private string _status = "ABERTO";
    /// <summary>
    /// Kept as fields so AtualizarBotoesBaixa can toggle them after each load.
    /// </summary>
    private Button? _btnPagar;
    private Button? _btnEstornar;
    private readonly CaixaArredondada _txtDescricao = new(false), _txtPessoa = new(false), _txtDocumento = new(false),
        _txtEmissao = new(false), _txtVencimento = new(false), _txtValor = new(false);
    private readonly ComboArredondado _cboEspecie = new();
    private readonly CaixaArredondada _txtObs = new(true);
    /// <summary>
    /// Holds every input field and scrolls when the fields do not fit.
    /// </summary>
    private readonly Panel _pnl = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };

    public event Action? Salvo;
    public event Action? Cancelado;

    public TituloEditView(string tipo, int? id)
    {
        _tipo = tipo;
        _receber = tipo == "RECEBER";
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        header.Controls.Add(UiTheme.CabecalhoTitulo(_receber ? "receber" : "financeiro", _receber ? "💰" : "💸",
            QuaviVex.Core.Models.TipoTitulo.Singular(_tipo)));

        var botoesPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        botoesPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnPagar = UiTheme.BotaoPrimario(_receber ? "Receber" : "Pagar", UiTheme.Acento);
        _btnPagar = btnPagar;
        var btnSalvar = UiTheme.BotaoPrimario("Salvar");
        var btnEstornar = UiTheme.BotaoSecundario("Estornar");
        _btnEstornar = btnEstornar;
        var btnListagem = UiTheme.BotaoSecundario("Listagem");
        btnPagar.Click += (_, _) => PagarAtual();
        btnSalvar.Click += (_, _) => Guardar();
        btnEstornar.Click += (_, _) => EstornarAtual();
        btnListagem.Click += (_, _) => Cancelado?.Invoke();
        var menuL = new ContextMenuStrip();
        menuL.Items.Add("Novo (limpar)", null, (_, _) => CarregarNovo());
        var miExcluir = (ToolStripMenuItem)menuL.Items.Add("Excluir", null, (_, _) => ExcluirAtual());
        // Evaluated each time the menu opens, so deletion is offered only for a saved title with
        // nothing paid on it.
        menuL.Opening += (_, _) => miExcluir.Enabled = _id > 0 && _valorPago <= 0;
        var btnOpcoes = UiTheme.BotaoMenu("Opções  ▾", menuL);
        btnPagar.Size = new Size(130, 40); btnSalvar.Size = new Size(120, 40); btnEstornar.Size = new Size(120, 40);
        btnOpcoes.Size = new Size(124, 40); btnListagem.Size = new Size(120, 40);
        botoesPanel.Controls.Add(UiTheme.BarraDireita(btnPagar, btnSalvar, btnEstornar, btnOpcoes, btnListagem));

        MontarForm();
        // The fill panel is added before the header and the bottom bar, so WinForms docking gives
        // it only the space those two leave.
        Controls.Add(_pnl);
        Controls.Add(header);
        Controls.Add(botoesPanel);
        // A null, zero or negative id opens a blank form.
        if (id.HasValue && id.Value > 0) Carregar(id.Value); else CarregarNovo();
    }

    private void MontarForm()
    {
        var p = _pnl;
        Campo(p, "Descrição", _txtDescricao, 24, 12, 640);
        Campo(p, _receber ? "Cliente" : "Fornecedor", _txtPessoa, 24, 74, 460);
        Campo(p, "Documento", _txtDocumento, 500, 74, 300);
        Campo(p, "Emissão", _txtEmissao, 24, 136, 200);
        Campo(p, "Vencimento", _txtVencimento, 240, 136, 200);
        Campo(p, "Valor (R$)", _txtValor, 456, 136, 200);
        // The empty first entry lets index 0 stand for "no species" on new titles and on unknown
        // stored values.
        _cboEspecie.Items.AddRange(["", "Dinheiro", "PIX", "Cartão", "Boleto", "Transferência", "Cheque"]);
        Campo(p, "Espécie", _cboEspecie, 672, 136, 200);
        // Rows sit 62 pixels apart: each label is at the row's y and its control is 18 pixels
        // lower.
        Campo(p, "Observações", _txtObs, 24, 198, 848, 74);
    }

    private void CarregarNovo()
    {
        // Resets the state that has no input field, so a new title is not saved with a previous
        // record's origin or payment.
        _id = 0; _origemTipo = "MANUAL"; _origemId = 0; _valorPago = 0; _status = "ABERTO";
        _txtDescricao.Text = ""; _txtPessoa.Text = ""; _txtDocumento.Text = "";
        _txtEmissao.Text = DateTime.Now.ToString("dd/MM/yyyy");
        // título a receber/pagar nasce no vencimento padrão da tela Configurações
        int dias = System.Math.Max(0, ConfiguracaoGeralRepositorio.Atual().DiasVencimentoPadrao);
        _txtVencimento.Text = DateTime.Now.AddDays(dias).ToString("dd/MM/yyyy");
        // "0,00" is in pt-BR form, so it parses back to zero in Guardar.
        _txtValor.Text = "0,00"; _cboEspecie.SelectedIndex = 0; _txtObs.Text = "";
        AtualizarBotoesBaixa();
    }

    private void Carregar(int id)
    {
        var t = TituloRepositorio.Obter(id);
        // A record that no longer exists falls back to a blank form instead of failing.
        if (t == null) { CarregarNovo(); return; }
        _id = t.Id; _origemTipo = t.OrigemTipo; _origemId = t.OrigemId; _valorPago = t.ValorPago; _status = t.Status;
        _txtDescricao.Text = t.Descricao; _txtPessoa.Text = t.PessoaNome; _txtDocumento.Text = t.Documento;
        _txtEmissao.Text = t.Emissao; _txtVencimento.Text = t.Vencimento;
        // With pt-BR, 1234.5 shows as "1.234,50", and Guardar parses that text back to 1234.5.
        _txtValor.Text = t.Valor.ToString("N2", PtBr);
        _cboEspecie.SelectedItem = t.Especie;
        // When the stored species matches no list entry, this falls back to the blank entry.
        if (_cboEspecie.SelectedIndex < 0) _cboEspecie.SelectedIndex = 0;
        _txtObs.Text = t.Observacoes;
        AtualizarBotoesBaixa();
    }

    private void AtualizarBotoesBaixa()
    {
        // A partly paid title enables both buttons: Pay until the status is PAGO, and Reverse
        // while any amount is paid.
        if (_btnPagar != null) _btnPagar.Enabled = _id > 0 && _status != "PAGO";
        if (_btnEstornar != null) _btnEstornar.Enabled = _id > 0 && _valorPago > 0;
    }

    /// <summary>Mesmo fluxo da lista: pergunta valor/desconto/acréscimo e uma única confirmação com tudo.</summary>
    private void PagarAtual()
    {
        if (_id <= 0) { MessageBox.Show(this, "Salve o título antes de " + (_receber ? "receber." : "pagar."), "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (!PermUi.PodeEditar(this, ModuloPerm())) return;
        // Reloaded from the repository instead of the screen fields, so the balance check uses
        // current data.
        var t = TituloRepositorio.Obter(_id);
        if (t == null) return;
        if (t.Status == "PAGO" || t.Saldo <= 0) { MessageBox.Show(this, "Este título já está quitado.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (var d = new BaixaDialog(_receber, t.Saldo, t.Vencimento, null, false, 0m, 0m))
        {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // The cash prompt receives the net amount, for example 100 - 10 discount + 5 surcharge
            // = 95. A confirmed answer skips the second confirmation below.
            bool? pdv = PagamentoDinheiro.Perguntar(this, !_receber, d.Valor - d.Desconto + d.Acrescimo, d.Especie, "Pagamento de \"" + t.Descricao + "\"", out bool confirmado, 0m);
            if (pdv == null) return;                                                  // Cancelar a pergunta do dinheiro cancela a baixa
            string op = _receber ? "o RECEBIMENTO" : "o PAGAMENTO";
            // The person's name is added on its own line only when one is filled in.
            string resumo = "Confirmar " + op + " de R$ " + d.Valor.ToString("N2", PtBr)
                + (string.IsNullOrWhiteSpace(t.PessoaNome) ? "" : "\n" + t.PessoaNome) + "?";
            if (!confirmado && MessageBox.Show(this, resumo, "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                TituloRepositorio.Baixar(t.Id, d.Valor, d.Desconto, d.Acrescimo, d.Data, d.Especie, d.ContaBancariaId, d.Taxa, d.Operadora, pdv.Value);
            }
            catch (System.InvalidOperationException ex) { MessageBox.Show(this, ex.Message, "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Reloading refreshes the paid amount and status, and then the button states.
            Carregar(_id);
        }
    }

    private void EstornarAtual()
    {
        if (_id <= 0) return;
        // Without edit rights, only receivables can still be reversed, and only with the "Estorna
        // Recebimento" point-of-sale permission.
        if (!Permissoes.Editar(ModuloPerm()))
        {
            if (!_receber || !Permissoes.Pdv("Estorna Recebimento"))
            { MessageBox.Show(this, "Você não tem permissão para estornar a baixa deste título.", "Permissão negada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        var t = TituloRepositorio.Obter(_id);
        if (t == null) return;
        if (t.ValorPago <= 0) { MessageBox.Show(this, "Este título não tem baixa para estornar.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The question is extended with AvisoCaixaFechado's text for this single title.
        if (MessageBox.Show(this, "Estornar a baixa deste título?\n\nO valor volta a ficar em aberto e o lançamento no caixa será removido."
            + CaixaSessaoRepositorio.AvisoCaixaFechado(new[] { _id }, false), "Estornar Baixa",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        TituloRepositorio.EstornarBaixa(_id, false);
        // Reloads so the restored balance and the button states show.
        Carregar(_id);
    }

    private string ModuloPerm() => _receber ? "Contas a Receber" : "Contas a Pagar";

    /// <summary>Converte o que o usuário digitou em data — aceita "ddMMyy", "ddMMyyyy" com só números,
    /// barras, traços ou pontos. Texto que não for data válida fica como está.</summary>
    private static string NormalizarData(string s)
    {
        // Null is treated as empty, and an empty input is saved as an empty date.
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        string[] fmt = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy",
                         "dd-MM-yyyy", "dd-MM-yy", "ddMMyyyy", "ddMMyy", "yyyy-MM-dd" };
        // The exact formats are tried first: six digits match ddMMyy and eight match ddMMyyyy.
        // Anything else gets a general pt-BR parse.
        if (DateTime.TryParseExact(s, fmt, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out DateTime dt)
            || DateTime.TryParse(s, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out dt))
            return dt.ToString("dd/MM/yyyy");
        // Unparseable text is returned trimmed and saved as typed.
        return s;
    }

    private void Guardar()
    {
        // The last argument tells the permission check whether this save creates a title.
        if (!PermUi.PodeSalvar(this, ModuloPerm(), _id == 0)) return;
        if (string.IsNullOrWhiteSpace(_txtDescricao.Text))
        { MessageBox.Show(this, "Informe a descrição.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtDescricao.Focus(); return; }
        // NumberStyles.Any with pt-BR accepts dot thousands separators, a comma decimal and a
        // currency symbol.
        if (!decimal.TryParse(_txtValor.Text, System.Globalization.NumberStyles.Any, PtBr, out var v))
        { MessageBox.Show(this, "Informe um valor válido.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); _txtValor.Focus(); return; }
        var tit = new Titulo
        {
            Id = _id, Tipo = _tipo, Descricao = _txtDescricao.Text.Trim(),
            OrigemTipo = _origemTipo, OrigemId = _origemId, ValorPago = _valorPago, Status = _status,
            PessoaNome = _txtPessoa.Text.Trim(), Documento = _txtDocumento.Text.Trim(),
            // "30062026" / "300626" / "30-06-2026" vira 30/06/2026 e não some o dígito
            Emissao = NormalizarData(_txtEmissao.Text), Vencimento = NormalizarData(_txtVencimento.Text),
            Valor = v,
            Especie = _cboEspecie.SelectedItem?.ToString() ?? "", Observacoes = _txtObs.Text.Trim()
        };
        // Keeping the returned id makes the form refer to the stored record from here on.
        _id = TituloRepositorio.Salvar(tit);
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // An unsaved form has nothing to delete, so it just closes the way Listagem does.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!PermUi.PodeExcluir(this, ModuloPerm())) return;
        if (MessageBox.Show(this, "Excluir este título?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TituloRepositorio.Excluir(_id);
        // Raises the same event as a save, so the host reacts to a deletion the same way.
        Salvo?.Invoke();
    }

    /// <summary>
    /// Shared culture for the amount shown in Carregar, the payment summary and the parse in
    /// Guardar.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Places a caption at (x, y) and the control 18 pixels below it, with a default height of 34.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 34)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y); ctrl.Location = new Point(x, y + 18); ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl); host.Controls.Add(ctrl);
    }
}

/*
 * Collects a sale's delivery data and fills the fields from what the sale already holds. The
 * address comes from the client's registration, one of the client's extra addresses, or an "other"
 * address typed by hand. The dialog also takes the receiver, phone, fee, expected date and
 * courier. Picking an address copies its fields into the text boxes. Confirmar only validates and
 * sets DialogResult, and the caller then applies the choice with AplicarNaVenda. AplicarNaVenda
 * copies the fields, or blanks them all when delivery is unchecked.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Dados de entrega da venda: endereço (do cadastro do cliente, um dos endereços extras ou outro),
/// quem recebe, taxa, previsão e entregador. Não grava nada: <see cref="AplicarNaVenda"/> copia
/// a escolha para a venda, que é salva por quem chamou.
/// </summary>
public sealed class EntregaDialog : CartaoForm
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private readonly CheckBox _chEntregar = UiTheme.Checkbox("Entregar esta venda");
    private readonly ComboBox _cboEndereco = UiTheme.Combo(), _cboEntregador = UiTheme.Combo(), _cboUf = UiTheme.Combo();
    private readonly CaixaArredondada _txtNome = new(), _txtTelefone = new(), _txtCep = new(), _txtLogradouro = new(),
        _txtNumero = new(), _txtComplemento = new(), _txtBairro = new(), _txtMunicipio = new(), _txtDescricao = new(),
        _txtTaxa = new(), _txtPrevisao = new();
    /// <summary>
    /// Aligned with the address combo items. Id 0 is the registration address, &gt;0 is an extra
    /// address, and -1 is "other", with a null End.
    /// </summary>
    private readonly List<(int Id, string Rotulo, ClienteEndereco? End)> _enderecos = new();
    /// <summary>
    /// Combo item 0 is "(definir depois)", so a combo index is always the list index + 1.
    /// </summary>
    private readonly List<Entregador> _entregadores;
    /// <summary>
    /// The status is captured when the dialog opens so that AplicarNaVenda can keep it.
    /// </summary>
    private readonly string _status;

    public EntregaDialog(int clienteId, string clienteNome, Venda entrega) : base("Entrega", 680, 600, 600, 540)
    {
        _status = entrega.StatusEntrega;
        var corpo = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 12, 24, 8), AutoScroll = true };
        _chEntregar.Location = new Point(24, 12);
        corpo.Controls.Add(_chEntregar);

        // Endereços: 0 = cadastro do cliente; >0 = endereços extras; -1 = outro (digitado).
        var cli = clienteId > 0 ? ClienteRepositorio.Obter(clienteId) : null;
        // The registration address is offered only when the client was loaded.
        if (cli != null)
            _enderecos.Add((0, "Endereço do cadastro do cliente", new ClienteEndereco
            { Cep = cli.Cep, Logradouro = cli.Logradouro, Numero = cli.Numero, Complemento = cli.Complemento, Bairro = cli.Bairro, Municipio = cli.Municipio, Uf = cli.Uf }));
        if (clienteId > 0)
            foreach (var e in ClienteRepositorio.Enderecos(clienteId))
                _enderecos.Add((e.Id, string.IsNullOrWhiteSpace(e.Descricao) ? e.Logradouro : e.Descricao, e));
        _enderecos.Add((-1, "Outro endereço (digitar)", null));
        foreach (var e in _enderecos) _cboEndereco.Items.Add(e.Rotulo);
        _cboEndereco.SelectedIndexChanged += (_, _) => PreencherEndereco();

        _cboUf.Items.Add(""); _cboUf.Items.AddRange(Constantes.Ufs);
        _entregadores = EntregadorRepositorio.Listar(true).ToList();
        _cboEntregador.Items.Add("(definir depois)");
        foreach (var e in _entregadores) _cboEntregador.Items.Add(e.Nome);

        Campo(corpo, "Endereço", _cboEndereco, 0, 44, 420);
        Campo(corpo, "Recebedor", _txtNome, 0, 104, 300); Campo(corpo, "Telefone", _txtTelefone, 316, 104, 200);
        Campo(corpo, "CEP", _txtCep, 0, 164, 130); Campo(corpo, "Logradouro", _txtLogradouro, 146, 164, 290); Campo(corpo, "Número", _txtNumero, 452, 164, 90);
        Campo(corpo, "Complemento", _txtComplemento, 0, 224, 230); Campo(corpo, "Bairro", _txtBairro, 246, 224, 296);
        Campo(corpo, "Município", _txtMunicipio, 0, 284, 330); Campo(corpo, "UF", _cboUf, 346, 284, 80);
        Campo(corpo, "Referência / observação", _txtDescricao, 0, 344, 542);
        Campo(corpo, "Taxa de entrega (R$)", _txtTaxa, 0, 404, 170); Campo(corpo, "Previsão (dd/MM/aaaa)", _txtPrevisao, 186, 404, 170);
        Campo(corpo, "Entregador", _cboEntregador, 372, 404, 170);

        // Valores atuais da venda.
        _chEntregar.Checked = entrega.Entrega || entrega.EntregaLogradouro.Length == 0;
        _txtNome.Text = entrega.EntregaNome.Length > 0 ? entrega.EntregaNome : clienteNome;
        // Phone order: the sale's phone, then the client's mobile, then the landline, then empty.
        _txtTelefone.Text = entrega.EntregaTelefone.Length > 0 ? entrega.EntregaTelefone : cli?.Celular is { Length: > 0 } cel ? cel : cli?.Telefone ?? "";
        _txtTaxa.Text = entrega.TaxaEntrega.ToString("N2", PtBr);
        _txtPrevisao.Text = entrega.DataEntregaPrevista;
        _txtDescricao.Text = entrega.EntregaDescricao;
        // A negative stored id is clamped to 0 (the registration address). An id that is not found
        // selects the last item, "other". Setting SelectedIndex fires PreencherEndereco.
        var idx = _enderecos.FindIndex(e => e.Id == Math.Max(0, entrega.EnderecoEntregaId));
        _cboEndereco.SelectedIndex = idx >= 0 ? idx : _enderecos.Count - 1;
        // The stored delivery address is applied after the selection, so what the sale saved
        // overrides the fields the selection filled.
        if (entrega.EntregaLogradouro.Length > 0)
        {
            _txtCep.Text = entrega.EntregaCep; _txtLogradouro.Text = entrega.EntregaLogradouro; _txtNumero.Text = entrega.EntregaNumero;
            _txtComplemento.Text = entrega.EntregaComplemento; _txtBairro.Text = entrega.EntregaBairro;
            _txtMunicipio.Text = entrega.EntregaMunicipio; _cboUf.SelectedItem = entrega.EntregaUf;
        }
        var entId = entrega.EntregadorId > 0 ? entrega.EntregadorId : EntregadorRepositorio.Padrao()?.Id ?? 0;
        // Uses the sale's courier, else the repository default. A courier that is not found gives
        // FindIndex -1 + 1 = 0, "(definir depois)".
        _cboEntregador.SelectedIndex = _entregadores.FindIndex(e => e.Id == entId) + 1;

        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
        var ok = UiTheme.BotaoPrimario("Confirmar", UiTheme.Acento);
        var cancelar = UiTheme.BotaoSecundario("Cancelar");
        ok.Click += (_, _) => Confirmar();
        // On a modal form, setting DialogResult closes it.
        cancelar.Click += (_, _) => DialogResult = DialogResult.Cancel;
        rodape.Controls.Add(UiTheme.BarraDireita(ok, cancelar));
        Controls.Add(corpo); Controls.Add(rodape); Controls.Add(Cabecalho);
        CancelButton = cancelar;
    }

    private static void Campo(Control pai, string rotulo, Control c, int x, int y, int w)
    {
        var l = UiTheme.RotuloCampo(rotulo); l.Location = new Point(24 + x, y);
        // ComboBoxes keep their own height. The other fields are 38 px tall.
        c.SetBounds(24 + x, y + 18, w, c is ComboBox ? c.Height : 38);
        pai.Controls.Add(l); pai.Controls.Add(c);
    }

    private void PreencherEndereco()
    {
        var e = _cboEndereco.SelectedIndex >= 0 ? _enderecos[_cboEndereco.SelectedIndex].End : null;
        // "Other" has no address, so choosing it keeps whatever is already typed.
        if (e is null) return;
        _txtCep.Text = e.Cep; _txtLogradouro.Text = e.Logradouro; _txtNumero.Text = e.Numero; _txtComplemento.Text = e.Complemento;
        _txtBairro.Text = e.Bairro; _txtMunicipio.Text = e.Municipio; _cboUf.SelectedItem = e.Uf;
    }

    private void Confirmar()
    {
        // The street is required only when delivery is checked.
        if (_chEntregar.Checked && string.IsNullOrWhiteSpace(_txtLogradouro.Text))
        { AvisoDialog.Atencao(this, "Entrega", "Informe o endereço de entrega (logradouro)."); return; }
        var prev = _txtPrevisao.Text.Trim();
        if (prev.Length > 0 && !DateTime.TryParseExact(prev, "dd/MM/yyyy", PtBr, DateTimeStyles.None, out _))
        { AvisoDialog.Atencao(this, "Entrega", "Previsão inválida. Use dd/MM/aaaa."); return; }
        // An unreadable fee counts as 0 and is accepted.
        if (Taxa() < 0) { AvisoDialog.Atencao(this, "Entrega", "A taxa de entrega não pode ser negativa."); return; }
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Strips "R$". NumberStyles.Any allows thousands separators and spaces, e.g. "R$ 1.250,00" →
    /// 1250.
    /// </summary>
    private decimal Taxa() => decimal.TryParse(_txtTaxa.Text.Trim().Replace("R$", ""), NumberStyles.Any, PtBr, out var t) ? t : 0;

    /// <summary>Copia a escolha para a venda (sem entrega: limpa os dados de entrega).</summary>
    public void AplicarNaVenda(Venda v)
    {
        v.Entrega = _chEntregar.Checked;
        var sel = _cboEndereco.SelectedIndex >= 0 ? _enderecos[_cboEndereco.SelectedIndex].Id : -1;
        // Only extra addresses (>0) are stored. The registration and "other" choices are saved as
        // 0.
        v.EnderecoEntregaId = v.Entrega && sel > 0 ? sel : 0;
        v.EntregaNome = v.Entrega ? _txtNome.Text.Trim() : "";
        v.EntregaTelefone = v.Entrega ? _txtTelefone.Text.Trim() : "";
        v.EntregaDescricao = v.Entrega ? _txtDescricao.Text.Trim() : "";
        v.EntregaCep = v.Entrega ? _txtCep.Text.Trim() : "";
        v.EntregaLogradouro = v.Entrega ? _txtLogradouro.Text.Trim() : "";
        v.EntregaNumero = v.Entrega ? _txtNumero.Text.Trim() : "";
        v.EntregaComplemento = v.Entrega ? _txtComplemento.Text.Trim() : "";
        v.EntregaBairro = v.Entrega ? _txtBairro.Text.Trim() : "";
        v.EntregaMunicipio = v.Entrega ? _txtMunicipio.Text.Trim() : "";
        v.EntregaUf = v.Entrega ? _cboUf.SelectedItem?.ToString() ?? "" : "";
        v.TaxaEntrega = v.Entrega ? Taxa() : 0;
        v.DataEntregaPrevista = v.Entrega ? _txtPrevisao.Text.Trim() : "";
        // Index 0 is "(definir depois)", so it leaves no courier.
        var ent = _cboEntregador.SelectedIndex > 0 ? _entregadores[_cboEntregador.SelectedIndex - 1] : null;
        v.EntregadorId = v.Entrega ? ent?.Id ?? 0 : 0;
        v.EntregadorNome = v.Entrega ? ent?.Nome ?? "" : "";
        // An existing status is kept, a new delivery gets Pendente, and no delivery leaves the
        // status empty.
        v.StatusEntrega = v.Entrega ? (string.IsNullOrEmpty(_status) ? EntregaStatus.Pendente : _status) : "";
    }
}

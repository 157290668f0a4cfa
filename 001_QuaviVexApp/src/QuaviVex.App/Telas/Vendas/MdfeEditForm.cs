/*
 * Builds and sends an MDF-e transport manifest for already-authorized model 55 NF-e and stores it
 * when the tax authority (SEFAZ) authorizes it. The constructor reads the company, the fiscal
 * environment, the next manifest number and the NF-e that are still free, then builds the layout
 * and fills it in Carregar. The checklist of NF-e and _nfesDisponiveis share the same index order,
 * so AtualizarTotais and Transmitir can map checked rows back to keys and values. Transmitir
 * checks permission and the fields, builds an MdfeEmissao and sends it through MdfeEmissaoService.
 * Only an authorized result is saved through MdfeRepositorio.Inserir, which also closes the form
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Telas.Pdv;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// Forms de emissão do MDF-e (Manifesto de Documentos Fiscais). O condutor e a
/// placa do veículo são obrigatórios.
/// A carga vem de NF-e já autorizadas: o MDF-e referencia as chaves.
/// </summary>
public sealed class MdfeEditForm : Form
{
    /// <summary>
    /// Used both to show money as "1.234,56" and to parse it back in Dec, so the two stay in the
    /// same format.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly Empresa _emit;
    private readonly int _ambiente;
    /// <summary>
    /// Next number for series 1 in the current environment. It is read once when the form opens and
    /// used in the header, the emission and the stored record.
    /// </summary>
    private readonly int _numero;
    /// <summary>
    /// Candidate NF-e in the order they appear in _lstNfes. A checked row index i reads entry i
    /// here, so the list must not be reordered or filtered after Carregar.
    /// </summary>
    private readonly List<(string Chave, int Numero, decimal Valor)> _nfesDisponiveis;

    /// <summary>Id do registro MDF-e emitido com sucesso.</summary>
    public int MdfeIdEmitido { get; private set; }

    private readonly Label _lblNumero = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 12f), ForeColor = Color.White };
    private readonly CaixaArredondada _txtSerie = Cx(60, "1");
    private readonly ComboArredondado _cboUfIni = Cb(90);
    private readonly ComboArredondado _cboUfFim = Cb(90);
    private readonly CaixaArredondada _txtPlaca = Cx(130, "");
    private readonly ComboArredondado _cboUfVeic = Cb(90);
    private readonly CaixaArredondada _txtTara = Cx(100, "0");
    private readonly CaixaArredondada _txtCapKg = Cx(100, "0");
    private readonly ComboArredondado _cboRodado = Cb(200);
    private readonly ComboArredondado _cboCarroceria = Cb(200);
    private readonly CaixaArredondada _txtRntrc = Cx(140, "");
    private readonly CaixaArredondada _txtCondNome = Cx(360, "");
    private readonly CaixaArredondada _txtCondCpf = Cx(160, "");
    private readonly CaixaArredondada _txtMunCarrega = Cx(300, "");
    private readonly CaixaArredondada _txtCodMunCarrega = Cx(120, "");
    private readonly CaixaArredondada _txtMunDescarga = Cx(300, "");
    private readonly CaixaArredondada _txtCodMunDescarga = Cx(120, "");
    private readonly CaixaArredondada _txtProdPred = Cx(360, "MERCADORIAS DIVERSAS");
    private readonly CaixaArredondada _txtNcm = Cx(140, "");
    private readonly CaixaArredondada _txtValorCarga = Cx(140, "0,00");
    private readonly CaixaArredondada _txtPeso = Cx(140, "0,00");
    private readonly ComboArredondado _cboUnidade = Cb(90);
    private readonly CheckedListBox _lstNfes = new() { Font = new Font("Segoe UI", 9.5f), IntegralHeight = false, CheckOnClick = true };
    private readonly Label _lblStatus = new() { AutoSize = false, Dock = DockStyle.Fill, Font = UiTheme.Base, ForeColor = UiTheme.Sub, TextAlign = ContentAlignment.MiddleLeft };

    public MdfeEditForm()
    {
        _emit = EmpresaRepositorio.Atual();
        var cf = ConfiguracaoFiscalRepositorio.Atual();
        _ambiente = cf.Ambiente;
        _numero = MdfeRepositorio.ProximoNumero(1, _ambiente);

        // NF-e autorizadas, de mod. 55, do mesmo ambiente, ainda sem MDF-e.
        var jaVinc = MdfeRepositorio.ChavesVinculadas(_ambiente);
        // Keeps only NF-e that are authorized, have a 44-character key, belong to this environment
        // and have no key already linked to a manifest. The result can be empty, and Carregar then
        // shows a status message.
        _nfesDisponiveis = NotaFiscalRepositorio.Listar("55", null, 500)
            .Where(n => n.Autorizada && n.Chave.Length == 44 && n.Ambiente == _ambiente
                        && !jaVinc.Contains(n.Chave))
            .Select(n => (n.Chave, n.Numero, n.ValorTotal))
            .ToList();

        Text = "Novo MDF-e (Manifesto de Documentos Fiscais)";
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        UiTheme.TornarResponsivo(this, 1020, 800, 820, 620);
        // The Fill body is added before the docked header and footer. WinForms docks the
        // last-added controls first, so the header and footer claim their edges and the body takes
        // the space left over.
        Controls.Add(MontarCorpo());
        Controls.Add(MontarRodape());
        Controls.Add(MontarCabecalho());
        // Runs after the controls exist, because it fills the combos and the checklist built by
        // MontarCorpo.
        Carregar();
    }

    private Panel MontarCabecalho()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Primaria, Padding = new Padding(20, 0, 20, 0) };
        _lblNumero.Text = $"MDF-e nº {_numero}   ·   Manifesto Eletrônico de Documentos Fiscais";
        _lblNumero.Location = new Point(20, 16);
        p.Controls.Add(_lblNumero);
        return p;
    }

    private Panel MontarRodape()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White };
        p.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        var btnEmitir = UiTheme.BotaoPrimario("Transmitir MDF-e", UiTheme.Acento); btnEmitir.Width = 200;
        var btnFechar = UiTheme.BotaoSecundario("Fechar"); btnFechar.Width = 120;
        // Only the Transmitir button can end the form with OK. Fechar always ends it with Cancel.
        btnEmitir.Click += (_, _) => Transmitir();
        btnFechar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        p.Controls.Add(UiTheme.BarraDireita(btnEmitir, btnFechar));

        // The status label sits in a fixed 560-pixel strip at the left of the footer, and the
        // buttons sit at the right.
        var p2 = new Panel { Dock = DockStyle.Left, Width = 560, Padding = new Padding(20, 0, 0, 0) };
        p2.Controls.Add(_lblStatus);
        p.Controls.Add(p2);
        return p;
    }

    private Panel MontarCorpo()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true, Padding = new Padding(20, 12, 20, 12) };
        // Running vertical position. Secao advances it by 34. Each field row takes 62 pixels
        // (label plus a 40-pixel control at y+22), and the code adds 66 after each row.
        int y = 6;

        Secao(p, "Viagem", ref y);
        Campo(p, "Série", _txtSerie, 20, y);
        Campo(p, "UF Início", _cboUfIni, 92, y);
        Campo(p, "UF Fim", _cboUfFim, 194, y);
        y += 66;
        Campo(p, "Município de Carregamento", _txtMunCarrega, 20, y, true);
        Campo(p, "Cód. IBGE", _txtCodMunCarrega, 332, y);
        y += 66;
        Campo(p, "Município de Descarregamento", _txtMunDescarga, 20, y, true);
        Campo(p, "Cód. IBGE", _txtCodMunDescarga, 332, y);
        var btnBuscarMun = UiTheme.BotaoSecundario("Buscar município");
        btnBuscarMun.MinimumSize = new Size(0, 0); ; btnBuscarMun.SetBounds(464, y + 24, 170, 36);
        btnBuscarMun.Click += (_, _) => BuscarMunicipioDescarga();
        p.Controls.Add(btnBuscarMun);
        y += 66;

        Secao(p, "Veículo de tração", ref y);
        Campo(p, "Placa", _txtPlaca, 20, y);
        Campo(p, "UF", _cboUfVeic, 152, y);
        Campo(p, "Tara (kg)", _txtTara, 254, y);
        Campo(p, "Cap. (kg)", _txtCapKg, 366, y);
        Campo(p, "RNTRC", _txtRntrc, 478, y);
        var btnVeic = UiTheme.BotaoSecundario("Selecionar cadastrado");
        btnVeic.MinimumSize = new Size(0, 0); ; btnVeic.SetBounds(632, y + 24, 200, 36);
        btnVeic.Click += (_, _) => SelecionarVeiculo();
        p.Controls.Add(btnVeic);
        y += 66;
        Campo(p, "Tipo de Rodado", _cboRodado, 20, y);
        Campo(p, "Tipo de Carroceria", _cboCarroceria, 232, y);
        y += 66;

        Secao(p, "Condutor", ref y);
        Campo(p, "Nome do Condutor", _txtCondNome, 20, y, true);
        Campo(p, "CPF", _txtCondCpf, 392, y);
        var btnCond = UiTheme.BotaoSecundario("Selecionar cadastrado");
        btnCond.MinimumSize = new Size(0, 0); ; btnCond.SetBounds(568, y + 24, 200, 36);
        btnCond.Click += (_, _) => SelecionarCondutor();
        p.Controls.Add(btnCond);
        y += 66;

        Secao(p, "Carga", ref y);
        Campo(p, "Produto Predominante", _txtProdPred, 20, y, true);
        Campo(p, "NCM", _txtNcm, 392, y);
        y += 66;
        Campo(p, "Valor da Carga (R$)", _txtValorCarga, 20, y);
        Campo(p, "Peso Total", _txtPeso, 172, y);
        Campo(p, "Unidade", _cboUnidade, 324, y);
        y += 66;

        Secao(p, "NF-e a transportar (marque as notas desta viagem)", ref y);
        _lstNfes.SetBounds(20, y, 940, 150); _lstNfes.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        p.Controls.Add(_lstNfes);
        // ItemCheck fires before the checked state changes. BeginInvoke defers the recount until
        // the new state shows in CheckedIndices. Without it, the totals would lag one click
        // behind.
        _lstNfes.ItemCheck += (_, _) => BeginInvoke(new Action(AtualizarTotais));

        return p;
    }

    private void Carregar()
    {
        _cboUfIni.Items.AddRange(Constantes.Ufs);
        _cboUfFim.Items.AddRange(Constantes.Ufs);
        _cboUfVeic.Items.AddRange(Constantes.Ufs);
        // Every UF combo starts at the company's UF. If that value is not in Constantes.Ufs, the
        // selection stays empty, and Transmitir then falls back to _emit.Uf.
        _cboUfIni.SelectedItem = _emit.Uf;
        _cboUfFim.SelectedItem = _emit.Uf;
        _cboUfVeic.SelectedItem = _emit.Uf;
        _cboRodado.Items.AddRange(Veiculo.RodadoOpcoes.Values.ToArray());
        _cboCarroceria.Items.AddRange(Veiculo.CarroceriaOpcoes.Values.ToArray());
        // Index 0 is selected so that Cod in Transmitir has an option to read even if the user
        // never opens these combos.
        _cboRodado.SelectedIndex = 0;
        _cboCarroceria.SelectedIndex = 0;
        _cboUnidade.Items.AddRange(new object[] { "KG", "TON" });
        _cboUnidade.SelectedIndex = 0;
        // Loading point defaults to the company's municipality and IBGE code, and both can be
        // edited.
        _txtMunCarrega.Text = _emit.Municipio;     // a empresa carrega por padrão
        _txtCodMunCarrega.Text = _emit.CodMunicipio;

        foreach (var n in _nfesDisponiveis)
            _lstNfes.Items.Add($"NF-e {n.Numero}   ·   R$ {n.Valor.ToString("N2", PtBr)}   ·   {n.Chave}");
        if (_nfesDisponiveis.Count == 0)
            _lblStatus.Text = "Nenhuma NF-e disponível (" +
                (_ambiente == 1 ? "produção" : "homologação") +
                "): não há NF-e mod. 55 autorizada neste ambiente, ou todas já estão vinculadas a um MDF-e.";
    }

    private void SelecionarVeiculo()
    {
        // The search dialog shows an id, a description and one extra column titled by the last
        // argument. Each search term runs a fresh repository query.
        using var dlg = new PdvBuscaDialog("Selecionar Veículo",
            termo => VeiculoRepositorio.Listar(termo)
                .Select(v => (v.Id, (v.Placa + "  " + v.Descricao).Trim(), v.Uf)).ToList(),
            "UF");
        // Cancelling or returning a non-positive id leaves the fields as they were.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0) return;
        var v = VeiculoRepositorio.Obter(dlg.Id);
        if (v == null) return;
        _txtPlaca.Text = v.Placa;
        _cboUfVeic.SelectedItem = v.Uf;
        _txtTara.Text = v.Tara.ToString();
        _txtCapKg.Text = v.CapacidadeKg.ToString();
        _txtRntrc.Text = v.Rntrc;
        // The stored codes are mapped back to option text. A code missing from the dictionary
        // yields null, so no option is selected.
        _cboRodado.SelectedItem = Veiculo.RodadoOpcoes.GetValueOrDefault(v.TipoRodado);
        _cboCarroceria.SelectedItem = Veiculo.CarroceriaOpcoes.GetValueOrDefault(v.TipoCarroceria);
    }

    private void SelecionarCondutor()
    {
        // The CPF is shown formatted in the list, but the field gets the stored value. Transmitir
        // strips non-digits before validating and sending it.
        using var dlg = new PdvBuscaDialog("Selecionar Condutor",
            termo => MotoristaRepositorio.Listar(termo)
                .Select(m => (m.Id, m.Nome, Formatadores.CpfCnpj(m.Cpf))).ToList(),
            "CPF");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0) return;
        var m = MotoristaRepositorio.Obter(dlg.Id);
        if (m == null) return;
        _txtCondNome.Text = m.Nome;
        _txtCondCpf.Text = m.Cpf;
    }

    private void BuscarMunicipioDescarga()
    {
        // The UF is captured when the dialog opens, so changing UF Fim later does not affect the
        // search that is running.
        string? ufAlvo = _cboUfFim.SelectedItem?.ToString();
        using var dlg = new PdvBuscaDialog("Buscar Município (IBGE)",
            termo => MunicipioIbge.Buscar(termo, ufAlvo, 80)
                .Select(m => (int.Parse(m.Codigo), m.Nome, m.Uf)).ToList(),
            "UF");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0) return;
        _txtCodMunDescarga.Text = dlg.Id.ToString();
        _txtMunDescarga.Text = dlg.Nome;
    }

    /// <summary>
    /// Adds the values of the checked NF-e and overwrites the cargo value field. For example,
    /// checking 1.000,00 and 250,50 gives "1.250,50". Any manual edit of that field is lost on the
    /// next check change.
    /// </summary>
    private void AtualizarTotais()
    {
        decimal total = 0;
        foreach (int i in _lstNfes.CheckedIndices) total += _nfesDisponiveis[i].Valor;
        _txtValorCarga.Text = total.ToString("N2", PtBr);
        int qtd = _lstNfes.CheckedIndices.Count;
        _lblStatus.Text = qtd == 0 ? "" : $"{qtd} NF-e selecionada(s) · R$ {total.ToString("N2", PtBr)}";
        _lblStatus.ForeColor = UiTheme.Sub;
    }

    private void Transmitir()
    {
        if (!Permissoes.Inserir("Faturamento"))
        { MessageBox.Show(this, "Sem permissão para emitir documentos fiscais.", "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // Maps checked rows to keys through the shared index order of the list and
        // _nfesDisponiveis.
        var chaves = _lstNfes.CheckedIndices.Cast<int>().Select(i => _nfesDisponiveis[i].Chave).ToList();
        // Checks run in this order and stop at the first failure, which is shown by Aviso. No
        // request is built until all of them pass.
        if (chaves.Count == 0) { Aviso("Marque ao menos uma NF-e para transportar."); return; }
        if (string.IsNullOrWhiteSpace(_txtPlaca.Text)) { Aviso("Informe a placa do veículo."); return; }
        // The CPF must have exactly 11 digits after punctuation is stripped, so "123.456.789-01"
        // passes.
        if (SoDigitos(_txtCondCpf.Text).Length != 11 || string.IsNullOrWhiteSpace(_txtCondNome.Text))
        { Aviso("Informe o nome e o CPF (11 dígitos) do condutor."); return; }
        if (SoDigitos(_txtNcm.Text).Length != 8) { Aviso("Informe o NCM (8 dígitos) do produto predominante."); return; }
        if (string.IsNullOrWhiteSpace(_txtCodMunDescarga.Text))
        { Aviso("Informe o município de descarregamento (use Buscar município)."); return; }
        // Dec returns 0 for text that does not parse, so an unreadable weight is rejected here
        // just like a zero weight.
        if (Dec(_txtPeso.Text) <= 0) { Aviso("Informe o peso total da carga."); return; }

        // Numero comes from _numero, not from the Série field. Serie falls back to 1 when its text
        // has no digits.
        var e = new MdfeEmissao
        {
            Numero = _numero,
            Serie = Int(_txtSerie.Text, 1),
            TipoEmitente = 2,
            UfIni = _cboUfIni.SelectedItem?.ToString() ?? _emit.Uf,
            UfFim = _cboUfFim.SelectedItem?.ToString() ?? _emit.Uf,
            CodMunCarrega = SoDigitos(_txtCodMunCarrega.Text),
            MunCarrega = _txtMunCarrega.Text.Trim(),
            CodMunDescarga = SoDigitos(_txtCodMunDescarga.Text),
            MunDescarga = _txtMunDescarga.Text.Trim(),
            Veiculo = new Veiculo
            {
                Placa = _txtPlaca.Text.Trim().ToUpperInvariant(),
                Uf = _cboUfVeic.SelectedItem?.ToString() ?? _emit.Uf,
                Tara = Int(_txtTara.Text, 0),
                CapacidadeKg = Int(_txtCapKg.Text, 0),
                TipoRodado = Cod(_cboRodado.SelectedItem?.ToString()),
                TipoCarroceria = Cod(_cboCarroceria.SelectedItem?.ToString())
            },
            Condutor = new Motorista { Nome = _txtCondNome.Text.Trim(), Cpf = SoDigitos(_txtCondCpf.Text) },
            Rntrc = _txtRntrc.Text.Trim(),
            ChavesNfe = chaves,
            ProdutoPredominante = _txtProdPred.Text.Trim(),
            NcmProduto = SoDigitos(_txtNcm.Text),
            TipoCarga = 5,
            ValorCarga = Dec(_txtValorCarga.Text),
            PesoKg = Dec(_txtPeso.Text),
            Unidade = _cboUnidade.SelectedItem?.ToString() ?? "KG"
        };

        try
        {
            Cursor = Cursors.WaitCursor;
            _lblStatus.Text = "Transmitindo à SEFAZ...";
            _lblStatus.ForeColor = UiTheme.Sub;
            // Lets the status text and wait cursor paint before the blocking call to the service.
            Application.DoEvents();

            // Fiscal settings are read again at send time, so settings changed while the form was
            // open are used.
            var cfg = ConfiguracaoFiscalRepositorio.Atual();
            var svc = new MdfeEmissaoService(_emit, cfg.ParaMotor(_emit.Uf, false));
            var resultado = svc.Emitir(e);
            Cursor = Cursors.Default;

            // A rejection keeps the form open with the cStat and reason, so the user can correct
            // the fields and send again.
            if (resultado.Autorizado)
            {
                // The record stores the keys count, both XMLs and the protocol. Amounts are
                // converted from decimal to double for storage.
                MdfeIdEmitido = MdfeRepositorio.Inserir(new MdfeArmazenado
                {
                    Numero = _numero,
                    Serie = e.Serie,
                    Chave = resultado.Chave,
                    DataEmissao = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    UfIni = e.UfIni,
                    UfFim = e.UfFim,
                    Placa = e.Veiculo.Placa,
                    Condutor = e.Condutor.Nome,
                    QtdCte = 0,
                    QtdNfe = chaves.Count,
                    ValorCarga = (double)e.ValorCarga,
                    PesoKg = (double)e.PesoKg,
                    Situacao = "Autorizado",
                    CStat = resultado.CStat,
                    Motivo = resultado.Motivo,
                    Protocolo = resultado.Protocolo,
                    XmlAssinado = resultado.XmlAssinado,
                    XmlAutorizado = resultado.XmlAutorizado,
                    Ambiente = _ambiente
                });
                MessageBox.Show(this,
                    $"MDF-e autorizado!\n\ncStat {resultado.CStat} — {resultado.Motivo}\nProtocolo: {resultado.Protocolo}",
                    "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _lblStatus.Text = $"Rejeitado: cStat {resultado.CStat} — {resultado.Motivo}";
                _lblStatus.ForeColor = UiTheme.Vermelho;
                MessageBox.Show(this, $"A SEFAZ não autorizou o MDF-e.\n\ncStat {resultado.CStat} — {resultado.Motivo}", "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            _lblStatus.Text = "Erro: " + ex.Message;
            _lblStatus.ForeColor = UiTheme.Vermelho;
            MessageBox.Show(this, "Falha ao transmitir o MDF-e:\n\n" + ex.Message, "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Adds a section title and a 1-pixel rule 24 pixels below it, anchored to stretch with the
    /// panel width.
    /// </summary>
    private static void Secao(Panel p, string titulo, ref int y)
    {
        var lbl = new Label { Text = titulo, AutoSize = true, Font = new Font("Segoe UI Semibold", 11f), ForeColor = UiTheme.Primaria, Location = new Point(18, y) };
        p.Controls.Add(lbl);
        p.Controls.Add(new Panel { Location = new Point(20, y + 24), Size = new Size(940, 1), BackColor = UiTheme.Borda, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
        y += 34;
    }

    /// <summary>
    /// Keeps the control's own width and forces its height to 40, placing it 22 pixels below its
    /// label.
    /// </summary>
    private static void Campo(Panel p, string rotulo, Control c, int x, int y, bool largo = false)
    {
        var lbl = new Label { Text = rotulo, AutoSize = true, Font = UiTheme.RotuloCampoFonte, ForeColor = UiTheme.Sub, Location = new Point(x, y) };
        c.SetBounds(x, y + 22, c.Width, 40);
        p.Controls.Add(lbl);
        p.Controls.Add(c);
    }

    private static CaixaArredondada Cx(int w, string txt = "") => new(false) { Width = w, Text = txt };
    private static ComboArredondado Cb(int w) => new() { Width = w };

    /// <summary>
    /// Shows the message both in red on the status line and in a message box.
    /// </summary>
    private void Aviso(string msg)
    {
        _lblStatus.Text = msg;
        _lblStatus.ForeColor = UiTheme.Vermelho;
        MessageBox.Show(this, msg, "MDF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Keeps only digits. Null gives an empty string, so "12.345-6" gives "123456".
    /// </summary>
    private static string SoDigitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// Returns the text before the first space of the selected option. Null or empty text gives "".
    /// </summary>
    private static string Cod(string? opcao) => (opcao ?? "").Split(' ')[0];
    /// <summary>
    /// Parses the digits only, so "1.500" gives 1500 and "12,5" gives 125. Text with no digits, or
    /// too many digits for an int, returns def. An explicit "0" returns 0.
    /// </summary>
    private static int Int(string s, int def) { int.TryParse(SoDigitos(s), out int n); return n == 0 && !int.TryParse(SoDigitos(s), out _) ? def : n; }
    /// <summary>
    /// Uses pt-BR with NumberStyles.Any, so "1.234,56" gives 1234.56. A failed parse returns 0.
    /// </summary>
    private static decimal Dec(string s) { decimal.TryParse(s, System.Globalization.NumberStyles.Any, PtBr, out var d); return d; }
}

/*
 * Edits one client record in a three-tab screen (main data, extra addresses, commercial
 * information), with a Save, Delete, New and Listing footer. The constructor builds every tab and
 * then either loads an existing client with Carregar or clears the form with CarregarNovo. Extra
 * addresses are edited in a separate card and kept in the in-memory list _enderecos, which
 * RefreshEnderecos mirrors into the grid. Guardar reads every control into a Cliente, saves it,
 * then saves the address list under the returned id. The host is told about the result through the
 * Salvo and Cancelado events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Clientes;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// The control tracks no dirty state: every Save rebuilds the whole client from the controls, and
/// Salvo is raised both after saving and after deleting.
/// </summary>
public sealed class ClienteEditView : UserControl
{
    /// <summary>
    /// Id of the client on screen. Zero means a new record; Guardar replaces it with the id
    /// returned by the repository, so a second save updates instead of inserting again.
    /// </summary>
    int _id = 0;
    readonly Label _lblCadastro = new() { AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
    /// <summary>
    /// Holds the document value from the last lookup, or the stored document after a load, so
    /// leaving the field with the same value does not query again.
    /// </summary>
    string _ultimoCnpjConsultado = "";
    /// <summary>
    /// Credit limit as loaded from the database. Guardar writes this value back when the operator
    /// may not change the limit, so whatever is typed in the locked box is ignored.
    /// </summary>
    decimal _limiteOriginal = 0;
    readonly ToolTip _dicaLimite = new();

    /// <summary>
    /// All four radio buttons sit in _pnlPrincipal, so they form one exclusive group: checking one
    /// unchecks the others.
    /// </summary>
    readonly RadioButton _rbF = Radio("Física"), _rbJ = Radio("Jurídica"), _rbE = Radio("Estrangeiro"), _rbI = Radio("Incompleto");
    readonly CheckBox _chAtivo = UiTheme.Checkbox("Ativo"), _chRevenda = UiTheme.Checkbox("Revenda");
    readonly Label _lblDoc = UiTheme.RotuloCampo("CPF"), _lblRg = UiTheme.RotuloCampo("RG - Registro Geral"), _lblNasc = UiTheme.RotuloCampo("Data de Nascimento");
    readonly CaixaArredondada _txtDoc = new(), _txtNome = new(), _txtFantasia = new(), _txtRg = new(), _txtIe = new();
    readonly CaixaArredondada _txtContato = new(), _txtTel = new(), _txtCel = new(), _txtEmail = new();
    readonly CaixaArredondada _txtCep = new(), _txtLogr = new(), _txtNum = new(), _txtBairro = new(), _txtCompl = new(), _txtMunic = new(), _txtCodMun = new(), _txtNasc = new(), _txtObs = new(true);
    readonly ComboArredondado _cboUf = new();
    readonly CaixaArredondada _txtLimite = new(), _txtVendedor = new();
    readonly ComboArredondado _cboTabela = new();
    /// <summary>
    /// Parallel to the _cboTabela items: the combo index selects the table id at the same position,
    /// with index 0 being the store default with id 0.
    /// </summary>
    readonly List<int> _tabelaIds = new();
    readonly CaixaArredondada _txtSite = new();
    readonly DataGridView _grdEnd = new();
    /// <summary>
    /// Extra addresses in display order. The grid rows carry these same objects in their Tag, and
    /// rows are matched back to the list with IndexOf.
    /// </summary>
    readonly List<ClienteEndereco> _enderecos = new();
    int _endEditIndex = -1;             // -1 = adicionando; ≥ 0 = editando o endereço na lista
    bool _rebindEnd;                    // reentrância: não reagir ao limpar a grade no rebind
    // Campos do formulário "Adicionar endereço"
    readonly ComboArredondado _edDesc = new(), _edUf = new();
    readonly CaixaArredondada _edCep = new(), _edLogr = new(), _edNum = new(), _edCompl = new(), _edBairro = new(), _edMunic = new();
    Button _btnSalvarEnd = null!;
    Label _lblFormEnd = null!, _lblVazioEnd = null!;
    PictureBox _picFoto = null!;
    Label _lblFotoHint = null!;
    /// <summary>
    /// Photo as a Base64 string, which is what is stored in Cliente.Foto. An empty value means no
    /// photo.
    /// </summary>
    string _foto = "";
    /// <summary>
    /// Bitmap decoded from _foto. It belongs to this control and is disposed whenever AtualizarFoto
    /// decodes a new one.
    /// </summary>
    Bitmap? _fotoBmp;

    readonly Panel _pnlPrincipal = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Fundo };
    readonly Panel _pnlEnderecos = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24) };
    readonly Panel _pnlOutras = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
    readonly BotaoArredondado _tabPrincipal, _tabEnderecos, _tabOutras;

    /// <summary>
    /// Ctrl+S saves from anywhere inside the control. Returning true marks the key as handled, so
    /// child controls do not receive it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.S)) { Guardar(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public event Action? Salvo;
    public event Action? Cancelado;

    /// <summary>
    /// A null, zero or negative id opens a blank form. Otherwise the client is loaded, and Carregar
    /// itself falls back to a blank form when the id is not found.
    /// </summary>
    public ClienteEditView(int? clienteId)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // ===== Cabeçalho =====
        var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        top.Controls.Add(UiTheme.CabecalhoTitulo("clientes", "👤", "Cadastro de Cliente"));

        // ===== Abas =====
        var tabs = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Fundo, Padding = new Padding(24, 4, 24, 8) };
        _tabPrincipal = TabPill("Principal");
        _tabEnderecos = TabPill("Endereços");
        _tabOutras = TabPill("Outras Informações");
        // The tab buttons are placed left to right with an 8-pixel gap. Their widths are already
        // set by TabPill from the text, so Right is valid at this point.
        _tabPrincipal.Left = 24; _tabEnderecos.Left = _tabPrincipal.Right + 8; _tabOutras.Left = _tabEnderecos.Right + 8;
        _tabPrincipal.Click += (_, _) => MostrarAba(0);
        _tabEnderecos.Click += (_, _) => MostrarAba(1);
        _tabOutras.Click += (_, _) => MostrarAba(2);
        tabs.Controls.AddRange(new Control[] { _tabPrincipal, _tabEnderecos, _tabOutras });

        // ===== Rodapé com ações =====
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        actions.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var save = UiTheme.BotaoPrimario("Salvar");
        var del = UiTheme.BotaoSecundario("Excluir");
        var novo = UiTheme.BotaoSecundario("Novo");
        var list = UiTheme.BotaoSecundario("Listagem");
        save.Click += (_, _) => Guardar();
        del.Click += (_, _) => ExcluirAtual();
        novo.Click += (_, _) => CarregarNovo();
        // Listing only raises Cancelado and does not save. The host decides what to show next.
        list.Click += (_, _) => Cancelado?.Invoke();
        // Ações à direita (Salvar / Excluir / Novo / Listagem) + Cadastrado em à esquerda.
        actions.Controls.Add(UiTheme.BarraDireita(save, del, novo, list));
        _lblCadastro.Location = new Point(24, 24);
        actions.Controls.Add(_lblCadastro);

        // ===== Conteúdo (uma aba por vez) =====
        var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        // All three tab panels are docked Fill inside the same container. MostrarAba shows one of
        // them and brings it to the front.
        content.Controls.Add(_pnlPrincipal);
        content.Controls.Add(_pnlEnderecos);
        content.Controls.Add(_pnlOutras);

        MontarPrincipal();
        MontarEnderecos();
        MontarOutras();

        // The Fill content is added first so it is docked last and takes the space left after the
        // header, tab strip and footer have been docked.
        Controls.Add(content);
        Controls.Add(tabs);
        Controls.Add(top);
        Controls.Add(actions);

        // Reações
        foreach (var rb in new[] { _rbF, _rbJ, _rbE, _rbI }) rb.CheckedChanged += (_, _) => AtualizarRotuloDoc();
        // The CNPJ lookup runs when focus leaves the document box, not on every keystroke.
        _txtDoc.Campo.Leave += (_, _) => TalvezConsultarCnpj();

        if (clienteId.HasValue && clienteId.Value > 0)
            Carregar(clienteId.Value);
        else
            CarregarNovo();

        // Always starts on the main tab, including after a load.
        MostrarAba(0);
    }

    // ================================================================
    // Aba Principal
    // ================================================================
    void MontarPrincipal()
    {
        var host = _pnlPrincipal;
        // Fixed pixel positions. The panel has AutoScroll, so on a small window the content
        // scrolls instead of being resized.
        _rbF.Location = new(200, 18); _rbJ.Location = new(290, 18); _rbE.Location = new(392, 18); _rbI.Location = new(512, 18);
        host.Controls.AddRange(new Control[] { _rbF, _rbJ, _rbE, _rbI });
        _chAtivo.Location = new(842, 16); _chRevenda.Location = new(842, 44);
        host.Controls.Add(_chAtivo); host.Controls.Add(_chRevenda);

        // Foto do cliente (caixa de foto no cantinho esquerdo).
        var fotoHost = new PainelArredondado { Location = new(24, 54), Size = new(158, 172), Raio = 12, BackColor = Color.White, CorBorda = UiTheme.Borda, Cursor = Cursors.Hand };
        fotoHost.Controls.Add(new Label { Text = "Foto", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new(12, 10), BackColor = Color.Transparent });
        _picFoto = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new(150, 104), Location = new(4, 32), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        _lblFotoHint = new Label { AutoSize = false, Size = new(158, 22), Location = new(0, 144), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Primaria, Font = new System.Drawing.Font("Segoe UI", 8f), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        // The frame, the picture and the hint label all open the file picker, so a click anywhere
        // in the photo box works.
        fotoHost.Click += AoClicarFoto; _picFoto.Click += AoClicarFoto; _lblFotoHint.Click += AoClicarFoto;
        var menuFoto = new ContextMenuStrip();
        menuFoto.Items.Add("Trocar foto…", null, (_, _) => EscolherFoto());
        // Removing the photo only clears the in-memory value. The database changes only when the
        // client is saved.
        menuFoto.Items.Add("Remover foto", null, (_, _) => { _foto = ""; AtualizarFoto(); });
        _picFoto.ContextMenuStrip = menuFoto; fotoHost.ContextMenuStrip = menuFoto;
        fotoHost.Controls.Add(_picFoto); fotoHost.Controls.Add(_lblFotoHint);
        host.Controls.Add(fotoHost);
        AtualizarFoto();

        // The document field is placed by hand instead of with Campo because its label _lblDoc is
        // a field whose text AtualizarRotuloDoc changes.
        _lblDoc.Location = new(200, 54); _txtDoc.SetBounds(200, 72, 240, 40);
        host.Controls.Add(_lblDoc);
        host.Controls.Add(_txtDoc);

        Campo(host, "Nome Completo / Razão Social", _txtNome, 200, 114, 762, 40);
        Campo(host, "Fantasia", _txtFantasia, 200, 172, 762, 40);
        // RG is also placed by hand because AtualizarRotuloDoc hides both the label and the box
        // for legal entities.
        _lblRg.Location = new(24, 250); _txtRg.SetBounds(24, 268, 220, 40);
        host.Controls.Add(_lblRg); host.Controls.Add(_txtRg);
        Campo(host, "IE - Inscrição Estadual", _txtIe, 260, 250, 260, 40);
        Campo(host, "Contato", _txtContato, 536, 250, 426, 40);

        Campo(host, "Telefone", _txtTel, 24, 312, 200, 40);
        Campo(host, "Celular", _txtCel, 240, 312, 200, 40);
        Campo(host, "E-mail", _txtEmail, 456, 312, 506, 40);

        Campo(host, "CEP", _txtCep, 24, 374, 140, 40);
        Campo(host, "Logradouro", _txtLogr, 180, 374, 430, 40);
        Campo(host, "Número", _txtNum, 626, 374, 110, 40);
        Campo(host, "Bairro", _txtBairro, 752, 374, 210, 40);

        Campo(host, "Complemento", _txtCompl, 24, 436, 270, 40);
        // The blank first item stands for "no UF". Guardar then stores an empty string, because
        // SelectedItem is "".
        _cboUf.Items.Add(""); _cboUf.Items.AddRange(Constantes.Ufs);
        Campo(host, "UF", _cboUf, 310, 436, 64, 40);
        Campo(host, "Município", _txtMunic, 388, 436, 250, 40);
        Campo(host, "Cód. Município (IBGE)", _txtCodMun, 650, 436, 150, 40);
        // The IBGE code box is read-only. It is filled by the city search or by the CNPJ lookup,
        // and Guardar keeps only its digits.
        _txtCodMun.Campo.ReadOnly = true;
        var btnCidade = UiTheme.BotaoSecundario("Buscar cidade");
        btnCidade.Image = null; btnCidade.MinimumSize = new System.Drawing.Size(0, 0);
        // The button sits at y 454, level with the boxes of this row. Campo puts a box 18 pixels
        // below its label, which is at 436.
        btnCidade.SetBounds(812, 454, 150, 40);
        btnCidade.Click += (_, _) => BuscarMunicipio();
        host.Controls.Add(btnCidade);

        _lblNasc.Location = new(24, 498); _txtNasc.SetBounds(24, 516, 180, 40);
        host.Controls.Add(_lblNasc); host.Controls.Add(_txtNasc);
        Campo(host, "Observações", _txtObs, 24, 560, 938, 74);
    }

    // ================================================================
    // Aba Endereços
    // ================================================================
    void MontarEnderecos()
    {
        // The panel is created with the same color. Setting it again here is harmless.
        _pnlEnderecos.BackColor = UiTheme.Fundo;

        // Cabeçalho da aba: título + descrição + ação Remover (fixa à direita).
        var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo };
        var titulo = new Label { Text = "Endereços adicionais", AutoSize = true, ForeColor = UiTheme.Texto, Font = new System.Drawing.Font("Segoe UI Semibold", 12.5f, FontStyle.Bold), Location = new(2, 2) };
        var desc = new Label { Text = "Cadastre endereços de entrega, cobrança ou obra. O endereço principal fica na aba Principal.", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new(2, 32) };
        var btnRemover = UiTheme.BotaoSecundario("Remover selecionado");
        btnRemover.SetBounds(0, 10, 200, 38);
        btnRemover.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnRemover.Click += (_, _) => RemoverEnderecoSel();
        // Keeps Remover right-aligned when the header is resized, because it is positioned by hand
        // from the header width.
        header.Resize += (_, _) => btnRemover.Location = new(header.Width - btnRemover.Width, 10);
        header.Controls.Add(titulo); header.Controls.Add(desc); header.Controls.Add(btnRemover);

        // Formulário "Adicionar endereço" — card branco com borda e raio.
        var card = new PainelArredondado { Dock = DockStyle.Bottom, Height = 300, BackColor = Color.White, CorBorda = UiTheme.Borda, Raio = 12 };
        _lblFormEnd = new Label { Text = "Adicionar endereço", AutoSize = true, ForeColor = UiTheme.Texto, Font = UiTheme.Negrito, Location = new(18, 14) };
        card.Controls.Add(_lblFormEnd);
        // DropDown lets the user type a description that is not in the suggestion list.
        _edDesc.Combo.DropDownStyle = ComboBoxStyle.DropDown;
        _edDesc.Combo.Items.AddRange(new object[] { "Entrega", "Cobrança", "Obra", "Filial", "Correspondência" });
        _edUf.Items.Add(""); _edUf.Items.AddRange(Constantes.Ufs);

        Campo(card, "Descrição / tipo", _edDesc, 18, 48, 230, 40);
        Campo(card, "CEP", _edCep, 262, 48, 140, 40);
        Campo(card, "Número", _edNum, 416, 48, 110, 40);
        Campo(card, "UF", _edUf, 540, 48, 80, 40);
        Campo(card, "Logradouro", _edLogr, 18, 108, 500, 40);
        Campo(card, "Bairro", _edBairro, 532, 108, 280, 40);
        Campo(card, "Município", _edMunic, 18, 168, 360, 40);
        Campo(card, "Complemento", _edCompl, 390, 168, 422, 40);

        var btnLimpar = UiTheme.BotaoSecundario("Limpar");
        btnLimpar.Size = new(120, 40);
        btnLimpar.Click += (_, _) => LimparFormEnd();
        _btnSalvarEnd = UiTheme.BotaoPrimario("Adicionar endereço", UiTheme.Acento);
        _btnSalvarEnd.Size = new(200, 40);
        _btnSalvarEnd.Click += (_, _) => SalvarEnderecoForm();
        card.Controls.Add(btnLimpar); card.Controls.Add(_btnSalvarEnd);
        // Ancora os botões de ação à direita do card (reposiciona ao redimensionar).
        card.Resize += (_, _) =>
        {
            // Example: on a 900×300 card, Save goes to x = 900−18−200 = 682 and y = 300−16−40 =
            // 244, and Clear goes to x = 682−12−120 = 550 on the same row.
            _btnSalvarEnd.Location = new(card.Width - 18 - _btnSalvarEnd.Width, card.Height - 16 - _btnSalvarEnd.Height);
            btnLimpar.Location = new(_btnSalvarEnd.Left - 12 - btnLimpar.Width, _btnSalvarEnd.Top);
        };

        // Grade no preenchimento: colunas na largura total.
        _grdEnd.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grdEnd);
        _grdEnd.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grdEnd.AllowUserToAddRows = false; _grdEnd.ReadOnly = true; _grdEnd.MultiSelect = false;
        _grdEnd.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grdEnd.Columns.Add(Col("Descricao", "Descrição", 18));
        _grdEnd.Columns.Add(Col("Endereco", "Endereço", 34));
        _grdEnd.Columns.Add(Col("Bairro", "Bairro", 18));
        _grdEnd.Columns.Add(Col("Cidade", "Cidade / UF", 20));
        _grdEnd.Columns.Add(Col("Cep", "CEP", 12));
        // Clicking a row loads it into the card for editing. Events raised while the grid is being
        // rebuilt, or for the header row (index −1), are ignored.
        _grdEnd.CellClick += (_, ev) => { if (!_rebindEnd && ev.RowIndex >= 0 && ev.RowIndex < _enderecos.Count) CarregarEndNoForm(ev.RowIndex); };
        _grdEnd.CellDoubleClick += (_, ev) => { if (!_rebindEnd && ev.RowIndex >= 0 && ev.RowIndex < _enderecos.Count) CarregarEndNoForm(ev.RowIndex); };

        _lblVazioEnd = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Sub, Font = UiTheme.Base, Text = "Nenhum endereço adicional cadastrado.\r\nPreencha os campos abaixo e clique em “Adicionar endereço”." };

        // Ordem (de baixo pra cima): card no fundo, cabeçalho no topo, grade (mostra o que sobra).
        _pnlEnderecos.Controls.Add(_grdEnd);
        _pnlEnderecos.Controls.Add(_lblVazioEnd);
        _pnlEnderecos.Controls.Add(card);
        _pnlEnderecos.Controls.Add(header);
        // Sets the card to "add" mode with a blank form before any address is loaded.
        LimparFormEnd();
    }

    /// <summary>
    /// Rebuilds every grid row from _enderecos. Call it after any change to the list, otherwise the
    /// grid and the list drift apart.
    /// </summary>
    void RefreshEnderecos()
    {
        _rebindEnd = true;
        _grdEnd.Rows.Clear();
        foreach (var e in _enderecos)
        {
            // Example: Logradouro "Rua A", Numero "10" and an empty Complemento give "Rua A, 10".
            // With Complemento "Fundos" it becomes "Rua A, 10 — Fundos".
            var endereco = e.Logradouro + (string.IsNullOrWhiteSpace(e.Numero) ? "" : ", " + e.Numero)
                + (string.IsNullOrWhiteSpace(e.Complemento) ? "" : " — " + e.Complemento);
            // Municipio "Centro" with Uf "SP" shows "Centro/SP". With no UF only the city is
            // shown.
            var cidade = e.Municipio + (string.IsNullOrWhiteSpace(e.Uf) ? "" : "/" + e.Uf);
            // Rows.Add returns the new row index, which is used to store the address object in
            // that row's Tag. A blank description is shown as a dash.
            _grdEnd.Rows[_grdEnd.Rows.Add(string.IsNullOrWhiteSpace(e.Descricao) ? "—" : e.Descricao, endereco, e.Bairro, cidade, e.Cep)].Tag = e;
        }
        _rebindEnd = false;
        var vazio = _enderecos.Count == 0;
        _grdEnd.Visible = !vazio;
        // With no addresses the grid is hidden and the hint label is shown in its place.
        _lblVazioEnd.Visible = vazio;
    }

    /// <summary>
    /// Looks up the list position of the row's object and stores it in _endEditIndex, which
    /// switches the card to edit mode so the next save replaces that entry.
    /// </summary>
    void CarregarEndNoForm(int i)
    {
        var e = (ClienteEndereco)_grdEnd.Rows[i].Tag;
        _endEditIndex = _enderecos.IndexOf(e);
        _edDesc.Combo.Text = e.Descricao;
        _edCep.Text = e.Cep; _edLogr.Text = e.Logradouro; _edNum.Text = e.Numero;
        _edCompl.Text = e.Complemento; _edBairro.Text = e.Bairro; _edMunic.Text = e.Municipio;
        // If e.Uf is not one of the combo items, the selection is not moved to it.
        _edUf.SelectedItem = e.Uf;
        _lblFormEnd.Text = "Editar endereço";
        _btnSalvarEnd.Text = "Salvar alteração";
    }

    /// <summary>
    /// Returns the card to add mode. Setting _endEditIndex to −1 is what makes the next save append
    /// instead of replace.
    /// </summary>
    void LimparFormEnd()
    {
        _endEditIndex = -1;
        _edDesc.Combo.Text = "";
        _edCep.Text = ""; _edLogr.Text = ""; _edNum.Text = ""; _edCompl.Text = ""; _edBairro.Text = ""; _edMunic.Text = "";
        if (_edUf.Items.Count > 0) _edUf.SelectedIndex = 0;
        _lblFormEnd.Text = "Adicionar endereço";
        _btnSalvarEnd.Text = "Adicionar endereço";
        if (_grdEnd.Rows.Count > 0) _grdEnd.ClearSelection();
    }

    /// <summary>
    /// An address counts as filled when either the street or the description has text. Other fields
    /// alone are not enough.
    /// </summary>
    bool FormEndPreenchido() => _edLogr.Text.Trim().Length > 0 || _edDesc.Combo.Text.Trim().Length > 0;

    /// <summary>
    /// Always builds a new object from the card, instead of changing the existing one, and either
    /// replaces the entry being edited or appends it. The range check on _endEditIndex also sends a
    /// stale index to append.
    /// </summary>
    void SalvarEnderecoForm()
    {
        if (!FormEndPreenchido())
        { MessageBox.Show(this, "Informe ao menos a descrição ou o logradouro do endereço.", "Endereços", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var e = new ClienteEndereco
        {
            Descricao = _edDesc.Combo.Text.Trim(),
            Cep = _edCep.Text.Trim(), Logradouro = _edLogr.Text.Trim(), Numero = _edNum.Text.Trim(),
            Complemento = _edCompl.Text.Trim(), Bairro = _edBairro.Text.Trim(),
            Municipio = _edMunic.Text.Trim(), Uf = _edUf.SelectedItem?.ToString() ?? "",
        };
        if (_endEditIndex >= 0 && _endEditIndex < _enderecos.Count) _enderecos[_endEditIndex] = e;
        else _enderecos.Add(e);
        // The grid is refreshed before the form is cleared, so the row selection is cleared on the
        // new rows.
        RefreshEnderecos();
        LimparFormEnd();
    }

    void RemoverEnderecoSel()
    {
        // Uses the current row's Tag, not the row index, to find the address. When no row is
        // current the index is −1 and the user is told to select one.
        var i = _grdEnd.CurrentRow?.Tag is ClienteEndereco sel ? _enderecos.IndexOf(sel) : -1;
        if (i < 0 || i >= _enderecos.Count)
        { MessageBox.Show(this, "Selecione um endereço na lista para remover.", "Endereços", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The removal lives only in memory until the client is saved. Clearing the form also
        // leaves edit mode if the removed row was being edited.
        _enderecos.RemoveAt(i); RefreshEnderecos(); LimparFormEnd();
    }

    /// <summary>
    /// FillWeight values are relative: the five columns add up to 102, so the address column gets
    /// about a third of the width.
    /// </summary>
    static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill) =>
        new() { Name = nome, HeaderText = titulo, FillWeight = fill };

    // ================================================================
    // Aba Outras Informações
    // ================================================================
    void MontarOutras()
    {
        _pnlOutras.Padding = new Padding(24);
        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo };
        var t = new Label { Text = "Informações comerciais", AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, Location = new(0, 0) };
        host.Controls.Add(t);
        // Campo uses its default height of 40 here, so the box sits at y 54, level with the vendor
        // buttons.
        Campo(host, "Limite de Crédito (R$)", _txtLimite, 0, 36, 220);
        Campo(host, "Vendedor", _txtVendedor, 244, 36, 320);
        // The vendor box can only be set through the selector or cleared with Limpar. It stores
        // the vendor name, not an id.
        _txtVendedor.Campo.ReadOnly = true; _txtVendedor.Campo.Cursor = Cursors.Hand;
        _txtVendedor.Campo.Click += (_, _) => SelecionarVendedor();
        var btnVend = UiTheme.BotaoSecundario("Selecionar"); btnVend.MinimumSize = new(0, 0); btnVend.SetBounds(576, 54, 120, 34);
        btnVend.Click += (_, _) => SelecionarVendedor();
        var btnLimparVend = UiTheme.BotaoSecundario("Limpar"); btnLimparVend.MinimumSize = new(0, 0); btnLimparVend.Height = 34; btnLimparVend.Width = 112;
        btnLimparVend.Location = new(btnVend.Right + 12, 54);
        btnLimparVend.Click += (_, _) => _txtVendedor.Text = "";
        host.Controls.Add(btnVend); host.Controls.Add(btnLimparVend);

        Campo(host, "Site", _txtSite, 0, 100, 564);
        Campo(host, "Tabela de Preço", _cboTabela, 580, 100, 236);
        // Index 0 is the store default and maps to id 0. Every listed table is then added to the
        // combo and its id to _tabelaIds at the same position, keeping the two lists aligned.
        _cboTabela.Items.Add("(Padrão da loja)"); _tabelaIds.Add(0);
        foreach (var tp in TabelaPrecoRepositorio.Listar(true)) { _cboTabela.Items.Add(tp.Nome); _tabelaIds.Add(tp.Id); }
        _cboTabela.SelectedIndex = 0;
        _pnlOutras.Controls.Add(host);
    }

    void SelecionarVendedor()
    {
        // Uses the parent form as the dialog owner, or this control when it is not yet on a form.
        // A null result (nothing chosen) leaves the current vendor.
        var v = Seletores.EscolherVendedor(FindForm() ?? (IWin32Window)this);
        if (v is not null) _txtVendedor.Text = v.Nome;
    }

    // ================================================================
    // Helpers de UI
    // ================================================================
    static RadioButton Radio(string texto) => new() { Text = texto, AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Texto, Cursor = Cursors.Hand, BackColor = Color.Transparent };

    /// <summary>
    /// Places the label at (x, y) and the control 18 pixels below it. Example: CEP at (24, 374)
    /// puts the box at (24, 392), 140×40. The control is returned so calls can be chained.
    /// </summary>
    static Control Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var l = UiTheme.RotuloCampo(rotulo);
        l.Location = new(x, y);
        ctrl.Location = new(x, y + 18);
        ctrl.Size = new(w, h);
        host.Controls.Add(l);
        host.Controls.Add(ctrl);
        return ctrl;
    }

    BotaoArredondado TabPill(string texto)
    {
        var b = new BotaoArredondado
        {
            Text = texto, Raio = 18, Height = 34, AutoSize = false, Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f),
            Cursor = Cursors.Hand, BackColor = Color.White, ForeColor = UiTheme.Sub, CorBorda = UiTheme.Borda, Top = 6,
            Padding = new Padding(16, 0, 16, 0),
        };
        // The width is the measured text plus 34 pixels, which covers the 16-pixel padding on each
        // side with a little margin.
        b.Width = TextRenderer.MeasureText(texto, b.Font).Width + 34;
        return b;
    }

    /// <summary>
    /// idx 0 is Principal, 1 is Endereços, and any other value shows Outras Informações.
    /// </summary>
    void MostrarAba(int idx)
    {
        _pnlPrincipal.Visible = idx == 0;
        _pnlEnderecos.Visible = idx == 1;
        _pnlOutras.Visible = idx == 2;
        EstiloTab(_tabPrincipal, idx == 0);
        EstiloTab(_tabEnderecos, idx == 1);
        EstiloTab(_tabOutras, idx == 2);
        if (idx == 0) _pnlPrincipal.BringToFront();
        else if (idx == 1) _pnlEnderecos.BringToFront();
        else _pnlOutras.BringToFront();
    }

    static void EstiloTab(BotaoArredondado b, bool ativo)
    {
        b.BackColor = ativo ? UiTheme.Primaria : Color.White;
        b.ForeColor = ativo ? Color.White : UiTheme.Sub;
        b.CorBorda = ativo ? UiTheme.Primaria : UiTheme.Borda;
        // Invalidate forces a repaint, since the border color is custom-drawn by the rounded
        // button.
        b.Invalidate();
    }

    void AtualizarRotuloDoc()
    {
        var pj = _rbJ.Checked;
        // CPF is shown for both individuals and incomplete records. Only Jurídica shows CNPJ, and
        // Estrangeiro shows a generic label.
        _lblDoc.Text = pj ? "CNPJ" : _rbE.Checked ? "Documento" : "CPF";
        // Para PJ, o RG some e a data passa a ser a de fundação
        _lblRg.Visible = _txtRg.Visible = !pj;
        _lblNasc.Text = pj ? "Data de Fundação" : "Data de Nascimento";
    }

    void BuscarMunicipio()
    {
        // The search callback filters by the UF selected on the main tab, so choosing the UF first
        // narrows the results. Each result becomes an (id, name, UF) tuple with the IBGE code
        // parsed as the id.
        using var dlg = new Telas.Pdv.PdvBuscaDialog("Buscar Município (IBGE)",
            termo => Core.Fiscal.MunicipioIbge.Buscar(termo, _cboUf.SelectedItem?.ToString(), 80).Select(m => (int.Parse(m.Codigo), m.Nome, m.Uf)).ToList(),
            "UF", null, "+ Cadastrar", "");
        // Only a confirmed choice with a positive id updates the code and the city name. The UF
        // combo is left as it is.
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK && dlg.Id > 0)
        {
            _txtCodMun.Text = dlg.Id.ToString();
            _txtMunic.Text = dlg.Nome;
        }
    }

    // Consulta as informações do CNPJ e preenche os campos da ficha
    async void TalvezConsultarCnpj()
    {
        var cnpj = Formatadores.LimparDocumento(_txtDoc.Text);
        // Runs only when the cleaned document has exactly 14 characters and differs from the last
        // one queried. An 11-character CPF never triggers a lookup.
        if (cnpj.Length != 14 || cnpj == _ultimoCnpjConsultado) return;
        // The value is recorded before the request, so a failed lookup is not retried for the same
        // number until the document changes.
        _ultimoCnpjConsultado = cnpj;
        // A 14-character document switches the person type to Jurídica, which also relabels the
        // fields through CheckedChanged.
        _rbJ.Checked = true;
        try
        {
            Cursor = Cursors.WaitCursor;
            var d = await ConsultaCnpj.BuscarAsync(cnpj);
            // Name and address fields are overwritten with the lookup result. Fantasia and UF are
            // changed only when the result has them.
            _txtNome.Text = d.RazaoSocial;
            if (!string.IsNullOrWhiteSpace(d.NomeFantasia)) _txtFantasia.Text = d.NomeFantasia;
            _txtCep.Text = d.Cep; _txtLogr.Text = d.Logradouro; _txtNum.Text = d.Numero; _txtCompl.Text = d.Complemento;
            _txtBairro.Text = d.Bairro; _txtMunic.Text = d.Municipio;
            if (!string.IsNullOrWhiteSpace(d.Uf)) _cboUf.SelectedItem = d.Uf;
            var ibge = Core.Fiscal.MunicipioIbge.CodigoPorNome(d.Municipio, d.Uf);
            if (!string.IsNullOrWhiteSpace(ibge)) _txtCodMun.Text = ibge;
            // Phone and e-mail are filled only when empty, so numbers the user already typed are
            // kept.
            if (string.IsNullOrWhiteSpace(_txtTel.Text)) _txtTel.Text = d.Telefone;
            if (string.IsNullOrWhiteSpace(_txtEmail.Text)) _txtEmail.Text = d.Email;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Consulta de CNPJ", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        finally { Cursor = Cursors.Default; }
    }

    // "Cadastrado em 26/05/2024 01:24" a partir do timestamp gravado (ISO ou data completa).
    internal static string FormatarCadastro(string criadoEm)
    {
        if (string.IsNullOrWhiteSpace(criadoEm)) return "";
        // Tries the invariant culture first and then the current culture. If both fail, the raw
        // stored text is shown after the prefix. An empty value shows nothing.
        if (DateTime.TryParse(criadoEm, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            || DateTime.TryParse(criadoEm, out dt))
            return $"Cadastrado em {dt:dd/MM/yyyy HH:mm}";
        return "Cadastrado em " + criadoEm;
    }

    // ================================================================
    // Carregar / Novo / Salvar
    // ================================================================
    void CarregarNovo()
    {
        _id = 0;
        // Clearing this lets the lookup run again even for the document of the client that was
        // shown before.
        _ultimoCnpjConsultado = "";
        _lblCadastro.Text = "";
        _rbF.Checked = true; _chAtivo.Checked = true; _chRevenda.Checked = false;
        foreach (var t in new[] { _txtDoc, _txtNome, _txtFantasia, _txtRg, _txtIe, _txtContato, _txtTel, _txtCel, _txtEmail, _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtCodMun, _txtNasc, _txtObs, _txtVendedor, _txtSite }) t.Text = "";
        // The limit box shows zero, and the lock is reapplied because the permission is read again
        // on every reset.
        _txtLimite.Text = "0,00"; _limiteOriginal = 0; AplicarTravaLimite();
        _foto = ""; AtualizarFoto();
        _cboUf.SelectedIndex = 0;
        _cboTabela.SelectedIndex = 0;
        // The in-memory addresses are dropped. Addresses already saved for the previous client are
        // not touched.
        _enderecos.Clear(); RefreshEnderecos(); LimparFormEnd();
        AtualizarRotuloDoc();
        MostrarAba(0);
    }

    /// <summary>Trava o limite de crédito para operadores sem permissão (gerência/supervisor).</summary>
    void AplicarTravaLimite()
    {
        // Without permission the box becomes read-only and grey and gets an explanatory tooltip.
        // With permission the tooltip text is set to empty.
        var pode = Permissoes.PodeAlterarLimiteCredito;
        _txtLimite.Campo.ReadOnly = !pode;
        _txtLimite.Campo.BackColor = pode ? Color.White : Color.FromArgb(245, 246, 248);
        _dicaLimite.SetToolTip(_txtLimite.Campo, pode ? "" : "Somente gerente/supervisor pode alterar o limite de crédito do cliente.");
    }

    void Carregar(int id)
    {
        var c = ClienteRepositorio.Obter(id); if (c is null) { CarregarNovo(); return; }
        _id = c.Id;
        // Starting from the stored document means that leaving the field unchanged does not
        // trigger a new lookup.
        _ultimoCnpjConsultado = Formatadores.LimparDocumento(c.CpfCnpj);
        _lblCadastro.Text = FormatarCadastro(c.CriadoEm);
        _rbF.Checked = c.TipoPessoa == "F"; _rbJ.Checked = c.TipoPessoa == "J"; _rbE.Checked = c.TipoPessoa == "E"; _rbI.Checked = c.TipoPessoa == "I";
        // An unknown or empty person type falls back to Física, so one button is always checked.
        if (!_rbF.Checked && !_rbJ.Checked && !_rbE.Checked && !_rbI.Checked) _rbF.Checked = true;
        _chAtivo.Checked = c.Ativo; _chRevenda.Checked = c.Revenda;
        _txtDoc.Text = c.CpfCnpj; _txtNome.Text = c.RazaoSocial; _txtFantasia.Text = c.Fantasia; _txtRg.Text = c.Rg; _txtIe.Text = c.InscricaoEstadual; _txtContato.Text = c.Contato;
        _txtTel.Text = c.Telefone; _txtCel.Text = c.Celular; _txtEmail.Text = c.Email;
        // A UF that is not in the list leaves the combo with no selection, so it is reset to the
        // blank first item.
        _txtCep.Text = c.Cep; _txtLogr.Text = c.Logradouro; _txtNum.Text = c.Numero; _txtBairro.Text = c.Bairro; _txtCompl.Text = c.Complemento; _txtMunic.Text = c.Municipio; _txtCodMun.Text = c.CodMunicipio; _cboUf.SelectedItem = c.Uf; if (_cboUf.SelectedIndex < 0) _cboUf.SelectedIndex = 0;
        _txtNasc.Text = c.DataNascimento; _txtObs.Text = c.Observacoes;
        // The limit is shown with two decimals in the current culture, for example 1500 as
        // "1.500,00" in pt-BR.
        _txtLimite.Text = c.LimiteCredito.ToString("N2"); _txtVendedor.Text = c.Vendedor; _txtSite.Text = c.Site;
        _limiteOriginal = c.LimiteCredito;
        AplicarTravaLimite();
        _foto = c.Foto; AtualizarFoto();
        // A table id that is not in the combo (IndexOf returns −1) falls back to the store
        // default.
        var idx = _tabelaIds.IndexOf(c.TabelaPrecoId); _cboTabela.SelectedIndex = idx >= 0 ? idx : 0;
        // The addresses shown are the saved ones for this client. Any unsaved entries from the
        // previous screen are discarded.
        _enderecos.Clear(); _enderecos.AddRange(ClienteRepositorio.Enderecos(c.Id)); RefreshEnderecos(); LimparFormEnd();
        AtualizarRotuloDoc();
    }

    /// <summary>
    /// Updates the picture box and the hint label from _foto.
    /// </summary>
    void AtualizarFoto()
    {
        // The image is detached before the old bitmap is disposed, so the PictureBox never holds a
        // disposed image.
        _picFoto.Image = null;
        _fotoBmp?.Dispose();
        _fotoBmp = QuaviVex.App.Infra.ImagemUtil.BitmapDeBase64(_foto);
        // With a decoded bitmap the hint offers to replace the photo. Otherwise a placeholder icon
        // is shown and the hint offers to add one.
        if (_fotoBmp != null) { _picFoto.Image = _fotoBmp; _lblFotoHint.Text = "Clique para trocar"; }
        else { _picFoto.Image = QuaviVex.App.Ui.Icones.Obter("usuario", "👤", 72); _lblFotoHint.Text = "Clique para adicionar"; }
    }

    void AoClicarFoto(object? sender, EventArgs e) => EscolherFoto();

    void EscolherFoto()
    {
        using var dlg = new OpenFileDialog { Title = "Selecionar foto do cliente", Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Todos os arquivos|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The chosen file is converted to Base64 here. An empty result means it could not be read,
        // and the current photo is kept.
        var b64 = QuaviVex.App.Infra.ImagemUtil.FotoParaBase64(dlg.FileName, 420);
        if (string.IsNullOrEmpty(b64)) { MessageBox.Show(this, "Não consegui ler essa imagem. Tente outro arquivo (PNG/JPG).", "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        _foto = b64; AtualizarFoto();
    }

    void Guardar()
    {
        // The permission check tells insert from update by _id == 0 and returns early when the
        // operator is not allowed.
        if (!QuaviVex.App.Ui.PermUi.PodeSalvar(this, "Clientes", _id == 0)) return;

        // The name is the only required field. The user is taken to the main tab with focus on it.
        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        { MessageBox.Show(this, "Informe o Nome / Razão Social.", "Horizon Gestão", MessageBoxButtons.OK, MessageBoxIcon.Warning); MostrarAba(0); _txtNome.Focus(); return; }

        var c = new Cliente
        {
            Id = _id,
            TipoPessoa = _rbJ.Checked ? "J" : _rbE.Checked ? "E" : _rbI.Checked ? "I" : "F",
            Ativo = _chAtivo.Checked, Revenda = _chRevenda.Checked,
            CpfCnpj = _txtDoc.Text.Trim(), Rg = _txtRg.Text.Trim(), InscricaoEstadual = _txtIe.Text.Trim(),
            RazaoSocial = _txtNome.Text.Trim(), Fantasia = _txtFantasia.Text.Trim(), Contato = _txtContato.Text.Trim(),
            Telefone = _txtTel.Text.Trim(), Celular = _txtCel.Text.Trim(), Email = _txtEmail.Text.Trim(),
            Cep = _txtCep.Text.Trim(), Logradouro = _txtLogr.Text.Trim(), Numero = _txtNum.Text.Trim(),
            Complemento = _txtCompl.Text.Trim(), Bairro = _txtBairro.Text.Trim(), Municipio = _txtMunic.Text.Trim(), CodMunicipio = new string(_txtCodMun.Text.Where(char.IsDigit).ToArray()), Uf = _cboUf.SelectedItem?.ToString() ?? "",
            DataNascimento = _txtNasc.Text.Trim(),
            LimiteCredito = Permissoes.PodeAlterarLimiteCredito ? ParseDecimal(_txtLimite.Text) : _limiteOriginal, // operador sem permissão não altera o limite
            TabelaPrecoId = _cboTabela.SelectedIndex >= 0 && _cboTabela.SelectedIndex < _tabelaIds.Count ? _tabelaIds[_cboTabela.SelectedIndex] : 0,
            Vendedor = _txtVendedor.Text.Trim(),
            Site = _txtSite.Text.Trim(),
            Observacoes = _txtObs.Text.Trim(),
            Foto = _foto,
        };
        // The client must be saved first, because the addresses are saved under the id it returns,
        // which is also a new id for an insert.
        _id = ClienteRepositorio.Salvar(c);
        // ColetarEnderecos may first commit the address left in the card, which also refreshes the
        // grid.
        ClienteRepositorio.SalvarEnderecos(_id, ColetarEnderecos());
        Salvo?.Invoke();
    }

    // Garante que endereço que ficou no formulário (sem ter sido clicado em "Adicionar") seja incluído.
    IEnumerable<ClienteEndereco> ColetarEnderecos()
    {
        // Commits the card as an add or as an edit of the selected entry, depending on
        // _endEditIndex, before the list is copied.
        if (FormEndPreenchido()) SalvarEnderecoForm();
        // A copy of the list is returned, so the repository works on a snapshot.
        return _enderecos.ToList();
    }

    void ExcluirAtual()
    {
        // An unsaved client has nothing to delete, so the button only leaves the screen.
        if (_id == 0) { Cancelado?.Invoke(); return; }
        if (!QuaviVex.App.Ui.PermUi.PodeExcluir(this, "Clientes")) return;
        if (MessageBox.Show(this, "Excluir este cliente?", "Horizon Gestão", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Salvo is raised after the delete as well, so the host can refresh its listing.
        ClienteRepositorio.Excluir(_id); Salvo?.Invoke();
    }

    /// <summary>
    /// Parsed with the pt-BR culture and NumberStyles.Any, so "1.234,56" becomes 1234.56 and "R$
    /// 10,00" becomes 10. Text that cannot be parsed becomes 0.
    /// </summary>
    static decimal ParseDecimal(string s) => decimal.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out var d) ? d : 0;
}

/*
 * Edits one supplier record in a scrolling form with a fixed-pixel layout, driven by
 * FornecedoresView through the Salvo and Cancelado events. The constructor builds the controls,
 * lays them out through MontarPrincipal, then fills them from the repository with Carregar or
 * blanks them with CarregarNovo. _id is the shared state that separates insert from update: it is
 * zero for a new record and is replaced by the id that Salvar returns. Leaving the document box
 * with a 14-character CNPJ starts an asynchronous lookup that fills the name and address fields.
 * The person-type radios switch the document label and show or hide the RG field.
 */
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;

namespace QuaviVex.App.Telas.Fornecedores;

public sealed class FornecedorEditView : UserControl
{
    /// <summary>
    /// Zero marks an unsaved record. Guardar passes that to the permission check as the insert
    /// case, and ExcluirAtual treats it as nothing to delete.
    /// </summary>
    private int _id;
    /// <summary>
    /// Holds the cleaned CNPJ from the last lookup, or the stored document after Carregar, so
    /// leaving the field again without changing the number does not repeat the lookup.
    /// </summary>
    private string _ultimoCnpjConsultado = "";
    private readonly RadioButton _rbF, _rbJ, _rbE;
    private readonly CheckBox _chAtivo;
    private readonly Label _lblDoc;
    private readonly FotoCadastroBox _foto;
    /// <summary>
    /// Kept as a field because AtualizarRotuloDoc hides it together with the RG box for legal
    /// entities.
    /// </summary>
    private readonly Label _lblRg;
    private readonly CaixaArredondada _txtDoc, _txtNome, _txtFantasia, _txtRg, _txtIe, _txtContato, _txtTel, _txtCel,
        _txtEmail, _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtObs;
    private readonly ComboArredondado _cboPais, _cboUf;
    private readonly Panel _pnl;

    /// <summary>Disparado quando a gravação conclui (lista recarrega).</summary>
    public event Action? Salvo;

    /// <summary>Disparado ao voltar para a lista (Listagem).</summary>
    public event Action? Cancelado;

    public int FornecedorId => _id;

    /// <summary>Ctrl+S salva (padrão do sistema, igual ao Cliente).</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Checked here so Ctrl+S saves whichever child control has focus; returning true stops the
        // key from reaching that control.
        if (keyData == (Keys.Control | Keys.S))
        {
            Guardar();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    public FornecedorEditView(int? fornecedorId)
    {
        _rbF = Radio("Física");
        _rbJ = Radio("Jurídica");
        _rbE = Radio("Estrangeiro");
        _chAtivo = UiTheme.Checkbox("Ativo");
        _lblDoc = UiTheme.RotuloCampo("CNPJ");
        _foto = new FotoCadastroBox("Foto / logo", "fornecedores", "🏢");
        _lblRg = UiTheme.RotuloCampo("RG - Registro Geral");
        _txtDoc = new() { MaxLength = 18 };
        _txtNome = new() { MaxLength = 120 };
        _txtFantasia = new() { MaxLength = 120 };
        _txtRg = new() { MaxLength = 20 };
        _txtIe = new() { MaxLength = 20 };
        _txtContato = new() { MaxLength = 80 };
        _txtTel = new() { MaxLength = 15 };
        _txtCel = new() { MaxLength = 15 };
        _txtEmail = new() { MaxLength = 120 };
        _txtCep = new() { MaxLength = 9 };
        _txtLogr = new() { MaxLength = 120 };
        _txtNum = new() { MaxLength = 15 };
        _txtBairro = new() { MaxLength = 80 };
        _txtCompl = new() { MaxLength = 60 };
        _cboPais = new ComboArredondado();
        _cboUf = new ComboArredondado();
        _txtMunic = new() { MaxLength = 80 };
        _txtObs = new CaixaArredondada(true) { MaxLength = 2000 };

        // Created before MontarPrincipal, which places every form field on this panel. AutoScroll
        // lets the fixed layout scroll when the view is smaller than it.
        _pnl = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = UiTheme.Fundo
        };

        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        var pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 14, 24, 0)
        };
        pnlHeader.Controls.Add(UiTheme.CabecalhoTitulo("fornecedores", "🏭", "Cadastro de Fornecedor"));

        var abas = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = UiTheme.Fundo,
            Padding = new Padding(24, 4, 24, 6)
        };
        var aba = new BotaoArredondado
        {
            Text = "Principal",
            Raio = 18,
            Height = 34,
            Width = 110,
            Left = 24,
            Top = 4,
            AutoSize = false,
            Font = new Font("Segoe UI Semibold", 9.5f),
            BackColor = UiTheme.Primaria,
            ForeColor = Color.White,
            CorBorda = UiTheme.Primaria
        };
        abas.Controls.Add(aba);

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White };
        barra.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        var btnGravar = UiTheme.BotaoPrimario("Salvar");
        var btnExcluir = UiTheme.BotaoSecundario("Excluir");
        var btnNovo = UiTheme.BotaoSecundario("Novo");
        var btnVoltar = UiTheme.BotaoSecundario("Listagem");
        // Padronizado com Cliente: Salvar, Excluir, Novo, Listagem (nessa ordem).
        btnGravar.Click += (_, _) => Guardar();
        btnVoltar.Click += (_, _) => Cancelado?.Invoke();
        btnNovo.Click += (_, _) => CarregarNovo();
        btnExcluir.Click += (_, _) => ExcluirAtual();
        barra.Controls.Add(UiTheme.BarraDireita([btnGravar, btnExcluir, btnNovo, btnVoltar]));

        MontarPrincipal();
        // Docking runs from the last-added control backwards. The bottom bar and the header claim
        // their edges first, the tab strip sits under the header, and the fill panel takes what
        // remains.
        Controls.Add(_pnl);
        Controls.Add(abas);
        Controls.Add(pnlHeader);
        Controls.Add(barra);

        // Hooked before the form is loaded, so the radio changes made by Carregar and CarregarNovo
        // also update the document label.
        foreach (var rb in new[] { _rbF, _rbJ, _rbE })
        {
            rb.CheckedChanged += (_, _) => AtualizarRotuloDoc();
        }

        // The lookup runs when focus leaves the inner edit box, not on each keystroke.
        _txtDoc.Campo.Leave += (_, _) => TalvezConsultarCnpj();

        // A null, zero or negative id opens a blank form.
        if (fornecedorId is > 0)
        {
            Carregar(fornecedorId.Value);
        }
        else
        {
            CarregarNovo();
        }
    }

    private void MontarPrincipal()
    {
        var host = _pnl;

        _rbF.Location = new Point(24, 16);
        _rbJ.Location = new Point(114, 16);
        _rbE.Location = new Point(216, 16);
        _chAtivo.Location = new Point(842, 16);
        host.Controls.AddRange(new Control[] { _rbF, _rbJ, _rbE, _chAtivo });

        _lblDoc.Location = new Point(24, 52);
        _txtDoc.SetBounds(24, 70, 300, 34);
        host.Controls.Add(_lblDoc);
        host.Controls.Add(_txtDoc);

        _foto.Location = new Point(804, 52);
        host.Controls.Add(_foto);

        // Campo puts the label at the given y and the box 18 pixels lower, so Nome at y 112 has
        // its box at y 130.
        Campo(host, "Nome Completo / Razão Social", _txtNome, 24, 112, 764, 40);
        Campo(host, "Fantasia", _txtFantasia, 24, 170, 764, 40);

        _lblRg.Location = new Point(24, 228);
        _txtRg.SetBounds(24, 246, 300, 40);
        host.Controls.Add(_lblRg);
        host.Controls.Add(_txtRg);
        Campo(host, "IE - Inscrição Estadual", _txtIe, 340, 228, 300, 40);
        Campo(host, "Contato", _txtContato, 656, 228, 306, 40);

        Campo(host, "Telefone", _txtTel, 24, 290, 240, 40);
        Campo(host, "Celular", _txtCel, 280, 290, 240, 40);
        Campo(host, "E-mail", _txtEmail, 536, 290, 426, 40);

        Campo(host, "CEP", _txtCep, 24, 352, 150, 40);
        Campo(host, "Logradouro", _txtLogr, 190, 352, 430, 40);
        Campo(host, "Número", _txtNum, 636, 352, 120, 40);
        Campo(host, "Bairro", _txtBairro, 772, 352, 190, 40);

        Campo(host, "Complemento", _txtCompl, 24, 414, 430, 40);
        // Index 0 is BRASIL, which is the default for new records and for stored values that are
        // not in the list.
        _cboPais.Items.AddRange(["BRASIL", "EXTERIOR"]);
        Campo(host, "País", _cboPais, 470, 414, 200, 40);
        // The blank first item lets SelectedIndex 0 stand for no state. CarregarNovo and the
        // fallback in Carregar both select it, and Guardar then saves an empty Uf.
        _cboUf.Items.Add("");
        _cboUf.Items.AddRange(Constantes.Ufs);
        Campo(host, "UF", _cboUf, 686, 414, 90, 40);

        Campo(host, "Município", _txtMunic, 24, 476, 430, 40);

        Campo(host, "Observações", _txtObs, 24, 538, 938, 74);
    }

    private static RadioButton Radio(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Font = UiTheme.Base,
        ForeColor = UiTheme.Texto,
        Cursor = Cursors.Hand,
        BackColor = Color.Transparent
    };

    /// <summary>
    /// Places a caption above a control. h defaults to 40, but the observations box passes 74 to be
    /// taller.
    /// </summary>
    private static void Campo(Panel host, string rotulo, Control ctrl, int x, int y, int w, int h = 40)
    {
        var lbl = UiTheme.RotuloCampo(rotulo);
        lbl.Location = new Point(x, y);
        ctrl.Location = new Point(x, y + 18);
        ctrl.Size = new Size(w, h);
        host.Controls.Add(lbl);
        host.Controls.Add(ctrl);
    }

    /// <summary>
    /// Jurídica shows CNPJ and hides RG. Estrangeiro shows Documento and Física shows CPF, and both
    /// keep the RG field visible.
    /// </summary>
    private void AtualizarRotuloDoc()
    {
        var juridica = _rbJ.Checked;
        _lblDoc.Text = juridica ? "CNPJ" : _rbE.Checked ? "Documento" : "CPF";
        _lblRg.Visible = !juridica;
        _txtRg.Visible = !juridica;
    }

    /// <summary>Ao sair de um CNPJ com 14 dígitos: consulta e preenche razão social/endereço.</summary>
    private async void TalvezConsultarCnpj()
    {
        var doc = Formatadores.LimparDocumento(_txtDoc.Text);
        // Continues only when the cleaned document has exactly 14 characters and is not the one
        // last queried.
        if (doc.Length != 14 || doc == _ultimoCnpjConsultado)
        {
            return;
        }

        // Recorded before the await. Leaving the field again while the request runs, or after it
        // fails, therefore does not query the same number until it is changed.
        _ultimoCnpjConsultado = doc;
        // A 14-character document is treated as a company, which also relabels the field and hides
        // RG.
        _rbJ.Checked = true;
        try
        {
            Cursor = Cursors.WaitCursor;
            var d = await ConsultaCnpj.BuscarAsync(doc);
            // Name and address fields are overwritten. Fantasy name and UF change only when the
            // result has them, and phone and e-mail only when the user left them blank.
            _txtNome.Text = d.RazaoSocial;
            if (!string.IsNullOrWhiteSpace(d.NomeFantasia))
            {
                _txtFantasia.Text = d.NomeFantasia;
            }

            _txtCep.Text = d.Cep;
            _txtLogr.Text = d.Logradouro;
            _txtNum.Text = d.Numero;
            _txtCompl.Text = d.Complemento;
            _txtBairro.Text = d.Bairro;
            _txtMunic.Text = d.Municipio;
            if (!string.IsNullOrWhiteSpace(d.Uf))
            {
                _cboUf.SelectedItem = d.Uf;
            }

            if (string.IsNullOrWhiteSpace(_txtTel.Text))
            {
                _txtTel.Text = d.Telefone;
            }

            if (string.IsNullOrWhiteSpace(_txtEmail.Text))
            {
                _txtEmail.Text = d.Email;
            }
        }
        catch (Exception ex)
        {
            // This is an async void handler, so a lookup failure is caught here and shown as a
            // message. Fields filled so far stay as they are, and finally restores the cursor.
            MessageBox.Show(this, ex.Message, "Consulta de CNPJ", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Resets the form to a new company record. Clearing the last lookup lets the same CNPJ be
    /// queried again on the fresh form.
    /// </summary>
    private void CarregarNovo()
    {
        _id = 0;
        _ultimoCnpjConsultado = "";
        _foto.Base64 = "";
        _rbJ.Checked = true;
        _chAtivo.Checked = true;
        foreach (var tb in new[] { _txtDoc, _txtNome, _txtFantasia, _txtRg, _txtIe, _txtContato, _txtTel, _txtCel, _txtEmail,
                     _txtCep, _txtLogr, _txtNum, _txtBairro, _txtCompl, _txtMunic, _txtObs })
        {
            tb.Text = "";
        }

        _cboPais.SelectedIndex = 0;
        _cboUf.SelectedIndex = 0;
        AtualizarRotuloDoc();
    }

    private void Carregar(int id)
    {
        // An id that no longer exists falls back to a blank new record instead of an error.
        var f = FornecedorRepositorio.Obter(id);
        if (f is null)
        {
            CarregarNovo();
            return;
        }

        // The photo is stored separately from the supplier and keyed by the Fornecedor entity name
        // and the id.
        _foto.Base64 = FotoCadastroRepositorio.Obter("Fornecedor", f.Id);
        _id = f.Id;
        _ultimoCnpjConsultado = Formatadores.LimparDocumento(f.CpfCnpj);
        _rbF.Checked = f.TipoPessoa == "F";
        _rbJ.Checked = f.TipoPessoa == "J";
        _rbE.Checked = f.TipoPessoa == "E";
        // Any TipoPessoa other than F, J or E leaves all three unchecked, so Jurídica is chosen as
        // the fallback.
        if (!_rbF.Checked && !_rbJ.Checked && !_rbE.Checked)
        {
            _rbJ.Checked = true;
        }

        _chAtivo.Checked = f.Ativo;
        _txtDoc.Text = f.CpfCnpj;
        _txtNome.Text = f.RazaoSocial;
        _txtFantasia.Text = f.Fantasia;
        _txtRg.Text = f.Rg;
        _txtIe.Text = f.InscricaoEstadual;
        _txtContato.Text = f.Contato;
        _txtTel.Text = f.Telefone;
        _txtCel.Text = f.Celular;
        _txtEmail.Text = f.Email;
        _txtCep.Text = f.Cep;
        _txtLogr.Text = f.Logradouro;
        _txtNum.Text = f.Numero;
        _txtBairro.Text = f.Bairro;
        _txtCompl.Text = f.Complemento;
        _txtMunic.Text = f.Municipio;
        // A stored country or UF that is missing from the lists leaves the index negative, and the
        // first item is selected instead.
        _cboPais.SelectedItem = f.Pais;
        if (_cboPais.SelectedIndex < 0)
        {
            _cboPais.SelectedIndex = 0;
        }

        _cboUf.SelectedItem = f.Uf;
        if (_cboUf.SelectedIndex < 0)
        {
            _cboUf.SelectedIndex = 0;
        }

        _txtObs.Text = f.Observacoes;
        AtualizarRotuloDoc();
    }

    private void Guardar()
    {
        // _id == 0 tells the permission check this is an insert rather than an update.
        if (!PermUi.PodeSalvar(this, "Fornecedores", _id == 0))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_txtNome.Text))
        {
            MessageBox.Show(this, "Informe o Nome / Razão Social.", "Horizon Gestão", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            _txtNome.Focus();
            return;
        }

        // TipoPessoa is chosen by checking J, then E, then F. With no UF or country selected, Uf
        // becomes empty and Pais becomes BRASIL.
        var f = new Fornecedor
        {
            Id = _id,
            TipoPessoa = _rbJ.Checked ? "J" : _rbE.Checked ? "E" : "F",
            Ativo = _chAtivo.Checked,
            CpfCnpj = _txtDoc.Text.Trim(),
            Rg = _txtRg.Text.Trim(),
            InscricaoEstadual = _txtIe.Text.Trim(),
            RazaoSocial = _txtNome.Text.Trim(),
            Fantasia = _txtFantasia.Text.Trim(),
            Contato = _txtContato.Text.Trim(),
            Telefone = _txtTel.Text.Trim(),
            Celular = _txtCel.Text.Trim(),
            Email = _txtEmail.Text.Trim(),
            Cep = _txtCep.Text.Trim(),
            Logradouro = _txtLogr.Text.Trim(),
            Numero = _txtNum.Text.Trim(),
            Complemento = _txtCompl.Text.Trim(),
            Bairro = _txtBairro.Text.Trim(),
            Municipio = _txtMunic.Text.Trim(),
            Uf = _cboUf.SelectedItem?.ToString() ?? "",
            Pais = _cboPais.SelectedItem?.ToString() ?? "BRASIL",
            Observacoes = _txtObs.Text.Trim()
        };
        // The returned id replaces _id, so the photo is saved against a new record's id and a
        // second save updates instead of inserting again.
        _id = FornecedorRepositorio.Salvar(f);
        FotoCadastroRepositorio.Salvar("Fornecedor", _id, _foto.Base64);
        // Salvo makes the host remove this view and reload the list.
        Salvo?.Invoke();
    }

    private void ExcluirAtual()
    {
        // An unsaved form has nothing to delete, so Excluir just returns to the list.
        if (_id == 0)
        {
            Cancelado?.Invoke();
            return;
        }

        if (!PermUi.PodeExcluir(this, "Fornecedores"))
        {
            return;
        }

        if (MessageBox.Show(this, "Excluir este fornecedor?", "Horizon Gestão", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        FornecedorRepositorio.Excluir(_id);
        // Salvo is raised after deletion too, so the host closes this view and reloads the list
        // without the removed row.
        Salvo?.Invoke();
    }
}

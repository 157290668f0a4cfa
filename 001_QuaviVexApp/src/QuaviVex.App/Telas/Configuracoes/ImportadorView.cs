/*
 * Turns a delimited text file into records of one chosen kind. The user picks a data type, loads a
 * CSV, reviews an automatic column-to-field mapping shown as one dropdown per field, and then
 * imports. LerCsv splits the file into the header list and row arrays held in _colunas and
 * _linhas. MontarMapa builds a dropdown for each entry of Campos, pre-selected by AutoMapear
 * against the Aliases table; AtualizarPreview and the importers read cells only through Valor,
 * which follows those dropdowns. Importar sends each row to the importer for the selected type and
 * tallies imported, skipped and failed rows, and changing the type or loading a file rebuilds the
 * mapping, discarding earlier choices.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>
/// Importador massivo pelo modelo revisar-antes: escolhe o tipo de dado (Clientes,
/// Fornecedores, Produtos, Contas a Receber/Pagar), lê um CSV (planilha exportada) e
/// deixa você amarrar cada coluna do arquivo a um campo do sistema antes de gravar.
/// </summary>
public sealed class ImportadorView : UserControl
{
    /// <summary>
    /// Module name passed to PermUi.PodeInserir before any row is written.
    /// </summary>
    private const string Modulo = "Configurações";
    /// <summary>
    /// Outcome of one row; Importar counts Ok as imported, Pulado as skipped and anything else as
    /// an error.
    /// </summary>
    private enum Resultado { Ok, Pulado, Erro }
    /// <summary>
    /// Culture for Data's parsing; its fallback TryParse reads dates in Brazilian day-month order.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Um campo do sistema: (chave, rótulo, obrigatório).</summary>
    private static IReadOnlyList<(string Chave, string Rotulo, bool Obrig)> Campos(string tipo) => tipo switch
    {
        "Produtos" => new (string, string, bool)[]
        {
            ("codigo", "Código", false), ("barras", "Cód. Barras", false), ("nome", "Nome", true),
            ("grupo", "Grupo", false), ("unidade", "Unidade", false),
            ("custo", "Custo", false), ("preco", "Preço Venda", false), ("precoatacado", "Preço Atacado", false),
            ("saldo", "Saldo Inicial", false), ("saldoideal", "Estoque Mínimo", false), ("ncm", "NCM", false),
        },
        "Contas a Receber" or "Contas a Pagar" => new (string, string, bool)[]
        {
            ("pessoa", "Cliente/Fornecedor", true), ("documento", "Documento", false), ("descricao", "Descrição", false),
            ("emissao", "Emissão", false), ("vencimento", "Vencimento", false), ("valor", "Valor", true),
            ("valorpago", "Valor Pago", false), ("especie", "Espécie", false),
        },
        _ => new (string, string, bool)[] // Clientes / Fornecedores
        {
            ("documento", "CPF/CNPJ", false), ("nome", "Nome / Razão Social", true), ("fantasia", "Nome Fantasia", false),
            ("ie", "Inscrição Estadual", false), ("telefone", "Telefone", false), ("celular", "Celular", false),
            ("email", "E-mail", false), ("cep", "CEP", false), ("logradouro", "Endereço", false),
            ("numero", "Número", false), ("bairro", "Bairro", false), ("municipio", "Município", false),
            ("uf", "UF", false), ("obs", "Observações", false),
        }
    };

    /// <summary>Apelidos de cabeçalho aceitos (normalizados, minúsculo sem acento/espaço).</summary>
    private static IReadOnlyDictionary<string, string[]> Aliases => new Dictionary<string, string[]>
    {
        ["documento"] = new[] { "documento", "cpf", "cnpj", "cpfcnpj", "doc", "nrdoc", "cpf_cnpj" },
        ["nome"] = new[] { "nome", "razaosocial", "razao", "cliente", "fornecedor", "nomecliente", "nomerazao", "descricao" },
        ["fantasia"] = new[] { "fantasia", "nomefantasia", "apelido" },
        ["ie"] = new[] { "inscricaoestadual", "ie", "insc", "inscricao" },
        ["telefone"] = new[] { "telefone", "fone", "tel" },
        ["celular"] = new[] { "celular", "cel", "whatsapp", "whats" },
        ["email"] = new[] { "email", "mail", "email" },
        ["cep"] = new[] { "cep" },
        ["logradouro"] = new[] { "endereco", "logradouro", "rua", "end" },
        ["numero"] = new[] { "numero", "num", "nro", "numeroend" },
        ["bairro"] = new[] { "bairro" },
        ["municipio"] = new[] { "municipio", "cidade" },
        ["uf"] = new[] { "uf", "estado" },
        ["obs"] = new[] { "observacao", "observacoes", "obs", "obs1" },
        ["codigo"] = new[] { "codigo", "cod", "referencia", "ref", "codproduto" },
        ["barras"] = new[] { "codigobarras", "barras", "ean", "gtin", "codbarras" },
        ["grupo"] = new[] { "grupo", "categoria", "secao", "departamento" },
        ["unidade"] = new[] { "unidade", "un", "und", "unid", "unidademedida" },
        ["custo"] = new[] { "custo", "precocusto", "custounitario", "valorcusto" },
        ["preco"] = new[] { "preco", "precovenda", "valorvenda", "venda", "precov" },
        ["precoatacado"] = new[] { "precoatacado", "atacado", "precoatac" },
        ["saldo"] = new[] { "saldo", "estoque", "quantidade", "qtd", "saldoinicial", "estoqueatual" },
        ["saldoideal"] = new[] { "saldoideal", "estoqueminimo", "minimo", "estminimo", "estoquemin" },
        ["ncm"] = new[] { "ncm" },
        ["pessoa"] = new[] { "pessoa", "cliente", "fornecedor", "nome", "razaosocial", "sacado", "favorecido", "nomecliente" },
        ["descricao"] = new[] { "descricao", "historico", "obs", "referente", "observacao" },
        ["emissao"] = new[] { "emissao", "dataemissao", "dtemissao", "data", "datalancamento" },
        ["vencimento"] = new[] { "vencimento", "datavencimento", "dtvenc", "venc", "vcto", "dtvencimento" },
        ["valor"] = new[] { "valor", "valortitulo", "vlr", "total", "valorparcela" },
        ["valorpago"] = new[] { "valorpago", "pago", "vlrpago", "valorrecebido" },
        ["especie"] = new[] { "especie", "forma", "formapagamento", "meio", "tipopagamento" },
    };

    // ========= estado da UI =========
    private readonly ComboArredondado _cboTipo = new();
    /// <summary>
    /// Checked by default and read once by Importar; only the person and product importers take it,
    /// and title rows ignore it.
    /// </summary>
    private readonly CheckBox _chkPular = UiTheme.Checkbox("Pular registros já existentes (por documento/código)");
    private readonly Label _lblArquivo = new() { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.Sub, Font = UiTheme.Base };
    /// <summary>
    /// Holds one card per field of the selected type; MontarMapa clears and refills it.
    /// </summary>
    private readonly FlowLayoutPanel _painelMapa = new() { Dock = DockStyle.Top, AutoScroll = true, BackColor = Color.Transparent, WrapContents = true, FlowDirection = FlowDirection.LeftToRight };
    private readonly DataGridView _grid = new();
    private readonly Label _lblStatus = new() { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto, BackColor = Color.Transparent };
    /// <summary>
    /// _colunas holds the header names of the loaded file and _linhas its non-blank data rows,
    /// which may have fewer or more cells than the header; both stay empty until a file loads.
    /// </summary>
    private List<string> _colunas = new();
    private List<string[]> _linhas = new();
    /// <summary>
    /// Maps each field key of the current type to its dropdown, where index 0 means ignore and
    /// index n means file column n-1; Importar indexes it directly, which relies on MontarMapa
    /// having run for the same type.
    /// </summary>
    private readonly Dictionary<string, ComboArredondado> _mapaCombos = new();

    public ImportadorView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // ===== topo: linha 0 (título + padrões) e linha 1 (arquivo + ação) =====
        Panel topo = new() { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        topo.Controls.Add(UiTheme.CabecalhoTitulo("configuracoes", "📥", "Importar Dados"));

        Panel barra = new() { Dock = DockStyle.Top, Height = 96, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 6) };
        Label rotTipo = new() { Text = "Tipo de dado", AutoSize = true, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo, Location = new Point(0, 2) };
        _cboTipo.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboTipo.SetBounds(0, 20, 260, 36);
        _cboTipo.Items.AddRange(new object[] { "Clientes", "Fornecedores", "Produtos", "Contas a Receber", "Contas a Pagar" });
        // Set before the SelectedIndexChanged handler is attached, so no rebuild runs here; the
        // constructor calls MontarMapa once at the end, after the grid is configured.
        _cboTipo.SelectedIndex = 0;
        _cboTipo.Combo.SelectedIndexChanged += (_, _) => MontarMapa();

        var btnModelo = UiTheme.BotaoSecundario("Baixar modelo"); btnModelo.SetBounds(280, 20, 160, 36); btnModelo.Click += (_, _) => BaixarModelo();
        var btnArq = UiTheme.BotaoPrimario("Escolher arquivo CSV…"); btnArq.SetBounds(452, 20, 200, 36); btnArq.Click += (_, _) => EscolherArquivo();
        _lblArquivo.Location = new Point(668, 30); _lblArquivo.Text = "Nenhum arquivo carregado.";

        _chkPular.Location = new Point(0, 66);
        _chkPular.Checked = true;
        _chkPular.AutoSize = false;
        _chkPular.Size = new Size(460, 22);

        var btnExterno = UiTheme.BotaoSecundario("Importar de outro sistema (.db)…");
        btnExterno.SetBounds(470, 62, 270, 30);
        // The external-database import is a separate modal dialog; nothing from it flows back into
        // this view's fields.
        btnExterno.Click += (_, _) => { using var dlg = new ImportarSistemaExternoDialog(); dlg.ShowDialog(this); };
        var btnImp = UiTheme.BotaoPrimario("Importar", UiTheme.Acento); btnImp.SetBounds(0, 0, 160, 40); btnImp.Click += (_, _) => Importar();
        barra.Controls.Add(rotTipo); barra.Controls.Add(_cboTipo); barra.Controls.Add(btnModelo);
        barra.Controls.Add(btnArq); barra.Controls.Add(_lblArquivo); barra.Controls.Add(_chkPular);
        barra.Controls.Add(btnExterno);
        // The Importar button sits in a 210-pixel strip docked right; AjustarBarra uses the same
        // width to stop the file label before it.
        var direita = UiTheme.BarraDireita(btnImp); direita.Dock = DockStyle.Right; direita.Width = 210; // só a faixa do botão
        barra.Controls.Add(direita);
        // Margem esquerda da barra.
        foreach (Control c in barra.Controls) if (c.Dock == DockStyle.None) c.Left += 28;
        // Resizing recomputes only the file label's width; the other controls keep fixed
        // positions.
        barra.Resize += (_, _) => AjustarBarra();
        // Runs after the 28-pixel shift above and after _lblArquivo is already in barra, since
        // AjustarBarra reads its Parent and places it at absolute x 696.
        AjustarBarra();

        // ===== mapeamento + preview =====
        Panel sec = new() { Dock = DockStyle.Top, Height = 150, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 6) };
        Label rotMap = new() { Text = "Ligue cada campo do Horizon a uma coluna do arquivo:", Dock = DockStyle.Top, Height = 20, ForeColor = UiTheme.Sub, Font = UiTheme.Rotulo };
        // Docking lays out the last-added control first, so rotMap takes the top edge and the map
        // panel sits beneath it.
        sec.Controls.Add(_painelMapa);
        sec.Controls.Add(rotMap);

        Panel frame = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 2, 24, 4) };
        _grid.Dock = DockStyle.Fill; UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false; _grid.ReadOnly = true;
        frame.Controls.Add(_grid);

        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });
        _lblStatus.Location = new Point(24, 14); _lblStatus.Text = "Escolha o tipo e o arquivo CSV.";
        rodape.Controls.Add(_lblStatus);

        // Same docking rule: rodape claims the bottom first, then topo, barra and sec stack
        // downward from the top, and frame fills what remains.
        Controls.Add(frame); Controls.Add(sec); Controls.Add(barra); Controls.Add(topo); Controls.Add(rodape);
        MontarMapa();
    }

    private void AjustarBarra()
    {
        // O nome do arquivo estica até antes do botão "Importar".
        int ladoDireito = 210;
        // Width is the bar's client width minus its 24-pixel right padding, the 210-pixel button
        // strip and the 696-pixel left offset, never below 80; a 1200-pixel bar gives 1200 − 24 −
        // 210 − 696 = 270.
        _lblArquivo.SetBounds(696, 26, Math.Max(80, _lblArquivo.Parent!.ClientSize.Width - 24 - ladoDireito - 696), 40);
    }

    // ========================= Mapeamento =========================

    private string TipoSel() => _cboTipo.SelectedItem?.ToString() ?? "Clientes";

    private void MontarMapa()
    {
        // Clearing both collections discards previous selections; the dropdowns are rebuilt from
        // the current _colunas, so after a type change or a new file every field is suggested
        // afresh.
        _painelMapa.Controls.Clear();
        _mapaCombos.Clear();
        // Campos decides which fields appear and in what order; the same list drives the preview
        // columns and the required-field check in Importar.
        foreach (var c in Campos(TipoSel()))
        {
            Panel card = new() { Width = 250, Height = 52, Margin = new Padding(0, 0, 12, 6), BackColor = Color.Transparent };
            // Required fields get an asterisk and the stronger text colour.
            Label rot = new() { Text = c.Rotulo + (c.Obrig ? " *" : ""), Dock = DockStyle.Top, Height = 18, ForeColor = c.Obrig ? UiTheme.Texto : UiTheme.Sub, Font = UiTheme.Rotulo };
            ComboArredondado combo = new() { Dock = DockStyle.Bottom, Height = 32 };
            combo.Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            // Entry 0 is the ignore option, which shifts every file column by one; Valor and
            // AutoMapear both rely on this offset.
            combo.Items.Add("— ignorar —");
            foreach (string col in _colunas) combo.Items.Add(col);
            // The suggestion is applied before the change handler is attached, so building N cards
            // does not refresh the preview N times; the single call after the loop does it.
            combo.SelectedIndex = AutoMapear(c.Chave);
            combo.Combo.SelectedIndexChanged += (_, _) => AtualizarPreview();
            card.Controls.Add(combo); card.Controls.Add(rot);
            _mapaCombos[c.Chave] = combo;
            _painelMapa.Controls.Add(card);
        }
        AtualizarPreview();
    }

    /// <summary>Sugere a coluna do arquivo pelo cabeçalho (índice 1‑based; 0 = ignorar).</summary>
    private int AutoMapear(string chave)
    {
        // With no file loaded or no alias list for the key, the field defaults to ignore.
        if (_colunas.Count == 0 || !Aliases.TryGetValue(chave, out var nomes)) return 0;
        // First pass wants an exact match of the normalized header, scanning columns left to
        // right, so an exact hit anywhere beats a partial hit earlier in the file.
        for (int i = 0; i < _colunas.Count; i++)
        {
            string norm = Normalizar(_colunas[i]);
            if (nomes.Any(a => norm == a)) return i + 1;
        }
        // Second pass accepts a header that contains any alias, e.g. "Nome do Cliente" normalizes
        // to "nomedocliente", which contains "nome"; the first such column wins.
        for (int i = 0; i < _colunas.Count; i++)
        {
            string norm = Normalizar(_colunas[i]);
            if (nomes.Any(a => norm.Contains(a))) return i + 1;
        }
        return 0;
    }

    // ========================= Arquivo (CSV) =========================

    private static string Normalizar(string s)
    {
        // Lower-cases and trims, then FormD splits accented letters into base letter plus
        // combining mark; only letters and digits are kept, so "Razão Social" becomes
        // "razaosocial" and "CPF/CNPJ" becomes "cpfcnpj".
        s = (s ?? "").Trim().ToLowerInvariant();
        var sb = new StringBuilder();
        string d = s.Normalize(NormalizationForm.FormD);
        foreach (char ch in d)
            if (char.IsLetterOrDigit(ch)) sb.Append(ch); // remove acento/espaço/pontuação
        return sb.ToString();
    }

    /// <summary>
    /// Headers normalize to alias forms, e.g. "Codigo Barras" to "codigobarras" and "Estoque
    /// Minimo" to "estoqueminimo", so a filled template's columns are suggested back to the same
    /// fields; example values use comma decimals and dd/MM/yyyy dates, the forms Dec and Data read.
    /// </summary>
    private static (string[] Cabec, string[] Exemplo) Modelo(string tipo) => tipo switch
    {
        "Produtos" => (new[] { "Codigo", "Codigo Barras", "Nome", "Grupo", "Unidade", "Custo", "Preco", "Preco Atacado", "Saldo", "Estoque Minimo", "NCM" },
            new[] { "1001", "7891234567890", "Arroz Tipo 1 5kg", "Alimentos", "UN", "18,50", "24,90", "22,90", "40", "10", "10063021" }),
        "Contas a Receber" => (new[] { "Cliente", "Documento", "Descricao", "Emissao", "Vencimento", "Valor", "Valor Pago", "Especie" },
            new[] { "Maria de Souza", "001", "Venda a prazo", "01/09/2026", "01/10/2026", "150,00", "0", "Boleto" }),
        "Contas a Pagar" => (new[] { "Fornecedor", "Documento", "Descricao", "Emissao", "Vencimento", "Valor", "Valor Pago", "Especie" },
            new[] { "Distribuidora ABC", "NF 1234", "Compra de mercadoria", "01/09/2026", "10/10/2026", "980,00", "0", "Boleto" }),
        _ => (new[] { "CPF/CNPJ", "Nome", "Fantasia", "Inscricao Estadual", "Telefone", "Celular", "Email", "CEP", "Endereco", "Numero", "Bairro", "Municipio", "UF", "Observacoes" },
            new[] { "123.456.789-09", "Maria de Souza", "", "", "(94)3000-0000", "(94)90000-0000", "maria@cliente.example", "68515-000", "Rua das Flores", "100", "Centro", "Parauapebas", "PA", "" })
    };

    /// <summary>Baixa um CSV modelo (separado por ';', charset UTF‑8 com BOM) com o cabeçalho
    /// e uma linha de exemplo do tipo atual — o usuário preenche e reimporta.</summary>
    private void BaixarModelo()
    {
        var (cabec, exemplo) = Modelo(TipoSel());
        // Quotes a field only when it holds ';' or a quote, doubling inner quotes, which is the
        // form Dividir reads back: the value a;b is written as "a;b".
        static string Linha(string[] campos) =>
            string.Join(";", campos.Select(i => i.Contains(';') || i.Contains('"') ? "\"" + i.Replace("\"", "\"\"") + "\"" : i));

        using SaveFileDialog sv = new()
        {
            Title = "Salvar modelo de planilha",
            Filter = "CSV (*.csv)|*.csv",
            FileName = "modelo-" + Normalizar(TipoSel()) + ".csv",
        };
        if (sv.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Header plus one example row, each ending in CRLF.
            string conteudo = Linha(cabec) + "\r\n" + Linha(exemplo) + "\r\n";
            File.WriteAllText(sv.FileName, conteudo, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); // BOM ajuda o Excel no PT‑BR
            _lblStatus.Text = "Modelo salvo. Preencha e depois use 'Escolher arquivo CSV'.";
            // Opening the folder is optional and any failure to start the shell is swallowed, so
            // only write failures reach the outer catch.
            if (MessageBox.Show(this, "Modelo salvo!\n\nAbrir a pasta do arquivo agora?", "Modelo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + sv.FileName + "\"") { UseShellExecute = true }); } catch { }
        }
        catch (Exception ex) { MessageBox.Show(this, "Não consegui salvar o modelo:\n\n" + ex.Message, "Modelo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void EscolherArquivo()
    {
        using OpenFileDialog op = new() { Filter = "CSV / Texto (*.csv;*.txt)|*.csv;*.txt|Todos (*.*)|*.*", Title = "Escolher arquivo para importar" };
        if (op.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // LerCsv runs before any field is assigned, so a file that fails to read leaves the
            // previously loaded data and mapping in place.
            var (cab, linhas) = LerCsv(op.FileName);
            _colunas = cab; _linhas = linhas;
            _lblArquivo.Text = $"{_colunas.Count} colunas · {_linhas.Count} linhas";
            // Rebuilds the mapping for the new headers, discarding choices made for the previous
            // file.
            MontarMapa();
            _lblStatus.Text = $"Arquivo: {Path.GetFileName(op.FileName)}  ·  {_linhas.Count} linha(s). Confira o mapeamento e clique em Importar.";
        }
        catch (Exception ex) { MessageBox.Show(this, "Não consegui ler o arquivo:\n\n" + ex.Message, "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private void AtualizarPreview()
    {
        // The grid is rebuilt from scratch on every mapping change; its columns follow the field
        // list, not the file's columns.
        _grid.Columns.Clear(); _grid.Rows.Clear();
        var camposDoTipo = Campos(TipoSel());
        foreach (var c in camposDoTipo) _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = c.Rotulo, FillWeight = 100 });
        // Only the first 20 rows are previewed; each cell goes through Valor, so what is shown is
        // what the importers will read, trimmed, with unmapped fields blank.
        foreach (string[] linha in _linhas.Take(20))
            _grid.Rows.Add(camposDoTipo.Select(c => Valor(linha, c.Chave)).ToArray());
    }

    /// <summary>Valor do campo conforme o mapeamento de colunas (vazio se não mapeado).</summary>
    private string Valor(string[] linha, string chave)
    {
        // A key absent from the current mapping, such as a field of another type, reads as empty.
        if (!_mapaCombos.TryGetValue(chave, out var combo)) return "";
        int idx = combo.SelectedIndex - 1; // 1‑based → índice base 0
        // Rows shorter than the header give empty text for missing cells instead of throwing;
        // dropdown index 6 on a 3-cell row gives idx 5 and returns "".
        if (idx < 0 || idx >= linha.Length) return "";
        return (linha[idx] ?? "").Trim();
    }

    // ========================= Importar =========================

    private void Importar()
    {
        // Returns before any other check when PermUi.PodeInserir denies the module.
        if (!PermUi.PodeInserir(this, Modulo)) return;
        if (_linhas.Count == 0) { MessageBox.Show(this, "Carregue um arquivo CSV primeiro.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        // Read once; the switch below compares it with the same literal names offered in the type
        // combo.
        string tipo = TipoSel();
        // Checa obrigatórios
        foreach (var c in Campos(tipo))
            if (c.Obrig && _mapaCombos[c.Chave].SelectedIndex <= 0)
            { MessageBox.Show(this, "Ligue o campo obrigatório \"" + c.Rotulo + "\" a uma coluna do arquivo.", "Importar", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // Nothing is written until the user confirms.
        if (MessageBox.Show(this, $"Importar {_linhas.Count} linha(s) como {tipo}?", "Importar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        int ok = 0, pulados = 0, erros = 0;
        var msgs = new List<string>();
        bool pular = _chkPular.Checked;

        // The loop runs on the UI thread; finally restores the cursor on every exit path.
        Cursor = Cursors.WaitCursor;
        try
        {
            // Each row has its own try, so a failing row is counted and the loop moves on to the
            // next.
            for (int i = 0; i < _linhas.Count; i++)
            {
                string[] l = _linhas[i];
                try
                {
                    Resultado r = tipo switch
                    {
                        "Clientes" => ImportarPessoa(l, cliente: true, pular),
                        "Fornecedores" => ImportarPessoa(l, cliente: false, pular),
                        "Produtos" => ImportarProduto(l, pular),
                        "Contas a Receber" => ImportarTitulo(l, "RECEBER"),
                        "Contas a Pagar" => ImportarTitulo(l, "PAGAR"),
                        _ => Resultado.Erro
                    };
                    // Validation failures returned as Erro are counted without a message; only
                    // exceptions add text.
                    if (r == Resultado.Ok) ok++; else if (r == Resultado.Pulado) pulados++; else erros++;
                }
                catch (Exception ex)
                {
                    erros++;
                    // At most 12 messages are kept for the summary; i + 2 counts the header as row
                    // 1 and the first loaded data row as row 2.
                    if (msgs.Count < 12) msgs.Add($"Linha {i + 2}: {ex.Message}");
                }
            }
        }
        finally { Cursor = Cursors.Default; }

        _lblStatus.Text = $"Concluído: {ok} importado(s) · {pulados} pulado(s) · {erros} erro(s).";
        string resumo = $"Importação concluída.\n\n✓ Importados: {ok}\n↷ Pulados (já existiam): {pulados}\n✗ Erros: {erros}";
        if (msgs.Count > 0) resumo += "\n\nAlguns erros:\n• " + string.Join("\n• ", msgs);
        // The summary icon becomes a warning whenever at least one row failed.
        MessageBox.Show(this, resumo, "Importar", MessageBoxButtons.OK, erros > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private Resultado ImportarPessoa(string[] l, bool cliente, bool pular)
    {
        // Digits only, so "123.456.789-09" becomes "12345678909"; this form decides the person
        // type and the duplicate lookup, while the saved CpfCnpj keeps the text as it appears in
        // the file.
        string doc = SoDigitos(Valor(l, "documento"));
        string nome = Valor(l, "nome");
        // A blank name fails the row before any lookup or write.
        if (string.IsNullOrWhiteSpace(nome)) return Resultado.Erro;
        // 14 digits mean J and 11 mean F; any other length, including none, falls back to F for
        // clients and J for suppliers.
        string tipo = doc.Length == 14 ? "J" : doc.Length == 11 ? "F" : (cliente ? "F" : "J");
        // The duplicate check runs only when skipping is on and a document exists; rows without a
        // document are never looked up.
        if (pular && doc.Length > 0)
        {
            if (!cliente && FornecedorRepositorio.ObterPorDocumento(doc) is not null) return Resultado.Pulado;
            if (cliente && ClienteRepositorio.ObterPorDocumento(doc) is not null) return Resultado.Pulado;
        }
        if (cliente)
            ClienteRepositorio.Salvar(new Cliente
            {
                TipoPessoa = tipo, CpfCnpj = Valor(l, "documento"), RazaoSocial = nome, Fantasia = Valor(l, "fantasia"),
                InscricaoEstadual = Valor(l, "ie"), Telefone = Valor(l, "telefone"), Celular = Valor(l, "celular"),
                Email = Valor(l, "email"), Cep = Valor(l, "cep"), Logradouro = Valor(l, "logradouro"), Numero = Valor(l, "numero"),
                Bairro = Valor(l, "bairro"), Municipio = Valor(l, "municipio"), Uf = Valor(l, "uf").ToUpperSafe(), Observacoes = Valor(l, "obs")
            });
        else
            FornecedorRepositorio.Salvar(new Fornecedor
            {
                TipoPessoa = tipo, CpfCnpj = Valor(l, "documento"), RazaoSocial = nome, Fantasia = Valor(l, "fantasia"),
                InscricaoEstadual = Valor(l, "ie"), Telefone = Valor(l, "telefone"), Celular = Valor(l, "celular"),
                Email = Valor(l, "email"), Cep = Valor(l, "cep"), Logradouro = Valor(l, "logradouro"), Numero = Valor(l, "numero"),
                Bairro = Valor(l, "bairro"), Municipio = Valor(l, "municipio"), Uf = Valor(l, "uf").ToUpperSafe(), Observacoes = Valor(l, "obs")
            });
        return Resultado.Ok;
    }

    private Resultado ImportarProduto(string[] l, bool pular)
    {
        // Name is the only required product field; a blank one fails the row.
        string nome = Valor(l, "nome");
        if (string.IsNullOrWhiteSpace(nome)) return Resultado.Erro;
        string codigo = Valor(l, "codigo"), barras = Valor(l, "barras");
        // Barcode, code and name go to the lookup together, so what counts as an existing product
        // is decided by ObterPorReferencia.
        if (pular && ProdutoRepositorio.ObterPorReferencia(barras, codigo, nome) is not null) return Resultado.Pulado;
        // Cost is parsed once and reused for both the product and the opening stock entry.
        decimal custo = Dec(Valor(l, "custo"));
        // Salvar's return is taken as the new product's id, which the stock entry below needs.
        int id = ProdutoRepositorio.Salvar(new Produto
        {
            Codigo = codigo, CodigoBarras = barras, Nome = nome, Grupo = Valor(l, "grupo"),
            UnidadeSaida = string.IsNullOrWhiteSpace(Valor(l, "unidade")) ? "UN" : Valor(l, "unidade"),
            Custo = custo, PrecoVenda = Dec(Valor(l, "preco")), PrecoAtacado = Dec(Valor(l, "precoatacado")),
            SaldoIdeal = Dec(Valor(l, "saldoideal")), Ncm = Valor(l, "ncm"),
            Saldo = 0m // saldo inicial entra pela movimentação abaixo
        });
        // Any nonzero quantity, including a negative one, is posted as an entry movement at the
        // row's cost, so opening stock comes from a movement rather than from the product record.
        decimal saldo = Dec(Valor(l, "saldo"));
        if (saldo != 0)
            MovimentacaoEstoqueRepositorio.Entrada(id, saldo, "Saldo inicial (importação)", custo, "Importação", "");
        return Resultado.Ok;
    }

    private Resultado ImportarTitulo(string[] l, string tipoTitulo)
    {
        string pessoa = Valor(l, "pessoa");
        decimal valor = Dec(Valor(l, "valor"));
        // Rows with no person, or with a value of zero or less (including text Dec cannot read,
        // which becomes 0), fail.
        if (string.IsNullOrWhiteSpace(pessoa) || valor <= 0) return Resultado.Erro;
        // An empty paid value becomes 0.
        decimal pago = Dec(Valor(l, "valorpago"));
        // Each row becomes a single installment tagged with origin IMPORTACAO, with no duplicate
        // lookup; dates pass through Data, so an unreadable date is stored as typed, and a blank
        // description gets a default by title type.
        TituloRepositorio.Salvar(new Titulo
        {
            Tipo = tipoTitulo, OrigemTipo = "IMPORTACAO", Parcela = 1,
            PessoaNome = pessoa, Documento = Valor(l, "documento"),
            Descricao = string.IsNullOrWhiteSpace(Valor(l, "descricao")) ? (tipoTitulo == "RECEBER" ? "Recebível importado" : "Conta importada") : Valor(l, "descricao"),
            Emissao = Data(Valor(l, "emissao")), Vencimento = Data(Valor(l, "vencimento")),
            Valor = valor, ValorPago = pago, Especie = Valor(l, "especie")
        });
        return Resultado.Ok;
    }

    // ========================= utilitários =========================

    private static string SoDigitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private static decimal Dec(string? s)
    {
        // Blank or null input gives 0.
        s = (s ?? "").Trim();
        if (s.Length == 0) return 0m;
        // Mantém apenas dígitos, vírgula, ponto e sinal.
        s = new string(s.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray());
        // Input with no digits, separators or minus sign, such as "R$", ends up empty and gives 0.
        if (s.Length == 0) return 0m;
        // With both marks the dot is taken as thousands, so "R$ 1.234,56" filters to "1.234,56"
        // and becomes "1234.56"; with only dots nothing is replaced and the dot stays decimal, so
        // "1.234" reads as 1.234.
        bool temVirgula = s.Contains(',');
        bool temPonto = s.Contains('.');
        if (temVirgula && temPonto) s = s.Replace(".", "").Replace(",", "."); // 1.234,56
        else if (temVirgula) s = s.Replace(",", ".");                          // 2,5
        // Invariant culture matches the dot form built above; anything still malformed, such as
        // "1-2", yields 0 instead of an error.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;
    }

    /// <summary>Aceita dd/MM/yyyy, yyyy-MM-dd, dd-MM-yyyy, d/M/yyyy — grava sempre dd/MM/yyyy.</summary>
    private static string Data(string? s)
    {
        // Blank dates stay blank.
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        // TryParseExact takes the first matching pattern; the day-first ones precede "MM/dd/yyyy",
        // which only wins when a day-first reading is impossible, e.g. "12/31/2026".
        string[] fmts = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yy", "MM/dd/yyyy" };
        // Only the part before the first space is matched exactly, so "01/10/2026 00:00:00" still
        // parses; the full text is then tried with the pt-BR culture.
        if (DateTime.TryParseExact(s.Split(' ')[0], fmts, PtBr, DateTimeStyles.None, out DateTime dt))
            return dt.ToString("dd/MM/yyyy");
        if (DateTime.TryParse(s, PtBr, DateTimeStyles.None, out dt))
            return dt.ToString("dd/MM/yyyy");
        // Text no pattern accepts is returned unchanged rather than rejected.
        return s;
    }

    /// <summary>Lê um CSV tolerando ';' (Excel BR) ou ',' ou tab, com aspas; gera cabeçalho + linhas.</summary>
    private static (List<string> Cabec, List<string[]> Linhas) LerCsv(string caminho)
    {
        // The whole file is read into memory at once.
        byte[] bytes = File.ReadAllBytes(caminho);
        string texto;
        // Strict UTF-8 decoding throws on invalid bytes, and that exception is what sends a file
        // to the Latin-1 fallback.
        try { texto = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
        catch { texto = Encoding.Latin1.GetString(bytes); } // ANSI/Latin-1 caso não seja UTF-8
        // A leading BOM survives decoding as U+FEFF and would otherwise stick to the first header
        // name and spoil its alias match.
        if (texto.Length > 0 && texto[0] == '\uFEFF') texto = texto[1..];

        // CRLF and lone CR become LF before splitting; empty records are dropped, so blank lines
        // vanish, while a line of only delimiters survives until the check below.
        var linhasBrutas = SepararRegistros(texto.Replace("\r\n", "\n").Replace('\r', '\n'))
                                .Where(x => x.Length > 0).ToList();
        if (linhasBrutas.Count == 0) return (new List<string>(), new List<string[]>());

        // The delimiter is chosen from the header alone and used for every row.
        char delim = DetectarDelim(linhasBrutas[0]);
        var cabec = Dividir(linhasBrutas[0], delim).ToList();
        var linhas = new List<string[]>();
        for (int i = 1; i < linhasBrutas.Count; i++)
        {
            string[] campos = Dividir(linhasBrutas[i], delim);
            // Rows whose cells are all blank, such as ";;;", are skipped; cell counts are not
            // checked against the header.
            if (campos.Any(c => c.Trim().Length > 0)) linhas.Add(campos);
        }
        return (cabec, linhas);
    }

    /// <summary>Separa o texto em registros por quebra de linha, mantendo quebras dentro de aspas no campo.</summary>
    private static List<string> SepararRegistros(string texto)
    {
        var registros = new List<string>();
        var atual = new StringBuilder();
        bool emAspas = false;
        foreach (char ch in texto)
        {
            // Every quote flips the state, so an escaped pair flips twice and leaves it unchanged;
            // quotes stay in the record for Dividir to interpret.
            if (ch == '"') emAspas = !emAspas;
            // A newline inside quotes stays part of the current record.
            if (ch == '\n' && !emAspas) { registros.Add(atual.ToString()); atual.Clear(); }
            else atual.Append(ch);
        }
        // The last record is added even without a trailing newline; the empty one left by a final
        // newline is filtered out by LerCsv.
        registros.Add(atual.ToString());
        return registros;
    }

    private static char DetectarDelim(string cabecalho)
    {
        int pv = cabecalho.Count(c => c == ';'), tb = cabecalho.Count(c => c == '\t'), vi = cabecalho.Count(c => c == ',');
        // Ties go to ';', then tab; a header with none of the three, such as a single column,
        // yields ';'. "Nome;Valor,Pago" has one ';' and one ',' and picks ';'.
        if (pv >= vi && pv >= tb) return ';';
        if (tb >= vi) return '\t';
        return ',';
    }

    /// <summary>Separa uma linha CSV respeitando aspas: dentro de aspas o separador e "" (aspas dobrada)
    /// são tratados como caractere literal ("50,00" → "50,00").</summary>
    private static string[] Dividir(string linha, char delim)
    {
        // With ';' the line a;"b;c";"x""y" splits into a, b;c and x"y.
        var campos = new List<string>();
        var atual = new StringBuilder();
        bool emAspas = false;
        for (int i = 0; i < linha.Length; i++)
        {
            char ch = linha[i];
            if (ch == '"')
            {
                // A doubled quote inside a quoted field is a literal quote and the second one is
                // consumed; any other quote toggles the state, even mid-field.
                if (emAspas && i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; }
                else emAspas = !emAspas;
            }
            else if (ch == delim && !emAspas)
            {
                campos.Add(atual.ToString());
                atual.Clear();
            }
            else atual.Append(ch);
        }
        // The last field is always added, so a trailing delimiter yields an extra empty field and
        // an empty line yields one empty field.
        campos.Add(atual.ToString());
        return campos.ToArray();
    }
}

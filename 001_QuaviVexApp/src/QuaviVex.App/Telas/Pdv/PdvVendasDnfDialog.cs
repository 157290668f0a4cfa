/*
 * Shows the sales recorded without a fiscal note (DNF), filtered by text, cash register and
 * period, and lets the operator reprint, cancel or turn them into NFC-e or NF-e notes. Recarregar
 * is the hub: it reloads `_dados` from VendaRepositorio and `_notas` from NotaFiscalRepositorio,
 * rebuilds the grid, and refreshes the totals and the NF-e button. Every action resolves its
 * targets through Alvos, which uses the checked rows or, failing that, the current row. Each
 * action then checks `_notas` to skip sales that already have an authorized note. Actions that
 * change data finish by calling Recarregar, so the grid and `_notas` match the database again.
 */
using System.Globalization;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// PDV — vendas sem nota (DNF).
/// </summary>
public sealed class PdvVendasDnfDialog : Form
{
    private readonly TextBox _txt;
    private readonly CheckBox _chkTodosCaixas;
    private readonly ComboBox _cboPeriodo;
    private readonly DataGridView _grid;
    private readonly Label _lblRodape;
    private readonly Label _lblFiscalTopo;      // fiscal DESTACADO no topo do painel
    private Panel? _topo;
    /// <summary>
    /// Sales from the last Recarregar, in the same order as the grid rows. Marcadas uses its count
    /// as an upper bound on the row index.
    /// </summary>
    private List<Venda> _dados = new();
    /// <summary>
    /// Only covers the sales loaded by the last Recarregar. Until the next reload it does not
    /// reflect notes issued elsewhere.
    /// </summary>
    private Dictionary<int, (string Modelo, int Numero)> _notas = new();   // vendas que JÁ viraram nota fiscal (mapa venda → NF), pra marcar e evitar cobrança dupla
    private Button _btnNfe = null!;   // "Emitir NF-e" — habilitado conforme a seleção (cliente com CNPJ)
    /// <summary>
    /// Toggle state for MarcarTodos. Recarregar does not reset it, even though it adds every row
    /// unchecked.
    /// </summary>
    private bool _todosMarcados;
    /// <summary>
    /// Money is formatted with "N2" in this culture, so 1234.5 is shown as "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public PdvVendasDnfDialog()
    {
        _txt = new TextBox { Font = new Font("Segoe UI", 11f) };
        _txt.BorderStyle = BorderStyle.FixedSingle;

        _chkTodosCaixas = UiTheme.Checkbox("Todos os caixas");
        _cboPeriodo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10f),
            FlatStyle = FlatStyle.Flat,
        };
        _grid = new DataGridView();
        _lblRodape = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Texto };
        _lblFiscalTopo = new Label { AutoSize = true, Font = UiTheme.Negrito, ForeColor = UiTheme.Acento, BackColor = Color.Transparent };

        Text = "Vendas sem nota (DNF)";
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = UiTheme.Fundo;
        Font = UiTheme.Base;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;

        Icon? icone = UiTheme.IconeApp();
        if (icone != null) { Icon = icone; ShowIcon = true; }

        MinimizeBox = MaximizeBox = false;
        ClientSize = new Size(1060, 580);
        PdvModal.LimitarATela(this);

        // ===== filtros =====
        Panel topo = new() { Dock = DockStyle.Top, Height = 54, BackColor = UiTheme.Fundo };
        _txt.SetBounds(16, 13, 320, 28);
        _txt.PlaceholderText = "Filtrar por número ou cliente…";
        // Every keystroke runs a full reload of up to 500 sales.
        _txt.TextChanged += (_, _) => Recarregar();

        _chkTodosCaixas.SetBounds(352, 15, 150, 24);
        // Set before the CheckedChanged handler is attached, so no reload fires here. The first
        // load happens at the end of the constructor.
        _chkTodosCaixas.Checked = true;
        _chkTodosCaixas.CheckedChanged += (_, _) => Recarregar();

        Label lblPeriodo = new() { Text = "Período:", AutoSize = true, ForeColor = UiTheme.Sub, Location = new Point(516, 18) };
        _cboPeriodo.Items.AddRange(new object[] { "Hoje", "Últimos 7 dias", "Este mês", "Tudo" });
        // As with the checkbox, this is set before SelectedIndexChanged is attached, so it does
        // not trigger Recarregar.
        _cboPeriodo.SelectedIndex = 0;    // Hoje
        _cboPeriodo.SetBounds(576, 13, 160, 28);
        _cboPeriodo.SelectedIndexChanged += (_, _) => Recarregar();

        // A seção fiscal fica no TOPO, à direita, em destaque (mesma cor do rodapé).
        _lblFiscalTopo.Location = new Point(760, 18);
        topo.Controls.AddRange(new Control[] { _txt, _chkTodosCaixas, lblPeriodo, _cboPeriodo, _lblFiscalTopo });
        // Kept so PosFiscalTopo can read the panel width. Until this line it is null, and
        // PosFiscalTopo returns without doing anything.
        _topo = topo;
        topo.Resize += (_, _) => PosFiscalTopo();

        // ===== grade =====
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Column positions matter: Marcadas and MarcarTodos read the checkbox at Cells[0], and
        // Recarregar styles the status at Cells[5]. Only this first column is editable.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "✓", FillWeight = 5, ReadOnly = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Número", FillWeight = 12, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Data", FillWeight = 22, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Cliente", FillWeight = 36, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Situação", FillWeight = 14, ReadOnly = true });
        _grid.ReadOnly = false;
        // Commits the checkbox edit at once, so Cells[0].Value already holds the new state when
        // Marcadas or AtualizarBotaoNfe read it. Without this, the click would stay pending until
        // the cell left edit mode.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerDetalhes(); };

        // ===== rodapé =====
        Panel rodape = new() { Dock = DockStyle.Bottom, Height = 98, BackColor = Color.White };
        rodape.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        Button btnVer = UiTheme.BotaoSecundario("Ver Detalhes");
        Button btnReimprimir = UiTheme.BotaoPrimario("Reimprimir", UiTheme.Primaria);
        Button btnTodos = UiTheme.BotaoSecundario("Marcar todos");
        Button btnNfce = UiTheme.BotaoPrimario("Emitir NFC-e", UiTheme.Acento);     // transforma em nota fiscal
        _btnNfe = UiTheme.BotaoPrimario("Emitir NF-e", UiTheme.Primaria);          // venda de VERDADE pra empresa (CNPJ)
        Button btnCancelar = UiTheme.BotaoPrimario("Cancelar", UiTheme.Vermelho);
        btnVer.Size = new Size(120, 40);
        btnReimprimir.Size = new Size(120, 40);
        btnTodos.Size = new Size(125, 40);
        btnNfce.Size = new Size(135, 40);       // fiscal DESTACADA; os botões operacionais não mudaram
        _btnNfe.Size = new Size(125, 40);
        btnCancelar.Size = new Size(120, 40);
        btnVer.Click += (_, _) => VerDetalhes();
        btnReimprimir.Click += (_, _) => Reimprimir();
        btnTodos.Click += (_, _) => MarcarTodos();
        btnNfce.Click += (_, _) => EmitirNfce();
        _btnNfe.Click += (_, _) => EmitirNfe();
        btnCancelar.Click += (_, _) => Cancelar();

        // as infos fiscais NÃO ficam mais no rodapé (migraram pro topo); só o rodapé operacional aqui.
        Panel rodInfo = new() { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.White };
        _lblRodape.Location = new Point(16, 5);
        rodInfo.Controls.Add(_lblRodape);
        Panel rodBtns = new() { Dock = DockStyle.Fill, BackColor = Color.White };    // a ordem das ações NÃO mudou
        rodBtns.Controls.Add(UiTheme.BarraDireita(new Control[] { btnCancelar, _btnNfe, btnNfce, btnTodos, btnReimprimir, btnVer }));
        rodape.Controls.Add(rodInfo);
        rodape.Controls.Add(rodBtns);

        // The NF-e button depends on Alvos, so it is re-evaluated whenever the current row
        // changes.
        _grid.SelectionChanged += (_, _) => AtualizarBotaoNfe();

        // ===== montagem =====
        Panel conteudo = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 4), BackColor = UiTheme.Fundo };
        conteudo.Controls.Add(_grid);
        // WinForms docks in reverse order of addition. The top and bottom panels, added later, are
        // laid out first, and the Fill panel takes the space left between them.
        Controls.Add(conteudo);
        Controls.Add(rodape);
        Controls.Add(topo);
        PdvModal.Cabecalho(this, "Vendas sem nota (DNF)", "🧾", UiTheme.Laranja);

        Recarregar();
        AtualizarBotaoNfe();
        Shown += (_, _) => { if (_grid.Rows.Count > 0) _grid.Focus(); };
    }

    /// <summary>
    /// The sale stored in the current row's Tag. It is null when there is no current row.
    /// </summary>
    private Venda? Selecionada =>
        _grid.CurrentRow?.Tag as Venda;

    private void Recarregar()
    {
        int caixa = _chkTodosCaixas.Checked ? 0 : EstacaoLocal.Atual.NumeroCaixa;
        DateTime hoje = DateTime.Today;
        // Maps the period combo to a start date. "Últimos 7 dias" starts six days back, so today
        // counts as the seventh day. "Este mês" starts on day 1 of the current month. "Tudo" has
        // no start.
        DateTime? inicio = _cboPeriodo.SelectedIndex switch
        {
            0 => hoje,
            1 => hoje.AddDays(-6),
            2 => new DateTime(hoje.Year, hoje.Month, 1),
            _ => null,
        };
        string? de = inicio.HasValue ? inicio.Value.ToString("yyyy-MM-dd") : null;
        // "Tudo" sends both bounds as null. Every other option ends at today. Both dates are sent
        // as yyyy-MM-dd text.
        string? ate = _cboPeriodo.SelectedIndex == 3 ? null : hoje.ToString("yyyy-MM-dd");
        // At most 500 sales are listed, whatever the filters.
        _dados = VendaRepositorio.ListarDnf(_txt.Text, caixa, de, ate, 500).ToList();
        _notas = NotaFiscalRepositorio.AutorizadasPorVenda(_dados.Select(v => v.Id));

        _grid.Rows.Clear();
        decimal total = 0, totalFiscal = 0;          // rodapé com TOTAL e TOTAL FISCAL
        int qtd = 0, qtdFiscal = 0;
        foreach (Venda v in _dados)
        {
            // Cancelled sales stay in the list, shown in red, but are left out of the count and
            // the total.
            bool cancelada = v.Status == "CANCELADO";
            if (!cancelada) { total += v.ValorTotal; qtd++; }
            // A sale counts as fiscal only when it is not cancelled and `_notas` holds a note for
            // it.
            bool fiscal = !cancelada && _notas.TryGetValue(v.Id, out _);
            // Model "55" is labelled NF-e; any other model is labelled NFC-e with its number.
            string situacao = cancelada ? "CANCELADA"
                : fiscal ? (_notas[v.Id].Modelo == "55" ? $"→ NF-e nº {_notas[v.Id].Numero}" : $"→ NFC-e nº {_notas[v.Id].Numero}")
                : "DNF (sem nota)";
            if (fiscal) { totalFiscal += v.ValorTotal; qtdFiscal++; }
            // Values follow the column order. The checkbox always starts unchecked.
            int i = _grid.Rows.Add(false, v.Numero, v.Data, v.ClienteNome, "R$ " + v.ValorTotal.ToString("N2", PtBr), situacao);
            DataGridViewRow row = _grid.Rows[i];
            // Selecionada and Marcadas read the sale back from this Tag.
            row.Tag = v;
            if (cancelada) row.DefaultCellStyle.ForeColor = UiTheme.Vermelho;
            else if (fiscal) { row.Cells[5].Style.ForeColor = _notas[v.Id].Modelo == "55" ? UiTheme.Primaria : UiTheme.Acento; row.Cells[5].Style.Font = UiTheme.Negrito; }
        }

        string escopo = (_chkTodosCaixas.Checked ? "Todos os caixas" : EstacaoLocal.Atual.Rotulo) + " · " + _cboPeriodo.Text;
        // Without the "Visualizar Totais" permission, the footer shows only the count and the top
        // label stays empty.
        bool mostraValores = Permissoes.Pdv("Visualizar Totais");    // valores respeitam a permissão do operador
        _lblRodape.Text = mostraValores
            ? $"{escopo}  —  {qtd} venda(s)  ·  Total: R$ {total.ToString("N2", PtBr)}"
            : $"{escopo}  —  {qtd} venda(s)";
        // Stays empty when there is no fiscal sale, so nothing shows on the right of the filter
        // bar.
        _lblFiscalTopo.Text = (mostraValores && qtdFiscal > 0)
            ? $"✔ {qtdFiscal} já virou nota: R$ {totalFiscal.ToString("N2", PtBr)}"
            : "";
        // The label is AutoSize, so new text changes its width. It is repositioned after every
        // text change.
        PosFiscalTopo();
        AtualizarBotaoNfe();
    }

    /// <summary>Mantém os totais fiscais colados à direita do painel, sem invadir o campo de busca.</summary>
    private void PosFiscalTopo()
    {
        if (_topo == null) return;
        // Right-aligns the label with a 24-pixel margin but never moves it left of 760, past the
        // period combo that ends at 736. Example: panel width 1060 and label width 200 give 836;
        // with a label width of 400 the result is 636, which is raised to 760.
        int x = Math.Max(760, _topo.Width - _lblFiscalTopo.Width - 24);
        _lblFiscalTopo.Location = new Point(x, 18);
    }

    private void VerDetalhes()
    {
        // Does nothing when no row is current.
        if (Selecionada is not { } v) return;
        using PdvVendaDetalheDialog dlg = new(v, null);
        dlg.ShowDialog(this);
    }

    private void MarcarTodos()
    {
        // Each click flips between checking and unchecking every row.
        _todosMarcados = !_todosMarcados;
        foreach (DataGridViewRow r in _grid.Rows) r.Cells[0].Value = _todosMarcados;
    }

    private IEnumerable<Venda> Marcadas()
    {
        // Bounded by both the grid row count and `_dados`, so a row without a matching sale is
        // never read.
        for (int i = 0; i < _grid.Rows.Count && i < _dados.Count; i++)
            if (_grid.Rows[i].Cells[0].Value is bool b && b) yield return (Venda)_grid.Rows[i].Tag;
    }

    private List<Venda> Alvos()
    {
        List<Venda> marcadas = Marcadas().ToList();
        // Checked rows take priority. Only when none is checked does the current row become the
        // single target; with neither, the list is empty.
        if (marcadas.Count > 0) return marcadas;
        return Selecionada is { } v ? new List<Venda> { v } : new List<Venda>();
    }

    private void Reimprimir()
    {
        List<Venda> alvos = Alvos();
        if (alvos.Count == 0)
        {
            MessageBox.Show(this, "Marque (✓) ou selecione ao menos uma venda.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int ok = 0;
        Cursor = Cursors.WaitCursor;
        foreach (Venda v in alvos)
        {
            try
            {
                // Reimpressão com os mesmos pagamentos e o nº da venda.
                CupomNfcePrinter.ImprimirDnf(v, VendaRepositorio.Pagamentos(v.Id), 0m, v.Numero, false, false);
                ok++;
            }
            catch { /* impressora ausente: segue a próxima */ }
        }
        Cursor = Cursors.Default;
        // A single reprint gives no message; only batches get the "x de y" summary.
        if (alvos.Count > 1)
            MessageBox.Show(this, $"{ok} de {alvos.Count} comprovante(s) reimpresso(s).", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Cancelar()
    {
        // Alvos is evaluated twice: once to count the targets that already have a note, and again
        // to keep only the cancellable ones.
        int jaFiscal = Alvos().Count(v => v.Status != "CANCELADO" && _notas.ContainsKey(v.Id));
        List<Venda> alvos = Alvos().Where(v => v.Status != "CANCELADO" && !_notas.ContainsKey(v.Id)).ToList();       // nota autorizada não se cancela com venda
        if (alvos.Count == 0)
        {
            MessageBox.Show(this, jaFiscal > 0
                ? "Essa(s) venda(s) já viraram nota fiscal. Cancele pela nota (Faturamento → Cancelar NF-e, ou Gestão de NFC-e) — cancelar só a venda aqui deixaria a nota autorizada na SEFAZ."
                : "Marque (✓) ou selecione ao menos uma venda não cancelada.", "Cancelar venda (DNF)",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        decimal soma = alvos.Sum(v => v.ValorTotal);
        string aviso = jaFiscal > 0 ? $"\n\n({jaFiscal} já virou nota fiscal e será ignorada — cancele pela nota.)" : "";
        // Only an explicit "Yes" goes ahead. The message lists the count and the sum of the sales
        // that will actually be cancelled.
        if (MessageBox.Show(this, $"Cancelar {alvos.Count} venda(s) (R$ {soma.ToString("N2", PtBr)})?\n\n" +
                "O estoque será devolvido e os lançamentos no caixa e contas a receber serão removidos." + aviso,
                "Cancelar venda (DNF)", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        int ok = 0;
        Cursor = Cursors.WaitCursor;
        foreach (Venda v in alvos)
        {
            // A failing cancellation is skipped and left out of `ok`. The next sale is still
            // tried.
            try { VendaRepositorio.CancelarVenda(v.Id); ok++; }
            catch { /* segue a próxima */ }
        }
        Cursor = Cursors.Default;
        // Reloading turns the cancelled rows red and takes them out of the totals.
        Recarregar();
        if (alvos.Count > 1)
            MessageBox.Show(this, $"{ok} de {alvos.Count} venda(s) cancelada(s).", "PDV",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Transforma a(s) venda(s) DNF marcada(s) (ou a selecionada) em NFC-e fiscal.
    /// O caixa NÃO é mexido: é só a mesma venda ganhando nota. Depois de emitida, ela passa a
    /// aparecer aqui marcada "→ NFC-e nº …".
    /// </summary>
    private void EmitirNfce()
    {
        // The same "Mudar tipo Emissão" permission gates both NFC-e and NF-e emission.
        if (!Permissoes.Pdv("Mudar tipo Emissão"))
        {
            MessageBox.Show(this, "Você não tem permissão para emitir nota fiscal.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Sales that already have a note are only counted here, so the confirmation can say how
        // many will be ignored.
        int jaFiscal = Alvos().Count(v => v.Status != "CANCELADO" && _notas.ContainsKey(v.Id));       // já tem nota: pular (não duplica)
        List<Venda> alvos = Alvos().Where(v => v.Status != "CANCELADO" && !_notas.ContainsKey(v.Id)).ToList();
        if (alvos.Count == 0)
        {
            MessageBox.Show(this, jaFiscal > 0
                ? "A(s) venda(s) selecionada(s) já viraram nota fiscal — não dá para emitir de novo."
                : "Marque (✓) ou selecione ao menos uma venda não cancelada.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string aviso = jaFiscal > 0 ? $"\n\n({jaFiscal} já tem nota e será ignorada.)" : "";
        if (MessageBox.Show(this, $"Transformar {alvos.Count} venda(s) em NFC-e fiscal?\n\n" +
                "O estoque e o caixa NÃO mudam — apenas é emitida a nota fiscal de cada venda." + aviso,
                "Emitir NFC-e", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int ok = 0;
        List<string> falhas = new();
        Cursor = Cursors.WaitCursor;
        foreach (Venda v in alvos)
        {
            try
            {
                // Only a returned note with status "AUTORIZADA" counts as emitted. A null result
                // or any other status is recorded as a failure with its cStat and Motivo.
                NotaFiscal? nota = NotaFiscalService.EmitirNfceDaVenda(v.Id);
                if (nota != null && nota.Status == "AUTORIZADA")
                {
                    // Autorizada: imprime o cupom da NFC-e para o cliente.
                    try
                    {
                        // Printing errors are swallowed. The note still counts as emitted.
                        CupomNfcePrinter.Imprimir(nota, v, VendaRepositorio.Pagamentos(v.Id), 0m, false, false);
                    }
                    catch
                    {
                        // NFC-e sem impressão NÃO é falha.
                    }
                    ok++;
                }
                else falhas.Add($"Nº {v.Numero}: cStat {nota?.CStat} — {nota?.Motivo}");
            }
            catch (Exception ex) { falhas.Add($"Nº {v.Numero}: {ex.Message}"); }
        }
        Cursor = Cursors.Default;
        // After the reload, emitted sales show "→ NFC-e nº" and are excluded from later emissions.
        Recarregar();
        string msg = $"{ok} de {alvos.Count} NFC-e emitida(s).";
        if (falhas.Count > 0)
            msg += "\n\nNão emitidas:\n" + string.Join("\n", falhas.Take(10));
        MessageBox.Show(this, msg, "Emitir NFC-e", MessageBoxButtons.OK, falhas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    // ===== teclado =====
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Enter, F7 and Delete act only while the grid has focus, so typing in the filter box is
        // not hijacked. F3 and Escape work anywhere in the dialog.
        switch (keyData)
        {
            case Keys.Enter:
                if (_grid.Focused) { VerDetalhes(); return true; }
                break;
            case Keys.F7:
                if (_grid.Focused) { Reimprimir(); return true; }
                break;
            case Keys.Delete:
                if (_grid.Focused) { Cancelar(); return true; }
                break;
            case Keys.F3:
                _txt.Focus(); _txt.SelectAll(); return true;
            case Keys.Escape:
                Close(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ===== NF-e: venda de verdade pra empresa (CNPJ) =====

    /// <summary>A NF-e modelo 55 exige CNPJ do destinatário — só faz sentido pra venda feita pra empresa.</summary>
    private static bool EhClienteCnpj(Venda v)
    {
        // A ClienteId of zero or less means the sale has no customer, so it cannot get an NF-e.
        if (v.ClienteId <= 0) return false;
        Cliente? c = ClienteRepositorio.Obter(v.ClienteId);
        if (c == null) return false;
        // Accepts the document if EhCnpj recognizes it, or if the customer is type "J" and the
        // document has 14 digits once cleaned.
        return Formatadores.EhCnpj(c.CpfCnpj) || (c.TipoPessoa == "J" && Formatadores.LimparDocumento(c.CpfCnpj).Length == 14);
    }

    /// <summary>Habilita "Emitir NF-e" quando há ao menos uma venda selecionada apta (não cancelada, sem nota, de cliente com CNPJ).</summary>
    private void AtualizarBotaoNfe()
    {
        List<Venda> alvos = Alvos();
        // Enabled if at least one target is eligible. Each candidate costs a ClienteRepositorio
        // lookup on every selection change and reload.
        _btnNfe.Enabled = alvos.Count > 0 && alvos.Any(v => v.Status != "CANCELADO" && !_notas.ContainsKey(v.Id) && EhClienteCnpj(v));
    }

    private void EmitirNfe()
    {
        if (!Permissoes.Pdv("Mudar tipo Emissão"))
        {
            MessageBox.Show(this, "Você não tem permissão para emitir nota fiscal.", "PDV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Cancelled sales are dropped first. The rest are split into already noted, without CNPJ,
        // and eligible.
        List<Venda> marcadas = Alvos().Where(v => v.Status != "CANCELADO").ToList();
        int jaFiscal = marcadas.Count(v => _notas.ContainsKey(v.Id));
        int semCnpj = marcadas.Count(v => !_notas.ContainsKey(v.Id) && !EhClienteCnpj(v));
        List<Venda> alvos = marcadas.Where(v => !_notas.ContainsKey(v.Id) && EhClienteCnpj(v)).ToList();

        if (alvos.Count == 0)
        {
            // The "already noted" message is shown only when no target was left out for lacking a
            // CNPJ. Any other empty case explains the CNPJ requirement.
            MessageBox.Show(this, jaFiscal > 0 && semCnpj == 0
                ? "A(s) venda(s) selecionada(s) já viraram nota fiscal — não dá para emitir de novo."
                : "A NF-e (modelo 55) exige um cliente com CNPJ no cadastro.\n\nMarque (✓) ou selecione uma venda feita para uma empresa (CNPJ).",
                "Emitir NF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        string aviso = (semCnpj > 0 ? $"\n\n({semCnpj} venda(s) sem CNPJ serão ignoradas.)" : "")
                     + (jaFiscal > 0 ? $"\n({jaFiscal} já tem nota e será ignorada.)" : "");
        if (MessageBox.Show(this, $"Emitir NF-e (modelo 55) de {alvos.Count} venda(s)?\n\n" +
                "O estoque e o caixa NÃO mudam — apenas é emitida a nota fiscal de cada venda." + aviso,
                "Emitir NF-e", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int ok = 0;
        List<string> falhas = new();
        // Keeps the last authorized note, so a single emission can open its DANFE right away.
        NotaFiscal? ultima = null;
        Cursor = Cursors.WaitCursor;
        foreach (Venda v in alvos)
        {
            try
            {
                // Success means a non-null note with status "AUTORIZADA". Anything else goes into
                // `falhas` with its cStat and Motivo.
                NotaFiscal? nota = NotaFiscalService.EmitirDaVenda(v.Id);
                if (nota != null && nota.Status == "AUTORIZADA") { ultima = nota; ok++; }
                else falhas.Add($"Nº {v.Numero}: cStat {nota?.CStat} — {nota?.Motivo}");
            }
            catch (Exception ex) { falhas.Add($"Nº {v.Numero}: {ex.Message}"); }
        }
        Cursor = Cursors.Default;
        Recarregar();
        AtualizarBotaoNfe();

        // Uma nota só: já mostra o DANFE pra imprimir na hora, sem sair do PDV.
        if (ok == 1 && alvos.Count == 1 && ultima != null && ultima.Status == "AUTORIZADA"
            && ultima.XmlAutorizado is { Length: > 0 } xml)
        {
            try
            {
                // Builds the DANFE from the authorized XML and shows it in a viewer.
                QuestPDF.Infrastructure.IDocument pdf = DanfePdf.DocumentoDeXml(xml);
                using DanfeViewerDialog viewer = new(pdf, xml, $"DANFE NF-e {ultima.Numero}", $"DANFE-{ultima.Numero}", "DANFE");
                viewer.ShowDialog(this);
                // After the viewer closes, the method returns without the summary message. If the
                // DANFE fails to open, the summary is shown instead.
                return;
            }
            catch { /* não conseguiu abrir o DANFE: cai no resumo normal abaixo */ }
        }

        // Reports how many of the eligible sales were emitted. Sales skipped for lacking a CNPJ or
        // already having a note are not in this count.
        string msg = $"{ok} de {alvos.Count} NF-e emitida(s).";
        if (falhas.Count > 0)
            msg += "\n\nNão emitidas:\n" + string.Join("\n", falhas.Take(10));
        MessageBox.Show(this, msg, "Emitir NF-e", MessageBoxButtons.OK, falhas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
}

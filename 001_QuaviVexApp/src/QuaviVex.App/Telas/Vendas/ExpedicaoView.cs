/*
 * A Windows Forms panel lists the sales that need delivery, filtered by delivery status and by
 * courier. From it the user can move a selected sale one step forward or back in the delivery
 * flow, assign a courier, print a dispatch list or open the sale's details. Every filter change
 * and every completed action goes through Recarregar, which reloads _dados from
 * VendaRepositorio.Entregas and rebuilds the grid. Each grid row keeps its Venda in Tag, so
 * Selecionada can recover it. _entregadores feeds both the courier filter and the picker, and each
 * status change is saved with VendaRepositorio.AtualizarEntrega and then logged through Auditar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Vendas;

/// <summary>
/// Painel de expedição/entregas: mostra as vendas que precisam ser entregues,
/// com o fluxo Pendente → Separado → Em rota → Entregue, atribuição de entregador
/// e romaneio.
/// </summary>
public sealed class ExpedicaoView : UserControl
{
    /// <summary>
    /// Assigned through the out parameter of UiTheme.CabecalhoComInfo; Recarregar writes the
    /// delivery count and fee total into it.
    /// </summary>
    private Label _lblContagem;
    private readonly ComboBox _cboStatus = UiTheme.Combo();
    private readonly ComboBox _cboEntregador = UiTheme.Combo();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Holds the sales currently shown, after the local "open" filter. GerarRomaneio builds the
    /// dispatch list from this snapshot, so the list follows whatever filters are active.
    /// </summary>
    private List<Venda> _dados = new();
    private List<Entregador> _entregadores = new();
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public ExpedicaoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // ---------- Cabeçalho com contagem ----------
        var header = UiTheme.CabecalhoComInfo("transportadoras", "🚚", "Expedição / Entregas", out _lblContagem);

        // ---------- Filtros ----------
        var filtros = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = UiTheme.Fundo, Padding = new Padding(24, 8, 24, 8) };

        var lblStatus = new Label { Text = "Situação:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(24, 16) };
        _cboStatus.Location = new Point(96, 12);
        _cboStatus.Width = 170;
        // The item order is relied on by Recarregar: indexes 1–4 map to status codes, while 0 and
        // 5 send an empty status, and index 0 additionally drops delivered sales locally.
        _cboStatus.Items.AddRange(new object[] { "Em aberto (não entregues)", "Pendente", "Separado", "Em rota", "Entregue", "Todas" });
        // The index is set before the handler below is attached, so this assignment does not
        // trigger a reload while the control is still being built.
        _cboStatus.SelectedIndex = 0;
        _cboStatus.SelectedIndexChanged += (_, _) => Recarregar();

        var lblEntr = new Label { Text = "Entregador:", AutoSize = true, Font = UiTheme.Base, ForeColor = UiTheme.Sub, Location = new Point(288, 16) };
        _cboEntregador.Location = new Point(372, 12);
        _cboEntregador.Width = 200;
        // CarregarEntregadores clears the items and then selects index 0, which fires this
        // handler. So refilling the list already reloads the grid once before the explicit
        // Recarregar calls that follow it.
        _cboEntregador.SelectedIndexChanged += (_, _) => Recarregar();

        var atualizar = UiTheme.BotaoSecundario("Atualizar");
        atualizar.MinimumSize = new Size(0, 0);
        atualizar.SetBounds(590, 12, 110, 34);
        atualizar.Click += (_, _) => Recarregar();

        var entregadores = UiTheme.BotaoSecundario("Entregadores");
        entregadores.MinimumSize = new Size(0, 0);
        entregadores.Height = 34;
        entregadores.Width = 160;
        entregadores.Location = new Point(atualizar.Right + 12, 12);
        entregadores.Click += (_, _) =>
        {
            using var dlg = new EntregadorDialog();
            dlg.ShowDialog(FindForm());
            CarregarEntregadores();
            Recarregar();
        };

        filtros.Controls.AddRange(new Control[] { lblStatus, _cboStatus, lblEntr, _cboEntregador, atualizar, entregadores });

        // ---------- Grade ----------
        var wrap = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 24, 8) };
        _grid.Dock = DockStyle.Fill;
        UiTheme.EstilizarGrade(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(Col("Numero", "Venda nº", 12));
        _grid.Columns.Add(Col("Data", "Data", 14));
        _grid.Columns.Add(Col("Cliente", "Cliente", 26));
        _grid.Columns.Add(Col("Endereco", "Endereço de entrega", 38));
        _grid.Columns.Add(ColDir("Taxa", "Taxa", 12));
        _grid.Columns.Add(Col("Status", "Situação", 14));
        _grid.Columns.Add(Col("Entregador", "Entregador", 20));
        _grid.Columns.Add(Col("Previsao", "Previsão", 14));
        _grid.Columns.Add(Col("EntregueEm", "Entregue em", 16));
        _grid.CellDoubleClick += (_, e) =>
        {
            // A double-click on the header row gives RowIndex -1, so the check skips it.
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is Venda v)
                VerDetalhes(v);
        };
        wrap.Controls.Add(_grid);

        // ---------- Rodapé com ações ----------
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = UiTheme.Fundo, Padding = new Padding(24, 0, 8, 0) };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiTheme.Borda });

        var voltar = UiTheme.BotaoSecundario("◀ Voltar situação");
        voltar.Click += (_, _) => VoltarStatus();
        var avancar = UiTheme.BotaoPrimario("Avançar situação ▶", UiTheme.Acento);
        avancar.Click += (_, _) => AvancarStatus();
        var btnAtrib = UiTheme.BotaoSecundario("Atribuir entregador");
        btnAtrib.Click += (_, _) => AtribuirEntregador();
        var btnRomaneio = UiTheme.BotaoSecundario("Romaneio");
        btnRomaneio.Click += (_, _) => GerarRomaneio();
        var btnVer = UiTheme.BotaoSecundario("Ver detalhes");
        btnVer.Click += (_, _) => { var v = Selecionada(); if (v != null) VerDetalhes(v); };

        // Dimensões fixas explícitas.
        voltar.MinimumSize = new Size(0, 0);
        voltar.SetBounds(0, 0, 165, 38);
        avancar.MinimumSize = new Size(0, 0);
        avancar.SetBounds(0, 0, 180, 38);
        btnAtrib.MinimumSize = new Size(0, 0);
        btnAtrib.SetBounds(0, 0, 175, 38);
        btnRomaneio.MinimumSize = new Size(0, 0);
        btnRomaneio.SetBounds(0, 0, 130, 38);
        btnVer.MinimumSize = new Size(0, 0);
        btnVer.SetBounds(0, 0, 140, 38);

        footer.Controls.Add(UiTheme.BarraDireita(btnVer, btnRomaneio, btnAtrib, avancar, voltar));

        // WinForms docks the last-added control first, so the header takes the top edge, the
        // filters go below it, the footer takes the bottom, and the grid wrapper fills what is
        // left.
        Controls.Add(wrap);
        Controls.Add(footer);
        Controls.Add(filtros);
        Controls.Add(header);

        CarregarEntregadores();
        Recarregar();
    }

    private static DataGridViewTextBoxColumn Col(string nome, string titulo, int fill)
        => new() { Name = nome, HeaderText = titulo, FillWeight = fill };

    private static DataGridViewTextBoxColumn ColDir(string nome, string titulo, int fill)
    {
        var c = Col(nome, titulo, fill);
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    private void CarregarEntregadores()
    {
        try { _entregadores = EntregadorRepositorio.Listar(true).ToList(); }
        catch { _entregadores = new List<Entregador>(); }
        _cboEntregador.Items.Clear();
        _cboEntregador.Items.Add("(todos)");
        foreach (var e in _entregadores) _cboEntregador.Items.Add(e.Nome);
        _cboEntregador.SelectedIndex = 0;
    }

    private void Recarregar()
    {
        // Indexes 0 and 5 both send an empty status; they differ only in the local ENTREGUE filter
        // applied after loading.
        var filtro = _cboStatus.SelectedIndex switch
        {
            1 => "PENDENTE",
            2 => "SEPARADO",
            3 => "EM_ROTA",
            4 => "ENTREGUE",
            _ => ""
        };
        var entregadorId = _cboEntregador.SelectedIndex > 0 && _cboEntregador.SelectedIndex - 1 < _entregadores.Count
            ? _entregadores[_cboEntregador.SelectedIndex - 1].Id
            : 0;
        try
        {
            _dados = VendaRepositorio.Entregas(filtro, entregadorId).ToList();
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(FindForm(), "Expedição", "Erro ao carregar entregas:\n\n" + ex.Message);
            _dados = new List<Venda>();
        }
        // Com "Em aberto" selecionado, remove as já ENTREGUES da lista
        if (_cboStatus.SelectedIndex == 0)
            _dados = _dados.Where(v => v.StatusEntrega != "ENTREGUE").ToList();

        // Every row's Tag holds its Venda, which is how Selecionada and the double-click handler
        // find the sale. A fee of zero or less is shown as "—", and a fee of 12.5 is shown as "R$
        // 12,50".
        _grid.Rows.Clear();
        foreach (var v in _dados)
            _grid.Rows[_grid.Rows.Add(v.Numero, v.Data, v.ClienteNome, v.EntregaResumo(),
                v.TaxaEntrega > 0 ? "R$ " + v.TaxaEntrega.ToString("N2", PtBr) : "—",
                EntregaStatus.Rotulo(v.StatusEntrega),
                string.IsNullOrWhiteSpace(v.EntregadorNome) ? "—" : v.EntregadorNome,
                string.IsNullOrWhiteSpace(v.DataEntregaPrevista) ? "—" : v.DataEntregaPrevista,
                string.IsNullOrWhiteSpace(v.EntregueEm) ? "—" : v.EntregueEm)].Tag = v;

        // The count and fee total use the locally filtered list. For example, fees of 5, 0 and 7.5
        // show "3 entrega(s)  ·  Taxas: R$ 12,50", and an empty list shows only "0 entrega(s)".
        _lblContagem.Text = $"{_dados.Count} entrega(s)" +
                            (_dados.Count > 0 ? "  ·  Taxas: R$ " + _dados.Sum(v => v.TaxaEntrega).ToString("N2", PtBr) : "");
    }

    private Venda? Selecionada()
    {
        // Returns null when no row is current, such as on an empty grid; every caller then warns
        // the user and stops.
        return _grid.CurrentRow?.Tag as Venda;
    }

    /// <summary>Avança uma etapa na ordem do fluxo de entrega, registra e recarrega.</summary>
    private void AvancarStatus()
    {
        var v = Selecionada();
        if (v == null) { Avisar("Selecione uma entrega na lista."); return; }
        // A blank status is treated as PENDENTE, the first step of the flow.
        var atual = string.IsNullOrWhiteSpace(v.StatusEntrega) ? "PENDENTE" : v.StatusEntrega;
        // A null result means there is no further step, and the message reports the delivery as
        // already concluded.
        var proximo = EntregaStatus.Proximo(atual);
        if (proximo == null)
        {
            Avisar("Esta entrega já está concluída (Entregue).");
            return;
        }
        var msg = proximo == "ENTREGUE"
            ? $"Confirmar que a venda nº {v.Numero} ({v.ClienteNome}) foi ENTREGUE?\n\nEsse é o passo final. Se errar, use \"Voltar situação\" para corrigir."
            : $"Avançar a entrega da venda nº {v.Numero} de \"{EntregaStatus.Rotulo(atual)}\" para \"{EntregaStatus.Rotulo(proximo)}\"?";
        var resp = MessageBox.Show(FindForm(), msg, "Expedição", MessageBoxButtons.YesNo,
            proximo == "ENTREGUE" ? MessageBoxIcon.Warning : MessageBoxIcon.Question);
        if (resp != DialogResult.Yes) return;

        // The local timestamp is set only when the sale reaches ENTREGUE; any other step keeps the
        // stored value.
        var entregueEm = proximo == "ENTREGUE"
            ? DateTime.Now.ToString("dd/MM/yyyy HH:mm")
            : v.EntregueEm;
        // Moving to EM_ROTA or ENTREGUE requires a courier. If none is set, the picker runs after
        // the confirmation, and cancelling it abandons the step before anything is written.
        var precisaEntregador = proximo is "EM_ROTA" or "ENTREGUE";
        if (precisaEntregador && v.EntregadorId <= 0)
        {
            if (!EscolherEntregador(v)) return;
        }
        // EscolherEntregador may have just set EntregadorId and EntregadorNome on v in memory, and
        // this call persists them together with the new status. The order is: save, audit, then
        // reload, which replaces _dados.
        VendaRepositorio.AtualizarEntrega(v.Id, proximo, v.EntregadorId, v.EntregadorNome, entregueEm);
        Auditar(v, atual, proximo);
        Recarregar();
    }

    /// <summary>Desfaz/volta uma etapa.</summary>
    private void VoltarStatus()
    {
        var v = Selecionada();
        if (v == null) { Avisar("Selecione uma entrega na lista."); return; }
        var atual = string.IsNullOrWhiteSpace(v.StatusEntrega) ? "PENDENTE" : v.StatusEntrega;
        var anterior = EntregaStatus.Anterior(atual);
        if (anterior == null) { Avisar("Esta entrega já está na primeira situação (Pendente)."); return; }
        var resp = MessageBox.Show(FindForm(),
            $"Voltar a entrega da venda nº {v.Numero} de \"{EntregaStatus.Rotulo(atual)}\" para \"{EntregaStatus.Rotulo(anterior)}\"?",
            "Expedição", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (resp != DialogResult.Yes) return;
        // Stepping back from ENTREGUE clears the delivery timestamp. Stepping back from any other
        // status keeps the timestamp, and the courier is kept in both cases.
        var entregueEm = atual == "ENTREGUE" ? "" : v.EntregueEm;
        VendaRepositorio.AtualizarEntrega(v.Id, anterior, v.EntregadorId, v.EntregadorNome, entregueEm);
        Auditar(v, atual, anterior);
        Recarregar();
    }

    /// <summary>Grava a mudança de etapa na auditoria (best-effort).</summary>
    private static void Auditar(Venda v, string de, string para)
    {
        try
        {
            // Any exception here is swallowed, so a status change that was already saved is not
            // reported to the user as a failure.
            AuditoriaRepositorio.Registrar(
                "Expedição", "EDITAR", "Venda", v.Id,
                $"Entrega da venda nº {v.Numero} ({v.ClienteNome}): {EntregaStatus.Rotulo(de)} → {EntregaStatus.Rotulo(para)}",
                "Entregador: " + (string.IsNullOrWhiteSpace(v.EntregadorNome) ? "—" : v.EntregadorNome));
        }
        catch { /* auditoria é best-effort */ }
    }

    /// <summary>Atribui um entregador a uma venda sem avançar a etapa.</summary>
    private void AtribuirEntregador()
    {
        var v = Selecionada();
        if (v == null) { Avisar("Selecione uma entrega na lista."); return; }
        if (EscolherEntregador(v))
        {
            // The current status is written back unchanged, with blank turned into PENDENTE, so
            // only the courier fields actually change.
            VendaRepositorio.AtualizarEntrega(v.Id, string.IsNullOrWhiteSpace(v.StatusEntrega) ? "PENDENTE" : v.StatusEntrega,
                v.EntregadorId, v.EntregadorNome, v.EntregueEm);
            try
            {
                AuditoriaRepositorio.Registrar("Expedição", "EDITAR", "Venda", v.Id,
                    $"Entregador atribuído à venda nº {v.Numero} ({v.ClienteNome}): {v.EntregadorNome}", "");
            }
            catch { }
            Recarregar();
        }
    }

    /// <summary>Abre o seletor de entregador; devolve false se cancelou ou não há ninguém cadastrado.</summary>
    private bool EscolherEntregador(Venda v)
    {
        // With no couriers loaded, the user is offered the register dialog. If the list is still
        // empty after the dialog closes, the method returns false.
        if (_entregadores.Count == 0)
        {
            var resp = MessageBox.Show(FindForm(), "Nenhum entregador cadastrado. Cadastrar agora?",
                "Entregadores", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp == DialogResult.Yes)
            {
                using var dlg = new EntregadorDialog();
                dlg.ShowDialog(FindForm());
                CarregarEntregadores();
            }
            if (_entregadores.Count == 0) return false;
        }
        // The picker's initial selection is the sale's current courier, otherwise the courier
        // returned by EntregadorRepositorio.Padrao, otherwise 0.
        var preSel = v.EntregadorId > 0
            ? v.EntregadorId
            : (EntregadorRepositorio.Padrao()?.Id ?? 0);
        using var dlg2 = new QuaviVex.App.Ui.PickerDialog(
            "Escolher entregador",
            new[] { ("Nome", 44), ("Veículo", 30), ("Telefone", 26) },
            (string termo) => _entregadores
                .Where(e => termo.Length == 0 || e.Nome.Contains(termo, StringComparison.OrdinalIgnoreCase))
                .Select(e => (e.Id, new[] { e.Nome, e.Veiculo, e.Telefone }))
                .ToList(),
            preSel);
        // If the user cancels or no id is selected, v is left untouched and the caller writes
        // nothing.
        if (dlg2.ShowDialog(FindForm()) != DialogResult.OK || dlg2.SelectedId <= 0)
            return false;
        // The picker's rows are built from _entregadores, so the chosen id is looked up in that
        // same list.
        var escolhido = _entregadores.First(e => e.Id == dlg2.SelectedId);
        // This changes the Venda held in the row's Tag only in memory; the caller is responsible
        // for saving it.
        v.EntregadorId = escolhido.Id;
        v.EntregadorNome = escolhido.Nome;
        return true;
    }

    private void GerarRomaneio()
    {
        // Delivered sales are excluded from the loaded list, so with the "Entregue" filter active
        // the list is empty and the user is warned instead.
        var lista = _dados.Where(v => v.StatusEntrega != "ENTREGUE").ToList();
        if (lista.Count == 0)
        {
            Avisar("Não há entregas pendentes na lista atual para o romaneio.");
            return;
        }
        try
        {
            QuaviVex.App.Ui.RomaneioPdf.AbrirComEscolha(FindForm(), lista);
        }
        catch (Exception ex)
        {
            AvisoDialog.Erro(FindForm(), "Romaneio", "Erro ao gerar o romaneio:\n\n" + ex.Message);
        }
    }

    /// <summary>Abre o detalhe da venda, com a nota fiscal autorizada para ela, se houver.</summary>
    private void VerDetalhes(Venda v)
    {
        // The result of NotaFiscalRepositorio.AutorizadaDaVenda is passed to the detail dialog as
        // it is, including when the sale has no authorized invoice.
        var nfc = NotaFiscalRepositorio.AutorizadaDaVenda(v.Id);
        using var dlg = new Telas.Pdv.PdvVendaDetalheDialog(v, nfc);
        dlg.ShowDialog(FindForm());
    }

    private void Avisar(string msg) => AvisoDialog.Atencao(FindForm(), "Expedição", msg);
}

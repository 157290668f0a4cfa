using System.Text.RegularExpressions;
using QuaviVex.App.Telas.Financeiro;
using QuaviVex.App.Ui;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>PDV — estado do caixa e do cupom, a caixa do produto com as sugestões, a coluna de comandos
/// e o rodapé (o que as outras partes da tela chamam).</summary>
public sealed partial class PdvForm
{
    private readonly List<SugestaoItem> _sugestoes = new();
    /// <summary>
    /// A new wrapper is built on every access. It holds no state of its own.
    /// </summary>
    private CupomItens _cupom => new(this);

    /// <summary>Os itens do cupom vistos pelo menu da grade.</summary>
    private sealed class CupomItens(PdvForm f)
    {
        public int Count => f._itens.Count;

        /// <summary>Tira o item da linha (com a permissão de cancelar item e o desfazer).</summary>
        public void RemoverItem(int n)
        {
            // An out-of-range row or a missing permission does nothing. The snapshot is taken
            // before removal so undo can restore the item.
            if (n < 0 || n >= f._itens.Count || f.SemPermissao("Cancela Item")) return;
            f.SnapshotDesfazer();
            f._itens.RemoveAt(n);
        }
    }

    // ---------------------------------------------------------------- estado do caixa / cupom
    /// <summary>Põe a tela no estado atual: sem caixa, livre ou com cupom aberto (palco, painel do cupom e comandos).</summary>
    private void AtualizarEstado()
    {
        // Without a session the screen drops to SemCaixa unless a cupom is open, so a cupom
        // survives its caixa being closed elsewhere. With a session, SemCaixa becomes Livre.
        if (_sessao is null && _estado != Estado.Cupom) _estado = Estado.SemCaixa;
        else if (_sessao is not null && _estado == Estado.SemCaixa) _estado = Estado.Livre;
        bool cupom = _estado == Estado.Cupom;
        _painelCupom.Visible = cupom;
        _alca.Visible = cupom;
        _lblStatus.Modo = cupom ? PdvPalco.ModoPalco.Cupom : _estado == Estado.SemCaixa ? PdvPalco.ModoPalco.Fechado : PdvPalco.ModoPalco.Livre;
        if (!cupom) _lblStatus.ForeColor = Color.FromArgb(210, 226, 245);
        // Strips the previous " — ..." suffix before appending, so repeated calls don't stack
        // suffixes.
        int marca = _lblCaixa.Text.IndexOf(" — ", StringComparison.Ordinal);
        _lblCaixa.Text = (marca < 0 ? _lblCaixa.Text : _lblCaixa.Text.Substring(0, marca)) + (_sessao is null ? " — FECHADO" : $" — Nº {_sessao.Id}");
        PosicionarHeader();
        MontarAcoes();
        if (cupom) AtualizarCupom(); else { AtualizarRodape(); AtualizarTelaCliente(0m); }
    }

    /// <summary>Abre um cupom novo (limpo) se ainda não há um; exige caixa aberto.</summary>
    private bool GarantirCupomAberto()
    {
        if (_estado == Estado.Cupom) return true;
        _sessao ??= CaixaSessaoRepositorio.Aberta();
        if (_sessao is null)
        {
            System.Media.SystemSounds.Beep.Play();
            _lblStatus.Text = "CAIXA FECHADO — abra o caixa (F9 › Supervisor)";
            AtualizarEstado();
            return false;
        }
        // Full reset of cupom state, including the undo/redo history and imported origins. The
        // number comes from the next "FATURAMENTO" number.
        _itens.Clear(); _undo.Clear(); _redo.Clear(); _origensImportadas.Clear();
        _descontoCupom = 0; _observacao = ""; _qtdPendente = 1;
        _clienteId = 0; _clienteNome = "Consumidor"; _docNota = ""; _nomeNota = "";
        _vendedorId = 0; _vendedorNome = ""; LimparEntregaPdv();
        _dataVenda = DateTime.Today; _dataVendaNoCaixa = true;
        _numeroCupom = VendaRepositorio.ProximoNumero("FATURAMENTO");
        _estado = Estado.Cupom;
        _lblStatus.Text = _lblStatus.TextoPadraoCupom;
        AtualizarEstado();
        AtualizarHintQtd();
        return true;
    }

    /// <summary>Sem caixa aberto, pede a abertura (operador e fundo de troco, conferido com o último fechamento).</summary>
    private void GarantirCaixa()
    {
        _sessao ??= CaixaSessaoRepositorio.Aberta();
        // Asks again until a caixa opens or the dialog is cancelled. Abrir may return null, for
        // example when the opening is not confirmed.
        while (_sessao is null)
        {
            using var dlg = new AbrirCaixaDialog();
            if (dlg.ShowDialog(this) != DialogResult.OK) break;
            _sessao = AberturaConferida.Abrir(this, string.IsNullOrWhiteSpace(dlg.Operador) ? _usuario : dlg.Operador, dlg.Valor);
        }
        if (_sessao is not null && _estado == Estado.SemCaixa) _lblStatus.Text = "";
        AtualizarEstado();
    }

    /// <summary>Confere no banco se o caixa desta tela continua aberto (pode ter sido fechado em outro terminal).</summary>
    private void SincronizarCaixa()
    {
        try
        {
            var s = CaixaSessaoRepositorio.Aberta();
            // The same id, or null on both sides, means nothing changed.
            if (s?.Id == _sessao?.Id) return;
            _sessao = s;
            AtualizarEstado();
        }
        catch { /* banco fora do ar: tenta no próximo tique */ }
    }

    /// <summary>F5 sem cupom: abre o caixa se preciso e começa a venda.</summary>
    private void AbrirVenda()
    {
        if (_sessao is null) GarantirCaixa();
        if (_sessao is not null && GarantirCupomAberto()) _txtProduto.Focus();
    }

    /// <summary>Tabela de preço do cliente + promoções da data da venda (refeito ao trocar cliente/data ou a cada 5 min).</summary>
    private PrecoContexto PrecoCtx()
    {
        // Rebuilt when the client or sale date changes, or after 5 minutes, so promotion changes
        // are eventually picked up.
        if (_precoCtx is null || _precoCtxCliente != _clienteId || _precoCtxData != _dataVenda.Date || DateTime.Now - _precoCtxEm > TimeSpan.FromMinutes(5))
        {
            _precoCtx = PrecoService.CriarContexto(_clienteId > 0 ? ProdutoClienteTabela(_clienteId) : 0, _dataVenda.Date);
            _precoCtxCliente = _clienteId; _precoCtxData = _dataVenda.Date; _precoCtxEm = DateTime.Now;
        }
        return _precoCtx;
    }

    private void AtualizarTela() => AtualizarRodape();
    private void AtualizarGridCupom() => AtualizarCupom();

    /// <summary>Brinde = item que a promoção (sacola) deixou de graça; devolve a linha dele (ou -1).</summary>
    private bool EhItemBrinde(int n, out int onde)
    {
        // A gift is a line with a bag discount and a zero total.
        onde = n >= 0 && n < _itens.Count && _itens[n].DescontoSacola > 0 && _itens[n].Total == 0 ? n : -1;
        return onde >= 0;
    }

    private void RemoverBrinde(int n)
    {
        SnapshotDesfazer();
        _itens.RemoveAt(n);
        AtualizarCupom();
        _lblStatus.Text = "BRINDE RETIRADO DO CUPOM";
    }

    private void AtualizarRodape()
    {
        _lblRodape.Text = $"Operador: {_usuario}   ·   Vendedor: {(_vendedorNome.Length > 0 ? _vendedorNome : "—")}   ·   Depósito: {_depositoPdvNome}   ·   F1 Atalhos";
    }

    /// <summary>Item do menu de contexto do cupom: a ação recebe a linha selecionada.</summary>
    private ToolStripMenuItem MenuStrip(ContextMenuStrip menu, string texto, string slug, string emoji, Action<int> acao)
    {
        var item = new ToolStripMenuItem(texto) { Image = Icones.Obter(slug, emoji, 16) };
        // -1 when no row is selected.
        item.Click += (_, _) => acao(_gridCupom.CurrentRow?.Index ?? -1);
        menu.Items.Add(item);
        return item;
    }

    // ---------------------------------------------------------------- coluna de comandos
    private void MontarAcoes()
    {
        var lista = _estado switch
        {
            Estado.SemCaixa => new (string, string, Action)[]
            {
                ("F9", "Supervisor · abrir caixa", Supervisor), ("F4", "Consulta preço", ConsultarPreco),
                ("F1", "Atalhos", Ajuda), ("Esc", "Sair do PDV", FecharPdv),
            },
            Estado.Livre => new (string, string, Action)[]
            {
                ("F5", "Nova venda", AbrirVenda), ("F7", "Produtos", BuscarProdutos), ("F3", "Cliente", SelecionarCliente),
                ("F2", "Vendedor", SelecionarVendedor), ("F8", "Importar", () => Importar("")), ("F4", "Consulta preço", ConsultarPreco),
                ("Ctrl+L", "Cupons guardados", ListaCuponsGuardados), ("F10", "Receber", AbrirReceber), ("F12", "Devolução", AbrirDevolucao),
                ("F9", "Supervisor", Supervisor), ("F1", "Atalhos", Ajuda), ("Esc", "Sair do PDV", FecharPdv),
            },
            _ => new (string, string, Action)[]
            {
                ("F5", "Finalizar", Finalizar), ("F11", "Finalizar em dinheiro", FinalizarRapido), ("F7", "Produtos", BuscarProdutos),
                ("F3", "Cliente", SelecionarCliente), ("F2", "Vendedor", SelecionarVendedor), ("−", "Desconto", AplicarDesconto),
                ("Del", "Cancelar item", CancelarItem), ("Ctrl+Z", "Desfazer", DesfazerCupom), ("Ctrl+G", "Guardar cupom", GuardarCupom),
                ("F12", "Orçamento", SalvarOrcamento), ("F10", "Entrega", DefinirEntregaPdv), ("F6", "Cancelar cupom", CancelarCupom),
                ("F9", "Supervisor", Supervisor), ("F1", "Atalhos", Ajuda),
            },
        };
        _acoes.SuspendLayout();
        // Buttons are disposed, not just removed. ToList is needed because disposing detaches each
        // button from the collection being iterated.
        foreach (Control c in _acoes.Controls.Cast<Control>().ToList()) c.Dispose();
        foreach (var (tecla, texto, acao) in lista)
        {
            var b = UiTheme.BotaoPrimario($"{tecla}   {texto}", PdvUi.Card);
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.ForeColor = PdvUi.Txt;
            b.Margin = new Padding(0, 0, 0, 6);
            b.TabStop = false;
            // Focus returns to the product box unless the action closed the form.
            b.Click += (_, _) => { acao(); if (!IsDisposed) _txtProduto.Focus(); };
            _acoes.Controls.Add(b);
        }
        _acoes.ResumeLayout();
        AjustarBotoesAoTamanho();
    }

    private void AjustarBotoesAoTamanho()
    {
        int n = _acoes.Controls.Count;
        if (n == 0 || _acoes.ClientSize.Width <= 0) return;
        // An equal share of the height minus the 6px margin, kept between 30 and 46. Example:
        // 600px for 14 buttons gives 600 / 14 - 6 = 36.
        int h = Math.Max(30, Math.Min(46, (_acoes.ClientSize.Height - _acoes.Padding.Vertical) / n - 6));
        foreach (Control c in _acoes.Controls) c.Size = new Size(_acoes.ClientSize.Width - _acoes.Padding.Horizontal - 4, h);
    }

    // ---------------------------------------------------------------- produto: busca e lançamento
    /// <summary>Sugestões enquanto digita (código, barras, nome ou grupo); produto com grade vira uma linha por variação.</summary>
    private void AtualizarSugestoes()
    {
        var termo = _txtProduto.Text.Trim();
        // Only the text after '*' is searched, so "3*arroz" searches "arroz".
        int estrela = termo.IndexOf('*');
        if (estrela >= 0) termo = termo.Substring(estrela + 1).Trim();
        _sugestoes.Clear();
        _gridSug.Rows.Clear();
        // Searches need at least 2 characters.
        if (termo.Length < 2 || _estado == Estado.SemCaixa) { _gridSug.Visible = false; return; }
        try
        {
            foreach (var p in ProdutoRepositorio.Buscar(termo, "Todos", 1, 15, somenteAtivos: true).Itens)
            {
                var variacoes = p.ControlaGrade ? ProdutoVariacaoRepositorio.DoProduto(p.Id).Where(v => v.Ativo).ToList() : new List<ProdutoVariacao>();
                // A product without active variations appears once. A product with variations
                // appears once per variation.
                if (variacoes.Count == 0) _sugestoes.Add(new SugestaoItem(p, 0, "", 0));
                foreach (var v in variacoes) _sugestoes.Add(new SugestaoItem(p, v.Id, v.Descricao, v.PrecoVenda));
            }
        }
        catch { _gridSug.Visible = false; return; }
        // Only the first 40 become grid rows, so a row index matches its _sugestoes index.
        foreach (var s in _sugestoes.Take(40))
        {
            // The variation price is used when above zero, otherwise the product price.
            decimal preco = PrecoCtx().Resolver(s.Produto.Id, s.VariacaoId, s.VariacaoPreco > 0 ? s.VariacaoPreco : s.Produto.PrecoVenda, s.Produto.Grupo ?? "", out _, out _);
            _gridSug.Rows[_gridSug.Rows.Add(s.Produto.Codigo, s.Produto.CodigoBarras,
                s.VariacaoDesc.Length > 0 ? s.Produto.Nome + " — " + s.VariacaoDesc : s.Produto.Nome,
                string.IsNullOrWhiteSpace(s.Produto.UnidadeSaida) ? "UN" : s.Produto.UnidadeSaida,
                s.Produto.Saldo.ToString("0.##", PtBr), preco.ToString("N2", PtBr))].Tag = s;
        }
        _gridSug.Visible = _sugestoes.Count > 0;
    }

    private void ProdutoKeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Down && _gridSug.Visible && _gridSug.Rows.Count > 0)
        {
            _gridSug.Focus();
            _gridSug.CurrentCell = _gridSug.Rows[0].Cells[0];
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            e.Handled = e.SuppressKeyPress = true;
            // Enter on an empty box with no cupom starts a sale.
            if (_txtProduto.Text.Trim().Length == 0 && _estado != Estado.Cupom) AbrirVenda();
            else LancarProduto(_txtProduto.Text);
        }
    }

    private void AdicionarDaSugestao(int linha)
    {
        if (linha < 0 || linha >= _sugestoes.Count || !GarantirCupomAberto()) return;
        var s = (SugestaoItem)_gridSug.Rows[linha].Tag;
        var mult = _multiplicadorDigitado; _multiplicadorDigitado = null;
        if (AdicionarProduto(s.Produto, ConsumirQtd(mult), null, s.VariacaoId > 0 ? s.VariacaoId : null, s.VariacaoDesc, s.VariacaoPreco))
        {
            _txtProduto.Clear();
            _gridSug.Visible = false;
        }
        _txtProduto.Focus();
    }

    /// <summary>Lança o que foi digitado/bipado: "3*" define a quantidade; o resto é código de barras (da
    /// variação ou do produto), código, ou a única sugestão da busca.</summary>
    private bool LancarProduto(string texto)
    {
        texto = (texto ?? "").Trim();
        // Accepts "3*", "1,5*7891..." and "2.5*7891...". The dot is turned into a comma for the
        // pt-BR parse.
        var m = Regex.Match(texto, @"^(\d+(?:[.,]\d+)?)\s*\*(.*)$");
        if (m.Success)
        {
            _multiplicadorDigitado = decimal.Parse(m.Groups[1].Value.Replace('.', ','), PtBr);
            texto = m.Groups[2].Value.Trim();
            AtualizarHintQtd();
            // A quantity alone stays pending for the next product.
            if (texto.Length == 0) { _txtProduto.Clear(); return false; }
        }
        if (texto.Length == 0) return false;

        Produto? p = null; int varId = 0; string varDesc = ""; decimal varPreco = 0;
        // Variation barcodes are checked first, then the product code or barcode.
        var variacao = ProdutoVariacaoRepositorio.AcharPorBarras(texto).FirstOrDefault();
        if (variacao is not null)
        {
            p = ProdutoRepositorio.Obter(variacao.ProdutoId);
            (varId, varDesc, varPreco) = (variacao.Id, variacao.Descricao, variacao.PrecoVenda);
        }
        p ??= ProdutoRepositorio.ObterPorReferencia(texto, texto);
        // Falls back to a single suggestion. It reports success when the box was cleared, which
        // happens only when the item was added.
        if (p is null && _sugestoes.Count == 1) { AdicionarDaSugestao(0); return _txtProduto.Text.Length == 0; }
        if (p is null || !p.Ativo)
        {
            System.Media.SystemSounds.Exclamation.Play();
            _lblStatus.Text = "PRODUTO NÃO ENCONTRADO: " + texto;
            return false;
        }
        if (!GarantirCupomAberto()) return false;
        // The typed quantity is consumed once, whether or not the add succeeds.
        var mult = _multiplicadorDigitado; _multiplicadorDigitado = null;
        bool ok = AdicionarProduto(p, ConsumirQtd(mult), null, varId > 0 ? varId : null, varDesc, varPreco);
        if (ok) { _txtProduto.Clear(); _gridSug.Visible = false; }
        return ok;
    }
}

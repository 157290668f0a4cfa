using QuaviVex.App.Telas.Produtos;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>PDV — tela de venda no balcão.</summary>
public sealed partial class PdvForm : Form
{
    /// <summary>Tabela de preço do cliente — 0 = varejo (sem tabela).</summary>
    private static int ProdutoClienteTabela(int clienteId) => ClienteRepositorio.Obter(clienteId)?.TabelaPrecoId ?? 0;

    /// <summary>
    /// Revalida os PREÇOS dos itens do cupom para a tabela do cliente atual.
    /// Preço digitado à mão (SemTabela) é preservado.
    /// </summary>
    private void ReprecificarItens()
    {
        // An empty cupom has nothing to reprice, so the status message is left alone.
        if (_itens.Count == 0) return;
        var ctx = PrecoCtx();
        var mudou = false;
        foreach (var l in _itens)
        {
            // A price typed by hand (the PDV price dialog or the wood dialog) is never replaced by
            // a table price, even when the customer changes.
            if (l.SemTabela) continue;
            // Repricing always starts from PrecoBase, not the current unit price, so switching
            // tables back and forth never compounds. The offer flags are discarded here.
            var novo = ctx.Resolver(l.ProdutoId, l.VariacaoId, l.PrecoBase, l.Grupo, out _, out _);
            if (novo != l.ValorUnitario) { l.ValorUnitario = novo; mudou = true; }
        }
        if (mudou) _lblStatus.Text = "Preços atualizados para a tabela de " + _clienteNome + ".";
    }

    /// <param name="variacaoPre">
    /// Variação JÁ resolvida: pula o diálogo de escolha de grade e usa exatamente a variação
    /// informada — com a descrição e o preço dela.
    /// </param>
    private bool AdicionarProduto(Produto p, decimal qtd, decimal? precoUnitario = null,
                                  int? variacaoPre = null, string varDescPre = "", decimal varPrecoPre = 0)
    {
        int varId = 0; string varDesc = "";
        decimal varPreco = 0;
        // A variation that was already resolved skips the grade dialog entirely. varId stays 0 for
        // a product without a grade.
        if (variacaoPre is int preId) { varId = preId; varDesc = varDescPre; varPreco = varPrecoPre; }
        else if (p.ControlaGrade && !GradeUi.EscolherVariacao(this, p, out varId, out varDesc, out varPreco)) return false;

        // Produto com preço no PDV: pergunta o valor ANTES de incluir no cupom.
        // O valor digitado entra como preço unitário do item.
        var pdv = ProdutoRepositorio.Obter(p.Id) ?? p;     // flag read-time: o `p` que chega pode vir sem ela
        // The price is asked only when the caller did not already give one, so a supplied price is
        // never overridden by the dialog.
        if (precoUnitario is null && pdv.PrecoNoPdv)
        {
            // The suggested value is the variation price when it is positive, otherwise the
            // product's sale price.
            var basePre = varPreco > 0 ? varPreco : pdv.PrecoVenda;
            var nomeItem = string.IsNullOrWhiteSpace(pdv.Nome) ? pdv.Descricao : pdv.Nome;
            using var dlgPreco = new PdvValorDialog($"Preço de {nomeItem}", false, false, basePre, null);
            // Cancel, or a value of zero or less, aborts before any change: no line is added and
            // no undo snapshot is taken.
            if (dlgPreco.ShowDialog(this) != DialogResult.OK || dlgPreco.Valor <= 0) return false;
            precoUnitario = dlgPreco.Valor;
        }

        // Produto de madeira: informa as peças; o diálogo devolve o preço por peça e o comprimento.
        decimal compAvulso = 0m;
        // This is skipped when a price is already known. If the price dialog above ran first, the
        // wood dialog never opens.
        if (precoUnitario is null && pdv.Madeira)
        {
            // The piece count starts at 1 when the incoming quantity is zero or negative.
            using var dlgMad = new PdvMadeiraDialog(pdv, qtd > 0 ? qtd : 1m);
            if (dlgMad.ShowDialog(this) != DialogResult.OK) return false;
            qtd = dlgMad.Pecas;
            precoUnitario = dlgMad.PrecoPeca;
            compAvulso = dlgMad.Comprimento;
        }

        // Only products that are neither weighed nor sold fractionally are forced to whole units.
        // For example, 2.5 becomes 3 (away from zero), and 0.4 rounds to 0 and is lifted to 1.
        if (!(pdv.Pesavel || pdv.VendeFracionado) && qtd != Math.Truncate(qtd))
        {
            var qtdInteira = Math.Max(1m, Math.Round(qtd, 0, MidpointRounding.AwayFromZero));
            System.Media.SystemSounds.Beep.Play();
            _lblStatus.Text = $"\"{pdv.Nome}\" não é vendido fracionado — quantidade ajustada para {qtdInteira:0}";
            qtd = qtdInteira;
        }
        // produto igual soma quantidade (chave produto+variação)
        var existente = precoUnitario is null ? _itens.FirstOrDefault(i => i.ProdutoId == p.Id && i.VariacaoId == varId) : null;
        // This name is used only for the temporary line handed to the stock check.
        var nome = string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome;
        // Confere o estoque disponível (com a soma do que já está no cupom) antes de incluir.
        var nominais = _itens.Append(new Linha { ProdutoId = p.Id, VariacaoId = varId, Quantidade = qtd, Descricao = nome });
        // The stock check runs before the snapshot, so a refused add leaves the undo history
        // untouched.
        if (!ConferirEstoque(nominais)) return false;
        SnapshotDesfazer();   // guarda o estado ANTES da mudança

        var descBase = string.IsNullOrWhiteSpace(p.Nome) ? p.Descricao : p.Nome;
        Linha linha;
        // Merging happens only when no price was supplied, since existente is null otherwise. A
        // merged line keeps its original unit price and validity warning.
        if (existente != null)
        {
            existente.Quantidade += qtd;
            linha = existente;
        }
        else
        {
            // Preço unitário: valor digitado na hora OU preço da variação OU preço de venda.
            // Sem valor digitado, a tabela do cliente / oferta resolve o preço final.
            // `SemTabela` congela o preço digitado.
            var precoBase = precoUnitario ?? (varPreco > 0 ? varPreco : p.PrecoVenda);
            var preco = precoBase;
            // Only lines without a typed price go through the customer table and offers. A typed
            // price is used exactly as entered.
            if (precoUnitario is null)
            {
                preco = PrecoCtx().Resolver(p.Id, varId, precoBase, p.Grupo ?? "", out var oferta, out _);
                if (oferta) _lblStatus.Text = "OFERTA aplicada: " + descBase + " → R$ " + preco.ToString("N2", PtBr);
            }
            var nova = new Linha
            {
                ProdutoId = p.Id, VariacaoId = varId, VariacaoDescricao = varDesc,
                Codigo = p.Codigo, CodigoBarras = p.CodigoBarras,
                Descricao = string.IsNullOrWhiteSpace(varDesc) ? descBase : descBase + " — " + varDesc,
                Unidade = string.IsNullOrWhiteSpace(p.UnidadeSaida) ? "UN" : p.UnidadeSaida,
                Quantidade = qtd,
                ValorUnitario = preco, PrecoBase = precoBase,
                Grupo = p.Grupo ?? "", SemTabela = precoUnitario.HasValue
            };
            // The length suffix is only ever added to a new line. A wood item always carries a
            // price, so it never merges into an existing line.
            if (compAvulso > 0) nova.Descricao += " — " + compAvulso.ToString("0.##", PtBr) + " m";
            // Validity is looked up once, when the line is created. Later quantity changes do not
            // recompute it.
            CalcularAvisoValidade(nova);
            _itens.Add(nova);
            linha = nova;
        }

        // The warning sound plays for a merged line too, if that line already carried a validity
        // warning.
        if (linha.AvisoValidade.Length > 0) System.Media.SystemSounds.Exclamation.Play();
        AtualizarCupom();
        if (_cfgPdv.SomAoAdicionar) System.Media.SystemSounds.Asterisk.Play();

        return true;
    }

    /// <summary>Calcula o aviso de validade do lote mais próximo do depósito do PDV.</summary>
    private void CalcularAvisoValidade(Linha linha)
    {
        // The warning is cleared first, so a failed or missing lookup leaves no stale warning on
        // the line.
        linha.AvisoValidade = ""; linha.AvisoVencido = false;
        try
        {
            var val = LoteRepositorio.ValidadeMaisProxima(linha.ProdutoId, linha.VariacaoId, _depositoPdvId);
            // Only the exact dd/MM/yyyy format produces a warning. An empty or differently
            // formatted value is silently ignored.
            if (string.IsNullOrWhiteSpace(val) || !DateTime.TryParseExact(val, "dd/MM/yyyy", PtBr,
                    System.Globalization.DateTimeStyles.None, out var dt)) return;
            // This counts whole calendar days, ignoring time of day. Expiry two days ago gives -2,
            // shown as "VENCIDO há 2d". More than 30 days ahead gives no warning.
            var dias = (dt.Date - DateTime.Now.Date).Days;
            var data = dt.ToString("dd/MM/yy", PtBr);
            if (dias < 0)              { linha.AvisoValidade = $"⚠ VENCIDO há {-dias}d ({val})"; linha.AvisoData = data; linha.AvisoVencido = true; }
            else if (dias == 0)        { linha.AvisoValidade = $"⚠ vence hoje ({val})";          linha.AvisoData = data; }
            else if (dias <= 30)       { linha.AvisoValidade = $"⚠ vence em {dias}d ({val})";    linha.AvisoData = data; }
        }
        catch { /* nunca trava a venda por causa de validade */ }
    }

    /// <summary>Tooltip com a descrição completa quando a mouse passa sobre a célula de descrição.</summary>
    private void GridCupomCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
    {
        // Only the description column of a real item row shows the tip. Headers and rows beyond
        // _itens hide it.
        if (e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= _itens.Count)
        { OcultarTipDescricao(); return; }
        // Staying on the same row does not re-show the tip, so it neither flickers nor restarts
        // its 8000 ms timeout.
        if (_tipLinhaAtual == e.RowIndex) return;
        _tipLinhaAtual = e.RowIndex;
        var l = _itens[e.RowIndex];
        var txt = l.AvisoValidade.Length > 0 ? l.Descricao + "\nVencimento: " + l.AvisoValidade.Replace("⚠ ", "") : l.Descricao;
        var cel = _gridCupom.GetCellDisplayRectangle(0, e.RowIndex, false);
        _tipDescricao.Show(txt, _gridCupom, cel.Left + 14, cel.Bottom + 2, 8000);
    }

    private void OcultarTipDescricao()
    {
        // A value of -1 means no tip is showing, so Hide is called only once per tip.
        if (_tipLinhaAtual < 0) return;
        _tipLinhaAtual = -1;
        _tipDescricao.Hide(_gridCupom);
    }

    /// <summary>Aviso grande em destaque quando algum produto do cupom está vencido ou vencendo.</summary>
    private void AtualizarLetreiroValidade(int venc, int prox)
    {
        // Expired items take priority in colour: red when any item is expired, amber when items
        // are only close to expiry.
        if (venc > 0 || prox > 0)
        {
            var texto = venc > 0 && prox > 0
                ? $"⚠ {venc} VENCIDO{(venc > 1 ? "S" : "")}  +  {prox} VENCENDO"
                : venc > 0
                    ? $"⚠ {venc} PRODUTO{(venc > 1 ? "S" : "")} VENCIDO{(venc > 1 ? "S" : "")}"
                    : $"⚠ {prox} PRODUTO{(prox > 1 ? "S" : "")} VENCENDO";
            _lblStatus.Text = texto;
            _lblStatus.ForeColor = venc > 0 ? Color.FromArgb(255, 99, 99) : Color.FromArgb(255, 186, 84);
        }
        else if (_lblStatus.Text.StartsWith("⚠"))
        {
            // The status is reset only when it still shows a validity warning, so other messages
            // are kept.
            _lblStatus.Text = "CUPOM ABERTO";
            _lblStatus.ForeColor = Color.FromArgb(150, 220, 255);
        }
    }

    // ================= quantidade pendente / Informe =================

    /// <summary>Consome a quantidade pendente (Informe / multiplicador) na primeira entrada do cupom.</summary>
    private decimal ConsumirQtd(decimal? multiplicador)
    {
        // Priority order is the typed multiplier, then a pending quantity other than 1, then the
        // optional prompt. A pending value of exactly 1 counts as "none". Zero or negative results
        // fall back to 1.
        var q = multiplicador ?? (_qtdPendente != 1m ? _qtdPendente : QtdInterativa());
        // The pending quantity applies to one entry only and is reset even when a multiplier was
        // used.
        _qtdPendente = 1m;
        AtualizarHintQtd();
        return q > 0m ? q : 1m;
    }

    /// <summary>Pede a quantidade quando a configuração do PDV exige.</summary>
    private decimal QtdInterativa()
    {
        if (!_cfgPdv.SolicitarQuantidade) return 1m;
        using var d = new PdvValorDialog("Quantidade", false, false, 1m);
        return d.ShowDialog(this) == DialogResult.OK && d.Valor > 0 ? d.Valor : 1m;
    }

    private void AtualizarHintQtd()
    {
        if (_lblInforme == null) return;
        // 0 here means no quantity hint is shown.
        var q = _multiplicadorDigitado is decimal md ? md : (_qtdPendente != 1m ? _qtdPendente : 0m);
        _lblInforme.Text = q > 0m
            ? $"INFORME O PRODUTO   ·   ×{q.ToString("0.##", PtBr)} unidade(s)"
            : "INFORME O PRODUTO";
        _lblInforme.ForeColor = q > 0m ? Teal : Sub;
    }

    /// <summary>Define a quantidade que a próxima entrada de produto no cupom vai receber.</summary>
    private void DefinirQtdPendente()
    {
        if (!GarantirCupomAberto()) return;
        using var d = new PdvValorDialog("Quantidade do próximo produto", false, false, _qtdPendente);
        // Cancel, or a value of zero or less, keeps the previous pending quantity.
        if (d.ShowDialog(this) == DialogResult.OK && d.Valor > 0) _qtdPendente = d.Valor;
        AtualizarHintQtd();
        _txtProduto.Focus();
    }
    private bool SemPermissao(string permissao)
    {
        // Returns true when the action must be blocked. A supervisor approval in the dialog lets
        // it proceed.
        if (Permissoes.Pdv(permissao)) return false;
        using var dlg = new PdvAutorizacaoDialog(permissao);
        if (dlg.ShowDialog(this) != DialogResult.OK) return true;
        _lblStatus.Text = "Autorizado por " + dlg.Autorizador + " · " + permissao;
        // A failed audit write never blocks the authorized action.
        try { AuditoriaRepositorio.Registrar("PDV", "AUTORIZACAO", "Permissão", 0, dlg.Autorizador + " autorizou \"" + permissao + "\"", "Operador: " + _usuario); } catch { }
        return false;
    }

    /// <summary>Base do desconto geral: itens que aceitam abatimento no total.</summary>
    private decimal SubtotalDescontavel() =>
        _itens.Where(i => !i.SemDescontoGeral).Sum(i => i.Total);

    /// <summary>Desconto geral do cupom (em R$, com autorização acima do limite do perfil).</summary>
    private void AplicarDesconto()
    {
        // A general discount is accepted only during an open cupom that has items.
        if (_estado != Estado.Cupom || _itens.Count == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        if (SemPermissao("Concede Desconto/Acréscimo")) return;
        var baseDesc = SubtotalDescontavel();
        if (baseDesc <= 0)
        {
            AvisoDialog.Atencao(this, "Desconto", "Nenhum item elegível a desconto no cupom.");
            return;
        }
        using var dlg = new PdvDescontoDialog(baseDesc, _descontoCupom, "Desconto na venda");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The value is clamped to between 0 and the eligible base. The percentage is taken on that
        // base, so 15 off a base of 200 is 7.5%.
        var novoValor = Math.Min(Math.Max(0m, dlg.DescontoReais), baseDesc);
        var novoPct = baseDesc > 0 ? novoValor / baseDesc * 100m : 0m;
        // A discount over the profile limit needs an authorizer. If the authorizer declines,
        // nothing changes.
        if (!Permissoes.DescontoPermitido(novoPct) && !AutorizarDescontoAcimaLimite(novoPct)) return;

        // The snapshot is taken only after every check has passed, so undo never records a refused
        // change.
        SnapshotDesfazer();
        _descontoCupom = novoValor;
        AtualizarCupom();
        _txtProduto.Focus();
    }

    /// <summary>Marca/desmarca o item para NÃO receber o desconto geral.</summary>
    private void AlternarItemSemDesconto(int rowIndex)
    {
        if (_estado != Estado.Cupom || rowIndex < 0 || rowIndex >= _itens.Count)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }

        SnapshotDesfazer();
        var l = _itens[rowIndex];
        l.SemDescontoGeral = !l.SemDescontoGeral;
        // Excluding an item shrinks the base, so the general discount is capped at the new base. A
        // 50 discount on a base that drops to 30 becomes 30.
        _descontoCupom = Math.Min(_descontoCupom, SubtotalDescontavel());
        AtualizarCupom();
        _lblStatus.Text = l.SemDescontoGeral
            ? $"\"{l.Descricao}\" NÃO recebe o desconto geral"
            : $"\"{l.Descricao}\" voltou a receber o desconto geral";
    }

    private bool AutorizarDescontoAcimaLimite(decimal pct)
    {
        using var dlg = new PdvAutorizacaoDialog(
            $"Desconto de {pct.ToString("0.##", PtBr)}% acima do limite do seu perfil ({Permissoes.DescontoMaximo.ToString("0.##", PtBr)}%).",
            u => u.Administrador || Permissoes.DescontoMaximoDe(u) <= 0 || pct <= Permissoes.DescontoMaximoDe(u) + 0.001m);
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        _lblStatus.Text = "Desconto de " + pct.ToString("0.##", PtBr) + "% autorizado por " + dlg.Autorizador;
        try { AuditoriaRepositorio.Registrar("PDV", "AUTORIZACAO", "Desconto", 0, dlg.Autorizador + " autorizou desconto de " + pct.ToString("0.##", PtBr) + "%", "Operador: " + _usuario); } catch { }
        return true;
    }

    /// <summary>Cancela o item selecionado (com autorização).</summary>
    private void CancelarItem()
    {
        if (_estado != Estado.Cupom) return;
        // The selected row index must fall inside _itens, because grid rows map one-to-one to
        // items.
        if (_gridCupom.CurrentRow is not { Index: >= 0 } row || row.Index >= _itens.Count) return;
        if (SemPermissao("Cancela Item")) return;
        SnapshotDesfazer();
        _itens.RemoveAt(row.Index);
        AtualizarCupom();
    }

    // ---------- snapshots (undo/redo) ----------

    /// <summary>Captura estado do cupom para undo/redo.</summary>
    private (List<Linha>, decimal) CopiaCupom() =>
        (_itens.Select(i => new Linha { ProdutoId = i.ProdutoId, VariacaoId = i.VariacaoId, VariacaoDescricao = i.VariacaoDescricao, Codigo = i.Codigo, CodigoBarras = i.CodigoBarras, Descricao = i.Descricao, Unidade = i.Unidade, Quantidade = i.Quantidade, ValorUnitario = i.ValorUnitario, DescontoValor = i.DescontoValor, PrecoBase = i.PrecoBase, Grupo = i.Grupo, SemTabela = i.SemTabela, SemDescontoGeral = i.SemDescontoGeral, AvisoValidade = i.AvisoValidade, AvisoData = i.AvisoData, AvisoVencido = i.AvisoVencido }).ToList(), _descontoCupom);

    /// <summary>Aplica estado salvo no cupom.</summary>
    private void AplicarEstadoCupom((List<Linha>, decimal) e) { _itens.Clear(); _itens.AddRange(e.Item1); _descontoCupom = e.Item2; AtualizarCupom(); }

    /// <summary>Salva o estado atual do cupom em snapshot (para undo).</summary>
    private void SnapshotDesfazer() { _undo.Add(CopiaCupom()); if (_undo.Count > 100) _undo.RemoveAt(0); _redo.Clear(); }

    /// <summary>Desfaz a última alteração no cupom com base em snapshot.</summary>
    private void DesfazerCupom()
    {
        if (_undo.Count == 0) { System.Media.SystemSounds.Beep.Play(); _lblStatus.Text = "NADA A DESFAZER"; return; }
        // The current state goes onto the redo stack before the older state is restored, so
        // Refazer can return to it.
        _redo.Add(CopiaCupom());
        var e = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        AplicarEstadoCupom(e);
        _lblStatus.Text = "↶ DESFEITO";
    }

    /// <summary>Refaz a última alteração desfeita no cupom.</summary>
    private void RefazerCupom()
    {
        if (_redo.Count == 0) { System.Media.SystemSounds.Beep.Play(); _lblStatus.Text = "NADA A REFAZER"; return; }
        _undo.Add(CopiaCupom());
        var e = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        AplicarEstadoCupom(e);
        _lblStatus.Text = "↷ REFEITO";
    }

    // ---------- edição rápida ----------

    /// <summary>Edita quantidade de um item da grid (dialog numérico).</summary>
    private void EditarQuantidade(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _itens.Count) return;
        if (SemPermissao("Alterar Quantidade")) return;
        var l = _itens[rowIndex];
        using var d = new PdvValorDialog($"Quantidade — {l.Descricao}", false, false, l.Quantidade);
        if (d.ShowDialog(this) != DialogResult.OK || d.Valor <= 0) return;
        // Stock is checked only when the quantity increases. The new value is set temporarily for
        // the check and restored, so the snapshot records the old quantity.
        if (d.Valor > l.Quantidade)
        {
            var antiga = l.Quantidade;
            l.Quantidade = d.Valor;
            var ok = ConferirEstoque(_itens);
            l.Quantidade = antiga;
            if (!ok) return;
        }
        SnapshotDesfazer();
        l.Quantidade = d.Valor;
        AtualizarCupom();
    }

    /// <summary>Aplica desconto no item selecionado da grade.</summary>
    private void AplicarDescontoItem(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _itens.Count) { System.Media.SystemSounds.Beep.Play(); return; }
        if (SemPermissao("Concede Desconto/Acréscimo")) return;
        var l = _itens[rowIndex];
        var baseItem = l.Bruto;
        // An item with no gross value cannot take a discount, so the request is silently ignored.
        if (baseItem <= 0) return;
        using var dlg = new PdvDescontoDialog(baseItem, l.DescontoValor, $"Desconto no item — {l.Descricao}");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var novo = Math.Min(Math.Max(0m, dlg.DescontoReais), baseItem);
        // Authorization is needed only when the discount grows. Lowering or keeping it needs no
        // check.
        if (novo > l.DescontoValor)
        {
            var pct = novo / baseItem * 100m;
            if (!Permissoes.DescontoPermitido(pct) && !AutorizarDescontoAcimaLimite(pct)) return;
        }
        SnapshotDesfazer();
        l.DescontoValor = novo;
        AtualizarCupom();
        _lblStatus.Text = $"Desconto no item: {l.Descricao}";
    }

    /// <summary>
    /// Aplica o calculo de sacolas sobre os itens do cupom: preenche o DescontoSacola de cada
    /// item, mantendo o preco unitario cheio e o desconto manual (DescontoValor) intactos.
    /// </summary>
    private void AplicarSacolas()
    {
        // Sacola results are cleared before any early return, so a failed or empty calculation
        // leaves no stale discount.
        foreach (var l in _itens) { l.DescontoSacola = 0m; l.PromocaoSacola = ""; l.QtdSacola = 0; }
        _resumoSacola = "";
        if (_itens.Count == 0) return;

        IReadOnlyList<SacolaCalculo.Regra> regras;
        // Failing to load the rules is treated as having no promotions.
        try { regras = PrecoCtx().Sacolas; }
        catch { return; }   // sem promocoes: sai cedo
        if (regras.Count == 0) return;

        // Each item goes in at its value after the manual discount, floored at 0. The unit price
        // stays full.
        var itens = _itens
            .Select(l => new SacolaCalculo.Item(l.ProdutoId, l.Grupo, l.Quantidade, l.ValorUnitario,
                Math.Max(0m, l.Bruto - l.DescontoValor)))
            .ToList();

        var res = SacolaCalculo.Calcular(itens, regras);
        // Results are indexed in the same order as _itens, so the two lists must not be reordered
        // between the calculation and this copy.
        for (var j = 0; j < _itens.Count; j++)
        {
            _itens[j].DescontoSacola = res.Descontos[j];
            _itens[j].PromocaoSacola = res.Promocoes[j];
            _itens[j].QtdSacola = res.Unidades[j];
        }
        if (res.Sacolas.Count > 0)
            _resumoSacola = $"🛍 {res.Sacolas.Count} sacola{(res.Sacolas.Count > 1 ? "s" : "")}  ·  economia R$ {res.Economia.ToString("N2", PtBr)}";
    }

    // ---------- totais ----------

    /// <summary>Atualiza totais do cupom (subtotal por quantidade, desconto de sacola, total final).</summary>
    private void AtualizarCupom()
    {
        // Sacolas rodam antes de redesenhar: o desconto de sacola aparece na descricao de cada linha.
        AplicarSacolas();
        // Grid rows are rebuilt in _itens order. Handlers that use a row index as an item index
        // rely on this.
        _gridCupom.Rows.Clear();
        int venc = 0, prox = 0;
        foreach (var l in _itens)
        {
            var desc = l.AvisoValidade.Length > 0 ? $"⚠ {l.Descricao}  {l.AvisoData}" : l.Descricao;
            if (l.DescontoValor > 0) desc += $"   (−R$ {l.DescontoValor.ToString("N2", PtBr)})";
            if (l.DescontoSacola > 0)
            {
                // The split text appears only when just some units fell into a sacola. For
                // example, "2 de 5" means the other 3 units are at normal price.
                var parteSacola = l.Quantidade > l.QtdSacola && l.QtdSacola > 0
                    ? $"   🛍 {l.QtdSacola} de {l.Quantidade.ToString("0.##", PtBr)} na sacola −R$ {l.DescontoSacola.ToString("N2", PtBr)} · resto preço normal"
                    : $"   🛍 sacola −R$ {l.DescontoSacola.ToString("N2", PtBr)}";
                desc += parteSacola;
            }
            if (l.SemDescontoGeral) desc += "   • sem desc. geral";
            var idx = _gridCupom.Rows.Add(desc, l.Quantidade.ToString("0.##", PtBr), l.ValorUnitario.ToString("N2", PtBr), l.Total.ToString("N2", PtBr));
            if (l.AvisoValidade.Length > 0)
            {
                if (l.AvisoVencido) venc++; else prox++;
                var r = _gridCupom.Rows[idx];
                var bg       = l.AvisoVencido ? Color.FromArgb(126, 34, 34) : Color.FromArgb(124, 82, 20);
                var bgSelect = l.AvisoVencido ? Color.FromArgb(158, 44, 44) : Color.FromArgb(156, 104, 28);
                r.DefaultCellStyle.BackColor          = bg;
                r.DefaultCellStyle.ForeColor          = Color.White;
                r.DefaultCellStyle.SelectionBackColor = bgSelect;
                r.DefaultCellStyle.SelectionForeColor = Color.White;
            }
        }
        AtualizarLetreiroValidade(venc, prox);
        var bruto = _itens.Sum(i => i.Total);
        var baseDesc = SubtotalDescontavel();
        // The general discount is capped again here, because edits and sacolas can shrink the
        // eligible base.
        if (_descontoCupom > baseDesc) _descontoCupom = baseDesc;
        var total = bruto - _descontoCupom;
        _cupTotal.Text = "R$ " + total.ToString("N2", PtBr);
        _cupTitulo.Text = "";   // a tela do PDV nao fica repetindo o titulo do painel (ja aparece no topo)
        _topoTipo   = _cfgPdv.NaoFiscal ? "VENDA (MEI)" : "CUPOM FISCAL · NFC-e";
        _topoNumero = $"Cupom nº {_numeroCupom}";
        _topoLinha   = "Cliente: " + _clienteNome + (string.IsNullOrWhiteSpace(_vendedorNome) ? "" : "   ·   Vend.: " + _vendedorNome)
                       + (string.IsNullOrWhiteSpace(_observacao) ? "" : "   ·   ✎ obs");
        _topoDestaque = _resumoSacola;
        _cupTitulo.Invalidate();   // repinta o topo do cupom na hora
        var qtdTot = _itens.Sum(i => i.Quantidade);
        _cupInfo.Text = $"{_itens.Count} {(_itens.Count == 1 ? "item" : "itens")}  ·  {qtdTot.ToString("0.##", PtBr)} {(qtdTot == 1 ? "peça" : "peças")}"
                        + (_descontoCupom > 0 ? $"\nSubtotal R$ {bruto.ToString("N2", PtBr)}  −  desc. R$ {_descontoCupom.ToString("N2", PtBr)}" : "");
        AtualizarPalcoCupom(bruto, total, qtdTot);
        AtualizarRodape();
        AtualizarTelaCliente(total);
    }
}

using System.Data;
using Dapper;
using QuaviVex.App.Ui;
using QuaviVex.Core;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Models;
using QuaviVex.Core.Servicos;
using QuaviVex.Core.Tef;

namespace QuaviVex.App.Telas.Pdv;
using Permissoes = QuaviVex.Core.Permissoes;

/// <summary>
/// PDV — Ponto de Venda do Horizon Gestão.
/// Antes de pagar o cupom fica ABERTO na lista: qualquer coisa (preço, quantidade, remover, trocar cliente)
/// só mexe na memória. A NFC-e + o Contas a Receber + o cupom impresso saem TODOS juntos na finalização.
/// </summary>
public sealed partial class PdvForm : Form
{
    /// <summary>Lista os cupons guardados e carrega o escolhido no PDV (o cupom guardado é excluído).</summary>
    private void ListaCuponsGuardados()
    {
        using var dlg = new PdvBuscaDialog("Cupons Guardados", q =>
            CupomGuardadoRepositorio.Listar()
                .Where(c => q.Length == 0 || c.Nome.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(c => ((int, string, string))(c.Id, c.Nome + "   (" + c.CriadoEm + ")", "R$ " + c.Total.ToString("N2", PtBr)))
                .ToList(), "Total", null, "+ Cadastrar");
        // A cancelled dialog or a non-positive Id means nothing was chosen, and the current coupon
        // is left untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Id <= 0) return;

        var cupom = CupomGuardadoRepositorio.Obter(dlg.Id);
        if (cupom is null) return;

        // Asks only when there is an open coupon with items, so an empty coupon is replaced
        // silently.
        if (_estado == Estado.Cupom && _itens.Count > 0
            && MessageBox.Show(this, "Há um cupom em aberto. Substituir pelo cupom guardado?", "PDV",
                   MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // If no coupon can be opened, nothing has been cleared yet and the saved coupon is kept.
        if (!GarantirCupomAberto()) return;

        _itens.Clear();
        // A JSON that deserializes to null loads as an empty cart instead of throwing.
        foreach (var it in System.Text.Json.JsonSerializer.Deserialize<List<PdvItemDto>>(cupom.ItensJson) ?? new List<PdvItemDto>())
        {
            _itens.Add(new Linha
            {
                ProdutoId = it.ProdutoId, VariacaoId = it.VariacaoId, VariacaoDescricao = it.VariacaoDescricao,
                Codigo = it.Codigo, CodigoBarras = it.CodigoBarras,
                Descricao = it.Descricao, Unidade = it.Unidade, Quantidade = it.Quantidade,
                ValorUnitario = it.ValorUnitario, PrecoBase = it.ValorUnitario,
                Grupo = it.ProdutoId > 0 ? ProdutoRepositorio.Obter(it.ProdutoId)?.Grupo ?? "" : ""   // reidrata o grupo (não vai no JSON)
            });
        }
        _clienteId = cupom.ClienteId; _clienteNome = cupom.ClienteNome;
        _vendedorId = cupom.VendedorId; _vendedorNome = cupom.VendedorNome;
        _observacao = cupom.Observacao;

        // The saved coupon is deleted only after its contents are in memory, so the same coupon
        // cannot be loaded twice.
        CupomGuardadoRepositorio.Excluir(cupom.Id);
        AtualizarCupom();
        _txtProduto.Focus();
    }

    // ---------------- finalização ----------------

    /// <summary>True quando há cupom aberto, com itens, consistente e dentro das permissões.</summary>
    private bool PodeFinalizar(out decimal total)
    {
        total = 0;
        // Beeps and refuses when there is no open coupon or it has no items.
        if (_estado != Estado.Cupom || _itens.Count == 0) { System.Media.SystemSounds.Beep.Play(); return false; }
        // Permissão do PERFIL: PDV finaliza (dá baixa de estoque e gera financeiro/NFC-e). Orçamento,
        // Pré-Venda e Pedido continuam liberados — o caixa finaliza importando o pedido no PDV.
        if (!Permissoes.Administrador && !Permissoes.Inserir("Faturamento"))
        {
            AvisoDialog.Bloqueio(this, "Sem permissão",
                "Seu perfil não pode FINALIZAR vendas no PDV — apenas montar Orçamento/Pré-Venda/Pedido.\n\n" +
                "O caixa finaliza importando o pedido (F8).");
            return false;
        }
        if (!ConferirEstoque(_itens)) return false;
        // The delivery fee is added after the cart discount, and the result is clamped at zero.
        // Example: items 50.00, discount 60.00, fee 5.00 gives max(0, -5.00) = 0.
        total = Math.Max(0, _itens.Sum(i => i.Total) - _descontoCupom + _entrega.TaxaEntrega);
        return true;
    }

    /// <summary>
    /// Conferência automática de estoque: antes de finalizar, se algum item estaria acima do saldo
    /// do posto PDV, MOSTRA quais itens faltam e aborta a finalização.
    /// </summary>
    /// <returns>true pode finalizar; false foi abortado (cupom segue aberto).</returns>
    private bool ConferirEstoque(IEnumerable<Linha> linhas)
    {
        // Estoque não pode ficar negativo — exceto quando isso está permitido.
        if (EstoqueTrava.PermiteNegativo()) return true;
        // Stock is checked against the PDV's own warehouse, not other warehouses.
        var falta = EstoqueTrava.Verificar(linhas.Select(l => new EstoqueTrava.Item(
            l.ProdutoId, l.VariacaoId, l.Quantidade, l.Descricao)), _depositoPdvId);
        if (falta.Count == 0) return true;
        System.Media.SystemSounds.Exclamation.Play();
        AvisoDialog.Atencao(this, "Estoque insuficiente", EstoqueTrava.Mensagem(falta));
        return false;
    }

    // ---------------- entrega no cupom do PDV ----------------

    /// <summary>Define a ENTREGA dentro do cupom do PDV. Os dados ficam guardados e são copiados
    /// para a venda quando ela for finalizada.</summary>
    private void DefinirEntregaPdv()
    {
        // Pra entregar, primeiro precisa ter cliente (quando a configuração do PDV exige).
        if (_estado != Estado.Cupom) { System.Media.SystemSounds.Beep.Play(); return; }
        // A client is required only when the PDV configuration asks for one.
        if (_clienteId <= 0 && ConfiguracaoPdvRepositorio.Atual().ExigirClienteNaEntrega)
        {
            AvisoDialog.Atencao(this, "Entrega",
                "Identifique o cliente (F3) antes de definir a entrega.\n\n" +
                "Para poder entregar sem cliente, desligue \"Exigir identificar o cliente para definir a entrega\" " +
                "em Configurações do PDV.");
            return;
        }
        using var dlg = new Vendas.EntregaDialog(_clienteId, _clienteNome, _entrega);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        dlg.AplicarNaVenda(_entrega);
        // The status shows the summary when delivery stays on, or a removal notice when it was
        // turned off in the dialog.
        _lblStatus.Text = _entrega.Entrega ? "ENTREGA: " + _entrega.EntregaResumo() : "Entrega removida";
    }

    /// <summary>Copia o endereço de entrega do cupom do PDV para a venda que vai ser salva.</summary>
    private void AplicarEntregaNaVenda(Venda venda)
    {
        venda.Entrega = _entrega.Entrega;
        venda.EnderecoEntregaId = _entrega.EnderecoEntregaId;
        venda.EntregaNome = _entrega.EntregaNome;
        venda.EntregaTelefone = _entrega.EntregaTelefone;
        venda.EntregaDescricao = _entrega.EntregaDescricao;
        venda.EntregaCep = _entrega.EntregaCep;
        venda.EntregaLogradouro = _entrega.EntregaLogradouro;
        venda.EntregaNumero = _entrega.EntregaNumero;
        venda.EntregaComplemento = _entrega.EntregaComplemento;
        venda.EntregaBairro = _entrega.EntregaBairro;
        venda.EntregaMunicipio = _entrega.EntregaMunicipio;
        venda.EntregaUf = _entrega.EntregaUf;
        venda.TaxaEntrega = _entrega.TaxaEntrega;
        venda.DataEntregaPrevista = _entrega.DataEntregaPrevista;
        venda.StatusEntrega = _entrega.StatusEntrega;
        venda.EntregadorId = _entrega.EntregadorId;
        venda.EntregadorNome = _entrega.EntregadorNome;
    }

    /// <summary>Limpa os dados de entrega do cupom do PDV (cupom novo / venda finalizada).</summary>
    private void LimparEntregaPdv()
    {
        _entrega.Entrega = false;
        _entrega.EnderecoEntregaId = 0;
        _entrega.EntregaNome = "";
        _entrega.EntregaTelefone = "";
        _entrega.EntregaDescricao = "";
        _entrega.EntregaCep = "";
        _entrega.EntregaLogradouro = "";
        _entrega.EntregaNumero = "";
        _entrega.EntregaComplemento = "";
        _entrega.EntregaBairro = "";
        _entrega.EntregaMunicipio = "";
        _entrega.EntregaUf = "";
        _entrega.TaxaEntrega = 0;
        _entrega.DataEntregaPrevista = "";
        _entrega.StatusEntrega = "";
    }

    /// <summary>Finaliza: abre o recebimento no Enter e grava a venda (Fiscal + Financeiro + Estoque) + cupom.</summary>
    private void Finalizar()
    {
        if (!PodeFinalizar(out var total)) return;

        // Tela ao cliente (espelho): enquanto o recebimento está aberto, o painel mostra o total.
        // O try/finally garante o Dispose do diálogo mesmo se ShowDialog lançar exceção.
        bool telaClienteAberta = _cfgPdv.TelaClienteAtiva && Cobranca.CustomerDisplay.Disponivel;
        ITefProvider tefFinal = TefFactory.Obter(_cfgPdv);
        // Declared outside the try so the finally block can dispose the dialog from the last
        // round. It is set to null after each early Dispose so it is never disposed twice.
        PdvPagamentoDialog? dlg = null;   // recriado a cada volta — o operador pode pedir desconto sem fechar a venda
        try
        {
            DialogResult r;
            do
            {
                Action<string>? statusInformacoes = null;
                if (telaClienteAberta)
                {
                    Cobranca.CustomerDisplay.Pagando(total, "Aguardando pagamento…");
                    statusInformacoes = s => Cobranca.CustomerDisplay.Pagando(total, s);
                }
                // CPF na NFC-e: só pergunta quando a venda pode sair com NFC-e.
                var perguntarCpf = !_cfgPdv.NaoFiscal || _cfgPdv.PerguntarNfceNoDnf;
                dlg = new PdvPagamentoDialog(total, _clienteId > 0, EscolherClienteParaPrazo, tefFinal,
                    _clienteId > 0 ? _clienteNome : "", statusInformacoes,
                    Observacao,
                    perguntarCpf ? InformarCpfNota : null);   // DNF não pergunta CPF
                r = dlg.ShowDialog(this);
                // Only Retry together with PediuDesconto loops back. OK, Cancel or any other
                // result leaves the loop with r kept for the check below.
                if (r != DialogResult.Retry || !dlg.PediuDesconto) break;
                // Desconto pedido durante o pagamento: o dialog volta {Retry, PediuDesconto=true}.
                // Aplicar o desconto e REABRIR o pagamento com o total novo.
                dlg.Dispose(); dlg = null;
                AplicarDesconto();
                // The total is recomputed after the discount, so the reopened dialog and the
                // payment split both use the new value.
                if (!PodeFinalizar(out total))               // cupom esvaziou / operador saiu
                {
                    if (telaClienteAberta) AtualizarCupom();
                    return;
                }
            } while (true);

            if (r != DialogResult.OK)
            {
                if (telaClienteAberta) AtualizarCupom();      // a tela volta para o cupom (cancelado)
                return;
            }

            // Venda a prazo exige permissão.
            if (dlg.Pagamentos.Any(p => p.Prazo) && SemPermissao("Venda a Prazo")) return;

            // ---- Limite de crédito do cliente ----
            // Se a venda tem parte a prazo, soma o débito do cliente em aberto + este valor e compara
            // com o limite cadastrado. Acima do limite: pede a autorização de um administrador (ou perfil
            // com "Acessa menu Administrativo") e registra na auditoria.
            decimal valorPrazo = dlg.Pagamentos.Where(p => p.Prazo).Sum(p => p.Valor);
            // The credit limit is checked only for an identified client.
            if (valorPrazo > 0 && _clienteId > 0)
            {
                var cred = QuaviVex.Core.Servicos.CreditoService.Verificar(_clienteId, valorPrazo);
                if (!cred.Pode)
                {
                    using var dlgAut = new PdvAutorizacaoDialog(
                        $"Venda a prazo acima do limite de crédito de {_clienteNome}.\n" +
                        $"Limite R$ {cred.Limite.ToString("N2", PtBr)}  ·  Em aberto R$ {cred.Devedor.ToString("N2", PtBr)}  ·  " +
                        $"Disponível R$ {Math.Max(0, cred.Disponivel).ToString("N2", PtBr)}  ·  Esta venda R$ {valorPrazo.ToString("N2", PtBr)}",
                        u => u.Administrador || Permissoes.PdvDe(u, "Acessa menu Administrativo"));
                    if (dlgAut.ShowDialog(this) != DialogResult.OK) return;
                    _lblStatus.Text = "Limite de crédito autorizado por " + dlgAut.Autorizador;
                    // A failure to write the audit record does not cancel an authorization that
                    // was already granted.
                    try
                    {
                        QuaviVex.Core.Data.AuditoriaRepositorio.Registrar("PDV", "AUTORIZACAO", "Crédito", 0,
                            dlgAut.Autorizador + " autorizou venda a prazo acima do limite",
                            "Cliente: " + _clienteNome + " · Operador: " + _usuario + " · R$ " + valorPrazo.ToString("N2", PtBr));
                    }
                    catch { }
                }
            }

            // Cada pagamento vira uma perna (parcela da Conta a Receber); o total vai até cobrir a venda.
            var pagamentos = new List<VendaPagamento>();
            // The legs add up to at most the total, so change is never recorded as a leg. Example:
            // total 100.00 paid with 60.00 card and 50.00 cash gives legs of 60.00 and 40.00. Paid
            // with 150.00 cash, it gives a single leg of 100.00.
            var restante = total;
            int ordem = 1;
            foreach (var p in dlg.Pagamentos)
            {
                // Once the total is covered, any further payments are left out of the sale.
                if (restante <= 0) break;
                var valor = Math.Min(p.Valor, restante);
                restante -= valor;
                pagamentos.Add(new VendaPagamento
                {
                    Ordem = ordem++, Meio = p.Meio, Vencimento = p.Vencimento, Valor = valor,
                    Operadora = p.Operadora, Parcelas = p.Parcelas, Nsu = p.Nsu, Autorizacao = p.Autorizacao,
                    Bandeira = p.Bandeira
                });
            }

            var vendaAnterior = _ultimaVenda;
            EfetuarVenda(total, pagamentos, dlg.Troco);
            // EfetuarVenda returns nothing, so success is read from _ultimaVenda. Both success
            // paths assign a new Venda object, and every failure path returns without touching it.
            // If the reference is unchanged, the sale was not finished and the store credit below
            // must not be deducted.
            if (_ultimaVenda is null || ReferenceEquals(_ultimaVenda, vendaAnterior)) return;   // venda não concluída

            // Pagamento com "Crédito da loja": abate o valor do crédito do cliente.
            var creditoEmAberto = dlg.Pagamentos.Where(p => p.Meio == "Crédito da loja")
                                              .Sum(p => p.Valor);
            // Falls back to the PDV client when the dialog did not name another credit holder.
            // With no name at all, no credit is deducted.
            var clienteDoCredito = string.IsNullOrWhiteSpace(dlg.CreditoClienteNome)
                ? _clienteNome : dlg.CreditoClienteNome;
            if (creditoEmAberto > 0 && !string.IsNullOrWhiteSpace(clienteDoCredito))
            {
                QuaviVex.Core.Data.DevolucaoRepositorio.AbaterCredito(clienteDoCredito, creditoEmAberto,
                    "Venda PDV nº " + _ultimaVenda?.Numero, _ultimaVenda?.Tipo ?? "", _ultimaVenda?.Numero ?? 0, _ultimaVenda?.Id ?? 0);
            }
        }
        finally
        {
            dlg?.Dispose();
        }
    }

    /// <summary>Finaliza em uma tecla, tudo na forma de pagamento de código NF-e "01" (dinheiro):
    /// registra e fecha a venda sem abrir o recebimento.</summary>
    private void FinalizarRapido()
    {
        if (!PodeFinalizar(out var total)) return;
        // Falls back to "Dinheiro" when no payment form has NF-e code "01".
        string meio = QuaviVex.Core.Data.FormaPagamentoRepositorio.Listar(true)
                         .FirstOrDefault(f => f.CodigoNfe == "01")?.Nome ?? "Dinheiro";
        var pagamentos = new List<VendaPagamento>
        {
            new() { Ordem = 1, Meio = meio, Vencimento = "", Valor = total }
        };
        // The quick path never records change, and the single leg carries the whole total.
        EfetuarVenda(total, pagamentos, 0);
    }

    /// <summary>Grava a venda, emite a NFC-e e, autorizada, imprime o cupom e libera o PDV para a próxima venda.</summary>
    private void EfetuarVenda(decimal total, List<VendaPagamento> pagamentos, decimal troco)
    {
        // O caixa pode ter sido fechado em outro terminal antes da finalização — respeita a trava.
        _sessao = CaixaSessaoRepositorio.Aberta();
        if (_sessao is null)
        {
            AvisoDialog.Atencao(this, "Caixa", "O caixa foi fechado em outro terminal.\n\nAbra o caixa (F9) para finalizar a venda.");
            return;
        }

        // Lote vencido: pede a confirmação do operador.
        if (!Vendas.LoteVencidoGuard.Autorizar(this, _itens.Select(i => (i.ProdutoId, i.VariacaoId, i.Descricao)), _depositoPdvId)) return;

        // Modo Não Fiscal (MEI): oferece NFC-e para a venda. Não → DNF. Sim sem cliente → pergunta o CPF na nota.
        if (_cfgPdv.NaoFiscal)
        {
            // Sem a pergunta ligada na configuração, a venda vai direto como DNF.
            if (_cfgPdv.PerguntarNfceNoDnf &&
                MessageBox.Show(this, "Deseja emitir a NFC-e desta venda?\n\n(Enter = Não — a venda sai sem nota, como DNF)",
                    "Emitir NFC-e?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // The CPF question appears only for an unidentified consumer. An identified client
                // already supplies the document.
                if (_clienteId == 0 && MessageBox.Show(this, "Incluir o CPF/CNPJ do consumidor na nota?\n\n(Enter = Não)",
                        "CPF na nota?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    InformarCpfNota(this);
            }
            else { EfetuarVendaDnf(total, pagamentos, troco); return; }
        }

        // Items only, before the cart discount and the delivery fee. The final amount goes in
        // ValorTotal.
        var valorProdutos = _itens.Sum(i => i.Total);

        // CABEÇALHO da venda.
        var venda = new Venda
        {
            Tipo = "FATURAMENTO",
            Numero = VendaRepositorio.ProximoNumero("FATURAMENTO"),
            Data = DateTime.Now.ToString("dd/MM/yyyy"),
            ClienteId = _clienteId, ClienteNome = _clienteNome, ClienteDoc = _docNota,
            VendedorId = _vendedorId, VendedorNome = _vendedorNome,
            DepositoId = _depositoPdvId,    // posto padrão do PDV
            NaturezaOperacao = "VENDA AO CONSUMIDOR", OrigemTipo = "PDV",
            IndicadorPresenca = 1, ConsumidorFinal = true,
            ValorProdutos = valorProdutos, DescontoValor = _descontoCupom,
            ValorTotal = total, Observacoes = _observacao,
            Status = "ABERTO"                  // ← grava como ABERTO até a NFC-e ser autorizada
        };

        var itensDoc = _itens.Select((it, i) => new VendaItem
        {
            Ordem = i + 1, TipoItem = "P", RefId = it.ProdutoId,
            Codigo = it.Codigo, Descricao = it.Descricao, Unidade = it.Unidade,
            Quantidade = it.Quantidade, ValorUnitario = it.ValorUnitario, ValorTotal = it.Total,
            DescontoPct = it.DescontoPct, DescontoPromocao = it.DescontoSacola, Promocao = it.PromocaoSacola,
            QtdPromocao = it.QtdSacola,           // (n) da UMA promoção aplicada — reimpressão fiel
            VariacaoId = it.VariacaoId, VariacaoDescricao = it.VariacaoDescricao
        }).ToList();

        // Delivery data must be copied before Salvar, or it would not be persisted with the sale.
        AplicarEntregaNaVenda(venda);
        int idSalvo;
        try { idSalvo = VendaRepositorio.Salvar(venda, itensDoc, pagamentos); }
        catch (Exception ex) { AvisoDialog.Erro(this, "PDV", "Erro ao salvar a venda:\n\n" + ex.Message); return; }

        Cursor = Cursors.WaitCursor;
        NotaFiscal? nota = null;
        string erro = "";
        // Any emission exception is caught and its message kept in erro, so the cursor is always
        // restored and the discard branch can show it.
        try { nota = NotaFiscalService.EmitirNfceDaVenda(idSalvo); }
        catch (Exception ex) { erro = ex.Message; }     // p.ex. SEFAZ sem resposta (rede/env errado)
        Cursor = Cursors.Default;

        // Only the status "AUTORIZADA" counts as success. A null note (emission threw) or any
        // other status goes to the discard branch.
        if (nota is not null && nota.Status == "AUTORIZADA")
        {
            // Autorizada: vincula à sessão (para o fechamento somar) e imprime o cupom.
            venda.Id = idSalvo;
            // Only authorized sales are linked to the cash session, so a rejected attempt never
            // enters the closing totals.
            CaixaSessaoRepositorio.VincularVenda(_sessao.Id, "FATURAMENTO", idSalvo);
            _ultimaVenda = venda; _ultimaNota = nota; _ultimosPagamentos = pagamentos;

            // A printing failure is only reported. The note is already authorized and the sale is
            // kept.
            try { CupomNfcePrinter.Imprimir(nota, venda, pagamentos, troco); }
            catch (Exception exImp) { AvisoDialog.Atencao(this, "Impressão", "NFC-e autorizada, mas houve um erro ao imprimir o cupom:\n\n" + exImp.Message); }

            // Abre a GAVETA do caixa após a NFC-e autorizada, via impressora de CUPOM. Falha de comando
            // não trava a venda (a NFC-e já foi emitida e o cupom já imprimiu).
            // Só com a configuração "Abrir gaveta" do PDV e a permissão "Abre Gaveta" do perfil.
            if (_cfgPdv.AbrirGaveta && Permissoes.Pdv("Abre Gaveta"))
            {
                // A drawer failure is ignored, because the note and the receipt are already done.
                try { RawPrinter.AbrirGaveta(QuaviVex.Core.Data.ConfiguracaoFiscalRepositorio.AtualParaImpressao().CupomImpressora); }
                catch { /* silencioso — não trava o caixa */ }
            }

            _lblStatus.Text = $"VENDA OK — NFC-e Nº {nota.Numero}";
            if (troco > 0) MessageBox.Show(this, "TROCO:  R$ " + troco.ToString("N2", PtBr), "Troco", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Origens importadas viram FATURADO ao receber o pagamento do Faturamento via PDV.
            MarcarOrigensImportadasComoFaturadas();
            // The cart is reset only after success. On rejection the items stay so the operator
            // can correct them and retry.
            _itens.Clear(); _observacao = ""; _qtdPendente = 1; _descontoCupom = 0; AtualizarHintQtd();
            _estado = Estado.Livre; AtualizarEstado(); _txtProduto.Clear();
            MostrarPagamentoCliente(pagamentos, total, troco);   // visor do cliente
        }
        else
        {
            // NÃO autorizada: descarta a venda gravada em ABERTO e volta o cupom para edição, para o
            // operador corrigir e tentar de novo. Nada sai do estoque nem do financeiro.
            VendaRepositorio.Excluir(idSalvo);
            var msgMotivo = nota is not null ? $"{nota.CStat} — {nota.Motivo}" : erro;
            string ajuda = "", aponte = "";
            var motivo = nota?.Motivo ?? erro ?? "";

            // TRILHA 1: identificar qual item da venda foi rejeitado
            int idxItem = RejeicaoFiscal.ItemDaMensagem(motivo);
            // The item index taken from the rejection message is 1-based. A value outside the cart
            // range adds no product line.
            if (idxItem >= 1 && idxItem <= _itens.Count)
                aponte += $"\n\n📦 Produto: {_itens[idxItem - 1].Descricao}";

            // TRILHA 2: explicação da rejeição em linguagem leiga
            var ajudaInfo = RejeicaoFiscal.Explicar(motivo);
            if (ajudaInfo is not null)
                ajuda += $"\n\n❓ O que houve: {ajudaInfo.Resumo}\n🔧 Onde corrigir: {ajudaInfo.OndeCorrigir}";

            AvisoDialog.Erro(this, "NFC-e não autorizada", msgMotivo + aponte + ajuda + "\n\nO cupom continua aberto para nova tentativa.");
        }
    }

    /// <summary>Venda sem nota (MEI / não fiscal): grava a venda, efetiva (baixa o estoque e gera o
    /// Contas a Receber) e imprime o comprovante. Sem nota na SEFAZ.</summary>
    private void EfetuarVendaDnf(decimal total, List<VendaPagamento> pagamentos, decimal troco)
    {
        var valorProdutos = _itens.Sum(i => i.Total);
        var venda = new Venda
        {
            Tipo = "FATURAMENTO",
            Numero = VendaRepositorio.ProximoNumero("FATURAMENTO"),
            // Data retroativa só quando a configuração do PDV permite.
            Data = (_cfgPdv.PermitirDataRetroativa ? _dataVenda : DateTime.Today).ToString("dd/MM/yyyy"),
            ClienteId = _clienteId, ClienteNome = _clienteNome, ClienteDoc = _docNota,
            VendedorId = _vendedorId, VendedorNome = _vendedorNome,
            DepositoId = _depositoPdvId,    // posto padrão do PDV
            NaturezaOperacao = "VENDA SEM NOTA (MEI)", OrigemTipo = "PDV",
            IndicadorPresenca = 1, ConsumidorFinal = true,
            ValorProdutos = valorProdutos, DescontoValor = _descontoCupom,
            ValorTotal = total, Observacoes = _observacao,
            Status = "ABERTO"
        };

        var itensDoc = _itens.Select((it, i) => new VendaItem
        {
            Ordem = i + 1, TipoItem = "P", RefId = it.ProdutoId,
            Codigo = it.Codigo, Descricao = it.Descricao, Unidade = it.Unidade,
            Quantidade = it.Quantidade, ValorUnitario = it.ValorUnitario, ValorTotal = it.Total,
            DescontoPct = it.DescontoPct, DescontoPromocao = it.DescontoSacola, Promocao = it.PromocaoSacola,
            QtdPromocao = it.QtdSacola,           // (n) da UMA promoção aplicada — reimpressão fiel
            VariacaoId = it.VariacaoId, VariacaoDescricao = it.VariacaoDescricao
        }).ToList();

        AplicarEntregaNaVenda(venda);
        int id;
        try { id = VendaRepositorio.Salvar(venda, itensDoc, pagamentos); }
        catch (Exception ex) { AvisoDialog.Erro(this, "PDV", "Erro ao salvar a venda:\n\n" + ex.Message); return; }

        // Baixa o estoque + gera o Contas a Receber.
        // Se o estoque acabou na corrida (outro terminal vendeu antes), aborta limpo.
        venda.Id = id;
        // Only EstoqueInsuficienteException is handled here. Any other exception from
        // EfetivarVenda propagates with the sale already saved.
        try { VendaRepositorio.EfetivarVenda(id, true, true); }
        catch (EstoqueInsuficienteException exEst)
        {
            // Failure to delete is ignored so that the stock message still reaches the operator.
            try { VendaRepositorio.Excluir(id); } catch { }
            AvisoDialog.Atencao(this, "Estoque insuficiente", exEst.Message + Environment.NewLine + Environment.NewLine
                + "O cupom continua aberto.");
            return;
        }

        // Movimento de caixa: só depois da venda efetivada.
        CaixaSessaoRepositorio.VincularVenda(_sessao!.Id, "FATURAMENTO", id);

        // Retroativa fora de um caixa aberto naquela data: a venda é histórica e não deve contar
        // no fechamento de hoje.
        if (_cfgPdv.PermitirDataRetroativa && _dataVenda < DateTime.Today && !_dataVendaNoCaixa)
            VendaRepositorio.DesvincularCaixaDaVenda(id);

        MarcarOrigensImportadasComoFaturadas();
        _ultimaVenda = venda; _ultimaNota = null; _ultimosPagamentos = pagamentos;

        try { CupomNfcePrinter.ImprimirDnf(venda, pagamentos, troco, venda.Numero); }
        catch (Exception exImp) { AvisoDialog.Atencao(this, "Impressão", "Venda registrada, mas houve um erro ao imprimir o comprovante:\n\n" + exImp.Message); }

        // Abre a gaveta também na venda DNF, pela impressora de cupom da configuração fiscal.
        // Falha do comando é silenciosa: a venda já foi gravada e o comprovante saiu, não pode travar o caixa.
        // Só com a configuração "Abrir gaveta" do PDV e a permissão "Abre Gaveta" do perfil.
        if (_cfgPdv.AbrirGaveta && Permissoes.Pdv("Abre Gaveta"))
        {
            try { RawPrinter.AbrirGaveta(QuaviVex.Core.Data.ConfiguracaoFiscalRepositorio.AtualParaImpressao().CupomImpressora); }
            catch { /* silencioso — comprovante já saiu, nao trava o caixa */ }
        }

        _lblStatus.Text = $"VENDA OK — Nº {venda.Numero}";
        if (troco > 0) MessageBox.Show(this, "TROCO:  R$ " + troco.ToString("N2", PtBr), "Troco", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _itens.Clear(); _observacao = "";
        // Both back-date fields are reset so the next sale starts on today's date again.
        _dataVenda = DateTime.Today; _dataVendaNoCaixa = true;   // PDV volta a começar em hoje
        _qtdPendente = 1; _descontoCupom = 0; AtualizarHintQtd();
        _estado = Estado.Livre; AtualizarEstado(); _txtProduto.Clear();
        MostrarPagamentoCliente(pagamentos, total, troco);   // visor do cliente
    }
}

using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Facade de emissão: recebe um documento de venda e o transforma em uma NF-e (modelo 55)
/// ou NFC-e (modelo 65) autorizada pela SEFAZ; também cancela, corrige e inutiliza.
///
/// Fluxo: monta NfeEmissao → NfeEmissaoService (gera XML, assina, envia, valida)
/// → persiste o resultado em notas_fiscais → efetiva o documento.
/// </summary>
public static class NotaFiscalService
{
    /// <summary>
    /// Falha de comunicação (timeout / queda de rede) no envio de uma NFC-e.
    /// A SEFAZ pode ter recebido e processado — e até AUTORIZADO — sem que a resposta chegasse.
    /// Devolver o número nesse caso e reemitir gera duplicidade fiscal. Antes de desfazer a
    /// reserva do número, consultamos a situação da chave na SEFAZ. Se a nota está autorizada,
    /// retornamos AUTORIZADO (a venda é efetivada normalmente); caso contrário, devolvemos o
    /// motivo da consulta; se a consulta também falhar, mantemos o número sem reemitir e
    /// orientamos a conferir antes de tentar de novo.
    /// </summary>
    private static (NfeEmissaoResultado res, bool mantenhaNumero) RecuperarAposFalha(
        NfeEmissaoResultado r, ConfiguracaoEmpresa motorCfg)
    {
        // Without a full 44-character key the status cannot be queried. The original failure is
        // returned with the number not kept, so the caller gives it back.
        if (r.Chave.Length != 44)
            return (r, false);
        try
        {
            var (sitStatus, msg, proto, _) = new SefazService(motorCfg).ConsultarSituacao(r.Chave);
            // Only cStat 100 from the query counts as authorized. Any other code becomes the
            // note's CStat, so a query returning 110, 301 or 302 is recorded as DENEGADA and the
            // number is kept.
            bool autorizada = sitStatus == 100;
            var recuperado = new NfeEmissaoResultado(
                autorizada, sitStatus,
                (autorizada ? "Autorizada" : "Não consta como autorizada")
                    + " (recuperada após falha de comunicação): " + msg,
                r.Chave,
                autorizada ? proto : "",
                r.XmlAssinado, r.XmlAssinado, false);
            // Not kept: when the note is not authorized, the caller returns the number unless the
            // cStat is a denial, 204 or 539.
            return (recuperado, false);
        }
        catch
        {
            // The with-expression keeps the original key, CStat and Autorizado flag and replaces
            // only the reason. Returning true stops the caller from giving the number back.
            var orient = r with
            {
                Motivo = "FALHA DE COMUNICAÇÃO: a NFC-e pode ter sido autorizada na SEFAZ. NÃO reemita — "
                    + "consulte a situação pela chave " + r.Chave + " antes de tentar novamente."
            };
            return (orient, true);
        }
    }

    /// <summary>
    /// Anti-dupla-emissão (entre caixas distintos): a venda já pode ter sido emitida
    /// numa estação A enquanto a estação B ainda a exibia como pendente (NF-e) ou ativa
    /// (PDV). O Atualizar do operador fecha parte da janela; esta guarda fecha o resto:
    /// antes de chamar a SEFAZ, confere no DB se a venda foi cancelada ou se já há NF
    /// autorizada para ela.
    /// </summary>
    private static void GuardaEmissao(Venda venda)
    {
        // Runs before the stock lock and before any SEFAZ call, so a sale emitted or cancelled at
        // another register has no side effects here.
        if (venda.Status == "CANCELADO")
            throw new InvalidOperationException(
                $"A venda nº {venda.Numero} foi CANCELADA (possivelmente em outro caixa). Atualize a lista — não é possível emitir nota.");
        var ja = NotaFiscalRepositorio.AutorizadaDaVenda(venda.Id);
        if (ja != null)
            throw new InvalidOperationException(
                $"A venda nº {venda.Numero} já tem nota fiscal autorizada (modelo {ja.Modelo} nº {ja.Numero}) — possivelmente emitida em outro caixa. Atualize a lista.");
    }

    /// <summary>Emite a NF-e (modelo 55) de um documento de venda e o efetiva.</summary>
    public static NotaFiscal EmitirDaVenda(int vendaId)
    {
        var venda = VendaRepositorio.Obter(vendaId)
                    ?? throw new InvalidOperationException("Documento de venda não encontrado.");
        GuardaEmissao(venda);
        // Garante o lançamento de estoque da venda antes da emissão; idempotente.
        Servicos.EstoqueTrava.GarantirVenda(venda.Id);

        var empresa = EmpresaRepositorio.Atual();
        if (string.IsNullOrWhiteSpace(empresa.Cnpj) || string.IsNullOrWhiteSpace(empresa.RazaoSocial))
            throw new InvalidOperationException("Configure os dados da empresa emitente (CNPJ e Razão Social) antes de emitir.");

        // Empresa MEI — dispensada de emitir NF-e modelo 55. Antes de dar erro
        // técnico de schema, o sistema informa a orientação correta.
        if (empresa.EhMei)
            throw new InvalidOperationException(
                "Empresa optante pelo MEI é dispensada de emitir NF-e (modelo 55). "
                + "Quando a emissão for exigida, use a Nota Fiscal Avulsa ou o Portal do Empreendedor.");

        if (string.IsNullOrWhiteSpace(empresa.CodMunicipio))
            throw new InvalidOperationException("Informe o Código do Município (IBGE) da empresa em Configurações → Empresa.");

        var cliente = ClienteRepositorio.Obter(venda.ClienteId)
                      ?? throw new InvalidOperationException("Selecione um cliente no documento antes de emitir a NF-e.");
        if (string.IsNullOrWhiteSpace(cliente.CodMunicipio))
            throw new InvalidOperationException(
                $"O cliente \"{cliente.Nome}\" está sem o Código do Município (IBGE). Complete o cadastro do cliente antes de emitir.");

        var fisCfg = ConfiguracaoFiscalRepositorio.Atual();
        var pedido = MontarPedido(venda, cliente, fisCfg);
        var motorCfg = fisCfg.ParaMotor(empresa.Uf, false);
        // The emission service generates, signs, sends and validates. Any exception it raises
        // skips the persistence below.
        var emiSvc = new NfeEmissaoService(empresa, motorCfg);
        var res = emiSvc.Emitir(pedido);

        // Persiste a nota (mesmo quando rejeitada — guarda o motivo para diagnóstico).
        var nota = new NotaFiscal
        {
            VendaId = venda.Id,
            Modelo = "55",
            Serie = fisCfg.Serie,
            Numero = pedido.Numero,
            Chave = res.Chave,
            Protocolo = res.Protocolo,
            Status = res.Autorizado ? "AUTORIZADA"
                     : (res.CStat == 110 || res.CStat == 301 || res.CStat == 302) ? "DENEGADA"
                     : "REJEITADA",
            CStat = res.CStat,
            Motivo = res.Motivo,
            Ambiente = fisCfg.Ambiente,
            DataEmissao = pedido.DataEmissao.ToString("dd/MM/yyyy HH:mm"),
            ValorTotal = venda.ValorTotal,
            XmlAssinado = res.XmlAssinado,
            XmlAutorizado = res.XmlAutorizado
        };
        // Persisted before the counter moves, so a failure while registering the number still
        // leaves the attempt on record.
        nota.Id = NotaFiscalRepositorio.Salvar(nota);

        // The counter advances only on authorization, 204 or 539. A denial (110/301/302) leaves it
        // unchanged, so that number is offered again on the next attempt.
        if (res.Autorizado)
        {
            // Consome/efetiva o número: incrementa o contador global da série e marca o
            // documento como FINALIZADO. Sem isso o próximo número repetiria.
            ConfiguracaoFiscalRepositorio.RegistrarNumeroUsado(pedido.Numero);
            // The sale is finalized only after the note has been persisted.
            VendaRepositorio.EfetivarVenda(venda.Id, true, false);
        }
        else if (res.CStat == 204 || res.CStat == 539)
            // Duplicidade: a SEFAZ já tem esse número — queimar: incrementa o contador
            // para não repetir.
            ConfiguracaoFiscalRepositorio.RegistrarNumeroUsado(pedido.Numero);
        // demais rejeições: o número não foi consumido — o contador fica como está e
        // será reutilizado na próxima tentativa.
        return nota;
    }

    /// <summary>
    /// Emite a NFC-e (modelo 65) de um documento de venda (PDV/cupom) e a efetiva.
    /// Exige CSC configurado. Série = série NFC-e da configuração + (estação − 1);
    /// número reservado por série.
    /// </summary>
    public static NotaFiscal EmitirNfceDaVenda(int vendaId)
    {
        var venda = VendaRepositorio.Obter(vendaId)
                    ?? throw new InvalidOperationException("Documento de venda não encontrado.");
        GuardaEmissao(venda);
        Servicos.EstoqueTrava.GarantirVenda(venda.Id);

        var empresa = EmpresaRepositorio.Atual();
        if (string.IsNullOrWhiteSpace(empresa.Cnpj) || string.IsNullOrWhiteSpace(empresa.RazaoSocial))
            throw new InvalidOperationException("Configure os dados da empresa emitente (CNPJ e Razão Social) antes de emitir.");
        if (string.IsNullOrWhiteSpace(empresa.CodMunicipio))
            throw new InvalidOperationException("Informe o Código do Município (IBGE) da empresa em Configurações → Empresa.");

        var fisCfg = ConfiguracaoFiscalRepositorio.Atual();
        if (string.IsNullOrWhiteSpace(fisCfg.CscAtivo) || fisCfg.CscIdAtivo <= 0)
            throw new InvalidOperationException(
                "Configure o CSC e o idCSC da NFC-e (" + (fisCfg.Ambiente == 1 ? "PRODUÇÃO" : "HOMOLOGAÇÃO")
                + ") em Configurações → Documento Fiscal antes de emitir o cupom.");

        // Destinatário: cliente vinculado ou consumidor final (CPF opcional)
        var cli = venda.ClienteId > 0 ? ClienteRepositorio.Obter(venda.ClienteId) : null;
        // With no linked client, the recipient takes the company's UF, so MontarPedido always
        // treats the sale as internal.
        var dest = cli ?? new Cliente { Uf = empresa.Uf };
        if (cli == null)
        {
            var doc = QuaviVex.Core.Models.Formatadores.LimparDocumento(venda.ClienteDoc);
            // Only 11 digits (CPF) or 14 digits (CNPJ) identify the buyer. Any other length, empty
            // included, leaves the recipient without a document.
            if (doc.Length is 11 or 14)
            {
                dest.CpfCnpj = doc;
                dest.TipoPessoa = doc.Length == 14 ? "J" : "F";
                var nome = (venda.ClienteNome ?? "").Trim();
                // The generic name "Consumidor" is blanked so that it is not sent as the
                // recipient's name.
                dest.RazaoSocial = nome.Equals("Consumidor", StringComparison.OrdinalIgnoreCase) ? "" : nome;
            }
            // sem CPF → MontarPedido trata como consumidor final sem identificação
        }

        // MontarPedido throws when there are no product items. It runs before Reservar, so that
        // failure never holds an NFC-e number.
        var pedido = MontarPedido(venda, dest, fisCfg);
        pedido.Nfce = true;
        // Numeração NFC-e própria, por estação: cada caixa tem a sua série.
        int serieNfce = fisCfg.SerieNfce + (EstacaoLocal.CaixaOperacional() - 1);
        // From here on, every exit path must either return this number or deliberately keep it. An
        // exception thrown by Emitir or Salvar leaves it reserved, because Devolver is never
        // reached.
        int numNfce = NfceNumeracaoRepositorio.Reservar(serieNfce);
        // These overwrite the model 55 series and number that MontarPedido copied from the
        // configuration.
        pedido.Serie = serieNfce;
        pedido.Numero = numNfce;
        // NFC-e é SEMPRE venda presencial a consumidor final: IndPres=1 e CFOP
        // normalizado para operação interna.
        pedido.IndicadorPresenca = 1;
        pedido.ConsumidorFinal = true;
        foreach (var pit in pedido.Itens)
        {
            // Forced to internal even when the linked client's UF differs. This overrides the
            // per-destination normalization already done in MontarPedido (6102 → 5102, 6404 →
            // 5405).
            pit.Cfop = CfopPeloDestino(pit.Cfop, true);
        }

        var motorCfg = fisCfg.ParaMotor(empresa.Uf, false);
        var emiSvc = new NfeEmissaoService(empresa, motorCfg);
        var res = emiSvc.Emitir(pedido);
        // Timeout/queda sem retorno: a SEFAZ pode ter autorizado antes da queda.
        // Antes de devolver o número (e possivelmente reemitir, gerando duplicidade), consulta.
        bool mantenhaNumero = false;
        // Only a communication failure triggers the status query. SEFAZ rejections are handled as
        // received.
        if (res.FalhaComunicacao)
            (res, mantenhaNumero) = RecuperarAposFalha(res, fisCfg.ParaMotor(empresa.Uf, false));

        var nota = new NotaFiscal
        {
            VendaId = venda.Id,
            Modelo = "65",
            Serie = serieNfce,
            Numero = numNfce,
            Chave = res.Chave,
            Protocolo = res.Protocolo,
            Status = res.Autorizado ? "AUTORIZADA"
                     : (res.CStat == 110 || res.CStat == 301 || res.CStat == 302) ? "DENEGADA"
                     : "REJEITADA",
            CStat = res.CStat,
            Motivo = res.Motivo,
            Ambiente = fisCfg.Ambiente,
            DataEmissao = pedido.DataEmissao.ToString("dd/MM/yyyy HH:mm"),
            ValorTotal = venda.ValorTotal,
            XmlAssinado = res.XmlAssinado,
            XmlAutorizado = res.XmlAutorizado
        };
        // Saved before the number is returned or the sale is finalized, so every attempt leaves a
        // row, including rejected ones.
        nota.Id = NotaFiscalRepositorio.Salvar(nota);

        // Numeração NFC-e: rejeição de negócio (número não consumido) devolve o número
        // — a próxima reserva o reaproveita. Consumido na SEFAZ (duplicidade 204/539,
        // denegação) ou falha de comunicação sem confirmação: o número é mantido,
        // porque pode haver autorizada na SEFAZ ainda não contabilizada aqui.
        if (res.Autorizado)
        {
            // NFC-e autorizada e persistida — efetiva a venda.
            VendaRepositorio.EfetivarVenda(venda.Id, true, false);
        }
        else if (!mantenhaNumero
                 && nota.Status != "DENEGADA"
                 && res.CStat != 204 && res.CStat != 539)
            NfceNumeracaoRepositorio.Devolver(serieNfce, numNfce);

        // Returned in every outcome. Callers decide by Status, not by an exception.
        return nota;
    }

    /// <summary>
    /// Cancela uma NF-e autorizada na SEFAZ (evento 110111) e registra o evento.
    /// Validações de NEGÓCIO (lançam exceção). Quando a venda tem recebimento a prazo
    /// já pago, lança — operador estorna o recebimento antes.
    /// </summary>
    public static NotaFiscalEvento CancelarNota(int notaId, string justificativa)
    {
        var n = NotaFiscalRepositorio.Obter(notaId) ?? throw new InvalidOperationException("Nota fiscal não encontrada.");
        if (n.Status != "AUTORIZADA")
            throw new InvalidOperationException("Só é possível cancelar uma NF-e autorizada.");
        if (string.IsNullOrWhiteSpace(n.Protocolo))
            throw new InvalidOperationException("Nota sem protocolo de autorização — não é possível cancelar.");

        // Venda a prazo: se o Contas a Receber está pago, o cancelamento da nota deixaria um
        // pagamento sem fatura correspondente. Operador estorna o recebimento antes.
        var v = VendaRepositorio.Obter(n.VendaId);
        // When the sale no longer exists the receivables check is skipped.
        if (v != null && VendaRepositorio.TemRecebimentoAPrazoPago(v.Tipo, n.VendaId))
            throw new InvalidOperationException("Esta nota tem recebimento a prazo já baixado no Contas a Receber. Estorne o recebimento primeiro e depois cancele a nota — assim o pagamento registrado não é desfeito sem querer.");

        var (emp, cfg) = EmitenteEConfig();
        var motorCfgEv = cfg.ParaMotor(emp.Uf, false);
        var svc = new NfeEventoService(emp, motorCfgEv);
        var res = svc.Cancelar(n.Chave, n.Protocolo, justificativa);

        // A cancellation is always sent and stored with sequence 1.
        var ev = new NotaFiscalEvento
        {
            NotaFiscalId = n.Id,
            Tipo = "CANCELAMENTO",
            SeqEvento = 1,
            CStat = res.CStat,
            Motivo = res.Motivo,
            Protocolo = res.Protocolo,
            DataHora = res.DataHora,
            Descricao = justificativa.Trim(),
            XmlProc = res.XmlProc
        };
        // The event is stored whatever SEFAZ answered, so rejected attempts remain on record.
        ev.Id = NotaFiscalEventoRepositorio.Salvar(ev);

        // Only on success do the note, the sale and the audit change. On a rejection the note
        // stays AUTORIZADA.
        if (res.Sucesso)
        {
            NotaFiscalRepositorio.AtualizarStatus(n.Id, "CANCELADA", res.Motivo);
            VendaRepositorio.CancelarVenda(n.VendaId);
            string tipoDoc = n.Modelo == "65" ? "NFC-e" : "NF-e";
            AuditoriaRepositorio.Registrar("Fiscal", "CANCELAR", tipoDoc, n.Id,
                $"Cancelou {tipoDoc} nº {n.Numero} na SEFAZ",
                "Justificativa: " + justificativa.Trim() + " · protocolo " + res.Protocolo);
        }
        return ev;
    }

    /// <summary>
    /// Emite Carta de Correção Eletrônica (CC-e, evento 110110) para uma NF-e autorizada.
    /// Validações de NEGÓCIO (lançam exceção). A sequência é incremental por nota.
    /// </summary>
    public static NotaFiscalEvento CartaCorrecao(int notaId, string textoCorrecao)
    {
        var n = NotaFiscalRepositorio.Obter(notaId) ?? throw new InvalidOperationException("Nota fiscal não encontrada.");
        if (n.Status != "AUTORIZADA")
            throw new InvalidOperationException("A carta de correção só vale para uma NF-e autorizada.");
        // Null text is treated as empty and fails the length check.
        textoCorrecao = (textoCorrecao ?? "").Trim();
        // mínimo de 15 caracteres.
        if (textoCorrecao.Length < 15)
            throw new InvalidOperationException("A correção deve ter no mínimo 15 caracteres.");

        var (emp, cfg) = EmitenteEConfig();
        // The sequence is taken before sending, and the event is saved with it even when SEFAZ
        // rejects it.
        int seq = NotaFiscalEventoRepositorio.ProximaSequenciaCce(n.Id);
        var motorCfgCce = cfg.ParaMotor(emp.Uf, false);
        var svc = new NfeEventoService(emp, motorCfgCce);
        var res = svc.CartaCorrecao(n.Chave, new[]
        {
            new CorrecaoNfe("", "", textoCorrecao, "1")
        }, seq);

        var ev = new NotaFiscalEvento
        {
            NotaFiscalId = n.Id,
            Tipo = "CCE",
            SeqEvento = seq,
            CStat = res.CStat,
            Motivo = res.Motivo,
            Protocolo = res.Protocolo,
            DataHora = res.DataHora,
            Descricao = textoCorrecao,
            XmlProc = res.XmlProc
        };
        ev.Id = NotaFiscalEventoRepositorio.Salvar(ev);
        return ev;
    }

    /// <summary>
    /// Helper que carrega emitente + ConfiguracaoFiscal e dispara a exceção de negócio
    /// quando o CNPJ não está configurado.
    /// </summary>
    private static (Empresa emp, ConfiguracaoFiscal cfg) EmitenteEConfig()
    {
        var emp = EmpresaRepositorio.Atual();
        if (string.IsNullOrWhiteSpace(emp.Cnpj))
            throw new InvalidOperationException("Configure os dados da empresa emitente antes de registrar eventos.");
        return (emp, ConfiguracaoFiscalRepositorio.Atual());
    }

    /// <summary>
    /// Inutiliza uma faixa de numeração na SEFAZ.
    /// Devolve <see cref="InutilizacaoResultado"/> (cStat + motivo + protocolo). Validações de
    /// negócio (CNPJ ausente) lançam exceção.
    /// </summary>
    public static InutilizacaoResultado InutilizarNumeracao(
        int modelo, int serie, int numInicial, int numFinal, string justificativa)
    {
        var (emp, cfg) = EmitenteEConfig();
        var r = new NfeInutilizacaoService(emp, cfg.ParaMotor(emp.Uf, false))
            .Inutilizar(modelo, serie, numInicial, numFinal, justificativa);
        // Auditoria da inutilização (sucesso ou erro de SEFAZ); uma falha ao auditar não
        // atrapalha o fluxo principal.
        try
        {
            // Audited for both success and SEFAZ error. The protocol part is added only when one
            // came back.
            AuditoriaRepositorio.Registrar("Fiscal", "INUTILIZAR", "Numeração", 0,
                $"Inutilização modelo {modelo} série {serie} nº {numInicial}–{numFinal}",
                $"cStat {r.CStat} · {r.Motivo}"
                + (r.Protocolo.Length > 0 ? " · protocolo " + r.Protocolo : ""));
        }
        catch { /* auditoria nunca derruba inutilização */ }
        return r;
    }

    /// <summary>
    /// Null becomes empty. Only characters for which char.IsDigit is true are kept.
    /// </summary>
    private static string SoDigitos(string s)
        => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Normaliza o CFOP de venda para o DESTINO: interna → "5xxx"; interestadual → "6xxx"
    /// (mesmo sufixo). Exceção: 6.404 ↔ 5.405 (substituição tributária).
    /// CFOP que não tem 4 dígitos volta só com os dígitos, sem conversão.
    /// </summary>
    public static string CfopPeloDestino(string cfop, bool interna)
    {
        // Examples: "5.102" becomes "5102" unchanged when internal and 6102 when interstate.
        // "6404" internal gives 5405. "12" or "" come back as "12" or "" with no conversion.
        var s = SoDigitos(cfop);
        if (s.Length != 4) return s;
        if (interna && s[0] == '6')
            return s == "6404" ? "5405" : "5" + s[1..];
        if (!interna && s[0] == '5')
            return s == "5405" ? "6404" : "6" + s[1..];
        return s;
    }

    // ==== montagem do documento a partir da venda/cliente/config ====

    private static int PrimeiroDigito(string s)
    {
        var d = SoDigitos(s);
        // Examples: "2 - Estrangeira" gives 2. Empty or digit-free text gives 0.
        return d.Length > 0 && int.TryParse(d[..1], out var v) ? v : 0;
    }

    public static NfeEmissao MontarPedido(Venda venda, Cliente cliente, ConfiguracaoFiscal cfg)
    {
        var emitente = EmpresaRepositorio.Atual();

        // UF de DESTINO determina operação interna (5xxx) vs interestadual (6xxx).
        // Compara UF do cliente com UF da empresa, case-insensitive.
        var ufCli = (cliente.Uf ?? "").Trim();
        var ufEmp = (emitente.Uf ?? "").Trim();
        // Two empty UFs compare equal, so a client with no UF is treated as an internal operation.
        bool internaBase = string.Equals(ufCli, ufEmp, StringComparison.OrdinalIgnoreCase);

        // CFOP DEFAULT de cabeçalho: CFOP padrão de produto da Config, normalizado ao
        // destino. Só os 4 dígitos; se a Config estiver vazia, usa o padrão.
        // O CFOP por linha tem precedência — tributação/item.
        var defCfop = SoDigitos(ConfiguracaoGeralRepositorio.Atual().ProdutoCfopPadrao);
        // Example: an empty or malformed default such as "51" becomes 5102.
        if (defCfop.Length != 4) defCfop = "5102";
        // Interstate example: "5405" becomes 6404 and "5102" becomes 6102. A default that does not
        // start with 5 (for instance "6108") becomes 6102.
        var cfopDefault = internaBase
            ? defCfop
            : (defCfop.StartsWith('5') ? CfopPeloDestino(defCfop, false) : "6102");

        // Indicador da IE do destinatário: com IE → 1; sem IE ou ISENTO → 9.
        bool temIe = !string.IsNullOrWhiteSpace(cliente.InscricaoEstadual)
                     && !cliente.InscricaoEstadual.Trim().Equals("ISENTO", StringComparison.OrdinalIgnoreCase);
        // IE "ISENTO" in any letter case counts as no IE (9), which also forces ConsumidorFinal
        // below.
        int indIe = temIe ? 1 : 9;

        var pedido = new NfeEmissao
        {
            Numero = cfg.ProximoNumero,
            Serie = cfg.Serie,
            DataEmissao = DateTime.Now,
            NaturezaOperacao = string.IsNullOrWhiteSpace(venda.NaturezaOperacao)
                               ? "VENDA DE MERCADORIA" : venda.NaturezaOperacao,
            Finalidade = venda.Finalidade <= 0 ? 1 : venda.Finalidade,
            IndicadorPresenca = venda.IndicadorPresenca,
            ConsumidorFinal = venda.ConsumidorFinal || !temIe,
            Destinatario = cliente,
            IndicadorIeDestinatario = indIe,
            // Frete e outras despesas vão separados em <vFrete> e <vOutro>;
            // a taxa de entrega junta em "Outros".
            ValorFrete = venda.Frete,
            ValorOutrasDespesas = venda.Outros + venda.TaxaEntrega,
            ValorDesconto = venda.DescontoValor,
            ModalidadeFrete = venda.ModalidadeFrete,
            InformacoesComplementares = venda.Observacoes,
            ReformaTributaria = cfg.ReformaTributaria,
            // Transportadora, volumes, pesos.
            TransportadoraNome = venda.TransportadoraNome,
            TransportadoraUf = venda.UfPlaca,
            VolumesQtd = venda.QuantVolumes,
            VolumesEspecie = venda.EspecieVolumes,
            VolumesMarca = venda.MarcaVolumes,
            PesoBruto = venda.PesoBruto,
            PesoLiquido = venda.PesoLiquido
        };

        // ---- Promoções nomeadas → informações complementares ----------------
        // Cada promoção aplicada a itens de produto é listada com o total de desconto
        // que concedeu, para que o cliente veja a promoção na nota.
        var descPromo = VendaRepositorio.Itens(venda.Id)
                                   .Where(i => i.TipoItem == "P" && i.DescontoPromocao > 0
                                               && !string.IsNullOrWhiteSpace(i.Promocao))
                                   .GroupBy(i => i.Promocao.Trim())
                                   .Select(g => g.Key
                                       + " (desconto R$ " + g.Sum(i => i.DescontoPromocao).ToString("N2",
                                           System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))
                                       + ")")
                                   .ToList();
        if (descPromo.Count > 0)
        {
            // Appended to the user's observations after " | ", never replacing them.
            string adviso = "Venda com promocao: " + string.Join("; ", descPromo) + ".";
            pedido.InformacoesComplementares = string.IsNullOrWhiteSpace(pedido.InformacoesComplementares)
                ? adviso
                : pedido.InformacoesComplementares.TrimEnd() + " | " + adviso;
        }

        // Entrega: grava o local de entrega no documento.
        if (venda.Entrega && !string.IsNullOrWhiteSpace(venda.EntregaLogradouro))
        {
            pedido.TemEntrega = true;
            // For an unidentified consumer this document may be empty.
            pedido.EntregaDoc = cliente.CpfCnpj;
            pedido.EntregaLogradouro = venda.EntregaLogradouro;
            pedido.EntregaNumero = venda.EntregaNumero;
            pedido.EntregaComplemento = venda.EntregaComplemento;
            pedido.EntregaBairro = venda.EntregaBairro;
            pedido.EntregaMunicipio = venda.EntregaMunicipio;
            pedido.EntregaUf = venda.EntregaUf;
            pedido.EntregaCep = venda.EntregaCep;
            // A municipality not found by name and UF leaves the IBGE code empty.
            pedido.EntregaCodMunicipio = MunicipioIbge.CodigoPorNome(venda.EntregaMunicipio, venda.EntregaUf) ?? "";
        }

        // Completa os dados da transportadora a partir do cadastro, quando vinculada.
        // O nome e a UF informados na venda têm precedência.
        if (venda.TransportadoraId > 0)
        {
            var transp = Core.Data.TransportadoraRepositorio.Obter(venda.TransportadoraId);
            if (transp != null)
            {
                if (string.IsNullOrWhiteSpace(pedido.TransportadoraNome))
                    pedido.TransportadoraNome = transp.RazaoSocial;
                // Document and IE always come from the carrier record. Only the name and UF keep
                // the values typed on the sale.
                pedido.TransportadoraDoc = transp.CpfCnpj;
                pedido.TransportadoraIe = transp.InscricaoEstadual;
                if (string.IsNullOrWhiteSpace(pedido.TransportadoraUf))
                    pedido.TransportadoraUf = transp.Uf;
            }
        }

        // Pagamentos — o meio guardado na venda é mapeado para o código oficial tPag
        // (ex.: 01 Dinheiro · 03 Cartão de Crédito · 04 Cartão de Débito · 17 PIX · 99 Outros).
        foreach (var mp in VendaRepositorio.Pagamentos(venda.Id))
            pedido.Pagamentos.Add(new NfePagamento
            {
                // Código pela forma de pagamento cadastrada; se não houver, pelo nome.
                Meio = Core.Data.FormaPagamentoRepositorio.CodigoNfePorNome(mp.Meio) ?? MeioPagamentoNfe.Codigo(mp.Meio),
                Descricao = mp.Meio,
                Valor = mp.Valor,
                // Venda a prazo: vencimento de cada parcela.
                Vencimento = mp.Vencimento
            });

        // Itens (somente produtos da venda — serviços/taxas não vão na NF-e modelo 55)
        foreach (var it in VendaRepositorio.Itens(venda.Id))
        {
            // Service and fee items are skipped here. They also do not count in the discount
            // split, which uses only the items added.
            if (it.TipoItem != "P") continue; // só itens de produto
            var prod = it.RefId > 0 ? ProdutoRepositorio.Obter(it.RefId) : null;
            // Worked example of the rounding rule below: 3 × 3,33 = 9,99 gross at 10% gives vDesc
            // 0,999. If the stored line total is 8,99, vLinha is 1,00, the difference 0,001 is
            // under half a cent, and the item discount becomes 1,00, matching the stored line. A
            // stored total of 8,98 (difference 0,011) leaves 0,999 in place.
            var vTotal = it.Quantidade * it.ValorUnitario;
            // Desconto do item is derived: the discount % applied at the time.
            // ValorTotal = Quantidade*ValorUnitario*(1-DescontoPct/100)
            // So Desconto = Quantidade*ValorUnitario*DescontoPct/100
            var vDesc = vTotal * (it.DescontoPct / 100m);
            // Quando o total de linha gravado na venda é coerente com o percentual (diferença
            // menor que meio centavo e nunca negativo), o desconto do item passa a ser
            // (bruto da linha) − (total de linha), evitando divergência de arredondamento.
            if (it.DescontoPct > 0)
            {
                var vLinha = Math.Round(vTotal - it.ValorTotal, 2);
                if (vLinha >= 0 && vLinha <= vTotal
                    && Math.Abs(vLinha - vDesc) < 0.005m)
                    vDesc = vLinha;
            }
            var item = new NfeItem
            {
                // Usa o código gravado no item da venda; se vazio, o código do
                // cadastro atual do produto.
                Codigo = !string.IsNullOrWhiteSpace(it.Codigo) ? it.Codigo : prod?.Codigo ?? "",
                CodigoBarras = prod?.CodigoBarras ?? "",
                Descricao = it.Descricao,
                Ncm = prod?.Ncm ?? "",
                Cest = prod?.Cest ?? "",
                Cfop = cfopDefault,
                Unidade = string.IsNullOrWhiteSpace(it.Unidade) ? "UN" : it.Unidade,
                Quantidade = it.Quantidade,
                ValorUnitario = it.ValorUnitario,
                Desconto = vDesc,
                ValorTotal = vTotal,
                Origem = 0,
                Csosn = "102",
                CstIcms = "00"
            };

            // Tributação do produto: a estadual (ICMS) e a federal (PIS/COFINS) são
            // buscadas pela descrição. Cada campo só sobrescreve o default se o cadastro tem
            // valor preenchido.
            var trip = QuaviVex.Core.Data.TributacaoRepositorio.ObterPorDescricao(prod?.TributacaoEstadual);
            // When the federal description finds nothing, the state record supplies the PIS/COFINS
            // rates.
            var tripPerm = QuaviVex.Core.Data.TributacaoRepositorio.ObterPorDescricao(prod?.TributacaoFederal)
                         ?? trip;   // fallback: se PIS/COFINS não estiverem no master, reusa o ICMS
            if (trip != null)
            {
                // cfop/origem/csosn/cst substituem os defaults. Aplica em CST e CSOSN para o
                // motor decidir pelo regime.
                if (!string.IsNullOrWhiteSpace(trip.Cfop))    item.Cfop = SoDigitos(trip.Cfop);
                // Overwritten whenever a taxation record exists. An empty or non-numeric origin
                // therefore resets it to 0.
                item.Origem    = PrimeiroDigito(trip.Origem);
                if (!string.IsNullOrWhiteSpace(trip.Csosn))   item.Csosn   = trip.Csosn.Trim();
                if (!string.IsNullOrWhiteSpace(trip.Cst))     item.CstIcms = trip.Cst.Trim();
                // Rates are copied even when zero, replacing whatever the item held.
                item.IcmsAliquota = trip.AliquotaIcms;
                item.IcmsReducaoBc = trip.ReducaoBc;
            }
            if (tripPerm != null)
            {
                item.PisAliquota   = tripPerm.AliquotaPis;
                item.CofinsAliquota = tripPerm.AliquotaCofins;
                // CST PIS/COFINS: se a tributação define alíquota >0, lança "01" como tributado.
                // Caso contrário, mantém o default do NfeItem.
                if (tripPerm.AliquotaPis > 0m)    item.CstPis   = "01";
                if (tripPerm.AliquotaCofins > 0m) item.CstCofins = "01";
            }

            // ---- OVERRIDE final POR ITEM ----
            // Precedência: CFOP e CST/CSOSN gravados no item da venda > tributação > default
            // do destino. Por fim o CFOP é normalizado ao destino (5.x interna / 6.x
            // interestadual, mesmo sufixo).
            if (!string.IsNullOrWhiteSpace(it.Cfop))
                item.Cfop = SoDigitos(it.Cfop);
            // A CST stored on the sale item is written to both CST and CSOSN, as the taxation
            // record does.
            if (!string.IsNullOrWhiteSpace(it.Cst))
            {
                item.CstIcms = it.Cst.Trim();
                item.Csosn   = it.Cst.Trim();
            }
            // Runs after every override, so even a CFOP typed on the item is converted to the
            // destination: "6.102" on an internal sale becomes 5102.
            item.Cfop = CfopPeloDestino(item.Cfop, internaBase);

            // Reforma Tributária 2026 — preenche IBS-CBS só se ativada na configuração
            if (cfg.ReformaTributaria)
            {
                item.CstIbsCbs       = string.IsNullOrWhiteSpace(prod?.CstIbsCbs) ? "000" : prod.CstIbsCbs.Trim();
                item.ClassTribIbsCbs = string.IsNullOrWhiteSpace(prod?.ClassFiscalIbsCbs) ? "000001" : prod.ClassFiscalIbsCbs.Trim();
                item.AliqIbsUf       = cfg.AliqIbsUf;
                item.AliqIbsMun      = cfg.AliqIbsMun;
                item.AliqCbs         = cfg.AliqCbs;
                item.ReducaoIbsCbs   = prod?.ReducaoIbsCbs ?? 0m;

                // Imposto Seletivo (IS): vem do cadastro do produto.
                if (prod != null && prod.IsSujeito)
                {
                    item.IsSujeito       = true;
                    item.CstIs           = string.IsNullOrWhiteSpace(prod.CstIs) ? "000" : prod.CstIs.Trim();
                    item.ClassTribIs     = prod.ClassTribIs?.Trim() ?? "";
                    item.AliqIs          = prod.AliqIs;
                }
            }
            pedido.Itens.Add(item);
        }

        if (pedido.Itens.Count == 0)
            throw new InvalidOperationException("O documento não tem itens de produto para emitir na NF-e (modelo 55 é de mercadorias).");

        // ---- RATEIO do desconto da venda por item ------------------
        // Cada item recebe um pedaço do desconto, na proporção do seu valor total sobre o
        // valor dos itens-produto, com 2 casas decimais. O resíduo de arredondamento vai
        // para o último item para a soma FECHAR.
        if (pedido.ValorDesconto > 0)
        {
            // If the product items total zero, nothing is split and the whole discount stays in
            // the header ValorDesconto.
            var totalItens = pedido.Itens.Sum(i => i.ValorTotal);
            if (totalItens > 0)
            {
                var restante = pedido.ValorDesconto;
                for (int i = 0; i < pedido.Itens.Count; i++)
                {
                    var ultimo = i == pedido.Itens.Count - 1;
                    // Example: a discount of 10,00 over three items of 10,00 each gives 3,33, 3,33
                    // and 3,34 for the last. The share is added on top of any line discount
                    // already in Desconto.
                    var parcela = ultimo
                        ? restante
                        : Math.Round(pedido.ValorDesconto * (pedido.Itens[i].ValorTotal / totalItens), 2);
                    pedido.Itens[i].Desconto += parcela;
                    restante -= parcela;
                }
                // O desconto foi integralmente alocado nos itens — zera o ValorDesconto
                // do pedido.
                pedido.ValorDesconto = 0;
            }
        }

        return pedido;
    }
}

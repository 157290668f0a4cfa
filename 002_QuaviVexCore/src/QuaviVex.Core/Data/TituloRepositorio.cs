using System.Globalization;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Contas a pagar e a receber. Vencimento é gravado como dd/MM/AAAA – compare usando a expressão ISO.</summary>
public static class TituloRepositorio
{
    /// <summary>
    /// Rearranges the stored dd/MM/yyyy text into yyyy-MM-dd so that plain string comparison and
    /// ORDER BY follow calendar order. It relies on day and month always having two digits; a value
    /// like 5/3/yyyy would be cut at the wrong positions.
    /// </summary>
    private const string IsoVenc =
        "(substr(Vencimento,7,4)||'-'||substr(Vencimento,4,2)||'-'||substr(Vencimento,1,2))";

    /// <summary>
    /// An empty Vencimento becomes "--" through IsoVenc, which sorts below every real date. Without
    /// this guard, titles with no due date would count as overdue.
    /// </summary>
    private const string TemVenc = "COALESCE(Vencimento,'') <> ''";

    /// <summary>Lista paginada com filtros de situação e busca. Totais já respeitam os filtros.</summary>
    public static PaginaTitulos Buscar(string tipo, string? termo, string situacao, int pagina, int tamanho, int credito = 0)
    {
        termo = (termo ?? "").Trim();
        pagina = Math.Max(1, pagina);
        // For example, page 3 with tamanho 20 skips 40 rows. Pages below 1 are treated as page 1.
        int offset = (pagina - 1) * tamanho;
        // Must keep the same yyyy-MM-dd shape that IsoVenc produces, because the two are compared
        // as text. It uses the machine's local date.
        string hoje = DateTime.Now.ToString("yyyy-MM-dd");

        string filtro = "WHERE Tipo=@tipo";
        // credito 0 means no filter, 1 excludes returns and 2 keeps only returns. The <> test also
        // drops rows whose OrigemTipo is NULL.
        if (credito == 1) filtro += " AND OrigemTipo <> 'DEVOLUCAO'";      // fora os gerados numa devolução
        else if (credito == 2) filtro += " AND OrigemTipo = 'DEVOLUCAO'"; // gerado numa devolução
        filtro += situacao switch
        {
            "Abertos"   => " AND Status IN ('ABERTO','PARCIAL')",
            "Pagos"     => " AND Status='PAGO'",
            "Vencidos"  => $" AND Status IN ('ABERTO','PARCIAL') AND {TemVenc} AND {IsoVenc} < @hoje",
            "Vence hoje"=> $" AND Status IN ('ABERTO','PARCIAL') AND {TemVenc} AND {IsoVenc} = @hoje",
            "A vencer"  => $" AND Status IN ('ABERTO','PARCIAL') AND {TemVenc} AND {IsoVenc} >= @hoje",
            _ => ""
        };
        // An empty term adds no search clause. The like parameter is still bound but goes unused.
        if (termo.Length > 0)
            filtro += " AND (LOWER(PessoaNome) LIKE LOWER(@like) OR LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Documento) LIKE LOWER(@like))";

        var p = new { tipo, like = "%" + termo + "%", tamanho, offset, hoje };
        using var cn = Db.Abrir();
        int total = cn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Titulos {filtro}", p);
        decimal valorFiltro = cn.ExecuteScalar<decimal>($"SELECT COALESCE(SUM(Valor),0) FROM Titulos {filtro}", p);
        // Appending AND is valid only because filtro always starts with WHERE. Under "Pagos" this
        // sum is always 0.
        decimal aberto = cn.ExecuteScalar<decimal>(
            $"SELECT COALESCE(SUM(Valor-ValorPago),0) FROM Titulos {filtro} AND Status IN ('ABERTO','PARCIAL')", p);
        // Empty due dates ("--") sort ahead of every dated title.
        var itens = cn.Query<Titulo>(
            $"SELECT * FROM Titulos {filtro} ORDER BY {IsoVenc} LIMIT @tamanho OFFSET @offset", p).ToList();
        return new PaginaTitulos(itens, total, aberto, valorFiltro);
    }

    /// <summary>Totais gerais por tipo (independem do filtro da grade) para os cards do topo.</summary>
    public static ResumoFinanceiro Resumo(string tipo, int credito = 0)
    {
        string hoje = DateTime.Now.ToString("yyyy-MM-dd");
        string extra = credito == 1 ? " AND OrigemTipo <> 'DEVOLUCAO'" : credito == 2 ? " AND OrigemTipo = 'DEVOLUCAO'" : "";
        using var cn = Db.Abrir();
        decimal aberto = cn.ExecuteScalar<decimal>(
            $"SELECT COALESCE(SUM(Valor-ValorPago),0) FROM Titulos WHERE Tipo=@t AND Status IN ('ABERTO','PARCIAL'){extra}", new { t = tipo });
        decimal vencido = cn.ExecuteScalar<decimal>(
            $"SELECT COALESCE(SUM(Valor-ValorPago),0) FROM Titulos WHERE Tipo=@t AND Status IN ('ABERTO','PARCIAL') AND {TemVenc} AND {IsoVenc} < @hoje{extra}", new { t = tipo, hoje });
        // Sums ValorPago across every status, including CANCELADO.
        decimal baixado = cn.ExecuteScalar<decimal>(
            $"SELECT COALESCE(SUM(ValorPago),0) FROM Titulos WHERE Tipo=@t{extra}", new { t = tipo });
        return new ResumoFinanceiro(aberto, vencido, baixado);
    }

    public static Titulo? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Titulo>("SELECT * FROM Titulos WHERE Id=@id", new { id });
    }

    /// <summary>Títulos gerados por um processo (ex.: devolução).</summary>
    public static IReadOnlyList<Titulo> PorOrigem(params string[] origens)
    {
        using var cn = Db.Abrir();
        // Passes the array to ANY. When no origins are given, the array is empty and nothing
        // matches.
        return cn.Query<Titulo>("SELECT * FROM Titulos WHERE OrigemTipo = ANY(@o) ORDER BY Id", new { o = origens }).ToList();
    }

    /// <summary>Títulos a receber de um cliente.</summary>
    public static IReadOnlyList<Titulo> ReceberDoCliente(string pessoaNome)
    {
        using var cn = Db.Abrir();
        // Only the argument is trimmed. A stored name with surrounding spaces will not match.
        return cn.Query<Titulo>(
            "SELECT * FROM Titulos WHERE Tipo=@t AND LOWER(PessoaNome)=LOWER(@nome) ORDER BY Id DESC",
            new { t = "RECEBER", nome = (pessoaNome ?? "").Trim() }).ToList();
    }

    public static int Salvar(Titulo t)
    {
        using var cn = Db.Abrir();
        return Salvar(t, cn);
    }

    /// <summary>Salva/atualiza um título na conexão/transação informada. Ajusta o status pelo pago parcial.</summary>
    public static int Salvar(Titulo t, System.Data.IDbConnection cn, System.Data.IDbTransaction? tx = null)
    {
        // Runs before the write so that Status always reflects ValorPago and Valor.
        AjustarStatus(t);
        // Id 0 means a new row. The generated Id comes back through RETURNING.
        if (t.Id == 0)
        {
            return cn.ExecuteScalar<int>(@"
                INSERT INTO Titulos
                    (Tipo, Descricao, OrigemTipo, OrigemId, Parcela, PessoaNome, Documento, Emissao, Vencimento,
                     Valor, ValorPago, Desconto, Acrescimo, Especie, Status, DataPagamento, Observacoes)
                VALUES
                    (@Tipo, @Descricao, @OrigemTipo, @OrigemId, @Parcela, @PessoaNome, @Documento, @Emissao, @Vencimento,
                     @Valor, @ValorPago, @Desconto, @Acrescimo, @Especie, @Status, @DataPagamento, @Observacoes) RETURNING Id;", t, tx);
        }
        cn.Execute(@"
            UPDATE Titulos SET
                Tipo=@Tipo, Descricao=@Descricao, OrigemTipo=@OrigemTipo, OrigemId=@OrigemId, Parcela=@Parcela,
                PessoaNome=@PessoaNome, Documento=@Documento, Emissao=@Emissao, Vencimento=@Vencimento,
                Valor=@Valor, ValorPago=@ValorPago, Desconto=@Desconto, Acrescimo=@Acrescimo, Especie=@Especie,
                Status=@Status, DataPagamento=@DataPagamento, Observacoes=@Observacoes
            WHERE Id=@Id", t, tx);
        return t.Id;
    }

    public static void Excluir(int id)
    {
        // Read before the DELETE so the audit entry can still describe the title.
        var titulo = Obter(id); // antes de apagar, para o rastro da auditoria
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Titulos WHERE Id=@id", new { id });
        ProducaoColaboradorRepositorio.DesapurarPorTitulo(id);
        AuditoriaRepositorio.Registrar("Financeiro", "EXCLUIR", "Título", id,
            $"Excluiu título \"{titulo?.Descricao}\"",
            titulo == null ? "" : $"Valor R$ {titulo.Valor:N2} · {titulo.PessoaNome}");
    }

    /// <summary>Registra pagamento/recebimento. Num pagamento em cartão, informe a conta da operadora, a taxa e a operadora.</summary>
    public static void Baixar(int id, decimal valor, decimal desconto, decimal acrescimo, string data, string especie,
        int contaBancariaId = 0, decimal taxa = 0m, string operadora = "")
        => Baixar(id, valor, desconto, acrescimo, data, especie, contaBancariaId, taxa, operadora, false);

    /// <summary>
    /// Corrige o pagamento já dado num título (valor, desconto, juros, data, forma, taxa):
    /// estorna o lançamento anterior e dá a baixa do zero. Detecta sozinho se o título estava
    /// num caixa já fechado.
    /// </summary>
    public static void CorrigirPagamento(int id, decimal valor, decimal desconto, decimal acrescimo, string data,
        string especie, int contaBancariaId = 0, decimal taxa = 0m, string operadora = "", bool foraDoCaixa = false)
    {
        // Read before the reversal and the new payment, since both depend on it.
        bool emCaixaFechado = CaixaSessaoRepositorio.TituloEmCaixaFechado(id);
        // Em caixa já fechado, estorna sem mexer no caixa aberto; o dinheiro do novo pagamento também fica
        // fora dele, ou vai ser contado no fechamento e a gaveta vai ficar errada.
        foraDoCaixa = emCaixaFechado || foraDoCaixa;

        // Valida contra o caixa ANTES de mexer em qualquer coisa (estornar antes apagaria o
        // pagamento antigo e logo depois o novo pagamento não caberia na gaveta).
        var titulo = Obter(id);
        // Only cash payments of non-receivable titles that go through an open drawer are checked.
        // Receipts only add money.
        if (titulo is not null && titulo.Tipo != "RECEBER" && !foraDoCaixa && EhDinheiro(especie))
        {
            var caixa = CaixaSessaoRepositorio.Aberta();
            if (caixa is not null)
            {
                using var cnCheck = Db.Abrir();
                // O pagamento antigo já vai ser estornado: somado de volta, sem estornar de fato ainda.
                decimal antigo = cnCheck.ExecuteScalar<decimal>(
                    @"SELECT COALESCE(SUM(CASE WHEN Tipo='SAIDA' THEN Valor ELSE -Valor END),0)
                FROM MovimentosCaixa WHERE TituloId=@id AND SessaoId=@s
                 AND (COALESCE(Especie,'')='' OR LOWER(Especie) LIKE '%dinheiro%')",
                    new { id, s = caixa.Id });
                decimal disponivel = CaixaSessaoRepositorio.SaldoGaveta(caixa.Id) + antigo;
                // Same formula Baixar uses. For example, valor 100, desconto 10 and acrescimo 5
                // take 95 out of the drawer, which exceeds the 80 above and throws.
                decimal novo = valor - Math.Max(0, desconto) + Math.Max(0, acrescimo);
                // The half-cent tolerance keeps rounding noise from blocking a payment that
                // exactly empties the drawer.
                if (novo > disponivel + 0.005m)
                    throw new InvalidOperationException(
                        $"A gaveta do caixa não tem dinheiro para este pagamento (tem R$ {Math.Max(0, disponivel):N2}, saída de R$ {novo:N2}).\n\n" +
                        "Escolha a forma certa (PIX/transferência/boleto) ou informe que foi dinheiro de fora do caixa.");
            }
        }

        // Receives only the closed-session flag, not the merged foraDoCaixa. A user's "outside the
        // drawer" choice affects just the new payment, not the reversal of the old one.
        EstornarBaixa(id, emCaixaFechado);
        Baixar(id, valor, desconto, acrescimo, data, especie, contaBancariaId, taxa, operadora, foraDoCaixa);
    }

    /// <param name="foraDoCaixa">
    /// Pagamento que foi pago do próprio bolso: o movimento fica sem sessão e não mexe na
    /// gaveta do caixa (senão o caixa fecharia "faltando" o dinheiro).
    /// </param>
    public static void Baixar(int id, decimal valor, decimal desconto, decimal acrescimo, string data, string especie,
        int contaBancariaId, decimal taxa, string operadora, bool foraDoCaixa)
    {
        var t = Obter(id);
        // A missing title or a non-positive value returns silently, with nothing written.
        if (t is null || valor <= 0) return;
        // Negative discounts and surcharges count as zero.
        desconto = Math.Max(0, desconto);
        acrescimo = Math.Max(0, acrescimo);

        // Trava ANTES de alterar o título: se a gaveta não tem como cobrir a saída
        // (ex.: saldo anterior maior que o caixa), bloqueia sem gravar nada.
        if (t.Tipo != "RECEBER" && !foraDoCaixa && EhDinheiro(especie))
        {
            var caixaPag = CaixaSessaoRepositorio.Aberta();
            if (caixaPag is not null)
                CaixaSessaoRepositorio.GarantirSaldoGaveta(caixaPag.Id, valor - desconto + acrescimo, especie, $"pagar \"{t.Descricao}\"");
        }

        t.ValorPago += valor;
        // ValorPago never exceeds Valor, however much is paid.
        if (t.ValorPago > t.Valor) t.ValorPago = t.Valor;
        t.Desconto += desconto;
        t.Acrescimo += acrescimo;
        t.DataPagamento = data;
        if (!string.IsNullOrWhiteSpace(especie)) t.Especie = especie;
        AjustarStatus(t);

        // For example, valor 100, desconto 10 and acrescimo 5 give 95.
        decimal liquido = valor - desconto + acrescimo;   // o que movimentou o caixa
        bool receber = t.Tipo == "RECEBER";
        // A non-cash payment with no account chosen falls through to the drawer branch.
        bool emConta = !EhDinheiro(especie) && contaBancariaId > 0;
        taxa = Math.Max(0, taxa);
        // Looked up before the transaction opens.
        string banco = emConta ? (ContaBancariaRepositorio.Obter(contaBancariaId)?.Rotulo ?? "") : "";

        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        try
        {
            cn.Execute(@"UPDATE Titulos SET ValorPago=@ValorPago, Desconto=@Desconto, Acrescimo=@Acrescimo,
                         DataPagamento=@DataPagamento, Especie=@Especie, Status=@Status WHERE Id=@Id", t, tx);

            // When discount and surcharge cancel the value (for example 10 − 10 + 0), the title is
            // updated but no movement is recorded.
            if (liquido != 0m)
            {
                if (emConta)
                {
                    // Cartão/outra conta: entra (ou sai) o líquido depois da taxa, direto no banco.
                    decimal liquidoConta = liquido - taxa;
                    string rotuloTaxa = taxa > 0 ? $" (taxa {operadora}: R$ {taxa.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))})" : "";
                    BancoRepositorio.Registrar(new MovimentoBancario
                    {
                        Data = data, Banco = banco,
                        Tipo = receber ? "ENTRADA" : "SAIDA",
                        Descricao = (receber ? "Recebimento: " : "Pagamento: ") + t.Descricao + rotuloTaxa,
                        Valor = liquidoConta,
                        ContaId = contaBancariaId, TituloId = id,
                        Origem = receber ? "Contas a Receber" : "Contas a Pagar",
                        ValorBruto = liquido, Taxa = taxa, Operadora = operadora ?? ""
                    }, cn, tx);
                }
                else
                {
                    // Dinheiro: vai para o caixa aberto; fora do caixa ou sem caixa aberto,
                    // o movimento fica sem sessão.
                    var mcx = new MovimentoCaixa
                    {
                        Data = data,
                        Tipo = receber ? "ENTRADA" : "SAIDA",
                        Descricao = (receber ? "Recebimento: " : "Pagamento: ") + t.Descricao,
                        Origem = receber ? "Contas a Receber" : "Contas a Pagar",
                        Valor = liquido, Especie = especie, TituloId = id
                    };
                    // Parsed as foraDoCaixa ? 0 : (Aberta()?.Id ?? 0). Session 0 means the
                    // movement belongs to no session.
                    mcx.SessaoId = foraDoCaixa ? 0 : CaixaSessaoRepositorio.Aberta()?.Id ?? 0;
                    CaixaRepositorio.Registrar(mcx, cn, tx);
                }
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
        // Written after the commit, so a rolled-back payment leaves no audit entry.
        AuditoriaRepositorio.Registrar("Financeiro", "BAIXAR", "Título", id,
            $"{(receber ? "Recebeu" : "Pagou")} \"{t.Descricao}\"",
            $"Valor R$ {valor:N2} · {especie}" + (desconto > 0 ? $" · desc. R$ {desconto:N2}" : "") + (acrescimo > 0 ? $" · juros R$ {acrescimo:N2}" : ""));
    }

    public static bool EhDinheiro(string? especie)
    {
        var e = (especie ?? "").Trim().ToLowerInvariant();
        // A blank especie counts as cash, so an unspecified payment goes to the drawer.
        return e.Length == 0 || e.Contains("dinheiro") || e.Contains("espécie") || e.Contains("especie");
    }

    /// <summary>Estorna toda a baixa do título pelo id (volta a ficar em aberto), estornando os lançamentos de caixa/banco.</summary>
    public static void EstornarBaixa(int id, bool foraDoCaixa = false)
    {
        var t = Obter(id);
        if (t is null) return;
        t.ValorPago = 0;
        t.Desconto = 0;
        t.Acrescimo = 0;
        t.DataPagamento = "";
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        Salvar(t, cn, tx); // ajusta o Status para ABERTO automaticamente
        // There is no explicit rollback here. If this throws, the uncommitted transaction is
        // disposed and its changes are discarded.
        CaixaSessaoRepositorio.EstornarLancamentosDosTitulos(cn, tx, new[] { id }, "estorno da baixa de \"" + t.Descricao + "\"", foraDoCaixa);
        tx.Commit();
        AuditoriaRepositorio.Registrar("Financeiro", "ESTORNAR", "Título", id,
            $"Estornou a baixa de \"{t.Descricao}\"", $"Valor R$ {t.Valor:N2} · {t.PessoaNome}");
    }

    private static void AjustarStatus(Titulo t)
    {
        // Once a title is cancelled, payments never change its status.
        if (t.Status == "CANCELADO") return;
        // A zero-value title stays ABERTO even when ValorPago is positive.
        if (t.ValorPago >= t.Valor && t.Valor > 0) t.Status = "PAGO";
        else if (t.ValorPago > 0) t.Status = "PARCIAL";
        else t.Status = "ABERTO";
    }

    // ---------- Geração a partir do faturamento ----------

    private static int ContarPorOrigem(string origemTipo, int origemId)
    {
        using var cn = Db.Abrir();
        return ContarPorOrigem(origemTipo, origemId, cn);
    }

    /// <summary>Conta títulos pela origem, na conexão/transação informada (evita deadlock dentro de uma transação).</summary>
    private static int ContarPorOrigem(string origemTipo, int origemId, System.Data.IDbConnection cn, System.Data.IDbTransaction? tx = null)
        => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Titulos WHERE OrigemTipo=@origemTipo AND OrigemId=@origemId",
            new { origemTipo, origemId }, tx);

    public static void SincronizarFaturamento(int faturamentoId, int numero, string clienteNome, string data, decimal valorTotal)
    {
        // A zero or negative total creates no title.
        if (valorTotal <= 0) return;
        // Makes the call repeatable: once any title exists for this sale, later calls do nothing.
        if (ContarPorOrigem("FATURAMENTO", faturamentoId) > 0) return; // já existem títulos desta venda
        Salvar(new Titulo
        {
            Tipo = "RECEBER", Descricao = $"Faturamento nº {numero}",
            OrigemTipo = "FATURAMENTO", OrigemId = faturamentoId, Parcela = 1,
            PessoaNome = clienteNome, Emissao = data, Vencimento = data, Valor = valorTotal
        });
    }

    /// <summary>
    /// Gera a(s) conta(s) a receber da venda conforme os pagamentos:
    /// à vista vira título já baixado (vai para onde o dinheiro foi recebido: caixa ou conta
    /// bancária – PIX); com vencimento vira título em aberto.
    /// </summary>
    public static void GerarRecebiveis(string origemTipo, int origemId, int numero, string clienteNome,
        string data, IReadOnlyList<VendaPagamento> pagamentos, decimal valorTotal)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Runs the flow in its own transaction, so either every title and movement is written or
        // none is.
        try { GerarRecebiveis(origemTipo, origemId, numero, clienteNome, data, pagamentos, valorTotal, cn, tx); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Versão do mesmo fluxo na conexão/transação informada, para ser chamada de dentro de
    /// outra transação.
    /// </summary>
    public static void GerarRecebiveis(string origemTipo, int origemId, int numero, string clienteNome,
        string data, IReadOnlyList<VendaPagamento> pagamentos, decimal valorTotal,
        System.Data.IDbConnection cn, System.Data.IDbTransaction? tx)
    {
        if (valorTotal <= 0) return;
        // Same idempotency check, run inside the caller's transaction so it sees rows that are not
        // yet committed.
        if (ContarPorOrigem(origemTipo, origemId, cn, tx) > 0) return;
        string tipoTitulo = TipoVenda.Singular(origemTipo);

        // Payments of zero or less are ignored. If none remain, a single open title for the total
        // is created.
        var pgs = pagamentos.Where(p => p.Valor > 0).ToList();
        if (pgs.Count == 0)
        {
            // Sem detalhe de pagamentos: um título em aberto pelo total.
            Salvar(new Titulo
            {
                Tipo = "RECEBER", Descricao = $"{tipoTitulo} nº {numero}", OrigemTipo = origemTipo, OrigemId = origemId,
                Parcela = 1, PessoaNome = clienteNome, Emissao = data, Vencimento = data, Valor = valorTotal
            }, cn, tx);
            return;
        }

        // Read once and used for every upfront receipt of this sale. It is 0 when no drawer is
        // open.
        int caixaRecebimento = CaixaSessaoRepositorio.Aberta()?.Id ?? 0;
        int parcela = 1;
        foreach (var pg in pgs)
        {
            // A blank due date means the payment was made at the time of sale.
            bool aVista = string.IsNullOrWhiteSpace(pg.Vencimento);
            var titulo = new Titulo
            {
                Tipo = "RECEBER",
                Descricao = pgs.Count > 1 ? $"{tipoTitulo} nº {numero} - parc. {parcela}" : $"{tipoTitulo} nº {numero}",
                OrigemTipo = origemTipo, OrigemId = origemId, Parcela = parcela++,
                PessoaNome = clienteNome, Emissao = data,
                Vencimento = aVista ? data : pg.Vencimento,
                Valor = pg.Valor, Especie = pg.Meio ?? "",
                ValorPago = aVista ? pg.Valor : 0,
                DataPagamento = aVista ? data : ""
            };
            // ValorPago is filled before saving, so AjustarStatus already stores the title as
            // PAGO.
            int id = Salvar(titulo, cn, tx);
            if (!aVista) continue;

            // À vista: já entra como recebido, na conta PIX ou no caixa.
            var pix = (pg.Meio ?? "").ToLowerInvariant().Contains("pix") ? ContaBancariaRepositorio.ContaPix() : null;
            if (pix is not null)
                BancoRepositorio.Registrar(new MovimentoBancario {
                    Data = data, Banco = pix.Rotulo, Tipo = "ENTRADA",
                    Descricao = "Recebimento PIX: " + titulo.Descricao, Origem = "Contas a Receber",
                    Valor = pg.Valor, ContaId = pix.Id, TituloId = id, SessaoId = caixaRecebimento
                }, cn, tx);
            else
                CaixaRepositorio.Registrar(new MovimentoCaixa { Data = data, Tipo = "ENTRADA",
                    Descricao = "Recebimento à vista: " + titulo.Descricao,
                    Origem = "Contas a Receber", Valor = pg.Valor, Especie = pg.Meio ?? "",
                    TituloId = id, SessaoId = caixaRecebimento }, cn, tx);
        }
    }

    public static void SincronizarNotaEntrada(int notaId, int numero, string fornecedorNome, string emissao, decimal valorTotal, IReadOnlyList<CompraParcela> parcelas)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        try { SincronizarNotaEntrada(notaId, numero, fornecedorNome, emissao, valorTotal, parcelas, cn, tx); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Versão da sincronização da Nota de Entrada na conexão/transação informada.</summary>
    public static void SincronizarNotaEntrada(int notaId, int numero, string fornecedorNome, string emissao,
        decimal valorTotal, IReadOnlyList<CompraParcela> parcelas, System.Data.IDbConnection cn, System.Data.IDbTransaction? tx)
    {
        // Repeat calls for the same note create nothing. Installments are used as given and are
        // not checked against valorTotal.
        if (ContarPorOrigem("NOTA_ENTRADA", notaId, cn, tx) > 0) return;
        if (parcelas.Count > 0)
        {
            int parcela = 1;
            foreach (var p in parcelas)
                Salvar(new Titulo
                {
                    Tipo = "PAGAR", Descricao = $"Nota de Entrada nº {numero} - parc. {parcela}",
                    OrigemTipo = "NOTA_ENTRADA", OrigemId = notaId, Parcela = parcela++,
                    PessoaNome = fornecedorNome, Emissao = emissao, Vencimento = p.Vencimento,
                    Valor = p.Valor, Especie = p.Especie
                }, cn, tx);
        }
        else if (valorTotal > 0)
        {
            // With no installments, a single title is due on the issue date. A zero total creates
            // nothing.
            Salvar(new Titulo
            {
                Tipo = "PAGAR", Descricao = $"Nota de Entrada nº {numero}", OrigemTipo = "NOTA_ENTRADA", OrigemId = notaId,
                Parcela = 1, PessoaNome = fornecedorNome, Emissao = emissao, Vencimento = emissao, Valor = valorTotal
            }, cn, tx);
        }
    }
}

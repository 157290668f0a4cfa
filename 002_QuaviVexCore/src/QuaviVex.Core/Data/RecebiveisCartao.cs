using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

// ============================================================================
//  Conciliação de cartão x extrato bancário
//
//  O fluxo, ponta a ponta:
//   1. A venda no cartão ou no PIX fica registrada em VendaPagamentos.
//   2. O extrato da operadora é importado para a tabela RecebiveisCartao:
//      bruto, taxa, líquido e a data de crédito em conta de cada crédito.
//   3. O extrato do banco é importado para MovimentosBancarios.
//   4. A CONCILIAÇÃO confirma que o dinheiro caiu: os recebíveis casados com
//      um crédito do banco viram RECEBIDO (com vínculo ao movimento e ao
//      pagamento da venda).
//
//  Automática = AutoConciliarComBanco (casa por data de crédito + valor
//  líquido). Manual = ConciliarManual (o usuário escolhe o crédito).
// ============================================================================

/// <summary>Uma venda no cartão à espera de crédito.</summary>
public sealed class RecebivelCartao
{
    public int Id { get; set; }
    public string Operadora { get; set; } = "";
    public string Modalidade { get; set; } = "CREDITO";
    public string DataVenda { get; set; } = "";      // dd/MM/yyyy
    public string DataPrevista { get; set; } = "";   // dd/MM/yyyy — crédito previsto na operadora
    public decimal Bruto { get; set; }
    public decimal Taxa { get; set; }
    public decimal Liquido { get; set; }
    public int Parcelas { get; set; } = 1;
    public string Bandeira { get; set; } = "";
    public string Nsu { get; set; } = "";
    public int PagamentoId { get; set; }             // → VendaPagamentos.Id
    public string Status { get; set; } = "PREVISTO"; // PREVISTO | RECEBIDO | CANCELADO
    public int MovBancarioId { get; set; }           // → o crédito do banco que quitou
}

/// <summary>Painel exibido acima da tela de conciliação.</summary>
public sealed record PainelConciliacao(
    int Recebiveis, decimal LiquidoPrevisto,
    int Recebidos, decimal LiquidoRecebido,
    int VendasSemRepasse, int RepassesSemVenda,
    int PrevistoVencido, decimal CreditosBancoNaoUsados);

/// <summary>Repositório dos recebíveis de cartão — grava o extrato de uma operadora
/// e concilia com os créditos do extrato bancário.</summary>
public static class RecebivelCartaoRepositorio
{
    /// <summary>
    /// Dates are parsed with the invariant culture and "dd/MM/yyyy", so the result does not depend
    /// on the machine's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Grava as linhas de recebimento de um extrato de operadora como PREVISTO
    /// (pula as que já existem). Retorna quantas entraram de fato.</summary>
    public static int SalvarDoExtrato(string operadora, string modalidade, IEnumerable<LinhaExtrato> linhas)
    {
        // Lines are checked one by one on the same connection. A repeated line later in the same
        // batch is therefore also caught by the duplicate check.
        using var con = Db.Abrir();
        int n = 0;
        foreach (var l in linhas)
        {
            // Duplicata: mesma operadora + data + bruto + nsu já gravados.
            int ja = con.ExecuteScalar<int>(
                @"SELECT COUNT(*) FROM RecebiveisCartao
                WHERE LOWER(Operadora)=LOWER(@op) AND DataVenda=@dv AND Bruto=@br AND COALESCE(Nsu,'')=@nsu",
                new { op = operadora, dv = l.DataVenda, br = l.Bruto, nsu = l.Nsu ?? "" });
            // A null Nsu is compared as "" on both sides. Bruto must match exactly.
            if (ja > 0) continue;

            // DataPrevista falls back to DataVenda when the payment date is blank, so every row
            // gets a date to group by.
            con.Execute(
                @"INSERT INTO RecebiveisCartao
                (Operadora, Modalidade, DataVenda, DataPrevista, Bruto, Taxa, Liquido, Parcelas, Bandeira, Nsu, PagamentoId, Status)
                VALUES (@op, @mod, @dv, @dp, @br, @tx, @lq, @pc, @bd, @nsu, @pg, 'PREVISTO')",
                new
                {
                    op = operadora,
                    mod = modalidade,
                    dv = l.DataVenda,
                    dp = string.IsNullOrWhiteSpace(l.DataPagamento) ? l.DataVenda : l.DataPagamento,
                    br = l.Bruto,
                    tx = l.Taxa,
                    lq = l.Liquido,
                    pc = l.Parcelas,
                    bd = l.Bandeira,
                    nsu = l.Nsu ?? "",
                    pg = l.PagamentoIdCasado
                });
            // n counts only the rows actually inserted.
            n++;
        }
        return n;
    }

    public static IReadOnlyList<RecebivelCartao> Listar(string? status = null, string? operadora = null)
    {
        using var con = Db.Abrir();
        var where = new List<string>();
        if (!string.IsNullOrWhiteSpace(status)) where.Add("Status=@status");
        if (!string.IsNullOrWhiteSpace(operadora)) where.Add("LOWER(Operadora)=LOWER(@operadora)");
        // Blank status or operator adds no condition.
        string w = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
        return con.Query<RecebivelCartao>(
            "SELECT * FROM RecebiveisCartao " + w + " ORDER BY DataPrevista, Operadora",
            new { status, operadora }).ToList();
    }

    /// <summary>Grava o extrato bancário (linhas de crédito são as receitas).
    /// Pula duplicatas (mesma data + valor + histórico na mesma conta).</summary>
    public static int ImportarExtratoBanco(int contaId, string contaNome, IEnumerable<LinhaExtratoBanco> linhas)
    {
        using var con = Db.Abrir();
        int n = 0;
        foreach (var l in linhas)
        {
            // Zero-value lines are skipped. The sign only decides Tipo, and Valor is always stored
            // positive, which is why the duplicate check also uses the absolute value.
            if (l.Valor == 0) continue;
            int ja = con.ExecuteScalar<int>(
                @"SELECT COUNT(*) FROM MovimentosBancarios
                WHERE ContaId=@c AND Data=@d AND Valor=@v AND Descricao=@desc AND Origem='EXTRATO'",
                new { c = contaId, d = l.Data, v = Math.Abs(l.Valor), desc = string.IsNullOrWhiteSpace(l.Historico) ? "Extrato bancário" : l.Historico });
            if (ja > 0) continue;

            BancoRepositorio.Registrar(new MovimentoBancario
            {
                Data = l.Data,
                Banco = contaNome,
                Tipo = l.Credito ? "ENTRADA" : "SAIDA",
                Descricao = string.IsNullOrWhiteSpace(l.Historico) ? "Extrato bancário" : l.Historico,
                Valor = Math.Abs(l.Valor),
                ContaId = contaId,
                Origem = "EXTRATO"
            });
            n++;
        }
        return n;
    }

    /// <summary>Concilia automaticamente: para cada ENTRADA do extrato bancário,
    /// soma os recebíveis PREVISTOS de TODA a mesma operadora que compartilham a
    /// mesma data prevista; se a soma bate com o valor do crédito (dentro da
    /// tolerância), baixa esse crédito e todos os recebíveis vinculados a ele.</summary>
    public static (int Grupos, int Itens, decimal Valor) AutoConciliarComBanco(int contaId, decimal tolerancia = 0.05m)
    {
        using var con = Db.Abrir();
        // Pending receivables are loaded for every operator and account. Only the bank credits are
        // filtered by contaId.
        var pendentes = con.Query<RecebivelCartao>("SELECT * FROM RecebiveisCartao WHERE Status='PREVISTO'").ToList();
        var creditos = con.Query<MovimentoBancario>(
            "SELECT * FROM MovimentosBancarios WHERE ContaId=@c AND Tipo='ENTRADA' AND Origem='EXTRATO'",
            new { c = contaId }).ToList();
        // Créditos já casados em conciliações anteriores — não servem de novo.
        var usados = con.Query<int>(
            "SELECT DISTINCT MovBancarioId FROM RecebiveisCartao WHERE MovBancarioId>0").ToHashSet();

        int grupos = 0, itens = 0;
        decimal valor = 0;

        // Agrupa por operadora + data prevista.
        var mapaGrupos = pendentes
            .GroupBy(r => (Op: r.Operadora.ToLowerInvariant(), r.DataPrevista));

        foreach (var grupo in mapaGrupos)
        {
            // Example: 98.333 + 1.667 rounds to 100.00. With tolerance 0.05, a credit from 99.95
            // to 100.05 matches.
            decimal soma = Math.Round(grupo.Sum(r => r.Liquido), 2);

            // Procura 1 crédito bancário não usado que bata com a soma do
            // grupo, tolerando o arredondamento.
            var credito = creditos.FirstOrDefault(cr =>
                !usados.Contains(cr.Id) &&
                Math.Abs(cr.Valor - soma) <= tolerancia &&
                DiasEntre(cr.Data, grupo.Key.DataPrevista) <= 10);

            if (credito == null) continue;

            // Marked used at once, so within this run one credit never settles two groups.
            usados.Add(credito.Id);
            var ids = grupo.Select(r => r.Id).ToArray();
            var pagIds = grupo.Where(r => r.PagamentoId > 0).Select(r => r.PagamentoId).ToArray();

            // Tudo ou nada: a transação garante que os itens do grupo
            // ou ficam baixados juntos ou não baixa nenhum.
            using var tx = con.BeginTransaction();
            try
            {
                // = ANY(@ids) binds the whole id array as a single parameter.
                con.Execute("UPDATE RecebiveisCartao SET Status='RECEBIDO', MovBancarioId=@m WHERE Id = ANY(@ids)",
                    new { m = credito.Id, ids }, tx);
                if (pagIds.Length > 0)
                    con.Execute("UPDATE VendaPagamentos SET Conciliado=1, MovBancarioId=@m WHERE Id = ANY(@ids)",
                        new { m = credito.Id, ids = pagIds }, tx);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }

            // Counters advance only after commit. Valor accumulates the group's rounded sum, not
            // the credit amount.
            grupos++;
            itens += ids.Length;
            valor += soma;
        }
        return (grupos, itens, valor);
    }

    /// <summary>Créditos bancários do extrato ainda NÃO usados numa conciliação
    /// — os "depósitos" que aparecem na tela de conciliação manual.</summary>
    public static IReadOnlyList<MovimentoBancario> CreditosLivres(int contaId)
    {
        using var con = Db.Abrir();
        return con.Query<MovimentoBancario>(@"
            SELECT * FROM MovimentosBancarios
             WHERE ContaId=@c AND Tipo='ENTRADA' AND Origem='EXTRATO'
               AND Id NOT IN (SELECT DISTINCT MovBancarioId FROM RecebiveisCartao WHERE MovBancarioId>0)
             ORDER BY Data, Id", new { c = contaId }).ToList();
    }

    /// <summary>Concilia na mão: os recebíveis marcados (Ctrl+clique) recebem o
    /// crédito bancário escolhido (o DEPÓSITO do cartão). Marca RECEBIDO + o
    /// vínculo ao movimento, e cada pagamento origem também. Tudo na mesma
    /// transação, para nunca ficar meio conciliado.</summary>
    public static (int Itens, decimal Valor) ConciliarManual(IEnumerable<int> recebivelIds, int movBancarioId)
    {
        // Duplicate ids collapse. The selected total is not compared with the credit's value.
        var ids = recebivelIds.Distinct().ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("Selecione ao menos um recebível.");
        if (movBancarioId <= 0) throw new InvalidOperationException("Escolha o crédito bancário do depósito.");

        using var con = Db.Abrir();
        var recs = con.Query<RecebivelCartao>(
            "SELECT * FROM RecebiveisCartao WHERE Id = ANY(@ids) AND Status='PREVISTO'", new { ids }).ToList();
        // Ids that are no longer PREVISTO are silently left out. The method fails only when none
        // remain.
        if (recs.Count == 0)
            throw new InvalidOperationException("Os recebíveis selecionados já foram conciliados.");

        var pagIds = recs.Where(r => r.PagamentoId > 0).Select(r => r.PagamentoId).ToArray();

        using var tx = con.BeginTransaction();
        try
        {
            con.Execute("UPDATE RecebiveisCartao SET Status='RECEBIDO', MovBancarioId=@m WHERE Id = ANY(@ids)",
                new { m = movBancarioId, ids = recs.Select(r => r.Id).ToArray() }, tx);
            if (pagIds.Length > 0)
                con.Execute("UPDATE VendaPagamentos SET Conciliado=1, MovBancarioId=@m WHERE Id = ANY(@ids)",
                    new { m = movBancarioId, ids = pagIds }, tx);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }

        // The audit entry is written after the commit, outside the transaction.
        AuditoriaRepositorio.Registrar("Conciliação", "CONCILIAR", "Crédito bancário", movBancarioId,
            $"Conciliou {recs.Count} recebível(is) manualmente",
            $"Líquido R$ {recs.Sum(r => r.Liquido):N2}");
        // Count and total cover only the receivables that were still PREVISTO.
        return (recs.Count, recs.Sum(r => r.Liquido));
    }

    /// <summary>Desfaz a conciliação de um recebível.</summary>
    public static void Desconciliar(int recebivelId)
    {
        using var con = Db.Abrir();
        var r = con.QueryFirstOrDefault<RecebivelCartao>("SELECT * FROM RecebiveisCartao WHERE Id=@id", new { id = recebivelId });
        // An unknown id is ignored. The reset runs whatever the current status is.
        if (r == null) return;
        using var tx = con.BeginTransaction();
        try
        {
            // Only this receivable is reset. Others linked to the same credit stay RECEBIDO and
            // keep that credit out of the free list.
            con.Execute("UPDATE RecebiveisCartao SET Status='PREVISTO', MovBancarioId=0 WHERE Id=@id", new { id = recebivelId }, tx);
            if (r.PagamentoId > 0)
                con.Execute("UPDATE VendaPagamentos SET Conciliado=0, MovBancarioId=0 WHERE Id=@p", new { p = r.PagamentoId }, tx);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Vendas no cartão/PIX que nunca viraram recebível — lidas direto do PDV.
    /// Venda CANCELADA não entra: a parcela existe no PDV (VendaPagamentos), mas a
    /// venda anulada nunca gerou cobrança e nunca vai ser repassada pela operadora,
    /// nem gerar crédito no banco. Filtrar aqui remove o falso positivo do painel.</summary>
    public static IReadOnlyList<CartaoPendente> VendasSemRepasse()
    {
        using var con = Db.Abrir();
        // Meio matches any value containing "cart" or "pix", in any case.
        return con.Query<CartaoPendente>(@"
            SELECT p.Id AS PagamentoId, p.VendaId, v.Numero, v.Data AS DataVenda, v.ClienteNome, p.Meio, p.Operadora, p.Parcelas, p.Valor
              FROM VendaPagamentos p JOIN Vendas v ON v.Id=p.VendaId
             WHERE p.Conciliado=0 AND p.Valor>0
               AND v.Status <> @cancelado          -- venda cancelada não entra na conciliação
               AND (LOWER(p.Meio) LIKE '%cart%' OR LOWER(p.Meio) LIKE '%pix%')
               AND NOT EXISTS (SELECT 1 FROM RecebiveisCartao r WHERE r.PagamentoId = p.Id)
             ORDER BY v.Data", new { cancelado = "CANCELADO" }).ToList();
    }

    /// <summary>Recebíveis sem venda no PDV de origem (PagamentoId = 0).</summary>
    public static IReadOnlyList<RecebivelCartao> RepassesSemVenda()
    {
        using var con = Db.Abrir();
        return con.Query<RecebivelCartao>(
            "SELECT * FROM RecebiveisCartao WHERE PagamentoId=0 ORDER BY DataPrevista").ToList();
    }

    /// <summary>Painel exibido acima da tela de conciliação.</summary>
    public static PainelConciliacao Painel(int contaId, DateTime hoje)
    {
        using var con = Db.Abrir();
        // The tuple is filled by column position: q is the count and l is the sum.
        var previsto = con.QueryFirst<(int q, decimal l)>("SELECT COUNT(*) AS q, COALESCE(SUM(Liquido),0) AS l FROM RecebiveisCartao WHERE Status='PREVISTO'");
        var recebido = con.QueryFirst<(int q, decimal l)>("SELECT COUNT(*) AS q, COALESCE(SUM(Liquido),0) AS l FROM RecebiveisCartao WHERE Status='RECEBIDO'");
        int semRepasse = VendasSemRepasse().Count;
        // Counts every status, the same set that RepassesSemVenda lists.
        int semVenda = con.ExecuteScalar<int>("SELECT COUNT(*) FROM RecebiveisCartao WHERE PagamentoId=0");
        // Critério "vencido": o DataPrevista gravado, lido com
        // DateTime.TryParseExact aqui — sem função SQL de data.
        int vencido = con.Query<RecebivelCartao>("SELECT * FROM RecebiveisCartao WHERE Status='PREVISTO'")
            .Count(r => DateTime.TryParseExact(r.DataPrevista, "dd/MM/yyyy", Inv, DateTimeStyles.None, out var d)
                        && d.Date < hoje.Date);
        // A non-positive contaId yields 0 without querying.
        decimal creditos = contaId <= 0 ? 0 : con.ExecuteScalar<decimal>(@"
            SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios
             WHERE ContaId=@c AND Tipo='ENTRADA' AND Origem='EXTRATO'
               AND Id NOT IN (SELECT DISTINCT MovBancarioId FROM RecebiveisCartao WHERE MovBancarioId>0)",
            new { c = contaId });

        return new PainelConciliacao(previsto.q, previsto.l, recebido.q, recebido.l, semRepasse, semVenda, vencido, creditos);
    }

    /// <summary>
    /// Absolute difference in whole days. Returns 0 when either date fails to parse.
    /// </summary>
    static int DiasEntre(string d1, string d2)
    {
        if (DateTime.TryParseExact(d1, "dd/MM/yyyy", Inv, DateTimeStyles.None, out var a) &&
            DateTime.TryParseExact(d2, "dd/MM/yyyy", Inv, DateTimeStyles.None, out var b))
            return Math.Abs((a.Date - b.Date).Days);
        return 0;
    }
}

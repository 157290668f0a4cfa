/*
 * Reads and writes warehouses and their stock balances with Dapper, opening a new connection from
 * Db.Abrir in every method. A static field caches the default warehouse id, and Salvar and Excluir
 * reset it so the next PadraoId call queries again. Transferir moves stock between two warehouses
 * inside one transaction. It records each change through MovimentacaoEstoqueRepositorio.Registrar
 * as an outflow from the origin paired with an inflow at the destination, and writes an audit
 * entry only after commit. Posicao and SaldosDoProduto join balances with warehouse and product
 * data for listing.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class DepositoRepositorio
{
    /// <summary>
    /// Cached default warehouse id, where 0 means not loaded; because PadraoId only trusts values
    /// above 0, an empty table (result 0) is queried again on every call.
    /// </summary>
    private static int _padraoCache;

    public static IReadOnlyList<Deposito> Listar(bool somenteAtivos = false)
    {
        using var c = Db.Abrir();
        string where = somenteAtivos ? "WHERE Ativo=1" : "";
        // Default warehouse first, then alphabetical by name.
        return c.Query<Deposito>("SELECT * FROM Depositos " + where + " ORDER BY Padrao DESC, Nome").ToList();
    }

    public static Deposito? Obter(int id)
    {
        using var c = Db.Abrir();
        return c.QueryFirstOrDefault<Deposito>("SELECT * FROM Depositos WHERE Id=@id", new { id });
    }

    /// <summary>Id do depósito padrão (ou o de menor Id, se nenhum for padrão; 0 se não houver depósitos).</summary>
    public static int PadraoId()
    {
        if (_padraoCache > 0) return _padraoCache;
        using var c = Db.Abrir();
        // The first subquery takes the lowest Id flagged Padrao; if none is flagged, COALESCE
        // falls back to the lowest Id overall, or 0 for an empty table, so warehouses 3 and 5 with
        // no default give 3.
        _padraoCache = c.ExecuteScalar<int>(
            "SELECT COALESCE((SELECT Id FROM Depositos WHERE Padrao=1 ORDER BY Id LIMIT 1), (SELECT COALESCE(MIN(Id),0) FROM Depositos))");
        return _padraoCache;
    }

    public static int Salvar(Deposito d)
    {
        using var c = Db.Abrir();
        int id;
        // Id 0 marks a new record, whose generated Id comes back from RETURNING.
        if (d.Id == 0)
            id = c.ExecuteScalar<int>(
                "INSERT INTO Depositos (Nome, Ativo, Padrao) VALUES (@Nome, @Ativo, @Padrao) RETURNING Id;", d);
        else
        {
            c.Execute("UPDATE Depositos SET Nome=@Nome, Ativo=@Ativo, Padrao=@Padrao WHERE Id=@Id", d);
            id = d.Id;
        }

        // Clearing happens after the save so that the new record's id is known and can be excluded
        // from the reset.
        if (d.Padrao)       // garante UM único padrão
            c.Execute("UPDATE Depositos SET Padrao=0 WHERE Id<>@id", new { id });
        // Any save may change which warehouse is default, so the cache is cleared even when Padrao
        // is false.
        _padraoCache = 0;
        return id;
    }

    public static void Excluir(int id)
    {
        using var c = Db.Abrir();
        // Any non-zero balance blocks deletion, negative ones included.
        int comSaldo = c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM EstoqueDeposito WHERE DepositoId=@id AND Saldo<>0", new { id });
        if (comSaldo > 0)
            throw new InvalidOperationException("Não é possível excluir: há produtos com saldo neste depósito.");
        // Only zero-balance stock rows remain here; they are removed before the warehouse so none
        // are left pointing at it.
        c.Execute("DELETE FROM EstoqueDeposito WHERE DepositoId=@id", new { id });
        c.Execute("DELETE FROM Depositos WHERE Id=@id", new { id });
        _padraoCache = 0;
    }

    // ======================================================================
    // Saldos
    // ======================================================================

    /// <summary>Saldo de cada depósito para um produto (+ variação).</summary>
    public static IReadOnlyList<EstoqueSaldo> SaldosDoProduto(int produtoId, int variacaoId = 0)
    {
        using var c = Db.Abrir();
        return c.Query<EstoqueSaldo>(@"
            SELECT e.ProdutoId, e.VariacaoId, e.DepositoId, d.Nome AS DepositoNome, e.Saldo
              FROM EstoqueDeposito e JOIN Depositos d ON d.Id = e.DepositoId
             WHERE e.ProdutoId=@p AND e.VariacaoId=@v
             ORDER BY d.Padrao DESC, d.Nome",
            new { p = produtoId, v = variacaoId }).ToList();
    }

    /// <summary>Saldo de um produto/variação em UM depósito (0 se não houver).</summary>
    public static decimal Saldo(int produtoId, int variacaoId, int depositoId)
    {
        using var c = Db.Abrir();
        // With no matching row the scalar is 0, and the double is converted to decimal.
        return (decimal)c.ExecuteScalar<double>(
            "SELECT COALESCE(Saldo,0) FROM EstoqueDeposito WHERE ProdutoId=@p AND VariacaoId=@v AND DepositoId=@d",
            new { p = produtoId, v = variacaoId, d = depositoId });
    }

    /// <summary>Posição de estoque por depósito, com filtros. depositoId 0 = todos.</summary>
    public static IReadOnlyList<EstoqueSaldo> Posicao(int depositoId = 0, string? termo = null, bool ocultarZerados = true)
    {
        // A null term becomes empty and adds no filter.
        termo = (termo ?? "").Trim();
        // "1=1" keeps the WHERE clause valid when no filter is added and lets every condition be
        // joined with AND.
        var where = new List<string> { "1=1" };
        if (depositoId > 0) where.Add("e.DepositoId=@dep");
        if (ocultarZerados) where.Add("e.Saldo <> 0");
        // The term is wrapped in % on both sides, so it matches anywhere in the name or code,
        // ignoring case.
        if (termo.Length > 0) where.Add("(LOWER(p.Nome) LIKE LOWER(@like) OR LOWER(p.Codigo) LIKE LOWER(@like))");

        using var c = Db.Abrir();
        // The LEFT JOIN keeps rows whose VariacaoId matches no variation, giving them an empty
        // description.
        return c.Query<EstoqueSaldo>(@"
            SELECT e.ProdutoId, e.VariacaoId, e.DepositoId, d.Nome AS DepositoNome,
                   p.Nome AS ProdutoNome, p.Codigo, p.Custo, COALESCE(v.Descricao,'') AS VariacaoDescricao, e.Saldo
              FROM EstoqueDeposito e
              JOIN Depositos d ON d.Id = e.DepositoId
              JOIN Produtos p ON p.Id = e.ProdutoId
              LEFT JOIN ProdutoVariacoes v ON v.Id = e.VariacaoId
             WHERE " + string.Join(" AND ", where) + @"
             ORDER BY d.Nome, p.Nome",
            new { dep = depositoId, like = "%" + termo + "%" }).ToList();
    }

    // ======================================================================
    // Transferência atômica entre depósitos (FEFO por lote, se rastreado)
    // ======================================================================

    /// <summary>Transfere quantidade de um depósito para outro, atomicamente, com trava e auditoria.</summary>
    public static void Transferir(int produtoId, int variacaoId, int origemId, int destinoId, decimal quantidade,
        string? motivo, string? usuario)
    {
        // Both checks run before a connection is opened.
        if (quantidade <= 0) throw new InvalidOperationException("Informe uma quantidade maior que zero.");
        if (origemId == destinoId) throw new InvalidOperationException("Origem e destino devem ser diferentes.");

        // The same key labels every movement of this transfer.
        string chave = $"Transferência dep {origemId}→{destinoId}";
        using var conn = Db.Abrir();
        using var tx = conn.BeginTransaction();
        try
        {
            // Lot control decides whether stock is drawn per lot or from the warehouse balance.
            bool controla = conn.ExecuteScalar<int>(
                "SELECT COALESCE(ControlaLote,0) FROM Produtos WHERE Id=@id", new { id = produtoId }, transaction: tx) != 0;

            if (controla)
            {
                // Validade stored as dd/mm/yyyy is rearranged to yyyy-mm-dd so that text order
                // follows date order; lots with no expiry get a far-future value and are consumed
                // last, ties broken by lot Id.
                string exprVal = "CASE WHEN COALESCE(l.Validade,'')='' THEN '9999-12-31' ELSE (substr(l.Validade,7,4)||'-'||substr(l.Validade,4,2)||'-'||substr(l.Validade,1,2)) END";
                // FOR UPDATE OF e locks the origin lot balances until commit, so concurrent
                // transfers cannot spend the same stock.
                var lotes = conn.Query<LoteTransfRow>(@"
                    SELECT l.Id AS Id, e.Saldo AS Saldo
                      FROM Lotes l JOIN EstoqueLote e ON e.LoteId = l.Id
                     WHERE l.ProdutoId=@p AND l.VariacaoId=@v AND e.DepositoId=@d AND e.Saldo > 0
                     ORDER BY " + exprVal + @", l.Id
                     FOR UPDATE OF e",
                    new { p = produtoId, v = variacaoId, d = origemId }, transaction: tx).ToList();

                // Availability is the sum of positive lot balances in the origin, not the
                // EstoqueDeposito total.
                decimal disponivel = lotes.Sum(x => (decimal)x.Saldo);
                if (quantidade > disponivel)
                    throw new InvalidOperationException($"Saldo insuficiente na origem (disponível em lotes: {disponivel:N2}).");

                decimal restante = quantidade;
                foreach (var l in lotes)
                {
                    if (restante <= 0) break;
                    // Example: lots holding 4 and 10 with quantidade 6 consume 4 from the first
                    // and 2 from the second, leaving restante at 0.
                    decimal consome = Math.Min((decimal)l.Saldo, restante);
                    // saída no depósito de origem e entrada no destino (no mesmo lote)
                    MovimentacaoEstoqueRepositorio.Registrar(conn, tx, produtoId, -consome, "T", "Transferência",
                        motivo, usuario, 0m, chave, variacaoId, origemId, l.Id);
                    // The destination receives the same lot id, so the lot stays traceable across
                    // warehouses.
                    MovimentacaoEstoqueRepositorio.Registrar(conn, tx, produtoId, consome, "T", "Transferência",
                        motivo, usuario, 0m, chave, variacaoId, destinoId, l.Id);
                    restante -= consome;
                }
            }
            else
            {
                // sem lote: saldo pelo depósito (FOR UPDATE trava a linha de origem)
                decimal saldoOrg = (decimal)(conn.ExecuteScalar<double?>(
                    "SELECT Saldo FROM EstoqueDeposito WHERE ProdutoId=@p AND VariacaoId=@v AND DepositoId=@d FOR UPDATE",
                    new { p = produtoId, v = variacaoId, d = origemId }, transaction: tx) ?? 0);
                // A missing origin row reads as 0, so any positive quantity is rejected.
                if (quantidade > saldoOrg) throw new InvalidOperationException($"Saldo insuficiente na origem (disponível: {saldoOrg:N2}).");

                MovimentacaoEstoqueRepositorio.Registrar(conn, tx, produtoId, -quantidade, "T", "Transferência",
                    motivo, usuario, 0m, chave, variacaoId, origemId, 0);
                MovimentacaoEstoqueRepositorio.Registrar(conn, tx, produtoId, quantidade, "T", "Transferência",
                    motivo, usuario, 0m, chave, variacaoId, destinoId, 0);
            }
            // Commit only after every movement pair is registered; any exception rolls back all of
            // them, including lots already processed.
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
        // The audit runs after commit and outside the transaction, so a failed transfer leaves no
        // audit entry.
        AuditoriaRepositorio.Registrar("Produtos", "ESTOQUE", "Produto", produtoId, "Transferência entre depósitos",
            $"Qtd {quantidade:N2} · {origemId}→{destinoId}" + (string.IsNullOrWhiteSpace(motivo) ? "" : " · " + motivo));
    }

    /// <summary>
    /// Saldo is read as double and converted to decimal where it is used.
    /// </summary>
    private sealed class LoteTransfRow { public int Id { get; set; } public double Saldo { get; set; } }
}

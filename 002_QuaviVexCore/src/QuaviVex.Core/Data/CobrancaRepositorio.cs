/*
 * Keeps charges in the Cobrancas table through Dapper, with each method using its own connection.
 * A charge can be found by Id, txid or end-to-end id and saved whole through Salvar. MarcarPaga
 * and AtualizarStatus change only the status-related columns in place.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Cobrancas emitidas (PIX/boleto) com status de pagamento.</summary>
public static class CobrancaRepositorio
{
    public static IReadOnlyList<Cobranca> Listar(string? status = null, string? tipo = null, int limite = 500)
    {
        var filtros = new List<string>();
        // A null or whitespace-only filter is skipped, and the filters that are given are joined
        // with AND. Both values are always bound, even when unused.
        if (!string.IsNullOrWhiteSpace(status)) filtros.Add("Status=@status");
        if (!string.IsNullOrWhiteSpace(tipo)) filtros.Add("Tipo=@tipo");
        var where = filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) : "";
        using var conn = Db.Abrir();
        // Newest charges come first by Id, and at most limite rows are returned, 500 by default.
        return conn.Query<Cobranca>(
            $"SELECT * FROM Cobrancas {where} ORDER BY Id DESC LIMIT @limite", new { status, tipo, limite }).ToList();
    }

    public static Cobranca? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Cobranca>("SELECT * FROM Cobrancas WHERE Id=@id", new { id });
    }

    public static Cobranca? PorTxid(string? txid)
    {
        // A blank txid returns null without querying. If several rows share a txid, the first row
        // the database returns is used.
        if (string.IsNullOrWhiteSpace(txid)) return null;
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Cobranca>("SELECT * FROM Cobrancas WHERE Txid=@txid", new { txid });
    }

    public static Cobranca? PorE2e(string? e2eId)
    {
        // Same rule for end-to-end ids: a blank value returns null without querying.
        if (string.IsNullOrWhiteSpace(e2eId)) return null;
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Cobranca>("SELECT * FROM Cobrancas WHERE E2eId=@e2eId", new { e2eId });
    }

    public static int Salvar(Cobranca c)
    {
        using var conn = Db.Abrir();
        // Id 0 inserts and returns the new key without setting c.Id. Any other Id overwrites every
        // column and returns c.Id.
        if (c.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Cobrancas
                    (Tipo, ContaId, TituloId, Origem, PagadorNome, PagadorDoc, Valor, Vencimento, Status,
                     Txid, LinhaDigitavel, CodigoBarras, PixCopiaCola, E2eId, Mensagem, PagoEm)
                VALUES
                    (@Tipo, @ContaId, @TituloId, @Origem, @PagadorNome, @PagadorDoc, @Valor, @Vencimento, @Status,
                     @Txid, @LinhaDigitavel, @CodigoBarras, @PixCopiaCola, @E2eId, @Mensagem, @PagoEm) RETURNING Id;", c);
        }
        conn.Execute(@"UPDATE Cobrancas SET Tipo=@Tipo, ContaId=@ContaId, TituloId=@TituloId, Origem=@Origem,
                     PagadorNome=@PagadorNome, PagadorDoc=@PagadorDoc, Valor=@Valor, Vencimento=@Vencimento,
                     Status=@Status, Txid=@Txid, LinhaDigitavel=@LinhaDigitavel, CodigoBarras=@CodigoBarras,
                     PixCopiaCola=@PixCopiaCola, E2eId=@E2eId, Mensagem=@Mensagem, PagoEm=@PagoEm WHERE Id=@Id", c);
        return c.Id;
    }

    public static void MarcarPaga(int id, string e2eId = "")
    {
        using var conn = Db.Abrir();
        // Stores the payment time as text in DD/MM/YYYY HH24:MI, taken from the database clock.
        // Calling without e2eId overwrites any stored E2eId with an empty string.
        conn.Execute(@"UPDATE Cobrancas SET Status='PAGO', E2eId=@e2eId,
                     PagoEm=to_char(now(),'DD/MM/YYYY HH24:MI') WHERE Id=@id", new { id, e2eId });
    }

    public static void AtualizarStatus(int id, string status, string mensagem = "")
    {
        using var conn = Db.Abrir();
        // Mensagem is always written, so leaving it out clears the previous message.
        conn.Execute("UPDATE Cobrancas SET Status=@status, Mensagem=@mensagem WHERE Id=@id",
            new { id, status, mensagem });
    }
}

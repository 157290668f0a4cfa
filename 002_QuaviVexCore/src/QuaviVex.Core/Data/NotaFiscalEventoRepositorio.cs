/*
 * Stores and reads the fiscal events of an invoice through Dapper. Each method opens and disposes
 * its own connection from Db.Abrir, so calls share no state and need no order.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class NotaFiscalEventoRepositorio
{
    public static int Salvar(NotaFiscalEvento e)
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>(@"
            INSERT INTO NotaFiscalEventos
                (NotaFiscalId, Tipo, SeqEvento, CStat, Motivo, Protocolo, DataHora, Descricao, XmlProc)
            VALUES
                (@NotaFiscalId, @Tipo, @SeqEvento, @CStat, @Motivo, @Protocolo, @DataHora, @Descricao, @XmlProc) RETURNING Id;", e);
    }

    /// <summary>
    /// Lists the invoice's events newest first, by descending Id.
    /// </summary>
    public static IReadOnlyList<NotaFiscalEvento> DaNota(int notaFiscalId)
    {
        using var cn = Db.Abrir();
        return cn.Query<NotaFiscalEvento>(
            "SELECT * FROM NotaFiscalEventos WHERE NotaFiscalId=@notaFiscalId ORDER BY Id DESC", new { notaFiscalId }).ToList();
    }

    /// <summary>
    /// Returns one above the highest SeqEvento among the invoice's CCE events, or 1 when it has
    /// none; existing 1 and 2 give 3.
    /// </summary>
    public static int ProximaSequenciaCce(int notaFiscalId)
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>(
            "SELECT COALESCE(MAX(SeqEvento),0)+1 FROM NotaFiscalEventos WHERE NotaFiscalId=@notaFiscalId AND Tipo=@t",
            new { notaFiscalId, t = "CCE" });
    }
}

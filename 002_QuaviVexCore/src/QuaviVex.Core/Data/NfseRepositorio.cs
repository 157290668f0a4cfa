/*
 * Stores service invoices (NFS-e) in NotasServico. New notes are inserted in full, later saves
 * change only the status and reason, and DPS numbers are derived per series from the highest one
 * stored.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class NfseRepositorio
{
    public static int ProximoNumeroDps(string serie)
    {
        using var cn = Db.Abrir();
        // Returns the highest stored DPS number of the series plus 1, or 1 for a series with no
        // notes; nothing is reserved, so the value is only read.
        return cn.ExecuteScalar<int>("SELECT COALESCE(MAX(NumeroDps),0)+1 FROM NotasServico WHERE Serie=@serie",
            new { serie });
    }

    public static int Salvar(NotaServico n)
    {
        using var cn = Db.Abrir();
        // Id 0 inserts every column and returns the new Id.
        if (n.Id == 0)
        {
            return cn.ExecuteScalar<int>(@"
                INSERT INTO NotasServico
                    (NumeroDps, Serie, ChaveAcesso, NumeroNfse, Status, CStat, Motivo, Ambiente, DataEmissao, Competencia,
                     TomadorNome, TomadorDoc, CodTribNacional, Discriminacao, ValorServico, Aliquota, ValorIss, ValorLiquido, XmlDps, XmlNfse, CriadoEm)
                VALUES
                    (@NumeroDps, @Serie, @ChaveAcesso, @NumeroNfse, @Status, @CStat, @Motivo, @Ambiente, @DataEmissao, @Competencia,
                     @TomadorNome, @TomadorDoc, @CodTribNacional, @Discriminacao, @ValorServico, @Aliquota, @ValorIss, @ValorLiquido, @XmlDps, @XmlNfse, @CriadoEm)
                RETURNING Id;", n);
        }
        // For an existing note, only Status and Motivo are written; other changed fields are not
        // saved.
        cn.Execute("UPDATE NotasServico SET Status=@Status, Motivo=@Motivo WHERE Id=@Id", n);
        return n.Id;
    }

    public static IReadOnlyList<NotaServico> Listar(int? ambiente = null)
    {
        using var cn = Db.Abrir();
        // With no ambiente, every note is listed; either way only the newest 500 are returned.
        string where = ambiente.HasValue ? " WHERE Ambiente=@a" : "";
        return cn.Query<NotaServico>("SELECT * FROM NotasServico" + where + " ORDER BY Id DESC LIMIT 500",
            new { a = ambiente }).ToList();
    }

    public static NotaServico? Obter(int id)
    {
        using var cn = Db.Abrir();
        // Returns null when no note has that Id.
        return cn.QueryFirstOrDefault<NotaServico>("SELECT * FROM NotasServico WHERE Id=@id", new { id });
    }

    public static void MarcarCancelada(int id, string motivo)
    {
        using var cn = Db.Abrir();
        cn.Execute("UPDATE NotasServico SET Status='CANCELADA', Motivo=@motivo WHERE Id=@id",
            new { id, motivo });
    }
}

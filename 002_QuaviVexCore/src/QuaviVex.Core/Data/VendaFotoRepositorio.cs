/*
 * Stores and reads the conference photos attached to a sale in VendaFotos, keyed by VendaId, with
 * Dapper on a connection opened per call. Adicionar inserts the image bytes and returns the new
 * id. Listar returns a sale's photos in id order, and Contar counts them without loading any
 * image.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>CRUD das fotos de conferencia anexadas a uma saida.</summary>
public static class VendaFotoRepositorio
{
    public static IReadOnlyList<VendaFoto> Listar(int vendaId)
    {
        using var cn = Db.Abrir();
        return cn.Query<VendaFoto>(
            "SELECT Id, VendaId, Nome, Imagem, CriadoEm FROM VendaFotos WHERE VendaId=@vendaId ORDER BY Id",
            new { vendaId }).ToList();
    }

    public static int Contar(int vendaId)
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM VendaFotos WHERE VendaId=@vendaId", new { vendaId });
    }

    public static int Adicionar(int vendaId, string nome, byte[] imagem)
    {
        using var cn = Db.Abrir();
        // CriadoEm is filled by the database from its own clock, as text in day/month/year
        // hour:minute form, not from the caller.
        return cn.ExecuteScalar<int>(@"
            INSERT INTO VendaFotos (VendaId, Nome, Imagem, CriadoEm)
            VALUES (@vendaId, @nome, @imagem, to_char(now(),'DD/MM/YYYY HH24:MI')) RETURNING Id;",
            new { vendaId, nome, imagem });
    }

    public static void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM VendaFotos WHERE Id=@id", new { id });
    }
}

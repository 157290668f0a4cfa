/*
 * Reads and writes the NaturezasOperacao table, which holds a description and an active flag.
 * Salvar chooses between insert and update by Id.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class NaturezaOperacaoRepositorio
{
    public static IReadOnlyList<NaturezaOperacao> Listar(bool somenteAtivas = true)
    {
        using var cn = Db.Abrir();
        string where = somenteAtivas ? "WHERE Ativo = 1" : "";
        // Without the filter, inactive entries are listed too; rows are always sorted by
        // description.
        return cn.Query<NaturezaOperacao>($"SELECT * FROM NaturezasOperacao {where} ORDER BY Descricao").ToList();
    }

    public static int Salvar(NaturezaOperacao n)
    {
        using var cn = Db.Abrir();
        // Id 0 means new: the insert returns the generated Id, while an update returns the Id it
        // was given.
        if (n.Id == 0)
        {
            return cn.ExecuteScalar<int>(@"
                INSERT INTO NaturezasOperacao (Descricao, Ativo) VALUES (@Descricao, @Ativo) RETURNING Id;", n);
        }
        else
        {
            cn.Execute("UPDATE NaturezasOperacao SET Descricao=@Descricao, Ativo=@Ativo WHERE Id=@Id", n);
            return n.Id;
        }
    }

    public static void Excluir(int id)
    {
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM NaturezasOperacao WHERE Id=@id", new { id });
    }
}

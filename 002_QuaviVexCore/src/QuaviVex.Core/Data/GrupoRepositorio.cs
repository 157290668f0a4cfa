/*
 * Manages permission groups in Grupos and their per-module rights in GrupoPermissoes. Buscar and
 * Listar read groups for paging and for selection lists, and Permissoes loads the rights of one
 * group. Salvar writes a group and its rights together inside one transaction, replacing the old
 * rights on update. Salvar and Excluir both record an audit entry after the database change.
 */
using Dapper;
using QuaviVex.Core.Models;
using Npgsql;

namespace QuaviVex.Core.Data;

public static class GrupoRepositorio
{
    public static PaginaGrupos Buscar(string termo, string campo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        var where = "";
        object parametros;
        if (termo.Length > 0)
        {
            // Only Descricao is searched; the campo argument is not used here.
            var like = "%" + termo + "%";
            where = "WHERE LOWER(Descricao) LIKE LOWER(@like)";
            parametros = new { like, tamanho, offset };
        }
        else
            parametros = new { tamanho, offset };

        using var conn = Db.Abrir();
        var total = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Grupos {where}", parametros);
        var itens = conn.Query<Grupo>($@"SELECT * FROM Grupos {where}
                                         ORDER BY Descricao LIMIT @tamanho OFFSET @offset", parametros).ToList();
        return new PaginaGrupos(itens, total);
    }

    public static IEnumerable<Grupo> Listar()
    {
        using var conn = Db.Abrir();
        // Only active groups (Ativo=1) are listed, ordered by Descricao.
        return conn.Query<Grupo>("SELECT * FROM Grupos WHERE Ativo=1 ORDER BY Descricao");
    }

    public static Grupo? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Grupo>("SELECT * FROM Grupos WHERE Id=@id", new { id });
    }

    public static IReadOnlyList<GrupoPermissao> Permissoes(int grupoId)
    {
        using var conn = Db.Abrir();
        return conn.Query<GrupoPermissao>("SELECT * FROM GrupoPermissoes WHERE GrupoId=@grupoId ORDER BY Id",
                                          new { grupoId }).ToList();
    }

    public static int Salvar(Grupo g, IEnumerable<GrupoPermissao> permissoes)
    {
        // This is captured before the insert assigns g.Id, so the audit text can still tell a
        // creation from a change.
        var novo = g.Id == 0;
        using var conn = Db.Abrir();
        // If anything throws before Commit, disposing the uncommitted transaction discards the
        // group and permission changes together.
        using var tx = conn.BeginTransaction();

        if (g.Id == 0)
        {
            const string ins = @"
                INSERT INTO Grupos (Descricao, Ativo, PdvPermissoes, DescontoMaximo, NaoAlterarPreco, VerTodosPedidos, AlterarLimiteCredito)
                VALUES (@Descricao, @Ativo, @PdvPermissoes, @DescontoMaximo, @NaoAlterarPreco, @VerTodosPedidos, @AlterarLimiteCredito) RETURNING Id;";
            g.Id = conn.ExecuteScalar<int>(ins, g, tx);
        }
        else
        {
            const string upd = @"UPDATE Grupos SET Descricao=@Descricao, Ativo=@Ativo, PdvPermissoes=@PdvPermissoes,
                DescontoMaximo=@DescontoMaximo, NaoAlterarPreco=@NaoAlterarPreco, VerTodosPedidos=@VerTodosPedidos,
                AlterarLimiteCredito=@AlterarLimiteCredito WHERE Id=@Id";
            conn.Execute(upd, g, tx);
            // On update, every existing permission row is deleted and the marked ones are
            // reinserted below. Modules missing from permissoes therefore lose their rights.
            conn.Execute("DELETE FROM GrupoPermissoes WHERE GrupoId=@Id", g, tx);
        }

        foreach (var p in permissoes)
        {
            if (!p.Visualizar && !p.Inserir && !p.Editar && !p.Excluir) continue; // ignora módulos sem nenhuma marcação
            // Each permission object passed in is changed in place to point at the saved group's
            // Id. For a new group, that Id is the key the insert just returned.
            p.GrupoId = g.Id;
            const string perm = @"INSERT INTO GrupoPermissoes (GrupoId, Modulo, Visualizar, Inserir, Editar, Excluir)
                VALUES (@GrupoId, @Modulo, @Visualizar, @Inserir, @Editar, @Excluir)";
            conn.Execute(perm, p, tx);
        }

        tx.Commit();
        // The audit entry is written after Commit, outside the transaction.
        AuditoriaRepositorio.Registrar("Permissões", "PERMISSÃO", "Grupo", g.Id, (novo ? "Criou" : "Alterou") + $" o grupo de permissão \"{g.Descricao}\"");
        return g.Id;
    }

    public static void Excluir(int id)
    {
        // The group is read before deletion so the audit message can name it; a missing group
        // leaves the name blank.
        var g = Obter(id);
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Grupos WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Permissões", "EXCLUIR", "Grupo", id, $"Excluiu o grupo de permissão \"{g?.Descricao}\"");
    }
}

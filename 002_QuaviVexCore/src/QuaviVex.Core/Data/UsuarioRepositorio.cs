/*
 * Manages the Usuarios table and each user's own module permissions in UsuarioPermissoes, with
 * Dapper on connections opened per call by Db.Abrir. Autenticar finds an active user by login,
 * e-mail or document and then checks the password against the stored hash with Seguranca.Confere.
 * Buscar returns one filtered page together with the total count of matching rows. The
 * two-argument Salvar first stores the user through the one-argument Salvar and then replaces the
 * permission rows inside a transaction. Creating, changing and deleting a user each write an entry
 * through AuditoriaRepositorio.Registrar.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class UsuarioRepositorio
{
    public static Usuario? Autenticar(string login, string senha)
    {
        using var cn = Db.Abrir();
        // Only a cleaned value of exactly 11 characters is passed as @doc; any other length sends
        // an empty string, which the @doc <> '' guard uses to skip the document match. Stored Cpf
        // is compared after stripping every non-alphanumeric character and upper-casing. When
        // several rows match, one whose Login equals the input exactly is ordered first.
        var docLimpo = Formatadores.LimparDocumento(login);
        // Login (usuário), e-mail ou o documento cadastrado.
        var u = cn.QueryFirstOrDefault<Usuario>(
            @"SELECT * FROM Usuarios WHERE (Login=@login OR Email=@login OR Cpf=@login
                 OR (@doc <> '' AND UPPER(regexp_replace(Cpf,'[^A-Za-z0-9]','','g')) = @doc)) AND Ativo=1
              ORDER BY (Login=@login) DESC LIMIT 1",
            new { login, doc = docLimpo.Length == 11 ? docLimpo : "" });
        // A missing or inactive user and a wrong password both give null, so the caller cannot
        // tell which check failed.
        return u is not null && Seguranca.Confere(senha, u.SenhaHash) ? u : null;
    }

    public static IEnumerable<Usuario> Listar()
    {
        using var cn = Db.Abrir();
        return cn.Query<Usuario>("SELECT * FROM Usuarios ORDER BY Nome");
    }

    /// <summary>
    /// Lista paginada de usuarios com filtros: campo = "Todos" | "Documento" | "Nome" | "Email";
    /// termo = texto buscado. Retorna tambem o total de registros para calcular as paginas.
    /// </summary>
    public static PaginaUsuarios Buscar(string termo, string campo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        // Page numbers below 1 are raised to 1 so the offset never goes negative.
        pagina = Math.Max(1, pagina);
        // With pagina 3 and tamanho 20, the offset is 40, so rows 41 to 60 are returned.
        var offset = (pagina - 1) * tamanho;

        // where stays null for an empty term, and concatenating null adds nothing, so both queries
        // then cover every user.
        string? where = null;
        object parametros;
        if (termo.Length > 0)
        {
            var like = "%" + termo + "%";
            switch (campo)
            {
                case "Documento":
                    where = "WHERE LOWER(Cpf) LIKE LOWER(@like)";
                    break;
                case "Nome":
                    where = "WHERE LOWER(Nome) LIKE LOWER(@like)";
                    break;
                case "Email":
                    where = "WHERE LOWER(Email) LIKE LOWER(@like)";
                    break;
                default: // "Todos"
                    where = "WHERE (LOWER(Cpf) LIKE LOWER(@like) OR LOWER(Nome) LIKE LOWER(@like) OR LOWER(Email) LIKE LOWER(@like))";
                    break;
            }
            parametros = new { like, tamanho, offset };
        }
        else parametros = new { tamanho, offset };

        using var cn = Db.Abrir();
        // The count uses the same WHERE as the page query, so total covers every matching row, not
        // just the current page.
        var total = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Usuarios " + where, parametros);
        var itens = cn.Query<Usuario>(
            "SELECT * FROM Usuarios " + where + " ORDER BY Nome LIMIT @tamanho OFFSET @offset", parametros).ToList();
        return new PaginaUsuarios(itens, total);
    }

    public static Usuario? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Usuario>("SELECT * FROM Usuarios WHERE Id=@id", new { id });
    }

    public static int Salvar(Usuario u)
    {
        // Captured before the insert overwrites u.Id, so the audit text still says the user was
        // created.
        var novo = u.Id == 0;
        using var cn = Db.Abrir();
        // The generated id is written back into u, so the caller's object carries it afterwards.
        if (novo)
            u.Id = cn.ExecuteScalar<int>(
                @"
                INSERT INTO Usuarios
                    (Nome, Login, SenhaHash, Administrador, Ativo, Cpf, Email, Celular, ExibeDashboard, GrupoId,
                     PermissoesProprias, PdvPermissoes, DescontoMaximo, NaoAlterarPreco, VerTodosPedidos, AlterarLimiteCredito)
                VALUES
                    (@Nome, @Login, @SenhaHash, @Administrador, @Ativo, @Cpf, @Email, @Celular, @ExibeDashboard, @GrupoId,
                     @PermissoesProprias, @PdvPermissoes, @DescontoMaximo, @NaoAlterarPreco, @VerTodosPedidos, @AlterarLimiteCredito) RETURNING Id;", u);
        else
            cn.Execute(
                @"
                UPDATE Usuarios SET
                    Nome=@Nome, Login=@Login, SenhaHash=@SenhaHash, Administrador=@Administrador, Ativo=@Ativo,
                    Cpf=@Cpf, Email=@Email, Celular=@Celular, ExibeDashboard=@ExibeDashboard, GrupoId=@GrupoId,
                    PermissoesProprias=@PermissoesProprias, PdvPermissoes=@PdvPermissoes, DescontoMaximo=@DescontoMaximo,
                    NaoAlterarPreco=@NaoAlterarPreco, VerTodosPedidos=@VerTodosPedidos, AlterarLimiteCredito=@AlterarLimiteCredito
                WHERE Id=@Id", u);
        AuditoriaRepositorio.Registrar("Permissões", "PERMISSÃO", "Usuário", u.Id,
            $"{(novo ? "Criou" : "Alterou")} o usuário \"{u.Nome}\" ({u.Login})",
            $"Admin: {(u.Administrador ? "sim" : "não")} · Grupo {u.GrupoId} · Ativo: {(u.Ativo ? "sim" : "não")}");
        return u.Id;
    }

    /// <summary>Permissoes individuais de um usuario (modulo/acoes).</summary>
    public static IReadOnlyList<GrupoPermissao> PermissoesDoUsuario(int usuarioId)
    {
        using var cn = Db.Abrir();
        return cn.Query<GrupoPermissao>(
            "SELECT Modulo, Visualizar, Inserir, Editar, Excluir FROM UsuarioPermissoes WHERE UsuarioId=@usuarioId ORDER BY Id",
            new { usuarioId }).ToList();
    }

    /// <summary>Grava o usuario + a lista de permissoes individuais num so passo (substitui as permissoes).</summary>
    public static int Salvar(Usuario u, IEnumerable<GrupoPermissao> modulos)
    {
        // The user is saved and committed on its own connection before the transaction starts. If
        // writing permissions then fails, the rollback restores the old permission rows while the
        // user changes remain saved.
        var id = Salvar(u);
        using var cn = Db.Abrir();
        using var tr = cn.BeginTransaction();
        try
        {
            // Existing rows are removed first, so the given list fully replaces them; an empty
            // list leaves the user with none.
            cn.Execute("DELETE FROM UsuarioPermissoes WHERE UsuarioId=@id", new { id }, tr);
            foreach (var m in modulos)
            {
                if (!(m.Visualizar || m.Inserir || m.Editar || m.Excluir)) continue; // so guarda quem tem algo
                cn.Execute(@"INSERT INTO UsuarioPermissoes (UsuarioId, Modulo, Visualizar, Inserir, Editar, Excluir)
                             VALUES (@UsuarioId, @Modulo, @Visualizar, @Inserir, @Editar, @Excluir)",
                    new { UsuarioId = id, m.Modulo, m.Visualizar, m.Inserir, m.Editar, m.Excluir }, tr);
            }
            tr.Commit();
        }
        catch { tr.Rollback(); throw; }
        return id;
    }

    public static void Excluir(int id)
    {
        using var cn = Db.Abrir();
        // The row whose Login is 'admin' is never removed by this statement. The audit entry is
        // recorded whether or not any row was deleted.
        cn.Execute("DELETE FROM Usuarios WHERE Id=@id AND Login <> 'admin'", new { id });
        AuditoriaRepositorio.Registrar("Permissões", "EXCLUIR", "Usuário", id, "Excluiu um usuário", "");
    }
}

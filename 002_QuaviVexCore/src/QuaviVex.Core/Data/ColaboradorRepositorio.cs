/*
 * Pages, lists, reads, saves and deletes collaborator records in the Colaboradores table through
 * Dapper. Buscar builds one WHERE clause from the term and field and uses it both for COUNT(*) and
 * for the page, which is ordered by Nome. Salvar inserts when Id is 0 and updates otherwise.
 * Excluir deletes by Id and writes no audit entry.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ColaboradorRepositorio
{
    /// <summary>Busca paginada no banco. <paramref name="campo"/>: "Todos", "Nome", "Apelido", "Cargo" ou "Documento".</summary>
    public static PaginaColaboradores Buscar(string termo, string campo, int pagina, int tamanho)
    {
        // A null term becomes empty and trimmed, so a blank term returns every collaborator.
        termo = (termo ?? "").Trim();
        // The page is raised to at least 1. For example, pagina 0 with tamanho 20 becomes page 1
        // with offset 0, and pagina 4 gives offset 60.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        string where = "";
        object param;

        if (termo.Length > 0)
        {
            // Every test is a case-insensitive contains match. Unlike the client search, Documento
            // compares Cpf without stripping punctuation, so dots and hyphens in the term must
            // match those stored.
            string like = "%" + termo + "%";
            where = campo switch
            {
                "Documento" => "WHERE LOWER(Cpf) LIKE LOWER(@like)",
                "Nome" => "WHERE LOWER(Nome) LIKE LOWER(@like)",
                "Apelido" => "WHERE LOWER(Apelido) LIKE LOWER(@like)",
                "Cargo" => "WHERE LOWER(Cargo) LIKE LOWER(@like)",
                _ => "WHERE (LOWER(Cpf) LIKE LOWER(@like) OR LOWER(Nome) LIKE LOWER(@like) OR LOWER(Apelido) LIKE LOWER(@like) OR LOWER(Cargo) LIKE LOWER(@like))",
            };
            // Only like and the paging values are bound; there is no digits-only document
            // parameter here.
            param = new { like, tamanho, offset };
        }
        else
        {
            param = new { tamanho, offset };
        }

        using var conn = Db.Abrir();
        // The total counts every match without paging, so it can be larger than the returned list.
        int total = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Colaboradores {where}", param);
        var lista = conn.Query<Colaborador>(
            $"SELECT * FROM Colaboradores {where} ORDER BY Nome LIMIT @tamanho OFFSET @offset", param).ToList();
        return new PaginaColaboradores(lista, total);
    }

    public static IReadOnlyList<Colaborador> Listar(bool somenteAtivos = true)
    {
        using var conn = Db.Abrir();
        // By default only rows with Ativo=1 come back. Passing false lists every collaborator,
        // still sorted by Nome.
        string filtro = somenteAtivos ? "WHERE Ativo=1" : "";
        return conn.Query<Colaborador>($"SELECT * FROM Colaboradores {filtro} ORDER BY Nome").ToList();
    }

    public static Colaborador? Obter(int id)
    {
        // Ids of zero or less return null without querying.
        if (id <= 0) return null;
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Colaborador>("SELECT * FROM Colaboradores WHERE Id=@id", new { id });
    }

    public static int Salvar(Colaborador c)
    {
        using var conn = Db.Abrir();
        // Id 0 inserts and returns the key from RETURNING Id; c.Id itself is not updated.
        if (c.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Colaboradores
                    (Ativo, Cpf, Rg, Nome, Apelido, Contato, Telefone, Celular, Email,
                     Cep, Logradouro, Numero, Complemento, Bairro, CodMunicipio, Municipio, Uf,
                     FotoPath, Cargo, DataAdmissao, DataDemissao,
                     RemuneracaoFixa, ValorFixo, PeriodicidadeFixa, RemuneracaoProducao, ValorProducaoPadrao,
                     Clt, Cbo, Dependentes, Observacoes)
                VALUES
                    (@Ativo, @Cpf, @Rg, @Nome, @Apelido, @Contato, @Telefone, @Celular, @Email,
                     @Cep, @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio, @Municipio, @Uf,
                     @FotoPath, @Cargo, @DataAdmissao, @DataDemissao,
                     @RemuneracaoFixa, @ValorFixo, @PeriodicidadeFixa, @RemuneracaoProducao, @ValorProducaoPadrao,
                     @Clt, @Cbo, @Dependentes, @Observacoes) RETURNING Id;", c);
        }
        // Any other Id overwrites every column, Ativo and DataDemissao included, with the values
        // in c, so c must hold the full record.
        conn.Execute(@"
            UPDATE Colaboradores SET
                Ativo=@Ativo, Cpf=@Cpf, Rg=@Rg, Nome=@Nome, Apelido=@Apelido, Contato=@Contato,
                Telefone=@Telefone, Celular=@Celular, Email=@Email, Cep=@Cep, Logradouro=@Logradouro,
                Numero=@Numero, Complemento=@Complemento, Bairro=@Bairro, CodMunicipio=@CodMunicipio, Municipio=@Municipio,
                Uf=@Uf, FotoPath=@FotoPath, Cargo=@Cargo, DataAdmissao=@DataAdmissao, DataDemissao=@DataDemissao,
                RemuneracaoFixa=@RemuneracaoFixa, ValorFixo=@ValorFixo, PeriodicidadeFixa=@PeriodicidadeFixa,
                RemuneracaoProducao=@RemuneracaoProducao, ValorProducaoPadrao=@ValorProducaoPadrao,
                Clt=@Clt, Cbo=@Cbo, Dependentes=@Dependentes,
                Observacoes=@Observacoes
            WHERE Id=@Id", c);
        return c.Id;
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        // A missing Id deletes nothing and raises no error.
        conn.Execute("DELETE FROM Colaboradores WHERE Id=@id", new { id });
    }
}

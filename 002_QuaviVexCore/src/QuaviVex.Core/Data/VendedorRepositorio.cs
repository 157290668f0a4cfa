/*
 * Static repository of Dapper queries over the Vendedores table, where each method opens its own
 * connection with Db.Abrir and disposes it when it returns. Buscar builds an optional LIKE filter
 * and runs a count query plus a paged query with the same filter. Salvar inserts when Id is zero
 * and updates otherwise.
 */
namespace QuaviVex.Core.Data;

using Dapper;
using QuaviVex.Core.Models;

/// <summary>
/// Cadastro de vendedores/agentes comerciais (tabela <c>vendedores</c> no PostgreSQL).
/// </summary>
public static class VendedorRepositorio
{
    public static PaginaVendedores Buscar(string? termo, string? campo, int pagina, int tamanho)
    {
        termo     = (termo ?? "").Trim();
        // A page below 1 becomes 1, so offset is never negative: pagina 0 gives offset 0, while
        // pagina 3 with tamanho 20 gives offset 40.
        pagina    = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        string where = "";
        // With an empty term there is no filter, so args carries only the paging values and no
        // like parameter.
        object args = new { tamanho, offset };
        if (termo.Length > 0)
        {
            // The term is wrapped in % so it matches anywhere in the column, and LOWER on both
            // sides makes the match case-insensitive.
            string quoted = "%" + termo + "%";
            where = campo switch
            {
                "Documento" => "WHERE LOWER(Cpf) LIKE LOWER(@like)",
                "Nome"      => "WHERE LOWER(Nome) LIKE LOWER(@like)",
                "Apelido"   => "WHERE LOWER(Apelido) LIKE LOWER(@like)",
                "Municipio" => "WHERE LOWER(Municipio) LIKE LOWER(@like)",
                _           => "WHERE (LOWER(Cpf) LIKE LOWER(@like) OR LOWER(Nome) LIKE LOWER(@like) OR LOWER(Apelido) LIKE LOWER(@like) OR LOWER(Municipio) LIKE LOWER(@like))",
            };
            args = new { like = quoted, tamanho, offset };
        }

        using var conn = Db.Abrir();
        // The total counts every matching row regardless of paging, so the caller can work out the
        // number of pages.
        int total = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Vendedores " + where, args);
        var itens = conn.Query<Vendedor>("SELECT * FROM Vendedores " + where + " ORDER BY Nome LIMIT @tamanho OFFSET @offset", args).ToList();
        return new PaginaVendedores(itens, total);
    }

    public static Vendedor? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Vendedor>("SELECT * FROM Vendedores WHERE Id=@id", new { id });
    }

    public static int Salvar(Vendedor v)
    {
        using var conn = Db.Abrir();
        // An Id of 0 marks a new record, and the insert returns the Id the database generates
        // through RETURNING Id.
        if (v.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Vendedores
                    (Ativo, Cpf, Rg, Nome, Apelido, Contato, Telefone, Celular, Email,
                     Cep, Logradouro, Numero, Complemento, Bairro, CodMunicipio, Municipio, Uf,
                     FotoPath, Comissao, MetaVenda, DataAdmissao, Observacoes)
                VALUES
                    (@Ativo, @Cpf, @Rg, @Nome, @Apelido, @Contato, @Telefone, @Celular, @Email,
                     @Cep, @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio, @Municipio, @Uf,
                     @FotoPath, @Comissao, @MetaVenda, @DataAdmissao, @Observacoes) RETURNING Id;", v);
        }
        else
        {
            conn.Execute(@"
            UPDATE Vendedores SET
                Ativo=@Ativo, Cpf=@Cpf, Rg=@Rg, Nome=@Nome, Apelido=@Apelido,
                Contato=@Contato, Telefone=@Telefone, Celular=@Celular, Email=@Email, Cep=@Cep, Logradouro=@Logradouro,
                Numero=@Numero, Complemento=@Complemento, Bairro=@Bairro, CodMunicipio=@CodMunicipio, Municipio=@Municipio,
                Uf=@Uf, FotoPath=@FotoPath, Comissao=@Comissao, MetaVenda=@MetaVenda, DataAdmissao=@DataAdmissao,
                Observacoes=@Observacoes
            WHERE Id=@Id", v);
            // The existing Id is returned even when the WHERE matches no row.
            return v.Id;
        }
    }

    public static void Excluir(int id)
    {
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Vendedores WHERE Id=@id", new { id });
    }
}

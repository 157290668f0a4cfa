/*
 * Reads and writes client records and their extra addresses in the Clientes and ClienteEnderecos
 * tables through Dapper, with each method taking its own connection from Db.Abrir and disposing it
 * when the method ends. Buscar builds one WHERE clause from the term and the field, and both the
 * row count and the page query use it. Salvar picks insert or update from Id. Excluir writes an
 * audit entry after deleting. SalvarEnderecos replaces a client's whole address set inside one
 * transaction.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ClienteRepositorio
{
    /// <summary>
    /// Busca paginada no banco. <paramref name="campo"/>: "Todos", "Nome", "Fantasia", "Municipio" ou "Documento".
    /// Evita carregar a tabela inteira na memória (pesado em bases grandes).
    /// </summary>
    public static PaginaClientes Buscar(string termo, string campo, int pagina, int tamanho)
    {
        // A null term becomes empty and surrounding spaces are dropped, so a blank term lists
        // every client instead of searching for spaces.
        termo = (termo ?? "").Trim();
        // Page numbers start at 1, and zero or negative values become 1. For example, pagina 3
        // with tamanho 50 gives offset 100, which returns rows 101 to 150.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        string where = "";
        object param;

        if (termo.Length > 0)
        {
            // The % on both sides makes each text test a contains match, and LOWER on both sides
            // makes it case-insensitive.
            string like = "%" + termo + "%";
            string somenteDigitos = Formatadores.LimparDocumento(termo);
            // When the cleaned term is empty, likeDoc is a single control character with no
            // wildcard. The stored side has every non-alphanumeric character stripped, so that
            // clause cannot match and only @like applies.
            string likeDoc = somenteDigitos.Length > 0 ? "%" + somenteDigitos + "%" : "\u0001";

            where = campo switch
            {
                "Documento" =>
                    "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc)",
                "Nome" =>
                    "WHERE LOWER(RazaoSocial) LIKE LOWER(@like)",
                "Fantasia" =>
                    "WHERE LOWER(Fantasia) LIKE LOWER(@like)",
                "Municipio" =>
                    "WHERE LOWER(Municipio) LIKE LOWER(@like)",
                _ => // "Todos"
                    "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR " +
                    "UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc OR " +
                    "LOWER(RazaoSocial) LIKE LOWER(@like) OR " +
                    "LOWER(Fantasia) LIKE LOWER(@like) OR " +
                    "LOWER(Municipio) LIKE LOWER(@like))",
            };
            param = new { like, likeDoc, tamanho, offset };
        }
        else
        {
            param = new { tamanho, offset };
        }

        using var conn = Db.Abrir();

        // The count uses the same filter without LIMIT/OFFSET, so it gives the total number of
        // matches that the caller needs to page through results.
        int total = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Clientes {where}", param);

        var lista = conn.Query<Cliente>(
            $"SELECT * FROM Clientes {where} ORDER BY RazaoSocial LIMIT @tamanho OFFSET @offset", param).ToList();

        return new PaginaClientes(lista, total);
    }

    public static Cliente? Obter(int id)
    {
        using var conn = Db.Abrir();
        // Returns null when no client has that Id.
        return conn.QueryFirstOrDefault<Cliente>("SELECT * FROM Clientes WHERE Id=@id", new { id });
    }

    /// <summary>Busca cliente pelo CPF/CNPJ informado (ignora pontuacao e maiusculas).</summary>
    public static Cliente? ObterPorDocumento(string? documento)
    {
        // A document that cleans to nothing returns null without querying. The SQL strips only
        // dots, slashes and hyphens from the stored value and uppercases it before the exact
        // comparison.
        string alvo = Formatadores.LimparDocumento(documento);
        if (alvo.Length == 0) return null;
        using var conn = Db.Abrir();
        // If several clients share the document, only one is returned, and because there is no
        // ORDER BY, which one is not fixed.
        return conn.Query<Cliente>(
            "SELECT * FROM Clientes WHERE UPPER(REPLACE(REPLACE(REPLACE(CpfCnpj,'.',''),'/',''),'-','')) = @alvo",
            new { alvo }).FirstOrDefault();
    }

    public static int Salvar(Cliente c)
    {
        using var conn = Db.Abrir();
        // Id 0 means a new client. RETURNING Id hands back the generated key, which is returned
        // but not written into c.
        if (c.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Clientes
                    (TipoPessoa, Ativo, Revenda, CpfCnpj, Rg, InscricaoEstadual, RazaoSocial, Fantasia,
                     Contato, Telefone, Celular, Email, Cep, Logradouro, Numero, Complemento, Bairro,
                     CodMunicipio, Municipio, Uf, DataNascimento, LimiteCredito, Vendedor, Site, Observacoes, TabelaPrecoId, Foto)
                VALUES
                    (@TipoPessoa, @Ativo, @Revenda, @CpfCnpj, @Rg, @InscricaoEstadual, @RazaoSocial, @Fantasia,
                     @Contato, @Telefone, @Celular, @Email, @Cep, @Logradouro, @Numero, @Complemento, @Bairro,
                     @CodMunicipio, @Municipio, @Uf, @DataNascimento, @LimiteCredito, @Vendedor, @Site, @Observacoes, @TabelaPrecoId, @Foto) RETURNING Id;", c);
        }
        // Any other Id overwrites every column and returns that same Id, even if no row has it.
        conn.Execute(@"
            UPDATE Clientes SET
                TipoPessoa=@TipoPessoa, Ativo=@Ativo, Revenda=@Revenda, CpfCnpj=@CpfCnpj, Rg=@Rg,
                InscricaoEstadual=@InscricaoEstadual, RazaoSocial=@RazaoSocial, Fantasia=@Fantasia,
                Contato=@Contato, Telefone=@Telefone, Celular=@Celular, Email=@Email, Cep=@Cep,
                Logradouro=@Logradouro, Numero=@Numero, Complemento=@Complemento, Bairro=@Bairro,
                CodMunicipio=@CodMunicipio, Municipio=@Municipio, Uf=@Uf, DataNascimento=@DataNascimento,
                LimiteCredito=@LimiteCredito, Vendedor=@Vendedor, Site=@Site, Observacoes=@Observacoes, TabelaPrecoId=@TabelaPrecoId, Foto=@Foto
            WHERE Id=@Id", c);
        return c.Id;
    }

    public static void Excluir(int id)
    {
        // The client is read before deleting so the audit text can name it. If the client doesn't
        // exist, the name is blank, the DELETE affects nothing and the audit entry is still
        // written.
        var antigo = Obter(id);
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Clientes WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Clientes", "EXCLUIR", "Cliente", id, $"Excluiu o cliente \"{antigo?.RazaoSocial}\"");
    }

    /// <summary>Enderecos adicionais do cliente (para pedido / cobranca / relatorio).</summary>
    public static IReadOnlyList<ClienteEndereco> Enderecos(int clienteId)
    {
        using var conn = Db.Abrir();
        return conn.Query<ClienteEndereco>(
            "SELECT * FROM ClienteEnderecos WHERE ClienteId=@clienteId ORDER BY Id",
            new { clienteId }).ToList();
    }

    /// <summary>Substitui os enderecos do cliente (grava em lote).</summary>
    public static void SalvarEnderecos(int clienteId, IEnumerable<ClienteEndereco> enderecos)
    {
        using var conn = Db.Abrir();
        // The delete and the inserts share one transaction, so if an insert throws, the
        // transaction is disposed without Commit and the old addresses stay.
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM ClienteEnderecos WHERE ClienteId=@clienteId", new { clienteId }, tx);
        // An empty sequence leaves the client with no addresses.
        foreach (var e in enderecos)
        {
            // Each address is tied to this client, overwriting any ClienteId it carried. Id is not
            // inserted, so every row gets a new key.
            e.ClienteId = clienteId;
            conn.Execute(@"INSERT INTO ClienteEnderecos
                (ClienteId, Descricao, Cep, Logradouro, Numero, Complemento, Bairro, Municipio, Uf)
                VALUES (@ClienteId, @Descricao, @Cep, @Logradouro, @Numero, @Complemento, @Bairro, @Municipio, @Uf)", e, tx);
        }
        tx.Commit();
    }
}

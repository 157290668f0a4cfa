/*
 * Handles supplier rows in the Fornecedores table through Dapper, and each method opens its own
 * connection from Db.Abrir. Buscar builds one optional WHERE clause and uses it, with the same
 * parameters, for both the count and the page query, so the total and the page always reflect the
 * same filter. ObterPorDocumento matches a document while ignoring punctuation, and Salvar inserts
 * or updates depending on Id. Excluir reads the row before deleting it so its audit entry can name
 * the supplier.
 */
using Dapper;
using QuaviVex.Core.Models;
using Npgsql;

namespace QuaviVex.Core.Data;

public static class FornecedorRepositorio
{
    public static PaginaFornecedores Buscar(string termo, string campo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        // Page numbers below 1 are treated as page 1. With pagina 3 and tamanho 20 the offset is
        // 40, so rows 41 to 60 come back.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        var where = "";
        object parametros;
        if (termo.Length > 0)
        {
            // The term is wrapped in % for a contains match. The column searched depends on campo,
            // and any value other than Documento, Nome, Fantasia or Municipio searches all four at
            // once.
            var like = "%" + termo + "%";
            var limpo = Formatadores.LimparDocumento(termo);
            // When the cleaned term is empty, likeDoc becomes a single control character with no
            // wildcards. The stripped-document clause then matches no ordinary document, and only
            // the plain LIKE on CpfCnpj can hit.
            var likeDoc = limpo.Length > 0 ? "%" + limpo + "%" : "\u0001";
            where = campo switch
            {
                "Documento" => "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc)",
                "Nome" => "WHERE LOWER(RazaoSocial) LIKE LOWER(@like)",
                "Fantasia" => "WHERE LOWER(Fantasia) LIKE LOWER(@like)",
                "Municipio" => "WHERE LOWER(Municipio) LIKE LOWER(@like)",
                _ => "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc OR LOWER(RazaoSocial) LIKE LOWER(@like) OR LOWER(Fantasia) LIKE LOWER(@like) OR LOWER(Municipio) LIKE LOWER(@like))",
            };
            parametros = new { like, likeDoc, tamanho, offset };
        }
        else
            parametros = new { tamanho, offset };

        using var conn = Db.Abrir();
        // The count has no LIMIT or OFFSET, so it gives the pager the total of filtered rows. The
        // next query returns only one page, ordered by RazaoSocial.
        var total = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Fornecedores {where}", parametros);
        var itens = conn.Query<Fornecedor>($@"SELECT * FROM Fornecedores {where}
                                              ORDER BY RazaoSocial LIMIT @tamanho OFFSET @offset", parametros).ToList();
        return new PaginaFornecedores(itens, total);
    }

    public static Fornecedor? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Fornecedor>("SELECT * FROM Fornecedores WHERE Id=@id", new { id });
    }

    /// <summary>
    /// Encontra um fornecedor cadastrado cujo CpfCnpj, descontados pontos/barras/traços, bata com <paramref name="documento"/>.
    /// Retorna null se não achar. Usado pra aproveitar cadastro do fornecedor na importação de NF de entrada.
    /// </summary>
    public static Fornecedor? ObterPorDocumento(string? documento)
    {
        var alvo = Formatadores.LimparDocumento(documento);
        // A document that cleans to nothing returns null without querying the database.
        if (alvo.Length == 0) return null;
        // If several suppliers match, the first row returned is used, and no ORDER BY decides
        // which one that is.
        using var conn = Db.Abrir();
        // Compara sempre os dígitos limpos dos dois lados — tolera pontos, barras e traços tanto no cadastro quanto no XML.
        return conn.Query<Fornecedor>(
            "SELECT * FROM Fornecedores WHERE UPPER(REPLACE(REPLACE(REPLACE(CpfCnpj,'.',''),'/',''),'-','')) = @alvo",
            new { alvo }).FirstOrDefault();
    }

    public static int Salvar(Fornecedor f)
    {
        using var conn = Db.Abrir();
        // An Id of 0 marks a new supplier. RETURNING Id hands back the generated key, which is
        // returned but not written into f, so callers must use the return value.
        if (f.Id == 0)
        {
            const string ins = @"
                INSERT INTO Fornecedores
                    (TipoPessoa, Ativo, CpfCnpj, Rg, InscricaoEstadual, RazaoSocial, Fantasia, Contato,
                     Telefone, Celular, Email, Cep, Logradouro, Numero, Complemento, Bairro, CodMunicipio,
                     Municipio, Uf, Pais, Observacoes)
                VALUES
                    (@TipoPessoa, @Ativo, @CpfCnpj, @Rg, @InscricaoEstadual, @RazaoSocial, @Fantasia, @Contato,
                     @Telefone, @Celular, @Email, @Cep, @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio,
                     @Municipio, @Uf, @Pais, @Observacoes) RETURNING Id;";
            return conn.ExecuteScalar<int>(ins, f);
        }
        const string upd = @"
            UPDATE Fornecedores SET
                TipoPessoa=@TipoPessoa, Ativo=@Ativo, CpfCnpj=@CpfCnpj, Rg=@Rg, InscricaoEstadual=@InscricaoEstadual,
                RazaoSocial=@RazaoSocial, Fantasia=@Fantasia, Contato=@Contato, Telefone=@Telefone, Celular=@Celular,
                Email=@Email, Cep=@Cep, Logradouro=@Logradouro, Numero=@Numero, Complemento=@Complemento, Bairro=@Bairro,
                CodMunicipio=@CodMunicipio, Municipio=@Municipio, Uf=@Uf, Pais=@Pais, Observacoes=@Observacoes
            WHERE Id=@Id";
        conn.Execute(upd, f);
        return f.Id;
    }

    public static void Excluir(int id)
    {
        // The supplier is read before the delete so the audit message can quote its RazaoSocial.
        // If no such supplier exists, the name is left blank and the audit entry is still written.
        var f = Obter(id);
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Fornecedores WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Fornecedores", "EXCLUIR", "Fornecedor", id, $"Excluiu o fornecedor \"{f?.RazaoSocial}\"");
    }
}

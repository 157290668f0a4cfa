/*
 * Searches, pages, loads, saves and deletes carriers in Transportadoras, and keeps each carrier's
 * extra vehicles in TransportadoraVeiculos. Buscar builds one WHERE clause and runs it twice, once
 * to count and once to fetch the page. Deleting a carrier writes an audit entry, and the vehicle
 * list is replaced as a whole inside a transaction.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class TransportadoraRepositorio
{
    public static PaginaTransportadoras Buscar(string? termo, string campo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        // A page below 1 counts as page 1, so the offset never goes negative; page 3 with size 20
        // gives offset 40.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;
        string where = "";
        object param;
        if (termo.Length > 0)
        {
            var like = "%" + termo + "%";
            var digits = Formatadores.LimparDocumento(termo);
            // If LimparDocumento returns an empty string, likeDoc has no wildcards. The regexp
            // strips every non-alphanumeric character, so the stripped CpfCnpj can never equal it,
            // and only the plain CpfCnpj LIKE can match.
            var likeDoc = digits.Length > 0 ? "%" + digits + "%" : "\x01";
            where = campo switch
            {
                "Documento" => "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc)",
                "Nome" => "WHERE LOWER(RazaoSocial) LIKE LOWER(@like)",
                "Fantasia" => "WHERE LOWER(Fantasia) LIKE LOWER(@like)",
                "Municipio" => "WHERE LOWER(Municipio) LIKE LOWER(@like)",
                _ => "WHERE (LOWER(CpfCnpj) LIKE LOWER(@like) OR UPPER(regexp_replace(CpfCnpj,'[^A-Za-z0-9]','','g')) LIKE @likeDoc OR LOWER(RazaoSocial) LIKE LOWER(@like) OR LOWER(Fantasia) LIKE LOWER(@like) OR LOWER(Municipio) LIKE LOWER(@like))"
            };
            param = new { like, likeDoc, tamanho, offset };
        }
        else param = new { tamanho, offset };

        using var conn = Db.Abrir();
        // The count uses the same where and param as the page query, so the total covers the
        // filtered rows and not the whole table.
        int total = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Transportadoras " + where, param);
        var itens = conn.Query<Transportadora>(
            "SELECT * FROM Transportadoras " + where + " ORDER BY RazaoSocial LIMIT @tamanho OFFSET @offset", param).ToList();
        return new PaginaTransportadoras(itens, total);
    }

    public static Transportadora? Obter(int id)
    {
        using var conn = Db.Abrir();
        return conn.QueryFirstOrDefault<Transportadora>("SELECT * FROM Transportadoras WHERE Id=@id", new { id });
    }

    public static int Salvar(Transportadora t)
    {
        using var conn = Db.Abrir();
        // Id 0 marks a new carrier; the generated Id is returned but not written back to t, so
        // callers must use the return value.
        if (t.Id == 0)
        {
            return conn.ExecuteScalar<int>(@"
                INSERT INTO Transportadoras
                    (TipoPessoa, Ativo, CpfCnpj, Rg, InscricaoEstadual, RazaoSocial, Fantasia, Contato,
                     Telefone, Celular, Email, Cep, Logradouro, Numero, Complemento, Bairro, CodMunicipio,
                     Municipio, Uf, Observacoes)
                VALUES
                    (@TipoPessoa, @Ativo, @CpfCnpj, @Rg, @InscricaoEstadual, @RazaoSocial, @Fantasia, @Contato,
                     @Telefone, @Celular, @Email, @Cep, @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio,
                     @Municipio, @Uf, @Observacoes) RETURNING Id;", t);
        }
        conn.Execute(@"
            UPDATE Transportadoras SET
                TipoPessoa=@TipoPessoa, Ativo=@Ativo, CpfCnpj=@CpfCnpj, Rg=@Rg, InscricaoEstadual=@InscricaoEstadual,
                RazaoSocial=@RazaoSocial, Fantasia=@Fantasia, Contato=@Contato, Telefone=@Telefone, Celular=@Celular,
                Email=@Email, Cep=@Cep, Logradouro=@Logradouro, Numero=@Numero, Complemento=@Complemento, Bairro=@Bairro,
                CodMunicipio=@CodMunicipio, Municipio=@Municipio, Uf=@Uf, Observacoes=@Observacoes
            WHERE Id=@Id", t);
        return t.Id;
    }

    public static void Excluir(int id)
    {
        // The row is read before the delete so the audit text can carry its name; for an unknown
        // id, antes is null, the name in the message is empty, and the entry is still written.
        var antes = Obter(id);
        using var conn = Db.Abrir();
        conn.Execute("DELETE FROM Transportadoras WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Transportadoras", "EXCLUIR", "Transportadora", id,
            $"Excluiu a transportadora \"{antes?.RazaoSocial}\"", "");
    }

    // --- Veículos adicionais -------------------------------------------------

    public static IReadOnlyList<TransportadoraVeiculo> Veiculos(int transportadoraId)
    {
        using var conn = Db.Abrir();
        return conn.Query<TransportadoraVeiculo>(
            "SELECT * FROM TransportadoraVeiculos WHERE TransportadoraId=@transportadoraId ORDER BY Id",
            new { transportadoraId }).ToList();
    }

    public static void SalvarVeiculos(int transportadoraId, IEnumerable<TransportadoraVeiculo> veiculos)
    {
        using var conn = Db.Abrir();
        // The delete and all inserts share one transaction, so if any insert throws, Commit is
        // never reached and the old vehicles remain; an empty veiculos list clears them all.
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM TransportadoraVeiculos WHERE TransportadoraId=@transportadoraId", new { transportadoraId }, tx);
        foreach (var v in veiculos)
        {
            // Overwrites TransportadoraId on the caller's objects, so every inserted row belongs
            // to this carrier whatever value it held before.
            v.TransportadoraId = transportadoraId;
            conn.Execute(@"INSERT INTO TransportadoraVeiculos
                (TransportadoraId, Placa, Uf, Rntc, MarcaModelo, Renavam)
                VALUES (@TransportadoraId, @Placa, @Uf, @Rntc, @MarcaModelo, @Renavam)", v, tx);
        }
        tx.Commit();
    }
}

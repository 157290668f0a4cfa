/*
 * Searches, reads, saves and deletes service records in the Servicos table through Dapper, opening
 * a new connection from Db.Abrir in each method. Buscar returns one page of matches plus the total
 * count, Salvar inserts or updates depending on the Id, and Excluir writes an audit entry after
 * deleting.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class ServicoRepositorio
{
    public static PaginaServicos Buscar(string termo, string campo, int pagina, int tamanho)
    {
        // A null term becomes empty, so a blank or whitespace-only search adds no WHERE clause and
        // lists every service.
        termo = (termo ?? "").Trim();
        // Pages are 1-based and anything below 1 becomes 1; for example, pagina 3 with tamanho 20
        // gives offset 40, which returns rows 41 to 60.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;
        string filtro = "";
        object param;
        if (termo.Length > 0)
        {
            string like = "%" + termo + "%";
            // LOWER on both sides makes the match case-insensitive, and any campo other than the
            // three names searches all four columns.
            filtro = campo switch
            {
                "Codigo" => "WHERE LOWER(Codigo) LIKE LOWER(@like)",
                "Nome" => "WHERE LOWER(Nome) LIKE LOWER(@like)",
                "Grupo" => "WHERE LOWER(Grupo) LIKE LOWER(@like)",
                _ => "WHERE (LOWER(Codigo) LIKE LOWER(@like) OR LOWER(Nome) LIKE LOWER(@like) OR LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Grupo) LIKE LOWER(@like))",
            };
            param = new { like, tamanho, offset };
        }
        else param = new { tamanho, offset };

        using var cn = Db.Abrir();
        // Count and page share the same filter and parameters, but the count has no LIMIT, so
        // total is every matching row.
        int total = cn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Servicos {filtro}", param);
        var lista = cn.Query<Servico>($"SELECT * FROM Servicos {filtro} ORDER BY Nome LIMIT @tamanho OFFSET @offset", param).ToList();
        return new PaginaServicos(lista, total);
    }

    public static Servico? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Servico>("SELECT * FROM Servicos WHERE Id=@id", new { id });
    }

    public static int Salvar(Servico s)
    {
        using var cn = Db.Abrir();
        // Id 0 means a new record: RETURNING Id gives the generated key back; otherwise the row is
        // updated and its existing Id returned.
        if (s.Id == 0)
        {
            return cn.ExecuteScalar<int>(@"
                INSERT INTO Servicos
                    (Codigo, Ativo, Nome, Descricao, UnidadeSaida, Grupo, Atividade, Custo, PrecoVenda, PrecoRevenda,
                     CstIbsCbs, CctIbsCbs, TributacaoMunicipal, TributacaoFederal, Observacoes,
                     CodTribNacional, AliquotaIss, CodTribMunicipal)
                VALUES
                    (@Codigo, @Ativo, @Nome, @Descricao, @UnidadeSaida, @Grupo, @Atividade, @Custo, @PrecoVenda, @PrecoRevenda,
                     @CstIbsCbs, @CctIbsCbs, @TributacaoMunicipal, @TributacaoFederal, @Observacoes,
                     @CodTribNacional, @AliquotaIss, @CodTribMunicipal) RETURNING Id;", s);
        }
        cn.Execute(@"
            UPDATE Servicos SET
                Codigo=@Codigo, Ativo=@Ativo, Nome=@Nome, Descricao=@Descricao, UnidadeSaida=@UnidadeSaida, Grupo=@Grupo,
                Atividade=@Atividade, Custo=@Custo, PrecoVenda=@PrecoVenda, PrecoRevenda=@PrecoRevenda,
                CstIbsCbs=@CstIbsCbs, CctIbsCbs=@CctIbsCbs, TributacaoMunicipal=@TributacaoMunicipal,
                TributacaoFederal=@TributacaoFederal, Observacoes=@Observacoes,
                CodTribNacional=@CodTribNacional, AliquotaIss=@AliquotaIss, CodTribMunicipal=@CodTribMunicipal
            WHERE Id=@Id", s);
        return s.Id;
    }

    public static void Excluir(int id)
    {
        // Read before deleting so the audit text can name the service; if no row is found, Nome is
        // null and the quoted name is empty, but the delete and the audit still run.
        var antes = Obter(id);
        using var cn = Db.Abrir();
        cn.Execute("DELETE FROM Servicos WHERE Id=@id", new { id });
        AuditoriaRepositorio.Registrar("Serviços", "EXCLUIR", "Serviço", id, $"Excluiu o serviço \"{antes?.Nome}\"");
    }
}

/*
 * Stores and reads destined NF-e records in the MDeDocumentos table through Dapper, opening a new
 * connection from Db.Abrir in every method. Upsert merges repeated downloads of the same access
 * key field by field. Buscar serves paged, filtered listings along with the matching total, Obter
 * loads one record, and AtualizarManifesto changes only the manifest status. The class keeps no
 * state between calls.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Persistência da Consulta MD-e (NF-e destinadas +
/// eventos do destinatário). Upsert por chave de acesso.
/// </summary>
public static class MDeRepositorio
{
    /// <summary>
    /// Insere ou atualiza. No update, só sobrescreve os campos
    /// do Downloader quando o registro novo os traz preenchidos
    /// (o download pode chegar sem Xml/Situacao, caso de RES).
    /// StatusManifesto nunca é sobrescrito com vazio.
    /// </summary>
    public static void Upsert(MDeDocumento d)
    {
        // An incoming empty string, or a Valor of 0, counts as absent and keeps the stored value.
        // TipoDoc follows Xml, so it changes only when a non-empty Xml arrives with it.
        // StatusManifesto and CriadoEm are not in the update list, so a conflicting insert leaves
        // both as they were.
        const string sql = @"
            INSERT INTO MDeDocumentos
                (Chave, Nsu, Serie, Numero, Emissao, CnpjEmit, NomeEmit, Valor, Situacao, TipoDoc, StatusManifesto, Xml, CriadoEm)
            VALUES
                (@Chave, @Nsu, @Serie, @Numero, @Emissao, @CnpjEmit, @NomeEmit, @Valor, @Situacao, @TipoDoc, @StatusManifesto, @Xml, @CriadoEm)
            ON CONFLICT (Chave) DO UPDATE SET
                Nsu      = CASE WHEN EXCLUDED.Nsu <> '' THEN EXCLUDED.Nsu ELSE MDeDocumentos.Nsu END,
                Serie    = CASE WHEN EXCLUDED.Serie <> '' THEN EXCLUDED.Serie ELSE MDeDocumentos.Serie END,
                Numero   = CASE WHEN EXCLUDED.Numero <> '' THEN EXCLUDED.Numero ELSE MDeDocumentos.Numero END,
                Emissao  = CASE WHEN EXCLUDED.Emissao <> '' THEN EXCLUDED.Emissao ELSE MDeDocumentos.Emissao END,
                CnpjEmit = CASE WHEN EXCLUDED.CnpjEmit <> '' THEN EXCLUDED.CnpjEmit ELSE MDeDocumentos.CnpjEmit END,
                NomeEmit = CASE WHEN EXCLUDED.NomeEmit <> '' THEN EXCLUDED.NomeEmit ELSE MDeDocumentos.NomeEmit END,
                Valor    = CASE WHEN EXCLUDED.Valor <> 0 THEN EXCLUDED.Valor ELSE MDeDocumentos.Valor END,
                Situacao = CASE WHEN EXCLUDED.Situacao <> '' THEN EXCLUDED.Situacao ELSE MDeDocumentos.Situacao END,
                TipoDoc  = CASE WHEN EXCLUDED.Xml <> '' THEN EXCLUDED.TipoDoc ELSE MDeDocumentos.TipoDoc END,
                Xml      = CASE WHEN EXCLUDED.Xml <> '' THEN EXCLUDED.Xml ELSE MDeDocumentos.Xml END";
        using var conn = Db.Abrir();
        conn.Execute(sql, d);
    }

    public static MDeDocumento? Obter(string chave)
    {
        using var conn = Db.Abrir();
        // Returns null when no row has this key.
        return conn.QueryFirstOrDefault<MDeDocumento>(
            "SELECT * FROM MDeDocumentos WHERE Chave=@chave", new { chave });
    }

    public static PaginaMDe Buscar(string? termo, int pagina, int tamanho)
    {
        termo = (termo ?? "").Trim();
        // Page numbers below 1 become 1, and the offset skips the earlier pages: pagina 3 with
        // tamanho 20 gives offset 40.
        pagina = Math.Max(1, pagina);
        int offset = (pagina - 1) * tamanho;

        string where = "";
        object argumentos;
        if (termo.Length > 0)
        {
            // The term matches anywhere inside the name, CNPJ, key or number, and only the name
            // comparison is made case-insensitive with LOWER.
            string like = "%" + termo + "%";
            where = "WHERE (LOWER(NomeEmit) LIKE LOWER(@like) OR CnpjEmit LIKE @like OR Chave LIKE @like OR Numero LIKE @like)";
            argumentos = new { like, tamanho, offset };
        }
        else
        {
            argumentos = new { tamanho, offset };
        }

        // The substr positions read Emissao as dd/mm/yyyy text and rebuild it as yyyymmdd, so the
        // text sort runs by date, newest first, with Numero breaking ties.
        string orderBy = "(substr(Emissao,7,4) || substr(Emissao,4,2) || substr(Emissao,1,2)) DESC, Numero DESC";

        using var conn = Db.Abrir();
        // The count and the page query share the same where clause and arguments, so total covers
        // every filtered row, not just this page.
        int total = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM MDeDocumentos {where}", argumentos);
        var itens = conn.Query<MDeDocumento>(
            $"SELECT * FROM MDeDocumentos {where} ORDER BY {orderBy} LIMIT @tamanho OFFSET @offset",
            argumentos).ToList();
        return new PaginaMDe(itens, total);
    }

    public static void AtualizarManifesto(string chave, string status)
    {
        using var conn = Db.Abrir();
        // Touches only StatusManifesto; a key with no row updates nothing.
        conn.Execute("UPDATE MDeDocumentos SET StatusManifesto=@status WHERE Chave=@chave", new { chave, status });
    }
}

using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class NotaFiscalRepositorio
{
    /// <summary>Insere (Id==0) ou atualiza uma nota registrada.</summary>
    public static int Salvar(NotaFiscal n)
    {
        using var con = Db.Abrir();
        if (n.Id == 0)
        {
            // RETURNING gives the new Id, but n.Id itself stays 0, so callers must use the return
            // value.
            return con.ExecuteScalar<int>(@"
                INSERT INTO NotasFiscais
                    (VendaId, Modelo, Serie, Numero, Chave, Protocolo, Status, CStat, Motivo,
                     Ambiente, DataEmissao, ValorTotal, XmlAssinado, XmlAutorizado)
                VALUES
                    (@VendaId, @Modelo, @Serie, @Numero, @Chave, @Protocolo, @Status, @CStat, @Motivo,
                     @Ambiente, @DataEmissao, @ValorTotal, @XmlAssinado, @XmlAutorizado) RETURNING Id;", n);
        }
        // Any non-zero Id goes to UPDATE. If no row has that Id, nothing changes and n.Id is still
        // returned.
        con.Execute(@"
            UPDATE NotasFiscais SET
                VendaId=@VendaId, Modelo=@Modelo, Serie=@Serie, Numero=@Numero, Chave=@Chave,
                Protocolo=@Protocolo, Status=@Status, CStat=@CStat, Motivo=@Motivo, Ambiente=@Ambiente,
                DataEmissao=@DataEmissao, ValorTotal=@ValorTotal, XmlAssinado=@XmlAssinado, XmlAutorizado=@XmlAutorizado
            WHERE Id=@Id", n);
        return n.Id;
    }

    /// <summary>Retorna a nota autorizada mais recente da venda (ou null).</summary>
    public static NotaFiscal? AutorizadaDaVenda(int vendaId)
    {
        using var con = Db.Abrir();
        // ORDER BY Id DESC with LIMIT 1 picks the newest authorized note when a sale has several.
        return con.QueryFirstOrDefault<NotaFiscal>(
            "SELECT * FROM NotasFiscais WHERE VendaId=@vendaId AND Status=@st ORDER BY Id DESC LIMIT 1",
            new { vendaId, st = "AUTORIZADA" });
    }

    /// <summary>Nota pelo Id, independente de status.</summary>
    public static NotaFiscal? Obter(int id)
    {
        using var con = Db.Abrir();
        return con.QueryFirstOrDefault<NotaFiscal>("SELECT * FROM NotasFiscais WHERE Id=@id", new { id });
    }

    /// <summary>Todas as notas registradas de uma venda (mais recente primeiro).</summary>
    public static IReadOnlyList<NotaFiscal> DaVenda(int vendaId)
    {
        using var con = Db.Abrir();
        return con.Query<NotaFiscal>(
            "SELECT * FROM NotasFiscais WHERE VendaId=@vendaId ORDER BY Id DESC", new { vendaId }).ToList();
    }

    /// <summary>Lookup em lote: para cada venda informada, a nota AUTORIZADA mais recente (modelo + número).</summary>
    public static Dictionary<int, (string Modelo, int Numero)> AutorizadasPorVenda(IEnumerable<int> vendaIds)
    {
        // Distinct keeps repeated sale ids from repeating inside the IN list.
        var ids = vendaIds.Distinct().ToList();
        var result = new Dictionary<int, (string, int)>();
        // An empty list returns before opening a connection; it would otherwise produce "IN ()",
        // which is not valid SQL.
        if (ids.Count == 0) return result;
        using var conn = Db.Abrir();
        var inClause = string.Join(",", ids);
        var rows = conn.Query<NotaFiscal>(
            "SELECT VendaId, Modelo, Numero FROM NotasFiscais WHERE Status=@st AND VendaId IN (" + inClause + ") ORDER BY Id",
            new { st = "AUTORIZADA" });
        // Rows come back in ascending Id order, so a later (newer) authorized note overwrites an
        // earlier one for the same sale. The dictionary ends up holding the most recent one per
        // sale. Sales with no authorized note are absent from it.
        foreach (var r in rows) result[r.VendaId] = (r.Modelo, r.Numero);
        return result;
    }

    /// <summary>Lista notas de um modelo, das mais recentes; filtra opcionalmente por número ou chave (contém).</summary>
    public static IReadOnlyList<NotaFiscal> Listar(string modelo, string? termo = null, int limite = 200)
    {
        using var con = Db.Abrir();
        var where = "WHERE Modelo=@modelo";
        object param = new { modelo, limite };
        var t = (termo ?? "").Trim();
        if (t.Length > 0)
        {
            where += " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(Chave) LIKE LOWER(@like))";
            // The anonymous parameter object is replaced as a whole, so modelo and limite must be
            // repeated in it.
            param = new { modelo, limite, like = "%" + t + "%" };
        }
        return con.Query<NotaFiscal>(
            $"SELECT * FROM NotasFiscais {where} ORDER BY Id DESC LIMIT @limite", param).ToList();
    }

    /// <summary>Atualiza status e motivo (ex.: após CANCELAMENTO).</summary>
    public static void AtualizarStatus(int id, string status, string? motivo)
    {
        using var con = Db.Abrir();
        con.Execute("UPDATE NotasFiscais SET Status=@status, Motivo=@motivo WHERE Id=@id",
            new { id, status, motivo });
    }

    /// <summary>Linha do painel NFC-e: uma nota modelo 65 + dados da venda (cliente).</summary>
    public sealed record NfceItem(int Id, int VendaId, int Numero, int Serie, string DataEmissao, string ClienteNome,
        decimal ValorTotal, string Status, int CStat, string? Protocolo, string? Chave, int Ambiente);

    /// <summary>Lista NFC-e (modelo 65) para a matriz, com o cliente da venda. Filtros opcionais: busca livre
    /// (número, chave ou cliente) e status. Mais recentes primeiro.</summary>
    public static IReadOnlyList<NfceItem> ListarNfce(string? termo = null, string? status = null, int limite = 300)
    {
        using var con = Db.Abrir();
        // The term is lowercased here, so @like already matches the LOWER() columns. An empty @t
        // disables the whole search clause.
        var t = (termo ?? "").Trim().ToLowerInvariant();
        var st = (status ?? "").Trim();
        return con.Query<NfceItem>(@"
            SELECT nf.Id, nf.VendaId, nf.Numero, nf.Serie, nf.DataEmissao,
                   COALESCE(v.ClienteNome,'') AS ClienteNome, nf.ValorTotal, nf.Status,
                   nf.CStat, nf.Protocolo, nf.Chave, nf.Ambiente
            FROM NotasFiscais nf
            LEFT JOIN Vendas v ON v.Id = nf.VendaId
            WHERE nf.Modelo = '65'
              AND (@t = '' OR LOWER(CAST(nf.Numero AS TEXT)) LIKE @like
                           OR LOWER(nf.Chave) LIKE @like
                           OR LOWER(COALESCE(v.ClienteNome,'')) LIKE @like)
              AND (@st = '' OR nf.Status = @st)
            ORDER BY nf.Id DESC LIMIT @limite",
            new { t, like = "%" + t + "%", st, limite }).ToList();
    }

    /// <summary>Item unificado da tela Cupons: ou NFC-e autorizada (modelo 65) ou "Documento não fiscal"
    /// (venda MEI sem NFC-e). A coluna <see cref="Tipo"/> diferencia e a tela reusa ícone + cor.</summary>
    public sealed record CupomItem(string Tipo, int VendaId, int NotaId, string Serie, int Numero,
        string Emissao, string Cliente, string CpfCnpj, decimal Total, string Vendedor,
        string Usuario, string Situacao, string? Chave, int Estacao)
    {
        public bool EhNfce => Tipo == "NFCe";
        /// <summary>Rótulo da coluna CAIXA: número do PDV/estação; "—" quando não for venda de PDV.</summary>
        public string CaixaRotulo => Estacao > 0 ? $"Caixa {Estacao}" : "—";
    }

    /// <summary>Lista cupons fiscais emitidos (modelo 65, autorizados/registrados em NotasFiscais) e
    /// "Documentos não fiscais" (vendas MEI sem NFC-e) na mesma grade, ordenados por emissão desc.
    /// Filtros aplicados em memória.</summary>
    public static IReadOnlyList<CupomItem> ListarCupons(
        string? tipo = null, string? termo = null, string? campo = null,
        DateTime? de = null, DateTime? ate = null, int limite = 1000, int estacao = 0)
    {
        // An empty tipo loads both parts. Any value other than "NFCe" or "DNF" yields an empty
        // list.
        tipo = (tipo ?? "").Trim();
        var todos = new List<CupomItem>();
        // The connection is closed before filtering; everything after this block works in memory.
        using (var con = Db.Abrir())
        {
            // Parte A: NFC-e autorizadas (modelo 65 em NotasFiscais).
            if (tipo is "" or "NFCe")
                todos.AddRange(con.Query<CupomItem>(@"
                    SELECT 'NFCe' AS Tipo, nf.VendaId AS VendaId, nf.Id AS NotaId,
                           CAST(nf.Serie AS TEXT) AS Serie, nf.Numero AS Numero, nf.DataEmissao AS Emissao,
                           COALESCE(v.ClienteNome,'') AS Cliente, COALESCE(c.CpfCnpj,'') AS CpfCnpj,
                           nf.ValorTotal AS Total, COALESCE(v.VendedorNome,'') AS Vendedor,
                           COALESCE(v.Usuario,'') AS Usuario, nf.Status AS Situacao, nf.Chave AS Chave,
                           COALESCE(v.Estacao,0) AS Estacao
                    FROM NotasFiscais nf
                    LEFT JOIN Vendas v ON v.Id = nf.VendaId
                    LEFT JOIN Clientes c ON c.Id = v.ClienteId
                    WHERE nf.Modelo = '65'"));

            // Parte B: Documentos não fiscais (venda MEI sem NFC-e — Tipo=FATURAMENTO + NatOp='VENDA SEM NOTA (MEI)').
            if (tipo is "" or "DNF")
                todos.AddRange(con.Query<CupomItem>(@"
                    SELECT 'DNF' AS Tipo, v.Id AS VendaId, 0 AS NotaId,
                           '' AS Serie, v.Numero AS Numero, v.Data AS Emissao,
                           COALESCE(v.ClienteNome,'') AS Cliente, COALESCE(c.CpfCnpj,'') AS CpfCnpj,
                           v.ValorTotal AS Total, COALESCE(v.VendedorNome,'') AS Vendedor,
                           COALESCE(v.Usuario,'') AS Usuario, v.Status AS Situacao, '' AS Chave,
                           COALESCE(v.Estacao,0) AS Estacao
                    FROM Vendas v
                    LEFT JOIN Clientes c ON c.Id = v.ClienteId
                    WHERE v.Tipo = 'FATURAMENTO' AND v.NaturezaOperacao = 'VENDA SEM NOTA (MEI)'"));
        }

        var t = (termo ?? "").Trim().ToLowerInvariant();
        var cp = campo ?? "Todos";
        if (t.Length > 0)
        {
            // A null or unrecognised campo falls back to searching every field, including CPF/CNPJ
            // and Chave.
            todos = todos.Where(x => cp switch
            {
                "Numero" => x.Numero.ToString().Contains(t),
                "Cliente" => x.Cliente.ToLowerInvariant().Contains(t),
                _ => x.Numero.ToString().Contains(t)
                     || x.Cliente.ToLowerInvariant().Contains(t)
                     || x.CpfCnpj.ToLowerInvariant().Contains(t)
                     || (x.Chave ?? "").ToLowerInvariant().Contains(t)
            }).ToList();
        }
        // Entries whose Emissao does not parse are dropped by either date filter. Without a date
        // filter they are kept.
        if (de.HasValue)
            todos = todos.Where(x => DataDe(x.Emissao) is { } v && v.Date >= de.Value.Date).ToList();
        if (ate.HasValue)
            todos = todos.Where(x => DataDe(x.Emissao) is { } v && v.Date <= ate.Value.Date).ToList();
        if (estacao > 0)
            todos = todos.Where(x => x.Estacao == estacao).ToList();

        // The limit applies after both sources are merged and filtered, so every matching row is
        // loaded first. Unparsable dates sort last (MinValue), and ties order by Numero
        // descending.
        return todos
            .OrderByDescending(x => DataDe(x.Emissao) ?? DateTime.MinValue)
            .ThenByDescending(x => x.Numero)
            .Take(limite).ToList();
    }
    /// <summary>Notas NFC-e (modelo 65) com a estação da venda; filtros opcionais por termo, estação e intervalo de datas ISO.</summary>
    public static IReadOnlyList<NotaFiscal> ListarNfceDoPdv(string? termo, int estacao = 0,
        string? deIso = null, string? ateIso = null, int limite = 500)
    {
        using var con = Db.Abrir();
        var p = new DynamicParameters();
        p.Add("limite", limite);
        var sql = "WHERE nf.Modelo='65'";
        var t = (termo ?? "").Trim();
        // Only the client name is compared case-insensitively here; Numero and Chave use LIKE as
        // written.
        if (t.Length > 0) { sql += " AND (CAST(nf.Numero AS TEXT) LIKE @like OR nf.Chave LIKE @like OR LOWER(COALESCE(v.ClienteNome,'')) LIKE LOWER(@like))"; p.Add("like", "%" + t + "%"); }
        // A note without a matching sale counts as station 0, so it is excluded whenever a station
        // is chosen.
        if (estacao > 0) { sql += " AND COALESCE(v.Estacao,0)=@est"; p.Add("est", estacao); }
        // DataEmissao is stored day first, so substr rearranges "dd/MM/yyyy…" into "yyyy-MM-dd" so
        // that a text comparison follows date order. deIso and ateIso must use that same
        // yyyy-MM-dd form. Only the first 10 characters are rebuilt, so a note on the ateIso day
        // itself still matches.
        if (!string.IsNullOrWhiteSpace(deIso)) { sql += " AND (substr(nf.DataEmissao,7,4)||'-'||substr(nf.DataEmissao,4,2)||'-'||substr(nf.DataEmissao,1,2)) >= @de"; p.Add("de", deIso); }
        if (!string.IsNullOrWhiteSpace(ateIso)) { sql += " AND (substr(nf.DataEmissao,7,4)||'-'||substr(nf.DataEmissao,4,2)||'-'||substr(nf.DataEmissao,1,2)) <= @ate"; p.Add("ate", ateIso); }
        return con.Query<NotaFiscal>(
            "SELECT nf.*, COALESCE(v.Estacao,0) AS Estacao FROM NotasFiscais nf LEFT JOIN Vendas v ON v.Id = nf.VendaId " + sql +
            " ORDER BY nf.Id DESC LIMIT @limite", p).ToList();
    }
    /// <summary>Estações (nºs de caixa/PDV) que aparecem em vendas. Para popular o filtro CAIXA.</summary>
    public static IReadOnlyList<int> CaixasComVenda()
    {
        using var con = Db.Abrir();
        // Station 0 is excluded, matching CaixaRotulo, which shows "—" for it.
        return con.Query<int>("SELECT DISTINCT Estacao FROM Vendas WHERE COALESCE(OrigemTipo,'')='PDV' AND Estacao > 0 ORDER BY Estacao").ToList();
    }
    /// <summary>
    /// Reads only the first 10 characters as dd/MM/yyyy, so a trailing time is ignored. Shorter or
    /// differently formatted text gives null.
    /// </summary>
    private static DateTime? DataDe(string? emissao)
    {
        var s = (emissao ?? "").Trim();
        return s.Length >= 10 && DateTime.TryParseExact(s[..10], "dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    }
}

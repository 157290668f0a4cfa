using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class VendaRepositorio
{
    /// <summary>
    /// Paged search of one Tipo. It returns the page's rows plus the total number of matches.
    /// </summary>
    public static PaginaVendas Buscar(string tipo, string? termo, string campo, int pagina, int tamanho,
        string? restringirUsuario = null, bool incluirPdv = false, string? situacao = null)
    {
        termo = (termo ?? "").Trim();
        pagina = Math.Max(1, pagina);
        // pagina is clamped to at least 1, so for example page 3 with size 20 gives offset 40.
        // tamanho is not clamped. A size of 0 returns no rows, but the total is still counted.
        int offset = (pagina - 1) * tamanho;
        var restrito = (restringirUsuario ?? "").Trim();
        var sit = (situacao ?? "").Trim();

        string where = "WHERE Tipo=@tipo";
        // COALESCE makes a sale with a null Usuario match an empty string, not drop out of the
        // comparison.
        if (restrito.Length > 0) where += " AND COALESCE(Usuario,'') = @ru";

        // Filtro de situação (lista).
        if (sit.Length > 0)
        {
            // For FATURAMENTO the status filter looks at invoices (NF-e). NAOEMITIDA means no
            // authorized or cancelled invoice exists, and an unknown value adds no filter. For
            // ORDEM_SERVICO, a null or empty OsStatus counts as 'Em Aberto'.
            if (tipo == "FATURAMENTO")
            {
                where += sit switch
                {
                    "EMITIDA" => " AND EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId=Vendas.Id AND nf.Status=@autNfe)",
                    "CANCELADA" => " AND EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId=Vendas.Id AND nf.Status=@cancNfe)",
                    "NAOEMITIDA" => " AND NOT EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId=Vendas.Id AND nf.Status IN (@autNfe,@cancNfe))",
                    _ => ""
                };
            }
            else if (tipo == "ORDEM_SERVICO")
                where += " AND COALESCE(NULLIF(OsStatus,''),'Em Aberto') = @sit";
            else
                where += " AND Status = @sit";
        }
        // No faturamento, oculta as saídas do PDV, ao consumidor, sem nota (MEI) e com NFC-e,
        // salvo as que tenham NF-e autorizada.
        if (tipo == "FATURAMENTO" && !incluirPdv)
            where += @" AND (
                          ( COALESCE(OrigemTipo,'') <> 'PDV'
                            AND NaturezaOperacao NOT IN ('VENDA AO CONSUMIDOR', 'VENDA SEM NOTA (MEI)')
                            AND NOT EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId = Vendas.Id AND nf.Modelo = '65') )
                          OR EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId = Vendas.Id AND nf.Modelo = '55' AND nf.Status = @autNfe)
                        )";

        // These values are passed on every call, so the invoice placeholders resolve whichever
        // filters were added.
        var autNfe = "AUTORIZADA";
        var cancNfe = "CANCELADA";

        object param;
        if (termo.Length > 0)
        {
            // An unknown campo searches number, customer and salesperson together.
            string campoSql = campo switch
            {
                "Numero" => " AND LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like)",
                "Cliente" => " AND LOWER(ClienteNome) LIKE LOWER(@like)",
                _ => " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(ClienteNome) LIKE LOWER(@like) OR LOWER(VendedorNome) LIKE LOWER(@like))"
            };
            where += campoSql;
            // The term is wrapped in % on both sides, so any '%' or '_' the user types also acts
            // as a LIKE wildcard.
            param = new { tipo, like = $"%{termo}%", tamanho, offset, ru = restrito, autNfe, cancNfe, sit };
        }
        else
        {
            param = new { tipo, tamanho, offset, ru = restrito, autNfe, cancNfe, sit };
        }

        using var cn = Db.Abrir();
        // The count and the page use the same WHERE clause and parameters. The total reflects the
        // whole filter, not only the rows on this page.
        int total = cn.ExecuteScalar<int>($"SELECT COUNT(*) FROM Vendas {where}", param);
        var itens = cn.Query<Venda>(
            $"SELECT * FROM Vendas {where} ORDER BY Numero DESC LIMIT @tamanho OFFSET @offset", param).ToList();
        return new PaginaVendas(itens, total);
    }

    public static Venda? Obter(int id)
    {
        using var cn = Db.Abrir();
        // Returns null when no sale has this Id.
        return cn.QueryFirstOrDefault<Venda>("SELECT * FROM Vendas WHERE Id=@id", new { id });
    }

    /// Busca faturamentos elegíveis para devolução: efetivados e não cancelados.
    public static IReadOnlyList<Venda> BuscarParaDevolucao(string? termo, int limite = 100)
    {
        using var cn = Db.Abrir();
        string where = "WHERE Tipo=@tipo AND Status <> @canc AND Efetivado=1";
        termo = (termo ?? "").Trim();
        object param = new { tipo = "FATURAMENTO", canc = "CANCELADO", limite };
        if (termo.Length > 0)
        {
            where += " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(ClienteNome) LIKE LOWER(@like))";
            param = new { tipo = "FATURAMENTO", canc = "CANCELADO", limite, like = $"%{termo}%" };
        }
        // Only effected FATURAMENTO sales that are not CANCELADO can be returned, newest first.
        return cn.Query<Venda>($"SELECT * FROM Vendas {where} ORDER BY Numero DESC LIMIT @limite", param).ToList();
    }

    /// Vendas marcadas como entrega/delivery, filtráveis por status e entregador.
    public static IReadOnlyList<Venda> Entregas(string? status = null, int entregadorId = 0)
    {
        using var cn = Db.Abrir();
        // Cancelled sales are always left out, and the optional filters are added with AND.
        var where = new List<string> { "Entrega = 1", "Status <> 'CANCELADO'" };
        var p = new DynamicParameters();
        if (!string.IsNullOrWhiteSpace(status)) { where.Add("StatusEntrega = @status"); p.Add("status", status); }
        if (entregadorId > 0) { where.Add("EntregadorId = @eid"); p.Add("eid", entregadorId); }
        var w = "WHERE " + string.Join(" AND ", where);
        // false sorts before true in this ordering, so deliveries not yet ENTREGUE come first,
        // newest first within each group.
        return cn.Query<Venda>($"SELECT * FROM Vendas {w} ORDER BY (StatusEntrega='ENTREGUE'), Id DESC", p).ToList();
    }

    /// Atualiza status de entrega, entregador e data de entrega.
    public static void AtualizarEntrega(int vendaId, string statusEntrega, int entregadorId, string entregadorNome, string? entregueEm)
    {
        using var cn = Db.Abrir();
        cn.Execute("UPDATE Vendas SET StatusEntrega=@statusEntrega, EntregadorId=@entregadorId,\r\n                        EntregadorNome=@entregadorNome, EntregueEm=@entregueEm WHERE Id=@vendaId",
            new { vendaId, statusEntrega, entregadorId, entregadorNome, entregueEm });
    }

    /// Desvincula uma venda efetivada do caixa em que seu recebimento acabou entrando.
    /// Verifica a origem real (Vendas.Tipo), pois o caller pode não conhecê-la.
    public static void DesvincularCaixaDaVenda(int vendaId)
    {
        using var cn = Db.Abrir();
        var tipo = cn.ExecuteScalar<string?>("SELECT Tipo FROM Vendas WHERE Id=@id", new { id = vendaId });
        // If the sale does not exist, or its Tipo is null or empty, nothing is changed.
        if (string.IsNullOrEmpty(tipo)) return;
        // Only movements with no session, or in a session that is still ABERTO, are detached to
        // SessaoId=0. Movements in closed sessions are left as they are. Titles are matched by
        // OrigemTipo plus OrigemId, which is why the real Tipo is read first.
        cn.Execute(@"UPDATE MovimentosCaixa     SET SessaoId=0 WHERE TituloId IN (SELECT Id FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id) AND (SessaoId=0 OR SessaoId IN (SELECT Id FROM CaixaSessoes WHERE Status=@ab))", new { t = tipo, id = vendaId, ab = "ABERTO" });
        cn.Execute(@"UPDATE MovimentosBancarios SET SessaoId=0 WHERE TituloId IN (SELECT Id FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id) AND (SessaoId=0 OR SessaoId IN (SELECT Id FROM CaixaSessoes WHERE Status=@ab))", new { t = tipo, id = vendaId, ab = "ABERTO" });
    }

    /// Condição em SQL que identifica um faturamento retroativo: emitido em uma data anterior à do
    /// lançamento.
    private const string CondRetroativa = @"Tipo='FATURAMENTO' AND Status<>'CANCELADO'
        AND Data ~ '^[0-9]{2}/[0-9]{2}/[0-9]{4}' AND CriadoEm ~ '^[0-9]{4}-[0-9]{2}-[0-9]{2}'
        AND to_date(substring(Data,1,10),'DD/MM/YYYY') < to_date(substring(CriadoEm,1,10),'YYYY-MM-DD')";

    /// Expressão da data de emissão em ISO (YYYY-MM-DD) para filtro de período.
    private const string DataIso = "(substr(Data,7,4)||'-'||substr(Data,4,2)||'-'||substr(Data,1,2))";

    /// Indica se há algum faturamento retroativo.
    public static bool TemRetroativas()
    {
        using var cn = Db.Abrir();
        // LIMIT 1 inside the subquery stops at the first retroactive sale, so the count is only
        // ever 0 or 1. The regex checks keep to_date away from values that are not in the expected
        // date format.
        return cn.ExecuteScalar<int>($"SELECT COUNT(1) FROM (SELECT 1 FROM Vendas WHERE {CondRetroativa} LIMIT 1) x") > 0;
    }

    /// IDs dos faturamentos retroativos.
    public static HashSet<int> IdsRetroativas()
    {
        using var cn = Db.Abrir();
        // Uses the same condition as TemRetroativas, so both always agree on which sales count as
        // retroactive.
        return cn.Query<int>($"SELECT Id FROM Vendas WHERE {CondRetroativa}").ToHashSet();
    }

    /// Valor de cada venda (de `vendaIds`) que está FORA do caixa: a soma dos movimentos de
    /// entrada (caixa e bancários, exceto estornos) com SessaoId=0 cujo título pertence à venda
    /// (Vendas.Tipo = Titulos.OrigemTipo e Vendas.Id = Titulos.OrigemId). Vendas sem nenhum
    /// movimento fora do caixa não aparecem no retorno.
    public static Dictionary<int, decimal> ValorForaDoCaixa(IReadOnlyCollection<int> vendaIds)
    {
        // An empty collection returns an empty map without querying, so the ANY(@ids) array is
        // never empty.
        if (vendaIds.Count == 0) return new Dictionary<int, decimal>();
        using var cn = Db.Abrir();

        // SUM(Valor), não MAX(Valor): um mesmo título pode ter mais de um movimento ativo
        // (um do caixa, outro do banco) e a mesma venda pode ter mais de um título.
        var ids = vendaIds.ToArray();
        // Entries with SessaoId=0 are summed per sale. Bank entries from ESTORNO are left out, and
        // TituloId=0 rows never join. For example, one title with 50 in the cash drawer and 30 in
        // the bank gives 80. ANY(@ids) takes the whole id array as a single parameter.
        return cn.Query<(int Id, decimal Valor)>(@"
            SELECT v.Id, SUM(m.Valor) FROM (
                SELECT TituloId, Valor FROM MovimentosCaixa     WHERE SessaoId=0 AND TituloId>0 AND Tipo='ENTRADA'
                UNION ALL
                SELECT TituloId, Valor FROM MovimentosBancarios WHERE SessaoId=0 AND TituloId>0 AND Tipo='ENTRADA' AND Origem<>'ESTORNO'
            ) m
            JOIN Titulos t ON t.Id = m.TituloId
            JOIN Vendas v ON v.Tipo = t.OrigemTipo AND v.Id = t.OrigemId
            WHERE v.Id = ANY(@ids)
            GROUP BY v.Id", new { ids })
            .ToDictionary(x => x.Id, x => x.Valor);
    }

    public static IReadOnlyList<Venda> DoCliente(int clienteId, int limite = 500)
    {
        using var cn = Db.Abrir();
        return cn.Query<Venda>(@"SELECT * FROM Vendas WHERE ClienteId=@id ORDER BY Id DESC LIMIT @limite", new { id = clienteId, limite }).ToList();
    }

    /// Último orçamento de origem LOJA que ainda esteja ABERTO. Retorna (Id, Numero) ou
    /// (0, 0) se não houver.
    public static (int Id, int Numero) UltimoOrcamentoLoja()
    {
        using var cn = Db.Abrir();
        var v = cn.QueryFirstOrDefault<Venda>(
            @"SELECT * FROM Vendas WHERE OrigemTipo='LOJA' AND Tipo=@o AND Status=@a ORDER BY Id DESC LIMIT 1",
            new { o = "ORCAMENTO", a = "ABERTO" });
        // (0, 0) means there is no open store quote, since a real sale always has Id > 0.
        return v is null ? (0, 0) : (v.Id, v.Numero);
    }

    /// Busca vendas abertas de tipos anteriores (ORCAMENTO, PRE_VENDA, PEDIDO) para importar em um tipo atual.
    public static IReadOnlyList<Venda> BuscarImportaveis(string? termo)
    {
        termo = (termo ?? "").Trim();
        var tiposImportaveis = new[] { "ORCAMENTO", "PRE_VENDA", "PEDIDO" };
        using var cn = Db.Abrir();
        string where = "WHERE Tipo = ANY(@tipos) AND Status=@aberto";
        object param = new { tipos = tiposImportaveis, aberto = "ABERTO" };
        if (termo.Length > 0)
        {
            where += " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(ClienteNome) LIKE LOWER(@like) OR LOWER(VendedorNome) LIKE LOWER(@like))";
            param = new { tipos = tiposImportaveis, aberto = "ABERTO", like = $"%{termo}%" };
        }
        // Results are grouped by Tipo in alphabetical order, newest number first within each Tipo,
        // and capped at 200 rows.
        return cn.Query<Venda>($"SELECT * FROM Vendas {where} ORDER BY Tipo, Numero DESC LIMIT 200", param).ToList();
    }

    /// Lista os faturamentos sem nota (natureza VENDA SEM NOTA (MEI)) e os do PDV com NFC-e.
    /// Filtros opcionais de período (data ISO YYYY-MM-DD) e estação (PDV).
    public static IReadOnlyList<Venda> ListarDnf(string? termo, int estacao = 0, string? deIso = null, string? ateIso = null, int limite = 500)
    {
        using var cn = Db.Abrir();
        var p = new DynamicParameters();
        p.Add("t", "FATURAMENTO");
        p.Add("nat", "VENDA SEM NOTA (MEI)");
        p.Add("pdv", "PDV");
        p.Add("limite", limite);
        string where = "WHERE Tipo=@t AND (NaturezaOperacao=@nat OR (OrigemTipo=@pdv AND EXISTS (SELECT 1 FROM NotasFiscais nf WHERE nf.VendaId = Vendas.Id AND nf.Modelo='65')))";
        termo = (termo ?? "").Trim();
        if (termo.Length > 0)
        {
            where += " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(ClienteNome) LIKE LOWER(@like))";
            p.Add("like", $"%{termo}%");
        }
        if (estacao > 0) { where += " AND Estacao=@est"; p.Add("est", estacao); }
        // DataIso turns dd/mm/yyyy text into yyyy-mm-dd, where string order matches date order.
        // deIso and ateIso must use that same format for >= and <= to work. Both bounds are
        // inclusive.
        if (!string.IsNullOrWhiteSpace(deIso)) { where += " AND " + DataIso + " >= @de"; p.Add("de", deIso); }
        if (!string.IsNullOrWhiteSpace(ateIso)) { where += " AND " + DataIso + " <= @ate"; p.Add("ate", ateIso); }
        return cn.Query<Venda>(
            $"SELECT * FROM Vendas {where} ORDER BY Id DESC LIMIT @limite", p).ToList();
    }

    /// Marca uma venda como convertida em NFC-e, atualizando NaturezaOperacao para
    /// 'VENDA AO CONSUMIDOR' (sem mexer no estoque).
    public static void MarcarConvertidaEmNfce(int vendaId)
    {
        using var cn = Db.Abrir();
        cn.Execute("UPDATE Vendas SET NaturezaOperacao='VENDA AO CONSUMIDOR' WHERE Id=@vendaId", new { vendaId });
    }

    /// Mesmo que MarcarConvertidaEmNfce — marca a natureza da operação como VENDA AO CONSUMIDOR.
    public static void MarcarConvertidaEmNfe(int vendaId)
    {
        using var cn = Db.Abrir();
        cn.Execute("UPDATE Vendas SET NaturezaOperacao='VENDA AO CONSUMIDOR' WHERE Id=@vendaId", new { vendaId });
    }

    /// Vendas do PDV (Tipo='FATURAMENTO' com OrigemTipo='PDV') dentro do periodo
    /// [de, ate] inclusivo (só a data, sem horario). Exclui as canceladas.
    public static IReadOnlyList<Venda> VendasPdvPeriodo(DateTime de, DateTime ate)
    {
        using var cn = Db.Abrir();
        var candidatas = cn.Query<Venda>(
            @"SELECT * FROM Vendas WHERE Tipo=@t AND OrigemTipo=@o AND Status <> @c ORDER BY Id",
            new { t = "FATURAMENTO", o = "PDV", c = "CANCELADO" });
        var ptBR = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        var lista = new List<Venda>();
        foreach (var v in candidatas)
        {
            // tira parte de horario se existir
            var ds = (v.Data ?? "").Trim();
            // Data is text with an optional time part. Only the first 10 characters (dd/MM/yyyy)
            // are kept, and dates that do not parse are silently left out.
            if (ds.Length > 10) ds = ds[..10];
            // The filtering happens in memory because Data is text. Both bounds compare the date
            // only, so the time on de or ate is ignored.
            if (DateTime.TryParseExact(ds, "dd/MM/yyyy", ptBR, System.Globalization.DateTimeStyles.None, out var d) &&
                d.Date >= de.Date && d.Date <= ate.Date)
            {
                lista.Add(v);
            }
        }
        return lista;
    }

    public static IReadOnlyList<VendaItem> Itens(int vendaId)
    {
        using var cn = Db.Abrir();
        return cn.Query<VendaItem>(
            "SELECT * FROM VendaItens WHERE VendaId=@vendaId ORDER BY Ordem, Id", new { vendaId }).ToList();
    }

    /// Formas de pagamento no período: valor e quantidade por meio, em faturamentos não cancelados.
    public static IReadOnlyList<(string Meio, decimal Valor, int Qtd)> VendasPorFormaPagamento(string deIso, string ateIso)
    {
        using var cn = Db.Abrir();
        var linhas = cn.Query<FormaRow>(@"
            SELECT p.Meio AS Meio, SUM(p.Valor) AS Valor, COUNT(*) AS Qtd
              FROM VendaPagamentos p JOIN Vendas v ON v.Id = p.VendaId
             WHERE v.Tipo = @tipo AND COALESCE(v.Status,'') <> @canc AND "
            + DataIso + @" BETWEEN @de AND @ate
             GROUP BY p.Meio
             ORDER BY Valor DESC",
            new { tipo = "FATURAMENTO", canc = "CANCELADO", de = deIso, ate = ateIso });
        return linhas.Select(r => (r.Meio, r.Valor, r.Qtd)).ToList();
    }

    /// Linhas brutas de venda x pagamento no periodo p/ o relatório de pagamentos,
    /// ordenado por Meio.
    public static IReadOnlyList<(string Meio, int Numero, string Data, decimal Valor, string ClienteNome)> PagamentosDetalhados(string deIso, string ateIso)
    {
        using var cn = Db.Abrir();
        var linhas = cn.Query<PagDetRow>(@"
            SELECT p.Meio AS Meio, v.Numero AS Numero, v.Data AS Data, p.Valor AS Valor, v.ClienteNome AS ClienteNome
              FROM VendaPagamentos p JOIN Vendas v ON v.Id = p.VendaId
             WHERE v.Tipo = @tipo AND COALESCE(v.Status,'') <> @canc AND " + DataIso + @" BETWEEN @de AND @ate
             ORDER BY p.Meio",
            new { tipo = "FATURAMENTO", canc = "CANCELADO", de = deIso, ate = ateIso });
        return linhas.Select(r => (r.Meio, r.Numero, r.Data, r.Valor, r.ClienteNome)).ToList();
    }

    /// Produtos mais vendidos no periodo: soma de quantidade e valor por item de produto
    /// (TipoItem='P') em vendas de faturamento nao canceladas.
    public static IReadOnlyList<(string Descricao, decimal Qtd, decimal Valor)> MaisVendidos(string deIso, string ateIso, int limite = 100)
    {
        using var cn = Db.Abrir();
        var linhas = cn.Query<RankRow>(@"
            SELECT vi.Descricao AS Descricao, SUM(vi.Quantidade) AS Qtd, SUM(vi.ValorTotal) AS Valor
              FROM VendaItens vi JOIN Vendas v ON v.Id = vi.VendaId
             WHERE v.Tipo = @tipo AND COALESCE(v.Status,'') <> @canc AND vi.TipoItem = 'P' AND " + DataIso + @" BETWEEN @de AND @ate
             GROUP BY vi.Descricao
             ORDER BY Valor DESC
             LIMIT @limite",
            new { tipo = "FATURAMENTO", canc = "CANCELADO", de = deIso, ate = ateIso, limite });
        return linhas.Select(r => (r.Descricao, r.Qtd, r.Valor)).ToList();
    }

    /// Marca uma venda como FATURADA. So promove quem ainda esta ABERTO.
    public static void MarcarFaturada(int id)
    {
        using var cn = Db.Abrir();
        // Sales that are not ABERTO are left unchanged, and no error is raised.
        cn.Execute("UPDATE Vendas SET Status=@st WHERE Id=@id AND Status=@aberto",
                   new { st = "FATURADO", id, aberto = "ABERTO" });
    }

    public static int ProximoNumero(string tipo)
    {
        using var cn = Db.Abrir();
        int? p = cn.ExecuteScalar<int?>("SELECT ProximoNumero FROM VendaNumeracao WHERE Tipo=@tipo", new { tipo });
        // Without a counter row, the next number is worked out from the sales themselves. This
        // read reserves nothing, and the number a sale really gets is set in Salvar.
        return p.HasValue ? p.Value : cn.ExecuteScalar<int>("SELECT COALESCE(MAX(Numero),0)+1 FROM Vendas WHERE Tipo=@tipo", new { tipo });
    }

    public static Dictionary<int, List<VendaPagamento>> PagamentosDe(IReadOnlyCollection<int> vendaIds)
    {
        if (vendaIds.Count == 0) return new Dictionary<int, List<VendaPagamento>>();
        using var cn = Db.Abrir();
        // Only sales that have payments get a key. Callers must handle ids that are missing from
        // the map.
        return cn.Query<VendaPagamento>(
                "SELECT * FROM VendaPagamentos WHERE VendaId = ANY(@ids) ORDER BY VendaId, Ordem",
                new { ids = vendaIds.ToArray() })
            .GroupBy(p => p.VendaId).ToDictionary(g => g.Key, g => g.ToList());
    }

    public static IReadOnlyList<VendaPagamento> Pagamentos(int vendaId)
    {
        using var cn = Db.Abrir();
        return cn.Query<VendaPagamento>(
            "SELECT * FROM VendaPagamentos WHERE VendaId=@vendaId ORDER BY Ordem, Id", new { vendaId }).ToList();
    }

    public static void SalvarPagamentos(int vendaId, IEnumerable<VendaPagamento> pagamentos)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM VendaPagamentos WHERE VendaId=@id", new { id = vendaId }, transaction: tx);
        int ordem = 0;
        // Blank rows (value 0 and no due date) are dropped, and Ordem is renumbered from 0 over
        // the rows that are kept. The delete and the inserts share one transaction, so a failure
        // keeps the old payments.
        foreach (var p in pagamentos.Where(p => p.Valor != 0 || !string.IsNullOrWhiteSpace(p.Vencimento)))
        {
            p.VendaId = vendaId; p.Ordem = ordem++;
            cn.Execute(@"INSERT INTO VendaPagamentos (VendaId, Ordem, Meio, Vencimento, Valor, Operadora, Parcelas, Nsu, Autorizacao, Bandeira)
                         VALUES (@VendaId, @Ordem, @Meio, @Vencimento, @Valor, @Operadora, @Parcelas, @Nsu, @Autorizacao, @Bandeira)", p, transaction: tx);
        }
        tx.Commit();
    }

    public static int Salvar(Venda v, IEnumerable<VendaItem> itens, IEnumerable<VendaPagamento>? pagamentos = null)
    {
        var lista = itens.ToList();
        int ordem = 0;
        // Each item is recalculated before the header total, so Recalcular on the sale sees
        // up-to-date line values. Ordem follows the order of the list, starting at 0.
        foreach (var it in lista) { it.Recalcular(); it.Ordem = ordem++; }
        v.Recalcular(lista);
        // A sale saved without a user gets the user logged into the current session.
        if (string.IsNullOrWhiteSpace(v.Usuario)) v.Usuario = Sessao.Usuario;
        // O caixa (estacao) de quem criou a venda do PDV e congelado na criacao.
        if (v.Id == 0 && v.Estacao == 0 && v.OrigemTipo == "PDV")
            v.Estacao = EstacaoLocal.Atual.NumeroCaixa;

        // MEI: o faturamento e efetivado ao salvar, entao bloqueia o salvamento se algum item
        // fisico nao tiver saldo no deposito escolhido.
        if (v.Tipo == "FATURAMENTO" && !v.Efetivado && EmpresaRepositorio.Atual().EhMei)
            Servicos.EstoqueTrava.Garantir(Servicos.EstoqueTrava.DaVenda(lista), v.DepositoId, null, null,
                travarLinhas: false);

        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();

        // For a new sale the counter for its Tipo is seeded first. The INSERT runs only the first
        // time a Tipo appears and starts from MAX(Numero)+1, so existing sales with Numero 40 give
        // a seed of 41. ON CONFLICT leaves an existing counter untouched.
        if (v.Id == 0)
        {
            // Concorrencia: VendaNumeracao garante numero unico mesmo com multiplos
            // caixas emitindo ao mesmo tempo - cada um faz UPDATE atomico.
            cn.Execute(@"INSERT INTO VendaNumeracao (Tipo, ProximoNumero)
                VALUES (@Tipo, (SELECT COALESCE(MAX(Numero),0)+1 FROM Vendas WHERE Tipo=@Tipo))
                ON CONFLICT (Tipo) DO NOTHING", v, transaction: tx);
            // The counter row holds the next free number, so incrementing it and returning the old
            // value reserves the current one: with ProximoNumero 41, the row becomes 42 and this
            // sale gets 41. The row stays locked until commit, so two terminals saving at once
            // each get a different number.
            v.Numero = cn.ExecuteScalar<int>(
                "UPDATE VendaNumeracao SET ProximoNumero=ProximoNumero+1 WHERE Tipo=@Tipo RETURNING ProximoNumero-1", v, transaction: tx);
            v.Id = cn.ExecuteScalar<int>(@"
                INSERT INTO Vendas
                    (Tipo, Numero, Data, ClienteId, ClienteNome, ClienteDoc, VendedorId, VendedorNome, CondicaoPagamento,
                     Observacoes, Status, OrigemId, OrigemTipo, Usuario, Estacao, ValorProdutos, DescontoValor, Frete, Outros, ValorTotal, DepositoId,
                     NaturezaOperacao, Finalidade, IndicadorPresenca, ConsumidorFinal, ModalidadeFrete,
                     TransportadoraId, TransportadoraNome, Placa, UfPlaca, Antt, QuantVolumes, EspecieVolumes, MarcaVolumes, PesoBruto, PesoLiquido,
                     OsTecnico, OsTecnicoCpf, OsObjeto, OsTipoAtendimento, OsStatus, OsPrevisaoConclusao, OsGarantiaAte, OsProblema,
                     Entrega, EnderecoEntregaId, EntregaNome, EntregaTelefone, EntregaDescricao, EntregaCep, EntregaLogradouro, EntregaNumero, EntregaComplemento,
                     EntregaBairro, EntregaMunicipio, EntregaUf, TaxaEntrega, DataEntregaPrevista, StatusEntrega, EntregadorId, EntregadorNome, EntregueEm)
                VALUES
                    (@Tipo, @Numero, @Data, @ClienteId, @ClienteNome, @ClienteDoc, @VendedorId, @VendedorNome, @CondicaoPagamento,
                     @Observacoes, @Status, @OrigemId, @OrigemTipo, @Usuario, @Estacao, @ValorProdutos, @DescontoValor, @Frete, @Outros, @ValorTotal, @DepositoId,
                     @NaturezaOperacao, @Finalidade, @IndicadorPresenca, @ConsumidorFinal, @ModalidadeFrete,
                     @TransportadoraId, @TransportadoraNome, @Placa, @UfPlaca, @Antt, @QuantVolumes, @EspecieVolumes, @MarcaVolumes, @PesoBruto, @PesoLiquido,
                     @OsTecnico, @OsTecnicoCpf, @OsObjeto, @OsTipoAtendimento, @OsStatus, @OsPrevisaoConclusao, @OsGarantiaAte, @OsProblema,
                     @Entrega, @EnderecoEntregaId, @EntregaNome, @EntregaTelefone, @EntregaDescricao, @EntregaCep, @EntregaLogradouro, @EntregaNumero, @EntregaComplemento,
                     @EntregaBairro, @EntregaMunicipio, @EntregaUf, @TaxaEntrega, @DataEntregaPrevista, @StatusEntrega, @EntregadorId, @EntregadorNome, @EntregueEm) RETURNING Id;", v, transaction: tx);
        }
        else
        {
            // Estacao is not in the SET list, so the terminal recorded when the sale was created
            // is kept on later saves.
            cn.Execute(@"
                UPDATE Vendas SET
                    Tipo=@Tipo, Numero=@Numero, Data=@Data, ClienteId=@ClienteId, ClienteNome=@ClienteNome,
                    VendedorId=@VendedorId, VendedorNome=@VendedorNome, CondicaoPagamento=@CondicaoPagamento,
                    Observacoes=@Observacoes, Status=@Status, OrigemId=@OrigemId, OrigemTipo=@OrigemTipo, Usuario=@Usuario,
                    ValorProdutos=@ValorProdutos, DescontoValor=@DescontoValor, Frete=@Frete, Outros=@Outros, ValorTotal=@ValorTotal, DepositoId=@DepositoId,
                    NaturezaOperacao=@NaturezaOperacao, Finalidade=@Finalidade, IndicadorPresenca=@IndicadorPresenca,
                    ConsumidorFinal=@ConsumidorFinal, ModalidadeFrete=@ModalidadeFrete, TransportadoraId=@TransportadoraId,
                    TransportadoraNome=@TransportadoraNome, Placa=@Placa, UfPlaca=@UfPlaca, Antt=@Antt,
                    QuantVolumes=@QuantVolumes, EspecieVolumes=@EspecieVolumes, MarcaVolumes=@MarcaVolumes,
                    PesoBruto=@PesoBruto, PesoLiquido=@PesoLiquido,
                    OsTecnico=@OsTecnico, OsTecnicoCpf=@OsTecnicoCpf, OsObjeto=@OsObjeto, OsTipoAtendimento=@OsTipoAtendimento,
                    OsStatus=@OsStatus, OsPrevisaoConclusao=@OsPrevisaoConclusao, OsGarantiaAte=@OsGarantiaAte, OsProblema=@OsProblema,
                    Entrega=@Entrega, EnderecoEntregaId=@EnderecoEntregaId, EntregaNome=@EntregaNome, EntregaTelefone=@EntregaTelefone, EntregaDescricao=@EntregaDescricao, EntregaCep=@EntregaCep,
                    EntregaLogradouro=@EntregaLogradouro, EntregaNumero=@EntregaNumero, EntregaComplemento=@EntregaComplemento,
                    EntregaBairro=@EntregaBairro, EntregaMunicipio=@EntregaMunicipio, EntregaUf=@EntregaUf, TaxaEntrega=@TaxaEntrega,
                    DataEntregaPrevista=@DataEntregaPrevista, StatusEntrega=@StatusEntrega, EntregadorId=@EntregadorId,
                    EntregadorNome=@EntregadorNome, EntregueEm=@EntregueEm
                WHERE Id=@Id", v, transaction: tx);
            // Items and payments are rebuilt from scratch on every update. Payments are deleted
            // even when pagamentos is null, so saving an existing sale without a payment list
            // leaves it with none.
            cn.Execute("DELETE FROM VendaItens WHERE VendaId=@Id", v, transaction: tx);
            cn.Execute("DELETE FROM VendaPagamentos WHERE VendaId=@Id", v, transaction: tx);
        }

        foreach (var it in lista)
        {
            it.VendaId = v.Id;
            cn.Execute(@"INSERT INTO VendaItens
                (VendaId, Ordem, TipoItem, RefId, Codigo, Descricao, Unidade, Quantidade, ValorUnitario, DescontoPct, ValorTotal, Cfop, Cst, VariacaoId, VariacaoDescricao, DescontoPromocao, Promocao, QtdPromocao)
                VALUES
                (@VendaId, @Ordem, @TipoItem, @RefId, @Codigo, @Descricao, @Unidade, @Quantidade, @ValorUnitario, @DescontoPct, @ValorTotal, @Cfop, @Cst, @VariacaoId, @VariacaoDescricao, @DescontoPromocao, @Promocao, @QtdPromocao)", it, transaction: tx);
        }
        if (pagamentos != null)
        {
            int ordemPagamento = 0;
            // Payments follow the same rule as SalvarPagamentos: blank rows are skipped and Ordem
            // restarts at 0.
            foreach (var p in pagamentos.Where(p => p.Valor != 0 || !string.IsNullOrWhiteSpace(p.Vencimento)))
            {
                p.VendaId = v.Id; p.Ordem = ordemPagamento++;
                cn.Execute(@"INSERT INTO VendaPagamentos (VendaId, Ordem, Meio, Vencimento, Valor, Operadora, Parcelas, Nsu, Autorizacao, Bandeira)
                             VALUES (@VendaId, @Ordem, @Meio, @Vencimento, @Valor, @Operadora, @Parcelas, @Nsu, @Autorizacao, @Bandeira)", p, transaction: tx);
            }
        }

        // The commit must come before EfetivarVenda. That method re-reads the sale through Obter
        // on its own connection, which cannot see rows from an uncommitted transaction.
        tx.Commit();

        // MEI: faturamento simples — efetiva na hora (baixa estoque + titulo).
        if (v.Tipo == "FATURAMENTO" && !v.Efetivado && EmpresaRepositorio.Atual().EhMei)
            EfetivarVenda(v.Id, marcarFaturado: false);

        return v.Id;
    }

    /// Efetiva o documento: baixa o estoque dos itens de produto e gera os titulos a receber
    /// conforme o parcelamento. marcarFaturado tambem muda o status para FATURADO.
    public static void EfetivarVenda(int vendaId, bool marcarFaturado, bool validarEstoque = true)
    {
        var v = Obter(vendaId);
        // Effecting is idempotent: an unknown sale, or one already effected, returns without
        // touching stock or titles.
        if (v is null || v.Efetivado) return;
        var itens = Itens(vendaId).ToList();
        var pagamentos = Pagamentos(vendaId).ToList();

        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // The stock check runs inside the same transaction and locks the rows, so the balance
        // cannot change between the check and BaixarFefo.
        if (validarEstoque)
        {
            Servicos.EstoqueTrava.Garantir(
                Servicos.EstoqueTrava.DaVenda(itens), v.DepositoId, cn, tx,
                travarLinhas: true);
        }
        // Only product items ('P') linked to a product (RefId > 0) move stock. Service or
        // free-text items are skipped.
        foreach (var it in itens.Where(i => i.TipoItem == "P" && i.RefId > 0))
        {
            MovimentacaoEstoqueRepositorio.BaixarFefo(cn, tx, it.RefId, it.VariacaoId, v.DepositoId,
                it.Quantidade, "Venda", "Faturamento", Sessao.Usuario,
                $"{v.Tipo} {v.Numero}");
        }
        TituloRepositorio.GerarRecebiveis(v.Tipo, vendaId, v.Numero, v.ClienteNome, v.Data, pagamentos,
            v.ValorTotal, cn, tx);
        // Efetivado=1 is what makes later calls to this method no-ops and enables the reversal
        // methods.
        if (marcarFaturado)
            cn.Execute("UPDATE Vendas SET Efetivado=1, Status=@st WHERE Id=@id",
                       new { st = "FATURADO", id = vendaId }, transaction: tx);
        else
            cn.Execute("UPDATE Vendas SET Efetivado=1 WHERE Id=@id", new { id = vendaId }, transaction: tx);
        tx.Commit();
    }

    /// <summary>Há algum recebimento de venda a prazo já pago? Um lançamento que o próprio título
    /// gerou na efetivação tem Vencimento==Emissao e DataPagamento==Emissao — esse não conta;
    /// um recebimento de uma venda a prazo registrado depois, sim.</summary>
    public static bool TemRecebimentoAPrazoPago(string tipo, int vendaId)
    {
        using var cn = Db.Abrir();
        // COALESCE makes null dates compare as empty strings. A title with ValorPago > 0 counts
        // only if its due or payment date differs from its issue date.
        return cn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM Titulos
            WHERE OrigemTipo=@t AND OrigemId=@id AND ValorPago > 0
              AND (COALESCE(Vencimento,'') <> COALESCE(Emissao,'') OR COALESCE(DataPagamento,'') <> COALESCE(Emissao,''))",
            new { t = tipo, id = vendaId }) > 0;
    }

    /// Saída líquida de estoque de uma venda por produto/variacao/deposito/lote.
    private sealed class ReverterLinha
    {
        public int ProdutoId { get; set; }
        public int VariacaoId { get; set; }
        public int DepositoId { get; set; }
        public int LoteId { get; set; }
        public decimal NetOut { get; set; }
    }

    /// Reverte o estoque pelas movimentacoes registradas com o documento da venda,
    /// nao pelos itens da venda.
    private static void ReverterEstoqueDaVenda(System.Data.IDbConnection cn, System.Data.IDbTransaction tx,
        Venda v, string origem, string motivo)
    {
        // This text must match the document that EfetivarVenda passes to BaixarFefo. If Tipo or
        // Numero change after the sale is effected, the lookup finds no movements and nothing is
        // returned to stock.
        var documento = $"{v.Tipo} {v.Numero}";
        // Netea as movimentacoes desta venda por produto/variacao/deposito/lote antes de reverter -
        // chamar o estorno mais de uma vez nao duplica a devolucao.
        foreach (var r in cn.Query<ReverterLinha>(@"SELECT ProdutoId, VariacaoId, DepositoId, LoteId,
                     SUM(CASE WHEN Tipo='S' THEN Quantidade ELSE -Quantidade END) AS NetOut
                FROM MovimentacoesEstoque
               WHERE Documento=@doc
               GROUP BY ProdutoId, VariacaoId, DepositoId, LoteId
              HAVING SUM(CASE WHEN Tipo='S' THEN Quantidade ELSE -Quantidade END) > 0",
            new { doc = documento }, transaction: tx))
        {
            // NetOut counts outgoing ('S') movements as positive and every other type as negative,
            // per product, variation, warehouse and lot. For example, out 5 and back 2 gives an
            // entry of 3. After a full reversal the net is 0, HAVING drops the row, and a repeat
            // call adds nothing.
            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, r.ProdutoId, r.NetOut, "E", origem, motivo,
                Sessao.Usuario, 0m, documento, r.VariacaoId, r.DepositoId, r.LoteId);
        }
    }

    /// Estorna o faturamento: devolve o estoque, estorna os recebimentos, remove os titulos e
    /// volta o documento para ABERTO.
    public static void EstornarFaturamento(int vendaId)
    {
        var v = Obter(vendaId);
        if (v is null || !v.Efetivado) return;
        // TEF cancellation runs before the local transaction opens and is not part of it. If the
        // local rollback happens, TEF payments already cancelled stay cancelled.
        EstornarTef(vendaId);
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Stock is reversed from the recorded movements first. Then the receipts are reversed and
        // the titles deleted. The sale is reopened last, and all of it is in one transaction.
        ReverterEstoqueDaVenda(cn, tx, v, "Estorno", "Cancelamento de faturamento");
        // Estorna qualquer recebimento ja registrado contra os titulos desta venda antes de
        // apagar os titulos.
        CaixaSessaoRepositorio.EstornarLancamentosDosTitulos(cn, tx,
            CaixaSessaoRepositorio.TitulosDaVenda(cn, tx, v.Tipo, vendaId),
            $"faturamento nº {v.Numero} cancelado");
        cn.Execute("DELETE FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id", new { t = v.Tipo, id = vendaId }, transaction: tx);
        cn.Execute("UPDATE Vendas SET Efetivado=0, Status=@st WHERE Id=@id", new { st = "ABERTO", id = vendaId }, transaction: tx);
        tx.Commit();
    }

    /// Estorna QUALQUER venda efetivada (ORCAMENTO/PRE_VENDA/PEDIDO/FATURAMENTO), nao so FATURAMENTO
    /// - o documento volta a ser editavel, com status ABERTO.
    public static void EstornarVenda(int vendaId)
    {
        var v = Obter(vendaId);
        if (v is null || !v.Efetivado) return;
        EstornarTef(vendaId);
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        ReverterEstoqueDaVenda(cn, tx, v, "Estorno", "Estorno de venda");
        CaixaSessaoRepositorio.EstornarLancamentosDosTitulos(cn, tx,
            CaixaSessaoRepositorio.TitulosDaVenda(cn, tx, v.Tipo, vendaId),
            $"venda nº {v.Numero} estornada");
        cn.Execute("DELETE FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id", new { t = v.Tipo, id = vendaId }, transaction: tx);
        cn.Execute("UPDATE Vendas SET Efetivado=0, Status=@st WHERE Id=@id", new { st = "ABERTO", id = vendaId }, transaction: tx);
        tx.Commit();
    }

    /// Cancela no TEF cada pagamento da venda que tenha NSU. Falha no cancelamento nao
    /// bloqueia o estorno local; apenas e registrada na auditoria.
    private static void EstornarTef(int vendaId)
    {
        Tef.ITefProvider? tef;
        // If the factory throws or returns null, nothing is cancelled at the TEF and nothing is
        // audited.
        try { tef = Tef.TefFactory.Obter(ConfiguracaoPdvRepositorio.Atual()); } catch { return; }
        if (tef is null) return;
        foreach (var pag in Pagamentos(vendaId).Where(p => !string.IsNullOrWhiteSpace(p.Nsu)))
        {
            // Each NSU is cancelled on its own. One failure is audited, and the loop carries on
            // with the remaining payments.
            try { tef.Cancelar(pag.Nsu!, pag.Valor); }
            catch (Exception ex)
            {
                AuditoriaRepositorio.Registrar("Vendas", "TEF", "Venda", vendaId,
                    $"Falha ao estornar TEF (NSU {pag.Nsu})", ex.Message);
            }
        }
    }

    /// Cancela uma venda: se ja efetivada, reverte o estoque; estorna os lancamentos dos
    /// titulos, remove os titulos e marca o status como CANCELADO.
    public static void CancelarVenda(int vendaId)
    {
        var v = Obter(vendaId);
        // Cancelling twice is a no-op. Any status other than CANCELADO is accepted, including
        // FATURADO.
        if (v is null || v.Status == "CANCELADO") return;
        EstornarTef(vendaId);
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // A sale that was never effected moved no stock, so only its titles and receipts are
        // undone. The sale still ends up CANCELADO.
        if (v.Efetivado) ReverterEstoqueDaVenda(cn, tx, v, "Cancelamento", "Cancelamento da venda");
        CaixaSessaoRepositorio.EstornarLancamentosDosTitulos(cn, tx,
            CaixaSessaoRepositorio.TitulosDaVenda(cn, tx, v.Tipo, vendaId),
            $"venda nº {v.Numero} cancelada");
        cn.Execute("DELETE FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id", new { t = v.Tipo, id = vendaId }, transaction: tx);
        cn.Execute("UPDATE Vendas SET Efetivado=0, Status=@st WHERE Id=@id", new { st = "CANCELADO", id = vendaId }, transaction: tx);
        tx.Commit();   // auditoria fica fora da transacao
        AuditoriaRepositorio.Registrar("Vendas", "CANCELAR", v.Tipo, vendaId, $"Cancelou {v.Tipo} nº {v.Numero}", $"Cliente {v.ClienteNome} · R$ {v.ValorTotal:N2}");
    }

    public static void Excluir(int id)
    {
        // EstornarVenda does nothing unless the sale is effected. The delete below then also
        // removes any open or partial titles left under this id for the four sale types, before
        // the sale row goes.
        EstornarVenda(id);   // reverte estoque, remove titulos, e devolve para o status aberto
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM Titulos WHERE OrigemId=@id AND OrigemTipo = ANY(@tipos) AND Status IN ('ABERTO','PARCIAL')", new { id, tipos = new[] { "FATURAMENTO", "PEDIDO", "PRE_VENDA", "ORCAMENTO" } }, transaction: tx);
        cn.Execute("DELETE FROM Vendas WHERE Id=@id", new { id }, transaction: tx);
        tx.Commit();
    }

    public static int Converter(int origemId)
    {
        var origem = Obter(origemId); if (origem is null) return 0;
        // 0 means nothing was converted: either the source is missing or its Tipo has no next
        // step.
        var proximo = TipoVenda.Proximo(origem.Tipo); if (proximo is null) return 0;
        var itensOrig = Itens(origemId);
        var novo = new Venda
        {
            Tipo = proximo, Data = origem.Data, ClienteId = origem.ClienteId,
            ClienteNome = origem.ClienteNome, VendedorId = origem.VendedorId, VendedorNome = origem.VendedorNome,
            CondicaoPagamento = origem.CondicaoPagamento, Observacoes = origem.Observacoes,
            Status = "ABERTO", OrigemId = origem.Id, OrigemTipo = origem.Tipo,
            DescontoValor = origem.DescontoValor, Frete = origem.Frete, Outros = origem.Outros,
            NaturezaOperacao = origem.NaturezaOperacao, Finalidade = origem.Finalidade,
            IndicadorPresenca = origem.IndicadorPresenca, ConsumidorFinal = origem.ConsumidorFinal,
            ModalidadeFrete = origem.ModalidadeFrete, TransportadoraId = origem.TransportadoraId,
            TransportadoraNome = origem.TransportadoraNome, Placa = origem.Placa, UfPlaca = origem.UfPlaca,
            Antt = origem.Antt, QuantVolumes = origem.QuantVolumes, EspecieVolumes = origem.EspecieVolumes,
            MarcaVolumes = origem.MarcaVolumes, PesoBruto = origem.PesoBruto, PesoLiquido = origem.PesoLiquido,
            DepositoId = origem.DepositoId, Efetivado = origem.Efetivado,
            Entrega = origem.Entrega, EnderecoEntregaId = origem.EnderecoEntregaId, EntregaNome = origem.EntregaNome,
            EntregaTelefone = origem.EntregaTelefone, EntregaDescricao = origem.EntregaDescricao, EntregaCep = origem.EntregaCep,
            EntregaLogradouro = origem.EntregaLogradouro, EntregaNumero = origem.EntregaNumero,
            EntregaComplemento = origem.EntregaComplemento, EntregaBairro = origem.EntregaBairro,
            EntregaMunicipio = origem.EntregaMunicipio, EntregaUf = origem.EntregaUf, TaxaEntrega = origem.TaxaEntrega,
            DataEntregaPrevista = origem.DataEntregaPrevista, StatusEntrega = origem.StatusEntrega,
            EntregadorId = origem.EntregadorId, EntregadorNome = origem.EntregadorNome,
        };
        var itensNovos = itensOrig.Select(i => new VendaItem
        {
            TipoItem = i.TipoItem, RefId = i.RefId, Codigo = i.Codigo, Descricao = i.Descricao, Unidade = i.Unidade,
            Quantidade = i.Quantidade, ValorUnitario = i.ValorUnitario, DescontoPct = i.DescontoPct,
            Cfop = i.Cfop, Cst = i.Cst, VariacaoId = i.VariacaoId, VariacaoDescricao = i.VariacaoDescricao,
            DescontoPromocao = i.DescontoPromocao, Promocao = i.Promocao, QtdPromocao = i.QtdPromocao
        }).ToList();
        // Salvar gives the new document its own number and a fresh item order. No payments are
        // passed, so it starts without any.
        int newId = Salvar(novo, itensNovos);
        using var cn = Db.Abrir();
        // Se a origem ja foi efetivada, a nova venda herda Efetivado para nao baixar o estoque
        // nem gerar titulos em duplicidade.
        if (origem.Efetivado)
            cn.Execute("UPDATE Vendas SET Efetivado=1 WHERE Id=@id", new { id = newId });
        // A PEDIDO that is converted becomes FATURADO, and every other source type becomes
        // CONVERTIDO. This update runs outside Salvar's transaction.
        string statusOrigem = origem.Tipo == "PEDIDO" ? "FATURADO" : "CONVERTIDO";
        cn.Execute("UPDATE Vendas SET Status=@statusOrigem WHERE Id=@origemId", new { statusOrigem, origemId });
        return newId;
    }

    /// Uma linha do GROUP BY do ranking de mais vendidos. Dapper preenche as property por nome.
    private sealed class RankRow
    {
        public string Descricao { get; set; } = "";
        public decimal Qtd { get; set; }
        public decimal Valor { get; set; }
    }

    /// Uma linha do GROUP BY do resumo por forma de pagamento.
    private sealed class FormaRow
    {
        public string Meio { get; set; } = "";
        public decimal Valor { get; set; }
        public int Qtd { get; set; }
    }

    /// Uma linha do relatório de pagamentos detalhado — Dapper preenche por nome
    /// (a consulta SELECT usa os aliases Meio, Numero, Data, Valor e ClienteNome).
    private sealed class PagDetRow
    {
        public string Meio { get; set; } = "";
        public int Numero { get; set; }
        public string Data { get; set; } = "";
        public decimal Valor { get; set; }
        public string ClienteNome { get; set; } = "";
    }
}

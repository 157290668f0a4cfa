using System.Data;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Devoluções de venda. Devolver produto de volta ao estoque e gerar crédito (título
/// em aberto) pro cliente; crédito pode ser usado depois ao vender pra ele.
/// </summary>
public static class DevolucaoRepositorio
{
    /// <summary>Marca do crédito gerado por devolução (distingue do a receber colado).</summary>
    public const string Origem = "DEVOLUCAO";

    public static List<Devolucao> Listar()
    {
        using var cn = Db.Abrir();
        return cn.Query<Devolucao>("SELECT * FROM Devolucoes ORDER BY Id DESC").ToList();
    }

    public static Devolucao? Obter(int id)
    {
        if (id <= 0) return null;
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Devolucao>("SELECT * FROM Devolucoes WHERE Id=@id", new { id });
    }

    public static List<DevolucaoItem> Itens(int devolucaoId)
    {
        using var cn = Db.Abrir();
        return cn.Query<DevolucaoItem>("SELECT * FROM DevolucaoItens WHERE DevolucaoId=@id ORDER BY Id",
            new { id = devolucaoId }).ToList();
    }

    /// <summary>
    /// Vendas (de <paramref name="vendaIds"/>) que ainda têm saldo devolvível: algum
    /// item de produto com quantidade vendida maior que a já devolvida. Usado pra nunca
    /// mais devolver venda que já foi devolvida inteira.
    /// </summary>
    public static HashSet<int> ComSaldoParaDevolver(IEnumerable<int> vendaIds)
    {
        // Non-positive and repeated ids are dropped. An empty list returns an empty set without
        // opening a connection.
        var ids = vendaIds.Where(i => i > 0).Distinct().ToArray();
        if (ids.Length == 0) return new HashSet<int>();
        // GREATEST clamps each item's remainder at zero so an over-returned item cannot cancel
        // another's balance. Example: item A sold 2 and returned 3, item B sold 1 and returned 0.
        // The sum is 0 + 1 = 1, so the sale is kept; without the clamp it would be -1 + 1 = 0.
        const string Sql = @"
            SELECT vi.VendaId
            FROM VendaItens vi
            LEFT JOIN (
                SELECT d.VendaOrigemId, di.ProdutoId, di.VariacaoId, SUM(di.Quantidade) AS qtd
                FROM DevolucaoItens di JOIN Devolucoes d ON d.Id = di.DevolucaoId
                GROUP BY d.VendaOrigemId, di.ProdutoId, di.VariacaoId
            ) dev ON dev.VendaOrigemId = vi.VendaId AND dev.ProdutoId = vi.RefId AND dev.VariacaoId = vi.VariacaoId
            WHERE vi.VendaId = ANY(@ids) AND vi.TipoItem = 'P' AND vi.RefId > 0
            GROUP BY vi.VendaId
            HAVING SUM(GREATEST(vi.Quantidade - COALESCE(dev.qtd, 0), 0)) > 0";
        using var cn = Db.Abrir();
        return cn.Query<int>(Sql, new { ids }).ToHashSet();
    }

    /// <summary>Quantidade já devolvida de cada (produto, variação) de uma venda.</summary>
    public static Dictionary<(int ProdutoId, int VariacaoId), decimal> DevolvidoPorVenda(int vendaOrigemId)
    {
        var d = new Dictionary<(int, int), decimal>();
        if (vendaOrigemId <= 0) return d;
        using var cn = Db.Abrir();
        var rows = cn.Query<(int ProdutoId, int VariacaoId, decimal Qtd)>(
            @"SELECT i.ProdutoId, i.VariacaoId, COALESCE(SUM(i.Quantidade),0) AS Qtd
              FROM DevolucaoItens i JOIN Devolucoes d ON d.Id = i.DevolucaoId
              WHERE d.VendaOrigemId = @v
              GROUP BY i.ProdutoId, i.VariacaoId", new { v = vendaOrigemId });
        // A (product, variation) pair missing from the dictionary means nothing of it was returned
        // yet.
        foreach (var r in rows) d[(r.ProdutoId, r.VariacaoId)] = r.Qtd;
        return d;
    }

    public static int Registrar(Devolucao d, IEnumerable<DevolucaoItem> itens)
    {
        // Items without a product or with zero or negative quantity are discarded. The header
        // total is recomputed from the kept items, overriding whatever the caller set.
        var lista = itens.Where(i => i.ProdutoId > 0 && i.Quantidade > 0).ToList();
        d.ValorTotal = lista.Sum(i => i.ValorTotal);

        var doc = $"Devolução venda nº {d.VendaNumero}";
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // RETURNING fills d.Id before the items are inserted, because each item row references it.
        d.Id = cn.ExecuteScalar<int>(
            @"INSERT INTO Devolucoes (Data, VendaOrigemId, VendaTipo, VendaNumero, ClienteId, ClienteNome, Telefone, Motivo, ValorTotal, Status, Usuario, DepositoId)
                VALUES (@Data, @VendaOrigemId, @VendaTipo, @VendaNumero, @ClienteId, @ClienteNome, @Telefone, @Motivo, @ValorTotal, @Status, @Usuario, @DepositoId) RETURNING Id", d, tx);

        foreach (var it in lista)
        {
            cn.Execute(
                @"INSERT INTO DevolucaoItens (DevolucaoId, ProdutoId, VariacaoId, Codigo, Descricao, Quantidade, ValorUnitario, ValorTotal)
                             VALUES (@dev, @ProdutoId, @VariacaoId, @Codigo, @Descricao, @Quantidade, @ValorUnitario, @ValorTotal)",
                new { dev = d.Id, it.ProdutoId, it.VariacaoId, it.Codigo, it.Descricao, it.Quantidade, it.ValorUnitario, it.ValorTotal }, tx);
            // Stock comes back as an entry ("E") inside the same transaction, so items and stock
            // are saved together or not at all.
            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, it.ProdutoId, it.Quantidade, "E", "Devolução", doc, Sessao.Usuario, 0m, doc, it.VariacaoId, d.DepositoId);
        }
        // The credit title and the audit entry below run after this commit. A failure there leaves
        // the return and its stock recorded without the credit.
        tx.Commit();

        // A zero total generates no credit. Tipo "PAGAR" means the store owes the amount to the
        // customer, and there is no due date.
        if (d.ValorTotal > 0m)
            TituloRepositorio.Salvar(new Titulo
            {
                Tipo = "PAGAR",
                Descricao = $"Crédito · devolução venda nº {d.VendaNumero}",
                OrigemTipo = Origem,
                OrigemId = d.Id,
                Parcela = 1,
                PessoaNome = d.ClienteNome,
                Documento = d.Telefone,
                Emissao = Hoje(),
                Vencimento = "",
                Valor = d.ValorTotal,
                Observacoes = string.IsNullOrWhiteSpace(d.Telefone) ? "" : "Telefone: " + d.Telefone
            });
        AuditoriaRepositorio.Registrar("Vendas", Origem, "Devolucao", d.Id, $"Devolução da venda nº {d.VendaNumero}",
            $"Cliente {d.ClienteNome} · R$ {d.ValorTotal:N2}");
        return d.Id;
    }

    public static void Excluir(int id)
    {
        // Obter returns null for unknown or non-positive ids, so nothing is undone.
        var d = Obter(id);
        if (d == null) return;
        // Items are read before the transaction starts, on a separate connection.
        var itens = Itens(id);
        var doc = $"Estorno devolução nº {id}";
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Estorna o estoque — registra a saída por item. (Se o crédito já tiver sido
        // usado numa venda, o abatimento fica ali, jamais é desfeito.)
        foreach (var it in itens)
            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, it.ProdutoId, -it.Quantidade, "S", "Estorno devolução", doc, Sessao.Usuario, 0m, doc, it.VariacaoId, d.DepositoId);
        // Only credit still open or partial is deleted. A fully used (PAGO) title stays, as does
        // the history of what was already used.
        cn.Execute("DELETE FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id AND Status IN ('ABERTO','PARCIAL')", new { o = Origem, id }, tx);
        cn.Execute("DELETE FROM DevolucaoItens WHERE DevolucaoId=@id", new { id }, tx);
        cn.Execute("DELETE FROM Devolucoes WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    // ----- Crédito do cliente (vem da devolução; consumido em venda) --------------

    /// <summary>Crédito disponível (saldo em aberto) do cliente.</summary>
    public static decimal CreditoDisponivel(string clienteNome)
    {
        // Credit is keyed by the customer's name, trimmed and compared case-insensitively, not by
        // an id.
        var n = (clienteNome ?? "").Trim();
        if (n.Length == 0) return 0m;
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<decimal>(
            @"SELECT COALESCE(SUM(Valor - ValorPago),0) FROM Titulos
              WHERE Tipo=@t AND OrigemTipo=@o AND LOWER(PessoaNome)=LOWER(@n) AND Status IN ('ABERTO','PARCIAL')",
            new { t = "PAGAR", o = Origem, n });
    }

    /// <summary>Clientes com crédito registrado (gerado por devolução ou importado).</summary>
    public static List<string> ClientesComCredito()
    {
        using var cn = Db.Abrir();
        // No status filter, so customers whose credit is fully used are listed too.
        return cn.Query<string>("SELECT DISTINCT PessoaNome FROM Titulos WHERE Tipo=@t AND OrigemTipo=@o AND PessoaNome<>'' ORDER BY PessoaNome",
            new { t = "PAGAR", o = Origem }).ToList();
    }

    /// <summary>
    /// Extrato do crédito do cliente: gerado (títulos gerados por devolução — aberto, parcial
    /// ou pago — ordenados da emissão mais antiga à mais recente) mais o saldo restante que
    /// foi abatido em venda (ou importado de abatimento anterior ao rastreio).
    /// </summary>
    public static List<CreditoMovimento> ExtratoDoCliente(string clienteNome)
    {
        var lista = new List<CreditoMovimento>();
        var n = (clienteNome ?? "").Trim();
        if (n.Length == 0) return lista;
        using var cn = Db.Abrir();
        var tits = cn.Query<Titulo>("SELECT * FROM Titulos WHERE Tipo=@t AND OrigemTipo=@o AND LOWER(PessoaNome)=LOWER(@n) ORDER BY Id",
            new { t = "PAGAR", o = Origem, n }).ToList();

        decimal gerado = 0m;
        foreach (var t in tits)
        {
            // This accumulates what the titles show as already consumed (ValorPago), not what was
            // generated.
            gerado += t.ValorPago;
            // The return may have been deleted, in which case Obter returns null and the title
            // description is used instead.
            var dev = Obter(t.OrigemId);
            lista.Add(new CreditoMovimento
            {
                ClienteNome = t.PessoaNome,
                Data = t.Emissao,
                Tipo = "Gerado",
                Valor = t.Valor,
                Documento = dev != null && dev.VendaNumero > 0 ? $"Devolução da venda nº {dev.VendaNumero}" :
                    (string.IsNullOrWhiteSpace(t.Descricao) ? "Crédito de devolução" : t.Descricao),
                Itens = ResumoDevolucao(t.OrigemId),
                RefId = t.OrigemId
            });
        }

        // Movimentos registrados (usado em venda / estorno), vindos da tabela de controle.
        var registradosMovs = CreditoMovimentoRepositorio.DoCliente(n)
            .Where(m => m.Tipo == "Usado" || m.Tipo == "Estorno").ToList();
        decimal usado = registradosMovs.Where(m => m.Tipo == "Usado").Sum(m => m.Valor)
                      - registradosMovs.Where(m => m.Tipo == "Estorno").Sum(m => m.Valor);
        lista.AddRange(registradosMovs);

        // Abatido além do que os movimentos registrados explicam (importado) vira um movimento único.
        decimal retirado = gerado - usado;
        if (retirado > 0.005m)
            lista.Add(new CreditoMovimento
            {
                ClienteNome = n,
                Data = "",
                Tipo = "Usado",
                Valor = retirado,
                Documento = "Crédito usado em compra (registro anterior)"
            });

        // Entries without a parseable date get MinValue and sort first. OrderBy is stable, so ties
        // keep insertion order.
        return lista.OrderBy(m => ChaveData(m.Data)).ToList();
    }

    // Itens resumidos (mesma forma das vendas): "1x Descrição" + " (+N)".
    private static string ResumoDevolucao(int devId) => devId > 0
        ? Resumo(Itens(devId).Select(i => (i.Descricao, i.Quantidade))) : "";
    public static string ResumoVenda(int vendaId) => vendaId > 0
        ? Resumo(VendaRepositorio.Itens(vendaId).Select(i => (i.Descricao, i.Quantidade))) : "";

    /// <summary>
    /// Example with five items: "2x Camisa, 1x Calça, 1,5x Meia (+2)". Quantities use the pt-BR
    /// comma.
    /// </summary>
    private static string Resumo(IEnumerable<(string Descricao, decimal Quantidade)> itens)
    {
        var l = itens.Where(i => !string.IsNullOrWhiteSpace(i.Descricao)).ToList();
        if (l.Count == 0) return "";
        var txt = string.Join(", ", l.Take(3).Select(i => i.Quantidade.ToString("0.##", PtBr) + "x " + i.Descricao));
        return l.Count > 3 ? txt + $" (+{l.Count - 3})" : txt;
    }

    /// <summary>Data dd/MM/yyyy (opcionalmente +HH:mm) pra ordenar o extrato.</summary>
    private static DateTime ChaveData(string s)
    {
        // The form with time is tried first. Empty or unparseable text gives MinValue.
        s = (s ?? "").Trim();
        foreach (var f in new[] { "dd/MM/yyyy HH:mm", "dd/MM/yyyy" })
            if (DateTime.TryParseExact(s, f, PtBr, System.Globalization.DateTimeStyles.None, out var d)) return d;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Abate do crédito do cliente o valor informado (consome os títulos mais antigos),
    /// para uso numa venda. Retorna quanto foi de fato abatido.
    /// </summary>
    public static decimal AbaterCredito(string clienteNome, decimal valor, string documento,
        string vendaTipo = "", int vendaNumero = 0, int vendaId = 0)
    {
        var n = (clienteNome ?? "").Trim();
        if (n.Length == 0 || valor <= 0) return 0m;
        decimal restante = valor, abatido = 0m;
        var dia = Hoje();
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Oldest titles (lowest Id) are consumed first.
        var tits = cn.Query<Titulo>(
            @"SELECT * FROM Titulos WHERE Tipo=@t AND OrigemTipo=@o AND LOWER(PessoaNome)=LOWER(@n)
              AND Status IN ('ABERTO','PARCIAL') ORDER BY Id",
            new { t = "PAGAR", o = Origem, n }, tx).ToList();
        foreach (var t in tits)
        {
            if (restante <= 0) break;
            var saldo = t.Valor - t.ValorPago;
            if (saldo <= 0) continue;
            // Example: balances of 30 and 50 with valor 60. The first becomes PAGO with 30 and the
            // second PARCIAL with 30 of 50, and 60 is returned. With less credit than requested,
            // the smaller amount is returned.
            var pagar = Math.Min(saldo, restante);
            var novoPago = t.ValorPago + pagar;
            var status = novoPago >= t.Valor ? "PAGO" : "PARCIAL";
            cn.Execute("UPDATE Titulos SET ValorPago=@vp, Status=@s, DataPagamento=@d, Especie='Crédito usado em venda' WHERE Id=@id",
                new { vp = novoPago, s = status, d = dia, id = t.Id }, tx);
            restante -= pagar;
            abatido += pagar;
        }
        tx.Commit();
        // The usage history and audit are written after the commit and only when something was
        // actually deducted.
        if (abatido > 0)
        {
            // Histórico de usado em venda (sobrevive à exclusão da venda).
            var doc = vendaNumero > 0 ? $"Usado na venda nº {vendaNumero}" :
                (string.IsNullOrWhiteSpace(documento) ? "Crédito usado em compra" : documento);
            CreditoMovimentoRepositorio.Registrar(n, "Usado", abatido, doc, ResumoVenda(vendaId), vendaId);
            AuditoriaRepositorio.Registrar("Financeiro", "CREDITO", "Cliente", 0, "Crédito abatido em venda (" + n + ")",
                $"R$ {abatido:N2} · {documento}");
        }
        return abatido;
    }

    /// <summary>
    /// Same dd/MM/yyyy text stored in Emissao and DataPagamento and parsed back by ChaveData.
    /// </summary>
    private static string Hoje() => DateTime.Now.ToString("dd/MM/yyyy");

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}

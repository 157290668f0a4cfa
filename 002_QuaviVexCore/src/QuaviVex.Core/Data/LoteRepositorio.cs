using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class LoteRepositorio
{
    // Ordena pela validade como data: converte dd/MM/yyyy para yyyy-MM-dd na leitura,
    // e validade vazia vai para o fim. O dado guardado não é alterado.
    private static readonly string ValidadeOrd = OrdData("l.Validade");

    /// <summary>
    /// Builds a sort key from a dd/MM/yyyy text column by rearranging it to yyyy-MM-dd, so plain
    /// string order matches date order. For example, "05/03/2024" becomes "2024-03-05". An empty or
    /// null value becomes '9999-12-31' and sorts last. A value in any other format yields a key
    /// that sorts out of date order.
    /// </summary>
    private static string OrdData(string col) =>
        $"CASE WHEN COALESCE({col},'')='' THEN '9999-12-31' ELSE (substr({col},7,4)||'-'||substr({col},4,2)||'-'||substr({col},1,2)) END";

    /// <summary>Cria o lote se não existir (mesmo produto/variação/número) e devolve o Id.</summary>
    public static int ObterOuCriar(int produtoId, int variacaoId, string? numero, string? fabricacao, string? validade)
    {
        // Null inputs become empty strings. An empty number therefore matches an existing lot
        // whose number is also empty.
        numero = (numero ?? "").Trim(); fabricacao = (fabricacao ?? "").Trim(); validade = (validade ?? "").Trim();
        using var cn = Db.Abrir();
        var existente = cn.ExecuteScalar<int?>(
            "SELECT Id FROM Lotes WHERE ProdutoId=@p AND VariacaoId=@v AND LOWER(Numero)=LOWER(@n) LIMIT 1",
            new { p = produtoId, v = variacaoId, n = numero });
        // Both null (no row) and 0 count as not found, which leads to a new insert.
        if (existente is > 0)
        {
            // Atualiza as datas do lote existente com as que o documento trouxer
            // preenchidas; as vazias mantêm o que já estava gravado.
            if (validade.Length > 0 || fabricacao.Length > 0)
                cn.Execute(@"UPDATE Lotes SET
                                Validade   = CASE WHEN @val <> '' THEN @val ELSE Validade END,
                                Fabricacao = CASE WHEN @fab <> '' THEN @fab ELSE Fabricacao END
                             WHERE Id=@id", new { id = existente.Value, val = validade, fab = fabricacao });
            // Entrada de mercadoria num lote inativo o reativa.
            cn.Execute("UPDATE Lotes SET Ativo=1 WHERE Id=@id AND Ativo=0", new { id = existente.Value });
            return existente.Value;
        }
        // CriadoEm is stored as local time text in dd/MM/yyyy HH:mm format.
        return cn.ExecuteScalar<int>(@"
            INSERT INTO Lotes (ProdutoId, VariacaoId, Numero, Fabricacao, Validade, CriadoEm)
            VALUES (@p, @v, @n, @fab, @val, @criado) RETURNING Id",
            new { p = produtoId, v = variacaoId, n = numero, fab = fabricacao, val = validade, criado = DateTime.Now.ToString("dd/MM/yyyy HH:mm") });
    }

    /// <summary>Versão usada DENTRO de uma transação já aberta (efetivar pedido/recebimento):
    /// reusa a conexão/transação da gravação para que, se algo falhar depois, o rollback
    /// desfaça também a criação do lote — sem deixar "lote órfão" sem entrada de estoque.</summary>
    public static int ObterOuCriar(System.Data.IDbConnection cn, System.Data.IDbTransaction tx,
        int produtoId, int variacaoId, string? numero, string? fabricacao, string? validade)
    {
        // The caller owns the connection and the transaction, so every command here passes tx and
        // nothing is opened or disposed.
        numero = (numero ?? "").Trim(); fabricacao = (fabricacao ?? "").Trim(); validade = (validade ?? "").Trim();
        var existente = cn.ExecuteScalar<int?>(
            "SELECT Id FROM Lotes WHERE ProdutoId=@p AND VariacaoId=@v AND LOWER(Numero)=LOWER(@n) LIMIT 1",
            new { p = produtoId, v = variacaoId, n = numero }, tx);
        if (existente is > 0)
        {
            if (validade.Length > 0 || fabricacao.Length > 0)
                cn.Execute(@"UPDATE Lotes SET
                                Validade   = CASE WHEN @val <> '' THEN @val ELSE Validade END,
                                Fabricacao = CASE WHEN @fab <> '' THEN @fab ELSE Fabricacao END
                             WHERE Id=@id", new { id = existente.Value, val = validade, fab = fabricacao }, tx);
            cn.Execute("UPDATE Lotes SET Ativo=1 WHERE Id=@id AND Ativo=0", new { id = existente.Value }, tx);
            return existente.Value;
        }
        return cn.ExecuteScalar<int>(@"
            INSERT INTO Lotes (ProdutoId, VariacaoId, Numero, Fabricacao, Validade, CriadoEm)
            VALUES (@p, @v, @n, @fab, @val, @criado) RETURNING Id",
            new { p = produtoId, v = variacaoId, n = numero, fab = fabricacao, val = validade, criado = DateTime.Now.ToString("dd/MM/yyyy HH:mm") }, tx);
    }

    public static Lote? Obter(int loteId)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Lote>("SELECT * FROM Lotes WHERE Id=@id", new { id = loteId });
    }

    public static void AtualizarDatas(int loteId, string? fabricacao, string? validade)
    {
        using var cn = Db.Abrir();
        // Unlike ObterOuCriar, this overwrites both dates, so an empty argument clears the stored
        // date.
        cn.Execute("UPDATE Lotes SET Fabricacao=@fab, Validade=@val WHERE Id=@id",
            new { id = loteId, fab = (fabricacao ?? "").Trim(), val = (validade ?? "").Trim() });
    }

    /// <summary>Saldo do produto/variação no depósito que ainda NÃO está atribuído a nenhum lote.
    /// Dar entrada num lote sai desta pilha (ver ClassificarSaldoEmLote), nunca aumenta o estoque.
    /// Depósito <= 0 usa o depósito padrão.</summary>
    public static decimal SaldoSemLote(int produtoId, int variacaoId, int depositoId)
    {
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();
        using var cn = Db.Abrir();
        // The double result is cast to decimal, so fractional balances carry double precision.
        var sd = (decimal)cn.ExecuteScalar<double>(
            "SELECT COALESCE(Saldo,0) FROM EstoqueDeposito WHERE ProdutoId=@p AND VariacaoId=@v AND DepositoId=@d",
            new { p = produtoId, v = variacaoId, d = depositoId });
        var noLote = (decimal)cn.ExecuteScalar<double>(@"
            SELECT COALESCE(SUM(e.Saldo),0) FROM EstoqueLote e JOIN Lotes l ON l.Id=e.LoteId
             WHERE l.ProdutoId=@p AND l.VariacaoId=@v AND e.DepositoId=@d",
            new { p = produtoId, v = variacaoId, d = depositoId });
        // If lot balances exceed the deposit balance, this returns 0 instead of a negative number.
        // For example, a deposit of 10 with lots totalling 12 gives 0.
        return Math.Max(0m, sd - noLote);
    }

    /// <summary>Atribui a um lote um pedaço do estoque que já existia sem lote. Não soma ao produto
    /// (o saldo já está lá): grava o SALDO DO LOTE e a linha de movimentação que o Kardex mostra.
    /// A quantidade é limitada ao que ainda está sem lote. Quantidade <= 0 não faz nada.</summary>
    public static decimal ClassificarSaldoEmLote(int loteId, int produtoId, int variacaoId,
        int depositoId, decimal quantidade)
    {
        // The return value is the quantity actually classified, and 0 means nothing was written.
        if (loteId <= 0 || quantidade <= 0) return 0;
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();
        // The unassigned balance is read on its own connection before this transaction starts.
        var aClassificar = Math.Min(quantidade, SaldoSemLote(produtoId, variacaoId, depositoId));
        if (aClassificar <= 0) return 0;
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // This upsert adds to the balance for the (LoteId, DepositoId) pair, so the conflict
        // target needs a unique key on those two columns.
        cn.Execute(@"INSERT INTO EstoqueLote (LoteId, DepositoId, Saldo) VALUES (@l,@d,@q)
                     ON CONFLICT (LoteId, DepositoId) DO UPDATE SET Saldo = EstoqueLote.Saldo + @q",
            new { l = loteId, d = depositoId, q = (double)aClassificar }, tx);
        var saldoProduto = cn.ExecuteScalar<double>("SELECT COALESCE(Saldo,0) FROM Produtos WHERE Id=@id",
            new { id = produtoId }, tx);
        // SaldoAnterior and SaldoNovo both receive the current product balance, so the Kardex
        // shows the quantity without changing the product total. Origin 'Lote' is what Analisar
        // ignores and what ExcluirSemUso deletes.
        cn.Execute(@"INSERT INTO MovimentacoesEstoque
            (ProdutoId, VariacaoId, DepositoId, LoteId, Data, Tipo, Origem, Quantidade, SaldoAnterior, SaldoNovo, CustoUnitario, Motivo, Usuario, Documento)
            VALUES (@p,@v,@d,@l,@data,'A','Lote',@q,@s,@s,0,@motivo,@u,'')",
            new { p = produtoId, v = variacaoId, d = depositoId, l = loteId,
                  data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), q = (double)aClassificar, s = saldoProduto,
                  motivo = "Classificação de estoque existente em lote", u = Sessao.Usuario }, tx);
        tx.Commit();
        return aClassificar;
    }

    /// <summary>Resultado da análise de um lote. Só é excluível quando não há rastro de uso:
    /// movimentações (fora classificação/encerramento) ou itens de compra contam como uso.</summary>
    public sealed record AnaliseLote(int LoteId, string Numero, bool Ativo, decimal Saldo,
        bool PodeExcluir, IReadOnlyList<string> Usos);

    /// <summary>Analisa o lote numa conexão própria, sem transação.</summary>
    public static AnaliseLote Analisar(int loteId)
    {
        using var cn = Db.Abrir();
        return Analisar(cn, null, loteId);
    }

    /// <summary>Conta os vínculos de um lote para decidir entre excluir e encerrar. Usada pelas duas
    /// operações, que rodam em transação para a decisão e a ação não se invalidarem entre si.</summary>
    private static AnaliseLote Analisar(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx, int loteId)
    {
        var lote = cn.QueryFirstOrDefault<Lote>("SELECT * FROM Lotes WHERE Id=@id", new { id = loteId }, tx)
            ?? throw new InvalidOperationException("Lote não encontrado. Ele pode ter sido excluído por outra pessoa.");
        // Classification and closing movements are left out so they never block deletion. An empty
        // Origem is shown as "Movimento". Each entry looks like "Venda (3)", with the largest
        // count first.
        var usos = cn.Query<(string Origem, long Qtd)>(@"
            SELECT COALESCE(NULLIF(Origem,''),'Movimento') AS Origem, COUNT(*) AS Qtd
              FROM MovimentacoesEstoque WHERE LoteId=@id AND Origem NOT IN ('Lote','Lote encerrado')
             GROUP BY 1 ORDER BY 2 DESC", new { id = loteId }, tx)
            .Select(u => $"{u.Origem} ({u.Qtd})").ToList();
        // Vínculo de documento (compra): conta como uso mesmo quando ainda não gerou linha no Kardex.
        var itensCompra = cn.ExecuteScalar<long>(@"
            SELECT COUNT(*) FROM CompraItens
             WHERE LoteId=@id OR (RefId=@p AND COALESCE(VariacaoId,0)=@v AND LOWER(TRIM(LoteNumero))=LOWER(TRIM(@n)) AND TRIM(@n) <> '')",
            new { id = loteId, p = lote.ProdutoId, v = lote.VariacaoId, n = lote.Numero }, tx);
        if (itensCompra > 0) usos.Add($"Nota de entrada ({itensCompra})");
        var saldo = (decimal)cn.ExecuteScalar<double>(
            "SELECT COALESCE(SUM(Saldo),0) FROM EstoqueLote WHERE LoteId=@id", new { id = loteId }, tx);
        return new AnaliseLote(lote.Id, lote.Numero, lote.Ativo, saldo, PodeExcluir: usos.Count == 0, usos);
    }

    /// <summary>Exclui o lote de verdade. Só passa se não houver vínculo nenhum; caso contrário lança
    /// uma exceção com os usos encontrados. Remove o saldo do lote e as movimentações de
    /// classificação/encerramento, e registra a exclusão na auditoria.</summary>
    public static AnaliseLote ExcluirSemUso(int loteId)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        // Trava o lote e seus saldos antes da decisão: leitura e exclusão no mesmo travamento.
        cn.Execute("SELECT Id FROM Lotes WHERE Id=@id FOR UPDATE", new { id = loteId }, tx);
        cn.Execute("SELECT LoteId FROM EstoqueLote WHERE LoteId=@id FOR UPDATE", new { id = loteId }, tx);
        var analise = Analisar(cn, tx, loteId);
        if (!analise.PodeExcluir)
            throw new InvalidOperationException(
                $"O lote {analise.Numero} já foi usado ({string.Join(", ", analise.Usos)}) e não pode ser excluído. Use \"Encerrar lote\".");
        // Balance rows and classification/closing movements are removed before the lot row, so no
        // remaining row refers to the deleted lot.
        cn.Execute("DELETE FROM EstoqueLote WHERE LoteId=@id", new { id = loteId }, tx);
        cn.Execute("DELETE FROM MovimentacoesEstoque WHERE LoteId=@id AND Origem IN ('Lote','Lote encerrado')",
            new { id = loteId }, tx);
        cn.Execute("DELETE FROM Lotes WHERE Id=@id", new { id = loteId }, tx);
        tx.Commit();
        // The audit entry is written after the commit, outside the transaction, so a failure here
        // does not undo the deletion.
        AuditoriaRepositorio.Registrar("Produtos", "EXCLUIR", "Lote", loteId,
            "Excluiu o lote \"" + analise.Numero + "\" (sem uso)",
            "Saldo devolvido para sem lote: " + analise.Saldo.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
        return analise;
    }

    /// <summary>Encerra o lote: o saldo de cada depósito volta para "sem lote" com registro no Kardex,
    /// e o lote fica inativo. Nada é apagado.</summary>
    public static AnaliseLote Encerrar(int loteId)
    {
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        var lote = cn.QueryFirstOrDefault<Lote>("SELECT * FROM Lotes WHERE Id=@id FOR UPDATE", new { id = loteId }, tx)
            ?? throw new InvalidOperationException("Lote não encontrado. Ele pode ter sido excluído por outra pessoa.");
        // Only non-zero balances are read, and negative ones are included. The movement records
        // Math.Abs of each balance.
        var saldos = cn.Query<(int DepositoId, double Saldo)>(
            "SELECT DepositoId, Saldo FROM EstoqueLote WHERE LoteId=@id AND Saldo <> 0 FOR UPDATE",
            new { id = loteId }, tx).ToList();
        var agora = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        foreach (var (dep, saldo) in saldos)
        {
            // When the lot has a variation, the variation balance is logged; otherwise the product
            // balance is used. Either way, SaldoAnterior and SaldoNovo stay equal.
            var saldoProd = cn.ExecuteScalar<double>(
                lote.VariacaoId > 0 ? "SELECT COALESCE(Saldo,0) FROM ProdutoVariacoes WHERE Id=@v"
                                    : "SELECT COALESCE(Saldo,0) FROM Produtos WHERE Id=@p",
                new { p = lote.ProdutoId, v = lote.VariacaoId }, tx);
            cn.Execute("UPDATE EstoqueLote SET Saldo=0 WHERE LoteId=@id AND DepositoId=@d",
                new { id = loteId, d = dep }, tx);
            cn.Execute(@"INSERT INTO MovimentacoesEstoque
                (ProdutoId, VariacaoId, DepositoId, LoteId, Data, Tipo, Origem, Quantidade, SaldoAnterior, SaldoNovo, CustoUnitario, Motivo, Usuario, Documento)
                VALUES (@p,@v,@d,@l,@data,'A','Lote encerrado',@q,@s,@s,0,@motivo,@u,'')",
                new { p = lote.ProdutoId, v = lote.VariacaoId, d = dep, l = loteId, data = agora,
                      q = Math.Abs(saldo), s = saldoProd,
                      motivo = "Encerramento do lote " + lote.Numero + ": saldo volta para sem lote", u = Sessao.Usuario }, tx);
        }
        cn.Execute("UPDATE Lotes SET Ativo=0 WHERE Id=@id", new { id = loteId }, tx);
        // The analysis runs after deactivation and zeroing, so its Ativo is false and its Saldo is
        // 0. That is why Saldo is replaced afterwards.
        var analise = Analisar(cn, tx, loteId);
        tx.Commit();
        // This sums the signed balances, so negative deposits reduce the total. For example, 5 and
        // -2 give 3.
        decimal liberado = Convert.ToDecimal(saldos.Sum(s => s.Saldo));
        AuditoriaRepositorio.Registrar("Produtos", "EDITAR", "Lote", loteId,
            "Encerrou o lote \"" + lote.Numero + "\"",
            "Saldo devolvido para sem lote: " + liberado.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
        // O saldo devolvido é o que foi liberado no encerramento.
        return analise with { Saldo = liberado };
    }

    /// <summary>Reativa um lote encerrado.</summary>
    public static void Reativar(int loteId)
    {
        using var cn = Db.Abrir();
        // RETURNING yields null only when no row has that Id. An already active lot still gets
        // updated and audited.
        var numero = cn.ExecuteScalar<string?>("UPDATE Lotes SET Ativo=1 WHERE Id=@id RETURNING Numero", new { id = loteId })
            ?? throw new InvalidOperationException("Lote não encontrado."); // lote removido por outra pessoa
        AuditoriaRepositorio.Registrar("Produtos", "EDITAR", "Lote", loteId,
            "Reativou o lote \"" + numero + "\"", "");
    }

    /// <summary>Lista os lotes de um produto, com o saldo em estoque de cada lote.</summary>
    public static IReadOnlyList<Lote> Listar(int produtoId)
    {
        using var cn = Db.Abrir();
        // Active lots come first, then lots ordered by validity date, with Id breaking ties.
        return cn.Query<Lote>(@"
            SELECT l.*, COALESCE((SELECT SUM(e.Saldo) FROM EstoqueLote e WHERE e.LoteId = l.Id), 0) AS Saldo
              FROM Lotes l
             WHERE l.ProdutoId=@p
             ORDER BY l.Ativo DESC, " + ValidadeOrd + ", l.Id",
            new { p = produtoId }).ToList();
    }

    /// <summary>Saldo total do lote em todos os depósitos.</summary>
    public static decimal SaldoTotal(int loteId)
    {
        using var cn = Db.Abrir();
        return (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(SUM(Saldo),0) FROM EstoqueLote WHERE LoteId=@id", new { id = loteId });
    }

    /// <summary>Lotes com saldo do produto/variação/depósito, em ordem F.E.F.O. (o que vence primeiro),
    /// e, entre os de mesma validade, o mais antigo. Validade vazia fica por último.</summary>
    public static IReadOnlyList<Lote> Fefo(int produtoId, int variacaoId, int depositoId)
    {
        // A deposit of 0 or less falls back to the default deposit here. ValidadeMaisProxima
        // instead treats it as all deposits.
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();
        using var cn = Db.Abrir();
        // Only lots with a positive balance in this deposit are listed. Within the same validity,
        // the lower Id comes first.
        return cn.Query<Lote>(@"
            SELECT l.*, COALESCE(e.Saldo,0) AS Saldo
              FROM Lotes l JOIN EstoqueLote e ON e.LoteId = l.Id
             WHERE l.ProdutoId=@p AND l.VariacaoId=@v AND e.DepositoId=@d AND e.Saldo > 0
             ORDER BY " + ValidadeOrd + ", l.Id",
            new { p = produtoId, v = variacaoId, d = depositoId }).ToList();
    }

    /// <summary>O primeiro lote que a F.E.F.O. indica tem data de validade no passado.
    /// Na F.E.F.O. o lote vencido é o que SAI primeiro — usar a frase "com o lote vencido"
    /// nesse caso seria o contrário da realidade.</summary>
    public static bool PrimeiroLoteVencido(int produtoId, int variacaoId, int depositoId)
    {
        var lotes = Fefo(produtoId, variacaoId, depositoId);
        if (lotes.Count == 0) return false;
        // Only the first FEFO lot is checked. A blank or unparseable date counts as not expired.
        var val = lotes[0].Validade;
        if (string.IsNullOrWhiteSpace(val)) return false;
        // Lote.Validade guarda dd/MM/yyyy; valida a data pela cultura pt-BR
        return System.DateTime.TryParseExact(val, "dd/MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
                   System.Globalization.DateTimeStyles.None, out var dt) && dt.Date < DateTime.Now.Date;
    }

    // Validades para os alertas de vencimento: lotes com validade e saldo, mais produtos sem
    // controle de lote, ativos, com validade padrão e saldo. Ordena pela validade como data.
    private static string SqlValidadeUnion(string filtroLote, string filtroProduto)
    {
        var vLote = ValidadeOrd;
        var vProd = OrdData("p.ValidadePadrao");
        // Both SELECTs must list the same columns in the same order. Product rows are marked by Id
        // 0 and VariacaoId 0. The final ORDER BY applies to the whole union. The filter arguments
        // are inserted into the SQL text as they are, so they must be fixed fragments.
        return $@"
            SELECT l.Id, l.ProdutoId, l.VariacaoId, l.Numero, l.Fabricacao, l.Validade, l.CriadoEm,
                   p.Nome AS ProdutoNome,
                   COALESCE((SELECT SUM(e.Saldo) FROM EstoqueLote e WHERE e.LoteId=l.Id),0) AS Saldo,
                   ({vLote}) AS ord
              FROM Lotes l JOIN Produtos p ON p.Id = l.ProdutoId
             WHERE COALESCE(l.Validade,'') <> ''
               AND ({vLote}) {filtroLote}
               AND COALESCE((SELECT SUM(e.Saldo) FROM EstoqueLote e WHERE e.LoteId=l.Id),0) > 0
            UNION ALL
            SELECT 0 AS Id, p.Id AS ProdutoId, 0 AS VariacaoId, '' AS Numero, '' AS Fabricacao,
                   p.ValidadePadrao AS Validade, '' AS CriadoEm,
                   p.Nome AS ProdutoNome, p.Saldo AS Saldo,
                   ({vProd}) AS ord
              FROM Produtos p
             WHERE COALESCE(p.ControlaLote,0) = 0
               AND COALESCE(p.ValidadePadrao,'') <> ''
               AND COALESCE(p.Ativo,0) <> 0
               AND p.Saldo > 0
               AND ({vProd}) {filtroProduto}
            ORDER BY ord, ProdutoNome";
    }

    // (hojeIso, limiteIso) = faixa de "a vencer", já no formato yyyy-MM-dd.
    public static IReadOnlyList<Lote> AVencer(string hojeIso, string? limiteIso)
    {
        using var cn = Db.Abrir();
        // BETWEEN includes both ends. A null limiteIso makes the comparison unknown, so no rows
        // are returned.
        return cn.Query<Lote>(SqlValidadeUnion("BETWEEN @hoje AND @limite", "BETWEEN @hoje AND @limite"),
            new { hoje = hojeIso, limite = limiteIso }).ToList();
    }

    public static string? ValidadeMaisProxima(int produtoId, int variacaoId, int depositoId)
    {
        using var cn = Db.Abrir();
        var controlaLote = cn.ExecuteScalar<int>(
            "SELECT COALESCE(ControlaLote,0) FROM Produtos WHERE Id=@p", new { p = produtoId });
        // For lot-controlled products, this takes the earliest validity among lots with a positive
        // balance. A depositId of 0 or less searches every deposit.
        if (controlaLote != 0)
        {
            // produto com lote: lotes com saldo do depósito (todos quando depósito <= 0)
            return cn.ExecuteScalar<string?>(@"
                SELECT l.Validade FROM Lotes l
                  JOIN EstoqueLote e ON e.LoteId = l.Id
                 WHERE l.ProdutoId=@p AND COALESCE(l.VariacaoId,0)=@v
                   AND COALESCE(l.Validade,'') <> '' AND e.Saldo > 0
                   AND (@d <= 0 OR e.DepositoId=@d)
                 ORDER BY " + OrdData("l.Validade") + @" LIMIT 1",
                new { p = produtoId, v = variacaoId, d = depositoId });
        }
        // produto simples: validade do cadastro do produto
        return cn.ExecuteScalar<string?>(
            "SELECT NULLIF(ValidadePadrao,'') FROM Produtos WHERE Id=@p AND Saldo > 0", new { p = produtoId });
    }

    public static bool EstaVencido(int produtoId, int variacaoId, int depositoId)
    {
        var v = ValidadeMaisProxima(produtoId, variacaoId, depositoId);
        // A null, blank or unparseable date counts as not expired. A product whose validity is
        // today is still not expired; only dates before today count.
        return !string.IsNullOrWhiteSpace(v) &&
               DateTime.TryParseExact(v, "dd/MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
                   System.Globalization.DateTimeStyles.None, out var d) && d.Date < DateTime.Now.Date;
    }

    public static IReadOnlyList<Lote> TodosComValidade()
    {
        using var cn = Db.Abrir();
        // This comparison accepts every key, because empty validities are already filtered out
        // inside the union.
        return cn.Query<Lote>(SqlValidadeUnion(">= '0001-01-01'", ">= '0001-01-01'")).ToList();
    }

    public static IReadOnlyList<Lote> ComSaldo()
    {
        using var cn = Db.Abrir();
        // The balance is summed across all deposits, and only lots with a positive total are
        // listed.
        return cn.Query<Lote>(@"
            SELECT l.*, p.Nome AS ProdutoNome, COALESCE((SELECT SUM(e.Saldo) FROM EstoqueLote e WHERE e.LoteId=l.Id),0) AS Saldo
              FROM Lotes l JOIN Produtos p ON p.Id = l.ProdutoId
             WHERE COALESCE((SELECT SUM(e.Saldo) FROM EstoqueLote e WHERE e.LoteId=l.Id),0) > 0
             ORDER BY p.Nome, " + ValidadeOrd).ToList();
    }

    public static (int Vencidos, int AVencer) ContarAlertas(int diasAVencer = 30)
    {
        // a vencer = de hoje até hoje + N dias; vencidos = antes de hoje
        var hoje = DateTime.Now.Date;
        // Expired means strictly before today, and "a vencer" runs from today to today + N, both
        // ends included, so the two counts never overlap. For example, with N = 30, a lot expiring
        // today is counted as "a vencer".
        var d = Vencidos(hoje.ToString("yyyy-MM-dd")).Count;
        var a = AVencer(hoje.ToString("yyyy-MM-dd"), hoje.AddDays(diasAVencer).ToString("yyyy-MM-dd")).Count;
        return (d, a);
    }

    public static IReadOnlyList<Lote> Vencidos(string hojeIso)
    {
        using var cn = Db.Abrir();
        return cn.Query<Lote>(SqlValidadeUnion("< @hoje", "< @hoje"), new { hoje = hojeIso }).ToList();
    }
}

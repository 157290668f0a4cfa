/*
 * Keeps stock balances at four levels (product total, variation, per-deposit, per-lot) and logs
 * every change as a row in MovimentacoesEstoque. Registrar is the core step: it works on a
 * caller's open connection and transaction, applies a signed delta to each balance and then
 * inserts the movement. The public entry points open their own transaction, resolve names, call
 * Registrar, commit, and only then write an audit entry. BaixarFefo splits one outflow into
 * several Registrar calls by lot expiry, and Historico, Pagina and Contar read the logged
 * movements back.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class MovimentacaoEstoqueRepositorio
{
    /// <summary>
    /// Quantidade is stored unsigned; the direction is carried by Tipo, with SaldoAnterior and
    /// SaldoNovo showing the effect.
    /// </summary>
    private const string SqlInsert = @"
        INSERT INTO MovimentacoesEstoque
            (ProdutoId, VariacaoId, DepositoId, LoteId, Data, Tipo, Origem, Quantidade, SaldoAnterior, SaldoNovo, CustoUnitario, Motivo, Usuario, Documento)
        VALUES
            (@ProdutoId, @VariacaoId, @DepositoId, @LoteId, @Data, @Tipo, @Origem, @Quantidade, @SaldoAnterior, @SaldoNovo, @CustoUnitario, @Motivo, @Usuario, @Documento)";

    /// <summary>
    /// Upsert keyed on (ProdutoId, VariacaoId, DepositoId): the first movement creates the row with
    /// Saldo equal to the delta, so a first outflow leaves a negative deposit balance.
    /// </summary>
    private const string SqlSaldoDeposito = @"
        INSERT INTO EstoqueDeposito (ProdutoId, VariacaoId, DepositoId, Saldo)
        VALUES (@ProdutoId, @VariacaoId, @DepositoId, @Delta)
        ON CONFLICT (ProdutoId, VariacaoId, DepositoId) DO UPDATE SET Saldo = EstoqueDeposito.Saldo + @Delta";

    // Saldo do lote por depósito: nasce com o delta da entrada e é baixado na saída.
    private const string SqlSaldoLote = @"
        INSERT INTO EstoqueLote (LoteId, DepositoId, Saldo)
        VALUES (@LoteId, @DepositoId, @Delta)
        ON CONFLICT (LoteId, DepositoId) DO UPDATE SET Saldo = EstoqueLote.Saldo + @Delta";

    /// <summary>
    /// SQL ORDER BY expression that turns a DD/MM/AAAA text validity into AAAA-MM-DD so it sorts as
    /// text in date order; an empty or null validity becomes a far-future value and sorts last.
    /// </summary>
    private const string ValidadeOrdLote =
        "CASE WHEN COALESCE(l.Validade,'')='' THEN '9999-12-31' " +
        "ELSE (substr(l.Validade,7,4)||'-'||substr(l.Validade,4,2)||'-'||substr(l.Validade,1,2)) END";

    /// <summary>
    /// Callers append their own ORDER BY and LIMIT; VariacaoDescricao is empty for movements with
    /// no variation.
    /// </summary>
    private const string SqlSelectComVariacao = @"
        SELECT m.*, COALESCE(v.Descricao,'') AS VariacaoDescricao
        FROM MovimentacoesEstoque m
        LEFT JOIN ProdutoVariacoes v ON v.Id = m.VariacaoId
        WHERE m.ProdutoId=@id";

    /// <summary>
    /// delta is signed (positive adds, negative removes); variacaoId, depositoId and loteId of 0
    /// mean none or the default.
    /// </summary>
    public static void Registrar(System.Data.IDbConnection cn, System.Data.IDbTransaction tx, int produtoId,
        decimal delta, string tipo, string origem, string motivo, string usuario,
        decimal custo = 0, string documento = "", int variacaoId = 0,
        int depositoId = 0, int loteId = 0)
    {
        // Zero deltas and invalid products write nothing, so no empty movement rows are logged.
        if (produtoId <= 0 || delta == 0) return;

        // Depósito não informado cai no depósito padrão
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();

        decimal novo;
        decimal anterior;
        // With a variation, the variation balance is the one moved and the product total is
        // recomputed as the sum of all its variations' balances.
        if (variacaoId > 0)
        {
            // Saldo total da variação
            novo = (decimal)cn.ExecuteScalar<double>(
                "UPDATE ProdutoVariacoes SET Saldo = Saldo + @delta WHERE Id=@vid RETURNING Saldo",
                new { delta = (double)delta, vid = variacaoId }, tx);
            // The previous balance is derived from the returned one: a balance of 10 with delta -3
            // returns 7, so anterior is 10.
            anterior = novo - delta;
            cn.Execute(
                "UPDATE Produtos SET Saldo = (SELECT COALESCE(SUM(Saldo),0) FROM ProdutoVariacoes WHERE ProdutoId=@id) WHERE Id=@id",
                new { id = produtoId }, tx);
        }
        else
        {
            novo = (decimal)cn.ExecuteScalar<double>(
                "UPDATE Produtos SET Saldo = Saldo + @delta WHERE Id=@id RETURNING Saldo",
                new { delta = (double)delta, id = produtoId }, tx);
            anterior = novo - delta;
        }

        // Saldo no depósito (espelha o estoque total: produto+variação)
        cn.Execute(SqlSaldoDeposito,
            new { ProdutoId = produtoId, VariacaoId = variacaoId, DepositoId = depositoId, Delta = (double)delta }, tx);

        // Saldo no lote (se informado); entrada reativa o lote
        if (loteId > 0)
        {
            // The lot balance is kept per deposit, separate from the deposit total updated above.
            cn.Execute(SqlSaldoLote,
                new { LoteId = loteId, DepositoId = depositoId, Delta = (double)delta }, tx);
            // Any positive movement into a lot marks an inactive lot active again.
            if (delta > 0)
                cn.Execute("UPDATE Lotes SET Ativo=1 WHERE Id=@id AND Ativo=0", new { id = loteId }, tx);
        }

        // The movement row is inserted last, after every balance it describes has been updated in
        // the same transaction.
        cn.Execute(SqlInsert, new MovimentacaoEstoque
        {
            ProdutoId = produtoId,
            VariacaoId = variacaoId,
            DepositoId = depositoId,
            LoteId = loteId,
            Data = Agora(),
            Tipo = tipo,
            Origem = origem,
            Quantidade = Math.Abs(delta),
            SaldoAnterior = anterior,
            SaldoNovo = novo,
            CustoUnitario = custo,
            Motivo = motivo,
            Usuario = usuario,
            Documento = documento
        }, tx);
    }

    /// <summary>
    /// Baixa FEFO: consome primeiro os lotes do depósito com saldo, na ordem do
    /// vencimento mais próximo (validade vazia por último); se o lote não cobrir tudo,
    /// atravessa para o próximo lote; a sobra sem lote baixa com LoteId=0.
    /// Cada parte vira uma movimentação S (1 registro por lote). Produto que não
    /// controla lote cai na baixa simples (LoteId=0).
    /// </summary>
    public static void BaixarFefo(System.Data.IDbConnection cn, System.Data.IDbTransaction tx,
        int produtoId, int variacaoId, int depositoId, decimal quantidade,
        string origem, string motivo, string usuario, string documento = "")
    {
        // Non-positive quantities are ignored; the quantity is a magnitude and is negated when
        // passed to Registrar.
        if (produtoId <= 0 || quantidade <= 0) return;
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();

        // A product with a null ControlaLote is treated as not lot-controlled.
        int controla = cn.ExecuteScalar<int>("SELECT COALESCE(ControlaLote,0) FROM Produtos WHERE Id=@id",
            new { id = produtoId }, tx);
        if (controla == 0)
        {
            // Produto sem controle de lote: baixa simples
            Registrar(cn, tx, produtoId, -quantidade, "S", origem, motivo, usuario, 0, documento,
                variacaoId, depositoId, 0);
            return;
        }

        // Lotes do depósito com saldo, FEFO: vencimento DD/MM/AAAA normalizado em AAAA-MM-DD
        // (validade vazia por último); se cobre tudo, uma parte; senão atravessa.
        var partes = cn.Query<LoteSaldoRow>($@"
            SELECT l.Id AS Id, e.Saldo AS Saldo
              FROM Lotes l JOIN EstoqueLote e ON e.LoteId = l.Id
             WHERE l.ProdutoId=@p AND l.VariacaoId=@v AND e.DepositoId=@d AND e.Saldo > 0
             ORDER BY {ValidadeOrdLote}, l.Id",
            new { p = produtoId, v = variacaoId, d = depositoId }, tx).ToList();

        // Example: lots holding 4 and 10 and a quantity of 6 give two movements, -4 on the first
        // lot and -2 on the second; lots holding 5 in total with a quantity of 8 leave 3 for the
        // lot-less movement below.
        decimal resto = quantidade;
        foreach (var parte in partes)
        {
            if (resto <= 0) break;
            // Lot balances were read once before the loop; each lot appears once in the list, so
            // each is drawn from only once.
            decimal qLote = Math.Min((decimal)parte.Saldo, resto);
            Registrar(cn, tx, produtoId, -qLote, "S", origem, motivo, usuario, 0, documento,
                variacaoId, depositoId, parte.Id);
            resto -= qLote;
        }

        // Sobra sem lote disponível: baixa sem lote (LoteId=0)
        if (resto > 0)
            Registrar(cn, tx, produtoId, -resto, "S", origem, motivo, usuario, 0, documento,
                variacaoId, depositoId, 0);
    }

    /// <summary>
    /// Row shape for the FEFO query; Saldo comes back as double and is converted to decimal when
    /// used.
    /// </summary>
    private sealed class LoteSaldoRow
    {
        public int Id { get; set; }
        public double Saldo { get; set; }
    }

    /// <summary>
    /// The sign is forced from the magnitude, so Entrada always adds and Saida always removes,
    /// whatever sign the caller passes.
    /// </summary>
    public static void Entrada(int produtoId, decimal quantidade, string motivo, decimal custo = 0,
        string origem = "Manual", string documento = "")
        => ComTransacao(produtoId, Math.Abs(quantidade), "E", origem, motivo, custo, documento);

    public static void Saida(int produtoId, decimal quantidade, string motivo,
        string origem = "Manual", string documento = "")
        => ComTransacao(produtoId, -Math.Abs(quantidade), "S", origem, motivo, 0, documento);

    /// <summary>Ajusta o saldo para um valor, gravando o delta como movimentação.</summary>
    public static void Ajustar(int produtoId, decimal novoSaldo, string motivo)
    {
        // The delta is taken against the product total. Example: a balance of 12 and a target of
        // 10 log an "A" movement of -2; when they are equal, nothing is written.
        decimal atual = SaldoAtual(produtoId);
        decimal delta = novoSaldo - atual;
        if (delta == 0) return;
        ComTransacao(produtoId, delta, "A", "Ajuste", motivo, 0, "");
    }

    // ---- Por variação ----
    public static void EntradaVariacao(int produtoId, int variacaoId, decimal quantidade, string motivo,
        decimal custo = 0, string origem = "Manual", string documento = "")
        => ComTransacaoVar(produtoId, variacaoId, Math.Abs(quantidade), "E", origem, motivo, custo, documento);

    /// <summary>
    /// Same sign rules as Saida, applied through the variation path.
    /// </summary>
    public static void SaidaVariacao(int produtoId, int variacaoId, decimal quantidade, string motivo,
        string origem = "Manual", string documento = "")
        => ComTransacaoVar(produtoId, variacaoId, -Math.Abs(quantidade), "S", origem, motivo, 0, documento);

    public static void AjustarVariacao(int produtoId, int variacaoId, decimal novoSaldo, string motivo)
    {
        // The delta is taken against the variation's own balance, not the product total.
        decimal atual = SaldoAtualVariacao(variacaoId);
        decimal delta = novoSaldo - atual;
        if (delta == 0) return;
        ComTransacaoVar(produtoId, variacaoId, delta, "A", "Ajuste", motivo, 0, "");
    }

    /// <summary>
    /// Variation ids of 0 or below return 0 without querying.
    /// </summary>
    public static decimal SaldoAtualVariacao(int variacaoId)
    {
        if (variacaoId <= 0) return 0;
        using var cn = Db.Abrir();
        return (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(Saldo,0) FROM ProdutoVariacoes WHERE Id=@id",
            new { id = variacaoId });
    }

    // Aplica o delta na variação E no produto pai (coerência)
    private static void ComTransacaoVar(int produtoId, int variacaoId, decimal delta, string tipo,
        string origem, string motivo, decimal custo, string documento)
    {
        // Without a variation this reduces to the product-level path.
        if (variacaoId <= 0) { ComTransacao(produtoId, delta, tipo, origem, motivo, custo, documento); return; }
        string nome;
        string variacao;
        using (var cnInfo = Db.Abrir())
        {
            nome = cnInfo.ExecuteScalar<string>("SELECT Nome FROM Produtos WHERE Id=@id", new { id = produtoId }) ?? "";
            variacao = cnInfo.ExecuteScalar<string>("SELECT Descricao FROM ProdutoVariacoes WHERE Id=@id", new { id = variacaoId }) ?? "";
        }
        // No deposit or lot is passed, so Registrar uses the default deposit and no lot.
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        Registrar(cn, tx, produtoId, delta, tipo, origem, motivo, Sessao.Usuario, custo, documento, variacaoId);
        tx.Commit();
        // Any tipo other than "A" or "E" is labelled as an outflow in the audit text.
        string acao = tipo == "A" ? "Ajuste" : tipo == "E" ? "Entrada" : "Saída";
        // The audit entry is written after the commit, outside the transaction. The format gives
        // an explicit sign: 2.5 prints as "+2.5" and -3 as "-3".
        AuditoriaRepositorio.Registrar("Produtos", "ESTOQUE", "Produto", produtoId,
            $"{acao} de estoque em \"{nome}\" ({variacao})",
            $"Qtd {delta:+0.###;-0.###} · {origem}" + (string.IsNullOrWhiteSpace(motivo) ? "" : " · " + motivo));
    }

    /// <summary>
    /// Product-level counterpart of ComTransacaoVar: the name is read on its own connection, and
    /// the movement uses the default deposit with no variation or lot.
    /// </summary>
    private static void ComTransacao(int produtoId, decimal delta, string tipo, string origem,
        string motivo, decimal custo, string documento)
    {
        string nome;
        using (var cnN = Db.Abrir())
            nome = cnN.ExecuteScalar<string>("SELECT Nome FROM Produtos WHERE Id=@id", new { id = produtoId }) ?? "";
        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();
        Registrar(cn, tx, produtoId, delta, tipo, origem, motivo, Sessao.Usuario, custo, documento);
        tx.Commit();
        string acao = tipo == "A" ? "Ajuste" : tipo == "E" ? "Entrada" : "Saída";
        AuditoriaRepositorio.Registrar("Produtos", "ESTOQUE", "Produto", produtoId,
            acao + " de estoque em \"" + nome + "\"",
            $"Qtd {delta:+0.###;-0.###} · {origem}" + (string.IsNullOrWhiteSpace(motivo) ? "" : " · " + motivo));
    }

    /// <summary>
    /// Sets the balance of one deposit to a target value; the same delta also moves the product or
    /// variation total through Registrar.
    /// </summary>
    public static void AjustarNoDeposito(int produtoId, int variacaoId, int depositoId,
                                         decimal novoSaldo, string motivo)
    {
        if (produtoId <= 0) return;
        if (depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();

        using var cn = Db.Abrir();
        using var tx = cn.BeginTransaction();

        // Lê saldo atual no depósito e calcula delta
        decimal atual = (decimal)(cn.ExecuteScalar<double?>(
            "SELECT Saldo FROM EstoqueDeposito WHERE ProdutoId=@p AND VariacaoId=@v AND DepositoId=@d " +
            "FOR UPDATE",
            new { p = produtoId, v = variacaoId, d = depositoId }, tx) ?? 0);
        // Example: the deposit shows 7 and the target is 5, so delta is -2, and both the deposit
        // and the product total drop by 2.
        decimal delta = novoSaldo - atual;
        if (delta != 0)
            Registrar(cn, tx, produtoId, delta, "A", "Ajuste", motivo, Sessao.Usuario,
                      0, "", variacaoId, depositoId);
        tx.Commit();

        // The transaction commits even when nothing changed, but an audit entry is written only
        // for a real change.
        if (delta != 0)
            AuditoriaRepositorio.Registrar("Produtos", "ESTOQUE", "Produto", produtoId,
                "Ajuste de inventário",
                $"Qtd {delta:+0.###;-0.###} · depósito {depositoId}" +
                (string.IsNullOrWhiteSpace(motivo) ? "" : " · " + motivo));
    }

    /// <summary>
    /// Reads the product-level total, the value Ajustar compares against.
    /// </summary>
    public static decimal SaldoAtual(int produtoId)
    {
        using var cn = Db.Abrir();
        return (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(Saldo,0) FROM Produtos WHERE Id=@id",
            new { id = produtoId });
    }

    /// <summary>
    /// Newest first by Id, capped at limite rows.
    /// </summary>
    public static IReadOnlyList<MovimentacaoEstoque> Historico(int produtoId, int limite = 500)
    {
        using var cn = Db.Abrir();
        return cn.Query<MovimentacaoEstoque>(SqlSelectComVariacao + " ORDER BY m.Id DESC LIMIT @limite",
            new { id = produtoId, limite }).ToList();
    }

    public static int Contar(int produtoId)
    {
        using var cn = Db.Abrir();
        return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM MovimentacoesEstoque WHERE ProdutoId=@id",
            new { id = produtoId });
    }

    /// <summary>
    /// Pages are 1-based: page 3 of size 20 skips 40 rows, and page 0 or below is clamped to offset
    /// 0.
    /// </summary>
    public static IReadOnlyList<MovimentacaoEstoque> Pagina(int produtoId, int pagina, int tamanho)
    {
        int offset = Math.Max(0, (pagina - 1) * tamanho);
        using var cn = Db.Abrir();
        return cn.Query<MovimentacaoEstoque>(SqlSelectComVariacao + " ORDER BY m.Id DESC LIMIT @tamanho OFFSET @offset",
            new { id = produtoId, tamanho, offset }).ToList();
    }

    /// <summary>
    /// Local time as dd/MM/yyyy HH:mm text, so movement dates have minute precision.
    /// </summary>
    private static string Agora() => DateTime.Now.ToString("dd/MM/yyyy HH:mm");
}

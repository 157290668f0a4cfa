using System.Data;
using Dapper;
using QuaviVex.Core.Models;
using Npgsql;

namespace QuaviVex.Core.Data;

public static class BancoRepositorio
{
    // Quem cria uma venda (Pagamento, com PDV aberto em dinheiro+banco) passa a conexão + transação dela: o
    // movimento bancário é OBRIGATÓRIO e dentro da MESMA transação — se falhar, a venda inteira é desfeita
    // (nada de venda sumir do dia contabilizado porque o movimento falhou no meio).
    public static int Registrar(MovimentoBancario m, IDbConnection? cn = null, IDbTransaction? tx = null)
    {
        const string sql = @"
            INSERT INTO MovimentosBancarios (Data, Banco, Tipo, Descricao, Valor, ContaId, TituloId, Origem, RefTransferencia, ValorBruto, Taxa, Operadora, SessaoId)
            VALUES (@Data, @Banco, @Tipo, @Descricao, @Valor, @ContaId, @TituloId, @Origem, @RefTransferencia, @ValorBruto, @Taxa, @Operadora, @SessaoId) RETURNING Id;";
        if (cn != null) return cn.ExecuteScalar<int>(sql, m, tx);
        using var c = Db.Abrir();
        return c.ExecuteScalar<int>(sql, m);
    }

    public static (IReadOnlyList<MovimentoBancario> Itens, decimal SaldoInicial, decimal Entradas, decimal Saidas, decimal Saldo) Listar(int contaId, string? termo = null, DateTime? de = null, DateTime? ate = null, int limite = 500)
    {
        termo = (termo ?? "").Trim();
        var filtros = new List<string>();
        if (contaId > 0) filtros.Add("ContaId=@contaId");
        if (termo.Length > 0) filtros.Add("(LOWER(Descricao) LIKE LOWER(@like) OR LOWER(Banco) LIKE LOWER(@like))");
        var where = filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) : "";
        var p = new { contaId, like = "%" + termo + "%", limite };

        using var c = Db.Abrir();
        var lim = de == null && ate == null ? " LIMIT @limite" : "";
        var itens = c.Query<MovimentoBancario>($"SELECT * FROM MovimentosBancarios {where} ORDER BY Id DESC{lim}", p).ToList()
                      .Where(m => DentroPeriodo(m.Data, de, ate)).Take(limite).ToList();
        var entradas = itens.Where(m => m.Tipo == "ENTRADA").Sum(m => m.Valor);
        var saidas   = itens.Where(m => m.Tipo == "SAIDA").Sum(m => m.Valor);
        decimal saldoInicial, saldo;
        if (contaId > 0)
        {
            saldoInicial = c.ExecuteScalar<decimal>("SELECT COALESCE(SaldoInicial,0) FROM ContasBancarias WHERE Id=@id", new { id = contaId });
            saldo        = ContaBancariaRepositorio.SaldoAtual(c, contaId);
        }
        else
        {
            saldoInicial = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(SaldoInicial),0) FROM ContasBancarias WHERE Ativo=1");
            var todasEntr = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios WHERE Tipo='ENTRADA'");
            var todasSaid = c.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios WHERE Tipo='SAIDA'");
            saldo        = saldoInicial + todasEntr - todasSaid;
        }
        return (itens, saldoInicial, entradas, saidas, saldo);
    }

    private static bool DentroPeriodo(string dataTexto, DateTime? de, DateTime? ate)
    {
        if (de == null && ate == null) return true;
        // Data do lançamento vem como "dd/MM/yyyy" (ou "yyyy-MM-dd").
        // Um texto que não parseia NÃO deve sumir da tela por causa do filtro de período.
        if (!DateTime.TryParseExact(dataTexto, new[] { "dd/MM/yyyy", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return true;
        if (de != null && d.Date < de.Value.Date) return false;
        if (ate != null && d.Date > ate.Value.Date) return false;
        return true;
    }

    /// <summary>Transfere valor entre duas contas: gera uma SAIDA na origem e uma ENTRADA no destino, amarradas (mesmo RefTransferencia).</summary>
    public static void Transferir(int deContaId, int paraContaId, decimal valor, string data, string descricao)
    {
        if (deContaId <= 0 || paraContaId <= 0 || deContaId == paraContaId) throw new InvalidOperationException("Selecione duas contas diferentes para a transferência.");
        if (valor <= 0) throw new InvalidOperationException("Informe um valor maior que zero.");
        var nomeDe   = ContaBancariaRepositorio.Obter(deContaId)?.Rotulo ?? "";
        var nomePara = ContaBancariaRepositorio.Obter(paraContaId)?.Rotulo ?? "";
        var d = string.IsNullOrWhiteSpace(descricao) ? "Transferência entre contas" : descricao.Trim();
        using var c = Db.Abrir();
        using var tx = c.BeginTransaction();
        try
        {
            var idSaida = Registrar(new MovimentoBancario { Data = data, Banco = nomeDe,   Tipo = "SAIDA",   Valor = valor, ContaId = deContaId,  Origem = "TRANSFERENCIA", Descricao = d + " → " + nomePara }, c, tx);
            Registrar(new MovimentoBancario { Data = data, Banco = nomePara, Tipo = "ENTRADA", Valor = valor, ContaId = paraContaId, Origem = "TRANSFERENCIA", Descricao = d + " ← " + nomeDe, RefTransferencia = idSaida }, c, tx);
            // Amarra o lado da saída para o estorno poder achar a entrada (RefTransferencia aponta para a saída, que é o primeiro).
            c.Execute("UPDATE MovimentosBancarios SET RefTransferencia=@ref WHERE Id=@id", new { id = idSaida, @ref = idSaida }, tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    public static void Excluir(int id)
    {
        using var c = Db.Abrir();
        var mov = c.QueryFirstOrDefault<MovimentoBancario>("SELECT * FROM MovimentosBancarios WHERE Id=@id", new { id });
        if (mov == null) return;
        var motivo = MotivoNaoExcluir(c, mov);
        if (motivo != null) throw new InvalidOperationException(motivo);

        using var tx = c.BeginTransaction();
        try
        {
            // Transferência: remove os dois lados juntos. Se NÃO era transferência, sai só o próprio lançamento.
            var idsParaApagar = mov.RefTransferencia > 0
                ? c.Query<int>("SELECT Id FROM MovimentosBancarios WHERE Id=@g OR RefTransferencia=@g", new { g = mov.RefTransferencia }, tx).ToArray()
                : new[] { id };

            // Vendas (VendaPagamentos) e recebíveis de cartão (RecebiveisCartao) apontam para este lançamento.
            // Se o lançamento for apagado sem limpar essas referências, fica uma venda marcada como "conciliada"
            // apontando para um lançamento que não existe mais. Limpa primeiro.
            c.Execute("UPDATE VendaPagamentos SET Conciliado=0, MovBancarioId=0 WHERE MovBancarioId = ANY(@ids)", new { ids = idsParaApagar }, tx);
            c.Execute("UPDATE RecebiveisCartao SET Status='PREVISTO', MovBancarioId=0 WHERE MovBancarioId = ANY(@ids)", new { ids = idsParaApagar }, tx);

            c.Execute("DELETE FROM MovimentosBancarios WHERE Id = ANY(@ids)", new { ids = idsParaApagar }, tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        AuditoriaRepositorio.Registrar("Movimentação Bancária", "EXCLUIR", "MovimentoBancario", id,
            $"Excluiu lançamento bancário de R$ {mov.Valor:N2} ({mov.Tipo})",
            $"{mov.Data} · {mov.Banco} · {mov.Descricao} · Origem {mov.Origem}");
    }

    /// <summary>Por que o lançamento NÃO pode ser apagado (null = pode). Mostra o botão "Excluir" só quando isto dá null — assim o usuário não vê um botão que falha.</summary>
    public static string? MotivoNaoExcluir(int id)
    {
        using var c = Db.Abrir();
        var mov = c.QueryFirstOrDefault<MovimentoBancario>("SELECT * FROM MovimentosBancarios WHERE Id=@id", new { id });
        return mov == null ? null : MotivoNaoExcluir(c, mov);
    }

    /// <summary>Regras reais da exclusão: lançamento vindo de título, de estorno automático ou dentro de caixa fechado não pode ser apagado por aqui.</summary>
    private static string? MotivoNaoExcluir(IDbConnection cn, MovimentoBancario mov)
    {
        // Veio de um título (venda ou conta a pagar/receber): quem desfaz a baixa é o estorno no
        // Caixa a Receber / Caixa a Pagar, que acerta título, caixa e banco juntos.
        if (mov.TituloId > 0)
            return "Este lançamento veio do recebimento/pagamento de um título (venda ou conta) e não pode ser apagado aqui.\n\nPara desfazer, estorne a baixa em Contas a Receber / Contas a Pagar (ou cancele a venda): assim o título, o caixa e o banco ficam certos juntos.";
        // Estorno que o próprio sistema criou (venda/título de caixa já fechado).
        if (string.Equals(mov.Origem, "ESTORNO", StringComparison.OrdinalIgnoreCase))
            return "Este lançamento é um ESTORNO automático (de uma venda/título de caixa já fechado) e não pode ser apagado.\n\nSe precisar corrigir, faça um lançamento manual de ajuste.";
        // Lançamento dentro de um caixa já FECHADO: o fechamento é histórico conferido — mexer agora muda o
        // valor do caixa passado sem ninguém perceber.
        var sessaoFechada = cn.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM MovimentosBancarios m JOIN CaixaSessoes s ON s.Id=m.SessaoId
                                               WHERE (m.Id=@id OR (@g>0 AND (m.Id=@g OR m.RefTransferencia=@g))) AND s.Status<>@ab",
            new { id = mov.Id, g = mov.RefTransferencia, ab = "ABERTO" });
        if (sessaoFechada > 0)
            return "Este lançamento pertence a um caixa já FECHADO e não pode ser apagado (o fechamento é histórico conferido).\n\nSe precisar corrigir, faça um lançamento manual de ajuste.";
        return null;
    }

    /// <summary>
    /// ESTORNO em cascata de um recebimento: desfaz os lançamentos bancários do título, numa transação só.
    /// </summary>
    public static void RemoverPorTitulo(int tituloId)
    {
        if (tituloId <= 0) return;
        using var c = Db.Abrir();
        using var tx = c.BeginTransaction();
        CaixaSessaoRepositorio.EstornarLancamentosBancoDosTitulos(c, tx, new[] { tituloId }, "estorno de recebimento");
        tx.Commit();
    }
}

using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Conciliação do Cartões: marca as vendas (parcelas) como recebidas.
/// Só aceita vendas conciliáveis (crédito/débito); à vista de espécie/pix/boleto
/// não passa pelo cartão e não entra aqui.
/// </summary>
public static class ConciliacaoCartaoRepositorio
{
    /// <summary>Vendas em cartão ainda não conciliadas (crédito/débito), sem cancelada.</summary>
    public static IReadOnlyList<CartaoPendente> Pendentes(string? modalidade, DateTime? de, DateTime? ate)
        => Listar(modalidade, de, ate, "ABERTO");

    /// <summary>Vendas em cartão filtradas por situação (ABERTO / CONCILIADO / TODOS). Sem canceladas.</summary>
    public static IReadOnlyList<CartaoPendente> Listar(string? modalidade, DateTime? de, DateTime? ate, string situacao)
    {
        using var cn = Db.Abrir();
        // status gravado é 'CANCELADO'
        string where = "p.Valor>0 AND v.Status <> @cancelado";
        if (situacao == "ABERTO")     where += " AND p.Conciliado=0";
        else if (situacao == "CONCILIADO") where += " AND p.Conciliado=1";

        var lista = cn.Query<CartaoPendente>(@$"
            SELECT p.Id AS PagamentoId, p.VendaId, v.Numero, v.Data AS DataVenda, v.ClienteNome,
                   p.Meio, p.Operadora, p.Parcelas, p.Valor, p.Conciliado AS Conciliado, p.MovBancarioId
              FROM VendaPagamentos p
              JOIN Vendas v ON v.Id = p.VendaId
             WHERE {where}
             ORDER BY v.Data, v.Numero", new { cancelado = "CANCELADO" }).ToList();

        return lista
            .Where(l =>
            {
                var mod = ModalidadeDaMeio(l.Meio);
                return (modalidade == "TODOS"
                            ? mod == "CREDITO" || mod == "DEBITO"
                            : mod == modalidade)
                       && DentroPeriodo(l.DataVenda, de, ate);
            })
            .ToList();
    }

    /// <summary>
    /// Taxa de uma venda para a operadora informada (taxas são por operadora).
    /// </summary>
    public static decimal TaxaDe(CartaoPendente linha, string operadora)
    {
        // Returns 0 when no rate applies to this operator, modality and number of installments.
        var t = TaxaRecebimentoRepositorio.Aplicavel(operadora, ModalidadeDaMeio(linha.Meio), linha.Parcelas);
        return t?.Calcular(linha.Valor) ?? 0;
    }

    /// <summary>
    /// Marca as vendas como recebidas, criando um único CRÉDITO na conta
    /// bancária informada (rastreio automático — a venda já resolve). O valor do
    /// crédito é o líquido (bruto − taxas da operadora); as taxas ficam
    /// guardadas para auditoria.
    /// </summary>
    public static (decimal bruto, decimal taxaTotal, decimal liquido, int qtd) Conciliar(
        IEnumerable<int> pagamentoIds, string operadora, int contaBancariaId, string dataDeposito, string descricao)
    {
        // Repeated ids are counted once.
        var ids = pagamentoIds.Distinct().ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("Selecione ao menos uma venda.");
        if (contaBancariaId <= 0) throw new InvalidOperationException("Escolha a conta bancária do depósito.");

        using var cn = Db.Abrir();
        // Rows already conciliated, or ids not found, are dropped here, so the totals and Gravar
        // cover only payments still open.
        var parcelas = cn.Query<CartaoPendente>(@"
            SELECT p.Id AS PagamentoId, p.Meio, p.Operadora, p.Parcelas, p.Valor
              FROM VendaPagamentos p
             WHERE p.Id = ANY(@ids) AND p.Conciliado=0", new { ids }).ToList();
        if (parcelas.Count == 0) throw new InvalidOperationException("As vendas selecionadas já foram conciliadas.");

        decimal bruto = 0, taxaTotal = 0;
        foreach (var p in parcelas)
        {
            // cada venda pode ser de modalidade/parcelamento diferente — aplica a
            // taxa certa de cada uma para a operadora escolhida
            var tx = TaxaRecebimentoRepositorio.Aplicavel(operadora, ModalidadeDaMeio(p.Meio), p.Parcelas);
            bruto += p.Valor;
            // Each payment gets its own rate. For example, 100 and 200 whose rates give 2.00 and
            // 6.00 yield bruto 300, taxa 8 and liquido 292.
            taxaTotal += tx?.Calcular(p.Valor) ?? 0;
        }
        Gravar(cn, parcelas.Select(p => p.PagamentoId).ToArray(), operadora, contaBancariaId, dataDeposito, descricao, bruto, taxaTotal);
        return (bruto, taxaTotal, bruto - taxaTotal, parcelas.Count);
    }

    /// <summary>
    /// Conciliação com bruto/taxa já conhecidos (ex.: casada com o extrato
    /// importado, onde o crédito líquido já veio com a taxa descontada). Cria um
    /// crédito de CONCILIAÇÃO carregado com os totais.
    /// </summary>
    public static void ConciliarComTotais(
        IEnumerable<int> pagamentoIds, string operadora, int contaBancariaId,
        string dataDeposito, string descricao, decimal bruto, decimal taxa)
    {
        var ids = pagamentoIds.Distinct().ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("Nenhuma venda casada para conciliar.");
        if (contaBancariaId <= 0) throw new InvalidOperationException("Escolha a conta bancária do depósito.");
        using var cn = Db.Abrir();
        // Unlike Conciliar, ids are not checked for earlier conciliation. Bruto is used as given,
        // and a negative taxa becomes 0.
        Gravar(cn, ids, operadora, contaBancariaId, dataDeposito, descricao, bruto, Math.Max(0, taxa));
    }

    /// <summary>Núcleo: cria o crédito e marca as vendas.</summary>
    private static void Gravar(System.Data.IDbConnection cn, int[] ids, string operadora,
        int contaBancariaId, string dataDeposito, string descricao, decimal bruto, decimal taxaTotal)
    {
        // The bank credit carries the net value. Bruto and taxa are stored alongside it.
        var liquido = bruto - taxaTotal;
        var rotulo  = ContaBancariaRepositorio.Obter(contaBancariaId)?.Rotulo ?? "";
        var desc    = string.IsNullOrWhiteSpace(descricao) ? $"Depósito {operadora} — {ids.Length} venda(s)" : descricao.Trim();

        using var tx = cn.BeginTransaction();
        try
        {
            // origem CONCILIACAO: vinculada às vendas (revertida/excluída juntas).
            // Já nasce com a situação de conferência: bruto, taxa e valor bancário.
            var mov = BancoRepositorio.Registrar(new MovimentoBancario
            {
                Data = dataDeposito, Banco = rotulo, Tipo = "ENTRADA",
                Descricao = desc, Valor = liquido, ContaId = contaBancariaId,
                Origem = "CONCILIACAO",
                ValorBruto = bruto, Taxa = taxaTotal, Operadora = operadora,
            }, cn, tx);

            // The chosen operator overwrites whatever operator the payment had.
            cn.Execute("UPDATE VendaPagamentos SET Conciliado=1, MovBancarioId=@mov, Operadora=@op WHERE Id = ANY(@ids)",
                new { mov, op = operadora, ids }, transaction: tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        // Written only after a successful commit and outside the transaction. A failure rethrows
        // before reaching this line.
        AuditoriaRepositorio.Registrar("Conciliação", "CONCILIAR", "Operadora", 0,
            $"Conciliou {ids.Length} venda(s) — {operadora}",
            $"Bruto R$ {bruto:N2} · taxa R$ {taxaTotal:N2} · líquido R$ {bruto - taxaTotal:N2}");
    }

    /// <summary>
    /// Retorna o "lote" ao qual uma venda concilfada pertence — agrupa as
    /// vendas que caíram num mesmo crédito bancário. Se a venda não estiver
    /// conciliada, devolve null.
    /// </summary>
    public static LoteConciliado? LoteDe(int pagamentoId)
    {
        using var cn = Db.Abrir();
        // A missing row comes back as (0, 0) and is treated as not conciliated.
        var dados = cn.QueryFirstOrDefault<(int Conciliado, int MovBancario)>(
            "SELECT Conciliado, MovBancarioId FROM VendaPagamentos WHERE Id=@id", new { id = pagamentoId });
        if (dados.Conciliado != 1) return null;
        var mov = dados.MovBancario;

        // sem crédito vinculado (ex.: conciliação antiga) — trata a venda isolada
        if (mov <= 0)
        {
            // Without a linked credit there is no fee data, so Liquido equals Bruto.
            var soEla = cn.Query<CartaoPendente>(@"SELECT p.Id AS PagamentoId, p.VendaId, v.Numero, v.Data AS DataVenda, v.ClienteNome,
                   p.Meio, p.Operadora, p.Parcelas, p.Valor, p.Conciliado AS Conciliado, p.MovBancarioId
              FROM VendaPagamentos p JOIN Vendas v ON v.Id = p.VendaId WHERE p.Id=@id", new { id = pagamentoId }).ToList();
            return new LoteConciliado
            {
                Vendas  = soEla,
                Bruto   = soEla.Sum(x => x.Valor),
                Liquido = soEla.Sum(x => x.Valor),
            };
        }

        var mb = cn.QueryFirstOrDefault<MovimentoBancario>("SELECT * FROM MovimentosBancarios WHERE Id=@id", new { id = mov });
        var vendas = cn.Query<CartaoPendente>(@"SELECT p.Id AS PagamentoId, p.VendaId, v.Numero, v.Data AS DataVenda, v.ClienteNome,
                   p.Meio, p.Operadora, p.Parcelas, p.Valor, p.Conciliado AS Conciliado, p.MovBancarioId
              FROM VendaPagamentos p JOIN Vendas v ON v.Id = p.VendaId WHERE p.MovBancarioId=@m ORDER BY v.Data, v.Numero", new { m = mov }).ToList();

        // Bruto comes from the credit when it recorded a positive ValorBruto. Otherwise it is the
        // sum of the sales.
        decimal bruto = mb != null && mb.ValorBruto > 0 ? mb.ValorBruto : vendas.Sum(x => x.Valor);
        return new LoteConciliado
        {
            MovBancarioId = mov,
            Vendas        = vendas,
            DataDeposito  = mb?.Data ?? "",
            Conta         = mb?.Banco ?? "",
            Descricao     = mb?.Descricao ?? "(crédito não encontrado)",
            Origem        = mb?.Origem ?? "",
            Bruto         = bruto,
            Taxa          = mb?.Taxa ?? 0,
            Liquido       = mb?.Valor ?? vendas.Sum(x => x.Valor),
        };
    }

    /// <summary>
    /// Desfaz a conciliação. Se o crédito foi criado pela conciliação (origem
    /// "CONCILIACAO"), ele é excluído. Se o crédito veio do extrato importado,
    /// ele fica e só o vínculo é removido (vendas e recebíveis do lote).
    /// Retorna a quantidade de vendas liberadas.
    /// </summary>
    public static int Desfazer(int pagamentoId)
    {
        var lote = LoteDe(pagamentoId) ?? throw new InvalidOperationException("Esta venda não está conciliada.");
        var qtd  = lote.Vendas.Count;

        // Only credits created by the conciliation are deleted. That deletion goes through
        // BancoRepositorio.Excluir, and no sale row is updated in this branch.
        if (lote.MovBancarioId > 0 && string.Equals(lote.Origem, "CONCILIACAO", StringComparison.OrdinalIgnoreCase))
        {
            // fluxo de caixa: exclui o crédito criado pela conciliação
            BancoRepositorio.Excluir(lote.MovBancarioId);
        }
        else
        {
            using var cn = Db.Abrir();
            using var tx = cn.BeginTransaction();
            try
            {
                if (lote.MovBancarioId > 0)
                {
                    // Frees every sale linked to the credit, not only the one given, and returns
                    // its receivables to PREVISTO.
                    cn.Execute("UPDATE VendaPagamentos SET Conciliado=0, MovBancarioId=0 WHERE MovBancarioId=@m", new { m = lote.MovBancarioId }, transaction: tx);
                    cn.Execute("UPDATE RecebiveisCartao SET Status='PREVISTO', MovBancarioId=0 WHERE MovBancarioId=@m", new { m = lote.MovBancarioId }, transaction: tx);
                }
                else
                    cn.Execute("UPDATE VendaPagamentos SET Conciliado=0, MovBancarioId=0 WHERE Id=@id", new { id = pagamentoId }, transaction: tx);
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }
        // The audit id is 0 when the sale had no linked credit.
        AuditoriaRepositorio.Registrar("Conciliação", "EXCLUIR", "MovimentoBancario", lote.MovBancarioId,
            $"Desfez conciliação de {qtd} venda(s)",
            $"{lote.Descricao} · bruto R$ {lote.Bruto:N2} · líquido R$ {lote.Liquido:N2}");
        return qtd;
    }

    /// <summary>Deriva a modalidade do meio de pagamento gravado na venda.</summary>
    private static string ModalidadeDaMeio(string? meio)
    {
        // Debit is tested first, so "cartão de débito" yields DEBITO. "cartão" alone counts as
        // credit. Accented and plain spellings are both accepted.
        var m = (meio ?? "").ToLowerInvariant();
        if (m.Contains("débito") || m.Contains("debito")) return "DEBITO";
        if (m.Contains("crédito") || m.Contains("credito") || m.Contains("cartão") || m.Contains("cartao")) return "CREDITO";
        if (m.Contains("pix")) return "PIX";
        if (m.Contains("boleto")) return "BOLETO";
        return "";
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private static bool DentroPeriodo(string dataTexto, DateTime? de, DateTime? ate)
    {
        if (de == null && ate == null) return true;
        // A date in neither format is kept rather than filtered out.
        if (!DateTime.TryParseExact(dataTexto, new[] { "dd/MM/yyyy", "yyyy-MM-dd" }, Inv,
                System.Globalization.DateTimeStyles.None, out var d)) return true;
        // Only the date part is compared, and both ends are inclusive.
        if (de != null && d.Date < de.Value.Date) return false;
        if (ate != null && d.Date > ate.Value.Date) return false;
        return true;
    }
}

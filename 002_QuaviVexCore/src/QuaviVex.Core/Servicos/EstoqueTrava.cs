using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Servicos;

/// <summary>
/// TRAVA ÚNICA DE ESTOQUE. Verifica se as saídas de uma venda cabem no saldo disponível e, quando a venda
/// sem estoque não está permitida, bloqueia a operação.
///
/// Lê dentro da MESMA transação da gravação (opcionalmente com FOR UPDATE): duas vendas simultâneas do
/// último item não passam as duas.
/// </summary>
public static class EstoqueTrava
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Opção "Permitir venda sem estoque" do PDV. Se a configuração não puder ser lida,
    /// permite.</summary>
    public static bool PermiteNegativo()
    {
        // Any failure reading the setting counts as permitted, so a broken configuration never
        // blocks a sale.
        try { return ConfiguracaoPdvRepositorio.Atual().PermitirEstoqueNegativo; }
        catch { return true; }
    }

    public sealed record Item(int ProdutoId, int VariacaoId, decimal Quantidade, string Descricao);

    public sealed record Falta(int ProdutoId, int VariacaoId, string Descricao, decimal Pedido, decimal Disponivel);

    /// <summary>Agrupa por produto+variação (a mesma linha pode aparecer várias vezes). Saldo do DEPÓSITO se a
    /// casa usa mais de um (EstoqueDeposito manda); senão o saldo compartilhado (Produtos/ProdutoVariacoes).</summary>
    public static IReadOnlyList<Falta> Verificar(IEnumerable<Item> itens, int depositoId,
        IDbConnection? cn = null, IDbTransaction? tx = null, bool travarLinhas = false)
    {
        // Lines with no product or a quantity of zero or less are dropped. Repeated
        // product+variation lines are summed and keep the first description, so 2 + 3 of one
        // variation is checked as 5.
        var pedidos = itens.Where(i => i.ProdutoId > 0 && i.Quantidade > 0)
            .GroupBy(i => (i.ProdutoId, i.VariacaoId))
            .Select(g => (ProdutoId: g.Key.ProdutoId, VariacaoId: g.Key.VariacaoId, Quantidade: g.Sum(x => x.Quantidade), Descricao: g.First().Descricao))
            .ToList();
        if (pedidos.Count == 0) return Array.Empty<Falta>();
        // Only a connection opened here is disposed here. A caller's connection stays open.
        bool mine = cn == null;
        cn ??= QuaviVex.Core.Data.Db.Abrir();
        try
        {
            // Saldo do DEPÓSITO quando a casa usa mais de um (EstoqueDeposito manda); senão o compartilhado.
            bool multi = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Depositos WHERE Ativo=1", transaction: tx) > 1;
            if (multi && depositoId <= 0) depositoId = DepositoRepositorio.PadraoId();
            // Row locks are requested only when a transaction is supplied.
            string lock_ = travarLinhas && tx != null ? " FOR UPDATE" : "";
            var faltas = new List<Falta>();
            foreach (var (produtoId, variacaoId, quantidade, descricao) in pedidos)
            {
                // A missing row or a NULL saldo reads as 0, so any positive quantity is reported
                // short.
                decimal disponivel = (decimal)(variacaoId > 0
                    ? cn.ExecuteScalar<double?>("SELECT Saldo FROM ProdutoVariacoes WHERE Id=@v" + lock_, new { v = variacaoId }, tx) ?? 0
                    : cn.ExecuteScalar<double?>("SELECT Saldo FROM Produtos WHERE Id=@p" + lock_, new { p = produtoId }, tx) ?? 0);
                // With more than one active depot, the depot balance replaces the shared one read
                // above. The shared query still runs and carries the lock, while the depot query
                // has no FOR UPDATE.
                if (multi)
                    disponivel = (decimal)(cn.ExecuteScalar<double?>(
                        "SELECT Saldo FROM EstoqueDeposito WHERE ProdutoId=@p AND VariacaoId=@v AND DepositoId=@d",
                        new { p = produtoId, v = variacaoId, d = depositoId }, tx) ?? 0);
                if (quantidade > disponivel)
                    faltas.Add(new Falta(produtoId, variacaoId, descricao, quantidade, disponivel));
            }
            return faltas;
        }
        finally { if (mine) cn.Dispose(); }
    }

    /// <summary>Lança se alguma saída excede o saldo E a venda não permite negativo.</summary>
    public static void Garantir(IEnumerable<Item> itens, int depositoId,
        IDbConnection? cn = null, IDbTransaction? tx = null, bool travarLinhas = false)
    {
        // Checked first, so when negatives are allowed no database read happens.
        if (PermiteNegativo()) return;   // venda com estoque zerado LIBERADA na configuração
        var faltas = Verificar(itens, depositoId, cn, tx, travarLinhas);
        if (faltas.Count > 0) throw new EstoqueInsuficienteException(faltas);
    }

    /// <summary>Itens de PRODUTO da venda como entrada da trava. Só TipoItem "P" com referência válida.</summary>
    public static IEnumerable<Item> DaVenda(IEnumerable<VendaItem> itens) =>
        itens.Where(i => i.TipoItem == "P" && i.RefId > 0)
            .Select(i => new Item(i.RefId, i.VariacaoId, i.Quantidade, i.Descricao));

    /// <summary>Verificação da venda por ID. Venda inexistente ou já efetivada não é checada de novo.</summary>
    public static void GarantirVenda(int vendaId)
    {
        var v = VendaRepositorio.Obter(vendaId);
        // Runs with its own connection and no transaction, so no rows are locked.
        if (v == null || v.Efetivado) return;
        Garantir(DaVenda(VendaRepositorio.Itens(vendaId)), v.DepositoId);
    }

    /// <summary>Lista explicada das faltas (uma linha por produto, no máximo 8).</summary>
    public static string Mensagem(IReadOnlyList<Falta> faltas)
    {
        // A balance of zero or less gets the SEM ESTOQUE wording. Numbers use pt-BR with up to
        // three decimals, so 2.5 prints as 2,5.
        string Linha(Falta f) => f.Disponivel <= 0
            ? $"• {f.Descricao}: SEM ESTOQUE (saldo {f.Disponivel.ToString("0.###", PtBr)}) — pedido {f.Pedido.ToString("0.###", PtBr)}"
            : $"• {f.Descricao}: disponível {f.Disponivel.ToString("0.###", PtBr)} — pedido {f.Pedido.ToString("0.###", PtBr)}";
        var itens = string.Join("\n", faltas.Take(8).Select(Linha));
        // With 11 faltas, 8 lines are listed followed by "… e mais 3 produto(s)."
        var mais = faltas.Count > 8 ? $"\n… e mais {faltas.Count - 8} produto(s)." : "";
        return "Estoque insuficiente para concluir a venda:\n\n" + itens + mais +
               "\n\nA venda com estoque negativo está DESATIVADA (PDV → Configurações → " +
               "\"Permitir vender com estoque zerado\"). Dê entrada no estoque ou ajuste a quantidade.";
    }
}

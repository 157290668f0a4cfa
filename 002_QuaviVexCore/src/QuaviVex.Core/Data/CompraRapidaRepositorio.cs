using System;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>Compra rápida — uma <b>Entrada de Compra</b> pronta que já nasce <b>paga</b>: registra a entrada no estoque e baixa o título no ato. É a entrada de mercadoria mais simples possível, sem passar pela tela completa de compras.
/// Ao salvar: monta Compra (1 item) pelo CompraRepositorio.Salvar; lista os títulos que a compra gerou; e dá baixa em cada um (TituloRepositorio.Baixar).</summary>
public static class CompraRapidaRepositorio
{
    /// <summary>Registra a entrada e quita o título na própria espécie.</summary>
    public static Resultado RegistrarEPagar(int fornecedorId, string fornecedorNome,
        int produtoId, string produtoCodigo, string produtoDescricao, string unidade,
        decimal quantidade, decimal custoUnit, int depositoId, string data,
        string especie, int contaBancariaId, string observacoes,
        bool foraDoCaixa = false)
    {
        // Se vai pagar em dinheiro, o dinheiro sai da gaveta — então o caixa precisa estar aberto.
        if (!foraDoCaixa && TituloRepositorio.EhDinheiro(especie ?? ""))
        {
            // With no open session the drawer balance is not checked.
            var caixa = CaixaSessaoRepositorio.Aberta();
            if (caixa != null)
                CaixaSessaoRepositorio.GarantirSaldoGaveta(caixa.Id,
                    Math.Round(quantidade * custoUnit, 2), especie ?? "", "pagar esta compra");
        }
        if (produtoId <= 0) throw new InvalidOperationException("Selecione o produto.");
        if (quantidade <= 0) throw new InvalidOperationException("Informe a quantidade.");
        if (custoUnit < 0) throw new InvalidOperationException("Custo inválido.");

        // The account label is looked up only for a positive id. An unknown account gives an empty
        // label.
        string conta = contaBancariaId > 0 ? (ContaBancariaRepositorio.Obter(contaBancariaId)?.Rotulo ?? "") : "";
        // Rounded to 2 places with banker's rounding: 3 × 1.335 = 4.005 becomes 4.00. The drawer
        // check above uses the same rounded value.
        decimal total = Math.Round(quantidade * custoUnit, 2);

        var c = new Compra
        {
            Tipo = "NOTA_ENTRADA",
            Emissao = data,
            FornecedorId = fornecedorId,
            FornecedorNome = string.IsNullOrWhiteSpace(fornecedorNome) ? "Fornecedor avulso" : fornecedorNome.Trim(),
            DepositoId = depositoId,
            Observacoes = string.IsNullOrWhiteSpace(observacoes) ? "Compra rápida" : observacoes.Trim(),
            Usuario = Sessao.Usuario,
        };
        var item = new CompraItem
        {
            RefId = produtoId,
            Codigo = produtoCodigo ?? "",
            Descricao = produtoDescricao ?? "",
            Unidade = string.IsNullOrWhiteSpace(unidade) ? "UN" : unidade,
            Conversao = 1,
            Quantidade = quantidade,
            ValorUnitario = custoUnit,
        };
        // A single installment for the whole total, due on the purchase date itself.
        var parcela = new CompraParcela
        {
            Vencimento = data,
            Valor = total,
            Especie = especie ?? "",
            ContaBancaria = conta,
        };
        int id = CompraRepositorio.Salvar(c, new[] { item }, new[] { parcela });

        // Quita o título que a compra gerou, na espécie escolhida — já nasce paga.
        using (var cn = Db.Abrir())
        {
            // Finds the titles by the same "NOTA_ENTRADA" type given to the purchase and by the id
            // Salvar returned.
            var titulos = cn.Query<Titulo>(
                "SELECT * FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id AND Status IN ('ABERTO','PARCIAL')",
                new { o = "NOTA_ENTRADA", id = id }).ToList();
            foreach (var t in titulos)
            {
                // Pays only what is still open, so a partly paid title settles just its remainder.
                // Titles with nothing left are skipped.
                decimal saldo = t.Valor - t.ValorPago;
                if (saldo > 0)
                    TituloRepositorio.Baixar(t.Id, saldo, 0, 0, data, especie ?? "", contaBancariaId, 0, "",
                        foraDoCaixa);
            }
        }

        // c.Numero is read after Salvar, so it holds whatever value the purchase has after saving.
        AuditoriaRepositorio.Registrar("Entradas", "COMPRA RAPIDA", "Compra", id,
            $"Compra rápida nº {c.Numero} — {produtoDescricao}",
            $"Qtd {quantidade} · R$ {total:N2} · {especie}");
        return new Resultado(id, c.Numero, total);
    }

    public sealed record Resultado(int CompraId, int Numero, decimal Total);
}

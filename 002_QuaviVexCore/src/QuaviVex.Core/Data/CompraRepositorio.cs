/*
 * Reads and writes purchase documents (Compras), their items and their installments with Dapper,
 * on connections from Db.Abrir. Buscar returns one page of a filtered list, and Obter, Itens and
 * Parcelas load the parts of one document. Salvar writes the header, items and installments in one
 * transaction. When the type is NOTA_ENTRADA it also posts stock entries, updates product cost and
 * average cost, and syncs payable titles. Excluir and the re-save path reverse earlier stock
 * entries before rows are replaced or removed. Converter builds a copy in the next type through
 * Salvar, then marks the source CONVERTIDO.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data
{
    public static class CompraRepositorio
    {
        /// <summary>
        /// Count and page queries share one WHERE clause and one parameter object, so the total
        /// matches the filter. A campo other than "Numero" or "Fornecedor" searches number,
        /// supplier name and supplier document together.
        /// </summary>
        public static PaginaCompras Buscar(string tipo, string termo, string campo, int pagina, int tamanho, string situacao = null)
        {
            // A null or blank term adds no text filter.
            termo = (termo ?? "").Trim();
            // Pages start at 1, so 0 or a negative page is read as page 1.
            pagina = System.Math.Max(1, pagina);
            // For example, pagina 3 with tamanho 20 gives offset 40, which skips the first two
            // pages.
            int offset = (pagina - 1) * tamanho;

            string sit = (situacao ?? "").Trim();
            string where = "WHERE Tipo=@tipo";
            // The status filter is added only for a non-blank situacao, but sit is always passed
            // as a parameter.
            if (sit.Length > 0) where += " AND Status = @sit";

            object p;
            if (termo.Length > 0)
            {
                // The term is wrapped in % so LIKE matches it anywhere in the column, and both
                // sides are lowered so the match ignores case.
                string like = "%" + termo + "%";
                where += campo switch
                {
                    "Numero" => " AND LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like)",
                    "Fornecedor" => " AND LOWER(FornecedorNome) LIKE LOWER(@like)",
                    _ => " AND (LOWER(CAST(Numero AS TEXT)) LIKE LOWER(@like) OR LOWER(FornecedorNome) LIKE LOWER(@like) OR LOWER(FornecedorDoc) LIKE LOWER(@like))",
                };
                // like is passed only in this branch because only this branch adds a clause that
                // references @like.
                p = new { tipo, like, tamanho, offset, sit };
            }
            else
            {
                p = new { tipo, tamanho, offset, sit };
            }

            using var cn = Db.Abrir();
            // The total counts every matching row, not just the rows on this page.
            int total = cn.ExecuteScalar<int>(
                $"SELECT COUNT(*) FROM Compras {where}", p);
            // Rows come newest number first, and LIMIT/OFFSET then select the page.
            var lista = cn.Query<Compra>(
                $"SELECT * FROM Compras {where} ORDER BY Numero DESC LIMIT @tamanho OFFSET @offset", p).ToList();
            return new PaginaCompras(lista, total);
        }

        const string SqlInsert = @"
        INSERT INTO Compras
            (Tipo, Numero, Emissao, PrevisaoEntrega, DataEntrada, FornecedorId, FornecedorNome, FornecedorDoc,
             NaturezaOperacao, Finalidade, Serie, NumeroNota, Modelo, ChaveAcesso, Endereco, NumeroEnd, Bairro,
             Telefone, Municipio, Cep, BaseIcms, ValorIcms, BaseIcmsSt, ValorIcmsSt, BaseIpi, ValorIpi, BaseFcp,
             ValorFcp, BaseFcpSt, ValorFcpSt, Frete, Seguro, OutrasDespesas, ValorProdutos, Descontos, ValorTotal,
             TransportadoraId, TransportadoraNome, Placa, UfPlaca, Antt, QuantVolumes, EspecieVolumes, MarcaVolumes,
             PesoBruto, PesoLiquido, FretePorConta, SomaTributosCusto, IndicadorOperacao, PresencaComprador,
             CondicaoPagamento, Observacoes, Status, OrigemId, OrigemTipo, Usuario, DepositoId)
        VALUES
            (@Tipo, @Numero, @Emissao, @PrevisaoEntrega, @DataEntrada, @FornecedorId, @FornecedorNome, @FornecedorDoc,
             @NaturezaOperacao, @Finalidade, @Serie, @NumeroNota, @Modelo, @ChaveAcesso, @Endereco, @NumeroEnd, @Bairro,
             @Telefone, @Municipio, @Cep, @BaseIcms, @ValorIcms, @BaseIcmsSt, @ValorIcmsSt, @BaseIpi, @ValorIpi, @BaseFcp,
             @ValorFcp, @BaseFcpSt, @ValorFcpSt, @Frete, @Seguro, @OutrasDespesas, @ValorProdutos, @Descontos, @ValorTotal,
             @TransportadoraId, @TransportadoraNome, @Placa, @UfPlaca, @Antt, @QuantVolumes, @EspecieVolumes, @MarcaVolumes,
             @PesoBruto, @PesoLiquido, @FretePorConta, @SomaTributosCusto, @IndicadorOperacao, @PresencaComprador,
             @CondicaoPagamento, @Observacoes, @Status, @OrigemId, @OrigemTipo, @Usuario, @DepositoId) RETURNING Id;";

        /// <summary>
        /// Every column is overwritten from c, so any property left unset on c replaces the stored
        /// value.
        /// </summary>
        const string SqlUpdate = @"
        UPDATE Compras SET
            Tipo=@Tipo, Numero=@Numero, Emissao=@Emissao, PrevisaoEntrega=@PrevisaoEntrega, DataEntrada=@DataEntrada,
            FornecedorId=@FornecedorId, FornecedorNome=@FornecedorNome, FornecedorDoc=@FornecedorDoc,
            NaturezaOperacao=@NaturezaOperacao, Finalidade=@Finalidade, Serie=@Serie, NumeroNota=@NumeroNota, Modelo=@Modelo,
            ChaveAcesso=@ChaveAcesso, Endereco=@Endereco, NumeroEnd=@NumeroEnd, Bairro=@Bairro, Telefone=@Telefone,
            Municipio=@Municipio, Cep=@Cep, BaseIcms=@BaseIcms, ValorIcms=@ValorIcms, BaseIcmsSt=@BaseIcmsSt,
            ValorIcmsSt=@ValorIcmsSt, BaseIpi=@BaseIpi, ValorIpi=@ValorIpi, BaseFcp=@BaseFcp, ValorFcp=@ValorFcp,
            BaseFcpSt=@BaseFcpSt, ValorFcpSt=@ValorFcpSt, Frete=@Frete, Seguro=@Seguro, OutrasDespesas=@OutrasDespesas,
            ValorProdutos=@ValorProdutos, Descontos=@Descontos, ValorTotal=@ValorTotal, TransportadoraId=@TransportadoraId,
            TransportadoraNome=@TransportadoraNome, Placa=@Placa, UfPlaca=@UfPlaca, Antt=@Antt, QuantVolumes=@QuantVolumes,
            EspecieVolumes=@EspecieVolumes, MarcaVolumes=@MarcaVolumes, PesoBruto=@PesoBruto, PesoLiquido=@PesoLiquido,
            FretePorConta=@FretePorConta, SomaTributosCusto=@SomaTributosCusto, IndicadorOperacao=@IndicadorOperacao,
            PresencaComprador=@PresencaComprador, CondicaoPagamento=@CondicaoPagamento, Observacoes=@Observacoes,
            Status=@Status, OrigemId=@OrigemId, OrigemTipo=@OrigemTipo, Usuario=@Usuario, DepositoId=@DepositoId
        WHERE Id=@Id";

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public static Compra Obter(int id)
        {
            using var cn = Db.Abrir();
            return cn.QueryFirstOrDefault<Compra>(
                "SELECT * FROM Compras WHERE Id=@id", new { id });
        }

        /// <summary>
        /// Ordered by Ordem, which Salvar assigns from input position, then by Id for ties.
        /// </summary>
        public static IReadOnlyList<CompraItem> Itens(int compraId)
        {
            using var cn = Db.Abrir();
            return cn.Query<CompraItem>(
                "SELECT * FROM CompraItens WHERE CompraId=@compraId ORDER BY Ordem, Id", new { compraId }).ToList();
        }

        public static IReadOnlyList<CompraParcela> Parcelas(int compraId)
        {
            using var cn = Db.Abrir();
            return cn.Query<CompraParcela>(
                "SELECT * FROM CompraParcelas WHERE CompraId=@compraId ORDER BY Ordem, Id", new { compraId }).ToList();
        }

        /// <summary>
        /// Returns the highest number of this type plus 1, or 1 when none exist. It only reads and
        /// reserves nothing; Salvar takes its numbers from the CompraNumeracao counter instead.
        /// </summary>
        public static int ProximoNumero(string tipo)
        {
            using var cn = Db.Abrir();
            return cn.ExecuteScalar<int>(
                "SELECT COALESCE(MAX(Numero),0)+1 FROM Compras WHERE Tipo=@tipo", new { tipo });
        }

        /// <summary>
        /// Salva compra + itens + parcelas em uma transação. Ao confirmar uma NOTA_ENTRADA,
        /// gera entrada de estoque (movimento) + atualiza o Custo do produto + cria parcelas em Contas a Pagar.
        /// </summary>
        public static int Salvar(Compra c, IEnumerable<CompraItem> itens, IEnumerable<CompraParcela> parcelas)
        {
            // Each item is recalculated and numbered 0, 1, 2… in input order before the header
            // recalculates from the list.
            var lista = itens.ToList();
            int ord = 0;
            foreach (var i in lista) { i.Recalcular(); i.Ordem = ord++; }
            c.Recalcular(lista);

            // Installments are numbered the same way, starting at 0.
            var parc = parcelas.ToList();
            ord = 0;
            foreach (var p in parc) p.Ordem = ord++;

            bool notaEntrada = c.Tipo == "NOTA_ENTRADA";

            using var cn = Db.Abrir();
            // All writes below share this transaction, and disposing it without reaching Commit
            // discards them.
            using var tx = cn.BeginTransaction();

            if (c.Id == 0)
            {
                // A Numero of 0 on a new document asks for automatic numbering.
                if (c.Numero == 0)
                {
                    // Seeds the counter row for this type from the current highest number plus 1,
                    // only if the row is absent. An existing counter is left untouched.
                    cn.Execute(@"INSERT INTO CompraNumeracao (Tipo, ProximoNumero)
                             VALUES (@Tipo, (SELECT COALESCE(MAX(Numero),0)+1 FROM Compras WHERE Tipo=@Tipo))
                             ON CONFLICT (Tipo) DO NOTHING", c, tx);
                    // Takes the counter's value and advances it. For example, if ProximoNumero is
                    // 8, the row becomes 9 and c.Numero becomes 8.
                    c.Numero = cn.ExecuteScalar<int>(
                        @"UPDATE CompraNumeracao SET ProximoNumero=ProximoNumero+1 WHERE Tipo=@Tipo RETURNING ProximoNumero-1", c, tx);
                }
                c.Id = cn.ExecuteScalar<int>(SqlInsert, c, tx);
            }
            else
            {
                // Keeps the stored number so SqlUpdate does not write 0 over it.
                if (c.Numero == 0) c.Numero = cn.ExecuteScalar<int>("SELECT Numero FROM Compras WHERE Id=@Id", c, tx); // a tela não reenvia o número
                if (notaEntrada)
                {
                    // The old deposit is read before SqlUpdate can change DepositoId, so the
                    // reversal leaves from the deposit the stock entered.
                    int depAntigo = cn.ExecuteScalar<int>("SELECT COALESCE(DepositoId,0) FROM Compras WHERE Id=@Id", c, tx);
                    // The old items are read before they are deleted. Each product item gets an
                    // output ("S") of its old quantity at cost 0, and the new items are entered
                    // again below.
                    var antigos = cn.Query<CompraItem>("SELECT RefId, Quantidade, VariacaoId, LoteId FROM CompraItens WHERE CompraId=@Id", c, tx);
                    foreach (var a in antigos)
                        if (a.RefId > 0)
                            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, a.RefId, -a.Quantidade,
                                "S", "Estorno compra", "Re-salvamento da nota de entrada", Sessao.Usuario, custo: 0, documento: $"Nota entrada {c.Numero}", variacaoId: a.VariacaoId, depositoId: depAntigo, loteId: a.LoteId);
                }

                // The header is updated, then all child rows are deleted. The loops below
                // re-insert them with the new CompraId.
                cn.Execute(SqlUpdate, c, tx);
                cn.Execute("DELETE FROM CompraItens WHERE CompraId=@Id", c, tx);
                cn.Execute("DELETE FROM CompraParcelas WHERE CompraId=@Id", c, tx);
            }

            // This product total is the base for sharing cost-bearing taxes among the items.
            decimal totalProdutos = lista.Sum(i => i.ValorTotal);
            // Taxes are added to cost only when SomaTributosCusto is set: IPI plus ICMS-ST plus
            // FCP-ST.
            decimal tributosCusto = c.SomaTributosCusto ? c.ValorIpi + c.ValorIcmsSt + c.ValorFcpSt : 0;
            foreach (var it in lista)
            {
                it.CompraId = c.Id;
                // The lot is resolved before the insert so the item row stores its LoteId.
                if (notaEntrada && it.RefId > 0 && !string.IsNullOrWhiteSpace(it.LoteNumero))
                    it.LoteId = LoteRepositorio.ObterOuCriar(cn, tx, it.RefId, it.VariacaoId, it.LoteNumero, it.LoteFabricacao, it.LoteValidade);
                cn.Execute(@"INSERT INTO CompraItens
                (CompraId, Ordem, RefId, Codigo, Descricao, Unidade, Conversao, Quantidade, ValorUnitario, DescontoPct, ValorTotal, Cfop, VariacaoId, VariacaoDescricao, LoteNumero, LoteFabricacao, LoteValidade, LoteId)
                VALUES
                (@CompraId, @Ordem, @RefId, @Codigo, @Descricao, @Unidade, @Conversao, @Quantidade, @ValorUnitario, @DescontoPct, @ValorTotal, @Cfop, @VariacaoId, @VariacaoDescricao, @LoteNumero, @LoteFabricacao, @LoteValidade, @LoteId)", it, tx);

                // Stock and cost change only for nota de entrada items linked to a product.
                if (notaEntrada && it.RefId > 0)
                {
                    // The taxes are shared in proportion to the item's value. For example, taxes
                    // 30, products 300, item total 100, quantity 10 and unit price 10 give 10 + 30
                    // × (100/300) / 10 = 11.
                    decimal custoRateado = it.ValorUnitario;
                    if (tributosCusto > 0 && totalProdutos > 0 && it.Quantidade > 0)
                        custoRateado = it.ValorUnitario + tributosCusto * (it.ValorTotal / totalProdutos) / it.Quantidade;

                    // Custo médio ponderado
                    decimal saldoAtual = (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(Saldo,0) FROM Produtos WHERE Id=@id", new { id = it.RefId }, tx);
                    // Balance and average cost are read before this item's entry is registered
                    // below.
                    decimal cmAtual  = (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(CustoMedio,0) FROM Produtos WHERE Id=@id", new { id = it.RefId }, tx);
                    // For example, balance 10 at average 8, entering 10 at 11, gives (80 + 110) /
                    // 20 = 9.5. If the balance or the average is not positive, the shared cost is
                    // used alone.
                    decimal novoCm = saldoAtual > 0 && cmAtual > 0 && (saldoAtual + it.Quantidade) > 0
                        ? System.Math.Round((saldoAtual * cmAtual + it.Quantidade * custoRateado) / (saldoAtual + it.Quantidade), 4)
                        : custoRateado;

                    // The entry goes to the header's deposit at the shared cost, with the number
                    // fixed above.
                    MovimentacaoEstoqueRepositorio.Registrar(cn, tx, it.RefId, it.Quantidade,
                        "E", "Compra", "Nota de Entrada", Sessao.Usuario, custo: custoRateado, documento: $"Nota entrada {c.Numero}", variacaoId: it.VariacaoId, depositoId: c.DepositoId, loteId: it.LoteId);
                    // Custo gets the plain unit price without shared taxes, while CustoMedio gets
                    // the weighted value.
                    cn.Execute("UPDATE Produtos SET Custo = @custo, CustoMedio = @cm WHERE Id = @RefId",
                        new { custo = (double)it.ValorUnitario, cm = (double)novoCm, it.RefId }, tx);
                }
            }

            // Installments are inserted after the header Id is known.
            foreach (var p in parc)
            {
                p.CompraId = c.Id;
                cn.Execute(@"INSERT INTO CompraParcelas
                (CompraId, Ordem, Vencimento, Valor, Especie, ContaBancaria, PlanoContas, CentroCusto)
                VALUES
                (@CompraId, @Ordem, @Vencimento, @Valor, @Especie, @ContaBancaria, @PlanoContas, @CentroCusto)", p, tx);
            }

            // Payable titles are synced from the installments inside the same transaction.
            if (c.Tipo == "NOTA_ENTRADA")
                TituloRepositorio.SincronizarNotaEntrada(c.Id, c.Numero, c.FornecedorNome,
                    c.Emissao, c.ValorTotal, parc, cn, tx);

            // Nothing from this save persists until this commit.
            tx.Commit();
            return c.Id;
        }

        /// <summary>
        /// Locks the row with FOR UPDATE. An unknown id returns silently and nothing is committed.
        /// </summary>
        public static void Excluir(int id)
        {
            using var cn = Db.Abrir();
            using var tx = cn.BeginTransaction();
            string tipo = cn.ExecuteScalar<string>("SELECT Tipo FROM Compras WHERE Id=@id FOR UPDATE", new { id }, tx);
            if (tipo == null) return;
            // This deposit is used for the stock reversal below.
            int depId = cn.ExecuteScalar<int>("SELECT COALESCE(DepositoId,0) FROM Compras WHERE Id=@id", new { id }, tx);

            if (tipo == "NOTA_ENTRADA")
            {
                // Deletion is refused if any linked title has a payment recorded. The exception
                // leaves the transaction uncommitted.
                decimal jaBaixados = cn.ExecuteScalar<decimal>(
                    "SELECT COALESCE(SUM(ValorPago),0) FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id",
                    new { t = "NOTA_ENTRADA", id }, tx);
                if (jaBaixados > 0)
                    throw new System.InvalidOperationException(
                        $"Esta nota de entrada tem título(s) com pagamento já registrado (R$ {jaBaixados:N2}).\n\n" +
                        "Estorne a baixa do pagamento em Financeiro → Contas a Pagar antes de excluir a nota.");

                if (tipo == "NOTA_ENTRADA")
                {
                    // Each product item leaves stock at cost 0 from the header's deposit.
                    var antigos = cn.Query<CompraItem>("SELECT RefId, Quantidade, VariacaoId, LoteId FROM CompraItens WHERE CompraId=@id", new { id }, tx);
                    foreach (var a in antigos)
                        if (a.RefId > 0)
                            MovimentacaoEstoqueRepositorio.Registrar(cn, tx, a.RefId, -a.Quantidade,
                                "S", "Estorno compra", "Exclusão da nota de entrada", Sessao.Usuario, custo: 0, documento: "Exclusão de nota",
                                variacaoId: a.VariacaoId, depositoId: depId, loteId: a.LoteId);
                }

                // Only titles still ABERTO or PARCIAL are deleted here.
                cn.Execute("DELETE FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id AND Status IN ('ABERTO','PARCIAL')",
                    new { t = "NOTA_ENTRADA", id }, tx);
            }

            cn.Execute("DELETE FROM Compras WHERE Id=@id", new { id }, tx);
            tx.Commit();
        }

        // Conversão: gera um novo documento "up" a partir de um existente, copiando itens e parcelas.
        public static int Converter(int origemId)
        {
            // Returns 0 when the source is missing or its type has no next type.
            var c = Obter(origemId);
            if (c == null) return 0;
            string proximoTipo = TipoCompra.Proximo(c.Tipo);
            if (proximoTipo == null) return 0;

            // Id and Numero stay 0, so Salvar inserts the copy and numbers it in the new type.
            // DataEntrada takes the source's Emissao.
            var novo = new Compra
            {
                Tipo = proximoTipo,
                Emissao = c.Emissao,
                DataEntrada = c.Emissao,
                FornecedorId = c.FornecedorId,
                FornecedorNome = c.FornecedorNome,
                FornecedorDoc = c.FornecedorDoc,
                CondicaoPagamento = c.CondicaoPagamento,
                Frete = c.Frete,
                Seguro = c.Seguro,
                OutrasDespesas = c.OutrasDespesas,
                Descontos = c.Descontos,
                Observacoes = c.Observacoes,
                Status = "ABERTO",
                OrigemId = c.Id,
                OrigemTipo = c.Tipo,
                DepositoId = c.DepositoId,
            };
            // Id, CompraId, Ordem and ValorTotal are not copied; Salvar recalculates and sets
            // them.
            var itensNovos = Itens(origemId).Select(i => new CompraItem
            {
                RefId = i.RefId,
                Codigo = i.Codigo,
                Descricao = i.Descricao,
                Unidade = i.Unidade,
                Conversao = i.Conversao,
                Quantidade = i.Quantidade,
                ValorUnitario = i.ValorUnitario,
                DescontoPct = i.DescontoPct,
                Cfop = i.Cfop,
                VariacaoId = i.VariacaoId,
                VariacaoDescricao = i.VariacaoDescricao,
                LoteNumero = i.LoteNumero,
                LoteFabricacao = i.LoteFabricacao,
                LoteValidade = i.LoteValidade,
                LoteId = i.LoteId
            }).ToList();
            var parcNovas = Parcelas(origemId).Select(p => new CompraParcela
            {
                Vencimento = p.Vencimento,
                Valor = p.Valor,
                Especie = p.Especie,
                ContaBancaria = p.ContaBancaria,
                PlanoContas = p.PlanoContas,
                CentroCusto = p.CentroCusto
            }).ToList();

            // If the new type is NOTA_ENTRADA, this call also posts stock, cost and titles.
            int novoId = Salvar(novo, itensNovos, parcNovas);

            // Runs after Salvar has committed, on its own connection outside that transaction.
            using (var cn = Db.Abrir())
                cn.Execute("UPDATE Compras SET Status=@s WHERE Id=@origemId",
                    new { s = "CONVERTIDO", origemId });

            return novoId;
        }
    }
}

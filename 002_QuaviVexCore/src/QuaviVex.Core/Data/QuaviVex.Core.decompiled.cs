/*
 * Stores and queries assemblies (Montagens) and their component rows (MontagemItens) through
 * Dapper, opening a connection from Db.Abrir for each call. Salvar writes a header and its items
 * in one transaction, posts a stock exit for each component and an entry for the assembled
 * product, and sets that product's Custo to the unit cost. Before rewriting or deleting,
 * EstornarMovimentos reads the stored rows and posts the opposite movements, so it must run before
 * those rows change. ProduzirMais adds a further batch to an existing assembly by scaling each
 * component's per-unit quantity, and Salvar refuses any assembly whose stored Quantidade is
 * already above zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data
{
	public static class MontagemRepositorio
	{
		/// <summary>
		/// One component whose cost on the stored item (CustoFicha) no longer matches the cost its
		/// product gives now (CustoAtual).
		/// </summary>
		public sealed record MudancaCusto(string Insumo, decimal CustoFicha, decimal CustoAtual);

		/// <summary>
		/// Pages start at 1, so pagina 3 with tamanho 20 gives offset 40. Campo "Codigo" searches
		/// only the product code, "Composicao" only the product name, and any other value searches
		/// both. The count and the page query share the filter and parameters, so the total matches
		/// the rows being paged.
		/// </summary>
		public static PaginaMontagens Buscar(string termo, string campo, int pagina, int tamanho)
		{
			termo = (termo ?? "").Trim();
			pagina = Math.Max(1, pagina);
			int offset = (pagina - 1) * tamanho;
			string filtro = "";
			object param;
			if (termo.Length > 0)
			{
				// The term travels as a parameter, not as SQL text, but any % or _ it contains
				// still act as LIKE wildcards.
				string like = "%" + termo + "%";
				filtro = campo switch
				{
					"Codigo" => "WHERE LOWER(ProdutoCodigo) LIKE LOWER(@like)", 
					"Composicao" => "WHERE LOWER(ProdutoNome) LIKE LOWER(@like)", 
					_ => "WHERE (LOWER(ProdutoCodigo) LIKE LOWER(@like) OR LOWER(ProdutoNome) LIKE LOWER(@like))", 
				};
				param = new
				{
					like = like,
					tamanho = tamanho,
					offset = offset
				};
			}
			else
			{
				param = new
				{
					tamanho = tamanho,
					offset = offset
				};
			}
			using DbConnection dbConnection = Db.Abrir();
			// Counts every matching row, ignoring LIMIT and OFFSET, so the caller can work out the
			// number of pages.
			int total = dbConnection.ExecuteScalar<int>("SELECT COUNT(*) FROM Montagens " + filtro, param);
			// Newest assemblies come first because Id is ordered descending.
			return new PaginaMontagens(dbConnection.Query<Montagem>("SELECT * FROM Montagens " + filtro + " ORDER BY Id DESC LIMIT @tamanho OFFSET @offset", param).ToList(), total);
		}

		public static Montagem? Obter(int id)
		{
			using DbConnection dbConnection = Db.Abrir();
			return dbConnection.QueryFirstOrDefault<Montagem>("SELECT * FROM Montagens WHERE Id=@id", new { id });
		}

		public static IReadOnlyList<MontagemItem> Itens(int montagemId)
		{
			using DbConnection dbConnection = Db.Abrir();
			// Ordem is the position Salvar assigns, and Id breaks ties between rows with the same
			// Ordem.
			return dbConnection.Query<MontagemItem>("SELECT * FROM MontagemItens WHERE MontagemId=@montagemId ORDER BY Ordem, Id", new { montagemId }).ToList();
		}

		/// <summary>
		/// Returns the items of the newest assembly of a product so they can serve as a starting
		/// recipe. The result is empty when the product id is not positive or the product has no
		/// assembly.
		/// </summary>
		public static IReadOnlyList<MontagemItem> FichaMaisRecente(int produtoId)
		{
			if (produtoId <= 0)
			{
				return Array.Empty<MontagemItem>();
			}
			using DbConnection dbConnection = Db.Abrir();
			int? ultimaId = dbConnection.ExecuteScalar<int?>("SELECT Id FROM Montagens WHERE ProdutoId=@p ORDER BY Id DESC LIMIT 1", new
			{
				p = produtoId
			});
			// A product with no assembly yields no row, which comes back as null here.
			if (!ultimaId.HasValue || ultimaId.GetValueOrDefault() == 0)
			{
				return Array.Empty<MontagemItem>();
			}
			return dbConnection.Query<MontagemItem>("SELECT * FROM MontagemItens WHERE MontagemId=@m ORDER BY Ordem, Id", new { m = ultimaId }).ToList();
		}

		/// <summary>
		/// Picks the unit cost of a component by the assembly's cost basis. "Custo" uses Custo and
		/// "Preço de Venda" uses PrecoVenda. Any other value, including null or blank, uses
		/// CustoMedio when it is positive and otherwise Custo, so CustoMedio 0 with Custo 12.5
		/// gives 12.5.
		/// </summary>
		internal static decimal CustoComponente(Produto pr, string baseCusto)
		{
			string baseNormalizada = (baseCusto ?? "").Trim();
			decimal result = default(decimal);
			if (!(baseNormalizada == "Custo"))
			{
				if (!(baseNormalizada == "Preço de Venda"))
				{
					result = ((pr.CustoMedio > 0m) ? pr.CustoMedio : pr.Custo);
				}
				else
				{
					result = pr.PrecoVenda;
				}
			}
			else
			{
				result = pr.Custo;
			}
			return result;
		}

		/// <summary>
		/// Lists the components whose stored CustoUn differs from the cost CustoComponente gives
		/// now on the assembly's basis. Items without a product, or whose product is not found, are
		/// skipped, and an unknown assembly gives an empty list.
		/// </summary>
		public static List<MudancaCusto> CustosAlterados(int id)
		{
			Montagem montagem = Obter(id);
			if (montagem == null)
			{
				return new List<MudancaCusto>();
			}
			List<MudancaCusto> list = new List<MudancaCusto>();
			foreach (MontagemItem item in Itens(id))
			{
				if (item.ProdutoId <= 0)
				{
					continue;
				}
				Produto produto = ProdutoRepositorio.Obter(item.ProdutoId);
				if (produto != null)
				{
					decimal custoAtual = CustoComponente(produto, montagem.CustoUtilizado);
					// The 0.005 threshold ignores differences under half a cent: stored 10.00
					// against 10.004 is not reported, but against 10.005 it is.
					if (Math.Abs(custoAtual - item.CustoUn) >= 0.005m)
					{
						list.Add(new MudancaCusto(item.Descricao, item.CustoUn, custoAtual));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// A negative colaboradorId, the default, keeps the assembly's current collaborator. When
		/// usarCustoAtual is false, each component keeps its stored CustoUn.
		/// </summary>
		public static (Montagem Cab, List<MontagemItem> Itens) ProduzirMais(int id, decimal delta, int colaboradorId = -1, bool usarCustoAtual = false)
		{
			Montagem montagem = Obter(id) ?? throw new InvalidOperationException("Montagem não encontrada.");
			if (delta <= 0m)
			{
				throw new InvalidOperationException("Informe uma quantidade maior que zero.");
			}
			List<MontagemItem> componentes = Itens(id).ToList();
			if (componentes.Count == 0)
			{
				throw new InvalidOperationException("Esta montagem não tem componentes.");
			}
			if (colaboradorId >= 0)
			{
				montagem.ColaboradorId = colaboradorId;
			}
			List<(MontagemItem, decimal, decimal)> baixas = new List<(MontagemItem, decimal, decimal)>();
			decimal custoComposicao = 0m;
			foreach (MontagemItem item in componentes)
			{
				decimal custoUn = item.CustoUn;
				if (usarCustoAtual && item.ProdutoId > 0)
				{
					Produto produto = ProdutoRepositorio.Obter(item.ProdutoId);
					if (produto != null)
					{
						custoUn = CustoComponente(produto, montagem.CustoUtilizado);
					}
				}
				// With QuantidadeUn 2 and delta 3, this batch consumes 6 units. CustoTotal adds
				// those 6 at this batch's cost, while CustoUn is overwritten with the latest cost.
				decimal quantidade = item.QuantidadeUn * delta;
				baixas.Add((item, quantidade, custoUn));
				custoComposicao += quantidade * custoUn;
				item.QuantidadeTotal += quantidade;
				item.CustoTotal += quantidade * custoUn;
				item.CustoUn = custoUn;
			}
			// The batch value is the component cost plus the per-unit assembly cost times delta:
			// 60 + 5 × 3 = 75.
			decimal valorTotal = custoComposicao + montagem.CustoMontagem * delta;
			montagem.Quantidade += delta;
			montagem.CustoComposicao += custoComposicao;
			montagem.ValorTotal += valorTotal;
			// Emissao is stored as local-time text in day/month/year form.
			montagem.Emissao = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
			using DbConnection dbConnection = Db.Abrir();
			using DbTransaction transaction = dbConnection.BeginTransaction();
			// The header, items, stock movements and product cost are all written in one
			// transaction that commits only at the end. If an exception occurs first, the
			// transaction is disposed without a commit.
			dbConnection.Execute("UPDATE Montagens SET Emissao=@Emissao, Quantidade=@Quantidade, CustoComposicao=@CustoComposicao,\n                     ValorTotal=@ValorTotal, ColaboradorId=@ColaboradorId WHERE Id=@Id", montagem, transaction);
			foreach (MontagemItem componente in componentes)
			{
				dbConnection.Execute("UPDATE MontagemItens SET QuantidadeTotal=@QuantidadeTotal, CustoUn=@CustoUn, CustoTotal=@CustoTotal WHERE Id=@Id", componente, transaction);
			}
			string obs = $"Montagem {id}";
			foreach (var baixa in baixas)
			{
				MontagemItem itemBaixa = baixa.Item1;
				decimal quantidadeBaixa = baixa.Item2;
				decimal custoBaixa = baixa.Item3;
				// Each component exit is posted as a negative quantity of type "S" at the cost
				// used for this batch.
				if (itemBaixa.ProdutoId > 0 && quantidadeBaixa != 0m)
				{
					MovimentacaoEstoqueRepositorio.Registrar(dbConnection, transaction, itemBaixa.ProdutoId, 0m - Math.Abs(quantidadeBaixa), "S", "Composição", "Baixa de componente (produzir mais)", Sessao.Usuario, custoBaixa, obs);
				}
			}
			// The unit cost covers only this batch: 75 / 3 = 25. It replaces Produtos.Custo only
			// when it is positive.
			decimal custoUnitario = Math.Round(valorTotal / delta, 4);
			if (montagem.ProdutoId > 0)
			{
				MovimentacaoEstoqueRepositorio.Registrar(dbConnection, transaction, montagem.ProdutoId, Math.Abs(delta), "E", "Composição", "Entrada do produto montado (produzir mais)", Sessao.Usuario, custoUnitario, obs);
				if (custoUnitario > 0m)
				{
					dbConnection.Execute("UPDATE Produtos SET Custo=@c WHERE Id=@id", new { c = custoUnitario, id = montagem.ProdutoId }, transaction);
				}
			}
			transaction.Commit();
			return (Cab: montagem, Itens: componentes);
		}

		/// <summary>
		/// An assembly counts as produced when its stored Quantidade is above zero. The value is
		/// read as double and then converted to decimal.
		/// </summary>
		public static bool JaProduzida(int id)
		{
			if (id <= 0)
			{
				return false;
			}
			using DbConnection dbConnection = Db.Abrir();
			return (decimal)dbConnection.ExecuteScalar<double>("SELECT COALESCE(Quantidade,0) FROM Montagens WHERE Id=@id", new { id }) > 0m;
		}

		/// <summary>
		/// Changes only the complement and the collaborator, with no JaProduzida check, so it also
		/// works on assemblies that are already produced.
		/// </summary>
		public static void AtualizarDados(int id, string? complemento, int colaboradorId)
		{
			using DbConnection dbConnection = Db.Abrir();
			dbConnection.Execute("UPDATE Montagens SET Complemento=@c, ColaboradorId=@col WHERE Id=@id", new
			{
				id = id,
				c = (complemento ?? "").Trim(),
				col = colaboradorId
			});
		}

		public static int Salvar(Montagem m, IEnumerable<MontagemItem> itens)
		{
			// A new assembly (Id 0) skips this check; an existing one can be rewritten only while
			// its stored Quantidade is zero or less.
			if (m.Id != 0 && JaProduzida(m.Id))
			{
				throw new InvalidOperationException("Esta montagem já foi produzida e não pode ser alterada (o custo do que já foi produzido não muda).\n\n• Para produzir mais: use \"Produzir mais\" na listagem.\n• Para corrigir: use \"Desmontar\" e lance a montagem de novo.");
			}
			List<MontagemItem> lista = itens.ToList();
			int ordem = 0;
			foreach (MontagemItem item in lista)
			{
				// Renumbers Ordem from 0 in the order received, which sets the order Itens
				// returns.
				item.Ordem = ordem++;
			}
			// Totals are recalculated before any write, so the header and items are stored with
			// whatever values Recalcular sets.
			m.Recalcular(lista);
			using DbConnection dbConnection = Db.Abrir();
			using DbTransaction dbTransaction = dbConnection.BeginTransaction();
			if (m.Id != 0)
			{
				// The reversal reads the stored header and items, so it must run before the UPDATE
				// and DELETE below replace them.
				EstornarMovimentos(dbConnection, dbTransaction, m.Id, "Re-montagem");
			}
			if (m.Id == 0)
			{
				m.Id = dbConnection.ExecuteScalar<int>("\n                INSERT INTO Montagens\n                    (Emissao, ProdutoId, ProdutoCodigo, ProdutoNome, Quantidade, Complemento,\n                     CustoMontagem, CustoUtilizado, CustoComposicao, ValorTotal, Usuario, ColaboradorId)\n                VALUES\n                    (@Emissao, @ProdutoId, @ProdutoCodigo, @ProdutoNome, @Quantidade, @Complemento,\n                     @CustoMontagem, @CustoUtilizado, @CustoComposicao, @ValorTotal, @Usuario, @ColaboradorId) RETURNING Id;", m, dbTransaction);
			}
			else
			{
				dbConnection.Execute("UPDATE Montagens SET\n                Emissao=@Emissao, ProdutoId=@ProdutoId, ProdutoCodigo=@ProdutoCodigo, ProdutoNome=@ProdutoNome,\n                Quantidade=@Quantidade, Complemento=@Complemento, CustoMontagem=@CustoMontagem, CustoUtilizado=@CustoUtilizado,\n                CustoComposicao=@CustoComposicao, ValorTotal=@ValorTotal, ColaboradorId=@ColaboradorId\n                WHERE Id=@Id", m, dbTransaction);
				// Old items are deleted and the current list is inserted again, not matched row by
				// row.
				dbConnection.Execute("DELETE FROM MontagemItens WHERE MontagemId=@Id", m, dbTransaction);
			}
			foreach (MontagemItem itemNovo in lista)
			{
				itemNovo.MontagemId = m.Id;
				dbConnection.Execute("INSERT INTO MontagemItens\n                (MontagemId, Ordem, ProdutoId, Codigo, Descricao, QuantidadeUn, QuantidadeTotal, CustoUn, CustoTotal)\n                VALUES\n                (@MontagemId, @Ordem, @ProdutoId, @Codigo, @Descricao, @QuantidadeUn, @QuantidadeTotal, @CustoUn, @CustoTotal)", itemNovo, dbTransaction);
			}
			string obs = $"Montagem {m.Id}";
			foreach (MontagemItem componente in lista)
			{
				if (componente.ProdutoId > 0 && componente.QuantidadeTotal != 0m)
				{
					MovimentacaoEstoqueRepositorio.Registrar(dbConnection, dbTransaction, componente.ProdutoId, 0m - Math.Abs(componente.QuantidadeTotal), "S", "Composição", "Baixa de componente (montagem)", Sessao.Usuario, componente.CustoUn, obs);
				}
			}
			if (m.ProdutoId > 0 && m.Quantidade != 0m)
			{
				// With ValorTotal 100 and Quantidade 3, the unit cost is rounded to 33.3333.
				decimal custoUnitario = ((m.Quantidade != 0m) ? Math.Round(m.ValorTotal / m.Quantidade, 4) : 0m);
				MovimentacaoEstoqueRepositorio.Registrar(dbConnection, dbTransaction, m.ProdutoId, Math.Abs(m.Quantidade), "E", "Composição", "Entrada do produto montado", Sessao.Usuario, custoUnitario, obs);
				if (custoUnitario > 0m)
				{
					dbConnection.Execute("UPDATE Produtos SET Custo=@c WHERE Id=@id", new { c = custoUnitario, id = m.ProdutoId }, dbTransaction);
				}
			}
			dbTransaction.Commit();
			return m.Id;
		}

		/// <summary>
		/// Blocks dismantling when the product's current Saldo is below the quantity this assembly
		/// produced. For example, a Saldo of 2 against 5 produced gives a pt-BR message. An unknown
		/// assembly is allowed because there is nothing to reverse.
		/// </summary>
		public static (bool Ok, string Motivo) PodeDesmontar(int id)
		{
			using DbConnection cn = Db.Abrir();
			Montagem montagem = cn.QueryFirstOrDefault<Montagem>("SELECT ProdutoId, Quantidade, ProdutoNome FROM Montagens WHERE Id=@id", new { id });
			if (montagem == null)
			{
				return (Ok: true, Motivo: "");
			}
			decimal saldo = (decimal)cn.ExecuteScalar<double>("SELECT COALESCE(Saldo,0) FROM Produtos WHERE Id=@id", new { id = montagem.ProdutoId });
			if (saldo < montagem.Quantidade)
			{
				CultureInfo cultureInfo = CultureInfo.GetCultureInfo("pt-BR");
				return (Ok: false, Motivo: $"Não é possível desmontar: \"{montagem.ProdutoNome}\" tem {saldo.ToString("0.###", cultureInfo)} em estoque, " + $"mas esta montagem produziu {montagem.Quantidade.ToString("0.###", cultureInfo)}. " + "Parte já foi vendida/consumida — desmontar deixaria o estoque negativo.");
			}
			return (Ok: true, Motivo: "");
		}

		public static void Excluir(int id)
		{
			// The check runs on its own connection, before the transaction that deletes the rows.
			var (ok, motivo) = PodeDesmontar(id);
			if (!ok)
			{
				throw new InvalidOperationException(motivo);
			}
			using DbConnection dbConnection = Db.Abrir();
			using DbTransaction dbTransaction = dbConnection.BeginTransaction();
			// Movements are reversed before the deletes because the reversal reads the rows being
			// deleted.
			EstornarMovimentos(dbConnection, dbTransaction, id, "Exclusão de montagem");
			dbConnection.Execute("DELETE FROM MontagemItens WHERE MontagemId=@id", new { id }, dbTransaction);
			dbConnection.Execute("DELETE FROM Montagens WHERE Id=@id", new { id }, dbTransaction);
			dbTransaction.Commit();
		}

		/// <summary>
		/// Posts the mirror image of an assembly's movements: components return as "E" entries at
		/// their stored CustoUn, and the product leaves as an "S" exit with cost 0. It runs on the
		/// caller's connection and transaction, so it sees rows as they stand inside that
		/// transaction. It does nothing if the assembly is not found.
		/// </summary>
		private static void EstornarMovimentos(IDbConnection cn, IDbTransaction? tx, int montagemId, string motivo)
		{
			Montagem montagem = cn.QueryFirstOrDefault<Montagem>("SELECT ProdutoId, Quantidade FROM Montagens WHERE Id=@id", new
			{
				id = montagemId
			}, tx, null, null);
			if (montagem == null)
			{
				return;
			}
			string obs = $"Montagem {montagemId}";
			foreach (MontagemItem item in cn.Query<MontagemItem>("SELECT ProdutoId, QuantidadeTotal, CustoUn FROM MontagemItens WHERE MontagemId=@id", new
			{
				id = montagemId
			}, tx, buffered: true, null, null))
			{
				if (item.ProdutoId > 0 && item.QuantidadeTotal != 0m)
				{
					MovimentacaoEstoqueRepositorio.Registrar(cn, tx, item.ProdutoId, Math.Abs(item.QuantidadeTotal), "E", "Estorno composição", motivo, Sessao.Usuario, item.CustoUn, obs);
				}
			}
			if (montagem.ProdutoId > 0 && montagem.Quantidade != 0m)
			{
				MovimentacaoEstoqueRepositorio.Registrar(cn, tx, montagem.ProdutoId, 0m - Math.Abs(montagem.Quantidade), "S", "Estorno composição", motivo, Sessao.Usuario, 0m, obs);
			}
		}
	}
}

/*
 * Computes sales commissions per seller over a date range and turns them into payable titles.
 * Apurar sums confirmed billing sales per seller in SQL and applies the seller's percentage. It
 * also flags sellers who already have a non-cancelled commission for exactly that range, and
 * whether its title is paid. VendasDoPeriodo lists the sales behind one seller's figure. Gerar
 * inserts a Comissoes row, saves the payable title through TituloRepositorio, then writes the
 * title id back, and CancelarGeracao removes that pair unless the title is paid or partially paid.
 */
using System.Globalization;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

// CRUD + regras de comissão.
public static class ComissaoRepositorio
{
    /// <summary>
    /// Tags titles created by Gerar; their OrigemId holds the Comissoes row id.
    /// </summary>
    public const string Origem = "COMISSAO"; // origem do título gerado

    // data da venda (dd/MM/yyyy) → yyyy-MM-dd para comparar com o período.
    private const string DataIso = "(substr(v.Data,7,4)||'-'||substr(v.Data,4,2)||'-'||substr(v.Data,1,2))";

    /// <summary>
    /// Same text format as DataIso produces, and the format Gerar stores in De and Ate.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");

    // ---- Apuração: vendas confirmadas (faturamento, não cancelado) agrupadas por vendedor ----
    public static IReadOnlyList<ComissaoApuracao> Apurar(DateTime de, DateTime ate, int vendedorId = 0)
    {
        var deIso = Iso(de); var ateIso = Iso(ate);
        using var cn = Db.Abrir();
        // The default 0, or any negative id, means every seller.
        var filtroVend = vendedorId > 0 ? "AND v.VendedorId = @vendedorId" : "";
        // Base is net of discount, and the LEFT JOIN keeps sales whose seller row is missing,
        // giving them percentage 0.
        var rows = cn.Query(
            $@"
            SELECT v.VendedorId                                   AS ""VendedorId"",
                   MAX(v.VendedorNome)                            AS ""VendedorNome"",
                   COUNT(*)                                       AS ""Qtd"",
                   COALESCE(SUM(v.ValorProdutos - v.DescontoValor), 0) AS ""Base"",
                   COALESCE(MAX(vd.Comissao), 0)                  AS ""Percentual""
              FROM Vendas v
              LEFT JOIN Vendedores vd ON vd.Id = v.VendedorId
             WHERE v.Tipo = 'FATURAMENTO' AND v.Status <> 'CANCELADO' AND v.VendedorId > 0
               AND {DataIso} BETWEEN @deIso AND @ateIso
               {filtroVend}
             GROUP BY v.VendedorId
             ORDER BY ""Base"" DESC",
            new { deIso, ateIso, vendedorId }).ToList();

        var lista = new List<ComissaoApuracao>();
        foreach (var r in rows)
        {
            int vid = Convert.ToInt32(r.VendedorId);
            decimal baseV = Convert.ToDecimal(r.Base);
            decimal pct = Convert.ToDecimal(r.Percentual);
            // Value is rounded to cents; for example, a base of 1500.00 at 3.5 gives 52.50.
            var ap = new ComissaoApuracao
            {
                VendedorId = vid, VendedorNome = (string)r.VendedorNome ?? "",
                QtdVendas = Convert.ToInt32(r.Qtd), Base = baseV, Percentual = pct,
                Valor = Math.Round(baseV * pct / 100m, 2)
            };
            // Only a commission with exactly the same De and Ate is found; an overlapping but
            // different range is not.
            var ex = ComissaoDoPeriodo(cn, vid, deIso, ateIso);
            if (ex != null)
            {
                ap.GeradaId = ex.Id;
                // Only status PAGO counts as paid here; PARCIAL leaves Pago false.
                ap.Pago = ex.TituloId > 0 && cn.ExecuteScalar<string?>("SELECT Status FROM Titulos WHERE Id=@id", new { id = ex.TituloId }) == "PAGO";
            }
            lista.Add(ap);
        }
        return lista;
    }

    /// <summary>
    /// Returns the newest non-cancelled row for that seller and exact range, or null.
    /// </summary>
    private static Comissao? ComissaoDoPeriodo(System.Data.IDbConnection cn, int vendedorId, string deIso, string ateIso) =>
        cn.QueryFirstOrDefault<Comissao>("SELECT * FROM Comissoes WHERE VendedorId=@v AND De=@d AND Ate=@a AND Status<>'CANCELADO' ORDER BY Id DESC LIMIT 1", new { v = vendedorId, d = deIso, a = ateIso });

    // ---- Detalhe: vendas que compõem a comissão do vendedor no período ----
    public static IReadOnlyList<Venda> VendasDoPeriodo(DateTime de, DateTime ate, int vendedorId)
    {
        using var cn = Db.Abrir();
        // Uses the same filters as Apurar, so the rows match its count and base; sorted by date,
        // then sale number.
        return cn.Query<Venda>(
            $@"
            SELECT * FROM Vendas v
             WHERE v.Tipo='FATURAMENTO' AND v.Status<>'CANCELADO' AND v.VendedorId=@vendedorId
               AND {DataIso} BETWEEN @deIso AND @ateIso
             ORDER BY {DataIso}, v.Numero",
            new { vendedorId, deIso = Iso(de), ateIso = Iso(ate) }).ToList();
    }

    // ---- Gerar: cria a Comissao + o Título a pagar (vencimento escolhido) ----
    public static int Gerar(ComissaoApuracao ap, DateTime de, DateTime ate, string vencimento, string usuario)
    {
        var deIso = Iso(de); var ateIso = Iso(ate);
        var competencia = $"{de:dd/MM/yyyy} a {ate:dd/MM/yyyy}";
        using var cn = Db.Abrir();
        var ex = ComissaoDoPeriodo(cn, ap.VendedorId, deIso, ateIso);
        // A repeat call for the same range returns the existing id, and the new values in ap are
        // not saved.
        if (ex != null) return ex.Id;                       // já gerada para o período
        // A zero or negative commission creates nothing and returns 0.
        if (ap.Valor <= 0) return 0;

        // Inserted with TituloId 0, which is filled in once the title exists.
        var comissaoId = cn.ExecuteScalar<int>(@"
            INSERT INTO Comissoes (VendedorId, VendedorNome, De, Ate, Competencia, QtdVendas, BaseValor, Percentual, Valor, Status, TituloId, Observacao, Usuario)
            VALUES (@VendedorId, @VendedorNome, @De, @Ate, @Competencia, @QtdVendas, @BaseValor, @Percentual, @Valor, 'ABERTO', 0, '', @Usuario) RETURNING Id;",
            new { ap.VendedorId, ap.VendedorNome, De = deIso, Ate = ateIso, Competencia = competencia, ap.QtdVendas, BaseValor = ap.Base, ap.Percentual, ap.Valor, Usuario = usuario });

        // Emission is today's date in dd/MM/yyyy, and the due date is stored exactly as the caller
        // passed it.
        var tituloId = TituloRepositorio.Salvar(new Titulo
        {
            Tipo = "PAGAR", Descricao = $"Comissão {ap.VendedorNome} · {competencia}", OrigemTipo = Origem,
            OrigemId = comissaoId, Parcela = 1, PessoaNome = ap.VendedorNome,
            Emissao = DateTime.Now.ToString("dd/MM/yyyy"), Vencimento = vencimento, Valor = ap.Valor
        });
        // This link is what CancelarGeracao reads to find and delete the title.
        cn.Execute("UPDATE Comissoes SET TituloId=@t WHERE Id=@id", new { t = tituloId, id = comissaoId });
        return comissaoId;
    }

    // ---- Cancelar geração (apaga título se ainda não pago; se pago, não pode) ----
    public static bool CancelarGeracao(int comissaoId)
    {
        using var cn = Db.Abrir();
        var c = cn.QueryFirstOrDefault<Comissao>("SELECT * FROM Comissoes WHERE Id=@id", new { id = comissaoId });
        // An unknown id counts as already cancelled.
        if (c is null) return true;
        if (c.TituloId > 0)
        {
            var stTit = cn.ExecuteScalar<string?>("SELECT Status FROM Titulos WHERE Id=@id", new { id = c.TituloId });
            // Returning false leaves both the commission and its title untouched.
            if (stTit == "PAGO" || stTit == "PARCIAL") return false; // não mexe em dinheiro recebido
            cn.Execute("DELETE FROM Titulos WHERE Id=@id", new { id = c.TituloId });
        }
        // The row is deleted rather than marked cancelled, so Apurar stops finding it and Gerar
        // can create it again.
        cn.Execute("DELETE FROM Comissoes WHERE Id=@id", new { id = comissaoId });
        return true;
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}

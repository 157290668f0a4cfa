using System.Globalization;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Contas recorrentes: modelos que geram automaticamente um <see cref="Titulo"/> a pagar
/// por mês. A geração é idempotente — o vínculo é a origem (tipo + id do recorrente) + vencimento, e o
/// título gerado fica nas Contas a Pagar como qualquer outro.
/// </summary>
public static class ContaRecorrenteRepositorio
{
    public const string Origem = "RECORRENTE";
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static List<ContaRecorrente> Listar(bool somenteAtivas = false)
    {
        using var db = Db.Abrir();
        var w = somenteAtivas ? "WHERE Ativo <> 0" : "";
        return db.Query<ContaRecorrente>($"SELECT * FROM ContasRecorrentes {w} ORDER BY Ativo DESC, Descricao").ToList();
    }

    public static ContaRecorrente? Obter(int id)
    {
        using var db = Db.Abrir();
        return db.QueryFirstOrDefault<ContaRecorrente>("SELECT * FROM ContasRecorrentes WHERE Id=@id", new { id });
    }

    public static int Salvar(ContaRecorrente c)
    {
        using var db = Db.Abrir();
        // Id 0 marks a new record; the insert returns the generated Id.
        if (c.Id == 0)
            return db.ExecuteScalar<int>(
                @"INSERT INTO ContasRecorrentes
                    (Descricao, PessoaNome, Categoria, Valor, Periodicidade, DiaVencimento, ProximoVencimento, DataFim, AntecedenciaDias, Ativo, Observacoes)
                VALUES
                    (@Descricao, @PessoaNome, @Categoria, @Valor, @Periodicidade, @DiaVencimento, @ProximoVencimento, @DataFim, @AntecedenciaDias, @Ativo, @Observacoes) RETURNING Id;", c);
        db.Execute(@"
            UPDATE ContasRecorrentes SET
                Descricao=@Descricao, PessoaNome=@PessoaNome, Categoria=@Categoria, Valor=@Valor, Periodicidade=@Periodicidade,
                DiaVencimento=@DiaVencimento, ProximoVencimento=@ProximoVencimento, DataFim=@DataFim,
                AntecedenciaDias=@AntecedenciaDias, Ativo=@Ativo, Observacoes=@Observacoes
            WHERE Id=@Id", c);
        return c.Id;
    }

    /// <summary>Exclui o modelo — os títulos já gerados ficam nas Contas a Pagar (marcados com a origem).</summary>
    public static void Excluir(int id)
    {
        using var db = Db.Abrir();
        db.Execute("DELETE FROM ContasRecorrentes WHERE Id=@id", new { id });
    }

    /// <summary>Títulos gerados por um recorrente.</summary>
    public static List<Titulo> TitulosGerados(int recorrenteId)
    {
        using var db = Db.Abrir();
        return db.Query<Titulo>("SELECT * FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id ORDER BY Id DESC", new { o = Origem, id = recorrenteId }).ToList();
    }

    /// <summary>
    /// Gera os títulos pendentes: para cada recorrente ativo, cria todos os
    /// títulos cujo vencimento está na janela (hoje + antecedência) e ainda não existem. Avança o ciclo até
    /// a janela, respeitando a "válido até". Retorna quantos títulos foram criados.
    /// </summary>
    public static int Gerar()
    {
        var criados = 0;
        var hoje = DateTime.Today;
        using var db = Db.Abrir();
        // Listar opens its own connection; the filter returns only active bills.
        foreach (var c in Listar(true))
        {
            // A blank or unparsable ProximoVencimento falls back to the first due date on
            // DiaVencimento, counted from today.
            var vence   = ParseData(c.ProximoVencimento) ?? PrimeiroVencimento(hoje, c.DiaVencimento);
            var limite  = ParseData(c.DataFim);
            // A negative lead time is clamped to zero, so the window never ends before today.
            var janela  = hoje.AddDays(Math.Max(0, c.AntecedenciaDias));
            var guarda  = 0;
            // guarda caps one run at 600 cycles per recurring bill, so an old ProximoVencimento
            // cannot loop without end.
            while (vence <= janela && (limite == null || vence <= limite.Value) && guarda++ < 600)
            {
                // The duplicate check compares this text with Titulos.Vencimento, so both must use
                // the same dd/MM/yyyy format.
                var venceStr = vence.ToString("dd/MM/yyyy");
                // Idempotência: mesmo recorrente + mesmo vencimento nunca duplica
                var existe = db.ExecuteScalar<int>("SELECT COUNT(*) FROM Titulos WHERE OrigemTipo=@o AND OrigemId=@id AND Vencimento=@v", new { o = Origem, id = c.Id, v = venceStr });
                if (existe == 0)
                {
                    TituloRepositorio.Salvar(new Titulo
                    {
                        Tipo        = "PAGAR",
                        Descricao   = c.Descricao,
                        OrigemTipo  = Origem,            // vínculo com o recorrente (guardado no Titulo)
                        OrigemId    = c.Id,
                        Parcela     = 1,
                        PessoaNome  = c.PessoaNome,
                        Emissao     = hoje.ToString("dd/MM/yyyy"),
                        Vencimento  = venceStr,
                        Valor       = c.Valor,
                        Observacoes = string.IsNullOrWhiteSpace(c.Categoria) ? "" : $"Categoria: {c.Categoria}"
                    });
                    criados++;
                }
                // The next date is built from DiaVencimento, not from vence.Day, so a clamped
                // month does not stick: 31/01 → 28/02 → 31/03.
                vence = ProximaMensal(vence, c.DiaVencimento);
            }
            // Saved even when nothing was generated. vence is now the first date past the window
            // or past DataFim, so the next run resumes there.
            db.Execute("UPDATE ContasRecorrentes SET ProximoVencimento=@p WHERE Id=@id", new { p = vence.ToString("dd/MM/yyyy"), id = c.Id });
        }
        return criados;
    }

    private static DateTime? ParseData(string s)
    {
        // Null, blank or wrongly formatted text yields null, not an exception.
        return DateTime.TryParseExact((s ?? "").Trim(), "dd/MM/yyyy", PtBr, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>Primeiro vencimento no dia escolhido: este mês se ainda não passou (ou é hoje), senão o próximo.</summary>
    private static DateTime PrimeiroVencimento(DateTime hoje, int dia)
    {
        var neste = NoDia(hoje.Year, hoje.Month, dia);
        // Today itself still counts as this month's due date.
        return neste >= hoje ? neste : ProximaMensal(neste, dia);
    }

    /// <summary>Próximo vencimento mensal: mesmo dia do mês seguinte, ajustado ao último dia do mês quando preciso.</summary>
    private static DateTime ProximaMensal(DateTime atual, int dia)
    {
        var prox = atual.AddMonths(1);
        return NoDia(prox.Year, prox.Month, dia);
    }

    private static DateTime NoDia(int ano, int mes, int dia)
    {
        var ultimo = DateTime.DaysInMonth(ano, mes);
        // The day is clamped to 1..last day of the month, e.g. day 31 in April gives 30/04 and day
        // 0 gives the 1st.
        return new DateTime(ano, mes, Math.Min(Math.Max(1, dia), ultimo));
    }
}

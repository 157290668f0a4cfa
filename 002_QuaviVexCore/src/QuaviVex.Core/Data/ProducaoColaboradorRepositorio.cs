using System.Globalization;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

/// <summary>
/// Produção dos colaboradores.
/// Cada registro soma a quantidade produzida numa montagem pelo colaborador responsável.
/// </summary>
public static class ProducaoColaboradorRepositorio
{
    /// <summary>Fragmento SQL comum: filtra período (D-M-AAAA) pros relatórios administrativos
    /// e pra tela de fechamento.</summary>
    private const string FiltroPeriodo =
        "(@de = '' OR to_date(substr(Data,1,10),'DD/MM/YYYY') >= to_date(@de,'DD/MM/YYYY')) " +
        "AND (@ate = '' OR to_date(substr(Data,1,10),'DD/MM/YYYY') <= to_date(@ate,'DD/MM/YYYY'))";

    static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Registra a produção de uma montagem. Retorna o Id do registro
    /// criado, ou 0 se o colaborador não remunera produção (ou o dado do produto impede o cálculo).</summary>
    public static int RegistrarProducao(int colaboradorId, int montagemId, int produtoId, string produtoNome, decimal quantidade)
    {
        // Non-positive ids or quantity return 0 without touching the database.
        if (colaboradorId <= 0 || produtoId <= 0 || quantidade <= 0) return 0;
        var colab = ColaboradorRepositorio.Obter(colaboradorId);
        if (colab == null || !colab.RemuneracaoProducao) return 0;
        var produto = ProdutoRepositorio.Obter(produtoId);
        // Valor do produto tem precedência sobre o padrão do colaborador. Se os DOIS forem zero
        // (cadastro incompleto) nada acontece — melhor não gerar comissão zerada na tela.
        decimal valorUnit = produto?.ValorProducao ?? 0m;
        // Fallback order: product value first, then the collaborator default. For example, a
        // product at 0 with a default of 2.50 and quantity 3 gives 7.50.
        if (valorUnit <= 0) valorUnit = colab.ValorProducaoPadrao;
        if (valorUnit <= 0) return 0;

        // Data is saved as dd/MM/yyyy HH:mm text. FiltroPeriodo parses its first 10 characters as
        // DD/MM/YYYY, so this format has to match.
        var reg = new ProducaoColaborador
        {
            ColaboradorId   = colaboradorId,
            ColaboradorNome = colab.Nome,
            MontagemId      = montagemId,
            ProdutoId       = produtoId,
            ProdutoNome     = produtoNome,
            Data            = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            Quantidade      = quantidade,
            ValorUnit       = valorUnit,
            ValorTotal      = Math.Round(quantidade * valorUnit, 2),
        };
        using var con = Db.Abrir();
        // Rows always start unsettled (Apurado=0, TituloId=0), and RETURNING Id hands back the new
        // key.
        return con.ExecuteScalar<int>(@"
            INSERT INTO ProducaoColaborador
                (ColaboradorId, ColaboradorNome, MontagemId, ProdutoId, ProdutoNome, Data, Quantidade, ValorUnit, ValorTotal, Apurado, TituloId)
            VALUES
                (@ColaboradorId, @ColaboradorNome, @MontagemId, @ProdutoId, @ProdutoNome, @Data, @Quantidade, @ValorUnit, @ValorTotal, 0, 0) RETURNING Id;", reg);
    }

    /// <summary>Itens ainda não apurados — usados na tela de fechamento, agrupados por colaborador.</summary>
    public static IReadOnlyList<ProducaoColaborador> NaoApuradas(int colaboradorId, string de = "", string ate = "")
    {
        using var con = Db.Abrir();
        // A colaboradorId of 0 lists every collaborator, and an empty de or ate leaves that end of
        // the period open.
        return con.Query<ProducaoColaborador>(
            $@"SELECT * FROM ProducaoColaborador
               WHERE Apurado=0 AND (@colab=0 OR ColaboradorId=@colab) AND {FiltroPeriodo}
               ORDER BY ColaboradorNome, Id",
            new { colab = colaboradorId, de = de ?? "", ate = ate ?? "" }).ToList();
    }

    /// <summary>Todas as linhas de produção (apuradas ou não) num intervalo — pro relatório da tela de Produção.</summary>
    public static IReadOnlyList<ProducaoColaborador> Listar(string de = "", string ate = "")
    {
        using var con = Db.Abrir();
        return con.Query<ProducaoColaborador>(
            $"SELECT * FROM ProducaoColaborador WHERE {FiltroPeriodo} ORDER BY ColaboradorNome, Id",
            new { de = de ?? "", ate = ate ?? "" }).ToList();
    }

    /// <summary>Resumo (qtd + valor) por colaborador, só dos itens ainda não apurados — usado no
    /// cabeçalho da apuração. Ordenado por nome do colaborador.</summary>
    public static IReadOnlyList<(int ColaboradorId, string Nome, decimal Quantidade, decimal Total)> ResumoNaoApurado(string de = "", string ate = "")
    {
        using var con = Db.Abrir();
        // HAVING drops collaborators whose total is zero. The unquoted aliases come back
        // lowercase, which is why the dynamic members are read as colaboradorid, nome and so on.
        return con.Query(
            $@"SELECT ColaboradorId, ColaboradorNome AS Nome, SUM(Quantidade) AS Quantidade, SUM(ValorTotal) AS Total
               FROM ProducaoColaborador
               WHERE Apurado=0 AND {FiltroPeriodo}
               GROUP BY ColaboradorId, ColaboradorNome
               HAVING SUM(ValorTotal) > 0
               ORDER BY ColaboradorNome",
            new { de = de ?? "", ate = ate ?? "" })
            .Select(x => ((int)x.colaboradorid, (string)x.nome, (decimal)x.quantidade, (decimal)x.total))
            .ToList();
    }

    /// <summary>Marca os registros de produção como apurados no Título informado.</summary>
    public static void MarcarApurado(IEnumerable<int> ids, int tituloId)
    {
        var lista = ids.ToList();
        // An empty list returns before a connection is opened.
        if (lista.Count == 0) return;
        using var con = Db.Abrir();
        // This does not filter on Apurado=0, so rows already tied to another title are re-linked
        // to this one.
        con.Execute("UPDATE ProducaoColaborador SET Apurado=1, TituloId=@t WHERE Id = ANY(@ids)",
            new { t = tituloId, ids = lista.ToArray() });
    }

    /// <summary>Cria um Título no financeiro E marca a produção selecionada como APURADA apontando
    /// pra esse título — tudo numa UNICA transacao. Lancamentos ja apurados (Apurado=1 por outra
    /// apuracao concorrente) sao IGNORADOS no UPDATE.</summary>
    public static int GerarPagamento(Titulo titulo, IEnumerable<int> lancamentoIds)
    {
        var lista = lancamentoIds.ToList();
        // An empty selection returns 0 and creates no title.
        if (lista.Count == 0) return 0;
        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        try
        {
            // The title is saved inside the same transaction, so if the UPDATE fails the rollback
            // also discards the title. The title is still created when every id was already
            // settled.
            int tituloId = TituloRepositorio.Salvar(titulo, con, tx);
            // SO marca os registros ainda nao apurados — se outra tela ja amarrou algum destes,
            // mantemos o vinculo dela e ignoramos esse aqui.
            con.Execute(
                "UPDATE ProducaoColaborador SET Apurado=1, TituloId=@t WHERE Id = ANY(@ids) AND Apurado=0",
                new { t = tituloId, ids = lista.ToArray() }, tx);
            tx.Commit();
            return tituloId;
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Estorno: zera o vínculo de um título — os registros voltam a aparecer como
    /// "a apurar". NÃO apaga a produção (ela em si continua registrada).</summary>
    public static void DesapurarPorTitulo(int tituloId)
    {
        if (tituloId <= 0) return;
        using var con = Db.Abrir();
        // Every row linked to this title goes back to unsettled, whatever montagem it came from.
        con.Execute("UPDATE ProducaoColaborador SET Apurado=0, TituloId=0 WHERE TituloId=@t", new { t = tituloId });
    }

    /// <summary>Existem registros de produção PARA ESSA MONTAGEM (qualquer apuração)?</summary>
    public static bool ExisteParaMontagem(int montagemId)
    {
        if (montagemId <= 0) return false;
        using var con = Db.Abrir();
        return con.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM ProducaoColaborador WHERE MontagemId=@m",
            new { m = montagemId }) > 0;
    }

    /// <summary>Quantidade APURADA para essa montagem (já virou Titulo).</summary>
    public static decimal QuantidadeApurada(int montagemId)
    {
        if (montagemId <= 0) return 0m;
        using var con = Db.Abrir();
        // The sum is read as double and then converted, so fractional quantities pass through
        // double precision.
        double soma = con.ExecuteScalar<double>(
            "SELECT COALESCE(SUM(Quantidade),0) FROM ProducaoColaborador WHERE MontagemId=@m AND Apurado<>0",
            new { m = montagemId });
        return (decimal)soma;
    }

    /// <summary>Remove a produção NÃO-apurada de uma montagem (ex.: volta de OK pra outro status).
    /// Itens já incluídos em algum Título ficam intactos.</summary>
    public static void RemoverPorMontagem(int montagemId)
    {
        if (montagemId <= 0) return;
        using var con = Db.Abrir();
        // Only unsettled rows are deleted, so quantities already in a title stay counted.
        con.Execute("DELETE FROM ProducaoColaborador WHERE MontagemId=@m AND Apurado=0", new { m = montagemId });
    }
}

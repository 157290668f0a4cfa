using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class CaixaSessaoRepositorio
{
    public static CaixaSessao? Aberta()
    {
        return Aberta(EstacaoLocal.CaixaOperacional());
    }

    /// <summary>Caixa aberto DESTA estação (por máquina).</summary>
    public static CaixaSessao? Aberta(int estacao)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<CaixaSessao>(
            "SELECT * FROM CaixaSessoes WHERE Status=@st AND Estacao=@est ORDER BY Id DESC LIMIT 1",
            new { st = "ABERTO", est = estacao });
    }

    public static CaixaSessao? Obter(int id)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<CaixaSessao>("SELECT * FROM CaixaSessoes WHERE Id=@id", new { id });
    }

    public static IReadOnlyList<CaixaSessao> Listar(int limite = 60)
    {
        using var cn = Db.Abrir();
        return cn.Query<CaixaSessao>(
            "SELECT * FROM CaixaSessoes ORDER BY Id DESC LIMIT @limite", new { limite }).ToList();
    }

    /// <summary>Histórico de caixas com filtros (operador e faixa de datas de abertura).</summary>
    public static IReadOnlyList<CaixaSessao> Buscar(string? termo, DateTime? de = null, DateTime? ate = null, int limite = 500)
    {
        termo = (termo ?? "").Trim();
        var where = new List<string>();
        if (termo.Length > 0)
            where.Add("(LOWER(Operador) LIKE LOWER(@like) OR AbertoEm LIKE @like OR FechadoEm LIKE @like)");
        // AbertoEm is stored as "dd/MM/yyyy HH:mm" text, so the date filters parse its first 10
        // characters. The bounds are date-only, which makes both ends inclusive of the whole day.
        if (de.HasValue) where.Add("to_date(substring(AbertoEm,1,10),'DD/MM/YYYY') >= @de");
        if (ate.HasValue) where.Add("to_date(substring(AbertoEm,1,10),'DD/MM/YYYY') <= @ate");

        var clausula = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
        using var cn = Db.Abrir();
        return cn.Query<CaixaSessao>(
            $"SELECT * FROM CaixaSessoes {clausula} ORDER BY Id DESC LIMIT @limite",
            new { limite, like = "%" + termo + "%", de = de?.Date, ate = ate?.Date }).ToList();
    }

    public static CaixaSessao Abrir(string operador, decimal valorAbertura)
    {
        return Abrir(operador, valorAbertura, EstacaoLocal.CaixaOperacional());
    }

    /// <summary>Último caixa FECHADO desta estação — para conferir com o que o sistema esperava.
    /// Caixas que nunca movimentaram nada (sem abertura, sem fechamento e sem movimentos)
    /// não contam.</summary>
    public static CaixaSessao? UltimoFechamento(int estacao)
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<CaixaSessao>(@"
            SELECT * FROM CaixaSessoes s
             WHERE s.Status<>@ab AND s.Estacao=@est
               AND (s.ValorFechamento<>0 OR s.ValorAbertura<>0 OR EXISTS (SELECT 1 FROM MovimentosCaixa m WHERE m.SessaoId=s.Id))
             ORDER BY s.Id DESC LIMIT 1",
            new { ab = "ABERTO", est = estacao });
    }

    public static CaixaSessao? UltimoFechamento()
    {
        return UltimoFechamento(EstacaoLocal.CaixaOperacional());
    }

    /// <summary>Abre o caixa conferindo o que sobrou. Se o valor na gaveta for igual ao do último
    /// fechamento desta estação (ou não houver fechamento anterior), abre normalmente com esse valor.
    /// Se for diferente, o caixa novo abre com o valor do último fechamento e a diferença entra nele
    /// como suprimento (sobrou) ou sangria (faltou), feita na hora da abertura. A auditoria registra
    /// o número do caixa anterior e os valores de fechamento e abertura.</summary>
    public static CaixaSessao AbrirConferindo(string operador, decimal valorNaGaveta, string? motivoDiferenca, int? estacao = null)
    {
        var local = estacao ?? EstacaoLocal.CaixaOperacional();
        var aberta = Aberta(local);
        // An open session is returned as is. No comparison or adjustment is made, and the count
        // entered is discarded.
        if (aberta != null) return aberta; // já tem caixa aberto nesta estação, nada a conferir

        var ultimo = UltimoFechamento(local);
        // A gap under R$ 0,005 counts as a match. Example: last close 150.00 and a count of
        // 150.004 opens normally at 150.004. A count of 170.00 opens at 150.00 and posts a 20.00
        // supply, while 140.00 opens at 150.00 and posts a 10.00 withdrawal.
        if (ultimo == null || Math.Abs(valorNaGaveta - ultimo.ValorFechamento) < 0.005m)
            return Abrir(operador, valorNaGaveta, local);

        // A contagem da abertura divergiu do que o último caixa fechou: o caixa novo abre com o
        // valor do fechamento e a diferença é lançada nele logo em seguida.
        var diferenca = valorNaGaveta - ultimo.ValorFechamento;
        // The new session always starts at the last closing value, so the difference appears as a
        // movement in that session and not as a changed opening amount.
        var caixa = Abrir(operador, ultimo.ValorFechamento, local);
        var motivo = string.IsNullOrWhiteSpace(motivoDiferenca) ? "diferença na abertura" : motivoDiferenca.Trim();
        var quem = $"Abertura — {motivo} (fechou com R$ {ultimo.ValorFechamento.ToString("N2", PtBr)} no caixa nº {ultimo.Id}, " +
                   $"abriu com R$ {valorNaGaveta.ToString("N2", PtBr)})";

        // A diferença de abertura entra ligada ao caixa novo (sobrou → suprimento,
        // faltou → sangria).
        if (diferenca > 0)
            CaixaRepositorio.Registrar(new MovimentoCaixa
            {
                Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Tipo = "ENTRADA", Origem = "SUPRIMENTO",
                Descricao = quem, Valor = diferenca, Especie = "Dinheiro", SessaoId = caixa.Id
            });
        else
            CaixaRepositorio.Registrar(new MovimentoCaixa
            {
                Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), Tipo = "SAIDA", Origem = "SANGRIA",
                Descricao = quem, Valor = Math.Abs(diferenca), Especie = "Dinheiro", SessaoId = caixa.Id
            });

        AuditoriaRepositorio.Registrar("Caixa", diferenca > 0 ? "SUPRIMENTO" : "SANGRIA", "CaixaSessao", caixa.Id,
            $"Abertura do caixa nº {caixa.Id} com diferença de R$ {diferenca.ToString("N2", PtBr)}", quem);
        return caixa;
    }

    public static CaixaSessao Abrir(string operador, decimal valorAbertura, int estacao)
    {
        // Only one open session per station. If one already exists, it is returned and the amount
        // passed in is ignored.
        var aberta = Aberta(estacao);
        if (aberta != null) return aberta;

        var s = new CaixaSessao
        {
            Operador = (operador ?? "").Trim(),
            ValorAbertura = valorAbertura,
            AbertoEm = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            Status = "ABERTO",
            Estacao = estacao
        };
        using var cn = Db.Abrir();
        // RETURNING Id gives back the generated key in the same statement as the insert.
        s.Id = cn.ExecuteScalar<int>(
            @"
            INSERT INTO CaixaSessoes (Operador, ValorAbertura, AbertoEm, FechadoEm, ValorFechamento, Status, Observacao, Estacao)
            VALUES (@Operador, @ValorAbertura, @AbertoEm, '', 0, @Status, '', @Estacao) RETURNING Id;",
            s);
        return s;
    }

    public static void Fechar(int id, decimal valorContado, string? observacao = null)
    {
        // Congela o resumo no instante do fechamento: o resumo de um caixa fechado não pode
        // mudar depois (estorno, conta em outro caixa, ajuste).
        var resumo = ResumoAoVivo(id);
        using var cn = Db.Abrir();
        cn.Execute(@"
            UPDATE CaixaSessoes
               SET Status=@st, FechadoEm=@fech, ValorFechamento=@val, Observacao=@obs,
                   ValorEsperado=@esp, ResumoJson=@json
             WHERE Id=@id AND Status=@aberto",
            new
            {
                id,
                st = "FECHADO",
                fech = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                val = valorContado,
                obs = (observacao ?? "").Trim(),
                esp = resumo.SaldoEsperado,
                json = ResumoCongelado.Serializar(resumo),
                aberto = "ABERTO"
            });
    }

    // ---- Estornos de venda/cobrança: o que pertence a um caixa JÁ fechado ----

    private static CaixaSessao? SessaoFechada(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx, int sessaoId)
    {
        if (sessaoId <= 0) return null;
        var s = cn.QueryFirstOrDefault<CaixaSessao>("SELECT * FROM CaixaSessoes WHERE Id=@id", new { id = sessaoId }, tx);
        // Only a session that exists and is not open counts as closed.
        if (s == null || s.Aberta) return null;
        return s;
    }

    /// <summary>
    /// Estorna os lançamentos de caixa/banco dos TÍTULOS de uma venda que já foi cancelada
    /// ou devolvida:
    ///  • movimento que não está num caixa fechado: apaga;
    ///  • movimento que está num caixa JÁ FECHADO: NÃO mexe naquele caixa. O mesmo valor,
    ///    com sinal invertido, é lançado como estorno (no caixa aberto, no caso do caixa, ou
    ///    sem sessão, no caso do banco).
    /// Retorna quantos lançamentos inversos foram feitos.
    /// </summary>
    /// <param name="foraDoCaixa">Venda lançada FORA do caixa (balcão) — o estorno de caixa fica
    /// sem sessão, sem encostar em caixa nenhum.</param>
    public static int EstornarLancamentosDosTitulos(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx,
        IReadOnlyCollection<int> tituloIds, string motivo, bool foraDoCaixa = false)
    {
        // The count covers only reverse movements posted, not movements that were deleted.
        return EstornarLancamentosCaixaDosTitulos(cn, tx, tituloIds, motivo, foraDoCaixa)
             + EstornarLancamentosBancoDosTitulos(cn, tx, tituloIds, motivo);
    }

    /// <summary>Só o movimento de CAIXA dos títulos — o banco tem o seu próprio estorno.</summary>
    public static int EstornarLancamentosCaixaDosTitulos(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx,
        IReadOnlyCollection<int> tituloIds, string motivo, bool foraDoCaixa = false)
    {
        // An empty title list returns before any query, so ANY(@ids) never receives an empty array
        // here.
        if (tituloIds.Count == 0) return 0;
        var ids = tituloIds.ToArray();
        var feitos = 0;
        var hoje = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        var aberturas = new List<int>();

        var movs = cn.Query<MovimentoCaixa>(
            "SELECT * FROM MovimentosCaixa WHERE TituloId = ANY(@ids)", new { ids }, tx).ToList();
        foreach (var m in movs)
        {
            // A session id of 0, a missing session or an open session all give null here. The
            // movement is then deleted instead of reversed.
            var ant = SessaoFechada(cn, tx, m.SessaoId);
            if (ant == null)
            {
                // Caixa operacional aberto (ou sem sessão): o movimento simplesmente some.
                cn.Execute("DELETE FROM MovimentosCaixa WHERE Id=@id", new { id = m.Id }, tx);
            }
            else
            {
                // Caixa anterior fechado: mantém o original intacto e lança o inverso no caixa
                // aberto. Venda de balcão: o inverso fica sem sessão (0).
                var sessaoDestino = foraDoCaixa
                    ? 0
                    : (SessaoParaEstorno(cn, tx, ant)?.Id ?? 0);
                // Destinations are collected so the audit text can list each distinct one once,
                // and 0 shows as "fora do caixa".
                aberturas.Add(sessaoDestino);
                CaixaRepositorio.Registrar(new MovimentoCaixa
                {
                    Data = hoje,
                    Tipo = m.Tipo == "ENTRADA" ? "SAIDA" : "ENTRADA",
                    Descricao = $"Estorno ({motivo}): {m.Descricao} — caixa nº {ant.Estacao} de {Dia(ant.AbertoEm)} já fechado",
                    Origem = "ESTORNO",
                    Valor = m.Valor,
                    Especie = m.Especie,
                    TituloId = 0,
                    SessaoId = sessaoDestino
                }, cn, tx);
                feitos++;
            }
        }

        if (feitos > 0)
            AuditoriaRepositorio.Registrar("Caixa", "ESTORNAR", "MovimentoCaixa", 0,
                $"Estorno de lançamento de caixa já fechado ({motivo})",
                $"{feitos} lançamento(s) · {string.Join(", ", aberturas.Distinct().Select(s =>
                    s > 0 ? $"lançado no caixa aberto (sessão {s})" : "fora do caixa"))}");
        return feitos;
    }

    /// <summary>O caixa ABERTO que vai receber o estorno: o desta máquina, se houver; senão o
    /// aberto da estação do caixa de origem; senão o único aberto da rede. Se não houver um
    /// caixa assim, retorna null (o movimento fica sem sessão).</summary>
    public static CaixaSessao? SessaoParaEstorno(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx,
        CaixaSessao origem)
    {
        // Ordered newest first, so each FirstOrDefault below takes the most recent open session of
        // that station.
        var abertos = cn.Query<CaixaSessao>(
            "SELECT * FROM CaixaSessoes WHERE Status=@st ORDER BY Id DESC", new { st = "ABERTO" }, tx).ToList();
        if (abertos.Count == 0) return null;
        var local = EstacaoLocal.CaixaOperacional();
        // Priority is this machine's station, then the station of the closed source session, then
        // the only open session on the network. With several open sessions and no station match,
        // the result is null.
        return abertos.FirstOrDefault(s => s.Estacao == local)
            ?? abertos.FirstOrDefault(s => s.Estacao == origem.Estacao)
            ?? (abertos.Count == 1 ? abertos[0] : null);
    }

    /// <summary>Estorno dos lançamentos no BANCO: o que não está em caixa fechado some; o de
    /// caixa já fechado fica e recebe o inverso como lançamento avulso (sem sessão).</summary>
    public static int EstornarLancamentosBancoDosTitulos(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx,
        IReadOnlyCollection<int> tituloIds, string motivo)
    {
        if (tituloIds.Count == 0) return 0;
        var ids = tituloIds.ToArray();
        var feitos = 0;
        var hoje = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

        var movs = cn.Query<MovimentoBancario>(
            "SELECT * FROM MovimentosBancarios WHERE TituloId = ANY(@ids)", new { ids }, tx).ToList();
        foreach (var m in movs)
        {
            var ant = SessaoFechada(cn, tx, m.SessaoId);
            if (ant == null)
            {
                cn.Execute("DELETE FROM MovimentosBancarios WHERE Id=@id", new { id = m.Id }, tx);
            }
            else
            {
                BancoRepositorio.Registrar(new MovimentoBancario
                {
                    Data = hoje,
                    Banco = m.Banco,
                    Tipo = m.Tipo == "ENTRADA" ? "SAIDA" : "ENTRADA",
                    Descricao = "Estorno (" + motivo + "): " + m.Descricao,
                    Valor = m.Valor,
                    ContaId = m.ContaId,
                    TituloId = 0,
                    Origem = "ESTORNO",
                    SessaoId = 0
                }, cn, tx);
                feitos++;
            }
        }

        if (feitos > 0)
            AuditoriaRepositorio.Registrar("Caixa", "ESTORNAR", "MovimentoBancario", 0,
                "Estorno de PIX/banco de caixa já fechado (" + motivo + ")",
                $"{feitos} lançamento(s) inverso(s) no banco");
        return feitos;
    }

    /// <summary>Títulos (contas a receber) ligados a uma venda/cobrança.</summary>
    public static List<int> TitulosDaVenda(System.Data.IDbConnection cn, System.Data.IDbTransaction? tx,
        string origemTipo, int vendaId)
    {
        return cn.Query<int>(
            "SELECT Id FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@id",
            new { t = origemTipo, id = vendaId }, tx).ToList();
    }

    /// <summary>Texto de aviso quando um recebimento desta venda está em caixa JÁ FECHADO.
    /// Vazio quando nenhum lançamento de caixa dos títulos está num caixa fechado.
    ///
    /// <paramref name="foraDoCaixa"/>: o lançamento é do BALCÃO — o aviso diz que o estorno
    /// fica registrado fora do caixa, sem sugerir um caixa aberto.</summary>
    public static string AvisoCaixaFechado(IReadOnlyCollection<int> tituloIds, bool foraDoCaixa = false)
    {
        if (tituloIds.Count == 0) return "";
        using var cn = Db.Abrir();
        var ids = tituloIds.ToArray();
        var lancs = cn.Query<(int Sessao, decimal Valor, string Especie)>(@"
            SELECT m.SessaoId, m.Valor, COALESCE(m.Especie,'') FROM MovimentosCaixa m
              JOIN CaixaSessoes s ON s.Id = m.SessaoId
             WHERE m.TituloId = ANY(@ids) AND s.Status <> @ab",
            new { ids, ab = "ABERTO" }).ToList();
        // An empty string means no cash receipt of these titles is in a closed session.
        if (lancs.Count == 0) return "";

        // Sessions that no longer exist are dropped from the text, but their amounts still count
        // in the total below.
        var sessoes = lancs.Select(l => l.Sessao).Distinct().Select(id => Obter(id)).Where(s => s != null).Select(s => s!).ToList();
        var quando = sessoes.Select(s => $"caixa nº {s.Estacao} de {Dia(s.AbertoEm)}");
        // The total covers every movement of the titles found in closed sessions, across all of
        // those sessions.
        var valor = lancs.Sum(l => l.Valor);
        // Outside-register sales give a single null destination, which selects the "fora do caixa"
        // wording. Otherwise null destinations collapse to one entry through the 0 key.
        var destinos = foraDoCaixa
            ? new List<CaixaSessao?> { null }
            : sessoes.Select(o => SessaoParaEstorno(cn, null, o)).DistinctBy(s => s?.Id ?? 0).ToList();
        var onde = destinos.All(d => d == null)
            ? "o estorno fica registrado fora do caixa (não altera nenhuma gaveta)"
            : "o estorno sai do " + string.Join(" / ",
                destinos.Where(d => d != null).Select(d => $"caixa nº {d!.Estacao}")) + ", aberto agora";
        // The text starts with two line breaks so it can be appended directly after another
        // message.
        return $"\n\nℹ Este recebimento é do {string.Join(", ", quando)}, que já foi fechado. " +
               $"O fechamento dele NÃO muda; {onde} (R$ {valor.ToString("N2", PtBr)}).";
    }

    public static string AvisoCaixaFechadoVenda(int vendaId)
    {
        using var cn = Db.Abrir();
        var origemTipo = cn.ExecuteScalar<string>("SELECT Tipo FROM Vendas WHERE Id=@id", new { id = vendaId });
        // An unknown sale, or one with no type, yields no warning.
        return string.IsNullOrEmpty(origemTipo) ? "" : AvisoCaixaFechado(TitulosDaVenda(cn, null, origemTipo, vendaId));
    }

    /// <summary>Aviso por tipo de origem (venda ou DAV) — mesma checagem de
    /// <see cref="AvisoCaixaFechadoVenda(int)"/>, pra quem já tem o tipo em mãos sem precisar reler
    /// o registro.</summary>
    public static string AvisoCaixaFechadoVenda(string origemTipo, int vendaId)
    {
        using var cn = Db.Abrir();
        return AvisoCaixaFechado(TitulosDaVenda(cn, null, origemTipo, vendaId));
    }

    public static bool TituloEmCaixaFechado(int tituloId)
    {
        using var cn = Db.Abrir();
        // A title counts as locked if either a cash movement or a bank movement of it sits in a
        // closed session.
        return cn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM MovimentosCaixa m JOIN CaixaSessoes s ON s.Id = m.SessaoId
             WHERE m.TituloId=@id AND s.Status <> @ab", new { id = tituloId, ab = "ABERTO" }) > 0
            || cn.ExecuteScalar<int>(@"
            SELECT COUNT(*) FROM MovimentosBancarios m JOIN CaixaSessoes s ON s.Id = m.SessaoId
             WHERE m.TituloId=@id AND s.Status <> @ab", new { id = tituloId, ab = "ABERTO" }) > 0;
    }

    /// <summary>
    /// Returns the "dd/MM/yyyy" part of the stored timestamp. Shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string Dia(string abertoEm) =>
        abertoEm.Length >= 10 ? abertoEm.Substring(0, 10) : abertoEm;

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Saldo da gaveta da sessão neste instante (o saldo esperado do resumo ao vivo).</summary>
    public static decimal SaldoGaveta(int sessaoId) => ResumoAoVivo(sessaoId).SaldoEsperado;

    /// <summary>Guarda-corpo da gaveta para qualquer saída em dinheiro: se a saída passar do saldo
    /// da gaveta, recusa com uma explicação. Saídas de outras formas (PIX, banco, cartão, boleto)
    /// não são travadas aqui.
    ///
    /// Tolerância de R$ 0,005 para arredondamentos.</summary>
    public static void GarantirSaldoGaveta(int sessaoId, decimal saida, string? especie, string oQue)
    {
        // No session, or a zero or negative amount, skips the check.
        if (sessaoId <= 0 || saida <= 0) return;
        // A blank payment type counts as cash. Only types containing "dinheiro", "espécie" or
        // "especie" are checked against the drawer.
        var sp = (especie ?? "").Trim().ToLowerInvariant();
        if (sp.Length > 0 && !sp.Contains("dinheiro") && !sp.Contains("espécie") && !sp.Contains("especie"))
            return; // PIX/boleto/cartão/transferência não passam pela gaveta

        var gaveta = SaldoGaveta(sessaoId);
        // Example: with 100.00 in the drawer, an outflow of 100.004 passes and 100.01 is refused.
        // A negative drawer balance is shown as 0 in the message.
        if (saida <= gaveta + 0.005m) return;

        throw new InvalidOperationException(
            $"A gaveta do caixa não tem dinheiro para {oQue}.\n\n" +
            $"Pelo sistema, a gaveta tem R$ {Math.Max(0, gaveta).ToString("N2", PtBr)} e a saída seria de R$ {saida.ToString("N2", PtBr)}.\n\n" +
            "• Se foi pago por PIX, transferência ou boleto: escolha essa forma de pagamento (sai do banco).\n" +
            "• Se foi pago com dinheiro de FORA do caixa (cofre/dono): informe que não saiu da gaveta.\n" +
            "• Se a gaveta tem mesmo mais dinheiro: lance antes um SUPRIMENTO com o valor que entrou.");
    }

    /// <summary>Sangria de caixa: retirada de dinheiro não ligada a venda.</summary>
    public static void Sangria(int sessaoId, decimal valor, string? especie, string? observacao)
    {
        GarantirSaldoGaveta(sessaoId, valor, especie, "esta sangria");
        CaixaRepositorio.Registrar(new MovimentoCaixa
        {
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            Tipo = "SAIDA",
            Descricao = string.IsNullOrWhiteSpace(observacao) ? "Sangria de caixa" : "Sangria: " + observacao.Trim(),
            Origem = "SANGRIA",
            Valor = valor,
            Especie = especie,
            SessaoId = sessaoId
        });
    }

    /// <summary>Suprimento de caixa: reforço de troco colocado na gaveta por fora de uma venda.</summary>
    public static void Suprimento(int sessaoId, decimal valor, string? especie, string? observacao)
    {
        CaixaRepositorio.Registrar(new MovimentoCaixa
        {
            Data = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
            Tipo = "ENTRADA",
            Descricao = string.IsNullOrWhiteSpace(observacao) ? "Suprimento de caixa" : "Suprimento: " + observacao.Trim(),
            Origem = "SUPRIMENTO",
            Valor = valor,
            Especie = especie,
            SessaoId = sessaoId
        });
    }

    /// <summary>Remove uma sangria ou suprimento por engano — só enquanto o caixa ainda está aberto.</summary>
    public static (bool ok, string erro) EstornarMovimento(int movId)
    {
        using var cn = Db.Abrir();
        var m = cn.QueryFirstOrDefault<MovimentoCaixa>("SELECT * FROM MovimentosCaixa WHERE Id=@id", new { id = movId });
        if (m == null) return (false, "Movimento não encontrado.");
        // Only withdrawals and supplies can be deleted here. Sale movements go through the
        // reversal methods.
        if (m.Origem != "SANGRIA" && m.Origem != "SUPRIMENTO")
            return (false, "Apenas sangria e suprimento podem ser estornados por aqui.");

        var status = cn.ExecuteScalar<string>("SELECT Status FROM CaixaSessoes WHERE Id=@s", new { s = m.SessaoId });
        // A missing session yields a null status and is refused the same way as a closed one. The
        // comparison ignores case.
        if (!string.Equals(status, "ABERTO", StringComparison.OrdinalIgnoreCase))
            return (false, "O caixa desta operação já foi fechado — não é possível estornar. Faça um ajuste no caixa atual.");

        cn.Execute("DELETE FROM MovimentosCaixa WHERE Id=@id", new { id = movId });
        AuditoriaRepositorio.Registrar("Caixa", "ESTORNAR", "MovimentoCaixa", movId,
            $"Estornou {(m.Origem == "SANGRIA" ? "sangria" : "suprimento")} de R$ {m.Valor:N2}", m.Descricao);
        return (true, "");
    }

    /// <summary>Liga ao caixa os movimentos sem sessão dos títulos de uma venda.</summary>
    public static void VincularVenda(int sessaoId, string origemTipo, int vendaId)
    {
        using var cn = Db.Abrir();
        // Only movements still without a session (0) are moved. Movements already tied to a
        // session keep it.
        cn.Execute(@"
            UPDATE MovimentosCaixa SET SessaoId=@s
             WHERE SessaoId=0 AND TituloId IN
                   (SELECT Id FROM Titulos WHERE OrigemTipo=@t AND OrigemId=@v)",
            new { s = sessaoId, t = origemTipo, v = vendaId });
    }

    public static IReadOnlyList<MovimentoCaixa> Movimentos(int sessaoId)
    {
        using var cn = Db.Abrir();
        return cn.Query<MovimentoCaixa>(
            @"SELECT * FROM MovimentosCaixa WHERE SessaoId=@sessaoId ORDER BY Id DESC", new { sessaoId }).ToList();
    }

    /// <summary>Entradas bancárias (PIX) da sessão, apresentadas como movimentos de caixa. O id
    /// negativo é uma chave que NÃO existe em MovimentosCaixa — ninguém tenta estornar daqui por engano.</summary>
    public static IReadOnlyList<MovimentoCaixa> PixDaSessao(int sessaoId)
    {
        using var cn = Db.Abrir();
        // Bank ids are negated so they can never match a MovimentosCaixa id. Only entries are
        // brought in, never bank outflows.
        return cn.Query<MovimentoBancario>(
                @"SELECT * FROM MovimentosBancarios WHERE SessaoId=@s AND Tipo='ENTRADA' ORDER BY Id DESC",
                new { s = sessaoId })
            .Select(mb => new MovimentoCaixa
            {
                Id = -mb.Id,
                Data = mb.Data,
                Tipo = "ENTRADA",
                Descricao = mb.Descricao,
                Origem = "PIX",
                Valor = mb.Valor,
                Especie = "PIX",
                TituloId = mb.TituloId,
                SessaoId = sessaoId
            }).ToList();
    }

    /// <summary>Movimentos da sessão seguidos dos recebimentos de PIX do banco na mesma sessão.</summary>
    public static IReadOnlyList<MovimentoCaixa> MovimentosComPix(int sessaoId)
    {
        // Cash movements come first and PIX entries after. Each group is newest first, not merged
        // by date.
        return Movimentos(sessaoId).Concat(PixDaSessao(sessaoId)).ToList();
    }

    /// <summary>Resumo do caixa. Caixa FECHADO usa o resumo CONGELADO no momento do fechamento
    /// (ResumoJson), quando houver; senão o resumo é calculado agora.</summary>
    public static ResumoCaixa Resumo(int sessaoId)
    {
        var s = Obter(sessaoId);
        // A closed session without a readable snapshot falls back to the live calculation, which
        // can differ from what was seen at closing.
        if (s != null && !s.Aberta)
        {
            var congelado = ResumoCongelado.Ler(s.ResumoJson);
            if (congelado != null) return congelado;
        }
        return ResumoAoVivo(sessaoId);
    }

    /// <summary>Vendas da estação lançadas FORA do caixa (movimentos de entrada sem sessão ligados
    /// a títulos de venda) durante o período deste caixa: quantidade de vendas, valor em dinheiro
    /// e valor em outras formas.</summary>
    public static (int Vendas, decimal Dinheiro, decimal OutrasFormas) ForaDoCaixaNaSessao(int sessaoId)
    {
        var s = Obter(sessaoId);
        if (s == null || !DateTime.TryParseExact(s.AbertoEm, "dd/MM/yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var de))
            return (0, 0, 0);
        // Times are stored to the minute, so the end bound is pushed one minute past closing.
        // Example: closed at 18:30, so movements up to 18:30:59 are included because the bound is
        // 18:31. An open session, or one whose close time fails to parse, uses now plus one
        // minute.
        var ate = s.Aberta || !DateTime.TryParseExact(s.FechadoEm, "dd/MM/yyyy HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fech)
            ? DateTime.Now.AddMinutes(1) : fech.AddMinutes(1);

        using var cn = Db.Abrir();
        var lancs = cn.Query<(int VendaId, string Especie, decimal Valor)>(@"
            SELECT v.Id, COALESCE(m.Especie,''), m.Valor
              FROM MovimentosCaixa m
              JOIN Titulos t ON t.Id = m.TituloId
              JOIN Vendas v ON v.Tipo = t.OrigemTipo AND v.Id = t.OrigemId
             WHERE m.SessaoId = 0 AND m.TituloId > 0 AND m.Tipo = 'ENTRADA'
               AND m.CriadoEm >= @de AND m.CriadoEm < @ate
               AND (v.Estacao = @est OR v.Estacao = 0)",
            new
            {
                de = de.ToString("yyyy-MM-dd HH:mm:ss"),
                ate = ate.ToString("yyyy-MM-dd HH:mm:ss"),
                est = s.Estacao
            }).ToList();
        // The count is of distinct sales, not movements. A sale paid in two movements counts once.
        return (lancs.Select(l => l.VendaId).Distinct().Count(),
                lancs.Where(l => AEhDinheiro(l.Especie)).Sum(l => l.Valor),
                lancs.Where(l => !AEhDinheiro(l.Especie)).Sum(l => l.Valor));
    }

    /// <summary>Resumo do caixa calculado agora (abertura, entradas, saídas, sangria, suprimento,
    /// saldo esperado e o que entrou por forma de pagamento). Usado também pelo fechamento para
    /// congelar o resumo.</summary>
    /// <remarks>Saldo esperado = abertura + suprimentos em dinheiro + recebimentos em dinheiro
    /// − sangrias em dinheiro − outras saídas em dinheiro.</remarks>
    public static ResumoCaixa ResumoAoVivo(int sessaoId)
    {
        // A missing session still yields a summary built from its movements.
        var s = Obter(sessaoId) ?? new CaixaSessao();
        using var cn = Db.Abrir();
        var suprimentos = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Origem='SUPRIMENTO' AND (COALESCE(Especie,'')='' OR LOWER(Especie) LIKE '%dinheiro%')",
            new { s = sessaoId });
        var sangrias = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Origem='SANGRIA' AND (COALESCE(Especie,'')='' OR LOWER(Especie) LIKE '%dinheiro%')",
            new { s = sessaoId });
        var recebimentos = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Tipo='ENTRADA' AND Origem<>'SUPRIMENTO'", new { s = sessaoId });
        var outrasSaidas = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Tipo='SAIDA' AND Origem<>'SANGRIA'", new { s = sessaoId });
        // O que entrou em dinheiro vivo (movimentos sem espécie contam como dinheiro).
        var recebidoDinheiro = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Tipo='ENTRADA' AND Origem<>'SUPRIMENTO' AND (COALESCE(Especie,'')='' OR LOWER(Especie) LIKE '%dinheiro%')", new { s = sessaoId });
        // Receipts cover every payment type, so anything not counted as cash is derived as the
        // remainder.
        var recebidoOutras = recebimentos - recebidoDinheiro;
        // Saídas em dinheiro vivo que não são sangria.
        var saidasDinheiro = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosCaixa WHERE SessaoId=@s AND Tipo='SAIDA' AND Origem<>'SANGRIA' AND (COALESCE(Especie,'')='' OR LOWER(Especie) LIKE '%dinheiro%')", new { s = sessaoId });
        // Total por forma de pagamento. Inclui as entradas bancárias da sessão (somadas na coluna "PIX").
        var porEspecie = cn.Query(@"
            SELECT COALESCE(NULLIF(Especie,''),'(sem espécie)') AS ""Especie"",
                   SUM(Valor) AS ""Valor""
              FROM MovimentosCaixa WHERE SessaoId=@s AND Tipo='ENTRADA' AND Origem<>'SUPRIMENTO'
             GROUP BY 1 ORDER BY 2 DESC", new { s = sessaoId })
            .Select(r => (Especie: (string)r.Especie, Valor: Convert.ToDecimal((object)r.Valor))).ToList();
        var recebidoPixBanco = cn.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(Valor),0) FROM MovimentosBancarios WHERE SessaoId=@s AND Tipo='ENTRADA'", new { s = sessaoId });
        // Bank PIX entries are added to the first payment type containing "pix", or added as a new
        // "PIX" line. The list is then re-sorted by value, highest first.
        if (recebidoPixBanco > 0)
        {
            var i = porEspecie.FindIndex(e => e.Especie.ToLowerInvariant().Contains("pix"));
            if (i >= 0) porEspecie[i] = (porEspecie[i].Especie, porEspecie[i].Valor + recebidoPixBanco);
            else porEspecie.Add(("PIX", recebidoPixBanco));
            porEspecie = porEspecie.OrderByDescending(e => e.Valor).ToList();
        }
        // Expected drawer balance counts only cash. Example: opening 100.00 + cash supplies 50.00
        // + cash receipts 200.00 − cash withdrawals 80.00 − other cash outflows 30.00 = 240.00.
        // Receipts in PIX, card and similar are left out.
        var saldo = s.ValorAbertura + suprimentos + recebidoDinheiro - sangrias - saidasDinheiro;
        return new ResumoCaixa(s.ValorAbertura, suprimentos, sangrias, recebimentos, outrasSaidas, saldo, porEspecie,
            recebidoDinheiro, recebidoOutras, saidasDinheiro, recebidoPixBanco);
    }

    /// <summary>Espécie vazia ou que contém "dinheiro" conta como dinheiro.</summary>
    internal static bool AEhDinheiro(string especie) =>
        especie.Length == 0 || especie.Contains("dinheiro", StringComparison.OrdinalIgnoreCase);

    /// <summary>Snapshot imutável do resumo de um caixa fechado (JSON na CaixaSessoes.ResumoJson).</summary>
    private sealed class ResumoCongelado
    {
        /// <summary>
        /// Format version of the stored JSON. It is written as 1 and not checked on read.
        /// </summary>
        public int V { get; set; } = 1;
        public decimal Abertura { get; set; }
        public decimal Suprimentos { get; set; }
        public decimal Sangrias { get; set; }
        public decimal Recebimentos { get; set; }
        public decimal OutrasSaidas { get; set; }
        public decimal SaldoEsperado { get; set; }
        public List<ItemEspecie> PorEspecie { get; set; } = new();
        public decimal RecebidoDinheiro { get; set; }
        public decimal RecebidoOutras { get; set; }
        public decimal SaidasDinheiro { get; set; }
        public decimal RecebidoPixBanco { get; set; }

        public sealed class ItemEspecie { public string Especie { get; set; } = ""; public decimal Valor { get; set; } }

        public static string Serializar(ResumoCaixa r) => JsonSerializer.Serialize(new ResumoCongelado
        {
            Abertura = r.Abertura, Suprimentos = r.Suprimentos, Sangrias = r.Sangrias,
            Recebimentos = r.Recebimentos, OutrasSaidas = r.OutrasSaidas, SaldoEsperado = r.SaldoEsperado,
            PorEspecie = r.PorEspecie.Select(e => new ItemEspecie { Especie = e.Especie, Valor = e.Total }).ToList(),
            RecebidoDinheiro = r.RecebidoDinheiro, RecebidoOutras = r.RecebidoOutras,
            SaidasDinheiro = r.SaidasDinheiro, RecebidoPixBanco = r.RecebidoPixBanco
        });

        public static ResumoCaixa? Ler(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var c = JsonSerializer.Deserialize<ResumoCongelado>(json);
                if (c == null) return null;
                return new ResumoCaixa(c.Abertura, c.Suprimentos, c.Sangrias, c.Recebimentos, c.OutrasSaidas,
                    c.SaldoEsperado, c.PorEspecie.Select(e => (e.Especie, e.Valor)).ToList(),
                    c.RecebidoDinheiro, c.RecebidoOutras, c.SaidasDinheiro, c.RecebidoPixBanco);
            }
            catch { return null; } // JSON corrompido: cai no resumo ao vivo
        }
    }
}

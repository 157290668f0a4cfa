/*
 * Copies management data (cash sessions, cash and bank movements, sales, titles, bank accounts and
 * stock) from the local Postgres database to the cloud panel as JSON POSTs, one route per entity.
 * RodarCicloAsync is the periodic entry point. On its first successful call it reads the cloud
 * state and sends 13 months for each entity the cloud lacks. After that it sends the current month
 * on 5- and 30-minute timers, plus a once-a-day catch-up. Every month window goes EnviarMesAsync →
 * EnviarPeriodoAsync → LerJanela → PostAsync, and the range is halved when too many rows come
 * back. The static flags _rodando, _desligada and _estadoVerificado and the two timestamps are
 * shared by the cycle and the manual ReenviarHistoricoAsync.
 */
using System;
// Espelhamento dos dados de gestão no painel da nuvem.
// Caixa, contas bancarias, estoque, vendas, titulos e movimentos saem do Postgres
// local e vao pra /api/sync/gestao/{entidade}. So roda com a Loja Virtual ativa.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using QuaviVex.Core.Data;

namespace QuaviVex.Core.Loja;

public static class LojaGestaoSync
{
    /// <summary>
    /// Optional message sink. When it is null, L drops every message, because of the
    /// null-conditional Invoke.
    /// </summary>
    public static Action<string>? Log;

    /// <summary>
    /// One shared client serves every request. A request that takes longer than 60 s throws, and
    /// ObterEstadoAsync or PostAsync catches it and reports it as a failure.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Web defaults write camelCase property names and read names case-insensitively. This is why
    /// the DTOs go out as camelCase, and why EstadoResp binds from the cloud's JSON.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Entities that are sent as date windows (month by month). Each name must have a case in
    /// LerJanela; otherwise the default case posts an empty list. "contas" and "estoque" are not
    /// here because they are always sent whole.
    /// </summary>
    static readonly string[] Janeladas = { "caixas", "movcaixa", "vendas", "titulos", "movbanco" };

    /// <summary>
    /// Set by a 404 from the state route or from any POST. Nothing here clears it, so once it is
    /// set, RodarCicloAsync returns at once for the rest of the process.
    /// </summary>
    static bool _desligada;
    /// <summary>
    /// Becomes true once the initial-load decision has been made, or after a manual resend. From
    /// then on, the state GET and CargaInicialAsync are skipped.
    /// </summary>
    static bool _estadoVerificado;
    /// <summary>
    /// Reentrancy guard shared by the cycle and the manual resend. Each sets it before its first
    /// await and clears it in finally.
    /// </summary>
    static bool _rodando;
    /// <summary>
    /// Starting at MinValue makes the elapsed time huge, so both timed blocks run on the first
    /// cycle that gets past the state check.
    /// </summary>
    static DateTime _ult5 = DateTime.MinValue, _ult30 = DateTime.MinValue;

    static void L(string m) => Log?.Invoke(m);

    /// <summary>
    /// Builds a new message on every call, because HttpClient refuses to send the same
    /// HttpRequestMessage twice. The route is appended to the configured base URL, and the token
    /// travels in a header.
    /// </summary>
    static HttpRequestMessage Req(HttpMethod m, string rota) => new(m, LojaVirtualConfig.Url + rota)
    {
        Headers = { { "X-Loja-Token", LojaVirtualConfig.Token } }
    };

    /// <summary>
    /// Ciclo leve em segundo plano: primeira vez faz a carga inicial (se a nuvem estiver vazia),
    /// depois a cada 5 min manda o mes corrente de caixa/mov/vendas e a cada 30 min titulos,
    /// mov bancario e o cadastro completo de contas e estoque.
    /// </summary>
    public static async Task RodarCicloAsync()
    {
        // Skips the run when sync was switched off by a 404, when another run is in progress, or
        // when LojaVirtualConfig.Pronta is false.
        if (_desligada || _rodando || !LojaVirtualConfig.Pronta) return;
        _rodando = true;
        try
        {
            if (!_estadoVerificado)
            {
                // The tuple is: falhou for a network error or a non-404 error status, semAlvo for
                // a 404, and estado for the parsed body on success.
                var (falhou, semAlvo, estado) = await ObterEstadoAsync();
                if (semAlvo)
                {
                    // A 404 on the state route switches sync off for this process, without
                    // retrying.
                    _desligada = true;
                    L("Painel de gestão indisponível na nuvem (404). Desligado nesta sessão.");
                    return;
                }
                // _estadoVerificado stays false, so the next cycle repeats the state GET and the
                // initial-load decision.
                if (falhou) return; // tenta de novo no proximo ciclo

                // This is set before the load starts. If CargaInicialAsync throws part-way (for
                // example on a database read), the outer catch logs it and the initial load is not
                // attempted again; those entities are then covered only by the timed sends.
                _estadoVerificado = true;
                await CargaInicialAsync(estado);
            }

            // A single "now" is checked against both timers. Example: a first pass at minute 0
            // runs both blocks. Passes at minutes 5, 10, 15 and so on run only the 5-minute block,
            // and the pass at minute 30 runs both again.
            var agora = DateTime.Now;
            if ((agora - _ult5).TotalMinutes >= 5)
            {
                // The timestamp is updated before sending. Because PostAsync swallows its own
                // errors, a failed send is not retried until the next interval.
                _ult5 = agora;
                await EnviarMesAtual("caixas");
                await EnviarMesAtual("movcaixa");
                await EnviarMesAtual("vendas");
            }
            if ((agora - _ult30).TotalMinutes >= 30)
            {
                _ult30 = agora;
                await EnviarMesAtual("titulos");
                await EnviarMesAtual("movbanco");
                await EnviarListaCompletaAsync("contas");
                await EnviarListaCompletaAsync("estoque");
            }

            // Called on every pass; the method itself returns early unless the stored day differs
            // from today.
            await TalvezDiarioAsync();
        }
        catch (Exception ex)
        {
            // Catches database and read errors that escape the sends (PostAsync logs its own). The
            // cycle then ends quietly and runs again on the next call.
            L("Erro no ciclo de gestão: " + ex.Message);
        }
        finally
        {
            _rodando = false;
        }
    }

    /// <summary>Botao "reenviar tudo" da configuracao: força os 13 meses de todas as entidades.</summary>
    public static async Task<(bool ok, string msg)> ReenviarHistoricoAsync()
    {
        if (!LojaVirtualConfig.Pronta) return (false, "Configure e ative a Loja Virtual primeiro.");
        // Shares the same guard as the cycle, so the button is refused while a timed run is in
        // progress, and the reverse.
        if (_rodando) return (false, "Já há um envio em andamento. Aguarde alguns segundos e tente de novo.");
        _rodando = true;
        try
        {
            // The state is fetched only to detect a 404 or an unreachable cloud. The returned
            // state is discarded, and every entity is resent whether or not the cloud already has
            // it. _desligada is neither checked nor set here.
            var (falhou, semAlvo, _) = await ObterEstadoAsync();
            if (semAlvo) return (false, "O painel de gestão não está disponível na nuvem. Atualize a nuvem e tente de novo.");
            if (falhou) return (false, "Não consegui falar com a nuvem agora. Confira a conexão e tente de novo.");

            // For each entity, m runs from 12 down to 0, which is 13 months oldest first. If today
            // falls in month 3, m = 12 gives month 3 of the previous year and m = 0 gives the
            // current month. Only the 300 ms pause inside EnviarPeriodoAsync spaces the posts.
            foreach (var ent in Janeladas)
                for (var m = 12; m >= 0; m--)
                {
                    var mes = DateTime.Today.AddMonths(-m);
                    await EnviarMesAsync(ent, mes.Year, mes.Month);
                }
            await EnviarListaCompletaAsync("contas");
            await EnviarListaCompletaAsync("estoque");
            // Marks the state as checked, so a later RodarCicloAsync skips CargaInicialAsync.
            _estadoVerificado = true;
            return (true, "Histórico reenviado ao painel: 13 meses de caixas, vendas, títulos, banco, movimentos, contas e estoque.");
        }
        catch (Exception ex)
        {
            // Only exceptions that escape PostAsync reach this point (database reads, for
            // example). Failed HTTP posts are only logged, so the method can still report success.
            return (false, "Falha ao reenviar: " + ex.Message);
        }
        finally
        {
            _rodando = false;
        }
    }

    // ---------------- envio ----------------

    public sealed class EstadoResp
    {
        /// <summary>
        /// Shape of the JSON body returned by the state route. Entidades is keyed by the same
        /// entity names used in the POST routes.
        /// </summary>
        public bool Ok { get; set; }
        public Dictionary<string, EstadoEntidade>? Entidades { get; set; }
    }
    /// <summary>
    /// Per-entity entry in the state response. EstaVazia only tests whether the entry exists and is
    /// not null.
    /// </summary>
    public sealed class EstadoEntidade
    {
        public string? UltimoEm { get; set; }
        public int Linhas { get; set; }
        public string? MaisAntigo { get; set; }
    }

    /// <summary>
    /// Turns every outcome into three flags instead of throwing. A 404 sets semAlvo. Any other
    /// error status, an exception, or a body that cannot be parsed sets falhou. Success returns the
    /// parsed state, which can still be null.
    /// </summary>
    static async Task<(bool falhou, bool semAlvo, EstadoResp? estado)> ObterEstadoAsync()
    {
        try
        {
            var r = await Http.SendAsync(Req(HttpMethod.Get, "/api/sync/gestao/estado"));
            if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return (false, true, null);
            if (!r.IsSuccessStatusCode) return (true, false, null);
            var est = await r.Content.ReadFromJsonAsync<EstadoResp>(Json);
            return (false, false, est);
        }
        catch { return (true, false, null); }
    }

    /// <summary>
    /// Returns true when the whole state is null, Entidades is null, the key is missing, or its
    /// value is null. An entry that is present with Linhas = 0 counts as not empty and gets no
    /// initial load. A null state (a success with a JSON null body) makes every entity look empty.
    /// </summary>
    static bool EstaVazia(EstadoResp? e, string entidade) =>
        e?.Entidades == null || !e.Entidades.TryGetValue(entidade, out var v) || v == null;

    /// <summary>
    /// Sends 13 months, oldest first, for each windowed entity missing from the cloud. It pauses
    /// one extra second per month on top of the 300 ms per POST. The full account and stock lists
    /// are sent only if they are missing too.
    /// </summary>
    static async Task CargaInicialAsync(EstadoResp? estado)
    {
        foreach (var ent in Janeladas)
        {
            if (EstaVazia(estado, ent))
            {
                L($"Carga inicial de '{ent}' (13 meses)…");
                for (var m = 12; m >= 0; m--)
                {
                    var mes = DateTime.Today.AddMonths(-m);
                    await EnviarMesAsync(ent, mes.Year, mes.Month);
                    await Task.Delay(1000); // folga pro plano gratuito do Turso
                }
            }
        }
        if (EstaVazia(estado, "contas")) await EnviarListaCompletaAsync("contas");
        if (EstaVazia(estado, "estoque")) await EnviarListaCompletaAsync("estoque");
    }

    // Uma vez por dia: reenvia o mes passado (pega movimentos retroativos que o sync dos 5 em 5 min perde)
    static async Task TalvezDiarioAsync()
    {
        // The day key is stored in the parameter table, so the once-a-day pass also holds across
        // restarts.
        var hoje = DateTime.Today.ToString("yyyy-MM-dd");
        if (ParametroRepositorio.Obter("loja.gestao.ult_dia") == hoje) return;
        var mesAnt = DateTime.Today.AddMonths(-1);
        // Sends the previous month for every windowed entity, one after another.
        foreach (var ent in Janeladas)
            await EnviarMesAsync(ent, mesAnt.Year, mesAnt.Month);
        // Titulos tem janela grande (ate 12 meses) porque baixa retroativa muda o status,
        // e so chave por Emissao - janela curta deixaria titulo velho aberto pra sempre no painel
        for (var m = 0; m < 12; m++)
        {
            var mes = DateTime.Today.AddMonths(-m);
            await EnviarMesAsync("titulos", mes.Year, mes.Month);
        }
        // Saved only after all daily sends finish. If a read throws earlier, the key keeps the old
        // day and the whole daily pass runs again on the next cycle.
        ParametroRepositorio.Salvar("loja.gestao.ult_dia", hoje);
    }

    static Task EnviarMesAtual(string entidade) => EnviarMesAsync(entidade, DateTime.Today.Year, DateTime.Today.Month);

    static Task EnviarMesAsync(string entidade, int ano, int mes)
    {
        // ini is day 1 of the month. Adding one month and subtracting one day gives the last day.
        // For month 2 of a non-leap year, that is day 1 of month 3 minus one day, which is day 28.
        var ini = new DateTime(ano, mes, 1);
        var fim = ini.AddMonths(1).AddDays(-1);
        return EnviarPeriodoAsync(entidade, ini, fim);
    }

    // janela que estoura o limite (enorme) vai metade por metade ate caber
    static async Task EnviarPeriodoAsync(string entidade, DateTime ini, DateTime fim)
    {
        // The whole window is read before the size check. When it is split, this read is discarded
        // and each half is read again.
        var (qtd, dados) = LerJanela(entidade, ini, fim);
        // Sales carry nested items and payments, so their row limit is lower than that of the flat
        // entities.
        var limite = entidade == "vendas" ? 2000 : 5000;
        // The fim > ini condition stops the recursion at a single day. A one-day window that is
        // still over the limit is sent in full.
        if (qtd > limite && fim > ini)
        {
            var dias = (fim - ini).Days;
            // Splits at half the day count. Days 1 to 31: dias = 30, meio = day 16, so the halves
            // are 1–16 and 17–31. Days 1 to 2: dias = 1, meio = day 1, so the halves are 1–1 and
            // 2–2. This always makes progress.
            var meio = ini.AddDays(dias / 2);
            await EnviarPeriodoAsync(entidade, ini, meio);
            await EnviarPeriodoAsync(entidade, meio.AddDays(1), fim);
            return;
        }
        // de/ate carry the exact sub-range that was read, so a split window arrives as several
        // posts with narrower ranges. dados is typed as object, and System.Text.Json writes
        // object-typed members by their runtime type, so the DTO fields are serialized.
        var payload = new { de = ini.ToString("yyyy-MM-dd"), ate = fim.ToString("yyyy-MM-dd"), dados };
        await PostAsync(entidade, payload);
        await Task.Delay(300); // um POST de cada vez pra nao estourar a memoria da nuvem
    }

    static async Task EnviarListaCompletaAsync(string entidade)
    {
        // Any name other than "contas" reads stock. The payload has no date range, because the
        // full list is sent each time.
        object dados = entidade == "contas" ? LerContas() : LerEstoque();
        var payload = new { dados };
        await PostAsync(entidade, payload);
        await Task.Delay(300);
    }

    /// <summary>
    /// Never throws for HTTP problems: errors are logged and the caller's loop moves on to the next
    /// month. A 404 sets _desligada, but the loop already running keeps posting until it ends. The
    /// flag only stops later cycles.
    /// </summary>
    static async Task PostAsync(string entidade, object payload)
    {
        try
        {
            var req = Req(HttpMethod.Post, "/api/sync/gestao/" + entidade);
            req.Content = JsonContent.Create(payload, options: Json);
            var r = await Http.SendAsync(req);
            if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _desligada = true;
                L("Rota de gestão sumiu (404). Desligado nesta sessão.");
                return;
            }
            if (!r.IsSuccessStatusCode)
                L($"Envio de '{entidade}' falhou: HTTP {(int)r.StatusCode}.");
        }
        catch (Exception ex)
        {
            L($"Envio de '{entidade}' falhou: " + ex.Message);
        }
    }

    // ---------------- leituras do Postgres ----------------

    const string KeyExpr = "substring({0},7,4)||substring({0},4,2)||substring({0},1,2)"; // dd/mm/aaaa → aaaammdd

    /// <summary>
    /// Dates are stored as text in dd/mm/yyyy form. KeyExpr takes characters 7–10, 4–5 and 1–2 to
    /// build a yyyymmdd string, so the text BETWEEN compares in date order. The length check drops
    /// empty or short values. Any text after the tenth character (such as a time) is ignored.
    /// </summary>
    static string Janela(string col) => $"length({col})>=10 AND {string.Format(KeyExpr, col)} BETWEEN @de AND @ate";

    /// <summary>
    /// Turns the period bounds into yyyyMMdd keys that match KeyExpr. The count is returned
    /// separately because the list travels as object. An unknown entity gives 0 rows and an empty
    /// array, which is still posted.
    /// </summary>
    static (int qtd, object dados) LerJanela(string entidade, DateTime ini, DateTime fim)
    {
        var de = ini.ToString("yyyyMMdd");
        var ate = fim.ToString("yyyyMMdd");
        switch (entidade)
        {
            case "caixas":
                var cx = LerCaixas(de, ate);
                return (cx.Count, cx);
            case "movcaixa":
                var mc = LerMovCaixa(de, ate);
                return (mc.Count, mc);
            case "vendas":
                var vd = LerVendas(de, ate);
                return (vd.Count, vd);
            case "titulos":
                var tt = LerTitulos(de, ate);
                return (tt.Count, tt);
            case "movbanco":
                var mb = LerMovBanco(de, ate);
                return (mb.Count, mb);
            default:
                return (0, Array.Empty<object>());
        }
    }

    /// <summary>
    /// Dapper fills the DTOs below by matching the SQL column aliases to property names, ignoring
    /// case, so an alias rename must follow any property rename.
    /// </summary>
    sealed class CaixaDto
    {
        public int Id { get; set; }
        public int Estacao { get; set; }
        public decimal ValorAbertura { get; set; }
        public decimal ValorFechamento { get; set; }
        public decimal SaldoEsperado { get; set; }
        public decimal TotalRecebido { get; set; }
        public string Operador { get; set; } = "";
        public string AbertoEm { get; set; } = "";
        public string FechadoEm { get; set; } = "";
        public string Status { get; set; } = "";
        public string Observacao { get; set; } = "";
    }

    sealed class MovCaixaDto
    {
        public int Id { get; set; }
        public int? SessaoId { get; set; }
        public decimal Valor { get; set; }
        public string Data { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Especie { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Origem { get; set; } = "";
    }

    sealed class TituloDto
    {
        public int Id { get; set; }
        public int Parcela { get; set; }
        public decimal Valor { get; set; }
        public decimal ValorPago { get; set; }
        public string Tipo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string PessoaNome { get; set; } = "";
        public string Documento { get; set; } = "";
        public string Emissao { get; set; } = "";
        public string Vencimento { get; set; } = "";
        public string Status { get; set; } = "";
        public string DataPagamento { get; set; } = "";
        public string Especie { get; set; } = "";
    }

    sealed class MovBancoDto
    {
        public int Id { get; set; }
        public int? SessaoId { get; set; }
        public int ContaId { get; set; }
        public decimal Valor { get; set; }
        public string Data { get; set; } = "";
        public string Conta { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Origem { get; set; } = "";
    }

    sealed class ContaDto
    {
        public int Id { get; set; }
        public decimal Saldo { get; set; }
        public int Ativo { get; set; }
        public string Nome { get; set; } = "";
        public string Banco { get; set; } = "";
    }

    sealed class EstoqueDto
    {
        public decimal Saldo { get; set; }
        public decimal SaldoIdeal { get; set; }
        public decimal Custo { get; set; }
        public decimal PrecoVenda { get; set; }
        public int Ativo { get; set; }
        public string Codigo { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Grupo { get; set; } = "";
        public string Unidade { get; set; } = "UN";
    }

    /// <summary>
    /// Picks sessions by AbertoEm, so a session belongs to the month it was opened in.
    /// saldoEsperado counts cash only (an empty Especie, or one containing "dinheiro"): opening +
    /// SUPRIMENTO + other entries − SANGRIA − other exits. totalRecebido counts every entry except
    /// SUPRIMENTO, of any species. Example: opening 100, supply 50, cash sales 200, card 80,
    /// withdrawal 30 gives saldoEsperado 320 and totalRecebido 280.
    /// </summary>
    static List<CaixaDto> LerCaixas(string de, string ate)
    {
        using var cn = Db.Abrir();
        return cn.Query<CaixaDto>(
            $@"
SELECT s.Id AS id, COALESCE(s.Operador,'') AS operador, COALESCE(s.Estacao,0) AS estacao,
       COALESCE(s.AbertoEm,'') AS abertoEm, COALESCE(s.FechadoEm,'') AS fechadoEm,
       COALESCE(s.ValorAbertura,0) AS valorAbertura, COALESCE(s.ValorFechamento,0) AS valorFechamento,
       COALESCE(s.Status,'') AS status, COALESCE(s.Observacao,'') AS observacao,
       COALESCE(s.ValorAbertura,0)
         + COALESCE((SELECT SUM(m.Valor) FROM MovimentosCaixa m WHERE m.SessaoId=s.Id AND m.Origem='SUPRIMENTO' AND (COALESCE(m.Especie,'')='' OR LOWER(m.Especie) LIKE '%dinheiro%')),0)
         + COALESCE((SELECT SUM(m.Valor) FROM MovimentosCaixa m WHERE m.SessaoId=s.Id AND m.Tipo='ENTRADA' AND m.Origem<>'SUPRIMENTO' AND (COALESCE(m.Especie,'')='' OR LOWER(m.Especie) LIKE '%dinheiro%')),0)
         - COALESCE((SELECT SUM(m.Valor) FROM MovimentosCaixa m WHERE m.SessaoId=s.Id AND m.Origem='SANGRIA' AND (COALESCE(m.Especie,'')='' OR LOWER(m.Especie) LIKE '%dinheiro%')),0)
         - COALESCE((SELECT SUM(m.Valor) FROM MovimentosCaixa m WHERE m.SessaoId=s.Id AND m.Tipo='SAIDA' AND m.Origem<>'SANGRIA' AND (COALESCE(m.Especie,'')='' OR LOWER(m.Especie) LIKE '%dinheiro%')),0) AS saldoEsperado,
       COALESCE((SELECT SUM(m.Valor) FROM MovimentosCaixa m WHERE m.SessaoId=s.Id AND m.Tipo='ENTRADA' AND m.Origem<>'SUPRIMENTO'),0) AS totalRecebido
FROM CaixaSessoes s WHERE {Janela("s.AbertoEm")}", new { de, ate }).AsList();
    }

    /// <summary>
    /// When Data already contains ':', it is used as is. Otherwise, when Data has at least 10
    /// characters and CriadoEm at least 16, it sends the first 10 characters of Data plus the 5
    /// characters starting at position 12 of CriadoEm. Any other case sends Data unchanged. The
    /// window filter uses only Data.
    /// </summary>
    static List<MovCaixaDto> LerMovCaixa(string de, string ate)
    {
        using var cn = Db.Abrir();
        return cn.Query<MovCaixaDto>(
            "\nSELECT Id AS id, SessaoId AS sessaoId, CASE WHEN Data LIKE '%:%' THEN Data\n" +
            "             WHEN length(COALESCE(Data,''))>=10 AND length(COALESCE(CriadoEm,''))>=16 THEN left(Data,10) || ' ' || substring(CriadoEm,12,5)\n" +
            "             ELSE COALESCE(Data,'') END AS data, COALESCE(Tipo,'') AS tipo,\n" +
            "       COALESCE(Especie,'') AS especie, COALESCE(Descricao,'') AS descricao, COALESCE(Origem,'') AS origem,\n" +
            "       COALESCE(Valor,0) AS valor\nFROM MovimentosCaixa WHERE " + Janela("Data"),
            new { de, ate }).AsList();
    }

    /// <summary>
    /// Titles are windowed by Emissao, which is why the daily pass resends 12 months of them to
    /// pick up later status changes.
    /// </summary>
    static List<TituloDto> LerTitulos(string de, string ate)
    {
        using var cn = Db.Abrir();
        return cn.Query<TituloDto>(@"
SELECT Id AS id, COALESCE(Tipo,'') AS tipo, COALESCE(Descricao,'') AS descricao, COALESCE(PessoaNome,'') AS pessoaNome,
       COALESCE(Documento,'') AS documento, COALESCE(Parcela,0) AS parcela, COALESCE(Emissao,'') AS emissao,
       COALESCE(Vencimento,'') AS vencimento, COALESCE(Valor,0) AS valor, COALESCE(ValorPago,0) AS valorPago,
       COALESCE(Status,'') AS status, COALESCE(DataPagamento,'') AS dataPagamento, COALESCE(Especie,'') AS especie
FROM Titulos WHERE " + Janela("Emissao"), new { de, ate }).AsList();
    }

    /// <summary>
    /// The LEFT JOIN keeps movements whose account is missing. In that case the account name falls
    /// back to mb.Banco and then to an empty string, and a null ContaId becomes 0.
    /// </summary>
    static List<MovBancoDto> LerMovBanco(string de, string ate)
    {
        using var cn = Db.Abrir();
        return cn.Query<MovBancoDto>(@"
SELECT mb.Id AS id, COALESCE(mb.Data,'') AS data, mb.SessaoId AS sessaoId, COALESCE(mb.ContaId,0) AS contaId,
       COALESCE(cb.Nome, mb.Banco, '') AS conta, COALESCE(mb.Tipo,'') AS tipo, COALESCE(mb.Descricao,'') AS descricao,
       COALESCE(mb.Origem,'') AS origem, COALESCE(mb.Valor,0) AS valor
FROM MovimentosBancarios mb LEFT JOIN ContasBancarias cb ON cb.Id = mb.ContaId
WHERE " + Janela("mb.Data"), new { de, ate }).AsList();
    }

    /// <summary>
    /// Includes inactive accounts. The balance is SaldoInicial plus every ENTRADA minus every SAIDA
    /// over all dates. Movements of any other Tipo do not count.
    /// </summary>
    static List<ContaDto> LerContas()
    {
        using var cn = Db.Abrir();
        return cn.Query<ContaDto>(@"
SELECT cb.Id AS id, COALESCE(cb.Nome,'') AS nome, COALESCE(cb.Banco,'') AS banco, COALESCE(cb.Ativo,0) AS ativo,
       COALESCE(cb.SaldoInicial,0)
         + COALESCE((SELECT SUM(Valor) FROM MovimentosBancarios m WHERE m.ContaId=cb.Id AND m.Tipo='ENTRADA'),0)
         - COALESCE((SELECT SUM(Valor) FROM MovimentosBancarios m WHERE m.ContaId=cb.Id AND m.Tipo='SAIDA'),0) AS saldo
FROM ContasBancarias cb").AsList();
    }

    /// <summary>
    /// Up to 5000 active products are all sent. Above that, the 5000 with the highest quantity sold
    /// in effective sales are sent, and products never sold sort as 0. Both queries repeat the same
    /// column list with the same fallbacks: 'ID'||Id for an empty code, 'UN' for an empty unit, and
    /// CustoMedio when it is positive, otherwise Custo. A change to one query must be made in the
    /// other.
    /// </summary>
    static List<EstoqueDto> LerEstoque()
    {
        using var cn = Db.Abrir();
        var total = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Produtos WHERE Ativo<>0");
        if (total <= 5000) // estoque: ideal e mandar tudo, mas respeita o teto seguro
            return cn.Query<EstoqueDto>(
                "\nSELECT CASE WHEN COALESCE(Codigo,'')='' THEN 'ID'||Id ELSE Codigo END AS codigo, " +
                "COALESCE(Nome,'') AS nome, COALESCE(Grupo,'') AS grupo,\n" +
                "       CASE WHEN COALESCE(UnidadeSaida,'')='' THEN 'UN' ELSE UnidadeSaida END AS unidade,\n" +
                "       COALESCE(Saldo,0) AS saldo, COALESCE(SaldoIdeal,0) AS saldoIdeal,\n" +
                "       CASE WHEN COALESCE(CustoMedio,0)>0 THEN CustoMedio ELSE COALESCE(Custo,0) END AS custo,\n" +
                "       COALESCE(PrecoVenda,0) AS precoVenda, COALESCE(Ativo,0) AS ativo\nFROM Produtos p WHERE Ativo<>0").AsList();

        L($"Estoque: {total} produtos ativos (> 5000). Enviando os 5000 de maior giro.");
        // prioriza por giro (soma das vendas efetivadas de cada produto)
        var ordenado = @"
SELECT CASE WHEN COALESCE(Codigo,'')='' THEN 'ID'||Id ELSE Codigo END AS codigo, COALESCE(Nome,'') AS nome, COALESCE(Grupo,'') AS grupo,
       CASE WHEN COALESCE(UnidadeSaida,'')='' THEN 'UN' ELSE UnidadeSaida END AS unidade,
       COALESCE(Saldo,0) AS saldo, COALESCE(SaldoIdeal,0) AS saldoIdeal,
       CASE WHEN COALESCE(CustoMedio,0)>0 THEN CustoMedio ELSE COALESCE(Custo,0) END AS custo,
       COALESCE(PrecoVenda,0) AS precoVenda, COALESCE(Ativo,0) AS ativo
FROM Produtos p WHERE Ativo<>0 ORDER BY COALESCE((SELECT SUM(vi.Quantidade) FROM VendaItens vi
                    JOIN Vendas v ON v.Id = vi.VendaId WHERE vi.RefId = p.Id AND v.Efetivado<>0),0) DESC LIMIT 5000";
        return cn.Query<EstoqueDto>(ordenado).AsList();
    }

    sealed class VendaItemDto { public decimal Quantidade { get; set; } public decimal ValorTotal { get; set; } public string Codigo { get; set; } = ""; public string Descricao { get; set; } = ""; public string Unidade { get; set; } = ""; }
    sealed class VendaPagDto { public decimal Valor { get; set; } public string Meio { get; set; } = ""; }
    /// <summary>
    /// Shape posted to the cloud. It differs from VendaRow by the single EntregaEndereco field in
    /// place of the five address parts, and by the nested lists.
    /// </summary>
    sealed class VendaDto
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public decimal ValorProdutos { get; set; }
        public decimal DescontoValor { get; set; }
        public decimal Frete { get; set; }
        public decimal ValorTotal { get; set; }
        public int Efetivado { get; set; }
        public int Entrega { get; set; }
        public decimal TaxaEntrega { get; set; }
        public string Tipo { get; set; } = "";
        public string Data { get; set; } = "";
        public string Status { get; set; } = "";
        public string OrigemTipo { get; set; } = "";
        public string ClienteNome { get; set; } = "";
        public string VendedorNome { get; set; } = "";
        public string StatusEntrega { get; set; } = "";
        public string EntregaNome { get; set; } = "";
        public string EntregaTelefone { get; set; } = "";
        public string EntregaEndereco { get; set; } = "";
        public string DataEntregaPrevista { get; set; } = "";
        public string EntregadorNome { get; set; } = "";
        public List<VendaItemDto> Itens { get; set; } = new();
        public List<VendaPagDto> Pagamentos { get; set; } = new();
    }

    /// <summary>
    /// Row read from Vendas, with the delivery address split into parts for MontarEndereco.
    /// </summary>
    sealed class VendaRow
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public decimal ValorProdutos { get; set; }
        public decimal DescontoValor { get; set; }
        public decimal Frete { get; set; }
        public decimal ValorTotal { get; set; }
        public int Efetivado { get; set; }
        public int Entrega { get; set; }
        public decimal TaxaEntrega { get; set; }
        public string Tipo { get; set; } = "";
        public string Data { get; set; } = "";
        public string Status { get; set; } = "";
        public string OrigemTipo { get; set; } = "";
        public string ClienteNome { get; set; } = "";
        public string VendedorNome { get; set; } = "";
        public string StatusEntrega { get; set; } = "";
        public string EntregaNome { get; set; } = "";
        public string EntregaTelefone { get; set; } = "";
        public string DataEntregaPrevista { get; set; } = "";
        public string EntregadorNome { get; set; } = "";
        public string EntregaLogradouro { get; set; } = "";
        public string EntregaNumero { get; set; } = "";
        public string EntregaBairro { get; set; } = "";
        public string EntregaMunicipio { get; set; } = "";
        public string EntregaUf { get; set; } = "";
    }
    /// <summary>
    /// Child rows keep VendaId only so they can be grouped back to their sale.
    /// </summary>
    sealed class VendaItemRow { public int VendaId { get; set; } public decimal Quantidade { get; set; } public decimal ValorTotal { get; set; } public string Codigo { get; set; } = ""; public string Descricao { get; set; } = ""; public string Unidade { get; set; } = ""; }
    sealed class VendaPagRow { public int VendaId { get; set; } public decimal Valor { get; set; } public string Meio { get; set; } = ""; }

    static List<VendaDto> LerVendas(string de, string ate)
    {
        using var cn = Db.Abrir();
        var vendas = cn.Query<VendaRow>(@"
SELECT Id, Tipo, Numero, CASE WHEN Data LIKE '%:%' THEN Data
             WHEN length(COALESCE(Data,''))>=10 AND length(COALESCE(CriadoEm,''))>=16 THEN left(Data,10) || ' ' || substring(CriadoEm,12,5)
             ELSE COALESCE(Data,'') END AS Data, COALESCE(Status,'') AS Status, COALESCE(OrigemTipo,'') AS OrigemTipo,
       COALESCE(ClienteNome,'') AS ClienteNome, COALESCE(VendedorNome,'') AS VendedorNome,
       COALESCE(ValorProdutos,0) AS ValorProdutos, COALESCE(DescontoValor,0) AS DescontoValor, COALESCE(Frete,0) AS Frete,
       COALESCE(ValorTotal,0) AS ValorTotal, COALESCE(Efetivado,0) AS Efetivado, COALESCE(Entrega,0) AS Entrega,
       COALESCE(StatusEntrega,'') AS StatusEntrega, COALESCE(EntregaNome,'') AS EntregaNome, COALESCE(EntregaTelefone,'') AS EntregaTelefone,
       COALESCE(TaxaEntrega,0) AS TaxaEntrega, COALESCE(DataEntregaPrevista,'') AS DataEntregaPrevista, COALESCE(EntregadorNome,'') AS EntregadorNome,
       COALESCE(EntregaLogradouro,'') AS EntregaLogradouro, COALESCE(EntregaNumero,'') AS EntregaNumero, COALESCE(EntregaBairro,'') AS EntregaBairro,
       COALESCE(EntregaMunicipio,'') AS EntregaMunicipio, COALESCE(EntregaUf,'') AS EntregaUf
FROM Vendas WHERE " + Janela("Data"), new { de, ate }).AsList();
        // An empty window returns before the child queries, so they never run with an empty id
        // list.
        if (vendas.Count == 0) return new List<VendaDto>();

        var ids = vendas.Select(v => v.Id).ToArray();
        // ORDER BY VendaId, Ordem sets the item order. GroupBy keeps that order inside each group,
        // so the items keep their Ordem sequence.
        var itensPorVenda = cn.Query<VendaItemRow>(@"
SELECT VendaId, COALESCE(Codigo,'') AS Codigo, COALESCE(Descricao,'') AS Descricao, COALESCE(Unidade,'') AS Unidade,
       COALESCE(Quantidade,0) AS Quantidade, COALESCE(ValorTotal,0) AS ValorTotal
FROM VendaItens WHERE VendaId = ANY(@ids) ORDER BY VendaId, Ordem", new { ids })
            .GroupBy(i => i.VendaId).ToDictionary(g => g.Key, g => g.ToList());
        var pagsPorVenda = cn.Query<VendaPagRow>(@"
SELECT VendaId, COALESCE(Meio,'') AS Meio, COALESCE(Valor,0) AS Valor
FROM VendaPagamentos WHERE VendaId = ANY(@ids) ORDER BY VendaId, Ordem", new { ids })
            .GroupBy(p => p.VendaId).ToDictionary(g => g.Key, g => g.ToList());

        var lista = new List<VendaDto>(vendas.Count);
        // A sale with no child rows gets empty lists. Each sale posts at most its first 500 items
        // and 30 payments in Ordem order, and any beyond that are not sent.
        foreach (var v in vendas)
            lista.Add(new VendaDto
            {
                Id = v.Id, Tipo = v.Tipo, Numero = v.Numero, Data = v.Data, Status = v.Status, OrigemTipo = v.OrigemTipo,
                ClienteNome = v.ClienteNome, VendedorNome = v.VendedorNome, ValorProdutos = v.ValorProdutos,
                DescontoValor = v.DescontoValor, Frete = v.Frete, ValorTotal = v.ValorTotal, Efetivado = v.Efetivado,
                Entrega = v.Entrega, StatusEntrega = v.StatusEntrega, EntregaNome = v.EntregaNome, EntregaTelefone = v.EntregaTelefone,
                EntregaEndereco = MontarEndereco(v), DataEntregaPrevista = v.DataEntregaPrevista, EntregadorNome = v.EntregadorNome,
                TaxaEntrega = v.TaxaEntrega,
                Itens = (itensPorVenda.TryGetValue(v.Id, out var its) ? its : new List<VendaItemRow>()).Take(500)
                    .Select(i => new VendaItemDto { Codigo = i.Codigo, Descricao = i.Descricao, Unidade = i.Unidade, Quantidade = i.Quantidade, ValorTotal = i.ValorTotal }).ToList(),
                Pagamentos = (pagsPorVenda.TryGetValue(v.Id, out var pags) ? pags : new List<VendaPagRow>()).Take(30)
                    .Select(p => new VendaPagDto { Meio = p.Meio, Valor = p.Valor }).ToList()
            });
        return lista;
    }

    /// <summary>
    /// Example: logradouro L, number N, empty bairro, municipio M and uf U give "L, N - M/U". A
    /// part that is empty after trimming is left out together with its separator, and if every part
    /// is empty the result is "".
    /// </summary>
    static string MontarEndereco(VendaRow v)
    {
        // monta "Rua X, 123 - Bairro - Cidade/PA" so com o que tem preenchido
        var log = Limpo(v.EntregaLogradouro);
        if (Limpo(v.EntregaNumero) != "") log += (log != "" ? ", " : "") + Limpo(v.EntregaNumero);
        var cidade = Limpo(v.EntregaMunicipio);
        if (Limpo(v.EntregaUf) != "") cidade += (cidade != "" ? "/" : "") + Limpo(v.EntregaUf);
        var partes = new[] { log, Limpo(v.EntregaBairro), cidade };
        return string.Join(" - ", partes.Where(p => p != ""));
    }

    /// <summary>
    /// Treats null and whitespace-only text as "", so the empty checks in MontarEndereco catch
    /// blank fields.
    /// </summary>
    internal static string Limpo(string? s) => (s ?? "").Trim();
}

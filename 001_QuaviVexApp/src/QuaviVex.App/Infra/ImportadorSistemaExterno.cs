/*
 * Reads a previous system's SQLite file through a read-only connection and copies its products,
 * customers and installment receivables into the app's own repositories. Contar returns the three
 * source counts for display, and Importar opens its own connection and runs the selected steps in
 * a fixed order: products, then customers, then receivables, all adding to a single Resultado.
 * Column values arrive as Dapper row dictionaries and go through S, D and L, which turn missing or
 * null columns into "", 0m or 0L. Each row has its own try, so a failing row increments Erros and
 * the loop moves on; when pular is set, rows already present in the app are counted in Pulados
 * instead of saved.
 */
using System.Globalization;
using Dapper;
using QuaviVex.Core.Data;
using QuaviVex.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuaviVex.App.Infra;

/// <summary>
/// Importa produtos, clientes e contas a receber de um banco de dados em SQLite
/// de um sistema anterior. O arquivo é aberto somente para leitura.
/// </summary>
public static class ImportadorSistemaExterno
{
    // Tabelas lidas do sistema anterior:
    //   PRODUTO           CODIGO, DESCRICAO, BARRAS, PRECO, PRECOATACADO,
    //                     QUANTIDADE, ATIVO, PESAVEL, VENDEFRACIONADO
    //   CLIENTE           TIPO, CPFCNPJ, NOME, FANTASIA, IE, CEP, LOGRADOURO
    //   DNF               cabeçalho do documento fiscal (NUMERO, TERMINAL, DATAEMISSAO...)
    //   DNFPARCELASPRAZO  é aqui que estão as VENDAS A PRAZO (a receber)

    public static ValueTuple<int, int, int> Contar(string dbPath)
    {
        // ReadOnly mode means nothing done through this connection can write to the source file.
        using var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        cn.Open();
        return (
            Conta(cn, "SELECT COUNT(*) FROM PRODUTO"),
            Conta(cn, "SELECT COUNT(*) FROM CLIENTE"),
            // Só cabeçalho ATIVO: o cancelado às vezes ficou com parcela "viva" e seria duplicata.
            Conta(cn, "SELECT COUNT(*) FROM DNFPARCELASPRAZO p JOIN DNF d ON d.TERMINAL=p.TERMINAL AND d.NUMERO=p.NUMERO WHERE COALESCE(d.CANCELADO,0)=0")
        );
    }

    private static int Conta(SqliteConnection cn, string sql)
    {
        // Any query failure, such as a table the source file lacks, yields 0 instead of an
        // exception, so the count screen still shows the other totals.
        try { return cn.ExecuteScalar<int>(sql); } catch { return 0; }
    }

    public sealed class Resultado
    {
        /// <summary>
        /// Pulados counts deliberate skips (duplicates, unidentifiable customers, non-positive
        /// installments); Erros counts rows that failed or, for products, rows with no description.
        /// </summary>
        public int Produtos, Clientes, Receber, Pulados, Erros;
        /// <summary>
        /// Each import step appends only while fewer than 12 messages are stored, so the list never
        /// holds more than 12 entries.
        /// </summary>
        public readonly List<string> Msgs = new();
    }

    /// <summary>
    /// Only the per-row work is protected; opening the file or running a step's SELECT can still
    /// throw to the caller.
    /// </summary>
    public static Resultado Importar(string dbPath, bool produtos, bool clientes, bool receber, bool pular)
    {
        var res = new Resultado();
        using var cn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString());
        cn.Open();
        if (produtos) ImportarProdutos(cn, pular, res);
        if (clientes) ImportarClientes(cn, pular, res);
        if (receber) ImportarReceber(cn, pular, res);
        return res;
    }

    // ---------------- leitura ----------------

    private static string S(IDictionary<string, object?> r, string c)
    {
        // Values are trimmed, so a column holding only spaces reads as "".
        if (!r.TryGetValue(c, out var v) || v is null || v is DBNull) return "";
        return v.ToString()?.Trim() ?? "";
    }
    private static decimal D(IDictionary<string, object?> r, string c)
    {
        if (!r.TryGetValue(c, out var v) || v is null || v is DBNull) return 0m;
        // Convert.ToDecimal throws on text that is not numeric; inside the row loops that
        // exception goes to the row's catch.
        return Convert.ToDecimal(v);
    }
    private static long L(IDictionary<string, object?> r, string c)
    {
        if (!r.TryGetValue(c, out var v) || v is null || v is DBNull) return 0L;
        return Convert.ToInt64(v);
    }

    // Nomes vieram sem acento, com "�" no lugar: "CONCEI��O". Troca os pontos conhecidos.
    private static readonly (string De, string Para)[] _acentos =
    {
        ("CONCEI��O", "CONCEIÇÃO"), ("ASSUN��O", "ASSUNÇÃO"), ("GAL�O", "GALÃO"),
        ("AVEL�", "AVELÃ"), ("LIM�O", "LIMÃO"), ("MARACUJ�", "MARACUJÁ"),
        ("SACH�", "SACHÊ"), ("PR� TREINO", "PRÉ TREINO"), ("PR�-TREINO", "PRÉ-TREINO"),
        ("CAL�A", "CALÇA"), ("ALGOD�O", "ALGODÃO"), ("HORTEL�", "HORTELÃ"),
        ("MAC�", "MAÇÃ"), ("A�UCAR", "AÇÚCAR"), ("POLIVITAM�NICO", "POLIVITAMÍNICO"),
        ("FUM�", "FUMÊ"), ("CAFE�NA", "CAFEÍNA"), ("ENERG�TICO", "ENERGÉTICO"),
        ("OMBRO S�", "OMBRO SÓ"), ("EMBAR�", "EMBARÉ"),
    };

    /// <summary>
    /// The Unicode replacement character, used as a quick test for whether a string needs the table
    /// at all.
    /// </summary>
    private const char Repl = '\uFFFD';

    private static string Acentos(string s)
    {
        // Strings without the replacement character skip the table entirely; otherwise every pair
        // is applied in table order with plain Replace.
        if (string.IsNullOrEmpty(s) || s.IndexOf(Repl) < 0) return s;
        foreach (var (de, para) in _acentos)
            s = s.Replace(de, para);
        return s;
    }

    /// <summary>"10/20/2025" ou "10/20/2025 00:00:00" -> "20/10/2025". Se não der, devolve o original.</summary>
    private static string Data(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        // Only the part before the first space is parsed, with invariant culture (month first):
        // "10/20/2025 00:00:00" becomes "10/20/2025", giving day 20 and month 10, returned as
        // "20/10/2025". Unparseable text comes back trimmed but unchanged.
        if (DateTime.TryParse(s.Split(' ')[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt.ToString("dd/MM/yyyy");
        return s;
    }

    // ---------------- gravação ----------------

    private static void ImportarProdutos(SqliteConnection cn, bool pular, Resultado res)
    {
        foreach (IDictionary<string, object?> r in cn.Query(
            @"
            SELECT CODIGO, DESCRICAO, BARRAS, UNIDADE, PRECO, PRECOATACADO, QUANTIDADE,
                   NCM, CEST, ATIVO, PESAVEL, VENDEFRACIONADO, SALDOIDEAL, CODREFERENCIA, LOCALIZACAO
              FROM PRODUTO"))
        {
            // Read before the try so the catch message can name the product code.
            var codigoNum = L(r, "CODIGO");
            try
            {
                var nome = Acentos(S(r, "DESCRICAO"));
                // A blank description is counted as an error, not as a skip.
                if (nome.Length == 0) { res.Erros++; continue; }

                var codigo = codigoNum.ToString();
                var barras = S(r, "BARRAS");

                // Duplicate check uses the barcode, the numeric code as text and the corrected
                // name together.
                if (pular && ProdutoRepositorio.ObterPorReferencia(barras, codigo, nome) != null)
                { res.Pulados++; continue; }

                var un = S(r, "UNIDADE");
                // Saldo starts at 0 and the imported quantity arrives only through the stock entry
                // below. Unit defaults to "UN", and each flag is true only when the column holds
                // exactly 1.
                var p = new Produto
                {
                    Codigo = codigo,
                    CodigoBarras = barras,
                    Nome = nome,
                    UnidadeSaida = un.Length == 0 ? "UN" : un,
                    PrecoVenda = D(r, "PRECO"),
                    PrecoAtacado = D(r, "PRECOATACADO"),
                    Ncm = S(r, "NCM"),
                    Cest = S(r, "CEST"),
                    SaldoIdeal = D(r, "SALDOIDEAL"),
                    Referencia = S(r, "CODREFERENCIA"),
                    Localizacao = S(r, "LOCALIZACAO"),
                    Pesavel = L(r, "PESAVEL") == 1,
                    VendeFracionado = L(r, "VENDEFRACIONADO") == 1,
                    Ativo = L(r, "ATIVO") == 1,
                    Saldo = 0m
                };
                // The returned id ties the opening-stock movement to the product just saved.
                var id = ProdutoRepositorio.Salvar(p);

                // QUANTIDADE vira SALDO INICIAL por movimentação de entrada, não atualização direta.
                var saldo = D(r, "QUANTIDADE");
                // Zero or negative quantities create no movement, leaving the product at 0.
                if (saldo > 0)
                    MovimentacaoEstoqueRepositorio.Entrada(id, saldo, "Saldo inicial (importação)",
                        0m, "Importação", "");
                res.Produtos++;
            }
            catch (Exception ex)
            {
                res.Erros++;
                if (res.Msgs.Count < 12) res.Msgs.Add($"Produto {codigoNum}: {ex.Message}");
            }
        }
    }

    private static void ImportarClientes(SqliteConnection cn, bool pular, Resultado res)
    {
        foreach (IDictionary<string, object?> r in cn.Query(
            @"
            SELECT TIPO, CPFCNPJ, NOME, FANTASIA, IE, CONTATO, CEP, LOGRADOURO, NUMERO, BAIRRO, COMPLEMENTO,
                   NOMEUF, NOMEMUNICIPIO, TELEFONE, CELULAR, EMAIL, ATIVO
              FROM CLIENTE"))
        {
            // Raw document text, kept outside the try so the error message can show it.
            var doc = S(r, "CPFCNPJ");
            try
            {
                var nome = S(r, "NOME");
                // Keeps digits only: "123.456.789-00" becomes "12345678900".
                var doc2 = new string(doc.Where(char.IsDigit).ToArray());

                // Sem nome, "CONSUMIDOR" ou CPF/CNPJ vazio/zerado: cadastro não identificável.
                if (nome.Length == 0 || nome.ToUpperInvariant() == "CONSUMIDOR"
                    || doc2.Length == 0 || (long.TryParse(doc2, out _) && long.Parse(doc2) == 0))
                { res.Pulados++; continue; }   // NÃO é erro: só pula

                // Duplicates are looked up by the digits-only document, while the record below
                // stores the original formatted text.
                if (pular && ClienteRepositorio.ObterPorDocumento(doc2) != null)
                { res.Pulados++; continue; }

                // Fourteen digits means legal entity ("J"); any other length is treated as an
                // individual ("F"). Accent repair is applied to the two name fields only.
                var cliente = new Cliente
                {
                    TipoPessoa = doc2.Length == 14 ? "J" : "F",
                    CpfCnpj = doc,
                    RazaoSocial = Acentos(nome),
                    Fantasia = Acentos(S(r, "FANTASIA")),
                    InscricaoEstadual = S(r, "IE"),
                    Contato = S(r, "CONTATO"),
                    Cep = S(r, "CEP"),
                    Logradouro = S(r, "LOGRADOURO"),
                    Numero = S(r, "NUMERO"),
                    Bairro = S(r, "BAIRRO"),
                    Complemento = S(r, "COMPLEMENTO"),
                    Municipio = S(r, "NOMEMUNICIPIO"),
                    Uf = S(r, "NOMEUF").ToUpperInvariant(),
                    Telefone = S(r, "TELEFONE"),
                    Celular = S(r, "CELULAR"),
                    Email = S(r, "EMAIL"),
                    Ativo = L(r, "ATIVO") == 1
                };
                ClienteRepositorio.Salvar(cliente);
                res.Clientes++;
            }
            catch (Exception ex)
            {
                res.Erros++;
                if (res.Msgs.Count < 12) res.Msgs.Add($"Cliente {doc}: {ex.Message}");
            }
        }
    }

    private static void ImportarReceber(SqliteConnection cn, bool pular, Resultado res)
    {
        // Parcelas não têm o nome de quem comprou — pegamos do documento fiscal (DNF).
        // Documento cancelado fica de fora.
        // TERMINAL entra no JOIN porque NUMERO sozinho pode repetir entre caixas distintos.
        var docs = cn.Query(
            @"
            SELECT p.TERMINAL, p.NUMERO, p.ORDEM, p.VALOR, p.VENCIMENTO,
                   d.NOMEADQUIRENTE, d.CPFCNPJADQUIRENTE, d.DATAEMISSAO
              FROM DNFPARCELASPRAZO p
              JOIN DNF d ON d.TERMINAL = p.TERMINAL AND d.NUMERO = p.NUMERO
             WHERE COALESCE(d.CANCELADO, 0) = 0").Cast<IDictionary<string, object?>>();

        // Separate connection to the app's own database, opened once and used only for the
        // duplicate checks in this loop.
        using var conn = Db.Abrir();
        foreach (var d in docs)
        {
            var numero = L(d, "NUMERO");
            var ordem = L(d, "ORDEM");
            // Label such as "Terminal 2", stored in Observacoes and used to tell apart equal
            // NUMERO values from different terminals.
            var terminal = $"Terminal {S(d, "TERMINAL")}";
            try
            {
                var valor = D(d, "VALOR");
                // Installments with zero or negative value are skipped, not saved.
                if (valor <= 0) { res.Pulados++; continue; }

                // Buyers without a name become "Consumidor" rather than blocking the installment.
                var nome = Acentos(S(d, "NOMEADQUIRENTE"));
                if (nome.Length == 0) nome = "Consumidor";

                // Identifica a parcela de origem por TERMINAL+NUMERO+ORDEM (o terminal fica nas observações;
                // a importada antes sem ele confere só por NUMERO+ORDEM); o CPF/CNPJ pode vir zerado
                // (consumidor não identificado) e não serve para isso.
                if (pular)
                {
                    // Matches an imported receivable with the same number and installment whose
                    // observations hold either this terminal label or nothing, the empty case
                    // covering titles saved without the label.
                    var ja = conn.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM Titulos WHERE Tipo='RECEBER' AND OrigemTipo='IMPORTACAO' AND OrigemId=@n AND Parcela=@o AND Observacoes IN (@t, '')",
                        new { n = (int)numero, o = (int)ordem, t = terminal });
                    if (ja > 0) { res.Pulados++; continue; }
                }

                // NUMERO becomes OrigemId and ORDEM becomes Parcela; both dates are converted to
                // day/month/year by Data.
                var t = new Titulo
                {
                    Tipo = "RECEBER",
                    OrigemTipo = "IMPORTACAO",
                    OrigemId = (int)numero,
                    Parcela = (int)ordem,
                    PessoaNome = nome,
                    Documento = S(d, "CPFCNPJADQUIRENTE"),
                    Descricao = $"Venda a prazo nº {numero}",
                    Emissao = Data(S(d, "DATAEMISSAO")),
                    Vencimento = Data(S(d, "VENCIMENTO")),
                    Valor = valor,
                    Observacoes = terminal
                };
                TituloRepositorio.Salvar(t);
                res.Receber++;
            }
            catch (Exception ex)
            {
                res.Erros++;
                if (res.Msgs.Count < 12) res.Msgs.Add($"Receber {numero}/{ordem}: {ex.Message}");
            }
        }
    }
}

/*
 * Points the program at a PostgreSQL server, builds and upgrades its schema, and seeds the
 * starting data. Inicializar drives the whole path. ConfigurarDapper first makes Dapper map bool
 * to integer 0/1. The base schema, written in SQLite dialect, is then rewritten for PostgreSQL and
 * run as one command. Migrar adds tables, columns, indexes and data fixes one statement at a time,
 * ignoring errors. Semear then inserts default users, CFOPs, operation natures, payment forms and
 * permission groups. Every connection comes from Abrir, so PostgresConnString must be set first.
 * RaizDados separately resolves and caches the machine-wide settings folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using QuaviVex.Core.Models;
using Npgsql;

namespace QuaviVex.Core.Data
{
    /// <summary>
    /// Camada de acesso ao PostgreSQL (via Npgsql): conexão, criação e migração do schema
    /// e dados iniciais.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Cached result of RaizDados. It stays null until the getter finishes for the first time.
        /// After that, the folder choice and the copy of the per-user conexao.json are not repeated
        /// while the process lives.
        /// </summary>
        private static string? _raizDados;
        /// <summary>
        /// Set by ConfigurarDapper the first time it runs, so a second call to Inicializar does not
        /// register the bool handler again.
        /// </summary>
        private static bool _dapperConfigurado;

        /// <summary>String de conexão (Npgsql) definida em tempo de execução.</summary>
        public static string? PostgresConnString { get; set; }

        /// <summary>Pasta da configuração de máquina: C:\QuaviVex (ou CommonApplicationData).</summary>
        public static string RaizDados
        {
            // Resolves the folder lazily. It prefers the fixed folder on drive C. If creating that
            // folder throws, it uses a QuaviVex folder under the common application data path
            // instead. It then copies any per-user conexao.json into the chosen folder and caches
            // the path, so later reads skip all of this work.
            get
            {
                // Fast path: once the cache is filled, the fallback logic and MigrarConfigLegada
                // do not run again on later reads.
                if (_raizDados != null) return _raizDados;
                // Directory.CreateDirectory does nothing when the folder already exists. The catch
                // below therefore only runs when the folder can really not be created, for example
                // without write permission on the drive root.
                string dir = @"C:\QuaviVex";
                try { Directory.CreateDirectory(dir); }
                catch
                {
                    // Fallback location: a QuaviVex subfolder of the machine-wide application data
                    // folder, shared by every user of the machine.
                    dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "QuaviVex");
                    // Errors here are ignored. The fallback path is still cached and returned even
                    // if it could not be created, so the first failure surfaces later, in whatever
                    // code reads or writes files under it.
                    try { Directory.CreateDirectory(dir); } catch { }
                }
                // Runs before the cache is written, so the first caller of RaizDados already finds
                // conexao.json in the new folder whenever the per-user copy existed.
                MigrarConfigLegada(dir);
                // The cache is written only after the migration attempt. The folder decision is
                // then fixed for the process, even if the fixed drive-C folder becomes writable
                // later.
                _raizDados = dir;
                return _raizDados;
            }
        }

        /// <summary>Copia o conexao.json antigo (em %AppData%) para a nova raiz, uma única vez.</summary>
        private static void MigrarConfigLegada(string novaRaiz)
        {
            // Copies the per-user conexao.json into the machine-wide folder only when that folder
            // has none. An existing destination is never overwritten, and that is what makes the
            // copy happen once. Any exception is discarded, including a second process creating
            // the file between the check and File.Copy, or a read error on the source. A failed
            // copy just leaves the new folder without the file.
            try
            {
                string destino = Path.Combine(novaRaiz, "conexao.json");
                // A destination that is already present means the copy ran before or the file was
                // written there directly. Either way, the machine-wide file wins and nothing is
                // copied.
                if (File.Exists(destino))
                    return;
                // The source lives under the roaming application data folder of the Windows user
                // running the process. A file that belongs to a different user is not found.
                string legado = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "QuaviVex", "conexao.json");
                // File.Copy is used without the overwrite flag. When the per-user file is absent,
                // nothing happens, and the new folder simply has no conexao.json.
                if (File.Exists(legado))
                    File.Copy(legado, destino);
            }
            catch { }
        }

        /// <summary>
        /// Opens and returns a new connection using whatever PostgresConnString holds at the moment
        /// of the call. The caller owns the connection and must dispose it. Every helper here calls
        /// Abrir per statement, so each ExecutarDdl or AdicionarColuna call gets its own connection
        /// and runs in autocommit. Npgsql's default pooling keeps these repeated opens cheap.
        /// </summary>
        public static DbConnection Abrir()
        {
            var cn = new NpgsqlConnection(PostgresConnString);
            // Open throws on an unreachable server, a bad database name or bad credentials. Unlike
            // the two test helpers below, Abrir does not catch the exception, so it reaches the
            // caller.
            cn.Open();
            return cn;
        }

        /// <summary>Testa a conexão e devolve a versão do servidor ou a mensagem de erro.</summary>
        public static (bool ok, string mensagem) TestarConexaoPostgres(string connString)
        {
            // Tests the connection string passed in rather than PostgresConnString, so a settings
            // screen can check values before they are stored. On success it returns the text of
            // the server's version(). Any exception, from connecting or from the query, becomes
            // (false, exception message) instead of propagating.
            try
            {
                using var cn = new NpgsqlConnection(connString);
                cn.Open();
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT version()";
                // ExecuteScalar can yield null. In that case the literal PostgreSQL is returned,
                // so a true result always carries non-empty text.
                return (true, cmd.ExecuteScalar()?.ToString() ?? "PostgreSQL");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>Lista os bancos do servidor.</summary>
        public static (bool ok, string mensagem, List<string> bancos) ListarBancos(string connString)
        {
            // Created outside the try so that the failure branch can return it too. If reading
            // stops partway through, the caller gets false, the error message, and the database
            // names read up to that point.
            var lista = new List<string>();
            try
            {
                using var cn = new NpgsqlConnection(connString);
                cn.Open();
                using var cmd = cn.CreateCommand();
                // Excludes template databases and the default postgres database, and sorts by
                // name. Example: a server holding template0, template1, postgres, loja and estoque
                // returns estoque, loja.
                cmd.CommandText = "SELECT datname FROM pg_database WHERE datistemplate=false " +
                                  "AND datname<>'postgres' ORDER BY datname";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    lista.Add(rd.GetString(0));
                // On success the message is the fixed text ok. Callers tell the outcomes apart by
                // the bool, not by the text.
                return (true, "ok", lista);
            }
            catch (Exception ex)
            {
                // Connection and query errors both end up here. The list may be empty or partial,
                // so callers should only trust it when ok is true.
                return (false, ex.Message, lista);
            }
        }

        /// <summary>
        /// Makes Dapper read and write C# bool as integer 0/1, matching the INTEGER flag columns
        /// used throughout the schema. It is only called from Inicializar, so Dapper calls made in
        /// the process before Inicializar runs do not get this mapping.
        /// </summary>
        private static void ConfigurarDapper()
        {
            if (_dapperConfigurado) return;
            // The flag is raised before the map is changed. A repeated call therefore returns
            // early even if one of the mapping calls below threw the first time.
            _dapperConfigurado = true;
            // O schema guarda flags como INTEGER 0/1; o handler faz a ponte:
            // grava bool como 0/1 inteiro e converte o valor lido.
            SqlMapper.RemoveTypeMap(typeof(bool));
            // Both bool and bool? default mappings are removed, so Dapper no longer uses its
            // built-in handling for these types and falls back to the handler registered next.
            SqlMapper.RemoveTypeMap(typeof(bool?));
            // Only a TypeHandler<bool> is registered. Dapper applies a handler added for a value
            // type to its nullable form as well, so bool? parameters and columns go through the
            // same conversion.
            SqlMapper.AddTypeHandler(new BoolComoIntHandler());
        }

        /// <summary>
        /// Handler behind ConfigurarDapper. Writing sends Int32 1 for true and 0 for false. Reading
        /// treats any value that converts to a non-zero long as true, and null or DBNull as false.
        /// </summary>
        private sealed class BoolComoIntHandler : SqlMapper.TypeHandler<bool>
        {
            public override void SetValue(IDbDataParameter parameter, bool value)
            {
                // DbType is set explicitly, so the provider sends an integer parameter rather than
                // inferring a type from the C# value.
                parameter.DbType = DbType.Int32;
                parameter.Value = value ? 1 : 0;
            }

            /// <summary>
            /// Convert.ToInt64 rounds decimals to the nearest even integer before the comparison.
            /// So 2 gives true, 0 gives false, 0.5 rounds to 0 and gives false, and 1.5 rounds to 2
            /// and gives true. Text that is not a number throws instead of returning false.
            /// </summary>
            public override bool Parse(object? value)
                => value != null && value != DBNull.Value && Convert.ToInt64(value) != 0;
        }

        /// <summary>
        /// Prepares the database; PostgresConnString must be set first. The base schema step lets
        /// exceptions escape, so a failure there stops everything before Migrar. Inside Migrar,
        /// each DDL statement fails silently on its own, but SemearDepositos and the seeds in
        /// Semear throw normally. Every step checks before it writes, so running Inicializar
        /// against a database that is already prepared only applies what is missing.
        /// </summary>
        public static void Inicializar()
        {
            ConfigurarDapper();
            using (var cn = Abrir())
            using (var cmd = cn.CreateCommand())
            {
                // The whole SchemaSql string is sent as one command text made of many
                // semicolon-separated statements. Because each statement uses IF NOT EXISTS,
                // existing tables are left as they are. A column that appears in SchemaSql
                // therefore never reaches a table that already exists. That takes a matching
                // AdicionarColuna call in Migrar.
                cmd.CommandText = ConverterSchemaParaPostgres(SchemaSql);
                cmd.ExecuteNonQuery();
            }
            // Must come after the base schema. Many of Migrar's statements alter, update or index
            // tables that SchemaSql creates, and if those tables were missing their errors would
            // be swallowed.
            Migrar();
            // Runs last, so every table and column added by Migrar already exists when defaults
            // are inserted.
            Semear();
        }

        /// <summary>Adapta o schema escrito no dialeto SQLite para PostgreSQL:
        /// identity, REAL -> NUMERIC, e datetime('now') -> texto yyyy-MM-dd HH24:MI:SS.</summary>
        private static string ConverterSchemaParaPostgres(string sql)
        {
            // Plain text substitutions, applied in order. Example: Id INTEGER PRIMARY KEY
            // AUTOINCREMENT becomes Id INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY.
            // Inserts may then leave Id out and get the next identity value, or supply an explicit
            // Id, which BY DEFAULT allows.
            sql = sql.Replace("INTEGER PRIMARY KEY AUTOINCREMENT",
                "INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY");
            // Case-sensitive, whole-word match. LimiteCredito REAL NOT NULL becomes LimiteCredito
            // NUMERIC(18,6) NOT NULL, which stores exact decimals with six places. Lowercase real,
            // and words that merely contain those letters inside a longer identifier, are left
            // alone.
            sql = System.Text.RegularExpressions.Regex.Replace(sql, @"\bREAL\b", "NUMERIC(18,6)");
            // Only the exact text (datetime('now','localtime')), parentheses included, is
            // replaced. The PostgreSQL default then fills the TEXT CriadoEm columns with the
            // current time as year-month-day hour:minute:second, formatted in the session's time
            // zone.
            sql = sql.Replace("(datetime('now','localtime'))", "(to_char(now(),'YYYY-MM-DD HH24:MI:SS'))");
            return sql;
        }

        /// <summary>Mesma adaptação de tipos, para a definição de uma coluna isolada.</summary>
        private static string ConverterTipoParaPostgres(string definicao)
        {
            // Applies the same REAL and datetime rewrites but not the AUTOINCREMENT one. DDL sent
            // through ExecutarDdl or AdicionarColuna must therefore spell identity keys in
            // PostgreSQL form, as Migrar does with SERIAL and GENERATED BY DEFAULT AS IDENTITY.
            // The rewrite covers the whole text, so UPDATE and INSERT statements passed to
            // ExecutarDdl go through it as well.
            definicao = System.Text.RegularExpressions.Regex.Replace(definicao, @"\bREAL\b", "NUMERIC(18,6)");
            definicao = definicao.Replace("(datetime('now','localtime'))", "(to_char(now(),'YYYY-MM-DD HH24:MI:SS'))");
            return definicao;
        }

        /// <summary>
        /// Brings the database up to the current layout. Every step goes through ExecutarDdl or
        /// AdicionarColuna, which open their own connection and discard errors. A failing statement
        /// therefore neither stops the rest nor gets reported. The steps repeat safely through
        /// CREATE IF NOT EXISTS, ADD COLUMN IF NOT EXISTS, and UPDATE filters or saved parameters.
        /// Order matters wherever a statement reads a column or table created earlier in this
        /// method.
        /// </summary>
        private static void Migrar()
        {
            // Written with SERIAL keys and REAL columns. ExecutarDdl rewrites each REAL to
            // NUMERIC(18,6) before the statement reaches the server.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS MovimentacoesEstoque (
            Id SERIAL PRIMARY KEY,
            ProdutoId INTEGER NOT NULL,
            Data TEXT NOT NULL DEFAULT '',
            Tipo TEXT NOT NULL DEFAULT '',
            Origem TEXT NOT NULL DEFAULT '',
            Quantidade REAL NOT NULL DEFAULT 0,
            SaldoAnterior REAL NOT NULL DEFAULT 0,
            SaldoNovo REAL NOT NULL DEFAULT 0,
            CustoUnitario REAL NOT NULL DEFAULT 0,
            Motivo TEXT NOT NULL DEFAULT '',
            Usuario TEXT NOT NULL DEFAULT '',
            Documento TEXT NOT NULL DEFAULT '')");
            // Service invoice records, holding both the request XML and the returned XML as text.
            // When an insert leaves them out, Status defaults to AUTORIZADA and Ambiente to 2. The
            // REAL amounts become NUMERIC(18,6).
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS NotasServico (
            Id SERIAL PRIMARY KEY,
            NumeroDps INTEGER NOT NULL DEFAULT 0,
            Serie TEXT NOT NULL DEFAULT '1',
            ChaveAcesso TEXT NOT NULL DEFAULT '',
            NumeroNfse TEXT NOT NULL DEFAULT '',
            Status TEXT NOT NULL DEFAULT 'AUTORIZADA',
            CStat INTEGER NOT NULL DEFAULT 0,
            Motivo TEXT NOT NULL DEFAULT '',
            Ambiente INTEGER NOT NULL DEFAULT 2,
            DataEmissao TEXT NOT NULL DEFAULT '',
            Competencia TEXT NOT NULL DEFAULT '',
            TomadorNome TEXT NOT NULL DEFAULT '',
            TomadorDoc TEXT NOT NULL DEFAULT '',
            CodTribNacional TEXT NOT NULL DEFAULT '',
            Discriminacao TEXT NOT NULL DEFAULT '',
            ValorServico REAL NOT NULL DEFAULT 0,
            Aliquota REAL NOT NULL DEFAULT 0,
            ValorIss REAL NOT NULL DEFAULT 0,
            ValorLiquido REAL NOT NULL DEFAULT 0,
            XmlDps TEXT NOT NULL DEFAULT '',
            XmlNfse TEXT NOT NULL DEFAULT '',
            CriadoEm TEXT NOT NULL DEFAULT '')");

            // Each added column is NOT NULL with a DEFAULT, which PostgreSQL needs in order to add
            // such a column to a table that already has rows. Existing users receive the default,
            // for example ExibeDashboard 1 and GrupoId 0.
            AdicionarColuna("Usuarios", "Cpf", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Usuarios", "Email", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Usuarios", "Celular", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Usuarios", "ExibeDashboard", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("Usuarios", "GrupoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Usuarios", "PermissoesProprias", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Usuarios", "PdvPermissoes", "TEXT NOT NULL DEFAULT ''");
            // After the REAL rewrite, the executed statement is ALTER TABLE Usuarios ADD COLUMN IF
            // NOT EXISTS DescontoMaximo NUMERIC(18,6) NOT NULL DEFAULT 0.
            AdicionarColuna("Usuarios", "DescontoMaximo", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Usuarios", "NaoAlterarPreco", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Usuarios", "VerTodosPedidos", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Usuarios", "AlterarLimiteCredito", "INTEGER NOT NULL DEFAULT 0");

            // Fiscal and transport fields on Vendas. Sales already stored take the defaults shown,
            // so older rows read NaturezaOperacao VENDA DE MERCADORIA and ModalidadeFrete 9 until
            // something overwrites them.
            AdicionarColuna("Vendas", "NaturezaOperacao", "TEXT NOT NULL DEFAULT 'VENDA DE MERCADORIA'");
            AdicionarColuna("Vendas", "Finalidade", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("Vendas", "IndicadorPresenca", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("Vendas", "ConsumidorFinal", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("Vendas", "ModalidadeFrete", "INTEGER NOT NULL DEFAULT 9");
            AdicionarColuna("Vendas", "TransportadoraId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "TransportadoraNome", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "Placa", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "UfPlaca", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "Antt", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "QuantVolumes", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EspecieVolumes", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "MarcaVolumes", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "PesoBruto", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "PesoLiquido", "REAL NOT NULL DEFAULT 0");

            // DescontoPromocao and QtdPromocao are already written as NUMERIC(18,6), so the REAL
            // rewrite leaves those two definitions unchanged.
            AdicionarColuna("VendaItens", "Cfop", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaItens", "Cst", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaItens", "VariacaoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("VendaItens", "VariacaoDescricao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaItens", "DescontoPromocao", "NUMERIC(18,6) NOT NULL DEFAULT 0");
            AdicionarColuna("VendaItens", "Promocao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaItens", "QtdPromocao", "NUMERIC(18,6) NOT NULL DEFAULT 0");

            // Variation and batch fields on purchase items. Existing rows get 0 and empty text.
            // The MovimentacoesEstoque column relies on that table, which the first statement of
            // this method creates.
            AdicionarColuna("CompraItens", "VariacaoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("CompraItens", "VariacaoDescricao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CompraItens", "LoteNumero", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CompraItens", "LoteFabricacao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CompraItens", "LoteValidade", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CompraItens", "LoteId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentacoesEstoque", "VariacaoId", "INTEGER NOT NULL DEFAULT 0");

            // Card payment details on VendaPagamentos, plus TEF settings on the single-row
            // ConfiguracaoPdv. TefProvedor defaults to the text Simulado.
            AdicionarColuna("VendaPagamentos", "Nsu", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaPagamentos", "Autorizacao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaPagamentos", "Bandeira", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "TefAtivo", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "TefProvedor", "TEXT NOT NULL DEFAULT 'Simulado'");

            // TabelasPreco holds price tables with integer Ativa and Padrao flags and a
            // percentage-style AjustePct. TabelaPrecoItens stores an explicit price per table,
            // product and variation. Neither table has a foreign key, so deleting a TabelasPreco
            // row leaves its items in place.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS TabelasPreco (
            Id        INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Nome      TEXT NOT NULL DEFAULT '',
            Ativa     INTEGER NOT NULL DEFAULT 1,
            Padrao    INTEGER NOT NULL DEFAULT 0,
            AjustePct NUMERIC(18,6) NOT NULL DEFAULT 0)");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS TabelaPrecoItens (
            Id         INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            TabelaId   INTEGER NOT NULL,
            ProdutoId  INTEGER NOT NULL,
            VariacaoId INTEGER NOT NULL DEFAULT 0,
            Preco      NUMERIC(18,6) NOT NULL DEFAULT 0)");
            // Composite index whose order matches lookups by table, then product, then variation.
            // It is not unique, so the database accepts two prices for the same combination.
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_TabPrecoItem ON TabelaPrecoItens (TabelaId, ProdutoId, VariacaoId)");
            // Promotion headers. DataInicio and DataFim are TEXT, so any comparison of dates is
            // done on strings and depends on the format the writers use.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Promocoes (
            Id         INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Nome       TEXT NOT NULL DEFAULT '',
            Ativa      INTEGER NOT NULL DEFAULT 1,
            DataInicio TEXT NOT NULL DEFAULT '',
            DataFim    TEXT NOT NULL DEFAULT '')");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS PromocaoItens (
            Id           INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            PromocaoId   INTEGER NOT NULL,
            Alvo         TEXT NOT NULL DEFAULT 'PRODUTO',
            ProdutoId    INTEGER NOT NULL DEFAULT 0,
            Grupo        TEXT NOT NULL DEFAULT '',
            TipoDesconto TEXT NOT NULL DEFAULT 'PCT',
            Valor        NUMERIC(18,6) NOT NULL DEFAULT 0)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_PromoItem_Promo ON PromocaoItens (PromocaoId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_PromoItem_Prod ON PromocaoItens (ProdutoId)");
            // Expression index on LOWER(Grupo). PostgreSQL only uses it for conditions written
            // with the same LOWER(Grupo) expression; a plain Grupo = value comparison does not.
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_PromoItem_Grupo ON PromocaoItens (LOWER(Grupo))");
            // Added after the CREATE above, so a Promocoes table that already existed without
            // these columns receives them too. Existing promotions get Tipo DESCONTO and
            // SacolaModo NORMAL.
            AdicionarColuna("Promocoes", "Tipo", "TEXT NOT NULL DEFAULT 'DESCONTO'");
            AdicionarColuna("Promocoes", "SacolaQtd", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Promocoes", "SacolaPreco", "NUMERIC(18,6) NOT NULL DEFAULT 0");
            AdicionarColuna("Promocoes", "SacolaModo", "TEXT NOT NULL DEFAULT 'NORMAL'");
            AdicionarColuna("Promocoes", "SacolaMaxPorProduto", "INTEGER NOT NULL DEFAULT 0");
            // TabelaPrecoId 0 is the value existing customers get. Foto is stored as TEXT on the
            // customer row, in addition to the separate FotosCadastro table created further down.
            AdicionarColuna("Clientes", "TabelaPrecoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Clientes", "Foto", "TEXT NOT NULL DEFAULT ''");

            // Inventory header. CriadoEm is already written with to_char(now(),...), so
            // ExecutarDdl's datetime rewrite finds nothing to change here. Status starts as
            // Aberto.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Inventarios (
            Id        INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Data      TEXT NOT NULL DEFAULT '',
            Descricao TEXT NOT NULL DEFAULT '',
            Status    TEXT NOT NULL DEFAULT 'Aberto',
            Usuario   TEXT NOT NULL DEFAULT '',
            CriadoEm  TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            // Each item keeps the system balance and the counted balance side by side, with
            // Contado as an integer 0/1 flag. InventarioId is indexed just below so that an
            // inventory's items can be read together.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS InventarioItens (
            Id           INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            InventarioId INTEGER NOT NULL,
            ProdutoId    INTEGER NOT NULL,
            VariacaoId   INTEGER NOT NULL DEFAULT 0,
            Codigo       TEXT NOT NULL DEFAULT '',
            Descricao    TEXT NOT NULL DEFAULT '',
            SaldoSistema NUMERIC(18,6) NOT NULL DEFAULT 0,
            SaldoContado NUMERIC(18,6) NOT NULL DEFAULT 0,
            Contado      INTEGER NOT NULL DEFAULT 0)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_InvItem_Inv ON InventarioItens (InventarioId)");
            // Return header. It copies the sale number and type and the customer's name and id
            // into its own columns. Its items in DevolucaoItens link by DevolucaoId without a
            // foreign key, so nothing cascades when a header is deleted.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Devolucoes (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Data          TEXT NOT NULL DEFAULT '',
            VendaOrigemId INTEGER NOT NULL DEFAULT 0,
            VendaTipo     TEXT NOT NULL DEFAULT '',
            VendaNumero   INTEGER NOT NULL DEFAULT 0,
            ClienteId     INTEGER NOT NULL DEFAULT 0,
            ClienteNome   TEXT NOT NULL DEFAULT '',
            Motivo        TEXT NOT NULL DEFAULT '',
            ValorTotal    NUMERIC(18,6) NOT NULL DEFAULT 0,
            Status        TEXT NOT NULL DEFAULT 'Concluída',
            Usuario       TEXT NOT NULL DEFAULT '',
            CriadoEm      TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS DevolucaoItens (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            DevolucaoId   INTEGER NOT NULL,
            ProdutoId     INTEGER NOT NULL,
            VariacaoId    INTEGER NOT NULL DEFAULT 0,
            Codigo        TEXT NOT NULL DEFAULT '',
            Descricao     TEXT NOT NULL DEFAULT '',
            Quantidade    NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorUnitario NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorTotal    NUMERIC(18,6) NOT NULL DEFAULT 0)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_DevItem_Dev ON DevolucaoItens (DevolucaoId)");
            // Customer credit ledger keyed by the customer's name text rather than an id, so
            // renaming a customer separates the old entries from the new ones.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS CreditoMovimentos (
            Id          INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ClienteNome TEXT NOT NULL DEFAULT '',
            Data        TEXT NOT NULL DEFAULT '',
            Tipo        TEXT NOT NULL DEFAULT 'Gerado',
            Valor       NUMERIC(18,6) NOT NULL DEFAULT 0,
            Documento   TEXT NOT NULL DEFAULT '',
            CriadoEm    TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            // The index on (LOWER(ClienteNome), Id) serves case-insensitive lookups by name with
            // entries returned in Id order, provided the query uses the same LOWER expression.
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_CredMov_Cliente ON CreditoMovimentos (LOWER(ClienteNome), Id)");
            // Recurring bills. Valor uses NUMERIC(18,2), two decimal places, unlike the six places
            // used by most amounts. Periodicidade defaults to MENSAL and DiaVencimento to 1.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ContasRecorrentes (
            Id                INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Descricao         TEXT    NOT NULL DEFAULT '',
            PessoaNome        TEXT    NOT NULL DEFAULT '',
            Categoria         TEXT    NOT NULL DEFAULT '',
            Valor             NUMERIC(18,2) NOT NULL DEFAULT 0,
            Periodicidade     TEXT    NOT NULL DEFAULT 'MENSAL',
            DiaVencimento     INTEGER NOT NULL DEFAULT 1,
            ProximoVencimento TEXT    NOT NULL DEFAULT '',
            DataFim           TEXT    NOT NULL DEFAULT '',
            AntecedenciaDias  INTEGER NOT NULL DEFAULT 0,
            Ativo             INTEGER NOT NULL DEFAULT 1,
            Observacoes       TEXT    NOT NULL DEFAULT '',
            CriadoEm          TEXT    NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            // Each row covers one seller over the De..Ate range kept as text. The index on
            // (VendedorId, De, Ate) fits lookups by seller and period. Status defaults to ABERTO
            // and TituloId to 0.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Comissoes (
            Id           INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            VendedorId   INTEGER NOT NULL DEFAULT 0,
            VendedorNome TEXT NOT NULL DEFAULT '',
            De           TEXT NOT NULL DEFAULT '',
            Ate          TEXT NOT NULL DEFAULT '',
            Competencia  TEXT NOT NULL DEFAULT '',
            QtdVendas    INTEGER NOT NULL DEFAULT 0,
            BaseValor    NUMERIC(18,6) NOT NULL DEFAULT 0,
            Percentual   NUMERIC(18,6) NOT NULL DEFAULT 0,
            Valor        NUMERIC(18,6) NOT NULL DEFAULT 0,
            Status       TEXT NOT NULL DEFAULT 'ABERTO',
            TituloId     INTEGER NOT NULL DEFAULT 0,
            Observacao   TEXT NOT NULL DEFAULT '',
            Usuario      TEXT NOT NULL DEFAULT '',
            CriadoEm     TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Comissoes_Vend ON Comissoes (VendedorId, De, Ate)");
            // Staff register. RemuneracaoFixa and RemuneracaoProducao are integer 0/1 flags, each
            // paired with a NUMERIC amount; PeriodicidadeFixa defaults to Mensal.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Colaboradores (
            Id                  INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Ativo               INTEGER NOT NULL DEFAULT 1,
            Cpf                 TEXT NOT NULL DEFAULT '',
            Rg                  TEXT NOT NULL DEFAULT '',
            Nome                TEXT NOT NULL DEFAULT '',
            Apelido             TEXT NOT NULL DEFAULT '',
            Contato             TEXT NOT NULL DEFAULT '',
            Telefone            TEXT NOT NULL DEFAULT '',
            Celular             TEXT NOT NULL DEFAULT '',
            Email               TEXT NOT NULL DEFAULT '',
            Cep                 TEXT NOT NULL DEFAULT '',
            Logradouro          TEXT NOT NULL DEFAULT '',
            Numero              TEXT NOT NULL DEFAULT '',
            Complemento         TEXT NOT NULL DEFAULT '',
            Bairro              TEXT NOT NULL DEFAULT '',
            CodMunicipio        TEXT NOT NULL DEFAULT '',
            Municipio           TEXT NOT NULL DEFAULT '',
            Uf                  TEXT NOT NULL DEFAULT '',
            FotoPath            TEXT NOT NULL DEFAULT '',
            Cargo               TEXT NOT NULL DEFAULT '',
            DataAdmissao        TEXT NOT NULL DEFAULT '',
            DataDemissao        TEXT NOT NULL DEFAULT '',
            RemuneracaoFixa     INTEGER NOT NULL DEFAULT 0,
            ValorFixo           NUMERIC(18,6) NOT NULL DEFAULT 0,
            PeriodicidadeFixa   TEXT NOT NULL DEFAULT 'Mensal',
            RemuneracaoProducao INTEGER NOT NULL DEFAULT 0,
            ValorProducaoPadrao NUMERIC(18,6) NOT NULL DEFAULT 0,
            Observacoes         TEXT NOT NULL DEFAULT '',
            CriadoEm            TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Colaboradores_Nome ON Colaboradores (Nome)");
            // These three columns come after the CREATE, so a Colaboradores table that already
            // existed without them also receives them.
            AdicionarColuna("Colaboradores", "Clt", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Colaboradores", "Cbo", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Colaboradores", "Dependentes", "INTEGER NOT NULL DEFAULT 0");
            // Production entries per collaborator, with Apurado as a 0/1 flag and TituloId
            // defaulting to 0. The index on (ColaboradorId, Apurado) matches queries for one
            // collaborator filtered by that flag. ValorTotal is a stored column; no database rule
            // ties it to Quantidade and ValorUnit.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProducaoColaborador (
            Id              INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ColaboradorId   INTEGER NOT NULL DEFAULT 0,
            ColaboradorNome TEXT NOT NULL DEFAULT '',
            MontagemId      INTEGER NOT NULL DEFAULT 0,
            ProdutoId       INTEGER NOT NULL DEFAULT 0,
            ProdutoNome     TEXT NOT NULL DEFAULT '',
            Data            TEXT NOT NULL DEFAULT '',
            Quantidade      NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorUnit       NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorTotal      NUMERIC(18,6) NOT NULL DEFAULT 0,
            Apurado         INTEGER NOT NULL DEFAULT 0,
            TituloId        INTEGER NOT NULL DEFAULT 0,
            CriadoEm        TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdColab_Colab ON ProducaoColaborador (ColaboradorId, Apurado)");
            // Montagens gains ColaboradorId, with 0 for existing rows. Produtos gains
            // ValorProducao, whose REAL becomes NUMERIC(18,6).
            AdicionarColuna("Montagens", "ColaboradorId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "ValorProducao", "REAL NOT NULL DEFAULT 0");

            // Weekly adjustments keyed by the Semana text and indexed on it. The columns added
            // right after give each row a Tipo (default DESPESA), a Base (default FIXO), a Fator
            // and an Ordem.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS AjustesSemana (
            Id        INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Semana    TEXT NOT NULL DEFAULT '',
            Descricao TEXT NOT NULL DEFAULT '',
            Valor     NUMERIC(18,6) NOT NULL DEFAULT 0,
            CriadoEm  TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_AjustesSemana ON AjustesSemana (Semana)");
            AdicionarColuna("AjustesSemana", "Tipo", "TEXT NOT NULL DEFAULT 'DESPESA'");
            AdicionarColuna("AjustesSemana", "Base", "TEXT NOT NULL DEFAULT 'FIXO'");
            AdicionarColuna("AjustesSemana", "Fator", "NUMERIC(18,6) NOT NULL DEFAULT 0");
            AdicionarColuna("AjustesSemana", "Ordem", "INTEGER NOT NULL DEFAULT 0");

            // Warehouses. Padrao is an integer flag; SemearDepositos at the end of this method
            // looks for the lowest Id with Padrao=1 when it copies opening balances.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Depositos (
            Id       INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Nome     TEXT NOT NULL DEFAULT '',
            Ativo    INTEGER NOT NULL DEFAULT 1,
            Padrao   INTEGER NOT NULL DEFAULT 0,
            CriadoEm TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS EstoqueDeposito (
            Id         INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ProdutoId  INTEGER NOT NULL,
            VariacaoId INTEGER NOT NULL DEFAULT 0,
            DepositoId INTEGER NOT NULL,
            Saldo      NUMERIC(18,6) NOT NULL DEFAULT 0)");
            // At most one balance row per product, variation and warehouse. Writers must update an
            // existing row rather than insert a second one, or the insert fails. VariacaoId 0
            // stands for a product without variations, the value SemearDepositos uses.
            ExecutarDdl("CREATE UNIQUE INDEX IF NOT EXISTS UX_EstoqueDep ON EstoqueDeposito (ProdutoId, VariacaoId, DepositoId)");
            // Warehouse id on stock moves and on the documents that move stock. Existing rows get
            // 0.
            AdicionarColuna("MovimentacoesEstoque", "DepositoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "DepositoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Compras", "DepositoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Inventarios", "DepositoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Devolucoes", "DepositoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Devolucoes", "Telefone", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CreditoMovimentos", "Itens", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("CreditoMovimentos", "RefId", "INTEGER NOT NULL DEFAULT 0");

            // Fulfilment, service-order and delivery fields on Vendas. Every column default
            // applies to all existing rows, so OsStatus reads Em Aberto on ordinary sales as well,
            // not only on service orders.
            AdicionarColuna("Vendas", "Efetivado", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "Usuario", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsTecnico", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsTecnicoCpf", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsObjeto", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsTipoAtendimento", "TEXT NOT NULL DEFAULT ''");
            // OsStatus is the one field in this group with a non-empty text default. Code that
            // filters on it must therefore look beyond the status alone to tell service orders
            // from other sales.
            AdicionarColuna("Vendas", "OsStatus", "TEXT NOT NULL DEFAULT 'Em Aberto'");
            AdicionarColuna("Vendas", "OsPrevisaoConclusao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsGarantiaAte", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "OsProblema", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "Entrega", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "EnderecoEntregaId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "EntregaNome", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaTelefone", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaDescricao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaCep", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaLogradouro", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaNumero", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaComplemento", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaBairro", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaMunicipio", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregaUf", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "TaxaEntrega", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "DataEntregaPrevista", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "StatusEntrega", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregadorId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "EntregadorNome", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "EntregueEm", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Vendas", "ClienteDoc", "TEXT NOT NULL DEFAULT ''");
            // Created after Entrega and StatusEntrega are added just above. If either ALTER had
            // failed, this CREATE INDEX would also fail and be silently skipped.
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Vendas_Entrega ON Vendas (Entrega, StatusEntrega)");
            // Delivery people. The columns added right after hold a commission type (default
            // PERCENT), a commission value converted to NUMERIC(18,6), and a Padrao flag.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Entregadores (
            Id SERIAL PRIMARY KEY,
            Nome TEXT NOT NULL DEFAULT '',
            Telefone TEXT NOT NULL DEFAULT '',
            Veiculo TEXT NOT NULL DEFAULT '',
            Placa TEXT NOT NULL DEFAULT '',
            Ativo INTEGER NOT NULL DEFAULT 1,
            CriadoEm TEXT NOT NULL DEFAULT '')");
            AdicionarColuna("Entregadores", "TipoComissao", "TEXT NOT NULL DEFAULT 'PERCENT'");
            AdicionarColuna("Entregadores", "ValorComissao", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Entregadores", "Padrao", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Vendas", "EntregaComissaoPaga", "INTEGER NOT NULL DEFAULT 0");

            // Category names grouped by Tipo. Pai, the parent name, is added afterwards as text,
            // defaulting to empty for top-level rows.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProdutoCategorias (
            Id SERIAL PRIMARY KEY,
            Tipo TEXT NOT NULL,
            Nome TEXT NOT NULL)");
            AdicionarColuna("ProdutoCategorias", "Pai", "TEXT NOT NULL DEFAULT ''");
            // The index is dropped and rebuilt on every start, so an index of that name with any
            // other definition is replaced by the one below.
            ExecutarDdl("DROP INDEX IF EXISTS IX_ProdutoCategorias");
            // Uniqueness ignores case in both Pai and Nome. Ferramentas and ferramentas under the
            // same parent and Tipo collide, while the same name under different parents is
            // accepted. If existing rows already break this rule, the CREATE fails silently and
            // the table is left without the index until the duplicates are removed.
            ExecutarDdl("CREATE UNIQUE INDEX IF NOT EXISTS IX_ProdutoCategorias ON ProdutoCategorias (Tipo, LOWER(Pai), LOWER(Nome))");
            AdicionarColuna("Produtos", "Subgrupo", "TEXT NOT NULL DEFAULT ''");
            // Reference lists keyed by the Codigo text, each with an Atualizado text column. Ncms
            // and Cests share this layout.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Ncms (
            Codigo TEXT PRIMARY KEY,
            Descricao TEXT NOT NULL DEFAULT '',
            Atualizado TEXT NOT NULL DEFAULT '')");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Cests (
            Codigo TEXT PRIMARY KEY,
            Descricao TEXT NOT NULL DEFAULT '',
            Atualizado TEXT NOT NULL DEFAULT '')");
            // Sale photos stored as BYTEA bytes, several per sale, linked by VendaId without a
            // foreign key.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS VendaFotos (
            Id SERIAL PRIMARY KEY,
            VendaId INTEGER NOT NULL,
            Nome TEXT NOT NULL DEFAULT '',
            Imagem BYTEA,
            CriadoEm TEXT NOT NULL DEFAULT '')");
            // The composite primary key allows one photo per entity name and record id. Foto is
            // TEXT here, unlike the BYTEA image columns of VendaFotos and ProdutoFotos.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS FotosCadastro (
            Entidade TEXT NOT NULL,
            RegistroId INTEGER NOT NULL,
            Foto TEXT NOT NULL DEFAULT '',
            Atualizado TEXT NOT NULL DEFAULT '',
            PRIMARY KEY (Entidade, RegistroId))");
            // ProdutoId is the primary key, so a product has at most one row here. A second insert
            // for the same product fails unless it updates or upserts.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProdutoFotos (
            ProdutoId INTEGER PRIMARY KEY,
            Imagem BYTEA,
            Atualizado TEXT NOT NULL DEFAULT '')");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS MovimentacoesEstoque (
            Id SERIAL PRIMARY KEY,
            ProdutoId INTEGER NOT NULL,
            Data TEXT NOT NULL DEFAULT '',
            Tipo TEXT NOT NULL DEFAULT '',
            Origem TEXT NOT NULL DEFAULT '',
            Quantidade REAL NOT NULL DEFAULT 0,
            SaldoAnterior REAL NOT NULL DEFAULT 0,
            SaldoNovo REAL NOT NULL DEFAULT 0,
            CustoUnitario REAL NOT NULL DEFAULT 0,
            Motivo TEXT NOT NULL DEFAULT '',
            Usuario TEXT NOT NULL DEFAULT '',
            Documento TEXT NOT NULL DEFAULT '')");
            // Index on (ProdutoId, Id), which lets a product's stock moves be read in Id order
            // without sorting.
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_MovEstoque_Produto ON MovimentacoesEstoque (ProdutoId, Id)");

            // Product flags and timber dimensions. The REAL ones (PrecoMetroCubico, Largura,
            // Espessura, Comprimento) become NUMERIC(18,6); ValidadePadrao is text.
            AdicionarColuna("Produtos", "ControlaLote", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "PrecoNoPdv", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "Madeira", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "PrecoMetroCubico", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "Largura", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "Espessura", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "Comprimento", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "ValidadePadrao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("MovimentacoesEstoque", "LoteId", "INTEGER NOT NULL DEFAULT 0");
            // Batch register per product and variation, with Fabricacao and Validade kept as text.
            // The Ativo flag added after the unique index defaults to 1.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Lotes (
            Id SERIAL PRIMARY KEY,
            ProdutoId INTEGER NOT NULL,
            VariacaoId INTEGER NOT NULL DEFAULT 0,
            Numero TEXT NOT NULL DEFAULT '',
            Fabricacao TEXT NOT NULL DEFAULT '',
            Validade TEXT NOT NULL DEFAULT '',
            CriadoEm TEXT NOT NULL DEFAULT '')");
            // Batch numbers are unique per product and variation, ignoring case. L10 and l10 for
            // the same pair conflict, but the same number on another product is accepted.
            ExecutarDdl("CREATE UNIQUE INDEX IF NOT EXISTS UX_Lote ON Lotes (ProdutoId, VariacaoId, LOWER(Numero))");
            AdicionarColuna("Lotes", "Ativo", "INTEGER NOT NULL DEFAULT 1");
            // Balance per batch and warehouse, one row per pair through the composite primary key.
            // Saldo REAL becomes NUMERIC(18,6) through ExecutarDdl.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS EstoqueLote (
            LoteId INTEGER NOT NULL,
            DepositoId INTEGER NOT NULL,
            Saldo REAL NOT NULL DEFAULT 0,
            PRIMARY KEY (LoteId, DepositoId))");

            // The same discount and permission limits that Usuarios received above, now at group
            // level. Existing groups get 0 or false.
            AdicionarColuna("Grupos", "DescontoMaximo", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Grupos", "NaoAlterarPreco", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Grupos", "VerTodosPedidos", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Grupos", "AlterarLimiteCredito", "INTEGER NOT NULL DEFAULT 0");

            // PedidoMovimenta already exists in SchemaSql's ConfiguracaoFiscal, so for databases
            // created from it that call does nothing. SerieNfce and ProximoNumeroNfce must exist
            // before the seed insert below.
            AdicionarColuna("ConfiguracaoFiscal", "PedidoMovimenta", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "SerieNfce", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("ConfiguracaoFiscal", "ProximoNumeroNfce", "INTEGER NOT NULL DEFAULT 1");
            // One counter row per NFC-e series. The series number is the primary key, so two
            // counters for the same series cannot exist.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS NfceNumeracao (
            Serie INTEGER PRIMARY KEY,
            ProximoNumero INTEGER NOT NULL DEFAULT 1)");
            // Seeds the counter from the single ConfiguracaoFiscal row, turning 0 or NULL into 1.
            // SerieNfce 0 with ProximoNumeroNfce 57 yields row (1, 57); SerieNfce 2 with
            // ProximoNumeroNfce 0 yields (2, 1). ON CONFLICT keeps an existing row for that
            // series, so a counter already in use is not reset on the next start. With no row of
            // Id 1, nothing is inserted.
            ExecutarDdl(@"INSERT INTO NfceNumeracao (Serie, ProximoNumero)
            SELECT COALESCE(NULLIF(SerieNfce,0),1), COALESCE(NULLIF(ProximoNumeroNfce,0),1)
            FROM ConfiguracaoFiscal WHERE Id=1
            ON CONFLICT (Serie) DO NOTHING");
            // Estacao defaults to 1 on cash sessions but 0 on sales. Existing sales therefore
            // carry 0, not the station of any session.
            AdicionarColuna("CaixaSessoes", "Estacao", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("Vendas", "Estacao", "INTEGER NOT NULL DEFAULT 0");
            // Next-number counters keyed by a Tipo text, one table for sales and one for
            // purchases. No rows are seeded here, so ProximoNumero starts at 1 only for rows
            // inserted without it.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS VendaNumeracao (
            Tipo TEXT PRIMARY KEY,
            ProximoNumero INTEGER NOT NULL DEFAULT 1)");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS CompraNumeracao (
            Tipo TEXT PRIMARY KEY,
            ProximoNumero INTEGER NOT NULL DEFAULT 1)");
            // Existing configuration rows get 15 as the quote validity in days.
            AdicionarColuna("ConfiguracaoGeral", "OrcamentoValidadeDias", "INTEGER NOT NULL DEFAULT 15");

            // NFC-e CSC and receipt-printer settings on the single fiscal configuration row.
            // CupomLarguraMm defaults to 80 and the boolean options to 0.
            AdicionarColuna("ConfiguracaoFiscal", "CscToken", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoFiscal", "CscId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "CupomImpressora", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoFiscal", "CupomLarguraMm", "INTEGER NOT NULL DEFAULT 80");
            AdicionarColuna("ConfiguracaoFiscal", "CupomImprimirAuto", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "CupomPapelA4", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "CupomImprimirLogo", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "CupomOcultarCabecalho", "TEXT NOT NULL DEFAULT ''");

            // PDV options. NaoFiscal and PerguntarNfceNoDnf already exist in SchemaSql's
            // ConfiguracaoPdv, so for databases created from it those two calls do nothing.
            // BalancaPrefixo is text with a default of 2.
            AdicionarColuna("ConfiguracaoPdv", "NaoFiscal", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "PerguntarNfceNoDnf", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "PermitirEstoqueNegativo", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "OcultarEstoqueZeradoNaBusca", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "PerguntarVendedor", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "BalancaAtiva", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "BalancaPrefixo", "TEXT NOT NULL DEFAULT '2'");
            AdicionarColuna("ConfiguracaoPdv", "BalancaModoPreco", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("ConfiguracaoPdv", "TelaClienteAtiva", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("ConfiguracaoPdv", "PermitirDataRetroativa", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "GruposOcultosPdv", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "MostrarEnderecoEntregaCupom", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("ConfiguracaoPdv", "SiTefEndereco", "TEXT NOT NULL DEFAULT '127.0.0.1'");
            AdicionarColuna("ConfiguracaoPdv", "SiTefLoja", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "SiTefTerminal", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "SiTefOperador", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "CliSiTefPath", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "PayGoEndereco", "TEXT NOT NULL DEFAULT '127.0.0.1'");
            AdicionarColuna("ConfiguracaoPdv", "PayGoPontoCaptura", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "PayGoOperador", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "PayGoDiretorio", "TEXT NOT NULL DEFAULT ''");

            // Product tax fields. CstIs defaults to the text 000, and AliqIs and ReducaoIbsCbs
            // become NUMERIC(18,6).
            AdicionarColuna("Produtos", "IsSujeito", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "CstIs", "TEXT NOT NULL DEFAULT '000'");
            AdicionarColuna("Produtos", "ClassTribIs", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Produtos", "AliqIs", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Produtos", "ReducaoIbsCbs", "REAL NOT NULL DEFAULT 0");

            // CertificadoConteudo already exists in SchemaSql. The REAL rates with defaults 0.1
            // and 0.9 become NUMERIC(18,6) columns carrying those same default values.
            AdicionarColuna("ConfiguracaoFiscal", "CertificadoConteudo", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoFiscal", "ReformaTributaria", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("ConfiguracaoFiscal", "AliqIbsUf", "REAL NOT NULL DEFAULT 0.1");
            AdicionarColuna("ConfiguracaoFiscal", "AliqIbsMun", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoFiscal", "AliqCbs", "REAL NOT NULL DEFAULT 0.9");
            AdicionarColuna("ConfiguracaoFiscal", "CscTokenProd", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoFiscal", "RespTecCnpj", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoFiscal", "RespTecContato", "TEXT NOT NULL DEFAULT 'Exemplo Software Ltda'");
            AdicionarColuna("ConfiguracaoFiscal", "RespTecEmail", "TEXT NOT NULL DEFAULT 'contato@exemplo-software.example'");
            AdicionarColuna("ConfiguracaoFiscal", "RespTecFone", "TEXT NOT NULL DEFAULT '11900000000'");
            AdicionarColuna("ConfiguracaoFiscal", "CscIdProd", "INTEGER NOT NULL DEFAULT 0");

            // MovimentosCaixa's TituloId and SessaoId already exist in SchemaSql, so those two
            // calls change nothing for databases created from it. Titulos gains Desconto and
            // Acrescimo as NUMERIC(18,6).
            AdicionarColuna("Titulos", "Desconto", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Titulos", "Acrescimo", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosCaixa", "TituloId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosCaixa", "SessaoId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoPdv", "ExigirClienteNaEntrega", "INTEGER NOT NULL DEFAULT 1");
            // Every existing tax rule starts as Estadual. The update below then reclassifies some
            // of them as Federal.
            AdicionarColuna("Tributacoes", "Escopo", "TEXT NOT NULL DEFAULT 'Estadual'");
            // Sets Federal on rows with no Csosn, Cst or Cfop that either have a positive PIS,
            // COFINS or IPI rate or contain pis, cofins or federal in the lower-cased description.
            // The match is a substring, so a description containing a word such as Piso also
            // qualifies. The update runs on every start, so a matching row is put back to Federal
            // each time.
            ExecutarDdl(@"UPDATE Tributacoes SET Escopo='Federal'
                      WHERE COALESCE(Csosn,'')='' AND COALESCE(Cst,'')='' AND COALESCE(Cfop,'')=''
                        AND (AliquotaPis>0 OR AliquotaCofins>0 OR AliquotaIpi>0
                             OR LOWER(Descricao) LIKE '%pis%' OR LOWER(Descricao) LIKE '%cofins%'
                             OR LOWER(Descricao) LIKE '%federal%')");
            // Key-value settings table, created before this method's ParametroRepositorio calls
            // further down.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Parametros (
            Chave TEXT PRIMARY KEY,
            Valor TEXT NOT NULL DEFAULT ''
        )");
            // Removes that column from Vendedores if it is present. IF EXISTS makes the statement
            // a no-op on every later start.
            ExecutarDdl("ALTER TABLE Vendedores DROP COLUMN IF EXISTS InscricaoEstadual");

            // Documents keyed by their access key Chave, so the same key cannot be stored twice.
            // TipoDoc defaults to resumo and Valor keeps two decimals.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS MDeDocumentos (
            Chave           TEXT PRIMARY KEY,
            Nsu             TEXT NOT NULL DEFAULT '',
            Serie           TEXT NOT NULL DEFAULT '',
            Numero          TEXT NOT NULL DEFAULT '',
            Emissao         TEXT NOT NULL DEFAULT '',
            CnpjEmit        TEXT NOT NULL DEFAULT '',
            NomeEmit        TEXT NOT NULL DEFAULT '',
            Valor           NUMERIC(18,2) NOT NULL DEFAULT 0,
            Situacao        TEXT NOT NULL DEFAULT '',
            TipoDoc         TEXT NOT NULL DEFAULT 'resumo',
            StatusManifesto TEXT NOT NULL DEFAULT '',
            Xml             TEXT NOT NULL DEFAULT '',
            CriadoEm        TEXT NOT NULL DEFAULT ''
        )");
            // Manifest records with both signed and authorised XML, plus a DadosJson text column.
            // The index on Numero is not unique. Situacao defaults to Em Digitação.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Mdfes (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Numero        INTEGER NOT NULL DEFAULT 0,
            Serie         INTEGER NOT NULL DEFAULT 1,
            Chave         TEXT NOT NULL DEFAULT '',
            DataEmissao   TEXT NOT NULL DEFAULT '',
            UfIni         TEXT NOT NULL DEFAULT '',
            UfFim         TEXT NOT NULL DEFAULT '',
            Placa         TEXT NOT NULL DEFAULT '',
            Condutor      TEXT NOT NULL DEFAULT '',
            QtdCte        INTEGER NOT NULL DEFAULT 0,
            QtdNfe        INTEGER NOT NULL DEFAULT 0,
            ValorCarga    NUMERIC(18,2) NOT NULL DEFAULT 0,
            PesoKg        NUMERIC(18,3) NOT NULL DEFAULT 0,
            Situacao      TEXT NOT NULL DEFAULT 'Em Digitação',
            CStat         INTEGER NOT NULL DEFAULT 0,
            Motivo        TEXT NOT NULL DEFAULT '',
            Protocolo     TEXT NOT NULL DEFAULT '',
            Encerrado     INTEGER NOT NULL DEFAULT 0,
            XmlAssinado   TEXT NOT NULL DEFAULT '',
            XmlAutorizado TEXT NOT NULL DEFAULT '',
            Ambiente      INTEGER NOT NULL DEFAULT 1,
            DadosJson     TEXT NOT NULL DEFAULT '',
            CriadoEm      TEXT NOT NULL DEFAULT ''
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Mdfes_Numero ON Mdfes(Numero)");
            // Vehicles and drivers as standalone tables without foreign keys. TipoRodado and
            // TipoCarroceria are two-digit text codes with defaults 01 and 00.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Veiculos (
            Id             INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Placa          TEXT NOT NULL DEFAULT '',
            Renavam        TEXT NOT NULL DEFAULT '',
            Uf             TEXT NOT NULL DEFAULT '',
            Tara           INTEGER NOT NULL DEFAULT 0,
            CapacidadeKg   INTEGER NOT NULL DEFAULT 0,
            CapacidadeM3   INTEGER NOT NULL DEFAULT 0,
            Rntrc          TEXT NOT NULL DEFAULT '',
            Descricao      TEXT NOT NULL DEFAULT '',
            TipoRodado     TEXT NOT NULL DEFAULT '01',
            TipoCarroceria TEXT NOT NULL DEFAULT '00'
        )");
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Motoristas (
            Id       INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Nome     TEXT NOT NULL DEFAULT '',
            Cpf      TEXT NOT NULL DEFAULT '',
            Telefone TEXT NOT NULL DEFAULT ''
        )");

            // Free-form characteristic and value pairs per product. The second index covers
            // case-insensitive filtering on LOWER(Caracteristica) and LOWER(Valor).
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProdutoCaracteristicas (
            Id             INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ProdutoId      INTEGER NOT NULL,
            Caracteristica TEXT NOT NULL DEFAULT '',
            Valor          TEXT NOT NULL DEFAULT ''
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdCaract_Produto ON ProdutoCaracteristicas (ProdutoId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdCaract_Filtro ON ProdutoCaracteristicas (LOWER(Caracteristica), LOWER(Valor))");
            // Variations with their own Saldo and PrecoVenda. SemearDepositos later treats any
            // product with at least one row here as variation-based when it copies stock into
            // warehouses.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProdutoVariacoes (
            Id           INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ProdutoId    INTEGER NOT NULL,
            Descricao    TEXT NOT NULL DEFAULT '',
            CodigoBarras TEXT NOT NULL DEFAULT '',
            Saldo        NUMERIC(18,6) NOT NULL DEFAULT 0,
            PrecoVenda   NUMERIC(18,6) NOT NULL DEFAULT 0,
            Ativo        INTEGER NOT NULL DEFAULT 1)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdVar_Produto ON ProdutoVariacoes (ProdutoId)");
            // ProdutoId is repeated beside VariacaoId, so the filter index on
            // (LOWER(Caracteristica), LOWER(Valor), ProdutoId) can return product ids without a
            // join to ProdutoVariacoes.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ProdutoVariacaoValores (
            Id             INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            VariacaoId     INTEGER NOT NULL,
            ProdutoId      INTEGER NOT NULL,
            Caracteristica TEXT NOT NULL DEFAULT '',
            Valor          TEXT NOT NULL DEFAULT '')");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdVarVal_Var ON ProdutoVariacaoValores (VariacaoId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_ProdVarVal_Filtro ON ProdutoVariacaoValores (LOWER(Caracteristica), LOWER(Valor), ProdutoId)");
            // Maps a supplier document and that supplier's item code or barcode to a local
            // product. There is one index per lookup key and no uniqueness, so the same supplier
            // item may be mapped more than once.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS FornecedorProdutoMapa (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            FornecedorDoc TEXT NOT NULL DEFAULT '',
            CodItem       TEXT NOT NULL DEFAULT '',
            CodigoBarras  TEXT NOT NULL DEFAULT '',
            ProdutoId     INTEGER NOT NULL,
            Descricao     TEXT NOT NULL DEFAULT '',
            CriadoEm      TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_FornProdMapa_Item ON FornecedorProdutoMapa (FornecedorDoc, CodItem)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_FornProdMapa_Barras ON FornecedorProdutoMapa (FornecedorDoc, CodigoBarras)");

            // Bank accounts. SaldoInicial has two decimal places, Tipo defaults to CORRENTE, and
            // Ativo is an integer flag.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS ContasBancarias (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Nome          TEXT NOT NULL DEFAULT '',
            Banco         TEXT NOT NULL DEFAULT '',
            Agencia       TEXT NOT NULL DEFAULT '',
            Conta         TEXT NOT NULL DEFAULT '',
            Tipo          TEXT NOT NULL DEFAULT 'CORRENTE',
            SaldoInicial  NUMERIC(18,2) NOT NULL DEFAULT 0,
            Ativo         INTEGER NOT NULL DEFAULT 1,
            Observacoes   TEXT NOT NULL DEFAULT '',
            CriadoEm      TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS'))
        )");
            // PIX and bank-slip settings per account. NossoNumeroAtual is BIGINT, and JurosMes and
            // MultaPercent use NUMERIC(9,4), four decimal places.
            AdicionarColuna("ContasBancarias", "ChavePix", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "PixTipoChave", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "BancoCodigo", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "Carteira", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "Convenio", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "NossoNumeroAtual", "BIGINT NOT NULL DEFAULT 0");
            AdicionarColuna("ContasBancarias", "JurosMes", "NUMERIC(9,4) NOT NULL DEFAULT 0");
            AdicionarColuna("ContasBancarias", "MultaPercent", "NUMERIC(9,4) NOT NULL DEFAULT 0");
            AdicionarColuna("ContasBancarias", "RecebePix", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosBancarios", "SessaoId", "INTEGER NOT NULL DEFAULT 0");
            // Expands two-digit years in dd/MM/yy text to four digits. For example, 05/03/24
            // becomes substr 05/03/ plus 20 plus 24, giving 05/03/2024. Only 8-character values
            // with slashes in the third and sixth positions match, so rewritten values (now 10
            // characters) are skipped on later runs.
            ExecutarDdl(@"UPDATE Titulos SET Vencimento = substr(Vencimento,1,6) || '20' || substr(Vencimento,7,2)
                       WHERE length(Vencimento)=8 AND substr(Vencimento,3,1)='/' AND substr(Vencimento,6,1)='/'");
            ExecutarDdl(@"UPDATE Titulos SET Emissao = substr(Emissao,1,6) || '20' || substr(Emissao,7,2)
                       WHERE length(Emissao)=8 AND substr(Emissao,3,1)='/' AND substr(Emissao,6,1)='/'");
            // Per-account settings for a bank API. ApiAmbiente defaults to HOMOLOGACAO and the
            // other values start empty.
            AdicionarColuna("ContasBancarias", "CobrancaApiHabilitada", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ContasBancarias", "ApiAmbiente", "TEXT NOT NULL DEFAULT 'HOMOLOGACAO'");
            AdicionarColuna("ContasBancarias", "ApiClientId", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiClientSecret", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiChaveApp", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiCertificadoPath", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiCertificadoSenha", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiKeyPath", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiChainPath", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ContasBancarias", "ApiBaseUrl", "TEXT NOT NULL DEFAULT ''");
            // The inline -- comments are ordinary SQL comments. They contain neither REAL nor the
            // datetime pattern, so they pass through ExecutarDdl's rewrite unchanged. Three
            // separate indexes follow for lookups by TituloId, Status and Txid.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Cobrancas (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Tipo          TEXT NOT NULL DEFAULT 'PIX',      -- PIX | BOLETO
            ContaId       INTEGER NOT NULL DEFAULT 0,        -- conta bancária/convênio
            TituloId      INTEGER NOT NULL DEFAULT 0,        -- contas a receber vinculado (0 = avulsa)
            Origem        TEXT NOT NULL DEFAULT 'MANUAL',    -- PDV | RECEBER | MANUAL
            PagadorNome   TEXT NOT NULL DEFAULT '',
            PagadorDoc    TEXT NOT NULL DEFAULT '',
            Valor         NUMERIC(18,2) NOT NULL DEFAULT 0,
            Vencimento    TEXT NOT NULL DEFAULT '',
            Status        TEXT NOT NULL DEFAULT 'PENDENTE',  -- PENDENTE | REGISTRADO | PAGO | CANCELADO | ERRO
            Txid          TEXT NOT NULL DEFAULT '',          -- Pix: txid | Boleto: nosso número
            LinhaDigitavel TEXT NOT NULL DEFAULT '',
            CodigoBarras  TEXT NOT NULL DEFAULT '',
            PixCopiaCola  TEXT NOT NULL DEFAULT '',          -- BR Code do Pix
            E2eId         TEXT NOT NULL DEFAULT '',          -- id da transação Pix confirmada (endToEndId)
            Mensagem      TEXT NOT NULL DEFAULT '',          -- erro/observação da API
            CriadoEm      TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')),
            PagoEm        TEXT NOT NULL DEFAULT ''
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Cobrancas_Titulo ON Cobrancas (TituloId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Cobrancas_Status ON Cobrancas (Status)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Cobrancas_Txid ON Cobrancas (Txid)");
            // Links bank movements to an account, a receivable and a transfer. Both indexes come
            // after their columns, so they depend on these calls having succeeded.
            AdicionarColuna("MovimentosBancarios", "ContaId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosBancarios", "TituloId", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosBancarios", "Origem", "TEXT NOT NULL DEFAULT 'MANUAL'");
            AdicionarColuna("MovimentosBancarios", "RefTransferencia", "INTEGER NOT NULL DEFAULT 0");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_MovBanc_Conta ON MovimentosBancarios (ContaId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_MovBanc_Titulo ON MovimentosBancarios (TituloId)");
            AdicionarColuna("MovimentosBancarios", "ValorBruto", "NUMERIC(18,2) NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosBancarios", "Taxa", "NUMERIC(18,2) NOT NULL DEFAULT 0");
            AdicionarColuna("MovimentosBancarios", "Operadora", "TEXT NOT NULL DEFAULT ''");
            // Card fee rules per operator and modality. Each row has an installment range
            // ParcelasDe..ParcelasAte, both defaulting to 1, a Percentual with four decimal places
            // and a TaxaFixa with two. Nothing in the schema stops two rows from having
            // overlapping ranges.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS TaxasRecebimento (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Operadora     TEXT NOT NULL DEFAULT '',
            Modalidade    TEXT NOT NULL DEFAULT 'CREDITO',
            ParcelasDe    INTEGER NOT NULL DEFAULT 1,
            ParcelasAte   INTEGER NOT NULL DEFAULT 1,
            Percentual    NUMERIC(18,4) NOT NULL DEFAULT 0,
            TaxaFixa      NUMERIC(18,2) NOT NULL DEFAULT 0,
            PrazoDias     INTEGER NOT NULL DEFAULT 0,
            ContaBancariaId INTEGER NOT NULL DEFAULT 0,
            Ativo         INTEGER NOT NULL DEFAULT 1,
            Observacoes   TEXT NOT NULL DEFAULT ''
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_TaxasReceb_Busca ON TaxasRecebimento (LOWER(Operadora), Modalidade)");
            // Card payment fields. Parcelas defaults to 1 for existing payments, and Conciliado
            // and MovBancarioId to 0.
            AdicionarColuna("VendaPagamentos", "Operadora", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("VendaPagamentos", "Parcelas", "INTEGER NOT NULL DEFAULT 1");
            AdicionarColuna("VendaPagamentos", "Conciliado", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("VendaPagamentos", "MovBancarioId", "INTEGER NOT NULL DEFAULT 0");
            // LogoImagem already exists in SchemaSql's Empresas, so that call does nothing for
            // databases created from it. The accountant fields are new text columns.
            AdicionarColuna("Empresas", "LogoImagem", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Empresas", "ContadorNome", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Empresas", "ContadorCpf", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Empresas", "ContadorCrc", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Empresas", "ContadorEmail", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoPdv", "RemoverZeroEsquerdaCodigoBarras", "INTEGER NOT NULL DEFAULT 0");
            // Expected card receivables. Bruto, Taxa and Liquido are stored separately with two
            // decimals, and no rule ties Liquido to the other two. Status defaults to PREVISTO and
            // ImportadoEm to the insert time as text.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS RecebiveisCartao (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Operadora     TEXT NOT NULL DEFAULT '',
            Modalidade    TEXT NOT NULL DEFAULT 'CREDITO',
            DataVenda     TEXT NOT NULL DEFAULT '',
            DataPrevista  TEXT NOT NULL DEFAULT '',
            Bruto         NUMERIC(18,2) NOT NULL DEFAULT 0,
            Taxa          NUMERIC(18,2) NOT NULL DEFAULT 0,
            Liquido       NUMERIC(18,2) NOT NULL DEFAULT 0,
            Parcelas      INTEGER NOT NULL DEFAULT 1,
            Bandeira      TEXT NOT NULL DEFAULT '',
            Nsu           TEXT NOT NULL DEFAULT '',
            PagamentoId   INTEGER NOT NULL DEFAULT 0,
            MovBancarioId INTEGER NOT NULL DEFAULT 0,
            Status        TEXT NOT NULL DEFAULT 'PREVISTO',
            ImportadoEm   TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS'))
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Receb_Status ON RecebiveisCartao (Status)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Receb_Pag ON RecebiveisCartao (PagamentoId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Receb_Prev ON RecebiveisCartao (Operadora, DataPrevista)");
            // Audit log. DataHora defaults to the insert time as sortable text. The three indexes
            // serve lookups by time, by lower-cased user, and by module and action.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Auditoria (
            Id         INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            DataHora   TEXT NOT NULL DEFAULT (to_char(now(),'YYYY-MM-DD HH24:MI:SS')),
            Usuario    TEXT NOT NULL DEFAULT '',
            Modulo     TEXT NOT NULL DEFAULT '',
            Acao       TEXT NOT NULL DEFAULT '',
            Entidade   TEXT NOT NULL DEFAULT '',
            EntidadeId INTEGER NOT NULL DEFAULT 0,
            Descricao  TEXT NOT NULL DEFAULT '',
            Detalhes   TEXT NOT NULL DEFAULT ''
        )");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Audit_Data ON Auditoria (DataHora)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Audit_Usuario ON Auditoria (LOWER(Usuario))");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_Audit_Modulo ON Auditoria (Modulo, Acao)");
            // Single-row table. Id defaults to 1 and CHECK (Id = 1) rejects any other id, so at
            // most one row can exist.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS Licenca (
            Id               INTEGER PRIMARY KEY DEFAULT 1,
            Email            TEXT NOT NULL DEFAULT '',
            Serial           TEXT NOT NULL DEFAULT '',
            CodigoInstalacao TEXT NOT NULL DEFAULT '',
            ValidoAte        DATE,
            TrialInicio      DATE NOT NULL DEFAULT CURRENT_DATE,
            RevalidadoEm     TIMESTAMPTZ,
            Assinatura       TEXT NOT NULL DEFAULT '',
            CONSTRAINT CK_Licenca_Unica CHECK (Id = 1)
        )");
            // Makes sure that single row exists. ON CONFLICT keeps an existing row untouched, so
            // TrialInicio gets CURRENT_DATE only on the start that first inserts the row.
            ExecutarDdl("INSERT INTO Licenca (Id) VALUES (1) ON CONFLICT (Id) DO NOTHING");
            // Relabels PDV sales whose NaturezaOperacao is exactly VENDA AO CONSUMIDOR and that
            // have an authorised Modelo 55 row in NotasFiscais. Those sales get VENDA SEM NOTA
            // (MEI). Relabelled rows no longer match, so repeated runs change nothing. COALESCE
            // treats a null OrigemTipo as empty, so such rows are skipped.
            ExecutarDdl(@"
            UPDATE Vendas SET NaturezaOperacao = 'VENDA SEM NOTA (MEI)'
            WHERE COALESCE(OrigemTipo,'') = 'PDV'
              AND NaturezaOperacao = 'VENDA AO CONSUMIDOR'
              AND EXISTS (SELECT 1 FROM NotasFiscais nf
                          WHERE nf.VendaId = Vendas.Id AND nf.Modelo = '55' AND nf.Status = 'AUTORIZADA')");
            // One-time permission change guarded by a saved parameter rather than by the data
            // itself.
            if (ParametroRepositorio.Obter("grupos.pdv.cadastrarcliente") != "1")
            {
                // Appends Cadastrar Cliente to every non-empty semicolon list that lacks it.
                // Wrapping the list in semicolons makes the check match whole entries. For
                // example, Abre Gaveta;Venda a Prazo becomes ;Abre Gaveta;Venda a Prazo;, which
                // has no ;Cadastrar Cliente;, so the stored value becomes Abre Gaveta;Venda a
                // Prazo;Cadastrar Cliente. Groups with an empty list are left untouched.
                ExecutarDdl(@"
            UPDATE Grupos SET PdvPermissoes = PdvPermissoes || ';Cadastrar Cliente'
            WHERE COALESCE(PdvPermissoes,'') <> ''
              AND (';' || PdvPermissoes || ';') NOT LIKE '%;Cadastrar Cliente;%'");
                // Saved right after the update, whether or not that update succeeded, since
                // ExecutarDdl swallows errors; the block therefore runs at most once. On a new
                // database, Grupos is still empty here because Semear runs later.
                ParametroRepositorio.Salvar("grupos.pdv.cadastrarcliente", "1");
            }

            // Rental equipment catalogue. Unidade defaults to DIÁRIA and QuantidadeEstoque to 1.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS LocEquipamentos (
            Id                INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            Descricao         TEXT NOT NULL DEFAULT '',
            Unidade           TEXT NOT NULL DEFAULT 'DIÁRIA',
            ValorUnitario     NUMERIC(18,6) NOT NULL DEFAULT 0,
            Marca             TEXT NOT NULL DEFAULT '',
            Identificacao     TEXT NOT NULL DEFAULT '',
            Observacao        TEXT NOT NULL DEFAULT '',
            QuantidadeEstoque NUMERIC(18,6) NOT NULL DEFAULT 1,
            CriadoEm          TEXT NOT NULL DEFAULT '')");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocEquip_Desc ON LocEquipamentos (Descricao)");
            // Rental contracts. The display Numero is text, with the numeric Sequencial and Ano
            // stored separately. Recipient details are copied into Dest columns, and Status
            // defaults to Ativo. Status and Numero are indexed below.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS LocContratos (
            Id                    INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            EmpresaId             INTEGER NOT NULL DEFAULT 0,
            Numero                TEXT NOT NULL DEFAULT '',
            Sequencial            INTEGER NOT NULL DEFAULT 0,
            Ano                   INTEGER NOT NULL DEFAULT 0,
            ClienteId             INTEGER NOT NULL DEFAULT 0,
            DestNome              TEXT NOT NULL DEFAULT '',
            DestCpfCnpj           TEXT NOT NULL DEFAULT '',
            DestInscricaoEstadual TEXT NOT NULL DEFAULT '',
            DestEndereco          TEXT NOT NULL DEFAULT '',
            DestBairro            TEXT NOT NULL DEFAULT '',
            DestMunicipio         TEXT NOT NULL DEFAULT '',
            DestUf                TEXT NOT NULL DEFAULT '',
            DestCep               TEXT NOT NULL DEFAULT '',
            DestTelefone          TEXT NOT NULL DEFAULT '',
            Obra                  TEXT NOT NULL DEFAULT '',
            TipoCobranca          TEXT NOT NULL DEFAULT 'MENSAL',
            DiaVencimento         INTEGER NOT NULL DEFAULT 0,
            DataInicio            TEXT NOT NULL DEFAULT '',
            DataFimPrevista       TEXT NOT NULL DEFAULT '',
            DataFimReal           TEXT NOT NULL DEFAULT '',
            Status                TEXT NOT NULL DEFAULT 'Ativo',
            ValorPeriodo          NUMERIC(18,6) NOT NULL DEFAULT 0,
            Observacoes           TEXT NOT NULL DEFAULT '',
            CriadoEm              TEXT NOT NULL DEFAULT '')");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocContratos_Status ON LocContratos (Status)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocContratos_Numero ON LocContratos (Numero)");
            // Contract items with exit and return dates as text. The table is indexed by contract
            // and by equipment, with no foreign keys.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS LocContratoItens (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            ContratoId    INTEGER NOT NULL DEFAULT 0,
            EquipamentoId INTEGER NOT NULL DEFAULT 0,
            Ordem         INTEGER NOT NULL DEFAULT 0,
            Descricao     TEXT NOT NULL DEFAULT '',
            Unidade       TEXT NOT NULL DEFAULT 'MÊS',
            Quantidade    NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorUnitario NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorTotal    NUMERIC(18,6) NOT NULL DEFAULT 0,
            DataSaida     TEXT NOT NULL DEFAULT '',
            DataDevolucao TEXT NOT NULL DEFAULT '')");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocContItens_Contrato ON LocContratoItens (ContratoId)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocContItens_Equip ON LocContratoItens (EquipamentoId)");
            // Rental invoices. Recipient, transport and volume data are copied in as text.
            // Situacao defaults to Rascunho, and ContratoId and TituloId to 0. The indexes below
            // serve lookups by number, issue date and contract.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS LocFaturas (
            Id                        INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            EmpresaId                 INTEGER NOT NULL DEFAULT 0,
            Numero                    TEXT NOT NULL DEFAULT '',
            Sequencial                INTEGER NOT NULL DEFAULT 0,
            Ano                       INTEGER NOT NULL DEFAULT 0,
            DataEmissao               TEXT NOT NULL DEFAULT '',
            DataSaida                 TEXT NOT NULL DEFAULT '',
            HoraSaida                 TEXT NOT NULL DEFAULT '',
            Vencimento                TEXT NOT NULL DEFAULT '',
            NaturezaOperacao          TEXT NOT NULL DEFAULT 'LOCAÇÃO',
            Obra                      TEXT NOT NULL DEFAULT '',
            ClienteId                 INTEGER NOT NULL DEFAULT 0,
            DestNome                  TEXT NOT NULL DEFAULT '',
            DestCpfCnpj               TEXT NOT NULL DEFAULT '',
            DestInscricaoEstadual     TEXT NOT NULL DEFAULT '',
            DestEndereco              TEXT NOT NULL DEFAULT '',
            DestBairro                TEXT NOT NULL DEFAULT '',
            DestMunicipio             TEXT NOT NULL DEFAULT '',
            DestUf                    TEXT NOT NULL DEFAULT '',
            DestCep                   TEXT NOT NULL DEFAULT '',
            DestTelefone              TEXT NOT NULL DEFAULT '',
            ValorTotal                NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorPorExtenso           TEXT NOT NULL DEFAULT '',
            Medicao                   TEXT NOT NULL DEFAULT '',
            PeriodoInicio             TEXT NOT NULL DEFAULT '',
            PeriodoFim                TEXT NOT NULL DEFAULT '',
            InformacoesComplementares TEXT NOT NULL DEFAULT '',
            TextoLegal                TEXT NOT NULL DEFAULT '',
            MostrarTransporte         INTEGER NOT NULL DEFAULT 0,
            TranspNome                TEXT NOT NULL DEFAULT '',
            TranspCnpj                TEXT NOT NULL DEFAULT '',
            TranspPlaca               TEXT NOT NULL DEFAULT '',
            TranspUf                  TEXT NOT NULL DEFAULT '',
            TranspMunicipio           TEXT NOT NULL DEFAULT '',
            FretePorConta             TEXT NOT NULL DEFAULT 'EMITENTE',
            VolQuantidade             TEXT NOT NULL DEFAULT '',
            VolEspecie                TEXT NOT NULL DEFAULT '',
            VolPesoBruto              TEXT NOT NULL DEFAULT '',
            Situacao                  TEXT NOT NULL DEFAULT 'Rascunho',
            ContratoId                INTEGER NOT NULL DEFAULT 0,
            TituloId                  INTEGER NOT NULL DEFAULT 0,
            CriadoEm                  TEXT NOT NULL DEFAULT '')");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocFaturas_Numero ON LocFaturas (Numero)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocFaturas_Data ON LocFaturas (DataEmissao)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocFaturas_Contrato ON LocFaturas (ContratoId)");
            // Invoice lines, ordered by Ordem and linked by FaturaId without a foreign key.
            ExecutarDdl(@"CREATE TABLE IF NOT EXISTS LocFaturaItens (
            Id            INTEGER GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            FaturaId      INTEGER NOT NULL DEFAULT 0,
            Ordem         INTEGER NOT NULL DEFAULT 0,
            Descricao     TEXT NOT NULL DEFAULT '',
            Unidade       TEXT NOT NULL DEFAULT 'DIÁRIA',
            Quantidade    NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorUnitario NUMERIC(18,6) NOT NULL DEFAULT 0,
            ValorTotal    NUMERIC(18,6) NOT NULL DEFAULT 0)");
            ExecutarDdl("CREATE INDEX IF NOT EXISTS IX_LocFaturaItens_Fatura ON LocFaturaItens (FaturaId)");
            // Payment details shown for a company, kept as free text.
            AdicionarColuna("Empresas", "ChavePix", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Empresas", "DadosBancarios", "TEXT NOT NULL DEFAULT ''");

            // The four ConfiguracaoGeral columns already exist in SchemaSql, so those calls change
            // nothing for databases created from it. The Servicos columns are new, and AliquotaIss
            // becomes NUMERIC(18,6).
            AdicionarColuna("Servicos", "CodTribNacional", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("Servicos", "AliquotaIss", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("Servicos", "CodTribMunicipal", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoGeral", "ServicoLc116Padrao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoGeral", "ServicoAliquotaIssPadrao", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoGeral", "ServicoCodTribMunPadrao", "TEXT NOT NULL DEFAULT ''");
            AdicionarColuna("ConfiguracaoGeral", "NfseAutoFaturamento", "INTEGER NOT NULL DEFAULT 0");
            AdicionarColuna("ConfiguracaoGeral", "ExigirColaboradorProducao", "INTEGER NOT NULL DEFAULT 0");
            // Cash session totals. ValorEsperado becomes NUMERIC(18,6), and ResumoJson holds a
            // JSON text summary.
            AdicionarColuna("CaixaSessoes", "ValorEsperado", "REAL NOT NULL DEFAULT 0");
            AdicionarColuna("CaixaSessoes", "ResumoJson", "TEXT NOT NULL DEFAULT ''");

            // Runs outside the error-swallowing helpers, so an exception here propagates out of
            // Migrar and Inicializar before Semear runs. It needs the Depositos, EstoqueDeposito
            // and ProdutoVariacoes tables created above.
            SemearDepositos();
        }

        /// <summary>
        /// Inserts default data. The user, CFOP, nature and payment-form seeds share one
        /// connection, while the two group seeds work through the repositories. Each seed checks
        /// first, either by row count or by a saved parameter, so repeated runs add nothing new.
        /// </summary>
        private static void Semear()
        {
            using var cn = Abrir();
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM Usuarios";
                // The default administrator is inserted only when Usuarios is completely empty.
                // Once any user exists, it is never recreated here, even if it was deleted or
                // renamed.
                if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                {
                    using var ins = cn.CreateCommand();
                    ins.CommandText = @"INSERT INTO Usuarios (Nome, Login, SenhaHash, Administrador, Ativo)
                                    VALUES ('Administrador', 'admin', @h, 1, 1)";
                    // SenhaHash receives the output of Seguranca.Hash rather than the plain text.
                    AddParam(ins, "@h", Seguranca.Hash("admin"));
                    ins.ExecuteNonQuery();
                }
            }
            // CFOPs are reconciled against the seed list on every start, whereas natures and
            // payment forms are only written into empty tables.
            SemearCfops(cn);
            SemearNaturezas(cn);
            SemearFormasPagamento(cn);
            // The group seeds come last and don't use cn. Each is guarded by a parameter key
            // instead of a row count.
            SemearGruposPadrao();
            SemearPerfilPreVenda();
        }

        /// <summary>
        /// Creates the pre-sale seller group at most once per database. The parameter is saved
        /// after the check whether or not the group was created. A database that already had a
        /// group with that name, compared trimmed and case-insensitively, just gets the flag.
        /// Deleting the group later does not bring it back.
        /// </summary>
        private static void SemearPerfilPreVenda()
        {
            if (ParametroRepositorio.Obter("grupos.prevenda.semeado") == "1")
                return;

            // The match uses trimmed descriptions and ignores case, so a hand-made group named
            // vendedor (pré-venda) with extra spaces also counts as existing.
            if (!GrupoRepositorio.Listar().Any(g =>
                    g.Descricao.Trim().Equals("Vendedor (Pré-venda)", StringComparison.OrdinalIgnoreCase)))
            {
                // The group gets no PDV permissions (empty string), DescontoMaximo 0 and all three
                // boolean limits false. Its module rights come from the list built with P.
                GrupoRepositorio.Salvar(new Grupo
                {
                    Descricao = "Vendedor (Pré-venda)",
                    Ativo = true,
                    DescontoMaximo = 0m,
                    NaoAlterarPreco = false,
                    VerTodosPedidos = false,
                    AlterarLimiteCredito = false,
                    PdvPermissoes = ""
                }, new List<GrupoPermissao>
                {
                    P("Orçamentos", 'E'),
                    P("Pedidos de Venda", 'E'),
                    P("Clientes", 'I'),
                    P("Produtos", 'V'),
                    P("Vendedores", 'V')
                });
            }

            static GrupoPermissao P(string mod, char nivel) => new GrupoPermissao
            {
                Modulo = mod,
                Visualizar = true,
                Inserir = nivel is 'E' or 'F' or 'I',
                Editar = nivel is 'E' or 'F',
                Excluir = nivel == 'F'
            };

            // Written after the creation step, so an exception from GrupoRepositorio.Salvar leaves
            // the flag unset and the next start tries again.
            ParametroRepositorio.Salvar("grupos.prevenda.semeado", "1");
        }

        /// <summary>
        /// Creates eight standard groups the first time it runs on a database, skipping any whose
        /// name already exists. It then saves grupos.padrao.semeados so that it never runs again.
        /// </summary>
        private static void SemearGruposPadrao()
        {
            if (ParametroRepositorio.Obter("grupos.padrao.semeados") == "1")
                return;

            // Existing names are read once into a set of trimmed, lower-cased descriptions. Groups
            // created by Criar are not added to the set, which is fine because the eight names
            // differ.
            var existentes = GrupoRepositorio.Listar()
                .Select(g => g.Descricao.Trim().ToLowerInvariant())
                .ToHashSet();

            // Joins every entry of PermissoesCatalogo.Pdv with semicolons, the same separator that
            // Pdv uses and that Migrar's Cadastrar Cliente update searches for.
            string TodosPdv() => string.Join(";", PermissoesCatalogo.Pdv);

            // Example: Pdv("Abre Gaveta", "Venda a Prazo") returns Abre Gaveta;Venda a Prazo.
            static string Pdv(params string[] p) => string.Join(";", p);

            // Same level mapping as P in SemearPerfilPreVenda. The two are separate local
            // functions, so changing one does not change the other.
            static GrupoPermissao P(string mod, char nivel) => new GrupoPermissao
            {
                Modulo = mod,
                Visualizar = true,
                Inserir = nivel is 'E' or 'F' or 'I',
                Editar = nivel is 'E' or 'F',
                Excluir = nivel == 'F'
            };

            // AlterarLimiteCredito is derived from the exact, case-sensitive description. It is
            // true only for Administrador, Gerente and Financeiro.
            void Criar(string desc, decimal descMax, bool naoAlteraPreco, bool verTodos, string pdv, List<GrupoPermissao> mods)
            {
                // Uses the same trimming and lower-casing as the set, so Gerente is skipped when a
                // group named gerente already exists.
                if (existentes.Contains(desc.Trim().ToLowerInvariant()))
                    return;
                GrupoRepositorio.Salvar(new Grupo
                {
                    Descricao = desc,
                    Ativo = true,
                    DescontoMaximo = descMax,
                    NaoAlterarPreco = naoAlteraPreco,
                    VerTodosPedidos = verTodos,
                    PdvPermissoes = pdv,
                    AlterarLimiteCredito = desc == "Administrador" || desc == "Gerente" || desc == "Financeiro"
                }, mods);
            }

            // Administrador receives level F on every module listed in PermissoesCatalogo.Modulos
            // and every PDV permission, so it tracks whatever that catalogue holds at seed time.
            Criar("Administrador", 0m, false, true, TodosPdv(),
                PermissoesCatalogo.Modulos.Select(m => P(m, 'F')).ToList());

            // Gerente: full rights on most modules, Usuários at E (no delete), Grupos and
            // Configurações view only, and every PDV permission.
            Criar("Gerente", 0m, false, true, TodosPdv(), new List<GrupoPermissao>
            {
                P("Clientes", 'F'), P("Fornecedores", 'F'), P("Transportadoras", 'F'), P("Vendedores", 'F'),
                P("Produtos", 'F'), P("Serviços", 'F'), P("Orçamentos", 'F'), P("Pedidos de Venda", 'F'),
                P("Faturamento", 'F'), P("Nota de Serviço", 'F'), P("Pedidos de Compra", 'F'),
                P("Notas de Entrada", 'F'), P("Montagem Composição", 'F'), P("Contas a Receber", 'F'),
                P("Contas a Pagar", 'F'), P("Caixa", 'F'), P("Movimentação Bancária", 'F'),
                P("Relatórios", 'F'), P("Expedição", 'F'), P("Usuários", 'E'), P("Grupos", 'V'),
                P("Configurações", 'V')
            });

            // Vendedor: DescontoMaximo 5, NaoAlterarPreco true, VerTodosPedidos false, and seven
            // PDV permissions including Cadastrar Cliente. Orçamentos gets full rights while
            // Pedidos de Venda gets E.
            Criar("Vendedor", 5m, true, false, Pdv(new[]
            {
                "Concede Desconto/Acréscimo", "Venda a Prazo", "Guardar Cupom", "Reimprime Documento Fiscal",
                "Alterar Quantidade", "Visualizar Qtd. Produto", "Cadastrar Cliente"
            }), new List<GrupoPermissao>
            {
                P("Clientes", 'E'), P("Fornecedores", 'V'), P("Transportadoras", 'V'), P("Vendedores", 'V'),
                P("Produtos", 'V'), P("Serviços", 'V'), P("Orçamentos", 'F'), P("Pedidos de Venda", 'E'),
                P("Faturamento", 'I'), P("Nota de Serviço", 'I'), P("Contas a Receber", 'V'),
                P("Relatórios", 'V'), P("Expedição", 'E')
            });

            // Caixa / PDV: DescontoMaximo 10, NaoAlterarPreco true, VerTodosPedidos true, and
            // sixteen PDV permissions. Contas a Receber, Caixa and Expedição are at level E.
            Criar("Caixa / PDV", 10m, true, true, Pdv(new[]
            {
                "Concede Desconto/Acréscimo", "Abre Gaveta", "Venda a Prazo", "Cancela Item",
                "Efetuar Recebimento", "Reimprime Documento Fiscal", "Cancelar Cupom",
                "Imprimir Fechamento Caixa", "Imprimir Vendas Período", "Visualizar Totais Recebimento",
                "Alterar Quantidade", "Visualizar Listagem Vendas", "Visualizar Totais", "Guardar Cupom",
                "Visualizar Qtd. Produto", "Cadastrar Cliente"
            }), new List<GrupoPermissao>
            {
                P("Clientes", 'I'), P("Produtos", 'V'), P("Faturamento", 'I'), P("Contas a Receber", 'E'),
                P("Caixa", 'E'), P("Relatórios", 'V'), P("Expedição", 'E')
            });

            // Financeiro gets full rights on receivables, payables, cash and bank movements.
            // Through Criar's name check it is also one of the three groups with
            // AlterarLimiteCredito true.
            Criar("Financeiro", 0m, false, true, Pdv(new[]
            {
                "Consulta Contas a Pagar", "Efetuar Recebimento", "Estorna Recebimento",
                "Visualizar Totais Recebimento", "Visualizar Totais"
            }), new List<GrupoPermissao>
            {
                P("Contas a Receber", 'F'), P("Contas a Pagar", 'F'), P("Caixa", 'F'),
                P("Movimentação Bancária", 'F'), P("Clientes", 'E'), P("Fornecedores", 'E'),
                P("Relatórios", 'V')
            });

            // Estoque / Almoxarifado: full rights on products, composition and dispatch, and only
            // the PDV permission to see product quantities.
            Criar("Estoque / Almoxarifado", 0m, false, true, Pdv(new[] { "Visualizar Qtd. Produto" }),
                new List<GrupoPermissao>
                {
                    P("Produtos", 'F'), P("Serviços", 'V'), P("Notas de Entrada", 'E'), P("Pedidos de Compra", 'E'),
                    P("Montagem Composição", 'F'), P("Fornecedores", 'E'), P("Transportadoras", 'E'),
                    P("Relatórios", 'V'), P("Expedição", 'F')
                });

            // Compras: full rights on suppliers, purchase orders and incoming notes, and E on
            // products, carriers and payables.
            Criar("Compras", 0m, false, true, Pdv(new[]
            {
                "Consulta Contas a Pagar", "Importar Documentos", "Visualizar Qtd. Produto"
            }), new List<GrupoPermissao>
            {
                P("Fornecedores", 'F'), P("Pedidos de Compra", 'F'), P("Notas de Entrada", 'F'),
                P("Produtos", 'E'), P("Transportadoras", 'E'), P("Contas a Pagar", 'E'),
                P("Montagem Composição", 'V'), P("Relatórios", 'V')
            });

            // Fiscal / Contábil gets view-only access to every module in its list.
            Criar("Fiscal / Contábil", 0m, false, true, Pdv(new[]
            {
                "Reimprime Documento Fiscal", "Importar Documentos", "Imprimir Vendas Período",
                "Visualizar Listagem Vendas", "Visualizar Totais"
            }), new List<GrupoPermissao>
            {
                P("Faturamento", 'V'), P("Notas de Entrada", 'V'), P("Nota de Serviço", 'V'),
                P("Produtos", 'V'), P("Clientes", 'V'), P("Fornecedores", 'V'), P("Transportadoras", 'V'),
                P("Contas a Receber", 'V'), P("Contas a Pagar", 'V'), P("Relatórios", 'V'),
                P("Configurações", 'V')
            });

            // Saved only after every Criar call returns. If one throws, the next start repeats the
            // whole method, and the name check skips the groups that were already created.
            ParametroRepositorio.Salvar("grupos.padrao.semeados", "1");
        }

        /// <summary>
        /// Seeds six payment forms only into an empty table, all inside one transaction. If an
        /// insert throws, the transaction is disposed without Commit, which rolls back the earlier
        /// inserts, and the exception leaves Inicializar.
        /// </summary>
        private static void SemearFormasPagamento(DbConnection cn)
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM FormasPagamento";
                // Any existing row, even an inactive one, skips the whole seed, so defaults are
                // never mixed into a list that is already populated.
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    return;
            }

            // Each tuple holds the name, the code stored in CodigoNfe, and the AVista flag. The
            // first four forms have AVista 1; Boleto and A Prazo / Crediário have 0.
            var formas = new (string nome, string codigo, int aVista)[]
            {
                ("Dinheiro", "01", 1),
                ("PIX", "17", 1),
                ("Cartão de Débito", "04", 1),
                ("Cartão de Crédito", "03", 1),
                ("Boleto", "15", 0),
                ("A Prazo / Crediário", "99", 0)
            };

            // Every insert below is attached to this transaction through cmd.Transaction, which
            // Npgsql requires for commands that run while a transaction is open on the connection.
            using var tx = cn.BeginTransaction();
            int ordem = 1;
            foreach (var (nome, codigo, aVista) in formas)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO FormasPagamento (Nome, CodigoNfe, AVista, Ativo, Ordem) VALUES (@n, @c, @a, 1, @o)";
                AddParam(cmd, "@n", nome);
                AddParam(cmd, "@c", codigo);
                AddParam(cmd, "@a", aVista);
                // Post-increment, so Ordem takes the values 1 to 6 in array order, starting with
                // Dinheiro at 1.
                AddParam(cmd, "@o", ordem++);
                cmd.ExecuteNonQuery();
            }
            // Commit is reached only when all six inserts have succeeded.
            tx.Commit();
        }

        /// <summary>
        /// Seeds thirteen operation natures, only into an empty table, in one transaction. Ativo
        /// and CriadoEm come from the column defaults.
        /// </summary>
        private static void SemearNaturezas(DbConnection cn)
        {
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM NaturezasOperacao";
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    return;
            }

            // Stored in array order, so their identity Ids follow this order on a fresh table.
            var naturezas = new[]
            {
                "VENDA DE MERCADORIA",
                "VENDA DE MERCADORIA ADQUIRIDA DE TERCEIROS",
                "VENDA DE PRODUÇÃO DO ESTABELECIMENTO",
                "VENDA A CONSUMIDOR FINAL",
                "DEVOLUÇÃO DE VENDA",
                "DEVOLUÇÃO DE COMPRA",
                "REMESSA PARA CONSERTO",
                "RETORNO DE CONSERTO",
                "REMESSA EM BONIFICAÇÃO, DOAÇÃO OU BRINDE",
                "REMESSA PARA INDUSTRIALIZAÇÃO",
                "TRANSFERÊNCIA DE MERCADORIA",
                "REMESSA PARA DEMONSTRAÇÃO",
                "SIMPLES REMESSA"
            };

            // Same pattern as the payment forms: a failure disposes the transaction without
            // Commit, so none of the thirteen rows remain.
            using var tx = cn.BeginTransaction();
            foreach (var descricao in naturezas)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO NaturezasOperacao (Descricao) VALUES (@d)";
                AddParam(cmd, "@d", descricao);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Keeps the Cfops table in line with CfopSeed on every start, comparing only the row
        /// counts. Equal counts leave the table untouched even if the contents differ. Any
        /// difference in count wipes the table and reinserts the full list.
        /// </summary>
        private static void SemearCfops(DbConnection cn)
        {
            // The seed list is materialised once, so the count comparison and the insert loop see
            // the same items.
            var cfops = CfopSeed.Todos().ToList();
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM Cfops";
                // Example: with 540 rows stored and 545 in the seed, the table is rebuilt; with
                // 545 stored, nothing happens. Extra rows added by users also change the count,
                // and those rows are removed on the next start.
                if (Convert.ToInt64(cmd.ExecuteScalar()) == cfops.Count)
                    return;
            }

            // Delete and reinsert share one transaction, so a failed insert rolls back the delete
            // and the previous rows remain.
            using var tx = cn.BeginTransaction();
            using (var del = cn.CreateCommand())
            {
                del.Transaction = tx;
                // Deletes every row, so the reinserted CFOPs get new identity Ids. Rows elsewhere
                // that store a Cfops Id would no longer match; those that store the Codigo text
                // are unaffected.
                del.CommandText = "DELETE FROM Cfops";
                del.ExecuteNonQuery();
            }
            // Deconstructs each seed item into code, description and type, in that order.
            foreach (var (codigo, descricao, tipo) in cfops)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO Cfops (Codigo, Descricao, Tipo) VALUES (@c, @d, @t)";
                AddParam(cmd, "@c", codigo);
                AddParam(cmd, "@d", descricao);
                AddParam(cmd, "@t", tipo);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Builds a provider-neutral parameter. The database type is inferred from the C# value,
        /// for example integer for AVista and Ordem and text for names and codes.
        /// </summary>
        private static void AddParam(DbCommand cmd, string nome, object valor)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = nome;
            p.Value = valor;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Adds a column unless it already exists and ignores any error, for example when the table
        /// itself is missing. Example: ("Vendas", "PesoBruto", "REAL NOT NULL DEFAULT 0") runs
        /// ALTER TABLE Vendas ADD COLUMN IF NOT EXISTS PesoBruto NUMERIC(18,6) NOT NULL DEFAULT 0.
        /// </summary>
        private static void AdicionarColuna(string tabela, string coluna, string definicao)
        {
            try
            {
                using var cn = Abrir();
                using var cmd = cn.CreateCommand();
                // Table and column names are interpolated as written and not quoted. PostgreSQL
                // folds them to lower case, which matches how the unquoted names in SchemaSql and
                // Migrar were created.
                cmd.CommandText = $"ALTER TABLE {tabela} ADD COLUMN IF NOT EXISTS {coluna} {ConverterTipoParaPostgres(definicao)}";
                cmd.ExecuteNonQuery();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes sure a default warehouse exists and fills EstoqueDeposito once from the existing
        /// product and variation balances. Unlike the statements around it, errors here propagate.
        /// </summary>
        private static void SemearDepositos()
        {
            using var cn = Abrir();
            // A warehouse is inserted only when none exists at all. If warehouses exist but none
            // has Padrao=1, none is added and the copy below is skipped.
            if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Depositos") == 0)
                cn.Execute("INSERT INTO Depositos (Nome, Ativo, Padrao) VALUES ('Depósito Padrão', 1, 1)");

            // Picks the default warehouse with the lowest Id. When no row matches, Dapper returns
            // default(int), which is 0, and the check below stops the method.
            int padraoId = cn.ExecuteScalar<int>("SELECT Id FROM Depositos WHERE Padrao=1 ORDER BY Id LIMIT 1");
            if (padraoId <= 0)
                return;

            // The copy runs only while EstoqueDeposito is completely empty. Once any row exists,
            // later starts skip it, even if only the first of the two inserts completed.
            if (cn.ExecuteScalar<int>("SELECT COUNT(*) FROM EstoqueDeposito") == 0)
            {
                // Copies the balance of each product without variations, using VariacaoId 0.
                // Example: product 7 with Saldo 12 and no rows in ProdutoVariacoes yields (7, 0,
                // default warehouse, 12).
                cn.Execute(@"INSERT INTO EstoqueDeposito (ProdutoId, VariacaoId, DepositoId, Saldo)
                         SELECT Id, 0, @d, Saldo FROM Produtos
                          WHERE Id NOT IN (SELECT DISTINCT ProdutoId FROM ProdutoVariacoes)", new { d = padraoId });
                // Copies each variation's own Saldo. Example: product 9 with variations 3 and 4
                // gets rows (9, 3, …) and (9, 4, …), and product 9's own Saldo is not copied.
                cn.Execute(@"INSERT INTO EstoqueDeposito (ProdutoId, VariacaoId, DepositoId, Saldo)
                         SELECT ProdutoId, Id, @d, Saldo FROM ProdutoVariacoes", new { d = padraoId });
            }
        }

        /// <summary>
        /// Runs a single statement of any kind on its own connection after the REAL and datetime
        /// rewrite, and discards any exception. Migrar also uses it for UPDATE and INSERT
        /// statements, so a failed data fix is just as silent as a failed CREATE.
        /// </summary>
        private static void ExecutarDdl(string sql)
        {
            try
            {
                using var cn = Abrir();
                using var cmd = cn.CreateCommand();
                // The identity-key rewrite is not applied here, so statements passed in must
                // already use PostgreSQL identity syntax.
                cmd.CommandText = ConverterTipoParaPostgres(sql);
                cmd.ExecuteNonQuery();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Base schema in SQLite dialect. Inicializar rewrites it with ConverterSchemaParaPostgres
        /// and sends it as one command, so one failing statement aborts initialisation. The
        /// single-row configuration tables use CHECK (Id = 1). The foreign keys declared with ON
        /// DELETE CASCADE are kept as written, so deleting a sale, purchase, customer, group or
        /// user removes its child rows. Unquoted names become lower-case identifiers in PostgreSQL.
        /// </summary>
        private const string SchemaSql = @"
CREATE TABLE IF NOT EXISTS Empresas (
    Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    Cnpj               TEXT    NOT NULL DEFAULT '',
    RazaoSocial        TEXT    NOT NULL DEFAULT '',
    NomeFantasia       TEXT    NOT NULL DEFAULT '',
    InscricaoEstadual  TEXT    NOT NULL DEFAULT '',
    InscricaoMunicipal TEXT    NOT NULL DEFAULT '',
    RegimeTributario   TEXT    NOT NULL DEFAULT 'Simples Nacional',
    Logradouro         TEXT    NOT NULL DEFAULT '',
    Numero             TEXT    NOT NULL DEFAULT '',
    Complemento        TEXT    NOT NULL DEFAULT '',
    Bairro             TEXT    NOT NULL DEFAULT '',
    CodMunicipio       TEXT    NOT NULL DEFAULT '',
    Municipio          TEXT    NOT NULL DEFAULT '',
    Cep                TEXT    NOT NULL DEFAULT '',
    Uf                 TEXT    NOT NULL DEFAULT 'PA',
    Telefone           TEXT    NOT NULL DEFAULT '',
    Email              TEXT    NOT NULL DEFAULT '',
    LogoPath           TEXT    NOT NULL DEFAULT '',
    LogoImagem         TEXT    NOT NULL DEFAULT '',
    Matriz             INTEGER NOT NULL DEFAULT 1,
    CriadoEm           TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Empresas_Razao ON Empresas(RazaoSocial);

CREATE TABLE IF NOT EXISTS Usuarios (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome          TEXT    NOT NULL DEFAULT '',
    Login         TEXT    NOT NULL DEFAULT '',
    SenhaHash     TEXT    NOT NULL DEFAULT '',
    Administrador INTEGER NOT NULL DEFAULT 0,
    Ativo         INTEGER NOT NULL DEFAULT 1,
    CriadoEm      TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Usuarios_Login ON Usuarios(Login);

CREATE TABLE IF NOT EXISTS Clientes (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoPessoa        TEXT    NOT NULL DEFAULT 'F',
    Ativo             INTEGER NOT NULL DEFAULT 1,
    Revenda           INTEGER NOT NULL DEFAULT 0,
    CpfCnpj           TEXT    NOT NULL DEFAULT '',
    Rg                TEXT    NOT NULL DEFAULT '',
    InscricaoEstadual TEXT    NOT NULL DEFAULT '',
    RazaoSocial       TEXT    NOT NULL DEFAULT '',
    Fantasia          TEXT    NOT NULL DEFAULT '',
    Contato           TEXT    NOT NULL DEFAULT '',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Celular           TEXT    NOT NULL DEFAULT '',
    Email             TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    Logradouro        TEXT    NOT NULL DEFAULT '',
    Numero            TEXT    NOT NULL DEFAULT '',
    Complemento       TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    CodMunicipio      TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    DataNascimento    TEXT    NOT NULL DEFAULT '',
    LimiteCredito     REAL    NOT NULL DEFAULT 0,
    Vendedor          TEXT    NOT NULL DEFAULT '',
    Site              TEXT    NOT NULL DEFAULT '',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    UltimaCompra      TEXT    NOT NULL DEFAULT '',
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Clientes_Razao ON Clientes(RazaoSocial);
CREATE INDEX IF NOT EXISTS IX_Clientes_Doc   ON Clientes(CpfCnpj);

CREATE TABLE IF NOT EXISTS ClienteEnderecos (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    ClienteId   INTEGER NOT NULL,
    Descricao   TEXT    NOT NULL DEFAULT '',
    Cep         TEXT    NOT NULL DEFAULT '',
    Logradouro  TEXT    NOT NULL DEFAULT '',
    Numero      TEXT    NOT NULL DEFAULT '',
    Complemento TEXT    NOT NULL DEFAULT '',
    Bairro      TEXT    NOT NULL DEFAULT '',
    Municipio   TEXT    NOT NULL DEFAULT '',
    Uf          TEXT    NOT NULL DEFAULT '',
    FOREIGN KEY (ClienteId) REFERENCES Clientes(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_ClienteEnderecos_Cliente ON ClienteEnderecos(ClienteId);

CREATE TABLE IF NOT EXISTS Fornecedores (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoPessoa        TEXT    NOT NULL DEFAULT 'J',
    Ativo             INTEGER NOT NULL DEFAULT 1,
    CpfCnpj           TEXT    NOT NULL DEFAULT '',
    Rg                TEXT    NOT NULL DEFAULT '',
    InscricaoEstadual TEXT    NOT NULL DEFAULT '',
    RazaoSocial       TEXT    NOT NULL DEFAULT '',
    Fantasia          TEXT    NOT NULL DEFAULT '',
    Contato           TEXT    NOT NULL DEFAULT '',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Celular           TEXT    NOT NULL DEFAULT '',
    Email             TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    Logradouro        TEXT    NOT NULL DEFAULT '',
    Numero            TEXT    NOT NULL DEFAULT '',
    Complemento       TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    CodMunicipio      TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    Pais              TEXT    NOT NULL DEFAULT 'BRASIL',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Fornecedores_Razao ON Fornecedores(RazaoSocial);
CREATE INDEX IF NOT EXISTS IX_Fornecedores_Doc   ON Fornecedores(CpfCnpj);

CREATE TABLE IF NOT EXISTS Produtos (
    Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo             TEXT    NOT NULL DEFAULT '',
    CodigoBarras       TEXT    NOT NULL DEFAULT '',
    Ativo              INTEGER NOT NULL DEFAULT 1,
    Nome               TEXT    NOT NULL DEFAULT '',
    Descricao          TEXT    NOT NULL DEFAULT '',
    Grupo              TEXT    NOT NULL DEFAULT '',
    Colecao            TEXT    NOT NULL DEFAULT '',
    Classificacao      TEXT    NOT NULL DEFAULT 'Produto',
    PrecoVenda         REAL    NOT NULL DEFAULT 0,
    PrecoAtacado       REAL    NOT NULL DEFAULT 0,
    Custo              REAL    NOT NULL DEFAULT 0,
    CustoMedio         REAL    NOT NULL DEFAULT 0,
    MargemLucro        REAL    NOT NULL DEFAULT 0,
    UnidadeSaida       TEXT    NOT NULL DEFAULT 'UN',
    UnidadeEntrada     TEXT    NOT NULL DEFAULT '',
    UnidadeEstocagem   TEXT    NOT NULL DEFAULT '',
    UnidadeTributaria  TEXT    NOT NULL DEFAULT '',
    FatorConversao     REAL    NOT NULL DEFAULT 1,
    Saldo              REAL    NOT NULL DEFAULT 0,
    Bloqueado          REAL    NOT NULL DEFAULT 0,
    SaldoIdeal         REAL    NOT NULL DEFAULT 0,
    CstIbsCbs          TEXT    NOT NULL DEFAULT '',
    ClassFiscalIbsCbs  TEXT    NOT NULL DEFAULT '',
    Ncm                TEXT    NOT NULL DEFAULT '',
    Cest               TEXT    NOT NULL DEFAULT '',
    TributacaoEstadual TEXT    NOT NULL DEFAULT '',
    TributacaoFederal  TEXT    NOT NULL DEFAULT '',
    NaturezaReceita    TEXT    NOT NULL DEFAULT '000',
    CodigoAjuste       TEXT    NOT NULL DEFAULT '',
    CodigoAnp          TEXT    NOT NULL DEFAULT '',
    UnidadeEmbalagem   TEXT    NOT NULL DEFAULT '',
    QtdEmbalagem       REAL    NOT NULL DEFAULT 0,
    Referencia         TEXT    NOT NULL DEFAULT '',
    Localizacao        TEXT    NOT NULL DEFAULT '',
    DiasValidade       INTEGER NOT NULL DEFAULT 0,
    InfoExtraBalanca   TEXT    NOT NULL DEFAULT '',
    Observacoes        TEXT    NOT NULL DEFAULT '',
    Pesavel            INTEGER NOT NULL DEFAULT 0,
    VendeFracionado    INTEGER NOT NULL DEFAULT 0,
    Composicao         INTEGER NOT NULL DEFAULT 0,
    ControlaGrade      INTEGER NOT NULL DEFAULT 0,
    ImprimirFicha      INTEGER NOT NULL DEFAULT 0,
    CriadoEm           TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Produtos_Nome   ON Produtos(Nome);
CREATE INDEX IF NOT EXISTS IX_Produtos_Barras ON Produtos(CodigoBarras);

CREATE TABLE IF NOT EXISTS Transportadoras (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TipoPessoa        TEXT    NOT NULL DEFAULT 'J',
    Ativo             INTEGER NOT NULL DEFAULT 1,
    CpfCnpj           TEXT    NOT NULL DEFAULT '',
    Rg                TEXT    NOT NULL DEFAULT '',
    InscricaoEstadual TEXT    NOT NULL DEFAULT '',
    RazaoSocial       TEXT    NOT NULL DEFAULT '',
    Fantasia          TEXT    NOT NULL DEFAULT '',
    Contato           TEXT    NOT NULL DEFAULT '',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Celular           TEXT    NOT NULL DEFAULT '',
    Email             TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    Logradouro        TEXT    NOT NULL DEFAULT '',
    Numero            TEXT    NOT NULL DEFAULT '',
    Complemento       TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    CodMunicipio      TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Transportadoras_Razao ON Transportadoras(RazaoSocial);
CREATE INDEX IF NOT EXISTS IX_Transportadoras_Doc   ON Transportadoras(CpfCnpj);

CREATE TABLE IF NOT EXISTS TransportadoraVeiculos (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    TransportadoraId  INTEGER NOT NULL,
    Placa             TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    Rntc              TEXT    NOT NULL DEFAULT '',
    MarcaModelo       TEXT    NOT NULL DEFAULT '',
    Renavam           TEXT    NOT NULL DEFAULT '',
    FOREIGN KEY (TransportadoraId) REFERENCES Transportadoras(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_TransportadoraVeiculos_Transp ON TransportadoraVeiculos(TransportadoraId);

CREATE TABLE IF NOT EXISTS Vendedores (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    Ativo             INTEGER NOT NULL DEFAULT 1,
    Cpf               TEXT    NOT NULL DEFAULT '',
    Rg                TEXT    NOT NULL DEFAULT '',
    Nome              TEXT    NOT NULL DEFAULT '',
    Apelido           TEXT    NOT NULL DEFAULT '',
    Contato           TEXT    NOT NULL DEFAULT '',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Celular           TEXT    NOT NULL DEFAULT '',
    Email             TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    Logradouro        TEXT    NOT NULL DEFAULT '',
    Numero            TEXT    NOT NULL DEFAULT '',
    Complemento       TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    CodMunicipio      TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Uf                TEXT    NOT NULL DEFAULT '',
    FotoPath          TEXT    NOT NULL DEFAULT '',
    Comissao          REAL    NOT NULL DEFAULT 0,
    MetaVenda         REAL    NOT NULL DEFAULT 0,
    DataAdmissao      TEXT    NOT NULL DEFAULT '',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Vendedores_Nome ON Vendedores(Nome);

CREATE TABLE IF NOT EXISTS Servicos (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo              TEXT    NOT NULL DEFAULT '',
    Ativo               INTEGER NOT NULL DEFAULT 1,
    Nome                TEXT    NOT NULL DEFAULT '',
    Descricao           TEXT    NOT NULL DEFAULT '',
    UnidadeSaida        TEXT    NOT NULL DEFAULT 'UN',
    Grupo               TEXT    NOT NULL DEFAULT '',
    Atividade           TEXT    NOT NULL DEFAULT '',
    Custo               REAL    NOT NULL DEFAULT 0,
    PrecoVenda          REAL    NOT NULL DEFAULT 0,
    PrecoRevenda        REAL    NOT NULL DEFAULT 0,
    CstIbsCbs           TEXT    NOT NULL DEFAULT '',
    CctIbsCbs           TEXT    NOT NULL DEFAULT '',
    TributacaoMunicipal TEXT    NOT NULL DEFAULT '',
    TributacaoFederal   TEXT    NOT NULL DEFAULT '',
    Observacoes         TEXT    NOT NULL DEFAULT '',
    CriadoEm            TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Servicos_Nome ON Servicos(Nome);

CREATE TABLE IF NOT EXISTS Vendas (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo              TEXT    NOT NULL DEFAULT 'ORCAMENTO',
    Numero            INTEGER NOT NULL DEFAULT 0,
    Data              TEXT    NOT NULL DEFAULT '',
    ClienteId         INTEGER NOT NULL DEFAULT 0,
    ClienteNome       TEXT    NOT NULL DEFAULT '',
    ClienteDoc        TEXT    NOT NULL DEFAULT '',
    VendedorId        INTEGER NOT NULL DEFAULT 0,
    VendedorNome      TEXT    NOT NULL DEFAULT '',
    CondicaoPagamento TEXT    NOT NULL DEFAULT '',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    Status            TEXT    NOT NULL DEFAULT 'ABERTO',
    OrigemId          INTEGER NOT NULL DEFAULT 0,
    OrigemTipo        TEXT    NOT NULL DEFAULT '',
    ValorProdutos     REAL    NOT NULL DEFAULT 0,
    DescontoValor     REAL    NOT NULL DEFAULT 0,
    Frete             REAL    NOT NULL DEFAULT 0,
    Outros            REAL    NOT NULL DEFAULT 0,
    ValorTotal        REAL    NOT NULL DEFAULT 0,
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Vendas_Tipo    ON Vendas(Tipo);
CREATE INDEX IF NOT EXISTS IX_Vendas_Cliente ON Vendas(ClienteNome);

CREATE TABLE IF NOT EXISTS VendaItens (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    VendaId       INTEGER NOT NULL,
    Ordem         INTEGER NOT NULL DEFAULT 0,
    TipoItem      TEXT    NOT NULL DEFAULT 'P',
    RefId         INTEGER NOT NULL DEFAULT 0,
    Codigo        TEXT    NOT NULL DEFAULT '',
    Descricao     TEXT    NOT NULL DEFAULT '',
    Unidade       TEXT    NOT NULL DEFAULT 'UN',
    Quantidade    REAL    NOT NULL DEFAULT 0,
    ValorUnitario REAL    NOT NULL DEFAULT 0,
    DescontoPct   REAL    NOT NULL DEFAULT 0,
    ValorTotal    REAL    NOT NULL DEFAULT 0,
    FOREIGN KEY (VendaId) REFERENCES Vendas(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_VendaItens_Venda ON VendaItens(VendaId);

CREATE TABLE IF NOT EXISTS VendaPagamentos (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    VendaId    INTEGER NOT NULL,
    Ordem      INTEGER NOT NULL DEFAULT 0,
    Meio       TEXT    NOT NULL DEFAULT 'Dinheiro',
    Vencimento TEXT    NOT NULL DEFAULT '',
    Valor      REAL    NOT NULL DEFAULT 0,
    FOREIGN KEY (VendaId) REFERENCES Vendas(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_VendaPagamentos_Venda ON VendaPagamentos(VendaId);

CREATE TABLE IF NOT EXISTS Compras (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo              TEXT    NOT NULL DEFAULT 'PEDIDO_COMPRA',
    Numero            INTEGER NOT NULL DEFAULT 0,
    Emissao           TEXT    NOT NULL DEFAULT '',
    PrevisaoEntrega   TEXT    NOT NULL DEFAULT '',
    DataEntrada       TEXT    NOT NULL DEFAULT '',
    FornecedorId      INTEGER NOT NULL DEFAULT 0,
    FornecedorNome    TEXT    NOT NULL DEFAULT '',
    FornecedorDoc     TEXT    NOT NULL DEFAULT '',
    -- Dados fiscais (Nota de Entrada)
    NaturezaOperacao  TEXT    NOT NULL DEFAULT '',
    Finalidade        TEXT    NOT NULL DEFAULT 'NF-e normal',
    Serie             TEXT    NOT NULL DEFAULT '1',
    NumeroNota        TEXT    NOT NULL DEFAULT '',
    Modelo            TEXT    NOT NULL DEFAULT '55',
    ChaveAcesso       TEXT    NOT NULL DEFAULT '',
    Endereco          TEXT    NOT NULL DEFAULT '',
    NumeroEnd         TEXT    NOT NULL DEFAULT '',
    Bairro            TEXT    NOT NULL DEFAULT '',
    Telefone          TEXT    NOT NULL DEFAULT '',
    Municipio         TEXT    NOT NULL DEFAULT '',
    Cep               TEXT    NOT NULL DEFAULT '',
    -- Totalização
    BaseIcms          REAL    NOT NULL DEFAULT 0,
    ValorIcms         REAL    NOT NULL DEFAULT 0,
    BaseIcmsSt        REAL    NOT NULL DEFAULT 0,
    ValorIcmsSt       REAL    NOT NULL DEFAULT 0,
    BaseIpi           REAL    NOT NULL DEFAULT 0,
    ValorIpi          REAL    NOT NULL DEFAULT 0,
    BaseFcp           REAL    NOT NULL DEFAULT 0,
    ValorFcp          REAL    NOT NULL DEFAULT 0,
    BaseFcpSt         REAL    NOT NULL DEFAULT 0,
    ValorFcpSt        REAL    NOT NULL DEFAULT 0,
    Frete             REAL    NOT NULL DEFAULT 0,
    Seguro            REAL    NOT NULL DEFAULT 0,
    OutrasDespesas    REAL    NOT NULL DEFAULT 0,
    ValorProdutos     REAL    NOT NULL DEFAULT 0,
    Descontos         REAL    NOT NULL DEFAULT 0,
    ValorTotal        REAL    NOT NULL DEFAULT 0,
    -- Transporte
    TransportadoraId   INTEGER NOT NULL DEFAULT 0,
    TransportadoraNome TEXT   NOT NULL DEFAULT '',
    Placa             TEXT    NOT NULL DEFAULT '',
    UfPlaca           TEXT    NOT NULL DEFAULT '',
    Antt              TEXT    NOT NULL DEFAULT '',
    QuantVolumes      TEXT    NOT NULL DEFAULT '',
    EspecieVolumes    TEXT    NOT NULL DEFAULT '',
    MarcaVolumes      TEXT    NOT NULL DEFAULT '',
    PesoBruto         REAL    NOT NULL DEFAULT 0,
    PesoLiquido       REAL    NOT NULL DEFAULT 0,
    FretePorConta     TEXT    NOT NULL DEFAULT 'Sem Frete',
    -- Outros
    SomaTributosCusto INTEGER NOT NULL DEFAULT 0,
    IndicadorOperacao TEXT    NOT NULL DEFAULT 'Normal',
    PresencaComprador TEXT    NOT NULL DEFAULT 'Operação presencial',
    CondicaoPagamento TEXT    NOT NULL DEFAULT '',
    Observacoes       TEXT    NOT NULL DEFAULT '',
    -- Controle
    Status            TEXT    NOT NULL DEFAULT 'ABERTO',
    OrigemId          INTEGER NOT NULL DEFAULT 0,
    OrigemTipo        TEXT    NOT NULL DEFAULT '',
    Usuario           TEXT    NOT NULL DEFAULT '',
    CriadoEm          TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Compras_Tipo       ON Compras(Tipo);
CREATE INDEX IF NOT EXISTS IX_Compras_Fornecedor ON Compras(FornecedorNome);

CREATE TABLE IF NOT EXISTS CompraItens (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    CompraId      INTEGER NOT NULL,
    Ordem         INTEGER NOT NULL DEFAULT 0,
    RefId         INTEGER NOT NULL DEFAULT 0,
    Codigo        TEXT    NOT NULL DEFAULT '',
    Descricao     TEXT    NOT NULL DEFAULT '',
    Unidade       TEXT    NOT NULL DEFAULT 'UN',
    Conversao     REAL    NOT NULL DEFAULT 1,
    Quantidade    REAL    NOT NULL DEFAULT 0,
    ValorUnitario REAL    NOT NULL DEFAULT 0,
    DescontoPct   REAL    NOT NULL DEFAULT 0,
    ValorTotal    REAL    NOT NULL DEFAULT 0,
    Cfop          TEXT    NOT NULL DEFAULT '',
    FOREIGN KEY (CompraId) REFERENCES Compras(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_CompraItens_Compra ON CompraItens(CompraId);

CREATE TABLE IF NOT EXISTS CompraParcelas (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    CompraId      INTEGER NOT NULL,
    Ordem         INTEGER NOT NULL DEFAULT 0,
    Vencimento    TEXT    NOT NULL DEFAULT '',
    Valor         REAL    NOT NULL DEFAULT 0,
    Especie       TEXT    NOT NULL DEFAULT '',
    ContaBancaria TEXT    NOT NULL DEFAULT '',
    PlanoContas   TEXT    NOT NULL DEFAULT '',
    CentroCusto   TEXT    NOT NULL DEFAULT '',
    FOREIGN KEY (CompraId) REFERENCES Compras(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_CompraParcelas_Compra ON CompraParcelas(CompraId);

CREATE TABLE IF NOT EXISTS Montagens (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Emissao       TEXT    NOT NULL DEFAULT '',
    ProdutoId     INTEGER NOT NULL DEFAULT 0,
    ProdutoCodigo TEXT    NOT NULL DEFAULT '',
    ProdutoNome   TEXT    NOT NULL DEFAULT '',
    Quantidade    REAL    NOT NULL DEFAULT 1,
    Complemento   TEXT    NOT NULL DEFAULT '',
    CustoMontagem REAL    NOT NULL DEFAULT 0,
    CustoUtilizado TEXT   NOT NULL DEFAULT 'Custo Médio',
    CustoComposicao REAL  NOT NULL DEFAULT 0,
    ValorTotal    REAL    NOT NULL DEFAULT 0,
    Usuario       TEXT    NOT NULL DEFAULT '',
    CriadoEm      TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS MontagemItens (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    MontagemId    INTEGER NOT NULL,
    Ordem         INTEGER NOT NULL DEFAULT 0,
    ProdutoId     INTEGER NOT NULL DEFAULT 0,
    Codigo        TEXT    NOT NULL DEFAULT '',
    Descricao     TEXT    NOT NULL DEFAULT '',
    QuantidadeUn  REAL    NOT NULL DEFAULT 0,
    QuantidadeTotal REAL  NOT NULL DEFAULT 0,
    CustoUn       REAL    NOT NULL DEFAULT 0,
    CustoTotal    REAL    NOT NULL DEFAULT 0,
    FOREIGN KEY (MontagemId) REFERENCES Montagens(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_MontagemItens_Montagem ON MontagemItens(MontagemId);

CREATE TABLE IF NOT EXISTS Grupos (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Descricao     TEXT    NOT NULL DEFAULT '',
    Ativo         INTEGER NOT NULL DEFAULT 1,
    PdvPermissoes TEXT    NOT NULL DEFAULT '',
    CriadoEm      TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS GrupoPermissoes (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    GrupoId    INTEGER NOT NULL,
    Modulo     TEXT    NOT NULL DEFAULT '',
    Visualizar INTEGER NOT NULL DEFAULT 0,
    Inserir    INTEGER NOT NULL DEFAULT 0,
    Editar     INTEGER NOT NULL DEFAULT 0,
    Excluir    INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (GrupoId) REFERENCES Grupos(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_GrupoPermissoes_Grupo ON GrupoPermissoes(GrupoId);

CREATE TABLE IF NOT EXISTS UsuarioPermissoes (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    UsuarioId  INTEGER NOT NULL,
    Modulo     TEXT    NOT NULL DEFAULT '',
    Visualizar INTEGER NOT NULL DEFAULT 0,
    Inserir    INTEGER NOT NULL DEFAULT 0,
    Editar     INTEGER NOT NULL DEFAULT 0,
    Excluir    INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (UsuarioId) REFERENCES Usuarios(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_UsuarioPermissoes_Usuario ON UsuarioPermissoes(UsuarioId);

CREATE TABLE IF NOT EXISTS Titulos (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo          TEXT    NOT NULL DEFAULT 'RECEBER',
    Descricao     TEXT    NOT NULL DEFAULT '',
    OrigemTipo    TEXT    NOT NULL DEFAULT 'MANUAL',
    OrigemId      INTEGER NOT NULL DEFAULT 0,
    Parcela       INTEGER NOT NULL DEFAULT 1,
    PessoaNome    TEXT    NOT NULL DEFAULT '',
    Documento     TEXT    NOT NULL DEFAULT '',
    Emissao       TEXT    NOT NULL DEFAULT '',
    Vencimento    TEXT    NOT NULL DEFAULT '',
    Valor         REAL    NOT NULL DEFAULT 0,
    ValorPago     REAL    NOT NULL DEFAULT 0,
    Especie       TEXT    NOT NULL DEFAULT '',
    Status        TEXT    NOT NULL DEFAULT 'ABERTO',
    DataPagamento TEXT    NOT NULL DEFAULT '',
    Observacoes   TEXT    NOT NULL DEFAULT '',
    CriadoEm      TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Titulos_Tipo   ON Titulos(Tipo);
CREATE INDEX IF NOT EXISTS IX_Titulos_Origem ON Titulos(OrigemTipo, OrigemId);

CREATE TABLE IF NOT EXISTS MovimentosCaixa (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Data      TEXT    NOT NULL DEFAULT '',
    Tipo      TEXT    NOT NULL DEFAULT 'ENTRADA',
    Descricao TEXT    NOT NULL DEFAULT '',
    Origem    TEXT    NOT NULL DEFAULT '',
    Valor     REAL    NOT NULL DEFAULT 0,
    Especie   TEXT    NOT NULL DEFAULT '',
    TituloId  INTEGER NOT NULL DEFAULT 0,
    SessaoId  INTEGER NOT NULL DEFAULT 0,
    CriadoEm  TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS FormasPagamento (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome      TEXT    NOT NULL DEFAULT '',
    CodigoNfe TEXT    NOT NULL DEFAULT '01',
    AVista    INTEGER NOT NULL DEFAULT 1,
    Ativo     INTEGER NOT NULL DEFAULT 1,
    Ordem     INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ConfiguracaoPdv (
    Id                  INTEGER PRIMARY KEY CHECK (Id = 1),
    MensagemRotativa    TEXT    NOT NULL DEFAULT 'Seja bem-vindo!',
    SolicitarQuantidade INTEGER NOT NULL DEFAULT 0,
    SomAoAdicionar      INTEGER NOT NULL DEFAULT 1,
    ExibirEstoqueNaBusca INTEGER NOT NULL DEFAULT 1,
    MensagemCupom       TEXT    NOT NULL DEFAULT 'Obrigado pela preferência! Volte sempre.',
    AbrirGaveta         INTEGER NOT NULL DEFAULT 0,
    NaoFiscal           INTEGER NOT NULL DEFAULT 0,
    PerguntarNfceNoDnf  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ConfiguracaoGeral (
    Id                     INTEGER PRIMARY KEY CHECK (Id = 1),
    ProdutoCfopPadrao      TEXT    NOT NULL DEFAULT '5102',
    ProdutoUnidadePadrao   TEXT    NOT NULL DEFAULT 'UN',
    ProdutoCstIbsPadrao    TEXT    NOT NULL DEFAULT '000',
    ProdutoClassTribPadrao TEXT    NOT NULL DEFAULT '000001',
    ServicoLc116Padrao     TEXT    NOT NULL DEFAULT '',
    ServicoAliquotaIssPadrao REAL  NOT NULL DEFAULT 0,
    ServicoCodTribMunPadrao  TEXT  NOT NULL DEFAULT '',
    NfseAutoFaturamento    INTEGER NOT NULL DEFAULT 0,
    JurosMoraMensal        REAL    NOT NULL DEFAULT 0,
    MultaAtraso            REAL    NOT NULL DEFAULT 0,
    DiasVencimentoPadrao   INTEGER NOT NULL DEFAULT 30,
    MensagemRodape         TEXT    NOT NULL DEFAULT '',
    ConfirmarSaida         INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS CuponsGuardados (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome         TEXT    NOT NULL DEFAULT '',
    ClienteId    INTEGER NOT NULL DEFAULT 0,
    ClienteNome  TEXT    NOT NULL DEFAULT '',
    VendedorId   INTEGER NOT NULL DEFAULT 0,
    VendedorNome TEXT    NOT NULL DEFAULT '',
    Observacao   TEXT    NOT NULL DEFAULT '',
    ItensJson    TEXT    NOT NULL DEFAULT '[]',
    Total        REAL    NOT NULL DEFAULT 0,
    CriadoEm     TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS CaixaSessoes (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Operador        TEXT    NOT NULL DEFAULT '',
    ValorAbertura   REAL    NOT NULL DEFAULT 0,
    AbertoEm        TEXT    NOT NULL DEFAULT '',
    FechadoEm       TEXT    NOT NULL DEFAULT '',
    ValorFechamento REAL    NOT NULL DEFAULT 0,
    Status          TEXT    NOT NULL DEFAULT 'ABERTO',
    Observacao      TEXT    NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Cfops (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Codigo    TEXT    NOT NULL DEFAULT '',
    Descricao TEXT    NOT NULL DEFAULT '',
    Tipo      TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_Cfops_Codigo ON Cfops(Codigo);

CREATE TABLE IF NOT EXISTS NaturezasOperacao (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Descricao TEXT    NOT NULL DEFAULT '',
    Ativo     INTEGER NOT NULL DEFAULT 1,
    CriadoEm  TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_NaturezasOperacao_Desc ON NaturezasOperacao(Descricao);

CREATE TABLE IF NOT EXISTS Tributacoes (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    Descricao      TEXT    NOT NULL DEFAULT '',
    Ativo          INTEGER NOT NULL DEFAULT 1,
    Cst            TEXT    NOT NULL DEFAULT '',
    Csosn          TEXT    NOT NULL DEFAULT '',
    Origem         TEXT    NOT NULL DEFAULT '0',
    Cfop           TEXT    NOT NULL DEFAULT '',
    AliquotaIcms   REAL    NOT NULL DEFAULT 0,
    ReducaoBc      REAL    NOT NULL DEFAULT 0,
    Mva            REAL    NOT NULL DEFAULT 0,
    AliquotaPis    REAL    NOT NULL DEFAULT 0,
    AliquotaCofins REAL    NOT NULL DEFAULT 0,
    AliquotaIpi    REAL    NOT NULL DEFAULT 0,
    Observacoes    TEXT    NOT NULL DEFAULT '',
    CriadoEm       TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Tributacoes_Descricao ON Tributacoes(Descricao);

CREATE TABLE IF NOT EXISTS Compromissos (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    Data       TEXT    NOT NULL DEFAULT '',
    Hora       TEXT    NOT NULL DEFAULT '',
    Titulo     TEXT    NOT NULL DEFAULT '',
    Descricao  TEXT    NOT NULL DEFAULT '',
    Concluido  INTEGER NOT NULL DEFAULT 0,
    CriadoEm   TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_Compromissos_Data ON Compromissos(Data);

CREATE TABLE IF NOT EXISTS MovimentosBancarios (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    Data      TEXT    NOT NULL DEFAULT '',
    Banco     TEXT    NOT NULL DEFAULT '',
    Tipo      TEXT    NOT NULL DEFAULT 'ENTRADA',
    Descricao TEXT    NOT NULL DEFAULT '',
    Valor     REAL    NOT NULL DEFAULT 0,
    CriadoEm  TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS ConfiguracaoFiscal (
    Id                        INTEGER PRIMARY KEY CHECK (Id = 1),
    Ambiente                  INTEGER NOT NULL DEFAULT 2,
    Serie                     INTEGER NOT NULL DEFAULT 1,
    CertificadoTipo           TEXT    NOT NULL DEFAULT 'A1',
    CertificadoArquivo        TEXT    NOT NULL DEFAULT '',
    CertificadoConteudo       TEXT    NOT NULL DEFAULT '',
    CertificadoSenhaProtegida TEXT    NOT NULL DEFAULT '',
    CertificadoSerial         TEXT    NOT NULL DEFAULT '',
    ProximoNumero             INTEGER NOT NULL DEFAULT 1,
    PedidoMovimenta           INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS NotasFiscais (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    VendaId       INTEGER NOT NULL DEFAULT 0,
    Modelo        TEXT    NOT NULL DEFAULT '55',
    Serie         INTEGER NOT NULL DEFAULT 1,
    Numero        INTEGER NOT NULL DEFAULT 0,
    Chave         TEXT    NOT NULL DEFAULT '',
    Protocolo     TEXT    NOT NULL DEFAULT '',
    Status        TEXT    NOT NULL DEFAULT 'REJEITADA',
    CStat         INTEGER NOT NULL DEFAULT 0,
    Motivo        TEXT    NOT NULL DEFAULT '',
    Ambiente      INTEGER NOT NULL DEFAULT 2,
    DataEmissao   TEXT    NOT NULL DEFAULT '',
    ValorTotal    REAL    NOT NULL DEFAULT 0,
    XmlAssinado   TEXT    NOT NULL DEFAULT '',
    XmlAutorizado TEXT    NOT NULL DEFAULT '',
    CriadoEm      TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_NotasFiscais_Venda ON NotasFiscais(VendaId);
CREATE INDEX IF NOT EXISTS IX_NotasFiscais_Chave ON NotasFiscais(Chave);

CREATE TABLE IF NOT EXISTS NotaFiscalEventos (
    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
    NotaFiscalId INTEGER NOT NULL DEFAULT 0,
    Tipo         TEXT    NOT NULL DEFAULT '',
    SeqEvento    INTEGER NOT NULL DEFAULT 1,
    CStat        INTEGER NOT NULL DEFAULT 0,
    Motivo       TEXT    NOT NULL DEFAULT '',
    Protocolo    TEXT    NOT NULL DEFAULT '',
    DataHora     TEXT    NOT NULL DEFAULT '',
    Descricao    TEXT    NOT NULL DEFAULT '',
    XmlProc      TEXT    NOT NULL DEFAULT '',
    CriadoEm     TEXT    NOT NULL DEFAULT (datetime('now','localtime'))
);
CREATE INDEX IF NOT EXISTS IX_NotaFiscalEventos_Nota ON NotaFiscalEventos(NotaFiscalId);
";
    }
}

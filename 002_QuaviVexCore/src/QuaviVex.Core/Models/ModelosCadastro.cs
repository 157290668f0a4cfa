/*
 * Plain data classes for the registration records, with settable properties whose string defaults
 * are empty text or a fixed value, so a new instance never holds null strings. Dates such as
 * CriadoEm, DataNascimento or Data are kept as plain text in whatever format the caller writes,
 * money is decimal, and flags are bool. A few get-only properties derive values from the stored
 * fields without storing anything: EhMei from RegimeTributario, Nome from RazaoSocial, and
 * ResumoRemuneracao from the pay fields. TituloTipo is not a record but a pair of integer codes.
 */
namespace QuaviVex.Core.Models;

// Modelos dos cadastros (um por tabela do Db.cs), com as colunas que o Dapper lê e grava.

public sealed class Empresa
{
    public int Id { get; set; }
    public string Cnpj { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string NomeFantasia { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string InscricaoMunicipal { get; set; } = "";
    /// <summary>
    /// The default "Simples Nacional" does not contain "MEI", so EhMei is false for it. "MEI" or
    /// "Simples Nacional - MEI" both make EhMei true, because it searches anywhere in the text,
    /// ignoring case, and treats a null regime as empty.
    /// </summary>
    public string RegimeTributario { get; set; } = "Simples Nacional";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Cep { get; set; } = "";
    /// <summary>
    /// The state code defaults to "PA" for a new company, while Cliente, Fornecedor and the other
    /// records start with an empty Uf.
    /// </summary>
    public string Uf { get; set; } = "PA";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// A path and a base64 image are kept side by side; nothing in this class keeps them in step.
    /// </summary>
    public string LogoPath { get; set; } = "";
    /// <summary>Logo em base64 (PNG/JPEG).</summary>
    public string LogoImagem { get; set; } = "";
    /// <summary>
    /// Starts as true, so a new company counts as Matriz unless set otherwise.
    /// </summary>
    public bool Matriz { get; set; } = true;
    public string CriadoEm { get; set; } = "";
    public string ContadorNome { get; set; } = "";
    public string ContadorCpf { get; set; } = "";
    public string ContadorCrc { get; set; } = "";
    public string ContadorEmail { get; set; } = "";
    public string ChavePix { get; set; } = "";
    public string DadosBancarios { get; set; } = "";
    /// <summary>Microempreendedor individual (regime "MEI").</summary>
    public bool EhMei => (RegimeTributario ?? "").IndexOf("MEI", StringComparison.OrdinalIgnoreCase) >= 0;
}

public sealed class Usuario
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Login { get; set; } = "";
    /// <summary>
    /// Holds already-hashed text; this class does no hashing or checking.
    /// </summary>
    public string SenhaHash { get; set; } = "";
    public bool Administrador { get; set; }
    public bool Ativo { get; set; } = true;
    public string CriadoEm { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Email { get; set; } = "";
    public string Celular { get; set; } = "";
    public bool ExibeDashboard { get; set; } = true;
    /// <summary>
    /// Matches the GrupoId of GrupoPermissao rows; it is 0 when never set.
    /// </summary>
    public int GrupoId { get; set; }
    public bool PermissoesProprias { get; set; }
    public string PdvPermissoes { get; set; } = "";
    /// <summary>
    /// No range is enforced here, so negative or very large values pass through as given.
    /// </summary>
    public decimal DescontoMaximo { get; set; }
    public bool NaoAlterarPreco { get; set; }
    public bool VerTodosPedidos { get; set; }
    public bool AlterarLimiteCredito { get; set; }
}

public sealed class Cliente
{
    public int Id { get; set; }
    /// <summary>
    /// One-letter person type, defaulting to "F" here while Fornecedor and Transportadora default
    /// to "J"; CpfCnpj holds either document in one column.
    /// </summary>
    public string TipoPessoa { get; set; } = "F";
    public bool Ativo { get; set; } = true;
    public bool Revenda { get; set; }
    public string CpfCnpj { get; set; } = "";
    public string Rg { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string Contato { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Celular { get; set; } = "";
    public string Email { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string DataNascimento { get; set; } = "";
    public decimal LimiteCredito { get; set; }
    public string Vendedor { get; set; } = "";
    public string Site { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string UltimaCompra { get; set; } = "";
    public string CriadoEm { get; set; } = "";
    /// <summary>
    /// It is 0 until assigned, like every other int id in these models.
    /// </summary>
    public int TabelaPrecoId { get; set; }
    public string Foto { get; set; } = "";
    /// <summary>Nome de exibição (razão social / nome).</summary>
    public string Nome => RazaoSocial;
}

public sealed class ClienteEndereco
{
    public int Id { get; set; }
    /// <summary>
    /// Each address points back to its client through this id, so one Cliente can own many
    /// ClienteEndereco rows.
    /// </summary>
    public int ClienteId { get; set; }
    public string Descricao { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
}

public sealed class Fornecedor
{
    public int Id { get; set; }
    public string TipoPessoa { get; set; } = "J";
    public bool Ativo { get; set; } = true;
    public string CpfCnpj { get; set; } = "";
    public string Rg { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string Contato { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Celular { get; set; } = "";
    public string Email { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    /// <summary>
    /// Only Fornecedor has a country field, defaulting to upper-case "BRASIL".
    /// </summary>
    public string Pais { get; set; } = "BRASIL";
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
    /// <summary>Nome de exibição (razão social).</summary>
    public string Nome => RazaoSocial;
}

/// <summary>
/// Same columns as Fornecedor except Pais, and it has no Nome shortcut.
/// </summary>
public sealed class Transportadora
{
    public int Id { get; set; }
    public string TipoPessoa { get; set; } = "J";
    public bool Ativo { get; set; } = true;
    public string CpfCnpj { get; set; } = "";
    public string Rg { get; set; } = "";
    public string InscricaoEstadual { get; set; } = "";
    public string RazaoSocial { get; set; } = "";
    public string Fantasia { get; set; } = "";
    public string Contato { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Celular { get; set; } = "";
    public string Email { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

public sealed class Colaborador
{
    public int Id { get; set; }
    public bool Ativo { get; set; } = true;
    public string Cpf { get; set; } = "";
    public string Rg { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Apelido { get; set; } = "";
    public string Contato { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Celular { get; set; } = "";
    public string Email { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string CodMunicipio { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string FotoPath { get; set; } = "";
    public string Cargo { get; set; } = "";
    public string DataAdmissao { get; set; } = "";
    /// <summary>
    /// Empty text by default; no check relates it to DataAdmissao.
    /// </summary>
    public string DataDemissao { get; set; } = "";
    /// <summary>
    /// The fixed and production pay flags are independent, so both, one or neither may be on, and
    /// ResumoRemuneracao reflects each combination.
    /// </summary>
    public bool RemuneracaoFixa { get; set; }
    public decimal ValorFixo { get; set; }
    /// <summary>Mensal | Quinzenal | Semanal | Diária.</summary>
    public string PeriodicidadeFixa { get; set; } = "Mensal";
    public bool RemuneracaoProducao { get; set; }
    public decimal ValorProducaoPadrao { get; set; }
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";
    public bool Clt { get; set; }
    public string Cbo { get; set; } = "";
    public int Dependentes { get; set; }

    /// <summary>Texto da remuneração para a listagem (ex.: "Fixo R$ 1.500,00 (Mensal) + Produção R$ 2,00").</summary>
    public string ResumoRemuneracao
    {
        // Each amount appears only when its flag is on. With RemuneracaoFixa false, ValorFixo 800,
        // RemuneracaoProducao true and ValorProducaoPadrao 2.5, the result is "Produção R$ 2,50"
        // and the 800 is ignored.
        get
        {
            // A fixed pt-BR culture gives "." for thousands and "," for decimals whatever the
            // machine's culture is.
            var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            var partes = new List<string>();
            // N2 rounds to two places with grouping, so 1234.567 prints as "1.234,57".
            if (RemuneracaoFixa) partes.Add($"Fixo R$ {ValorFixo.ToString("N2", br)} ({PeriodicidadeFixa})");
            if (RemuneracaoProducao) partes.Add($"Produção R$ {ValorProducaoPadrao.ToString("N2", br)}");
            // When neither flag is on, the list stays empty and an em dash is shown instead of an
            // empty string.
            return partes.Count == 0 ? "—" : string.Join(" + ", partes);
        }
    }
}

public sealed class Motorista
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Cpf { get; set; } = "";
    public string Telefone { get; set; } = "";
}

public sealed class Deposito
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Nothing here stops more than one deposit from being marked Padrao.
    /// </summary>
    public bool Padrao { get; set; }
    public string CriadoEm { get; set; } = "";
}

/// <summary>Permissão de um módulo (linha de GrupoPermissoes ou UsuarioPermissoes).</summary>
public sealed class GrupoPermissao
{
    public int Id { get; set; }
    public int GrupoId { get; set; }
    public int UsuarioId { get; set; }
    public string Modulo { get; set; } = "";
    /// <summary>
    /// All four action flags start false, so a fresh row grants nothing for its Modulo.
    /// </summary>
    public bool Visualizar { get; set; }
    public bool Inserir { get; set; }
    public bool Editar { get; set; }
    public bool Excluir { get; set; }
}

public sealed class NaturezaOperacao
{
    public int Id { get; set; }
    public string Descricao { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public string CriadoEm { get; set; } = "";
}

/// <summary>
/// ValorTotal is stored on its own rather than computed, so for 3 units at 2.50 the caller must set
/// 7.50.
/// </summary>
public sealed class DevolucaoItem
{
    public int Id { get; set; }
    public int DevolucaoId { get; set; }
    public int ProdutoId { get; set; }
    public int VariacaoId { get; set; }
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal ValorTotal { get; set; }
}

/// <summary>Comissão apurada de um vendedor no período (antes/depois de gerada em Comissoes).</summary>
public sealed class ComissaoApuracao
{
    /// <summary>
    /// Has no Id of its own; each row is keyed by VendedorId, and GeradaId links to a generated
    /// commission.
    /// </summary>
    public int VendedorId { get; set; }
    public string VendedorNome { get; set; } = "";
    public int QtdVendas { get; set; }
    public decimal Base { get; set; }
    public decimal Percentual { get; set; }
    /// <summary>
    /// Stored as given and not derived from Base and Percentual in this class.
    /// </summary>
    public decimal Valor { get; set; }
    /// <summary>Id da comissão já gerada no período (0 = ainda não gerada).</summary>
    public int GeradaId { get; set; }
    public bool Pago { get; set; }
}

public sealed class Compromisso
{
    public int Id { get; set; }
    /// <summary>
    /// Date and time are kept as two separate text fields.
    /// </summary>
    public string Data { get; set; } = "";
    public string Hora { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public bool Concluido { get; set; }
    public string CriadoEm { get; set; } = "";
}

public sealed class Cfop
{
    public int Id { get; set; }
    /// <summary>
    /// The code is kept as text, not a number.
    /// </summary>
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    /// <summary>Entrada | Saída.</summary>
    public string Tipo { get; set; } = "";
}

/// <summary>Tipo do título financeiro (parâmetro de <c>TituloRepositorio.Resumo</c>).</summary>
public static class TituloTipo
{
    /// <summary>
    /// Plain int constants rather than an enum, so callers pass 0 or 1 directly as an int.
    /// </summary>
    public const int Receber = 0, Pagar = 1;
}

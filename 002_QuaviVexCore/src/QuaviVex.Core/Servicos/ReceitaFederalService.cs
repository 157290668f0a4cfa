/*
 * Declares DadosCnpj, a mutable holder for a company's registration fields: legal and trade names,
 * address, phone, email and status. Every property starts as an empty string rather than null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace QuaviVex.Core.Servicos;

public sealed class DadosCnpj
{
    public string RazaoSocial { get; set; } = "";
    public string NomeFantasia { get; set; } = "";
    public string Logradouro { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Complemento { get; set; } = "";
    public string Bairro { get; set; } = "";
    public string Municipio { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Telefone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Situacao { get; set; } = "";
}

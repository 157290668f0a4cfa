/*
 * Destino holds the recipient data for a note. De builds one from a Cliente by joining street,
 * number and complement with ", " while skipping blank parts, and it uses Celular when Telefone is
 * blank.
 */
using System.Linq;

namespace QuaviVex.App.Telas.Locacao;

/// <summary>
/// Destinatário da nota (cliente ou locatário alheio).
/// </summary>
public sealed record Destino(
    string Nome, string CpfCnpj, string InscricaoEstadual, string Endereco, string Bairro,
    string Municipio, string Uf, string Cep, string Telefone)
{
    public static Destino De(QuaviVex.Core.Models.Cliente c)
    {
        var endereco = string.Join(", ", new[] { c.Logradouro, c.Numero, c.Complemento }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var fone = string.IsNullOrWhiteSpace(c.Telefone) ? c.Celular : c.Telefone;
        return new Destino(c.Nome, c.CpfCnpj, c.InscricaoEstadual, endereco, c.Bairro, c.Municipio, c.Uf, c.Cep, fone);
    }
}

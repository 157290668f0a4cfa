/*
 * Reads and writes company records with Dapper, each call opening its own connection. Atual
 * returns the head-office row first, with the lowest Id breaking ties, and falls back to an empty
 * Empresa when no row exists, so callers never get null. Salvar inserts when Id is 0 and returns
 * the generated key; any other Id is updated in place.
 */
using System.Collections.Generic;
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class EmpresaRepositorio
{
    public static Empresa Atual()
    {
        using var cn = Db.Abrir();
        return cn.QueryFirstOrDefault<Empresa>(
                   "SELECT * FROM Empresas ORDER BY Matriz DESC, Id ASC LIMIT 1") ?? new Empresa();
    }

    public static IEnumerable<Empresa> Listar()
    {
        using var cn = Db.Abrir();
        // Dapper buffers Query results by default, so the rows are already read when the
        // connection is disposed on return.
        return cn.Query<Empresa>("SELECT * FROM Empresas ORDER BY Matriz DESC, RazaoSocial");
    }

    public static int Salvar(Empresa e)
    {
        using var cn = Db.Abrir();
        // The returned Id is not written back into e, so the caller must store it before saving
        // the same object again.
        if (e.Id == 0)
        {
            // INSERT precisa retornar o Id — usa scalar.
            return cn.ExecuteScalar<int>(@"
                INSERT INTO Empresas
                    (Cnpj, RazaoSocial, NomeFantasia, InscricaoEstadual, InscricaoMunicipal,
                     RegimeTributario, Logradouro, Numero, Complemento, Bairro, CodMunicipio,
                     Municipio, Cep, Uf, Telefone, Email, LogoPath, LogoImagem, Matriz,
                     ContadorNome, ContadorCpf, ContadorCrc, ContadorEmail, ChavePix, DadosBancarios)
                VALUES
                    (@Cnpj, @RazaoSocial, @NomeFantasia, @InscricaoEstadual, @InscricaoMunicipal,
                     @RegimeTributario, @Logradouro, @Numero, @Complemento, @Bairro, @CodMunicipio,
                     @Municipio, @Cep, @Uf, @Telefone, @Email, @LogoPath, @LogoImagem, @Matriz,
                     @ContadorNome, @ContadorCpf, @ContadorCrc, @ContadorEmail, @ChavePix, @DadosBancarios) RETURNING Id;", e);
        }

        cn.Execute(@"
            UPDATE Empresas SET
                Cnpj=@Cnpj, RazaoSocial=@RazaoSocial, NomeFantasia=@NomeFantasia,
                InscricaoEstadual=@InscricaoEstadual, InscricaoMunicipal=@InscricaoMunicipal,
                RegimeTributario=@RegimeTributario, Logradouro=@Logradouro, Numero=@Numero,
                Complemento=@Complemento, Bairro=@Bairro, CodMunicipio=@CodMunicipio,
                Municipio=@Municipio, Cep=@Cep, Uf=@Uf, Telefone=@Telefone, Email=@Email,
                LogoPath=@LogoPath, LogoImagem=@LogoImagem, Matriz=@Matriz,
                ContadorNome=@ContadorNome, ContadorCpf=@ContadorCpf, ContadorCrc=@ContadorCrc, ContadorEmail=@ContadorEmail,
                ChavePix=@ChavePix, DadosBancarios=@DadosBancarios
            WHERE Id=@Id", e);
        // The affected-row count is ignored, so an Id that matches no row is still returned as if
        // it were saved.
        return e.Id;
    }
}

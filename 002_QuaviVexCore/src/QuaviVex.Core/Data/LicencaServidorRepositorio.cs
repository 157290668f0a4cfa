using System;
using Dapper;

namespace QuaviVex.Core.Data;

/// <summary>
/// Espelho LOCAL da licença (tabela local "licenca", 1 linha).
/// </summary>
public sealed class LicencaServidorRow
{
    public string Email { get; set; } = "";
    public string Serial { get; set; } = "";
    public string CodigoInstalacao { get; set; } = "";
    public DateTime? ValidoAte { get; set; }
    public DateTime? TrialInicio { get; set; }
    public DateTime? RevalidadoEm { get; set; }
    public string Assinatura { get; set; } = "";

    // Relógio do SERVIDOR (timestamptz real), independente do relógio deste computador.
    public DateTime ServidorAgora { get; set; }
    public DateTime ServidorHoje { get; set; }
}

public static class LicencaServidorRepositorio
{
    public static LicencaServidorRow? Obter()
    {
        using var con = Db.Abrir();
        // now() and CURRENT_DATE come from the database server, so the local clock cannot shift
        // them; returns null when row 1 is missing.
        return con.QueryFirstOrDefault<LicencaServidorRow>(@"
            SELECT Email, Serial, CodigoInstalacao, ValidoAte, TrialInicio, RevalidadoEm, Assinatura,
                   now() AS ServidorAgora, CURRENT_DATE AS ServidorHoje
            FROM Licenca WHERE Id = 1");
    }

    public static void Ativar(string email, string serial, string codigoInstalacao,
                              DateTime? validoAte, string assinatura)
    {
        using var con = Db.Abrir();
        // Only updates row 1 and never inserts it; TrialInicio is left unchanged.
        con.Execute(@"UPDATE Licenca
                        SET Email=@email, Serial=@serial, CodigoInstalacao=@cod,
                            ValidoAte=@validoAte, RevalidadoEm=now(), Assinatura=@assinatura
                      WHERE Id = 1",
            new { email, serial, cod = codigoInstalacao, validoAte, assinatura });
    }

    /// <summary>Quebra de fiança (ping revogou): limpa o cache local imediatamente.</summary>
    public static void Revogar()
    {
        using var con = Db.Abrir();
        // Email, ValidoAte and TrialInicio are kept; only the identifying and signing fields and
        // the revalidation time are cleared.
        con.Execute(@"UPDATE Licenca
                        SET Serial='', CodigoInstalacao='', Assinatura='', RevalidadoEm=NULL
                      WHERE Id = 1");
    }

    /// <summary>Nova expiração vinda do ping (janela da fiança), re-assinada pela nuvem.</summary>
    public static void AtualizarValidade(DateTime validoAte, string assinatura)
    {
        using var con = Db.Abrir();
        // Expiry and signature are written in one statement, so a signature always matches its
        // date.
        con.Execute("UPDATE Licenca SET ValidoAte=@v, RevalidadoEm=now(), Assinatura=@a WHERE Id = 1",
            new { v = validoAte, a = assinatura });
    }

    /// <summary>
    /// Apenas sinal de VIDA: a licença continua válida e sem alteração, então
    /// marcamos que verificamos "agora" há pouco. Ao contrário de
    /// AtualizarValidade (que troca data + assinatura juntos), aqui a data de
    /// expiração — e portanto a assinatura — continuam as mesmas; só
    /// RevalidadoEm se atualiza.
    /// </summary>
    public static void CarimbarSinalDeVida()
    {
        using var con = Db.Abrir();
        con.Execute("UPDATE Licenca SET RevalidadoEm = now() WHERE Id = 1");
    }
}

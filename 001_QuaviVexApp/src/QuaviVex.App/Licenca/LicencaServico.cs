using QuaviVex.Core.Data;
using QuaviVex.Core.Licenca;

namespace QuaviVex.App.Licenca;

/// <summary>Situação da licença num instante: estado, dias de avaliação restantes e validade.</summary>
public sealed record SituacaoLicenca(EstadoLicenca Estado, int DiasRestantes, DateTime? ValidoAte, string Email)
{
    /// <summary>Expirado, Vencido e Adulterado travam o sistema: só a tela de licença abre.</summary>
    public bool Bloqueia => Estado is EstadoLicenca.Expirado or EstadoLicenca.Vencido or EstadoLicenca.Adulterado;

    /// <summary>Texto do título da janela principal.</summary>
    public string Titulo => Estado switch
    {
        EstadoLicenca.Trial => $"Avaliação: {DiasRestantes} dia(s) restante(s)",
        EstadoLicenca.Expirado => "Avaliação encerrada: ative a assinatura",
        EstadoLicenca.Ativado => ValidoAte is { } v ? $"Assinatura ativa até {v:dd/MM/yyyy}" : "Assinatura ativa",
        EstadoLicenca.Vencido => $"Assinatura vencida em {ValidoAte:dd/MM/yyyy}",
        _ => "Licença inválida (adulterada)",
    };
}

/// <summary>
/// Estado da licença, calculado sobre a linha da tabela Licenca e o relógio do SERVIDOR (não o deste PC):
/// 7 dias de avaliação a partir da primeira partida (TrialInicio); Ativado só com serial e assinatura que
/// conferem com a chave pública (<see cref="LicencaCrypto"/>); Vencido depois de ValidoAte; Adulterado
/// quando a licença guardada não confere. Não há chave nem atalho aqui: quem emite é só quem tem a chave privada.
/// </summary>
public static class LicencaServico
{
    public const int DiasAvaliacao = 7;

    /// <summary>Código desta instalação (o cliente envia para receber o serial).</summary>
    public static string CodigoInstalacao => SerialAlgoritmo.GerarCodigoInstalacao(Environment.MachineName);

    /// <summary>Situação atual, lida do banco. Sem a linha da licença = adulterado.</summary>
    public static SituacaoLicenca Atual() => Calcular(LicencaServidorRepositorio.Obter());

    /// <summary>Texto que a validade da assinatura assina (emitido junto com ela pela nuvem).</summary>
    public static string PayloadValidade(string codigo, DateTime validoAte)
        => $"VALIDADE|{SerialAlgoritmo.NormalizarCodigo(codigo)}|{validoAte:yyyy-MM-dd}";

    public static SituacaoLicenca Calcular(LicencaServidorRow? r)
    {
        if (r is null) return new(EstadoLicenca.Adulterado, 0, null, "");
        var hoje = r.ServidorHoje.Date;
        bool temSerial = !string.IsNullOrWhiteSpace(r.Serial) || !string.IsNullOrWhiteSpace(r.Assinatura);
        if (temSerial)
        {
            bool confere = SerialAlgoritmo.ValidarSerial(r.CodigoInstalacao, r.Serial)
                && (r.ValidoAte is null || LicencaCrypto.Verificar(PayloadValidade(r.CodigoInstalacao, r.ValidoAte.Value), r.Assinatura));
            if (!confere) return new(EstadoLicenca.Adulterado, 0, r.ValidoAte, r.Email);
            return r.ValidoAte is { } v && v.Date < hoje
                ? new(EstadoLicenca.Vencido, 0, v, r.Email)
                : new(EstadoLicenca.Ativado, 0, r.ValidoAte, r.Email);
        }
        // Avaliação: início no futuro (data mexida) ou ausente não vale.
        if (r.TrialInicio is not { } inicio || inicio.Date > hoje) return new(EstadoLicenca.Adulterado, 0, null, r.Email);
        int restam = DiasAvaliacao - (hoje - inicio.Date).Days;
        return restam > 0 ? new(EstadoLicenca.Trial, restam, null, r.Email) : new(EstadoLicenca.Expirado, 0, null, r.Email);
    }

    /// <summary>Ativa com o e-mail da compra e o serial recebido: só grava se o serial confere com o código desta instalação.</summary>
    public static (bool ok, string msg) Ativar(string email, string serial)
    {
        email = (email ?? "").Trim();
        serial = string.Concat((serial ?? "").Where(c => !char.IsWhiteSpace(c)));
        if (email.Length == 0 || !email.Contains('@')) return (false, "Informe o e-mail usado na compra.");
        if (serial.Length == 0) return (false, "Informe o serial recebido.");
        var codigo = CodigoInstalacao;
        if (!SerialAlgoritmo.ValidarSerial(codigo, serial))
            return (false, "Serial inválido para esta instalação.");
        LicencaServidorRepositorio.Ativar(email, serial, codigo, null, "");
        try { AuditoriaRepositorio.Registrar("Configurações", "LICENCA", "Licença", 0, "Licença ativada", email); } catch { }
        return (true, "Licença ativada. Obrigado!");
    }
}

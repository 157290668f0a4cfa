namespace QuaviVex.Core.Models;

/// <summary>
/// Configurações do PDV (Caixa no Repique).
/// </summary>
public sealed class ConfiguracaoPdv
{
    public int Id { get; set; } = 1;

    // Abrindo o caixa
    public string MensagemRotativa { get; set; } = "Seja bem-vindo!";
    public bool SomAoAdicionar { get; set; } = true;
    public bool ExibirEstoqueNaBusca { get; set; } = true;
    public bool SolicitarQuantidade { get; set; }
    public bool PerguntarVendedor { get; set; }
    public bool OcultarEstoqueZeradoNaBusca { get; set; }
    public bool PermitirEstoqueNegativo { get; set; }

    // Balança
    public bool BalancaAtiva { get; set; }
    public string BalancaPrefixo { get; set; } = "2";
    /// <summary>true = etiqueta traz o PREÇO; false = traz o PESO.</summary>
    public bool BalancaModoPreco { get; set; } = true;
    public bool RemoverZeroEsquerdaCodigoBarras { get; set; }

    // Comandos finais do cupom
    public string MensagemCupom { get; set; } = "Obrigado pela preferência! Volte sempre.";
    public bool AbrirGaveta { get; set; }
    public bool MostrarEnderecoEntregaCupom { get; set; } = true;

    // TEF (SiTEF / PayGo)
    public bool TefAtivo { get; set; }
    /// <summary>
    /// The default "Simulado" means that turning on TefAtivo alone connects to neither SiTef nor
    /// PayGo. The provider has to be chosen explicitly.
    /// </summary>
    public string TefProvedor { get; set; } = "Simulado";
    public string SiTefEndereco { get; set; } = "127.0.0.1";
    public string SiTefLoja { get; set; } = "";
    public string SiTefTerminal { get; set; } = "";
    public string SiTefOperador { get; set; } = "";
    public string CliSiTefPath { get; set; } = "";
    public string PayGoEndereco { get; set; } = "127.0.0.1";
    public string PayGoPontoCaptura { get; set; } = "";
    public string PayGoOperador { get; set; } = "";
    public string PayGoDiretorio { get; set; } = "";

    /// <summary>Sem NFC-e: todas as telas mostram (e a navegação vai a) só Venda + Nota de Serviço +
    /// Duplicata Mercantil + Proposta/Orçamento. Desligado por padrão (tem NFC-e); ligar quando o
    /// cliente NÃO quer ter o DANFE/NFC-e.</summary>
    public bool NaoFiscal { get; set; }

    /// <summary>Ao finalizar a Venda (DNF/caixa), pergunta se emite ou não a NFC-e. Desligado por
    /// padrão. Com <see cref="NaoFiscal"/> ligado nunca pergunta e nunca emite NFC-e.</summary>
    public bool PerguntarNfceNoDnf { get; set; }

    /// <summary>Data no Registro de transações (PDV, separador Registro). false (padrão) = trava em
    /// "Hoje" e o campo da data fica desabilitado; true = libera o campo de Data para lançar em
    /// qualquer data.</summary>
    public bool PermitirDataRetroativa { get; set; }

    // Grupos de produto ocultos no PDV, separados por ';'
    public string GruposOcultosPdv { get; set; } = "";
    public bool ExigirClienteNaEntrega { get; set; } = true;
    public bool TelaClienteAtiva { get; set; } = true;

    /// <summary>
    /// For example, " Bebidas; ;LANCHES;bebidas" yields {Bebidas, LANCHES}. Blanks are dropped,
    /// duplicates collapse regardless of case, and lookups ignore case. A null setting gives an
    /// empty set.
    /// </summary>
    public HashSet<string> GruposOcultosSet()
    {
        var grupos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var grupo in (GruposOcultosPdv ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            grupos.Add(grupo);
        return grupos;
    }
}

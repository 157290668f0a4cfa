// Substituto do Unimake.DFe (stand-in escrito a partir dos chamadores do QuaviVex): enums com os códigos oficiais.
// O valor numérico de cada membro é o código do leiaute (o projeto converte int <-> enum); os nomes de UFBrasil são as siglas.
namespace Unimake.Business.DFe.Servicos;

public enum UFBrasil
{
    AC = 12, AL = 27, AP = 16, AM = 13, BA = 29, CE = 23, DF = 53, ES = 32, GO = 52, MA = 21, MT = 51, MS = 50,
    MG = 31, PA = 15, PB = 25, PR = 41, PE = 26, PI = 22, RJ = 33, RN = 24, RS = 43, RO = 11, RR = 14, SC = 42,
    SP = 35, SE = 28, TO = 17, AN = 91, EX = 99
}

public enum TipoAmbiente { Producao = 1, Homologacao = 2 }

/// <summary>
/// Only Normal is declared, while the library's TipoEmissao also lists the contingency emission
/// modes.
/// </summary>
public enum TipoEmissao { Normal = 1 }

/// <summary>Tipo de documento da configuração (não vai para o XML).</summary>
public enum TipoDFe { NFe = 0, NFCe = 1, MDFe = 4, NFSe = 5 }

/// <summary>
/// Only the national standard is declared, whereas the library's enum also lists many municipal
/// NFS-e standards.
/// </summary>
public enum PadraoNFSe { PADRAONACIONAL = 1 }

// ---- NF-e / NFC-e
public enum CRT { SimplesNacional = 1, SimplesNacionalExcessoSublimite = 2, RegimeNormal = 3, SimplesNacionalMEI = 4 }
public enum SimNao { Nao = 0, Sim = 1 }
public enum ModeloDFe { NFe = 55, MDFe = 58, NFCe = 65 }
public enum TipoOperacao { Saida = 1 }
public enum DestinoOperacao { OperacaoInterna = 1, OperacaoInterestadual = 2 }
public enum FormatoImpressaoDANFE { NormalRetrato = 1, NFCe = 4 }
public enum FinalidadeNFe { Normal = 1, Complementar = 2, Ajuste = 3, Devolucao = 4 }
public enum IndicadorPresenca { NaoSeAplica = 0, Presencial = 1, Internet = 2, Teleatendimento = 3, EntregaDomicilio = 4, PresencialForaEstabelecimento = 5, Outros = 9 }
public enum ProcessoEmissao { AplicativoContribuinte = 0 }
public enum IndicadorIntermediario { OperacaoSemIntermediador = 0 }
public enum IndicadorIEDestinatario { ContribuinteICMS = 1, ContribuinteIsento = 2, NaoContribuinte = 9 }
public enum OrigemMercadoria { Nacional = 0, Estrangeira = 1, Estrangeira2 = 2, Nacional3 = 3, Nacional4 = 4, Nacional5 = 5, Estrangeira6 = 6, Estrangeira7 = 7, Nacional8 = 8 }
public enum ModalidadeBaseCalculoICMS { ValorOperacao = 3 }
public enum ModalidadeFrete { ContratacaoPorContaDoRemetente = 0, ContratacaoPorContaDoDestinatario = 1, ContratacaoPorContaDeTerceiros = 2, ProprioPorContaDoRemetente = 3, ProprioPorContaDoDestinatario = 4, SemOcorrenciaTransporte = 9 }
public enum MeioPagamento
{
    Dinheiro = 1, Cheque = 2, CartaoCredito = 3, CartaoDebito = 4, CreditoLoja = 5, ValeAlimentacao = 10, ValeRefeicao = 11,
    ValePresente = 12, ValeCombustivel = 13, BoletoBancario = 15, DepositoBancario = 16, PagamentoInstantaneo = 17,
    TransferenciaBancaria = 18, ProgramaFidelidade = 19, PagamentoInstantaneoEstatico = 20, SemPagamento = 90, Outros = 99
}
public enum TipoIntegracaoPagamento { PagamentoNaoIntegrado = 2 }

// ---- MDF-e
public enum TipoEmitenteMDFe { PrestadorServicoDeTransporte = 1, TransportadorCargaPropria = 2 }
public enum TipoTransportadorMDFe { ETC = 1, TAC = 2, CTC = 3 }
public enum ModalidadeTransporteMDFe { Rodoviario = 1 }
public enum CodigoUnidadeMedidaMDFe { KG = 1, TON = 2 }
public enum ResponsavelSeguroMDFe { EmitenteMDFe = 1, ContratanteServicoTransporte = 2 }
public enum TipoComponenteMDFe { Frete = 4 }
public enum IndicadorPagamento { PagamentoVista = 0 }
public enum TipoRodado { Truck = 1, Toco = 2, CavaloMecanico = 3, VAN = 4, Utilitario = 5, Outros = 6 }
public enum TipoCarroceriaMDFe { NaoAplicavel = 0, Aberta = 1, FechadaBau = 2, Granelera = 3, PortaContainer = 4, Sider = 5 }
public enum TipoCargaMDFe { GranelSolido = 1, GranelLiquido = 2, Frigorificada = 3, Conteinerizada = 4, CargaGeral = 5, Neogranel = 6 }

// ---- NFS-e padrão nacional (DPS 1.01)
public enum TipoEmitenteNFSe { Prestador = 1 }
public enum OptSimplesNacional { NaoOptante = 1, MEI = 2, SimplesNacional = 3 }
public enum RegApTribSN { MunicipioPrestador = 1 }
public enum RegEspTrib { Nenhum = 0 }
public enum TribISSQN { OperacaoTributavel = 1, Imunidade = 2, ExportacaoServico = 3, NaoIncidencia = 4 }
public enum TipoRetencaoISSQN { NaoRetido = 1, Retido = 2 }
public enum TipoExigibilidadeSuspensa { ProcessoJudicial = 1, ProcessoAdministrativo = 2 }
public enum FinalidadeNFSeRTC { Normal = 0 }
public enum IndicadorFinalNFSeRTC { NaoConsumidorFinal = 0, SimConsumidor = 1 }
public enum IndicadorDestinatarioNFSeRTC { TomadorNFSe = 0 }
public enum CodigoJustificativaCancelamento { ErroEmissao = 1, ServicoNaoPrestado = 2, Outros = 9 }

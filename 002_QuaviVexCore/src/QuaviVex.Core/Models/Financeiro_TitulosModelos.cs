namespace QuaviVex.Core.Models;

/// <summary>
/// Movimento bancario (extrato). Tanto o banco do campo <see cref="Banco"/>; quando a conta e
/// gerenciada, <see cref="ContaId"/> aponta para <see cref="ContaBancaria"/> e o saldo passa a
/// ser calculado de movimentos (ver <c>ContasBancariasService.SaldoPorContaAsync</c>).
/// </summary>
public sealed class MovimentoBancario
{
    public int Id { get; set; }
    public string Data { get; set; } = "";
    public string Banco { get; set; } = "";
    /// <summary>
    /// A new movement starts as "ENTRADA" / "MANUAL". Code that creates movements from titles or
    /// transfers must set Tipo and Origem itself, or they stay classified as manual entries.
    /// </summary>
    public string Tipo { get; set; } = "ENTRADA";
    public string Descricao { get; set; } = "";
    /// <summary>
    /// Valor is stored apart from ValorBruto and Taxa. A ValorBruto of 0 means the movement is not
    /// an advance, so readers must not treat that 0 as a real gross amount.
    /// </summary>
    public decimal Valor { get; set; }
    public string Origem { get; set; } = "MANUAL";
    /// <summary>Conta dona do movimento (FK <see cref="ContaBancaria.Id"/>). 0 = movimento legado sem conta gerenciada.</summary>
    public int ContaId { get; set; }
    /// <summary>
    /// Quando <see cref="Origem"/> = "TITULO": o <c>id</c> do <see cref="Titulo"/> que originou o
    /// movimento. Usado para cancelar o movimento quando o título é estornado/cancelado.
    /// 0 quando o movimento não veio de um título.
    /// </summary>
    public int TituloId { get; set; }
    /// <summary>
    /// 0=normal, 1=saída de uma transferência (conta origem), 2=entrada de uma transferência
    /// (conta destino). Classifica transferências por coluna, sem cruzar por texto
    /// (ver <c>MovimentosBancariosService.BuscarPaginadoAsync</c>).
    /// </summary>
    public int RefTransferencia { get; set; }
    // -- Antecipacao pro rata (sessao "Modo Caixa"). Espelho de GestaoDemandas/Models/ModelosFinanceiros.cs -
    /// <summary>Quanto o cliente realmente pagou, antes da taxa. 0 = movimento comum, sem antecipacao.</summary>
    public decimal ValorBruto { get; set; }
    /// <summary>Taxa cobrada (%) — evita recalcular (algoritmo do rateio pode mudar) e mantem a auditoria fiel.</summary>
    public decimal Taxa { get; set; }
    /// <summary>FK <see cref="SessaoCaixa.Id"/> — NULL/0 = lancamento comum, fora da curadoria do Modo Caixa.</summary>
    public int SessaoId { get; set; }
    /// <summary>Operadora CNAB que originou o movimento (ex.: "Cielo/Stone"). Vazio = lancamento manual.</summary>
    public string Operadora { get; set; } = "";
    public string CriadoEm { get; set; } = "";
}

/// <summary>
/// Taxa cobrada por uma operadora de cartão (credenciadora PIX, adquirente de cartão ou depositário
/// CNAB Financeiro) na liquidação de um recebimento. Espelho fiel de
/// GestaoDemandas/Models/ModelosFinanceiros.cs — mesma regra de negócio.
///
/// Desconto = Percentual do bruto + TaxaFixa. Unicidade lógica dada pela app: um par
/// (Modalidade, ParcelasDe, ParcelasAte) no máximo por cadastro ATIVO.
///
/// PIX tem taxa zero.
/// </summary>
public sealed class TaxaRecebimento
{
    public int Id { get; set; }
    public string Operadora { get; set; } = "";
    /// <summary>PIX | DEBITO | CREDITO.</summary>
    public string Modalidade { get; set; } = "CREDITO";
    /// <summary>Faixa de parcelas desta alíquota (inclusive). Débito/PIX = 1–1.</summary>
    public int ParcelasDe { get; set; } = 1;
    /// <summary>
    /// Both ends of the range are inclusive. FaixaParcelas shows a single number when they are
    /// equal: 1 and 1 give "1x", while 2 and 6 give "2–6x".
    /// </summary>
    public int ParcelasAte { get; set; } = 1;
    /// <summary>Percentual do fator (ex.: 2.99 = 2,99%).</summary>
    public decimal Percentual { get; set; }
    /// <summary>Valor fixo somado ao fator (ex.: 0.50 de tarifa por transação).</summary>
    public decimal TaxaFixa { get; set; }
    public bool Ativo { get; set; } = true;
    /// <summary>Dias corridos até o crédito cair na conta.</summary>
    public int PrazoDias { get; set; }
    /// <summary>Conta onde o dinheiro cai. Pode ser diferente da conta de onde saiu a cobrança (ex.: taxas cobradas da conta Cora, CNAB cai no Bradesco).</summary>
    public int ContaBancariaId { get; set; }
    /// <summary>
    /// Calcular, further down, uses Math.Round's default rounding, which sends halves to the even
    /// digit. A bruto of 100 at 2.99% plus a TaxaFixa of 0.50 gives 2.99 + 0.50 = 3.49. An exact
    /// 0.125 rounds to 0.12, not 0.13.
    /// </summary>
    public string Observacoes { get; set; } = "";

    /// <summary>Rótulo da faixa de parcelas para exibição (débito/pix → "1x"; crédito → "1–1x", "2–6x"...).</summary>
    public string FaixaParcelas => ParcelasDe == ParcelasAte ? $"{ParcelasDe}x" : $"{ParcelasDe}–{ParcelasAte}x";

    /// <summary>Total que a operadora desconta do valor bruto, em reais (arredondado em centavos).</summary>
    public decimal Calcular(decimal bruto) =>
        Math.Round(bruto * Percentual / 100m + TaxaFixa, 2);
}

/// <summary>
/// Conta bancaria gerenciada. Recebe um numero de banco conhecido (284, 341, 237...) que
/// o conversor offline deriva automaticamente, ou "999" para banco nao mapeado (fallback
/// generico que aceita OFX-genérico). Espelho 1:1 de GestaoDemandas.Models.ContaBancaria.
/// </summary>
public sealed class ContaBancaria
{
    public int Id { get; set; }
    public string Nome { get; set; } = "";
    public string Banco { get; set; } = "";
    public string Agencia { get; set; } = "";
    public string Conta { get; set; } = "";
    public string Tipo { get; set; } = "CORRENTE";
    /// <summary>Saldo declarado quando a conta foi criada. Saldo atual = inicial + soma dos movimentos.</summary>
    public decimal SaldoInicial { get; set; }
    public bool Ativo { get; set; } = true;
    public string Observacoes { get; set; } = "";
    public string CriadoEm { get; set; } = "";

    /// <summary>Chave PIX da conta empresa (cartão/QR) exibida na tela "Receber no PIX" do POS.</summary>
    public string ChavePix { get; set; } = "";
    /// <summary>Tipo da chave PIX: cpf | cnpj | email | telefone | aleatoria.</summary>
    public string PixTipoChave { get; set; } = "";
    /// <summary>Quando marcada, a conta aparece na tela "Receber no PIX" (cartão/empurrar pix) do POS.</summary>
    public bool RecebePix { get; set; }

    // -- Integração API bancária (emissão de boleto via API REST, OAuth2, certificado mTLS) ----
    // Código COMPE do banco (ex.: "077" do Inter, "756" do Sicoob) — define qual driver de API
    // é usado (Models.BancoIntegracao). Vazio para contas do OFX genérico.
    public string BancoCodigo { get; set; } = "";
    // Carteira/modalidade cobrança registrada (ex.: "COBRANCA", "107") — obrigatória nas APIs.
    public string Carteira { get; set; } = "";
    // Convênio/conta pagadora na API do banco (ex.: código beneficiário Sicoob/Inter).
    public string Convenio { get; set; } = "";
    // Último Nosso Número consumido por esta conta (espelho de GestaoDemandas; único por conta).
    public long NossoNumeroAtual { get; set; }
    // Juros ao mês (%) e multa (%) após vencimento.
    public decimal JurosMes { get; set; }
    public decimal MultaPercent { get; set; }
    // Ambiente da API: "HOMOLOGACAO" (IP de Homologação do banco) ou "PRODUCAO".
    public string ApiAmbiente { get; set; } = "HOMOLOGACAO";
    public string ApiClientId { get; set; } = "";
    public string ApiClientSecret { get; set; } = "";
    // Chave webhook da aplicação no Inter — identifica o recebimento no callback.
    public string ApiChaveApp { get; set; } = "";
    // Caminho único de arquivo .pfx (usado por Sicoob/Bradesco/Itaú/Santander/BB).
    public string ApiCertificadoPath { get; set; } = "";
    public string ApiCertificadoSenha { get; set; } = "";
    // Inter: certificado .crt + chave .key separados (sem senha de chave privada).
    public string ApiKeyPath { get; set; } = "";
    public string ApiChainPath { get; set; } = "";
    // Endpoints-base REST por banco (pedagógico — Homologação vs Produção vêm do PDF de cada um).
    public string ApiBaseUrl { get; set; } = "";
    // Desilga o envio automático do boleto/PIX logo após emitir (ficheiro CNAB 240/400 ou API).
    // FALSE = baixa e emissão continuam no ato, o cobrança só ganha o nosso número, a linha digitável
    // (esperado no campo da onda de recebimento do boleto do cliente) e o QR/copia-e-cola do PIX salvos no Título.
    // TRUE = comportamento original: enfileira envio automático para o adquirente dele buscar.
    public bool CobrancaApiHabilitada { get; set; }

    /// <summary>Identificador humano para listagens estilo autocomplete (Nome + sufixo da conta quando conhecem agência).</summary>
    public string Rotulo
    {
        get
        {
            var baseNome = string.IsNullOrWhiteSpace(Nome) ? Banco : Nome;
            // The suffix appears only when Conta is filled. For example, Nome "Operacional", Banco
            // "341", Agencia "0001" and Conta "12345-6" give "Operacional — 341 0001/12345-6".
            // When Nome is blank the label starts from Banco. When both Nome and Conta are blank
            // the label is just Banco, and the final Trim removes any leftover spaces.
            var sufixo = string.IsNullOrWhiteSpace(Conta) ? "" : $" — {Banco} {Agencia}/{Conta}".TrimEnd('/');
            return (baseNome + sufixo).Trim();
        }
    }
}

public sealed record PaginaUsuarios(IReadOnlyList<Usuario> Itens, int Total);

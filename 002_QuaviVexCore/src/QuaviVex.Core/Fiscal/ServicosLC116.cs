/*
 * Keeps a fixed in-memory table of LC 116 service items, each a six-digit code with its
 * description, and resolves a user-supplied code to its description. Descricao first strips the
 * input down to its digits and then scans the table for an exact code match, so callers can pass
 * codes with dots or spaces. The table is built once when the class is first used and is never
 * rebuilt; the lookup reads it on every call and keeps no other state. A miss of any kind,
 * including null or blank input, comes back as an empty string rather than null, so callers can
 * test the result with a simple emptiness check.
 */
using System.Linq;

namespace QuaviVex.Core.Fiscal;

/// <summary>
/// Lista de serviços da LC 116/2003 (Lei Complementar — Imposto sobre Serviços) com a
/// descrição oficial. O código vai SEM pontuação na NFS-e nacional (ex.: 170200). Usado pra
/// validar item entre SERVIÇOS (dica/validação na UI). Lista enxuta dos itens mais comuns;
/// itens fora dela continuam aceitos (usam o manual/descrição do usuário).
/// </summary>
public static class ServicosLC116
{
    /// <summary>
    /// Immutable pair of code and description; being a record, two items with the same code and
    /// description compare equal. Codigo holds exactly six ASCII digits with no punctuation, which
    /// is the form the lookup compares against using ordinary ordinal string equality.
    /// </summary>
    public sealed record Item(string Codigo, string Descricao)
    {
        /// <summary>
        /// Replaces the record's generated ToString, which would otherwise print the property
        /// names, so an item shown directly as text reads like "170200 — Digitação, expediente,
        /// secretaria, tradução e revisão" instead of the default record layout.
        /// </summary>
        public override string ToString() => $"{Codigo} — {Descricao}";
    }

    /// <summary>
    /// Entries are listed in ascending code order, but nothing relies on that order because the
    /// lookup is a linear scan over the whole array. The lookup returns the first matching entry,
    /// so if a code were ever added twice the earlier description would win. The readonly modifier
    /// only stops the field from being reassigned to another array; it does not freeze the elements
    /// inside it.
    /// </summary>
    public static readonly Item[] Itens =
    [
        new("010100", "Análise e desenvolvimento de sistemas"),
        new("010200", "Programação"),
        new("010300", "Processamento, armazenamento e hospedagem de dados"),
        new("010400", "Elaboração de programas e jogos eletrônicos"),
        new("010500", "Licenciamento ou cessão de uso de software"),
        new("010600", "Assessoria e consultoria em informática"),
        new("010700", "Suporte técnico em informática (instalação, configuração e manutenção)"),
        new("010800", "Confecção e manutenção de sites / páginas na internet"),
        new("010900", "Disponibilização de áudio e vídeo (streaming)"),
        new("020100", "Pesquisa e desenvolvimento de qualquer natureza"),
        new("030300", "Exploração de salões de festas, centros de convenções, quadras e stands"),
        new("030500", "Cessão de andaimes, palcos e estruturas de uso temporário"),
        new("040100", "Medicina e biomedicina"),
        new("040200", "Análises clínicas, laboratoriais e exames de imagem"),
        new("040300", "Hospitais, clínicas, laboratórios e prontos-socorros"),
        new("040500", "Acupuntura"),
        new("040600", "Enfermagem"),
        new("040700", "Serviços farmacêuticos (manipulação)"),
        new("040800", "Terapia ocupacional, fisioterapia e fonoaudiologia"),
        new("041000", "Nutrição"),
        new("041200", "Odontologia"),
        new("041600", "Psicologia e psicanálise"),
        new("041700", "Casas de repouso, creches, asilos e congêneres"),
        new("050100", "Medicina veterinária e zootecnia"),
        new("050200", "Hospitais, clínicas e ambulatórios veterinários"),
        new("050300", "Laboratórios de análise na área veterinária"),
        new("050800", "Guarda, adestramento, banho e tosa e hotel para animais"),
        new("060100", "Barbearia, cabeleireiros, manicuros, pedicuros"),
        new("060200", "Esteticistas, tratamento de pele, depilação"),
        new("060300", "Banhos, duchas, sauna, massagens"),
        new("060401", "Ginástica, dança, esportes, natação, artes marciais (academia)"),
        new("060500", "Centros de emagrecimento, spa"),
        new("060600", "Tatuagens, piercings e congêneres"),
        new("070100", "Engenharia, arquitetura, agronomia, urbanismo e topografia"),
        new("070200", "Execução de obras de construção civil"),
        new("070400", "Demolição"),
        new("070500", "Reparação, conservação e reforma de edifícios e estradas"),
        new("070600", "Instalação de pisos, forros, vidros, divisórias e revestimentos"),
        new("070900", "Coleta e remoção de lixo e resíduos"),
        new("071000", "Limpeza e conservação de imóveis, piscinas, parques e jardins"),
        new("071100", "Decoração e jardinagem (inclusive corte e poda de árvores)"),
        new("071300", "Dedetização, desinsetização, desratização e higienização"),
        new("071600", "Florestamento e reflorestamento"),
        new("080100", "Ensino pré-escolar, fundamental, médio e superior"),
        new("080200", "Cursos, instrução, treinamento e orientação pedagógica"),
        new("090100", "Hospedagem (hotéis, motéis, pousadas, pensões)"),
        new("090200", "Agência de turismo, viagens e excursões"),
        new("090300", "Guias de turismo"),
        new("100100", "Corretagem de seguros, câmbio, cartões e planos de saúde"),
        new("100500", "Corretagem de imóveis e bens móveis"),
        new("100800", "Agenciamento de publicidade e propaganda"),
        new("100900", "Representação comercial de qualquer natureza"),
        new("101000", "Distribuição de bens de terceiros"),
        new("110100", "Guarda e estacionamento de veículos"),
        new("110200", "Vigilância, segurança e monitoramento de bens e pessoas"),
        new("110300", "Escolta de veículos e cargas"),
        new("110400", "Armazenamento, depósito, carga e descarga de bens"),
        new("120700", "Shows, bailes, danças, desfiles, concertos e festivais"),
        new("120800", "Feiras, exposições e congressos"),
        new("121300", "Produção de eventos e espetáculos"),
        new("121700", "Recreação, animação e festas infantis"),
        new("130300", "Fotografia e cinematografia (revelação, cópia, reprodução)"),
        new("130400", "Reprografia, microfilmagem e digitalização"),
        new("130500", "Composição gráfica, impressão e encadernação"),
        new("140100", "Manutenção e conserto de veículos, máquinas e equipamentos"),
        new("140200", "Assistência técnica"),
        new("140300", "Recondicionamento de motores"),
        new("140400", "Recauchutagem e regeneração de pneus"),
        new("140500", "Pintura, lavagem, polimento e beneficiamento de objetos e veículos"),
        new("140600", "Instalação e montagem de aparelhos, máquinas e equipamentos"),
        new("140700", "Colocação de molduras e congêneres"),
        new("140800", "Encadernação e gravação de livros"),
        new("140900", "Alfaiataria e costura (material fornecido pelo cliente)"),
        new("141000", "Tinturaria e lavanderia"),
        new("141100", "Tapeçaria e reforma de estofados"),
        new("141200", "Funilaria e lanternagem"),
        new("141300", "Carpintaria e serralheria"),
        new("141400", "Guincho, guindaste e içamento (municipal)"),
        new("160100", "Transporte coletivo municipal"),
        new("160200", "Transporte / entrega de natureza municipal"),
        new("170100", "Assessoria ou consultoria de qualquer natureza"),
        new("170200", "Digitação, expediente, secretaria, tradução e revisão"),
        new("170300", "Planejamento, coordenação e organização técnica ou administrativa"),
        new("170400", "Recrutamento, seleção e agenciamento de mão de obra"),
        new("170500", "Fornecimento de mão de obra (temporária ou terceirizada)"),
        new("170600", "Propaganda, publicidade e promoção de vendas"),
        new("170800", "Franquia (franchising)"),
        new("170900", "Perícias, laudos, exames e análises técnicas"),
        new("171000", "Organização e administração de feiras, exposições e congressos"),
        new("171100", "Organização de festas e buffet (exceto alimentos/bebidas, que são ICMS)"),
        new("171200", "Administração de bens e negócios de terceiros"),
        new("171400", "Advocacia"),
        new("171600", "Auditoria"),
        new("171900", "Contabilidade e serviços técnicos auxiliares"),
        new("172000", "Consultoria e assessoria econômica ou financeira"),
        new("172200", "Cobrança em geral"),
        new("172400", "Palestras, conferências e seminários"),
        new("230100", "Programação e comunicação visual, desenho industrial"),
        new("240100", "Chaveiro, carimbos, placas, sinalização, banners e adesivos"),
        new("250100", "Serviços funerários"),
        new("260100", "Coleta, remessa e entrega de documentos e encomendas (courier)"),
        new("280100", "Avaliação de bens e serviços de qualquer natureza"),
        new("310100", "Serviços técnicos em edificações, mecânica, eletrônica e telecomunicações"),
        new("320100", "Desenhos técnicos"),
        new("340100", "Investigação particular"),
        new("350100", "Reportagem, assessoria de imprensa, jornalismo e relações públicas"),
        new("370100", "Serviços de artistas, atletas, modelos e manequins"),
        new("390100", "Ourivesaria e lapidação (material fornecido pelo cliente)"),
    ];

    /// <summary>Descrição do código (VAZIA se não estiver na lista — então não pode ser SERVIÇO).</summary>
    public static string Descricao(string? codigo)
    {
        // Null becomes an empty string, and every character that is not a digit is then discarded;
        // nothing is padded or reordered afterwards. For example, "17.02.00" becomes "170200" and
        // matches, but "17.02" becomes "1702" and finds nothing, because the input must already
        // carry all six digits. char.IsDigit also accepts Unicode decimal digits from other
        // scripts, which survive this filter but can never equal the ASCII codes in the table.
        var c = new string((codigo ?? "").Where(char.IsDigit).ToArray());
        // When no item matches, FirstOrDefault yields null, the null-conditional access turns that
        // into a null description, and the final coalesce converts it to an empty string. An input
        // with no digits at all reduces to "", which matches no six-digit code and so also ends up
        // empty. Each call walks the array from the start, so the cost grows with the size of the
        // list.
        return Itens.FirstOrDefault(i => i.Codigo == c)?.Descricao ?? "";
    }
}

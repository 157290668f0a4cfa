/*
 * Builds a static license-and-terms page as a WinForms user control, with a fixed header strip
 * above a scrollable white sheet of text. All the work happens in the constructor. It creates a
 * single-column flow panel and fills it through five local helper functions, each of which appends
 * one styled label. Because each label lands below the previous one, the order of the helper calls
 * is exactly the order of the text on screen. Nothing is kept after construction, and no handler
 * reacts to user input.
 */
using System.Drawing;
using System.Windows.Forms;
using QuaviVex.App.Ui;

namespace QuaviVex.App.Telas.Configuracoes;

/// <summary>Contrato de Licença + Termos de Uso do ERP Horizon Gestão (tela de Configurações).</summary>
public sealed class ContratoView : UserControl
{
    /// <summary>
    /// Docking to Fill makes the control take the whole client area of whatever container hosts it;
    /// the two child panels then split that area between them.
    /// </summary>
    public ContratoView()
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.Fundo;

        // The header strip has a fixed height of 56 px. Its top padding of 14 keeps the title off
        // the edge, and because it is docked Top it stays visible while only the area below
        // scrolls.
        var topo = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Fundo, Padding = new Padding(24, 14, 24, 0) };
        // The header content comes from the shared theme helper and is simply hosted inside this
        // padded strip.
        topo.Controls.Add(UiTheme.CabecalhoTitulo("configuracoes", "📄", "Contrato / Termos de Uso"));

        // Área de rolagem com a "folha" branca do documento.
        var scroll = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fundo, AutoScroll = true, Padding = new Padding(24, 8, 24, 24) };
        // TopDown with WrapContents false forces one column, so labels stack vertically. AutoSize
        // with GrowAndShrink sizes the panel to its labels. The panel is not docked, so its height
        // follows the text, and the scroll panel's AutoScroll shows scrollbars once that height
        // exceeds the visible area. The white background and single border give the paper look.
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White, Location = new Point(0, 0),
            Padding = new Padding(38, 32, 38, 36), BorderStyle = BorderStyle.FixedSingle
        };

        // FolhaLargura is used only to derive the text width below; the sheet never gets an
        // explicit width.
        const int FolhaLargura = 960;
        // The 76 subtracted is the flow panel's left plus right padding (38 + 38), so wrapped text
        // is at most 884 px wide. The widest wrapped paragraph then makes the sheet 884 + 76 = 960
        // px, plus its border.
        const int TextoLargura = FolhaLargura - 76;
        // Titles have no MaximumSize, so they never wrap and stay on one line as wide as the text
        // needs. Very long title text would widen the whole sheet instead of wrapping.
        void Titulo(string texto) => flow.Controls.Add(new Label
        {
            Text = texto, AutoSize = true, Font = new Font("Segoe UI Semibold", 22f, FontStyle.Bold), ForeColor = UiTheme.Primaria,
            Margin = new Padding(0, 0, 0, 2), BackColor = Color.Transparent
        });
        // Subtitle line with caller-chosen size, colour and style. Inside this function, topo is
        // the int top-margin parameter and shadows the header panel variable of the same name. A
        // MaximumSize height of 0 means no height limit, so long text wraps at the text width and
        // the label grows downward.
        void Sub(string texto, float tam, Color cor, FontStyle estilo, int baixo, int topo = 0) => flow.Controls.Add(new Label
        {
            Text = texto, AutoSize = true, MaximumSize = new Size(TextoLargura, 0), Font = new Font("Segoe UI", tam, estilo),
            ForeColor = cor, Margin = new Padding(0, topo, 0, baixo), BackColor = Color.Transparent
        });
        // Section headings also do not wrap. The top margin of 14 creates the gap that separates
        // one section from the end of the previous one.
        void Sec(string texto) => flow.Controls.Add(new Label
        {
            Text = texto, AutoSize = true, Font = new Font("Segoe UI Semibold", 11.5f, FontStyle.Bold),
            ForeColor = UiTheme.Primaria, Margin = new Padding(0, 14, 0, 5), BackColor = Color.Transparent
        });
        // Body paragraphs wrap at the text width. Their small bottom margin keeps consecutive
        // paragraphs and bullet lists close together.
        void Par(string texto) => flow.Controls.Add(new Label
        {
            Text = texto, AutoSize = true, MaximumSize = new Size(TextoLargura, 0), Font = new Font("Segoe UI", 9.75f),
            ForeColor = UiTheme.Texto, Margin = new Padding(0, 0, 0, 3), BackColor = Color.Transparent
        });
        // Bullets are plain text prefixed to the string, plus a left margin of 10 for indentation.
        // When an item wraps, its continuation lines start at the label's left edge, under the
        // bullet rather than under the text.
        void Item(string texto) => flow.Controls.Add(new Label
        {
            Text = "•  " + texto, AutoSize = true, MaximumSize = new Size(TextoLargura, 0), Font = new Font("Segoe UI", 9.75f),
            ForeColor = UiTheme.Texto, Margin = new Padding(10, 1, 0, 2), BackColor = Color.Transparent
        });

        // The document heading block comes first. The second subtitle's bottom margin of 16 opens
        // the space before section 1.
        Titulo("Horizon Gestão");
        Sub("Contrato de Licença de Uso e Termos de Uso", 12.5f, UiTheme.Texto, FontStyle.Regular, 2);
        Sub("ERP Comercial + PDV  ·  Versão 2.0  ·  Atualizado em novembro de 2026", 9f, UiTheme.Sub, FontStyle.Italic, 16);

        // Section numbers are part of the literal strings. Inserting or removing a section means
        // renumbering the following headings by hand, because nothing computes them.
        Sec("1. Da Aceitação dos Termos");
        Par("O uso do Software, ainda que parcial ou a título de avaliação, bem como a continuidade de uso após qualquer atualização, implica a ACEITAÇÃO INTEGRAL e sem ressalvas destes Termos pela Contratante, dispensada a assinatura física. Caso não concorde com qualquer condição, a Contratante deverá cessar imediatamente o uso do Software.");

        Sec("2. Das Partes e do Objeto");
        Par("O Horizon Gestão (\"Software\") é um sistema de gestão comercial, fiscal e de frente de caixa (PDV) desenvolvido e de titularidade exclusiva da Vértice Sistemas (\"Desenvolvedora\"). Estes termos regulam a licença de uso concedida à empresa usuária (\"Contratante\") e a relação entre as partes quanto ao uso do Software.");

        Sec("3. Da Licença de Uso");
        Par("A Vértice Sistemas concede à Contratante uma licença de uso não exclusiva, intransferível, onerosa e revogável, limitada à quantidade de terminais e ao período contratados. O Software destina-se exclusivamente à operação interna do negócio da Contratante, sendo vedado qualquer uso fora dessa finalidade.");

        Sec("4. Da Propriedade Intelectual");
        Par("O Software — incluindo código-fonte, estrutura, telas, marca, logotipo, ícones, documentação e demais componentes — é de propriedade exclusiva da Vértice Sistemas, protegido pela Lei nº 9.610/1998 (Direitos Autorais) e pela Lei nº 9.609/1998 (Programas de Computador). Todos os direitos são reservados à Vértice Sistemas. A concessão da licença de uso não implica transferência de qualquer direito de propriedade intelectual.");

        Sec("5. Das Restrições de Uso");
        // A lead-in paragraph followed by Item calls renders as an indented list. Spacing between
        // them comes only from the paragraph's bottom margin of 3 and each item's top margin of 1.
        Par("É expressamente vedado à Contratante e a terceiros:");
        Item("copiar, reproduzir, redistribuir, sublicenciar, revender, alugar, emprestar ou ceder o Software;");
        Item("realizar engenharia reversa, descompilação, desmontagem ou modificação do código;");
        Item("remover, ocultar ou alterar avisos de direitos autorais, marcas ou identificação da Desenvolvedora;");
        Item("utilizar o Software para fins ilícitos ou em desacordo com a legislação vigente.");

        Sec("6. Das Obrigações da Contratante");
        Par("A Contratante é responsável pela veracidade e integridade dos dados cadastrados, pela guarda e sigilo das credenciais de acesso, pela correta configuração fiscal (certificado digital, séries, CSC, tributação) e pela realização de cópias de segurança (backup) periódicas do banco de dados.");

        Sec("7. Do Uso Lícito e da Vedação de Fraude");
        Par("A Contratante obriga-se a utilizar o Software em estrita conformidade com a legislação vigente. É de responsabilidade EXCLUSIVA da Contratante toda e qualquer decisão operacional, comercial e tributária, incluindo a opção de emitir ou não documentos fiscais, a forma de registro das vendas e o cumprimento de suas obrigações. Qualquer uso do Software para fins ilícitos — notadamente sonegação, fraude fiscal, omissão de receitas ou emissão irregular de documentos — é vedado, constitui responsabilidade exclusiva da Contratante, isenta integralmente a Vértice Sistemas e autoriza a rescisão imediata da licença.");

        Sec("8. Da Responsabilidade Fiscal e Contábil");
        Par("O Software é uma FERRAMENTA de apoio à gestão e NÃO constitui consultoria contábil, fiscal, jurídica ou tributária. A definição do regime tributário (MEI, Simples Nacional, Lucro Presumido ou Real), do enquadramento, das alíquotas, CST/CSOSN, NCM, CFOP e da obrigatoriedade (ou dispensa) de emissão de documentos fiscais é de responsabilidade exclusiva da Contratante e de seu contador. A emissão de NFC-e/NF-e depende de certificado digital válido, credenciamento junto à SEFAZ e configuração correta realizada pela Contratante. A Vértice Sistemas NÃO se responsabiliza por rejeições, contingências, autuações, multas ou quaisquer obrigações tributárias decorrentes de dados incorretos, configuração inadequada, da decisão da Contratante de emitir ou não emitir, ou de uso indevido do módulo fiscal.");

        Sec("9. Dos Dados e da Infraestrutura");
        Par("O Software opera sobre banco de dados PostgreSQL e pode funcionar em rede, com múltiplos terminais compartilhando o mesmo servidor. Os dados são armazenados no ambiente da Contratante e ficam sob sua exclusiva responsabilidade e controle. Recomenda-se a adoção de rotina de backup automático (pg_dump), senha forte de banco e infraestrutura adequada de rede e energia.");

        Sec("10. Da Privacidade e Proteção de Dados (LGPD)");
        Par("O tratamento de dados pessoais observa a Lei nº 13.709/2018 (LGPD). Os dados permanecem no ambiente da Contratante, que atua como CONTROLADORA das informações de seus clientes e fornecedores. Para fins de suporte técnico, a Contratante autoriza o acesso pontual da Vértice Sistemas, que, nesses casos, atua como OPERADORA, limitada à finalidade do atendimento. Consultas de CNPJ podem utilizar serviços públicos (por exemplo, BrasilAPI/ReceitaWS). Nenhum dado comercial é transmitido a terceiros sem consentimento, salvo obrigação legal.");

        Sec("11. Das Atualizações, da Disponibilidade e do Suporte");
        Par("A Vértice Sistemas poderá disponibilizar atualizações, melhorias e correções, conforme o plano contratado. O Software NÃO possui garantia de funcionamento ininterrupto: seu desempenho depende de fatores alheios ao controle da Desenvolvedora, como a disponibilidade da SEFAZ e de serviços de terceiros, conexão de internet, fornecimento de energia, hardware e sistema operacional da Contratante. O suporte abrange a orientação de uso e a correção de falhas, pelos canais oficiais indicados ao final deste documento.");

        Sec("12. Da Garantia e da Limitação de Responsabilidade");
        Par("O Software é fornecido \"no estado em que se encontra\" (as is). A Vértice Sistemas empenha-se em mantê-lo funcional, seguro e atualizado, porém não se responsabiliza por lucros cessantes, perda de dados decorrente de ausência de backup, indisponibilidade de serviços de terceiros (SEFAZ, provedores, internet, energia) ou por prejuízos resultantes de uso em desacordo com estes Termos. Em qualquer hipótese, e na máxima extensão permitida em lei, a responsabilidade total da Vértice Sistemas perante a Contratante fica limitada ao valor efetivamente pago pela Contratante, a título de licença, nos 12 (doze) meses anteriores ao evento que der causa à responsabilização.");

        Sec("13. Da Indenização (Hold Harmless)");
        Par("A Contratante obriga-se a indenizar, defender e manter a Vértice Sistemas, seus sócios, prepostos e colaboradores indenes de toda e qualquer reclamação, perda, dano, multa, autuação, custo ou despesa (inclusive honorários advocatícios) decorrentes de: (a) uso do Software em desacordo com estes Termos ou com a lei; (b) dados inseridos e decisões comerciais, fiscais ou tributárias da Contratante; (c) demandas de seus clientes, consumidores, fornecedores ou terceiros; e (d) procedimentos, exigências ou autuações de autoridades fiscais, administrativas ou do Ministério Público relacionados à operação da Contratante.");

        Sec("14. Do Pagamento, da Inadimplência e da Suspensão");
        Par("A licença é onerosa, conforme o plano contratado. O atraso ou a falta de pagamento, bem como o descumprimento de qualquer condição destes Termos, autorizam a Vértice Sistemas a suspender, bloquear ou revogar o acesso ao Software, total ou parcialmente, independentemente de aviso prévio, sem prejuízo da cobrança dos valores devidos e das demais medidas cabíveis. A suspensão por tais motivos não gera direito a indenização em favor da Contratante.");

        Sec("15. Da Alteração dos Termos");
        Par("A Vértice Sistemas poderá alterar estes Termos a qualquer tempo, para refletir mudanças legais, técnicas ou comerciais. A versão vigente é a disponibilizada no Software. A continuidade do uso após a publicação de nova versão implica a aceitação das alterações.");

        Sec("16. Do Caso Fortuito e da Força Maior");
        Par("Nenhuma das partes responderá por falhas, atrasos ou danos decorrentes de caso fortuito ou força maior, nos termos do art. 393 do Código Civil, tais como falhas de telecomunicações, indisponibilidade da SEFAZ, interrupção de energia, ataques cibernéticos, pandemias, determinações de autoridade ou eventos da natureza.");

        Sec("17. Das Disposições Gerais");
        Par("A eventual nulidade ou inexequibilidade de qualquer cláusula não afetará as demais, que permanecerão válidas e em pleno vigor. A tolerância quanto ao descumprimento de qualquer condição não implicará novação, renúncia ou alteração do aqui pactuado. As partes são independentes entre si, não se estabelecendo qualquer vínculo societário, trabalhista ou de representação. As comunicações serão feitas pelos canais oficiais indicados ao final.");

        Sec("18. Da Vigência e da Rescisão");
        Par("Estes termos vigoram enquanto perdurar a licença de uso. O descumprimento de qualquer condição aqui prevista autoriza a Vértice Sistemas a suspender ou rescindir o uso do Software, sem prejuízo das medidas judiciais cabíveis e da cobrança de eventuais valores devidos.");

        Sec("19. Do Foro");
        Par("Fica eleito o foro da comarca da sede da Vértice Sistemas para dirimir quaisquer controvérsias oriundas destes termos, com renúncia expressa a qualquer outro, por mais privilegiado que seja.");

        // The final section uses only Item calls, with no paragraph, so its lines render as an
        // indented list directly under the heading.
        Sec("20. Suporte — Vértice Sistemas");
        Item("WhatsApp: (11) 90000-0000");
        Item("E-mail: contato@vertice-sistemas.example");
        Item("Site: vertice-sistemas.example");

        // Here the optional top margin is used: 18 px above the closing line and 0 below it, since
        // the flow panel's bottom padding of 36 already ends the sheet.
        Sub("© 2026 Vértice Sistemas. Todos os direitos reservados.", 9f, UiTheme.Sub, FontStyle.Regular, 0, 18);

        // The sheet is placed inside the scroll panel only after all labels have been added. From
        // then on the AutoSize flow panel alone defines the scrollable extent.
        scroll.Controls.Add(flow);
        // The order of these two Adds matters for docking. WinForms lays out docked controls from
        // the last-added to the first, so the top strip claims its 56 px first and the Fill panel
        // takes only the remaining space. If the order were swapped, the scroll panel would fill
        // the whole control and the header would overlap its top.
        Controls.Add(scroll);
        Controls.Add(topo);
    }
}

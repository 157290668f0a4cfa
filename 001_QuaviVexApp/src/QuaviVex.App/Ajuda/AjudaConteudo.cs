using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.App.Ajuda;

/// <summary>
/// Conteúdo da Central de Ajuda, dividido em categorias de artigos. Cada artigo tem um Id (âncora,
/// ex.: "fiscal-cancelar") e um corpo de texto. Aqui também fica o mapa tela → artigo, para a
/// tecla F1 abrir a ajuda certa dependendo da tela ativa.
/// </summary>
public static class AjudaConteudo
{
    public static readonly AjudaCategoria[] Categorias =
    {
        new("Primeiros passos", "🚀", new[]
        {
            new AjudaArtigo("inicio-visao-geral", "Visão geral do sistema",
                "O **Horizon Gestão** é o sistema de retaguarda e frente de caixa da sua loja: cadastros, vendas (PDV), estoque, financeiro e emissão fiscal (NFC-e / NF-e) em um só lugar.\n\n" +
                "@img home-menu.png | O menu principal fica à esquerda — cada módulo do sistema. O PDV abre no botão verde (ou F5).\n\n" +
                "## Como está organizado\n" +
                "• **PDV - Ponto de Venda** — a frente de caixa, abre em tela cheia (atalho F5 na Home).\n" +
                "• **Cadastros** — clientes, produtos, fornecedores, vendedores.\n" +
                "• **Entradas** — notas de compra, inventário, transferências de estoque.\n" +
                "• **Saídas** — orçamentos, devoluções, expedição, cupom fiscal.\n" +
                "• **Financeiro** — contas a pagar/receber, caixa, comissões.\n" +
                "• **Relatórios** — PDFs por categoria.\n" +
                "• **Configurações** — empresa, banco de dados, backup e esta Central de Ajuda.\n\n" +
                "## Dica\nAperte **F1** em qualquer tela para abrir a ajuda daquele assunto direto.",
                new[] { "inicio", "começar", "visão geral", "tutorial" }),

            new AjudaArtigo("inicio-login", "Login e usuários",
                "Cada pessoa entra com seu **usuário e senha**. O que cada um pode ver e fazer depende do **grupo de permissões** dele.\n\n" +
                "@img login-campos.png | Digite seu usuário e senha e clique em Entrar. Primeiro acesso: admin / admin.\n\n" +
                "## Primeiro acesso\nO usuário inicial é **admin** / senha **admin**. Troque a senha e crie um usuário para cada operador em **Permissões → Usuários**.\n\n" +
                "## Boas práticas\n• Dê a cada operador o seu próprio login (o caixa e a auditoria registram quem fez cada operação).\n" +
                "• Use grupos para liberar só o necessário (ex.: um caixa não precisa mexer em Configurações).\n" +
                "• Veja o artigo **Usuários e permissões** para detalhes.",
                new[] { "login", "senha", "usuário", "entrar", "acesso" }),

            new AjudaArtigo("inicio-atalhos", "Atalhos de teclado",
                "O sistema é feito para operar **no teclado**, sem precisar do mouse.\n\n" +
                "## Em qualquer tela\n" +
                "• **F1** — abre a ajuda do assunto da tela.\n" +
                "• **Esc** — fecha a janela/aba atual.\n" +
                "• **Ctrl+Tab** — alterna entre as abas abertas.\n" +
                "• **Enter** — confirma / avança para o próximo campo.\n\n" +
                "## Nos cadastros\n• **Ctrl+S** — salva.\n• **↓** (seta) — entra na grade de resultados.\n\n" +
                "## No PDV\n• **F5** finaliza · **F6** cancela cupom · **F9** supervisor · **F12** orçamento.\n" +
                "• **Ctrl+Z** desfaz · **–** desconto · **Delete** remove item.\n" +
                "Veja o artigo **Fazer uma venda** para o fluxo completo.",
                new[] { "atalho", "teclado", "tecla", "f1", "enter" }),

            new AjudaArtigo("inicio-dashboard", "Tela inicial: Atalhos e Dashboard",
                "A **tela inicial** tem duas visões, alternadas pelas pílulas no topo: **Atalhos** (botões de acesso rápido) e **Dashboard** (os números do negócio).\n\n" +
                "@img home-dashboard.png | No Dashboard ficam os indicadores do mês. Só o Faturamento mostra a variação % contra o mês anterior.\n\n" +
                "## Dashboard — os números do mês\n" +
                "Cards com: **Faturamento** (com **▲/▼ % vs mês anterior**), **Vendas**, **Ticket médio**, **A receber** e "
                + "**A pagar** (com o vencido em vermelho), "
                + "**Caixa hoje**, **Valor em estoque**, **Compras**, **Orçamentos** e **Pedidos abertos**. Abaixo, o gráfico "
                + "**Faturamento — últimos 6 meses** e os tops do mês: **produtos mais vendidos**, **vendedores** e **clientes**.\n\n" +
                "## Atalhos\n" +
                "A aba **Atalhos** mostra botões grandes para o que você mais usa (Clientes, Produtos, NF-e, Contas a Receber/Pagar, Orçamento, Caixa, Cupom Fiscal…), cada um com uma tecla **Alt+letra**. Só aparecem os que o seu usuário tem permissão.\n\n" +
                "## Abrir o PDV\nEm qualquer lugar, **F5** abre o **PDV** (frente de caixa).",
                new[] { "home", "início", "dashboard", "atalhos", "kpi", "indicadores", "faturamento", "tela inicial" }),
        }),

        new("PDV — Ponto de Venda", "🛒", new[]
        {
            new AjudaArtigo("pdv-visao-geral", "Visão geral do PDV",
                "O **PDV** é a frente de caixa. Abra pela Home (**F5**) ou no menu **PDV → Abrir PDV**. Ele abre em tela cheia.\n\n" +
                "@img pdv-visaogeral.png | As principais ações têm atalho de tecla (F-keys à esquerda): F5 finaliza, F9 supervisor, F3 clientes, etc.\n\n" +
                "## Para vender é preciso um caixa aberto\nSe aparecer \"CAIXA FECHADO\", abra o caixa em **F9 (Supervisor)** ou em **Financeiro → Caixa**. Veja **Abrir e fechar o caixa**.\n\n" +
                "## O básico\n1. Digite o produto (código de barras, código ou nome) e **Enter**.\n2. Repita para os demais itens.\n3. **F5** para finalizar e escolher a forma de pagamento.\n\n" +
                "Veja também: **Vender várias unidades**, **Descontos**, **Finalizar e formas de pagamento**.",
                new[] { "pdv", "ponto de venda", "frente de caixa", "vender" }),

            new AjudaArtigo("pdv-vender", "Fazer uma venda",
                "## Passo a passo\n" +
                "1. No campo **Informe o produto**, digite o código de barras, o código interno ou parte do nome e tecle **Enter**. Ao digitar o nome, aparece uma **lista de sugestões** — use as setas e Enter para escolher.\n" +
                "2. O item entra no cupom com quantidade 1. Repita para os demais.\n" +
                "3. Para **mais unidades**, veja **Vender várias unidades (10*produto)**.\n" +
                "4. Quando terminar, **F5** para finalizar.\n\n" +
                "@img pdv-campo.png | Digite o produto (código de barras, código ou nome) no campo Informe o produto e tecle Enter.\n\n" +
                "## Durante a venda\n" +
                "• **Delete** (com o campo vazio) remove o item selecionado.\n• **–** aplica desconto (veja **Descontos**).\n" +
                "• **Ctrl+Z** desfaz a última ação; **Ctrl+Shift+Z** refaz.\n" +
                "• **F6** cancela o cupom inteiro.\n\n" +
                "## Vendedor e cliente\n" +
                "• **F2** escolhe o **vendedor** e **F3** o **cliente** da venda. Podem ser escolhidos a qualquer momento — inclusive **antes do primeiro item**, com o caixa livre: a venda abre já com eles e eles permanecem até você finalizar ou cancelar o cupom.\n" +
                "• O cliente também pode ser vinculado pelo Supervisor (**F9**). O vendedor e o cliente saem no cupom e no financeiro.",
                new[] { "venda", "vender", "cupom", "item", "sugestão", "vendedor", "cliente" }),

            new AjudaArtigo("pdv-quantidade", "Vender várias unidades (10*produto)",
                "Para vender **várias unidades de uma vez**, digite a quantidade, um asterisco e o produto:\n\n" +
                "**10*whey**\n\n" +
                "Ao digitar \"10*\", o sistema já entende **×10 unidades** e continua mostrando a **lista de produtos** normalmente enquanto você digita o nome depois do asterisco. Escolha o produto e ele entra com a quantidade indicada.\n\n" +
                "@img pdv-campo.png | Digite a quantidade, o asterisco e o produto — ex.: 10*whey. A lista de produtos continua aparecendo normalmente.\n\n" +
                "## Outras formas\n• Ligue **\"Solicitar a quantidade ao incluir um item\"** nas Configurações do PDV para ele sempre perguntar a quantidade.\n• Produtos **pesáveis** (balança) usam o código de barras da etiqueta da balança.",
                new[] { "quantidade", "multiplicar", "vários", "10x", "asterisco", "unidades" }),

            new AjudaArtigo("pdv-desconto", "Descontos (geral e por item)",
                "## Desconto no total\nCom o campo de produto vazio, tecle **–** (menos). Informe o valor ou a porcentagem. O desconto também pode ser reaberto na janela de pagamento.\n\n" +
                "@img pdv-campo.png | Com o campo de produto vazio, tecle – (menos) para abrir o desconto no total.\n\n" +
                "## Desconto em um item só\nSelecione o item na lista e tecle **Enter** (ou abra o item): dá para dar desconto **só naquele item** (valor ou %).\n\n" +
                "## Limites e permissão\nO desconto respeita a **permissão** do operador e o **limite** configurado. Acima do limite, um supervisor autoriza (senha).",
                new[] { "desconto", "abatimento", "promoção", "menos", "%" }),

            new AjudaArtigo("pdv-pagamento", "Finalizar e formas de pagamento",
                "Tecle **F5** para finalizar. Na janela de pagamento:\n" +
                "• Escolha a **forma** (dinheiro, cartão, PIX, prazo…).\n• Dá para **dividir** em mais de uma forma.\n• Em dinheiro, informe o valor recebido para calcular o **troco**.\n\n" +
                "@img pdv-campo.png | Tecle F5 para finalizar: abre a janela de pagamento (dinheiro, cartão, PIX, prazo).\n\n" +
                "## Cartão (TEF)\nSe o **TEF** estiver ligado, o cartão passa pelo PinPad automaticamente. Veja a aba TEF nas Configurações do PDV.\n\n" +
                "## A prazo\nVenda a prazo gera **Contas a Receber** e respeita o **limite de crédito** do cliente.\n\n" +
                "## Depois de finalizar\nO sistema emite a **NFC-e** (ou o DNF, se for PDV não fiscal), baixa o estoque, lança no caixa e imprime o cupom.",
                new[] { "pagamento", "finalizar", "dinheiro", "cartão", "pix", "troco", "prazo" }),

            new AjudaArtigo("pdv-tef", "Cartão no PDV (TEF)",
                "Com o **TEF** ligado, ao escolher **Crédito** ou **Débito** na finalização, o cartão **passa no PinPad** automaticamente — a bandeira, o NSU e a autorização voltam da maquininha e entram na venda.\n\n" +
                "@img pdv-tef.png | Ao aprovar no PinPad, a tela mostra bandeira, parcelas, NSU e autorização. Concluir finaliza o pagamento.\n\n" +
                "## Onde ligar / configurar\nNas **Configurações do PDV**, aba **TEF**: marque **\"Ativar TEF (cartão crédito/débito passa no PinPad)\"** e escolha o **Provedor de TEF**. Preencha os parâmetros do provedor (SiTef ou PayGo) conforme a adquirente.\n\n" +
                "## Passo a passo\n1. Finalize a venda (**F5**) e escolha **Crédito** ou **Débito**.\n" +
                "2. Abre **TEF — Pagamento no cartão**; em crédito, escolha o **parcelamento**.\n3. Clique **Processar no PinPad** e peça o cartão ao cliente.\n" +
                "4. **Aprovada** → **Concluir** (ou **Imprimir comprovante**). Negada → **Tentar novamente**.\n\n" +
                "## Provedores\n• **Simulado** — aprova **sem maquininha**, para **testar** o fluxo (não usar em produção).\n• **PayGo (Elgin)** e **SiTef (Software Express)** — para produção, concluídos na **homologação** com o SDK + PinPad na máquina do caixa.",
                new[] { "tef", "cartão", "pinpad", "maquininha", "paygo", "sitef", "crédito", "débito", "simulado" }),

            new AjudaArtigo("pdv-orcamento", "Orçamento e Pré-venda",
                "## Orçamento (F12)\nNo PDV, **F12** salva o cupom atual como **orçamento** (não baixa estoque nem emite nada). Depois é possível recuperá-lo e transformar em venda.\n\n" +
                "@img pdv-campo.png | No PDV, F12 salva o cupom atual como orçamento (não baixa estoque nem emite nada).\n\n" +
                "## Pré-venda\nVários pontos podem **montar o pedido** e um único caixa **importa (F8)** e finaliza. Use o perfil \"Vendedor (Pré-venda)\" para quem só monta o pedido.",
                new[] { "orçamento", "pré-venda", "pedido", "f12", "f8" }),

            new AjudaArtigo("pdv-devolucao", "Devolução no PDV",
                "A devolução puxa a venda original, **devolve o estoque** e gera **crédito ao cliente** (um título a pagar a favor dele).\n\n" +
                "@img pdv-devolucao.png | No PDV, F12 (Devolução) puxa a venda e devolve o estoque. Também em Saídas → Devolução de Venda.\n\n" +
                "## Onde fica\n• No PDV, pelo Supervisor.\n• Na retaguarda: **Saídas → Devolução de Venda**.\n\n" +
                "Funciona tanto para NFC-e quanto para cupom não fiscal (DNF).",
                new[] { "devolução", "troca", "estorno", "crédito", "devolver" }),

            new AjudaArtigo("pdv-entrega", "Entrega e Romaneio",
                "## Marcar entrega\nNo PDV, **F10** abre a janela de **entrega** (endereço + taxa). A taxa entra como \"outras despesas\" na nota.\n\n" +
                "## Romaneio\nNo Supervisor (**F9**), a tecla **R** abre o **Romaneio de Entregas**. Dá para:\n" +
                "• Imprimir todas as entregas, ou\n• **Escolher quais entregas** imprimir (marque na lista).\n" +
                "• Escolher o formato: folha inteira, 2 por folha ou **meia folha (A5)** — útil para cortar e usar um canhoto por entrega.\n\n" +
                "@img pdv-romaneio.png | No Supervisor (F9), a tecla R abre o Romaneio de Entregas.\n\n" +
                "## Impressão\nNo visualizador, **Ctrl+P** imprime e **Ctrl+S** salva em PDF.",
                new[] { "entrega", "romaneio", "a5", "canhoto", "frete", "taxa" }),

            new AjudaArtigo("pdv-cupom", "Reimpressão e pré-visualizar cupom",
                "## Pré-visualizar antes de imprimir\nNas **Configurações do PDV** existe a opção de **pré-visualizar o cupom na tela** antes de imprimir. Quando está marcada, **toda** impressão de cupom (venda, reimpressão, reemissão) mostra a prévia primeiro em vez de imprimir direto. Desmarcada, imprime direto.\n\n" +
                "@img pdv-cupom.png | Marque Pré-visualizar o cupom na tela antes de imprimir para ver a prévia em vez de imprimir direto.\n\n" +
                "## Reimprimir\nDá para reimprimir um cupom pela lista de NFC-e / DNF (Cupom Fiscal) e pelo próprio PDV. A reimpressão respeita a opção de pré-visualizar acima.\n\n" +
                "## A4 ou bobina\nNa reimpressão o sistema pergunta se quer em **bobina** (térmica) ou **A4 (PDF)**.",
                new[] { "cupom", "reimprimir", "pré-visualizar", "imprimir", "a4", "bobina" }),
        }),

        new("Caixa", "💰", new[]
        {
            new AjudaArtigo("caixa-visao-geral", "Como o caixa funciona",
                "O **caixa** representa a **gaveta de dinheiro** do balcão. Enquanto está aberto, ele acumula tudo que entra e sai **em dinheiro** até o fechamento.\n\n" +
                "## O que entra/sai do caixa\n• **Vendas em dinheiro** no PDV.\n• **Recebimentos/pagamentos em dinheiro** do Contas a Receber/Pagar.\n• **Sangrias** (retiradas) e **suprimentos** (reforços).\n\n" +
                "## O que NÃO passa pelo caixa\nPagamentos em **cartão, PIX, transferência ou boleto** vão para a **movimentação bancária**, não para a gaveta. (Só dinheiro mexe no caixa.)\n\n" +
                "@img caixa-resumo.png | O caixa mostra abertura, suprimentos, recebimentos, sangrias e o saldo esperado.\n\n" +
                "Veja: **Abrir e fechar o caixa** e **Sangria e Suprimento**.",
                new[] { "caixa", "gaveta", "dinheiro", "sessão" }),

            new AjudaArtigo("caixa-abrir-fechar", "Abrir e fechar o caixa (X e Z)",
                "Abra em **Financeiro → Caixa** (ou no PDV pelo Supervisor).\n\n" +
                "## Abrir\nClique **Abrir Caixa**, informe o **fundo de troco** (valor inicial na gaveta) e confirme.\n\n" +
                "## Fechar (Fechamento Z)\nClique **Fechar Caixa**, **conte a gaveta** e informe o valor contado. O sistema mostra o **saldo esperado** e a **diferença** (sobra/falta) e imprime o comprovante (Z).\n\n" +
                "@img caixa-fechar.png | Para fechar, clique em Fechar Caixa e conte a gaveta. (Com o caixa fechado, aparece Abrir Caixa no mesmo lugar.)\n\n" +
                "## Conferência (X)\nDá para imprimir uma **conferência** (relatório X) **sem fechar** o caixa, a qualquer momento.\n\n" +
                "## Histórico\nPelo **Histórico** você abre qualquer sessão antiga para ver os movimentos — e pode fechar uma sessão que ficou aberta.",
                new[] { "abrir caixa", "fechar caixa", "fechamento", "sangria", "z", "x", "fundo de troco" }),

            new AjudaArtigo("caixa-sangria-suprimento", "Sangria e Suprimento",
                "## Sangria (retirada)\nTira dinheiro da gaveta (ex.: levar ao cofre). Clique **Sangria**, informe o valor e a espécie. Sai do saldo do caixa.\n\n" +
                "## Suprimento (reforço)\nColoca dinheiro na gaveta (ex.: mais troco). Clique **Suprimento**, informe o valor. Entra no saldo do caixa.\n\n" +
                "@img caixa-sangria.png | Sangria tira dinheiro da gaveta; Suprimento coloca. Ambos entram no fechamento.\n\n" +
                "Ambos ficam registrados na sessão e aparecem no fechamento.",
                new[] { "sangria", "suprimento", "retirada", "reforço", "troco" }),

            new AjudaArtigo("caixa-compartilhado", "Caixa compartilhado (vários PCs)",
                "Permite que **vários computadores** operem **um único caixa** — abrindo, fechando e vendo as mesmas informações **em tempo real**. E dá para **misturar**: alguns PCs dividem um caixa e outro PC tem o caixa próprio.\n\n" +
                "## Como ligar\nEm **cada computador** que deve dividir o caixa:\n" +
                "1. Vá em **Configurações → Gerenciador de Banco de Dados** e clique em **Estação / Caixa**.\n" +
                "@img cxcomp-botao-estacao.png | No rodapé do Gerenciador de Banco de Dados, clique em \"Estação / Caixa…\".\n" +
                "2. Marque **\"Compartilhar o caixa com os outros computadores (um caixa só)\"** e salve.\n" +
                "@img cxcomp-checkbox.png | Marque esta opção. O campo \"Número deste caixa\" fica desabilitado (vira o caixa nº 1 compartilhado).\n" +
                "3. **Reinicie o PDV**.\n\n" +
                "Nos PCs que devem ter caixa próprio, deixe **desmarcado** e dê um número de caixa só deles.\n\n" +
                "## No dia a dia\n" +
                "• Abriu o caixa num PC, o outro já vê aberto (atualiza sozinho).\n" +
                "• O fechamento soma as vendas de todos os PCs do caixa compartilhado.\n" +
                "• Se um PC fechar o caixa durante uma venda no outro, o sistema **avisa** em vez de dar erro.\n\n" +
                "## Não duplica\n" +
                "Os caixas são separados por número. Compartilhar faz os PCs convergirem para o **mesmo** caixa (nº 1) — o sistema reaproveita a mesma sessão, não cria outra. A numeração da NFC-e é atômica, então não há risco de número duplicado.",
                new[] { "caixa compartilhado", "rede", "vários pcs", "multi-caixa", "estação", "tempo real" }),
        }),

        new("Financeiro", "💸", new[]
        {
            new AjudaArtigo("fin-contas-receber", "Contas a Receber",
                "Controla o que os **clientes** devem (vendas a prazo, carnês, etc.).\n\n" +
                "## Dar baixa (receber)\nLocalize o título e clique **Receber**. Informe o **valor**, a **espécie** e a data.\n" +
                "• **Dinheiro** → entra no **caixa** (conta no fechamento).\n" +
                "• **PIX/cartão/transferência/boleto** + conta bancária → entra na **movimentação bancária**.\n\n" +
                "@img receber-botao.png | Selecione o título e clique em Receber; informe valor, espécie e data.\n\n" +
                "## Dica\nPara recebimento em dinheiro, tenha o **caixa aberto** para o valor bater no fechamento.",
                new[] { "contas a receber", "receber", "cliente", "título", "baixa" }),

            new AjudaArtigo("fin-contas-pagar", "Contas a Pagar",
                "Controla o que a loja **deve** (fornecedores, despesas, etc.).\n\n" +
                "## Dar baixa (pagar)\nLocalize o título e clique **Pagar**. Informe o **valor**, a **espécie** e a data.\n" +
                "• **Dinheiro** → **sai do caixa** (conta no fechamento como saída).\n" +
                "• **PIX/cartão/transferência/boleto** + conta bancária → vira **movimentação bancária**, não mexe no caixa.\n\n" +
                "@img pagar-botao.png | Selecione o título e clique em Pagar; escolha a espécie (dinheiro sai do caixa; outras vão ao banco).\n\n" +
                "## Atenção\nSe escolher uma espécie que **não é dinheiro** mas **não apontar a conta bancária**, o sistema lança no **caixa** (porque não há para onde enviar no banco). Sempre selecione a conta quando não for dinheiro.\n\n" +
                "## Estorno\nEstornar a baixa **devolve** o lançamento (volta ao caixa ou ao banco).",
                new[] { "contas a pagar", "pagar", "fornecedor", "despesa", "banco", "dinheiro" }),

            new AjudaArtigo("fin-comissoes", "Comissões de vendedores",
                "Em **Financeiro → Comissões**, apure a comissão por período: o sistema calcula **base × % do vendedor** e gera um **Título a Pagar** para cada um.\n\n" +
                "@img comissoes.png | Escolha o período e clique em Apurar; depois Gerar comissão cria um título a pagar por vendedor.\n\n" +
                "A permissão reaproveita a de **Contas a Pagar**. Defina o **% de comissão** no cadastro do vendedor.",
                new[] { "comissão", "vendedor", "comissões", "apuração" }),

            new AjudaArtigo("fin-comparativos", "Comparativos",
                "Em **Financeiro → Comparativos**, compare o faturamento:\n" +
                "• **mês a mês**;\n• **por caixa** (terminal);\n• **por forma de pagamento**;\n• **por vendedor**.\n\n" +
                "@img comparativos.png | Escolha o período (Mês, 30 dias ou Ano) e compare por caixa, forma de pagamento e vendedor.\n\n" +
                "Útil para enxergar tendências e o desempenho de cada frente.",
                new[] { "comparativo", "faturamento", "gráfico", "desempenho" }),

            new AjudaArtigo("fin-distribuicao", "Distribuição de Valores (semanal)",
                "Em **Financeiro → Distribuição de Valores** você vê, por semana, **quanto ganhou**, **quanto gastou para produzir o que vendeu** e **como reparte o lucro** em caixinhas (energia, investimento, gestor, entregador…). É genérica: serve para qualquer empresa.\n\n" +
                "## 1. Antes de tudo: ficha técnica\nA divisão parte do **lucro**, e lucro = receita − **custo da ficha**. Cadastre a **Composição** de cada produto (em **Cadastros → Produtos → aba Composição**) com os insumos e seus custos. Sem ficha o custo fica **zero** e o lucro infla — a seção **Pendências** avisa quem está sem ficha. O volume e a receita vêm sozinhos das vendas do **PDV**.\n\n" +
                "## 2. Configurar a divisão (uma vez)\nNa seção **Distribuição do lucro**, crie as caixinhas com **Base** e **Fator**:\n" +
                "• **R$ por item vendido** — ex.: energia 0,40 (= 0,40 × pacotes da semana).\n" +
                "• **% do lucro** — ex.: retirada do gestor.\n" +
                "• **% da taxa entrega** — ex.: entregador (pago com a taxa de entrega).\n" +
                "• **Valor fixo** — um valor direto.\nClique **Salvar rateios** (vale para todas as semanas).\n\n" +
                "## 3. A regra para \"dar certo\": a SOBRA não pode ser negativa\nO rodapé mostra **Disponível** (lucro + entregas) → **Distribuído** (soma das caixinhas) → **Sobra**.\n" +
                "• Sobra **negativa** = você repartiu **mais do que ganhou**. Reduza os fatores.\n" +
                "• Cuidado com o Gestor em **% do lucro**: se for 100%, ele leva o lucro inteiro e não sobra para as outras caixinhas. Use uma % que caiba junto com o resto.\n" +
                "• Mexeu no fator → a Sobra **recalcula na hora**.\n\n" +
                "## 4. Despesas de dinheiro (luz, água, aluguel)\nBotão **+ Lançar despesa**: **Avulsa** (conta só desta semana) ou **Recorrente (fixa mensal)** — a recorrente entra **rateada** na semana (não o mês inteiro de uma vez). **Não lance a compra de mercadoria/insumo aqui** — esse custo já vem da ficha; lançar de novo contaria dobrado.\n\n" +
                "## 5. No dia a dia\nAbra a tela → **Semana atual** (ou **Semana anterior**) → **Atualizar** → confira a **Sobra** → ajuste os fatores → **Exportar PDF** se quiser.",
                new[] { "distribuição", "volume de vendas", "lucro", "rateio", "despesas", "gestor", "entregador", "semanal", "resultado" }),

            new AjudaArtigo("fin-recorrentes", "Contas recorrentes (despesas fixas)",
                "As **contas recorrentes** são as despesas que se repetem **todo mês** (aluguel, internet, contador, assinaturas). Você cadastra **uma vez** e o sistema gera sozinho o **Título a Pagar** de cada mês. Fica em **Financeiro → Contas Recorrentes**.\n\n" +
                "@img fin-recorrentes.png | Cadastre a despesa fixa uma vez. \"Gerar agora\" cria os títulos pendentes na hora; o sistema também gera sozinho ao abrir, sem duplicar.\n\n" +
                "## O que preencher (+ Nova conta)\n" +
                "• **Descrição**, **Fornecedor / credor** e **Categoria**.\n" +
                "• **Valor (R$)** e **Dia do vencimento (1–31)**.\n" +
                "• **Primeiro / próximo vencimento** (dd/mm/aaaa). Opcionais: **Encerrar em** (quando a despesa acaba) e **Gerar com antecedência (dias)**.\n" +
                "• **Ativa** — deixe marcado para continuar gerando. Desmarque para **parar** de gerar (o cadastro fica guardado, aparece em cinza).\n\n" +
                "## Como vira Título a Pagar\nO sistema cria **1 título por mês**, no dia do vencimento, **automaticamente ao abrir o sistema** — e **nunca duplica** (não gera dois do mesmo mês). O botão **Gerar agora** força a geração na hora (mostra quantos criou, ou \"tudo em dia\").\n\n" +
                "## Importante\n• A periodicidade é sempre **mensal**.\n• **Excluir** uma conta recorrente **não apaga** os títulos já gerados — só para de gerar novos.\n• Depois é só **pagar** o título normalmente em **Contas a Pagar**.",
                new[] { "recorrente", "despesa fixa", "aluguel", "mensal", "gerar agora", "contas a pagar", "automático" }),

            new AjudaArtigo("fin-corrigir-pagamento", "Corrigir um pagamento (forma/conta)",
                "Lançou o recebimento/pagamento na **forma errada** (ex.: marcou Dinheiro mas foi PIX) ou na **conta bancária errada**? Dá para corrigir **sem estornar na mão** e sem sujar o caixa.\n\n" +
                "@img fin-corrigir-pagamento.png | Troque a Espécie e/ou a Conta. Ao confirmar, o sistema desfaz o lançamento antigo e refaz na forma/conta certas.\n\n" +
                "## Onde fica\nEm **Contas a Receber** (ou **Contas a Pagar**), selecione o título **já pago** e clique em **Opções ▾ → Corrigir pagamento (forma/conta)**. (O item só habilita se o título já tem baixa.)\n\n" +
                "## O que dá para trocar\nAbre a janela **Corrigir Pagamento** já preenchida com o que foi lançado. Você pode ajustar a **Espécie** (Dinheiro, PIX, Cartão, Boleto, Transferência…), a **Conta bancária (destino)**, a data e os valores.\n" +
                "• **Dinheiro** entra/sai do **caixa**. **PIX/cartão/boleto** vão para a **conta bancária** escolhida.\n\n" +
                "## O que acontece ao confirmar\nO sistema **desfaz** o lançamento antigo (tira do caixa/banco errado) e **refaz** na forma/conta corretas, num passo só. Mensagem: \"Pagamento corrigido…\". Observação: a correção **não recalcula** juros/multa — mantém os valores originais.",
                new[] { "corrigir pagamento", "forma de pagamento", "trocar", "espécie", "conta bancária", "estorno", "errado" }),

            new AjudaArtigo("fin-bancaria", "Movimentação e Contas bancárias",
                "Tudo que **não é dinheiro** (PIX, cartão, transferência, boleto) movimenta uma **conta bancária**, não o caixa. A tela **Financeiro → Movimentação Bancária** mostra essas entradas e saídas por conta, com o **saldo atual**.\n\n" +
                "@img fin-bancaria.png | A coluna Origem diz de onde veio cada lançamento; Detalhes abre bruto × taxa × líquido e os itens da venda.\n\n" +
                "## Na Movimentação Bancária\n" +
                "• Escolha a **Conta** (ou \"Todas as contas\") — o **SALDO ATUAL** aparece no topo.\n" +
                "• A coluna **Origem** mostra se o lançamento veio de **Recebimento**, **Pagamento**, **Transferência** ou **Manual**.\n" +
                "• **Detalhes** (ou duplo clique) abre o lançamento: para cartão mostra **bruto × taxa × líquido**, e o **título/venda** que o originou (com os itens).\n" +
                "• **+ Crédito** / **+ Débito** lançam uma entrada/saída **manual**; **Transferir** move dinheiro **entre contas** (gera os dois lados).\n\n" +
                "## Contas Bancárias\n" +
                "Em **Financeiro → Contas Bancárias** você cadastra cada conta (**+ Nova Conta**): nome, banco, agência/conta, tipo e **saldo inicial**.\n\n" +
                "@img fin-contas.png | O Saldo atual é calculado pelas movimentações. No cadastro dá para ligar o recebimento automático de PIX do PDV nesta conta.\n\n" +
                "• O **Saldo atual** é **calculado** pelas movimentações — você não digita.\n" +
                "• No cadastro há a seção **Pix**: informe a chave e marque **\"Receber os PIX do PDV automaticamente nesta conta\"**.\n" +
                "• É essa conta que recebe o valor quando você dá baixa de um título em PIX/cartão/boleto.",
                new[] { "banco", "movimentação bancária", "conta bancária", "pix", "transferência", "saldo", "origem", "detalhes", "cartão" }),

            new AjudaArtigo("fin-conciliacao", "Conciliação de cartões",
                "Conciliar é **conferir** que o dinheiro das vendas no cartão/PIX **caiu na conta** (já com a taxa descontada) e lançar o **líquido** no banco. Fica em **Financeiro → Conciliação de Cartões**, numa tela com quatro abas.\n\n" +
                "@img fin-conciliacao.png | Na Conciliação Rápida: escolha a operadora do depósito, marque as vendas que caíram e clique Conciliar — o líquido entra na conta.\n\n" +
                "## Antes: cadastre as taxas (aba \"Taxas de Cartão\")\nCadastre a **taxa** de cada operadora/modalidade (ex.: Cielo crédito à vista 1,99%). É ela que calcula **bruto − taxa = líquido** nas vendas.\n\n" +
                "## Conciliação Rápida (o jeito mais usado)\n" +
                "1. Escolha a **Modalidade** (crédito/débito/PIX) e a **Operadora do depósito** — o sistema recalcula a **Taxa** e o **Líquido** de cada venda.\n" +
                "2. Ajuste o período e clique **Buscar**.\n" +
                "3. **Marque** as vendas que entraram naquele depósito (use **Marcar / Desmarcar todos** se quiser).\n" +
                "4. Escolha a **Conta do depósito** e a **Data**, e clique **Conciliar (lançar no banco)** — o líquido é creditado na conta.\n" +
                "As vendas **já conciliadas** aparecem **cinza** e não podem ser marcadas de novo.\n\n" +
                "## Outras abas\n• **Importar Extrato** — importa o arquivo (CSV/TXT) da adquirente e casa com as vendas pelo líquido real do arquivo.\n• **Painel 3 Pontas** — concilia **Venda ↔ repasse da operadora ↔ crédito do banco** usando o extrato bancário (OFX/CSV), automático ou manual.",
                new[] { "conciliação", "cartão", "cartões", "taxa", "operadora", "cielo", "líquido", "repasse", "extrato", "pix" }),
        }),

        new("Equipe e Folha", "👷", new[]
        {
            new AjudaArtigo("rh-colaboradores", "Colaboradores (cadastro e remuneração)",
                "Em **Cadastros → Colaboradores** você cadastra a equipe e define **como cada um é pago**. O cadastro tem duas abas: **Principal** (dados pessoais, foto, endereço) e **Remuneração**.\n\n" +
                "@img rh-colaborador.png | Na aba Remuneração você marca como o colaborador ganha: salário fixo, por produção, ou os dois. CLT muda o modelo do holerite.\n\n" +
                "## Como o colaborador é pago (aba Remuneração)\n" +
                "São opções **independentes** — pode marcar uma, outra ou as duas:\n" +
                "• **Recebe salário fixo** — informe o **Valor** e a **Periodicidade** (**Mensal**, **Quinzenal**, **Semanal** ou **Diária**). Na diária, o valor é por dia (× dias trabalhados na folha).\n" +
                "• **Recebe por produção** — paga **por peça montada**. Informe o **valor padrão por unidade**; se o produto tiver um valor de produção próprio, ele vale. A produção é lançada **sozinha na Montagem** (campo \"Produzido por\") e some na Folha.\n" +
                "• **Carteira assinada (CLT)** — faz o **holerite** sair no modelo formal (**Recibo de Pagamento** com INSS/FGTS/IRRF). Informe **CBO** e **Dependentes (p/ IRRF)**.\n\n" +
                "## Depois\nO que cada um tem a receber é apurado na **Folha de Pagamento**, que gera os Títulos a Pagar. Veja **Folha de Pagamento**.",
                new[] { "colaborador", "funcionário", "equipe", "remuneração", "salário", "produção", "clt", "cbo", "montagem" }),

            new AjudaArtigo("rh-folha", "Folha de Pagamento",
                "Em **Financeiro → Folha de Pagamento** você apura o que a equipe tem a receber e **gera um Título a Pagar por colaborador**. A folha **não paga** — o pagamento é feito depois no **Contas a Pagar**. A tela tem duas abas: **Produção** e **Salário Fixo**.\n\n" +
                "@img rh-folha.png | Escolha competência e vencimento, confira os valores e clique Gerar folha. Cada colaborador vira um Título a Pagar.\n\n" +
                "## Salário Fixo\n" +
                "1. Escolha a **Periodicidade**, confira a **Competência** e o **Vencimento**, clique **Atualizar**.\n" +
                "2. Para **diaristas**, digite os **dias** trabalhados (o \"A pagar\" recalcula).\n" +
                "3. **Gerar folha** cria os títulos a pagar de todos os colaboradores do filtro (confirma com o total).\n\n" +
                "## Produção\n" +
                "1. Ajuste o **Período** e **Atualizar** — mostra a quantidade produzida e o valor de cada um.\n" +
                "2. **Gerar pagamento** (um colaborador) ou **Gerar todos**; informe o vencimento. Os lançamentos ficam apurados (não entram de novo na próxima folha).\n\n" +
                "## Holerite\nO botão **Holerite** imprime o comprovante do colaborador. Se ele for **CLT**, sai o **Recibo de Pagamento (CLT)** com INSS/FGTS/IRRF (duas vias). Os valores dos impostos podem ser ajustados antes de gerar.\n\n" +
                "## Comissão de vendedor é à parte\nComissão de **vendas** fica em **Financeiro → Comissões** (base × %), separada da folha. Veja **Comissões de vendedores**.",
                new[] { "folha", "pagamento", "holerite", "recibo", "clt", "produção", "salário", "título a pagar", "competência" }),
        }),

        new("Cadastros", "📔", new[]
        {
            new AjudaArtigo("cad-produtos", "Cadastro de Produtos",
                "Em **Cadastros → Produtos**. Informe descrição, preços, NCM/CFOP e estoque.\n\n" +
                "@img produtos-kpis.png | Na barra do título da lista aparecem os números do estoque: quantos produtos, unidades, valor total e quantos sem saldo.\n\n" +
                "## Números do estoque na lista\nNo alto da tela de Produtos, uma faixa mostra, sempre atualizada: **quantos produtos**, o total de **unidades em estoque**, o **valor em estoque** e **quantos estão sem saldo**. É um raio-x rápido do seu estoque.\n\n" +
                "## Código de barras (GTIN)\nNo cadastro, o campo **Código de barras (GTIN)** é o EAN do produto. Deixe **vazio** para produtos sem código ou de código interno (evita rejeição fiscal 611/938). Se precisar de um código próprio, o botão **Gerar** cria um EAN-13 válido (prefixo interno).\n\n" +
                "## Flags que mudam o comportamento\n" +
                "• **Pesável** — produto de balança (vendido por peso).\n" +
                "• **Fracionada** — aceita quantidade com casas decimais.\n" +
                "• **Composição** — baixa os componentes no estoque ao vender.\n" +
                "• **Controla lote/validade** — rastreabilidade FEFO (opcional por produto).\n\n" +
                "## Grade\nProdutos com **grade** (tamanho/cor) têm saldo por variação. O estoque só muda pelo **kardex** (movimentos), nunca editando o saldo direto.",
                new[] { "produto", "cadastro", "preço", "estoque", "grade", "ncm" }),

            new AjudaArtigo("cad-clientes", "Cadastro de Clientes",
                "Em **Cadastros → Clientes** (ou direto no PDV, botão **Cadastrar Cliente**).\n\n" +
                "@img clientes-novo.png | Clique em Novo para cadastrar um cliente. Digite o CNPJ para puxar os dados.\n\n" +
                "## Preenchimento rápido\n• Digite o **CNPJ** e use o preenchimento automático (puxa razão social e endereço).\n" +
                "• No endereço, a **lupa** ao lado de Município busca a cidade e preenche **UF e código IBGE** sozinho.\n\n" +
                "## Limite de crédito\nO campo **Limite de Crédito** trava a venda a prazo acima do limite (0 = sem controle). Um supervisor pode autorizar acima.",
                new[] { "cliente", "cadastro", "cnpj", "endereço", "limite de crédito" }),

            new AjudaArtigo("cad-etiquetas", "Etiquetas de Produto",
                "Em **Cadastros → Etiquetas de Produto**. Busque os produtos e gere etiquetas com **código de barras (Code128)** e preço.\n\n" +
                "@img etiquetas.png | Adicione os produtos, escolha preço/colunas e gere em PDF A4 ou imprima na térmica (ZPL).\n\n" +
                "## Dois formatos\n• **PDF A4** — folha de etiquetas para impressora comum.\n• **Térmica (ZPL)** — Elgin L42Pro, Zebra e similares; o tamanho da etiqueta é configurável.",
                new[] { "etiqueta", "código de barras", "zpl", "térmica", "preço" }),

            new AjudaArtigo("cad-fornecedores", "Cadastro de Fornecedores",
                "Em **Cadastros → Fornecedores**. Guarda de quem você compra (pessoa física, jurídica ou estrangeiro).\n\n" +
                "@img cad-fornecedor.png | Digite o CNPJ e saia do campo: o sistema puxa razão social, fantasia e endereço sozinho.\n\n" +
                "## Preenchimento rápido\nEscolha o tipo (**Jurídica/Física/Estrangeiro**), digite o **CNPJ** e saia do campo — razão social, fantasia e endereço vêm **automáticos** (consulta pública). Complete **IE**, telefone e e-mail se quiser. Fornecedores aparecem na **Nota de Entrada**, **Pedido de Compra** e **Compra Rápida**.",
                new[] { "fornecedor", "cadastro", "cnpj", "compra" }),

            new AjudaArtigo("cad-transportadoras", "Transportadoras",
                "Em **Cadastros → Transportadoras**. Mesmo formato do **Fornecedor** (digita o **CNPJ** e puxa os dados), com uma **aba Veículos** a mais para os veículos daquela transportadora (placa, UF, RNTC/ANTT, marca/modelo, RENAVAM).\n\n" +
                "As transportadoras são usadas na aba **Transporte** do **Faturamento** (NF-e) e na **Expedição**.\n\n" +
                "Obs.: esses veículos da transportadora são diferentes do cadastro **Veículos e Condutores** (que é da sua frota própria, para o MDF-e).",
                new[] { "transportadora", "frete", "transporte", "veículo", "cnpj" }),

            new AjudaArtigo("cad-vendedores", "Vendedores (comissão)",
                "Em **Cadastros → Vendedores**. Além dos dados e foto, a aba **Outras Informações** tem o que importa para a comissão.\n\n" +
                "@img cad-vendedor.png | A Comissão (%) é a base do cálculo; a apuração é feita em Financeiro → Comissões.\n\n" +
                "## Comissão\nInforme a **Comissão (%)**, a **Meta de Venda** e a **Data de Admissão**. O vendedor é escolhido na venda (no PDV, **F2**). A comissão é **apurada** em **Financeiro → Comissões** (base × %), gerando um **Título a Pagar** por vendedor.",
                new[] { "vendedor", "comissão", "meta", "%", "cadastro" }),

            new AjudaArtigo("cad-veiculos", "Veículos e Condutores (MDF-e)",
                "Em **Cadastros → Veículos e Condutores**. Cadastra a sua **frota própria** e os **motoristas**, usados na emissão do **MDF-e** (manifesto de carga).\n\n" +
                "@img cad-veiculos.png | Duas abas: Veículos (placa, tara, capacidade, rodado, RNTRC) e Condutores (nome, CPF, telefone).\n\n" +
                "Na aba **Veículos**: placa, UF, **Tara**, **Capacidade**, **Tipo de Rodado/Carroceria** e **RNTRC**. Na aba **Condutores**: nome, CPF e telefone. Esses dados aparecem ao **emitir o MDF-e**. Veja **MDF-e**.",
                new[] { "veículo", "condutor", "motorista", "mdf-e", "frota", "placa", "rntrc" }),

            new AjudaArtigo("cad-grupos", "Grupos, Coleções e Características",
                "Em **Cadastros → Grupos e Coleções**. Classifica os produtos para **buscar e filtrar** com facilidade.\n\n" +
                "@img cad-grupos.png | Grupos (com Subgrupos), Coleções e Características com seus Valores.\n\n" +
                "## Como funciona\n• **Grupo** → **Subgrupo** (o subgrupo é **filho** do grupo; selecione o grupo à esquerda para ver/editar os dele).\n" +
                "• **Coleção** — um agrupamento livre (ex.: \"Obra 2026\", \"Promoção\").\n" +
                "• **Característica** (Cor, Tamanho, Marca…) → **Valores** (Azul, P/M/G…). No cadastro do produto você marca as características; elas viram **filtro** na busca e base da **grade**.\n" +
                "É só classificação — não há preço nem imposto aqui.",
                new[] { "grupo", "subgrupo", "coleção", "característica", "categoria", "classificação", "grade" }),

            new AjudaArtigo("cad-formaspagto", "Formas de Pagamento",
                "Em **Cadastros → Formas de Pagamento**. Define as formas que aparecem no **PDV** (Dinheiro, PIX, Cartão, Crediário…).\n\n" +
                "@img cad-formaspagto.png | Cada forma define o Meio de pagamento (NF-e) e se é À vista ou A prazo.\n\n" +
                "## O que cada campo faz\n" +
                "• **Nome** — como aparece no PDV.\n" +
                "• **Meio de pagamento (NF-e)** — o código fiscal que vai na nota.\n" +
                "• **À vista** — recebimento **imediato** (entra no caixa/banco na hora). Desmarcado = **A prazo** (gera **Contas a Receber**).\n" +
                "• **Ativa** — se a forma aparece no PDV.",
                new[] { "forma de pagamento", "pdv", "à vista", "a prazo", "meio nf-e", "pix", "cartão" }),

            new AjudaArtigo("cad-validade", "Validade / Vencimentos",
                "Em **Cadastros → Validade / Vencimentos**. Mostra, **com cores**, os lotes **vencidos** ou perto de vencer — para não perder mercadoria. (Depende do produto ter **Controla Lote** ligado; veja **Lote e Validade**.)\n\n" +
                "@img cad-validade.png | Vermelho = vencido; laranja = vence hoje; amarelo = até 30 dias. O filtro Mostrar escolhe o recorte.\n\n" +
                "## Como usar\n" +
                "• No **Mostrar**, escolha o recorte (Atenção = vencidos + 30 dias, Vencidos, 30/60/90 dias, Todos).\n" +
                "• A coluna **Situação** diz \"Vencido há X dias\", \"Vence hoje\" ou \"Faltam X dias\".\n" +
                "• **Abrir produto** (ou duplo clique) abre o cadastro para criar uma **promoção**, dar **baixa**, etc.\n" +
                "• **Gerar PDF** exporta a lista.",
                new[] { "validade", "vencimento", "vencido", "lote", "a vencer", "cores", "fefo" }),
        }),

        new("Preços e Promoções", "🏷\uFE0F", new[]
        {
            new AjudaArtigo("venda-tabelas-preco", "Tabelas de preço",
                "Uma **tabela de preço** aplica um **ajuste em cima do preço base** dos produtos — útil para ter preço de **atacado**, **revenda** ou por **cliente**. Fica em **Cadastros → Tabelas de Preço**.\n\n" +
                "@img venda-tabelas.png | A tabela aplica um ajuste % sobre o preço base; preços fixos por produto sobrepõem o %. Cada cliente usa a tabela ligada ao cadastro dele.\n\n" +
                "## Como funciona\n" +
                "• **Ajuste % sobre o preço base** — ex.: **−10** = 10% de desconto; **+5** = 5% acima. Vale para todos os produtos.\n" +
                "• **Preços fixos** (opcional) — informe um preço fixo para produtos específicos; ele **sobrepõe** o ajuste %.\n" +
                "• **Tabela padrão da loja** — a que vale quando o cliente não tem tabela própria.\n\n" +
                "## Como o PDV escolhe\nO PDV usa a tabela **ligada ao cliente** da venda (no cadastro do cliente → aba Outras Informações). Sem cliente, ou cliente sem tabela, usa a **tabela padrão**. Se houver **promoção**, o cliente paga o **menor** entre o preço da tabela e o da promoção.",
                new[] { "tabela de preço", "atacado", "ajuste", "preço fixo", "cliente", "padrão" }),

            new AjudaArtigo("venda-promocoes", "Promoções",
                "As **promoções** dão desconto por um **período** em produtos ou grupos escolhidos — e são aplicadas **sozinhas** no PDV enquanto estão vigentes. Ficam em **Saídas → Promoções**.\n\n" +
                "@img venda-promocoes.png | Por item: % de desconto ou preço fixo (grupo aceita só %). Vale automático no período; no PDV o item sai marcado como OFERTA.\n\n" +
                "## Criar uma promoção (+ Nova promoção)\n" +
                "• **Nome**, **Início** e **Fim** (datas em branco = sem limite).\n" +
                "• **Ativa** — ligue/desligue a promoção.\n" +
                "• Itens: **+ Produto** (desconto em **%** ou **Preço fixo**) e **+ Grupo** (só **%**).\n\n" +
                "## No PDV\nEnquanto estiver **vigente**, o desconto é aplicado **automático** e o item aparece com a etiqueta **OFERTA**. Se o cliente também tiver tabela de preço, ele paga o **menor** dos dois. A lista mostra a situação: **Vigente**, **Agendada**, **Encerrada** ou **Inativa**.\n\n" +
                "## Sacola — leve até N itens por R$ X\nIdeal para **loja de preço fixo**: o cliente **escolhe** os produtos e paga um valor fechado pela sacola (ex.: **até 3 itens por R$ 30**).\n" +
                "1. **+ Nova promoção** → em **Tipo de promoção** escolha **Sacola**.\n" +
                "2. Informe **Itens por sacola** (ex.: 3) e o **Preço da sacola** (ex.: 30,00).\n" +
                "3. Em **Se o cliente levar menos itens, cobrar**, escolha: **Preço normal dos itens**, **O menor** (soma normal ou preço da sacola) ou **Proporcional** (ex.: 3 por 30 → 2 itens = R$ 20).\n" +
                "4. Em **Peças do mesmo produto em cada sacola**, escolha se pode repetir: **sem limite**, **Só 1 peça de cada produto** ou **no máximo 2, 3…** iguais. Com **1 de cada**, levar 3 peças do mesmo produto **não forma sacola** — as repetidas pagam o preço normal.\n" +
                "5. Diga quais produtos entram: **+ Grupo**, **+ Produto** ou **+ Todos os produtos**.\n\n" +
                "No **PDV** é tudo **automático**: o operador só passa os produtos e o sistema monta as sacolas (7 itens = 2 sacolas + 1 avulso), sempre colocando os **mais caros** na sacola. Cada item mostra **🛍 sacola −R$** e o topo do cupom mostra quantas sacolas e a economia. A sacola **nunca cobra mais** do que o preço normal. Na NFC-e o abatimento sai como **desconto no item**.",
                new[] { "promoção", "oferta", "desconto", "período", "preço fixo", "grupo", "campanha", "sacola", "combo", "leve", "preço único", "kit", "repetir", "1 de cada", "peças iguais" }),

            new AjudaArtigo("venda-limite-credito", "Limite de crédito do cliente",
                "O **limite de crédito** trava a **venda a prazo** (crediário) de um cliente acima de um valor. Fica no **cadastro do cliente → aba Outras Informações → Limite de Crédito (R$)**.\n\n" +
                "@img venda-limite.png | 0 = sem controle. Acima do limite, a venda a prazo só continua com autorização de supervisor.\n\n" +
                "## Como funciona\n" +
                "• **0 (zero) = sem controle** — libera qualquer venda a prazo.\n" +
                "• Com limite, o sistema soma o que o cliente **já deve** (títulos em aberto) + a nova parcela a prazo. Se passar do limite, a venda **não é bloqueada em definitivo**: exige **autorização de um supervisor** no PDV (fica registrado na auditoria).\n" +
                "• Só **gerente/supervisor** pode **alterar** o campo no cadastro (para os demais ele fica travado).\n\n" +
                "## Dica\nO limite olha só a parte **a prazo** da venda — pagamentos à vista (dinheiro, cartão, PIX) não contam.",
                new[] { "limite de crédito", "crediário", "a prazo", "cliente", "supervisor", "bloqueio", "devedor" }),
        }),

        new("Entradas e Estoque", "🧺", new[]
        {
            new AjudaArtigo("ent-nota-entrada", "Nota de Entrada",
                "Em **Entradas → Nota de Entrada**. Lança a compra do fornecedor e **dá entrada no estoque** (kardex). Pode gerar as **parcelas a pagar**.\n\n" +
                "@img notaentrada-novo.png | Clique em Novo para lançar a compra; ao guardar, dá entrada no estoque.\n\n" +
                "## Importante\nUma nota de entrada **lançada é só-leitura** (protege o estoque). Para corrigir, **exclua e relance**.",
                new[] { "nota de entrada", "compra", "fornecedor", "estoque", "entrada" }),

            new AjudaArtigo("ent-inventario", "Inventário / Balanço",
                "Em **Entradas → Inventário / Balanço**. Faça a **contagem física**; ao finalizar, o sistema **ajusta o saldo** pela diferença (via kardex), sem mexer no saldo manualmente.\n\n" +
                "@img inventario.png | Clique em Novo inventário, faça a contagem; ao finalizar, o saldo é ajustado pela diferença.",
                new[] { "inventário", "balanço", "contagem", "ajuste de estoque" }),

            new AjudaArtigo("multideposito", "Multi-depósito e Transferência",
                "O estoque pode ser controlado **por local** (depósito/loja). Cadastre os locais em **Cadastros → Depósitos** e mova entre eles em **Entradas → Transferência de Estoque**.\n\n" +
                "@img depositos-novo.png | Em Cadastros → Depósitos, clique em Novo para criar um local de estoque.\n\n" +
                "Em vendas e compras aparece um seletor de depósito (só quando há mais de um). No **PDV**, **Ctrl+D** escolhe o depósito.",
                new[] { "depósito", "multi-depósito", "transferência", "local", "estoque" }),

            new AjudaArtigo("lote-validade", "Lote e Validade (FEFO)",
                "Rastreabilidade **opcional por produto** (ligue **Controla Lote** no produto). O sistema controla **lotes e validades** e baixa pelo mais perto de vencer (**FEFO**).\n\n" +
                "@img produtos-novo.png | Abra o produto (Editar) e ligue a flag Controla Lote para ativar a rastreabilidade FEFO.\n\n" +
                "Produtos vencidos ficam **bloqueados** para venda (um supervisor pode autorizar). Há relatórios e alerta de validade.",
                new[] { "lote", "validade", "fefo", "vencimento", "rastreabilidade" }),

            new AjudaArtigo("ent-pedidocompra", "Pedido de Compra",
                "O **Pedido de Compra** registra o que você vai comprar de um fornecedor, **antes** da nota chegar. Ele **não** mexe no estoque nem no financeiro — depois vira **Nota de Entrada**. Fica em **Entradas → Pedido de Compra**.\n\n" +
                "## Como usar\n" +
                "1. **+ Novo** → escolha o **Fornecedor** (lupa).\n" +
                "2. Lance os itens na grade (código ou nome, **Enter** avança).\n" +
                "3. Preencha **Condição de Pagamento**, desconto/frete e **Salve**.\n" +
                "4. Quando a compra se confirmar, **Gerar Nota de Entrada** — o pedido vira a nota (que aí sim dá entrada no estoque). O pedido fica **Convertido**.\n\n" +
                "## Dica\nUse **Clonar** para repetir um pedido parecido. Veja também **Nota de Entrada** e **Compra Rápida**.",
                new[] { "pedido de compra", "fornecedor", "comprar", "cotação", "nota de entrada" }),

            new AjudaArtigo("ent-comprarapida", "Compra Rápida (avulsa, sem nota)",
                "A **Compra Rápida** serve para uma compra **avulsa, sem nota fiscal**: dá **entrada no estoque** de um produto e **já quita o pagamento**, tudo num passo. Em **Entradas → Compra Rápida**.\n\n" +
                "@img ent-comprarapida.png | Escolha fornecedor (ou deixe avulso), produto, quantidade e custo; selecione a forma de pagamento e clique Registrar e pagar.\n\n" +
                "## Como usar\n" +
                "1. **Fornecedor** (opcional — vazio = avulso).\n" +
                "2. **Produto**, **Quantidade** e **Custo unitário**.\n" +
                "3. **Forma de pagamento** (e a **conta bancária**, se não for dinheiro).\n" +
                "4. **Registrar e pagar** — o estoque entra, o custo é atualizado e o pagamento já é baixado: **dinheiro sai do caixa**; **PIX/cartão/transferência saem do banco** escolhido.\n\n" +
                "## Diferença para a Nota de Entrada\nA Nota de Entrada completa tem série/número/chave, abas fiscais, parcelamento e transporte. A Compra Rápida é o **atalho** para o dia a dia (um produto, um pagamento).",
                new[] { "compra rápida", "avulsa", "sem nota", "entrada", "pagamento", "custo" }),

            new AjudaArtigo("ent-montagem", "Montagem / Composição (produzir)",
                "A **Montagem** produz um **produto composto** a partir dos seus **componentes**: baixa os componentes do estoque e dá **entrada no produto montado**. Em **Entradas → Montagem Composição**. (O produto precisa estar marcado como **Composição** no cadastro.)\n\n" +
                "@img ent-montagem.png | Escolha o produto composto e a quantidade, liste os componentes e Salve — os componentes saem e o produto montado entra.\n\n" +
                "## Como usar\n" +
                "1. **+ Novo** → escolha o **Produto (Composição)** e a **Quantidade**.\n" +
                "2. Confira/ajuste os **componentes** e a quantidade de cada um por unidade.\n" +
                "3. (Opcional) informe **Produzido por** — o colaborador que fez. Se ele **recebe por produção**, o valor entra na **Folha** dele.\n" +
                "4. **Salvar** — baixa os componentes e dá entrada no montado. **Desmontar** reverte (se o montado ainda não foi vendido).\n\n" +
                "## Produzir mais\n**Produzir mais** lança um novo lote na mesma ficha; **Duplicar** cria outra montagem copiando a receita.",
                new[] { "montagem", "composição", "produzir", "componente", "produção", "produzido por", "kit" }),

            new AjudaArtigo("ent-mde", "MD-e — baixar notas de compra da SEFAZ",
                "O **MD-e** (Manifestação do Destinatário) consulta na **SEFAZ** as **NF-e emitidas contra o seu CNPJ**, registra a **manifestação** e **importa** a nota como **Nota de Entrada** — sem precisar do arquivo XML do fornecedor. Em **Entradas → MD-e**.\n\n" +
                "@img ent-mde.png | Consultar SEFAZ baixa as notas emitidas contra você; manifeste e Importar dá entrada como Nota de Entrada.\n\n" +
                "## Como usar\n" +
                "1. **Consultar SEFAZ** — baixa as NF-e emitidas contra o seu CNPJ.\n" +
                "2. Selecione a nota e **Manifestar** — escolha **Ciência da Operação** ou **Confirmação da Operação** (as demais: Desconhecimento / Operação não Realizada, esta exige justificativa).\n" +
                "3. **Importar** — abre a **Nota de Entrada** já preenchida pelo XML (aí você confere e dá entrada no estoque). **Visualizar** mostra a DANFE e permite salvar o XML/PDF.\n\n" +
                "## Importante\nA SEFAZ só libera o **XML completo** depois da manifestação (**Ciência** ou **Confirmação**). Antes disso a nota vem como **resumo** — manifeste e consulte de novo.",
                new[] { "md-e", "mde", "manifestação", "destinatário", "sefaz", "nf-e", "importar", "xml", "compra" }),
        }),

        new("Fiscal — NFC-e / NF-e", "🧾", new[]
        {
            new AjudaArtigo("fiscal-config", "Configuração fiscal",
                "Em **Configurações → Empresa / Filial** ficam os dados fiscais: **certificado digital**, **CSC** (token da NFC-e), **série**, **próximo número** e a **impressora** do cupom.\n\n" +
                "@img empresa-docfiscal.png | Na aba Documento Fiscal ficam o certificado, o CSC da NFC-e, a série e a impressora.\n\n" +
                "Sem certificado e CSC válidos a NFC-e não é autorizada. Mantenha o certificado dentro da validade (o topo da tela mostra os dias restantes).",
                new[] { "fiscal", "certificado", "csc", "configuração", "série", "nfc-e" }),

            new AjudaArtigo("fiscal-nfce", "Emitir NFC-e",
                "A NFC-e é emitida **automaticamente** ao finalizar a venda no PDV. O sistema reserva o número, transmite à SEFAZ e, se autorizada, imprime o cupom (DANFE NFC-e).\n\n" +
                "@img cupomfiscal-acoes.png | Em Cupom Fiscal ficam todos os cupons emitidos. Aqui você reimprime, salva XML, imprime em A4 ou cancela.\n\n" +
                "## Se não autorizar\nO sistema mostra o motivo traduzido (veja **Entendendo as rejeições**). Corrija e tente de novo.\n\n" +
                "## PDV não fiscal (MEI)\nSe o PDV estiver em modo **não fiscal**, a venda sai como **DNF** (documento não fiscal) — sem NFC-e, mas ainda baixando estoque e lançando no caixa/financeiro.",
                new[] { "nfc-e", "emitir", "cupom fiscal", "danfe", "sefaz", "dnf" }),

            new AjudaArtigo("fiscal-cancelar", "Cancelar NFC-e",
                "Pela lista de **Cupom Fiscal** (Saídas), selecione a nota e **cancele** — dentro do prazo legal (geralmente poucos minutos após a autorização).\n\n" +
                "@img cupomfiscal-cancelar.png | Selecione o cupom (NFC-e) e clique em Cancelar, dentro do prazo legal.\n\n" +
                "O sistema pede uma **justificativa** (mín. 15 caracteres) e confirma o cancelamento junto à SEFAZ.\n\n" +
                "## Cancelar desfaz a VENDA inteira\nQuando a SEFAZ aprova o cancelamento, o sistema **desfaz a venda toda** num passo só: **devolve o estoque**, **estorna o caixa/banco** (inclusive o recebimento à vista e o cartão) e **remove os títulos** (Contas a Receber). A venda fica como **Cancelada**. Por isso, se já houver um recebimento a prazo **baixado**, o sistema pede para **estornar o recebimento antes**.\n\n" +
                "## Fora do prazo\nFora do prazo a SEFAZ **não permite** cancelar; nesse caso o caminho é a **devolução** (que gera crédito e devolve o estoque).",
                new[] { "cancelar", "nfc-e", "cancelamento", "prazo", "cancela venda", "estorno", "estoque", "justificativa" }),

            new AjudaArtigo("fiscal-rejeicoes", "Entendendo as rejeições",
                "Quando a SEFAZ rejeita, o sistema **traduz** o erro para linguagem simples: **o que houve**, **qual produto/campo** e **onde corrigir**.\n\n" +
                "## Causas comuns\n• Cadastro do produto incompleto (NCM, CFOP, CST/CSOSN).\n• Certificado vencido ou CSC errado.\n• Dados do cliente inválidos (CPF/CNPJ).\n\n" +
                "Corrija o apontado e reemita.",
                new[] { "rejeição", "erro", "sefaz", "rejeitada", "corrigir" }),

            new AjudaArtigo("fiscal-serie-caixa", "Série por caixa e numeração",
                "Quando há **vários PDVs**, cada caixa usa uma **série própria** de NFC-e para não haver número duplicado: série do caixa = **série base + (número do caixa − 1)**.\n\n" +
                "@img fiscal-serie.png | A série da NFC-e deste caixa aparece aqui (série base + número do caixa − 1).\n\n" +
                "A numeração é **atômica** (reservada antes de emitir), então mesmo com dois caixas vendendo ao mesmo tempo não há colisão. No **caixa compartilhado**, os PCs usam a **mesma** série (caixa nº 1) com segurança.",
                new[] { "série", "numeração", "nfc-e", "caixa", "duplicado", "multi-caixa" }),

            new AjudaArtigo("fiscal-nfse", "Emitir NFS-e (nota de serviço)",
                "A **NFS-e** é a nota fiscal de **serviço** (padrão **Nacional**). Diferente da NFC-e/NF-e (que são de **produtos**), ela formaliza a prestação de um serviço. Fica em **Saídas → NFS-e (Serviços)**.\n\n" +
                "@img fiscal-nfse.png | Informe o item LC 116, a discriminação e o valor; confira os totais e clique Emitir NFS-e. O tomador é opcional.\n\n" +
                "## Emitir (Nova NFS-e)\n" +
                "1. Confira **Série** e **Competência (mês/ano)**.\n" +
                "2. (Opcional) **Selecionar cliente** como **tomador** — pode emitir **sem tomador** (consumidor não identificado).\n" +
                "3. No card **Serviço**: informe o **item de serviço LC 116** (botão **Buscar…**), o **município da prestação** e a **discriminação**. Dá para puxar de um serviço cadastrado (**Do cadastro…**) ou de um documento (**De documento…**).\n" +
                "4. Em **Valores**: **valor do serviço**, **alíquota ISS**, deduções/desconto, **exigibilidade** e, se for o caso, **ISS retido pelo tomador**.\n" +
                "5. Confira o card **Totais** e clique **Emitir NFS-e**. Autorizada, ela oferece imprimir o **DANFSE**.\n\n" +
                "## Obrigatórios\n**Valor do serviço**, **código LC 116** e **discriminação**. Sem eles o sistema não emite.\n\n" +
                "## Cadastro de serviços\nEm **Cadastros → Serviços** você cadastra cada serviço com nome, preço e os campos fiscais: **item LC 116** (com Buscar), **alíquota ISS** e **cód. de tributação municipal**. Assim, ao emitir, basta **Do cadastro…** que ele já preenche tudo.\n\n" +
                "## Onde ficam as emitidas\nEm **NFS-e (Serviços)** a lista traz número, tomador, valor, ISS e situação. Ali você **reimprime o DANFSE**, **cancela** (com justificativa de 15+ caracteres) e **atualiza**.",
                new[] { "nfs-e", "nfse", "serviço", "iss", "lc116", "lc 116", "danfse", "tomador", "nacional", "cadastro de serviço" }),
        }),

        new("Vendas e Faturamento", "🧾", new[]
        {
            new AjudaArtigo("venda-pedido-faturamento", "Pedido de Venda e Faturamento (NF-e)",
                "Na retaguarda, a venda segue uma cadeia: **Orçamento → Pedido de Venda → Faturamento**. Cada etapa gera a próxima.\n\n" +
                "@img saida-faturamento.png | No Faturamento (tela da NF-e): Importar traz um pedido/orçamento; confira os dados fiscais e Salve; na listagem, Emitir NF-e gera a nota.\n\n" +
                "## Pedido de Venda\nRegistra o pedido do cliente (itens, vendedor, condição de pagamento) **sem emitir nota**. Em **Saídas → Pedido de Venda**: lance os itens, **Salve** e, quando for faturar, **Faturar**.\n\n" +
                "## Faturamento (a tela da NF-e)\nEm **Saídas → Faturamento** é onde a venda vira **documento fiscal**:\n" +
                "• **Importar** traz um Orçamento/Pré-Venda/Pedido em aberto.\n" +
                "• Confira as abas: **Produtos** (com CFOP/CST), **Totalização**, **Parcelamento**, **Transporte** e **Outros**.\n" +
                "• **Salve** e, na listagem, **Emitir NF-e** — gera a **NF-e (55)** ou **NFC-e (65)**, **baixa o estoque** e lança as **contas a receber** (à vista nasce paga no caixa; a prazo gera parcelas).\n" +
                "• Dá para **DANFE**, **Cancelar NF-e** e **Carta de Correção** (só NF-e 55).\n\n" +
                "## MEI\nPara **MEI**, o Faturamento não emite NF-e — funciona como documento que só efetiva a venda (estoque + financeiro).",
                new[] { "pedido de venda", "faturamento", "nf-e", "nfe", "emitir", "danfe", "carta de correção", "importar", "orçamento" }),

            new AjudaArtigo("venda-os", "Ordem de Serviço",
                "A **Ordem de Serviço (OS)** registra um atendimento técnico: o objeto/equipamento, o técnico, o problema e as **peças + serviços** aplicados. Em **Saídas → Ordem de Serviço**.\n\n" +
                "@img saida-os.png | Registre as peças e os serviços, controle o Status da OS e, quando pronto, Faturar gera a nota.\n\n" +
                "## Como usar\n" +
                "1. **Novo** → escolha **Cliente** e **Vendedor**.\n" +
                "2. Preencha os **Dados da OS**: **Técnico**, **Objeto / Equipamento**, **Problema Relatado** e o **Status da OS** (**Em Aberto**, **Em Andamento**, **Finalizada**, **Cancelada**).\n" +
                "3. Lance **peças** (digitando na grade) e **serviços / mão de obra** (**+ Serviço**).\n" +
                "4. **Salvar**. Dá para anexar **Fotos do Objeto** e **Imprimir** a OS.\n" +
                "5. Quando concluir, **Faturar** gera o documento de **Faturamento** (NF-e dos produtos + NFS-e dos serviços, se houver).\n\n" +
                "## Importante\nA OS em si **não** baixa estoque nem gera financeiro — isso acontece quando você **Fatura**.",
                new[] { "ordem de serviço", "os", "técnico", "conserto", "assistência", "peças", "mão de obra", "status" }),
        }),

        new("Relatórios", "🖨\uFE0F", new[]
        {
            new AjudaArtigo("relatorios-central", "Central de Relatórios",
                "O menu **Relatórios** reúne os relatórios em PDF, separados por categoria: **Cadastros**, **Estoque**, **Entradas**, **Saídas** e **Financeiro**.\n\n" +
                "@img rel-central.png | Escolha o período no topo, ache o relatório e clique Gerar PDF. Alguns pedem filtros antes.\n\n" +
                "## Como gerar\n" +
                "1. Abra a categoria (ex.: **Saídas**).\n" +
                "2. No topo, escolha o **período** — datas **De/Até** ou um **Período rápido** (Este mês, Mês passado, Últimos 3/6/12 meses, Este ano).\n" +
                "3. Ache o relatório (cada card é um) e clique **Gerar PDF**.\n" +
                "4. Alguns relatórios abrem antes uma janela de **Filtros** (pessoa, vendedor, grupo, situação, faixa de valor, ordenação e **Analítico/detalhado × Sintético/resumido**).\n\n" +
                "## Exemplos\n" +
                "• **Saídas:** Faturamentos, Itens Vendidos, Lucratividade, Curva ABC, Vendas por Vendedor/Cliente/Dia, Devoluções, Comissões.\n" +
                "• **Financeiro:** Contas a Receber/Pagar, Fluxo de Caixa, DRE Simples, Inadimplência, Folha de Pagamento.\n" +
                "• **Estoque:** Estoque atual, Estoque Mínimo, Curva ABC, Validade (a vencer/vencidos), por Depósito.\n\n" +
                "## Saída\nTudo sai em **PDF**, que **abre no visualizador** do Windows — de lá você imprime ou salva.",
                new[] { "relatório", "relatórios", "pdf", "período", "gerar", "analítico", "sintético", "dre", "curva abc" }),
        }),

        new("Locação de Equipamentos", "🚜", new[]
        {
            new AjudaArtigo("loc-visao-geral", "Como funciona a Locação (comece aqui)",
                "O módulo **Locação** é para quem **aluga itens** (equipamentos, andaimes, máquinas, utensílios…). Ele controla o que está alugado, para quem, por quanto e **gera a cobrança** — tudo ligado ao Financeiro do Gestão.\n\n" +
                "@img loc-painel.png | O módulo Locação no menu à esquerda: Painel, Itens Locados, Contratos, Faturas, Gerar Faturamento e Relatório. \"Como usar a Locação\" abre esta ajuda.\n\n" +
                "## O processo, do começo ao fim\n" +
                "Siga esta ordem — é o jeito mais simples de usar:\n" +
                "• **1. Cadastre os itens** que você aluga (uma vez só) — em **Itens Locados**.\n" +
                "• **2. Crie um contrato** para cada cliente/obra, com os itens e o valor por ciclo.\n" +
                "• **3. Registre a saída** dos itens ao entregar e a **devolução** quando voltarem (Movimentação).\n" +
                "• **4. Fature** (gere a cobrança) — de um contrato (**Gerar Fatura**) ou de vários ao mesmo tempo no fim do mês (**Gerar Faturamento**).\n" +
                "• **5. Receba** normalmente em **Financeiro → Contas a Receber**.\n\n" +
                "## Importante: locação NÃO é nota fiscal\n" +
                "A locação **não emite NFC-e/NF-e**. A cobrança sai como uma **fatura em PDF** para enviar ao cliente, e o valor entra no **Financeiro** (Contas a Receber) e nos relatórios. Cada **fatura emitida** vira **um Título a Receber**.\n\n" +
                "## Ligar ou desligar o módulo\n" +
                "O módulo é **opcional**. Para mostrar/ocultar o menu Locação vá em **Configurações → Empresa → aba Outros** e marque **\"Trabalha com locação\"**.\n\n" +
                "## Dica\n" +
                "Aperte **F1** em qualquer tela da Locação para abrir a ajuda exata daquele passo.",
                new[] { "locação", "locacao", "aluguel", "equipamento", "como funciona", "começar", "visão geral" }),

            new AjudaArtigo("loc-equipamentos", "1. Cadastrar os itens locados",
                "Antes de tudo, cadastre **o que você aluga**. Vá em **Locação → Itens Locados → Novo**.\n\n" +
                "@img loc-equipamento.png | Preencha descrição, unidade de cobrança, valor e quantidade em estoque. A disponibilidade (livre/locado) é calculada sozinha.\n\n" +
                "## O que preencher\n" +
                "• **Descrição do item** — o nome que aparece nos contratos e faturas (ex.: Betoneira 400 L).\n" +
                "• **Unidade de cobrança** — DIÁRIA, SEMANA, MÊS, HORA ou UN. É só a referência de como você costuma cobrar.\n" +
                "• **Valor unitário** — o preço daquele item por ciclo.\n" +
                "• **Quantidade em estoque** — **quantas unidades você tem**. O sistema calcula sozinho quantas estão **livres** ou **locadas** conforme os contratos ativos — você **não** controla isso na mão.\n" +
                "• **Marca / modelo** e **Placa / patrimônio** — opcionais, úteis para itens identificáveis.\n\n" +
                "## Você não precisa dar baixa de estoque\n" +
                "Ao colocar um item **do catálogo** num contrato, ele já conta como **locado**. Quando o contrato é encerrado (ou os itens são devolvidos), eles **voltam a ficar disponíveis** automaticamente.",
                new[] { "item", "equipamento", "catálogo", "cadastro", "estoque", "disponibilidade", "locado" }),

            new AjudaArtigo("loc-contrato", "2. Criar um contrato",
                "Em **Locação → Contratos → + Novo**. O contrato guarda **quem**, **quais itens** e **quanto** por ciclo.\n\n" +
                "@img loc-contrato.png | Preencha o cliente, a obra, a cobrança e os itens. Use \"Do catálogo\" para itens cadastrados e \"+ Item avulso\" para um item livre.\n\n" +
                "## Passo a passo\n" +
                "• **Emitente (locadora)** — a sua empresa (já vem selecionada).\n" +
                "• **Selecionar cliente** — escolha o locatário (ou cadastre na hora).\n" +
                "• **Obra / local** — onde os itens vão ficar (opcional, ajuda a identificar).\n" +
                "• **Cobrança** — MENSAL, SEMANAL ou DIÁRIA.\n" +
                "• **Dia de vencimento** — o dia do mês em que a fatura vence.\n" +
                "• **Início** e **Fim previsto**.\n\n" +
                "## O que marcar: \"Prazo indeterminado\"\n" +
                "• **Marque** quando **não há data para devolver** (aluguel que segue até o cliente avisar). O campo **Fim previsto** fica desligado.\n" +
                "• **Desmarque** quando há data certa — e aí informe o **Fim previsto**.\n\n" +
                "## Adicionar os itens\n" +
                "• **Do catálogo** — puxa um item já cadastrado. **Recomendado**: é o que controla a disponibilidade (livre/locado).\n" +
                "• **+ Item avulso** — digita um item \"na mão\", **sem** mexer no estoque. Use para algo pontual que você não quer cadastrar.\n" +
                "O **número do contrato** é gerado automático ao salvar. O total por ciclo é somado sozinho.\n\n" +
                "## Clonar (duplicar) um contrato\n" +
                "Na lista de contratos, selecione um e clique **Clonar**: abre uma **cópia** com os **mesmos itens**, porém **sem número** e **sem histórico** de saída/devolução, já como **Ativo** começando hoje. Ótimo para **renovar** ou repetir um contrato parecido — confira e salve.",
                new[] { "contrato", "cliente", "locatário", "prazo indeterminado", "catálogo", "avulso", "clonar", "duplicar", "renovar" }),

            new AjudaArtigo("loc-movimentacao", "3. Saída e devolução (movimentação)",
                "A movimentação registra **quando o item saiu** (foi entregue) e **quando voltou**. Abra pelo contrato: selecione-o na lista e clique **Movimentação**.\n\n" +
                "@img loc-movimentacao.png | Escolha a data, selecione as linhas e use Marcar saída / Marcar devolução. Limpar linha desfaz a marcação.\n\n" +
                "## Como usar\n" +
                "• Escolha a **Data do movimento** (quando saiu ou voltou).\n" +
                "• **Selecione as linhas** dos itens (segure Ctrl para marcar vários).\n" +
                "• **Marcar saída** — o item foi **entregue** ao cliente.\n" +
                "• **Marcar devolução** — o item **voltou**. (Se ainda não tinha saído, o sistema entende que saiu e voltou.)\n" +
                "• **Limpar linha** — apaga as datas daquela linha (corrige um engano).\n\n" +
                "## Encerrar automático\n" +
                "Quando **todos os itens** forem devolvidos, ao **Salvar** o sistema pergunta se quer **encerrar o contrato**. Encerrando, os itens **voltam a ficar disponíveis** no catálogo.\n\n" +
                "## Dica\n" +
                "Não precisa movimentar para faturar — a movimentação serve para **controle** (saber o que está na rua). Mas é ela que libera os itens quando tudo volta.",
                new[] { "movimentação", "saída", "devolução", "entrega", "encerrar", "liberar", "disponível" }),

            new AjudaArtigo("loc-fatura", "4. Faturar um contrato (gerar a cobrança)",
                "Faturar é **gerar a cobrança** de um período. Pelo contrato, selecione-o e clique **Gerar Fatura** (ou abra uma fatura em **Faturas de Locação**).\n\n" +
                "@img loc-fatura.png | Confira período e itens. \"Emitir\" gera o Título a Receber e trava a fatura; \"Salvar rascunho\" guarda sem cobrar ainda.\n\n" +
                "## O que conferir\n" +
                "• **Emissão** e **Vencimento** da cobrança.\n" +
                "• **Período – início/fim** da medição (o intervalo que está sendo cobrado).\n" +
                "• Os **itens** e o **total**.\n\n" +
                "## O que marcar: \"Sem período\"\n" +
                "• **Marque** para uma fatura **avulsa**, sem medição por período (um serviço pontual, uma taxa).\n" +
                "• **Desmarque** no caso normal (locação por período) e informe o período.\n\n" +
                "## Rascunho × Emitir\n" +
                "• **Salvar rascunho** — guarda a fatura **sem cobrar** (não gera título). Útil para revisar depois.\n" +
                "• **Emitir** — gera o **Título a Receber** no Financeiro e **trava** a fatura. A partir daí ela entra no fluxo de cobrança.\n" +
                "• **Gerar PDF** — a fatura em PDF para imprimir ou enviar ao cliente.\n" +
                "• **Transporte/Volumes** — campos opcionais (quantidade de volumes, transportadora) que saem no PDF.\n\n" +
                "## Depois de emitir\n" +
                "A fatura aparece em **Financeiro → Contas a Receber**. O recebimento é feito lá, como qualquer outra conta (dinheiro cai no caixa; PIX/cartão/boleto vão para o banco).",
                new[] { "fatura", "faturar", "medição", "emitir", "rascunho", "sem período", "título a receber", "pdf", "cobrança" }),

            new AjudaArtigo("loc-fatura-lote", "5. Faturar vários contratos de uma vez (lote)",
                "No fim do mês, em vez de faturar um por um, use **Locação → Gerar Faturamento**: ele cria a fatura de **todos os contratos ativos** de uma competência de uma só vez.\n\n" +
                "@img loc-fatura-lote.png | Escolha a competência e deixe marcados só os contratos a faturar. Os já faturados no mês vêm cinza e desmarcados.\n\n" +
                "## Passo a passo\n" +
                "• Escolha a **Competência** (o mês de referência).\n" +
                "• A lista mostra os **contratos ativos**, já com o valor por ciclo e a próxima medição.\n" +
                "• **Marque / desmarque** quais faturar. **Marcar todos** e **Desmarcar** ajudam.\n" +
                "• **Gerar selecionados** cria **e emite** todas as faturas de uma vez — cada uma vira um **Título a Receber**.\n\n" +
                "## O que NÃO marcar (evita cobrar duas vezes)\n" +
                "Os contratos **já faturados naquela competência** aparecem **cinza e desmarcados**. **Não marque** esses de novo — senão você gera **duas faturas** do mesmo mês. O rodapé mostra quantos já foram faturados.\n\n" +
                "## Dica\n" +
                "Faça o lote sempre na **mesma data do mês** (ex.: todo dia 1º). Se um contrato novo entrou no meio do mês, ele aparece na lista normalmente.",
                new[] { "lote", "faturamento", "competência", "gerar", "vários", "duplicar", "mensal", "fim do mês" }),

            new AjudaArtigo("loc-painel", "Painel e relatórios da Locação",
                "O **Painel de Locação** mostra, num olhar, como está o mês.\n\n" +
                "@img loc-painel.png | KPIs do mês (faturamento, recebido, a receber, vencido, contratos ativos e faturas) e os itens mais alugados.\n\n" +
                "## Os números do topo\n" +
                "• **Faturamento do mês** — total faturado na competência.\n" +
                "• **Recebido no mês** / **A receber** / **Vencido** — a situação da cobrança (vêm do Financeiro).\n" +
                "• **Contratos ativos** e **Faturas no mês**.\n\n" +
                "## Itens mais alugados\n" +
                "A barra mostra os itens com mais unidades locadas nos contratos ativos — ajuda a ver o que dá mais retorno e o que comprar mais.\n\n" +
                "## Relatório de Faturamento\nEm **Locação → Relatório de Faturamento** você gera um **PDF** do faturamento por período, para conferência ou para o contador.",
                new[] { "painel", "relatório", "kpi", "faturamento", "dashboard", "indicadores" }),
        }),

        new("Estação e Multi-caixa", "🖥\uFE0F", new[]
        {
            new AjudaArtigo("estacao-caixa", "Estação / número do caixa",
                "Cada computador é uma **estação** e tem um **número de caixa**. Configure em **Configurações → Gerenciador de Banco de Dados → Estação / Caixa**.\n\n" +
                "@img estacao-numero.png | Defina o número do caixa deste computador (define a série da NFC-e e separa a sessão).\n\n" +
                "## O que define\n• O **número** separa a sessão de caixa e define a **série** da NFC-e deste PC.\n• A **impressora do cupom** pode ser própria de cada PC.\n\n" +
                "## Compartilhar o caixa\nMarque **\"Compartilhar o caixa\"** para este PC entrar no caixa único (nº 1) junto com outros. Veja o artigo **Caixa compartilhado**.",
                new[] { "estação", "caixa", "número", "terminal", "impressora", "série" }),
        }),

        new("Configurações e manutenção", "⚙\uFE0F", new[]
        {
            new AjudaArtigo("cfg-backup", "Backup automático",
                "No **Gerenciador de Banco de Dados** o sistema faz **backup 1× por dia** (após o login) e a cada 60 min, guardando em **C:\\QuaviVex\\Backups** por N dias.\n\n" +
                "@img backup.png | O backup é automático 1×/dia; Fazer backup agora gera na hora. Ligue também a 2ª cópia externa.\n\n" +
                "## 2ª cópia (recomendado)\nLigue a **cópia externa** para guardar uma segunda cópia em **nuvem, rede ou pendrive** — proteção contra perda do PC.",
                new[] { "backup", "cópia", "segurança", "restaurar", "banco" }),

            new AjudaArtigo("cfg-recuperar", "Recuperar banco / senha do PostgreSQL",
                "Se o sistema não conectar ao banco:\n" +
                "• Use **Localizar banco** na tela de conexão para reapontar o servidor.\n" +
                "• O utilitário **RecuperarBanco.exe** (executar como administrador) **reseta a senha** do PostgreSQL sem reinstalar.\n\n" +
                "Em estação (rede), confira o **IP do servidor** na conexão.",
                new[] { "recuperar", "senha", "postgresql", "conexão", "banco", "não conecta" }),

            new AjudaArtigo("cfg-importar", "Importar dados (migração)",
                "Em **Configurações → Importar Dados** você migra de um sistema antigo via **CSV**: Clientes, Fornecedores, Produtos e Contas a Receber/Pagar, com **de-para** de colunas. O saldo inicial de estoque entra pelo kardex.\n\n" +
                "@img importar.png | Escolha o tipo de dado, baixe o modelo, selecione o CSV, ligue as colunas e clique em Importar.",
                new[] { "importar", "migração", "csv", "de-para", "dados" }),

            new AjudaArtigo("cfg-licenca", "Assinatura / Ativação",
                "Em **Configurações → Assinatura / Ativação**. O sistema tem **7 dias de avaliação** e depois exige assinatura (mensal ou anual).\n\n" +
                "@img ativacao.png | Após pagar, informe o e-mail da compra e clique em Ativar (ou Renovar assinatura). A liberação é automática.\n\n" +
                "O estado da licença aparece no título da janela (dias restantes / vencida). Após ativar, o acesso é liberado normalmente.",
                new[] { "assinatura", "licença", "ativação", "avaliação", "trial" }),

            new AjudaArtigo("cfg-permissoes", "Usuários e permissões",
                "Em **Permissões**:\n" +
                "• **Usuários** — crie um login por pessoa (nome, senha, grupo).\n• **Grupos** — defina o que cada grupo pode ver/fazer (módulos, baixar título, devolução, configurações, etc.).\n\n" +
                "@img usuarios-novo.png | Em Permissões → Usuários, clique em Novo para criar um login por pessoa.\n\n" +
                "Dê a cada operador só o necessário. Algumas permissões sensíveis (ex.: Expedição) **nascem bloqueadas** em bancos já existentes — libere para quem precisa.",
                new[] { "permissão", "usuário", "grupo", "acesso", "bloqueado" }),

            new AjudaArtigo("cfg-auditoria", "Auditoria (trilha de ações)",
                "Em **Configurações → Auditoria** você consulta **quem fez o quê e quando** no sistema — login, cancelamentos, baixas, alteração de preço, estorno, mudanças de estoque e permissões.\n\n" +
                "@img cfg-auditoria.png | Filtre por usuário, módulo, ação e período; a grade mostra data/hora, usuário, módulo, ação e descrição.\n\n" +
                "## Como usar\nEscolha os filtros (**Usuário**, **Módulo**, **Ação**, **De/Até**) e clique **Buscar**. A trilha é **só consulta** (ninguém edita o histórico) e mostra os registros mais recentes. Útil para investigar um lançamento estranho e saber quem o fez.",
                new[] { "auditoria", "trilha", "log", "histórico", "quem fez", "segurança" }),
        }),

        new("Auxiliares e Fiscal", "🧩", new[]
        {
            new AjudaArtigo("aux-boletos", "Boletos e Pix (cobrança)",
                "Em **Auxiliares → Gerenciador de Boletos** você acompanha as cobranças por **Pix** e **boleto** e **gera um Pix com QR Code** para o cliente pagar.\n\n" +
                "@img aux-boletos.png | + Gerar Pix cria a cobrança com QR; Ver QR / Copiar pega o código para enviar ao cliente.\n\n" +
                "## Gerar um Pix\nClique **+ Gerar Pix** — ele usa a **conta bancária com chave Pix** cadastrada (Financeiro → Contas Bancárias) e cria o **QR Code**. Em **Ver QR / Copiar** você copia o \"Pix copia e cola\" para mandar ao cliente. Quando o cliente paga, você confirma o recebimento. A lista mostra o **status** de cada cobrança.",
                new[] { "boleto", "pix", "cobrança", "qr code", "qr", "receber" }),

            new AjudaArtigo("aux-xmls", "Importar / Gerenciar XMLs",
                "Em **Auxiliares → Download XMLs** você **importa e lê** arquivos **XML** de NF-e que já estão no computador (um arquivo ou uma pasta inteira).\n\n" +
                "@img aux-xmls.png | Importar XMLs / Importar Pasta trazem os arquivos; Abrir XML mostra a DANFE do selecionado.\n\n" +
                "## Importante\nEsta tela **lê XMLs locais** (que você já tem). Para **baixar** as notas de compra **direto da SEFAZ**, use **Entradas → MD-e**.",
                new[] { "xml", "importar", "nf-e", "danfe", "arquivo" }),

            new AjudaArtigo("aux-sped", "SPED Fiscal e Contribuições",
                "Em **Auxiliares → SPED Fiscal** e **SPED Contribuições** você **gera o arquivo** da obrigação acessória de uma competência (mês/ano) para o **contador** validar no **PVA**.\n\n" +
                "@img aux-sped.png | Escolha Mês/Ano, clique Gerar SPED (mostra a prévia) e Salvar arquivo para exportar o .txt.\n\n" +
                "## Como usar\n1. Escolha **Mês** e **Ano**.\n2. **Gerar SPED** — monta o arquivo e mostra uma **prévia**.\n" +
                "3. **Salvar arquivo** — exporta o **.txt** para enviar ao contador.\n" +
                "O **SPED Fiscal** é a EFD ICMS/IPI; o **SPED Contribuições** é o PIS/COFINS. Observação: versão inicial — cobre as **saídas** (NF-e/NFC-e autorizadas); entradas entram em breve.",
                new[] { "sped", "fiscal", "contribuições", "efd", "pis", "cofins", "icms", "contador", "pva" }),

            new AjudaArtigo("aux-mdfe", "MDF-e (manifesto de carga)",
                "O **MDF-e** é o **Manifesto de Documentos Fiscais** — exigido no **transporte** de carga (agrupa as NF-e de uma viagem). Em **Saídas → MDF-e**.\n\n" +
                "@img sai-mdfe.png | Emita com Novo MDF-e, imprima o DAMDFE e, ao fim da viagem, Encerre (obrigatório).\n\n" +
                "## Fluxo\n1. **Novo MDF-e** — informe percurso, veículo e condutor (dos **Veículos e Condutores**) e as NF-e da carga.\n" +
                "2. **DAMDFE** — imprime/visualiza o PDF que vai com o motorista.\n" +
                "3. **Encerrar** — ao terminar a viagem (**obrigatório** depois da entrega).\n" +
                "4. **Cancelar** — com justificativa (15+ caracteres), dentro do prazo. **Incluir Condutor** adiciona motorista a um MDF-e autorizado.",
                new[] { "mdf-e", "mdfe", "manifesto", "carga", "transporte", "damdfe", "encerrar", "frota" }),

            new AjudaArtigo("aux-agenda", "Agenda",
                "Em **Auxiliares → Agenda** você anota **compromissos** da loja (entregas, visitas, lembretes) e acompanha o que está pendente ou concluído.\n\n" +
                "@img aux-agenda.png | + Novo cria um compromisso (data, hora, descrição); Concluir marca como feito.\n\n" +
                "Use **+ Novo** para lançar (data, hora, compromisso, descrição), **Concluir** para marcar como feito e **Excluir** para remover. É um lembrete simples do dia a dia.",
                new[] { "agenda", "compromisso", "lembrete", "tarefa", "calendário" }),

            new AjudaArtigo("aux-fiscais", "Tabelas fiscais (CFOP, NCM, CEST, Naturezas, Tributações)",
                "No menu **Auxiliares** há as tabelas que alimentam a parte fiscal. Elas se dividem em dois tipos.\n\n" +
                "@img aux-fiscais.png | CFOP, NCM e CEST são listas de consulta; Naturezas e Tributações são cadastros seus.\n\n" +
                "## Listas de consulta (você só pesquisa)\n" +
                "• **Relação CFOP** — lista fixa dos códigos de operação.\n" +
                "• **Relação NCM** — classificação de mercadorias (botão **Atualizar da Receita**).\n" +
                "• **Relação CEST** — para substituição tributária (reimportável).\n" +
                "Use a busca para achar o código certo ao cadastrar um produto.\n\n" +
                "## Cadastros seus (Novo/Editar/Excluir)\n" +
                "• **Naturezas de Operação** — as naturezas que aparecem na NF-e (ex.: \"Venda de mercadoria\").\n" +
                "• **Tributações** — as regras de imposto que você aplica aos produtos.",
                new[] { "cfop", "ncm", "cest", "natureza", "tributação", "fiscal", "tabela", "consulta", "nf-e" }),
        }),
    };

    /// <summary>
    /// Finds the article whose Id equals the given id, or returns null if there is none. A null id
    /// returns null at once, without a scan. Otherwise it scans Categorias in order, flattening
    /// each category's Artigos, and returns the first match. The string == operator is ordinal and
    /// case-sensitive, unlike the case-insensitive keys of TelaParaArtigo. For example,
    /// Buscar("fiscal-cancelar") returns the cancellation article from the fiscal category, while
    /// Buscar("Fiscal-Cancelar") and Buscar("") both return null. The lookup is linear in the total
    /// number of articles; nothing is indexed.
    /// </summary>
    public static AjudaArtigo? Buscar(string id)
        => id is null ? null : Categorias.SelectMany(c => c.Artigos).FirstOrDefault(a => a.Id == id);

    /// <summary>
    /// Every article from every category, flattened in declaration order: all of the first
    /// category's articles, then the second's, and so on. Each access builds a new deferred query
    /// over Categorias instead of a stored list, so callers that enumerate it more than once run
    /// the flattening again each time.
    /// </summary>
    public static IEnumerable<AjudaArtigo> Todos => Categorias.SelectMany(c => c.Artigos);

    /// <summary>
    /// Mapa da tela (Tela.Codigo, ex.: "ent.notaentrada", "sai.cupomfiscal") → id do artigo a abrir no F1.
    /// </summary>
    public static readonly Dictionary<string, string> TelaParaArtigo =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Início
            ["home"] = "inicio-visao-geral",

            // Entradas / Estoque
            ["ent.pedidocompra"] = "ent-pedidocompra",
            ["ent.comprarapida"] = "ent-comprarapida",
            ["ent.composicao"] = "ent-montagem",
            ["ent.mde"] = "ent-mde",
            // Saídas (faturamento)
            ["sai.pedidovenda"] = "venda-pedido-faturamento",
            ["sai.faturamento"] = "venda-pedido-faturamento",
            ["sai.orcamentos"] = "pdv-orcamento",
            ["sai.os"] = "venda-os",
            ["sai.nfse"] = "fiscal-nfse",
            ["sai.notaservico"] = "fiscal-nfse",
            ["cad.servicos"] = "fiscal-nfse",
            // Relatórios
            ["rel.cadastros"] = "relatorios-central",
            ["rel.estoque"] = "relatorios-central",
            ["rel.entradas"] = "relatorios-central",
            ["rel.saidas"] = "relatorios-central",
            ["rel.financeiro"] = "relatorios-central",

            // PDV / Caixa
            ["pdv.abrir"] = "pdv-visao-geral",
            ["fin.caixa"] = "caixa-visao-geral",

            // Financeiro
            ["fin.pagar"] = "fin-contas-pagar",
            ["fin.receber"] = "fin-contas-receber",
            ["fin.comissoes"] = "fin-comissoes",
            ["fin.comparativos"] = "fin-comparativos",
            ["fin.volumevendas"] = "fin-distribuicao",
            ["fin.recorrentes"] = "fin-recorrentes",
            ["fin.bancaria"] = "fin-bancaria",
            ["fin.contas"] = "fin-bancaria",
            ["fin.conciliacao"] = "fin-conciliacao",

            // Cadastros
            ["cad.produtos"] = "cad-produtos",
            ["cad.clientes"] = "cad-clientes",
            ["cad.etiquetas"] = "cad-etiquetas",
            ["cad.colaboradores"] = "rh-colaboradores",
            ["cad.tabelaspreco"] = "venda-tabelas-preco",
            ["cad.fornecedores"] = "cad-fornecedores",
            ["cad.transportadoras"] = "cad-transportadoras",
            ["cad.vendedores"] = "cad-vendedores",
            ["cad.veiculos"] = "cad-veiculos",
            ["cad.categorias"] = "cad-grupos",
            ["cad.formaspagto"] = "cad-formaspagto",
            ["cad.vencimentos"] = "cad-validade",

            // Auxiliares
            ["aux.boletos"] = "aux-boletos",
            ["aux.xmls"] = "aux-xmls",
            ["aux.spedfiscal"] = "aux-sped",
            ["aux.spedcontrib"] = "aux-sped",
            ["sai.mdfe"] = "aux-mdfe",
            ["aux.agenda"] = "aux-agenda",
            ["aux.cfop"] = "aux-fiscais",
            ["aux.ncm"] = "aux-fiscais",
            ["aux.cest"] = "aux-fiscais",
            ["aux.naturezas"] = "aux-fiscais",
            ["aux.tributacoes"] = "aux-fiscais",
            ["cfg.auditoria"] = "cfg-auditoria",

            // RH / Folha
            ["fin.folha"] = "rh-folha",

            // Vendas
            ["sai.promocoes"] = "venda-promocoes",

            // Multi-depósito / transferência
            ["cad.depositos"] = "multideposito",
            ["ent.notaentrada"] = "ent-nota-entrada",
            ["ent.inventario"] = "ent-inventario",
            ["ent.transferencia"] = "multideposito",

            // Devolução / Expedição
            ["sai.devolucao"] = "pdv-devolucao",
            ["sai.expedicao"] = "pdv-entrega",

            // Cupom fiscal
            ["sai.cupomfiscal"] = "fiscal-nfce",

            // Locação de equipamentos
            ["loc.painel"] = "loc-painel",
            ["loc.equipamentos"] = "loc-equipamentos",
            ["loc.contratos"] = "loc-contrato",
            ["loc.faturas"] = "loc-fatura",
            ["loc.faturamento"] = "loc-fatura-lote",
            ["loc.relatorios"] = "loc-painel",
            ["loc.ajuda"] = "loc-visao-geral",

            // Configurações
            ["cfg.empresa"] = "fiscal-config",
            ["cfg.bancodados"] = "cfg-backup",
            ["cfg.importar"] = "cfg-importar",
            ["cfg.assinatura"] = "cfg-licenca",
            ["per.usuarios"] = "cfg-permissoes",
            ["per.grupos"] = "cfg-permissoes",
        };
}

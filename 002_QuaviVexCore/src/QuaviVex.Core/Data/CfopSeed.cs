namespace QuaviVex.Core.Data;

/// <summary>Tabela de CFOP (Convênio s/nº de 1970, Ajuste SINIEF 07/01) com os códigos mais usados
/// no varejo. Tipo: 1/2/3 = Entrada, 5/6/7 = Saída.</summary>
public static class CfopSeed
{
    private const string Tabela = @"
1101|Compra para industrialização ou produção rural
1102|Compra para comercialização
1111|Compra para industrialização de mercadoria recebida anteriormente em consignação industrial
1113|Compra para comercialização, de mercadoria recebida anteriormente em consignação mercantil
1116|Compra para industrialização ou produção rural originada de encomenda para recebimento futuro
1117|Compra para comercialização originada de encomenda para recebimento futuro
1124|Industrialização efetuada por outra empresa
1151|Transferência para industrialização ou produção rural
1152|Transferência para comercialização
1201|Devolução de venda de produção do estabelecimento
1202|Devolução de venda de mercadoria adquirida ou recebida de terceiros
1253|Compra de energia elétrica por estabelecimento comercial
1303|Aquisição de serviço de comunicação por estabelecimento comercial
1353|Aquisição de serviço de transporte por estabelecimento comercial
1401|Compra para industrialização em operação com mercadoria sujeita ao regime de substituição tributária
1403|Compra para comercialização em operação com mercadoria sujeita ao regime de substituição tributária
1407|Compra de mercadoria para uso ou consumo cuja mercadoria está sujeita ao regime de substituição tributária
1409|Transferência para comercialização em operação com mercadoria sujeita ao regime de substituição tributária
1410|Devolução de venda de produção do estabelecimento em operação com produto sujeito ao regime de substituição tributária
1411|Devolução de venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária
1551|Compra de bem para o ativo imobilizado
1552|Transferência de bem do ativo imobilizado
1556|Compra de material para uso ou consumo
1557|Transferência de material para uso ou consumo
1603|Ressarcimento de ICMS retido por substituição tributária
1651|Compra de combustível ou lubrificante para industrialização subsequente
1652|Compra de combustível ou lubrificante para comercialização
1653|Compra de combustível ou lubrificante por consumidor ou usuário final
1901|Entrada para industrialização por encomenda
1902|Retorno de mercadoria remetida para industrialização por encomenda
1903|Entrada de mercadoria remetida para industrialização e não aplicada no referido processo
1904|Retorno de remessa para venda fora do estabelecimento
1908|Entrada de bem por conta de contrato de comodato
1909|Retorno de bem remetido por conta de contrato de comodato
1910|Entrada de bonificação, doação ou brinde
1911|Entrada de amostra grátis
1912|Entrada de mercadoria ou bem recebido para demonstração
1913|Retorno de mercadoria ou bem remetido para demonstração
1915|Entrada de mercadoria ou bem recebido para conserto ou reparo
1916|Retorno de mercadoria ou bem remetido para conserto ou reparo
1917|Entrada de mercadoria recebida em consignação mercantil ou industrial
1918|Devolução de mercadoria remetida em consignação mercantil ou industrial
1920|Entrada de vasilhame ou sacaria
1921|Retorno de vasilhame ou sacaria
1922|Lançamento efetuado a título de simples faturamento decorrente de compra para recebimento futuro
1923|Entrada de mercadoria recebida do vendedor remetente, em venda à ordem
1926|Lançamento efetuado a título de reclassificação de mercadoria decorrente de formação de kit ou de sua desagregação
1949|Outra entrada de mercadoria ou prestação de serviço não especificada
2101|Compra para industrialização ou produção rural
2102|Compra para comercialização
2152|Transferência para comercialização
2201|Devolução de venda de produção do estabelecimento
2202|Devolução de venda de mercadoria adquirida ou recebida de terceiros
2353|Aquisição de serviço de transporte por estabelecimento comercial
2403|Compra para comercialização em operação com mercadoria sujeita ao regime de substituição tributária
2411|Devolução de venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária
2551|Compra de bem para o ativo imobilizado
2556|Compra de material para uso ou consumo
2910|Entrada de bonificação, doação ou brinde
2911|Entrada de amostra grátis
2915|Entrada de mercadoria ou bem recebido para conserto ou reparo
2916|Retorno de mercadoria ou bem remetido para conserto ou reparo
2949|Outra entrada de mercadoria ou prestação de serviço não especificada
3101|Compra para industrialização
3102|Compra para comercialização
3551|Compra de bem para o ativo imobilizado
3556|Compra de material para uso ou consumo
3949|Outra entrada de mercadoria ou prestação de serviço não especificada
5101|Venda de produção do estabelecimento
5102|Venda de mercadoria adquirida ou recebida de terceiros
5103|Venda de produção do estabelecimento, efetuada fora do estabelecimento
5104|Venda de mercadoria adquirida ou recebida de terceiros, efetuada fora do estabelecimento
5106|Venda de produção do estabelecimento que não deva por ele transitar
5109|Venda de produção do estabelecimento, destinada à Zona Franca de Manaus ou Áreas de Livre Comércio
5110|Venda de mercadoria, adquirida ou recebida de terceiros, destinada à Zona Franca de Manaus ou Áreas de Livre Comércio
5115|Venda de mercadoria adquirida ou recebida de terceiros, recebida anteriormente em consignação mercantil
5116|Venda de produção do estabelecimento originada de encomenda para entrega futura
5117|Venda de mercadoria adquirida ou recebida de terceiros, originada de encomenda para entrega futura
5118|Venda de produção do estabelecimento entregue ao destinatário por conta e ordem do adquirente originário, em venda à ordem
5119|Venda de mercadoria adquirida ou recebida de terceiros entregue ao destinatário por conta e ordem do adquirente originário, em venda à ordem
5120|Venda de mercadoria adquirida ou recebida de terceiros entregue ao destinatário pelo vendedor remetente, em venda à ordem
5124|Industrialização efetuada para outra empresa
5151|Transferência de produção do estabelecimento
5152|Transferência de mercadoria adquirida ou recebida de terceiros
5201|Devolução de compra para industrialização ou produção rural
5202|Devolução de compra para comercialização
5210|Devolução de compra para utilização na prestação de serviço
5401|Venda de produção do estabelecimento em operação com produto sujeito ao regime de substituição tributária, na condição de contribuinte substituto
5402|Venda de produção do estabelecimento de produto sujeito ao regime de substituição tributária, em operação entre contribuintes substitutos do mesmo produto
5403|Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituto
5405|Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituído
5409|Transferência de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária
5410|Devolução de compra para industrialização ou produção rural em operação com mercadoria sujeita ao regime de substituição tributária
5411|Devolução de compra para comercialização em operação com mercadoria sujeita ao regime de substituição tributária
5413|Devolução de mercadoria destinada ao uso ou consumo, em operação com mercadoria sujeita ao regime de substituição tributária
5551|Venda de bem do ativo imobilizado
5552|Transferência de bem do ativo imobilizado
5556|Devolução de compra de material de uso ou consumo
5557|Transferência de material de uso ou consumo
5602|Transferência de saldo credor de ICMS para outro estabelecimento da mesma empresa
5605|Transferência de saldo devedor de ICMS de outro estabelecimento da mesma empresa
5655|Venda de combustível ou lubrificante adquirido ou recebido de terceiros destinado à industrialização subsequente
5656|Venda de combustível ou lubrificante adquirido ou recebido de terceiros destinado a consumidor ou usuário final
5667|Venda de combustível ou lubrificante a consumidor ou usuário final estabelecido em outra unidade da Federação
5901|Remessa para industrialização por encomenda
5902|Retorno de mercadoria utilizada na industrialização por encomenda
5903|Retorno de mercadoria recebida para industrialização e não aplicada no referido processo
5904|Remessa para venda fora do estabelecimento
5908|Remessa de bem por conta de contrato de comodato
5909|Retorno de bem recebido por conta de contrato de comodato
5910|Remessa em bonificação, doação ou brinde
5911|Remessa de amostra grátis
5912|Remessa de mercadoria ou bem para demonstração
5913|Retorno de mercadoria ou bem recebido para demonstração
5915|Remessa de mercadoria ou bem para conserto ou reparo
5916|Retorno de mercadoria ou bem recebido para conserto ou reparo
5917|Remessa de mercadoria em consignação mercantil ou industrial
5918|Devolução de mercadoria recebida em consignação mercantil ou industrial
5920|Remessa de vasilhame ou sacaria
5921|Devolução de vasilhame ou sacaria
5922|Lançamento efetuado a título de simples faturamento decorrente de venda para entrega futura
5923|Remessa de mercadoria por conta e ordem de terceiros, em venda à ordem
5926|Lançamento efetuado a título de reclassificação de mercadoria decorrente de formação de kit ou de sua desagregação
5927|Lançamento efetuado a título de baixa de estoque decorrente de perda, roubo ou deterioração
5929|Lançamento efetuado em decorrência de emissão de documento fiscal relativo a operação ou prestação também registrada em equipamento Emissor de Cupom Fiscal - ECF
5933|Prestação de serviço tributado pelo ISSQN
5949|Outra saída de mercadoria ou prestação de serviço não especificado
6101|Venda de produção do estabelecimento
6102|Venda de mercadoria adquirida ou recebida de terceiros
6107|Venda de produção do estabelecimento, destinada a não contribuinte
6108|Venda de mercadoria adquirida ou recebida de terceiros, destinada a não contribuinte
6109|Venda de produção do estabelecimento, destinada à Zona Franca de Manaus ou Áreas de Livre Comércio
6110|Venda de mercadoria, adquirida ou recebida de terceiros, destinada à Zona Franca de Manaus ou Áreas de Livre Comércio
6117|Venda de mercadoria adquirida ou recebida de terceiros, originada de encomenda para entrega futura
6152|Transferência de mercadoria adquirida ou recebida de terceiros
6201|Devolução de compra para industrialização ou produção rural
6202|Devolução de compra para comercialização
6401|Venda de produção do estabelecimento em operação com produto sujeito ao regime de substituição tributária, na condição de contribuinte substituto
6403|Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituto
6404|Venda de mercadoria sujeita ao regime de substituição tributária, cujo imposto já tenha sido retido anteriormente
6409|Transferência de mercadoria adquirida ou recebida de terceiros, sujeita ao regime de substituição tributária
6411|Devolução de compra para comercialização em operação com mercadoria sujeita ao regime de substituição tributária
6551|Venda de bem do ativo imobilizado
6556|Devolução de compra de material de uso ou consumo
6910|Remessa em bonificação, doação ou brinde
6911|Remessa de amostra grátis
6912|Remessa de mercadoria ou bem para demonstração
6913|Retorno de mercadoria ou bem recebido para demonstração
6915|Remessa de mercadoria ou bem para conserto ou reparo
6916|Retorno de mercadoria ou bem recebido para conserto ou reparo
6917|Remessa de mercadoria em consignação mercantil ou industrial
6949|Outra saída de mercadoria ou prestação de serviço não especificado
7101|Venda de produção do estabelecimento
7102|Venda de mercadoria adquirida ou recebida de terceiros
7201|Devolução de compra para industrialização ou produção rural
7202|Devolução de compra para comercialização
7949|Outra saída de mercadoria ou prestação de serviço não especificado";

    /// <summary>Todos os CFOPs: (código de 4 dígitos, descrição, "Entrada" ou "Saída").</summary>
    public static IEnumerable<(string Codigo, string Descricao, string Tipo)> Todos() =>
        Tabela.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('|'))
            .Select(p => (p[0], p[1], p[0][0] <= '3' ? "Entrada" : "Saída"));
}

/*
 * Tests for business rules through static calculators and helpers, with no database setup or
 * collection: promo bag discounts, password hashing, barcodes, Pix BR Code, amounts in words,
 * IBS/CBS, CLT payroll, SPED text layout and license signature checks. Each test passes fixed
 * inputs and compares exact results, so any change in rounding or order shows up as a failing
 * value.
 */
using System.Security.Cryptography;
using System.Text;
using QuaviVex.Core;
using QuaviVex.Core.Cobrancas;
using QuaviVex.Core.Data;
using QuaviVex.Core.Fiscal;
using QuaviVex.Core.Licenca;
using QuaviVex.Core.Locacao;
using QuaviVex.Core.Utils;

namespace QuaviVex.Tests;

public class RegrasTests
{
    /// <summary>
    /// Builds an active rule with id 1 that buys qtd items for preco, in the given mode, with empty
    /// filter sets and max as the limit per product (0 by default).
    /// </summary>
    static SacolaCalculo.Regra Regra(int qtd, decimal preco, string modo = SacolaCalculo.ModoNormal, int max = 0)
        => new(1, "Promo", qtd, preco, modo, true, new HashSet<int>(), new HashSet<string>(), max);

    [Fact]
    public void SacolaCalculo_EscalonaPelasMaisCaras_ERateiaODesconto()
    {
        var itens = new[] { new SacolaCalculo.Item(1, null, 2, 10m, 99m), new SacolaCalculo.Item(2, null, 2, 12m, 99m) };
        var r = SacolaCalculo.Calcular(itens, new[] { Regra(3, 25m) }); // sacola 12+12+10 = 34 → 25; sobra 10 no normal
        // The discount of 9 is split in proportion to each product's share of the bag. 9 × 10 ÷ 34
        // ≈ 2.65 goes to the first product and 9 × 24 ÷ 34 ≈ 6.35 to the second.
        Assert.Equal(new[] { 2.65m, 6.35m }, r.Descontos);
        Assert.Equal(9m, r.Economia);
        Assert.Single(r.Sacolas);
    }

    [Theory]
    [InlineData(SacolaCalculo.ModoNormal, 0)]
    [InlineData(SacolaCalculo.ModoMenor, 5)]
    [InlineData(SacolaCalculo.ModoProporcional, 4)]  // 24 ÷ 3 × 2 = 16
    public void SacolaCalculo_SacolaIncompletaSegueOModo(string modo, int desconto)
    {
        // Two units of 10, or 20 in all, cannot fill a bag of 3. ModoNormal gives no discount,
        // ModoMenor with a price of 15 saves 20 − 15 = 5, and ModoProporcional charges 16, saving
        // 4.
        var r = SacolaCalculo.Calcular(new[] { new SacolaCalculo.Item(1, null, 2, 10m, 99m) },
            new[] { Regra(3, modo == SacolaCalculo.ModoMenor ? 15m : 24m, modo) });
        Assert.Equal(desconto, r.Economia);
    }

    [Fact]
    public void SacolaCalculo_MaximoPorProdutoETetoDaLinha()
    {
        var itens = new[] { new SacolaCalculo.Item(1, null, 3, 10m, 99m), new SacolaCalculo.Item(2, null, 1, 10m, 99m),
                            new SacolaCalculo.Item(3, null, 1, 10m, 1m) };
        // The first line offers 3 units, but max 1 lets each product add one unit, so the bag is
        // filled from all three lines.
        var r = SacolaCalculo.Calcular(itens, new[] { Regra(3, 20m, max: 1) }); // 1 de cada produto: 30 → 20
        Assert.Equal(new[] { 3.34m, 3.33m, 1m }, r.Descontos);            // a 3ª linha para no teto
    }

    [Fact]
    public void Seguranca_HashComSal_ConfereTambemOAntigo()
    {
        // Hashing the same password twice gives different results, yet Confere accepts both.
        // Letter case in the password matters.
        Assert.NotEqual(Seguranca.Hash("admin"), Seguranca.Hash("admin"));   // mesma senha, hashes diferentes
        Assert.True(Seguranca.Confere("admin", Seguranca.Hash("admin")));
        Assert.False(Seguranca.Confere("Admin", Seguranca.Hash("admin")));
        // A stored legacy 64-hex-digit digest is still accepted for the matching password. An
        // uppercase digest with another password is refused.
        Assert.True(Seguranca.Confere("admin", "8c6976e5b5410415bde908bd4dee15dfb167a9c873fc4bb8a81f6f2ab448a918"));   // SHA256 já gravado
        Assert.False(Seguranca.Confere("Admin", "8C6976E5B5410415BDE908BD4DEE15DFB167A9C873FC4BB8A81F6F2AB448A918"));
    }

    [Fact]
    public void CodigoBarras_DigitoInternoEFiscal()
    {
        // The two codes differ only in the last digit, so Valido is checking the check digit.
        Assert.True(CodigoBarras.Valido("7891000315507"));
        Assert.False(CodigoBarras.Valido("7891000315508"));
        // GerarInterno pads the number into a 13-digit code that Interno recognizes. ParaFiscal
        // sends internal codes as "SEM GTIN" and strips punctuation from real ones.
        Assert.Equal("2000000001234", CodigoBarras.GerarInterno(123));
        Assert.True(CodigoBarras.Interno("2000000001234"));
        Assert.Equal("SEM GTIN", CodigoBarras.ParaFiscal("2000000001234"));
        Assert.Equal("7891000315507", CodigoBarras.ParaFiscal("789.1000.31550-7"));
        Assert.Equal("7891", CodigoBarras.SemZeroEsquerda("0007891"));
    }

    [Fact]
    public void PixBrCode_PayloadEmvComCrc()
    {
        // The expected payload shows the name and city without accents and the identifier without
        // its hyphen. It ends with a four-hex-digit CRC.
        Assert.Equal("00020101021226360014br.gov.bcb.pix011412345678000195520400005303986540510.505802BR" +
                     "5912Joao Padaria6005Belem62120508VENDA1236304ADBF",
            PixBrCode.Gerar("12345678000195", "João Padaria", "Belém", 10.50m, "VENDA-123"));
    }

    [Fact]
    public void PixBrCode_ChaveLongaComDescricao_Campo26AteNoventaENove()
        => Assert.StartsWith("0002010102112699",   // 26 + tamanho em 2 dígitos: a descrição é cortada para caber
            PixBrCode.Gerar(new string('a', 25) + "@exemplo.com.br", "Loja", "Belem", descricao: new string('d', 40)));

    [Theory]
    [InlineData(1, "um real")]
    [InlineData(0.01, "zero real e um centavo")]
    [InlineData(21.5, "vinte e um reais e cinquenta centavos")]
    [InlineData(100, "cem reais")]
    [InlineData(345.99, "trezentos e quarenta e cinco reais e noventa e nove centavos")]
    public void ValorPorExtenso_Converte(double valor, string esperado) => Assert.Equal(esperado, ValorPorExtenso.Converter(valor));

    [Fact]
    public void IbsCbs_BaseExclusoesReducaoECstInvalida()
    {
        var e = new IbsCbsCalculo.Entrada { VProd = 1000, VDesc = 100, VFrete = 50, VIcms = 180, VPis = 10, VCofins = 40,
                                            RegimeNormal = true, Ano = 2026, AliqIbsUf = 0.1m, AliqCbs = 0.9m };
        var r = IbsCbsCalculo.Calcular(e);                   // 950 − ICMS − PIS/COFINS (2026)
        Assert.Equal(720m, r.VBC);
        Assert.Equal(0.72m, r.VIbs);
        Assert.Equal(6.48m, r.VCbs);
        Assert.Equal(770m, IbsCbsCalculo.BaseCalculo(e with { Ano = 2027 }));
        Assert.Equal(950m, IbsCbsCalculo.BaseCalculo(e with { RegimeNormal = false }));

        var red = IbsCbsCalculo.Calcular(e with { Cst = "200", PercReducao = 60 });
        Assert.Equal(0.36m, red.AliqEfetCbs);
        Assert.Equal(2.59m, red.VCbs);                       // 720 × 0,36% = 2,592
        Assert.False(IbsCbsCalculo.Calcular(e with { Cst = "400" }).TemGrupo);
        Assert.Throws<InvalidOperationException>(() => IbsCbsCalculo.Calcular(e with { Cst = "200" })); // sem % de redução
        Assert.Throws<InvalidOperationException>(() => IbsCbsCalculo.Calcular(e with { Cst = "220" })); // não suportada
        Assert.Throws<InvalidOperationException>(() => IbsCbsCalculo.Calcular(e with { Cst = "999" }));
    }

    [Theory]
    [InlineData(1500, 0, 112.50, 0)]
    [InlineData(3000, 0, 253.41, 36.55)]
    [InlineData(10000, 2, 951.63, 1488.03)]   // INSS no teto; IRRF com 2 dependentes
    public void FolhaClt_InssProgressivoEIrrf(decimal bruto, int dependentes, decimal inss, decimal irrf)
    {
        // FGTS is always 8% of gross, rounded to cents. For example, 10000 gives 800.
        var r = FolhaClt.Calcular(bruto, dependentes);
        Assert.Equal(inss, r.Inss);
        Assert.Equal(irrf, r.Irrf);
        Assert.Equal(Math.Round(bruto * 0.08m, 2), r.Fgts);
    }

    [Fact]
    public void SpedTexto_FechaBloco9ComTotalizadores()
    {
        // Writes four registers. Gerar then adds block 9 by itself: 9001, one 9900 per register
        // type, 9990 and 9999.
        var s = new SpedTexto();
        s.Reg("0000", "017", "0");
        s.Reg("0001", "0");
        // N formats 1234.5 as "1234,50", and Dtxt removes the slashes from a dd/MM/yyyy text.
        s.Reg("C100", "0", SpedTexto.N(1234.5m));
        s.Reg("C100", "1", SpedTexto.Dtxt("05/03/2025"));
        var txt = s.Gerar();
        Assert.StartsWith("|0000|017|0|\r\n", txt);
        Assert.Contains("|C100|0|1234,50|\r\n|C100|1|05032025|\r\n|9001|0|\r\n", txt);
        Assert.Contains("|9900|C100|2|", txt);
        // Seven register types appear, 0000, 0001, C100, 9001, 9900, 9990 and 9999, so there are
        // seven 9900 lines.
        Assert.Contains("|9900|9900|7|", txt);
        // Block 9 has 9001, seven 9900, 9990 and 9999, which makes 10 lines. Together with the 4
        // written lines, the file has 14.
        Assert.EndsWith("|9990|10|\r\n|9999|14|\r\n", txt);
        Assert.Equal(2, s.QtdBloco('C'));
    }

    // Par de chaves de teste (openssl), sem relação com a chave da licença.
    const string PemTeste = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAi1xe1f2mFn4f9ML7ukwB
        QNSN+AYC1pu9hu2hY/H41Bh/kVYoeCK97LnuttV0mLTN/v0EjX02TlVLZjM0xRYL
        p25fJ6FYa84M4JrKEyMulLbfTUjMJYs02RZzk9pNQiwczv0Uy3BA1/zW7FZTxzhu
        wnrOExlL43UFJGu/6dIQ+NsrXwtyLxz7WYc3xGASKOf/oUwO3pe09c0PkU8iP/rk
        WEge6sZsq8CfLovUiRYCZUAmyFKRmmTrW5UDhK7V7YUjlRmT/SmnQnfl2LUUogPa
        XGzEJSIbqI3MD/uEpMhv66mSFR8ZCQnQY1FtKGNG9j1Al5KbPpEMBpNbYamjx1EU
        DwIDAQAB
        -----END PUBLIC KEY-----
        """;
    const string Payload = "CLIENTE=Teste;VALIDADE=2030-12-31";
    const string AssinaturaTeste = "b0QfOzIC+YuGGtkQB+JCPPEsfFqc63aqby0l4tGE9j/KIDAt5nnxv4IVVteho21gNX6+iHMj1qxAr4g/NoHzOic1ucfkEz6HT+EzmdFDuEsOFxUkbpn7MtCZOo+n2hmdfRZTjtvb7cYbS6p3/S92xM6gbVo0xvPlCe/lq6bRB1CWTYDQ/ptZ3WlstIaYmSH0/xQUUY+k+KUVjuH7jyChc+3qdHpxTJRikHYT5BCjpslLC1KVf5eNrLgR9WBx5QMyHIAEk3tknPnSbjEGf8K48D0ZYR50ANzJKJNLtv25gzlHnN6Mvh9GAIpFXHADPpqUqTUty1RqT5CL6GelptgPKg==";

    [Fact]
    public void LicencaCrypto_RecusaAssinaturaDeOutraChaveOuAdulterada()
    {
        // a leitura do PEM (net48) confere uma assinatura verdadeira e recusa o payload alterado
        using var rsa = RSA.Create();
        // Checks the PEM import on its own: the test key verifies its signature with SHA-256 and
        // PKCS#1 v1.5, and any change to the payload fails.
        rsa.ImportFromPem(PemTeste);
        var sig = Convert.FromBase64String(AssinaturaTeste);
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(Payload), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.False(rsa.VerifyData(Encoding.UTF8.GetBytes(Payload + "X"), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // LicencaCrypto.Verificar checks against its own key, so this signature fails. Empty or
        // non-base64 input returns false instead of throwing.
        Assert.False(LicencaCrypto.Verificar(Payload, AssinaturaTeste)); // assinada por outra chave
        Assert.False(LicencaCrypto.Verificar(Payload, ""));
        Assert.False(LicencaCrypto.Verificar(Payload, "isto não é base64"));
    }
}

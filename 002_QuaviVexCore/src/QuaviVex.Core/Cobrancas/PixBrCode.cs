using System.Globalization;
using System.Text;

namespace QuaviVex.Core.Cobrancas;

/// <summary>
/// Gera o PixCopiaECola (Pix BR Code) SEM internet — padrão EMV/BACEN.
/// Usado no modo MANUAL (sem API) e como fallback. O cliente escaneia ou
/// cola o código no app do banco; o Pix cai na conta, mas o sistema NÃO
/// baixa automático — os recebimentos entram marcados a conciliar e o
/// usuário confirma contra o extrato.
/// </summary>
public static class PixBrCode
{
    /// <param name="chave">Chave Pix (CNPJ, e-mail, telefone ou aleatória).</param>
    /// <param name="nomeRecebedor">Até 25 caracteres, ASCII.</param>
    /// <param name="cidade">Até 15 caracteres, ASCII.</param>
    /// <param name="valor">Se null, o BR Code indica valor livre.</param>
    /// <param name="txid">Identificador (conciliação). Até 25 alfanum.</param>
    public static string Gerar(string chave, string nomeRecebedor, string cidade,
        decimal? valor = null, string txid = "", string descricao = "")
    {
        chave = (chave ?? "").Trim();
        nomeRecebedor = Sanitizar(nomeRecebedor, 25);
        cidade = Sanitizar(cidade, 15);
        // An empty txid becomes "***"; otherwise only letters and digits are kept, up to 25.
        txid = string.IsNullOrWhiteSpace(txid) ? "***" : Sanitizar(txid, 25, apenasTxid: true);

        // Conta bancária (campo 26): GUI + chave (+ descrição opcional)
        var merchant = Tlv("00", "br.gov.bcb.pix") + Tlv("01", chave);
        // The 4 subtracted is the "02" id plus its two-digit length. With an 18-character GUI and
        // a 36-character key, merchant is 58 long, leaving 37 for the description.
        var maxDescricao = 99 - merchant.Length - 4; // o campo 26 não pode passar de 99 caracteres
        if (!string.IsNullOrWhiteSpace(descricao) && maxDescricao > 0)
            merchant += Tlv("02", Sanitizar(descricao, System.Math.Min(40, maxDescricao)));

        var add = Tlv("05", txid); // campo 62: referência da conciliação

        var b = new StringBuilder();
        b.Append(Tlv("00", "01"));                 // payload format
        // "12" is written only for a positive value; null or zero gives "11" and omits field 54.
        b.Append(Tlv("01", valor.HasValue && valor.Value > 0 ? "12" : "11")); // dinâmico / estático
        b.Append(Tlv("26", merchant));
        b.Append(Tlv("52", "0000"));               // MCC
        b.Append(Tlv("53", "986"));                // BRL
        if (valor.HasValue && valor.Value > 0)
            b.Append(Tlv("54", valor.Value.ToString("0.00", CultureInfo.InvariantCulture)));
        b.Append(Tlv("58", "BR"));
        b.Append(Tlv("59", nomeRecebedor));
        b.Append(Tlv("60", cidade));
        b.Append(Tlv("62", add));

        // CRC16/CCITT do payload + "6304"
        var paraCrc = b.ToString() + "6304";
        b.Append("6304").Append(Crc16(paraCrc));
        return b.ToString();
    }

    private static string Tlv(string id, string valor)
    {
        valor ??= "";
        // The length is always two digits, so a value longer than 99 characters would break the
        // format; e.g. Tlv("53", "986") gives "5303986".
        return id + valor.Length.ToString("00") + valor;
    }

    private static string Crc16(string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        // Starts at 0xFFFF with polynomial 0x1021, most significant bit first; output is four
        // uppercase hex digits.
        ushort crc = 0xFFFF;
        foreach (var b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc.ToString("X4");
    }

    /// <summary>Remove acentos/caracteres inválidos (o BR Code exige ASCII).</summary>
    private static string Sanitizar(string texto, int max, bool apenasTxid = false)
    {
        texto = (texto ?? "").Trim();
        // Decomposing first turns accented letters into base letter plus mark, so "São" becomes
        // "Sao" once marks are dropped.
        var norm = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(norm.Length);
        foreach (var ch in norm)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (apenasTxid && !char.IsLetterOrDigit(ch)) continue;
            if (!apenasTxid && (ch < 32 || ch > 126)) continue;
            sb.Append(ch);
        }
        var limpo = sb.ToString();
        // Truncation happens after cleaning, so removed characters do not count toward max.
        return limpo.Length <= max ? limpo : limpo[..max];
    }
}

using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuaviVex.App.Ui;

/// <summary>Máscara automática nos campos de texto de uma linha que seguem uma máscara, sem que cada
/// tela precise lembrar disso:
/// <para><b>Datas (dd/mm/aaaa)</b>, <b>CPF</b> e <b>CPF/CNPJ</b>.</para>
/// <para>O tipo vem do rótulo (Label) posicionado acima do campo; o PlaceholderText só conta quando
/// traz "dd/mm/aaaa".</para></summary>
/// <remarks><b>Instala UMA vez</b> (<see cref="Instalar"/>), num filtro de mensagens: um campo é
/// ligado na primeira tecla ou clique que recebe.</remarks>
public sealed class MascarasAuto : IMessageFilter
{
    private const int WM_KEYDOWN = 0x100;
    private const int WM_LBUTTONDOWN = 0x201;

    /// <summary>
    /// Handles already wired, so Ligar runs at most once per window handle.
    /// </summary>
    private static readonly HashSet<nint> _ligados = new();
    private static bool _instalado;

    public static void Instalar()
    {
        // Prevents a second filter, which would only repeat the lookup for each message.
        if (_instalado) return;
        _instalado = true;
        Application.AddMessageFilter(new MascarasAuto());
    }

    /// <summary>Antes de cada tecla/clique do programa inteiro: se foi num campo de texto ainda não
    /// visto, liga a máscara nele.</summary>
    public bool PreFilterMessage(ref Message m)
    {
        // Only a key press or left click wires a field. Text set by code before the user touches
        // the field is not formatted until then.
        if (m.Msg != WM_KEYDOWN && m.Msg != WM_LBUTTONDOWN) return false;
        try
        {
            if (_ligados.Contains(m.HWnd)) return false;          // o caso comum: já foi visto
            var c = Control.FromHandle(m.HWnd);
            if (c is TextBox tb && !tb.Multiline && !tb.UseSystemPasswordChar && tb.PasswordChar == 0)
            {
                _ligados.Add(m.HWnd);
                tb.HandleDestroyed += (_, _) => _ligados.Remove(tb.Handle);  // HWNDs são reusados
                Ligar(tb);
            }
        }
        catch { }
        // Always false, so the message is never swallowed and the control still receives it.
        return false;
    }

    private static void Ligar(TextBox tb)
    {
        // Setting tb.Text raises TextChanged again. This flag stops that nested call.
        var formatando = false;
        void Formatar(bool saindo)
        {
            if (formatando || tb.ReadOnly) return;
            // Re-detected on every change, so a label or placeholder changed later takes effect.
            var tipo = Descobrir(tb);
            if (tipo == Tipo.Nenhum) return;
            var atual = tb.Text;
            if (tipo == Tipo.Data && (atual.Contains(':') || atual.Trim().Contains(' '))) return;// texto como "8 dias" ou "4:30" não é data — mascarar mudaria o que ele quer dizer
            var novo = tipo switch
            {
                Tipo.Cpf => FormatarDoc(atual, apenasCpf: true),
                Tipo.Data => FormatarData(atual),
                _ => FormatarDoc(atual, apenasCpf: false),
            };
            if (novo == atual) return;
            // a posição do cursor é contada só pelos caracteres significativos (dígitos/letras),
            // para o cursor nunca "pular" um separador que o usuário não digitou
            var antes = atual[..Math.Min(tb.SelectionStart, atual.Length)];
            // Example: CPF typed "123456|789" has 6 digits before the cursor. The result is
            // "123.456.789", and the cursor lands after "123.456".
            var digitosAntes = antes.Count(char.IsLetterOrDigit);
            formatando = true;
            try
            {
                tb.Text = novo;
                var i = 0; var vistos = 0;
                while (i < novo.Length && vistos < digitosAntes) { if (char.IsLetterOrDigit(novo[i])) vistos++; i++; }
                // Avança os separadores para o cursor NUNCA parar na frente de um — mas só ao
                // digitar, não ao SAIR do campo.
                while (!saindo && i < novo.Length && !char.IsLetterOrDigit(novo[i])
                       && vistos == novo.Count(char.IsLetterOrDigit)) i++;
                tb.SelectionStart = i;
            }
            finally { formatando = false; }
        }
        tb.TextChanged += (_, _) => Formatar(false);
        tb.Leave += (_, _) => Formatar(true);
        // Runs with saindo = true, so the separators after the cursor are not skipped on the first
        // pass.
        Formatar(true);   // o documento que já veio gravado entra formatado para a tela também
    }

    private enum Tipo { Nenhum, Doc, Cpf, Data }

    /// <summary>00/00/0000 — só dígitos, no máximo 8.</summary>
    public static string FormatarData(string s)
    {
        // Only the shape is enforced, with no calendar check. Example: "1a2b3456789" gives
        // "12/34/5678" and "123" gives "12/3".
        var digitos = new string(s.Where(char.IsDigit).ToArray());
        if (digitos.Length > 8) digitos = digitos[..8];
        if (digitos.Length > 4) return $"{digitos[..2]}/{digitos[2..4]}/{digitos[4..]}";
        if (digitos.Length > 2) return digitos[..2] + "/" + digitos[2..];
        return digitos;
    }

    /// <summary>CPF (000.000.000-00) ou CNPJ (00.000.000/0000-00, com letras maiúsculas nas 12
    /// primeiras posições).</summary>
    public static string FormatarDoc(string s, bool apenasCpf)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            if (char.IsDigit(ch)) sb.Append(ch);
            else if (!apenasCpf && char.IsLetter(ch) && ch < 128 && sb.Length < 12) sb.Append(char.ToUpperInvariant(ch));
        }
        var limpo = sb.ToString();
        var max = apenasCpf ? 11 : 14;
        if (limpo.Length > max) limpo = limpo[..max];

        // Up to 11 characters, all digits, are shown as CPF even in a CPF/CNPJ field. Example:
        // "12345678000195" gives "12.345.678/0001-95", and "12345678901" gives "123.456.789-01".
        if (apenasCpf || (limpo.Length <= 11 && limpo.All(char.IsDigit)))
        {
            var cpf = new StringBuilder();
            for (var i = 0; i < limpo.Length; i++)
            {
                if (i == 3 || i == 6) cpf.Append('.');
                if (i == 9) cpf.Append('-');
                cpf.Append(limpo[i]);
            }
            return cpf.ToString();
        }

        var cnpj = new StringBuilder();
        for (var i = 0; i < limpo.Length; i++)
        {
            if (i == 2 || i == 5) cnpj.Append('.');
            if (i == 8) cnpj.Append('/');
            if (i == 12) cnpj.Append('-');
            cnpj.Append(limpo[i]);
        }
        return cnpj.ToString();
    }

    /// <summary>Data ou documento pelo rótulo do campo; o PlaceholderText só serve de sinal quando
    /// traz "dd/mm/aaaa".</summary>
    private static Tipo Descobrir(TextBox tb)
    {
        // The placeholder is checked before the label and overrides it.
        if (Normalizar(tb.PlaceholderText).Contains("dd/mm/aaaa")) return Tipo.Data;// a convenção do projeto para uma data
        var r = Normalizar(Rotulo(tb));
        if (r.Length == 0) return Tipo.Nenhum;
        // Order matters. Doc is tested before the bare "cpf" word so "CPF/CNPJ" is not treated as
        // CPF. The hora/dias/prazo exclusion comes before the date words, so "Data e hora" stays
        // unmasked.
        if (r.Contains("cnpj") || r == "documento" || r.StartsWith("cpf/") || r.Contains("cpf / cnpj")) return Tipo.Doc;
        if (Regex.IsMatch(r, @"\bcpf\b")) return Tipo.Cpf;
        if (r.Contains("hora") || r.Contains("dias") || r.Contains("meses") || r.Contains("prazo")) return Tipo.Nenhum;
        // Accents were stripped by Normalizar, so "Emissão" matches "emissao".
        if (Regex.IsMatch(r, @"\b(data|nascimento|vencimento|emissao|validade|admissao|demissao|fabricacao)\b")) return Tipo.Data;
        return Tipo.Nenhum;
    }

    /// <summary>O texto do <b>Label</b> que a tela posiciona em cima do campo — o que o usuário LÊ.
    /// <br/>1. se o campo está num wrapper pequeno (poucos filhos, quase do tamanho do campo), o
    ///    wrapper é que é procurado;
    /// <br/>2. o Label logo ACIMA dele no MESMO contêiner, na mesma coluna.</summary>
    private static string Rotulo(TextBox tb)
    {
        // passo 1: o campo está DENTRO de um wrapper que não é um contêiner de layout — sobe só se o
        // pai tiver no máximo 3 filhos e for pouco maior que o campo.
        Control alvo = tb;
        // Climb only into a small wrapper: at most 3 children, under 60 px wider and under 40 px
        // taller than the field.
        if (tb.Parent is { } p1 && p1 is not Form && p1.Controls.Count <= 3 &&
            p1.Width - tb.Width < 60 && p1.Height - tb.Height < 40) alvo = p1;
        if (alvo.Parent is not { } ctn) return "";
        // passo 2: Label logo acima NO MESMO contêiner, o mais próximo do campo.
        Label? melhor = null; var escorePior = int.MaxValue;
        foreach (Control irmao in ctn.Controls)
        {
            if (irmao is not Label l) continue;
            // A hidden label is skipped only when the field itself is visible.
            if (!l.Visible && alvo.Visible) continue;                              // escondido = decoração de outra tela/estado
            var gap = alvo.Top - l.Bottom;                                         // linha de baixo do rótulo vs topo do campo
            var desloc = Math.Abs(l.Left - alvo.Left);                             // coluna próxima
            // The label's bottom may sit up to 16 px above the field's top or overlap it by 4 px,
            // with left edges within 12 px. Example: gap 6 with offset 0 (score 6) beats gap 2
            // with offset 8 (score 10).
            if (gap < -4 || gap > 16 || desloc > 12) continue;
            var score = gap + desloc;
            if (score < escorePior) { escorePior = score; melhor = l; }
        }
        return melhor?.Text ?? "";
    }

    /// <summary>
    /// Example: "Data de Emissão:" gives "data de emissao", and "CPF *:" gives "cpf".
    /// </summary>
    private static string Normalizar(string? s) => string.IsNullOrWhiteSpace(s) ? "" :
        new string(s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray())
        .TrimEnd(':', '*', ' ');
}

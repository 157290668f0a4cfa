/*
 * Gives .NET Framework 4.8 static and extension members with the names and signatures of newer
 * .NET APIs, using C# extension blocks so calls such as Math.Clamp or Convert.ToHexString compile
 * unchanged. Most members wrap an existing Framework call, and the synchronous HttpClient helpers
 * block on the asynchronous ones. PEM support takes the base64 block between the BEGIN and END
 * markers, walks its DER structure with the small Der reader and fills RSAParameters, padding the
 * private fields to the sizes the CryptoServiceProvider requires.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

// Compatibilidade .NET Framework 4.8: o código foi escrito para o .NET 6+/8; aqui ficam, com o mesmo
// comportamento, as APIs que o net48 não tem. No namespace System para valer em todos os arquivos sem using.
namespace System;

public static class CompatNet48
{
    extension(Math)
    {
        // Min is tested first, so Clamp(5, 10, 3) returns 10 when the bounds are reversed.
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static decimal Clamp(decimal v, decimal min, decimal max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    /// <summary>
    /// Flag value 2 has no name in this Framework's enum, so it comes from a cast and only the
    /// Split extension below gives it meaning.
    /// </summary>
    extension(StringSplitOptions)
    {
        /// <summary>Valor 2 do .NET 5+: apara cada parte (tratado pelo <see cref="Split(string, char, StringSplitOptions)"/> abaixo).</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    /// <summary>string.Split(char, opções) do .NET 5+, com TrimEntries.</summary>
    public static string[] Split(this string s, char separador, StringSplitOptions opcoes)
    {
        // Splits with no options, then trims before dropping empties, so a part of only spaces is
        // removed when both flags are set. Example: "a, ,b" on ',' with both flags gives a and b.
        var partes = s.Split(new[] { separador }, StringSplitOptions.None).AsEnumerable();
        if (((int)opcoes & 2) != 0) partes = partes.Select(p => p.Trim());
        if ((opcoes & StringSplitOptions.RemoveEmptyEntries) != 0) partes = partes.Where(p => p.Length > 0);
        return partes.ToArray();
    }

    /// <summary>
    /// An empty string returns false instead of reading index zero.
    /// </summary>
    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

    extension(string)
    {
        // The char separator becomes a one-character string for the Framework overload.
        public static string Join(char separador, IEnumerable<string?> valores) => string.Join(separador.ToString(), valores);
        public static string Join(char separador, params string?[] valores) => string.Join(separador.ToString(), valores);
    }

    extension(Convert)
    {
        // BitConverter produces pairs such as 0A-FF; removing the dashes leaves uppercase hex,
        // 0AFF.
        public static string ToHexString(byte[] dados) => BitConverter.ToString(dados).Replace("-", "");
    }

    extension(SHA256)
    {
        // A new SHA256 instance per call, disposed after hashing.
        public static byte[] HashData(byte[] dados) { using var s = SHA256.Create(); return s.ComputeHash(dados); }
    }

    extension(Encoding)
    {
        /// <summary>ISO-8859-1.</summary>
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    extension(HttpStatusCode)
    {
        // 429 has no named member in this Framework, hence the cast.
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    /// <summary>
    /// Returns padrao only when the key is missing; a key that is present returns its stored value,
    /// even a default one.
    /// </summary>
    public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> d, TKey chave, TValue? padrao = default)
        => d.TryGetValue(chave, out var v) ? v : padrao;

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> kv, out TKey chave, out TValue valor)
    {
        chave = kv.Key; valor = kv.Value;
    }

    /// <summary>
    /// Lazy: the first item for each key is yielded and later duplicates are skipped, using the key
    /// type's default equality.
    /// </summary>
    public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> fonte, Func<T, TKey> chave)
    {
        var vistos = new HashSet<TKey>();
        foreach (var x in fonte)
            if (vistos.Add(chave(x))) yield return x;
    }

    // ---- HttpClient síncrono / stream (.NET 5+) ----
    public static HttpResponseMessage Send(this HttpClient http, HttpRequestMessage req)
        => http.SendAsync(req).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// These block the calling thread on the async call; ConfigureAwait(false) keeps the
    /// continuation from needing a captured context such as the blocked UI thread.
    /// </summary>
    public static HttpResponseMessage Send(this HttpClient http, HttpRequestMessage req, HttpCompletionOption opcao)
        => http.SendAsync(req, opcao).ConfigureAwait(false).GetAwaiter().GetResult();

    public static IO.Stream ReadAsStream(this HttpContent c)
        => c.ReadAsStreamAsync().ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// The token cancels the request, and a non-success status throws before the body is read.
    /// </summary>
    public static async Threading.Tasks.Task<string> GetStringAsync(this HttpClient http, string url, Threading.CancellationToken ct)
    {
        using var r = await http.GetAsync(url, ct).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    // ---- chaves PEM (RSA) ----
    /// <summary>RSA.ImportFromPem: aceita "PUBLIC KEY" (SubjectPublicKeyInfo), "RSA PUBLIC KEY",
    /// "PRIVATE KEY" (PKCS#8) e "RSA PRIVATE KEY" (PKCS#1).</summary>
    public static void ImportFromPem(this RSA rsa, string pem) => rsa.ImportParameters(Pem.RsaDePem(pem));

    extension(X509Certificate2)
    {
        /// <summary>Certificado PEM + chave privada RSA PEM (arquivos separados ou o mesmo).</summary>
        public static X509Certificate2 CreateFromPemFile(string certPemPath, string? keyPemPath = null)
        {
            // The certificate is the first CERTIFICATE block in the file; a missing block throws
            // with the path.
            var cert = new X509Certificate2(Pem.Bloco(IO.File.ReadAllText(certPemPath), "CERTIFICATE")
                ?? throw new CryptographicException("Certificado PEM não encontrado: " + certPemPath));
            var rsa = new RSACryptoServiceProvider();
            // The key comes from keyPemPath or, when that is null, from the certificate file
            // itself, and it must be private, otherwise RsaDePem throws.
            rsa.ImportParameters(Pem.RsaDePem(IO.File.ReadAllText(keyPemPath ?? certPemPath), privada: true));
            // CopyWithPrivateKey returns a new certificate bound to the key; cert itself stays
            // without it.
            return cert.CopyWithPrivateKey(rsa);
        }
    }
}

/// <summary>Leitura de chaves RSA em PEM/DER (ASN.1) para o net48, que não tem ImportFromPem.</summary>
internal static class Pem
{
    /// <summary>Bytes do primeiro bloco "-----BEGIN {rotulo}-----" (null se não houver).</summary>
    public static byte[]? Bloco(string pem, string rotulo)
    {
        string ini = "-----BEGIN " + rotulo + "-----", fim = "-----END " + rotulo + "-----";
        // Ordinal search, and only the first block with the label counts; the text between the
        // markers is trimmed and base64-decoded, and FromBase64String ignores the line breaks
        // inside it.
        int a = pem.IndexOf(ini, StringComparison.Ordinal);
        if (a < 0) return null;
        a += ini.Length;
        int b = pem.IndexOf(fim, a, StringComparison.Ordinal);
        // A BEGIN without a matching END throws, whereas a missing BEGIN returns null.
        if (b < 0) throw new CryptographicException("PEM incompleto: " + rotulo);
        return Convert.FromBase64String(pem.Substring(a, b - a).Trim());
    }

    public static RSAParameters RsaDePem(string pem, bool privada = false)
    {
        // Private formats are tried first, so a file holding both a private and a public key
        // yields the private parameters.
        if (Bloco(pem, "RSA PRIVATE KEY") is { } pk1) return Pkcs1Privada(pk1);
        if (Bloco(pem, "PRIVATE KEY") is { } pk8)
        {   // PrivateKeyInfo ::= SEQ { version, AlgorithmIdentifier, OCTET STRING(RSAPrivateKey) }
            // Skips the version integer and the algorithm sequence, then unwraps the OCTET STRING
            // that holds the PKCS#1 key.
            var r = new Der(pk8).Sequencia(); r.Inteiro(); r.Sequencia(); return Pkcs1Privada(r.Ler(0x04));
        }
        // With privada set, public blocks are never considered.
        if (privada) throw new CryptographicException("Chave privada RSA PEM não encontrada.");
        if (Bloco(pem, "RSA PUBLIC KEY") is { } pub1) return Pkcs1Publica(pub1);
        if (Bloco(pem, "PUBLIC KEY") is { } spki)
        {   // SubjectPublicKeyInfo ::= SEQ { AlgorithmIdentifier, BIT STRING(RSAPublicKey) }
            var r = new Der(spki).Sequencia(); r.Sequencia();
            var bits = r.Ler(0x03);
            return Pkcs1Publica(bits.Skip(1).ToArray()); // 1º byte: bits não usados
        }
        throw new CryptographicException("Chave RSA PEM não reconhecida.");
    }

    static RSAParameters Pkcs1Publica(byte[] der)
    {
        var r = new Der(der).Sequencia();
        // PKCS#1 public key: a sequence of modulus then exponent, read in that order.
        return new RSAParameters { Modulus = r.Inteiro(), Exponent = r.Inteiro() };
    }

    static RSAParameters Pkcs1Privada(byte[] der)
    {
        var r = new Der(der).Sequencia();
        r.Inteiro(); // versão
        var p = new RSAParameters { Modulus = r.Inteiro(), Exponent = r.Inteiro(), D = r.Inteiro() };
        // Read in PKCS#1 order: prime1, prime2, exponent1, exponent2, coefficient.
        p.P = r.Inteiro(); p.Q = r.Inteiro(); p.DP = r.Inteiro(); p.DQ = r.Inteiro(); p.InverseQ = r.Inteiro();
        // o CSP exige tamanhos fixos: D = módulo; P, Q, DP, DQ, InverseQ = metade
        int n = p.Modulus.Length, h = (n + 1) / 2;
        // Example: a 2048-bit key has a 256-byte modulus, so D is padded to 256 bytes and the
        // others to 128; a P that decoded to 127 bytes gets one leading zero.
        p.D = Pad(p.D, n); p.P = Pad(p.P, h); p.Q = Pad(p.Q, h); p.DP = Pad(p.DP, h); p.DQ = Pad(p.DQ, h); p.InverseQ = Pad(p.InverseQ, h);
        return p;
    }

    /// <summary>
    /// Left-pads with zeros; arrays already long enough are returned as they are, never truncated.
    /// </summary>
    static byte[] Pad(byte[] b, int n) => b.Length >= n ? b : new byte[n - b.Length].Concat(b).ToArray();

    /// <summary>Leitor DER mínimo (TLV) para as estruturas acima.</summary>
    sealed class Der
    {
        /// <summary>
        /// _i is the read position and _fim the exclusive end of the current structure, so a child
        /// reader cannot read past its parent.
        /// </summary>
        readonly byte[] _b; int _i; readonly int _fim;
        public Der(byte[] b, int i = 0, int fim = -1) { _b = b; _i = i; _fim = fim < 0 ? b.Length : fim; }

        public byte[] Ler(byte tag)
        {
            var (ini, len) = Cabecalho(tag);
            // Moves past the element so the next call reads the following sibling.
            _i = ini + len;
            return _b.Skip(ini).Take(len).ToArray();
        }

        /// <summary>
        /// Moves this reader past the whole sequence and returns a new reader bounded to its
        /// contents.
        /// </summary>
        public Der Sequencia() { var (ini, len) = Cabecalho(0x30); _i = ini + len; return new Der(_b, ini, ini + len); }

        /// <summary>INTEGER sem sinal (sem o 0x00 de sinal à esquerda).</summary>
        public byte[] Inteiro() { var v = Ler(0x02); int z = 0; while (z < v.Length - 1 && v[z] == 0) z++; return v.Skip(z).ToArray(); }

        (int ini, int len) Cabecalho(byte tag)
        {
            // Throws when the structure has ended or the next tag is not the expected one.
            if (_i >= _fim || _b[_i] != tag) throw new CryptographicException($"DER inválido: esperado 0x{tag:X2}.");
            int i = _i + 1, len = _b[i++];
            // Below 0x80 the byte is the length itself; above it, the low bits count the
            // big-endian length bytes that follow. Example: 82 01 0A gives n 2 and length 0x010A =
            // 266.
            if (len > 0x80) { int n = len & 0x7F; len = 0; while (n-- > 0) len = (len << 8) | _b[i++]; }
            // Rejects a length that runs past the end of the enclosing structure.
            if (i + len > _fim) throw new CryptographicException("DER inválido: tamanho.");
            return (i, len);
        }
    }
}

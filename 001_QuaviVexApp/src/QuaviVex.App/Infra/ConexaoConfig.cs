/*
 * Holds the PostgreSQL connection settings, saved as JSON in conexao.json under Db.RaizDados. The
 * password is persisted only as SenhaProtegida, Windows DPAPI-encrypted and base64-encoded, while
 * the plain Senha property is excluded from JSON. Carregar falls back to defaults on a missing or
 * unreadable file, and Aplicar pushes the built connection string into Db.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using QuaviVex.Core.Data;

namespace QuaviVex.App.Infra;

// Config de conexão PostgreSQL salva em arquivo local (senha protegida).
public sealed class ConexaoConfig
{
    private static string Caminho => Path.Combine(Db.RaizDados, "conexao.json");

    public string Host { get; set; } = "localhost";
    public int Porta { get; set; } = 5432;
    public string Database { get; set; } = "quavivex";
    public string Usuario { get; set; } = "postgres";
    public string SenhaProtegida { get; set; } = "";

    [JsonIgnore]
    public bool EstaConfigurado => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Database) && !string.IsNullOrWhiteSpace(Usuario);

    [JsonIgnore]
    public string Senha { get => Desproteger(SenhaProtegida); set => SenhaProtegida = Proteger(value); }

    public string MontarConnString()
        => $"Host={Host};Port={Porta};Database={Database};Username={Usuario};Password={Senha};" +
           "Pooling=true;Timeout=15;Command Timeout=60";

    public void Aplicar() => Db.PostgresConnString = MontarConnString();

    public static ConexaoConfig Carregar()
    {
        try
        {
            // A missing or malformed file yields the defaults localhost:5432, database quavivex,
            // user postgres.
            if (File.Exists(Caminho))
                return JsonSerializer.Deserialize<ConexaoConfig>(File.ReadAllText(Caminho)) ?? new ConexaoConfig();
        }
        catch { }
        return new ConexaoConfig();
    }

    public void Salvar()
    {
        Directory.CreateDirectory(Db.RaizDados);
        File.WriteAllText(Caminho, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Proteger(string txt)
    {
        if (string.IsNullOrEmpty(txt)) return "";
        try
        {
            // CurrentUser scope ties decryption to the same Windows account; any failure stores an
            // empty string.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(txt), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }
        catch { return ""; }
    }

    private static string Desproteger(string prot)
    {
        if (string.IsNullOrEmpty(prot)) return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(prot), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}

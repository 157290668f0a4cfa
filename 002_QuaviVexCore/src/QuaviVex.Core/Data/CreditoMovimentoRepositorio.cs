/*
 * Stores and reads a customer's credit-card movements, keyed by trimmed client name rather than an
 * id. Registrar writes one row per call, stamped with the current time; DoCliente and Clientes
 * read those rows back.
 */
using Dapper;
using QuaviVex.Core.Models;

namespace QuaviVex.Core.Data;

public static class CreditoMovimentoRepositorio
{
    /// <summary>Registra um movimento do cartão-de-crédito do cliente. O valor é gravado positivo.</summary>
    public static void Registrar(string clienteNome, string tipo, decimal valor, string documento, string itens = "", int refId = 0)
    {
        var nome = (clienteNome ?? "").Trim();
        // A blank name or a zero value writes nothing. A negative value such as -50 is stored as
        // 50, so the direction must come from tipo.
        if (nome.Length == 0 || valor == 0) return;
        using var db = Db.Abrir();
        db.Execute(@"INSERT INTO CreditoMovimentos (ClienteNome, Data, Tipo, Valor, Documento, Itens, RefId)
                     VALUES (@n, @d, @t, @v, @doc, @itens, @refId)",
            new { n = nome, d = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), t = tipo, v = Math.Abs(valor), doc = documento ?? "", itens = itens ?? "", refId });
    }

    public static List<CreditoMovimento> DoCliente(string clienteNome)
    {
        var nome = (clienteNome ?? "").Trim();
        if (nome.Length == 0) return new List<CreditoMovimento>();
        using var db = Db.Abrir();
        // Case is ignored, so "Ana" and "ANA" share one history; ordering by Id gives insertion
        // order.
        return db.Query<CreditoMovimento>("SELECT * FROM CreditoMovimentos WHERE LOWER(ClienteNome)=LOWER(@n) ORDER BY Id", new { n = nome }).ToList();
    }

    public static List<string> Clientes()
    {
        using var db = Db.Abrir();
        return db.Query<string>("SELECT DISTINCT ClienteNome FROM CreditoMovimentos WHERE ClienteNome<>'' ORDER BY ClienteNome").ToList();
    }
}

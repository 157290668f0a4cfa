/*
 * Keeps a per-series "next number" counter for NFC-e in NfceNumeracao. Reservar hands out numbers
 * by incrementing it, Devolver undoes a reservation only if it is still the latest, and
 * DefinirProximo overwrites the counter.
 */
using Dapper;

namespace QuaviVex.Core.Data;

public static class NfceNumeracaoRepositorio
{
    /// <summary>Reserva o próximo número da série de forma atômica.</summary>
    public static int Reservar(int serie)
    {
        using var cn = Db.Abrir();
        // Creates the series at 1 on first use; an existing row is left untouched.
        cn.Execute("INSERT INTO NfceNumeracao (Serie, ProximoNumero) VALUES (@serie, 1) ON CONFLICT (Serie) DO NOTHING",
            new { serie });
        // A single UPDATE both increments and returns the pre-increment value: a counter at 5
        // becomes 6 and 5 is returned.
        return cn.ExecuteScalar<int>(
            "UPDATE NfceNumeracao SET ProximoNumero = ProximoNumero + 1 WHERE Serie=@serie RETURNING ProximoNumero - 1",
            new { serie });
    }

    /// <summary>Devolve o último número reservado (desfaz a reserva se ainda for o último).</summary>
    public static void Devolver(int serie, int numeroReservado)
    {
        using var cn = Db.Abrir();
        // Matches only while the counter is still reservado + 1: after reserving 5, the counter
        // goes from 6 back to 5; if 6 was reserved since, the counter is 7 and nothing changes.
        cn.Execute("UPDATE NfceNumeracao SET ProximoNumero = ProximoNumero - 1 WHERE Serie=@serie AND ProximoNumero = @prox",
            new { serie, prox = numeroReservado + 1 });
    }

    public static int Proximo(int serie)
    {
        using var cn = Db.Abrir();
        // A series with no row reports 1, the same value Reservar would start from.
        return cn.ExecuteScalar<int?>("SELECT ProximoNumero FROM NfceNumeracao WHERE Serie=@serie", new { serie }) ?? 1;
    }

    /// <summary>Sobrescreve o próximo número da série.</summary>
    public static void DefinirProximo(int serie, int proximo)
    {
        // Values below 1 are raised to 1.
        if (proximo < 1) proximo = 1;
        using var cn = Db.Abrir();
        cn.Execute(@"INSERT INTO NfceNumeracao (Serie, ProximoNumero) VALUES (@serie, @proximo)
                     ON CONFLICT (Serie) DO UPDATE SET ProximoNumero=@proximo",
            new { serie, proximo });
    }
}

/*
 * Picks a bot name from a fixed list of 60. Seat and seed together choose the entry.
 */
namespace Stab;

/// <summary>Nombres cortos y personales: al bot se lo dice por su nombre.</summary>
public static class NombresBot
{
    private static readonly string[] Lista =
    [
        "KRAKEN", "NIEBLA", "ZARPA", "TUERCA", "VIPER", "CHISPA", "TANQUE", "KARMA",
        "RUFO", "PANTERA", "BRUMA", "CUERVO", "ZURDO", "PULGA", "MECHA", "TRUENO",
        "ORION", "DALIA", "GRILLO", "PIRATA", "MOSCA", "ASTOR", "CACHO", "VIUDA",
        "CEIBA", "PELUSA", "TOPO", "BRISA", "CANDE", "NIKO", "MALTA", "RONCA",
        "TIZA", "BUITRE", "LAUCHA", "SEPIA", "QUEBRA", "MORSA", "ALAMBRE", "PATON",
        "REJA", "TUNGA", "VODKA", "CLAVO", "ERIZO", "MANGO", "PERNO", "SALMA",
        "TORDO", "URRACA", "VENTO", "YAGUA", "ZAINO", "BAGRE", "CARDO", "DUNA",
        "ESTAÑO", "FRESA", "GRECA", "HOLLIN"
    ];

    public static string Elegir(int asiento, int semilla)
    {
        // The seat adds a multiple of 17. Because 17 and 60 share no factor, seats 0 to 59 with
        // the same seed all get different names. For example, seed 5 and seat 2 give (5 + 34) % 60
        // = 39.
        int i = (semilla % Lista.Length + Math.Abs(asiento) * 17) % Lista.Length;
        return Lista[i];
    }

    /// <summary>
    /// The seed is in 0 to 59, so the modulo in Elegir leaves it unchanged.
    /// </summary>
    public static int Semilla() => Random.Shared.Next(Lista.Length);
}

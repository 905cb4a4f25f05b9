using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Stab;

/// <summary>
/// Tu historial en este equipo: partidas, victorias, mejor combo y los puntos
/// de cada semana, guardados en historial.json.
/// </summary>
public static class Historial
{
    /// <summary>Lo que se guarda del historial.</summary>
    public sealed class Datos
    {
        public int Partidas { get; set; }
        public int Victorias { get; set; }
        public int MejorCombo { get; set; }
        /// <summary>Puntos por clave de semana ISO.</summary>
        public Dictionary<string, int> Semanas { get; set; } = new();
        /// <summary>Puntos de esa semana desglosados por modo (indice de Modo).</summary>
        public Dictionary<string, int[]> SemanasModo { get; set; } = new();
        public string? ResetHecho { get; set; }
    }

    public static Datos Mios { get; private set; } = new();
    private static string Archivo => Path.Combine(Instalacion.CarpetaDatos, "historial.json");

    public static void Cargar()
    {
        try { if (File.Exists(Archivo)) Mios = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Archivo)) ?? new Datos(); }
        catch { Mios = new Datos(); }
    }

    /// <summary>Si la clave de reinicio cambio, el historial vuelve a empezar.</summary>
    public static void ResetSiHaceFalta(string clave)
    {
        // A null key in the file differs from any given key, so an old file without ResetHecho is
        // wiped the first time.
        if (Mios.ResetHecho == clave) return;
        Mios = new Datos { ResetHecho = clave };
        Guardar();
    }

    /// <summary>Anota una partida: ganar vale cuatro veces mas que terminar.</summary>
    public static void Anotar(bool jugue, bool gane, int modo = -1, int comboMax = 0)
    {
        if (!jugue) return;
        Mios.Partidas += 1;
        if (gane) Mios.Victorias += 1;
        if (comboMax > Mios.MejorCombo) Mios.MejorCombo = comboMax;
        // Example: one win and two losses in a week add 400 + 100 + 100 = 600 to that week's key.
        int puntos = gane ? 400 : 100;
        string semana = ClaveSemana(DateTime.Now);
        Mios.Semanas[semana] = Mios.Semanas.GetValueOrDefault(semana) + puntos;
        // desglose por modo de esa semana
        if (modo >= 0 && modo < 6)
        {
            // A missing entry or one saved shorter than six slots is replaced by six zeros, which
            // discards any old partial counts for that week.
            if (!Mios.SemanasModo.TryGetValue(semana, out var d) || d.Length < 6)
                Mios.SemanasModo[semana] = d = new int[6];
            d[modo] += puntos;
        }
        Guardar();
    }

    /// <summary>El modo donde mas puntos llevas y cuantos (-1 si ninguno).</summary>
    public static (int modo, int puntos) MejorModo()
    {
        var suma = new int[6];
        foreach (var d in Mios.SemanasModo.Values)
            for (int i = 0; i < Math.Min(6, d.Length); i++) suma[i] += d[i];
        int mejor = -1, pts = 0;
        // Strict greater-than keeps the lowest index on ties, and all-zero sums return (-1, 0).
        for (int i = 0; i < 6; i++) if (suma[i] > pts) { mejor = i; pts = suma[i]; }
        return (mejor, pts);
    }

    private static void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Archivo)!);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(Mios));
        }
        catch { }
    }

    /// <summary>Los puntos de esta semana (cero si no jugaste).</summary>
    public static int PuntosDeEstaSemana() => Mios.Semanas.GetValueOrDefault(ClaveSemana(DateTime.Now));

    /// <summary>Los puntos de las ultimas siete semanas, de la mas vieja a esta.</summary>
    public static int[] UltimasSemanas()
    {
        var valores = new int[7];
        for (int i = 0; i < 7; i++)
            valores[6 - i] = Mios.Semanas.GetValueOrDefault(ClaveSemana(DateTime.Now.AddDays(-7 * i)));
        return valores;
    }

    /// <summary>Clave de la semana ISO de la fecha: año-numero.</summary>
    private static string ClaveSemana(DateTime fecha)
    {
        // Year and week both come from ISOWeek, so dates near New Year group correctly. Monday 30
        // Dec 2024 gives "2025-01".
        int numero = ISOWeek.GetWeekOfYear(fecha);
        return $"{ISOWeek.GetYear(fecha)}-{numero:00}";
    }
}

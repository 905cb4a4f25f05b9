/*
 * Fake data and helpers for the online menu mock-up: player stats, game modes, rooms, ranking and
 * friends, plus a countdown to the weekly reset, a random room code and a thousands formatter.
 * Modos, Cupos and Reglas are read by the same mode index, and Sala.Modo points into them. Miles
 * reads the current language each call, so its output follows language changes.
 */
namespace Stab;

/// <summary>
/// Los datos de la maqueta del menu online: todo inventado - para estudio interno
/// de animator y disenador, no es plata ni vida real. Separado del menu para que
/// el dia que llegue el backend esto se cambie por las respuestas.
/// </summary>
public static class Maqueta
{
    public static bool Demo = false;

    public const int PuntosSemana = 4200, MejorCombo = 14, Puesto = 104;
    public const int Partidas = 96, Victorias = 50, EnLinea = 2140, AmigosEnLinea = 3, PingMs = 32;
    /// <summary>
    /// Seven weekly totals; the last equals PuntosSemana.
    /// </summary>
    public static readonly int[] Semanas = [8200, 12400, 6100, 15800, 9900, 13100, 4200];

    public readonly record struct ModoOnline(string Nombre, string Sub, string Jugadores, string Puesto, bool Nuevo, bool Bloqueado);
    public static readonly ModoOnline[] Modos =
    {
        new("CLASICO", "1v1 a 3 vidas, el de siempre", "2 JUGADORES", "#412", false, false),
        new("SUPERVIVENCIA", "4 jugadores, 3 vidas, gana el ultimo vivo", "4 JUGADORES", "#1.907", false, false),
        new("EQUIPOS 2V2", "2 minutos, mas apuñaladas gana", "4 JUGADORES", "SIN PUESTO", false, false),
        new("EQUIPOS 3V3", "2 minutos, mas apuñaladas gana - de a tres", "6 JUGADORES", "SIN PUESTO", false, false),
        new("FUTBOL 3V3", "3 goles o el que gana a los 5 min", "6 JUGADORES", "#88", false, false),
        new("RONDAS", "mueres de un toque - 5 arenas - gana el que mas junta", "4 JUGADORES", "SIN PUESTO", false, false),
        new("?", "", "", "", false, true),
    };
    /// <summary>
    /// Player slots, one per entry of Modos at the same index: CLASICO gets 2, matching its "2
    /// JUGADORES", and the locked last mode gets 0.
    /// </summary>
    public static readonly int[] Cupos = [2, 4, 4, 6, 6, 4, 0];
    /// <summary>
    /// Only six rows, one per unlocked mode, so the locked mode's index 6 has no rules and would be
    /// out of range. Each row holds two or three text lines.
    /// </summary>
    public static readonly string[][] Reglas =
    {
        ["1v1, 3 vidas, 3 rondas:", "pelea a muerte con cuchillos."],
        ["1v3, todos contra todos, 1 ronda:", "locura total."],
        ["Pelea con tu duo para vencer al", "equipo rival, por tiempo:", "la cooperacion es la clave."],
        ["El modo mas loco: en equipos de 3,", "por tiempo. Ni se explicarlo,", "tu juegalo."],
        ["Pelea con tu equipo para derrotar", "al rival: aqui ganan los goles", "y la cooperacion."],
        ["1v3, por tiempo, una sola puñalada:", "la habilidad lo es todo.", "Ponte tryhard."],
    };

    /// <summary>
    /// Modo indexes Modos and Cupos, so a room is full when Adentro reaches Cupos[Modo]. For
    /// example, TOKYO_ALLEY has mode 3, 6 inside, and Cupos[3] is 6.
    /// </summary>
    public readonly record struct Sala(string Nombre, int Modo, int Adentro, bool Privada, int Ping);
    public static readonly Sala[] Salas =
    {
        new("BOGOTA_FILO", 0, 1, false, 22), new("EL_MATADERO", 0, 1, false, 28),
        new("MIAMI_BLADE", 2, 2, false, 61), new("LA_COCINA", 1, 3, false, 84),
        new("LAST_ROUND", 4, 2, false, 96), new("SAO_PAULO_SUL", 3, 4, false, 118),
        new("MADRID_ACERO", 0, 2, false, 126), new("PARIS_MINUIT", 1, 2, false, 131),
        new("BERLIN_KELLER", 2, 3, false, 134), new("DUBLIN_DUEL", 0, 1, false, 138),
        new("CAIRO_NIGHTS", 5, 3, false, 166), new("LAGOS_ARENA", 1, 3, false, 172),
        new("MOSCOW_KNIFE", 2, 1, true, 178), new("TOKYO_ALLEY", 3, 6, false, 189),
        new("OSAKA_DOJO", 0, 1, false, 195), new("SEOUL_PIT", 5, 4, false, 201),
        new("SHANGHAI_CUT", 3, 5, false, 213), new("SYDNEY_SCRAP", 4, 4, true, 232),
    };

    public readonly record struct Puntaje(string Nombre, int Combo, int PartidasSemana, int Puntos, bool Amigo);
    /// <summary>
    /// Ordered by Puntos from highest to lowest.
    /// </summary>
    public static readonly Puntaje[] Ranking =
    {
        new("CARNICERO", 22, 64, 48900, true), new("TAKESHI_88", 19, 71, 45100, false),
        new("SEBA_FILO", 25, 52, 44300, true), new("MIL_CORTES", 14, 88, 39700, false),
        new("MIN_JI", 12, 45, 31200, false), new("ZHANG_WEI", 16, 38, 28400, false),
        new("PABLO_99", 11, 41, 26900, true), new("O_BRIEN", 9, 60, 24100, true),
        new("SVETLANA", 13, 29, 22600, false), new("BJORN_K", 8, 33, 21800, true),
    };

    public readonly record struct Amigo(string Nombre, string Estado, int Puntos, bool Conectado, string Accion);
    /// <summary>
    /// Where a friend also appears in Ranking, the points match, such as PABLO_99 at 26900.
    /// </summary>
    public static readonly Amigo[] Amigos =
    {
        new("PABLO_99", "EN LA SALA, LIBRE", 26900, true, "INVITAR"),
        new("LA_TIJERA", "EN PARTIDA - RONDAS", 18300, true, "MIRAR"),
        new("O_BRIEN", "EN EL MENU", 24100, true, "INVITAR"),
        new("CARNICERO", "HACE 2 H", 48900, false, "INVITAR"),
        new("BJORN_K", "AYER", 21800, false, "INVITAR"),
        new("SEBA_FILO", "HACE 3 DIAS", 44300, false, "INVITAR"),
    };
    public static readonly string[] Solicitudes = ["MIN_JI", "SVETLANA"];

    /// <summary>La semana corre lunes a domingo: cuanto falta para el reset.</summary>
    public static string CierreSemana()
    {
        var ahora = DateTime.Now;
        // DayOfWeek counts Sunday as 0, so this gives the days left until Monday. Wednesday (3)
        // gives (1-3+7)%7 = 5, and Sunday gives 1.
        var faltan = (1 - (int)ahora.DayOfWeek + 7) % 7; // hasta el lunes
        // On a Monday faltan is 0, so it jumps 7 days to next Monday rather than to a midnight
        // that has already passed. Date makes the target midnight.
        var lunes = ahora.Date.AddDays(faltan == 0 ? 7 : faltan);
        var d = lunes - ahora;
        // A gap of a day or more shows days and hours, otherwise hours and minutes. Wednesday
        // 15:30 gives "4D 8H", and Sunday 22:10 gives "1H 50M".
        return d.TotalHours >= 24 ? $"{(int)d.TotalDays}D {d.Hours}H" : $"{d.Hours}H {d.Minutes}M";
    }

    /// <summary>Codigo de sala inventado con pinta de clave real.</summary>
    public static string CodigoDePrueba()
    {
        var azar = new Random();
        // Picks CodigoSala.Largo characters uniformly from CodigoSala.Alfabeto, using a fresh
        // Random made on every call.
        return new string(Enumerable.Range(0, CodigoSala.Largo)
            .Select(_ => CodigoSala.Alfabeto[azar.Next(CodigoSala.Alfabeto.Length)]).ToArray());
    }

    /// <summary>Separador de miles con la convencion del idioma: es 4.200, en ingles 4,200.</summary>
    public static string Miles(int n)
    {
        // Only English uses a comma; every other language uses a period.
        var sep = Idioma.Actual == Idioma.Cual.Ingles ? "," : ".";
        var s = n.ToString();
        // Inserts a separator every three digits, working from the right. For 1234567 it inserts
        // at 4 to give "1234.567", then at 1 to give "1.234.567".
        for (int i = s.Length - 3; i > 0; i -= 3) s = s[..i] + sep + s[i..];
        return s;
    }
}

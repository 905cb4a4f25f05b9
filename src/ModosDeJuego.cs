namespace Stab;

/// <summary>
/// Cómo se gana cada modo: cupo, equipos, tiempo y nombre en pantalla.
/// </summary>
public static class ModosDeJuego
{
    /// <summary>Con cuántos se puede arrancar: el cupo es qué necesita el modo para tener juego.</summary>
    public static int Cupo(ModoDeJuego m) => m switch
    {
        ModoDeJuego.Clasico => 2,
        ModoDeJuego.Supervivencia => 4,
        ModoDeJuego.Equipos => 4,      // 2v2
        ModoDeJuego.Futbol => 6,       // 3v3
        ModoDeJuego.Rondas => 4,
        ModoDeJuego.EquiposTrio => 6,  // 3v3 a rondas
        _ => 2,
    };

    /// <summary>Se gana por equipos.</summary>
    public static bool PorEquipos(ModoDeJuego m) =>
        m is ModoDeJuego.Equipos or ModoDeJuego.Futbol or ModoDeJuego.EquiposTrio;

    /// <summary>Hay tiempo de partida.</summary>
    public static bool PorTiempo(ModoDeJuego m) =>
        m is ModoDeJuego.Equipos or ModoDeJuego.Futbol or ModoDeJuego.Rondas or ModoDeJuego.EquiposTrio;

    /// <summary>Puntuación por rondas con reloj en el marcador.</summary>
    public static bool PorRondasConReloj(ModoDeJuego m) =>
        EsEquiposStab(m) || m == ModoDeJuego.Rondas;

    /// <summary>Equipos 2v2 o futbol.</summary>
    public static bool EsEquiposStab(ModoDeJuego m) =>
        m is ModoDeJuego.Equipos or ModoDeJuego.Futbol;

    /// <summary>
    /// An unknown value shows "?" instead of throwing.
    /// </summary>
    public static string Nombre(ModoDeJuego m) => m switch
    {
        ModoDeJuego.Clasico => "CLASICO",
        ModoDeJuego.Supervivencia => "SUPERVIVENCIA",
        ModoDeJuego.Equipos => "EQUIPOS 2V2",
        ModoDeJuego.Futbol => "FUTBOL 3V3",
        ModoDeJuego.Rondas => "RONDAS",
        ModoDeJuego.EquiposTrio => "EQUIPOS 3V3",
        _ => "?",
    };
}

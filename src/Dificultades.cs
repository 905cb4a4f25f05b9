using System;

namespace Stab;

/// <summary>
/// Las dificultades, de PRACTICA a INSANO: su nombre en pantalla y las vidas que dan.
/// </summary>
public static class Dificultades
{
    /// <summary>Cuántas dificultades hay (Practica primero, luego subiendo hasta Insano).</summary>
    public const int Cuantas = 5;

    // ── Etiquetas ──────────────────────────────────────────

    /// <summary>El texto que pones en pantalla.</summary>
    public static string Nombre(Dificultad d) => d switch
    {
        Dificultad.Practica => "PRACTICA",
        Dificultad.Facil => "FACIL",
        Dificultad.Normal => "NORMAL",
        Dificultad.Dificil => "DIFICIL",
        _ => "INSANO"
    };

    /// <summary>Deserializar un byte guardado, acotado a las dificultades que hay.</summary>
    public static Dificultad DeByte(int b) => (Dificultad)(byte)Math.Clamp(b, 0, 4);

    // ── La progresión ──────────────────────────────────────

    /// <summary>Tus vidas para una dificultad en un modo: Practica dobla las del modo, el resto se queda con las del modo.</summary>
    public static int Vidas(Dificultad d, ModoDeJuego modo) =>
        d == Dificultad.Practica ? Simulacion.VidasNormales(modo) * 2 : Simulacion.VidasNormales(modo);
}

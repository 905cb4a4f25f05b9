using System.Numerics;

namespace Stab;

/// <summary>
/// Un fotograma de pulsaciones de un jugador.
/// </summary>
public struct EntradaJugador
{
    /// <summary>Ejes de movimiento, de -1 a 1.</summary>
    public float EjeX, EjeY;
    /// <summary>Hacia dónde se apunta.</summary>
    public float Mira;
    /// <summary>
    /// True only in the frame it is pressed, like the other buttons.
    /// </summary>
    public bool Lanzar;
    public bool Esquivar;
    public bool Bloquear;
    /// <summary>
    /// All zeros: no movement, aim 0 and no buttons pressed.
    /// </summary>
    public static readonly EntradaJugador Nada = new();
}

namespace Stab;

/// <summary>
/// Acumulador de reloj a paso fijo: Raylib entrega un tiempo por cuadro que varia (mas largo
/// si hay tirones), y el juego quiere avanzar siempre pasos de 1/60 de segundo.
/// Reiniciar() descarta el tiempo acumulado.
/// </summary>
public sealed class Reloj
{
    private const float Paso = Ajustes.PasoFijo;

    private float _acumulado;

    /// <summary>Fraccion de un paso que sobro (0..1), util para interpolar.</summary>
    public float Sobrante => _acumulado / Paso;

    public void Reiniciar() => _acumulado = 0f;

    /// <summary>
    /// Cuantos pasos fijos corresponden a este cuadro. El tope evita la espiral de
    /// la muerte tras una pausa larga (alt-tab, arrastrar la ventana): mejor perder
    /// tiempo real que intentar simular segundos de golpe.
    /// </summary>
    public int Pendientes(float dtReal)
    {
        // A single frame contributes at most 0.25 s, so at most 15 steps of 1/60 s can build up
        // from one long pause.
        _acumulado += MathF.Min(dtReal, 0.25f);
        int contador = 0;
        // At most 5 steps per frame; anything still owed is discarded below rather than carried
        // over.
        while (_acumulado >= Paso && contador < Ajustes.MaxTicksPorCuadro)
        {
            _acumulado -= Paso;
            contador++;
        }
        // Hitting the cap drops the leftover, so Sobrante reads 0 and the simulation runs behind
        // real time instead of catching up.
        if (contador >= Ajustes.MaxTicksPorCuadro) _acumulado = 0f;
        return contador;
    }
}

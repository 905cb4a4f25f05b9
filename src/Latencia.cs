using System.Diagnostics;

namespace Stab;

/// <summary>
/// Mide cuanto lleva el camino con marcas de su propio reloj. Toca medir cada medio segundo.
/// </summary>
public sealed class Latencia
{
    private readonly Stopwatch _reloj = Stopwatch.StartNew();

    private float _proximo;

    /// <summary>
    /// Promedio movil. Pegarse a la ultima lectura salta mucho por el azar del Wi-Fi.
    /// </summary>
    public int Ms { get; private set; }

    public int Marca => (int)_reloj.ElapsedMilliseconds;

    public bool Toca(float dt)
    {
        _proximo -= dt;
        if (_proximo > 0f)
        {
            return false;
        }
        _proximo = 0.5f;
        return true;
    }

    /// <param name="marca">La que trae el paquete ya leido.</param>
    public void Anotar(int marca)
    {
        // Marca is milliseconds since this object started, so the value read back must be one this
        // same clock gave out.
        int diferencia = Marca - marca;
        if (diferencia < 0 || diferencia > 5000)
        {
            // Viene de antes de haber arrancado, o el reloj salto.
            return;
        }
        // On the first reading Ms is set directly; after that each reading moves it 30%, so 100
        // then 200 gives 130.
        Ms = Ms == 0 ? diferencia : (int)(Ms * 0.7f + diferencia * 0.3f);
    }
}

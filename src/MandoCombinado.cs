using Raylib_cs;
using System.Numerics;

namespace Stab;

/// <summary>
/// El único jugador de esta PC juega con el teclado y con cualquier control a la vez: se leen
/// todos en cada cuadro, los ejes se suman y los botones valen de cualquiera. La mira la pone
/// el último que se usó, para que el mouse no le pise la mira al stick.
/// </summary>
public sealed class MandoCombinado : IMando
{
    private readonly MandoTeclado _teclado = new();
    private readonly MandoControl[] _controles = new MandoControl[Dispositivos.MaximoControles];
    private readonly float[] _miraAntes = new float[Dispositivos.MaximoControles];

    /// <summary>-1 = el teclado y el mouse; 0+ = el control con ese índice; -2 = nadie todavía.</summary>
    private int _ultimo = -2;

    public MandoCombinado()
    {
        for (int i = 0; i < _controles.Length; i++) _controles[i] = new MandoControl(i);
    }

    public string Nombre => _teclado.Nombre;
    // El teclado siempre está: este mando nunca se desconecta.
    public bool Conectado => true;
    /// <summary>Con un control en la mano (o, antes de tocar nada, con uno enchufado).</summary>
    public bool ConControl => _ultimo >= 0 || (_ultimo == -2 && Dispositivos.HayControl);

    public void Muestrear(Vector2 miPos, Camera2D camara, Blanco[] rivales)
    {
        // Each device latches its own button edges and the pad smooths its aim, so all of them
        // are sampled every frame, used or not.
        _teclado.Muestrear(miPos, camara, rivales);
        foreach (var control in _controles) control.Muestrear(miPos, camara, rivales);
        if (Raylib.GetMouseDelta() != Vector2.Zero || Raylib.IsMouseButtonPressed(MouseButton.Left)
            || Raylib.IsMouseButtonPressed(MouseButton.Right))
            _ultimo = -1;
    }

    public EntradaJugador Tomar()
    {
        EntradaJugador s = _teclado.Tomar();
        if (s.EjeX != 0 || s.EjeY != 0 || s.Lanzar || s.Esquivar || s.Bloquear) _ultimo = -1;
        float mira = s.Mira;
        for (int i = 0; i < _controles.Length; i++)
        {
            // Reading also clears the latched presses, so every pad is read even when it is not
            // the one that aims.
            EntradaJugador e = _controles[i].Tomar();
            if (!_controles[i].Conectado) continue;
            if (e.EjeX != 0 || e.EjeY != 0 || e.Lanzar || e.Esquivar || e.Bloquear || e.Mira != _miraAntes[i])
                _ultimo = i;
            _miraAntes[i] = e.Mira;
            s.EjeX += e.EjeX;
            s.EjeY += e.EjeY;
            s.Lanzar |= e.Lanzar;
            s.Esquivar |= e.Esquivar;
            s.Bloquear |= e.Bloquear;
            if (_ultimo == i) mira = e.Mira;
        }
        s.EjeX = Math.Clamp(s.EjeX, -1f, 1f);
        s.EjeY = Math.Clamp(s.EjeY, -1f, 1f);
        s.Mira = mira;
        return s;
    }
}
